/*
 * Writes unsigned 32- and 64-bit integers to a stream as fixed-width big-endian bytes and reads
 * them back. The overloads that take a ref FError report a failure by returning false with error
 * set. The MemoryStream overloads wrap them and throw an Exception that carries the error text.
 * Reads depend on Streams.ReadExactly to supply the full width, or null on failure.
 */
using System;
using System.IO;

namespace Selrinor {
    /// <summary>
    /// Unsigned integers in big-endian byte order: 4 bytes for UInt32, 8 bytes for UInt64.
    /// </summary>
    public static class IntegerIO {
        public static string GetErrorDomain() {
            return "IntegerIOErrorDomain";
        }

        public static void WriteUInt32(UInt32 value, MemoryStream stream) {
            FError error = null;
            if (!WriteUInt32(value, stream, ref error)) {
                // The message includes the FError's string form, so the cause is kept in the
                // exception.
                throw new Exception("failed to write to memory stream: " + error);
            }
        }

        public static void WriteUInt64(UInt64 value, MemoryStream stream) {
            FError error = null;
            if (!WriteUInt64(value, stream, ref error)) {
                throw new Exception("failed to write to memory stream: " + error);
            }
        }

        public static bool WriteUInt32(UInt32 value, Stream stream, ref FError error) {
            byte[] buf = new byte[4];
            // Fills from the last byte backwards, so the most significant byte comes first:
            // 0x01020304 is written as 01 02 03 04.
            for (int i = 3; i >= 0; i--) {
                buf[i] = (byte)(value & 0xff);
                value >>= 8;
            }
            return Write(buf, stream, ref error);
        }

        public static bool WriteUInt64(UInt64 value, Stream stream, ref FError error) {
            byte[] buf = new byte[8];
            for (int i = 7; i >= 0; i--) {
                buf[i] = (byte)(value & 0xff);
                value >>= 8;
            }
            return Write(buf, stream, ref error);
        }

        public static bool ReadUInt32(ref UInt32 value, Stream stream, ref FError error) {
            // A null buffer means ReadExactly could not supply all 4 bytes. Its error is passed
            // through and value is left unchanged.
            byte[] buf = Streams.ReadExactly(stream, 4, ref error);
            if (buf == null) {
                return false;
            }
            UInt32 ret = 0;
            // Each byte is shifted in from the right, which undoes the write order: bytes 00 00 01
            // 00 give 256.
            for (int i = 0; i < 4; i++) {
                ret = (ret << 8) | buf[i];
            }
            value = ret;
            return true;
        }

        public static bool ReadUInt64(ref UInt64 value, Stream stream, ref FError error) {
            byte[] buf = Streams.ReadExactly(stream, 8, ref error);
            if (buf == null) {
                return false;
            }
            UInt64 ret = 0;
            for (int i = 0; i < 8; i++) {
                ret = (ret << 8) | buf[i];
            }
            value = ret;
            return true;
        }

        /// <summary>
        /// Any exception from the stream becomes a code -1 error that names the width of the
        /// integer that failed.
        /// </summary>
        private static bool Write(byte[] buf, Stream stream, ref FError error) {
            try {
                stream.Write(buf, 0, buf.Length);
            } catch (Exception e) {
                error = new FError(GetErrorDomain(), -1, "failed to write " + buf.Length + "-byte integer: " + e.Message);
                return false;
            }
            return true;
        }
    }
}
