/*
 * Starts and runs the agent's server side. The constructor does its setup on the calling thread:
 * it creates the support directory, initializes the password cryptor, loads or creates the config,
 * sets the log level and process priority, and tightens file permissions. It then starts a
 * background thread that opens the database and hands control back to the main dispatch queue to
 * finish startup. Startup failures collect in one shared error list, and any entry there keeps
 * scheduled backups from starting. The remaining methods rewrite single config settings, derive
 * and cache the app-password authenticator, and run activity and sync-flag work through the
 * database queue, returning errors through ref parameters.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
namespace Selrinor
{
    public partial class ArqServer : AgentDelegate, FenneDorConfigDelegate
    {
        /// <summary>
        /// Created in FinishInit, so it stays null until the database thread has handed control
        /// back to the main queue.
        /// </summary>
        private Agent _agent;
        private string _dbPath;
        /// <summary>
        /// FinishInit skips every database step while this is null. The sync, insert and query
        /// methods below use it directly, so they depend on the database having been opened.
        /// </summary>
        private ArqDatabaseQueue _dbq;
        private RequestManager _requestManager;
        private WebSocketManager _webSocketManager;
        private AutoUpdater _autoUpdater;
        private NoBackupsAlerter _noBackupsAlerter;
        /// <summary>
        /// Collects startup failures from the constructor, from the InitializeDB background thread
        /// and from FinishInit on the main queue. FinishInit calls CheckBackupSchedules only if the
        /// list is empty when it reaches that point.
        /// </summary>
        private List<FError> _initErrors;
        private Dictionary<string, Arq5Repo> _cachedArq5Repos = new Dictionary<string, Arq5Repo>();
        private SearchJob _searchJob;
        private readonly object _searchJobLock = new object();
        /// <summary>
        /// Maps the Base64 text of a derived app-password key to its authenticator, so repeated
        /// lookups for the same key reuse one instance. APIAuthenticatorForAgentConfig locks on the
        /// dictionary itself while it reads or adds entries.
        /// </summary>
        private Dictionary<string, APIAuthenticator> _apiAuthenticatorsByKey = new Dictionary<string, APIAuthenticator>();
        private ProSync _proSync;
        private int? _serverDBSchemaVersion = 0;
        private const int STATS_MAX_ERRORS = 25;
        private CacheUsageJob _cacheUsageJob;
        private readonly object _cacheUsageJobLock = new object();
        Dictionary<long, Wake> _wakeTimersByBackupPlanDbId = new Dictionary<long, Wake>();

        public bool IsWindowsService { get; set; }

        /// <summary>
        /// The order of steps matters. If creating the support directory or initializing the
        /// cryptor fails, the error is recorded and the constructor returns early. The database
        /// thread is then never started, so FinishInit never runs and the managers, Agent and _dbq
        /// stay null.
        /// </summary>
        public ArqServer()
        {
            // The instance is published through the static TheServer before any other setup, so it
            // is reachable even when construction returns early.
            TheServer = this;

            this._initErrors = new List<FError>();

            // The version is logged before any step that can fail, so every startup attempt leaves
            // a marker in the log.
            log.Info("FenneDor version " + Agent.GetAppVersion() + " starting");

            FError error = null;
            // Passing a child path named unused makes the call create ApplicationSupportDir itself
            // as the parent directory.
            if(!FileManager.SharedFileManager.EnsureParentPathExistsForPath(FenneDorConstants.Shared.ApplicationSupportDir + "/unused", ref error)) {
                this._initErrors.Add(error);
                return;
            }

            // The PasswordCryptor needs to be initialized before we ever deserialize an FenneDorConfig, but
            // it needs to be accessed from the main server thread. So call it synchronously.
            if(!PasswordCryptor.Shared.Initialize(ref error)) {
                this._initErrors.Add(error);
                return;
            }

            // Initialize FenneDorConfig, loading from the file if needed:
            FenneDorConfig agentConfig = FenneDorConfig.NewFromFile(ref error);
            // When loading fails, defaults are built and saved. Error code -2 is neither recorded
            // nor logged, while any other code is both recorded and logged. Startup continues in
            // both cases.
            if(agentConfig == null) {
                if (error.Code != -2) {
                    this._initErrors.Add(error);
                    log.Error($"failed to load FenneDorConfig from file: {error.Description}");
                }
                agentConfig = FenneDorConfig.NewWithDefaults();
                // A failed save is recorded but does not stop startup. The defaults held in memory
                // are still used for the log level below.
                if(!agentConfig.SaveWithDelegate(this, ref error)) {
                    this._initErrors.Add(error);
                    log.Error($"failed to save FenneDorConfig toS file: {error.Description}");
                }
            }

            // Change file permissions if necessary
            if(!FenneDorConfig.RestrictPermissionsOnExistingFile(ref error)) {
                log.Error($"failed to restrict permissions on FenneDorConfig file: {error.Description}");
            }

            // Initialize HSLog:
            if(!HSLog.SetLogLevel(agentConfig.LogLevel, ref error)) {
                this._initErrors.Add(error);
            }

            // Set priority to low: (this only affects Windows)
            using (Process winProcess = Process.GetCurrentProcess()) {
                try {
                    winProcess.PriorityClass = ProcessPriorityClass.BelowNormal;
                    log.Debug("set process priority to BelowNormal");
                } catch(Exception e) {
                    log.Error($"failed to set process priority: {e.ToString()}");
                }
            }

            // This base path is built before the permission loop, so the database file and its
            // side files share the same name.
            this._dbPath = FenneDorConstants.Shared.ApplicationSupportDir + "/server.db";

            // Change permissions of existing server.db if needed:
            foreach(string suffix in new string[]{ "", "-journal", "-wal", "-shm" }) {
                string path = $"{this._dbPath}{suffix}";
                if(FileManager.SharedFileManager.ItemExistsAtPath(path)) {
                    // A permission failure on a database file is logged but not recorded, so it
                    // does not stop backups.
                    if(!FenneDorConfig.RestrictToSystemAndAdministrators(path, false, ref error)) {
                        log.Error($"failed to restrict permissions on {path}: {error.Description}");
                    }
                }
            }

            // Change directory permissions for log dirs if needed:
            foreach(string path in new string[]{ FenneDorConstants.Shared.AgentLogsDir,
                                                 FenneDorConstants.Shared.BackupLogsDir,
                                                 FenneDorConstants.Shared.RestoreLogsDir,
                                                 FenneDorConstants.Shared.ImportLogsDir,
                                                 FenneDorConstants.Shared.DeleteLogsDir,
                                                 FenneDorConstants.Shared.DownloadLogsDir,
                                                 FenneDorConstants.Shared.ApplicationSupportDir + "/CrashDumps",
                                                 }) {
                // Each log directory is handled independently. A failure is logged and the loop
                // moves on to the next directory.
                if(!FenneDorConfig.RestrictDirToSystemAndAdministrators(path, ref error)) {
                    log.Error($"failed to restrict permissions on {path}: {error.Description}");
                }
            }

            // Database setup runs off the constructing thread, and ProcessSync then runs
            // FinishInit on the main dispatch queue. As a result, the constructor returns before
            // the database, the managers or the Agent exist.
            Thread thread = new Thread(new ThreadStart(() => {
                this.InitializeDatabase();
                DispatchQueue.GetMainQueue().ProcessSync(() => {
                    this.FinishInit();
                });
            }));
            // As a background thread it does not keep the process alive once all foreground
            // threads have exited.
            thread.IsBackground = true;
            thread.Name = "InitializeDB";
            thread.Start();
        }

        /// <summary>
        /// Only empties the shared list. It does not run FinishInit again, so backups that were
        /// held back by earlier errors are not started by this call.
        /// </summary>
        public void ClearInitializationErrors()
        {
            this._initErrors.Clear();
        }


        /// <summary>
        /// Runs on the InitializeDB thread. If InitializeDB fails without supplying an error, a
        /// code -1 placeholder is made so the failure still reaches _initErrors and later blocks
        /// backup scheduling.
        /// </summary>
        public void InitializeDatabase()
        {
            FError error = null;
            if(!this.InitializeDB(ref error)) {
                if(error == null) {
                    error = new FError(ArqServer.GetErrorDomain(), -1, "initialize db failed -- missing error information");
                }
                this._initErrors.Add(error);
                log.Error($"failed to initialize server database: {error.Description}");
            }
        }

        /// <summary>
        /// Runs on the main queue once the database thread is done. The managers and Agent are
        /// always created. Each later step needs _dbq, and its failure is appended to _initErrors
        /// instead of stopping startup, except a failed plan query, which returns at once.
        /// </summary>
        private void FinishInit()
        {
            this._requestManager = new RequestManager(this);
            this._webSocketManager = new WebSocketManager(this);
            this._autoUpdater = new AutoUpdater(this);
            this._noBackupsAlerter = new NoBackupsAlerter(this);

            this._agent = new Agent(this);

            FError error = null;
            // If the database did not open, none of the recovery steps run and
            // CheckBackupSchedules is never called.
            if(this._dbq != null) {
                // Restores, deletes and downloads left unfinished by the previous run are closed
                // out as aborted. Backups are handled further down, because their unfinished
                // activities must be found first to decide which plans to restart.
                if(!this.MarkUnfinishedActivitiesOfTypeAsAbortedWithReason("restore", "Agent restarted", ref error)) {
                    // Each step substitutes a code -1 placeholder when the callee returned false
                    // without filling in the error, so every failure is counted by the check at
                    // the end.
                    if(error == null) {
                        error = new FError(ArqServer.GetErrorDomain(), -1, "unknown error marking activities as aborted");
                    }
                    this._initErrors.Add(error);
                }
                if(!this.MarkUnfinishedActivitiesOfTypeAsAbortedWithReason("delete", "Agent restarted", ref error)) {
                    if(error == null) {
                        error = new FError(ArqServer.GetErrorDomain(), -1, "unknown error marking activities as aborted");
                    }
                    this._initErrors.Add(error);
                }
                if(!this.MarkUnfinishedActivitiesOfTypeAsAbortedWithReason("download", "Agent restarted", ref error)) {
                    if(error == null) {
                        error = new FError(ArqServer.GetErrorDomain(), -1, "unknown error marking activities as aborted");
                    }
                    this._initErrors.Add(error);
                }

                // Runs before ActiveBackupPlans is queried, so its changes are already in place
                // when the plans are read.
                if(!this.DeactivateBackupPlansWithInactiveStorageLocations(ref error)) {
                    if(error == null) {
                        error = new FError(ArqServer.GetErrorDomain(), -1, "unknown error deactivating backup plans with inactive storage locations");
                    }
                    this._initErrors.Add(error);
                }

                List<FError> planErrors;
                // planErrors carries problems with individual plans while a list is still
                // returned, and those errors are added to _initErrors. A null list returns at once
                // and skips wake scheduling, backup restarts, the license check and
                // CheckBackupSchedules.
                List<BackupPlan> plans = this.ActiveBackupPlans(out planErrors, ref error);
                if(plans == null) {
                    if(error == null) {
                        error = new FError(ArqServer.GetErrorDomain(), -1, "unknown error retrieving active backup plans");
                    }
                    this._initErrors.Add(error);
                    return;
                }
                else {
                    if(planErrors.Count > 0) {
                        this._initErrors.AddRange(planErrors);
                    }
                }

                // Schedule wake events for each backup plan
                foreach(BackupPlan plan in plans) {
                    if (plan.WakeForBackup) {
                        PlanLasts lasts = PlanLasts.New(plan.PlanDbId.Value, ref error);
                        if (lasts == null) {
                            if (error == null) {
                                error = new FError(ArqServer.GetErrorDomain(), -1, "unknown error reading last-run dates");
                            }
                            this._initErrors.Add(error);
                        }
                        else {
                            DateTime? lastSessionDate = lasts.LastSessionEndDateUtc;
                            if(!this.ScheduleNextPowerEventForBackupPlan(plan, lastSessionDate, ref error)) {
                                if(error == null) {
                                    error = new FError(ArqServer.GetErrorDomain(), -1, "unknown error scheduling next power event");
                                }
                                this._initErrors.Add(error);
                            }
                        }
                    }
                }

                // Detects backups that were interrupted. If a plan's latest backup activity has no
                // finished time, that backup was running when the agent stopped. Example: plan 7
                // is active and its newest backup activity has a null FinishedDateUTC, so plan 7
                // is queued for restart.
                List<Activity> latestBackupActivities = this.LatestBackupActivities(ref error);
                if(latestBackupActivities == null) {
                    if(error == null) {
                        error = new FError(ArqServer.GetErrorDomain(), -1, "unknown error reading latest backup activities");
                    }
                    this._initErrors.Add(error);
                }
                else {
                    // Index of the active plans by database id. An unfinished activity restarts
                    // its plan only if the plan is in this index; activities whose plan is missing
                    // from it are ignored.
                    Dictionary<long, BackupPlan> plansById = new Dictionary<long, BackupPlan>();
                    foreach(BackupPlan plan in plans) {
                        plansById[plan.PlanDbId.Value] = plan;
                    }
                    List<BackupPlan> plansToRestart = new List<BackupPlan>();
                    foreach(Activity act in latestBackupActivities) {
                        // All three conditions must hold: no finished time, sub-type backup, and a
                        // plan id that maps to an active plan.
                        if(!act.FinishedDateUTC.HasValue) {
                            if(act.SubType.Equals("backup")) {
                                if(act.BackupPlanDbId.HasValue) {
                                    if(plansById.ContainsKey(act.BackupPlanDbId.Value)) {
                                        plansToRestart.Add(plansById[act.BackupPlanDbId.Value]);
                                    }
                                }
                            }
                        }
                    }
                    // This must run after the unfinished backups have been collected. It sets
                    // their finished time, and afterwards they would no longer look unfinished. It
                    // also runs before the restarts begin.
                    if(!this.MarkUnfinishedActivitiesOfTypeAsAbortedWithReason("backup", "Agent restarted", ref error)) {
                        if(error == null) {
                            error = new FError(ArqServer.GetErrorDomain(), -1, "unknown error marking activities as aborted");
                        }
                        this._initErrors.Add(error);
                    }
                    foreach(BackupPlan planToRestart in plansToRestart) {
                        log.Info($"restarting backup plan {planToRestart.PlanUUID}");
                        // Each failed restart is recorded. Through the check at the end of
                        // FinishInit, that failure also keeps CheckBackupSchedules from running.
                        if(!this.StartBackupPlan(planToRestart.PlanDbId.Value, false, false, false, ref error)) {
                            if(error == null) {
                                error = new FError(ArqServer.GetErrorDomain(), -1, "unknown error starting backup plan");
                            }
                            this._initErrors.Add(error);
                        }
                    }
                }

                // The config is read from file again, but its fields are not used here. Only
                // whether the read succeeds decides if the license is examined.
                FenneDorConfig config = FenneDorConfig.NewFromFile(ref error);
                if(config == null) {
                    if(error == null) {
                        error = new FError(ArqServer.GetErrorDomain(), -1, "unknown error reading agent configuration");
                    }
                    this._initErrors.Add(error);
                }
                else {
                    // check for Arq Pro registration:
                    ArqLicense license = ArqLicense.NewFromLocalFile(ref error);
                    if(license == null) {
                        if(error == null) {
                            error = new FError(ArqServer.GetErrorDomain(), -1, "unknown error reading license information");
                        }
                        // License read errors with code -2 are not recorded and so do not block
                        // backups; errors with any other code are recorded.
                        if(error.Code != -2) {
                            this._initErrors.Add(error);
                        }
                    }
                    else {
                        log.Debug($"ArqLicense licenseCode = {license.LicenseCode}");
                        log.Debug($"ArqLicense computerSerial = {license.ComputerSerial}");
                        log.Debug($"ArqLicense proComputerUUID = {license.ProComputerUUID}");
                        // ProSync is created and started only when the license carries a
                        // ProComputerUUID. A failed Start is recorded.
                        if(license.ProComputerUUID != null) {
                            this._proSync = new ProSync(this, license);
                            if(!this._proSync.Start(ref error)) {
                                if(error == null) {
                                    error = new FError(ArqServer.GetErrorDomain(), -1, "unknown error starting Arq Pro sync");
                                }
                                this._initErrors.Add(error);
                            }
                        }
                    }
                }

                // This is the gate for automatic backups. Any error gathered by the constructor,
                // the database thread or the steps above keeps CheckBackupSchedules from being
                // called. Each error is logged on its own line.
                if(this._initErrors.Count > 0) {
                    log.Error("not starting backups due to initialization errors:");
                    foreach(FError e in this._initErrors) {
                        log.Error($"initialization error: {e.Description}");
                    }
                    return;
                }
                this._agent.CheckBackupSchedules();
            }
        }

        /// <summary>
        /// Domain string used for every FError this class creates, so callers can tell its errors
        /// apart from errors of other domains.
        /// </summary>
        public static string GetErrorDomain()
        {
            return "ArqServerErrorDomain";
        }

        /// <summary>
        /// Only the web socket and request managers are shut down here. Both exist only after
        /// FinishInit has run, so a start that stopped earlier has nothing to shut down.
        /// </summary>
        public void WindowsServiceWillShutDown()
        {
            this._webSocketManager?.ShutDown();
            this._requestManager?.ShutDown();
        }

        /// <summary>
        /// Returns the live list rather than a copy, so callers see later additions and share any
        /// changes made through it.
        /// </summary>
        public List<FError> InitializationErrors {
            get {
                return this._initErrors;
            }
        }

        /// <summary>
        /// Marks the change as needing sync by default.
        /// </summary>
        public bool SetLogLevel(HSLogLevel theLogLevel, ref FError error)
        {
            return this.SetLogLevel(theLogLevel, true, ref error);
        }
        /// <summary>
        /// Reads, modifies and writes the config file. Nothing is saved, applied or reported when
        /// the level is unchanged. On a change, the file is saved first, then HSLog is switched,
        /// then the delegate is told. A failed save therefore leaves the running log level as it
        /// was.
        /// </summary>
        public bool SetLogLevel(HSLogLevel theLogLevel, bool syncNeeded, ref FError error)
        {
            FenneDorConfig config = FenneDorConfig.NewFromFile(ref error);
            if(config == null) {
                return false;
            }
            if(config.LogLevel != theLogLevel) {
                config.LogLevel = theLogLevel;
                config.SyncNeeded = syncNeeded;
                if(!config.SaveWithDelegate(this, ref error)) {
                    return false;
                }
                if(!HSLog.SetLogLevel(theLogLevel, ref error)) {
                    return false;
                }
                // The delegate is optional here and is skipped when it is null.
                if(this.Delegate != null) {
                    this.Delegate.ArqServerLogLevelDidChange((int)theLogLevel);
                }
            }
            return true;
        }

        /// <summary>
        /// Marks the change as needing sync by default.
        /// </summary>
        public bool SetAutoUpdate(bool theAutoUpdate, ref FError error)
        {
            return SetAutoUpdate(theAutoUpdate, true, ref error);
        }
        /// <summary>
        /// Only the config file changes, and only when the value differs. A false return means the
        /// file could not be loaded or saved.
        /// </summary>
        public bool SetAutoUpdate(bool theAutoUpdate, bool syncNeeded, ref FError error)
        {
            FenneDorConfig config = FenneDorConfig.NewFromFile(ref error);
            if(config == null) {
                return false;
            }
            if(config.AutoUpdate != theAutoUpdate) {
                config.AutoUpdate = theAutoUpdate;
                config.SyncNeeded = syncNeeded;
                if(!config.SaveWithDelegate(this, ref error)) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Unlike the other setters, this one never touches SyncNeeded and keeps whatever value the
        /// file already held.
        /// </summary>
        public bool SetSettingsManagedByGroup(bool theSettingsManagedByGroup, ref FError error)
        {
            FenneDorConfig config = FenneDorConfig.NewFromFile(ref error);
            if(config == null) {
                return false;
            }
            if(config.SettingsManagedByGroup != theSettingsManagedByGroup) {
                config.SettingsManagedByGroup = theSettingsManagedByGroup;
                if(!config.SaveWithDelegate(this, ref error)) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Same pattern as SetAutoUpdate. It writes nothing when the flag already has the requested
        /// value.
        /// </summary>
        public bool SetSuppressAllUserNotifications(bool theSuppressAllUserNotifications, bool syncNeeded, ref FError error)
        {
            FenneDorConfig config = FenneDorConfig.NewFromFile(ref error);
            if(config == null) {
                return false;
            }
            if(config.SuppressAllUserNotifications != theSuppressAllUserNotifications) {
                config.SuppressAllUserNotifications = theSuppressAllUserNotifications;
                config.SyncNeeded = syncNeeded;
                if(!config.SaveWithDelegate(this, ref error)) {
                    return false;
                }
            }
            return true;
        }
        
        /// <summary>
        /// Saves even when the value is unchanged, and leaves SyncNeeded as it was loaded.
        /// </summary>
        public bool SetNotifyAfterExpiration(bool theNotifyAfterExpiration, ref FError error)
        {
            FenneDorConfig config = FenneDorConfig.NewFromFile(ref error);
            if(config == null) {
                return false;
            }
            config.NotifyOfUpdatesAfterExpiration = theNotifyAfterExpiration;
            if(!config.SaveWithDelegate(this, ref error)) {
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// Has three outcomes. It returns null with an error when the update check or the license
        /// read fails, or when the update is not covered by the license (code -140, with the
        /// license code in UserInfo). It returns true after notifying the delegate when an
        /// installable update exists, and false when there is no update.
        /// </summary>
        public bool? CheckForAppUpdate(ref FError error)
        {
            Arq7Update arqUpdate = Arq7Update.New(ref error);
            if(arqUpdate == null) {
                return null;
            }
            if(arqUpdate.UpdateAvailable) {
                if(!arqUpdate.UpdateIncludedInLicense) {
                    // Don't bother notifying about not being able to install it, because if the user doesn't have a license, they will never be able to install it.
                    ArqLicense license = ArqLicense.NewFromLocalFile(ref error);
                    if(license == null) {
                        return null;
                    }
                    
                    string currentVersion = Agent.GetAppVersion();
                    // Formatted with the short date pattern of the current culture.
                    string endDateString = ((DateTime)license.Arq7UpdatesEndDateUtc).ToString("d");
                    string desc = $"Arq {arqUpdate.UpdateVersion} is now available. You have {currentVersion} but your year of app updates ended on {endDateString}. To continue getting updates, renew your license and you'll get another year of fixes and new features.";
                    error = new FError(ArqServer.GetErrorDomain(), -140, desc);
                    error.UserInfo.Put("licenseCode", license.LicenseCode);
                    return null;
                }
                // Reports the update's JSON with theShowImmediate set to true.
                this.Arq7UpdateAvailable(arqUpdate.ToJSON(), true);
            }
            return arqUpdate.UpdateAvailable;
        }

        /// <summary>
        /// Uses Delegate without a null check, so a delegate must be set before an update is
        /// reported.
        /// </summary>
        public void Arq7UpdateAvailable(Dictionary<string, object> theJSON, bool theShowImmediate)
        {
            this.Delegate.ArqServerArq7UpdateAvailable(theJSON, theShowImmediate);
        }

        /// <summary>
        /// Loads the list of skipped versions, adds this version and writes the list back. A load
        /// or save failure returns false with the error from that step.
        /// </summary>
        public bool SkipAppUpdate(string theUpdateVersion, ref FError error)
        {
            SkippedUpdateList skippedUpdateList = SkippedUpdateList.NewFromFile(ref error);
            if(skippedUpdateList == null) {
                return false;
            }
            skippedUpdateList.AddUpdateVersion(theUpdateVersion);
            if(!skippedUpdateList.Save(ref error)) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Fetches fresh update information instead of reusing an earlier check. If no update is
        /// available, it returns false with a code -1 error and Install is never called.
        /// </summary>
        public bool InstallAppUpdate(ref FError error)
        {
            Arq7Update arqUpdate = Arq7Update.New(ref error);
            if(arqUpdate == null) {
                return false;
            }
            if(!arqUpdate.UpdateAvailable) {
                error = new FError(ArqServer.GetErrorDomain(), -1, "no app update available");
                return false;
            }
            return arqUpdate.Install(ref error);
        }
        
        /// <summary>
        /// Reads storage locations, plans and activities inside one transaction so the three lists
        /// are consistent with each other. When clearSyncNeeded is set, it clears the plan and
        /// location sync flags in the same transaction. The out parameters are assigned only after
        /// the transaction reports success and stay null otherwise.
        /// </summary>
        public bool ProSyncAllStorageLocationsAllBackupPlansAndUpdatedActivities(out List<StorageLocation> outStorageLocations, out List<BackupPlan> outBackupPlans, out List<Activity> outUpdatedActivities, bool clearSyncNeeded, ref FError error)
        {
            outStorageLocations = null;
            outBackupPlans = null;
            outUpdatedActivities = null;
            FError myError = null;
            bool ret = false;
            List<StorageLocation> allStorageLocations = new List<StorageLocation>();
            List<BackupPlan> allBackupPlans = new List<BackupPlan>();
            List<Activity> updatedActivities = new List<Activity>();
            // The lambda reports success only through ret and failure through myError. Each early
            // return leaves ret false, which the code after InTransaction turns into the error
            // result.
            this._dbq.InTransaction((ArqDatabase theDB, ref bool theRollback) => {
                if(!theDB.ExecuteUpdate("PRAGMA foreign_keys")) {
                    myError = theDB.LastError();
                    return;
                }
                FError tempError = null;
                
                // The helpers return null on failure and put the reason in tempError, which
                // becomes the method's error.
                List<StorageLocation> tempStorageLocations = this.AllStorageLocations(theDB, out tempError);
                if(tempStorageLocations == null) {
                    myError = tempError;
                    return;
                }
                allStorageLocations.Clear();
                allStorageLocations.AddRange(tempStorageLocations);
                
                List<BackupPlan> tempBackupPlans = this.AllBackupPlans(theDB, out tempError);
                if(tempBackupPlans == null) {
                    myError = tempError;
                    return;
                }
                allBackupPlans.Clear();
                allBackupPlans.AddRange(tempBackupPlans);
        
                // An updated-time threshold of 0 selects every activity whose timestamp is above
                // 0.
                List<Activity> tempActivities = this.AllActivitiesUpdatedTimestampGreaterThan(0, theDB, out tempError);
                if(tempActivities == null) {
                    myError = tempError;
                    return;
                }
                updatedActivities.Clear();
                updatedActivities.AddRange(tempActivities);
                
                // The flags are cleared in the same transaction as the reads, so no change can
                // slip in between reading the rows and clearing their flags.
                if(clearSyncNeeded) {
                    if(!this.UnsetSyncNeededForAllBackupPlans(theDB, out tempError)) {
                        myError = tempError;
                        return;
                    }
                    if (!this.UnsetSyncNeededForAllStorageLocations(theDB, out tempError)) {
                        myError = tempError;
                        return;
                    }
                }
                ret = true;
            });
            if(!ret) {
                error = myError;
                return false;
            }
            outStorageLocations = allStorageLocations;
            outBackupPlans = allBackupPlans;
            outUpdatedActivities = updatedActivities;
            return true;
        }
        
        /// <summary>
        /// Writes back the given plans, storage locations and activities in that order, stopping at
        /// the first failure and returning its error. Empty lists simply skip their loop; with all
        /// three empty, the call succeeds.
        /// </summary>
        public bool ProSyncSetSyncNeededOnStorageLocationsBackupPlansAndActivities(List<StorageLocation> theStorageLocations, List<BackupPlan> theBackupPlans, List<Activity> theActivities, ref FError error)
        {
            FError myError = null;
            bool ret = false;
            this._dbq.InTransaction((ArqDatabase theDB, ref bool theRollback) => {
                if(!theDB.ExecuteUpdate("PRAGMA foreign_keys")) {
                    myError = theDB.LastError();
                    return;
                }
                FError tempError = null;

                // Both boolean arguments are passed as false for every plan, and the same values
                // are passed for every storage location below.
                foreach(BackupPlan plan in theBackupPlans) {
                    if(!UpdateBackupPlan(plan, false, false, out tempError)) {
                        myError = tempError;
                        return;
                    }
                }

                foreach(StorageLocation loc in theStorageLocations) {
                    if(!UpdateStorageLocation(loc, false, false, out tempError)) {
                        myError = tempError;
                        return;
                    }
                }
                
                // Activity updates are written through this transaction's database handle.
                foreach(Activity act in theActivities) {
                    if(!UpdateActivityInDB(act, false, theDB, out tempError)) {
                        myError = tempError;
                        return;
                    }
                }
                
                ret = true;
            });
            if(!ret) {
                error = myError;
                return false;
            }
            return ret;
        }
        
        /// <summary>
        /// Marks all plans and then all storage locations as needing sync inside one transaction,
        /// and returns the first error it meets.
        /// </summary>
        public bool SetSyncNeededOnAllBackupPlansAndStorageLocations(ref FError error)
        {
            FError myError = null;
            bool ret = false;
            this._dbq.InTransaction((ArqDatabase theDB, ref bool theRollback) => {
                if(!theDB.ExecuteUpdate("PRAGMA foreign_keys")) {
                    myError = theDB.LastError();
                    return;
                }

                // The inline out variable declared here is reused for the storage-location step
                // below.
                if (!SetSyncNeededOnAllBackupPlans(theDB, out FError tempError)) {
                    myError = tempError;
                    return;
                }

                if (!SetSyncNeededOnAllStorageLocations(theDB, out tempError)) {
                    myError = tempError;
                    return;
                }

                ret = true;
            });
            if(!ret) {
                error = myError;
                return false;
            }
            return ret;
        }

        public bool ClearSyncNeededOnActivities(ref FError error) 
        {
            FError myError = null;
            bool ret = false;
            this._dbq.InTransaction((ArqDatabase theDB, ref bool theRollback) => {
                if (!theDB.ExecuteUpdate("PRAGMA foreign_keys")) {
                    myError = theDB.LastError();
                    return;
                }

                if (!UnsetSyncNeededForAllActivities(theDB, out FError tempError)) {
                    myError = tempError;
                    return;
                }
                ret = true;
            });
            if (!ret) {
                error = myError;
                return false;
            }
            return ret;
        }

        /// <summary>
        /// Null-checked before the log-level and abort notifications, but used directly when an
        /// update is reported.
        /// </summary>
        public ArqServerDelegate Delegate { get; set; }
        
        /// <summary>
        /// Set by the constructor, so it refers to the most recently constructed instance.
        /// </summary>
        public static ArqServer TheServer { get; private set; }
        
        /// <summary>
        /// Marks the change as needing sync by default.
        /// </summary>
        public bool SetAppPassword(string theAppPassword, ref FError error)
        {
            return this.SetAppPassword(theAppPassword, true, ref error);
        }
        /// <summary>
        /// Derives a key from the UTF-8 password with PBKDF2-SHA256, using the salt, round count
        /// and output length from APIAuthenticator, stores it in the config and saves. The plain
        /// password is kept only when the local license has a ProComputerUUID and is cleared
        /// otherwise.
        /// </summary>
        public bool SetAppPassword(string theAppPassword, bool theSyncNeeded, ref FError error)
        {
            FenneDorConfig config = FenneDorConfig.NewFromFile(ref error);
            if(config == null) {
                return false;
            }
            // Only the password's length is written to the log.
            log.Debug($"SetAppPassword: password length {theAppPassword.Length}, sync needed = {theSyncNeeded}");
            try {
                byte[] salt = APIAuthenticator.Salt;
                using(Rfc2898DeriveBytes pbkdf = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(theAppPassword), salt, APIAuthenticator.APP_PASSWORD_DERIVATION_ROUNDS, HashAlgorithmName.SHA256)) {
                    byte[] derivedPassword = pbkdf.GetBytes(APIAuthenticator.DERIVED_APP_PASSWORD_LENGTH);
                    
                    // If Pro, store the app password as well as the derived password:
                    FError x = null;
                    // License errors go into a throwaway variable. A missing or unreadable license
                    // only means the plain password is not kept; the call does not fail.
                    ArqLicense license = ArqLicense.NewFromLocalFile(ref x);
                    if(license != null && license.ProComputerUUID != null) {
                        config.AppPassword = theAppPassword;
                    }
                    else {
                        config.AppPassword = null;
                    }
                    config.DerivedAppPassword = derivedPassword;
                }
            }
            catch(Exception e) {
                // Any exception during derivation or the license read becomes a code -1 error, and
                // nothing is saved.
                error = new FError(ArqServer.GetErrorDomain(), -1, $"exception deriving key from app password: {e.Message}");
                return false;
            }
            config.SyncNeeded = theSyncNeeded;
            if(!config.SaveWithDelegate(this, ref error)) {
                return false;
            }

            // Disconnects every web socket after a successful save, so existing connections must
            // authenticate again. _webSocketManager is created in FinishInit, so this call
            // requires startup to have reached that point.
            this._webSocketManager.DisconnectAllWebSockets();

            return true;
        }

        public bool SendLogFileWithEmailAddress(string theEmailAddress, ref FError error)
        {
            LogFileSender logFileSender = new LogFileSender();
            return logFileSender.SendAgentLogFilesWithEmailAddress(theEmailAddress, ref error);
        }
        
        /// <summary>
        /// Returns the stored derived key. On first use, when the config has no derived key yet, it
        /// derives one and saves it. Once that save succeeds, later calls just return the stored
        /// bytes.
        /// </summary>
        public byte[] DerivedAppPassword(ref FError error)
        {
            FenneDorConfig config = FenneDorConfig.NewFromFile(ref error);
            if(config == null) {
                ArqServer.log.Error($"failed to load config in order to verify authentication: {error.Description}");
                return null;
            }
            
            // With no derived key stored, the stored plain password is derived; when none is
            // stored, a fixed default string is derived instead.
            if(config.DerivedAppPassword == null) {
                string appPassword = config.AppPassword;
                if(appPassword == null) {
                    appPassword = "password";
                }
                try {
                    byte[] salt = APIAuthenticator.Salt;
                    using(Rfc2898DeriveBytes pbkdf = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(appPassword), salt, APIAuthenticator.APP_PASSWORD_DERIVATION_ROUNDS, HashAlgorithmName.SHA256)) {
                        FError x = null;
                        ArqLicense license = ArqLicense.NewFromLocalFile(ref x);
                        // Without a ProComputerUUID, the plain password is dropped once it has
                        // been derived, matching SetAppPassword.
                        if(license == null || license.ProComputerUUID == null) {
                            config.AppPassword = null;
                        }
                        config.DerivedAppPassword = pbkdf.GetBytes(APIAuthenticator.DERIVED_APP_PASSWORD_LENGTH);
                    }
                }
                catch(Exception e) {
                    error = new FError(ArqServer.GetErrorDomain(), -1, $"exception deriving key from app password: {e.Message}");
                    return null;
                }
                
                if(!config.SaveWithDelegate(this, ref error)) {
                    return null;
                }
            }
            
            return config.DerivedAppPassword;
        }

        /// <summary>
        /// Uses the same lazy derivation as DerivedAppPassword, then returns an authenticator
        /// cached per derived key. Because the cache key is the Base64 text of the derived bytes, a
        /// changed app password gets a separate cache entry instead of reusing the previous
        /// authenticator.
        /// </summary>
        public APIAuthenticator APIAuthenticatorForAgentConfig(ref FError error)
        {
            FError myError = null;
            FenneDorConfig config = FenneDorConfig.NewFromFile(ref myError);
            if(config == null) {
                ArqServer.log.Error($"failed to load config in order to verify authentication: {myError.Description}");
                return null;
            }

            if(config.DerivedAppPassword == null) {
                string appPassword = config.AppPassword;
                if(appPassword == null) {
                    appPassword = "password";
                }
                try {
                    byte[] salt = APIAuthenticator.Salt;
                    using(Rfc2898DeriveBytes pbkdf = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(appPassword), salt, APIAuthenticator.APP_PASSWORD_DERIVATION_ROUNDS, HashAlgorithmName.SHA256)) {
                        // The key is derived before the license is read, so the derived bytes are
                        // set even when the license decides whether the plain password is kept.
                        config.DerivedAppPassword = pbkdf.GetBytes(APIAuthenticator.DERIVED_APP_PASSWORD_LENGTH);
                        ArqLicense license = ArqLicense.NewFromLocalFile(ref myError);
                        if(license == null || license.ProComputerUUID == null) {
                            config.AppPassword = null;
                        }
                    }
                }
                catch(Exception e) {
                    error = new FError(ArqServer.GetErrorDomain(), -1, $"exception deriving key from app password: {e.Message}");
                    return null;
                }
                
                if(!config.SaveWithDelegate(this, ref error)) {
                    return null;
                }
            }
            APIAuthenticator apiAuthenticator = null;
            // Base64 text gives the byte array a string form that can act as a dictionary key,
            // since arrays compare by reference.
            string key = Bytes.EncodeBase64(config.DerivedAppPassword);
            // The check and the insert happen under one lock, so concurrent callers with the same
            // key get the same instance. If creation fails, nothing is cached and null is
            // returned.
            lock(this._apiAuthenticatorsByKey) {
                if(!this._apiAuthenticatorsByKey.ContainsKey(key)) {
                    apiAuthenticator = APIAuthenticator.NewWithDerivedAppPassword(config.DerivedAppPassword, ref error);
                    if(apiAuthenticator == null) {
                        return null;
                    }
                    this._apiAuthenticatorsByKey[key] = apiAuthenticator;
                }
                else {
                    apiAuthenticator = this._apiAuthenticatorsByKey[key];
                }
            }
            return apiAuthenticator;
        }
        
        /// <summary>
        /// Inserts one activity row with active fixed to 1. The values are bound by position, so
        /// args must stay in the same order as the column list. Some names differ: BackupSetUUID
        /// fills plan_uuid, CountOfBytes fills processed_bytes and CountOfFiles fills
        /// processed_files.
        /// </summary>
        public bool InsertActivity(Activity theActivity, ref FError error)
        {
            bool ret = false;
            FError myError = null;
            this._dbq.InDatabase((theDB) => {
                if(!theDB.ExecuteUpdate("PRAGMA foreign_keys")) {
                    myError = theDB.LastError();
                    return;
                }
                // Each nullable field becomes either a boxed long or null, so a missing value is
                // stored as NULL. Dates become values from Dates.TimeIntervalSince1970.
                object totalBytes = null;
                if(theActivity.TotalBytes != null) {
                    totalBytes = (long)theActivity.TotalBytes;
                }
                object totalFiles = null;
                if(theActivity.TotalFiles != null) {
                    totalFiles = (long)theActivity.TotalFiles;
                }
                string selectedKeysStr = null;
                if(theActivity.SelectedKeys != null) {
                    // Selected keys are stored as one text with a newline between keys, so two
                    // keys become a single string of two lines.
                    selectedKeysStr = String.Join("\n", theActivity.SelectedKeys);
                }
                object finishedDateUTC = null;
                if(theActivity.FinishedDateUTC != null) {
                    finishedDateUTC = Dates.TimeIntervalSince1970((DateTime)theActivity.FinishedDateUTC);
                }
                object backupPlanDbId = null;
                if(theActivity.BackupPlanDbId != null) {
                    backupPlanDbId = (long)theActivity.BackupPlanDbId;
                }
                object storageLocationDbId = null;
                if(theActivity.StorageLocationDbId != null) {
                    storageLocationDbId = (long)theActivity.StorageLocationDbId;
                }
                object restoreFromDate = null;
                if(theActivity.RestoreFromDate != null) {
                    restoreFromDate = Dates.TimeIntervalSince1970((DateTime)theActivity.RestoreFromDate);
                }
                // Created and updated dates are always present, while the other dates are
                // converted only when they have a value.
                List<object> args = new List<object> {
                    Dates.TimeIntervalSince1970(theActivity.CreatedDateUTC),
                    Dates.TimeIntervalSince1970(theActivity.UpdatedDateUTC),
                    theActivity.DataVersion,
                    theActivity.UUID,
                    theActivity.Type,
                    theActivity.SubType,
                    theActivity.Message,
                    theActivity.CountOfBytes,
                    totalBytes,
                    theActivity.CountOfFiles,
                    totalFiles,
                    theActivity.CountOfBytesUploaded,
                    theActivity.CountOfFilesUploaded,
                    theActivity.CurrentFile,
                    finishedDateUTC,
                    theActivity.SnapshotPath,
                    theActivity.Aborted,
                    theActivity.AbortReason,
                    theActivity.BackupSetUUID,
                    backupPlanDbId,
                    storageLocationDbId,
                    theActivity.ActivityLogPath,
                    theActivity.RemoteActivityLogDir,
                    theActivity.ErrorCount,
                    selectedKeysStr,
                    theActivity.RestoreOption,
                    theActivity.RestoreDestination,
                    restoreFromDate
                };
                if(!theDB.ExecuteUpdate("INSERT INTO activities (" +
                                    " active," +
                                    " created_time," +
                                    " updated_time," +
                                    " data_version," + 
                                    " uuid," +
                                    " type," +
                                    " sub_type," +
                                    " message," +
                                    " processed_bytes," +
                                    " total_bytes," +
                                    " processed_files," +
                                    " total_files," +
                                    " uploaded_bytes," +
                                    " uploaded_files_count," +
                                    " current_file," +
                                    " finished_time," +
                                    " snapshot_path," + 
                                    " aborted," +
                                    " abort_reason," +
                                    " plan_uuid," +
                                    " backup_plan_id," +
                                    " storage_location_id," +
                                    " activity_log_path," +
                                    " remote_activity_log_dir," +
                                    " error_count," +
                                    " selected_keys," +
                                    " restore_option," +
                                    " restore_destination," +
                                    " restore_from_date" +
                                    ") VALUES (" +
                                    "1, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)", args)) {
                    myError = theDB.LastError();
                    return;
                }
                ret = true;
            });
            // On failure, error receives the database's LastError; otherwise it is left untouched.
            if(!ret) {
                error = myError;
            }
            return ret;
        }
        
        /// <summary>
        /// Closes out every active activity of theType that has no finished time. It sets aborted
        /// and the reason, sets both the updated and finished time to the same current time, and
        /// flags the rows for sync. A null reason becomes the text aborted.
        /// </summary>
        public bool MarkUnfinishedActivitiesOfTypeAsAbortedWithReason(string theType, string theReason, ref FError error)
        {
            if(theReason == null) {
                theReason = "aborted";
            }
            List<object> args = new List<object>();
            // The current time is read once, so the updated and finished times are equal on every
            // row this call changes.
            DateTime now = DateTime.UtcNow;
            args.Add(theReason);
            args.Add(Dates.TimeIntervalSince1970(now));
            args.Add(Dates.TimeIntervalSince1970(now));
            args.Add(theType);
            bool ret = false;
            FError myError = null;
            this._dbq.InDatabase((theDB) => {
                if(!theDB.ExecuteUpdate("UPDATE activities " +
                                        " SET aborted = 1," +
                                        " abort_reason = ?," +
                                        " updated_time = ?," +
                                        " finished_time = ?," +
                                        " sync_needed = 1" +
                                        " WHERE active = 1" +
                                        " AND type = ?" +
                                        " AND finished_time IS NULL", args)) {
                    myError = theDB.LastError();
                    return;
                }
                // The number of rows changed is only logged. A call that matches nothing still
                // succeeds.
                int changes = theDB.Changes;
                ArqServer.log.Debug($"{theType} activities aborted: {changes}");
                ret = true;
            });
            if(!ret) {
                error = myError;
                return false;
            }
            // The delegate is notified after every successful update, even when no rows changed.
            if(this.Delegate != null) {
                this.Delegate.ArqServerActivitiesWereAborted();
            }
            return true;
        }
        
        /// <summary>
        /// Returns active activities newest first by created_time, and all of them when the limit
        /// is null. The limit is a long, so it is appended as digits; for example, 20 yields a
        /// query ending in LIMIT 20. An empty table gives an empty list, while a failed query gives
        /// null.
        /// </summary>
        public List<Activity> AllActivitiesWithLimit(long? theLimit, ref FError error)
        {
            List<Activity> ret = null;
            FError myError = null;
            this._dbq.InDatabase((db) => {
                string query = "SELECT * FROM activities WHERE active = 1 ORDER BY created_time DESC";
                if(theLimit != null) {
                    query += " LIMIT " + theLimit.Value;
                }
                using(ArqResultSet rs = db.ExecuteQuery(query)) {
                    if(rs == null) {
                        myError = db.LastError();
                        return;
                    }
                    ret = new List<Activity>();
                    while(rs.Next()) {
                        ret.Add(new Activity(rs));
                    }
                    // Each activity gets its error severity filled in before the list is returned,
                    // using the same database handle.
                    this.FillMaxErrorSeverityForActivities(ret, db);
                }
            });
            if(ret == null) {
                error = myError;
            }
            return ret;
        }
        /// <summary>
        /// The subquery finds the largest updated_time among backup activities for each
        /// backup_plan_id, and the join keeps the rows matching that pair, then only active ones.
        /// Example: plan 3 has backups updated at 100 and 250, so only the 250 row is returned, and
        /// nothing if that row is inactive. Rows with a NULL plan id never match the join.
        /// </summary>
        public List<Activity> LatestBackupActivities(ref FError error)
        {
            List<Activity> ret = null;
            FError myError = null;
            this._dbq.InDatabase((db) => {
                using(ArqResultSet rs = db.ExecuteQuery("SELECT * FROM activities a JOIN " +
                            "(SELECT MAX(updated_time) max_updated_time, backup_plan_id" +
                            " FROM activities" +
                            " WHERE type = 'backup'" +
                            " GROUP BY backup_plan_id) max" +
                            " ON a.updated_time = max.max_updated_time" +
                            " AND a.backup_plan_id = max.backup_plan_id" +
                            " WHERE a.active = 1" +
                            " AND a.type = 'backup'")) {
                    if(rs == null) {
                        myError = db.LastError();
                        return;
                    }
                    ret = new List<Activity>();
                    while(rs.Next()) {
                        ret.Add(new Activity(rs));
                    }
                    this.FillMaxErrorSeverityForActivities(ret, db);
                }
            });
            if(ret == null) {
                error = myError;
            }
            return ret;
        }
        
        /// <summary>
        /// Matches on plan_uuid, which InsertActivity fills from BackupSetUUID. Unlike the other
        /// queries, this one does not filter on active, and it orders by id descending.
        /// </summary>
        public List<Activity> ActivitiesForPlanUUID(string thePlanUUID, ref FError error)
        {
            List<Activity> ret = null;
            FError myError = null;
            this._dbq.InDatabase((db) => {
                using(ArqResultSet rs = db.ExecuteQuery("SELECT * FROM activities WHERE plan_uuid = ? ORDER BY id DESC", new List<object>{ thePlanUUID })) {
                    if(rs == null) {
                        myError = db.LastError();
                        return;
                    }
                    ret = new List<Activity>();
                    while(rs.Next()) {
                        ret.Add(new Activity(rs));
                    }
                    this.FillMaxErrorSeverityForActivities(ret, db);
                }
            });
            if(ret == null) {
                error = myError;
            }
            return ret;
        }
    }
}
