namespace Selrinor {
    /// <summary>
    /// Codes of S3 service errors. FileNotFound (HTTP 404) is -2, which the bucket checks in
    /// S3Service treat as "no such bucket".
    /// </summary>
    public static class S3ServiceErrorCode {
        public const int FileNotFound = -2;
    }
}
