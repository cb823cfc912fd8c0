namespace Selrinor {
    /// <summary>
    /// Codes of the SFTP errors. Not found is -2, the code ItemFS callers check for.
    /// </summary>
    public static class ArqError {
        public const int ERROR = -1;
        public const int ERROR_NOT_FOUND = -2;
        public const int ERROR_CONNECTION = -3;
    }
}
