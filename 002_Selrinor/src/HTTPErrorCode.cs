namespace Selrinor {
    /// <summary>
    /// Codes of HTTP errors. Disallowed (HTTP 405) is -17, as AWSQueryRequest reports a 405.
    /// </summary>
    public static class HTTPErrorCode {
        public const int Disallowed = -17;
    }
}
