namespace Selrinor {
    /// <summary>
    /// Codes of errors loading snapshots. A missing encryption password is -46, as everywhere else.
    /// </summary>
    public static class SNAPSHOT_ERROR_CODE {
        public const int POOR_DATA = -3;
        public const int SNAPSHOT_IS_ENCRYPTED_BUT_NO_KEY_SET = -46;
    }
}
