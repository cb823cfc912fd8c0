using System;
using System.Linq;
using System.Security.Cryptography;

namespace TorroRia
{
/// <summary>
/// Reads an RSA public key from PEM text ("BEGIN PUBLIC KEY") or from its DER bytes, an X.509
/// SubjectPublicKeyInfo: SEQUENCE { SEQUENCE { OID rsaEncryption, NULL }, BIT STRING { SEQUENCE {
/// INTEGER modulus, INTEGER exponent } } }. Both return null for anything else.
/// </summary>
public class opensslkey {
    private const string PEM_PUB_HEADER = "-----BEGIN PUBLIC KEY-----";
    private const string PEM_PUB_FOOTER = "-----END PUBLIC KEY-----";
    // 1.2.840.113549.1.1.1
    private static readonly byte[] RSA_ENCRYPTION_OID = { 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01 };

    /// <summary>
    /// Returns the DER bytes between the PEM header and footer, or null.
    /// </summary>
    public static byte[] DecodeOpenSSLPublicKey(string instr) {
        string pem = instr.Trim();
        if (!pem.StartsWith(PEM_PUB_HEADER) || !pem.EndsWith(PEM_PUB_FOOTER)) {
            return null;
        }
        string base64 = pem.Substring(PEM_PUB_HEADER.Length, pem.Length - PEM_PUB_HEADER.Length - PEM_PUB_FOOTER.Length);
        try {
            // Line breaks and other white space inside the base64 are skipped.
            return Convert.FromBase64String(base64);
        }
        catch (FormatException) {
            return null;
        }
    }

    public static RSACryptoServiceProvider DecodeX509PublicKey(byte[] x509key) {
        if (x509key == null) {
            return null;
        }
        try {
            int pos = 0;
            ReadHeader(x509key, ref pos, 0x30);
            int algorithmLength = ReadHeader(x509key, ref pos, 0x30);
            int algorithmEnd = pos + algorithmLength;
            int oidLength = ReadHeader(x509key, ref pos, 0x06);
            if (!x509key.Skip(pos).Take(oidLength).SequenceEqual(RSA_ENCRYPTION_OID)) {
                return null;
            }
            // The algorithm's parameters (NULL) are skipped.
            pos = algorithmEnd;
            ReadHeader(x509key, ref pos, 0x03);
            // A BIT STRING starts with its count of unused bits, 0 here.
            if (x509key[pos++] != 0) {
                return null;
            }
            ReadHeader(x509key, ref pos, 0x30);
            RSAParameters p = new RSAParameters();
            p.Modulus = ReadUnsignedInteger(x509key, ref pos);
            p.Exponent = ReadUnsignedInteger(x509key, ref pos);
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            rsa.ImportParameters(p);
            return rsa;
        }
        catch (Exception) {
            return null;
        }
    }

    /// <summary>
    /// Checks the tag at pos, moves past tag and length, and returns the length.
    /// </summary>
    private static int ReadHeader(byte[] der, ref int pos, byte tag) {
        if (der[pos++] != tag) {
            throw new FormatException("expected DER tag " + tag);
        }
        int length = der[pos++];
        if (length >= 0x80) {
            int count = length & 0x7F;
            length = 0;
            for (int i = 0; i < count; i++) {
                length = (length << 8) | der[pos++];
            }
        }
        return length;
    }

    /// <summary>
    /// An INTEGER's bytes without the leading zero that DER adds to keep it positive.
    /// </summary>
    private static byte[] ReadUnsignedInteger(byte[] der, ref int pos) {
        int length = ReadHeader(der, ref pos, 0x02);
        int start = pos;
        pos += length;
        while (length > 1 && der[start] == 0) {
            start++;
            length--;
        }
        byte[] ret = new byte[length];
        Buffer.BlockCopy(der, start, ret, 0, length);
        return ret;
    }
}
}
