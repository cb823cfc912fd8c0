/*
 * Numeric compression codes (0 none, 1 gzip, 2 LZ4), the same values BlobKeyCompressionType uses.
 */
namespace Selrinor {
	public enum CompressionType : int {
		kCompressionTypeNone = 0,
		kCompressionTypeGzip = 1,
		kCompressionTypeLZ4 = 2,
	}
}
