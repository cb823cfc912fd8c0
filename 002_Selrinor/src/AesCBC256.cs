/*
 * Runs AES-256-CBC with PKCS7 padding over byte-array slices and over byte ranges of memory
 * streams, and reports failures as an FError in the caller's domain instead of throwing. Encrypt
 * and Decrypt pass the whole slice to one TransformFinalBlock call. The stream variants go through
 * TransformStream, which reads the range in 64 KB chunks so that only the last chunk is padded or
 * has its padding checked. Every path builds its transform from NewProvider with the caller's key
 * and IV.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Selrinor {
    /// <summary>
    /// AES-256 in CBC mode with PKCS7 padding. A fresh provider is made for every call, so calls
    /// from several threads need no locking.
    /// </summary>
    public static class AesCBC256 {
        /// <summary>
        /// Chunk size for the stream path; it is a multiple of the 16-byte AES block, which
        /// TransformBlock requires for every non-final chunk.
        /// </summary>
        private const int BUFSIZE = 64 * 1024;

        /// <summary>
        /// PKCS7 always adds 1 to 16 bytes, so the ciphertext is the length rounded up to the next
        /// multiple of 16: 20 bytes become 32, and 32 become 48.
        /// </summary>
        public static bool Encrypt(byte[] theKey, byte[] theIV, byte[] theData, int offset, int length, out byte[] theEncrypted, string theErrorDomain, ref FError error) {
            return Transform(true, theKey, theIV, theData, offset, length, out theEncrypted, theErrorDomain, ref error);
        }

        /// <summary>
        /// A wrong key or damaged data usually shows as a padding failure, which is caught in
        /// Transform and returned as an error.
        /// </summary>
        public static bool Decrypt(byte[] theKey, byte[] theIV, byte[] theData, int offset, int length, out byte[] theDecrypted, string theErrorDomain, ref FError error) {
            return Transform(false, theKey, theIV, theData, offset, length, out theDecrypted, theErrorDomain, ref error);
        }

        /// <summary>
        /// Encrypts length bytes of theInput from offset and writes the ciphertext at theOutput's
        /// current position.
        /// </summary>
        public static bool EncryptStream(byte[] theKey, byte[] theIV, MemoryStream theInput, string theInputDescription, long offset, long length,
            MemoryStream theOutput, string theOutputDescription, string theErrorDomain, ref FError error) {
            return TransformStream(true, theKey, theIV, theInput, theInputDescription, offset, length, theOutput, theOutputDescription, theErrorDomain, ref error);
        }

        /// <summary>
        /// Decrypts length bytes of theInput from offset and writes the plaintext at theOutput's
        /// current position. Bad padding (wrong key or damaged data) fails.
        /// </summary>
        public static bool DecryptStream(byte[] theKey, byte[] theIV, MemoryStream theInput, string theInputDescription, long offset, long length,
            MemoryStream theOutput, string theOutputDescription, string theErrorDomain, ref FError error) {
            return TransformStream(false, theKey, theIV, theInput, theInputDescription, offset, length, theOutput, theOutputDescription, theErrorDomain, ref error);
        }

        private static AesCryptoServiceProvider NewProvider() {
            AesCryptoServiceProvider aes = new AesCryptoServiceProvider();
            aes.KeySize = 256;
            aes.BlockSize = 128;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            return aes;
        }

        /// <summary>
        /// Any exception, such as a bad key or IV length or bad padding, becomes an FError in
        /// theErrorDomain; on failure theResult stays null.
        /// </summary>
        private static bool Transform(bool theEncrypt, byte[] theKey, byte[] theIV, byte[] theData, int offset, int length, out byte[] theResult, string theErrorDomain, ref FError error) {
            theResult = null;
            try {
                using (AesCryptoServiceProvider aes = NewProvider()) {
                    // The IV must be one AES block of 16 bytes.
                    using (ICryptoTransform t = theEncrypt ? aes.CreateEncryptor(theKey, theIV) : aes.CreateDecryptor(theKey, theIV)) {
                        theResult = t.TransformFinalBlock(theData, offset, length);
                    }
                }
            } catch (Exception e) {
                error = new FError(theErrorDomain, -1, (theEncrypt ? "AES encrypt failed: " : "AES decrypt failed: ") + e.Message);
                return false;
            }
            return true;
        }

        private static bool TransformStream(bool theEncrypt, byte[] theKey, byte[] theIV, MemoryStream theInput, string theInputDescription, long offset, long length,
            MemoryStream theOutput, string theOutputDescription, string theErrorDomain, ref FError error) {
            try {
                using (AesCryptoServiceProvider aes = NewProvider()) {
                    using (ICryptoTransform t = theEncrypt ? aes.CreateEncryptor(theKey, theIV) : aes.CreateDecryptor(theKey, theIV)) {
                        byte[] inBuf = new byte[BUFSIZE];
                        // Holds a full chunk plus two blocks of room for whatever TransformBlock
                        // writes; the number of bytes it actually wrote is taken from its return
                        // value.
                        byte[] outBuf = new byte[BUFSIZE + 2 * t.OutputBlockSize];
                        // The range starts at offset regardless of where the caller left the input
                        // stream; on success the position ends just past the range.
                        theInput.Position = offset;
                        long remaining = length;
                        // Full buffers go through TransformBlock; the last, possibly partial, one
                        // through TransformFinalBlock, which adds or checks the padding.
                        for (;;) {
                            // Example: a length of 150,000 is read as 65,536, then 65,536, then a
                            // final chunk of 18,928 bytes. A length of 0 goes straight to
                            // TransformFinalBlock with no bytes, which for encryption gives one
                            // 16-byte padding block.
                            int toRead = (int)Math.Min(BUFSIZE, remaining);
                            int count = 0;
                            // Read may return fewer bytes than asked, so the loop keeps reading
                            // until the chunk is full.
                            while (count < toRead) {
                                int read = theInput.Read(inBuf, count, toRead - count);
                                // A read that returns nothing means the stream ends before offset
                                // plus length; the message gives the whole length asked for, not
                                // the bytes still missing.
                                if (read <= 0) {
                                    error = new FError(theErrorDomain, -1, "failed to read " + length + " bytes from " + theInputDescription);
                                    return false;
                                }
                                count += read;
                            }
                            remaining -= count;
                            // A range that is an exact multiple of the chunk size still ends here:
                            // a 65,536-byte range is one final call and encrypts to 65,552 bytes.
                            if (remaining == 0) {
                                byte[] last = t.TransformFinalBlock(inBuf, 0, count);
                                theOutput.Write(last, 0, last.Length);
                                break;
                            }
                            // The decryptor may hold back a block until the final call, so written
                            // can be smaller than count.
                            int written = t.TransformBlock(inBuf, 0, count, outBuf, 0);
                            theOutput.Write(outBuf, 0, written);
                        }
                    }
                }
            } catch (Exception e) {
                // Bad padding on decryption surfaces here; any chunks already written stay in
                // theOutput.
                error = new FError(theErrorDomain, -1, (theEncrypt ? "failed to encrypt " : "failed to decrypt ") + theInputDescription + " into " + theOutputDescription + ": " + e.Message);
                return false;
            }
            return true;
        }
    }
}
