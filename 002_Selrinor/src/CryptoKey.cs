using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Selrinor {
    /// <summary>
    /// An AES-256-CBC key and IV derived from a password, for version 1 key sets. The output is
    /// the bare ciphertext, with no header, so the same input always encrypts to the same bytes.
    /// Without a salt the key and IV come from one MD5 pass per 16 bytes (OpenSSL's
    /// EVP_BytesToKey, no salt, count 1); with a salt they are stretched with PBKDF2-HMAC-SHA1.
    /// </summary>
    public class CryptoKey {
        private const int KEY_DERIVATION_ROUNDS = 1000;

        private byte[] _key;
        private byte[] _iv;

        public static CryptoKey New(string thePassword, ref FError error) {
            return new CryptoKey().Init(thePassword, null, ref error);
        }

        public static CryptoKey New(string thePassword, byte[] theSalt, ref FError error) {
            return new CryptoKey().Init(thePassword, theSalt, ref error);
        }

        private static string GetErrorDomain() {
            return "CryptoKeyErrorDomain";
        }

        /// <summary>
        /// Writes the ciphertext at theOutBuffer's current position.
        /// </summary>
        public bool Encrypt(MemoryStream theInput, string theDescription, long offset, long length, MemoryStream theOutBuffer, ref FError error) {
            return AesCBC256.EncryptStream(_key, _iv, theInput, theDescription, offset, length, theOutBuffer, "encrypted " + theDescription, GetErrorDomain(), ref error);
        }

        /// <summary>
        /// Writes the plaintext at theOutBuffer's current position.
        /// </summary>
        public bool Decrypt(MemoryStream theInput, string theDescription, long offset, long length, MemoryStream theOutBuffer, ref FError error) {
            return AesCBC256.DecryptStream(_key, _iv, theInput, theDescription, offset, length, theOutBuffer, "decrypted " + theDescription, GetErrorDomain(), ref error);
        }

        private CryptoKey() {
        }

        private CryptoKey Init(string thePassword, byte[] theSalt, ref FError error) {
            byte[] keyAndIV;
            try {
                byte[] passwordBytes = Encoding.UTF8.GetBytes(thePassword);
                if (theSalt == null) {
                    keyAndIV = new byte[ArqConstants.AES_256_KEY_LENGTH + ArqConstants.AES_256_IV_LENGTH];
                    using (MD5 md5 = MD5.Create()) {
                        byte[] previous = new byte[0];
                        for (int filled = 0; filled < keyAndIV.Length; filled += previous.Length) {
                            byte[] input = new byte[previous.Length + passwordBytes.Length];
                            Buffer.BlockCopy(previous, 0, input, 0, previous.Length);
                            Buffer.BlockCopy(passwordBytes, 0, input, previous.Length, passwordBytes.Length);
                            previous = md5.ComputeHash(input);
                            Buffer.BlockCopy(previous, 0, keyAndIV, filled, Math.Min(previous.Length, keyAndIV.Length - filled));
                        }
                    }
                } else {
                    using (Rfc2898DeriveBytes pbkdf2 = new Rfc2898DeriveBytes(passwordBytes, theSalt, KEY_DERIVATION_ROUNDS)) {
                        keyAndIV = pbkdf2.GetBytes(ArqConstants.AES_256_KEY_LENGTH + ArqConstants.AES_256_IV_LENGTH);
                    }
                }
            } catch (Exception e) {
                error = new FError(GetErrorDomain(), -1, "failed to derive key: " + e.Message);
                return null;
            }
            _key = new byte[ArqConstants.AES_256_KEY_LENGTH];
            _iv = new byte[ArqConstants.AES_256_IV_LENGTH];
            Buffer.BlockCopy(keyAndIV, 0, _key, 0, _key.Length);
            Buffer.BlockCopy(keyAndIV, _key.Length, _iv, 0, _iv.Length);
            return this;
        }
    }
}
