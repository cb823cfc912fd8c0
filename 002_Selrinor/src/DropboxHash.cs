using System;
using System.IO;
using System.Security.Cryptography;

namespace Selrinor {
    /// <summary>
    /// Dropbox's content hash: the data is split into 4 MiB blocks, each block is hashed with
    /// SHA-256, and the concatenated block hashes are hashed with SHA-256 again.
    /// </summary>
    public static class DropboxHash {
        private const int BLOCK_SIZE = 4 * 1024 * 1024;

        /// <summary>
        /// Lower-case hex content hash of length bytes of theStream from offset.
        /// </summary>
        public static string HashData(MemoryStream theStream, long offset, long length) {
            using (SHA256 overall = SHA256.Create()) {
                using (SHA256 block = SHA256.Create()) {
                    byte[] buf = new byte[BLOCK_SIZE];
                    theStream.Position = offset;
                    long remaining = length;
                    while (remaining > 0) {
                        int read = theStream.Read(buf, 0, (int)Math.Min(BLOCK_SIZE, remaining));
                        if (read <= 0) {
                            break;
                        }
                        byte[] blockHash = block.ComputeHash(buf, 0, read);
                        overall.TransformBlock(blockHash, 0, blockHash.Length, null, 0);
                        remaining -= read;
                    }
                    overall.TransformFinalBlock(buf, 0, 0);
                    return SHA1Hash.LowerHex(overall.Hash);
                }
            }
        }
    }
}
