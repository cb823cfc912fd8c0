using System;
using System.IO;
using System.Security.Cryptography;

namespace Selrinor {
    public static class MD5Hash {
        /// <summary>
        /// Hashes length bytes of theStream from offset, leaving the stream's position just after
        /// them.
        /// </summary>
        public static byte[] ComputeHash(Stream theStream, long offset, long length) {
            using (MD5 md5 = MD5.Create()) {
                return SHA1Hash.HashRange(md5, theStream, offset, length);
            }
        }

        /// <summary>
        /// Base64 of the MD5 of theData, the form of a Content-MD5 header.
        /// </summary>
        public static string HashDataBase64Encode(byte[] theData) {
            return HashDataBase64Encode(theData, 0, theData.Length);
        }

        public static string HashDataBase64Encode(byte[] theData, int offset, int length) {
            using (MD5 md5 = MD5.Create()) {
                return Convert.ToBase64String(md5.ComputeHash(theData, offset, length));
            }
        }
    }
}
