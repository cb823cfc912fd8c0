/*
 * Writes and reads booleans as single bytes on streams, reporting failures as FError values in
 * BooleanIOErrorDomain. The MemoryStream overload of Write throws instead of returning false.
 */
using System;
using System.IO;

namespace Selrinor {
    /// <summary>
    /// A boolean is one byte: 1 for true, 0 for false. Any non-zero byte reads back as true.
    /// </summary>
    public static class BooleanIO {
        public static string GetErrorDomain() {
            return "BooleanIOErrorDomain";
        }

        public static void Write(bool b, MemoryStream stream) {
            FError error = null;
            // Delegates to the Stream overload and turns a false result into an exception carrying
            // the FError text.
            if (!Write(b, stream, ref error)) {
                throw new Exception("failed to write to memory stream: " + error);
            }
        }

        public static bool Write(bool b, Stream stream, ref FError error) {
            try {
                stream.WriteByte(b ? (byte)1 : (byte)0);
            } catch (Exception e) {
                error = new FError(GetErrorDomain(), -1, "failed to write boolean: " + e.Message);
                return false;
            }
            return true;
        }

        public static bool Read(ref bool b, Stream stream, ref FError error) {
            byte[] buf = Streams.ReadExactly(stream, 1, ref error);
            // A null buffer means the byte could not be read; b is then left unchanged.
            if (buf == null) {
                return false;
            }
            b = buf[0] != 0;
            return true;
        }
    }
}
