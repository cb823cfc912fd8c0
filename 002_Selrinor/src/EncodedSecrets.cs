namespace Selrinor {
    /// <summary>
    /// OAuth client secrets, read through Strings.ArqDecodedString before use. The secrets
    /// themselves are not part of this source; each value is a placeholder.
    /// </summary>
    public static class EncodedSecrets {
        public static string GoogleDriveClientSecret {
            get { return "<google-drive-client-secret>"; }
        }
        public static string GoogleDriveClientSecretWebJuly2024 {
            get { return "<google-drive-web-client-secret>"; }
        }
        public static string GoogleCloudStorageClientSecret {
            get { return "<google-cloud-storage-client-secret>"; }
        }
        public static string MSGraphClientSecret {
            get { return "<msgraph-client-secret>"; }
        }
    }
}
