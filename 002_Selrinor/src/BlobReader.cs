/*
 * Turns a buffer set's encrypted, compressed bytes into plaintext in two stages. First, when a
 * decryptor is set, it decrypts into CompressedBuffer. Then it runs LZ4 inflation into
 * PlainTextBuffer.
 */
using System.IO;
using System.Numerics;

namespace Selrinor
{
    public class BlobReader
    {
        private Decryptor _decryptor;

        public BlobReader(Decryptor theDecryptor)
        {
            this._decryptor = theDecryptor;
        }

        /// <summary>
        /// Decrypt and uncompress buffer set's encrypted data and output to its plaintext buffer.
        /// </summary>
        public bool DecryptAndUncompress(BufferSet theBufferSet, string blobDescription, bool theStretchEncryptionKey, ref FError error)
        {
            // Without a decryptor, the encrypted buffer is treated as already-compressed data and
            // goes straight to inflation.
            MemoryStream compressedStream = theBufferSet.EncryptedCompressedBuffer;
            if (this._decryptor != null)
            {
                Streams.SetLengthAndPositionToZero(theBufferSet.CompressedBuffer);
                // Decrypts the whole buffer from offset 0 to its length. The key-stretching flag
                // comes from the BlobLoc being read.
                if (!this._decryptor.Decrypt(theBufferSet.EncryptedCompressedBuffer, blobDescription, 0L, theBufferSet.EncryptedCompressedBuffer.Length, theStretchEncryptionKey, theBufferSet.CompressedBuffer, ref error))
                {
                    return false;
                }
                compressedStream = theBufferSet.CompressedBuffer;
            }

            Streams.SetLengthAndPositionToZero(theBufferSet.PlainTextBuffer);
            if (!Streams.LZ4Inflate(compressedStream, theBufferSet.PlainTextBuffer, ref error))
            {
                return false;
            }

            return true;
        }
    }
}
