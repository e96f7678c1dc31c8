/*
 * Base class for journal records: each subclass writes its own binary layout and names its prefix
 * byte, and the base gives each instance an Identity number taken from a counter shared by all
 * records.
 */
using System;
using System.IO;

    internal abstract class JournaalMember {

        #region JournaalMember
        public abstract void Write(BinaryWriter bw);
        public abstract byte nPrefix { get; }
        public Int32 Identity {
            get {
                return this.nIdentity;
            }
            set {
                this.nIdentity = value;
            }
        }
        #endregion
        /// <summary>
        /// Increments the shared counter and takes the new value, so the first record created gets
        /// 1, the next 2, and so on across all subclasses.
        /// </summary>
        public JournaalMember() {
            this.nIdentity = JournaalMember.nSeed = JournaalMember.nSeed + 1;
        }
        #region Fields
        private Int32 nIdentity;

        private static Int32 nSeed;
        #endregion
    }
