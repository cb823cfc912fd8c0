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
    }
}
