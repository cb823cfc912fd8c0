// Stand-in for the LZ4 assembly (namespace LZ4) that Streams.cs calls; that package is not served here.
// It keeps the called members only and hands the work on to K4os.Compression.LZ4 (raw LZ4 block format).
using System;

namespace LZ4 {
    public static class LZ4Codec {
        public static byte[] Encode(byte[] input, int inputOffset, int inputLength) {
            byte[] output = new byte[K4os.Compression.LZ4.LZ4Codec.MaximumOutputSize(inputLength)];
            int length = K4os.Compression.LZ4.LZ4Codec.Encode(input, inputOffset, inputLength, output, 0, output.Length);
            if (length < 0) {
                throw new ArgumentException("LZ4 encoding failed");
            }
            Array.Resize(ref output, length);
            return output;
        }

        public static byte[] Decode(byte[] input, int inputOffset, int inputLength, int outputLength) {
            byte[] output = new byte[outputLength];
            int length = K4os.Compression.LZ4.LZ4Codec.Decode(input, inputOffset, inputLength, output, 0, outputLength);
            if (length != outputLength) {
                throw new ArgumentException("LZ4 block is corrupt");
            }
            return output;
        }
    }
}
