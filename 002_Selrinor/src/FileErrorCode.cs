namespace Selrinor {
    /// <summary>
    /// Codes of errors about stored objects.
    /// </summary>
    public static class FileErrorCode {
        public const int objectDecryptFailed = -20;
    }
}
