/*
 * Wraps calls to a remote service whose base URL comes from
 * FenneDorConstants.Shared.ArqServiceURLString. The calls cover license lookup, activation,
 * refresh and deactivation, account password handling, per-computer stats and plan calls, and
 * uploads of activity emails, cache reports and logs. Most public methods build a string-keyed
 * parameter dictionary and pass it to ExecuteJSONPostRequest, which serializes it, posts it with
 * the shared-secret header and parses the reply into a JObject. Failures come back as a null or
 * false return, with details in the ref FError. Activation and refresh first take the computer
 * serial and trial key from the local ArqLicense, and a public key PEM from
 * LoadOrCreatePublicKeyPEM.
 */
using log4net;
using log4net.Config;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Timers;
using System.Web;
using System.Web.Security;

namespace Selrinor {
    /// <summary>
    /// Keeps no instance fields, and each call builds its own HTTPConnection, so one instance can
    /// serve any number of sequential requests.
    /// </summary>
    public class ArqService {
        /// <summary>
        /// Sent as the X-Arq-Shared-Secret header by ExecuteJSONPostRequest and
        /// EmailVerificationRequired. The email, cache-report and log uploads set their own header
        /// values instead.
        /// </summary>
        private const string SHARED_SECRET = "<service-shared-secret>";
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Sends only the license code and returns the parsed reply object unchanged, so callers
        /// read whatever fields they need from it.
        /// </summary>
        public JObject LicenseInfo(string theLicenseCode, ref FError error) {
            Dictionary<string, object> dictionary = new Dictionary<string, object>();
            dictionary.Add("licenseCode", theLicenseCode);
            return ExecuteJSONPostRequest("/premiumapi/v1/licenseInfo", dictionary, ref error);
        }
        /// <summary>
        /// Like LicenseInfo, but adds the fixed osType value "win" next to the license code.
        /// </summary>
        public JObject LastIncludedVersion(string theLicenseCode, ref FError error) {
            Dictionary<string, object> dictionary = new Dictionary<string, object>();
            dictionary.Add("licenseCode", theLicenseCode);
            dictionary.Add("osType", "win");
            return ExecuteJSONPostRequest("/premiumapi/v1/lastIncludedVersion", dictionary, ref error);
        }
        /// <summary>
        /// Never reads the local license file. The value from Strings.StringWithRandomUUID is sent
        /// as computerSerial, alongside the email address and the computer name.
        /// </summary>
        public JObject ActivateArq7Trial(string theEmailAddress, ref FError error) {
            Dictionary<string, object> dictionary = new Dictionary<string, object>();
            dictionary.Add("emailAddress", theEmailAddress);
            dictionary.Add("computerName", Computer.Shared.Name);
            dictionary.Add("computerSerial", Strings.StringWithRandomUUID());
            return ExecuteJSONPostRequest("/premiumapi/v1/activateArq7Trial", dictionary, ref error);
        }
        /// <summary>
        /// Needs a readable local license. If ArqLicense.NewFromLocalFile fails, its error is
        /// passed through unchanged. A license without a ComputerSerial fails with code -1 before
        /// any request is made. The license's LicenseKey3, when present, goes out under the key
        /// trialLicenseKey3.
        /// </summary>
        public JObject ConvertToArqPremiumTrial(string theEmailAddress, string theArqPremiumPassword, string theStorageRegionName, ref FError error) {
            ArqLicense arqLicense = ArqLicense.NewFromLocalFile(ref error);
            if (arqLicense == null)
                return null;
            string computerSerial = arqLicense.ComputerSerial;
            if (computerSerial == null) {
                error = new FError(GetErrorDomain(), -1, "missing computer identifier");
                return null;
            }
            
            Dictionary<string, object> dictionary = new Dictionary<string, object>();
            dictionary.Add("emailAddress", theEmailAddress);
            dictionary.Add("computerName", Computer.Shared.Name);
            dictionary.Add("computerSerial", computerSerial);
            dictionary.Add("password", theArqPremiumPassword);
            dictionary.Add("storageRegionName", theStorageRegionName);
            if (arqLicense != null && arqLicense.LicenseKey3 != null) {
                dictionary["trialLicenseKey3"] = arqLicense.LicenseKey3;
            }
            return ExecuteJSONPostRequest("/premiumapi/v1/convertToArqPremiumTrial", dictionary, ref error);
        }
        /// <summary>
        /// The password is the only argument checked locally. A null license code is not rejected
        /// here, and a null two-factor code just leaves that key out of the request.
        /// </summary>
        public JObject ActivateArqPremiumLicenseCode(string theLicenseCode, string theArqPremiumPassword, string theTwoFactorAuthenticationCode, ref FError error) {
            if (theArqPremiumPassword == null) {
                error = new FError(GetErrorDomain(), -1, "missing Arq Premium password");
                return null;
            }
            
            string str = null;
            FError theError = null;
            // The license is loaded into a separate theError, so a missing or unreadable license
            // file does not fail the call. The failure is logged, a serial from
            // Strings.StringWithRandomUUID is used instead, and the caller's error is left
            // untouched.
            ArqLicense arqLicense = ArqLicense.NewFromLocalFile(ref theError);
            if (arqLicense == null) {
                log.Error("failed to load existing license: " + theError.Description);
                str = Strings.StringWithRandomUUID();
            } else
                str = arqLicense.ComputerSerial;
            // Catches a license that loaded but has no ComputerSerial. The call then ends with
            // code -1 before anything is sent.
            if (str == null) {
                error = new FError(this.GetErrorDomain(), -1, "missing computer identifier");
                return (JObject)null;
            }
            Dictionary<string, object> dictionary = new Dictionary<string, object>();
            dictionary.Add("licenseCode", theLicenseCode);
            dictionary.Add("computerName", Computer.Shared.Name);
            dictionary.Add("computerSerial", str);
            dictionary.Add("arqPremiumPassword", theArqPremiumPassword);
            // The key is only added when a code is given, so the JSON omits it entirely rather
            // than carrying a null.
            if (theTwoFactorAuthenticationCode != null)
                dictionary["twoFactorAuthenticationCode"] = theTwoFactorAuthenticationCode;
            // A LicenseKey3 is forwarded as trialLicenseKey3 only when a license was loaded and it
            // has one.
            if (arqLicense != null) {
                if (arqLicense.LicenseKey3 != null)
                    dictionary["trialLicenseKey3"] = arqLicense.LicenseKey3;
            }
            return this.ExecuteJSONPostRequest("/premiumapi/v1/activateArqPremiumLicenseCode", dictionary, ref error);
        }
        /// <summary>
        /// Resolves the serial the same way as ActivateArqPremiumLicenseCode, but does not log a
        /// license load failure. It then needs a public key PEM before anything is sent. The
        /// resolved serial goes out twice, as computerSerial and as machineIdentifier, along with
        /// the app version from Agent.GetAppVersion.
        /// </summary>
        public JToken ActivateArq7LicenseCode(string theLicenseCode, ref FError error) {
            log.Debug((object)"calling /premiumapi/v1/activateArq7LicenseCode");
            string str = (string)null;
            FError theError = (FError)null;
            ArqLicense arqLicense = ArqLicense.NewFromLocalFile(ref theError);
            if (arqLicense == null)
                str = Strings.StringWithRandomUUID();
            else
                str = arqLicense.ComputerSerial;
            if (str == null) {
                error = new FError(this.GetErrorDomain(), -1, "missing computer identifier");
                return (JToken)null;
            }
            // If no key pair can be loaded or created, the call stops without a request, and error
            // holds the key-pair failure.
            string licenseKeyPEM = this.LoadOrCreatePublicKeyPEM(ref error);
            if (licenseKeyPEM == null)
                return (JToken)null;
            Dictionary<string, object> dictionary = new Dictionary<string, object>();
            dictionary.Add("computerSerial", (object)str);
            dictionary.Add("machineIdentifier", (object)str);
            dictionary.Add("computerName", (object)Computer.Shared.Name);
            dictionary.Add("arqVersion", (object)Agent.GetAppVersion());
            dictionary.Add("licenseCode", (object)theLicenseCode);
            dictionary.Add("publicKeyPEM", (object)licenseKeyPEM);
            dictionary.Add("osType", (object)"win");
            if (arqLicense != null) {
                if (arqLicense.LicenseKey3 != null)
                    dictionary["trialLicenseKey3"] = arqLicense.LicenseKey3;
            }
            return this.ExecuteJSONPostRequest("/premiumapi/v1/activateArq7LicenseCode", dictionary, ref error);
        }
        /// <summary>
        /// Uses the fields stored in the given license rather than re-reading the local file, so
        /// theArqLicense must not be null. The key PEM is obtained first, so a refresh can create a
        /// new key pair when ProComputerKeyPair reports code -2.
        /// </summary>
        public JToken RefreshArqLicense(ArqLicense theArqLicense, ref FError error) {
            string licenseKeyPEM = this.LoadOrCreatePublicKeyPEM(ref error);
            if (licenseKeyPEM == null)
                return (JToken)null;
            Dictionary<string, object> dictionary = new Dictionary<string, object>();
            dictionary.Add("emailAddress", theArqLicense.EmailAddress);
            dictionary.Add("licenseType", theArqLicense.LicenseType);
            dictionary.Add("computerName", Computer.Shared.Name);
            dictionary.Add("licenseCode", theArqLicense.LicenseCode);
            dictionary.Add("publicKeyPEM", licenseKeyPEM);
            dictionary.Add("computerSerial", theArqLicense.ComputerSerial);
            dictionary.Add("osType", "win");
            // licenseKey4 is sent only when present, so the JSON omits the key rather than
            // carrying a null.
            if (theArqLicense.LicenseKey4 != null)
                dictionary["licenseKey4"] = theArqLicense.LicenseKey4;
            return ExecuteJSONPostRequest("/premiumapi/v1/refreshLicenseActivation", dictionary, ref error);
        }
        /// <summary>
        /// Returns true only when ExecuteJSONPostRequest returns a parsed object. The reply's
        /// contents are ignored.
        /// </summary>
        public bool DeactivateLicenseCode(string theLicenseCode, string theComputerSerial, ref FError error) {
            Dictionary<string, object> dictionary = new Dictionary<string, object>();
            dictionary.Add("licenseCode", theLicenseCode);
            dictionary.Add("computerSerial", theComputerSerial);
            return this.ExecuteJSONPostRequest("/premiumapi/v1/deactivateLicense", dictionary, ref error) != null;
        }
        public JObject EmailVerificationRequired(string theEmailAddress, ref FError error) {
            HTTPConnection httpConnection = new HTTPConnection(new Uri(FenneDorConstants.Shared.ArqServiceURLString + "/premiumapi/v1/accounts/emailVerificationRequired?emailAddress=" + HttpUtility.UrlEncode(theEmailAddress)), "GET");
            httpConnection.SetRequestHostHeader();
            httpConnection.SetRequestHeader("X-Arq-Shared-Secret", ArqService.SHARED_SECRET);
            using (MemoryStream memoryStream = new MemoryStream()) {
                if (!httpConnection.ExecuteRequest((Stream)null, 0L, 0L, (Stream)memoryStream, (Action<long>)null, ref error))
                    return (JObject)null;
                if (httpConnection.ResponseCode != 200) {
                    error = this.ApiServiceErrorFromConnection(httpConnection, memoryStream);
                    return (JObject)null;
                }
                return JSONSerialization.JObjectWithData(memoryStream.ToArray(), ref error);
            }
        }
        /// <summary>
        /// Sends the three values as given, with no local check of the verification code. True
        /// means a 2xx reply that parsed as a JSON object.
        /// </summary>
        public bool SetAccountPassword(string theEmailAddress, string thePassword, string theVerificationCode, ref FError error) {
            Dictionary<string, object> dictionary = new Dictionary<string, object>();
            dictionary.Add("emailAddress", (object)theEmailAddress);
            dictionary.Add("password", (object)thePassword);
            dictionary.Add("verificationCode", (object)theVerificationCode);
            return this.ExecuteJSONPostRequest("/premiumapi/v1/accounts/setPassword", dictionary, ref error) != null;
        }
        /// <summary>
        /// The two-factor code is included only when non-null. The reply body is discarded, so only
        /// success or failure reaches the caller.
        /// </summary>
        public bool VerifyAccountPassword(string theEmailAddress, string thePassword, string theTwoFactorAuthenticationCode, ref FError error) {
            Dictionary<string, object> dictionary = new Dictionary<string, object>();
            dictionary.Add("emailAddress", (object)theEmailAddress);
            dictionary.Add("password", (object)thePassword);
            if (theTwoFactorAuthenticationCode != null)
                dictionary["twoFactorAuthenticationCode"] = theTwoFactorAuthenticationCode;
            return this.ExecuteJSONPostRequest("/premiumapi/v1/accounts/verifyPassword", dictionary, ref error) != null;
        }
        /// <summary>
        /// Sends just the email address. True means the service accepted the request with a
        /// parseable 2xx reply.
        /// </summary>
        public bool ResetAccountPassword(string theEmailAddress, ref FError error) {
            Dictionary<string, object> dictionary = new Dictionary<string, object>();
            dictionary.Add("emailAddress", (object)theEmailAddress);
            return this.ExecuteJSONPostRequest("/premiumapi/v1/accounts/resetPassword", dictionary, ref error) != null;
        }
        /// <summary>
        /// Each BackupRecord is converted with ToJSONWithoutBackupRecordErrors, so per-record
        /// errors stay out of the upload. theBackupRecords must not be null. An empty list sends an
        /// empty backupRecords array.
        /// </summary>
        public bool UploadArqPremiumStats(string theGCSCreds, string theComputerSerial, string thePlanUUID, string thePlanName, ulong theTotalStoredSize, List<BackupRecord> theBackupRecords, ref FError error) {
            Dictionary<string, object> dictionary1 = new Dictionary<string, object>();
            dictionary1.Add("gcsCreds", (object)theGCSCreds);
            dictionary1.Add("computerSerial", (object)theComputerSerial);
            dictionary1.Add("computerName", (object)Computer.Shared.Name);
            dictionary1.Add("planUUID", (object)thePlanUUID);
            dictionary1.Add("planName", (object)thePlanName);
            dictionary1.Add("totalStoredSize", (object)theTotalStoredSize);
            dictionary1["arqVersion"] = (object)Agent.GetAppVersion();
            List<Dictionary<string, object>> dictionaryList = new List<Dictionary<string, object>>();
            foreach (BackupRecord theBackupRecord in theBackupRecords) {
                Dictionary<string, object> dictionary2 = theBackupRecord.ToJSONWithoutBackupRecordErrors();
                dictionaryList.Add(dictionary2);
            }
            dictionary1["backupRecords"] = (object)dictionaryList;
            return this.ExecuteJSONPostRequest("/premiumapi/v2/computers/stats", dictionary1, ref error) != null;
        }
        /// <summary>
        /// If JObjects.StringValue yields null for regionName, error is set to code -1 and null is
        /// returned. Callers therefore only need the null check.
        /// </summary>
        public string GetArqPremiumRegionName(string theGCSCreds, string theComputerSerial, ref FError error) {
            Dictionary<string, object> dictionary = new Dictionary<string, object>();
            dictionary.Add("gcsCreds", (object)theGCSCreds);
            dictionary.Add("computerSerial", (object)theComputerSerial);
            dictionary.Add("arqVersion", (object)Agent.GetAppVersion());
            JObject j = this.ExecuteJSONPostRequest("/premiumapi/v2/computers/getArqPremiumRegionName", dictionary, ref error);
            if (j == null)
                return (string)null;
            string str = JObjects.StringValue(j, "regionName");
            if (str == null)
                error = new FError(this.GetErrorDomain(), -1, "Error retrieving region name for Arq Premium subscription");
            return str;
        }
        /// <summary>
        /// Returns the whole reply object, leaving the caller to read the stored-size fields from
        /// it.
        /// </summary>
        public JObject GetArqPremiumStoredSize(string theGCSCreds, string theComputerSerial, string thePlanUUID, ref FError error) {
            Dictionary<string, object> dictionary = new Dictionary<string, object>();
            dictionary.Add("gcsCreds", (object)theGCSCreds);
            dictionary.Add("computerSerial", (object)theComputerSerial);
            dictionary.Add("planUUID", (object)thePlanUUID);
            JObject j = this.ExecuteJSONPostRequest("/premiumapi/v2/computers/storedSize", dictionary, ref error);
            if (j == null)
                return (JObject)null;
            return j;
        }
        /// <summary>
        /// Takes thePlanUUID before theComputerSerial, unlike the other calls here. The JSON keys
        /// are named, so the order matters only at the call site.
        /// </summary>
        public bool DeleteArqPremiumBackupPlan(string theGCSCreds, string thePlanUUID, string theComputerSerial, ref FError error) {
            Dictionary<string, object> dictionary = new Dictionary<string, object>();
            dictionary.Add("gcsCreds", (object)theGCSCreds);
            dictionary.Add("computerSerial", (object)theComputerSerial);
            dictionary.Add("computerName", (object)Computer.Shared.Name);
            dictionary.Add("planUUID", (object)thePlanUUID);
            return this.ExecuteJSONPostRequest("/premiumapi/v1/computers/deletePremiumBackupPlan", dictionary, ref error) != null;
        }
        /// <summary>
        /// Returns the status string from the reply. A reply without status yields null without
        /// setting error, so a null return alone does not tell that case apart from a failed
        /// request.
        /// </summary>
        public string CheckComputerStatus(string theGCSCreds, string theComputerSerial, ref FError error) {
            Dictionary<string, object> dictionary = new Dictionary<string, object>();
            dictionary.Add("gcsCreds", (object)theGCSCreds);
            dictionary.Add("computerSerial", (object)theComputerSerial);
            JObject j = this.ExecuteJSONPostRequest("/premiumapi/v2/computers/checkComputerStatus", dictionary, ref error);
            if (j == null)
                return (string)null;
            return JObjects.StringValue(j, "status");
        }
        /// <summary>
        /// Builds and posts its own JSON body rather than going through ExecuteJSONPostRequest,
        /// with a separate X-Arq-Shared-Secret value. Only status 200 counts as success. planUUID
        /// is added only when non-null.
        /// </summary>
        public bool SendActivityEmail(string theGCSCreds, string theComputerSerial, string theSubject, string theHTMLBody, string thePlanUUID, ref FError error) {
            Dictionary<string, object> dictionary = new Dictionary<string, object>();
            dictionary.Add("gcsCreds", (object)theGCSCreds);
            dictionary.Add("computerSerial", (object)theComputerSerial);
            dictionary.Add("computerName", (object)Computer.Shared.Name);
            dictionary.Add("subject", (object)theSubject);
            dictionary.Add("htmlBody", (object)theHTMLBody);
            if (thePlanUUID != null)
                dictionary.Add("planUUID", (object)thePlanUUID);
            byte[] data = (byte[])null;
            try {
                data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject((object)dictionary));
            }catch (Exception ex) {
                error = new FError(this.GetErrorDomain(), -1, ex.Message);
            }
            HTTPConnection httpConnection = new HTTPConnection(new Uri(FenneDorConstants.Shared.ArqServiceURLString + "/premiumapi/v1/emailReports"), "POST");
            httpConnection.SetRequestHostHeader();
            httpConnection.SetRequestHeader("Content-Type", "application/json");
            httpConnection.SetRequestHeader("X-Arq-Shared-Secret", "<email-reports-shared-secret>");
            // The whole serialized body is sent from offset 0 for its full length. The reply body
            // is collected only so that ApiServiceErrorFromConnection can build an error from it.
            using (MemoryStream memoryStream1 = new MemoryStream(data)) {
                using (MemoryStream memoryStream2 = new MemoryStream()) {
                    if (!httpConnection.ExecuteRequest((Stream)memoryStream1, 0L, memoryStream1.Length, (Stream)memoryStream2, (Action<long>)null, ref error))
                        return false;
                    if (httpConnection.ResponseCode != 200) {
                        error = this.ApiServiceErrorFromConnection(httpConnection, memoryStream2);
                        return false;
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Sends the raw report together with a text summary that CacheUsageSummary.TextForReport
        /// builds from the report converted by JObject.FromObject. emailAddress is optional. A
        /// serialization failure returns false before any connection is created.
        /// </summary>
        public bool SendCacheUsageReport(Dictionary<string, object> theReport, string theEmailAddress, ref FError error) {
            Dictionary<string, object> dictionary = new Dictionary<string, object>();
            dictionary.Add("report", (object)theReport);
            dictionary.Add("summaryText", (object)CacheUsageSummary.TextForReport(JObject.FromObject((object)theReport)));
            if (theEmailAddress != null)
                dictionary.Add("emailAddress", (object)theEmailAddress);
            dictionary.Add("computerName", (object)Computer.Shared.Name);
            dictionary.Add("agentVersion", (object)Agent.GetAppVersion());
            byte[] data = (byte[])null;
            try {
                data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject((object)dictionary));
            }catch (Exception ex) {
                error = new FError(this.GetErrorDomain(), -1, ex.Message);
                return false;
            }
            // Posts to an /api/v1 path rather than /premiumapi, using the same header value as
            // SendLog.
            HTTPConnection httpConnection = new HTTPConnection(new Uri(FenneDorConstants.Shared.ArqServiceURLString + "/api/v1/cacheUsageReports"), "POST");
            httpConnection.SetRequestHostHeader();
            httpConnection.SetRequestHeader("Content-Type", "application/json");
            httpConnection.SetRequestHeader("X-Arq-Shared-Secret", "<agent-reports-shared-secret>");
            using (MemoryStream memoryStream1 = new MemoryStream(data)) {
                using (MemoryStream memoryStream2 = new MemoryStream()) {
                    if (!httpConnection.ExecuteRequest((Stream)memoryStream1, 0L, memoryStream1.Length, (Stream)memoryStream2, (Action<long>)null, ref error))
                        return false;
                    if (httpConnection.ResponseCode != 200) {
                        error = this.ApiServiceErrorFromConnection(httpConnection, memoryStream2);
                        return false;
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Uploads theStream as binary/octet-stream from offset 0 for theStream.Length bytes.
        /// theStream stays owned by the caller and is not disposed here. Only status 200 counts as
        /// success.
        /// </summary>
        public bool SendLog(MemoryStream theStream, ref FError error) {
            HTTPConnection httpConnection = new HTTPConnection(new Uri(FenneDorConstants.Shared.ArqServiceURLString + "/api/v1/agentLogs"), "POST");
            httpConnection.SetRequestHostHeader();
            httpConnection.SetRequestHeader("Content-Type", "binary/octet-stream");
            httpConnection.SetRequestHeader("X-Arq-Shared-Secret", "<agent-reports-shared-secret>");
            using (MemoryStream memoryStream = new MemoryStream()) {
                if (!httpConnection.ExecuteRequest((Stream)theStream, 0L, theStream.Length, (Stream)memoryStream, (Action<long>)null, ref error))
                    return false;
                if (httpConnection.ResponseCode != 200) {
                    error = this.ApiServiceErrorFromConnection(httpConnection, memoryStream);
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Every FError created in this class uses this domain, so callers can tell these errors
        /// from ones passed through from HTTPConnection or JSONSerialization.
        /// </summary>
        private string GetErrorDomain() {
            return "ArqServiceErrorDomain";
        }
        /// <summary>
        /// Turns a non-success reply into an FError whose code is the HTTP status. For a JSON
        /// reply, the message is the error field, and an errorCode of VerificationRequired maps to
        /// code -41 instead. For example, a 403 with body {"error":"bad code"} yields code 403 with
        /// message bad code. Any exception while reading or parsing is logged and becomes code -1
        /// with a generic message.
        /// </summary>
        private FError ApiServiceErrorFromConnection(HTTPConnection theConn, MemoryStream theResponseBody) {
            try {
                byte[] bytes = theResponseBody.ToArray();
                string str = (string)null;

                if (theConn.GetResponseHeaderForKey("Content-Type").StartsWith("application/json")) {
                    JToken jtoken1 = JToken.Parse(Encoding.UTF8.GetString(bytes));
                    JToken jtoken2 = jtoken1["error"];
                    str = jtoken2.Value<string>();
                    JToken jtoken3 = jtoken1["errorCode"];
                    if (jtoken3 != null) {
                        if (jtoken3.Value<string>().Equals("VerificationRequired"))
                            return new FError(this.GetErrorDomain(), -41, str);
                    }
                }

                // Used when the reply was not JSON, or when its error value was null: the raw body
                // text becomes the message.
                if (str == null)
                    str = Encoding.UTF8.GetString(bytes);
                return new FError(this.GetErrorDomain(), theConn.ResponseCode, str);
            }catch (Exception ex) {
                log.Error((object)("error parsing response: " + ex.Message));
                return new FError(this.GetErrorDomain(), -1, "unknown error");
            }
        }
        /// <summary>
        /// The common path for most calls. It serializes theParams with
        /// JSONSerialization.DataWithObject and posts the bytes with the shared-secret and JSON
        /// content-type headers. Any status from 200 through 299 counts as success. Other statuses
        /// become an FError through ApiServiceErrorFromConnection. A success body goes to
        /// JSONSerialization.JObjectWithData, and its result is returned.
        /// </summary>
        private JObject ExecuteJSONPostRequest(string theURI, Dictionary<string, object> theParams, ref FError error) {
            // A serialization failure stops here, before any connection is created.
            byte[] b = JSONSerialization.DataWithObject((object)theParams, ref error);
            if (b == null)
                return (JObject)null;
            using (MemoryStream memoryStream1 = new MemoryStream(b)) {
                using (MemoryStream memoryStream2 = new MemoryStream()) {
                    HTTPConnection httpConnection = new HTTPConnection(new Uri(FenneDorConstants.Shared.ArqServiceURLString + theURI), "POST");
                    httpConnection.SetRequestHostHeader();
                    httpConnection.SetRequestHeader("X-Arq-Shared-Secret", ArqService.SHARED_SECRET);
                    httpConnection.SetRequestHeader("Content-Type", "application/json");
                    if (!httpConnection.ExecuteRequest((Stream)memoryStream1, 0L, memoryStream1.Length, (Stream)memoryStream2, (Action<long>)null, ref error))
                        return (JObject)null;
                    if (httpConnection.ResponseCode < 200 || httpConnection.ResponseCode > 299) {
                        error = this.ApiServiceErrorFromConnection(httpConnection, memoryStream2);
                        return (JObject)null;
                    }
                    return JSONSerialization.JObjectWithData(memoryStream2.ToArray(), ref error);
                }
            }
        }
        /// <summary>
        /// Reuses the stored key pair when ProComputerKeyPair.Existing returns one. When it fails,
        /// only an error with code -2 leads to creating a pair with NewWithRandomKeyPair. Any other
        /// code is copied into error and null is returned, so other failures never produce a new
        /// pair.
        /// </summary>
        private string LoadOrCreatePublicKeyPEM(ref FError error) {
            FError theError = (FError) null;
            ProComputerKeyPair proComputerKeyPair = ProComputerKeyPair.Existing(ref theError);
            if (proComputerKeyPair == null) {
                if (theError.Code != -2) {
                    error = theError;
                    return (string) null;
                }
                proComputerKeyPair = ProComputerKeyPair.NewWithRandomKeyPair(ref error);
                if (proComputerKeyPair == null)
                    return (string) null;
            }
            return proComputerKeyPair.PublicKeyPEM(ref error);
        }
    }
}
