/*
 * Holds three memory streams, one each for plain, compressed and encrypted-compressed data, each
 * presized to Streams.STANDARD_LOH_BUFFER_SIZE.
 */
using System.IO;

namespace Selrinor {
    public class BufferSet : System.IDisposable {
        public BufferSet() {
            PlainTextBuffer = new MemoryStream(Streams.STANDARD_LOH_BUFFER_SIZE);
            CompressedBuffer = new MemoryStream(Streams.STANDARD_LOH_BUFFER_SIZE);
            EncryptedCompressedBuffer = new MemoryStream(Streams.STANDARD_LOH_BUFFER_SIZE);
        }

        public MemoryStream PlainTextBuffer { get; private set; }
        public MemoryStream CompressedBuffer { get; private set; }
        public MemoryStream EncryptedCompressedBuffer { get; private set; }
        /// <summary>
        /// An optional second set attached by the caller; Dispose does not dispose it, so whoever
        /// sets it must release it.
        /// </summary>
        public BufferSet ValidationBufferSet { get; set; }

        #region Dispose
        public void Dispose() {
            this.Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the managed path frees anything; after disposal the three buffer properties are
        /// null.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (disposing) {
                PlainTextBuffer.Dispose(); PlainTextBuffer = null;
                CompressedBuffer.Dispose(); CompressedBuffer = null;
                EncryptedCompressedBuffer.Dispose(); EncryptedCompressedBuffer = null;
            }
        }
        #endregion
    }
}
