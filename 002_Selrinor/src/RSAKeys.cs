/*
 * Converts RSA keys to and from PEM by building and parsing DER by hand. Der frames any contents
 * with a tag and a definite length, DerInteger turns unsigned big-endian values into INTEGERs, and
 * Pem wraps the DER in lines of base64. For reading, PemBody extracts the DER, and ReadHeader and
 * ReadInteger then move one shared position through those bytes. PublicKeyFromPEM hands its work
 * to the opensslkey helper. The other three public methods turn any exception into a null result
 * with error set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Selrinor {
    /// <summary>
    /// PEM text for RSA keys. Public keys are X.509 SubjectPublicKeyInfo ("BEGIN PUBLIC KEY");
    /// private keys are written as PKCS#1 ("BEGIN RSA PRIVATE KEY") and read as PKCS#1 or
    /// unencrypted PKCS#8 ("BEGIN PRIVATE KEY").
    /// </summary>
    public static class RSAKeys {
        private const string PUBLIC_KEY_LABEL = "PUBLIC KEY";
        private const string RSA_PRIVATE_KEY_LABEL = "RSA PRIVATE KEY";
        private const string PRIVATE_KEY_LABEL = "PRIVATE KEY";
        // 1.2.840.113549.1.1.1
        private static readonly byte[] RSA_ENCRYPTION_OID = { 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01 };

        private static string GetErrorDomain() {
            return "RSAKeysErrorDomain";
        }

        public static string PublicKeyPEM(RSA theRSA, ref FError error) {
            try {
                RSAParameters p = theRSA.ExportParameters(false);
                // This is the AlgorithmIdentifier: a SEQUENCE of the OID and a NULL, where Der
                // with no contents gives the zero-length NULL.
                byte[] algorithm = Der(0x30, Der(0x06, RSA_ENCRYPTION_OID), Der(0x05));
                byte[] rsaPublicKey = Der(0x30, DerInteger(p.Modulus), DerInteger(p.Exponent));
                // A BIT STRING starts with a byte counting its unused bits; the new array leaves
                // that byte zero, ahead of the RSAPublicKey SEQUENCE of modulus and exponent.
                byte[] bitString = new byte[rsaPublicKey.Length + 1];
                Buffer.BlockCopy(rsaPublicKey, 0, bitString, 1, rsaPublicKey.Length);
                return Pem(PUBLIC_KEY_LABEL, Der(0x30, algorithm, Der(0x03, bitString)));
            } catch (Exception e) {
                error = new FError(GetErrorDomain(), -1, "failed to export public key: " + e.Message);
                return null;
            }
        }

        public static string PrivateKeyPEM(RSA theRSA, ref FError error) {
            try {
                RSAParameters p = theRSA.ExportParameters(true);
                // This is a PKCS#1 RSAPrivateKey: version 0 and then the eight key numbers in the
                // format's order; DerInteger of {0} yields 02 01 00.
                byte[] der = Der(0x30, DerInteger(new byte[] { 0 }), DerInteger(p.Modulus), DerInteger(p.Exponent), DerInteger(p.D),
                    DerInteger(p.P), DerInteger(p.Q), DerInteger(p.DP), DerInteger(p.DQ), DerInteger(p.InverseQ));
                return Pem(RSA_PRIVATE_KEY_LABEL, der);
            } catch (Exception e) {
                error = new FError(GetErrorDomain(), -1, "failed to export private key: " + e.Message);
                return null;
            }
        }

        public static RSA PrivateKeyFromPEM(string thePEM, ref FError error) {
            try {
                // The PKCS#1 label is tried first; the PKCS#8 label is looked up only when it is
                // missing.
                byte[] der = PemBody(thePEM, RSA_PRIVATE_KEY_LABEL);
                int pos = 0;
                if (der == null) {
                    der = PemBody(thePEM, PRIVATE_KEY_LABEL);
                    if (der == null) {
                        error = new FError(GetErrorDomain(), -1, "not an RSA private key PEM");
                        return null;
                    }
                    // PKCS#8: SEQUENCE { INTEGER version, SEQUENCE algorithm, OCTET STRING { PKCS#1 } }
                    ReadHeader(der, ref pos, 0x30);
                    ReadInteger(der, ref pos);
                    // ReadHeader only steps over a tag and length, so pos is inside the outer
                    // SEQUENCE after the first call; after the version, the algorithm SEQUENCE is
                    // skipped whole by adding its length to pos.
                    int algorithmLength = ReadHeader(der, ref pos, 0x30);
                    pos += algorithmLength;
                    // After the OCTET STRING header, pos sits on the embedded PKCS#1 SEQUENCE, so
                    // both forms share the parse below.
                    ReadHeader(der, ref pos, 0x04);
                }
                ReadHeader(der, ref pos, 0x30);
                // The PKCS#1 version is read only to move past it.
                ReadInteger(der, ref pos);
                RSAParameters p = new RSAParameters();
                p.Modulus = ReadInteger(der, ref pos);
                p.Exponent = ReadInteger(der, ref pos);
                // The private parts are padded to the lengths ImportParameters expects: D as long
                // as the modulus, the others half as long.
                p.D = LeftPad(ReadInteger(der, ref pos), p.Modulus.Length);
                // For example, a 2048-bit key's modulus reads as 256 bytes once its sign byte is
                // stripped, so D is padded to 256 bytes and the others to 128; an odd length such
                // as 257 rounds up to 129.
                int half = (p.Modulus.Length + 1) / 2;
                p.P = LeftPad(ReadInteger(der, ref pos), half);
                p.Q = LeftPad(ReadInteger(der, ref pos), half);
                p.DP = LeftPad(ReadInteger(der, ref pos), half);
                p.DQ = LeftPad(ReadInteger(der, ref pos), half);
                p.InverseQ = LeftPad(ReadInteger(der, ref pos), half);
                RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
                rsa.ImportParameters(p);
                return rsa;
            } catch (Exception e) {
                error = new FError(GetErrorDomain(), -1, "failed to read private key: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// The helper's result is returned as it is, and only a null adds an error.
        /// </summary>
        public static RSACryptoServiceProvider PublicKeyFromPEM(string thePEM, ref FError error) {
            RSACryptoServiceProvider rsa = TorroRia.opensslkey.DecodeX509PublicKey(TorroRia.opensslkey.DecodeOpenSSLPublicKey(thePEM));
            if (rsa == null) {
                error = new FError(GetErrorDomain(), -1, "failed to read public key PEM");
            }
            return rsa;
        }

        #region PEM and DER

        private static string Pem(string theLabel, byte[] theDer) {
            StringBuilder sb = new StringBuilder();
            sb.Append("-----BEGIN " + theLabel + "-----\n");
            string base64 = Convert.ToBase64String(theDer);
            // The base64 is cut into 64-character lines, each ending in "\n"; for example, 100
            // characters become a 64-character line and a 36-character line.
            for (int i = 0; i < base64.Length; i += 64) {
                sb.Append(base64.Substring(i, Math.Min(64, base64.Length - i)) + "\n");
            }
            sb.Append("-----END " + theLabel + "-----\n");
            return sb.ToString();
        }

        /// <summary>
        /// The DER between "-----BEGIN label-----" and "-----END label-----", or null if the text
        /// has no such block.
        /// </summary>
        private static byte[] PemBody(string thePEM, string theLabel) {
            string header = "-----BEGIN " + theLabel + "-----";
            string footer = "-----END " + theLabel + "-----";
            int start = thePEM.IndexOf(header, StringComparison.Ordinal);
            int end = thePEM.IndexOf(footer, StringComparison.Ordinal);
            // A missing header or footer, or a footer before the header, means there is no block.
            if (start < 0 || end < start) {
                return null;
            }
            start += header.Length;
            // The text in between includes line breaks, which FromBase64String skips as white
            // space; bad base64 throws, and the callers' catch turns that into an error.
            return Convert.FromBase64String(thePEM.Substring(start, end - start));
        }

        private static byte[] Der(byte theTag, params byte[][] theContents) {
            using (MemoryStream ms = new MemoryStream()) {
                int length = 0;
                foreach (byte[] content in theContents) {
                    length += content.Length;
                }
                ms.WriteByte(theTag);
                // Lengths under 128 take one byte; longer ones take 0x80 plus a byte count, then
                // the length in big-endian bytes, so 300 is written 82 01 2C.
                if (length < 0x80) {
                    ms.WriteByte((byte)length);
                } else {
                    List<byte> lengthBytes = new List<byte>();
                    for (int l = length; l > 0; l >>= 8) {
                        lengthBytes.Insert(0, (byte)(l & 0xFF));
                    }
                    ms.WriteByte((byte)(0x80 | lengthBytes.Count));
                    ms.Write(lengthBytes.ToArray(), 0, lengthBytes.Count);
                }
                foreach (byte[] content in theContents) {
                    ms.Write(content, 0, content.Length);
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// An unsigned big-endian value as a DER INTEGER: leading zeros dropped, one zero added
        /// when the top bit is set.
        /// </summary>
        private static byte[] DerInteger(byte[] theValue) {
            int start = 0;
            // The loop stops one byte short of the end so at least one byte remains; for example,
            // {00 00} keeps a single 00.
            while (start < theValue.Length - 1 && theValue[start] == 0) {
                start++;
            }
            // For example, {00 9F} loses its zero and becomes 9F, whose top bit is set, so the
            // content is {00 9F} again and the INTEGER stays positive.
            bool pad = (theValue[start] & 0x80) != 0;
            byte[] content = new byte[theValue.Length - start + (pad ? 1 : 0)];
            Buffer.BlockCopy(theValue, start, content, pad ? 1 : 0, theValue.Length - start);
            return Der(0x02, content);
        }

        private static int ReadHeader(byte[] theDer, ref int pos, byte theTag) {
            if (theDer[pos++] != theTag) {
                throw new FormatException("expected DER tag " + theTag);
            }
            // This reverses the long-form rule in Der; only the length is returned, and pos is
            // left at the start of the contents.
            int length = theDer[pos++];
            if (length >= 0x80) {
                int count = length & 0x7F;
                length = 0;
                for (int i = 0; i < count; i++) {
                    length = (length << 8) | theDer[pos++];
                }
            }
            return length;
        }

        private static byte[] ReadInteger(byte[] theDer, ref int pos) {
            int length = ReadHeader(theDer, ref pos, 0x02);
            int start = pos;
            // pos moves past the full contents before leading zeros are stripped, so the next read
            // starts at the following element.
            pos += length;
            // Strips the sign byte and any other leading zeros but keeps at least one byte.
            while (length > 1 && theDer[start] == 0) {
                start++;
                length--;
            }
            byte[] ret = new byte[length];
            Buffer.BlockCopy(theDer, start, ret, 0, length);
            return ret;
        }

        private static byte[] LeftPad(byte[] theValue, int theLength) {
            // Values already long enough are returned unchanged, never trimmed.
            if (theValue.Length >= theLength) {
                return theValue;
            }
            byte[] ret = new byte[theLength];
            Buffer.BlockCopy(theValue, 0, ret, theLength - theValue.Length, theValue.Length);
            return ret;
        }

        #endregion
    }
}
