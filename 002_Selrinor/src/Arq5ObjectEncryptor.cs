/*
 * Builds an object encryptor that picks a V1 or V2 implementation once, during construction, and
 * then forwards every encrypt, decrypt and hash call to it unchanged. Init first requires a
 * password, then tries to load the encryption dat file for the computer. If that load fails with
 * code -2, it stays at version 1 and uses the raw password bytes as the key. Otherwise it takes
 * the version and master keys from the file. Callers must go through New, which returns null and
 * sets error when any of these steps fails.
 */
using System.Text;
using System.IO;

namespace Selrinor {
    public class Arq5ObjectEncryptor {
        /// <summary>
        /// Passes a null custom salt, so a version 1 setup takes the storage-location branch in
        /// Init.
        /// </summary>
        public static Arq5ObjectEncryptor New(StorageLocationFS theSLFS, string theComputerUUID, string theEncryptionPassword, OpDelegate theOD, ref FError error) {
            return New(theSLFS, theComputerUUID, theEncryptionPassword, null, theOD, ref error);
        }
        public static Arq5ObjectEncryptor New(StorageLocationFS theSLFS, string theComputerUUID, string theEncryptionPassword, byte[] theCustomV1Salt, OpDelegate theOD, ref FError error) {
            return new Arq5ObjectEncryptor().Init(theSLFS, theComputerUUID, theEncryptionPassword, theCustomV1Salt, theOD, ref error);
        }

        public static string GetErrorDomain() {
            return "ObjectEncryptorErrorDomain";
        }

        /// <summary>
        /// Init sets this to 1 before reading the dat file, and only a loaded dat file changes it;
        /// any value other than 1 selects the V2 implementation.
        /// </summary>
        public int EncryptionVersion {
            get;
            private set;
        }

        public bool EncryptV1DataIntoBuffer(MemoryStream stream, string streamDescription, long offset, long length, MemoryStream theOutBuffer, ref FError error) {
            return _impl.EncryptV1DataIntoBuffer(stream, streamDescription, offset, length, theOutBuffer, ref error);
        }
        public bool WriteV2EncryptedObjectFromDataIntoBuffer(MemoryStream stream, string streamDescription, long offset, long length, byte[] theMasterIV, byte[] theDataIVAndSymmetricKey, MemoryStream theOutBuffer, ref FError error) {
            return _impl.WriteV2EncryptedObjectFromDataIntoBuffer(stream, streamDescription, offset, length, theMasterIV, theDataIVAndSymmetricKey, theOutBuffer, ref error);
        }
        public bool DecryptObjectIntoBuffer(MemoryStream theInBuffer, string streamDescription, long offset, long length, MemoryStream theOutBuffer, ref FError error) {
            return _impl.DecryptObjectIntoBuffer(theInBuffer, streamDescription, offset, length, theOutBuffer, ref error);
        }
        public byte[] GetSHA1HashForV2Data(MemoryStream stream, long offset, long length) {
            return _impl.GetSHA1HashForV2Data(stream, offset, length);
        }
        /// <summary>
        /// Decrypts the whole array from offset 0 to its full length into a buffer whose initial
        /// capacity is STANDARD_LOH_BUFFER_SIZE; returns null when decryption fails, with error as
        /// the implementation set it.
        /// </summary>
        public byte[] DecryptedDataForObject(byte[] encrypted, string streamDescription, ref FError error) {
            using (MemoryStream inStream = new MemoryStream(encrypted)) {
                using (MemoryStream outStream = new MemoryStream(Streams.STANDARD_LOH_BUFFER_SIZE)) {
                    if (!DecryptObjectIntoBuffer(inStream, streamDescription, 0, inStream.Length, outStream, ref error)) {
                        return null;
                    }
                    return outStream.ToArray();
                }
            }
        }
        /// <summary>
        /// Overload that also passes the key-stretching flag through to the implementation.
        /// </summary>
        public bool DecryptObjectIntoBuffer(MemoryStream theInBuffer, string streamDescription, long offset, long length, bool theStretchEncryptionKey, MemoryStream theOutBuffer, ref FError error) {
            return _impl.DecryptObjectIntoBuffer(theInBuffer, streamDescription, offset, length, theStretchEncryptionKey, theOutBuffer, ref error);
        }
        public bool GetMasterIVDataIVAndSymmetricKeyFromEncryptedObjectHeader(MemoryStream theEncryptedObjectHeader, ref byte[] outMasterIV, ref byte[] outDataIVAndSymmetricKey, ref FError error) {
            return _impl.GetMasterIVDataIVAndSymmetricKeyFromEncryptedObjectHeader(theEncryptedObjectHeader, ref outMasterIV, ref outDataIVAndSymmetricKey, ref error);
        }

        /// <summary>
        /// Private so that instances only come from New, which runs Init.
        /// </summary>
        private Arq5ObjectEncryptor() {
        }
        private Arq5ObjectEncryptor Init(StorageLocationFS theSLFS, string theComputerUUID, string theEncryptionPassword, byte[] theCustomV1Salt, OpDelegate theOD, ref FError error) {
            _computerUUID = theComputerUUID;
            _encryptionPassword = theEncryptionPassword;
            _customV1Salt = theCustomV1Salt;
            // Default used when no dat file is found; a loaded dat file overrides it.
            EncryptionVersion = 1;

            byte[] encryptionKey = null;
            FError myError = null;
            // Checked before any dat file access, so a null password fails with
            // NoEncryptionPassword and nothing is read.
            if (_encryptionPassword == null) { error = new FError(Arq5ObjectEncryptor.GetErrorDomain(), FErrorCode.NoEncryptionPassword, "no encryption password given"); return null; }

            EncryptionDatFile encryptionDatFile = EncryptionDatFile.New(theSLFS, theComputerUUID, theEncryptionPassword, theOD, ref myError);
            if (encryptionDatFile == null) {
                // Only failure code -2 is tolerated and leads to the password fallback; any other
                // failure is returned to the caller.
                if (myError.Code != -2) {
                    error = myError;
                    return null;
                }
                // Fallback key is the UTF-8 bytes of the password itself, with version left at 1.
                encryptionKey = Encoding.UTF8.GetBytes(_encryptionPassword);
            } else {
                this.EncryptionVersion = encryptionDatFile.EncryptionVersion;
                encryptionKey = encryptionDatFile.MasterKeys;
            }
            if (this.EncryptionVersion == 1) {
                // A custom salt selects the overload that takes no storage location or OpDelegate.
                if (_customV1Salt == null) {
                    _impl = ObjectEncryptorV1.New(theSLFS, theComputerUUID, encryptionKey, theOD, ref error);
                } else {
                    _impl = ObjectEncryptorV1.New(_computerUUID, encryptionKey, _customV1Salt, ref error);
                }
            } else {
                // V2 receives the password and the dat file object rather than encryptionKey.
                _impl = ObjectEncryptorV2.New(theComputerUUID, theEncryptionPassword, encryptionDatFile, ref error);
            }
            // A null implementation means its New failed and has already set error.
            if (_impl == null) {
                return null;
            }
            return this;
        }

        private string _computerUUID;
        private string _encryptionPassword;
        private byte[] _customV1Salt;
        /// <summary>
        /// Assigned only in Init; every public encrypt, decrypt and hash method forwards here.
        /// </summary>
        private ObjectEncryptorImpl _impl;
    }
}
