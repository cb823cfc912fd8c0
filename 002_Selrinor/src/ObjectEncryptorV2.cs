/*
 * Builds format-5 object encryptors from an encryption.dat file's master keys and forwards
 * encryption, decryption, header reading and blob hashing to one Encryptor and one Decryptor. New
 * cuts the master keys into an encryption key, an HMAC key and a salt, and makes a KeySet from
 * them and the dat file's version. InitWithKeySet then creates both workers from that set. A null
 * from any of these steps makes New return null with error set. Each operation checks the key
 * set's version first: plain encryption needs version 1, while the header-based calls need version
 * 2 or later.
 */
using System.IO;
using System.Security.Cryptography;

namespace Selrinor {
    /// <summary>
    /// Format-5 object encryption from an encryption.dat file (version 2 and later): objects carry
    /// the encrypted-object header, as the current Encryptor/Decryptor write and read them. The key
    /// set is made from the dat file's master keys the way the key-set import makes it.
    /// </summary>
    public class ObjectEncryptorV2 : ObjectEncryptorKeySetImpl {
        public static ObjectEncryptorV2 New(string theComputerUUID, string theEncryptionPassword, EncryptionDatFile theEncryptionDatFile, ref FError error) {
            byte[] masterKeys = theEncryptionDatFile.MasterKeys;
            // Bytes 0-31 are the encryption key, 32-63 the HMAC key; a 96-byte block carries the
            // blob id salt in 64-95, otherwise the computer UUID is the salt.
            if (masterKeys == null || masterKeys.Length < 64) {
                error = new FError(Arq5ObjectEncryptor.GetErrorDomain(), -1, "invalid master keys in encryption.dat for " + theComputerUUID);
                return null;
            }
            byte[] encryptionKey = new byte[32];
            System.Array.Copy(masterKeys, 0, encryptionKey, 0, 32);
            byte[] hmacKey = new byte[32];
            System.Array.Copy(masterKeys, 32, hmacKey, 0, 32);
            byte[] salt;
            // Only a block of exactly 96 bytes gives its own salt; 64 bytes, or any other length
            // from 65 up, falls back to the UUID's UTF-8 bytes.
            if (masterKeys.Length == 96) {
                salt = new byte[32];
                System.Array.Copy(masterKeys, 64, salt, 0, 32);
            }
            else {
                salt = System.Text.Encoding.UTF8.GetBytes(theComputerUUID);
            }
            // The password goes into the key set beside the keys; a null key set leaves error as
            // KeySet set it.
            KeySet keySet = KeySet.NewWithValues(theEncryptionDatFile.EncryptionVersion, encryptionKey, hmacKey, salt, theEncryptionPassword, ref error);
            if (keySet == null) {
                return null;
            }
            ObjectEncryptorV2 ret = new ObjectEncryptorV2();
            if (!ret.InitWithKeySet(keySet, ref error)) {
                return null;
            }
            return ret;
        }

        private ObjectEncryptorV2() {
        }
    }

    /// <summary>
    /// The part of ObjectEncryptorV1 and ObjectEncryptorV2 that hands the work to Encryptor and
    /// Decryptor over one key set.
    /// </summary>
    public abstract class ObjectEncryptorKeySetImpl : ObjectEncryptorImpl {
        protected KeySet _keySet;
        protected Encryptor _encryptor;
        protected Decryptor _decryptor;

        protected bool InitWithKeySet(KeySet theKeySet, ref FError error) {
            // _keySet is stored first so the version checks below can read it; if the Encryptor
            // fails, no Decryptor is made and the factories drop the half-built object by
            // returning null.
            _keySet = theKeySet;
            _encryptor = Encryptor.New(theKeySet, ref error);
            if (_encryptor == null) {
                return false;
            }
            _decryptor = Decryptor.NewWithKeySet(theKeySet, ref error);
            return _decryptor != null;
        }

        public bool EncryptV1DataIntoBuffer(MemoryStream stream, string streamDescription, long offset, long length, MemoryStream theOutBuffer, ref FError error) {
            // A version-2 or later key set refuses the headerless path instead of producing an
            // object in the wrong format.
            if (_keySet.EncryptionVersion != 1) {
                error = new FError(Arq5ObjectEncryptor.GetErrorDomain(), -1, "version 1 encryption requested of a version " + _keySet.EncryptionVersion + " encryptor");
                return false;
            }
            return _encryptor.Encrypt(stream, streamDescription, offset, length, false, theOutBuffer, ref error);
        }

        public bool WriteV2EncryptedObjectFromDataIntoBuffer(MemoryStream stream, string streamDescription, long offset, long length, byte[] theMasterIV, byte[] theDataIVAndSymmetricKey, MemoryStream theOutBuffer, ref FError error) {
            // Version 1 key sets refuse the header path, the reverse of the check in
            // EncryptV1DataIntoBuffer.
            if (_keySet.EncryptionVersion == 1) {
                error = new FError(Arq5ObjectEncryptor.GetErrorDomain(), -1, "version 2 encryption requested of a version 1 encryptor");
                return false;
            }
            return _encryptor.Encrypt(stream, streamDescription, offset, length, false, theMasterIV, theDataIVAndSymmetricKey, theOutBuffer, ref error);
        }

        /// <summary>
        /// SHA-1 of the blob id salt followed by the data, as BackupSetWriter identifies blobs.
        /// </summary>
        public byte[] GetSHA1HashForV2Data(MemoryStream stream, long offset, long length) {
            using (SHA1Managed sha1 = new SHA1Managed()) {
                // A key set without a blob id salt hashes the data alone, as if the salt were
                // empty.
                byte[] salt = _keySet.BlobIdSalt ?? new byte[0];
                sha1.TransformBlock(salt, 0, salt.Length, null, 0);
                byte[] buf = new byte[65536];
                // Reading starts at offset and leaves the stream just after the last byte read;
                // for example, a length of 100000 is hashed as one 65536-byte read and one
                // 34464-byte read.
                stream.Position = offset;
                long remaining = length;
                while (remaining > 0) {
                    // Min keeps each request within the buffer, which also keeps the int cast in
                    // range for lengths beyond int.
                    int read = stream.Read(buf, 0, (int)System.Math.Min(buf.Length, remaining));
                    // A stream that ends before length bytes stops the loop, so the hash covers
                    // only the bytes that were there.
                    if (read <= 0) {
                        break;
                    }
                    sha1.TransformBlock(buf, 0, read, null, 0);
                    remaining -= read;
                }
                // Hash is only available once the final block has been transformed; the empty
                // final block adds no data.
                sha1.TransformFinalBlock(buf, 0, 0);
                return sha1.Hash;
            }
        }

        public bool DecryptObjectIntoBuffer(MemoryStream theInBuffer, string streamDescription, long offset, long length, MemoryStream theOutBuffer, ref FError error) {
            // The short overload decrypts without stretching the encryption key.
            return DecryptObjectIntoBuffer(theInBuffer, streamDescription, offset, length, false, theOutBuffer, ref error);
        }

        public bool DecryptObjectIntoBuffer(MemoryStream theInBuffer, string streamDescription, long offset, long length, bool theStretchEncryptionKey, MemoryStream theOutBuffer, ref FError error) {
            return _decryptor.Decrypt(theInBuffer, streamDescription, offset, length, theStretchEncryptionKey, theOutBuffer, ref error);
        }

        public bool GetMasterIVDataIVAndSymmetricKeyFromEncryptedObjectHeader(MemoryStream theEncryptedObjectHeader, ref byte[] outMasterIV, ref byte[] outDataIVAndSymmetricKey, ref FError error) {
            // Version 1 objects are refused here rather than handed to the Decryptor.
            if (_keySet.EncryptionVersion == 1) {
                error = new FError(Arq5ObjectEncryptor.GetErrorDomain(), -1, "version 1 objects have no encrypted-object header");
                return false;
            }
            return _decryptor.MasterIVDataIVAndSymmetricKeyFromEncryptedObjectHeader(theEncryptedObjectHeader, ref outMasterIV, ref outDataIVAndSymmetricKey, ref error);
        }
    }
}
