/*
 * Wraps the agent's local HTTP API in one shared client. Each public call builds an optional body
 * dictionary and goes through RequestObject or RequestArray, which call Request and then check the
 * shape of the answer. Request takes a lazily built APIAuthenticator under _lock, sends to
 * localhost on the agent's request port with the credential header, writes the body as JSON for
 * any POST, and parses the reply. Every failure is reported the same way: the method returns null
 * or false and sets the caller's FError. That error comes either from the agent's 500 body through
 * ParseError, or from this class's domain with code -1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Selrinor;

namespace FenneDorAPI {
    /// <summary>
    /// HTTP client of the agent's local API at http://localhost:AgentRequestPort/api/v1/...
    /// Every request carries the header "Authentication" with the APIAuthenticator credential of
    /// the current app password. The agent answers 200 with JSON, or 500 with
    /// {code, domain, userInfo: {NSLocalizedDescription}}, which becomes the returned FError.
    /// </summary>
    public class FenneDorAPI {
        /// <summary>
        /// Used by Request to log each method and URL at debug level.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The only instance. The constructor is private, so callers reach it through Shared.
        /// </summary>
        private static readonly FenneDorAPI _shared = new FenneDorAPI();
        public static FenneDorAPI Shared {
            get {
                return _shared;
            }
        }

        /// <summary>
        /// Guards _password and _apiAuthenticator together, so a password change and a lazy
        /// authenticator build cannot interleave.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// The password that Authenticator builds the credential from until SetPassword replaces
        /// it.
        /// </summary>
        private string _password = "password";
        /// <summary>
        /// Built on first use by Authenticator and reset by SetPassword. It stays null when a build
        /// returned null, so the build is tried again on the next request.
        /// </summary>
        private APIAuthenticator _apiAuthenticator;

        private FenneDorAPI() {
        }

        public static string GetErrorDomain() {
            return "FenneDorAPIErrorDomain";
        }

        /// <summary>
        /// Clearing the cached authenticator makes the next request build one from the new
        /// password. A request that already got its authenticator keeps the old credential, because
        /// Request holds it in a local.
        /// </summary>
        public void SetPassword(string thePassword) {
            lock (_lock) {
                _password = thePassword;
                _apiAuthenticator = null;
            }
        }

        public string Password() {
            lock (_lock) {
                return _password;
            }
        }

        /// <summary>
        /// Every array element must be a JSON object. One that is not fails the whole call with
        /// null rather than giving a partial list. An empty array gives an empty list.
        /// </summary>
        public List<BackupPlan> AllBackupPlans(ref FError error) {
            JArray json = RequestArray("GET", "/api/v1/backups/all", null, ref error);
            if (json == null) {
                return null;
            }
            List<BackupPlan> ret = new List<BackupPlan>();
            foreach (JToken item in json) {
                JObject planJSON = item as JObject;
                if (planJSON == null) {
                    error = new FError(GetErrorDomain(), -1, "backup plan in the agent's answer is not a JSON object");
                    return null;
                }
                ret.Add(new BackupPlan(planJSON));
            }
            return ret;
        }

        /// <summary>
        /// The same checks as AllBackupPlans, applied to storage locations.
        /// </summary>
        public List<StorageLocation> AllStorageLocations(ref FError error) {
            JArray json = RequestArray("GET", "/api/v1/storagelocations/all", null, ref error);
            if (json == null) {
                return null;
            }
            List<StorageLocation> ret = new List<StorageLocation>();
            foreach (JToken item in json) {
                JObject slJSON = item as JObject;
                if (slJSON == null) {
                    error = new FError(GetErrorDomain(), -1, "storage location in the agent's answer is not a JSON object");
                    return null;
                }
                ret.Add(new StorageLocation(slJSON));
            }
            return ret;
        }

        public JObject Stats(ref FError error) {
            return RequestObject("GET", "/api/v1/stats/get", null, ref error);
        }

        /// <summary>
        /// True when the agent answered with any JSON object; the content of the answer is not
        /// read.
        /// </summary>
        public bool StartCacheUsageReport(ref FError error) {
            return RequestObject("POST", "/api/v1/cacheusagereport/start", null, ref error) != null;
        }

        /// <summary>
        /// Returns the agent's "result": "queued" while the report is still running, "sent" once
        /// it went out.
        /// </summary>
        public string SendCacheUsageReport(string theEmailAddress, ref FError error) {
            Dictionary<string, object> body = new Dictionary<string, object>();
            body["emailAddress"] = theEmailAddress;
            JObject json = RequestObject("POST", "/api/v1/cacheusagereport/send", body, ref error);
            if (json == null) {
                return null;
            }
            // A 200 answer without "result" is turned into an error, so a null return always comes
            // with error set.
            string result = JObjects.StringValue(json, "result");
            if (result == null) {
                error = new FError(GetErrorDomain(), -1, "result is missing from the agent's answer");
                return null;
            }
            return result;
        }

        public JObject CacheUsageReportStatus(ref FError error) {
            return RequestObject("GET", "/api/v1/cacheusagereport/status", null, ref error);
        }

        /// <summary>
        /// The latest backup activity of each plan. The agent answers {planUUID: [activity, ...]}
        /// (the route the monitor reads too); the activities are returned in one list.
        /// </summary>
        public List<JToken> LatestBackupActivities(ref FError error) {
            // The answer is an object keyed by plan UUID, and each value must be an array. The
            // arrays are joined in the object's key order, and the UUID keys are dropped:
            // {"p1":[a,b],"p2":[c]} gives [a,b,c]. A value that is not an array fails the whole
            // call.
            JObject json = RequestObject("GET", "/api/v1/activities/latest", null, ref error);
            if (json == null) {
                return null;
            }
            List<JToken> ret = new List<JToken>();
            foreach (KeyValuePair<string, JToken> entry in json) {
                JArray activities = entry.Value as JArray;
                if (activities == null) {
                    error = new FError(GetErrorDomain(), -1, "activities of plan " + entry.Key + " in the agent's answer are not a JSON array");
                    return null;
                }
                ret.AddRange(activities);
            }
            return ret;
        }

        /// <summary>
        /// The text of the activity's log file.
        /// </summary>
        public string ActivityLogForUUID(string theActivityUUID, ref FError error) {
            // The UUID is escaped so that characters such as & or spaces stay inside the query
            // value.
            JObject json = RequestObject("GET", "/api/v1/activities/log?uuid=" + Uri.EscapeDataString(theActivityUUID), null, ref error);
            if (json == null) {
                return null;
            }
            string text = JObjects.StringValue(json, "log");
            if (text == null) {
                error = new FError(GetErrorDomain(), -1, "log is missing from the agent's answer");
                return null;
            }
            return text;
        }

        /// <summary>
        /// All four flags are always sent along with the plan's database id. The answer's content
        /// is ignored; only whether an object came back decides the result.
        /// </summary>
        public bool StartBackupPlanWithDbId(long theDbId, bool theValidate, bool theApplyRetentionRules, bool theCleanupOnly, ref FError error) {
            Dictionary<string, object> body = new Dictionary<string, object>();
            body["id"] = theDbId;
            body["validate"] = theValidate;
            body["applyRetentionRules"] = theApplyRetentionRules;
            body["cleanupOnly"] = theCleanupOnly;
            return RequestObject("POST", "/api/v1/backups/start", body, ref error) != null;
        }

        public bool StopBackupPlanWithDbId(long theDbId, ref FError error) {
            Dictionary<string, object> body = new Dictionary<string, object>();
            body["id"] = theDbId;
            return RequestObject("POST", "/api/v1/backups/stop", body, ref error) != null;
        }

        public JObject LicenseInfo(string theLicenseCode, ref FError error) {
            Dictionary<string, object> body = new Dictionary<string, object>();
            body["licenseCode"] = theLicenseCode;
            return RequestObject("POST", "/api/v1/license/info", body, ref error);
        }

        public JObject ActivateSelrinor7LicenseCode(string theLicenseCode, ref FError error) {
            Dictionary<string, object> body = new Dictionary<string, object>();
            body["licenseCode"] = theLicenseCode;
            return RequestObject("POST", "/api/v1/license/activate", body, ref error);
        }

        public JObject RefreshLicense(ref FError error) {
            return RequestObject("POST", "/api/v1/license/refresh", null, ref error);
        }

        public bool DeactivateLicense(ref FError error) {
            return RequestObject("POST", "/api/v1/license/deactivate", null, ref error) != null;
        }

        public bool SetAppPassword(string theAppPassword, ref FError error) {
            Dictionary<string, object> body = new Dictionary<string, object>();
            body["appPassword"] = theAppPassword;
            return RequestObject("POST", "/api/v1/apppassword/set", body, ref error) != null;
        }

        /// <summary>
        /// The resume date is sent as a number of seconds since 1970, computed by
        /// Dates.TimeIntervalSince1970 from the UTC date given.
        /// </summary>
        public bool PauseBackupsUntil(DateTime theResumeDateUtc, ref FError error) {
            Dictionary<string, object> body = new Dictionary<string, object>();
            body["resumeTime"] = Dates.TimeIntervalSince1970(theResumeDateUtc);
            return RequestObject("POST", "/api/v1/backups/pause", body, ref error) != null;
        }

        public bool ResumeBackups(ref FError error) {
            return RequestObject("POST", "/api/v1/backups/resume", null, ref error) != null;
        }

        /// <summary>
        /// groupUUID is left out of the body when null, instead of being sent as JSON null.
        /// </summary>
        public bool SetProGroupWithScriptKeyId(string theScriptKeyId, string thePrivateKeyPEM, string theGroupUUID, ref FError error) {
            Dictionary<string, object> body = new Dictionary<string, object>();
            body["scriptKeyId"] = theScriptKeyId;
            body["privateKeyPEM"] = thePrivateKeyPEM;
            if (theGroupUUID != null) {
                body["groupUUID"] = theGroupUUID;
            }
            return RequestObject("POST", "/api/v1/progroup/set", body, ref error) != null;
        }

        /// <summary>
        /// Any answer that is not an object, such as an array or a bare value, becomes an error
        /// naming the path. Errors from Request pass through unchanged.
        /// </summary>
        private JObject RequestObject(string theMethod, string thePath, Dictionary<string, object> theBody, ref FError error) {
            JToken json = Request(theMethod, thePath, theBody, ref error);
            if (json == null) {
                return null;
            }
            JObject ret = json as JObject;
            if (ret == null) {
                error = new FError(GetErrorDomain(), -1, "agent's answer to " + thePath + " is not a JSON object");
                return null;
            }
            return ret;
        }

        /// <summary>
        /// The array counterpart of RequestObject: an object or bare value in the answer becomes an
        /// error naming the path.
        /// </summary>
        private JArray RequestArray(string theMethod, string thePath, Dictionary<string, object> theBody, ref FError error) {
            JToken json = Request(theMethod, thePath, theBody, ref error);
            if (json == null) {
                return null;
            }
            JArray ret = json as JArray;
            if (ret == null) {
                error = new FError(GetErrorDomain(), -1, "agent's answer to " + thePath + " is not a JSON array");
                return null;
            }
            return ret;
        }

        /// <summary>
        /// Builds the authenticator at most once per password, under _lock. When NewWithAppPassword
        /// returns null, that null is passed on to Request and nothing is cached.
        /// </summary>
        private APIAuthenticator Authenticator(ref FError error) {
            lock (_lock) {
                if (_apiAuthenticator == null) {
                    _apiAuthenticator = APIAuthenticator.NewWithAppPassword(_password, ref error);
                }
                return _apiAuthenticator;
            }
        }

        /// <summary>
        /// Sends one request and returns the parsed JSON answer, or null with error set.
        /// </summary>
        private JToken Request(string theMethod, string thePath, Dictionary<string, object> theBody, ref FError error) {
            APIAuthenticator apiAuthenticator = Authenticator(ref error);
            if (apiAuthenticator == null) {
                return null;
            }
            // Only the path varies between calls. The port is read from AgentAPIConstants again on
            // every request.
            string url = "http://localhost:" + AgentAPIConstants.Shared.AgentRequestPort.ToString() + thePath;
            log.Debug(theMethod + " " + url);
            try {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = theMethod;
                // The agent is on this computer: never go through a proxy.
                request.Proxy = null;
                request.Headers["Authentication"] = apiAuthenticator.Credential;
                // A POST always carries a body with an exact Content-Length, sending {} when no
                // dictionary was given. A GET carries a body only if one was passed.
                if (theBody != null || theMethod == "POST") {
                    byte[] data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(theBody ?? new Dictionary<string, object>()));
                    request.ContentType = "application/json";
                    request.ContentLength = data.Length;
                    // Turning off Expect: 100-continue sends the body at once, instead of first
                    // waiting for the server's interim reply.
                    request.ServicePoint.Expect100Continue = false;
                    using (Stream requestStream = request.GetRequestStream()) {
                        requestStream.Write(data, 0, data.Length);
                    }
                }
                // GetResponse throws WebException for error status codes, which is why the agent's
                // 500 answer is read in the catch below.
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                    // An empty or non-JSON body makes JToken.Parse throw, and the general catch
                    // turns that into an error.
                    return JToken.Parse(ReadBody(response));
                }
            } catch (WebException e) {
                // No response object means the exchange never got an HTTP answer, for example when
                // nothing listens on the port.
                HttpWebResponse response = e.Response as HttpWebResponse;
                if (response == null) {
                    error = new FError(GetErrorDomain(), -1, "failed to connect to the agent at " + url + ": " + e.Message);
                    return null;
                }
                // The error response comes from the exception, so it is disposed here after its
                // body has been read.
                using (response) {
                    string body = ReadBody(response);
                    // Only a 500 is read as the agent's structured error. Any other status gives a
                    // generic error that carries the status number, such as "agent answered HTTP
                    // 401 to GET /api/v1/stats/get".
                    if (response.StatusCode == HttpStatusCode.InternalServerError) {
                        error = ParseError(body);
                    } else {
                        error = new FError(GetErrorDomain(), -1, "agent answered HTTP " + (int)response.StatusCode + " to " + theMethod + " " + thePath);
                    }
                }
                return null;
            } catch (Exception e) {
                error = new FError(GetErrorDomain(), -1, "request " + theMethod + " " + thePath + " failed: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Decodes the whole body as UTF-8, whatever charset the response names.
        /// </summary>
        private static string ReadBody(HttpWebResponse theResponse) {
            using (StreamReader reader = new StreamReader(theResponse.GetResponseStream(), Encoding.UTF8)) {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Reads {code, domain, userInfo: {NSLocalizedDescription}}; a body of another shape
        /// becomes an error of this class's domain.
        /// </summary>
        private static FError ParseError(string theBody) {
            // A body that is not JSON throws in Parse, and a missing key leaves a null token whose
            // Value call throws. Both land in the catch, so the caller always gets an FError back.
            // Example: {"code":3,"domain":"D","userInfo":{"NSLocalizedDescription":"x"}} gives
            // FError("D", 3, "x").
            try {
                JToken json = JToken.Parse(theBody);
                int code = json["code"].Value<int>();
                string domain = json["domain"].Value<string>();
                string description = json["userInfo"]["NSLocalizedDescription"].Value<string>();
                return new FError(domain, code, description);
            } catch (Exception e) {
                return new FError(GetErrorDomain(), -1, "agent answered an error that could not be read: " + e.Message);
            }
        }
    }
}
