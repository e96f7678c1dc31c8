/*
 * Wraps the handle-based ZipUnmanaged and UnzipUnmanaged functions in objects: the constructor
 * gets a handle, every method passes it on with its arguments and returns the native result
 * unchanged, and the finalizer releases the handle when the object is collected.
 */
using System;

    public class Zip {

        public Zip() {
            this.nHandle = ZipUnmanaged.ctor();
        }
        /// <summary>
        /// Releases the handle only when the garbage collector finalizes the object; there is no
        /// Dispose, so release time is not deterministic.
        /// </summary>
        ~Zip() {
            ZipUnmanaged.dtor(this.nHandle);
        }

        public int Init() {
            return ZipUnmanaged.Init(this.nHandle);
        }
        public void SetRootFolder(string sRootFolder) {
            ZipUnmanaged.SetRootFolder(this.nHandle, sRootFolder);
        }
        public void SetArchivePath(string sArchivePath) {
            ZipUnmanaged.SetArchivePath(this.nHandle, sArchivePath);
        }
        public void SetCompressionLevel(int nLevel) {
            ZipUnmanaged.SetCompressionLevel(this.nHandle, nLevel);
        }
        public int AddFile(string sFilePath) {
            return ZipUnmanaged.AddFile(this.nHandle, sFilePath);
        }
        public int Go(ref ZipUnmanaged.eZipError nErrorCode) {
            int nResult = ZipUnmanaged.Zip(this.nHandle, ref nErrorCode);
            // Keeps the wrapper reachable until the native call returns; without it the object
            // could be finalized once nHandle has been read, and dtor would free the handle while
            // Zip still uses it.
            GC.KeepAlive(this);
            return nResult;
        }

        private UInt16 nHandle;

    }
    public class Unzip {

        public Unzip() {
            this.nHandle = UnzipUnmanaged.ctor();
        }
        ~Unzip() {
            UnzipUnmanaged.dtor(this.nHandle);
        }

        public int Init() {
            return UnzipUnmanaged.Init(this.nHandle);
        }
        public void SetExtractFolder(string sExtractFolder) {
            UnzipUnmanaged.SetExtractFolder(this.nHandle, sExtractFolder);
        }
        public void SetArchivePath(string sArchivePath) {
            UnzipUnmanaged.SetArchivePath(this.nHandle, sArchivePath);
        }
        public int Go(ref UnzipUnmanaged.eUnzipError nErrorCode) {
            int nResult = UnzipUnmanaged.Unzip(this.nHandle, ref nErrorCode);
            // Same reason as in Zip.Go: the finalizer must not release the handle during the
            // native Unzip call.
            GC.KeepAlive(this);
            return nResult;
        }

        private UInt16 nHandle;

    }
