using System.Text.RegularExpressions;
using System.Text;
using System;
using System.Data;

static class BarCode
{
    static readonly Encoding encMSS = Encoding.GetEncoding(850);
    static readonly Encoding encUnicode = Encoding.Unicode;

    private static RegexOptions rxOptions = RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant;

    /// <summary>Compiled RegEx to test shorthand PLUs (format : {A..Z}XXXXXXXX).</summary>
    static Regex rxShortHand = new Regex(@"^[a-zA-Z]\d{1,8}$", rxOptions);

    /// <summary>Compiled RegEx to test plain PLU numbers on etiquettes (up to 7 digits, or 8 digits starting with 0..2).</summary>
    static Regex rxEtiket = new Regex(@"^\d{1,7}$|^[0-2]\d{7}$", rxOptions);

    /// <summary>Compiled RegEx to test common code on etiquettes/instore (format : 2{z}{JR-plu type}{9 digit JR-plu}).</summary>
    static Regex rxInstore = new Regex(@"^2\d{12}$", rxOptions);

    /// <summary>Compiled RegEx to test EAN13 (format : {0,1,3..9} followed by 12 digits).</summary>
    static Regex rxEAN13 = new Regex(@"^[013-9]\d{12}$", rxOptions);

    /// <summary>Compiled RegEx to test UPC (format : 0 followed by 11 digits).</summary>
    static Regex rxUPC = new Regex(@"^0\d{11}$", rxOptions);

    /// <summary>Compiled RegEx to test EAN8 (format : {3..9} followed by 7 digits).</summary>
    static Regex rxEAN8 = new Regex(@"^[3-9]\d{7}$", rxOptions);

    /// <summary>Compiled RegEx to UPCEAN (UPC, EAN8, EAN13).</summary>
    static Regex rxUPCEAN = new Regex(rxEAN13.ToString() + @"|" + rxUPC.ToString() + @"|" + rxEAN8.ToString(), rxOptions);

    /// <summary>Checks an UPC/EAN string for its checksum.</summary>
    /// <param name="sUPCEAN">A standard UPC/EAN string.</param>
    /// <returns>"true" if checksum valid, else "false"</returns>
    private static bool IsValidUPCEAN(string sUPCEAN)
    {
        //00  09776355339301 niet goed in-store -> 1 
        //0A0 097763553393   ok -> 0

        int cur, nVal = 1, nSum = 0, nLen = sUPCEAN.Length;
        bool bResult = true;

        // The weights alternate 1,3 starting from the rightmost digit. For example, "0123" gives
        // 3*1+2*3+1*1+0*3=10, which is valid.
        for (cur = nLen - 1; cur >= 0; cur--)
        {
            nSum += (sUPCEAN[cur] - '0') * (nVal);
            nVal ^= 2;
        }
        if (nSum % 10 != 0)
        {
            bResult = false;
        }

        return bResult;
    }

    private static bool InstorePLU(char cPLUSoort, uint nPLUNummer, ref byte[] jr_plu, ref byte jr_soort, ref uint jr_instore)
    {
  try
  {
   //Check PLU type and value
      if (cPLUSoort != 0 && ('A' > cPLUSoort || cPLUSoort > 'Z') ) 
        return false;

      if (0 > nPLUNummer || nPLUNummer > 99999999) 
        return false; 
                   
   //Calculate code-type and check code
      byte jr_PLUSoort=0;
      //type code
      if ('A' <= cPLUSoort && cPLUSoort <= 'Z') 
        jr_PLUSoort=(byte)(cPLUSoort-'A'+1);

      string jr_code;
      // Type 'O' is written as a plain number padded to at least 4 digits, without the "2" prefix
      // or a correction digit.
      if (cPLUSoort.Equals('O'))
    jr_code=string.Format("{0,4:0000}", nPLUNummer);
  else
  {
     jr_code=string.Format("20{0,2:00}{1,9:000000000}", jr_PLUSoort, nPLUNummer);
     //Calculate chk
        int x = jr_code.Length;                                //Length
        int cnt, y=1, z=0;
             // The digits are weighted 1,3,1,3… from the right, because 1^2=3 and 3^2=1. The
             // 13-character code "20" + type + 9 digits is always odd-length, so the correction
             // branch runs whenever the sum is not a multiple of 10.
             for (cnt = x - 1; cnt >= 0; cnt--)
             {
                z += (jr_code[cnt] - '0') * (y);
                y ^= 2;
             }
    z %= 10;
    if(z!=0)
        if((x&1)==1)     //Met/zonder laatste nul?
        {  
            // The correction digit sits at index 1, which carries weight 3, so z*3 must make up
            // the missing amount. For example, a remainder of 4 needs 6, and 6/3 gives 2. A
            // remainder of 9 needs 1, which becomes 21, and 21/3 gives 7. The result is always a
            // single digit.
            z = 10 - z;      
      while (z % 3 != 0) z += 10; //z=0 of z deelbaar door 3.
      z /= 3;          //Correctie term
           }
           jr_code=string.Format("2{2,1:0}{0,2:00}{1,9:000000000}", jr_PLUSoort, nPLUNummer, z); //met correctieterm
  }
        
  //Copy result to pointer/value
      jr_plu = new byte[13];
      // When no type letter is given, jr_soort becomes 0.
      jr_soort = (byte)cPLUSoort;
      jr_instore = nPLUNummer;
      
        int nPLULen = encMSS.GetByteCount(jr_code);
  // A code longer than the 13-byte field is replaced by the placeholder and cut to 13 bytes.
  if (nPLULen > jr_plu.GetLength(0))
  {
    jr_code="<niet geldig>";
    nPLULen=jr_plu.GetLength(0);
  }
        encMSS.GetBytes(jr_code, 0, nPLULen, jr_plu, 0);
        return true;
        }
        catch (Exception )
        {
            return false;
        }
    }
    
    /// <summary>Tries to convert a string to a JR PLU (char+double) string.</summary>
    /// <param name="sPLU">The source code.</param>
    public static void PLU2MSS(string sPLU, ref byte[] jr_plu, ref byte jr_soort, ref uint jr_instore)
    {
        // A null input throws here. Nothing is caught in this method.
        sPLU = sPLU.Trim();
      // A new zeroed buffer is created so that bytes beyond a shorter code stay 0.
      jr_plu = new byte[13];
      
        // RegExp : [A-Z]\d+
        if (rxShortHand.IsMatch(sPLU) && InstorePLU(sPLU.ToUpperInvariant()[0], Convert.ToUInt32(sPLU.Substring(1)), ref jr_plu, ref jr_soort, ref jr_instore))
          return;

        //RegExp : 20 {JR-plu type} {variable length JR-plu} of 2 {JR-plu type} {z} {variable length JR-plu}           
        if (rxEtiket.IsMatch(sPLU) && InstorePLU('\0', Convert.ToUInt32(sPLU), ref jr_plu, ref jr_soort, ref jr_instore))
          return;
        
    //RegExp: 2{JR-plu type}{z}{9digits}        
    if (rxInstore.IsMatch(sPLU) && IsValidUPCEAN(sPLU))
    {
            //Convert back to PLU-type, calculate PLU
    int nPLUsoort=Convert.ToInt32(sPLU.Substring(2,2));
    char cPLUSoort;
    if(nPLUsoort==0)
      cPLUSoort='\0';
    else
      cPLUSoort=(char)('A'+(nPLUsoort-1));
      

            // Only the last 9 digits are passed on. InstorePLU recomputes the correction digit at
            // index 1, so it does not have to be parsed.
            if (InstorePLU(cPLUSoort, Convert.ToUInt32(sPLU.Substring(4)), ref jr_plu, ref jr_soort, ref jr_instore))
                return;
    }
    
        //RegExp: UPC      
      if (rxUPC.IsMatch(sPLU) && IsValidUPCEAN(sPLU))
    {                                       
        //Copy result to pointer/value
        encMSS.GetBytes('0' + sPLU, 0, 13, jr_plu, 0);
        // 'E' marks every non-instore result, and jr_instore is then 0.
        jr_soort=(byte)'E';
        jr_instore=0;
      return;
    }

        //Copy result to pointer/value
        int nPLULen = encMSS.GetByteCount(sPLU);
    // Any other input, including EAN13 and EAN8, is copied as it stands if it fits. Longer input
    // gets the placeholder instead.
    if (nPLULen > jr_plu.GetLength(0))
    {
      encMSS.GetBytes("<niet geldig>", 0, 13, jr_plu, 0);
        jr_soort=(byte)'E';
        jr_instore=0;
      return;
    }
    encMSS.GetBytes(sPLU, 0, nPLULen, jr_plu, 0);
    jr_soort=(byte)'E';
    jr_instore=0;

    }


}
