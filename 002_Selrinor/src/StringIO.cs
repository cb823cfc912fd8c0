/*
 * Serializes a string as a BooleanIO presence flag, followed, only when the string is not null, by
 * a UInt64 byte count and the UTF-8 bytes. Read consumes the same sequence, so null and the empty
 * string stay distinct after a round trip.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace Selrinor {
    public class StringIO {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static string GetErrorDomain() {
            return "StringIOErrorDomain";
        }

        /// <summary>
        /// Convenience overload for MemoryStreams that logs and throws instead of returning an
        /// error.
        /// </summary>
        public static void Write(string s, MemoryStream stream) {
            FError error = null;
            if (!StringIO.Write(s, stream, ref error)) {
                log.Error("StringIO failed to write " + s.Length + "-character string to stream: " + error);
                throw new Exception("failed to write to memory stream: " + error);
            }
        }

        public static bool Write(string s, Stream stream, ref FError error) {
            if (!BooleanIO.Write(s != null, stream, ref error)) {
                return false;
            }
            if (s != null) {
                // The count is in UTF-8 bytes, not characters: "héllo" has 5 characters but is
                // written with a length of 6.
                byte[] buf = Encoding.UTF8.GetBytes(s);
                if (!IntegerIO.WriteUInt64((UInt64)buf.Length, stream, ref error)) {
                    return false;
                }
                try {
                    stream.Write(buf, 0, buf.Length);
                } catch (Exception ex) {
                    error = new FError(GetErrorDomain(), -1, ex.Message);
                    return false;
                }
            }
            return true;
        }

        public static bool Read(ref String outString, Stream stream, ref FError error) {
            outString = null;
            bool isNotNull = false;
            if (!BooleanIO.Read(ref isNotNull, stream, ref error)) {
                return false;
            }
            if (isNotNull) {
                UInt64 length = 0;
                if (!IntegerIO.ReadUInt64(ref length, stream, ref error)) {
                    return false;
                }
                // Lengths above 2,147,483,648 are rejected with -28 before any bytes are read, so
                // a corrupt count cannot drive a huge copy.
                if (length > 2147483648UL) {
                    error = new FError(GetErrorDomain(), -28, "absurd string length " + length + " in StringIO.Read");
                    return false;
                }
                // Reads exactly length bytes through CopyFromStreamToStream, so a truncated stream
                // fails with that method's -4 error instead of returning a short string.
                using (MemoryStream ms = new MemoryStream()) {
                    if (!Streams.CopyFromStreamToStream(stream, "StringIO", (Int64)length, ms, "memory stream", ref error)) {
                        log.Error("StringIO error reading " + length + " bytes from stream: " + error);
                        return false;
                    }
                    outString = Encoding.UTF8.GetString(ms.ToArray());
                }
            }
            return true;
        }
    }
}
