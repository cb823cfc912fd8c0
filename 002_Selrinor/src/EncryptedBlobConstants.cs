/*
 * Byte sizes and limits for an encrypted blob: a four-character header, a 16-byte IV and a 32-byte
 * key, together 48 bytes.
 */
namespace Selrinor {
  public class EncryptedBlobConstants {
    public const string ENCRYPTED_BLOB_HEADER = "ARQO";
    public const int ENCRYPTED_BLOB_HEADER_LEN = 4;

    public const int IV_LEN = 16;
    public const int SYMMETRIC_KEY_LEN = 32;
    public const int DATA_IV_AND_SYMMETRIC_KEY_LEN = 48;

    public const int ENCRYPTED_DATA_IV_AND_SYMMETRIC_KEY_LEN = 64;
    public const int MAX_ENCRYPTIONS_PER_SYMMETRIC_KEY = 256;
    public const int SHA256_DIGEST_LEN = 32;
  }
}
