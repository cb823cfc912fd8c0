namespace Selrinor {
    /// <summary>
    /// Codes of S3 request errors. HTTPErrorResult is the code S3ErrorResult gives a parsed error
    /// response (-51002).
    /// </summary>
    public static class SelrinorErrorCode {
        public const int HTTPErrorResult = -51002;
        public const int HTTPRedirect = -51004;
        public const int HTTPRequestTimeTooSkewed = -51005;
    }
}
