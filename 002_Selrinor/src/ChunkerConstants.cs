/*
 * Fixed sizes for chunker version 3: 40,000,000-byte blocks, 256,000 item length, 50,000,000
 * buffer cap.
 */
namespace Selrinor
{
	public class ChunkerConstants
	{
		public static readonly int CHUNKER_VERSION_3 = 3;

		public static readonly long CHUNKER_VERSION_3_BLOCK_SIZE = 40 * 1000 * 1000;

		public static readonly long CHUNKER_VERSION_3_MAX_PACKED_ITEM_LENGTH = 256 * 1000;
		
		public static readonly int MAX_CHUNKER_BUFFER_SIZE = 50 * 1000 * 1000;
	}
}
