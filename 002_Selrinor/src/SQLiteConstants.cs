namespace Selrinor
{
    /// <summary>
    /// SQLite primary result codes, as ArqDatabase records them in FError.Code.
    /// </summary>
    public static class SQLiteConstants
    {
        public const int SQLITE_READONLY = 8;
        public const int SQLITE_CORRUPT = 11;
        public const int SQLITE_CONSTRAINT = 19;
        public const int SQLITE_NOTADB = 26;
    }
}
