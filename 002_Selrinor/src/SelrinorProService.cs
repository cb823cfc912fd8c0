/*
 * Client for a remote service over HTTP, built on the HTTPConnection, JSONSerialization and
 * RSAKeys helpers. Sync and SaveBackupPlanStats serialize a parameter dictionary to JSON and send
 * it through ExecuteJSONRequest. That path gzips the body, authenticates with a shared-secret
 * header and repeats the request after a one-second pause while the failure is transient.
 * SetProGroupForComputerUUID instead goes through ExecuteSignedScriptRequest, which signs each
 * request with a caller-supplied RSA private key. Failures set the caller's ref FError and return
 * null or false, and non-2xx replies become FError values through ApiServiceErrorFromConnection.
 */
using Selrinor;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Selrinor {
    /// <summary>
    /// Every field is static, so instances carry no state and one can be created per call or
    /// shared.
    /// </summary>
    public class SelrinorProService {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Sent as the X-Selrinor-Shared-Secret header on each attempt in ExecuteJSONRequestOnce;
        /// signed script requests do not send it.
        /// </summary>
        private static readonly string SHARED_SECRET = "<SHARED_SECRET>";

        /// <summary>
        /// Domain of every FError built here: code -1 for local failures and exceptions, -41 for a
        /// VerificationRequired reply, and the HTTP status otherwise.
        /// </summary>
        public static string GetErrorDomain() {
            return "SelrinorProServiceErrorDomain";
        }

        // POST /computerapi/v1/sync
        public JObject Sync(Dictionary<string, object> theParams, ref FError error) {
            // A null result means serialization failed and error is already set, so no request
            // goes out.
            byte[] requestBody = JSONSerialization.DataWithObject(theParams, ref error);
            if (requestBody == null) {
                return null;
            }

            string uri = FenneDorConstants.Shared.SelrinorProServiceURLString + "/computerapi/v1/sync";
            byte[] responseBody = ExecuteJSONRequest(uri, "POST", requestBody, "application/json", ref error);
            if (responseBody == null) {
                return null;
            } else {
                // The reply must parse as a JSON object; if it doesn't, null is returned with
                // error set by JSONSerialization.
                return JSONSerialization.JObjectWithData(responseBody, ref error);
            }
        }

        // POST /computerapi/v1/backupPlanStats
        public bool SaveBackupPlanStats(Dictionary<string, object> theParams, ref FError error) {
            byte[] requestBody = JSONSerialization.DataWithObject(theParams, ref error);
            if (requestBody == null) {
                return false;
            }

            // Only success matters here; the response body is not read.
            string uri = FenneDorConstants.Shared.SelrinorProServiceURLString + "/computerapi/v1/backupPlanStats";
            if (ExecuteJSONRequest(uri, "POST", requestBody, "application/json", ref error) == null) {
                return false; // ref error
            } else {
                return true;
            }
        }

        // Assigns this computer to a pro group. Calls two script-authenticated endpoints:
        // GET /arqpro/v1/script/groupAssignBundle?computerUUID=... to get the group passphrase
        // encrypted for the script key, then POST /arqpro/v1/script/setComputerGroup with that
        // passphrase re-wrapped to this computer's public key.
        public bool SetProGroupForComputerUUID(string theComputerUUID, string theScriptKeyId, string theScriptPrivateKeyPEM, ref FError error) {
            // Input checks run before the key is parsed, so missing arguments fail with a specific
            // message and no network call.
            if (string.IsNullOrEmpty(theComputerUUID)) {
                error = new FError(SelrinorProService.GetErrorDomain(), (long)(-1), "missing computer UUID");
                return false;
            }
            if (string.IsNullOrEmpty(theScriptKeyId) || string.IsNullOrEmpty(theScriptPrivateKeyPEM)) {
                error = new FError(SelrinorProService.GetErrorDomain(), (long)(-1), "missing script key credentials");
                return false;
            }

            // Parsed once and reused to decrypt the bundle passphrase and to sign both requests.
            RSA scriptPrivateKey = RSAKeys.PrivateKeyFromPEM(theScriptPrivateKeyPEM, ref error);
            if (scriptPrivateKey == null) {
                return false;
            }

            // Step 1: get the encrypted group passphrase and this computer's public key.
            string bundleQuery = "computerUUID=" + theComputerUUID;
            // Null covers signing, transport and non-2xx failures, each already written to error.
            byte[] bundleResponse = ExecuteSignedScriptRequest("/arqpro/v1/script/groupAssignBundle", bundleQuery,
                    "GET", null, theScriptKeyId, scriptPrivateKey, ref error);
            if (bundleResponse == null) {
                return false;
            }
            JObject bundle = JSONSerialization.JObjectWithData(bundleResponse, ref error);
            if (bundle == null) {
                return false;
            }
            string encryptedGroupPassphraseForScript = JObjects.StringValue(bundle, "encryptedGroupPassphraseForScript");
            string computerPublicKeyPEM = JObjects.StringValue(bundle, "computerPublicKey");
            // An empty string counts as missing, the same as an absent key.
            if (String.IsNullOrEmpty(encryptedGroupPassphraseForScript) || String.IsNullOrEmpty(computerPublicKeyPEM)) {
                error = new FError(SelrinorProService.GetErrorDomain(), (long)(-1), "groupAssignBundle response is missing fields");
                return false;
            }

            // Step 2: unwrap the passphrase with the script's private key and re-wrap it to
            // this computer's key.
            byte[] plaintextGroupPassphrase;
            try {
                // The field is base64 text; bad base64, a mismatched key or the wrong padding
                // makes this throw, which is reported as an unwrap failure with the exception
                // message.
                plaintextGroupPassphrase = scriptPrivateKey.Decrypt(Convert.FromBase64String(encryptedGroupPassphraseForScript),
                        RSAEncryptionPadding.OaepSHA1);
            } catch (Exception e) {
                error = new FError(SelrinorProService.GetErrorDomain(), (long)(-1), "failed to unwrap group passphrase: " + e.Message);
                return false;
            }

            // The key comes from the server's bundle, so the re-wrapped passphrase can be
            // decrypted with that computer's private key.
            RSACryptoServiceProvider computerPublicKey = RSAKeys.PublicKeyFromPEM(computerPublicKeyPEM, ref error);
            if (computerPublicKey == null) {
                return false;
            }
            string encryptedPassPhraseForComputer;
            try {
                // OAEP with SHA-1 limits the plaintext to the key size in bytes minus 42, e.g. 214
                // bytes for a 2048-bit key; a longer passphrase makes Encrypt throw and lands in
                // the catch.
                byte[] encryptedBytes = computerPublicKey.Encrypt(plaintextGroupPassphrase, RSAEncryptionPadding.OaepSHA1);
                encryptedPassPhraseForComputer = Bytes.EncodeBase64(encryptedBytes);
            } catch (Exception e) {
                error = new FError(SelrinorProService.GetErrorDomain(), (long)(-1), "failed to re-wrap group passphrase: " + e.Message);
                return false;
            }

            // Step 3: tell the server to set this computer's group.
            Dictionary<string, object> params_ = new Dictionary<string, object>();
            params_.Add("computerUUID", theComputerUUID);
            params_.Add("encryptedGroupPrivateKeyPassphrase", encryptedPassPhraseForComputer);
            // These bytes are both hashed into the signed string and sent unchanged, so the server
            // verifies exactly what it receives.
            byte[] requestBody = JSONSerialization.DataWithObject(params_, ref error);
            if (requestBody == null) {
                return false;
            }
            // The response body is discarded; any non-null reply, meaning a 2xx status, counts as
            // success.
            return ExecuteSignedScriptRequest("/arqpro/v1/script/setComputerGroup", null, "POST", requestBody,
                    theScriptKeyId, scriptPrivateKey, ref error) != null;
        }

        // Executes one request to a script-authenticated arqpro/v1 endpoint. The request
        // is signed rather than using the shared secret:
        // "{METHOD}|{pathname}|{query}|{timestamp}|{nonce}|{sha256-hex-of-body}" is signed
        // with the script's RSA private key (PKCS1v15, SHA-256) and the base64 signature is
        // sent as X-Arqpro-Signature along with X-Arqpro-Timestamp, X-Arqpro-Nonce, and
        // X-Arqpro-Script-Key-Id.
        private byte[] ExecuteSignedScriptRequest(string thePathname, string theQuery, string theMethod,
                byte[] theBody, string theScriptKeyId, RSA theScriptPrivateKey, ref FError error) {
            // Whole seconds since 1970 in UTC; the cast truncates, so 12.9 seconds becomes "12".
            string timestamp = ((long)Dates.TimeIntervalSince1970(DateTime.UtcNow)).ToString();
            // A fresh random nonce per request keeps two requests made in the same second from
            // producing the same signed string.
            string nonce = Bytes.EncodeBase64(Bytes.CreateRandomByteArray(16));
            // A missing body is hashed as zero bytes, so GET requests still fill the hash field
            // and the string always has six parts.
            string bodyHashHex = SHA256Hash.HashData(theBody != null ? theBody : new byte[0]);
            // Example: the bundle lookup signs
            // "GET|/arqpro/v1/script/groupAssignBundle|computerUUID=U|T|N|H", while
            // setComputerGroup, which has no query, signs
            // "POST|/arqpro/v1/script/setComputerGroup||T|N|H" with an empty field between the
            // bars.
            string stringToSign = string.Join("|", new string[] { theMethod.ToUpperInvariant(), thePathname, theQuery != null ? theQuery : "",
                timestamp, nonce, bodyHashHex });

            byte[] signature;

            try {
                // SignData hashes the UTF-8 bytes with SHA-256 itself, so no separate digest is
                // computed here.
                signature = theScriptPrivateKey.SignData(Encoding.UTF8.GetBytes(stringToSign), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            } catch (Exception e) {
                error = new FError(SelrinorProService.GetErrorDomain(), (long)(-1), "failed to sign request: " + e.Message);
                return null;
            }

            string fullURI = FenneDorConstants.Shared.SelrinorProServiceURLString + thePathname;
            // The query is appended only when non-empty, matching the empty field that a null
            // query puts in the signed string.
            if (!string.IsNullOrEmpty(theQuery)) {
                fullURI = fullURI + "?" + theQuery;
            }

            try {
                using (MemoryStream resultStream = new MemoryStream()) {
                    HTTPConnection conn = new HTTPConnection(new Uri(fullURI), theMethod);
                    conn.SetRequestHostHeader();
                    // These headers carry exactly the timestamp, nonce and signature computed
                    // above; a value regenerated here would not match the signature.
                    conn.SetRequestHeader("X-Arqpro-Script-Key-Id", theScriptKeyId);
                    conn.SetRequestHeader("X-Arqpro-Timestamp", timestamp);
                    conn.SetRequestHeader("X-Arqpro-Nonce", nonce);
                    conn.SetRequestHeader("X-Arqpro-Signature", Bytes.EncodeBase64(signature));
                    log.Debug("sending signed SelrinorProService " + theMethod + " " + fullURI);

                    if (theBody == null) {
                        // A null stream with -1 offset and length sends no body, as for the GET
                        // bundle lookup.
                        if (!conn.ExecuteRequest(null, -1, -1, resultStream, null, ref error)) {
                            return null;
                        }
                    } else {
                        // The body is sent raw, not gzipped, so the bytes on the wire are the ones
                        // whose hash was signed.
                        conn.SetRequestHeader("Content-Type", "application/json");
                        using (MemoryStream reqStream = new MemoryStream(theBody)) {
                            if (!conn.ExecuteRequest(reqStream, 0, reqStream.Length, resultStream, null, ref error)) {
                                return null;
                            }
                        }
                    }

                    // Only 200 through 299 count as success; e.g. 204 returns an empty array,
                    // while 302 or 401 become an error.
                    if (conn.ResponseCode < 200 || conn.ResponseCode > 299) {
                        error = ApiServiceErrorFromConnection(conn, resultStream);
                        return null;
                    }

                    return resultStream.ToArray();
                }
            } catch (Exception e) {
                // Exceptions such as a malformed URI from new Uri become a -1 error instead of
                // propagating.
                error = new FError(SelrinorProService.GetErrorDomain(), (long)(-1), e.Message);
                return null;
            }
        }

        /// <summary>
        /// Wraps ExecuteJSONRequestOnce in a loop with no attempt counter: a transient failure
        /// sleeps one second and tries again, while success or any other failure ends the loop.
        /// </summary>
        private byte[] ExecuteJSONRequest(string theURI, string theMethod, byte[] theRequestBody,
                string theContentType, ref FError error) {
            byte[] ret = null;

            FError err;
            for (;;) {
                // Reset on each pass so the error checked and returned belongs to the latest
                // attempt.
                err = null;
                ret = ExecuteJSONRequestOnce(theURI, theMethod, theRequestBody, theContentType, ref err);

                if (ret == null) {
                    if (err.IsTransientError()) {
                        log.Debug("transient error; retrying: " + err.Description);
                        Thread.Sleep(1000);
                    } else {
                        break;
                    }
                } else {
                    break;
                }
            }

            // On success err is still null, so the caller's error is left as it was.
            if (err != null) {
                error = err;
            }

            return ret;
        }

        private byte[] ExecuteJSONRequestOnce(string theURI, string theMethod, byte[] theRequestBody,
                string theContentType, ref FError error) {
            try {
                // Each attempt builds fresh streams, so a retry compresses the body again from the
                // start.
                using (MemoryStream requestStream = new MemoryStream(theRequestBody)) {
                    using (MemoryStream gzippedRequestStream = new MemoryStream()) {
                        using (MemoryStream resultStream = new MemoryStream()) {
                            HTTPConnection conn = new HTTPConnection(new Uri(theURI), theMethod);
                            conn.SetRequestHostHeader();
                            conn.SetRequestHeader("X-Selrinor-Shared-Secret", SelrinorProService.SHARED_SECRET);
                            conn.SetRequestHeader("x-computer-serial-number", "unused");

                            if (theRequestBody == null) {
                                if (!conn.ExecuteRequest(null, -1, -1, resultStream, null, ref error)) {
                                    return null;
                                }
                            } else {
                                conn.SetRequestHeader("Content-Type", theContentType);
                                // Content-Encoding marks the body as gzip-compressed, while
                                // Content-Type still describes the JSON inside it.
                                conn.SetRequestHeader("Content-Encoding", "gzip");

                                // The compressed bytes are written into gzippedRequestStream,
                                // which is then sent from offset 0 for its full length.
                                if (!Streams.GzipDeflate(requestStream, "request body", gzippedRequestStream, "gzipped request body", ref error)) {
                                    return null;
                                }

                                if (!conn.ExecuteRequest(gzippedRequestStream, 0, gzippedRequestStream.Length, resultStream, null, ref error)) {
                                    return null;
                                }
                            }

                            if (conn.ResponseCode < 200 || conn.ResponseCode > 299) {
                                error = ApiServiceErrorFromConnection(conn, resultStream);
                                return null;
                            }

                            return resultStream.ToArray();
                        }
                    }
                }
            } catch (Exception e) {
                error = new FError(SelrinorProService.GetErrorDomain(), (long)(-1), e.Message);
                return null;
            }
        }

        /// <summary>
        /// Turns a failed response into an FError: with a JSON Content-Type it takes the "error"
        /// field and maps errorCode "VerificationRequired" to code -41; otherwise the raw body text
        /// becomes the message under the HTTP status code.
        /// </summary>
        private FError ApiServiceErrorFromConnection(HTTPConnection theConn, MemoryStream theResponseBody) {
            try {
                byte[] responseData = theResponseBody.ToArray();
                string responseErrorStr = null;
                if (theConn.GetResponseHeaderForKey("Content-Type").StartsWith("application/json")) {
                    JToken jsonObj = JToken.Parse(Encoding.UTF8.GetString(responseData));
                    responseErrorStr = jsonObj["error"].Value<string>();

                    // errorCode is checked for null first, so a JSON error without it falls
                    // through to the status-code error.
                    if (jsonObj["errorCode"] != null && jsonObj["errorCode"].Value<string>().Equals("VerificationRequired")) {
                        return new FError(SelrinorProService.GetErrorDomain(), (long)(-41), responseErrorStr);
                    }
                }

                if (responseErrorStr == null) {
                    // Non-JSON replies, e.g. an HTML error page, are decoded as UTF-8 and used as
                    // the message.
                    responseErrorStr = Encoding.UTF8.GetString(responseData);
                }

                return new FError(SelrinorProService.GetErrorDomain(), (long)theConn.ResponseCode, responseErrorStr);
            } catch (Exception e) {
                log.Error("error parsing response: " + e.Message);
                // Any exception while reading headers or parsing the body ends here; the status
                // code is lost and -1 is reported.
                return new FError(SelrinorProService.GetErrorDomain(), (long)(-1), "unknown error");
            }
        }
        /// <summary>
        /// Runs after the field initializers and assigns the logger for this class.
        /// </summary>
        static SelrinorProService() {
            log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        }
        public SelrinorProService() {
        }
    }
}
