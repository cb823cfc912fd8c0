namespace Selrinor
{
    /// <summary>
    /// Values of StorageLocation.ProviderType. They double as the URL schemes of imported older
    /// targets (ArqServer.LoadArq5Settings compares a target URL's scheme with them), so each is a
    /// valid lower-case scheme. "arqpremium" is the value the database's trial row carries.
    /// </summary>
    public static class ProviderType
    {
        public const string AMAZON_DRIVE = "amazondrive";
        public const string ARQ_PREMIUM = "arqpremium";
        public const string B2 = "b2";
        public const string DROPBOX = "dropbox";
        public const string FILEBASE = "filebase";
        public const string FOLDER = "folder";
        public const string GOOGLE_CLOUD_STORAGE = "googlecloudstorage";
        public const string GOOGLE_DRIVE = "googledrive";
        public const string MEGAS4 = "megas4";
        public const string ONE_DRIVE = "onedrive";
        public const string PCLOUD = "pcloud";
        public const string S3 = "s3";
        public const string S3_COMPATIBLE = "s3compatible";
        public const string SFTP = "sftp";
        public const string SHARE_POINT = "sharepoint";
        public const string STORJ = "storj";
        public const string WASABI = "wasabi";
    }
}
