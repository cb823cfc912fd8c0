/*
 * Coordinates backup, restore, deletion, recovery, download and upload work for the server object
 * passed to its constructor. It keeps a list of running BackupRunner objects and a single timer
 * that drives scheduled backups. Restore, download and upload calls pass straight to manager
 * objects. Their progress callbacks, like the runners', are forwarded as activity changes to the
 * same server, which is held through a weak reference. Scheduling runs on the main dispatch queue:
 * CheckBackupSchedules starts every overdue plan and arms a timer for the next one due, and each
 * finished runner leads back into it or into a restart. A pause date, once set, is pushed to
 * running runners and to each runner started while that date still lies in the future.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using log4net;
using System.Timers;

namespace Selrinor {
    public class Agent : VolumeManagerListener, RestoreJobManagerDelegate, BackupSetDownloadManagerDelegate, BackupSetUploadManagerDelegate {
        /// <summary>
        /// Reads the file version of the assembly that holds Agent; RunBackupPlan passes it to
        /// every runner, and AppInfo records it as the installed version.
        /// </summary>
        public static string GetAppVersion() {
            return System.Diagnostics.FileVersionInfo.GetVersionInfo(typeof(Agent).Assembly.Location).FileVersion;
        }

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Free-space floor in bytes for C:, compared against FreeBytesAtPath in
        /// CheckBackupSchedules; below it no scheduled backups are started.
        /// </summary>
        private static ulong MIN_FREE_DISK_SPACE = 1000000000ul;
        /// <summary>
        /// Delay before the free-space check is retried; 300 s becomes a 300000 ms timer interval.
        /// </summary>
        private static int WAIT_FOR_DISK_SPACE_SECONDS = 300;
        private ArqServer _arqServer;
        /// <summary>
        /// Runners currently in progress, read and changed on the main thread; RunBackupPlan adds
        /// at most one per plan UUID and storage location id pair.
        /// </summary>
        private List<BackupRunner> _backupRunners = new List<BackupRunner>();
        /// <summary>
        /// The one schedule timer; each CheckBackupSchedules call stops and disposes the previous
        /// timer before possibly arming a new one, so only the latest timer is live.
        /// </summary>
        private System.Timers.Timer _backupScheduleTimer;
        private RestoreJobManager _restoreJobManager;
        /// <summary>
        /// The same server object as _arqServer, held weakly and cast to AgentDelegate when
        /// activity changes are forwarded.
        /// </summary>
        private WeakReference _agentDelegate;
        /// <summary>
        /// Pause end date set by PauseAllBackupsUntil and cleared by ResumeAllBackups; null when no
        /// pause is in force.
        /// </summary>
        private DateTime? _resumeDateUtc;
        private BackupSetDownloadManager _backupSetDownloadManager;
        private BackupSetUploadManager _backupSetUploadManager;

        /// <summary>
        /// Creates the three managers with this agent as their delegate and subscribes to volume
        /// events. It then hands CacheCleanupJob the server and agent before that class removes
        /// caches for inactive storage locations and schedules cleanups for cached backup sets.
        /// </summary>
        public Agent(ArqServer theArqServer) {
            _agentDelegate = new WeakReference(theArqServer);
            _arqServer = theArqServer;
            _backupRunners = new List<BackupRunner>();
            _restoreJobManager = new RestoreJobManager(this);
            _backupSetDownloadManager = new BackupSetDownloadManager(this);
            _backupSetUploadManager = new BackupSetUploadManager(this);
            VolumeManager.Shared.AddListener(this);

            CacheCleanupJob.SetArqServerAndAgent(theArqServer, this);
            CacheCleanupJob.RemoveCachesForInactiveStorageLocations();
            CacheCleanupJob.ScheduleForAllCachedBackupSets();
        }

        public void StartRestoreJob(Activity theActivity, ActivityLogger theActivityLogger, StorageLocation theStorageLocation, Snapshot theSnapshot, BackupRecord theBackupRecord, Decryptor theDecryptor, string theEncryptionPassword, string theSelectedDiskIdentifier, List<string> theSelectedRelativePaths, Dictionary<string, object> theDestinationParams, bool theOverwriteExistingFiles) {
            _restoreJobManager.StartRestoreJob(theActivity, theActivityLogger, theStorageLocation, theSnapshot, theBackupRecord, theDecryptor, theEncryptionPassword, theSelectedDiskIdentifier, theSelectedRelativePaths, theDestinationParams, theOverwriteExistingFiles);
        }

        public void CancelRestoreJob(string theActivityUUID) {
            _restoreJobManager.CancelRestoreJobWithActivityUUID(theActivityUUID);
        }

        public void StartArq5RestoreJob(Activity theActivity, ActivityLogger theActivityLogger, StorageLocation theStorageLocation, string theComputerUUID, string theBucketUUID, BlobKey theRootTreeBlobKey, string theEncryptionPassword, string theSelectedRelativePath, Dictionary<string, object> theDestinationParams, bool theOverwriteExistingFiles) {
            _restoreJobManager.StartArq5RestoreJob(theActivity, theActivityLogger, theStorageLocation, theComputerUUID, theBucketUUID, theRootTreeBlobKey, theEncryptionPassword, theSelectedRelativePath, theDestinationParams, theOverwriteExistingFiles);
        }

        /// <summary>
        /// Adds the root path "/" to the file change listener, synchronously on the main queue.
        /// </summary>
        public void LatestSnapshotWasDeleted() {
            DispatchQueue.GetMainQueue().ProcessSync(delegate() {
                FileChangeListener.Shared.AddChangedPath("/");
            });
        }

        /// <summary>
        /// The deleter is started and not kept; unlike backup runners, it is never added to
        /// _backupRunners.
        /// </summary>
        public void DeleteBackupSet(Activity theActivity, ActivityLogger theActivityLogger, StorageLocation theStorageLocation, string thePlanUUID) {
            BackupDeleter deleter = new BackupDeleter(theActivity, theActivityLogger, theStorageLocation, thePlanUUID, this);
            deleter.Start();
        }

        public void RecoverDeletedBackupSet(Activity theActivity, ActivityLogger theActivityLogger, StorageLocation theStorageLocation, string thePlanUUID) {
            BackupSetRecoverer recoverer = new BackupSetRecoverer(theActivity, theActivityLogger, theStorageLocation, thePlanUUID, this);
            recoverer.Start();
        }

        public bool DownloadBackupSet(Activity theActivity, ActivityLogger theActivityLogger, StorageLocation theStorageLocation, string theBackupSetUUID, string theDestination, ref FError error) {
            return _backupSetDownloadManager.StartBackupSetDownload(theActivity, theActivityLogger, theStorageLocation, theBackupSetUUID, theDestination, ref error);
        }

        public void AbortBackupSetDownload(string theActivityUUID) {
            _backupSetDownloadManager.AbortBackupSetDownload(theActivityUUID);
        }

        public bool UploadBackupSet(Activity theActivity, ActivityLogger theActivityLogger, StorageLocation theStorageLocation, string theLocalBackupSetPath, ref FError error) {
            return _backupSetUploadManager.StartBackupSetUpload(theActivity, theActivityLogger, theStorageLocation, theLocalBackupSetPath, ref error);
        }

        public void AbortBackupSetUpload(string theActivityUUID) {
            _backupSetUploadManager.AbortBackupSetUpload(theActivityUUID);
        }

        #region BackupRunnerDelegate
        /// <summary>
        /// Called when a runner ends. The runner is removed from the list before any restart,
        /// because RunBackupPlan refuses to start a plan while a runner with the same plan UUID and
        /// storage location id is still listed.
        /// </summary>
        public void BackupRunnerDidFinish(BackupRunner theBackupRunner, bool isRestartRequested) {
            DispatchQueue.AssertOnMainThread();

            // Captured before disposal so that it can still be reported to the delegate
            // afterwards.
            Activity activity = theBackupRunner.Activity();

            _backupRunners.Remove(theBackupRunner);
            // Cache cleanup can only be scheduled for plans that carry a storage location id.
            if (theBackupRunner.OriginalBackupPlan.StorageLocationDbId != null) {
                CacheCleanupJob.ScheduleAfterBackup(theBackupRunner.OriginalBackupPlan.StorageLocationDbId.Value, theBackupRunner.OriginalBackupPlan.PlanUUID);
            }
            theBackupRunner.Dispose();
            if (_agentDelegate != null) {
                (_agentDelegate.Target as AgentDelegate).AgentActivityDidChange(activity);
            }
            // A restart reloads the plan by database id so that edits are picked up. If the plan
            // is no longer active, schedules are rechecked instead. Otherwise the finished
            // runner's validate, retention-only and cleanup-only flags are reused, with
            // isRestarting true.
            if (isRestartRequested) {
                FError error = null;
                BackupPlan backupPlan = _arqServer.BackupPlanWithDbId(theBackupRunner.OriginalBackupPlan.PlanDbId.Value, ref error);
                // When the reload fails, nothing is restarted and no schedule check runs.
                if (backupPlan == null) {
                    log.Error("error re-loading backup plan: " + error.Description);
                }
                else {
                    if (!backupPlan.Active) {
                        log.Info("not restarting backup plan " + backupPlan.PlanUUID + " because it was deleted");
                        this.CheckBackupSchedules();
                    }
                    else {
                        this.RunBackupPlan(backupPlan, theBackupRunner.Validate, theBackupRunner.ApplyRetentionRulesOnly, theBackupRunner.CleanupOnly, isRestartRequested);
                    }
                }
            }
            else {
                // A normal finish rechecks schedules, which rearms the timer and may start other
                // overdue plans.
                CheckBackupSchedules();
            }
        }
        #endregion

        public bool RestoreInProgress {
            get {
                return _restoreJobManager.ContainsUnfinishedJobs();
            }
        }

        /// <summary>
        /// Matches on plan UUID and storage location id together; a runner whose plan has no
        /// storage location id never matches.
        /// </summary>
        public bool IsBackupRunning(long theStorageLocationDbId, string theBackupSetUUID) {
            bool ret = false;
            Action action = new Action(delegate () {
                foreach (BackupRunner runner in _backupRunners) {
                    BackupPlan plan = runner.OriginalBackupPlan;
                    if (plan.PlanUUID == theBackupSetUUID) {
                        if (plan.StorageLocationDbId != null) {
                            if (plan.StorageLocationDbId.Value == theStorageLocationDbId) {
                                ret = true;
                                break;
                            }
                        }
                    }
                }
            });
            // The list is read only on the main queue thread. The search runs directly when
            // already there; from other threads it is handed to the main queue synchronously, and
            // ret is read after that call returns.
            if (System.Threading.Thread.CurrentThread == DispatchQueue.GetMainQueue().Thread) {
                action();
            }
            else {
                DispatchQueue.GetMainQueue().ProcessSync(action);
            }
            return ret;
        }

        public void ActivityDidChange(Activity theActivity) {
            (_agentDelegate.Target as AgentDelegate).AgentActivityDidChange(theActivity);
        }

        /// <summary>
        /// Must run on the main thread. The timer handlers below reach it through the main queue
        /// because System.Timers.Timer raises Elapsed on a pool thread.
        /// </summary>
        public void CheckBackupSchedules() {
            log.Debug("checking backup schedules");
            DispatchQueue.AssertOnMainThread();
            // The old timer is discarded first, so a timer is live only if this call arms one. A
            // System.Timers.Timer repeats by default, and disposing it here is what ends it.
            if (_backupScheduleTimer != null) {
                _backupScheduleTimer.Stop();
                _backupScheduleTimer.Dispose();
                _backupScheduleTimer = null;
            }

            FError error = null;

            // Low space on C: arms the retry timer and returns without starting any backups.
            ulong? freeBytes = LocalFileManagerImpl.FreeBytesAtPath("/C", ref error);
            // If free space cannot be read, the error is logged and scheduling proceeds as though
            // space were sufficient.
            if (freeBytes == null) {
                log.Error("checking free space on C:\\: " + error.Description);
            }
            else if (freeBytes.Value < MIN_FREE_DISK_SPACE) {
                // 300 × 1000 = 300000 ms. The handler re-enters this method on the main queue,
                // which disposes this timer before checking space again.
                _backupScheduleTimer = new System.Timers.Timer(WAIT_FOR_DISK_SPACE_SECONDS * 1000);
                _backupScheduleTimer.Elapsed += delegate (object sender, ElapsedEventArgs e) {
                    DispatchQueue.GetMainQueue().ProcessSync(delegate () {
                        this.CheckBackupSchedules();
                    });
                };
                _backupScheduleTimer.Start();
                return;
            }

            int backupsStarted = 0;

            DateTime now = DateTime.UtcNow;
            DateTime earliestNextBackupDateUtc;
            List<FError> errors;
            List<BackupPlan> backupPlans;
            // MaxValue stands for "no future backup found"; the end of the method compares against
            // it to decide whether to arm a timer.
            earliestNextBackupDateUtc = DateTime.MaxValue.ToUniversalTime();
            // If the plans cannot be read, nothing starts, and because the earliest date stays at
            // MaxValue no timer is armed.
            backupPlans = _arqServer.ActiveBackupPlans(out errors, ref error);
            if (backupPlans == null) {
                log.Error("error reading backup plans: " + error.Description);
            }
            else {
                // Runners whose plan database id is absent from the active plans are asked to
                // stop. This loop only calls Stop and removes nothing from the list it iterates.
                foreach (BackupRunner runner in _backupRunners) {
                    bool backupPlanExists = false;
                    foreach (BackupPlan bp in backupPlans) {
                        if (bp.PlanDbId == runner.OriginalBackupPlan.PlanDbId) {
                            backupPlanExists = true;
                            break;
                        }
                    }
                    if (!backupPlanExists) {
                        log.Info("stopping backup that was deleted: " + runner.OriginalBackupPlan.PlanUUID);
                        runner.Stop("Backup was deleted");
                    }
                }
                // If storage locations cannot be read, no plan is checked in this round.
                List<StorageLocation> storageLocations = _arqServer.ActiveStorageLocations(ref error);
                if (storageLocations == null) {
                    log.Error("error reading storage locations: " + error.Description);
                }
                else {
                    foreach (BackupPlan bp in backupPlans) {
                        // A plan whose lasts fail to load is skipped, and the remaining plans are
                        // still checked.
                        PlanLasts planLasts = PlanLasts.New(bp.PlanDbId.Value, ref error);
                        if (planLasts == null) {
                            log.Error("error loading plan lasts: " + error.Description);
                        }
                        else {
                            DateTime? lastSessionEndDateUtc = planLasts.LastSessionEndDateUtc;
                            // A plan that has never finished a session is timed from its creation
                            // date.
                            if (lastSessionEndDateUtc == null) {
                                lastSessionEndDateUtc = bp.CreationDateUtc;
                            }
                            DateTime? nextScheduledBackupDateUtc = bp.NextScheduledBackupDateUtcWithLastSessionEndDate(lastSessionEndDateUtc.Value);
                            log.Debug("current time: " + now.ToString() + " UTC");
                            log.Debug("nextScheduledBackupDateUtc: " + nextScheduledBackupDateUtc.ToString());
                            // A plan with no next date neither starts nor affects the timer.
                            if (nextScheduledBackupDateUtc == null) {
                                log.Debug("no next scheduled backup date");
                            }
                            else if (nextScheduledBackupDateUtc.Value < now) {
                                log.Debug("time to start backup");
                                // Same matching rule as RunBackupPlan: plan UUID plus storage
                                // location id.
                                bool backupAlreadyRunning = false;
                                foreach (BackupRunner runner in _backupRunners) {
                                    if (runner.OriginalBackupPlan.PlanUUID.Equals(bp.PlanUUID)) {
                                        if (runner.OriginalBackupPlan.StorageLocationDbId == bp.StorageLocationDbId) {
                                            backupAlreadyRunning = true;
                                            break;
                                        }
                                    }
                                }
                                if (!backupAlreadyRunning) {
                                    RunBackupPlan(bp, false, false, false, false);
                                    backupsStarted++;
                                }
                            }
                            else {
                                log.Debug("not time to start backup " + bp.PlanUUID + "; next backup time is " + nextScheduledBackupDateUtc.Value.ToString() + " UTC");

                                if (nextScheduledBackupDateUtc < earliestNextBackupDateUtc) {
                                    earliestNextBackupDateUtc = nextScheduledBackupDateUtc.Value;
                                }
                            }
                        }
                    }
                }
            }

            log.Debug("earliest next backup date: " + earliestNextBackupDateUtc.ToString() + " UTC");
            // Equal to MaxValue means no plan is due later, so no timer is armed; a later check
            // then comes only from another call, such as BackupRunnerDidFinish.
            if (earliestNextBackupDateUtc.Equals(DateTime.MaxValue.ToUniversalTime())) {
                if (backupsStarted > 0) {
                    log.Debug("backups started: " + backupsStarted);
                }
                else {
                    log.Debug("no backup scheduled");
                }
            }
            else {
                log.Debug("next backup time: " + earliestNextBackupDateUtc.ToString() + " UTC");
                // Seconds until the earliest date, plus 5. For example, a date 120 s away gives
                // 125 s and then 125000 ms.
                double timeUntilNext = Selrinor.Dates.TimeIntervalSince1970(earliestNextBackupDateUtc) - Selrinor.Dates.TimeIntervalSince1970(now);
                timeUntilNext += 5;
                if (timeUntilNext <= 0) {
                    timeUntilNext = 5;
                }
                log.Debug("setting timer to check backup schedules again in " + timeUntilNext + " seconds");
                double milliseconds = timeUntilNext * 1000;
                // The interval is capped at int.MaxValue ms (about 24.8 days); a later date is
                // then reached by rechecking when that timer fires.
                if (milliseconds > int.MaxValue) {
                    milliseconds = int.MaxValue;
                }
                _backupScheduleTimer = new System.Timers.Timer(milliseconds);
                _backupScheduleTimer.Elapsed += delegate (object sender, ElapsedEventArgs e) {
                    DispatchQueue.GetMainQueue().ProcessSync(delegate () {
                        log.Debug("timer elapsed; checking backup schedules");
                        this.CheckBackupSchedules();
                    });
                };
                _backupScheduleTimer.Start();
            }
        }

        /// <summary>
        /// Starts one runner for a plan. It requires the main thread and a plan whose
        /// StorageLocationDbId is set, since .Value is read directly. It returns without starting
        /// when the storage location lookup fails, when a runner for the same plan UUID and storage
        /// location id exists, or when the activity cannot be inserted.
        /// </summary>
        public void RunBackupPlan(BackupPlan theBackupPlan, bool theValidate, bool theApplyRetentionRulesOnly, bool theCleanupOnly, bool isRestarting) {
            DispatchQueue.AssertOnMainThread();

            FError error = null;
            ArqServer arqServer = _arqServer;
            StorageLocation storageLocation = arqServer.StorageLocationWithDbId(theBackupPlan.StorageLocationDbId.Value, ref error);
            if (storageLocation == null) {
                log.Error("failed to find storage location for backup plan " + theBackupPlan.PlanUUID + ": " + error.Description);
                return;
            }

            foreach (BackupRunner existingRunner in _backupRunners) {
                if (existingRunner.PlanUUID.Equals(theBackupPlan.PlanUUID)) {
                    if (existingRunner.OriginalBackupPlan.StorageLocationDbId == theBackupPlan.StorageLocationDbId) {
                        log.Info("plan " + theBackupPlan.PlanUUID + " is already running");
                        return;
                    }
                }
            }

            string appVersion = Agent.GetAppVersion();

            // A fresh random UUID is generated on every run and used as the UUID of both the
            // activity logger and the activity.
            string activityUUID = Strings.StringWithRandomUUID();
            DateTime now = DateTime.UtcNow;
            ActivityLogger activityLogger = ActivityLogger.NewBackupLogger(theBackupPlan.PlanUUID, now, activityUUID);
            // Label precedence is validate, then retention, then cleanup. For example, validate
            // and cleanup both true give "validate". All three flags still go to the runner
            // unchanged.
            string backupType = "backup";
            if (theValidate) {
                backupType = "validate";
            }
            else if (theApplyRetentionRulesOnly) {
                backupType = "retention";
            }
            else if (theCleanupOnly) {
                backupType = "cleanup";
            }
            // The activity starts as "Initializing" with category "backup" and the chosen label.
            // It is tied to the plan, its storage location and the logger's local and remote log
            // locations.
            Activity activity = new Activity(now, now, Activity.CURRENT_DATA_VERSION, activityUUID, "backup", backupType,
                "Initializing", 0, 0, null, null, 0, 0, null, null, null, false, null, theBackupPlan.PlanUUID,
                theBackupPlan.PlanDbId.Value, theBackupPlan.StorageLocationDbId, activityLogger.LocalLogPath,
                activityLogger.RemoteLogDir, 0, null, null, null, null, null);
            // The activity is stored before the runner exists; on failure no runner is created.
            if (!arqServer.InsertActivity(activity, ref error)) {
                log.Error("failed to create backup activity: " + error.Description);
                return;
            }

            // After construction, the server is told of the new activity, the runner is started
            // with the restart flag, and only then is it added to the list.
            BackupRunner runner = new BackupRunner(this, _arqServer, theBackupPlan, activityLogger, storageLocation, activity, appVersion,
                theValidate, theApplyRetentionRulesOnly, theCleanupOnly);
            _arqServer.AgentActivityDidChange(runner.Activity());
            runner.Start(isRestarting);
            _backupRunners.Add(runner);
            // A pause still in the future carries over to the new runner; one already past is not
            // applied, but it stays stored.
            if (_resumeDateUtc != null) {
                if (_resumeDateUtc.Value > now) {
                    runner.SetManualResumeDateUtc(_resumeDateUtc);
                }
            }
        }

        /// <summary>
        /// Stops only the first runner matching plan UUID and storage location id.
        /// </summary>
        public void StopBackup(BackupPlan theBackupPlan) {
            DispatchQueue.AssertOnMainThread();
            foreach (BackupRunner runner in _backupRunners) {
                if (runner.OriginalBackupPlan.PlanUUID.Equals(theBackupPlan.PlanUUID)) {
                    if (runner.OriginalBackupPlan.StorageLocationDbId == theBackupPlan.StorageLocationDbId) {
                        runner.Stop("Stop was requested");
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Applies to runners already running and is stored so that runners started later also
        /// receive it.
        /// </summary>
        public void PauseAllBackupsUntil(DateTime theResumeDateUtc) {
            DispatchQueue.AssertOnMainThread();
            foreach (BackupRunner runner in _backupRunners) {
                runner.SetManualResumeDateUtc(theResumeDateUtc);
            }
            _resumeDateUtc = theResumeDateUtc;
        }

        public void ResumeAllBackups() {
            DispatchQueue.AssertOnMainThread();
            foreach (BackupRunner runner in _backupRunners) {
                runner.SetManualResumeDateUtc(null);
            }
            _resumeDateUtc = null;
        }

        public DateTime? ResumeDateUtc() {
            return _resumeDateUtc;
        }

        /// <summary>
        /// Restarts every matching runner, not only the first as StopBackup does.
        /// </summary>
        public void BackupPlanWasModified(BackupPlan theBackupPlan) {
            DispatchQueue.AssertOnMainThread();
            foreach (BackupRunner runner in _backupRunners) {
                if (runner.OriginalBackupPlan.PlanUUID.Equals(theBackupPlan.PlanUUID)) {
                    if (runner.OriginalBackupPlan.StorageLocationDbId == theBackupPlan.StorageLocationDbId) {
                        runner.Restart();
                    }
                }
            }
        }

        #region VolumeManagerListener
        /// <summary>
        /// Reports the new mount point to the file change listener and the volume to the server;
        /// unmount and removal events are not acted on.
        /// </summary>
        public void VolumeManagerVolumeWasAdded(Volume theVolume) {
            FileChangeListener.Shared.AddChangedPath(theVolume.MountPoint);
            _arqServer.VolumeWasAdded(theVolume);
        }

        public void VolumeManagerVolumeWillUnmount(Volume theVolume) {
        }

        public void VolumeManagerVolumeWasRemoved(Volume theVolume) {
        }
        #endregion

        #region RestoreJobManagerDelegate
        /// <summary>
        /// Restore, download and upload progress all reach the delegate through the same
        /// AgentActivityDidChange call used for backups.
        /// </summary>
        public void RestoreActivityDidChange(Activity theActivity) {
            (_agentDelegate.Target as AgentDelegate).AgentActivityDidChange(theActivity);
        }

        public void RestoreActivityDidFinish(Activity theActivity) {
            (_agentDelegate.Target as AgentDelegate).AgentActivityDidChange(theActivity);
        }
        #endregion

        #region BackupSetDownloadManagerDelegate
        public void DownloadActivityDidChange(Activity theActivity) {
            (_agentDelegate.Target as AgentDelegate).AgentActivityDidChange(theActivity);
        }
        #endregion

        #region BackupSetUploadManagerDelegate
        public void UploadActivityDidChange(Activity theActivity) {
            (_agentDelegate.Target as AgentDelegate).AgentActivityDidChange(theActivity);
        }
        #endregion
    }
}
