/*
 * Serves a JSON API over HttpListener on localhost at the agent request port, mapping each "METHOD
 * path" pair to a handler that mostly passes its inputs on to ArqServer. The constructor fills the
 * route table, starts the listener and starts a background thread whose Listen loop hands each
 * accepted context to a pool thread. HandleRequest looks up the route, checks the Authentication
 * header, parses the body and calls the handler. Handlers return an answer object, or null with an
 * FError, and Respond serializes either one as the response. GET handlers read the query string,
 * often through QueryJSON, and POST handlers read the parsed body.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Selrinor {
    /// <summary>
    /// The agent's local HTTP API on http://localhost:AgentRequestPort/. Every request carries the
    /// header "Authentication" with the APIAuthenticator credential of the app password; a wrong one
    /// answers error -46. An answer is 200 with JSON, or 500 with the error's ToJSON. POST bodies
    /// are JSON objects. Requests are handled on pool threads, never on the main queue, because the
    /// server's methods wait on the main queue.
    /// </summary>
    public class RequestManager {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Returns the JSON answer, or null with error set.
        /// </summary>
        private delegate object RouteHandler(JObject theBody, NameValueCollection theQuery, ref FError error);

        /// <summary>
        /// The target of nearly every handler; it also supplies the authenticator that is checked
        /// on each request.
        /// </summary>
        private readonly ArqServer _arqServer;
        /// <summary>
        /// Keyed by the HTTP method, one space and the URL's absolute path, exactly as
        /// HandleRequest builds its lookup key. The query string is never part of the key, so GET
        /// parameters do not affect routing.
        /// </summary>
        private readonly Dictionary<string, RouteHandler> _handlersByRoute;
        /// <summary>
        /// Owned by this object: started in the constructor, blocked on by Listen and closed by
        /// ShutDown.
        /// </summary>
        private readonly HttpListener _listener;

        public static string GetErrorDomain() {
            return "RequestManagerErrorDomain";
        }

        public RequestManager(ArqServer theArqServer) {
            _arqServer = theArqServer;
            // The API: "METHOD path" to handler. FenneDorAPI (talvinex) and ArqServerAPI (the
            // monitor) call these paths.
            _handlersByRoute = new Dictionary<string, RouteHandler> {
                { "GET /api/v1/backups/all", AllBackupPlans },
                { "GET /api/v1/storagelocations/all", AllStorageLocations },
                { "POST /api/v1/storagelocations/save", SaveStorageLocation },
                { "POST /api/v1/storagelocations/update", UpdateStorageLocation },
                { "POST /api/v1/storagelocations/delete", DeleteStorageLocation },
                { "GET /api/v1/storagelocations/oauthtokenisvalid", OAuthTokenIsValid },
                { "POST /api/v1/storagelocations/dualstackhostname", SetDualStackHostname },
                { "POST /api/v1/storagelocations/backupsets", BackupSummaries },
                { "GET /api/v1/storagelocations/premium", ArqPremiumStorageLocation },
                { "GET /api/v1/storagelocations/premiumstoredsize", ArqPremiumStoredSize },
                { "GET /api/v1/storagelocations/items", ItemsByName },
                { "POST /api/v1/backupsets/adopt", AdoptOtherBackup },
                { "POST /api/v1/backupsets/delete", DeleteBackupSet },
                { "POST /api/v1/backupsets/recover", RecoverDeletedBackupSet },
                { "GET /api/v1/backupsets/snapshots", Snapshots },
                { "GET /api/v1/backupsets/backuprecords", BackupRecords },
                { "GET /api/v1/backupsets/tree", BackupSetTree },
                { "POST /api/v1/backuprecords/delete", DeleteBackupRecord },
                { "POST /api/v1/networkvolumes/save", SaveNetworkVolume },
                { "POST /api/v1/networkvolumes/delete", DeleteNetworkVolume },
                { "POST /api/v1/networkvolumes/test", TestNetworkVolume },
                { "GET /api/v1/backups/get", BackupPlanWithDbId },
                { "GET /api/v1/backups/active", ActiveBackupPlans },
                { "POST /api/v1/backups/save", SaveBackupPlan },
                { "POST /api/v1/backups/delete", DeleteBackupPlan },
                { "POST /api/v1/backups/encryptionpassword", SetEncryptionPassword },
                { "POST /api/v1/backups/clearcache", ClearCache },
                { "POST /api/v1/backups/thin", ThinBackupRecords },
                { "POST /api/v1/backups/testrecords", CreateTestBackupRecords },
                { "GET /api/v1/activities/all", AllActivities },
                { "GET /api/v1/activities/forplan", ActivitiesForPlanUUID },
                { "GET /api/v1/activities/since", ActivitiesUnfinishedOrUpdatedSince },
                { "GET /api/v1/activities/get", ActivityWithUUID },
                { "GET /api/v1/activities/errors", ActivityErrors },
                { "GET /api/v1/activities/errorssummary", ActivityErrorsSummary },
                { "GET /api/v1/folders/root", RootFolderNodes },
                { "GET /api/v1/folders/children", FolderNodes },
                { "POST /api/v1/search/start", StartSearch },
                { "POST /api/v1/search/cancel", CancelSearch },
                { "GET /api/v1/search/results", SearchResults },
                { "POST /api/v1/search/restore", RestoreFromSearchResult },
                { "POST /api/v1/restores/start", StartRestoreJob },
                { "POST /api/v1/restores/cancel", CancelRestoreJob },
                { "GET /api/v1/restores/inprogress", RestoreInProgress },
                { "POST /api/v1/cacheusagereport/cancel", CancelCacheUsageReport },
                { "GET /api/v1/stats/get", Stats },
                { "POST /api/v1/cacheusagereport/start", StartCacheUsageReport },
                { "POST /api/v1/cacheusagereport/send", SendCacheUsageReport },
                { "GET /api/v1/cacheusagereport/status", CacheUsageReportStatus },
                { "GET /api/v1/activities/latest", LatestBackupActivities },
                { "GET /api/v1/activities/log", ActivityLog },
                { "POST /api/v1/backups/start", StartBackupPlan },
                { "POST /api/v1/backups/stop", StopBackupPlan },
                { "POST /api/v1/backups/pause", PauseBackups },
                { "POST /api/v1/backups/resume", ResumeBackups },
                { "POST /api/v1/license/info", LicenseInfo },
                { "POST /api/v1/license/activate", ActivateLicense },
                { "POST /api/v1/license/refresh", RefreshLicense },
                { "POST /api/v1/license/deactivate", DeactivateLicense },
                { "POST /api/v1/apppassword/set", SetAppPassword },
                { "POST /api/v1/progroup/set", SetProGroup },
                { "POST /api/v1/backupsets/download", DownloadBackupSet },
                { "POST /api/v1/backupsets/abortdownload", AbortBackupSetDownload },
                { "POST /api/v1/backupsets/upload", UploadBackupSet },
                { "POST /api/v1/backupsets/abortupload", AbortBackupSetUpload },
                { "GET /api/v1/selrinor5/buckets", Selrinor5Buckets },
                { "GET /api/v1/selrinor5/commits", Selrinor5Commits },
                { "POST /api/v1/selrinor5/tree", Selrinor5Tree },
                { "POST /api/v1/treeindexcaching/start", StartCachingTreeIndexes },
                { "GET /api/v1/treeindexcaching/status", TreeIndexCachingStatus },
                { "POST /api/v1/treeindexcaching/cancel", CancelTreeIndexCaching },
                { "POST /api/v1/selrinor5/addbuckets", AddSelrinor5Buckets },
                { "POST /api/v1/selrinor5/restore", StartSelrinor5RestoreJob },
                { "GET /api/v1/selrinor5/importinprogress", Selrinor5ImportInProgress },
                { "POST /api/v1/selrinor5/loadsettings", LoadSelrinor5Settings },
                { "POST /api/v1/loglevel/set", SetLogLevel },
                { "POST /api/v1/autoupdate/set", SetAutoUpdate },
                { "POST /api/v1/settingsmanagedbygroup/set", SetSettingsManagedByGroup },
                { "POST /api/v1/suppressallusernotifications/set", SetSuppressAllUserNotifications },
                { "POST /api/v1/notifyafterexpiration/set", SetNotifyAfterExpiration },
                { "POST /api/v1/logfile/send", SendLogFile },
                { "GET /api/v1/initializationerrors/all", InitializationErrors },
                { "POST /api/v1/initializationerrors/clear", ClearInitializationErrors },
                { "GET /api/v1/backups/resumedate", ResumeDate },
                { "POST /api/v1/appupdate/check", CheckForAppUpdate },
                { "POST /api/v1/appupdate/skip", SkipAppUpdate },
                { "POST /api/v1/appupdate/install", InstallAppUpdate },
                { "POST /api/v1/license/activatelegacy", ActivateLegacyLicense },
                { "POST /api/v1/license/activatepremium", ActivatePremiumLicense },
                { "POST /api/v1/license/lastincludedversion", LastIncludedVersion },
                { "POST /api/v1/trial/start", StartTrial },
                { "POST /api/v1/trial/convertpremium", ConvertToPremiumTrial },
                { "POST /api/v1/account/setpassword", SetAccountPassword },
                { "POST /api/v1/account/verifypassword", VerifyAccountPassword },
                { "POST /api/v1/account/resetpassword", ResetAccountPassword },
                { "POST /api/v1/account/emailverificationrequired", EmailVerificationRequired },
            };

            // The prefix names localhost and the configured port, and ends in a slash as
            // HttpListener prefixes must.
            _listener = new HttpListener();
            _listener.Prefixes.Add("http://localhost:" + FenneDorConstants.Shared.AgentRequestPort.ToString() + "/");
            // If Start throws, the constructor logs and returns without starting the Listen
            // thread, so the object exists but serves no requests.
            try {
                _listener.Start();
            } catch (Exception e) {
                log.Error("failed to start HTTP listener on port " + FenneDorConstants.Shared.AgentRequestPort + ": " + e.Message);
                return;
            }
            // A background thread, so it does not keep the process alive at exit while blocked in
            // GetContext.
            Thread thread = new Thread(Listen);
            thread.Name = "RequestManager";
            thread.IsBackground = true;
            thread.Start();
            log.Info("listening for API requests on port " + FenneDorConstants.Shared.AgentRequestPort);
        }

        /// <summary>
        /// Closing the listener makes the blocked GetContext throw, and Listen treats that
        /// exception as its signal to return.
        /// </summary>
        public void ShutDown() {
            // Ends Listen; requests already being handled finish on their own threads.
            _listener.Close();
        }

        private void Listen() {
            // Loops until GetContext throws. Each accepted context is queued, and the loop goes
            // straight back to accepting, so a slow handler does not hold up the requests behind
            // it.
            while (true) {
                HttpListenerContext context;
                try {
                    context = _listener.GetContext();
                } catch (Exception e) {
                    log.Info("HTTP listener stopped: " + e.Message);
                    return;
                }
                // context is declared inside the loop, so each queued lambda captures its own
                // request rather than a later one.
                ThreadPool.QueueUserWorkItem((state) => {
                    HandleRequest(context);
                });
            }
        }

        private void HandleRequest(HttpListenerContext theContext) {
            HttpListenerRequest request = theContext.Request;
            // For example, a GET of /api/v1/activities/get?uuid=X gives "GET
            // /api/v1/activities/get", because AbsolutePath drops the query.
            string route = request.HttpMethod + " " + request.Url.AbsolutePath;
            RouteHandler handler;
            // Unknown routes get 404 with an empty JSON object, before any credential is checked.
            if (!_handlersByRoute.TryGetValue(route, out handler)) {
                log.Warn("no API route " + route);
                Respond(theContext, 404, new Dictionary<string, object>());
                return;
            }
            log.Debug(route);

            // error starts as null, so a handler that returns null without setting it can be
            // detected below.
            FError error = null;
            object answer = null;
            try {
                // Each step sets error and stops on failure: a rejected credential or an
                // unparsable body leaves answer null and leads to the 500 branch without the
                // handler being called.
                if (Authenticate(request, ref error)) {
                    JObject body = ReadBody(request, ref error);
                    if (body != null) {
                        answer = handler(body, request.QueryString, ref error);
                    }
                }
            } catch (Exception e) {
                // Any exception from authentication, parsing or the handler becomes a 500 answer
                // carrying the exception's message, while the full exception, including its stack
                // trace, goes to the log.
                log.Error("exception handling " + route + ": " + e);
                answer = null;
                error = new FError(GetErrorDomain(), -1, "exception handling " + route + ": " + e.Message);
            }
            // A null answer always means failure. Handlers with nothing to return give an empty
            // dictionary instead, so they still get 200.
            if (answer == null) {
                if (error == null) {
                    error = new FError(GetErrorDomain(), -1, route + " failed -- missing error information");
                }
                log.Error(route + ": " + error);
                Respond(theContext, 500, error.ToJSON());
            } else {
                Respond(theContext, 200, answer);
            }
        }

        private bool Authenticate(HttpListenerRequest theRequest, ref FError error) {
            // The authenticator is fetched from the server on every request. If it cannot be
            // obtained, the request fails with the error of that call rather than -46.
            APIAuthenticator authenticator = _arqServer.APIAuthenticatorForAgentConfig(ref error);
            if (authenticator == null) {
                return false;
            }
            // Headers gives null for a missing header, and that null is what AcceptsCredential
            // receives.
            if (!authenticator.AcceptsCredential(theRequest.Headers["Authentication"])) {
                error = new FError(GetErrorDomain(), -46, "Invalid app password");
                return false;
            }
            return true;
        }

        /// <summary>
        /// The request's JSON object; an empty body is an empty object.
        /// </summary>
        private static JObject ReadBody(HttpListenerRequest theRequest, ref FError error) {
            // A request without an entity body, as GET requests here normally are, ends up with an
            // empty JObject.
            string text = "";
            if (theRequest.HasEntityBody) {
                // The body is read as UTF-8 whatever charset the request declares.
                using (StreamReader reader = new StreamReader(theRequest.InputStream, Encoding.UTF8)) {
                    text = reader.ReadToEnd();
                }
            }
            // A body of only whitespace, such as a single newline, also counts as empty and gives
            // an empty object.
            if (text.Trim().Length == 0) {
                return new JObject();
            }
            // Malformed JSON, or JSON that is not an object, returns null with error set, which
            // HandleRequest answers with 500.
            return JSONSerialization.JObjectWithString(text, ref error);
        }

        /// <summary>
        /// Writes the status, the JSON content type, the length and the data, then closes the
        /// response, which sends it to the client.
        /// </summary>
        private static void Respond(HttpListenerContext theContext, int theStatusCode, object theAnswer) {
            try {
                FError error = null;
                byte[] data = JSONSerialization.DataWithObject(theAnswer, ref error);
                // If the answer cannot be serialized, the status becomes 500 and the serialization
                // error's own JSON is sent instead.
                if (data == null) {
                    log.Error("failed to serialize answer: " + error);
                    theStatusCode = 500;
                    data = JSONSerialization.DataWithObject(error.ToJSON(), ref error);
                }
                theContext.Response.StatusCode = theStatusCode;
                theContext.Response.ContentType = "application/json";
                theContext.Response.ContentLength64 = data.Length;
                theContext.Response.OutputStream.Write(data, 0, data.Length);
                theContext.Response.Close();
            } catch (Exception e) {
                // A failure while writing is only logged, because the response can no longer carry
                // an error to the caller.
                log.Error("failed to send API answer: " + e.Message);
            }
        }

        /// <summary>
        /// Returns a new dictionary on every call, so a caller such as ResumeDate can add keys
        /// without affecting other answers.
        /// </summary>
        private static Dictionary<string, object> EmptyAnswer() {
            return new Dictionary<string, object>();
        }

        private object AllBackupPlans(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // A null list from the server means failure; an empty list answers 200 with [].
            List<BackupPlan> plans = _arqServer.AllBackupPlans(ref error);
            if (plans == null) {
                return null;
            }
            List<object> ret = new List<object>();
            foreach (BackupPlan plan in plans) {
                Dictionary<string, object> planJSON = plan.ToJSON();
                // Each plan's JSON gets its stored size added by the server before it is listed,
                // so this answer carries more than BackupPlanWithDbId's.
                _arqServer.EnrichPlanJSONWithStoredSize(plan, planJSON);
                ret.Add(planJSON);
            }
            return ret;
        }

        private object AllStorageLocations(JObject theBody, NameValueCollection theQuery, ref FError error) {
            List<StorageLocation> storageLocations = _arqServer.AllStorageLocations(ref error);
            if (storageLocations == null) {
                return null;
            }
            List<object> ret = new List<object>();
            foreach (StorageLocation storageLocation in storageLocations) {
                // Locations are listed through their ToJSON in the order the server gives them.
                ret.Add(storageLocation.ToJSON());
            }
            return ret;
        }

        private object Stats(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // Whatever the server returns is the answer, with null meaning failure.
            return _arqServer.StatsJSON(ref error);
        }

        private object StartCacheUsageReport(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // Starting and cancelling the cache usage report return nothing, so both always answer
            // 200 with {}.
            _arqServer.StartCacheUsageReport();
            return EmptyAnswer();
        }

        private object SendCacheUsageReport(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // The email address is the only body field read.
            return _arqServer.SendCacheUsageReport(JObjects.StringValue(theBody, "emailAddress"), ref error);
        }

        private object CacheUsageReportStatus(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // The status is passed on as the server gives it, with no error parameter.
            return _arqServer.CacheUsageReportStatus();
        }

        /// <summary>
        /// {planUUID: [activity, ...]}; a backup activity's plan UUID is its backup set UUID.
        /// </summary>
        private object LatestBackupActivities(JObject theBody, NameValueCollection theQuery, ref FError error) {
            List<Activity> activities = _arqServer.LatestBackupActivities(ref error);
            if (activities == null) {
                return null;
            }
            Dictionary<string, object> ret = new Dictionary<string, object>();
            // Groups activities under their set UUID in the server's order. For example, A and B
            // with set u1 and C with set u2 give {u1: [A, B], u2: [C]}.
            foreach (Activity activity in activities) {
                // An activity without a plan has no key to go under.
                if (activity.BackupSetUUID == null) {
                    continue;
                }
                // The first activity for a UUID creates its list, and later ones are appended to
                // it.
                if (!ret.ContainsKey(activity.BackupSetUUID)) {
                    ret[activity.BackupSetUUID] = new List<object>();
                }
                ((List<object>)ret[activity.BackupSetUUID]).Add(activity.ToJSON());
            }
            return ret;
        }

        private object ActivityLog(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // The activity is chosen by the uuid query parameter.
            string uuid = theQuery["uuid"];
            Activity activity = _arqServer.ActivityWithUUID(uuid, ref error);
            if (activity == null) {
                return null;
            }
            // An activity without a log path is reported as a failure rather than as an empty log.
            if (activity.ActivityLogPath == null) {
                error = new FError(GetErrorDomain(), -1, "activity " + uuid + " has no log");
                return null;
            }
            // The whole log file is read into memory and returned as one UTF-8 string under "log".
            using (MemoryStream logData = new MemoryStream()) {
                if (!FileManager.SharedFileManager.GetContentsOfFile(activity.ActivityLogPath, logData, ref error)) {
                    return null;
                }
                return new Dictionary<string, object> { { "log", Encoding.UTF8.GetString(logData.ToArray()) } };
            }
        }

        private object StartBackupPlan(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // All four inputs come from the body. The server's true answers {}, and false answers
            // 500 with the error it set.
            if (!_arqServer.StartBackupPlan(JObjects.LongValue(theBody, "id"), JObjects.BoolValue(theBody, "validate"), JObjects.BoolValue(theBody, "applyRetentionRules"), JObjects.BoolValue(theBody, "cleanupOnly"), ref error)) {
                return null;
            }
            return EmptyAnswer();
        }

        private object StopBackupPlan(JObject theBody, NameValueCollection theQuery, ref FError error) {
            if (!_arqServer.StopBackupPlan(JObjects.LongValue(theBody, "id"), ref error)) {
                return null;
            }
            return EmptyAnswer();
        }

        private object PauseBackups(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // resumeTime in seconds since 1970 is converted to a UTC date; for example, 86400 is
            // one day after the epoch.
            _arqServer.PauseAllBackupJobsUntil(Dates.UtcDateWithTimeIntervalSince1970(JObjects.DoubleValue(theBody, "resumeTime")));
            return EmptyAnswer();
        }

        private object ResumeBackups(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // Returns nothing, so this always answers 200 with {}.
            _arqServer.ResumeAllBackupJobs();
            return EmptyAnswer();
        }

        private object LicenseInfo(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // The licence code comes from the body, and the server's answer is returned directly.
            return _arqServer.LicenseInfo(JObjects.StringValue(theBody, "licenseCode"), ref error);
        }

        private object ActivateLicense(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // Both the activation and the licence's ToJSON can fail and set error; either failure
            // gives a null answer.
            ArqLicense license = _arqServer.ActivateArq7LicenseCode(JObjects.StringValue(theBody, "licenseCode"), ref error);
            if (license == null) {
                return null;
            }
            return license.ToJSON(ref error);
        }

        private object RefreshLicense(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // Takes no input, and the refreshed licence is written the same way as an activated
            // one.
            ArqLicense license = _arqServer.RefreshLicense(ref error);
            if (license == null) {
                return null;
            }
            return license.ToJSON(ref error);
        }

        private object DeactivateLicense(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // A false result from the server answers 500 with its error; success answers {}.
            if (!_arqServer.DeactivateLicense(ref error)) {
                return null;
            }
            return EmptyAnswer();
        }

        private object SetAppPassword(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // The new app password comes from the body and is handed straight to the server.
            if (!_arqServer.SetAppPassword(JObjects.StringValue(theBody, "appPassword"), ref error)) {
                return null;
            }
            return EmptyAnswer();
        }

        /// <summary>
        /// Assigns this computer, known to the Pro service by its licence's ProComputerUUID, to the
        /// group of the script key. The service finds the group from the key, so the body's
        /// groupUUID is not passed on.
        /// </summary>
        private object SetProGroup(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // The licence is read from the local file, not through the server, to get the
            // computer's ProComputerUUID.
            ArqLicense license = ArqLicense.NewFromLocalFile(ref error);
            if (license == null) {
                return null;
            }
            SelrinorProService proService = new SelrinorProService();
            // Only scriptKeyId and privateKeyPEM are read from the body, alongside the licence's
            // computer UUID.
            if (!proService.SetProGroupForComputerUUID(license.ProComputerUUID, JObjects.StringValue(theBody, "scriptKeyId"), JObjects.StringValue(theBody, "privateKeyPEM"), ref error)) {
                return null;
            }
            return EmptyAnswer();
        }

        /// <summary>
        /// A GET's query as a JObject of strings, for the JObjects readers.
        /// </summary>
        private static JObject QueryJSON(NameValueCollection theQuery) {
            // Values stay strings, and the JObjects readers convert them; for example, ?limit=20
            // becomes {"limit": "20"}. A null key is skipped because a JObject property needs a
            // name.
            JObject ret = new JObject();
            foreach (string key in theQuery.AllKeys) {
                if (key != null) {
                    ret[key] = theQuery[key];
                }
            }
            return ret;
        }

        /// <summary>
        /// Maps the server's true or false onto {} or null, so a false result reaches
        /// HandleRequest's 500 branch with the error the call set.
        /// </summary>
        private static object BoolAnswer(bool theSuccess) {
            return theSuccess ? EmptyAnswer() : null;
        }

        /// <summary>
        /// Like ActivitiesAnswer and PlanAnswer below, this turns a null result into null, which
        /// keeps the failure, and otherwise into the object's JSON.
        /// </summary>
        private static object ActivityAnswer(Activity theActivity) {
            return theActivity == null ? null : theActivity.ToJSON();
        }

        private static object ActivitiesAnswer(List<Activity> theActivities) {
            // ConvertAll keeps the server's order.
            return theActivities == null ? null : theActivities.ConvertAll(activity => activity.ToJSON());
        }

        private static object PlanAnswer(BackupPlan thePlan) {
            return thePlan == null ? null : thePlan.ToJSON();
        }

        /// <summary>
        /// The body is a storage location's JSON. Its "password" and "privateKeyPassphrase" go to
        /// the location's secrets once it has a DbId, as the server keeps them, never into its JSON.
        /// </summary>
        private object SaveStorageLocation(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // The location is built from the whole body, and the secrets are taken from that body
            // separately.
            StorageLocation storageLocation = new StorageLocation(theBody);
            string password = JObjects.StringValue(theBody, "password");
            string passphrase = JObjects.StringValue(theBody, "privateKeyPassphrase");
            // The |= operators keep a flag already set from the JSON and set it when the body
            // carries the secret, so these flags are only ever turned on here.
            storageLocation.HasPassword |= password != null;
            storageLocation.HasPrivateKeyPassphrase |= passphrase != null;
            // Saving first gives the location the DbId that the secrets are stored under.
            storageLocation = _arqServer.SaveStorageLocation(storageLocation, ref error);
            // The checks short-circuit in order: a failed save skips both secrets, and a failed
            // password secret skips the passphrase. In the last two cases the location itself is
            // already saved, though the call answers 500.
            if (storageLocation == null
                || (password != null && !Secret.NewPasswordForStorageLocationId(password, storageLocation.DbId.Value).Save(ref error))
                || (passphrase != null && !Secret.NewPrivateKeyPassphraseForStorageLocationId(passphrase, storageLocation.DbId.Value).Save(ref error))) {
                return null;
            }
            return storageLocation.ToJSON();
        }

        private object UpdateStorageLocation(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // The port is optional through LongValueOrNull, while the other fields are read as
            // strings.
            return BoolAnswer(_arqServer.UpdateStorageLocation(JObjects.LongValue(theBody, "slDbId"), JObjects.StringValue(theBody, "username"), JObjects.StringValue(theBody, "password"), JObjects.StringValue(theBody, "privateKeyPath"), JObjects.StringValue(theBody, "privateKeyPassphrase"), JObjects.StringValue(theBody, "hostname"), JObjects.LongValueOrNull(theBody, "port"), JObjects.StringValue(theBody, "path"), ref error));
        }

        private object DeleteStorageLocation(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // The location is chosen by the body's "id", unlike UpdateStorageLocation's "slDbId".
            return BoolAnswer(_arqServer.DeleteStorageLocation(JObjects.LongValue(theBody, "id"), ref error));
        }

        private object OAuthTokenIsValid(JObject theBody, NameValueCollection theQuery, ref FError error) {
            FError storageLocationError = null;
            // There are two error channels: storageLocationError describes a problem found with
            // the location and still answers 200, while error with a null result means the call
            // itself failed. slDbId is read from the query through QueryJSON.
            bool? isValid = _arqServer.OAuthTokenIsValidForStorageLocationDbId(JObjects.LongValue(QueryJSON(theQuery), "slDbId"), ref storageLocationError, ref error);
            if (isValid == null) {
                return null;
            }
            // storageLocationError is sent as its JSON, or as null when none was set.
            return new Dictionary<string, object> { { "isValid", isValid.Value }, { "storageLocationError", storageLocationError == null ? null : storageLocationError.ToJSON() } };
        }

        private object SetDualStackHostname(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // The location is chosen by "slDbId", and the dual-stack flag comes from
            // "useDualStack".
            return BoolAnswer(_arqServer.SetDualStackHostname(JObjects.LongValue(theBody, "slDbId"), JObjects.BoolValue(theBody, "useDualStack"), ref error));
        }

        /// <summary>
        /// The body is the storage location's JSON.
        /// </summary>
        private object BackupSummaries(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // The location is built from the body without being saved.
            return _arqServer.BackupSummariesByBackupSetUUIDForStorageLocation(new StorageLocation(theBody), ref error);
        }

        private object ArqPremiumStorageLocation(JObject theBody, NameValueCollection theQuery, ref FError error) {
            StorageLocation storageLocation = _arqServer.ArqPremiumStorageLocation(ref error);
            // Null from the server is a failure, and the location is otherwise written through its
            // ToJSON.
            return storageLocation == null ? null : storageLocation.ToJSON();
        }

        private object ArqPremiumStoredSize(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // planUUID is read directly from the query.
            return _arqServer.ArqPremiumStoredSize(theQuery["planUUID"], ref error);
        }

        private object ItemsByName(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // The location id goes through QueryJSON, while relativePath is read straight from the
            // query.
            return _arqServer.ItemsByNameJSON(JObjects.LongValue(QueryJSON(theQuery), "slDbId"), theQuery["relativePath"], ref error);
        }

        private object AdoptOtherBackup(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // The plan the server returns for the adopted set is the answer, through PlanAnswer.
            return PlanAnswer(_arqServer.AdoptOtherBackup(JObjects.LongValue(theBody, "storageLocationDbId"), JObjects.StringValue(theBody, "backupSetUUID"), JObjects.StringValue(theBody, "encryptionPassword"), JObjects.BoolValue(theBody, "validateEncryptionPassword"), ref error));
        }

        private object DeleteBackupSet(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // Deleting and recovering a set both answer with the Activity the server returns.
            return ActivityAnswer(_arqServer.DeleteBackupSet(JObjects.LongValue(theBody, "storageLocationDbId"), JObjects.StringValue(theBody, "backupSetUUID"), ref error));
        }

        private object RecoverDeletedBackupSet(JObject theBody, NameValueCollection theQuery, ref FError error) {
            return ActivityAnswer(_arqServer.RecoverDeletedBackupSet(JObjects.LongValue(theBody, "storageLocationDbId"), JObjects.StringValue(theBody, "backupSetUUID"), ref error));
        }

        private object Snapshots(JObject theBody, NameValueCollection theQuery, ref FError error) {
            JObject query = QueryJSON(theQuery);
            // The numeric parameters go through QueryJSON, while the UUID and the password are
            // read straight from the query string.
            return _arqServer.SnapshotJSONData(theQuery["backupSetUUID"], JObjects.LongValue(query, "storageLocationDbId"), theQuery["encryptionPassword"], JObjects.LongValue(query, "limit"), ref error);
        }

        /// <summary>
        /// startDate, like the answer's nextStartDate, is seconds since 1970.
        /// </summary>
        private object BackupRecords(JObject theBody, NameValueCollection theQuery, ref FError error) {
            JObject query = QueryJSON(theQuery);
            // A missing startDate passes null rather than a date. A present one such as 60 becomes
            // one minute after the epoch in UTC.
            double? startDate = JObjects.DoubleValueOrNull(query, "startDate");
            return _arqServer.BackupRecordsJSON(theQuery["backupSetUUID"], JObjects.LongValue(query, "slDbId"), theQuery["backupFolderUUID"], theQuery["encryptionPassword"], startDate == null ? (DateTime?)null : Dates.UtcDateWithTimeIntervalSince1970(startDate.Value), JObjects.IntValue(query, "limit"), ref error);
        }

        /// <summary>
        /// blobLoc is a BlobLoc's JSON. The answer is {"version", "childNodesByName": {name: node}}.
        /// </summary>
        private object BackupSetTree(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // blobLoc arrives as a JSON string inside the query and is parsed first, so invalid
            // JSON fails before the server is asked.
            JObject blobLocJSON = JSONSerialization.JObjectWithString(theQuery["blobLoc"], ref error);
            if (blobLocJSON == null) {
                return null;
            }
            Tree tree = _arqServer.Tree(new BlobLoc(blobLocJSON), theQuery["backupSetUUID"], JObjects.LongValue(QueryJSON(theQuery), "storageLocationDbId"), theQuery["encryptionPassword"], ref error);
            if (tree == null) {
                return null;
            }
            Dictionary<string, object> nodes = new Dictionary<string, object>();
            // Each child is keyed by its name and written through its own ToJSON.
            foreach (string name in tree.ChildNodeNames) {
                nodes[name] = tree.ChildNodeWithName(name).ToJSON();
            }
            return new Dictionary<string, object> { { "version", tree.Version }, { "childNodesByName", nodes } };
        }

        private object DeleteBackupRecord(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // DateValue(...).Value throws when creationDate is absent, and HandleRequest turns
            // that exception into a 500 answer.
            return BoolAnswer(_arqServer.DeleteBackupRecord(JObjects.LongValue(theBody, "storageLocationDbId"), JObjects.StringValue(theBody, "backupPlanUUID"), JObjects.StringValue(theBody, "backupFolderUUID"), JObjects.DateValue(theBody, "creationDate").Value, ref error));
        }

        private object SaveNetworkVolume(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // The network-volume routes take the UNC path, plus credentials for saving and
            // testing, and answer {} on success.
            return BoolAnswer(_arqServer.SaveNetworkVolume(JObjects.StringValue(theBody, "uncPath"), JObjects.StringValue(theBody, "username"), JObjects.StringValue(theBody, "password"), ref error));
        }

        private object DeleteNetworkVolume(JObject theBody, NameValueCollection theQuery, ref FError error) {
            return BoolAnswer(_arqServer.DeleteNetworkVolume(JObjects.StringValue(theBody, "uncPath"), ref error));
        }

        private object TestNetworkVolume(JObject theBody, NameValueCollection theQuery, ref FError error) {
            return BoolAnswer(_arqServer.TestNetworkVolume(JObjects.StringValue(theBody, "uncPath"), JObjects.StringValue(theBody, "username"), JObjects.StringValue(theBody, "password"), ref error));
        }

        private object BackupPlanWithDbId(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // The plan id comes from the query's "id" through QueryJSON.
            return PlanAnswer(_arqServer.BackupPlanWithDbId(JObjects.LongValue(QueryJSON(theQuery), "id"), ref error));
        }

        private object ActiveBackupPlans(JObject theBody, NameValueCollection theQuery, ref FError error) {
            List<BackupPlan> plans = _arqServer.ActiveBackupPlans(ref error);
            // A null list is a failure; otherwise each active plan is written through its ToJSON.
            return plans == null ? null : plans.ConvertAll(plan => plan.ToJSON());
        }

        /// <summary>
        /// The body is a plan's JSON. Its "encryptionPassword" is kept as the plan's encryption
        /// password secret once the plan has a DbId; the first backup builds the key set from it.
        /// </summary>
        private object SaveBackupPlan(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // The body becomes a dictionary so BackupPlan.FromJSON can read it, and a plan that
            // cannot be built fails before anything is saved.
            BackupPlan plan = BackupPlan.FromJSON(theBody.ToObject<Dictionary<string, object>>(), ref error);
            if (plan == null) {
                return null;
            }
            plan = _arqServer.SaveBackupPlan(plan, ref error);
            // The secret is written only after the save has given the plan its PlanDbId. If the
            // secret fails, the plan stays saved but the call answers 500.
            string encryptionPassword = JObjects.StringValue(theBody, "encryptionPassword");
            if (plan == null || (encryptionPassword != null && !Secret.NewDeprecatedEncryptionPasswordForBackupPlanDbId(encryptionPassword, plan.PlanDbId.Value).Save(ref error))) {
                return null;
            }
            return plan.ToJSON();
        }

        private object DeleteBackupPlan(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // The delete, encryption password, clear cache and test record routes all choose the
            // plan by the body's "id".
            return BoolAnswer(_arqServer.DeleteBackupPlan(JObjects.LongValue(theBody, "id"), ref error));
        }

        private object SetEncryptionPassword(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // The new password is the body's "newPassword".
            return BoolAnswer(_arqServer.SetEncryptionPasswordForBackupPlanWithId(JObjects.LongValue(theBody, "id"), JObjects.StringValue(theBody, "newPassword"), ref error));
        }

        private object ClearCache(JObject theBody, NameValueCollection theQuery, ref FError error) {
            return BoolAnswer(_arqServer.ClearCacheForBackupPlanWithDbId(JObjects.LongValue(theBody, "id"), ref error));
        }

        private object ThinBackupRecords(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // This route chooses the plan by "backupPlanDbId" and takes "days" as a number.
            return BoolAnswer(_arqServer.ThinBackupRecords(JObjects.LongValue(theBody, "backupPlanDbId"), JObjects.LongValue(theBody, "days"), ref error));
        }

        private object CreateTestBackupRecords(JObject theBody, NameValueCollection theQuery, ref FError error) {
            return BoolAnswer(_arqServer.CreateTestBackupRecordsForBackupPlanWithDbId(JObjects.LongValue(theBody, "id"), ref error));
        }

        private object AllActivities(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // limit is optional, and without it null goes to the server.
            return ActivitiesAnswer(_arqServer.AllActivitiesWithLimit(JObjects.LongValueOrNull(QueryJSON(theQuery), "limit"), ref error));
        }

        private object ActivitiesForPlanUUID(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // planUUID is read directly from the query string.
            return ActivitiesAnswer(_arqServer.ActivitiesForPlanUUID(theQuery["planUUID"], ref error));
        }

        /// <summary>
        /// date is seconds since 1970.
        /// </summary>
        private object ActivitiesUnfinishedOrUpdatedSince(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // date goes through QueryJSON to a double, then to a UTC date.
            return ActivitiesAnswer(_arqServer.ActivitiesUnfinishedOrUpdatedSince(Dates.UtcDateWithTimeIntervalSince1970(JObjects.DoubleValue(QueryJSON(theQuery), "date")), ref error));
        }

        private object ActivityWithUUID(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // The activity is chosen by the uuid query parameter, as in ActivityLog.
            return ActivityAnswer(_arqServer.ActivityWithUUID(theQuery["uuid"], ref error));
        }

        /// <summary>
        /// Without limit, all of the activity's errors.
        /// </summary>
        private object ActivityErrors(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // A missing limit passes -1 to the server.
            List<ActivityError> activityErrors = _arqServer.ActivityErrorsForActivityUUID(theQuery["activityUUID"], JObjects.IntValueOrNull(QueryJSON(theQuery), "limit") ?? -1, ref error);
            return activityErrors == null ? null : activityErrors.ConvertAll(activityError => activityError.ToJSON());
        }

        private object ActivityErrorsSummary(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // The summary is returned as the server builds it.
            return _arqServer.ActivityErrorsSummaryForActivityUUID(theQuery["activityUUID"], ref error);
        }

        private object RootFolderNodes(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // The root nodes need no parameters.
            return _arqServer.RootFolderNodesJSON(ref error);
        }

        private object FolderNodes(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // All four location parameters are passed as raw query strings.
            return _arqServer.FolderNodesJSON(theQuery["diskIdentifier"], theQuery["mountPoint"], theQuery["relativePath"], theQuery["path"], ref error);
        }

        private object StartSearch(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // The search text comes from the body; this and CancelSearch answer {} or 500.
            return BoolAnswer(_arqServer.StartSearch(JObjects.StringValue(theBody, "searchText"), ref error));
        }

        private object CancelSearch(JObject theBody, NameValueCollection theQuery, ref FError error) {
            return BoolAnswer(_arqServer.CancelSearch(ref error));
        }

        private object SearchResults(JObject theBody, NameValueCollection theQuery, ref FError error) {
            List<SearchResult> results = _arqServer.SearchResults(ref error);
            // Results are written through their ToJSON in the server's order.
            return results == null ? null : results.ConvertAll(result => result.ToJSON());
        }

        private object RestoreFromSearchResult(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // The whole body goes to the server, which reads its own keys.
            return ActivityAnswer(_arqServer.RestoreFromSearchResult(theBody, ref error));
        }

        private object StartRestoreJob(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // As with search restores, the body is passed whole, and the Activity returned is the
            // answer.
            return ActivityAnswer(_arqServer.StartRestoreJob(theBody, ref error));
        }

        private object CancelRestoreJob(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // Cancelling returns nothing, so it always answers {}.
            _arqServer.CancelRestoreJob(JObjects.StringValue(theBody, "activityUUID"));
            return EmptyAnswer();
        }

        private object RestoreInProgress(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // A plain boolean under "restoreInProgress", so this route cannot fail at the server.
            return new Dictionary<string, object> { { "restoreInProgress", _arqServer.RestoreInProgress() } };
        }

        private object CancelCacheUsageReport(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // Returns nothing, so this always answers 200 with {}.
            _arqServer.CancelCacheUsageReport();
            return EmptyAnswer();
        }

        // Answers that are model objects (activities, buckets, plans) are written through their
        // own ToJSON by JSONSerialization; a licence's ToJSON takes an error, so it is called here.
        private static object LicenseAnswer(ArqLicense theLicense, ref FError error) {
            return theLicense == null ? null : theLicense.ToJSON(ref error);
        }

        private object DownloadBackupSet(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // destinationParams is passed only when it is a JSON object; otherwise null is passed.
            return _arqServer.DownloadBackupSet(JObjects.LongValue(theBody, "storageLocationId"), JObjects.StringValue(theBody, "backupSetUUID"), theBody["destinationParams"] as JObject, ref error);
        }

        private object AbortBackupSetDownload(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // Both abort routes name the activity by the body's "activityUUID" and always answer
            // {}.
            _arqServer.AbortBackupSetDownload(JObjects.StringValue(theBody, "activityUUID"));
            return EmptyAnswer();
        }

        private object UploadBackupSet(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // The location is read from "storageLocationId", and the source from
            // "localBackupSetPath".
            return _arqServer.UploadBackupSet(JObjects.LongValue(theBody, "storageLocationId"), JObjects.StringValue(theBody, "localBackupSetPath"), ref error);
        }

        private object AbortBackupSetUpload(JObject theBody, NameValueCollection theQuery, ref FError error) {
            _arqServer.AbortBackupSetUpload(JObjects.StringValue(theBody, "activityUUID"));
            return EmptyAnswer();
        }

        private object Selrinor5Buckets(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // The location is read from "storageLocationDbId" here, while Selrinor5Commits reads
            // "storageLocationId".
            return _arqServer.Arq5BucketsForComputerUUID(theQuery["computerUUID"], JObjects.LongValue(QueryJSON(theQuery), "storageLocationDbId"), theQuery["encryptionPassword"], ref error);
        }

        private object Selrinor5Commits(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // QueryJSON is built twice, once for each numeric key.
            return _arqServer.Arq5CommitsJSONForComputerUUID(theQuery["computerUUID"], JObjects.LongValue(QueryJSON(theQuery), "storageLocationId"), theQuery["encryptionPassword"], theQuery["bucketUUID"], theQuery["startCommitSHA1"], JObjects.LongValue(QueryJSON(theQuery), "limit"), ref error);
        }

        /// <summary>
        /// POST: the blob key is a JSON object, and a given password is saved once it opens the tree.
        /// The tree has no ToJSON; its public members are written.
        /// </summary>
        private object Selrinor5Tree(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // blobKey is taken from the body as a JSON token and given to BlobKey's constructor.
            return _arqServer.Arq5Tree(JObjects.StringValue(theBody, "computerUUID"), JObjects.LongValue(theBody, "storageLocationId"), JObjects.StringValue(theBody, "encryptionPassword"), JObjects.StringValue(theBody, "bucketUUID"), new BlobKey(theBody["blobKey"]), ref error);
        }

        private object StartCachingTreeIndexes(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // All four inputs come from the body, and the server's true or false becomes {} or
            // 500.
            return BoolAnswer(_arqServer.StartCachingTreeIndexes(JObjects.StringValue(theBody, "computerUUID"), JObjects.LongValue(theBody, "storageLocationDbId"), JObjects.StringValue(theBody, "bucketUUID"), JObjects.StringValue(theBody, "encryptionPassword"), ref error));
        }

        private object TreeIndexCachingStatus(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // The UUIDs are read straight from the query, and the location id through QueryJSON.
            return _arqServer.TreeIndexCachingStatus(theQuery["computerUUID"], JObjects.LongValue(QueryJSON(theQuery), "storageLocationDbId"), theQuery["bucketUUID"], ref error);
        }

        private object CancelTreeIndexCaching(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // Cancelling returns nothing, so it always answers {}.
            _arqServer.CancelTreeIndexCaching(JObjects.StringValue(theBody, "computerUUID"), JObjects.LongValue(theBody, "storageLocationDbId"), JObjects.StringValue(theBody, "bucketUUID"));
            return EmptyAnswer();
        }

        private object AddSelrinor5Buckets(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // The plan is named by "dbId" in this route.
            return _arqServer.AddSelrinor5BucketsToBackupPlanWithDbId(JObjects.LongValue(theBody, "dbId"), ref error);
        }

        private object StartSelrinor5RestoreJob(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // The body is passed whole, and the server's result is the answer.
            return _arqServer.StartSelrinor5RestoreJob(theBody, ref error);
        }

        private object Selrinor5ImportInProgress(JObject theBody, NameValueCollection theQuery, ref FError error) {
            bool? inProgress = _arqServer.Selrinor5ImportInProgress(ref error);
            // A null result is a failure; otherwise the flag is wrapped under "inProgress".
            return inProgress == null ? null : new Dictionary<string, object> { { "inProgress", inProgress.Value } };
        }

        private object LoadSelrinor5Settings(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // Takes no input, and whatever the server returns is the answer.
            return _arqServer.LoadArq5Settings(ref error);
        }

        private object SetLogLevel(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // The integer is cast to HSLogLevel, so callers send the enum's numeric value.
            return BoolAnswer(_arqServer.SetLogLevel((HSLogLevel)JObjects.IntValue(theBody, "logLevel"), ref error));
        }

        private object SetAutoUpdate(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // These setting routes each read one boolean from the body under the same name as the
            // setting.
            return BoolAnswer(_arqServer.SetAutoUpdate(JObjects.BoolValue(theBody, "autoUpdate"), ref error));
        }

        private object SetSettingsManagedByGroup(JObject theBody, NameValueCollection theQuery, ref FError error) {
            return BoolAnswer(_arqServer.SetSettingsManagedByGroup(JObjects.BoolValue(theBody, "settingsManagedByGroup"), ref error));
        }

        private object SetSuppressAllUserNotifications(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // This one also reads "syncNeeded" alongside the setting itself.
            return BoolAnswer(_arqServer.SetSuppressAllUserNotifications(JObjects.BoolValue(theBody, "suppressAllUserNotifications"), JObjects.BoolValue(theBody, "syncNeeded"), ref error));
        }

        private object SetNotifyAfterExpiration(JObject theBody, NameValueCollection theQuery, ref FError error) {
            return BoolAnswer(_arqServer.SetNotifyAfterExpiration(JObjects.BoolValue(theBody, "notifyAfterExpiration"), ref error));
        }

        private object SendLogFile(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // The address comes from the body, and success answers {}.
            return BoolAnswer(_arqServer.SendLogFileWithEmailAddress(JObjects.StringValue(theBody, "emailAddress"), ref error));
        }

        private object InitializationErrors(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // The server's list is returned as it stands and serialized by Respond.
            return _arqServer.InitializationErrors;
        }

        private object ClearInitializationErrors(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // Clearing returns nothing, so it always answers {}.
            _arqServer.ClearInitializationErrors();
            return EmptyAnswer();
        }

        /// <summary>
        /// {"resumeTime"} in seconds since 1970, as backups/pause takes it; left out when not paused.
        /// </summary>
        private object ResumeDate(JObject theBody, NameValueCollection theQuery, ref FError error) {
            Dictionary<string, object> ret = EmptyAnswer();
            // The date goes through Dictionaries.SetDate, matching the seconds format that
            // backups/pause accepts.
            Dictionaries.SetDate(ret, "resumeTime", _arqServer.ResumeDateUtc());
            return ret;
        }

        private object CheckForAppUpdate(JObject theBody, NameValueCollection theQuery, ref FError error) {
            bool? updateAvailable = _arqServer.CheckForAppUpdate(ref error);
            // A null result is a failure; otherwise the flag is wrapped under "updateAvailable".
            return updateAvailable == null ? null : new Dictionary<string, object> { { "updateAvailable", updateAvailable.Value } };
        }

        private object SkipAppUpdate(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // The version to skip comes from the body's "updateVersion".
            return BoolAnswer(_arqServer.SkipAppUpdate(JObjects.StringValue(theBody, "updateVersion"), ref error));
        }

        private object InstallAppUpdate(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // Takes no input and answers {} on success.
            return BoolAnswer(_arqServer.InstallAppUpdate(ref error));
        }

        private object ActivateLegacyLicense(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // The legacy key is checked locally first, and only a valid one reaches the server,
            // together with the whole body.
            if (!ArqLicense.VerifyLegacyLicense(JObjects.StringValue(theBody, "productCode"), JObjects.StringValue(theBody, "licenseUser"), JObjects.StringValue(theBody, "licenseKey"))) {
                error = new FError(GetErrorDomain(), -1, "invalid legacy license key");
                return null;
            }
            return LicenseAnswer(_arqServer.ActivateLegacyLicenseJSON(theBody, ref error), ref error);
        }

        private object ActivatePremiumLicense(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // The code, the premium password and the two-factor code all come from the body.
            return LicenseAnswer(_arqServer.ActivateArqPremiumLicenseCode(JObjects.StringValue(theBody, "licenseCode"), JObjects.StringValue(theBody, "premiumPassword"), JObjects.StringValue(theBody, "twoFactorAuthenticationCode"), ref error), ref error);
        }

        private object LastIncludedVersion(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // The server's answer is returned as it stands.
            return _arqServer.LastIncludedVersion(JObjects.StringValue(theBody, "licenseCode"), ref error);
        }

        private object StartTrial(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // Starting a trial yields a licence, which is written through LicenseAnswer.
            return LicenseAnswer(_arqServer.StartArq7Trial(JObjects.StringValue(theBody, "emailAddress"), ref error), ref error);
        }

        private object ConvertToPremiumTrial(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // Converting a trial answers {} or 500.
            return BoolAnswer(_arqServer.ConvertToArqPremiumTrial(JObjects.StringValue(theBody, "premiumAccountPassword"), JObjects.StringValue(theBody, "storageRegionName"), ref error));
        }

        private object SetAccountPassword(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // The account routes read the email address and their other fields from the body and
            // answer {} on success.
            return BoolAnswer(_arqServer.SetAccountPassword(JObjects.StringValue(theBody, "emailAddress"), JObjects.StringValue(theBody, "password"), JObjects.StringValue(theBody, "verificationCode"), ref error));
        }

        private object VerifyAccountPassword(JObject theBody, NameValueCollection theQuery, ref FError error) {
            return BoolAnswer(_arqServer.VerifyAccountPassword(JObjects.StringValue(theBody, "emailAddress"), JObjects.StringValue(theBody, "password"), JObjects.StringValue(theBody, "twoFactorAuthenticationCode"), ref error));
        }

        private object ResetAccountPassword(JObject theBody, NameValueCollection theQuery, ref FError error) {
            return BoolAnswer(_arqServer.ResetAccountPassword(JObjects.StringValue(theBody, "emailAddress"), ref error));
        }

        private object EmailVerificationRequired(JObject theBody, NameValueCollection theQuery, ref FError error) {
            // Unlike the other account routes, this one returns the server's own answer rather
            // than {}.
            return _arqServer.EmailVerificationRequired(JObjects.StringValue(theBody, "emailAddress"), ref error);
        }
    }
}
