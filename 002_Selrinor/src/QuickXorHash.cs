using System;
using System.IO;
using System.Security.Cryptography;

namespace Selrinor {
    /// <summary>
    /// OneDrive's QuickXorHash: each input byte is XORed into a 160-bit ring at a position that
    /// moves 11 bits per byte, and the total length (64-bit little-endian) is XORed into the last
    /// 8 bytes of the 20-byte result.
    /// </summary>
    public sealed class QuickXorHash : HashAlgorithm {
        private const int WIDTH_IN_BITS = 160;
        private const int SHIFT = 11;
        private const int BITS_IN_LAST_CELL = WIDTH_IN_BITS % 64;

        private ulong[] _data;
        private long _lengthSoFar;
        private int _shiftSoFar;

        /// <summary>
        /// Hashes length bytes of theStream from offset, leaving the stream's position just after
        /// them.
        /// </summary>
        public static byte[] ComputeHash(Stream theStream, long offset, long length) {
            using (QuickXorHash qxh = new QuickXorHash()) {
                return SHA1Hash.HashRange(qxh, theStream, offset, length);
            }
        }

        private QuickXorHash() {
            HashSizeValue = WIDTH_IN_BITS;
            Initialize();
        }

        public override void Initialize() {
            _data = new ulong[(WIDTH_IN_BITS - 1) / 64 + 1];
            _lengthSoFar = 0;
            _shiftSoFar = 0;
        }

        protected override void HashCore(byte[] array, int ibStart, int cbSize) {
            unchecked {
                int vectorArrayIndex = _shiftSoFar / 64;
                int vectorOffset = _shiftSoFar % 64;
                int iterations = Math.Min(cbSize, WIDTH_IN_BITS);
                // Bytes WIDTH_IN_BITS apart land on the same bit position, so for each of the
                // first WIDTH_IN_BITS bytes all its partners are XORed in together.
                for (int i = 0; i < iterations; i++) {
                    bool isLastCell = vectorArrayIndex == _data.Length - 1;
                    int bitsInVectorCell = isLastCell ? BITS_IN_LAST_CELL : 64;
                    if (vectorOffset <= bitsInVectorCell - 8) {
                        for (int j = ibStart + i; j < cbSize + ibStart; j += WIDTH_IN_BITS) {
                            _data[vectorArrayIndex] ^= (ulong)array[j] << vectorOffset;
                        }
                    } else {
                        int index1 = vectorArrayIndex;
                        int index2 = isLastCell ? 0 : vectorArrayIndex + 1;
                        int low = bitsInVectorCell - vectorOffset;
                        byte xoredByte = 0;
                        for (int j = ibStart + i; j < cbSize + ibStart; j += WIDTH_IN_BITS) {
                            xoredByte ^= array[j];
                        }
                        _data[index1] ^= (ulong)xoredByte << vectorOffset;
                        _data[index2] ^= (ulong)xoredByte >> low;
                    }
                    vectorOffset += SHIFT;
                    while (vectorOffset >= bitsInVectorCell) {
                        vectorArrayIndex = isLastCell ? 0 : vectorArrayIndex + 1;
                        vectorOffset -= bitsInVectorCell;
                    }
                }
                _shiftSoFar = (_shiftSoFar + SHIFT * (cbSize % WIDTH_IN_BITS)) % WIDTH_IN_BITS;
            }
            _lengthSoFar += cbSize;
        }

        protected override byte[] HashFinal() {
            byte[] rgb = new byte[(WIDTH_IN_BITS - 1) / 8 + 1];
            for (int i = 0; i < _data.Length - 1; i++) {
                Buffer.BlockCopy(LittleEndian((long)_data[i]), 0, rgb, i * 8, 8);
            }
            Buffer.BlockCopy(LittleEndian((long)_data[_data.Length - 1]), 0, rgb, (_data.Length - 1) * 8, rgb.Length - (_data.Length - 1) * 8);
            byte[] lengthBytes = LittleEndian(_lengthSoFar);
            for (int i = 0; i < lengthBytes.Length; i++) {
                rgb[WIDTH_IN_BITS / 8 - lengthBytes.Length + i] ^= lengthBytes[i];
            }
            return rgb;
        }

        private static byte[] LittleEndian(long theValue) {
            byte[] ret = new byte[8];
            for (int i = 0; i < 8; i++) {
                ret[i] = (byte)(theValue >> (8 * i));
            }
            return ret;
        }
    }
}
