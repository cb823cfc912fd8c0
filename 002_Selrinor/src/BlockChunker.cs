/*
 * Splits a stream into pieces of at most a fixed size for the Chunker interface. Callers alternate
 * HasMoreChunks and ReadChunkIntoBuffer, and a running count of bytes read, compared with the
 * stream's Length, decides when the stream is exhausted. The chunker owns the stream and disposes
 * it.
 */
using System;
using System.IO;
using System.Reflection;
using Selrinor;
using log4net;

namespace Selrinor
{
    public class BlockChunker : Selrinor.Chunker, IDisposable
    {
        /// <summary>
        /// The cap must fit in an int because it becomes a Read count and a MemoryStream length.
        /// </summary>
        public BlockChunker(Stream theStream, long theMaxChunkSize)
        {
            this._stream = theStream;
            this._maxChunkSize = theMaxChunkSize;
            if (this._maxChunkSize > int.MaxValue)
            {
                throw new Exception("max chunk size > int.MaxValue");
            }
        }

        /// <summary>
        /// Returns null with error set when Length throws, for example on a stream that doesn't
        /// support seeking.
        /// </summary>
        public Boolean? HasMoreChunks(ref FError error)
        {
            try
            {
                return this._bytesReceived < this._stream.Length;
            }
            catch (Exception e)
            {
                error = new FError(GetErrorDomain(), -1, e.Message);
                return null;
            }
        }

        /// <summary>
        /// Example: a 10 MB stream with a 4 MB cap gives chunks of 4, 4 and 2 MB, provided each
        /// Read returns everything requested.
        /// </summary>
        public bool ReadChunkIntoBuffer(MemoryStream theBuffer, ref FError error)
        {
            try
            {
                if (theBuffer.Length < this._maxChunkSize)
                {
                    // Grows the buffer so the array returned by GetBuffer can hold a full chunk.
                    theBuffer.SetLength(this._maxChunkSize);
                }
                theBuffer.Position = 0;
                long bytesToCopy = this._stream.Length - this._bytesReceived;
                if (bytesToCopy > this._maxChunkSize)
                {
                    bytesToCopy = this._maxChunkSize;
                }
                // A single Read may return fewer bytes than requested. The buffer length is set to
                // what actually arrived, and the rest is read on later calls because
                // _bytesReceived counts only bytes actually read.
                int amountRead = this._stream.Read(theBuffer.GetBuffer(), 0, (int)bytesToCopy);
                theBuffer.SetLength(amountRead);
                this._bytesReceived += amountRead;
                return true;
            }
            catch (Exception e)
            {
                BlockChunker.log.Debug(e.ToString());
                error = new FError(GetErrorDomain(), -1, e.Message);
                return false;
            }
        }

        /// <summary>
        /// The stream is nulled after disposal, so a repeat Dispose does nothing. Later
        /// HasMoreChunks or ReadChunkIntoBuffer calls fail through their exception handlers.
        /// </summary>
        public void Dispose()
        {
            if (this._stream != null)
            {
                this._stream.Dispose();
                this._stream = null;
            }
        }

        #region internal
        static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private Stream _stream;
        private long _maxChunkSize;
        private long _bytesReceived = 0;

        private string GetErrorDomain()
        {
            return "BlockChunkerErrorDomain";
        }
        #endregion
    }
}
