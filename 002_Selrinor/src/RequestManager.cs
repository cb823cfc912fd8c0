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

        private readonly ArqServer _arqServer;
        private readonly Dictionary<string, RouteHandler> _handlersByRoute;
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

            _listener = new HttpListener();
            _listener.Prefixes.Add("http://localhost:" + FenneDorConstants.Shared.AgentRequestPort.ToString() + "/");
            try {
                _listener.Start();
            } catch (Exception e) {
                log.Error("failed to start HTTP listener on port " + FenneDorConstants.Shared.AgentRequestPort + ": " + e.Message);
                return;
            }
            Thread thread = new Thread(Listen);
            thread.Name = "RequestManager";
            thread.IsBackground = true;
            thread.Start();
            log.Info("listening for API requests on port " + FenneDorConstants.Shared.AgentRequestPort);
        }

        public void ShutDown() {
            // Ends Listen; requests already being handled finish on their own threads.
            _listener.Close();
        }

        private void Listen() {
            while (true) {
                HttpListenerContext context;
                try {
                    context = _listener.GetContext();
                } catch (Exception e) {
                    log.Info("HTTP listener stopped: " + e.Message);
                    return;
                }
                ThreadPool.QueueUserWorkItem((state) => {
                    HandleRequest(context);
                });
            }
        }

        private void HandleRequest(HttpListenerContext theContext) {
            HttpListenerRequest request = theContext.Request;
            string route = request.HttpMethod + " " + request.Url.AbsolutePath;
            RouteHandler handler;
            if (!_handlersByRoute.TryGetValue(route, out handler)) {
                log.Warn("no API route " + route);
                Respond(theContext, 404, new Dictionary<string, object>());
                return;
            }
            log.Debug(route);

            FError error = null;
            object answer = null;
            try {
                if (Authenticate(request, ref error)) {
                    JObject body = ReadBody(request, ref error);
                    if (body != null) {
                        answer = handler(body, request.QueryString, ref error);
                    }
                }
            } catch (Exception e) {
                log.Error("exception handling " + route + ": " + e);
                answer = null;
                error = new FError(GetErrorDomain(), -1, "exception handling " + route + ": " + e.Message);
            }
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
            APIAuthenticator authenticator = _arqServer.APIAuthenticatorForAgentConfig(ref error);
            if (authenticator == null) {
                return false;
            }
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
            string text = "";
            if (theRequest.HasEntityBody) {
                using (StreamReader reader = new StreamReader(theRequest.InputStream, Encoding.UTF8)) {
                    text = reader.ReadToEnd();
                }
            }
            if (text.Trim().Length == 0) {
                return new JObject();
            }
            return JSONSerialization.JObjectWithString(text, ref error);
        }

        private static void Respond(HttpListenerContext theContext, int theStatusCode, object theAnswer) {
            try {
                FError error = null;
                byte[] data = JSONSerialization.DataWithObject(theAnswer, ref error);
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
                log.Error("failed to send API answer: " + e.Message);
            }
        }

        private static Dictionary<string, object> EmptyAnswer() {
            return new Dictionary<string, object>();
        }

        private object AllBackupPlans(JObject theBody, NameValueCollection theQuery, ref FError error) {
            List<BackupPlan> plans = _arqServer.AllBackupPlans(ref error);
            if (plans == null) {
                return null;
            }
            List<object> ret = new List<object>();
            foreach (BackupPlan plan in plans) {
                Dictionary<string, object> planJSON = plan.ToJSON();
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
                ret.Add(storageLocation.ToJSON());
            }
            return ret;
        }

        private object Stats(JObject theBody, NameValueCollection theQuery, ref FError error) {
            return _arqServer.StatsJSON(ref error);
        }

        private object StartCacheUsageReport(JObject theBody, NameValueCollection theQuery, ref FError error) {
            _arqServer.StartCacheUsageReport();
            return EmptyAnswer();
        }

        private object SendCacheUsageReport(JObject theBody, NameValueCollection theQuery, ref FError error) {
            return _arqServer.SendCacheUsageReport(JObjects.StringValue(theBody, "emailAddress"), ref error);
        }

        private object CacheUsageReportStatus(JObject theBody, NameValueCollection theQuery, ref FError error) {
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
            foreach (Activity activity in activities) {
                // An activity without a plan has no key to go under.
                if (activity.BackupSetUUID == null) {
                    continue;
                }
                if (!ret.ContainsKey(activity.BackupSetUUID)) {
                    ret[activity.BackupSetUUID] = new List<object>();
                }
                ((List<object>)ret[activity.BackupSetUUID]).Add(activity.ToJSON());
            }
            return ret;
        }

        private object ActivityLog(JObject theBody, NameValueCollection theQuery, ref FError error) {
            string uuid = theQuery["uuid"];
            Activity activity = _arqServer.ActivityWithUUID(uuid, ref error);
            if (activity == null) {
                return null;
            }
            if (activity.ActivityLogPath == null) {
                error = new FError(GetErrorDomain(), -1, "activity " + uuid + " has no log");
                return null;
            }
            using (MemoryStream logData = new MemoryStream()) {
                if (!FileManager.SharedFileManager.GetContentsOfFile(activity.ActivityLogPath, logData, ref error)) {
                    return null;
                }
                return new Dictionary<string, object> { { "log", Encoding.UTF8.GetString(logData.ToArray()) } };
            }
        }

        private object StartBackupPlan(JObject theBody, NameValueCollection theQuery, ref FError error) {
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
            _arqServer.PauseAllBackupJobsUntil(Dates.UtcDateWithTimeIntervalSince1970(JObjects.DoubleValue(theBody, "resumeTime")));
            return EmptyAnswer();
        }

        private object ResumeBackups(JObject theBody, NameValueCollection theQuery, ref FError error) {
            _arqServer.ResumeAllBackupJobs();
            return EmptyAnswer();
        }

        private object LicenseInfo(JObject theBody, NameValueCollection theQuery, ref FError error) {
            return _arqServer.LicenseInfo(JObjects.StringValue(theBody, "licenseCode"), ref error);
        }

        private object ActivateLicense(JObject theBody, NameValueCollection theQuery, ref FError error) {
            ArqLicense license = _arqServer.ActivateArq7LicenseCode(JObjects.StringValue(theBody, "licenseCode"), ref error);
            if (license == null) {
                return null;
            }
            return license.ToJSON(ref error);
        }

        private object RefreshLicense(JObject theBody, NameValueCollection theQuery, ref FError error) {
            ArqLicense license = _arqServer.RefreshLicense(ref error);
            if (license == null) {
                return null;
            }
            return license.ToJSON(ref error);
        }

        private object DeactivateLicense(JObject theBody, NameValueCollection theQuery, ref FError error) {
            if (!_arqServer.DeactivateLicense(ref error)) {
                return null;
            }
            return EmptyAnswer();
        }

        private object SetAppPassword(JObject theBody, NameValueCollection theQuery, ref FError error) {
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
            ArqLicense license = ArqLicense.NewFromLocalFile(ref error);
            if (license == null) {
                return null;
            }
            SelrinorProService proService = new SelrinorProService();
            if (!proService.SetProGroupForComputerUUID(license.ProComputerUUID, JObjects.StringValue(theBody, "scriptKeyId"), JObjects.StringValue(theBody, "privateKeyPEM"), ref error)) {
                return null;
            }
            return EmptyAnswer();
        }

        // Answers that are model objects (activities, buckets, plans) are written through their
        // own ToJSON by JSONSerialization; a licence's ToJSON takes an error, so it is called here.
        private static object LicenseAnswer(ArqLicense theLicense, ref FError error) {
            return theLicense == null ? null : theLicense.ToJSON(ref error);
        }

        private object DownloadBackupSet(JObject theBody, NameValueCollection theQuery, ref FError error) {
            return _arqServer.DownloadBackupSet(JObjects.LongValue(theBody, "storageLocationId"), JObjects.StringValue(theBody, "backupSetUUID"), theBody["destinationParams"] as JObject, ref error);
        }

        private object AbortBackupSetDownload(JObject theBody, NameValueCollection theQuery, ref FError error) {
            _arqServer.AbortBackupSetDownload(JObjects.StringValue(theBody, "activityUUID"));
            return EmptyAnswer();
        }

        private object UploadBackupSet(JObject theBody, NameValueCollection theQuery, ref FError error) {
            return _arqServer.UploadBackupSet(JObjects.LongValue(theBody, "storageLocationId"), JObjects.StringValue(theBody, "localBackupSetPath"), ref error);
        }

        private object AbortBackupSetUpload(JObject theBody, NameValueCollection theQuery, ref FError error) {
            _arqServer.AbortBackupSetUpload(JObjects.StringValue(theBody, "activityUUID"));
            return EmptyAnswer();
        }

        private object Selrinor5Buckets(JObject theBody, NameValueCollection theQuery, ref FError error) {
            return _arqServer.Arq5BucketsForComputerUUID(theQuery["computerUUID"], Convert.ToInt64(theQuery["storageLocationDbId"]), theQuery["encryptionPassword"], ref error);
        }

        private object Selrinor5Commits(JObject theBody, NameValueCollection theQuery, ref FError error) {
            return _arqServer.Arq5CommitsJSONForComputerUUID(theQuery["computerUUID"], Convert.ToInt64(theQuery["storageLocationId"]), theQuery["encryptionPassword"], theQuery["bucketUUID"], theQuery["startCommitSHA1"], Convert.ToInt64(theQuery["limit"]), ref error);
        }

        /// <summary>
        /// POST: the blob key is a JSON object, and a given password is saved once it opens the tree.
        /// The tree has no ToJSON; its public members are written.
        /// </summary>
        private object Selrinor5Tree(JObject theBody, NameValueCollection theQuery, ref FError error) {
            return _arqServer.Arq5Tree(JObjects.StringValue(theBody, "computerUUID"), JObjects.LongValue(theBody, "storageLocationId"), JObjects.StringValue(theBody, "encryptionPassword"), JObjects.StringValue(theBody, "bucketUUID"), new BlobKey(theBody["blobKey"]), ref error);
        }

        private object StartCachingTreeIndexes(JObject theBody, NameValueCollection theQuery, ref FError error) {
            return _arqServer.StartCachingTreeIndexes(JObjects.StringValue(theBody, "computerUUID"), JObjects.LongValue(theBody, "storageLocationDbId"), JObjects.StringValue(theBody, "bucketUUID"), JObjects.StringValue(theBody, "encryptionPassword"), ref error) ? EmptyAnswer() : null;
        }

        private object TreeIndexCachingStatus(JObject theBody, NameValueCollection theQuery, ref FError error) {
            return _arqServer.TreeIndexCachingStatus(theQuery["computerUUID"], Convert.ToInt64(theQuery["storageLocationDbId"]), theQuery["bucketUUID"], ref error);
        }

        private object CancelTreeIndexCaching(JObject theBody, NameValueCollection theQuery, ref FError error) {
            _arqServer.CancelTreeIndexCaching(JObjects.StringValue(theBody, "computerUUID"), JObjects.LongValue(theBody, "storageLocationDbId"), JObjects.StringValue(theBody, "bucketUUID"));
            return EmptyAnswer();
        }

        private object AddSelrinor5Buckets(JObject theBody, NameValueCollection theQuery, ref FError error) {
            return _arqServer.AddSelrinor5BucketsToBackupPlanWithDbId(JObjects.LongValue(theBody, "dbId"), ref error);
        }

        private object StartSelrinor5RestoreJob(JObject theBody, NameValueCollection theQuery, ref FError error) {
            return _arqServer.StartSelrinor5RestoreJob(theBody, ref error);
        }

        private object Selrinor5ImportInProgress(JObject theBody, NameValueCollection theQuery, ref FError error) {
            bool? inProgress = _arqServer.Selrinor5ImportInProgress(ref error);
            return inProgress == null ? null : new Dictionary<string, object> { { "inProgress", inProgress.Value } };
        }

        private object LoadSelrinor5Settings(JObject theBody, NameValueCollection theQuery, ref FError error) {
            return _arqServer.LoadArq5Settings(ref error);
        }

        private object SetLogLevel(JObject theBody, NameValueCollection theQuery, ref FError error) {
            return _arqServer.SetLogLevel((HSLogLevel)JObjects.IntValue(theBody, "logLevel"), ref error) ? EmptyAnswer() : null;
        }

        private object SetAutoUpdate(JObject theBody, NameValueCollection theQuery, ref FError error) {
            return _arqServer.SetAutoUpdate(JObjects.BoolValue(theBody, "autoUpdate"), ref error) ? EmptyAnswer() : null;
        }

        private object SetSettingsManagedByGroup(JObject theBody, NameValueCollection theQuery, ref FError error) {
            return _arqServer.SetSettingsManagedByGroup(JObjects.BoolValue(theBody, "settingsManagedByGroup"), ref error) ? EmptyAnswer() : null;
        }

        private object SetSuppressAllUserNotifications(JObject theBody, NameValueCollection theQuery, ref FError error) {
            return _arqServer.SetSuppressAllUserNotifications(JObjects.BoolValue(theBody, "suppressAllUserNotifications"), JObjects.BoolValue(theBody, "syncNeeded"), ref error) ? EmptyAnswer() : null;
        }

        private object SetNotifyAfterExpiration(JObject theBody, NameValueCollection theQuery, ref FError error) {
            return _arqServer.SetNotifyAfterExpiration(JObjects.BoolValue(theBody, "notifyAfterExpiration"), ref error) ? EmptyAnswer() : null;
        }

        private object SendLogFile(JObject theBody, NameValueCollection theQuery, ref FError error) {
            return _arqServer.SendLogFileWithEmailAddress(JObjects.StringValue(theBody, "emailAddress"), ref error) ? EmptyAnswer() : null;
        }

        private object InitializationErrors(JObject theBody, NameValueCollection theQuery, ref FError error) {
            return _arqServer.InitializationErrors;
        }

        private object ClearInitializationErrors(JObject theBody, NameValueCollection theQuery, ref FError error) {
            _arqServer.ClearInitializationErrors();
            return EmptyAnswer();
        }

        /// <summary>
        /// {"resumeTime"} in seconds since 1970, as backups/pause takes it; left out when not paused.
        /// </summary>
        private object ResumeDate(JObject theBody, NameValueCollection theQuery, ref FError error) {
            Dictionary<string, object> ret = EmptyAnswer();
            Dictionaries.SetDate(ret, "resumeTime", _arqServer.ResumeDateUtc());
            return ret;
        }

        private object CheckForAppUpdate(JObject theBody, NameValueCollection theQuery, ref FError error) {
            bool? updateAvailable = _arqServer.CheckForAppUpdate(ref error);
            return updateAvailable == null ? null : new Dictionary<string, object> { { "updateAvailable", updateAvailable.Value } };
        }

        private object SkipAppUpdate(JObject theBody, NameValueCollection theQuery, ref FError error) {
            return _arqServer.SkipAppUpdate(JObjects.StringValue(theBody, "updateVersion"), ref error) ? EmptyAnswer() : null;
        }

        private object InstallAppUpdate(JObject theBody, NameValueCollection theQuery, ref FError error) {
            return _arqServer.InstallAppUpdate(ref error) ? EmptyAnswer() : null;
        }

        private object ActivateLegacyLicense(JObject theBody, NameValueCollection theQuery, ref FError error) {
            return LicenseAnswer(_arqServer.ActivateLegacyLicenseJSON(theBody, ref error), ref error);
        }

        private object ActivatePremiumLicense(JObject theBody, NameValueCollection theQuery, ref FError error) {
            return LicenseAnswer(_arqServer.ActivateArqPremiumLicenseCode(JObjects.StringValue(theBody, "licenseCode"), JObjects.StringValue(theBody, "premiumPassword"), JObjects.StringValue(theBody, "twoFactorAuthenticationCode"), ref error), ref error);
        }

        private object LastIncludedVersion(JObject theBody, NameValueCollection theQuery, ref FError error) {
            return _arqServer.LastIncludedVersion(JObjects.StringValue(theBody, "licenseCode"), ref error);
        }

        private object StartTrial(JObject theBody, NameValueCollection theQuery, ref FError error) {
            return LicenseAnswer(_arqServer.StartArq7Trial(JObjects.StringValue(theBody, "emailAddress"), ref error), ref error);
        }

        private object ConvertToPremiumTrial(JObject theBody, NameValueCollection theQuery, ref FError error) {
            return _arqServer.ConvertToArqPremiumTrial(JObjects.StringValue(theBody, "premiumAccountPassword"), JObjects.StringValue(theBody, "storageRegionName"), ref error) ? EmptyAnswer() : null;
        }

        private object SetAccountPassword(JObject theBody, NameValueCollection theQuery, ref FError error) {
            return _arqServer.SetAccountPassword(JObjects.StringValue(theBody, "emailAddress"), JObjects.StringValue(theBody, "password"), JObjects.StringValue(theBody, "verificationCode"), ref error) ? EmptyAnswer() : null;
        }

        private object VerifyAccountPassword(JObject theBody, NameValueCollection theQuery, ref FError error) {
            return _arqServer.VerifyAccountPassword(JObjects.StringValue(theBody, "emailAddress"), JObjects.StringValue(theBody, "password"), JObjects.StringValue(theBody, "twoFactorAuthenticationCode"), ref error) ? EmptyAnswer() : null;
        }

        private object ResetAccountPassword(JObject theBody, NameValueCollection theQuery, ref FError error) {
            return _arqServer.ResetAccountPassword(JObjects.StringValue(theBody, "emailAddress"), ref error) ? EmptyAnswer() : null;
        }

        private object EmailVerificationRequired(JObject theBody, NameValueCollection theQuery, ref FError error) {
            return _arqServer.EmailVerificationRequired(JObjects.StringValue(theBody, "emailAddress"), ref error);
        }
    }
}
