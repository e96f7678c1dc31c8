/*
 * End record 'Z' of 39 bytes: prefix, ushort sequence number, end date as an OLE Automation
 * double, end time as hundredths of a second since midnight, and 24 zero bytes.
 */
using System;

    internal class JournaalVerkoopEinde : JournaalMember {

        ushort je_seq = 0;
        DateTime je_eindd;
        TimeSpan je_eindt;
        byte[] b = new byte[24];

        public override void Write(System.IO.BinaryWriter bw) {
            if (null == bw) {
                throw new System.ArgumentNullException();
            }

            bw.Write(this.nPrefix);
            bw.Write(this.je_seq);
            bw.Write(this.je_eindd.ToOADate());

            // Same packing as the header: e.g. 09:30:00.000 gives (9*60+30)*60*100 = 3420000.
            int nMilliseconds = this.je_eindt.Hours;
            nMilliseconds = 60 * nMilliseconds + this.je_eindt.Minutes;
            nMilliseconds = 60 * nMilliseconds + this.je_eindt.Seconds;
            nMilliseconds = 100 * nMilliseconds + this.je_eindt.Milliseconds / 10;

            bw.Write(nMilliseconds);
            bw.Write(this.b);

        }

        public override byte nPrefix { get { return (byte)'Z'; } }
    }
