namespace Selrinor {
    /// <summary>
    /// Codes for FError.Code shared by several classes. They use the codes the rest of the agent
    /// already checks for: -1 for a generic failure, -2 for "not found", -7 for an abort and -46 for
    /// a missing encryption password.
    /// </summary>
    public static class FErrorCode {
        public const int ErrorCode_Generic = -1;
        public const int ErrorCode_NotFound = -2;
        public const int ObjectNotFound = -2;
        public const int ItemNotFound = -2;
        public const int PasswordNotFoundError = -2;
        public const int Invalid = -3;
        public const int AbortRequested = -7;
        public const int ErrorCode_License_NotCompatibleWithVersion = -10;
        public const int NoEncryptionPassword = -46;
        public const int CANCELED = -128;
    }
}
