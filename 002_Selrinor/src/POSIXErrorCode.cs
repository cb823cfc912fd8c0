namespace Selrinor {
    /// <summary>
    /// POSIX errno values, negated like the agent's other error codes: ENOENT is -2, the
    /// "not found" code that ItemIdCache and every not-found check use. EAUTH is the BSD value.
    /// </summary>
    public static class POSIXErrorCode {
        public const int ENOENT = -2;
        public const int EIO = -5;
        public const int EAUTH = -80;
    }
}
