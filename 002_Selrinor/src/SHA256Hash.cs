using System.IO;
using System.Security.Cryptography;

namespace Selrinor {
    public static class SHA256Hash {
        /// <summary>
        /// Lower-case hex of the SHA-256 of theData, as signature version 4 and signed requests
        /// expect it.
        /// </summary>
        public static string HashData(byte[] theData) {
            using (SHA256 sha256 = SHA256.Create()) {
                return SHA1Hash.LowerHex(sha256.ComputeHash(theData));
            }
        }

        /// <summary>
        /// Lower-case hex of the SHA-256 of theStream from its current position to its end.
        /// </summary>
        public static string HashStream(MemoryStream theStream) {
            using (SHA256 sha256 = SHA256.Create()) {
                return SHA1Hash.LowerHex(sha256.ComputeHash(theStream));
            }
        }
    }
}
