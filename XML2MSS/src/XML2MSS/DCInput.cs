/*
 * Builds fixed-width text records: each DCInputMember subclass keeps its fields as code page 850
 * byte arrays, its properties convert typed values into and out of those arrays, Write sends the
 * type byte, the fields and CR LF to a BinaryWriter, and ToString renders the same fields as text.
 * UpdateChecksum on the base class adds the bytes of ToString to a running total that the caller
 * carries between records through a ref parameter. The nChecksum setter of DCInputChecksum encodes
 * a uint of that kind into the bytes of its own record.
 */
using System;
using System.Text;
using System.Globalization;

    /// <summary>
    /// Base for every DCInput record: subclasses supply the type byte, the store number, the binary
    /// layout and a text form, and the text form is what UpdateChecksum sums.
    /// </summary>
    internal abstract class DCInputMember {

        public abstract byte nType { get; }
        public abstract byte nFil { get; set; }
        public abstract byte nSortOrder { get; }
        /// <summary>
        /// Adds every byte of this record's ToString text, encoded in code page 850, to nChecksum;
        /// a null total starts from zero, so the first record of a run can pass null.
        /// </summary>
        public void UpdateChecksum(ref uint? nChecksum) {

            string str = this.ToString( );
            int nLength = str.Length;
            // One byte per character is enough because code page 850 is a single-byte encoding, so
            // GetBytes fills exactly nLength bytes.
            byte[ ] ab = new byte[nLength];

            encMSS.GetBytes(str, 0, nLength, ab, 0);

            if (!nChecksum.HasValue) {
                nChecksum = (uint?)0;
            }

            // The sum wraps modulo 2^32 under unchecked: a total of 4294967295 plus a byte of 1
            // becomes 0 instead of throwing.
            for (int i = 0; i < nLength; i++) {
                nChecksum = unchecked(nChecksum + ab[i]);
            }
        }
        public abstract void Write(System.IO.BinaryWriter bw);
        public abstract override string ToString();

        /// <summary>
        /// Shared by the checksum so that it sums the same single-byte code page the records are
        /// written in.
        /// </summary>
        private static readonly Encoding encMSS = Encoding.GetEncoding(850);
        private static readonly Encoding encUnicode = Encoding.Unicode;

    }

    internal class DCInputXfer : DCInputMember {

        /// <summary>
        /// Each array is one fixed-width field of digits or text, with lengths 3, 6, 13, 4, 3 and
        /// 8; the setters below overwrite them in place, so Write and ToString always see the same
        /// bytes.
        /// </summary>
        private byte[] fil_van = new byte[] { 48, 48, 48 };
        private byte[] datum = new byte[] { 50, 48, 48, 50, 48, 50 };
        private byte[] plunr = new byte[] { 60, 110, 105, 101, 116, 32, 103, 101, 108, 100, 105, 103, 62 };
        private byte[] aantal = new byte[] { 48, 48, 48, 48 };
        private byte[] fil_naar = new byte[] { 48, 48, 48 };
        private byte[] opdrachtnr = new byte[] { 111, 110, 103, 101, 108, 100, 105, 103 };

        private static readonly DateTime dtMin = new DateTime(1950, 1, 1);
        /// <summary>
        /// Its year is used as TwoDigitYearMax when datum is parsed, which places two-digit years
        /// in the range 1950 to 2049.
        /// </summary>
        private static readonly DateTime dtMax = new DateTime(2049, 12, 31);
        private static readonly Encoding encMSS = Encoding.GetEncoding(850);
        private static readonly Encoding encUnicode = Encoding.Unicode;

        /// <summary>
        /// Together with m_bShipment this chooses the type byte, the store field that nFil reports
        /// and which fields Write emits.
        /// </summary>
        private bool m_bExternal = false;
        private bool m_bShipment = false;

        /// <summary>
        /// Throws ArgumentNullException for a null writer; otherwise emits the record as raw bytes
        /// in field order and ends it with CR LF.
        /// </summary>
        public override void Write(System.IO.BinaryWriter bw) {

            if (null == bw) {
                throw new System.ArgumentNullException();
            }

            // A record that is both a shipment and external writes nothing at all; every other
            // combination writes the record.
            if (!m_bShipment || !m_bExternal) {
                bw.Write(this.nType);
                bw.Write(this.fil_van);
                bw.Write(this.datum);
                bw.Write(this.plunr);
                bw.Write(this.aantal);
                bw.Write(this.fil_naar);
                // External records leave out the eight-byte opdrachtnr field, so they are eight
                // bytes shorter; ToString drops the same field.
                if (!m_bExternal) {
                    bw.Write(this.opdrachtnr);
                }
                bw.Write(new byte[] { 13, 10 });
            }

        }
        /// <summary>
        /// Produces the same field sequence that Write emits, without CR LF, so that UpdateChecksum
        /// sums exactly the record's content.
        /// </summary>
        public override string ToString() {

            StringBuilder sb = new StringBuilder(40);

            // Each alignment equals the byte width of its field (1, 3, 6, 13, 4, 3), so a field
            // that decodes shorter is padded on the left with spaces to keep the columns fixed.
            sb.AppendFormat("{0,1:C}{1,3:C}{2,6:C}{3,13:C}{4,4:C}{5,3:C}",
                (char)this.nType,
                encUnicode.GetString(Encoding.Convert(encMSS, encUnicode, fil_van)),
                encUnicode.GetString(Encoding.Convert(encMSS, encUnicode, datum)),
                encUnicode.GetString(Encoding.Convert(encMSS, encUnicode, plunr)),
                encUnicode.GetString(Encoding.Convert(encMSS, encUnicode, aantal)),
                encUnicode.GetString(Encoding.Convert(encMSS, encUnicode, fil_naar))
                );

            if (!m_bExternal) {
                sb.AppendFormat("{0,8:C}", encUnicode.GetString(Encoding.Convert(encMSS, encUnicode, opdrachtnr)));
            }

            return sb.ToString();

        }

        /// <summary>
        /// External gives 'W' whether or not it is a shipment; otherwise a shipment gives 'M' and
        /// anything else gives 'N'.
        /// </summary>
        public override byte nType {
            get {
                if (m_bShipment) {
                    if (m_bExternal) {
                        return (byte)'W';
                    }
                    return (byte)'M';
                }
                else {
                    if (m_bExternal) {
                        return (byte)'W';
                    }
                    return (byte)'N';
                }
            }
        }
        public override byte nSortOrder { get { return 0; } }
        /// <summary>
        /// Shipments report the sending store from fil_van; all others report the receiving store
        /// from fil_naar.
        /// </summary>
        public override byte nFil {
            get {
                if (m_bShipment) {
                    return this.nFilVan;
                }
                else {
                    if (m_bExternal) {
                        return this.nFilNaar;
                    }
                    return this.nFilNaar;
                }
            }
            // Assignments are discarded; the store number can only be changed through nFilVan or
            // nFilNaar.
            set {
            }
        }

        public bool bExternal {
            get {
                return m_bExternal;
            }
            set {
                m_bExternal = value;
            }
        }
        public bool bShipment {
            get {
                return m_bShipment;
            }
            set {
                m_bShipment = value;
            }
        }
        /// <summary>
        /// Parses the six bytes as ddMMyy with TwoDigitYearMax 2049, so "311249" reads as 31 Dec
        /// 2049 and "010150" as 1 Jan 1950.
        /// </summary>
        public DateTime dtDatum {
            get {
                GregorianCalendar gc = new GregorianCalendar();
                DateTimeFormatInfo dateFormat = new DateTimeFormatInfo();
                gc.TwoDigitYearMax = dtMax.Year;
                dateFormat.Calendar = gc;

                return DateTime.ParseExact(encUnicode.GetString(Encoding.Convert(encMSS, encUnicode, datum)), "ddMMyy", dateFormat);
            }
            set {
                // Writes the date as six ddMMyy digits straight into datum.
                encMSS.GetBytes(String.Format("{0:ddMMyy}", value), 0, 6, datum, 0);

                // Reads the bytes back through the getter, so a date that does not parse again as
                // ddMMyy throws here, when it is set, and not later.
                DateTime x = this.dtDatum;
            }
        }
        /// <summary>
        /// Parses the three digits with the invariant culture; bytes that are not a number from 0
        /// to 255 make Convert.ToByte throw.
        /// </summary>
        public byte nFilVan {
            get {
                return Convert.ToByte(encUnicode.GetString(Encoding.Convert(encMSS, encUnicode, fil_van)), NumberFormatInfo.InvariantInfo);
            }
            set {
                // Pads to three digits, e.g. 7 is stored as "007".
                encMSS.GetBytes(String.Format("{0:000}", value), 0, 3, fil_van, 0);
            }
        }
        public string sPLU {
            get {
                // Trailing NUL bytes are trimmed from the text; spaces put in by the setter are
                // kept.
                return encUnicode.GetString(Encoding.Convert(encMSS, encUnicode, plunr)).TrimEnd('\0');
            }
            set {
                byte nCheckDigit = 0; uint nProductCode = 0;
                // BarCode.PLU2MSS receives plunr by ref and fills it; the check digit and product
                // code it returns through the other ref arguments are not used here.
                BarCode.PLU2MSS(value, ref plunr, ref nCheckDigit, ref nProductCode);

                // Walks back from the last byte and turns trailing zero bytes into spaces,
                // stopping at the first non-zero byte, so unused positions in the field read as
                // blanks.
                for (int i = plunr.Length - 1; i >= 0; --i) {
                    if (0 != plunr[i]) {
                        break;
                    }
                    plunr[i] = (byte)' ';
                }
            }
        }
        public ushort nAantal {
            get {
                return Convert.ToUInt16(encUnicode.GetString(Encoding.Convert(encMSS, encUnicode, aantal)), NumberFormatInfo.InvariantInfo);
            }
            set {
                // Pads to four digits, e.g. 42 is stored as "0042".
                encMSS.GetBytes(String.Format("{0:0000}", value), 0, 4, aantal, 0);
            }
        }
        public byte nFilNaar {
            get {
                return Convert.ToByte(encUnicode.GetString(Encoding.Convert(encMSS, encUnicode, fil_naar)), NumberFormatInfo.InvariantInfo);
            }
            set {
                encMSS.GetBytes(String.Format("{0:000}", value), 0, 3, fil_naar, 0);
            }
        }
        public uint nOpdrachtNr {
            get {
                return Convert.ToUInt32(encUnicode.GetString(Encoding.Convert(encMSS, encUnicode, opdrachtnr)), NumberFormatInfo.InvariantInfo);
            }
            set {
                // Pads to eight digits, e.g. 1234 is stored as "00001234".
                encMSS.GetBytes(String.Format("{0:00000000}", value), 0, 8, opdrachtnr, 0);
            }
        }

    }

    /// <summary>
    /// Checksum record 'C': the nChecksum setter encodes a number into an eleven-byte field, while
    /// the three-byte store field appears only in ToString and is not written by Write.
    /// </summary>
    internal class DCInputChecksum : DCInputMember {

        private byte[] fil = new byte[3];
        /// <summary>
        /// Ten encoded digit bytes followed by one key byte, all filled by the nChecksum setter.
        /// </summary>
        private byte[] checksum = new byte[11];
        private byte[] herkomst = new byte[] { 49 };

        private static readonly Encoding encMSS = Encoding.GetEncoding(850);
        private static readonly Encoding encUnicode = Encoding.Unicode;

        /// <summary>
        /// Emits the type byte, the eleven checksum bytes, the one-byte origin field and CR LF.
        /// </summary>
        public override void Write(System.IO.BinaryWriter bw) {

            if (null == bw) {
                throw new System.ArgumentNullException();
            }

            bw.Write(this.nType);
            bw.Write(this.checksum);
            bw.Write(this.herkomst);
            bw.Write(new byte[] { 13, 10 });

        }
        /// <summary>
        /// Store field included, so the text form is four characters wider than the fields Write
        /// emits.
        /// </summary>
        public override string ToString() {
            return String.Format("{0,1:C}{1,3:C}{2,11:C}{3,1:C}",
                (char)this.nType,
                encUnicode.GetString(Encoding.Convert(encMSS, encUnicode, fil)),
                encUnicode.GetString(Encoding.Convert(encMSS, encUnicode, checksum)),
                encUnicode.GetString(Encoding.Convert(encMSS, encUnicode, herkomst))
                );
        }


        public override byte nType {
            get {
                return (byte)'C';
            }
        }
        public override byte nSortOrder { get { return 0; } }
        public override byte nFil {
            get {
                return Convert.ToByte(encUnicode.GetString(Encoding.Convert(encMSS, encUnicode, fil)), NumberFormatInfo.InvariantInfo);
            }
            set {
                encMSS.GetBytes(String.Format("{0:000}", value), 0, 3, fil, 0);
            }
        }
        public uint nChecksum {
            get {
                // Always returns 0; the encoded value exists only in the checksum bytes.
                return 0;
            }
            set {
                // Seconds since 1970-01-01, measured from local DateTime.Now, pick the key, so
                // encoding the same value at different times gives different bytes.
                DateTime dtStart = new DateTime(1970, 01, 01, 0, 0, 0);
                TimeSpan aTimeStamp = DateTime.Now - dtStart;
                byte[] ab = new byte[10];

                // Ten digits are enough for any uint, whose largest value 4294967295 also has ten
                // digits, e.g. 42 becomes "0000000042".
                encMSS.GetBytes(String.Format("{0:0000000000}", value), 0, 10, ab, 0);

                checksum = new byte[11];
                int i, j;
                int nNumeral;
                int nControlKey1, nControlKey2;
                int nSign, nIndex;

                i = ab.Length;

                // The key seed is the seconds count modulo 94, i.e. 0 to 93.
                nNumeral = (int)((uint)aTimeStamp.TotalSeconds % (126 - 32));
                nSign = -1;

                // Adding 32 and setting the top bit gives an index byte from 160 to 253; e.g. seed
                // 0 gives 160, so nControlKey1 = 17 and nControlKey2 = 5.
                nIndex = (nNumeral + 32) | 128;
                nControlKey1 = (nIndex / 10) + 1;
                nControlKey2 = (nIndex % 10) + 5;

                // The index byte goes in the last position, checksum[10], so the keys can be
                // recovered from the record itself.
                checksum[i] = (byte)nIndex;

                for (j = 0; j < ab.Length; ++j) {
                    // Each digit is shifted by its position times nControlKey1, with the sign
                    // alternating, plus nControlKey2; with index 160 and digit '0' (byte 48) at j
                    // = 0 this is 16 - 17 + 5 = 4, stored as 36, and at j = 1 it is 16 + 34 + 5 =
                    // 55, stored as 87.
                    nNumeral = (ab[j] - 32 + ((j + 1) * nControlKey1 * nSign) + nControlKey2) % 222;
                    // C# % keeps the sign of the dividend, so a negative sum such as 16 - 260 + 5
                    // = -239 gives -17 and needs 222 added, giving 205, before it becomes a byte
                    // from 32 to 253.
                    if (nNumeral < 0) {
                        nNumeral += 222;
                    }
                    nNumeral += 32;
                    nSign = -nSign;

                    // The digits are stored in reverse: the first digit goes to checksum[9] and
                    // the last to checksum[0].
                    --i;
                    checksum[i] = (byte)nNumeral;
                }
            }
        }
        public byte nHerkomst {
            get {
                return (byte)'1';
            }
        }
    }

    /// <summary>
    /// Record 'D' with store, date, PLU, quantity and an eight-digit block number; the fields work
    /// like those of DCInputXfer, and every field is always written.
    /// </summary>
    internal class DCInputInventory : DCInputMember {

        private byte[] filiaal = new byte[] { 48, 48, 48 };
        private byte[] datum = new byte[] { 50, 48, 48, 50, 48, 50 };
        private byte[] plunr = new byte[] { 60, 110, 105, 101, 116, 32, 103, 101, 108, 100, 105, 103, 62 };
        private byte[] aantal = new byte[] { 48, 48, 48, 48 };
        private byte[] bloknr = new byte[] { 48, 48, 48, 48, 48, 48, 48, 48 };

        private static readonly DateTime dtMin = new DateTime(1950, 1, 1);
        private static readonly DateTime dtMax = new DateTime(2049, 12, 31);
        private static readonly Encoding encMSS = Encoding.GetEncoding(850);
        private static readonly Encoding encUnicode = Encoding.Unicode;

        public override void Write(System.IO.BinaryWriter bw) {

            if (null == bw) {
                throw new System.ArgumentNullException();
            }

            // Emits type byte, filiaal, datum, plunr, aantal and bloknr, then CR LF, with no
            // conditional fields.
            bw.Write(this.nType);
            bw.Write(this.filiaal);
            bw.Write(this.datum);
            bw.Write(this.plunr);
            bw.Write(this.aantal);
            bw.Write(this.bloknr);
            bw.Write(new byte[] { 13, 10 });

        }
        public override string ToString() {
            // Alignments 1, 3, 6, 13, 4 and 8 match the field widths, so ToString mirrors the
            // Write layout without CR LF.
            return String.Format("{0,1:C}{1,3:C}{2,6:C}{3,13:C}{4,4:C}{5,8:C}",
                (char)this.nType,
                encUnicode.GetString(Encoding.Convert(encMSS, encUnicode, filiaal)),
                encUnicode.GetString(Encoding.Convert(encMSS, encUnicode, datum)),
                encUnicode.GetString(Encoding.Convert(encMSS, encUnicode, plunr)),
                encUnicode.GetString(Encoding.Convert(encMSS, encUnicode, aantal)),
                encUnicode.GetString(Encoding.Convert(encMSS, encUnicode, bloknr))
                );
        }


        public override byte nType {
            get {
                return (byte)'D';
            }
        }
        public override byte nSortOrder { get { return 0; } }
        public override byte nFil {
            get {
                return Convert.ToByte(encUnicode.GetString(Encoding.Convert(encMSS, encUnicode, filiaal)), NumberFormatInfo.InvariantInfo);
            }
            set {
                encMSS.GetBytes(String.Format("{0:000}", value), 0, 3, filiaal, 0);
            }
        }
        /// <summary>
        /// Same round trip as DCInputXfer.dtDatum: ddMMyy with two-digit years mapped to 1950 to
        /// 2049, and the setter re-parses so that a bad value throws at once.
        /// </summary>
        public DateTime dtDatum {
            get {
                GregorianCalendar gc = new GregorianCalendar();
                DateTimeFormatInfo dateFormat = new DateTimeFormatInfo();
                gc.TwoDigitYearMax = dtMax.Year;
                dateFormat.Calendar = gc;

                return DateTime.ParseExact(encUnicode.GetString(Encoding.Convert(encMSS, encUnicode, datum)), "ddMMyy", dateFormat);
            }
            set {
                encMSS.GetBytes(String.Format("{0:ddMMyy}", value), 0, 6, datum, 0);

                DateTime x = this.dtDatum;
            }
        }
        public string sPLU {
            get {
                return encUnicode.GetString(Encoding.Convert(encMSS, encUnicode, plunr)).TrimEnd('\0');
            }
            set {
                byte nCheckDigit = 0; uint nProductCode = 0;
                // PLU2MSS fills plunr through ref; trailing zero bytes are then turned into
                // spaces, working back from the end.
                BarCode.PLU2MSS(value, ref plunr, ref nCheckDigit, ref nProductCode);

                for (int i = plunr.Length - 1; i >= 0; --i) {
                    if (0 != plunr[i]) {
                        break;
                    }
                    plunr[i] = (byte)' ';
                }
            }
        }
        public ushort nAantal {
            get {
                return Convert.ToUInt16(encUnicode.GetString(Encoding.Convert(encMSS, encUnicode, aantal)), NumberFormatInfo.InvariantInfo);
            }
            set {
                encMSS.GetBytes(String.Format("{0:0000}", value), 0, 4, aantal, 0);
            }
        }
        public uint nBlokNr {
            get {
                return Convert.ToUInt32(encUnicode.GetString(Encoding.Convert(encMSS, encUnicode, bloknr)), NumberFormatInfo.InvariantInfo);
            }
            set {
                // Pads to eight digits, e.g. 5 is stored as "00000005".
                encMSS.GetBytes(String.Format("{0:00000000}", value), 0, 8, bloknr, 0);
            }
        }

    }

