/*
 * Signs S3 HTTP requests with the AWS Signature Version 4 scheme and sets the result as the
 * connection's Authorization header. The canonical request is built from the connection's method,
 * path, sorted query, lowercased sorted headers and the caller's payload hash, and its hash goes
 * into the string to sign along with the timestamp and scope. A per-day signing key, derived by
 * chained HMAC-SHA256 from the secret key, is cached by date string in a dictionary guarded by a
 * lock, so one instance can sign from several threads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace Selrinor
{
    public class SignatureV4AuthorizationProvider : S3AuthorizationProvider
    {

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private String _accessKey;
        private String _secretKey;
        private String _regionName;
        /// <summary>
        /// Keyed by yyyyMMdd; this class adds an entry for each new date and removes none.
        /// </summary>
        private Dictionary<string, byte[]> _signingKeysByDateString = new Dictionary<string, byte[]>();
        public SignatureV4AuthorizationProvider(string theAccessKey, string theSecretKey, string theRegionName)
        {
            _accessKey = theAccessKey;
            _secretKey = theSecretKey;
            _regionName = theRegionName;
        }

        /// <summary>
        /// Every header on the connection at call time is signed, so all other headers must be set
        /// first. theNowUtc is formatted as given, with a literal Z and no conversion, so it must
        /// already be UTC. The method always returns true and leaves error untouched; the two ref
        /// strings receive the intermediate texts.
        /// </summary>
        public bool SetAuthorizationOnHTTPConnection(HTTPConnection theConn, string theContentSHA256, DateTime theNowUtc, ref string outStringToSign, ref string outCanonicalRequest, ref FError error)
        {
            string signedHeaders = null;
            String canonicalRequest = CanonicalRequest(theConn, theContentSHA256, ref signedHeaders);
            outCanonicalRequest = canonicalRequest;
            string stringToSign = StringToSign(theConn, canonicalRequest, theContentSHA256, theNowUtc);
            outStringToSign = stringToSign;
            String dateString = theNowUtc.ToString(@"yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
            byte[] key = null;
            lock (_signingKeysByDateString)
            {
                // Looking up and adding under one lock keeps two threads from both adding the same
                // date, which Add would reject.
                if (!_signingKeysByDateString.ContainsKey(dateString))
                {
                    key = MakeSigningKey(dateString);
                    _signingKeysByDateString.Add(dateString, key);
                }
                else
                {
                    key = _signingKeysByDateString[dateString];
                }
            }

            byte[] signature = null;
            using (HMACSHA256 hmacSHA256 = new HMACSHA256(key))
            {
                signature = hmacSHA256.ComputeHash(Encoding.UTF8.GetBytes(stringToSign));
            }
            String sigHex = Strings.HexStringWithBytes(signature);
            // With access key AK, date 20151229 and region R, the credential part reads
            // AK/20151229/R/s3/aws4_request.
            String auth = "AWS4-HMAC-SHA256 Credential=" + _accessKey + "/" + dateString + "/" + _regionName + "/s3/aws4_request,SignedHeaders=" + signedHeaders + ",Signature=" + sigHex;
            theConn.SetRequestHeader("Authorization", auth);

            return true;
        }

        public int GetSignatureVersion()
        {
            return 4;
        }

        /// <summary>
        /// Four chained HMAC-SHA256 steps, each keyed by the previous digest: the secret prefixed
        /// with AWS4 is applied over the date, then over the region, then over s3, then over
        /// aws4_request; the last digest is the key.
        /// </summary>
        private byte[] MakeSigningKey(String theDateString)
        {
            String awsDateTimeString = "AWS4" + _secretKey;
            byte[] awsDateTimeBytes;
            byte[] dateBytes;
            byte[] regionBytes;
            byte[] serviceBytes;
            byte[] result;
            using (HMACSHA256 hmacSHA256 = new HMACSHA256(Encoding.UTF8.GetBytes(awsDateTimeString)))
            {
                awsDateTimeBytes = hmacSHA256.ComputeHash(Encoding.UTF8.GetBytes(theDateString));
            }
            using (HMACSHA256 hmacSHA256 = new HMACSHA256(awsDateTimeBytes))
            {
                dateBytes = hmacSHA256.ComputeHash(Encoding.UTF8.GetBytes(_regionName));
            }
            using (HMACSHA256 hmacSHA256 = new HMACSHA256(dateBytes))
            {
                regionBytes = hmacSHA256.ComputeHash(Encoding.UTF8.GetBytes("s3"));
            }
            using (HMACSHA256 hmacSHA256 = new HMACSHA256(regionBytes))
            {
                serviceBytes = hmacSHA256.ComputeHash(Encoding.UTF8.GetBytes("aws4_request"));
            }

            result = serviceBytes;

            return result;
        }

        private string StringToSign(HTTPConnection theConn, string theCanonicalRequest, string theContentSHA256, DateTime theNowUtc)
        {
            StringBuilder scopeBuilder = new StringBuilder();
            scopeBuilder.Append(theNowUtc.ToString(@"yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture));
            scopeBuilder.Append(@"/");
            scopeBuilder.Append(_regionName);
            scopeBuilder.Append(@"/s3/aws4_request");

            StringBuilder builder = new StringBuilder();
            // Four lines joined by newlines, with no trailing newline: algorithm, timestamp,
            // scope, then the canonical request hash.
            builder.Append(@"AWS4-HMAC-SHA256" + "\n");
            // date in ISO 8601 format e.g. 20151229T024850Z
            builder.Append(theNowUtc.ToString(@"yyyyMMddTHHmmssZ", System.Globalization.CultureInfo.InvariantCulture));
            builder.Append("\n");
            // scope
            builder.Append(scopeBuilder.ToString());
            builder.Append("\n");
            // hex(sha256(canonicalRequest))	
            builder.Append(SHA256Hash.HashData(Encoding.UTF8.GetBytes(theCanonicalRequest)));
            return builder.ToString();
        }


        private String CanonicalRequest(HTTPConnection theConn, String theContentSHA256, ref string theSignedHeaders)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(theConn.Method);
            builder.Append("\n");
            builder.Append(theConn.URI.AbsolutePath);
            builder.Append("\n");

            // query string (sorted by parameter name)
            String query = String.Empty;
            if (theConn.URI.Query != null && theConn.URI.Query.Length > 0)
            {
                string queryString = theConn.URI.Query;
                if (queryString.StartsWith(@"?"))
                {
                    queryString = queryString.Substring(1);
                }
                // first sort by parameter name
                Dictionary<string, string> nameValueDictionary = queryString.Split('&').Select(p => p.Split('=')).ToDictionary(nameval => nameval[0], nameval => nameval.Length > 1 ? nameval[1] : "");
                StringBuilder queryStringBuilder = new StringBuilder();
                List<string> keys = new List<string>(nameValueDictionary.Keys);
                keys.Sort(StringComparer.Ordinal);
                foreach (string key in keys)
                {
                    if (queryStringBuilder.Length > 0)
                    {
                        queryStringBuilder.Append(@"&");
                    }
                    queryStringBuilder.AppendFormat(@"{0}={1}", key, nameValueDictionary[key]);
                }
                query = queryStringBuilder.ToString();
            }
            builder.Append(query);
            builder.Append("\n");

            // headers, one by one, followed by extra newline
            Dictionary<String, String> headersDictionary = new Dictionary<string, string>();
            foreach (String key in theConn.GetRequestHeaderKeys())
            {
                // Names are lowercased before Add, so two headers differing only in case throw
                // here.
                headersDictionary.Add(key.ToLower(), theConn.GetRequestHeader(key));
            }
            List<String> sortedKeys = new List<String>(headersDictionary.Keys);
            sortedKeys.Sort();
            foreach (String header in sortedKeys)
            {
                builder.Append(header.ToLower());
                builder.Append(":");
                // Only leading and trailing whitespace is trimmed from values; inner runs of
                // spaces are kept.
                builder.Append(headersDictionary[header].Trim());
                builder.Append("\n");
            }
            builder.Append("\n");

            StringBuilder headerNamesBuilder = new StringBuilder();
            // first starts false and flips after the first name, so a separator goes before every
            // later one: host and x-amz-date give host;x-amz-date.
            bool first = false;
            foreach (String header in sortedKeys)
            {
                if (!first)
                {
                    first = true;
                }
                else
                {
                    headerNamesBuilder.Append(";");
                }
                headerNamesBuilder.Append(header);
            }
            String signedHeaders = headerNamesBuilder.ToString();
            theSignedHeaders = signedHeaders;
            builder.Append(signedHeaders);
            builder.Append("\n");
            
            // The payload hash ends the text, with no newline after it.
            builder.Append(theContentSHA256);

            return builder.ToString();
        }

    }

}
