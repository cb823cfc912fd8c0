/*
 * Computes an HMAC-SHA1 of a string keyed with the secret key, both encoded as ASCII, and returns
 * the 20-byte digest as Base64 text.
 */
using System;
using System.Security.Cryptography;
using System.Text;
namespace Selrinor
{
	public class LocalS3Signer
	{
		private string secretKey;
		
		public LocalS3Signer(string theSecretKey) {
			secretKey = theSecretKey;
		}
		public string Sign(string theString, ref FError error) {
			Encoding eCharset = Encoding.ASCII;
			HMACSHA1 eHMACSHA1 = new HMACSHA1(eCharset.GetBytes(secretKey));
			eHMACSHA1.Initialize();
			byte[] bytes = eCharset.GetBytes(theString);
			byte[] aHash = eHMACSHA1.ComputeHash(bytes);
			return Convert.ToBase64String(aHash);
		}
	}
}
