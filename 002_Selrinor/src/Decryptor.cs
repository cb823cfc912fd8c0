using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace Selrinor {
    /// <summary>
    /// Reverses Encryptor for one KeySet. Version 1 key sets go through CryptoKey; every other
    /// version reads the "ARQO" layout: magic (4), HMAC-SHA256 (32), master IV (16), data IV and
    /// symmetric key encrypted with the master key (64), then the ciphertext.
    /// </summary>
    public class Decryptor {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const int BUFSIZE = 64 * 1024;
        private const string HEADER = "ARQO";
        private const int HEADER_LEN = 4;
        private const int MASTER_IV_OFFSET = HEADER_LEN + ArqConstants.SHA256_DIGEST_LEN;
        private const int ENCRYPTED_KEYS_OFFSET = MASTER_IV_OFFSET + ArqConstants.AES_256_IV_LENGTH;
        private const int CIPHERTEXT_OFFSET = ENCRYPTED_KEYS_OFFSET + ArqConstants.ENCRYPTED_DATA_IV_AND_SYMMETRIC_KEY_LEN;

        private KeySet _keySet;
        private CryptoKey _cryptoKey;
        private CryptoKey _stretchedCryptoKey;

        public static Decryptor NewWithKeySet(KeySet theKeySet, ref FError error) {
            return new Decryptor().Init(theKeySet, ref error);
        }

        private Decryptor() {
        }

        /// <summary>
        /// The CryptoKeys are made the way Encryptor makes them: from the encryption key read as
        /// UTF-8 text, the stretched one also from BlobIdSalt.
        /// </summary>
        private Decryptor Init(KeySet theKeySet, ref FError error) {
            _keySet = theKeySet;
            if (theKeySet.EncryptionVersion == 1) {
                string utf8Key = Encoding.UTF8.GetString(theKeySet.EncryptionKey);
                _cryptoKey = CryptoKey.New(utf8Key, ref error);
                if (_cryptoKey == null) {
                    return null;
                }
                _stretchedCryptoKey = CryptoKey.New(utf8Key, theKeySet.BlobIdSalt, ref error);
                if (_stretchedCryptoKey == null) {
                    return null;
                }
            }
            return this;
        }

        private static string GetErrorDomain() {
            return "DecryptorErrorDomain";
        }

        /// <summary>
        /// Returns the plaintext of the whole array, or null with error set.
        /// </summary>
        public byte[] Decrypt(byte[] theData, string theDescription, bool theStretchEncryptionKey, ref FError error) {
            using (MemoryStream ins = new MemoryStream(theData)) {
                using (MemoryStream outs = new MemoryStream()) {
                    if (!Decrypt(ins, theDescription, 0, theData.Length, theStretchEncryptionKey, outs, ref error)) {
                        return null;
                    }
                    return outs.ToArray();
                }
            }
        }

        /// <summary>
        /// theOutBuffer is emptied first and then holds the plaintext. theStretchEncryptionKey only
        /// matters for version 1 key sets, as in Encryptor. For other versions the HMAC is checked
        /// before anything is decrypted, so a wrong key set or altered data is refused.
        /// </summary>
        public bool Decrypt(MemoryStream theInput, string theDescription, long offset, long length, bool theStretchEncryptionKey, MemoryStream theOutBuffer, ref FError error) {
            Streams.SetLengthAndPositionToZero(theOutBuffer);
            if (_keySet.EncryptionVersion == 1) {
                CryptoKey key = theStretchEncryptionKey ? _stretchedCryptoKey : _cryptoKey;
                return key.Decrypt(theInput, theDescription, offset, length, theOutBuffer, ref error);
            }

            if (length < CIPHERTEXT_OFFSET) {
                error = new FError(GetErrorDomain(), FileErrorCode.objectDecryptFailed, theDescription + ": not enough bytes for an encrypted object header");
                return false;
            }
            byte[] header = new byte[CIPHERTEXT_OFFSET];
            theInput.Position = offset;
            if (theInput.Read(header, 0, CIPHERTEXT_OFFSET) != CIPHERTEXT_OFFSET) {
                error = new FError(GetErrorDomain(), -1, theDescription + ": failed to read the encrypted object header");
                return false;
            }
            if (!Encoding.ASCII.GetString(header, 0, HEADER_LEN).Equals(HEADER)) {
                error = new FError(GetErrorDomain(), FileErrorCode.objectDecryptFailed, theDescription + ": encrypted object header not found");
                return false;
            }

            // The HMAC covers master IV, encrypted keys and ciphertext, as Encryptor writes it.
            byte[] hmacShouldBe;
            using (HMACSHA256 hmac = new HMACSHA256(_keySet.HmacKey)) {
                hmac.TransformBlock(header, MASTER_IV_OFFSET, CIPHERTEXT_OFFSET - MASTER_IV_OFFSET, null, 0);
                byte[] buf = new byte[BUFSIZE];
                long remaining = length - CIPHERTEXT_OFFSET;
                while (remaining > 0) {
                    int read = theInput.Read(buf, 0, (int)Math.Min(BUFSIZE, remaining));
                    if (read <= 0) {
                        error = new FError(GetErrorDomain(), -1, theDescription + ": failed to read " + length + " bytes");
                        return false;
                    }
                    hmac.TransformBlock(buf, 0, read, null, 0);
                    remaining -= read;
                }
                hmac.TransformFinalBlock(buf, 0, 0);
                hmacShouldBe = hmac.Hash;
            }
            byte[] hmacStored = new byte[ArqConstants.SHA256_DIGEST_LEN];
            Buffer.BlockCopy(header, HEADER_LEN, hmacStored, 0, hmacStored.Length);
            if (!hmacStored.SequenceEqual(hmacShouldBe)) {
                log.Debug("HMAC mismatch for " + theDescription);
                error = new FError(GetErrorDomain(), FileErrorCode.objectDecryptFailed, theDescription + ": HMACSHA256 does not match; wrong encryption password or altered data");
                return false;
            }

            byte[] dataIVAndSymmetricKey = DecryptDataIVAndSymmetricKey(header, theDescription, ref error);
            if (dataIVAndSymmetricKey == null) {
                return false;
            }
            byte[] dataIV = new byte[ArqConstants.AES_256_IV_LENGTH];
            byte[] symmetricKey = new byte[ArqConstants.AES_256_KEY_LENGTH];
            Buffer.BlockCopy(dataIVAndSymmetricKey, 0, dataIV, 0, dataIV.Length);
            Buffer.BlockCopy(dataIVAndSymmetricKey, dataIV.Length, symmetricKey, 0, symmetricKey.Length);
            return AesCBC256.DecryptStream(symmetricKey, dataIV, theInput, theDescription, offset + CIPHERTEXT_OFFSET, length - CIPHERTEXT_OFFSET,
                theOutBuffer, "decrypted " + theDescription, GetErrorDomain(), ref error);
        }

        /// <summary>
        /// Reads the master IV and the decrypted data IV plus symmetric key from the start of an
        /// encrypted object, so Encryptor can encrypt other data with the same keys. Only the header
        /// is read; the HMAC is not checked.
        /// </summary>
        public bool MasterIVDataIVAndSymmetricKeyFromEncryptedObjectHeader(MemoryStream theEncryptedObjectHeader, ref byte[] outMasterIV, ref byte[] outDataIVAndSymmetricKey, ref FError error) {
            byte[] header = new byte[CIPHERTEXT_OFFSET];
            theEncryptedObjectHeader.Position = 0;
            if (theEncryptedObjectHeader.Read(header, 0, CIPHERTEXT_OFFSET) != CIPHERTEXT_OFFSET) {
                error = new FError(GetErrorDomain(), -1, "not enough bytes for an encrypted object header");
                return false;
            }
            if (!Encoding.ASCII.GetString(header, 0, HEADER_LEN).Equals(HEADER)) {
                error = new FError(GetErrorDomain(), -1, "encrypted object header not found");
                return false;
            }
            byte[] dataIVAndSymmetricKey = DecryptDataIVAndSymmetricKey(header, "encrypted object header", ref error);
            if (dataIVAndSymmetricKey == null) {
                return false;
            }
            byte[] masterIV = new byte[ArqConstants.AES_256_IV_LENGTH];
            Buffer.BlockCopy(header, MASTER_IV_OFFSET, masterIV, 0, masterIV.Length);
            outMasterIV = masterIV;
            outDataIVAndSymmetricKey = dataIVAndSymmetricKey;
            return true;
        }

        private byte[] DecryptDataIVAndSymmetricKey(byte[] theHeader, string theDescription, ref FError error) {
            byte[] masterIV = new byte[ArqConstants.AES_256_IV_LENGTH];
            Buffer.BlockCopy(theHeader, MASTER_IV_OFFSET, masterIV, 0, masterIV.Length);
            byte[] decrypted;
            if (!AesCBC256.Decrypt(_keySet.EncryptionKey, masterIV, theHeader, ENCRYPTED_KEYS_OFFSET, ArqConstants.ENCRYPTED_DATA_IV_AND_SYMMETRIC_KEY_LEN,
                out decrypted, GetErrorDomain(), ref error)) {
                return null;
            }
            if (decrypted.Length != ArqConstants.AES_256_IV_LENGTH + ArqConstants.AES_256_KEY_LENGTH) {
                error = new FError(GetErrorDomain(), FileErrorCode.objectDecryptFailed, theDescription + ": unexpected data IV and key length " + decrypted.Length);
                return null;
            }
            return decrypted;
        }
    }
}
