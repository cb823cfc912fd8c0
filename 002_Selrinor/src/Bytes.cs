/*
 * Static helpers for byte arrays: Base64 encoding, cryptographic random bytes, LZ4 decompression
 * into a new array through in-memory streams, and two content checks that report through an
 * FError.
 */
using System;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.IO;

namespace Selrinor
{
    public class Bytes
    {
        public static String GetErrorDomain()
        {
            return "BytesErrorDomain";
        }


        public static String EncodeBase64(byte[] data)
        {
            return Convert.ToBase64String(data);
        }

        /// <summary>
        /// len 0 gives an empty array; a negative len throws when allocating.
        /// </summary>
        public static byte[] CreateRandomByteArray(int len)
        {
            byte[] array = new byte[len];
            using (RNGCryptoServiceProvider random = new RNGCryptoServiceProvider())
            {
                random.GetBytes(array);
            }
            return array;
        }


        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static byte[] LZ4Inflate(byte[] theData, ref FError error)
        {
            // The source stream wraps theData without copying and is read-only; the destination
            // starts at the large-buffer capacity, and ToArray copies out only the bytes written.
            using (MemoryStream srcStream = new MemoryStream(theData, 0, theData.Length, false, true))
            using (MemoryStream dstStream = new MemoryStream(Streams.STANDARD_LOH_BUFFER_SIZE))
            {
                if (!Streams.LZ4Inflate(srcStream, dstStream, ref error))
                {
                    return null;
                }
                return dstStream.ToArray();
            }
        }

        /// <summary>
        /// True only when the whole array decodes to exactly ARQO, so a longer array starting with
        /// those bytes gives false; a null array is caught and gives false.
        /// </summary>
        public static bool ContainsARQOHeader(byte[] data)
        {
            try
            {
                return Encoding.UTF8.GetString(data).Equals(@"ARQO");
            }
            catch (Exception exc)
            {
                log.Debug(@"exception reading first 4 bytes: " + exc.Message);
            }
            return false;
        }

        /// <summary>
        /// Returns true at the first nonzero byte, e.g. index 1 of {0,5}; an empty or all-zero
        /// array returns false with error set, such as '3-byte array contains all nulls' for
        /// {0,0,0}.
        /// </summary>
        public static bool ByteArrayContainsNullsOrEmpty(byte[] data, ref FError error)
        {
            if (data.Length == 0)
            {
                error = new FError(GetErrorDomain(), -1, @"0-length byte array");
                return false;
            }

            for (int i = 0; i < data.Length; i++)
            {
                if (data[i] != 0)
                {
                    return true;
                }
            }

            error = new FError(GetErrorDomain(), -1, data.Length.ToString() + @"-byte array contains all nulls");
            // all nulls
            return false;
        }
    }
}
