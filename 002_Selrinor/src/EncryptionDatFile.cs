using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Selrinor {
    /// <summary>
    /// The password-protected master keys of an older-format backup set, stored as
    /// "/&lt;uuid&gt;/encryption.dat". Layout: "ENCRYPTION_DAT" (14 bytes), the encryption version
    /// (4 bytes, big-endian), salt (8), HMAC-SHA256 (32), IV (16), then the master keys encrypted
    /// with AES-256-CBC. The password goes through PBKDF2-HMAC-SHA256 with the salt, as for KeySet:
    /// the first 32 derived bytes are the AES key, the next 32 the HMAC key, and the HMAC covers IV
    /// plus ciphertext. The master keys are the encryption key (32), the HMAC key (32) and, in
    /// newer files, the blob id salt (32).
    /// </summary>
    public class EncryptionDatFile {
        private const string HEADER = "ENCRYPTION_DAT";
        private const int VERSION_LENGTH = 4;
        private const int SALT_LENGTH = 8;
        private const int KEY_DERIVATION_ROUNDS = 200000;

        public int EncryptionVersion { get; private set; }
        public byte[] MasterKeys { get; private set; }

        /// <summary>
        /// Returns null with error code -2 when the file does not exist, and null with another
        /// code when it can't be read or the password doesn't open it.
        /// </summary>
        public static EncryptionDatFile New(StorageLocationFS theSLFS, string theUUID, string theEncryptionPassword, OpDelegate theOD, ref FError error) {
            return new EncryptionDatFile().Init(theSLFS, theUUID, theEncryptionPassword, theOD, ref error);
        }

        private static string GetErrorDomain() {
            return "EncryptionDatFileErrorDomain";
        }

        private EncryptionDatFile() {
        }

        private EncryptionDatFile Init(StorageLocationFS theSLFS, string theUUID, string theEncryptionPassword, OpDelegate theOD, ref FError error) {
            byte[] data = theSLFS.ContentsOfFileAtRelativePath("/" + theUUID + "/encryption.dat", null, theOD, ref error);
            if (data == null) {
                return null;
            }
            int saltOffset = HEADER.Length + VERSION_LENGTH;
            int hmacOffset = saltOffset + SALT_LENGTH;
            int ivOffset = hmacOffset + ArqConstants.SHA256_DIGEST_LEN;
            int ciphertextOffset = ivOffset + ArqConstants.AES_256_IV_LENGTH;
            if (data.Length <= ciphertextOffset || !Encoding.ASCII.GetString(data, 0, HEADER.Length).Equals(HEADER)) {
                error = new FError(GetErrorDomain(), -1, "invalid encryption.dat for " + theUUID);
                return null;
            }
            EncryptionVersion = (data[HEADER.Length] << 24) | (data[HEADER.Length + 1] << 16) | (data[HEADER.Length + 2] << 8) | data[HEADER.Length + 3];

            byte[] salt = new byte[SALT_LENGTH];
            Buffer.BlockCopy(data, saltOffset, salt, 0, SALT_LENGTH);
            byte[] encryptionKey;
            byte[] hmacKey;
            using (Rfc2898DeriveBytes pbkdf2 = new Rfc2898DeriveBytes(theEncryptionPassword, salt, KEY_DERIVATION_ROUNDS, HashAlgorithmName.SHA256)) {
                encryptionKey = pbkdf2.GetBytes(ArqConstants.AES_256_KEY_LENGTH);
                hmacKey = pbkdf2.GetBytes(ArqConstants.AES_256_KEY_LENGTH);
            }
            byte[] hmacStored = new byte[ArqConstants.SHA256_DIGEST_LEN];
            Buffer.BlockCopy(data, hmacOffset, hmacStored, 0, hmacStored.Length);
            using (HMACSHA256 hmac = new HMACSHA256(hmacKey)) {
                if (!hmacStored.SequenceEqual(hmac.ComputeHash(data, ivOffset, data.Length - ivOffset))) {
                    error = new FError(GetErrorDomain(), FileErrorCode.objectDecryptFailed, "HMACSHA256 of encryption.dat does not match; wrong encryption password?");
                    return null;
                }
            }
            byte[] iv = new byte[ArqConstants.AES_256_IV_LENGTH];
            Buffer.BlockCopy(data, ivOffset, iv, 0, iv.Length);
            byte[] masterKeys;
            if (!AesCBC256.Decrypt(encryptionKey, iv, data, ciphertextOffset, data.Length - ciphertextOffset, out masterKeys, GetErrorDomain(), ref error)) {
                return null;
            }
            MasterKeys = masterKeys;
            return this;
        }
    }
}
