using System;
using System.IO;
using System.Security.Cryptography;

namespace Selrinor {
    public static class SHA1Hash {
        private const int BUFSIZE = 64 * 1024;

        /// <summary>
        /// Hashes length bytes of theStream from offset, leaving the stream's position just after
        /// them. Stops early if the stream ends first.
        /// </summary>
        public static byte[] ComputeHash(Stream theStream, long offset, long length) {
            using (SHA1 sha1 = SHA1.Create()) {
                return HashRange(sha1, theStream, offset, length);
            }
        }

        /// <summary>
        /// Lower-case hex of the SHA-1 of theData.
        /// </summary>
        public static string HashData(byte[] theData) {
            using (SHA1 sha1 = SHA1.Create()) {
                return LowerHex(sha1.ComputeHash(theData));
            }
        }

        internal static byte[] HashRange(HashAlgorithm theAlgorithm, Stream theStream, long offset, long length) {
            byte[] buf = new byte[BUFSIZE];
            theStream.Position = offset;
            long remaining = length;
            while (remaining > 0) {
                int read = theStream.Read(buf, 0, (int)Math.Min(BUFSIZE, remaining));
                if (read <= 0) {
                    break;
                }
                theAlgorithm.TransformBlock(buf, 0, read, null, 0);
                remaining -= read;
            }
            theAlgorithm.TransformFinalBlock(buf, 0, 0);
            return theAlgorithm.Hash;
        }

        internal static string LowerHex(byte[] theBytes) {
            return BitConverter.ToString(theBytes).Replace("-", "").ToLowerInvariant();
        }
    }
}
