/*
 * Numeric codes for a blob key's compression: none, gzip or LZ4.
 */
namespace Selrinor {
	public enum BlobKeyCompressionType : int {
		BlobKeyCompressionNone = 0,
        BlobKeyCompressionGzip = 1,
        BlobKeyCompressionLZ4 = 2,
	}
}
