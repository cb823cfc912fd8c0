using log4net;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System;

namespace Selrinor {
    /// <summary>
    /// Holds a secret: a passphrase or a key or whatever.
    ///  * Encrypted using PasswordCryptor on disk.
    /// </summary>
    public class Secret {
        #region BackupPlan encryption password

        public static Secret NewDeprecatedEncryptionPasswordForBackupPlanDbId(string thePassword, long theBackupPlanDbId) {
            string path = PathForEncryptionPasswordForBackupPlanDbId(theBackupPlanDbId);
            return new Secret(thePassword, path);
        }

        public static Secret ExistingDeprecatedEncryptionPasswordForBackupPlanDbId(long theBackupPlanDbId, ref FError error) {
            string path = PathForEncryptionPasswordForBackupPlanDbId(theBackupPlanDbId);
            return new Secret().InitFromFile(path, ref error);
        }

        public static bool DeleteExistingDeprecatedEncryptionPasswordForBackupPlanDbId(long theBackupPlanDbId, ref FError error) {
            return DeleteExistingPath(PathForEncryptionPasswordForBackupPlanDbId(theBackupPlanDbId), ref error);
        }

        #endregion

        #region ProDerivedEncryptionKey

        public static bool DeleteExistingProDerivedEncryptionKeyForBackupPlanDbId(long theBackupPlanDbId, ref FError error) {
            return DeleteExistingPath(Secret.PathForProDerivedEncryptionKeyForBackupPlanDbId(theBackupPlanDbId), ref error);
        }

        public static bool SaveProDerivedEncryptionKeyForBackupPlanDbId(byte[] theDerivedEncryptionKey, long theBackupPlanDbId, ref FError error) {
            String derivedEncryptionKeyPath = PathForProDerivedEncryptionKeyForBackupPlanDbId(theBackupPlanDbId);

            if (!FileManager.SharedFileManager.EnsureParentPathExistsForPath(derivedEncryptionKeyPath, ref error)) {
                return false;
            }
            if (!FileManager.SharedFileManager.WriteDataAtomicallyToFile(Strings.GetStringByDeletingLastPathComponent(derivedEncryptionKeyPath),
                theDerivedEncryptionKey, "derived encryption key", derivedEncryptionKeyPath, ref error)) {
                return false;
            }

            if (!RestrictPermissionsOnPath(derivedEncryptionKeyPath, ref error)) {
                return false;
            }

            return true;
        }

        public static byte[] ProDerivedEncryptionKeyForBackupPlanDbId(long theBackupPlanDbId, ref FError error) {
            String derivedEncryptionKeyPath = PathForProDerivedEncryptionKeyForBackupPlanDbId(theBackupPlanDbId);
            using (MemoryStream mem = new MemoryStream()) {
                if (!FileManager.SharedFileManager.GetContentsOfFile(derivedEncryptionKeyPath, mem, ref error)) {
                    return null;
                }
                return mem.ToArray();
            }
        }
        #endregion

        #region KeySet password

        public static Secret NewDeprecatedKeySetPasswordForBackupPlanDbId(string thePassword, long theBackupPlanDbId) {
            string path = PathForKeySetPasswordForBackupPlanDbId(theBackupPlanDbId);
            return new Secret(thePassword, path);
        }

        public static Secret ExistingDeprecatedKeySetPasswordForBackupPlanDbId(long theBackupPlanDbId, ref FError error) {
            string path = PathForKeySetPasswordForBackupPlanDbId(theBackupPlanDbId);
            return new Secret().InitFromFile(path, ref error);
        }

        public static bool DeleteExistingKeySetPasswordForBackupPlanDbId(long theBackupPlanDbId, ref FError error) {
            return DeleteExistingPath(PathForKeySetPasswordForBackupPlanDbId(theBackupPlanDbId), ref error);
        }

        #endregion

        #region DerivedEncryptionKey for plan

        public static bool SaveDerivedEncryptionKeyForBackupPlanDbId(byte[] theDerivedEncryptionKey, long theBackupPlanDbId, ref FError error) {
            String derivedEncryptionKeyPath = PathForDerivedEncryptionKeyForBackupPlanDbId(theBackupPlanDbId);

            if (!FileManager.SharedFileManager.EnsureParentPathExistsForPath(derivedEncryptionKeyPath, ref error)) {
                return false;
            }
            if (!FileManager.SharedFileManager.WriteDataAtomicallyToFile(Strings.GetStringByDeletingLastPathComponent(derivedEncryptionKeyPath),
                theDerivedEncryptionKey, "derived encryption key", derivedEncryptionKeyPath, ref error)) {
                return false;
            }

            if (!RestrictPermissionsOnPath(derivedEncryptionKeyPath, ref error)) {
                return false;
            }

            return true;
        }

        public static bool DeleteDerivedEncryptionKeyForBackupPlanDbId(long theBackupPlanDbId, ref FError error) {
            String dekPath = PathForDerivedEncryptionKeyForBackupPlanDbId(theBackupPlanDbId);
            if (FileManager.SharedFileManager.ItemExistsAtPath(dekPath)) {
                if (!FileManager.SharedFileManager.RemoveItemAtPath(dekPath, ref error)) {
                    return false;
                }
            }
            return true;
        }

        public static byte[] DerivedEncryptionKeyForBackupPlanDbId(long theBackupPlanDbId, ref FError error) {
            String derivedEncryptionKeyPath = PathForDerivedEncryptionKeyForBackupPlanDbId(theBackupPlanDbId);
            using (MemoryStream mem = new MemoryStream()) {
                if (!FileManager.SharedFileManager.GetContentsOfFile(derivedEncryptionKeyPath, mem, ref error)) {
                    return null;
                }
                return mem.ToArray();
            }
        }
        #endregion

        #region StorageLocation password

        public static Secret NewPasswordForStorageLocationId(string thePassword, long theStorageLocationDbId) {
            string path = PathForPasswordForStorageLocation(theStorageLocationDbId);
            return new Secret(thePassword, path);
        }

        public static Secret ExistingPasswordForStorageLocationId(long theStorageLocationDbId, ref FError error) {
            string path = PathForPasswordForStorageLocation(theStorageLocationDbId);
            return new Secret().InitFromFile(path, ref error);
        }

        public static bool DeleteExistingPasswordForStorageLocationId(long theStorageLocationDbId, ref FError error) {
            string path = PathForPasswordForStorageLocation(theStorageLocationDbId);
            return DeleteExistingPath(path, ref error);
        }
        #endregion

        #region StorageLocation private key passphrase

        public static Secret NewPrivateKeyPassphraseForStorageLocationId(string thePassword, long theStorageLocationDbId) {
            string path = PathForPrivateKeyPassphraseForStorageLocation(theStorageLocationDbId);
            return new Secret(thePassword, path);
        }

        public static Secret ExistingPrivateKeyPassphraseForStorageLocationId(long theStorageLocationDbId, ref FError error) {
            string path = PathForPrivateKeyPassphraseForStorageLocation(theStorageLocationDbId);
            return new Secret().InitFromFile(path, ref error);
        }

        public static bool DeleteExistingPrivateKeyPassphraseForStorageLocationId(long theStorageLocationDbId, ref FError error) {
            string path = PathForPrivateKeyPassphraseForStorageLocation(theStorageLocationDbId);
            return DeleteExistingPath(path, ref error);
        }

        #endregion

        #region SMTP server password

        public static Secret NewSMTPPasswordForBackupPlanDbId(string thePassword, long theBackupPlanDbId) {
            string path = PathForSMTPPasswordForBackupPlanDbId(theBackupPlanDbId);
            return new Secret(thePassword, path);
        }

        public static Secret ExistingSMTPPasswordForBackupPlanDbId(long theBackupPlanDbId, ref FError error) {
            string path = PathForSMTPPasswordForBackupPlanDbId(theBackupPlanDbId);
            return new Secret().InitFromFile(path, ref error);
        }

        public static bool DeleteExistingSMTPPasswordForBackupPlanDbId(long theBackupPlanDbId, ref FError error) {
            string path = PathForSMTPPasswordForBackupPlanDbId(theBackupPlanDbId);
            return DeleteExistingPath(path, ref error);
        }

        #endregion

        #region UNC password

        public static Secret NewPasswordForUNCPath(string thePassword, string theUNCPath) {
            string path = PathForPasswordForUNCPath(theUNCPath);
            return new Secret(thePassword, path);
        }

        public static Secret ExistingPasswordForUNCPath(string theUNCPath, ref FError error) {
            string path = PathForPasswordForUNCPath(theUNCPath);
            return new Secret().InitFromFile(path, ref error);
        }

        public static bool DeleteExistingPasswordForUNCPath(string theUNCPath, ref FError error) {
            string path = PathForPasswordForUNCPath(theUNCPath);
            return DeleteExistingPath(path, ref error);
        }
        #endregion

        #region Computer password
        public static Secret NewComputerPassword(string thePassword) {
            string path = PathForComputerPassword();
            return new Secret(thePassword, path);
        }

        public static Secret ExistingComputerPassword(ref FError error) {
            string path = PathForComputerPassword();
            return new Secret().InitFromFile(path, ref error);
        }

        public static bool DeleteComputerPassword(ref FError error) {
            string path = PathForComputerPassword();
            return DeleteExistingPath(path, ref error);
        }
        #endregion

        private string _path;

        static ILog log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        public static string GetErrorDomain() {
            return "SecretErrorDomain";
        }

        public string StringValue { get; private set; }

        private Secret() {
        }

        private Secret(string thePassword, string theSecretPath) {
            StringValue = thePassword;
            _path = theSecretPath;
        }

        private Secret InitFromFile(string thePath, ref FError error) {
            _path = thePath;
            if (!Load(ref error)) {
                return null;
            }
            return this;
        }

        #region private convenience methods
        private static string PathForProDerivedEncryptionKeyForBackupPlanDbId(long theBackupPlanDbId) {
            return FenneDorConstants.Shared.ApplicationSupportDir + "/secrets/probackupplanderivedencryptionkey/" + theBackupPlanDbId.ToString();
        }

        private static string PathForDerivedEncryptionKeyForBackupPlanDbId(long theBackupPlanDbId) {
            return FenneDorConstants.Shared.ApplicationSupportDir + "/secrets/backupplanderivedencryptionkey/" + theBackupPlanDbId.ToString();
        }

        private static string PathForEncryptionPasswordForBackupPlanDbId(long theBackupPlanDbId) {
            return FenneDorConstants.Shared.ApplicationSupportDir + "/secrets/backupplan/" + theBackupPlanDbId.ToString();
        }

        private static string PathForKeySetPasswordForBackupPlanDbId(long theBackupPlanDbId) {
            return FenneDorConstants.Shared.ApplicationSupportDir + "/secrets/backupplankeyset/" + theBackupPlanDbId.ToString();
        }

        private static string PathForPasswordForStorageLocation(long theSLDbId) {
            return FenneDorConstants.Shared.ApplicationSupportDir + "/secrets/storagelocation/" + theSLDbId.ToString();
        }

        private static string PathForPrivateKeyPassphraseForStorageLocation(long theSLDbId) {
            return FenneDorConstants.Shared.ApplicationSupportDir + "/secrets/privatekey/" + theSLDbId.ToString();
        }

        private static string PathForSMTPPasswordForBackupPlanDbId(long theBackupPlanDbId) {
            return FenneDorConstants.Shared.ApplicationSupportDir + "/secrets/smtp/" + theBackupPlanDbId.ToString();
        }

        private static string PathForPasswordForUNCPath(string theUNCPath) {
            string tweakedUNCPath = theUNCPath.Replace("/", "_").Replace("\\", "_");
            return FenneDorConstants.Shared.ApplicationSupportDir + "/secrets/unc/" + tweakedUNCPath;
        }

        private static string PathForComputerPassword() {
            return FenneDorConstants.Shared.ApplicationSupportDir + "/secrets/computerPassword";
        }

        private static bool DeleteExistingPath(string thePath, ref FError error) {
            if (FileManager.SharedFileManager.ItemExistsAtPath(thePath)) {
                if (!FileManager.SharedFileManager.RemoveItemAtPath(thePath, ref error)) {
                    return false;
                }
            }
            return true;
        }

        #endregion private convenience methods

        #region private instance methods

        public bool Save(ref FError error) {
            if (!FileManager.SharedFileManager.EnsureParentPathExistsForPath(_path, ref error)) {
                return false;
            }
            string encrypted = PasswordCryptor.Shared.Encrypt(this.StringValue, ref error);
            if (encrypted == null) {
                return false;
            }

            try {
                byte[] encryptedData = Encoding.UTF8.GetBytes(encrypted);
                if (!FileManager.SharedFileManager.WriteDataAtomicallyToFile(Strings.GetStringByDeletingLastPathComponent(_path),
                    encryptedData, "secret", _path, ref error)) {
                    return false;
                }
            } catch (Exception ex) {
                error = new FError(Secret.GetErrorDomain(), -1, ex.Message);
                return false;
            }
            return true;
        }

        private bool Load(ref FError error) {
            using (MemoryStream mem = new MemoryStream()) {
                if (!FileManager.SharedFileManager.GetContentsOfFile(_path, mem, ref error)) {
                    return false;
                }

                try {
                    string encrypted = Encoding.UTF8.GetString(mem.ToArray());
                    this.StringValue = PasswordCryptor.Shared.Decrypt(encrypted, ref error);
                    if (this.StringValue == null) {
                        return false;
                    }
                } catch (Exception ex) {
                    error = new FError(Secret.GetErrorDomain(), -1, ex.Message);
                    return false;
                }
            }
            return true;
        }

        private static bool RestrictPermissionsOnPath(string thePath, ref FError error) {
            try {
                string windowsPath = Strings.GetWindowsPath(thePath, ref error);
                if (windowsPath == null) {
                    return false;
                }
                FileInfo fileInfo = new FileInfo(windowsPath);
                FileSecurity fileSecurity = fileInfo.GetAccessControl();
                fileSecurity.SetAccessRuleProtection(true, false); // Disable inheritance.
                AuthorizationRuleCollection authRules = fileSecurity.GetAccessRules(true, true, typeof(NTAccount));
                foreach (FileSystemAccessRule tmp in authRules) {
                    fileSecurity.RemoveAccessRule(tmp);
                }
                fileSecurity.AddAccessRule(new FileSystemAccessRule("SYSTEM", FileSystemRights.FullControl, AccessControlType.Allow));
                File.SetAccessControl(windowsPath, fileSecurity);
            } catch (PlatformNotSupportedException ex) {
                log.Warn("file permissions are not supported here; " + thePath + " keeps its default permissions: " + ex.Message);
            } catch (Exception ex) {
                error = new FError(Secret.GetErrorDomain(), -1, "Failed to set file permissions: " + ex.Message);
                return false;
            }
            return true;
        }
        #endregion private instance methods

    }
}
