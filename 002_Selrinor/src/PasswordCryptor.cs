/*
 * Holds one process-wide encryptor and decryptor that turn strings into base64 ciphertext and
 * back. Initialize must succeed first, otherwise Encrypt and Decrypt return null with a "not
 * initialized" error. Keys come from localkeysv2.dat if it exists, otherwise from localkeys.dat.
 * Only when neither exists is a new random key set created, written to the v2 path, given
 * restricted permissions and loaded back. V1 files are decoded with a machine-derived password and
 * 200,000 derivation rounds, while v2 files use the fixed password string "PasswordCryptor".
 */
using log4net;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace Selrinor {
    public class PasswordCryptor {
        static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Created at type initialization. Shared always returns this one instance, which has no
        /// keys until Initialize succeeds.
        /// </summary>
        private static PasswordCryptor _shared = new PasswordCryptor();

        private const int V1_KEY_DERIVATION_ROUNDS = 200000;
        Encryptor _encryptor;
        Decryptor _decryptor;

        public static PasswordCryptor Shared {
            get {
                return _shared;
            }
        }

        public bool Initialize(ref FError error) {
            string v2Path = FenneDorConstants.Shared.ApplicationSupportDir + "/localkeysv2.dat";
            // The v2 file takes precedence, and when it exists the v1 file is not read. A v1 file
            // is loaded as it is and never rewritten to the v2 path.
            if(FileManager.SharedFileManager.ItemExistsAtPath(v2Path)) {
                return InitializeV2(v2Path, ref error);
            }

            string v1Path = FenneDorConstants.Shared.ApplicationSupportDir + "/localkeys.dat";
            if(FileManager.SharedFileManager.ItemExistsAtPath(v1Path)) {
                return InitializeV1(v1Path, ref error);
            }

            // Reached only when neither key file exists.
            KeySet ks = KeySet.NewV3SetWithRandomKeysAndEncryptionPassword("PasswordCryptor", ref error);
            if(ks == null) {
                return false;
            }
            byte[] exportedKeys = ks.EncryptedRepresentation(ref error);
            if(exportedKeys == null) {
                return false;
            }

            if(!FileManager.SharedFileManager.EnsureParentPathExistsForPath(v2Path, ref error)) {
                return false;
            }

            string v2ParentPath = Strings.GetStringByDeletingLastPathComponent(v2Path);
            // The key set is written atomically into its parent directory, and its permissions are
            // changed afterwards. InitializeV2 then reads the keys back from this file instead of
            // using ks, the same path later starts take.
            if(!FileManager.SharedFileManager.WriteDataAtomicallyToFile(v2ParentPath, exportedKeys, "PasswordCryptor localkeys", v2Path, ref error)) {
                return false;
            }
            string winPath = Strings.GetWindowsPath(v2Path, ref error);
            if(winPath == null) {
                return false;
            }
            log.Debug("setting permissions on " + winPath);
            try {
                FileSecurity sec = new FileSecurity(winPath, AccessControlSections.Access);
                // Turns on protection from inheritance and drops the inherited rules. Everyone is
                // then allowed only Delete, and LocalSystem gets FullControl. Where ACLs are
                // unsupported, only a warning is logged and initialization continues; any other
                // exception aborts with code -1.
                sec.SetAccessRuleProtection(true, false);
                SecurityIdentifier usersIdentity = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                sec.SetAccessRule(new FileSystemAccessRule(usersIdentity, FileSystemRights.Delete, AccessControlType.Allow));
                SecurityIdentifier systemIdentity = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
                sec.SetAccessRule(new FileSystemAccessRule(systemIdentity, FileSystemRights.FullControl, AccessControlType.Allow));
                File.SetAccessControl(winPath, sec);
            }
            catch(PlatformNotSupportedException e) {
                log.Warn("file permissions are not supported here; " + winPath + " keeps its default permissions: " + e.Message);
            }
            catch(Exception e) {
                error = new FError(GetErrorDomain(), -1, "error setting permissions on " + winPath + ": " + e.Message);
                return false;
            }
            return InitializeV2(v2Path, ref error);
        }

        #region private

        private bool InitializeV2(string theV2Path, ref FError error) {
            using(MemoryStream ms = new MemoryStream()) {
                if(!FileManager.SharedFileManager.GetContentsOfFile(theV2Path, ms, ref error)) {
                    return false;
                }
                KeySet ks = KeySet.NewWithEncryptedRepresentationAndPassword(ms.ToArray(), "PasswordCryptor", ref error);
                if(ks == null) {
                    return false;
                }
                return InitializeWithKeySet(ks, ref error); 
            }
        }

        private bool InitializeV1(string theV1Path, ref FError error) {
            using(MemoryStream ms = new MemoryStream()) {
                if(!FileManager.SharedFileManager.GetContentsOfFile(theV1Path, ms, ref error)) {
                    return false;
                }
                FError kse = null;
                // Decodes with EncryptionPassword() and the explicit round count. The decoding
                // error is logged, then handed back to the caller.
                KeySet ks = KeySet.NewWithEncryptedRepresentationAndPassword(ms.ToArray(), EncryptionPassword(), V1_KEY_DERIVATION_ROUNDS, ref kse);
                if(ks == null) {
                    log.Error("keyset: " + (kse != null ? kse.Description : "unknown error"));
                    error = kse;
                    return false;
                }

                return InitializeWithKeySet(ks, ref error);
            }
        }

        /// <summary>
        /// Both objects are built from the same key set. If the decryptor fails, _encryptor has
        /// already been replaced.
        /// </summary>
        private bool InitializeWithKeySet(KeySet theKeySet, ref FError error) {
            _encryptor = Encryptor.New(theKeySet, ref error);
            if(_encryptor == null) {
                return false;
            }
            _decryptor = Decryptor.NewWithKeySet(theKeySet, ref error);
            if(_decryptor == null) {
                return false;
            }
            return true;
        }

        #endregion

        public static string GetErrorDomain() {
            return "PasswordCryptorErrorDomain";
        }

        public string Encrypt(string str, ref FError error) {
            if(_encryptor == null) {
                error = new FError(GetErrorDomain(), -1, "not initialized");
                return null;
            }
            // Converts the string to UTF-8 bytes, passes them through the encryptor and returns
            // the output as base64. Decrypt reverses each step.
            using(MemoryStream inStream = new MemoryStream(Encoding.UTF8.GetBytes(str))) {
                using(MemoryStream outStream = new MemoryStream()) {
                    if(!_encryptor.Encrypt(inStream, "PasswordCryptor password", 0, inStream.Length, true, outStream, ref error)) {
                        return null;
                    }

                    byte[] outData = outStream.ToArray();
                    try {
                        return Convert.ToBase64String(outData);
                    }
                    catch(Exception e) {
                        log.Error("PasswordCryptor.Encrypt: " + e.Message);
                        log.Error(e.ToString());
                        error = new FError(GetErrorDomain(), -1, e.Message);
                    }
                    return null;
                }
            }
        }

        public string Decrypt(string str, ref FError error) {
            if(_decryptor == null) {
                error = new FError(GetErrorDomain(), -1, "not initialized");
                return null;
            }
            // Invalid base64 throws a FormatException, which the catch below returns as an FError
            // with code -1.
            try {
                using(MemoryStream inStream = new MemoryStream(Convert.FromBase64String(str))) {
                    using(MemoryStream outStream = new MemoryStream()) {
                        if(!_decryptor.Decrypt(inStream, "PasswordCryptor password", 0, inStream.Length, true, outStream, ref error)) {
                            log.Debug("failed to decrypt string " + error.Description);
                            return null;
                        }
                        return Encoding.UTF8.GetString(outStream.ToArray());
                    }
                }
            }
            catch(Exception e) {
                log.Error("PasswordCryptor.Decrypt: " + e.Message);
                log.Error(e.ToString());
                error = new FError(GetErrorDomain(), -1, e.Message);
            }
            return null;
        }

        /// <summary>
        /// The password is the fixed prefix followed by the first processor ID that WMI reports. If
        /// the query throws or yields no processor, "unknown" is used instead. A v1 file therefore
        /// decodes only when the same processor ID, or the same fallback, is obtained.
        /// </summary>
        private string EncryptionPassword() {
            string cpuId = null;
            try {
                System.Management.ManagementClass proc = new System.Management.ManagementClass("win32_processor");
                foreach(System.Management.ManagementObject mo in proc.GetInstances()) {
                    cpuId = mo.Properties["processorID"].Value.ToString();
                    break;
                }
            }
            catch(Exception e) {
                log.Debug("get processor ID: " + e.Message);
            }
            if(cpuId == null) {
                cpuId = "unknown";
            }
            byte[] pwdBytes = Encoding.UTF8.GetBytes("ENCRYPTION_PASSWORD_PREFIX_PLACEHOLDER");
            string pwd = "" + Encoding.UTF8.GetString(pwdBytes) + cpuId;
            return pwd;
        }
    }
}
