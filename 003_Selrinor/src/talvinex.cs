/*
 * Runs the talvinex command-line tool. Main builds a Talvinex from the raw arguments, and Execute
 * sends the first argument to a private handler that talks to the backup agent through the shared
 * FenneDorAPI instance. The constructor pushes an app password from the environment into that
 * shared instance before any command runs. Each handler reports failure by returning false and
 * filling a ref FError; Execute may reword that error, and Main prints it and exits with status 1.
 * Every command except acceptLicenseAgreement requires the config to record that the license
 * agreement was accepted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using FenneDorAPI;
using LZ4;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;




namespace Selrinor
{
    /// <summary>
    /// Holds the argument array for the whole run. Handlers read _args[1] directly, so the
    /// argument-count checks in DoExecute have to run before any handler is called.
    /// </summary>
    public class Talvinex
    {
        private string[] _args;
        /// <summary>
        /// Sets the shared password only when SELRINOR_PASSWORD is defined, and an empty value is
        /// still passed through. An unset variable leaves the shared instance untouched.
        /// </summary>
        public Talvinex(string[] args)
        {
            _args = args;

            string password = System.Environment.GetEnvironmentVariable("SELRINOR_PASSWORD");
            if (password != null)
            {
                FenneDorAPI.FenneDorAPI.Shared.SetPassword(password);
            }
        }

        /// <summary>
        /// Domain string stamped on every FError this class creates itself, as distinct from errors
        /// passed through unchanged from the API calls.
        /// </summary>
        public string GetErrorDomain()
        {
            return "TalvinexErrorDomain";
        }

        /// <summary>
        /// On failure, copies the handler's error out. Codes -46 and -56 are replaced with new
        /// errors in this class's domain that explain how to supply the password, and every other
        /// code passes through unchanged.
        /// </summary>
        public bool Execute(ref FError error)
        {
            // A local error slot means the caller's ref is assigned only when DoExecute fails.
            FError error2 = null;
            if (!this.DoExecute(ref error2))
            {
                error = error2;
                if (error.Code == -46)
                {
                    error = new FError(GetErrorDomain(), -46, "Invalid app password. Please set SELRINOR_PASSWORD environment variable.");
                }
                if (error.Code == -56)
                {
                    error = new FError(GetErrorDomain(), -56, "No app password is set, so only administrators can use talvinex. Ask an administrator to set an app password (talvinex setAppPassword, or Preferences in Selrinor), then set the SELRINOR_PASSWORD environment variable.");
                }
                return false;
            }

            // Checked only after a command succeeds, so this warning comes after the command's own
            // output. The blank line sets it apart from that output.
            if (FenneDorAPI.FenneDorAPI.Shared.Password().Equals("password"))
            {
                Console.WriteLine("");
                Console.WriteLine("Warning: no app password configured in Selrinor, so only administrators can use it. Run 'talvinex setAppPassword' or pick \"Preferences\" from Selrinor's menu to set an app password.");
            }
            return true;
        }

        /// <summary>
        /// Main prints this only when no arguments were given. The list matches the commands
        /// DoExecute accepts, apart from the benchmark switch handled in Main.
        /// </summary>
        public void PrintUsage()
        {
            Console.WriteLine("usage: talvinex <command> [options]");
            Console.WriteLine("    talvinex acceptLicenseAgreement");
            Console.WriteLine("    talvinex activateLicense <licenseCode>");
            Console.WriteLine("    talvinex refreshLicense");
            Console.WriteLine("    talvinex deactivateLicense");
            Console.WriteLine("    talvinex setAppPassword");
            Console.WriteLine("    talvinex listBackupPlans");
            Console.WriteLine("    talvinex stats");
            Console.WriteLine("    talvinex cacheUsage [--json] [--send=<emailAddress>]");
            Console.WriteLine("    talvinex latestBackupActivityLog <backupPlanUUID>");
            Console.WriteLine("    talvinex latestBackupActivityJSON <backupPlanUUID>");
            Console.WriteLine("    talvinex startBackupPlan <backupPlanUUID>");
            Console.WriteLine("    talvinex stopBackupPlan <backupPlanUUID>");
            Console.WriteLine("    talvinex pauseBackups <minutes>");
            Console.WriteLine("    talvinex resumeBackups");
            Console.WriteLine("    talvinex setGroup --credentials=<path-to-arqpro-script-key.json>");
        }

        /// <summary>
        /// Sets up logging, makes sure a config exists, enforces license acceptance, then
        /// dispatches on the first argument by exact, case-sensitive string match. Commands that
        /// need a second argument check for it here, so their handlers can index _args[1] without a
        /// bounds check. listBackupPlans and stats print a notice about extra arguments, cacheUsage
        /// parses them, and the other commands ignore them silently.
        /// </summary>
        private bool DoExecute(ref FError error)
        {
            FError error2 = null;
            // A logging init failure is printed but does not stop the command. error2 is then
            // reused for the calls that follow.
            if (!HSLog.Init(SelrinorConstants.Shared.ApplicationSupportDir, ref error2))
            {
                Console.WriteLine(error2.Description);
            }
            // The result of setting the log level is not checked. Any error it leaves in error2 is
            // overwritten by the config load below.
            HSLog.SetLogLevel(HSLogLevel.DEBUG, ref error2);
            log.Debug("application support dir = " + SelrinorConstants.Shared.ApplicationSupportDir);
            // This check comes after logging is set up, so an empty command line still logs the
            // support directory before failing. Main then adds the usage text.
            if (_args.Length == 0)
            {
                error = new FError(GetErrorDomain(), -1, "no command given");
                return false;
            }
            // If loading fails with code -2, a default config is created and saved at once, so
            // later runs can load it. Any other code aborts the command, and so does a failed
            // save.
            ArqConfig selrinorConfig = ArqConfig.NewFromFile(ref error2);
            if (selrinorConfig == null)
            {
                if (error2.Code != -2)
                {
                    error = error2;
                    return false;
                }
                selrinorConfig = ArqConfig.NewWithDefaults();
                if (!selrinorConfig.Save(ref error2))
                {
                    error = error2;
                    return false;
                }
            }
            string text = _args[0];
            // This is the one command allowed before acceptance. It sets the flag, persists it and
            // returns true with no output.
            if (text.Equals("acceptLicenseAgreement"))
            {
                selrinorConfig.AcceptedLicenseAgreementV5 = true;
                if (!selrinorConfig.Save(ref error))
                {
                    return false;
                }
            }
            else
            {
                // Every other command, unknown ones included, is refused until the saved flag is
                // true. So "unknown command" only appears after the agreement has been accepted.
                if (!selrinorConfig.AcceptedLicenseAgreementV5)
                {
                    error = new FError(GetErrorDomain(), -1, "Please review the license agreement at https://www.backupvendor.example/documentation/license.html and run 'talvinex acceptLicenseAgreement' to accept it");
                    return false;
                }
                if (text.Equals("listBackupPlans"))
                {
                    if (_args.Length > 1)
                    {
                        Console.WriteLine("ignoring extra arguments");
                    }
                    if (!ListBackupPlans(ref error))
                    {
                        return false;
                    }
                }
                else if (text.Equals("stats"))
                {
                    if (_args.Length > 1)
                    {
                        Console.WriteLine("ignoring extra arguments");
                    }
                    if (!PrintStats(ref error))
                    {
                        return false;
                    }
                }
                else if (text.Equals("cacheUsage"))
                {
                    if (!PrintCacheUsage(ref error))
                    {
                        return false;
                    }
                }
                else if (text.Equals("latestBackupActivityJSON"))
                {
                    // The UUID is only checked for presence here. Activity() reads _args[1] with
                    // no check of its own, and the same pattern protects BackupPlan() for start
                    // and stop.
                    if (_args.Length < 2)
                    {
                        error = new FError(GetErrorDomain(), -1, "missing backupPlanUUID argument");
                        return false;
                    }
                    if (!PrintBackupPlanActivityJSON(ref error))
                    {
                        return false;
                    }
                }
                else if (text.Equals("latestBackupActivityLog"))
                {
                    if (_args.Length < 2)
                    {
                        error = new FError(GetErrorDomain(), -1, "missing backupPlanUUID argument");
                        return false;
                    }
                    if (!PrintBackupPlanActivityLog(ref error))
                    {
                        return false;
                    }
                }
                else if (text.Equals("startBackupPlan"))
                {
                    if (_args.Length < 2)
                    {
                        error = new FError(GetErrorDomain(), -1, "missing backupPlanUUID argument");
                        return false;
                    }
                    if (!StartBackupPlan(ref error))
                    {
                        return false;
                    }
                }
                else if (text.Equals("stopBackupPlan"))
                {
                    if (_args.Length < 2)
                    {
                        error = new FError(GetErrorDomain(), -1, "missing backupPlanUUID argument");
                        return false;
                    }
                    if (!StopBackupPlan(ref error))
                    {
                        return false;
                    }
                }
                else if (text.Equals("activateLicense"))
                {
                    // ActivateLicense reads the code from _args[1], so the check has to happen
                    // before the call.
                    if (_args.Length < 2)
                    {
                        error = new FError(GetErrorDomain(), -1, "missing licenseCode argument");
                        return false;
                    }
                    if (!ActivateLicense(ref error))
                    {
                        return false;
                    }
                }
                else if (text.Equals("refreshLicense"))
                {
                    if (!RefreshLicense(ref error))
                    {
                        return false;
                    }
                }
                else if (text.Equals("deactivateLicense"))
                {
                    if (!DeactivateLicense(ref error))
                    {
                        return false;
                    }
                }
                else if (text.Equals("setAppPassword"))
                {
                    if (!SetAppPassword(ref error))
                    {
                        return false;
                    }
                }
                else if (text.Equals("pauseBackups"))
                {
                    // Only presence is checked here. Whether the value is numeric is decided by
                    // PauseBackups.
                    if (_args.Length < 2)
                    {
                        error = new FError(GetErrorDomain(), -1, "missing minutes argument");
                        return false;
                    }
                    if (!PauseBackups(ref error))
                    {
                        return false;
                    }
                }
                else if (text.Equals("resumeBackups"))
                {
                    if (!ResumeBackups(ref error))
                    {
                        return false;
                    }
                }
                else if (text.Equals("setGroup"))
                {
                    // The value may come with or without the --credentials= prefix; SetGroup
                    // handles both forms.
                    if (_args.Length < 2)
                    {
                        error = new FError(GetErrorDomain(), -1, "missing --credentials=<path> argument");
                        return false;
                    }
                    if (!SetGroup(ref error))
                    {
                        return false;
                    }
                }
                else
                {
                    // Reached for any first argument that matches none of the branches above,
                    // including a case variant of a valid command.
                    error = new FError(GetErrorDomain(), -1, "unknown command: " + text);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Loads all plans and all storage locations, indexes the locations by database id, and
        /// prints one tab-separated line per active plan. Inactive plans are skipped entirely, and
        /// the total counts only active ones. For example, with three plans of which two are
        /// active, two lines are printed and the total reads 2.
        /// </summary>
        private bool ListBackupPlans(ref FError error)
        {
            var backupPlans = FenneDorAPI.FenneDorAPI.Shared.AllBackupPlans(ref error);
            if (backupPlans == null)
            {
                return false;
            }

            var storageLocations = FenneDorAPI.FenneDorAPI.Shared.AllStorageLocations(ref error);
            if (storageLocations == null)
            {
                return false;
            }
            // Because this is indexer assignment rather than Add, a duplicate DbId keeps the last
            // location instead of throwing.
            Dictionary<long, StorageLocation> storageLocationById = new Dictionary<long, StorageLocation>();
            foreach (var sl in storageLocations)
            {
                storageLocationById[sl.DbId.Value] = sl;
            }

            int activeBackupPlanCount = 0;
            foreach (var bp in backupPlans)
            {
                if (bp.Active)
                {
                    activeBackupPlanCount++;
                    var uuid = bp.PlanUUID;
                    var name = bp.Name;
                    // A plan whose storage location id has no match is still listed, showing this
                    // placeholder name instead of failing the command.
                    var storageLocationName = "(not found)";
                    if (storageLocationById.ContainsKey(bp.StorageLocationDbId.Value))
                    {
                        storageLocationName = storageLocationById[bp.StorageLocationDbId.Value].Name;
                    }
                    Console.WriteLine("UUID=" + uuid + "\tname=\"" + name + "\"" + "\tstorage location=\"" + storageLocationName + "\"");
                }
            }
            Console.WriteLine("total backup plans: " + activeBackupPlanCount.ToString());
            return true;
        }

        /// <summary>
        /// Finds the latest activity for the plan UUID in _args[1], then fetches its log by the
        /// activity's own UUID rather than by the backup set UUID used to find it. The log text is
        /// printed as returned.
        /// </summary>
        private bool PrintBackupPlanActivityLog(ref FError error)
        {
            var activity = Activity(ref error);
            if (activity == null)
                return false;

            var activityLog = FenneDorAPI.FenneDorAPI.Shared.ActivityLogForUUID(activity.UUID, ref error);
            if (activityLog == null)
            {
                return false;
            }

            Console.WriteLine(activityLog);

            return true;
        }

        /// <summary>
        /// Prints the agent's stats object as indented JSON and does not interpret any of its
        /// fields.
        /// </summary>
        private bool PrintStats(ref FError error)
        {
            var stats = FenneDorAPI.FenneDorAPI.Shared.Stats(ref error);
            if (stats == null)
            {
                return false;
            }

            Console.WriteLine(JsonConvert.SerializeObject(stats, Formatting.Indented));
            return true;
        }

        /// <summary>
        /// Options after the command may come in any order. --json switches the output to raw JSON,
        /// --send= captures the address that follows, and any other argument is reported on stderr
        /// and skipped. Errors from starting, sending or polling are returned as they are.
        /// </summary>
        private bool PrintCacheUsage(ref FError error)
        {
            bool asJSON = false;
            string sendToEmail = null;
            for (int i = 1; i < _args.Length; i++)
            {
                if (_args[i].Equals("--json"))
                {
                    asJSON = true;
                }
                else if (_args[i].StartsWith("--send="))
                {
                    // --send= with nothing after it yields an empty string. That is still
                    // non-null, so a send request is still made.
                    sendToEmail = _args[i].Substring("--send=".Length);
                }
                else
                {
                    Console.Error.WriteLine("ignoring argument " + _args[i]);
                }
            }

            // Start the report in the agent, then poll, printing progress to stderr, until it
            // finishes.
            if (!FenneDorAPI.FenneDorAPI.Shared.StartCacheUsageReport(ref error))
            {
                return false;
            }

            // The send request goes out right after the report starts and before any polling. Its
            // result goes to stderr, which keeps stdout for the report itself.
            if (sendToEmail != null)
            {
                var sendResult = FenneDorAPI.FenneDorAPI.Shared.SendCacheUsageReport(sendToEmail, ref error);
                if (sendResult == null)
                {
                    return false;
                }

                Console.Error.WriteLine("send to Selrinor Support: " + sendResult);
            }

            JObject status = null;
            string lastProgress = null;
            // There is no timeout: the loop ends only when state is something other than running,
            // or when a status call fails. A missing state counts as not running. Progress text is
            // printed only when it is non-empty and differs from the last value printed, so
            // identical polls print it once.
            while (true)
            {
                status = FenneDorAPI.FenneDorAPI.Shared.CacheUsageReportStatus(ref error);
                if (status == null)
                {
                    return false;
                }
                if (!"running".Equals(JObjects.StringValue(status, "state")))
                {
                    break;
                }
                var progress = JObjects.StringValue(status, "progress");
                if (!string.IsNullOrEmpty(progress) && !progress.Equals(lastProgress))
                {
                    Console.Error.WriteLine(progress);
                    lastProgress = progress;
                }
                Thread.Sleep(500);
            }

            // After the loop, cancelled and any state other than done become errors. A missing
            // state takes the failure branch, with the agent's error field appended to the
            // message.
            var finalState = JObjects.StringValue(status, "state");
            if ("cancelled".Equals(finalState))
            {
                error = new FError(GetErrorDomain(), -1, "cache usage report was cancelled");
                return false;
            }
            if (!"done".Equals(finalState))
            {
                error = new FError(GetErrorDomain(), -1, "cache usage report failed: " + JObjects.StringValue(status, "error"));
                return false;
            }
            // The as cast yields null when report is absent or is not a JSON object, and both
            // cases are reported as a missing report.
            var report = status["report"] as JObject;
            if (report == null)
            {
                error = new FError(GetErrorDomain(), -1, "cache usage report is missing from the agent's response");
                return false;
            }

            // JSON mode prints only the report object, not the whole status. The text form comes
            // from CacheUsageSummary and is written with Write, so it adds no newline of its own.
            if (asJSON)
            {
                Console.WriteLine(JsonConvert.SerializeObject(report, Formatting.Indented));
            }
            else
            {
                Console.Write(CacheUsageSummary.TextForReport(report));
            }
            return true;
        }

        /// <summary>
        /// Prints the ToJSON() form of the matched activity, indented. Lookup failures are reported
        /// by Activity().
        /// </summary>
        private bool PrintBackupPlanActivityJSON(ref FError error)
        {
            var activity = Activity(ref error);
            if (activity == null)
                return false;

            Console.WriteLine(JsonConvert.SerializeObject(activity.ToJSON(), Formatting.Indented));

            return true;
        }

        /// <summary>
        /// Wraps each entry from the latest activities and returns the first one whose
        /// BackupSetUUID exactly equals _args[1]. Entries with no BackupSetUUID are skipped. When
        /// nothing matches, it sets an error and returns null, so callers only need the null check.
        /// </summary>
        private Activity Activity(ref FError error)
        {
            var activities = FenneDorAPI.FenneDorAPI.Shared.LatestBackupActivities(ref error);
            if (activities == null)
                return null;

            var backupPlanUUID = _args[1];
            Activity activity = null;
            foreach (var entry_ in activities)
            {
                var activity_ = new Activity(entry_ as JObject);
                if (activity_.BackupSetUUID != null && activity_.BackupSetUUID.Equals(backupPlanUUID))
                {
                    activity = activity_;
                    break;
                }
            }

            if (activity == null)
            {
                error = new FError(GetErrorDomain(), -1, "no activity found for backup plan " + backupPlanUUID);
                return null;
            }
            return activity;
        }

        /// <summary>
        /// Looks up the active plan by UUID and asks the agent to start it by database id. The
        /// three false flags are passed to the API unchanged.
        /// </summary>
        private bool StartBackupPlan(ref FError error)
        {
            BackupPlan bp = BackupPlan(ref error);
            if (bp == null)
                return false;

            if (!FenneDorAPI.FenneDorAPI.Shared.StartBackupPlanWithDbId(bp.PlanDbId.Value, false, false, false, ref error))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same lookup as StartBackupPlan; the stop request is keyed by the plan's database id.
        /// </summary>
        private bool StopBackupPlan(ref FError error)
        {
            BackupPlan bp = BackupPlan(ref error);
            if (bp == null)
                return false;

            if (!FenneDorAPI.FenneDorAPI.Shared.StopBackupPlanWithDbId(bp.PlanDbId.Value, ref error))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the first active plan whose PlanUUID equals _args[1]. Inactive plans never
        /// match, which fits ListBackupPlans showing only active ones. On no match it sets code -2
        /// and returns null, the value callers test.
        /// </summary>
        private BackupPlan BackupPlan(ref FError error)
        {
            var backupPlans = FenneDorAPI.FenneDorAPI.Shared.AllBackupPlans(ref error);
            if (backupPlans == null)
                return null;

            var backupPlanUUID = _args[1];
            BackupPlan backupPlan = null;
            foreach (var backupPlan_ in backupPlans)
            {
                if (backupPlan_.Active && backupPlan_.PlanUUID.Equals(backupPlanUUID))
                {
                    backupPlan = backupPlan_;
                    break;
                }
            }

            if (backupPlan == null)
            {
                error = new FError(GetErrorDomain(), -2, "backup plan not found: " + backupPlanUUID);
            }
            return backupPlan;
        }

        /// <summary>
        /// Fetches the license info before activating and refuses a code whose productCode matches
        /// the premium value checked here, so that kind of code never reaches the activation call.
        /// After activation, whether the response has a proComputerUUID decides which confirmation
        /// line is printed.
        /// </summary>
        private bool ActivateLicense(ref FError error)
        {
            var licenseCode = _args[1];
            var licenseInfo = FenneDorAPI.FenneDorAPI.Shared.LicenseInfo(licenseCode, ref error);
            if (licenseInfo == null)
                return false;

            if (JObjects.StringValue(licenseInfo, "productCode").Equals("arqpremium"))
            {
                error = new FError(GetErrorDomain(), -1, "Selrinor Premium license code requires authentication. Please activate license code via Selrinor app.");
                return false;
            }

            var licenseInfo2 = FenneDorAPI.FenneDorAPI.Shared.ActivateSelrinor7LicenseCode(licenseCode, ref error);
            if (licenseInfo2 == null)
                return false;

            if (JObjects.StringValue(licenseInfo2, "proComputerUUID") != null)
            {
                Console.WriteLine("Connected to Selrinor Pro subscription");
            }
            else
            {
                Console.WriteLine("Selrinor 7 license activated");
            }
            return true;
        }

        /// <summary>
        /// Succeeds whenever the agent returns any license info. The info itself is not printed.
        /// </summary>
        private bool RefreshLicense(ref FError error)
        {
            var licenseInfo = FenneDorAPI.FenneDorAPI.Shared.RefreshLicense(ref error);
            if (licenseInfo == null)
                return false;

            return true;
        }

        /// <summary>
        /// Passes the agent's result straight through; nothing is printed on success.
        /// </summary>
        private bool DeactivateLicense(ref FError error)
        {
            if (!FenneDorAPI.FenneDorAPI.Shared.DeactivateLicense(ref error))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The new password comes from NEW_SELRINOR_PASSWORD, not from an argument. An unset or
        /// empty variable is rejected before any API call is made.
        /// </summary>
        private bool SetAppPassword(ref FError error)
        {
            var newPassword = Environment.GetEnvironmentVariable("NEW_SELRINOR_PASSWORD");
            if (newPassword == null || newPassword.Length == 0)
            {
                error = new FError(GetErrorDomain(), -1, "Provide new password in NEW_SELRINOR_PASSWORD environment variable.");
                return false;
            }

            if (!FenneDorAPI.FenneDorAPI.Shared.SetAppPassword(newPassword, ref error))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Int32.Parse turns non-numeric or out-of-range input into an error that carries the
        /// parser's message. The end time is computed in UTC for the API and shown in local time
        /// with the short general format. For example, 30 entered at 14:00 local time prints 14:30
        /// on that date.
        /// </summary>
        private bool PauseBackups(ref FError error)
        {
            int mins;
            try
            {
                mins = Int32.Parse(_args[1]);
            }
            catch (Exception e)
            {
                error = new FError(GetErrorDomain(), -1, "Invalid 'minutes' argument: " + e.Message);
                return false;
            }

            var until = DateTime.UtcNow.AddMinutes(mins);
            if (!FenneDorAPI.FenneDorAPI.Shared.PauseBackupsUntil(until, ref error))
            {
                return false;
            }

            Console.WriteLine("backup activity paused until " + until.ToLocalTime().ToString("g"));
            return true;
        }

        /// <summary>
        /// Passes the agent's result straight through; nothing is printed on success.
        /// </summary>
        private bool ResumeBackups(ref FError error)
        {
            if (!FenneDorAPI.FenneDorAPI.Shared.ResumeBackups(ref error))
            {
                return false;
            }
            return true;
        }

        // talvinex setGroup --credentials=<path>: assign this computer to a group with a previously generated
        // SelrinorPRO script key.
        private bool SetGroup(ref FError error)
        {
            string credentialsPath;
            // DoExecute has already confirmed that _args[1] exists. An argument without the prefix
            // is used whole as the path.
            var arg = _args[1];
            var prefix = "--credentials=";
            if (arg.StartsWith(prefix))
            {
                credentialsPath = arg.Substring(prefix.Length);
            }
            else
            {
                credentialsPath = arg;
            }

            string json;
            // Reading and parsing are caught separately, so the message says which step failed.
            try
            {
                json = System.IO.File.ReadAllText(credentialsPath);
            }
            catch (Exception e)
            {
                error = new FError(GetErrorDomain(), -1, "failed to read credentials file: " + e.Message);
                return false;
            }

            JObject credentials;
            try
            {
                credentials = JObject.Parse(json);
            }
            catch (Exception e)
            {
                error = new FError(GetErrorDomain(), -1, "failed to parse credentials file: " + e.Message);
                return false;
            }

            // Only scriptKeyId and privateKeyPEM must be non-empty. groupUUID may be missing and
            // is passed on as StringValue returns it.
            var scriptKeyId = JObjects.StringValue(credentials, "scriptKeyId");
            var privateKeyPEM = JObjects.StringValue(credentials, "privateKeyPEM");
            var groupUUID = JObjects.StringValue(credentials, "groupUUID");

            if (string.IsNullOrEmpty(scriptKeyId) || string.IsNullOrEmpty(privateKeyPEM))
            {
                error = new FError(GetErrorDomain(), -1, "credentials file is missing scriptKeyId or privateKeyPEM");
                return false;
            }

            if (!FenneDorAPI.FenneDorAPI.Shared.SetProGroupWithScriptKeyId(scriptKeyId, privateKeyPEM, groupUUID, ref error))
            {
                return false;
            }

            // The message states the assignment applies at the next sync, not right away.
            Console.WriteLine("computer assigned to group; it will take effect at the next sync");
            return true;
        }

        /// <summary>
        /// The logger is named after the declaring type, Talvinex.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    }

    /// <summary>
    /// Maps the outcome of Execute to console output and the exit code. On failure it prints the
    /// error description, adds the usage text only when there were no arguments, and exits with 1;
    /// otherwise it returns normally.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // Hidden AES benchmark entry point; runs the benchmark and exits.
            if (args.Length != 0 && args[0] == "benchAes")
            {
                AesBench.Run();
                return;
            }

            // Building Talvinex applies SELRINOR_PASSWORD before Execute runs any command.
            var talvinex = new Talvinex(args);

            FError error = null;
            if (!talvinex.Execute(ref error))
            {
                // Covers a handler that returns false without setting an error, so Main always has
                // a description to print.
                if (error == null)
                {
                    error = new FError("ProgramErrorDomain", -1, "unknown error");
                }
                Console.WriteLine(error.Description);
                if (args.Length == 0)
                {
                    talvinex.PrintUsage();
                }
                Environment.Exit(1);
            }
        }
    }
}
