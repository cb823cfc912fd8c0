namespace Selrinor {
    /// <summary>
    /// Format-5 object encryption without an encryption.dat file: the key is the password bytes,
    /// and the stretched key also uses the computer's salt (the "salt" file of the computer
    /// folder), as the key-set import does for version 1.
    /// </summary>
    public class ObjectEncryptorV1 : ObjectEncryptorKeySetImpl {
        public static ObjectEncryptorV1 New(StorageLocationFS theSLFS, string theComputerUUID, byte[] theEncryptionKey, OpDelegate theOD, ref FError error) {
            byte[] salt = theSLFS.ContentsOfFileAtRelativePath("/" + theComputerUUID + "/salt", null, theOD, ref error);
            if (salt == null) {
                return null;
            }
            return New(theComputerUUID, theEncryptionKey, salt, ref error);
        }

        public static ObjectEncryptorV1 New(string theComputerUUID, byte[] theEncryptionKey, byte[] theSalt, ref FError error) {
            KeySet keySet = KeySet.NewWithValues(1, theEncryptionKey, new byte[0], theSalt, System.Text.Encoding.UTF8.GetString(theEncryptionKey), ref error);
            if (keySet == null) {
                return null;
            }
            ObjectEncryptorV1 ret = new ObjectEncryptorV1();
            if (!ret.InitWithKeySet(keySet, ref error)) {
                return null;
            }
            return ret;
        }

        private ObjectEncryptorV1() {
        }
    }
}
