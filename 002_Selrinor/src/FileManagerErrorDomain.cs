namespace Selrinor {
    /// <summary>
    /// Codes of errors in the FileManager's domain ("FileManagerErrorDomain").
    /// </summary>
    public static class FileManagerErrorDomain {
        public const int GENERIC = -1;
        public const int ERROR_NOT_FOUND = -2;
    }
}
