/*
 * Defines binary journal records and the containers that hold them. JournaalSequence keeps
 * JournaalMember objects in insertion order and writes them into .DC files chosen by the nFil and
 * nKassa of each JournaalHeader; each record's Write then adds its fixed layout, starting with its
 * prefix byte, to the file that is currently open. Amounts are kept as whole hundredths in int
 * fields, written little-endian by BinaryWriter, and text is kept in zero-padded code page 850
 * arrays of fixed length. JournaalTransactie only groups the records of one transaction and has no
 * serialization of its own.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

    internal class JournaalSequence {

        /// <summary>
        /// Writes every member in insertion order under sPath; a file stays open until a header
        /// with a different nFil or nKassa arrives, and only the last open file is closed at the
        /// end.
        /// </summary>
        public void Write(string sPath) {

            if (null == sPath) {
                throw new System.ArgumentNullException();
            }

            // Null until the first header, so the first header always opens a file.
            byte? nFil = null;
            byte? nKassa = null;
            FileStream fs = null;
            BinaryWriter bw = null;

            // Members before the first header reach Write with a null writer, which the record
            // Write methods shown here reject with ArgumentNullException, so a sequence must start
            // with a header.
            foreach (JournaalMember jm in this.jm) {

                if (jm is JournaalHeader) {
                    JournaalHeader jh = (JournaalHeader)jm;

                    // Consecutive headers with the same nFil and nKassa keep writing to the same
                    // file.
                    if ((nFil != jh.nFil) || (nKassa != jh.nKassa)) {
                        nFil = jh.nFil;
                        nKassa = jh.nKassa;

                        string sFile = null;
                        // Stores below 100 use a two-digit number in the file name, e.g. nFil 7
                        // and nKassa 3 give sPath\K9100703\VRK0703.DC, while nFil 123 gives
                        // sPath\K9112303\VR12303.DC.
                        if (nFil < 100) {
                            sFile = string.Format(@"{0}\K91{1:D3}{2:D2}\VRK{1:D2}{2:D2}.DC", sPath, nFil, nKassa);
                        }
                        else {
                            sFile = string.Format(@"{0}\K91{1:D3}{2:D2}\VR{1:D3}{2:D2}.DC", sPath, nFil, nKassa);
                        }

                        // Closes the previous file before the next one is opened.
                        if (null != bw) {
                            bw.Close();
                        }
                        if (null != fs) {
                            fs.Close();
                        }

                        // Creates the per-store folder if it is missing; FileMode.Append means
                        // that returning to an earlier nFil/nKassa pair, or running again, adds to
                        // the end of the existing file.
                        Directory.CreateDirectory(Path.GetDirectoryName(sFile));
                        fs = new FileStream(sFile, FileMode.Append, FileAccess.Write, FileShare.None);
                        bw = new BinaryWriter(fs);
                    }
                }

                // Headers are written too, after the switch, so each file starts with the header
                // that selected it.
                jm.Write(bw);
            }

            if (null != bw) {
                bw.Close();
            }
            if (null != fs) {
                fs.Close();
            }
        }

        public void Add(JournaalMember m) {

            if (null == jm) {
                throw new System.ArgumentNullException();
            }

            jm.Add(m);
        }

        /// <summary>
        /// Insertion order is the output order, and Write depends on it for the header switching.
        /// </summary>
        private List<JournaalMember> jm = new List<JournaalMember>();

    }

    /// <summary>
    /// Settlement record 'T' of 53 bytes: prefix, seven int amounts, cashier, 20-byte remark, one
    /// byte and one zero byte.
    /// </summary>
    internal class JournaalAfrekening : JournaalMember {

        int ja_totaal = 0;
        int ja_contant = 0;
        int ja_wissel = 0;
        int ja_korting = 0;
        int ja_rbedrag = 0;
        int ja_fbedrag = 0;
        int ja_spaar = 0;
        ushort ja_kassier = 0;
        byte[] ja_opm = new byte[20];
        byte ja_sactie = 0;

        private static readonly Encoding encMSS = Encoding.GetEncoding(850);
        private static readonly Encoding encUnicode = Encoding.Unicode;

        /// <summary>
        /// The field order here is the on-disk layout; ints take four bytes and the ushort two,
        /// little-endian.
        /// </summary>
        public override void Write(BinaryWriter bw) {

            if (null == bw) {
                throw new System.ArgumentNullException();
            }

            bw.Write(this.nPrefix);
            bw.Write(this.ja_totaal);
            bw.Write(this.ja_contant);
            bw.Write(this.ja_wissel);
            bw.Write(this.ja_korting);
            bw.Write(this.ja_rbedrag);
            bw.Write(this.ja_fbedrag);
            bw.Write(this.ja_spaar);
            bw.Write(this.ja_kassier);
            bw.Write(this.ja_opm);
            bw.Write(this.ja_sactie);
            bw.Write(new byte[1]);
        }

        public override byte nPrefix { get { return (byte)'T'; } }

        public decimal dTotaal {
            get { return new decimal(this.ja_totaal) / 100; }
            // Stores hundredths using decimal.Round, which rounds half to even: 12.345 becomes
            // 1234 and 12.355 becomes 1236; values beyond the int range make the cast throw
            // OverflowException.
            set { this.ja_totaal = (int)(decimal.Round(value * 100)); }
        }
        public decimal dContant {
            get { return new decimal(this.ja_contant) / 100; }
            set { this.ja_contant = (int)(decimal.Round(value * 100)); }
        }
        public decimal dWissel {
            get { return new decimal(this.ja_wissel) / 100; }
            set { this.ja_wissel = (int)(decimal.Round(value * 100)); }
        }
        public decimal dRBedrag {
            get { return new decimal(this.ja_rbedrag) / 100; }
            set { this.ja_rbedrag = (int)(decimal.Round(value * 100)); }
        }
        public decimal dFBedrag {
            get { return new decimal(this.ja_fbedrag) / 100; }
            set { this.ja_fbedrag = (int)(decimal.Round(value * 100)); }
        }
        /// <summary>
        /// Stored and written as is, without the scaling by 100 used for the amounts.
        /// </summary>
        public int nSpaar {
            get { return this.ja_spaar; }
            set { this.ja_spaar = value; }
        }
        public ushort nKassier {
            get { return this.ja_kassier; }
            set { this.ja_kassier = value; }
        }
        /// <summary>
        /// The getter drops trailing NUL bytes, so a short remark reads back without its padding.
        /// </summary>
        public string sOpm {
            get { return encUnicode.GetString(Encoding.Convert(encMSS, encUnicode, this.ja_opm)).TrimEnd('\0'); }
            set {
                // A fresh zero array clears leftover bytes from a longer earlier value.
                this.ja_opm = new byte[20];
                int nCount = encMSS.GetByteCount(value);
                // Text longer than 20 bytes is cut to 20; because the encoding is single-byte, the
                // byte count doubles as the character count passed to GetBytes. A null value
                // throws from GetByteCount.
                if (nCount > this.ja_opm.GetLength(0)) {
                    nCount = this.ja_opm.GetLength(0);
                }
                encMSS.GetBytes(value, 0, nCount, this.ja_opm, 0);
            }
        }

    }

    /// <summary>
    /// Receipt record 'D' of 53 bytes: prefix, 30-byte description, amounts, date, register numbers
    /// and a status byte.
    /// </summary>
    internal class JournaalOntvangst : JournaalMember {

        ushort jo_verk = 0;
        int jo_grbrek = 0;
        int jo_bedrag = 0;
        ushort jo_datum = 0;
        ushort jo_fil = 0;
        ushort jo_kassa = 0;
        ushort jo_bon = 0;
        byte jo_status = 0;
        byte[] jo_oms = new byte[30];

        private static readonly Encoding encMSS = Encoding.GetEncoding(850);
        private static readonly Encoding encUnicode = Encoding.Unicode;

        public override void Write(BinaryWriter bw) {

            if (null == bw) {
                throw new System.ArgumentNullException();
            }

            bw.Write(this.nPrefix);
            bw.Write(this.jo_oms);
            bw.Write(this.jo_verk);
            bw.Write(this.jo_grbrek);
            bw.Write(this.jo_bedrag);
            bw.Write(this.jo_datum);
            bw.Write(this.jo_fil);
            bw.Write(this.jo_kassa);
            bw.Write(this.jo_bon);
            bw.Write(this.jo_status);
            // Three zero bytes end the record.
            bw.Write(new byte[3]);
        }

        public override byte nPrefix { get { return (byte)'D'; } }

        public string sOms {
            get { return encUnicode.GetString(Encoding.Convert(encMSS, encUnicode, this.jo_oms)).TrimEnd('\0'); }
            set {
                jo_oms = new byte[30];
                int nCount = encMSS.GetByteCount(value);
                if (nCount > this.jo_oms.GetLength(0)) {
                    nCount = this.jo_oms.GetLength(0);
                }
                encMSS.GetBytes(value, 0, nCount, this.jo_oms, 0);
            }
        }
        public ushort nVerk {
            get { return this.jo_verk; }
            set { this.jo_verk = value; }
        }
        public decimal dBedrag {
            get { return new decimal(this.jo_bedrag) / 100; }
            set { this.jo_bedrag = (int)(decimal.Round(value * 100)); }
        }
        /// <summary>
        /// Bit 0 of jo_status marks a voided item; the setter changes only that bit and keeps the
        /// others.
        /// </summary>
        public bool bIsItemVoid {
            get { return (1 == (this.jo_status & 0x01)); }
            set {
                if (value) {
                    this.jo_status |= 0x01;
                }
                else {
                    // The mask is built as an int and needs unchecked to become the byte 0xFE.
                    this.jo_status &= unchecked((byte)~(0x01));
                }
            }
        }

    }

    /// <summary>
    /// Expense record 'U' of 53 bytes: prefix, 30-byte description, two int amounts, five ushort
    /// fields, a two-byte kind code and two zero bytes.
    /// </summary>
    internal class JournaalVerkoopUitgave : JournaalMember {

        int ju_grbrek = 0;
        int ju_bedrag = 0;
        ushort ju_verk = 0;
        ushort ju_datum = 0;
        ushort ju_fil = 0;
        ushort ju_kassa = 0;
        ushort ju_bon = 0;
        byte[] ju_oms = new byte[30];
        byte[] ju_soort = new byte[2];

        private static readonly Encoding encMSS = Encoding.GetEncoding(850);
        private static readonly Encoding encUnicode = Encoding.Unicode;

        public override void Write(BinaryWriter bw) {

            if (null == bw) {
                throw new System.ArgumentNullException();
            }

            bw.Write(this.nPrefix);
            bw.Write(this.ju_oms);
            bw.Write(this.ju_grbrek);
            bw.Write(this.ju_bedrag);
            bw.Write(this.ju_verk);
            bw.Write(this.ju_datum);
            bw.Write(this.ju_fil);
            bw.Write(this.ju_kassa);
            bw.Write(this.ju_bon);
            bw.Write(this.ju_soort);
            bw.Write(new byte[2]);
        }

        public override byte nPrefix { get { return (byte)'U'; } }

        public string sOms {
            get { return encUnicode.GetString(Encoding.Convert(encMSS, encUnicode, this.ju_oms)).TrimEnd('\0'); }
            set {
                ju_oms = new byte[30];
                int nCount = encMSS.GetByteCount(value);
                if (nCount > this.ju_oms.GetLength(0)) {
                    nCount = this.ju_oms.GetLength(0);
                }
                encMSS.GetBytes(value, 0, nCount, this.ju_oms, 0);
            }
        }
        public decimal dGrBrek {
            get { return new decimal(this.ju_grbrek) / 100; }
            set { this.ju_grbrek = (int)(decimal.Round(value * 100)); }
        }
        public string sSoort {
            get { return encUnicode.GetString(Encoding.Convert(encMSS, encUnicode, this.ju_soort)).TrimEnd('\0'); }
            set {
                // Two bytes at most; longer codes are cut off and shorter ones are zero-padded.
                ju_soort = new byte[2];
                int nCount = encMSS.GetByteCount(value);
                if (nCount > this.ju_soort.GetLength(0)) {
                    nCount = this.ju_soort.GetLength(0);
                }
                encMSS.GetBytes(value, 0, nCount, this.ju_soort, 0);
            }
        }

    }

    /// <summary>
    /// Payment record 'B' of 13 bytes: prefix, type, number, two zero bytes, then the amount paid
    /// and the currency amount in hundredths.
    /// </summary>
    internal class JournaalBetaalmiddel : JournaalMember {

        byte jb_type = 0;
        byte jb_nr = 0;
        int jb_betaald = 0;
        int jb_valuta = 0;

        public override void Write(BinaryWriter bw) {

            if (null == bw) {
                throw new System.ArgumentNullException();
            }

            bw.Write(this.nPrefix);
            bw.Write(this.jb_type);
            bw.Write(this.jb_nr);
            // Two zero bytes place the ints after four bytes of byte-sized fields.
            bw.Write(new byte[2]);
            bw.Write(this.jb_betaald);
            bw.Write(this.jb_valuta);
        }

        public override byte nPrefix { get { return (byte)'B'; } }

        public byte nType {
            get { return this.jb_type; }
            set { this.jb_type = value; }
        }
        public byte nNr {
            get { return this.jb_nr; }
            set { this.jb_nr = value; }
        }
        public decimal dBetaald {
            get { return new decimal(this.jb_betaald) / 100; }
            set { this.jb_betaald = (int)(decimal.Round(value * 100)); }
        }
        public decimal dValuta {
            get { return new decimal(this.jb_valuta) / 100; }
            set { this.jb_valuta = (int)(decimal.Round(value * 100)); }
        }

    }

    /// <summary>
    /// Holds the records of one transaction, one header, one settlement and one end record plus
    /// lists of lines, receipts, expenses and payments, together with flags and type names; it has
    /// no logic beyond getters and setters.
    /// </summary>
    internal class JournaalTransactie {

        bool m_bIgnore = false;
        bool m_bVoid = false;
        bool m_bInvert = false;

        /// <summary>
        /// Each transaction starts with its own empty header, settlement and end record, so the
        /// properties are non-null unless a caller assigns null.
        /// </summary>
        JournaalHeader m_jh = new JournaalHeader();
        List<JournaalRecord> m_jr = new List<JournaalRecord>();
        List<JournaalOntvangst> m_jo = new List<JournaalOntvangst>();
        List<JournaalUitgave> m_ju = new List<JournaalUitgave>();
        JournaalAfrekening m_ja = new JournaalAfrekening();
        List<JournaalBetaalmiddel> m_jb = new List<JournaalBetaalmiddel>();
        JournaalEinde m_je = new JournaalEinde();

        int m_nTransactionStatusId;

        string m_sTransactionObjectTypeName, m_sLineItemObjectTypeName, m_sParentLineItemObjectTypeName;

        public bool bIgnore {
            get {
                return this.m_bIgnore;
            }
            set {
                this.m_bIgnore = value;
            }
        }
        public bool bVoid {
            get {
                return this.m_bVoid;
            }
            set {
                this.m_bVoid = value;
            }
        }
        public bool bInvert {
            get {
                return this.m_bInvert;
            }
            set {
                this.m_bInvert = value;
            }
        }
        public int nTransactionStatusId {
            get {
                return this.m_nTransactionStatusId;
            }
            set {
                this.m_nTransactionStatusId = value;
            }
        }
        public string sTransactionObjectTypeName {
            get {
                return m_sTransactionObjectTypeName;
            }
            set {
                m_sTransactionObjectTypeName = value;
            }
        }
        public string sLineItemObjectTypeName {
            get {
                return m_sLineItemObjectTypeName;
            }
            set {
                m_sLineItemObjectTypeName = value;
            }
        }
        public string sParentLineItemObjectTypeName {
            get {
                return m_sParentLineItemObjectTypeName;
            }
            set {
                m_sParentLineItemObjectTypeName = value;
            }
        }
        public JournaalHeader jh {
            get { return m_jh; }
            set { m_jh = value; }
        }
        public List<JournaalRecord> jr {
            get { return m_jr; }
            set { m_jr = value; }
        }
        public List<JournaalOntvangst> jo {
            get { return m_jo; }
            set { m_jo = value; }
        }
        public List<JournaalUitgave> ju {
            get { return m_ju; }
            set { m_ju = value; }
        }
        public JournaalAfrekening ja {
            get { return m_ja; }
            set { m_ja = value; }
        }
        public List<JournaalBetaalmiddel> jb {
            get { return m_jb; }
            set { m_jb = value; }
        }
        public JournaalEinde je {
            get { return m_je; }
            set { m_je = value; }
        }

    }
