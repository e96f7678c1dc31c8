/*
 * Defines the sale line record 'G' and the header record 'H', which write little-endian binary
 * layouts through BinaryWriter. Text is kept as zero-padded code page 850 bytes, amounts as
 * hundredths in int fields, and times of day as hundredths of a second since midnight.
 */
using System;
using System.Text;


    /// <summary>
    /// Sale line 'G' of 45 bytes: prefix, PLU number, 20-byte description, quantity, price, five
    /// ushort fields, group number and type byte.
    /// </summary>
    internal class JournaalVerkoop : JournaalMember {

        uint jr_plu = 0;
        byte[] jr_oms = new byte[20];
        int jr_aantal = 0;
        int jr_prijs = 0;
        ushort jr_datum = 0;
        ushort jr_fil = 0;
        ushort jr_kassa = 0;
        ushort jr_bon = 0;
        ushort jr_volgnr = 0;
        byte jr_grpnr = 0;
        byte jr_type = 0;

        private static readonly Encoding encMSS = Encoding.GetEncoding(850);
        private static readonly Encoding encUnicode = Encoding.Unicode;

        /// <summary>
        /// Throws ArgumentNullException for a null writer, then writes the fields in this order,
        /// which is the record layout.
        /// </summary>
        public override void Write(System.IO.BinaryWriter bw) {
            if (null == bw) {
                throw new System.ArgumentNullException();
            }

            bw.Write(this.nPrefix);
            bw.Write(this.jr_plu);
            bw.Write(this.jr_oms);
            bw.Write(this.jr_aantal);
            bw.Write(this.jr_prijs);
            bw.Write(this.jr_datum);
            bw.Write(this.jr_fil);
            bw.Write(this.jr_kassa);
            bw.Write(this.jr_bon);
            bw.Write(this.jr_volgnr);
            bw.Write(this.jr_grpnr);
            bw.Write(this.jr_type);
        }

        public override byte nPrefix { get { return (byte)'G'; } }

        public string sPLU {
            get { return encUnicode.GetString(Encoding.Convert(encMSS, encUnicode, BitConverter.GetBytes(this.jr_plu))); }
            set {
                // A null array is passed, and only the number PLU2MSS returns through its last ref
                // argument is kept, in jr_plu.
                Byte nCheckDigit = 0; uint nPLU = 0; byte[] abPLU = null;
                BarCode.PLU2MSS(value, ref abPLU, ref nCheckDigit, ref nPLU);
                this.jr_plu = nPLU;
            }
        }
        public string sOms {
            get { return encUnicode.GetString(Encoding.Convert(encMSS, encUnicode, this.jr_oms)).TrimEnd('\0'); }
            set {
                jr_oms = new byte[20];
                int nCount = encMSS.GetByteCount(value);
                if (nCount > this.jr_oms.GetLength(0)) {
                    nCount = this.jr_oms.GetLength(0);
                }
                encMSS.GetBytes(value, 0, nCount, this.jr_oms, 0);
            }
        }
        public ushort nAantal {
            // The cast keeps only the low 16 bits of jr_aantal, so a quantity set through dAantal
            // above 65535 or below zero reads back changed.
            get { return (ushort)this.jr_aantal; }
            set { this.jr_aantal = (int)value; }
        }
        public decimal dAantal {
            get { return this.jr_aantal; }
            // Rounds to whole units, half to even: 2.5 becomes 2 and 3.5 becomes 4.
            set { this.jr_aantal = (int)(decimal.Round(value)); }
        }
        public decimal dPrijs {
            get { return new decimal(this.jr_prijs) / 100; }
            set { this.jr_prijs = (int)(decimal.Round(value * 100)); }
        }
        public byte nBG {
            get { return this.jr_grpnr; }
            set { this.jr_grpnr = value; }
        }
        public byte nType {
            get { return this.jr_type; }
            set { this.jr_type = value; }
        }
        public bool bIsItemVoid {
            // The low nibble of jr_type holds a code compared as a whole: 1 means void and 2 means
            // return, so setting both bits gives 3 and both getters then read false.
            get { return (1 == (this.jr_type & 0x0F)); }
            set {
                if (value) {
                    this.jr_type |= (0x01);
                }
                else {
                    this.jr_type &= unchecked((byte)(~(0x01)));
                }
            }
        }
        public bool bIsProductItemReturn {
            get { return (2 == (this.jr_type & 0x0F)); }
            set {
                if (value) {
                    this.jr_type |= (0x02);
                }
                else {
                    this.jr_type &= unchecked((byte)(~(0x02)));
                }
            }
        }

        public bool bIsProductItemTaxFree {
            // The high nibble must be exactly 0x10; e.g. jr_type 0x12 reads as tax-free and as a
            // return.
            get { return ((1 << 4) == (this.jr_type & 0xF0)); }
            set {
                if (value) {
                    this.jr_type |= ((1 << 4));
                }
                else {
                    this.jr_type &= unchecked((byte)(~((1 << 4))));
                }
            }
        }

    }

    /// <summary>
    /// Header record 'H', 35 bytes. Its store and register values choose the output file in
    /// JournaalSequence.Write.
    /// </summary>
    internal class JournaalVerkoopHeader : JournaalMember {

        ushort jh_fil = 0;
        ushort jh_kassa = 0;
        ushort jh_bon = 0;
        ushort jh_winkel = 0;
        DateTime jh_date;
        TimeSpan jh_time;
        ushort jh_ref = 0;
        ushort jh_verkoper = 0;
        byte[] jh_tty = new byte[4];
        byte jh_status = 0;
        byte jh_invoer = 0;
        ushort jh_crc = 0;
        byte[] b = new byte[2];

        public override void Write(System.IO.BinaryWriter bw) {
            if (null == bw) {
                throw new System.ArgumentNullException();
            }

            bw.Write(this.nPrefix);
            bw.Write(this.jh_fil);
            bw.Write(this.jh_kassa);
            bw.Write(this.jh_bon);
            bw.Write(this.jh_winkel);
            // The date goes out as an eight-byte OLE Automation double, with the whole days
            // counted from 30 Dec 1899.
            bw.Write(this.jh_date.ToOADate());

            // Packs the time of day into hundredths of a second; e.g. 13:45:07.891 gives
            // ((13*60+45)*60+7)*100 + 89 = 4950789. Whole days in the TimeSpan are ignored because
            // Hours only runs from 0 to 23.
            int nMilliseconds = this.jh_time.Hours;
            nMilliseconds = 60 * nMilliseconds + this.jh_time.Minutes;
            nMilliseconds = 60 * nMilliseconds + this.jh_time.Seconds;
            nMilliseconds = 100 * nMilliseconds + this.jh_time.Milliseconds / 10;

            bw.Write(nMilliseconds);

            bw.Write(this.jh_ref);
            bw.Write(this.jh_verkoper);
            bw.Write(this.jh_tty);
            bw.Write(this.jh_status);
            bw.Write(this.jh_invoer);
            bw.Write(this.jh_crc);
            bw.Write(this.b);

        }

        public override byte nPrefix { get { return (byte)'H'; } }

        public byte nFil {
            // The ushort field is cut to a byte; values set through this setter are bytes already,
            // so they come back unchanged.
            get { return (byte)this.jh_fil; }
            set { this.jh_fil = value; }
        }
        public byte nKassa {
            get { return (byte)this.jh_kassa; }
            set { this.jh_kassa = value; }
        }
    }
