namespace Selrinor {
    /// <summary>
    /// Lengths used by the encrypted object and key set layouts (see Encryptor and KeySet).
    /// </summary>
    public static class ArqConstants {
        public const int AES_256_KEY_LENGTH = 32;
        public const int AES_256_IV_LENGTH = 16;
        public const int SHA256_DIGEST_LEN = 32;
        /// <summary>
        /// The data IV (16) plus the symmetric key (32), encrypted with PKCS7 padding: 64 bytes.
        /// </summary>
        public const int ENCRYPTED_DATA_IV_AND_SYMMETRIC_KEY_LEN = 64;
    }
}
