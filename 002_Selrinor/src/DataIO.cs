using System;
using System.IO;

namespace Selrinor {
    /// <summary>
    /// Length-prefixed bytes, laid out like StringIO: a boolean for "not null", then a UInt64
    /// byte count, then the bytes. Null data is just the false boolean.
    /// </summary>
    public static class DataIO {
        public static string GetErrorDomain() {
            return "DataIOErrorDomain";
        }

        /// <summary>
        /// Throwing variant for in-memory targets, where a write failure is unexpected.
        /// </summary>
        public static void Write(byte[] data, MemoryStream stream) {
            FError error = null;
            if (!BooleanIO.Write(data != null, stream, ref error)
                || (data != null && !IntegerIO.WriteUInt64((UInt64)data.Length, stream, ref error))) {
                throw new Exception("failed to write to memory stream: " + error);
            }
            if (data != null) {
                stream.Write(data, 0, data.Length);
            }
        }

        public static bool Read(ref byte[] data, Stream stream, ref FError error) {
            data = null;
            bool isNotNull = false;
            if (!BooleanIO.Read(ref isNotNull, stream, ref error)) {
                return false;
            }
            if (!isNotNull) {
                return true;
            }
            UInt64 length = 0;
            if (!IntegerIO.ReadUInt64(ref length, stream, ref error)) {
                return false;
            }
            // A byte array holds at most Int32.MaxValue bytes; a larger count is corrupt data.
            if (length > (UInt64)Int32.MaxValue) {
                error = new FError(GetErrorDomain(), -28, "absurd data length " + length + " in DataIO.Read");
                return false;
            }
            byte[] buf = Streams.ReadExactly(stream, (int)length, ref error);
            if (buf == null) {
                return false;
            }
            data = buf;
            return true;
        }
    }
}
