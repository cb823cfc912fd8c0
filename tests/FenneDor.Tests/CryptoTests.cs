using System;
using System.Text;
using Selrinor;
using Xunit;

namespace FenneDor.Tests {
    public class CryptoTests {
        [Fact]
        public void BackupObjectsRoundTripOnlyWithTheRightPasswordAndUnalteredData() {
            FError error = null;
            // A backup set's key set is made from the password, stored encrypted, and read back
            // with the password before the backup builds its Encryptor and Decryptor.
            KeySet created = KeySet.NewV3SetWithRandomKeysAndEncryptionPassword("correct horse", ref error);
            byte[] stored = created.EncryptedRepresentation(ref error);
            Assert.Null(KeySet.NewWithEncryptedRepresentationAndPassword(stored, "wrong horse", ref error));
            Assert.Equal(FileErrorCode.objectDecryptFailed, error.Code);

            KeySet keySet = KeySet.NewWithEncryptedRepresentationAndPassword(stored, "correct horse", ref error);
            Encryptor encryptor = Encryptor.New(keySet, ref error);
            Decryptor decryptor = Decryptor.NewWithKeySet(keySet, ref error);
            byte[] plain = Encoding.UTF8.GetBytes("{\"backupFolderUUID\":\"2B6F1C9E\"}");
            byte[] encrypted = encryptor.Encrypt(plain, "backupfolder JSON", true, ref error);
            Assert.True(Encryptor.DataHasEncryptedBlobHeader(encrypted));
            Assert.Equal(plain, decryptor.Decrypt(encrypted, "backupfolder JSON", true, ref error));

            encrypted[encrypted.Length - 1] ^= 1;
            error = null;
            Assert.Null(decryptor.Decrypt(encrypted, "backupfolder JSON", true, ref error));
            Assert.Equal(FileErrorCode.objectDecryptFailed, error.Code);
        }

        [Fact]
        public void LicenseWhoseSignedFieldsWereAlteredIsRefused() {
            // A licence's key holds an RSA signature over its fields. No valid one can be made
            // here; a signature that does not match the fields, as after any field is changed,
            // must be refused by the embedded public key.
            string signature = new string('7', 512);
            ArqLicense license = new ArqLicense(3, "user@example.com", "personal", "p1", "LC-1", new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc),
                null, null, signature, "SERIAL-1", false, 4102444800L, new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc), null);
            FError error = null;
            Assert.False(license.IsValid(ref error));
            Assert.Equal("Invalid license key", error.Description);
        }
    }
}
