/*
 * Produces AWS Signature Version 4 signatures for Glacier from a locally held secret key, using
 * HMAC-SHA256.
 */
using System;
using System.Security.Cryptography;

namespace Selrinor {
	public class LocalGlacierSigner : GlacierSigner {
		private string secretKey;
		
		public LocalGlacierSigner(string theSecretKey) {
			secretKey = theSecretKey;
		}

		public string SignString(string theString, string theDateStamp, string theRegionName, string theServiceName) {
			// Derives the signing key by HMAC through the chain "AWS4" plus the secret, the date
			// stamp, the region, "glacier" and "aws4_request". It then signs theString with that
			// key and returns the result as hex.
			byte[] key = System.Text.Encoding.UTF8.GetBytes("AWS4" + secretKey);
			byte[] k1 = SignString(theDateStamp, key);
			byte[] k2 = SignString(theRegionName, k1);
			byte[] k3 = SignString("glacier", k2);
			byte[] k4 = SignString("aws4_request", k3);
			return Strings.HexStringWithBytes(SignString(theString, k4)); // signature
		}

		private byte[] SignString(String theString, byte[] theKey) {
			byte[] data = System.Text.Encoding.UTF8.GetBytes(theString);
			using (HMACSHA256 hmac = new HMACSHA256(theKey)) {
				return hmac.ComputeHash(data);
			}
		}
	}
}
