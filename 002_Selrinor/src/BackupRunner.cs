/*
 * Runs a session of one backup plan against one storage location: a backup, a validation, a
 * retention-only run or a cleanup-only run. Start launches a runner thread (RunPlan, then
 * DoRunPlan's license, script, network and reachability checks, Initialize's storage, key,
 * database and folder setup, and BackUp) and a reporting thread that refreshes pause state and
 * publishes Activity every three seconds. Workers pop items from two LIFO stacks, each a list lock
 * plus a counting semaphore; outstanding-item counters change only on their own dispatch queues,
 * and error and upload bookkeeping runs on the main queue. Stop ends work by pushing sentinel
 * items.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Linq;
using System.Threading;
using System.Collections.Concurrent;
using System.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Reflection;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Management;
using System.Text;
using log4net;
namespace Selrinor
{
    // CommitMigratorDelegate,SnapshotMigratorDelegate,BackupSetDBLoaderDelegate,OpDelegate,VolumeManagerListener,NodeSink
    public class BackupRunner : IDisposable, CommitMigratorDelegate, SnapshotMigratorDelegate, BackupSetDBLoaderDelegate, OpDelegate, VolumeManagerListener, NodeSink
    {
        private const double FULL_VACUUM_MIN_FREE_PERCENT = 10.0; // full VACUUM only when free >= this fraction of the file
        private const long FULL_VACUUM_MIN_FREE_BYTES = 1000000000; // ...or free bytes >= this
        private const long FULL_VACUUM_DISK_MARGIN_BYTES = 1000000000; // full VACUUM needs ~db size + this margin of free disk space
        private const long INCREMENTAL_VACUUM_CHUNK_PAGES = 25600; // ~100 MB of pages per incremental_vacuum call
        /// <summary>
        /// These match the values of SQLite's auto_vacuum setting as GetPageStats reports them;
        /// CompactBackupSetDB acts only on these two and returns without vacuuming for any other
        /// mode.
        /// </summary>
        private const int SQLITE_AUTO_VACUUM_NONE = 0;
        private const int SQLITE_AUTO_VACUUM_INCREMENTAL = 2;
        /// <summary>
        /// Seconds in a day, 86,400, used to turn lock-day counts into the seconds that
        /// DateTime.AddSeconds takes; for example 30 lock days plus a 7-day refresh interval gives
        /// 37 × 86,400 = 3,196,800 seconds after now.
        /// </summary>
        public static double OBJECT_LOCK_SECONDS_PER_DAY
        {
            get
            {
                return 24 * 3600;
            }
        }
        /// <summary>
        /// Guards _stopRequested and _stopRequestReason, which Stop may write from any thread while
        /// workers and the reporting thread read them through StopRequested.
        /// </summary>
        private readonly object _stopRequestedLock = new object();
        /// <summary>
        /// Guards _datalessSkipCount, which workers bump concurrently through DidSkipDatalessFile
        /// and RunPlan reads once near the end of the run.
        /// </summary>
        private readonly object _datalessSkipCountLock = new object();
        /// <summary>
        /// Serialises CheckFreeSpace so that only one caller queries the storage location once the
        /// check interval has passed, and so that the _noFreeSpace latch is set and read
        /// consistently.
        /// </summary>
        private readonly object _freeSpaceLock = new object();
        /// <summary>
        /// Guards the per-drive cache of source free space that FreeBytesForVolumeContaining reads
        /// and refreshes from several worker threads.
        /// </summary>
        private readonly object _sourceFreeSpaceLock = new object();
        // volume drive letter (upper case, e.g. 'C') -> (free bytes, checked at)
        private Dictionary<char, Tuple<long, DateTime>> _sourceFreeBytesByDriveLetter = new Dictionary<char, Tuple<long, DateTime>>();
        /// <summary>
        /// A cached source-drive free-space figure younger than this many seconds is returned as
        /// is; an older one triggers a fresh DriveInfo query.
        /// </summary>
        private static readonly double SOURCE_FREE_SPACE_CACHE_SECONDS = 5.0;
        /// <summary>
        /// Guards _paused and _pauseReason, written by the reporting thread through
        /// ResetPausedState and read by RunPlan's wait loop and by Activity.
        /// </summary>
        private readonly object _pausedLock = new object();
        /// <summary>
        /// Guards _manualResumeDateUtc, which SetManualResumeDateUtc writes from outside and the
        /// reporting thread reads every tick.
        /// </summary>
        private readonly object _manualResumeDateLock = new object();
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// With the multiplier and cap below this sets how long backup workers run between saves of
        /// in-progress records: rounds last 15, 75, 375 and then 900 seconds for every later round.
        /// </summary>
        private static readonly long INITIAL_SECONDS_BETWEEN_COMMITS = 15;
        private static readonly double SECONDS_BETWEEN_COMMITS_MULTIPLIER = 5;
        private static readonly long MAX_SECONDS_BETWEEN_COMMITS = 900;
        private static readonly double MAX_FREE_SPACE_CHECK_INTERVAL = 120; // seconds
        /// <summary>
        /// CheckFreeSpace treats fewer than 1,000,000,000 free bytes under the plan's folder on the
        /// storage location as full and latches _noFreeSpace.
        /// </summary>
        private static readonly UInt64 MINIMUM_FREE_SPACE_ON_TARGET = 1000000000;
        /// <summary>
        /// Thirty days in seconds, 2,592,000; CheckLicense fails a non-lifetime license only when
        /// it is past expiry by more than this and a server refresh also fails.
        /// </summary>
        private static readonly long EXPIRATION_GRACE_SECONDS = (long)((double)(60 * 60 * 24) * 30);
        /// <summary>
        /// CreateVSSVolume tries at most this many times and sleeps VSS_RETRY_SLEEP seconds after
        /// an attempt only when that attempt failed with code -49.
        /// </summary>
        private static readonly int MAX_VSS_TRIES = 3;
        private static readonly int VSS_RETRY_SLEEP = 30; // seconds

        /// <summary>
        /// Days after the last back-up-and-validate session start after which
        /// SaveLastBackupSessionStartDate switches _validate on for FOLDER, SFTP and PCLOUD storage
        /// locations.
        /// </summary>
        private static long BACKUP_AND_VALIDATE_INTERVAL_DAYS
        {
            get
            {
                return 30;
            }
        }

        /// <summary>
        /// Must be called on the main thread. Copies the plan's settings into fields, builds the
        /// calculate and backup stacks and workers, and starts two background threads that pump the
        /// calculate-items and backup-items dispatch queues; no backup work begins until Start.
        /// </summary>
        public BackupRunner(Agent theAgent, ArqServer theArqServer, BackupPlan thePlan, ActivityLogger theActivityLogger, StorageLocation theStorageLocation, Activity theActivity, string theArqVersion, bool theValidate, bool theApplyRetentionRulesOnly, bool theCleanupOnly)
        {
            DispatchQueue.AssertOnMainThread();
            _agent = theAgent;
            _arqServer = theArqServer;
            _originalBackupPlan = thePlan;
            // Captured once here; when Initialize later replaces _originalBackupPlan these lock
            // settings are not re-read, and they are what PutTree, PutBlob and PutBackupRecord
            // pass on.
            _objectLockDays = _originalBackupPlan.ObjectLockDays;
            _objectLockUpdateIntervalDays = _originalBackupPlan.ObjectLockUpdateIntervalDays;
            _storageLocation = theStorageLocation;
            _activity = theActivity;
            _arqVersion = theArqVersion;
            _validate = theValidate;
            _applyRetentionRulesOnly = theApplyRetentionRulesOnly;
            _cleanupOnly = theCleanupOnly;
            _activityType = BackupActivityType.kActivityTypeInitializing;
            _backupRunnerFoldersByBackupFolderUUID = new Dictionary<string, BackupRunnerFolder>();
            _allBackupRecordsAreComplete = false;

            _calculateBackupItemStack = new List<BackupItem>();
            // Counting semaphore paired with the list: every pushed item releases one count, so a
            // pop first waits for a count and then takes the top item under the list lock.
            _calculateBackupItemStackSemaphore = new SemaphoreSlim(initialCount: 0);
            // The single calculate-only worker (id 0) scans without uploading; its reported status
            // feeds the calculated totals in Activity once the calculate pass ends.
            _calculateWorker = new BackupItemWorker(0, this, true);

            // The default stays in effect when the config file cannot be loaded; the load error is
            // not reported.
            this.CpuUsageFactor = FenneDorConfig.DEFAULT_CPU_USAGE_FACTOR;
            FError error = null;
            FenneDorConfig config = FenneDorConfig.NewFromFile(ref error);
            if (config != null)
            {
                this.CpuUsageFactor = config.CpuUsageFactor;
            }

            // Int32.MaxValue effectively disables throttling sleeps, which is what a CpuUsage of
            // 100 or more gets.
            _iterationsBetweenSleeps = Int32.MaxValue;
            long cpuUsage = _originalBackupPlan.CpuUsage;
            if (cpuUsage < 100)
            {
                double factor = this.CpuUsageFactor;
                // cpuUsage == 0 -> sleep the longest
                // cpuUsage == 99 -> sleep almost never
                _iterationsBetweenSleeps = (int)((double)cpuUsage * factor);
                // Clamped to at least 1 so that a CpuUsage of 0, or a product that truncates to 0,
                // still gives a usable count; for example CpuUsage 50 with factor 2.0 gives 100,
                // and CpuUsage 0 gives 1.
                if (_iterationsBetweenSleeps == 0)
                {
                    _iterationsBetweenSleeps = 1;
                }
                log.Debug("iterations between sleeps: " + _iterationsBetweenSleeps.ToString());
            }

            // Used by BackUp and RunPlan to run the calculate worker and then wait for it to
            // return.
            _calculateWorkerGroup = new DispatchGroup();
            // Serialises every change to _outstandingCalculateItemsCount; the thread started below
            // runs its event loop as a background thread, so it does not keep the process alive.
            _calculateItemsQueue = new DispatchQueue();
            Thread calculateItemsQueueThread = new Thread(new ThreadStart(() =>
            {
                _calculateItemsQueue.ProcessEvents();
            }))
            {
                IsBackground = true,
                Name = "OutstandingCalculateSVsCount"
            };
            calculateItemsQueueThread.Start();

            _backupBackupItemStack = new List<BackupItem>();
            _backupBackupItemStackSemaphore = new SemaphoreSlim(initialCount: 0);

            // One worker per configured thread; BackUp indexes this list by thread number and may
            // start fewer of them in a round when a fixed throttle limits the thread count.
            _backupWorkers = new List<BackupItemWorker>();
            log.Debug("creating backup workers");
            for (int i = 0; i < thePlan.ThreadCount; i++)
            {
                _backupWorkers.Add(new BackupItemWorker(i, this, false));
            }

            // Serialises SetBackupNode, which writes each folder's final backup record and changes
            // _outstandingBackupItemsCount, so those record writes happen one at a time.
            _backupItemsQueue = new DispatchQueue();
            Thread backupItemQueueThread = new Thread(new ThreadStart(() =>
            {
                _backupItemsQueue.ProcessEvents();
            }))
            {
                IsBackground = true,
                Name = "BackupItems"
            };
            backupItemQueueThread.Start();

            // Every recorded error lands here; a non-empty list blocks retention, budget
            // enforcement and unreferenced-data removal in BackUp and decides email reports in
            // RunPlan.
            _allBackupRecordErrors = new List<BackupRecordError>();
            _nonFolderSpecificBackupRecordErrors = new List<BackupRecordError>();

            // Records errors against this activity's UUID, alongside the in-memory lists kept by
            // ErrorOccurred.
            _activityErrorRecorder = new ActivityErrorRecorder(theArqServer, theActivity.UUID);

            // Keyed by worker id and replaced wholesale by BackupItemWorkerDidUpdateStatus on the
            // main queue; Activity sums the values each time it is built.
            _calculateItemWorkerStatusesById = new Dictionary<int, ItemWorkerStatus>();
            _backupItemWorkerStatusesById = new Dictionary<int, ItemWorkerStatus>();

            _activityLogger = theActivityLogger;
            _uploadingFiles = new List<UploadingFile>();
            _vssVolumes = new List<VSSVolume>();
            _noIdleSleep = new NoIdleSleep();
            _freeSpaceLock = new object();

            // A missing pauseDuringWindow key leaves the pause window off; when present its value
            // is cast straight to bool.
            Dictionary<string, object> scheduleJSON = _originalBackupPlan.ScheduleJSON;
            if (scheduleJSON.ContainsKey("pauseDuringWindow"))
            {
                _pauseDuringWindow = (bool)(scheduleJSON["pauseDuringWindow"]);
            }
            else
            {
                _pauseDuringWindow = false;
            }
            if (_pauseDuringWindow)
            {
                _pauseFrom = scheduleJSON["pauseFrom"] as string;
                
                // pauseFrom must split into exactly two parts on ':'; for example '23:30' becomes
                // minute 23 × 60 + 30 = 1,410 of the local day.
                string[] parts = _pauseFrom.Split(':');

                if (parts.Length != 2)
                {
                    log.Warn("invalid pause-from: " + _pauseFrom);
                    // A malformed start time turns the whole window off, though pauseTo is still
                    // parsed below.
                    _pauseDuringWindow = false;
                }
                else
                { 
                    int pauseFromHour = Int32.Parse(parts[0]);
                    int pauseFromMinute = Int32.Parse(parts[1]);
                    _pauseFromMinuteLocal = (pauseFromHour * 60) + pauseFromMinute;
                }

                _pauseTo = scheduleJSON["pauseTo"] as string;
                string[] pauseTo = _pauseTo.Split(':');
                // Same rule as pauseFrom; for example '07:00' becomes minute 420, and a malformed
                // value also turns the window off.
                if (pauseTo.Length != 2)
                {
                    log.Warn("invalid pause-to: " + _pauseTo);
                    _pauseDuringWindow = false;
                }
                else
                {
                    int pauseToHour = Int32.Parse(pauseTo[0]);
                    int pauseToMinute = Int32.Parse(pauseTo[1]);
                    _pauseToMinuteLocal = (pauseToHour * 60) + pauseToMinute;
                }
            }
        }

        public string PlanUUID
        {
            get
            {
                return _originalBackupPlan.PlanUUID;
            }
        }
        public BackupPlan OriginalBackupPlan
        {
            get
            {
                return _originalBackupPlan;
            }
        }
        public bool Validate
        {
            get
            {
                return _validate;
            }
        }
        public bool ApplyRetentionRulesOnly
        {
            get
            {
                return _applyRetentionRulesOnly;
            }
        }
        public bool CleanupOnly
        {
            get
            {
                return _cleanupOnly;
            }
        }
        public double CpuUsageFactor
        {
            get;
            private set;
        }

        /// <summary>
        /// Domain given to every FError this class creates itself.
        /// </summary>
        public string GetErrorDomain()
        {
            return "BackupRunnerErrorDomain";
        }

        /// <summary>
        /// Does nothing once Dispose has nulled the activity logger.
        /// </summary>
        public void WriteActivityLogLine(string line)
        {
            if (_activityLogger != null)
            {
                _activityLogger.WriteLine(line);
            }
        }

        /// <summary>
        /// May be called from several workers at once, hence the lock; RunPlan reports the total
        /// once at the end.
        /// </summary>
        public void DidSkipDatalessFile()
        {
            lock (_datalessSkipCountLock)
            {
                _datalessSkipCount++;
            }
        }

        /// <summary>
        /// Valid only after Start has set _changedDirSet.
        /// </summary>
        public bool RealPathIsChanged(string thePathOnDisk)
        {
            return _changedDirSet.RealPathIsChanged(thePathOnDisk);
        }

        /// <summary>
        /// Must run on the main thread. Takes the plan's changed-directory checkpoint, widens it
        /// for unwatched volumes and, on a restart, for the root path, then starts the runner
        /// thread and returns at once.
        /// </summary>
        public void Start(bool isRestarting)
        {
            DispatchQueue.AssertOnMainThread();

            log.Info("BackupRunner: starting");

            // The same set object is reported back at the end of the run as fully or not fully
            // backed up, so it must be kept for the whole run.
            _changedDirSet = FileChangeListener.Shared.SaveCheckpointForId(_originalBackupPlan.PlanDbId.Value);
            AddUnknownVolumesToChangedDirSet(_changedDirSet);

            if (isRestarting)
            {
                // A restarted run adds the root path to the changed set.
                _changedDirSet.AddRealPath("/");
            }

            Thread backupRunnerThread = new Thread(new ThreadStart(() =>
            {
                // Cleared here and set in the finally below; the reporting thread polls it to know
                // when to publish the last activity and call BackupRunnerDidFinish.
                _runFinished = false;
                Thread reportingThread = new Thread(new ThreadStart(() =>
                {
                    while (true)
                    {
                        // Each tick recomputes the pause state first, so RunPlan's wait loop and
                        // the published activity reflect the manual resume date, the pause window
                        // and battery power.
                        ResetPausedState();

                        // Activity asserts the main thread, so it is built inside a synchronous
                        // main-queue call.
                        DispatchQueue.GetMainQueue().ProcessSync(new Action(() =>
                        {
                            Activity theActivity = this.Activity();
                            _agent.ActivityDidChange(theActivity);
                        }));
                        // Once the runner thread has finished, one last activity goes out and the
                        // agent learns the run ended, along with whether Restart asked for it;
                        // then the loop exits.
                        if (_runFinished)
                        {
                            DispatchQueue.GetMainQueue().ProcessSync(new Action(() =>
                            {
                                Activity theActivity = this.Activity();
                                _agent.ActivityDidChange(theActivity);
                                log.Debug("calling BackupRunnerDidFinish");
                                _agent.BackupRunnerDidFinish(this, _restartRequested);
                            }));
                            break;
                        }
                        // Activity is republished about every three seconds while the run lasts.
                        Thread.Sleep(3000);
                    }
                    log.Debug("activity reporting loop exiting");
                }))
                {
                    IsBackground = true,
                    Name = "BackupRunnerReporting-" + _originalBackupPlan.PlanUUID
                };
                reportingThread.Start();

                try
                {
                    // Runs the whole session on this thread; exceptions escaping it are only
                    // logged, and the finally still lets the reporting loop end.
                    RunPlan();
                    DispatchQueue.GetMainQueue().ProcessSync(new Action(() =>
                    {
                        // The checkpoint counts as fully backed up only when RunPlan found no stop
                        // request and every folder's latest record complete, and no error was
                        // recorded at all; otherwise the listener is told the set was not fully
                        // backed up.
                        if (_allBackupRecordsAreComplete && _allBackupRecordErrors.Count == 0)
                        {
                            FileChangeListener.Shared.ChangedDirSetDidBackUpCompletely(_changedDirSet, (long)(_originalBackupPlan.PlanDbId), _originalBackupPlan.PlanUUID);
                        }
                        else
                        {
                            FileChangeListener.Shared.ChangedDirSetDidNotBackUpCompletely(_changedDirSet, (long)(_originalBackupPlan.PlanDbId), _originalBackupPlan.PlanUUID);
                        }
                    }));
                    log.Debug("RunPlan finished");
                }
                catch (Exception e)
                {
                    log.Debug(e.ToString());
                    log.Error("backup run thread: " + e.Message);
                }
                finally
                {
                    _runFinished = true;
                }
            }))
            {
                IsBackground = true,
                Name = "BackupRunner-" + _originalBackupPlan.PlanUUID
            };
            backupRunnerThread.Start();
        }

        /// <summary>
        /// For each drive whose Unix-style path is a single component, such as '/C', adds it to the
        /// changed set unless the Windows service already watches that drive letter; with no
        /// service running every drive root is added.
        /// </summary>
        private void AddUnknownVolumesToChangedDirSet(ChangedDirSet theChangedDirSet)
        {
            try
            {
                foreach (DriveInfo driveInfo in DriveInfo.GetDrives())
                {
                    string winPath = driveInfo.Name;
                    FError error = null;
                    string unixPath = Strings.GetUnixPathForWindowsPath(winPath, ref error);
                    // A drive whose path cannot be converted is logged and skipped; the rest are
                    // still examined.
                    if (unixPath == null)
                    {
                        log.Error(error);
                        continue;
                    }
                    // Matches only single-component paths: '/C' matches, '/C/Users' does not.
                    Match match = Regex.Match(unixPath, "^/(\\w+)$");
                    if (match.Success)
                    {
                        // Is a mount point.
                        // Check to see if we're already listening for this volume.
                        string driveLetter = match.Groups[1].Value;
                        if (WindowsService.Shared == null || (WindowsService.Shared != null && !WindowsService.Shared.ContainsWatchedDeviceForDriveLetter(driveLetter)))
                        {
                            if (WindowsService.Shared == null)
                            {
                                log.Info("DEBUG MODE: adding changed dir " + winPath);
                            }
                            else
                            {
                                log.Info("adding mount point of unknown volume as a changed dir: " + winPath);
                            }
                            theChangedDirSet.AddRealPath(unixPath);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Failures here are logged and swallowed, so Start goes on with whatever was added
                // before the exception.
                log.Debug(e);
                log.Error("exception adding unknown volumes to changed dir set: " + e.Message);
            }
        }

        /// <summary>
        /// Sets the stop flag and reason, then wakes every blocked worker: one sentinel goes to the
        /// calculate stack and one per backup worker to the backup stack. Calling it again
        /// overwrites the reason and pushes more sentinels.
        /// </summary>
        public void Stop(String theReason)
        {
            log.Info("stop requested: " + theReason);

            lock (_stopRequestedLock)
            {
                _stopRequested = true;
                _stopRequestReason = theReason;
            }

            PushCalculateBackupItem(new SentinelBackupItem());
            for (int i = 0; i < _backupWorkers.Count; i++)
            {
                PushBackupBackupItem(new SentinelBackupItem());
            }
        }

        public bool StopRequested()
        {
            lock (_stopRequestedLock)
            {
                return _stopRequested;
            }
        }

        /// <summary>
        /// Returns the reason along with the flag; the reason is null until Stop has been called.
        /// </summary>
        private bool StopRequested(out string outStopReason)
        {
            lock (_stopRequestedLock)
            {
                outStopReason = _stopRequestReason;
            }
            return _stopRequested;
        }

        /// <summary>
        /// The flag is set before Stop so the reporting thread passes it to BackupRunnerDidFinish.
        /// </summary>
        public void Restart()
        {
            _restartRequested = true;
            Stop("Restarting");
        }

        // These are public only to be accessible from the BackupItemWorker class.
        public void PushCalculateBackupItem(BackupItem theItem)
        {
            lock (_calculateBackupItemStack)
            {
                _calculateBackupItemStack.Add(theItem);
                _calculateBackupItemStackSemaphore.Release(1);
            }
        }

        public void PushCalculateBackupItems(List<BackupItem> theItems)
        {
            // Empty lists are skipped because SemaphoreSlim.Release throws for a count below one.
            if (theItems.Count > 0)
            {
                lock (_calculateBackupItemStack)
                {
                    _calculateBackupItemStack.AddRange(theItems);
                    _calculateBackupItemStackSemaphore.Release(theItems.Count);
                }
            }
        }

        /// <summary>
        /// Waits up to theWaitMilliseconds for a count and returns null on timeout. The most
        /// recently pushed item is taken. A count can also be granted while the list is empty,
        /// because RunPlan clears the lists without draining the semaphore, and null is returned
        /// then too.
        /// </summary>
        public BackupItem PopCalculateBackupItem(int theWaitMilliseconds)
        {
            if (!_calculateBackupItemStackSemaphore.Wait(theWaitMilliseconds))
            {
                return null;
            }
            lock (_calculateBackupItemStack)
            {
                BackupItem item = null;
                if (_calculateBackupItemStack.Count > 0)
                {
                    item = _calculateBackupItemStack.Last();
                    _calculateBackupItemStack.Remove(item);
                }
                return item;
            }
        }

        // These are public only to be accessible from the BackupItemWorker class.
        public void PushBackupBackupItem(BackupItem theItem)
        {
            lock (_backupBackupItemStack)
            {
                _backupBackupItemStack.Add(theItem);
                _backupBackupItemStackSemaphore.Release(1);
            }
        }

        public void PushBackupBackupItems(List<BackupItem> theItems)
        {
            if (theItems.Count > 0)
            {
                lock (_backupBackupItemStack)
                {
                    _backupBackupItemStack.AddRange(theItems);
                    _backupBackupItemStackSemaphore.Release(theItems.Count);
                }
            }
        }

        /// <summary>
        /// Mirrors PopCalculateBackupItem for the backup stack, including the null result on
        /// timeout or an empty list.
        /// </summary>
        public BackupItem PopBackupBackupItem(int theWaitMilliseconds)
        {
            if (!_backupBackupItemStackSemaphore.Wait(theWaitMilliseconds))
            {
                return null;
            }
            lock (_backupBackupItemStack)
            {
                BackupItem item = null;
                if (_backupBackupItemStack.Count > 0)
                {
                    item = _backupBackupItemStack.Last();
                    _backupBackupItemStack.Remove(item);
                }
                return item;
            }
        }

        /// <summary>
        /// Called as each root calculate item finishes. On the calculate-items queue the
        /// outstanding count drops by one; when it reaches zero a sentinel stops the calculate
        /// worker and _calculating goes false, so Activity starts reporting calculated totals. With
        /// three folders, the third finish triggers this.
        /// </summary>
        public void CalculateDidFinishForBackupRunnerFolder(BackupRunnerFolder theBackupRunnerFolder)
        {
            _calculateItemsQueue.ProcessSync(new Action(() =>
            {
                _outstandingCalculateItemsCount--;
                if (_outstandingCalculateItemsCount == 0)
                {
                    log.Debug("no more outstanding calculate items");
                    PushCalculateBackupItem(new SentinelBackupItem());
                    _calculating = false;
                }
            }));
        }

        /// <summary>
        /// Called when a folder's root backup item finishes. On the backup-items queue it reuses
        /// the last complete record if nothing changed or writes a new complete one, deletes the
        /// folder's in-progress records and logs a summary; then it decrements the outstanding
        /// count and, at zero, pushes one sentinel per backup worker.
        /// </summary>
        public void SetBackupNode(Node theNode, BackupRunnerFolder theBackupRunnerFolder, MemoryStream theWorkBuffer, DataTransferDelegate theDTD)
        {
            _backupItemsQueue.ProcessSync(new Action(() =>
            {
                // A null node writes and deletes nothing, but the outstanding count below is still
                // decremented so the backup can finish.
                if (theNode == null)
                {
                    log.Debug("backup: null plan node for backup folder " + theBackupRunnerFolder.BackupFolderUUID);
                }
                else
                {
                    BackupRecord latestBackupRecord = theBackupRunnerFolder.LatestCompleteBackupRecord;

                    Node previousNode = latestBackupRecord != null ? latestBackupRecord.Node : null;
                    // Starts true so that a missing or unparsable stored plan counts as a change
                    // and leads to a new record.
                    bool backupPlanChanged = true;
                    if (latestBackupRecord != null && latestBackupRecord.BackupPlanJSON != null)
                    {
                        try
                        {
                            // Only save a new backup record if the backup plan changed since the
                            // latest backup record. Otherwise, backup records might accumulate
                            // with only their creation-date attribute different. That happens
                            // when the plan wakes the computer.
                            JObject existingBackupPlanJSON = JObject.Parse(JsonConvert.SerializeObject(latestBackupRecord.BackupPlanJSON));
                            // The stored plan is round-tripped through JSON text into a JObject,
                            // which the BackupPlan constructor takes, before comparing it with the
                            // plan this run uses.
                            backupPlanChanged = !(new BackupPlan(existingBackupPlanJSON).Equals(_originalBackupPlan));
                        }
                        catch (Exception e)
                        {
                            log.Error("error parsing latest complete backup record's backup plan json: " + e.Message);
                        }
                    }

                    FError error = null;
                    BackupRecord backupRecord = null;

                    // The plan parsed here serves only as a non-null check in the skip condition
                    // below.
                    BackupPlan latestBackupPlan = null;
                    if (latestBackupRecord != null && latestBackupRecord.BackupPlanJSON != null)
                    {
                        try
                        {
                            latestBackupPlan = new BackupPlan(JSONSerialization.JObjectWithDictionary(latestBackupRecord.BackupPlanJSON));
                        }
                        catch (Exception e)
                        {
                            log.Error("failed to parse latest complete backup record's backup plan JSON: " + e.Message);
                        }
                    }

                    // A new record is skipped only when all hold: the root node equals the last
                    // complete record's node, that record carries no errors, its plan JSON parses
                    // and equals the current plan, and this run recorded no errors for the folder.
                    // If any fails, a new complete record is written.
                    if (previousNode != null &&
                        previousNode.Equals(theNode) &&
                        latestBackupRecord != null &&
                        latestBackupRecord.BackupRecordErrors.Count == 0 &&
                        latestBackupPlan != null &&
                        !backupPlanChanged &&
                        theBackupRunnerFolder.BackupRecordErrors.Count == 0)
                    {
                        _activityLogger.WriteLine(theBackupRunnerFolder.WinRealLocalPath + ": No changes to plan or files since last complete backup record. Not creating a new backup record.");
                        // SaveLastCompleteBackupStats reads this flag and dates the folder as now
                        // instead of as the reused record's creation time.
                        theBackupRunnerFolder.NoChangesSinceLastCompleteBackupRecord = true;
                        theBackupRunnerFolder.LatestBackupRecord = latestBackupRecord;
                    }
                    else
                    {
                        backupRecord = new BackupRecord();
                        backupRecord.Version = BackupRecord.CURRENT_BACKUP_RECORD_VERSION;
                        backupRecord.SelrinorVersion = Agent.GetAppVersion();
                        backupRecord.BackupFolderUUID = theBackupRunnerFolder.BackupFolderUUID;
                        backupRecord.BackupPlanUUID = _originalBackupPlan.PlanUUID;
                        backupRecord.ComputerOSType = ComputerOSType.kComputerOSTypeWindows;
                        backupRecord.CreationDateUtc = DateTime.UtcNow;
                        // Records written here are always marked complete;
                        // SaveInProgressBackupRecords writes the incomplete ones between commit
                        // rounds.
                        backupRecord.IsComplete = true;
                        backupRecord.BackupPlanJSON = _originalBackupPlan.ToJSON();
                        backupRecord.BackupRecordErrors = theBackupRunnerFolder.BackupRecordErrors;
                        backupRecord.LocalPath = theBackupRunnerFolder.RealLocalPath;
                        backupRecord.LocalMountPoint = theBackupRunnerFolder.RealMountPoint;
                        backupRecord.VolumeName = theBackupRunnerFolder.VolumeName;
                        backupRecord.DiskIdentifier = theBackupRunnerFolder.BackupFolderPlan.DiskIdentifier;
                        backupRecord.StorageClass = theBackupRunnerFolder.BlobStorageClass;
                        backupRecord.Node = theNode;
                        // On failure the error is recorded against the folder and the folder's
                        // latest-record fields keep their previous values.
                        if (!_backupSetWriter.PutBackupRecord(backupRecord, _objectLockDays, _objectLockUpdateIntervalDays, theWorkBuffer, theDTD, this, ref error))
                        {
                            ErrorOccurred(error, null, theBackupRunnerFolder);
                        }
                        else
                        {
                            // The server is told about the new record, and the folder's latest and
                            // latest-complete records both point at it from here on.
                            _arqServer.BackupRecordWasCreated(_storageLocation.DbId.Value, backupRecord.ToJSON());
                            _activityLogger.WriteLine(theBackupRunnerFolder.WinRealLocalPath + ": Created a new backup record.");
                            theBackupRunnerFolder.LatestBackupRecord = backupRecord;
                            theBackupRunnerFolder.LatestCompleteBackupRecord = backupRecord;
                        }
                    }

                    // Runs whether the record was reused, written or failed to write, so
                    // in-progress records left by commit rounds or interrupted runs are removed in
                    // each case.
                    if (!DeleteInProgressBackupRecordsIfAnyForBackupRunnerFolder(theBackupRunnerFolder, ref error))
                    {
                        log.Error("failed to delete in-progress backup record(s): " + error.Description);
                        ErrorOccurred(error, null, theBackupRunnerFolder);
                    }

                    /* Log a message about this backup record. */
                    BackupFolderPlan bfp = theBackupRunnerFolder.BackupFolderPlan;
                    // Null exclusion lists count as zero; for example 2 wildcard and 1 regex
                    // exclusions produce the suffix ' (3 exclusions)', and exactly one gives ' (1
                    // exclusion)'.
                    long exclusionsCount = ((bfp.WildcardExcludes != null) ? bfp.WildcardExcludes.Count : 0) +
                        ((bfp.RegexExcludes != null) ? bfp.RegexExcludes.Count : 0) +
                        ((bfp.IgnoredRelativePaths != null) ? bfp.IgnoredRelativePaths.Count : 0) +
                        ((bfp.ExcludedDrives != null) ? bfp.ExcludedDrives.Count : 0); ;
                    string exclusionString = "";
                    if (exclusionsCount > 0)
                    {
                        exclusionString = " (" + exclusionsCount.ToString() + " exclusion" + ((exclusionsCount == 1) ? "" : "s") + ")";
                    }
                    string sizeString = ByteSize.GetDescriptionForSize(theNode.ItemSize);
                    // The file count is formatted with thousands separators, for example 12,345
                    // files.
                    string fileString = theNode.ContainedFilesCount.ToString("n0") + " file" + ((theNode.ContainedFilesCount == 1ul) ? "" : "s");
                    _activityLogger.WriteLine(theBackupRunnerFolder.WinRealLocalPath + exclusionString + ": " + sizeString + ", " + fileString + " backed up");
                }

                // Runs for null and non-null nodes alike; each root backup item accounts for
                // exactly one decrement.
                _outstandingBackupItemsCount--;
                if (_outstandingBackupItemsCount == 0)
                {
                    log.Debug("no more outstanding backup items");
                    List<BackupItem> sentinelItems = new List<BackupItem>();
                    for (int i = 0; i < _backupWorkers.Count; i++)
                    {
                        sentinelItems.Add(new SentinelBackupItem());
                    }
                    PushBackupBackupItems(sentinelItems);
                }
            }));
        }

        /// <summary>
        /// Lists the folder's incomplete records from the backup-set database, reads each and
        /// deletes it from storage unless it is still object-locked. Returns false on a lookup,
        /// read or delete failure, apart from two delete errors that are tolerated when the plan
        /// uses object lock.
        /// </summary>
        private bool DeleteInProgressBackupRecordsIfAnyForBackupRunnerFolder(BackupRunnerFolder theBackupRunnerFolder, ref FError error)
        {
            List<string> relativePathsOfIncompleteBackupRecords = _backupSetDB.RelativePathsOfIncompleteBackupRecordsForBackupFolderUUID(theBackupRunnerFolder.BackupFolderUUID, true, ref error);
            // Null signals a database error, already put into error; an empty list means nothing
            // to do.
            if (relativePathsOfIncompleteBackupRecords == null)
            {
                return false;
            }
            if (relativePathsOfIncompleteBackupRecords.Count == 0)
            {
                log.Debug("no in-progress backup record found for folder " + theBackupRunnerFolder.BackupFolderUUID);
                return true;
            }

            DateTime now = DateTime.UtcNow;
            foreach (string relativePath in relativePathsOfIncompleteBackupRecords)
            {
                BackupRecord backupRecord = _backupRecordReader.BackupRecordWithRelativePath(relativePath, this, ref error);
                if (backupRecord == null)
                {
                    return false;
                }

                DateTime? objectLockRetainUntilUtc = backupRecord.ObjectLockRetainUntilUtc();
                // A record locked until a future time cannot be deleted yet, so it is left for a
                // later run.
                if (objectLockRetainUntilUtc != null && objectLockRetainUntilUtc.GetValueOrDefault() > now)
                {
                    log.Info("not deleting in-progress backup record " + relativePath + " for folder " + theBackupRunnerFolder.BackupFolderUUID + ": object-locked until " + objectLockRetainUntilUtc.GetValueOrDefault().ToString() + " UTC");
                    continue;
                }

                log.Debug("deleting in-progress backup record " + backupRecord.CreationDateUtc.ToString() + " UTC for folder " + theBackupRunnerFolder.BackupFolderUUID);
                FError error2 = null;
                if (!_backupSetWriter.DeleteBackupRecordWithRelativePath(relativePath, this, ref error2))
                {
                    // With object lock on, an S3 HTTP error whose AmazonCode is AccessDenied is
                    // logged and skipped instead of failing the whole cleanup.
                    if (_originalBackupPlan.ObjectLockDays != null
                        && error2.IsErrorWithDomainAndCode(S3Service.GetErrorDomain(), SelrinorErrorCode.HTTPErrorResult)
                        && error2.UserInfo.ContainsKey("AmazonCode") && error2.UserInfo.GetString("AmazonCode").Equals("AccessDenied"))
                    {
                        // Object lock is enabled and backup-plan IAM doesn't have s3:DeleteObjectVersion.
                        log.Warn("delete in-progress backup record " + relativePath + ": not reporting access-denied error: " + error2);
                        continue;
                    }
                    if (_originalBackupPlan.ObjectLockDays != null && error2.IsErrorWithDomainAndCode(GoogleCloudStorageConstants.ErrorDomain, -12))
                    {
                        // A GCS retention policy at bucket level has its own min-retention days setting, deletion fails.
                        log.Warn("delete in-progress backup record " + relativePath + ": not reporting GCS retention policy error: " + error2);
                        continue;
                    }
                    log.Debug("failed to delete in-progress backup record: " + error2);
                    // Any other delete failure ends the loop; records deleted before it stay
                    // deleted.
                    error = error2;
                    return false;
                }
                // The activity log names the deleted record by its UTC creation time.
                _activityLogger.WriteLine(theBackupRunnerFolder.WinRealLocalPath + ": Deleted in-progress backup record " + backupRecord.CreationDateUtc.ToString("dd-MMM-yyyy HH:mm:ss Z"));
                _arqServer.BackupRecordWasDeleted(_storageLocation.DbId.Value, _originalBackupPlan.PlanUUID, theBackupRunnerFolder.BackupFolderUUID, backupRecord.CreationDateUtc);
            }

            return true;
        }

        /// <summary>
        /// Records an error and reports whether work should go on: the result is false once any
        /// stop has been requested, by this error or earlier. Path details are filled in only when
        /// both a relative path and a folder are given. The bookkeeping runs synchronously on the
        /// main queue, so a worker thread calling this blocks until it is done.
        /// </summary>
        public bool ErrorOccurred(FError theError, string theRelativePath, BackupRunnerFolder theBackupRunnerFolder)
        {
            string realLocalPath = null;
            string localPathInSnapshot = null;
            if (theRelativePath != null && theBackupRunnerFolder != null)
            {
                realLocalPath = theBackupRunnerFolder.RealLocalPathForRelativePath(theRelativePath);
                localPathInSnapshot = theBackupRunnerFolder.LocalPathInSnapshotForRelativePath(theRelativePath);
            }

            if (theError == null)
            {
                theError = new FError(GetErrorDomain(), -1, "missing error information");
            }

            // For ARQ_PREMIUM storage this specific JWT error is replaced by a message telling the
            // user what to do.
            if (theError.IsErrorWithDomainAndCode("GoogleJWTErrorDomain", 400)
                    && theError.Description.Equals("Invalid grant: account not found")
                    && _storageLocation.ProviderType.Equals(ProviderType.ARQ_PREMIUM))
            {
                theError = new FError(GetErrorDomain(), -1, "Computer was deleted from Arq Premium subscription. Please pick 'Preferences' from Arq's menu, then click Deactivate.");
            }

            DispatchQueue.GetMainQueue().ProcessSync(new Action(() =>
            {
                // These error identities stop the whole run as well as being recorded: domain
                // StorageLocationFSErrorDomain with code -47, the premium storage domain with code
                // 500, and any error with code -50.
                if (theError.IsErrorWithDomainAndCode("StorageLocationFSErrorDomain", -47))
                {
                    Stop(theError.Description);
                }

                if (theError.IsErrorWithDomainAndCode(SelrinorPremiumStorageConstants.ErrorDomain, 500))
                {
                    Stop(theError.Description);
                }

                if (theError.Code == -50)
                {
                    Stop("An internal error has occurred. Please email support@backupvendor.example for assistance.");
                }

                log.Debug("error occurred: " + theError.ToString());
                // Abort errors follow a Stop; only the first is written to the activity log, with
                // the stop reason, and none is counted as a backup record error.
                if (theError.Code == FErrorCode.AbortRequested)
                {
                    if (!_loggedAbort)
                    {
                        _activityLogger.WriteLine("Aborted: " + _stopRequestReason);
                        _loggedAbort = true;
                    }
                }
                else
                {
                    FError error = null;

                    bool pathIsDirectory = false;
                    // The snapshot path is preferred because reads come from the VSS snapshot when
                    // one is in use.
                    string pathToCheck = ((localPathInSnapshot != null) ? localPathInSnapshot : realLocalPath);
                    // An error for an item that no longer exists on disk is only warned about and
                    // not counted; errors with no path at all are always counted.
                    if (pathToCheck != null && !FileManager.SharedFileManager.ItemExistsAtPath(pathToCheck, ref pathIsDirectory))
                    {
                        // The file has been deleted.
                        log.Warn("error occurred for " + Strings.GetWindowsPath(pathToCheck, ref error) + " but the file doesn't exist");
                    }
                    else
                    {
                        BackupRecordError error2 = new BackupRecordError();
                        error2.ErrorMessage = theError.Description;
                        error2.LocalPath = realLocalPath;
                        error2.PathIsDirectory = pathIsDirectory;
                        error2.ErrorDomain = theError.Domain;
                        error2.ErrorCode = theError.Code;
                        // Severity depends on domain, code and whether the error belongs to a
                        // folder.
                        error2.Severity = ActivityErrorClassifier.SeverityForError(error2.ErrorDomain, error2.ErrorCode, theBackupRunnerFolder == null);
                        // Folder errors go to the folder and so into its next backup record;
                        // others go to the non-folder list. Both also join _allBackupRecordErrors.
                        if (theBackupRunnerFolder != null)
                        {
                            theBackupRunnerFolder.AddBackupRecordError(error2);
                        }
                        else
                        {
                            _nonFolderSpecificBackupRecordErrors.Add(error2);
                        }
                        _allBackupRecordErrors.Add(error2);
                        _activityErrorRecorder.RecordError(theError, realLocalPath, theRelativePath, pathIsDirectory, theBackupRunnerFolder != null ? theBackupRunnerFolder.BackupFolderUUID : null, theBackupRunnerFolder != null ? theBackupRunnerFolder.VolumeName : null);

                        string msg = null;
                        if (realLocalPath == null)
                        {
                            msg = "Error: " + theError.Description;
                        }
                        else
                        {
                            msg = "Error: " + Strings.GetWindowsPath(realLocalPath, ref error) + ": " + theError.Description;
                        }

                        // Strips one trailing newline and then one trailing carriage return, so
                        // 'Error: x\r\n' becomes 'Error: x'.
                        if (msg.EndsWith("\n"))
                        {
                            msg = msg.Substring(0, msg.Length - 1);
                        }
                        if (msg.EndsWith("\r"))
                        {
                            msg = msg.Substring(0, msg.Length - 1);
                        }

                        log.Error(msg);
                        _activityLogger.WriteLine(msg);
                    }
                }

                // Any database error stops the run; corrupt, read-only and not-a-database codes
                // also set the flag that makes RunPlan delete the database and schedule a rebuild.
                if (theError.Domain.Equals("ArqDatabase"))
                {
                    log.Error("database error occurred; aborting backup: " + theError.Description);
                    Stop("Database error: " + theError.Description);
                    if (theError.Code == SQLiteConstants.SQLITE_CORRUPT || theError.Code == SQLiteConstants.SQLITE_READONLY || theError.Code == SQLiteConstants.SQLITE_NOTADB)
                    {
                        _backupSetDBIsCorrupt = true;
                    }
                }

                // An error with code -35 is logged as an unmounted volume and stops the run.
                if (theError.Code == -35)
                {
                    log.Error("volume not mounted; aborting backup: " + theError.Description);
                    Stop("Volume not mounted");
                }

                // A clock-skew code from S3 stops the run and explains the cause in the activity
                // log.
                if (theError.UserInfo.GetString("AmazonCode") != null
                    && theError.UserInfo.GetString("AmazonCode").Equals("RequestTimeTooSkewed"))
                {
                    Stop("Your computer's clock is out of sync with out server. Please set your computer's clock to the corect time.");
                    _activityLogger.WriteLine("Your computer's clock is out of sync with out server. Please set your computer's clock to the corect time.");
                }
            }));

            // Read after the main-queue work, so a stop requested by this very error already
            // yields false.
            if (StopRequested())
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Each worker's latest status replaces its previous one; storing on the main queue keeps
        /// the dictionaries consistent with Activity, which reads them there.
        /// </summary>
        public void BackupItemWorkerDidUpdateStatus(int theWorkerId, ItemWorkerStatus theStatus, bool theCalculateOnly)
        {
            DispatchQueue.GetMainQueue().ProcessSync(new Action(() =>
            {
                if (theCalculateOnly)
                {
                    _calculateItemWorkerStatusesById[theWorkerId] = theStatus;
                }
                else
                {
                    _backupItemWorkerStatusesById[theWorkerId] = theStatus;
                }
            }));
        }

        /// <summary>
        /// Builds a progress snapshot for the agent, email reports and the UI; must run on the main
        /// thread. Calculated totals are null while the calculate pass runs and become the summed
        /// calculate-worker counts once it ends. Totals only grow because each worker reports
        /// cumulative counts.
        /// </summary>
        public Activity Activity()
        {
            DispatchQueue.AssertOnMainThread();

            long? calcBytes = null;
            long? calcFiles = null;
            if (!_calculating)
            {
                calcBytes = 0;
                calcFiles = 0;
                foreach (ItemWorkerStatus status in _calculateItemWorkerStatusesById.Values)
                {
                    calcBytes += status.CountOfBytesScanned;
                    calcFiles += status.CountOfFilesScanned;
                }
            }

            long bytes = 0;
            long files = 0;
            long bytesUploaded = 0;
            long filesUploaded = 0;
            foreach (ItemWorkerStatus status in _backupItemWorkerStatusesById.Values)
            {
                bytes += status.CountOfBytesScanned;
                files += status.CountOfFilesScanned;
                bytesUploaded += status.CountOfBytesUploaded;
                filesUploaded += status.CountOfFilesUploaded;
            }

            string largestUploadingFile = _largestUploadingFile;
            // In the cleaning-up and compacting phases the calculated totals are taken from the
            // backup workers' scanned totals.
            if (_activityType == BackupActivityType.kActivityTypeCleaningUp
                || _activityType == BackupActivityType.kActivityTypeCompactingDB)
            {
                // For the user's benefit, don't let the scanning and count numbers decrease during the "Cleaning up" phase.
                calcBytes = bytes;
                calcFiles = files;

                // No files are uploading right now.
                largestUploadingFile = null;
            }

            string pauseReason;
            bool paused = IsPaused(out pauseReason);

            String stopReason = null;
            bool stopRequested = StopRequested(out stopReason);

            // A pending stop overrides every activity type; a type not listed here shows as
            // 'Unknown'.
            string activityTypeDescription = "Unknown";
            if (stopRequested)
            {
                activityTypeDescription = "Stopping";
            }
            else if (_activityType == BackupActivityType.kActivityTypeInitializing)
            {
                if (_validate)
                {
                    activityTypeDescription = "Validating backup data";
                }
                else
                {
                    activityTypeDescription = "Caching existing backup metadata (this may take a while)";
                }
            }
            else if (_activityType == BackupActivityType.kActivityTypeCheckingStorageLocationReachability)
            {
                activityTypeDescription = "Checking whether storage location is reachable";
            }
            else if (_activityType == BackupActivityType.kActivityTypeCreatingAPFSSnapshot)
            {
                activityTypeDescription = "Creating filesystem snapshot";
            }
            else if (_activityType == BackupActivityType.kActivityTypeMigratingSnapshots)
            {
                long migratedCount = _snapshotsMigrated;
                activityTypeDescription = "Creating pointers to Arq 6 data (one-time operation): " + migratedCount.ToString() + " item" + ((migratedCount == 1) ? "" : "s");
            }
            else if (_activityType == BackupActivityType.kActivityTypeMigratingCommits)
            {
                long migratedCount = _commitsMigrated;
                activityTypeDescription = "Creating pointers to Arq 5 data (one-time operation): " + migratedCount.ToString() + " item" + ((migratedCount == 1) ? "" : "s");
            }
            else if (_activityType == BackupActivityType.kActivityTypeBackingUp)
            {
                activityTypeDescription = "Backing up";
            }
            else if (_activityType == BackupActivityType.kActivityTypeSavingInProgressBackupRecord)
            {
                activityTypeDescription = "Saving in-progress backup record";
            }
            else if (_activityType == BackupActivityType.kActivityTypeCleaningUp)
            {
                activityTypeDescription = "Cleaning up";
            }
            else if (_activityType == BackupActivityType.kActivityTypeCompactingDB)
            {
                activityTypeDescription = "Compacting internal database (this may take a while)";
            }
            else if (_activityType == BackupActivityType.kActivityTypeIdle)
            {
                activityTypeDescription = "Idle";
            }
            else if (_activityType == BackupActivityType.kActivityConvertingArq5ToArq7)
            {
                activityTypeDescription = "Creating Arq 7 backup record from Arq 5 data (one-time operation)";
            }
            else if (_activityType == BackupActivityType.kActivityLoadingBackupSetDB)
            {
                long itemsProcessed = _backupSetDBLoaderItemsProcessed;
                // For example 500 items processed while 2 of 10 records are loaded reads '(2 of 10
                // backup records and 500 items loaded)'; with no record count known, only items
                // are shown.
                if (itemsProcessed == 0)
                {
                    activityTypeDescription = "Initializing database from existing backup data (this may take a while)";
                }
                else
                {
                    if (_backupSetDBLoaderCountOfBackupRecords > 0)
                    {
                        activityTypeDescription = "Initializing database from existing backup data ("
                            + _backupSetDBLoaderCountOfLoadedBackupRecords.ToString() + " of "
                            + _backupSetDBLoaderCountOfBackupRecords.ToString() + " backup record"
                            + ((_backupSetDBLoaderCountOfBackupRecords == 1) ? "" : "s")
                            + " and "
                            + itemsProcessed.ToString()
                            + " item" + ((itemsProcessed == 1) ? "" : "s") + " loaded)";
                    }
                    else
                    {
                        activityTypeDescription = "Initializing database from existing backup data ("
                            + itemsProcessed.ToString()
                            + " item" + ((itemsProcessed == 1) ? "" : "s") + ")";
                    }
                }
            }
            else if (_activityType == BackupActivityType.kActivityExtendingObjectLocks)
            {
                activityTypeDescription = "Extending locks on existing data";
                // The count appears only once ObjectLockExtenderCountDidChange has reported a
                // positive number.
                if (_countOfExtendedLocks > 0)
                {
                    activityTypeDescription += " (" + _countOfExtendedLocks.ToString() + ")";
                }
            }

            string activityLocalLogPath = null;
            string activityRemoteLogDir = null;
            if (_activityLogger != null)
            {
                activityLocalLogPath = _activityLogger.LocalLogPath;
                activityRemoteLogDir = _activityLogger.RemoteLogDir;
            }

            // A failure building the activity is logged with its full text and then thrown again
            // to the caller.
            try
            {
                Activity activity = new Activity(_activity.CreatedDateUTC, DateTime.UtcNow, Selrinor.Activity.CURRENT_DATA_VERSION,
                    _activity.UUID, _activity.Type, _activity.SubType, activityTypeDescription, bytes, files, calcBytes, calcFiles,
                    bytesUploaded, filesUploaded, largestUploadingFile, _dateFinishedUtc, null,
                    stopRequested, stopReason, _originalBackupPlan.PlanUUID, _originalBackupPlan.PlanDbId,
                    _originalBackupPlan.StorageLocationDbId, activityLocalLogPath, activityRemoteLogDir,
                    _allBackupRecordErrors.Count, null, null, null, null, pauseReason);
                return activity;
            }
            catch (Exception e)
            {
                log.Debug(e.ToString());
                throw e;
            }
        }

        /// <summary>
        /// Valid only after Initialize has loaded backupconfig.json.
        /// </summary>
        public int ChunkerVersion
        {
            get
            {
                return _backupConfig.ChunkerVersion;
            }
        }

        /// <summary>
        /// Valid only after Initialize has created the storage-location file system.
        /// </summary>
        public SLFSType SLFSType
        {
            get
            {
                return _slfs.SLFSType;
            }
        }

        /// <summary>
        /// Forwards to the writer with the plan's lock settings and this runner as delegate, so
        /// uploads can poll OpShouldContinue.
        /// </summary>
        public BlobLoc PutTree(Tree theTree, string blobDescription, string theBackupFolderUUID, BufferSet theBufferSet, MemoryStream theWorkBuffer, DataTransferDelegate theDTD, ref FError error)
        {
            return _backupSetWriter.PutTree(theTree, blobDescription, theBackupFolderUUID, _objectLockDays, _objectLockUpdateIntervalDays, theBufferSet, theWorkBuffer, theDTD, this, ref error);
        }

        /// <summary>
        /// Same forwarding as PutTree for file data, including the storage class chosen by the
        /// caller.
        /// </summary>
        public BlobLoc PutBlob(BufferSet theBufferSet, string blobDescription, long theLength, string theStorageClass, string theBackupFolderUUID, MemoryStream theWorkBuffer, DataTransferDelegate theDTD, out bool uploaded, ref FError error)
        {
            return _backupSetWriter.PutBlob(theBufferSet, blobDescription, theLength, theStorageClass, theBackupFolderUUID, _objectLockDays, _objectLockUpdateIntervalDays, theWorkBuffer, theDTD, this, out uploaded, ref error);
        }

        /// <summary>
        /// Loads a tree through the blob-location reader and returns null on failure. In validation
        /// runs a failed location is also marked invalid in the database; a failure to mark it is
        /// only logged.
        /// </summary>
        public Tree TreeWithBlobLoc(BlobLoc theBlobLoc, BufferSet theBufferSet, ref FError error)
        {
            Tree tree = _blobLocReader.TreeWithBlobLoc(theBlobLoc, theBufferSet, this, ref error);
            if (tree == null)
            {
                log.Debug("failed to load tree " + theBlobLoc);

                if (_validate)
                {
                    // Mark tree's blobloc invalid to cause the blob to be re-uploaded.
                    FError setValidError = null;
                    log.Info("replacing invalid tree " + theBlobLoc);
                    if (!_backupSetDB.SetValidForTreeWithBlobLoc(false, theBlobLoc, ref setValidError))
                    {
                        log.Error("error setting tree valid=false for " + theBlobLoc + ": " + setValidError.Description);
                    }
                }
            }
            return tree;
        }

        /// <summary>
        /// Main thread only. Keeps the in-flight list sorted largest first, so the activity shows
        /// the biggest file uploading; with 5 MB and 2 GB files in flight, the 2 GB file is shown.
        /// </summary>
        public void BackupItemWillBeginUploadingFile(String theRelativePath, BackupRunnerFolder theBackupRunnerFolder, UInt64 theSize)
        {
            DispatchQueue.AssertOnMainThread();

            string pathDescription = theBackupRunnerFolder.RealLocalPathForRelativePath(theRelativePath);
            UploadingFile file = new UploadingFile(pathDescription, Strings.GetLastPathComponent(pathDescription), theSize);
            _uploadingFiles.Add(file);
            _uploadingFiles.Sort(delegate (UploadingFile x, UploadingFile y)
            {
                return y.FileSize.CompareTo(x.FileSize);
            });
            UploadingFile mostLargestFile = _uploadingFiles.First();
            _largestUploadingFile = mostLargestFile.PathDescription;
        }

        /// <summary>
        /// Main thread only. Removes the first entry with a matching path; the list stays sorted,
        /// so its first element is still the largest, and an empty list clears the shown file.
        /// </summary>
        public void BackupItemDidFinishUploadingFile(String theRelativePath, BackupRunnerFolder theBackupRunnerFolder, UInt64 theSize, Boolean wasUploaded)
        {
            DispatchQueue.AssertOnMainThread();

            // Counts every finish, whether or not the file was found in the list or actually
            // uploaded.
            _uploadedFilesCount++;

            string pathDescription = theBackupRunnerFolder.RealLocalPathForRelativePath(theRelativePath);
            bool removed = false;
            for (int i = 0; i < _uploadingFiles.Count; i++)
            {
                if (_uploadingFiles[i].PathDescription.Equals(pathDescription))
                {
                    removed = true;
                    _uploadingFiles.RemoveAt(i);
                    break;
                }
            }
            if (!removed)
            {
                log.Debug("uploading file not found in list: " + pathDescription);
            }

            if (_uploadingFiles.Count > 0)
            {
                _largestUploadingFile = (_uploadingFiles.First()).PathDescription;
            }
            else
            {
                _largestUploadingFile = null;
            }

            // The per-file line is written only for files actually uploaded and only when the plan
            // asks for file lists; a failed conversion falls back to the Unix-style path.
            if (wasUploaded && _originalBackupPlan.IncludeFileListInActivityLog)
            {
                FError error = null;
                string winUploadedPath = Strings.GetWindowsPath(pathDescription, ref error);
                if (winUploadedPath == null)
                {
                    log.Error("error converting " + pathDescription + " to windows path: " + error.Description);
                    winUploadedPath = pathDescription;
                }

                _activityLogger.WriteLine("Uploaded " + winUploadedPath);
            }
        }

        /// <summary>
        /// Needs a Windows path starting with a drive letter and ':', such as 'd:\data'; UNC paths
        /// and anything else yield an error and null. Results are cached per upper-case letter for
        /// five seconds under a lock, so concurrent workers share a single DriveInfo query.
        /// </summary>
        public Nullable<long> FreeBytesForVolumeContaining(string winPath, ref FError error)
        {
            if (string.IsNullOrEmpty(winPath) || winPath.Length < 2 || winPath[1] != ':')
            {
                error = new FError(GetErrorDomain(), -1, "could not determine drive letter for path: " + winPath);
                return null;
            }
            // Upper-casing makes 'd:\x' and 'D:\y' share the 'D' cache entry.
            char driveLetter = char.ToUpperInvariant(winPath[0]);

            lock (_sourceFreeSpaceLock)
            {
                Tuple<long, DateTime> cached;
                if (_sourceFreeBytesByDriveLetter.TryGetValue(driveLetter, out cached)
                    && (DateTime.UtcNow - cached.Item2).TotalSeconds < SOURCE_FREE_SPACE_CACHE_SECONDS)
                {
                    return cached.Item1;
                }

                try
                {
                    DriveInfo driveInfo = new DriveInfo(driveLetter.ToString() + ":\\");
                    // AvailableFreeSpace honors the calling user's disk quota,
                    // unlike FreeSpace which is the raw volume free space.
                    long available = driveInfo.AvailableFreeSpace;
                    // Only successful queries are cached; an exception leaves the old entry, if
                    // any, in place.
                    _sourceFreeBytesByDriveLetter[driveLetter] = Tuple.Create(available, DateTime.UtcNow);
                    return available;
                }
                catch (Exception e)
                {
                    // The message names the drive root, for example 'D:\'.
                    error = new FError(GetErrorDomain(), -1, "error getting free space for " + driveLetter + ":\\: " + e.Message);
                    return null;
                }
            }
        }

        /// <summary>
        /// Checks free space at the storage location at most every 120 seconds under
        /// _freeSpaceLock. Below 1,000,000,000 bytes the result latches: _noFreeSpace stays true
        /// and later calls return false without checking. A failed query is logged, counts as
        /// enough space and still restarts the interval.
        /// </summary>
        public bool CheckFreeSpace(BackupRunnerFolder theBackupRunnerFolder)
        {
            lock (_freeSpaceLock)
            {
                if (_noFreeSpace)
                {
                    return false;
                }

                double now = Dates.TimeIntervalSince1970(DateTime.UtcNow);
                if ((now - _lastFreeSpaceCheck) > MAX_FREE_SPACE_CHECK_INTERVAL)
                {
                    // Free space is measured at the plan's top-level folder, '/' followed by the
                    // plan UUID.
                    string relativePath = "/" + _originalBackupPlan.PlanUUID;

                    FError error = null;
                    UInt64? freeBytes = _slfs.FreeBytesAtRelativePath(relativePath, ref error);
                    if (freeBytes == null)
                    {
                        log.Error("error getting free bytes at " + relativePath + ": " + error.Description);
                    }
                    else if (freeBytes.Value < MINIMUM_FREE_SPACE_ON_TARGET)
                    {
                        _noFreeSpace = true;
                        log.Error("not enough free space: " + freeBytes.Value.ToString() + " available");
                        error = new FError(GetErrorDomain(), -1, "Not enough free space available");
                        // The folder argument is null, so ErrorOccurred records this as a
                        // non-folder error without path details.
                        ErrorOccurred(error, "/", null);
                        return false;
                    }

                    _lastFreeSpaceCheck = now;
                }
            }

            return true;
        }

        /// <summary>
        /// Lets the lock extender stop as soon as a stop is requested; otherwise it stores the
        /// progress count shown by Activity.
        /// </summary>
        public bool ObjectLockExtenderCountDidChange(long theCount, ref FError error)
        {
            if (!OpShouldContinue(ref error))
            {
                return false;
            }

            _countOfExtendedLocks = theCount;
            return true;
        }

        /// <summary>
        /// Progress callbacks from the migrators; Activity reads the counts into its description.
        /// </summary>
        public void CommitMigratorDidProcessItems(long theCount)
        {
            _commitsMigrated = theCount;
        }
        public void SnapshotMigratorDidProcessItems(long theCount)
        {
            _snapshotsMigrated = theCount;
        }

        /// <summary>
        /// In validation runs, errors other than -2 on records that have a local path become
        /// recorded errors prefixed with the record's date and Windows path. Outside validation,
        /// and for -2, the message goes only to the activity log. Validation errors on records
        /// without a local path are neither recorded nor logged.
        /// </summary>
        public void BackupRecordDidEncounterError(BackupRecord theBackupRecord, FError theError)
        {
            if (_validate && (theError.Code != -2))
            {
                if (theBackupRecord.LocalPath != null)
                {
                    FError error = null;
                    string winLocalPath = Strings.GetWindowsPath(theBackupRecord.LocalPath, ref error);
                    if (winLocalPath == null)
                    {
                        winLocalPath = theBackupRecord.LocalPath;
                    }
                    FError adjustedError = theError.ErrorWithModifiedDescription("Backup record " + theBackupRecord.CreationDateUtc.ToString() + " of " + winLocalPath + ": " + theError.Description);
                    ErrorOccurred(adjustedError, null, null);
                }
            }
            else
            {
                string msg = "Backup record " + theBackupRecord.CreationDateUtc.ToString() + " of " + theBackupRecord.LocalPath + " (" + theBackupRecord.BackupFolderUUID + "): " + theError.Description;
                _activityLogger.WriteLine(msg);
            }
        }

        /// <summary>
        /// Progress from BackupSetDBLoader, shown by Activity while the database is rebuilt.
        /// </summary>
        public void BackupSetDBLoaderDidProcessItems(long theCount, long theCountOfLoadedBackupRecords, long theCountOfBackupRecords)
        {
            _backupSetDBLoaderItemsProcessed = theCount;
            _backupSetDBLoaderCountOfLoadedBackupRecords = theCountOfLoadedBackupRecords;
            _backupSetDBLoaderCountOfBackupRecords = theCountOfBackupRecords;
        }

        /// <summary>
        /// Polled by long operations. Returns false with an AbortRequested error once a stop was
        /// requested. At intervals it also rechecks the allowed-network rules and calls Stop when
        /// they fail, yet still returns true on that call; the stop shows up at the next poll.
        /// </summary>
        public bool OpShouldContinue(ref FError error)
        {
            string stopReason = null;
            if (StopRequested(out stopReason))
            {
                log.Debug("opShouldContinue returning false: " + stopReason);
                error = new FError(GetErrorDomain(), FErrorCode.AbortRequested, stopReason);
                return false;
            }

            double now = Dates.TimeIntervalSince1970(DateTime.UtcNow);
            if (now > (_lastAllowedNetworkCheckTime + FULL_VACUUM_MIN_FREE_PERCENT))
            {
                // The timestamp is updated before checking, so a failing network check is not
                // repeated on every poll that follows.
                _lastAllowedNetworkCheckTime = now;

                FError checkError = null;
                if (!IsOnAllowedNetwork(ref checkError))
                {
                    log.Info(checkError.Description);
                    Stop(checkError.Description);
                }
            }

            return true;
        }

        /// <summary>
        /// Status text from operations is ignored; progress arrives through the specific delegate
        /// callbacks.
        /// </summary>
        public void OpStatusMessageDidChange(object theObject, string theStatusMessage, long theObjectCount)
        {
        }

        /// <summary>
        /// Newly added volumes do not affect a running session; its folders were chosen during
        /// Initialize.
        /// </summary>
        public void VolumeManagerVolumeWasAdded(Volume theVolume)
        {
        }
        /// <summary>
        /// Unmount notices and removals both go through VolumeUnmounted, so one volume can trigger
        /// it twice; a second Stop only overwrites the reason and pushes more sentinels.
        /// </summary>
        public void VolumeManagerVolumeWillUnmount(Volume theVolume)
        {
            VolumeUnmounted(theVolume);
        }
        public void VolumeManagerVolumeWasRemoved(Volume theVolume)
        {
            // We might receive this without receiving VolumeWillUnmount(), as in the case of an unplugged USB drive.
            VolumeUnmounted(theVolume);
        }

        /// <summary>
        /// Stops the run when the departing volume backs any folder of the expanded plan: by disk
        /// identifier for disk-identifier folders, otherwise by the folder's local path lying under
        /// the volume's mount point. Cleanup-only and retention-only runs are never stopped here.
        /// </summary>
        private void VolumeUnmounted(Volume theVolume)
        {
            log.Debug("volume will unmount: " + theVolume.MountPoint);
            bool abort = false;
            try
            {
                if (_cleanupOnly)
                {
                    log.Debug("not aborting cleanup");
                }
                else if (_applyRetentionRulesOnly)
                {
                    log.Debug("not aborting apply-retention-rules");
                }
                else
                {
                    // Before Initialize has set _expandedBackupPlan this throws, and the catch
                    // below only logs it.
                    foreach (BackupFolderPlan bfp in _expandedBackupPlan.BackupFolderPlansByUUID.Values)
                    {
                        if (bfp.UseDiskIdentifier)
                        {
                            // A disk-identifier folder whose identifier differs, or is missing, is
                            // not affected by this volume.
                            if (bfp.DiskIdentifier == null || !bfp.DiskIdentifier.Equals(theVolume.DiskIdentifier))
                            {
                                continue;
                            }

                            log.Debug("volume " + theVolume.DiskIdentifier + " is unmounting; abort backup");
                            abort = true;
                            break;
                        }
                        else if (bfp.LocalPath != null && Strings.Slashed(bfp.LocalPath).StartsWith(Strings.Slashed(theVolume.MountPoint)))
                        {
                            // A path-based folder matches when its slashed local path starts with
                            // the volume's slashed mount point.
                            log.Debug("volume " + theVolume.MountPoint + " is unmounting; abort backup");
                            abort = true;
                            break;
                        }
                    }
                }
                if (abort)
                {
                    log.Debug("backup plan " + _originalBackupPlan.PlanDbId.ToString() + " requesting stop because volume unmounting: " + theVolume.VolumeName);
                    this.Stop(theVolume.VolumeName + " unmounted");
                }
                else
                {
                    log.Debug("backup plan " + _originalBackupPlan.PlanDbId.ToString() + ": unmounting volume not involved in backup plan; not requesting stop: " + theVolume.VolumeName);
                }
            }
            catch (Exception e)
            {
                // Exceptions from a volume notice are logged and do not reach the volume manager.
                log.Error("unexpected error in VolumeUnmounted: " + e.Message);
                log.Debug(e.ToString());
            }
        }

        /// <summary>
        /// Routes a finished root item: calculate items update the calculate count, backup items
        /// write the folder's final record.
        /// </summary>
        public void DidFinishProcessingBackupItem(BackupItem theBackupItem, Node theUpdatedNode, BackupRunnerFolder theBRF, BufferSet theBufferSet, MemoryStream theWorkBuffer, DataTransferDelegate theDTD, bool theCalculateOnly)
        {
            if (theCalculateOnly)
            {
                CalculateDidFinishForBackupRunnerFolder(theBRF);
            }
            else
            {
                SetBackupNode(theUpdatedNode, theBRF, theWorkBuffer, theDTD);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // This object will be cleaned up by the Dispose method.  
            // Therefore, you should call GC.SupressFinalize to
            // take this object off the finalization queue 
            // and prevent finalization code for this object
            // from executing a second time.
            GC.SuppressFinalize(this);
        }

        // Dispose(bool disposing) executes in two distinct scenarios.  
        // If disposing equals true, the method has been called directly
        // or indirectly by a user's code. Managed and unmanaged resources
        // can be disposed.  
        // If disposing equals false, the method has been called by the  
        // runtime from inside the finalizer and you should not reference  
        // other objects. Only unmanaged resources can be disposed.  
        protected virtual void Dispose(bool disposing)
        {
            // Disposes the queues, activity logger, database and workers, nulling each field so a
            // repeat call skips them; the worker list is emptied, so the loop does nothing on a
            // second call.
            if (disposing)
            {
                if (_calculateItemsQueue != null)
                {
                    _calculateItemsQueue.Dispose();
                    _calculateItemsQueue = null;
                }
                if (_backupItemsQueue != null)
                {
                    _backupItemsQueue.Dispose();
                    _backupItemsQueue = null;
                }
                if (_activityLogger != null)
                {
                    _activityLogger.Dispose();
                    _activityLogger = null;
                }
                if (_backupSetDB != null)
                {
                    _backupSetDB.Dispose();
                    _backupSetDB = null;
                }
                if (_calculateWorker != null)
                {
                    _calculateWorker.Dispose();
                    _calculateWorker = null;
                }
                foreach (BackupItemWorker worker in _backupWorkers)
                {
                    worker.Dispose();
                }
                _backupWorkers.Clear();
            }
        }

        #region private
        /// <summary>
        /// Runs on the runner thread. Registers for volume events, records the session start,
        /// writes header lines, waits while paused, then runs DoRunPlan. Afterwards it always
        /// tidies up: stops the calculate worker, clears stacks, disposes or deletes the database,
        /// drops VSS snapshots, runs the postflight script, records the end, may email a report,
        /// uploads the activity log and schedules wake-up.
        /// </summary>
        private void RunPlan()
        {
            log.Debug("changed dirs:");
            foreach (string changedDir in _changedDirSet.SortedSlashedChangedDirs())
            {
                log.Debug("changed dir: " + changedDir);
            }

            FError error = null;

            try
            {
                _activityType = BackupActivityType.kActivityTypeInitializing;

                log.Debug("starting status-update timer");

                // Registered on the main queue, as VolumeManager expects, so unmount notices can
                // stop this run.
                DispatchQueue.GetMainQueue().ProcessSync(new Action(() =>
                {
                    log.Debug("BackupRunner: adding self as VolumeManager listener");
                    VolumeManager.Shared.AddListener(this);
                }));

                DateTime backupStartDateUtc = DateTime.UtcNow;
                // This may switch _validate on for a scheduled validation, so it must run before
                // the start message and DoRunPlan read _validate.
                this.SaveLastBackupSessionStartDate(backupStartDateUtc);

                log.Debug("writing start message to activity log");
                string startMessage = "Backup activity started";
                if (_validate)
                {
                    startMessage = "Validation activity started";
                }
                else if (_applyRetentionRulesOnly)
                {
                    startMessage = "Thinning/budget enforcement activity started";
                }
                else if (_cleanupOnly)
                {
                    startMessage = "Cleanup activity started";
                }
                _activityLogger.WriteLine(startMessage);
                _activityLogger.WriteLine("Arq version " + Agent.GetAppVersion());

                if (_storageLocation.ProviderType.Equals(ProviderType.ARQ_PREMIUM))
                {
                    _activityLogger.WriteLine("Storage location: " + _storageLocation.Name);
                }
                else
                {
                    _activityLogger.WriteLine("Storage location: " + _storageLocation.Name + " (" + _storageLocation.DisplayDescription + ")");
                }
                _activityLogger.WriteLine("Backup plan: " + _originalBackupPlan.Name + " (" + _originalBackupPlan.PlanUUID + ")");

                String datalessPolicyDescription = "";
                switch (_originalBackupPlan.DatalessFilesOption)
                {
                    case BackupPlan.DatalessFilesPolicy.kDatalessFilesOptionError:
                        datalessPolicyDescription = "Report cloud-only files as errors";
                        break;
                    case BackupPlan.DatalessFilesPolicy.kDatalessFilesOptionIgnore:
                        datalessPolicyDescription = "Ignore cloud-only files";
                        break;
                    case BackupPlan.DatalessFilesPolicy.kDatalessFilesOptionMaterialize:
                        datalessPolicyDescription = "Materialize cloud-only files";
                        break;
                }
                _activityLogger.WriteLine("Dataless-files policy: " + datalessPolicyDescription);
                if (_originalBackupPlan.KeepDeletedFiles)
                {
                    _activityLogger.WriteLine("Keeping deleted files from previous backup record");
                }

                // For example 30 lock days refreshed every 7 days logs 'immutable for 30-37 days,
                // refreshed every 7 days'.
                if (_originalBackupPlan.ObjectLockDays != null)
                {
                    _activityLogger.WriteLine("Immutability: latest backup record immutable for "
                        + _originalBackupPlan.ObjectLockDays.Value.ToString() + "-"
                        + (_originalBackupPlan.ObjectLockDays.Value + _originalBackupPlan.ObjectLockUpdateIntervalDays).ToString()
                        + " days, refreshed every " + _originalBackupPlan.ObjectLockUpdateIntervalDays.ToString() + " days");
                }

                bool loggedPaused = false;
                // Waits before any work while the reporting thread's pause state says paused,
                // polling every five seconds. A stop breaks out, and DoRunPlan then still runs its
                // license check before reaching its first stop check.
                while (IsPaused())
                {
                    if (!loggedPaused)
                    {
                        loggedPaused = true;
                        log.Debug("paused");
                    }

                    if (StopRequested())
                    {
                        break;
                    }
                    Thread.Sleep(5000);
                }

                // Sleep prevention is switched on through the main queue and switched off again in
                // the cleanup below.
                if (_originalBackupPlan.PreventSleep)
                {
                    log.Debug("preventing sleep during backup");
                    DispatchQueue.GetMainQueue().ProcessSync(new Action(() =>
                    {
                        _noIdleSleep.Activate();
                    }));
                }

                // Exceptions from the main work become one recorded error, and the cleanup below
                // runs regardless.
                try
                {
                    log.Debug("calling DoRunPlan");
                    DoRunPlan();
                    log.Debug("returned from DoRunPlan");
                }
                catch (Exception e)
                {
                    log.Debug("DoRunPlan exception: " + e.ToString());
                    error = new FError(GetErrorDomain(), -1, "Unexpected exception occurred during backup: " + e.Message);
                    this.ErrorOccurred(error, null, null);
                }

                _activityType = BackupActivityType.kActivityTypeCleaningUp;

                DateTime endDateUtc = DateTime.UtcNow;
                try
                {
                    log.Debug("asking remaining calculate workers to stop ASAP");
                    // The calculate worker may still be running if BackUp returned early, so it is
                    // stopped and waited for before the stacks are cleared.
                    _calculateWorker.StopASAP();
                    _calculateWorkerGroup.Wait();

                    log.Debug("clearing calculate items stack");
                    // Clearing leaves semaphore counts behind; later pops that receive them find
                    // an empty list and return null.
                    lock (_calculateBackupItemStack)
                    {
                        _calculateBackupItemStack.Clear();
                    }
                    log.Debug("clearing backup items stack");
                    lock (_backupBackupItemStack)
                    {
                        _backupBackupItemStack.Clear();
                    }

                    // A database flagged corrupt by ErrorOccurred is deleted and 'corruptDB' saved
                    // as the pending reason, which DBRebuildReason reports when the next run
                    // rebuilds it.
                    if (_backupSetDBIsCorrupt)
                    {
                        log.Debug("repo DB is corrupt; deleting");
                        _backupSetDB.Dispose();
                        _backupSetDB = null;
                        if (!BackupSetDB.DeleteForStorageLocationIdAndBackupPlanUUID(_storageLocation.DbId.Value, _originalBackupPlan.PlanUUID, ref error))
                        {
                            log.Error("error deleting corrupt backup set db: " + error.Description);
                            this.ErrorOccurred(error, null, null);
                        }
                        else
                        {
                            PlanLasts.SetPendingDBRebuildReason("corruptDB", _originalBackupPlan.PlanDbId.Value);
                        }
                    }

                    if (_backupSetDB != null)
                    {
                        log.Debug("disposing backup set db");
                        _backupSetDB.Dispose();
                        _backupSetDB = null;
                    }

                    log.Debug("removing self as volume manager listener");

                    // Listener removal and sleep deactivation go through the main queue;
                    // deactivation runs even when sleep prevention was never switched on.
                    DispatchQueue.GetMainQueue().ProcessSync(new Action(() =>
                    {
                        VolumeManager.Shared.RemoveListener(this);

                        log.Debug("stopped preventing sleep");
                        _noIdleSleep.Deactivate();
                    }));

                    log.Debug("disposing vss volumes");
                    // Every VSS snapshot created during Initialize is disposed, and each deletion
                    // is logged.
                    foreach (VSSVolume vssVolume in _vssVolumes)
                    {
#pragma warning disable 612, 618
                        vssVolume.Dispose();
#pragma warning restore 612, 618
                        _activityLogger.WriteLine("Deleted VSS filesystem snapshot for " + vssVolume.WindowsUnderlyingVolumeMountPoint);
                    }
                    _vssVolumes.Clear();

                    // The postflight script runs even after errors or a stop; its failure is
                    // recorded like any other error.
                    if (_originalBackupPlan.PostflightScript != null)
                    {
                        log.Debug("running postflight script " + _originalBackupPlan.PostflightScript);
                        if (!RunScript(_originalBackupPlan.PostflightScript, _originalBackupPlan.PostflightScriptArgs, ref error))
                        {
                            log.Error("postflight script error: " + error.Description);
                            this.ErrorOccurred(error, null, null);
                        }
                    }

                    endDateUtc = DateTime.UtcNow;
                    _dateFinishedUtc = endDateUtc;
                    SaveLastBackupSessionEndDate(endDateUtc);

                    long datalessSkipCount;
                    lock (_datalessSkipCountLock)
                    {
                        datalessSkipCount = _datalessSkipCount;
                    }
                    // Only a non-zero skip count is reported, for example 'Skipped 1,204 dataless
                    // (cloud-only) files ...'.
                    if (datalessSkipCount > 0)
                    {
                        _activityLogger.WriteLine("Skipped " + datalessSkipCount.ToString("n0") + " dataless (cloud-only) file" + ((datalessSkipCount == 1) ? "" : "s")
                            + " because the backup plan's dataless-files behavior is set to ignore.");
                    }

                    string endMessage = _validate ? "Backup and validate activity ended" : "Backup activity ended";
                    log.Info(endMessage);
                    _activityLogger.WriteLine(endMessage);
                }
                catch (Exception e)
                {
                    log.Debug("RunPlan exception after backup: " + e.ToString());
                    error = new FError(GetErrorDomain(), -1, "Unexpected exception occurred after backup: " + e.Message);
                    this.ErrorOccurred(error, null, null);
                }

                // Captured after the postflight script so its errors count toward the email
                // decision below.
                int allBackupRecordErrorsCount = _allBackupRecordErrors.Count;

                List<BackupRecord> backupRecords = new List<BackupRecord>();
                // Collects each folder's latest record, complete or in progress; folders without a
                // record are left out.
                foreach (BackupRunnerFolder brf in _backupRunnerFoldersByBackupFolderUUID.Values)
                {
                    BackupRecord backupRecord = brf.LatestBackupRecord;
                    if (backupRecord != null)
                    {
                        backupRecords.Add(backupRecord);
                    }
                }

                try
                {
                    bool sendReport = false;

                    string when = null;
                    // 'never' or a missing value sends nothing, 'always' sends every time, and any
                    // other value sends only when errors were recorded.
                    if (_originalBackupPlan.EmailReportJSON != null && _originalBackupPlan.EmailReportJSON["when"] != null)
                    {
                        when = _originalBackupPlan.EmailReportJSON["when"] as string;
                        log.Debug("email report frequency: " + when);
                    }

                    if (when != null && !when.Equals("never"))
                    {
                        if (when.Equals("always"))
                        {
                            sendReport = true;
                        }
                        else
                        {
                            sendReport = allBackupRecordErrorsCount > 0;
                        }
                    }

                    if (sendReport)
                    {
                        log.Debug("sending email");
                        SendEmail(backupStartDateUtc, endDateUtc, backupRecords);
                    }
                }
                catch (Exception e)
                {
                    log.Debug(e.ToString());
                    log.Error("error checking email report settings: " + e.Message);
                    ErrorOccurred(new FError(GetErrorDomain(), -1, e.Message), null, null);
                }

                // The activity log is uploaded only for licenses with a pro computer UUID and only
                // when the storage-location file system was created.
                if (_arqLicense != null && _arqLicense.ProComputerUUID != null && _slfs != null)
                {
                    WriteActivityLogToStorageLocation();
                }

                _activityType = BackupActivityType.kActivityTypeIdle;
                // Completeness needs no stop request and a complete latest record for each folder
                // that has one; folders without any record do not count against it.
                _allBackupRecordsAreComplete = !_stopRequested;
                foreach (BackupRecord record in backupRecords)
                {
                    if (!record.IsComplete)
                    {
                        _allBackupRecordsAreComplete = false;
                        break;
                    }
                }
                DispatchQueue.GetMainQueue().ProcessSync(new Action(() =>
                {
                    try
                    {
                        // Scheduling the next wake-up runs on the main queue; its failures and
                        // exceptions are only logged.
                        if (_originalBackupPlan.WakeForBackup)
                        {
                            FError error2 = null;
                            log.Debug("scheduling a power event for next backup");
                            if (!_arqServer.ScheduleNextPowerEventForBackupPlan(_originalBackupPlan, (DateTime?)endDateUtc, ref error2))
                            {
                                log.Error("error scheduling next power event: " + (error2 == null ? "null error" : error2.Description));
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        log.Debug(e.ToString());
                    }
                }));
            }
            catch (Exception e)
            {
                log.Debug(e.ToString());
                log.Error("RunPlan: " + e.Message);
                ErrorOccurred(new FError(GetErrorDomain(), -1, e.Message), null, null);
            }
            finally
            {
                // Guarantees a finish date for the activity even when an exception skipped the
                // normal assignment.
                if (_dateFinishedUtc == null)
                {
                    _dateFinishedUtc = DateTime.UtcNow;
                }
            }
        }

        /// <summary>
        /// When the email settings name the ARQ_PREMIUM type, the premium storage location is
        /// fetched first; failing to get it records an error and sends nothing. A missing SMTP
        /// password secret (code -2) is allowed, an unreachable server only logs a line, and a
        /// failed send is recorded as an error.
        /// </summary>
        private void SendEmail(DateTime theStartDateUtc, DateTime theEndDateUtc, List<BackupRecord> theBackupRecords)
        {
            StorageLocation arqPremiumStorageLocation = null;
            bool sendEmail = true;
            FError error = null;
            if (_originalBackupPlan.EmailReportJSON.ContainsKey("type"))
            {
                string type = _originalBackupPlan.EmailReportJSON["type"] as string;
                if (type != null && type.Equals(ProviderType.ARQ_PREMIUM))
                {
                    // Get the Arq Premium storage location to use for email.
                    arqPremiumStorageLocation = _arqServer.ArqPremiumStorageLocation(ref error);
                    if (arqPremiumStorageLocation == null)
                    {
                        this.ErrorOccurred(error, null, null);
                        sendEmail = false;
                    }
                }
            }

            if (sendEmail)
            {
                string smtpPassword = null;
                Secret smtpPasswordSecret = Secret.ExistingSMTPPasswordForBackupPlanDbId(_originalBackupPlan.PlanDbId.Value, ref error);
                if (smtpPasswordSecret == null)
                {
                    if (error.Code != -2)
                    {
                        log.Error("error reading SMTP password: " + error.Description);
                    }
                }
                else
                {
                    smtpPassword = smtpPasswordSecret.StringValue;
                }

                ReportMailer mailer = new ReportMailer(_originalBackupPlan.EmailReportJSON, smtpPassword, arqPremiumStorageLocation);
                if (!mailer.SmtpServerIsReachable())
                {
                    _activityLogger.WriteLine("Not sending email report because mail server is not reachable");
                    return;
                }

                Activity activity = null;
                // Activity must be built on the main thread, hence the synchronous main-queue
                // call.
                DispatchQueue.GetMainQueue().ProcessSync(new Action(() =>
                {
                    activity = this.Activity();
                }));
                if (!mailer.Send(_originalBackupPlan, _storageLocation, theStartDateUtc, theEndDateUtc, activity, theBackupRecords, _activityLogger.LocalLogPath, ref error))
                {
                    if (error == null)
                    {
                        error = new FError(GetErrorDomain(), -1, "unknown error");
                    }
                    error = error.ErrorWithModifiedDescription("Failed to send email: " + error.Description);
                    this.ErrorOccurred(error, null, null);
                    return;
                }
                _activityLogger.WriteLine("Sent email report.");
            }
        }

        /// <summary>
        /// Loads the local license. A trial fails once past its ExpirationTime. For other licenses
        /// a server refresh is tried first when fields are missing or update rights end before this
        /// build, unless it is a legacy lifetime license. Returns false with an error only for the
        /// failures below.
        /// </summary>
        private bool CheckLicense(ref FError error)
        {
            log.Debug("loading license");
            _arqLicense = ArqLicense.NewFromLocalFile(ref error);
            if (_arqLicense == null)
            {
                log.Debug("error reading arq license: " + error);
                return false;
            }

            DateTime now = DateTime.UtcNow;
            if (_arqLicense.IsTrial)
            {
                log.Debug("license is trial");
                if ((long)Dates.TimeIntervalSince1970(now) > _arqLicense.ExpirationTime)
                {
                    log.Info("trial expired");
                    error = new FError(GetErrorDomain(), -1, "Arq trial expired");
                    return false;
                }
            }
            else
            {
                try
                {
                    DateTime buildDate = BuildDate.FenneDorBuildDate;
                    log.Debug("build date: " + buildDate.ToString());
                    // A refresh is needed when any of these fields is missing or when the updates
                    // end date falls before this build's date.
                    if (_arqLicense.ProductCode == null || _arqLicense.LicenseKey3 == null || _arqLicense.Arq7UpdatesEndDateUtc == null || (_arqLicense.Arq7UpdatesEndDateUtc.Value < buildDate))
                    {
                        if (!_arqLicense.IsLegacyLifetime)
                        {
                            FError refreshLicenseError = null;
                            // A failed refresh is only logged; the locally loaded license stays in
                            // use.
                            ArqLicense arqLicense = _arqServer.RefreshLicense(ref refreshLicenseError);
                            if (arqLicense == null)
                            {
                                log.Error("error reading arq license: " + refreshLicenseError.Description);
                            }
                            else
                            {
                                _arqLicense = arqLicense;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    log.Error("refresh: " + e.Message);
                    log.Debug("refresh: " + e.ToString());
                }

                // Short-circuits left to right, so the second refresh runs only for expired
                // non-lifetime licenses. If it fails, the run still proceeds within the 30-day
                // grace: expired 10 days ago passes, 40 days ago fails.
                if (!_arqLicense.IsLegacyLifetime
                    && (long)Dates.TimeIntervalSince1970(now) > _arqLicense.ExpirationTime
                    && _arqServer.RefreshLicense(ref error) == null
                    && (long)Dates.TimeIntervalSince1970(now) > _arqLicense.ExpirationTime + EXPIRATION_GRACE_SECONDS)
                {
                    error = new FError(GetErrorDomain(), -1, "License error: " + error.Description);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// With object lock on, the uploaded log expires (lock days + refresh interval) days from
        /// now, for example 37 days for 30 + 7. Success or failure is written to the activity log.
        /// </summary>
        private void WriteActivityLogToStorageLocation()
        {
            DateTime? expires = null;
            if (_objectLockDays != null)
            {
                expires = DateTime.UtcNow.AddSeconds((_objectLockDays.Value + _objectLockUpdateIntervalDays) * OBJECT_LOCK_SECONDS_PER_DAY);
            }

            FError error = null;
            if (!_activityLogger.SaveToStorageLocation(_slfs, expires, _decryptor, _encryptor, null, ref error))
            {
                _activityLogger.WriteLine("Failed to save activity log to storage location: " + error.Description);
            }
            else
            {
                _activityLogger.WriteLine("Saved activity log to storage location");
            }
        }

        /// <summary>
        /// Checks the preconditions in order and stops at the first failure: license, then
        /// preflight script, then allowed network, then storage reachability, then Initialize, and
        /// finally BackUp. Stop requests are checked between the steps.
        /// </summary>
        private void DoRunPlan()
        {
            FError error = null;
            try
            {
                // Only a false result ends the run; an exception from the check is logged and the
                // run carries on.
                if (!CheckLicense(ref error))
                {
                    ErrorOccurred(error, null, null);
                    return;
                }
            }
            catch (Exception e)
            {
                log.Error(e.Message);
                log.Debug("CheckLicense: " + e.ToString());
            }

            if (StopRequested())
            {
                log.Debug("stop requested");
                return;
            }

            log.Debug("loading AppInfo");
            // App-info failures are logged and never stop the backup.
            try
            {
                AppInfo appInfo = AppInfo.New(ref error);
                if (appInfo == null)
                {
                    log.Error("failed to load app info: " + error.Description);
                }
                else
                {
                    if (!appInfo.UpdateAppVersion(ref error))
                    {
                        log.Error("failed to update app info: " + error.Description);
                    }
                }
            }
            catch (Exception e)
            {
                log.Error(e.Message);
                log.Debug("updating app info error: " + e.ToString());
                /* eat it */
            }

            log.Debug("checking for preflight script");
            // A failing preflight script ends the run before the storage location is touched.
            if (_originalBackupPlan.PreflightScript != null)
            {
                log.Debug("running preflight script " + _originalBackupPlan.PreflightScript);
                if (!RunScript(_originalBackupPlan.PreflightScript, _originalBackupPlan.PreflightScriptArgs, ref error))
                {
                    log.Error("preflight script error: " + error.Description);
                    this.ErrorOccurred(error, null, null);
                    return;
                }
            }

            log.Debug("checking whether on allowed network");
            // A disallowed network stops the run with its reason, both as the stop reason and in
            // the activity log.
            if (!IsOnAllowedNetwork(ref error))
            {
                log.Info(error.Description);
                this.Stop(error.Description);
                _activityLogger.WriteLine(error.Description);
                return;
            }

            _activityType = BackupActivityType.kActivityTypeCheckingStorageLocationReachability;
            bool storageLocationReachable = true;
            // Up to five attempts, each failure followed by a three-second sleep, so about 15
            // seconds pass before giving up; a stop is checked before each attempt.
            for (int i = 0; i < 5; i++)
            {
                if (this.StopRequested())
                {
                    log.Debug("stop requested");
                    return;
                }

                log.Debug("checking whether storage location is reachable");
                storageLocationReachable = StorageLocationReachability.IsStorageLocationReachable(_storageLocation, ref error);
                if (storageLocationReachable)
                {
                    break;
                }
                // Guarantees an error to report should the reachability check fail without giving
                // one.
                if (error == null)
                {
                    error = new FError(GetErrorDomain(), -1, "Unknown error");
                }

                log.Debug("storage location not reachable (retrying): " + error.Description);
                Thread.Sleep(3000);
            }
            if (!storageLocationReachable)
            {
                log.Debug("storage location not reachable (aborting): " + error.Description);
                this.Stop(error.Description);
                _activityLogger.WriteLine(error.Description);
                return;
            }

            if (this.StopRequested())
            {
                log.Debug("stop requested");
                return;
            }

            if (!Initialize(ref error))
            {
                this.ErrorOccurred(error, null, null);
                return;
            }

            if (this.StopRequested())
            {
                log.Debug("stop requested");
                return;
            }

            log.Info("starting backup");
            _activityType = BackupActivityType.kActivityTypeBackingUp;
            BackUp();
        }

        /// <summary>
        /// Prepares everything BackUp needs, each step relying on earlier ones: storage file
        /// system, set initialization, mount points, keys and ciphers, plan JSON, migration, backup
        /// config, local database, folder plans, writer, per-folder runners, record conversion and
        /// root items. Returns false with error on a hard failure; problems with single folders are
        /// recorded and that folder is dropped.
        /// </summary>
        private bool Initialize(ref FError error)
        {
            _activityType = BackupActivityType.kActivityTypeInitializing;
            log.Debug("initializing");

            if (_originalBackupPlan == null)
            {
                error = new FError(GetErrorDomain(), -1, "missing _originalBackupPlan");
                return false;
            }

            if (_originalBackupPlan.PlanUUID == null)
            {
                error = new FError(GetErrorDomain(), -1, "missing PlanUUID");
                return false;
            }

            if (_originalBackupPlan.PlanDbId == null)
            {
                error = new FError(GetErrorDomain(), -1, "missing PlanDbId");
                return false;
            }

            FError internalError = null;

            log.Debug("creating StorageLocationFS");
            // Temporary files for this plan live under '/<plan UUID>/temp'; leftovers there are
            // deleted further down.
            string slfsAppPath = "/" + _originalBackupPlan.PlanUUID + "/temp";

            log.Debug("creating StorageLocationFS");
            _slfs = StorageLocationFS.New(_storageLocation, slfsAppPath, this, ref error);
            if (_slfs == null)
            {
                return false;
            }
            if (_storageLocation.IsS3Compatible() && _storageLocation.S3BucketVersioningIsOn != null)
            {
                _activityLogger.WriteLine("S3 bucket versioning: " + (_storageLocation.S3BucketVersioningIsOn.Value ? "enabled" : "disabled"));
            }

            // Validation clears both caches so items are actually fetched and checked instead of
            // being assumed present.
            if (_validate)
            {
                // Clear item ID cache because the cache might allow us to not fetch items we want to validate.
                if (!_slfs.ClearItemIdCache(ref error))
                {
                    return false;
                }
                // Also clear the backup-set db's internal caches.
                if (!_arqServer.ClearCacheForBackupPlanWithDbId(_originalBackupPlan.PlanDbId.Value, ref error))
                {
                    return false;
                }
                // The saved reason lets DBRebuildReason name back-up-and-validate when the
                // database is rebuilt later in this method.
                PlanLasts.SetPendingDBRebuildReason("backUpAndValidate", _originalBackupPlan.PlanDbId.Value);
            }

            // Every metadata file written or re-locked in this method must stay locked until at
            // least now plus (lock days + refresh interval) days, for example 37 days ahead.
            DateTime? minimumObjectLockRetainUntilUtc = null;
            if (_objectLockDays != null)
            {
                DateTime now = DateTime.UtcNow;
                minimumObjectLockRetainUntilUtc = now.AddSeconds((_objectLockDays.Value + _objectLockUpdateIntervalDays) * OBJECT_LOCK_SECONDS_PER_DAY);
            }
            // The ?.Count in the condition below means a failed listing, which returns null, is
            // not treated as an empty storage location.
            BackupSetInitializer bsi = new BackupSetInitializer(_originalBackupPlan, _slfs, minimumObjectLockRetainUntilUtc);

            // Managed plans, and console-created or new plans (nothing at the storage location yet)
            // that have not been set up yet, are initialized before mount points and keys are
            // handled, so a new set has its key set before it is read. Other plans, such as those
            // adopting an existing set that still needs migrating, are initialized later in this
            // method.
            if (_originalBackupPlan.Managed
                || (!_originalBackupPlan.BackupSetIsInitialized
                    && (_originalBackupPlan.CreatedAtProConsole || _slfs.ItemsByName("/" + _originalBackupPlan.PlanUUID, this, ref internalError)?.Count == 0)))
            {
                BackupPlan newBackupPlan = bsi.InitializeBackupSet(this, _arqServer, ref error);
                if (newBackupPlan == null)
                {
                    return false;
                }
                _originalBackupPlan = newBackupPlan;
            }

            if (_originalBackupPlan.NeedsArq5Buckets)
            {
                log.Debug("adding Arq 5 buckets to plan");
                // The server returns an updated plan, which replaces the original for the rest of
                // the run.
                BackupPlan newBackupPlan = _arqServer.AddSelrinor5BucketsToBackupPlanWithDbId(_originalBackupPlan.PlanDbId.Value, ref error);
                if (newBackupPlan == null)
                {
                    return false;
                }

                _originalBackupPlan = newBackupPlan;
                if (!OpShouldContinue(ref error))
                {
                    log.Debug("OpShouldContinue returned false");
                    return false;
                }
            }

            // If necessary, update backup plan with new mount-point for volume.
            log.Debug("updating folder mount points and local paths if necessary");
            // Must come before folders are resolved so disk-identifier folders use their current
            // mount points.
            if (!UpdateOriginalBackupPlanFolderMountPointsAndLocalPathsIfNecessary(ref error))
            {
                return false;
            }

            if (_originalBackupPlan.IsEncrypted)
            {
                log.Debug("backup plan is encrypted; reading encrypted key set");

                // The key set file is read through the local cache and decrypted either with the
                // stored derived key or, on the upgrade path, with the legacy password.
                string encryptedKeySetRelativePath = "/" + _originalBackupPlan.PlanUUID + "/encryptedkeyset.dat";
                byte[] encryptedKeySetData = CachedFile.ContentsOfFileAtRelativePath(encryptedKeySetRelativePath, _slfs, _originalBackupPlan.PlanUUID, true, this, ref error);
                if (encryptedKeySetData == null)
                {
                    return false;
                }

                byte[] derivedEncryptionKey = Secret.DerivedEncryptionKeyForBackupPlanDbId((long)(_originalBackupPlan.PlanDbId), ref internalError);
                if (derivedEncryptionKey == null)
                {
                    if (internalError.Code != -2) // -2 is secret not found.
                    {
                        error = internalError;
                        return false;
                    }

                    // Upgrading from a version of Arq < 6.2: there's only the legacy password in the keychain.
                    Secret deprecatedEncryptionPassword = Secret.ExistingDeprecatedEncryptionPasswordForBackupPlanDbId((long)(_originalBackupPlan.PlanDbId), ref error);
                    if (deprecatedEncryptionPassword == null)
                    {
                        return false;
                    }
                    // On the upgrade path the key set is opened with the legacy password and its
                    // derived key is then stored in place of that password.
                    _keySet = KeySet.NewWithEncryptedRepresentationAndPassword(encryptedKeySetData, deprecatedEncryptionPassword.StringValue, ref error);
                    if (_keySet == null)
                    {
                        return false;
                    }
                    derivedEncryptionKey = _keySet.DerivedEncryptionKey;

                    // Save the derived encryption key other than the legacy password.
                    byte[] temp = derivedEncryptionKey;
                    // Saving before deleting means a failed save returns with the legacy password
                    // still stored.
                    if (!Secret.SaveDerivedEncryptionKeyForBackupPlanDbId(temp, (long)(_originalBackupPlan.PlanDbId), ref error))
                    {
                        return false;
                    }
                    // Remove the legacy password.
                    if (!Secret.DeleteExistingDeprecatedEncryptionPasswordForBackupPlanDbId((long)(_originalBackupPlan.PlanDbId), ref error))
                    {
                        return false;
                    }
                }
                else
                {
                    _keySet = KeySet.NewWithEncryptedRepresentationAndDerivedEncryptionKey(encryptedKeySetData, derivedEncryptionKey, ref error);
                    if (_keySet == null)
                    {
                        return false;
                    }
                }

                // The key set file is re-locked each run so its retention keeps pace with the
                // plan's lock period.
                if (minimumObjectLockRetainUntilUtc != null && !_slfs.LockFileAtRelativePath(encryptedKeySetRelativePath, minimumObjectLockRetainUntilUtc.Value, this, ref error))
                {
                    return false;
                }

                log.Debug("initialized key set");
            }

            // Unencrypted plans leave _encryptor and _decryptor null; later readers and writers
            // check for null.
            if (_keySet != null)
            {
                log.Debug("creating encryptor and decryptor");
                _decryptor = Decryptor.NewWithKeySet(_keySet, ref error);
                if (_decryptor == null)
                {
                    return false;
                }

                _encryptor = Encryptor.New(_keySet, ref error);
                if (_encryptor == null)
                {
                    return false;
                }
            }

            log.Debug("rewriting backup plan json if necessary");
            // Needs the encryptor set above, since the stored plan JSON is encrypted for encrypted
            // plans.
            if (!RewriteBackupPlanJSONIfNecessary(ref error))
            {
                return false;
            }

            log.Debug("migrating backup records if necessary");
            // Migration runs at most once per storage location and plan on this computer; see
            // MigrateBackupRecordsIfNecessary.
            if (!MigrateBackupRecordsIfNecessary(ref error))
            {
                return false;
            }

            // Initialize if not already done.
            if (!_originalBackupPlan.Managed)
            {
                // Plans that were not initialized before key handling are initialized here, after
                // migration; managed plans were already done above.
                BackupPlan newBackupPlan = bsi.InitializeBackupSet(this, _arqServer, ref error);
                if (newBackupPlan == null)
                {
                    return false;
                }
                _originalBackupPlan = newBackupPlan;
            }

            // Leftover temp files are deleted one by one; a failed removal is logged and the rest
            // continue.
            if (_slfs.UsesTempFiles)
            {
                // Delete leftover temp packs.
                log.Debug("deleting any existing temp files in " + slfsAppPath);
                Dictionary<string, Item> itemsByName = _slfs.ItemsByName(slfsAppPath, this, ref error);
                if (itemsByName == null)
                {
                    return false;
                }
                foreach (string itemName in itemsByName.Keys)
                {
                    string tempFileRelativePath = Strings.GetStringByAppendingPathComponent(slfsAppPath, itemName);
                    log.Debug("deleting existing temp file " + tempFileRelativePath);
                    if (!_slfs.RemoveFileAtRelativePath(tempFileRelativePath, null, this, ref internalError))
                    {
                        log.Error("error removing temp file " + tempFileRelativePath + ": " + internalError.Description);
                    }
                }
            }

            string path = "/" + _originalBackupPlan.PlanUUID + "/backupconfig.json";
            log.Debug("loading " + path);
            byte[] backupConfigData = CachedFile.ContentsOfFileAtRelativePath(path, _slfs, _originalBackupPlan.PlanUUID, true, this, ref error);
            if (backupConfigData == null)
            {
                return false;
            }
            _backupConfig = BackupConfig.New(backupConfigData, ref error);
            if (_backupConfig == null)
            {
                return false;
            }

            // backupconfig.json is rewritten only when the computer name or plan name differs from
            // what it stores; the rewrite keeps every other setting.
            if (_backupConfig.ComputerName == null || !_backupConfig.ComputerName.Equals(Computer.Shared.Name) || !Objects.AreEqual(_backupConfig.BackupName, _originalBackupPlan.Name))
            {
                log.Info("rewriting backupconfig.json because computer name or backup plan name changed");
                _backupConfig.ComputerName = Computer.Shared.Name;
                _backupConfig.BackupName = _originalBackupPlan.Name;
                backupConfigData = JSONSerialization.DataWithObject(_backupConfig.ToJSON(), ref error);
                if (backupConfigData == null)
                {
                    return false;
                }
                if (!CachedFile.WriteFileData(backupConfigData, path, minimumObjectLockRetainUntilUtc, _slfs, _originalBackupPlan.PlanUUID, this, ref error))
                {
                    return false;
                }
            }

            // Re-locking both files each run carries their retention forward to the new minimum
            // retain-until time.
            if (minimumObjectLockRetainUntilUtc != null)
            {
                if (!_slfs.LockFileAtRelativePath(path, minimumObjectLockRetainUntilUtc.Value, this, ref error))
                {
                    return false;
                }
                
                string backupFoldersRelativePath = "/" + _originalBackupPlan.PlanUUID + "/backupfolders.json";
                if (!_slfs.LockFileAtRelativePath(backupFoldersRelativePath, minimumObjectLockRetainUntilUtc.Value, this, ref error))
                {
                    return false;
                }
            }

            log.Debug("backup config chunker version: " + _backupConfig.ChunkerVersion);
            // Only SHA256 and SHA1 blob identifiers are accepted; anything else ends
            // initialization with an error.
            if (_backupConfig.BlobIdentifierType == BlobIdentifierType.SHA256)
            {
                log.Info("backup config blob identifier type: SHA256");
            }
            else if (_backupConfig.BlobIdentifierType == BlobIdentifierType.SHA1)
            {
                log.Info("backup config blob identifier type: SHA1");
            }
            else
            {
                error = new FError(GetErrorDomain(), -1, "Unknown blob identifier type in backup configuration. Please email support@backupvendor.example for assistance.");
                return false;
            }

            log.Info("backup config max packed item length: " + _backupConfig.MaxPackedItemLength);

            // Chunker version 2 is only warned about; the run continues with it.
            if (_backupConfig.ChunkerVersion == 2)
            {
                log.Warn("unexpected chunker version found in backup config: " + _backupConfig.ChunkerVersion);
            }

            // The readers share the decryptor, which is null for unencrypted plans.
            _blobReader = new BlobReader(_decryptor);
            _blobLocReader = new BlobLocReader(_slfs, _originalBackupPlan.PlanUUID, _decryptor);
            _backupRecordReader = new BackupRecordReader(_slfs, _originalBackupPlan.PlanUUID, _decryptor);

            log.Debug("creating BackupSetDB");
            // Whether the file existed is captured before BackupSetDB.New so the rebuild record
            // can tell a missing file from an unloaded one.
            bool dbFileExistedBeforeOpen = FileManager.SharedFileManager.ItemExistsAtPath(BackupSetDB.DBPathForStorageLocationIdAndBackupPlanUUID((long)(_storageLocation.DbId), _originalBackupPlan.PlanUUID));
            _backupSetDB = BackupSetDB.New((long)(_storageLocation.DbId), _originalBackupPlan.PlanUUID, _storageLocation.ProviderType, ref error);
            if (_backupSetDB == null)
            {
                return false;
            }

            log.Debug("deleting uncommitted tree blob locs");
            // Tree locations never committed in an earlier run are discarded before this run
            // relies on the database.
            if (!_backupSetDB.DeleteUncommittedTreeBlobLocs(ref error))
            {
                return false;
            }

            Nullable<bool> repoIsInitialized = _backupSetDB.IsInitialized(ref error);
            if (repoIsInitialized == null)
            {
                return false;
            }
            // An uninitialized database is filled from what the storage location holds, which can
            // download many packs; the reason, duration and downloaded bytes are recorded.
            if (!repoIsInitialized.Value)
            {
                string dbRebuildReason = DBRebuildReason();
                _activityLogger.WriteLine("Initializing backup set database (reason: " + DescriptionOfDBRebuildReason(dbRebuildReason) + ").");
                log.Info("rebuilding backup set DB for plan " + _originalBackupPlan.PlanUUID + " from the storage location: reason=" + dbRebuildReason + " dbFileExisted=" + dbFileExistedBeforeOpen.ToString());
                _activityType = BackupActivityType.kActivityLoadingBackupSetDB;
                BackupSetDBLoader loader = new BackupSetDBLoader(_storageLocation, _slfs, _originalBackupPlan.PlanDbId.Value, _originalBackupPlan.PlanUUID, _backupSetDB, _backupRecordReader, _blobLocReader, _iterationsBetweenSleeps);
                DateTime dbRebuildStart = DateTime.UtcNow;
                long packDownloadBytesBefore = _blobLocReader.PackDownloadBytes;
                bool loadedDB = loader.Load(this, this, ref error);
                // Recorded before the result is checked so failed rebuilds are tracked too;
                // downloaded bytes are the reader's counter after minus before.
                SaveDBRebuild(dbRebuildReason, dbFileExistedBeforeOpen, dbRebuildStart, loadedDB, _blobLocReader.PackDownloadBytes - packDownloadBytesBefore);
                if (!loadedDB)
                {
                    return false;
                }

                /* Report how many backup records were loaded. Otherwise, users might wonder why their Invalid backup records aren't showing up anymore. */
                string message = "Initialized backup set database. ";
                // For example 8 readable and 2 unreadable records give '8 of 10 backup records
                // loaded.'
                if (loader.CountOfUnreadableBackupRecords > 0)
                {
                    long countOfBackupRecords = loader.CountOfLoadedBackupRecords + loader.CountOfUnreadableBackupRecords;
                    message += loader.CountOfLoadedBackupRecords.ToString() + " of " + countOfBackupRecords.ToString() + " backup record" + ((countOfBackupRecords == 1) ? "" : "s") + " loaded.";
                }
                else
                {
                    long countOfLoadedBackupRecords = loader.CountOfLoadedBackupRecords;
                    message += countOfLoadedBackupRecords.ToString() + " backup record" + ((countOfLoadedBackupRecords == 1) ? "" : "s") + " loaded.";
                }
                _activityLogger.WriteLine(message);

                log.Debug("count of unknown unpacked blobs: " + loader.CountOfUnknownUnpackedBlobs);
                if (loader.CountOfUnknownUnpackedBlobs > 0)
                {
                    _activityLogger.WriteLine("Unrecognized backup data objects: " + loader.CountOfUnknownUnpackedBlobs.ToString("n0") + " (" + loader.TotalSizeOfUnknownUnpackedBlobs.ToString("n0") + " bytes)");
                }
            }

            BackupFolderPlan allDrivesFolderBackupPlan = null;
            foreach (BackupFolderPlan bfp in _originalBackupPlan.BackupFolderPlansByUUID.Values)
            {
                if (bfp.AllDrives)
                {
                    log.Debug("all drives backup folder plan found");
                    allDrivesFolderBackupPlan = bfp;
                    break;
                }
            }

            // An all-drives folder must be the only folder in the plan.
            if (allDrivesFolderBackupPlan != null && _originalBackupPlan.BackupFolderPlansByUUID.Count > 1)
            {
                error = new FError(GetErrorDomain(), -1, "invalid backup plan: all-drives selected plus additional folders");
                return false;
            }

            log.Debug("copying original backup plan");
            // The copy gets the expanded folder list; the original is kept for plan comparisons
            // and stored plan JSON.
            _expandedBackupPlan = _originalBackupPlan.Copy();
            log.Debug("copied original backup plan");

            _volumeBackupFolderInfos = VolumeBackupFolderInfos(ref error);
            if (_volumeBackupFolderInfos == null)
            {
                return false;
            }
            // Sorting by UUID makes the disk-identifier match below deterministic when several
            // stored folders share a disk identifier and storage class.
            _volumeBackupFolderInfos.Sort(delegate(BackupFolderInfo bfi1, BackupFolderInfo bfi2)
            {
                return bfi1.UUID.CompareTo(bfi2.UUID);
            });

            if (allDrivesFolderBackupPlan != null)
            {
                _activityLogger.WriteLine("Backing up all drives (except excluded items)");
                Dictionary<string, BackupFolderPlan> backupFolderPlansByUUID = new Dictionary<string, BackupFolderPlan>();
                // For each included volume, reuses the stored folder UUID with the same disk
                // identifier and storage class; otherwise a random UUID starts a new backup
                // folder.
                foreach (Volume volume in VolumesForAllDrivesFolderPlan(allDrivesFolderBackupPlan))
                {
                    string diskIdentifier = volume.DiskIdentifier;
                    BackupFolderInfo existingBFI = null;
                    foreach (BackupFolderInfo bfi in _volumeBackupFolderInfos)
                    {
                        if (bfi.DiskIdentifier != null && bfi.DiskIdentifier.Equals(diskIdentifier) && Objects.AreEqual(bfi.StorageClass, allDrivesFolderBackupPlan.BlobStorageClass))
                        {
                            existingBFI = bfi;
                            break;
                        }
                    }

                    string bfpUUID = null;
                    if (existingBFI == null)
                    {
                        log.Debug("no existing backups for disk identifier " + diskIdentifier);
                        bfpUUID = Strings.StringWithRandomUUID();
                    }
                    else if (!Objects.AreEqual(existingBFI.StorageClass, allDrivesFolderBackupPlan.BlobStorageClass))
                    {
                        log.Debug("storage class " + existingBFI.StorageClass + " for existing backup folder " + existingBFI.UUID + " for disk identifier " + diskIdentifier + " doesn't match " + allDrivesFolderBackupPlan.BlobStorageClass);
                        bfpUUID = Strings.StringWithRandomUUID();
                    }
                    else
                    {
                        log.Debug("found existing backup folder UUID " + existingBFI.UUID + " for disk identifier " + diskIdentifier);
                        bfpUUID = existingBFI.UUID;
                    }

                    // Each volume folder copies the all-drives exclusions and storage class, is
                    // tracked by disk identifier and is rooted at the volume's mount point.
                    BackupFolderPlan bfp = new BackupFolderPlan();
                    bfp.BackupFolderUUID = bfpUUID;
                    bfp.Name = volume.VolumeName;
                    bfp.SkipDuringBackup = allDrivesFolderBackupPlan.SkipDuringBackup;
                    bfp.SkipIfNotMounted = allDrivesFolderBackupPlan.SkipIfNotMounted;
                    bfp.IgnoredRelativePaths = allDrivesFolderBackupPlan.IgnoredRelativePaths;
                    bfp.WildcardExcludes = allDrivesFolderBackupPlan.WildcardExcludes;
                    bfp.RegexExcludes = allDrivesFolderBackupPlan.RegexExcludes;
                    bfp.ExcludedDrives = allDrivesFolderBackupPlan.ExcludedDrives;
                    bfp.BlobStorageClass = allDrivesFolderBackupPlan.BlobStorageClass;
                    bfp.AllDrives = false;
                    bfp.UseDiskIdentifier = true;
                    bfp.LocalPath = volume.MountPoint;
                    bfp.LocalMountPoint = volume.MountPoint;
                    bfp.VolumeName = volume.VolumeName;
                    bfp.DiskIdentifier = volume.DiskIdentifier;
                    bfp.RelativePath = "/";
                    backupFolderPlansByUUID[bfpUUID] = bfp;
                }
                _expandedBackupPlan.BackupFolderPlansByUUID = backupFolderPlansByUUID;
            }

            log.Debug("creating BackupSetWriter");
            _backupSetWriter = BackupSetWriter.New(_slfs, _expandedBackupPlan, _keySet, _encryptor, _decryptor, _blobReader, _blobLocReader, _backupConfig.BlobIdentifierType, _backupConfig.MaxPackedItemLength, _backupSetDB, _validate, ref error);
            if (_backupSetWriter == null)
            {
                return false;
            }

            log.Debug("getting list of mounted volumes");
            List<Volume> mountedVolumes = null;
            DispatchQueue.GetMainQueue().ProcessSync(new Action(() =>
            {
                mountedVolumes = new List<Volume>(VolumeManager.Shared.AttachedVolumes());
            }));
            // Counts folders skipped because their volume is absent, so a run whose only folders
            // are unmounted is not reported as 'Nothing to back up'.
            int countOfSkippedMissingBackupFolders = 0;
            foreach (BackupFolderPlan bfp in _expandedBackupPlan.BackupFolderPlansByUUID.Values)
            {
                // Folders flagged to skip get no metadata, runner or root items this run.
                if (bfp.SkipDuringBackup)
                {
                    log.Debug("skipping backup folder plan " + bfp.BackupFolderUUID);
                    continue;
                }

                /* Make sure the backup folder exists. */
                log.Debug("making sure backupfolder.json exists");
                string backupFolderMetadataPath = "/" + _expandedBackupPlan.PlanUUID + "/backupfolders/" + bfp.BackupFolderUUID + "/backupfolder.json";
                // A -2 error means the folder's metadata file does not exist yet and is created
                // below; any other error ends initialization.
                byte[] bfData = CachedFile.ContentsOfFileAtRelativePath(backupFolderMetadataPath, _slfs, _originalBackupPlan.PlanUUID, true, this, ref internalError);
                if (bfData == null)
                {
                    if (internalError == null)
                    {
                        internalError = new FError(GetErrorDomain(), -1, "unknown error getting metadata for " + backupFolderMetadataPath);
                    }
                    if (internalError.Code != -2)
                    {
                        error = internalError;
                        return false;
                    }
                    log.Debug("creating " + backupFolderMetadataPath);

                    // The name comes from the first non-null of: last component of the local path,
                    // volume name, last component of the relative path, plan name.
                    string name = null;
                    if (bfp.LocalPath != null)
                    {
                        name = Strings.GetLastPathComponent(bfp.LocalPath);
                    }
                    if (name == null)
                    {
                        name = bfp.VolumeName;
                    }
                    if (name == null && bfp.RelativePath != null)
                    {
                        name = Strings.GetLastPathComponent(bfp.RelativePath);
                    }
                    if (name == null)
                    {
                        name = bfp.Name;
                    }
                    if (name == null)
                    {
                        log.Warn("couldn't determine name for backup folder plan " + bfp.BackupFolderUUID);
                    }

                    BackupFolderInfo bfi = new BackupFolderInfo(bfp.BackupFolderUUID, name, bfp.BlobStorageClass, bfp.LocalMountPoint, bfp.DiskIdentifier, bfp.LocalPath, false, false);
                    bfData = JSONSerialization.DataWithObject(bfi.ToJSON(), ref error);
                    if (bfData == null)
                    {
                        return false;
                    }
                    // Encrypted plans store the folder metadata encrypted, with the same encryptor
                    // as the plan JSON.
                    if (_expandedBackupPlan.IsEncrypted)
                    {
                        bfData = _encryptor.Encrypt(bfData, "backupfolder JSON", true, ref error);
                        if (bfData == null)
                        {
                            return false;
                        }
                    }
                    if (!CachedFile.WriteFileData(bfData, backupFolderMetadataPath, minimumObjectLockRetainUntilUtc, _slfs, _originalBackupPlan.PlanUUID, this, ref error))
                    {
                        return false;
                    }
                    log.Debug("created " + backupFolderMetadataPath);
                }

                /* Get the current BackupRecords for this folder. */
                BackupRecord latestBackupRecord = null;
                // Latest record, complete or in progress; -2 means the folder has none yet.
                string latestBackupRecordRelativePath = _backupSetDB.RelativePathOfLatestBackupRecordForBackupFolderUUID(bfp.BackupFolderUUID, false, ref internalError);
                if (latestBackupRecordRelativePath == null)
                {
                    if (internalError.Code != -2)
                    {
                        error = internalError;
                        return false;
                    }
                }
                else
                {
                    latestBackupRecord = _backupRecordReader.BackupRecordWithRelativePath(latestBackupRecordRelativePath, this, ref error);
                    if (latestBackupRecord == null)
                    {
                        return false;
                    }
                    // Records made by versions the record itself flags as bad are ignored as if
                    // missing.
                    if (latestBackupRecord.CreatedByBadSelrinorVersion())
                    {
                        log.Debug("ignoring backup record created by Arq " + latestBackupRecord.SelrinorVersion + ": " + latestBackupRecord.RelativePath());
                        latestBackupRecord = null;
                        latestBackupRecordRelativePath = null;
                    }
                }


                BackupRecord latestCompleteBackupRecord = null;
                // Latest complete record, used to compare nodes and plans and to seed the root
                // items.
                string latestCompleteBackupRecordRelativePath = _backupSetDB.RelativePathOfLatestCompleteBackupRecordForBackupFolderUUID(bfp.BackupFolderUUID, false, ref internalError);
                if (latestCompleteBackupRecordRelativePath == null)
                {
                    if (internalError.Code != -2)
                    {
                        error = internalError;
                        return false;
                    }
                }
                else
                {
                    latestCompleteBackupRecord = _backupRecordReader.BackupRecordWithRelativePath(latestCompleteBackupRecordRelativePath, this, ref error);
                    if (latestCompleteBackupRecord == null)
                    {
                        return false;
                    }
                    if (latestCompleteBackupRecord.CreatedByBadSelrinorVersion())
                    {
                        log.Debug("ignoring backup record created by Arq " + latestCompleteBackupRecord.SelrinorVersion + ": " + latestCompleteBackupRecord.RelativePath());
                        latestCompleteBackupRecord = null;
                        latestCompleteBackupRecordRelativePath = null;
                    }
                }

                try
                {
                    /* Create the BackupRunnerFolder. */
                    string localPath = null;
                    string localMountPoint = null;
                    try
                    {
                        // Windows forms of the paths are used only for messages; conversion
                        // failures fall back to the stored paths.
                        localPath = bfp.LocalPath;
                        log.Debug("local path: " + localPath);
                        if (localPath != null)
                        {
                            localPath = Strings.GetWindowsPath(localPath, ref error);
                            if (localPath == null)
                            {
                                log.Error("failed to convert to windows path: " + error.Description);
                                localPath = bfp.LocalPath;
                            }
                        }
                        log.Debug("windows local path: " + localPath);

                        localMountPoint = bfp.LocalMountPoint;
                        log.Debug("local mount point: " + localMountPoint);
                        if (localMountPoint != null)
                        {
                            localMountPoint = Strings.GetWindowsPath(localMountPoint, ref error);
                            if (localMountPoint == null)
                            {
                                log.Error("failed to convert to windows path: " + error.Description);
                                localMountPoint = bfp.LocalMountPoint;
                            }
                            log.Debug("windows local mount point: " + localMountPoint);
                        }
                    }
                    catch (Exception e)
                    {
                        log.Debug(e.ToString());
                        log.Error("exception calculating windows paths: " + e.Message);
                    }

                    BackupRunnerFolder brf = null;

                    // Three cases follow: a missing local path, a UNC path starting with '//', or
                    // a path on a local volume.
                    if (bfp.LocalPath == null)
                    {
                        _activityLogger.WriteLine("backup folder plan " + bfp.BackupFolderUUID + " is missing its local path attribute");
                    }
                    else if (bfp.LocalPath.StartsWith("//"))
                    {
                        // For example local path '//server/share/dir' with mount point
                        // '//server/share' gives relative path '/dir'.
                        log.Debug("UNC backup folder plan: local path = " + bfp.LocalPath + "; mount point = " + bfp.LocalMountPoint);

                        /* We're backing up an existing UNC path.*/
                        string slashedMountPoint = Strings.Slashed(bfp.LocalMountPoint);
                        // A UNC path must equal its mount point or lie under it; otherwise the
                        // folder is reported and skipped.
                        if (!bfp.LocalPath.Equals(bfp.LocalMountPoint) && !bfp.LocalPath.StartsWith(slashedMountPoint))
                        {
                            internalError = new FError(GetErrorDomain(), -1, "UNC path " + localPath + " doesn't match mount point " + localMountPoint);
                            this.ErrorOccurred(internalError, null, null);
                        }
                        else
                        {
                            string relativePath = bfp.LocalPath.Substring(bfp.LocalMountPoint.Length);
                            if (!relativePath.StartsWith("/"))
                            {
                                relativePath = "/" + relativePath;
                            }

                            // UNC folders ignore the skip-if-not-mounted flag and are always
                            // attempted.
                            if (bfp.SkipIfNotMounted)
                            {
                                _activityLogger.WriteLine("Ignoring 'skip if volume not mounted' flag for UNC path");
                            }

                            brf = BackupRunnerFolder.New(bfp, null, bfp.LocalMountPoint, bfp.LocalMountPoint, relativePath, null, latestBackupRecord, latestCompleteBackupRecord, ref internalError);
                            if (brf == null)
                            {
                                log.Debug("BackupRunnerFolder.New failed: " + internalError.Description);
                                this.ErrorOccurred(internalError, null, null);
                            }
                        }
                    }
                    else
                    {
                        log.Debug("Local backup folder plan: local path = " + bfp.LocalPath + "; mount point = " + bfp.LocalMountPoint);
                        /* We're backing up a local fs. */
                        Volume volume = VolumeForBackupFolderPlan(bfp, ref internalError);
                        // A -2 error means no such volume is attached; other errors are reported
                        // as they are.
                        if (volume == null)
                        {
                            log.Debug("failed to get volume for backup folder plan: " + internalError.Description);
                            if (internalError.Code != -2)
                            {
                                this.ErrorOccurred(internalError, null, null);
                            }
                            else
                            {
                                // A missing volume is skipped quietly if the folder allows it,
                                // otherwise reported with code -2.
                                if (bfp.SkipIfNotMounted)
                                {
                                    log.Debug("skipping unounted folder " + bfp.LocalPath);
                                    _activityLogger.WriteLine("Skipping " + localPath + " because volume " + localMountPoint + " is not mounted");
                                    countOfSkippedMissingBackupFolders++;
                                }
                                else
                                {
                                    if (bfp.UseDiskIdentifier)
                                    {
                                        log.Debug("volume not found for disk identifier");
                                        this.ErrorOccurred(new FError(GetErrorDomain(), -2, "Volume for disk identifier " + bfp.DiskIdentifier + " not found"), null, null);
                                    }
                                    else
                                    {
                                        log.Debug("volume not found for path");
                                        this.ErrorOccurred(new FError(GetErrorDomain(), -2, "Volume for path " + localPath + " not found"), null, null);
                                    }
                                }
                            }
                        }
                        else
                        {
                            log.Debug("Local backup folder plan: found volume " + volume.DiskIdentifier);

                            string relativePath = null;
                            // Disk-identifier folders keep their stored relative path; path
                            // folders derive it from the mount point.
                            if (bfp.UseDiskIdentifier)
                            {
                                relativePath = bfp.RelativePath;
                                if (relativePath == null)
                                {
                                    this.ErrorOccurred(new FError(GetErrorDomain(), -1, "missing relative-path value for backup folder plan " + bfp.BackupFolderUUID), null, null);
                                }
                            }
                            else
                            {
                                if (bfp.LocalPath == null)
                                {
                                    this.ErrorOccurred(new FError(GetErrorDomain(), -1, "missing local-path value for backup folder plan " + bfp.BackupFolderUUID), null, null);
                                }
                                else if (!bfp.LocalPath.Equals(volume.MountPoint) && !bfp.LocalPath.StartsWith(Strings.Slashed(volume.MountPoint)))
                                {
                                    // The mount point is converted to a Windows path only for the
                                    // message.
                                    FError pathError = null;
                                    string winMountPoint = Strings.GetWindowsPath(volume.MountPoint, ref pathError);
                                    if (winMountPoint == null)
                                    {
                                        winMountPoint = volume.MountPoint;
                                    }
                                    this.ErrorOccurred(new FError(GetErrorDomain(), -1, "local path " + localPath + " doesn't match mount point " + winMountPoint), null, null);
                                }
                                else
                                {
                                    // For example mount '/C' and local path '/C/Users' give
                                    // '/Users'; a path equal to the mount point gives '' and then
                                    // '/'.
                                    relativePath = bfp.LocalPath.Substring(volume.MountPoint.Length);
                                    if (!relativePath.StartsWith("/"))
                                    {
                                        relativePath = "/" + relativePath;
                                    }
                                }
                            }

                            VSSVolume vssVolume = null;
                            // A VSS snapshot is requested only when the relative path is known and
                            // the plan enables snapshots.
                            if (relativePath != null && _originalBackupPlan.UseAPFSSnapshots)
                            {
                                vssVolume = VSSVolumeForVolume(volume);
                            }

                            brf = BackupRunnerFolder.New(bfp, volume, volume.VolumeName, volume.MountPoint, relativePath, vssVolume, latestBackupRecord, latestCompleteBackupRecord, ref internalError);
                            if (brf == null)
                            {
                                this.ErrorOccurred(internalError, null, null);
                            }
                        }
                    }

                    // A folder whose root itself is excluded by the plan's rules is dropped with
                    // an activity-log line.
                    if (brf != null && brf.ItemIsExcludedWithRelativePath("/", brf.RealLocalPath, Strings.GetLastPathComponent(brf.RealLocalPath)))
                    {
                        _activityLogger.WriteLine("Not backing up " + brf.WinRealLocalPath + " because the plan excludes it");
                        brf = null;
                    }

                    if (brf != null)
                    {
                        _backupRunnerFoldersByBackupFolderUUID[brf.BackupFolderUUID] = brf;
                    }
                    else
                    {
                        log.Debug("no backup runner folder for backup folder plan " + bfp.BackupFolderUUID);
                    }
                }
                catch (Exception e)
                {
                    log.Debug("BackupRunnerFolderForBackupFolderPlan threw exception: " + e.ToString());
                    internalError = new FError(GetErrorDomain(), -1, "Unexpected exception while initializing backup plan: " + e.Message);
                    this.ErrorOccurred(internalError, null, null);
                }
            }
            log.Debug("initialized backup runner folders");

            // A folder whose latest record carries an older-format tree key is converted into a
            // current-format record before scanning; a failed conversion leaves the latest record
            // null and records an error.
            foreach (BackupRunnerFolder brf in _backupRunnerFoldersByBackupFolderUUID.Values)
            {
                if (brf.LatestBackupRecord != null && brf.LatestBackupRecord.Selrinor5TreeBlobKey != null)
                {
                    log.Debug("creating Arq 7 backup record from latest Arq 5 backup record");
                    BackupRecordConverter converter = new BackupRecordConverter(_storageLocation, _slfs, _keySet, _originalBackupPlan.PlanDbId.Value, _backupSetWriter, _activityLogger);
                    _activityType = BackupActivityType.kActivityConvertingArq5ToArq7;
                    brf.LatestBackupRecord = converter.Convert(brf.LatestBackupRecord, _backupSetDB, this, ref internalError);
                    if (brf.LatestBackupRecord == null)
                    {
                        this.ErrorOccurred(internalError, null, brf);
                    }
                }
            }

            log.Debug("creating root backup items");
            using (BufferSet bufferSet = new BufferSet())
            {
                var rootBackupBackupItems = new List<BackupItem>();
                var rootCalculateBackupItems = new List<BackupItem>();
                // Iterates over a copy of the keys because failing folders are removed from the
                // dictionary inside the loop.
                foreach (string backupFolderUUID in new List<string>(_backupRunnerFoldersByBackupFolderUUID.Keys))
                {
                    BackupRunnerFolder brf = _backupRunnerFoldersByBackupFolderUUID[backupFolderUUID];

                    BackupItem outRootBackupItem;
                    BackupItem outRootCalculateItem;
                    if (!CreateRootBackupAndCalculateItemsForBackupRunnerFolder(brf, bufferSet, out outRootBackupItem, out outRootCalculateItem, ref internalError))
                    {
                        internalError = internalError.ErrorWithModifiedDescription("Error initializing backup for " + brf.WinRealLocalPath + ": " + internalError.Description);
                        this.ErrorOccurred(internalError, null, brf);
                        // A folder whose root cannot be stat'ed or built is dropped, so no backup
                        // or calculate item exists for it.
                        _backupRunnerFoldersByBackupFolderUUID.Remove(backupFolderUUID);
                    }
                    else
                    {
                        brf.RootBackupItem = outRootBackupItem;
                        rootBackupBackupItems.Add(outRootBackupItem);
                        rootCalculateBackupItems.Add(outRootCalculateItem);
                    }

                    if (_cleanupOnly == false)
                    {
                        // Network shares are rescanned fully every run.
                        if (brf.RealLocalPath.StartsWith("//"))
                        {
                            _changedDirSet.AddRealPath(brf.RealLocalPath);
                            _activityLogger.WriteLine(brf.WinRealLocalPath + ": Network share; rescanning all folders");
                        }

                        // Without a complete record every folder under the root must be scanned.
                        if (brf.LatestCompleteBackupRecord == null)
                        {
                            log.Debug("no complete backup record found for folder " + brf.BackupFolderUUID + " (" + brf.RealLocalPath + ")");
                            _changedDirSet.AddRealPath(brf.RealLocalPath);
                            _activityLogger.WriteLine(brf.WinRealLocalPath + ": No complete backup record found; rescanning all folders");
                        }
                        else
                        {
                            if (brf.LatestCompleteBackupRecord != null && brf.LatestCompleteBackupRecord.BackupPlanJSON != null)
                            {
                                BackupPlan latestBackupPlan = BackupPlan.FromJSON(brf.LatestCompleteBackupRecord.BackupPlanJSON, ref internalError);
                                if (latestBackupPlan == null)
                                {
                                    log.Error("error reading backup plan json from latest complete backup record: " + internalError.Description);
                                }
                                else
                                {
                                    // The database ids are copied from the current plan so they do
                                    // not make the comparison differ.
                                    latestBackupPlan.PlanDbId = _originalBackupPlan.PlanDbId;
                                    latestBackupPlan.StorageLocationDbId = _originalBackupPlan.StorageLocationDbId;
                                    // A plan change since the last complete record forces a full
                                    // rescan of the folder.
                                    if (!latestBackupPlan.Equals(_originalBackupPlan))
                                    {
                                        log.Info("backup plan changed; rescanning " + brf.RealLocalPath);
                                        try
                                        {
                                            string plan1 = JsonConvert.SerializeObject(_originalBackupPlan.ToJSON(), Formatting.Indented);
                                            log.Debug("original backup plan JSON: " + plan1);
                                            string plan2 = JsonConvert.SerializeObject(latestBackupPlan.ToJSON(), Formatting.Indented);
                                            log.Debug("latest complete backup plan JSON: " + plan2);

                                        }
                                        catch (Exception e)
                                        {
                                            log.Error("exception printing backup plans: " + e.Message);
                                        }
                                        _changedDirSet.AddRealPath(brf.RealLocalPath);
                                        _activityLogger.WriteLine(brf.WinRealLocalPath + ": Backup plan changed; rescanning all folders");
                                    }
                                }
                            }
                            else
                            {
                                log.Info("no backup plan JSON in latest complete backup record; rescanning " + brf.RealLocalPath);
                                _changedDirSet.AddRealPath(brf.RealLocalPath);
                                _activityLogger.WriteLine(brf.WinRealLocalPath + ": No backup plan found in latest backup record; rescanning all folders");
                            }

                            // Errors in the last complete record also force a full rescan.
                            if (brf.LatestCompleteBackupRecord != null && brf.LatestCompleteBackupRecord.BackupRecordErrors.Count > 0)
                            {
                                _changedDirSet.AddRealPath(brf.RealLocalPath);
                                _activityLogger.WriteLine(brf.WinRealLocalPath + ": Errors found in latest backup record; rescanning all folders");
                            }
                        }
                    }
                }
                _rootBackupBackupItems = rootBackupBackupItems;
                _rootCalculateBackupItems = rootCalculateBackupItems;
            }

            // Retention-only and cleanup-only runs proceed with no folders; backup runs fail only
            // when nothing is rooted and nothing was skipped as unmounted.
            if (!_cleanupOnly && !_applyRetentionRulesOnly && _rootBackupBackupItems.Count == 0 && countOfSkippedMissingBackupFolders == 0)
            {
                error = new FError(GetErrorDomain(), -1, "Nothing to back up.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Stats the folder root and builds two separate but identically configured items, one for
        /// the calculate pass and one for upload: a tree item for a directory, a node item for a
        /// single file. Both are seeded with the latest record's node and tree and the latest
        /// complete node.
        /// </summary>
        bool CreateRootBackupAndCalculateItemsForBackupRunnerFolder(BackupRunnerFolder brf, BufferSet bufferSet, out BackupItem outRootBackupItem, out BackupItem outRootCalculateItem, ref FError myError)
        {
            outRootBackupItem = null;
            outRootCalculateItem = null;

            Stat st = brf.LstatRelativePath("/", true, this, ref myError);
            if (st == null)
            {
                return false;
            }

            Node node = null;
            if (brf.LatestBackupRecord != null)
            {
                // This node might be in progress, but that's okay because we reload it below.
                node = brf.LatestBackupRecord.Node;
            }
            Tree tree = null;
            // A tree that cannot be loaded drops the previous node, so the root item starts as if
            // without history.
            if (node != null && node.IsTree)
            {
                tree = TreeWithBlobLoc(node.TreeBlobLoc, bufferSet, ref myError);
                if (tree == null)
                {
                    log.Error("failed to load latest tree " + node.TreeBlobLoc + ": " + myError.Description);
                    node = null;
                }
            }

            Node latestCompleteNode = null;
            if (brf.LatestCompleteBackupRecord != null)
            {
                latestCompleteNode = brf.LatestCompleteBackupRecord.Node;
            }

            // A reparse-point check failure aborts creation for this folder.
            Nullable<bool> isReparsePoint = st.IsReparsePoint(ref myError);
            if (isReparsePoint == null)
            {
                return false;
            }

            if (st.IsDirectory())
            {
                outRootBackupItem = new TreeBackupItem(this, this, brf, "/", true, node, tree, latestCompleteNode, _validate);
                outRootCalculateItem = new TreeBackupItem(this, this, brf, "/", true, node, tree, latestCompleteNode, _validate);
            }
            else
            {
                DateTime? creationDate = st.CreationTimeUtc(ref myError);
                if (creationDate == null)
                {
                    return false;
                }
                DateTime? contentModificationDate = st.LastWriteTimeUtc(ref myError);
                if (contentModificationDate == null)
                {
                    return false;
                }
                if (creationDate != null && contentModificationDate != null && isReparsePoint != null)
                {
                    Nullable<bool> isDataless = st.IsDataless(ref myError);
                    // A failed dataless check counts as not dataless.
                    bool dataless = (isDataless != null) && isDataless.Value;
                    outRootBackupItem = new NodeBackupItem(this, this, brf, node, "/", true, true, contentModificationDate.Value, contentModificationDate.Value, creationDate.Value, isReparsePoint.Value, st.IsDirectory(), dataless, st.Length(), _validate);
                    outRootCalculateItem = new NodeBackupItem(this, this, brf, node, "/", true, true, contentModificationDate.Value, contentModificationDate.Value, creationDate.Value, isReparsePoint.Value, st.IsDirectory(), dataless, st.Length(), _validate);
                }
            }

            return true;
        }

        /// <summary>
        /// Looks the volume up by disk identifier, else by mount point, else by local path; each
        /// lookup runs on the main queue. A missing disk identifier gives -2; the other lookups
        /// pass on VolumeManager's error.
        /// </summary>
        private Volume VolumeForBackupFolderPlan(BackupFolderPlan bfp, ref FError error)
        {
            if (bfp == null)
            {
                error = new FError(GetErrorDomain(), -1, "missing BackupFolderPlan");
                return null;
            }

            log.Debug("getting volume for backup folder plan " + bfp.BackupFolderUUID);
            log.Debug("disk identifier = " + bfp.DiskIdentifier);
            log.Debug("local mount point = " + bfp.LocalMountPoint);

            Volume volume = null;
            if (bfp.UseDiskIdentifier)
            {
                log.Debug("UseDiskIdentifier is true");
                DispatchQueue.GetMainQueue().ProcessSync(new Action(() =>
                {
                    volume = VolumeManager.Shared.VolumeForDiskIdentifier(bfp.DiskIdentifier);
                }));

                if (volume == null)
                {
                    error = new FError(GetErrorDomain(), -2, "volume not found for disk identifier " + bfp.DiskIdentifier);
                    return null;
                }
            }
            else if (bfp.LocalMountPoint != null)
            {
                FError myError = null;
                DispatchQueue.GetMainQueue().ProcessSync(new Action(() =>
                {
                    volume = VolumeManager.Shared.VolumeForMountPoint(bfp.LocalMountPoint, ref myError);
                }));
                if (volume == null)
                {
                    error = myError;
                    return null;
                }
            }
            else
            {
                FError myError = null;
                DispatchQueue.GetMainQueue().ProcessSync(new Action(() =>
                {
                    volume = VolumeManager.Shared.VolumeForPath(bfp.LocalPath, ref myError);
                }));
                if (volume == null)
                {
                    error = myError;
                    return null;
                }
            }

            if (volume == null)
            {
                FError error2 = null;
                string winPath = Strings.GetWindowsPath(bfp.LocalPath, ref error2);
                if (winPath == null)
                {
                    winPath = bfp.LocalPath;
                }

                error = new FError(GetErrorDomain(), -1, "Volume not found for backup folder " + winPath);
            }
            return volume;
        }

        /// <summary>
        /// Reuses one snapshot per mount point across folders. Creation failure is logged and the
        /// folder is backed up without VSS, signalled by a null result.
        /// </summary>
        private VSSVolume VSSVolumeForVolume(Volume theVolume)
        {
            VSSVolume vssVolume = null;
            if (_originalBackupPlan.UseAPFSSnapshots)
            {
                /* Look for an existing VSSVolume. */
                foreach (VSSVolume vv in _vssVolumes)
                {
                    if (vv.UnderlyingMountPoint.Equals(theVolume.MountPoint))
                    {
                        vssVolume = vv;
                        break;
                    }
                }

                if (vssVolume == null)
                {
                    FError vssError = null;
                    string winMountPoint = Strings.GetWindowsPath(theVolume.MountPoint, ref vssError);
                    if (winMountPoint == null)
                    {
                        log.Error("error getting windows path of " + theVolume.MountPoint + ": " + vssError.Description);
                    }
                    _activityLogger.WriteLine("Creating VSS snapshot for " + winMountPoint);
                    _activityType = BackupActivityType.kActivityTypeCreatingAPFSSnapshot;
#pragma warning disable 612, 618
                    // Keeps the snapshot for reuse and for disposal in RunPlan's cleanup.
                    vssVolume = CreateVSSVolume(theVolume.MountPoint, ref vssError);
#pragma warning restore 612, 618
                    if (vssVolume != null)
                    {
                        _activityLogger.WriteLine("Created VSS volume for " + winMountPoint);
                        _vssVolumes.Add(vssVolume);
                    }
                    else
                    {
                        _activityLogger.WriteLine("Failed to create VSS volume for " + winMountPoint + ": " + vssError.Description);
                        _activityLogger.WriteLine("Continuing without VSS");
                    }
                }
            }
            return vssVolume;
        }

        /// <summary>
        /// Tries up to three times; only code -49 is retried, after a 30-second sleep, so at most
        /// about 90 seconds pass in sleeps. The last error is returned if all attempts fail.
        /// </summary>
        [Obsolete("APFS")]
        private VSSVolume CreateVSSVolume(string theMountPoint, ref FError error)
        {
            VSSVolume vssVolume = null;
            FError internalError = null;
            for (int i = 0; i < MAX_VSS_TRIES; i++)
            {
                log.Debug("creating VSS volume for " + theMountPoint + " (attempt " + (i + 1).ToString() + " of " + MAX_VSS_TRIES.ToString());
#pragma warning disable 612
                vssVolume = VSSVolume.New(theMountPoint, ref internalError);
#pragma warning restore 612
                if (vssVolume != null)
                {
                    log.Debug("created VSS volume for " + theMountPoint + " at " + vssVolume.MountPoint);
                    break;
                }

                log.Debug("vss volume creation error: " + internalError.Description);
                if (internalError.Code != -49)
                {
                    break;
                }
                else
                {
                    _activityLogger.WriteLine(internalError.Description);
                    _activityLogger.WriteLine("Waiting " + VSS_RETRY_SLEEP.ToString() + " seconds to try again");
                    log.Debug("waiting " + VSS_RETRY_SLEEP.ToString() + " seconds to try again");
                    Thread.Sleep(VSS_RETRY_SLEEP * 1000);
                }
            }

            if (vssVolume == null)
            {
                error = internalError;
            }

            return vssVolume;
        }

        /// <summary>
        /// For disk-identifier folders whose volume is now at a different mount point, updates the
        /// mount point and rebuilds the local path from it and the relative path; for example
        /// relative path '/Photos' on a volume now at '/E' becomes '/E/Photos'. Saves the plan once
        /// if anything changed.
        /// </summary>
        private bool UpdateOriginalBackupPlanFolderMountPointsAndLocalPathsIfNecessary(ref FError error)
        {
            bool updatedBFP = false;
            foreach (string backupFolderUUID in _originalBackupPlan.BackupFolderPlansByUUID.Keys)
            {
                BackupFolderPlan bfp = _originalBackupPlan.BackupFolderPlansByUUID[backupFolderUUID];
                // All-drives and path-based folders are left alone; a volume that is not attached
                // keeps the old values.
                if (bfp.AllDrives || !bfp.UseDiskIdentifier)
                {
                    continue;
                }

                Volume volume = null;
                DispatchQueue.GetMainQueue().ProcessSync(new Action(() =>
                {
                    volume = VolumeManager.Shared.VolumeForDiskIdentifier(bfp.DiskIdentifier);
                }));
                if (volume == null)
                {
                    log.Debug("volume " + bfp.DiskIdentifier + " not found; not updating backup folder plan mount point");
                    continue;
                }

                if (!volume.MountPoint.Equals(bfp.LocalMountPoint))
                {
                    bfp.LocalMountPoint = volume.MountPoint;
                    bfp.LocalPath = Strings.GetStringByAppendingPathComponent(volume.MountPoint, bfp.RelativePath);
                    updatedBFP = true;
                }
            }

            if (updatedBFP)
            {
                // The saved plan returned by the server replaces the original; null ends
                // initialization.
                _originalBackupPlan = _arqServer.SaveBackupPlan(_originalBackupPlan, ref error);
                if (_originalBackupPlan == null)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Writes backupplan.json when it is missing (-2) or differs from the current plan;
        /// otherwise only re-locks it when object lock is on. Other read errors end initialization.
        /// </summary>
        private bool RewriteBackupPlanJSONIfNecessary(ref FError error)
        {
            FError internalError = null;
            JObject existingBackupPlanJSON = ExistingBackupPlanJSON(ref internalError);
            bool storeBackupPlanJSON = true;
            if (existingBackupPlanJSON == null)
            {
                if (internalError.Code != -2)
                {
                    error = internalError;
                    return false;
                }
            }
            else
            {
                BackupPlan existingBackupPlan = new BackupPlan(existingBackupPlanJSON);
                if (existingBackupPlan.Equals(_originalBackupPlan))
                {
                    storeBackupPlanJSON = false;
                }
            }

            DateTime? minimumObjectLockRetainUntilUtc = null;
            if (_objectLockDays != null)
            {
                minimumObjectLockRetainUntilUtc = DateTime.UtcNow.AddSeconds((_objectLockDays.Value + _objectLockUpdateIntervalDays) * OBJECT_LOCK_SECONDS_PER_DAY);
            }

            string path = "/" + _originalBackupPlan.PlanUUID + "/backupplan.json";
            if (storeBackupPlanJSON)
            {
                log.Debug("storing " + path);
                byte[] backupPlanJSONData = JSONSerialization.DataWithObject(_originalBackupPlan.ToJSON(), ref error);
                if (backupPlanJSONData == null)
                {
                    return false;
                }
                if (_encryptor != null)
                {
                    backupPlanJSONData = _encryptor.Encrypt(backupPlanJSONData, "backupplan JSON", true, ref error);
                    if (backupPlanJSONData == null)
                    {
                        return false;
                    }
                }
                if (!CachedFile.WriteFileData(backupPlanJSONData, path, minimumObjectLockRetainUntilUtc, _slfs, _originalBackupPlan.PlanUUID, this, ref error))
                {
                    return false;
                }
            }
            else if (minimumObjectLockRetainUntilUtc != null)
            {
                if (!_slfs.LockFileAtRelativePath(path, minimumObjectLockRetainUntilUtc.Value, this, ref error))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Reads and, if needed, decrypts the stored plan JSON. Encrypted data with no decryptor
        /// yields a NoEncryptionPassword error instead of a parse attempt.
        /// </summary>
        private JObject ExistingBackupPlanJSON(ref FError error)
        {
            string path = "/" + _originalBackupPlan.PlanUUID + "/backupplan.json";
            byte[] jsonData = CachedFile.ContentsOfFileAtRelativePath(path, _slfs, _originalBackupPlan.PlanUUID, false, this, ref error);
            if (jsonData == null)
            {
                return null;
            }

            if (_decryptor != null)
            {
                jsonData = _decryptor.Decrypt(jsonData, "backupplan JSON", true, ref error);
                if (jsonData == null)
                {
                    log.Debug("failed to decrypt " + path + ": " + error.Description);
                    return null;
                }
            }
            else if (Bytes.ContainsARQOHeader(jsonData))
            {
                error = new FError(GetErrorDomain(), FErrorCode.NoEncryptionPassword, "no encryption password given");
                return null;
            }
            return JSONSerialization.JObjectWithData(jsonData, ref error);
        }

        /// <summary>
        /// A marker file in the local cache directory makes the migration check run once per
        /// storage location and plan on this computer.
        /// </summary>
        private bool MigrateBackupRecordsIfNecessary(ref FError error)
        {
            string migrationCheckCompleteFilePath = CachedFile.CacheDirForStorageLocationDbId(_slfs.StorageLocationDbId, _originalBackupPlan.PlanUUID) + "/migrationCheckComplete";
            if (!FileManager.SharedFileManager.ItemExistsAtPath(migrationCheckCompleteFilePath))
            {
                if (!DoMigrateBackupRecordsIfNecessary(ref error))
                {
                    return false;
                }
                // The marker is written only after a successful migration, so a failed one is
                // retried next run.
                if (!FileManager.SharedFileManager.EnsureParentPathExistsForPath(migrationCheckCompleteFilePath, ref error)
                    || !FileManager.SharedFileManager.TouchFile(migrationCheckCompleteFilePath, ref error))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Decides by the names at the plan's top level: with backupfolders.json nothing is done;
        /// snapshots, blobs, blobpacks or treepacks run the snapshot migrator; buckets run the
        /// commit migrator with the legacy password; anything else gets an empty structure.
        /// </summary>
        private bool DoMigrateBackupRecordsIfNecessary(ref FError error)
        {
            Dictionary<string, Item> itemsByName = _slfs.ItemsByName("/" + _originalBackupPlan.PlanUUID, this, ref error);
            if (itemsByName == null)
            {
                return false;
            }

            if (!itemsByName.ContainsKey("backupfolders.json"))
            {
                log.Debug("backupfolders.json not found; migrating data");

                if (itemsByName.ContainsKey("snapshots") || itemsByName.ContainsKey("blobs")
                    || itemsByName.ContainsKey("blobpacks") || itemsByName.ContainsKey("treepacks"))
                {
                    // These are Arq 6 plans.
                    _activityType = BackupActivityType.kActivityTypeMigratingSnapshots;
                    SnapshotMigrator sm = new SnapshotMigrator(_slfs, _originalBackupPlan, _keySet, _activityLogger, _iterationsBetweenSleeps);
                    if (!sm.Migrate(this, this, ref error))
                    {
                        return false;
                    }
                }
                else if (itemsByName.ContainsKey("buckets"))
                {
                    // These are Arq 5 plans.
                    _activityType = BackupActivityType.kActivityTypeMigratingCommits;
                    // The commit migrator needs the legacy password; its absence ends
                    // initialization.
                    Secret existingDeprecatedEncryptionPasswordSecret = Secret.ExistingDeprecatedEncryptionPasswordForBackupPlanDbId((long)(_originalBackupPlan.PlanDbId), ref error);
                    if (existingDeprecatedEncryptionPasswordSecret == null)
                    {
                        return false;
                    }
                    CommitMigrator cm = new CommitMigrator(_storageLocation, _slfs, _originalBackupPlan, existingDeprecatedEncryptionPasswordSecret.StringValue, _keySet, _activityLogger, _iterationsBetweenSleeps);
                    if (!cm.Migrate(this, this, ref error))
                    {
                        return false;
                    }
                }
                else if (!itemsByName.ContainsKey("backupfolders.json"))
                {
                    /* Create an empty structure. */
                    List<string> standardObjectDirs = new List<string>();
                    standardObjectDirs.Add("/" + _originalBackupPlan.PlanUUID + "/" + BackupSetConstants.STANDARD_OBJECTS_DIR);

                    List<string> standardIAObjectDirs = new List<string>();
                    standardIAObjectDirs.Add("/" + _originalBackupPlan.PlanUUID + "/" + BackupSetConstants.STANDARD_IA_OBJECTS_DIR);

                    List<string> onezoneIAObjectDirs = new List<string>();
                    onezoneIAObjectDirs.Add("/" + _originalBackupPlan.PlanUUID + "/" + BackupSetConstants.ONEZONE_IA_OBJECTS_DIR);

                    List<string> glacierObjectDirs = new List<string>();
                    glacierObjectDirs.Add("/" + _originalBackupPlan.PlanUUID + "/" + BackupSetConstants.GLACIER_OBJECTS_DIR);

                    List<string> s3DeepArchiveObjectDirs = new List<string>();
                    s3DeepArchiveObjectDirs.Add("/" + _originalBackupPlan.PlanUUID + "/" + BackupSetConstants.DEEP_ARCHIVE_OBJECTS_DIR);

                    // The empty structure lists one directory per storage class and tags the set
                    // as imported from '5.x'.
                    Dictionary<string, object> json = new Dictionary<string, object>();
                    json["standardObjectDirs"] = standardObjectDirs;
                    json["standardIAObjectDirs"] = standardIAObjectDirs;
                    json["onezoneIAObjectDirs"] = onezoneIAObjectDirs;
                    json["s3GlacierObjectDirs"] = glacierObjectDirs;
                    json["s3DeepArchiveObjectDirs"] = s3DeepArchiveObjectDirs;
                    json["importedFrom"] = "5.x";

                    byte[] backupFoldersJSONData = JSONSerialization.DataWithObject(json, ref error);
                    if (backupFoldersJSONData == null)
                    {
                        return false;
                    }
                    string relativePath = "/" + _originalBackupPlan.PlanUUID + "/backupfolders.json";
                    if (_slfs.CreateFile("backupfolders JSON", backupFoldersJSONData, relativePath, null, null, null, null, this, ref error) == null)
                    {
                        return false;
                    }
                    _activityLogger.WriteLine("Initialized empty backup set");
                }
            }

            return true;
        }

        /// <summary>
        /// Reads each stored backupfolder.json and keeps only whole-volume folders, whose mount
        /// point equals their local path, that also have a disk identifier. Missing metadata files
        /// are skipped; other read, decrypt or parse failures return null.
        /// </summary>
        private List<BackupFolderInfo> VolumeBackupFolderInfos(ref FError error)
        {
            List<BackupFolderInfo> bfis = new List<BackupFolderInfo>();

            Dictionary<string, Item> itemsByName = _slfs.ItemsByName(_originalBackupPlan.PlanUUID + "/backupfolders", this, ref error);
            if (itemsByName == null)
            {
                return null;
            }

            foreach (string backupFolderUUID in itemsByName.Keys)
            {
                if (backupFolderUUID.Equals(".DS_Store"))
                {
                    continue;
                }

                FError bfError = null;
                string backupFolderMetadataPath = "/" + _originalBackupPlan.PlanUUID + "/backupfolders/" + backupFolderUUID + "/backupfolder.json";
                byte[] jsonData = _slfs.ContentsOfFileAtRelativePath(backupFolderMetadataPath, null, this, ref bfError);
                if (jsonData == null)
                {
                    if (bfError.Code == -2)
                    {
                        // not found
                        continue;
                    }
                    else
                    {
                        error = bfError;
                        return null;
                    }
                }
                // Same rule as ExistingBackupPlanJSON: encrypted data with no decryptor is an
                // error, never parsed.
                if (_decryptor != null)
                {
                    jsonData = _decryptor.Decrypt(jsonData, "backupfolder JSON", true, ref error);
                    if (jsonData == null)
                    {
                        log.Debug("failed to decrypt " + backupFolderMetadataPath + ": " + error.Description);
                        return null;
                    }
                }
                else if (Bytes.ContainsARQOHeader(jsonData))
                {
                    error = new FError(GetErrorDomain(), FErrorCode.NoEncryptionPassword, "encountered encrypted data but no encryption password available");
                    return null;
                }
                JObject json = JSONSerialization.JObjectWithData(jsonData, ref bfError);
                if (json == null)
                {
                    bfError = bfError.ErrorWithModifiedDescription(backupFolderMetadataPath + ": " + bfError.Description);
                    error = bfError;
                    return null;
                }
                BackupFolderInfo bfi = new BackupFolderInfo(json);
                if (bfi.LocalMountPoint == null || bfi.LocalPath == null || !bfi.LocalMountPoint.Equals(bfi.LocalPath))
                {
                    // This is not a volume backup folder.
                }
                else if (bfi.DiskIdentifier == null)
                {
                    // The volume has no disk identifier.
                    log.Debug("no disk identifier for backup folder " + backupFolderUUID);
                }
                else
                {
                    /* Good to check for a changed disk identifier. */
                    bfis.Add(bfi);
                }
            }
            return bfis;
        }

        private List<string> StoredBackupFolderUUIDs(ref FError error)
        {
            List<string> backupFolderUUIDs = new List<string>();
            Dictionary<string, Item> itemsByName = _slfs.ItemsByName("/" + _originalBackupPlan.PlanUUID + "/backupfolders", this, ref error);
            if (itemsByName == null)
            {
                return null;
            }

            foreach (string backupFolderUUID in itemsByName.Keys)
            {
                if (!(backupFolderUUID.Equals(".DS_Store") || backupFolderUUID.Equals("@eaDir")))
                {
                    backupFolderUUIDs.Add(backupFolderUUID);
                }
            }
            return backupFolderUUIDs;
        }

        /// <summary>
        /// Returns attached volumes for an all-drives plan, leaving out volumes excluded by disk
        /// identifier, the volume holding a FOLDER storage location and volumes without a mount
        /// point.
        /// </summary>
        private List<Volume> VolumesForAllDrivesFolderPlan(BackupFolderPlan theAllDrivesBFP)
        {
            List<Volume> mountedVolumes = new List<Volume>();
            DispatchQueue.GetMainQueue().ProcessSync(new Action(() =>
            {
                mountedVolumes.AddRange(VolumeManager.Shared.AttachedVolumes());
            }));

            List<Volume> volumes = new List<Volume>();
            foreach (Volume volume in mountedVolumes)
            {
                bool isExcluded = false;
                foreach (Dictionary<string, string> excludedDrive in theAllDrivesBFP.ExcludedDrives ?? new List<Dictionary<string, string>>())
                {
                    if (excludedDrive.ContainsKey("diskIdentifier") && excludedDrive["diskIdentifier"].Equals(volume.DiskIdentifier))
                    {
                        isExcluded = true;
                        _activityLogger.WriteLine("Not backing up volume because the plan excludes it: " + volume.DiskIdentifier);
                        log.Debug("volume " + volume.VolumeName + " (" + volume.DiskIdentifier + ") is excluded from the all-drives backup plan");
                    }
                }

                bool isStorageLocationVolume = false;
                // For example a volume with DiskIdentifier 'E' is left out when the FOLDER storage
                // location's Path is 'E:/'.
                if (_storageLocation.ProviderType.Equals(ProviderType.FOLDER)
                    && _storageLocation.Path.Equals(volume.DiskIdentifier + ":/"))
                {
                    isStorageLocationVolume = true;
                    _activityLogger.WriteLine("Not including storage-location volume " + volume.VolumeName + " in all-drives backup");
                }

                if (!isExcluded && !isStorageLocationVolume && volume.MountPoint != null)
                {
                    log.Debug("adding volume to all-drives backup: " + volume.VolumeName);
                    volumes.Add(volume);
                }
            }
            return volumes;
        }

        /// <summary>
        /// Backup runs feed the root items to the calculate and backup stacks and run rounds of
        /// backup workers with in-progress saves between them until all roots finish. Then, for all
        /// run types, it applies retention, removes empty folders, enforces the budget or removes
        /// unreferenced data, compacts the database and uploads stats.
        /// </summary>
        private void BackUp()
        {
            FError error = null;

            if (_applyRetentionRulesOnly == false && _cleanupOnly == false)
            {
                // The counts are set before the items are pushed so a fast-finishing root cannot
                // decrement before its count exists.
                _calculateItemsQueue.ProcessSync(new Action(() =>
                {
                    _outstandingCalculateItemsCount = _rootCalculateBackupItems.Count;
                }));
                PushCalculateBackupItems(_rootCalculateBackupItems);

                _backupItemsQueue.ProcessSync(new Action(() =>
                {
                    _outstandingBackupItemsCount = _rootBackupBackupItems.Count;
                }));
                PushBackupBackupItems(_rootBackupBackupItems);

                // Set before the worker starts so Activity withholds calculated totals until the
                // pass ends.
                _calculating = true;
                _calculateWorkerGroup.DispatchAsync("CalculateWorker", new Action(() =>
                {
                    _calculateWorker.Run();
                }));

                long secondsBetweenCommits = INITIAL_SECONDS_BETWEEN_COMMITS;
                // Each round runs workers for at most 'seconds', then stops them, checks whether
                // all roots finished and otherwise saves in-progress records before the next,
                // longer round.
                while (true)
                {
                    long seconds = secondsBetweenCommits;
                    double refreshThrottleSeconds = Dates.TimeIntervalSince1970(BackupPlanTransferRate.EarliestNextThrottleChangeUtcForTransferRateJSON(_originalBackupPlan.TransferRateJSON));
                    if (seconds > (long)(refreshThrottleSeconds))
                    {
                        seconds = (long)refreshThrottleSeconds;
                    }

                    log.Info("processing backup queue for at least " + seconds.ToString() + " seconds");

                    int threadCount = _originalBackupPlan.ThreadCount;
                    if (threadCount == 0)
                    {
                        threadCount = 1;
                    }

                    HTTPThrottle throttle = BackupPlanTransferRate.CurrentThrottleForTransferRateJSON(_originalBackupPlan.TransferRateJSON);
                    // A fixed throttle allows one thread per 100 KBPS: 250 KBPS gives at most 2
                    // threads, 50 KBPS gives 0, raised to 1 below.
                    if (throttle.Type == HTTPThrottleType.Fixed)
                    {
                        int divisor = (int)(throttle.KBPS / 100);
                        if (threadCount > divisor)
                        {
                            threadCount = divisor;
                        }
                    }
                    if (threadCount == 0)
                    {
                        threadCount = 1;
                    }

                    // Bandwidth is split evenly, for example 250 KBPS over 2 threads gives 125
                    // KBPS each.
                    long throttlePerThread = throttle.KBPS / threadCount;

                    if ((int)(throttle.Type) == (int)HTTPThrottleType.None)
                    {
                        log.Info("throttle: none");
                    }
                    else
                    {
                        log.Info("throttle: " + threadCount.ToString() + " thread(s), " + throttlePerThread.ToString() + " KBPS/thread");
                    }

                    DispatchGroup backupWorkerGroup = new DispatchGroup();
                    for (int processNumber = 0; processNumber < threadCount; processNumber++)
                    {
                        BackupItemWorker worker = _backupWorkers[processNumber];
                        worker.SetHTTPThrottle(new HTTPThrottle(throttle.Type, (int)throttlePerThread));
                        backupWorkerGroup.DispatchAsync("BackupWorker-" + processNumber.ToString(), new Action(() =>
                        {
                            worker.Run();
                        }));
                    }

                    // Lets workers run for the round's time; a timeout is expected and the workers
                    // are told to stop right after.
                    backupWorkerGroup.Wait(seconds);

                    log.Debug("telling backup workers to stop asap");
                    foreach (BackupItemWorker worker in _backupWorkers)
                    {
                        worker.StopASAP();
                    }
                    // Waits until every worker has actually returned before checking counts or
                    // saving records.
                    backupWorkerGroup.Wait();
                    log.Debug("backup workers stopped");

                    if (this.StopRequested())
                    {
                        return;
                    }

                    int outstandingBackupItemsCount = 0;
                    _backupItemsQueue.ProcessSync(new Action(() =>
                    {
                        outstandingBackupItemsCount = _outstandingBackupItemsCount;
                    }));
                    // Zero outstanding items means every root item has been through SetBackupNode,
                    // so the backup phase is done.
                    if (outstandingBackupItemsCount == 0)
                    {
                        break;
                    }

                    if (this.StopRequested())
                    {
                        return;
                    }

                    log.Info("saving in-progress backup records");
                    _activityType = BackupActivityType.kActivityTypeSavingInProgressBackupRecord;
                    // A failed save ends BackUp without retention or cleanup; the error was
                    // already recorded.
                    if (!SaveInProgressBackupRecords())
                    {
                        return;
                    }
                    log.Info("saved in-progress backup records");
                    _activityType = BackupActivityType.kActivityTypeBackingUp;

                    // A stats upload failure is recorded but does not end the round loop.
                    if (!UploadStats(ref error))
                    {
                        log.Error("error uploading Arq Premium stats: " + error.Description);
                        this.ErrorOccurred(error, null, null);
                    }

                    // Rounds lengthen fivefold up to 900 seconds, so in-progress saves become less
                    // frequent on long backups.
                    secondsBetweenCommits = (long)((double)secondsBetweenCommits * SECONDS_BETWEEN_COMMITS_MULTIPLIER);
                    if (secondsBetweenCommits > MAX_SECONDS_BETWEEN_COMMITS)
                    {
                        secondsBetweenCommits = MAX_SECONDS_BETWEEN_COMMITS;
                    }
                }

                if (this.StopRequested())
                {
                    return;
                }

                log.Debug("asking calculate worker to stop ASAP before deleting data");
                // The calculate worker is stopped and waited for before any data is locked,
                // thinned or deleted.
                _calculateWorker.StopASAP();
                _calculateWorkerGroup.Wait();
                _calculateItemsQueue.ProcessSync(new Action(() =>
                {
                    _calculating = false;
                }));

                // Locks are extended only for object-lock plans; a failure is recorded and the run
                // goes on.
                if (_originalBackupPlan.ObjectLockDays != null && !ExtendObjectLocks(ref error))
                {
                    this.ErrorOccurred(error, null, null);
                }

                SaveLastCompleteBackupStats();

                if (!_applyRetentionRulesOnly && !_validate && !_cleanupOnly)
                {
                    Activity tempActivity = null;
                    DispatchQueue.GetMainQueue().ProcessSync(new Action(() =>
                    {
                        tempActivity = this.Activity();
                    }));
                    // Totals come from a freshly built activity, read on the main queue.
                    string sizeString = ByteSize.GetDescriptionForSize((ulong)(tempActivity.CountOfBytes));
                    string fileString = tempActivity.CountOfFiles.ToString("n0") + " file" + ((tempActivity.CountOfFiles == 1) ? "" : "s");
                    _activityLogger.WriteLine("Total scanned: " + sizeString + ", " + fileString);

                    if (tempActivity.CountOfBytesUploaded > 0)
                    {
                        string uploadedBytesDescription = ByteSize.GetDescriptionForSize((ulong)(tempActivity.CountOfBytesUploaded));
                        string uploadedFilesDescription = tempActivity.CountOfFilesUploaded.ToString("n0") + " file" + ((tempActivity.CountOfFilesUploaded == 1) ? "" : "s");
                        _activityLogger.WriteLine("Total uploaded (compressed): " + uploadedBytesDescription + ", " + uploadedFilesDescription);
                    }
                }

                if (!UploadStats(ref error))
                {
                    log.Error("error uploading Arq Premium stats: " + error.Description);
                    this.ErrorOccurred(error, null, null);
                }
            }

            // Retention is skipped for cleanup-only runs, for plans that keep everything, and
            // whenever any error was recorded; each outcome is saved to the plan's lasts.
            if (!_cleanupOnly)
            {
                if (!_originalBackupPlan.RetainAll)
                {
                    if (_allBackupRecordErrors.Count > 0)
                    {
                        _activityLogger.WriteLine("Errors occurred during backup; not applying retention rules");
                        SaveRetentionOutcome("skippedBackupErrors", null);
                    }
                    else
                    {
                        log.Debug("thinning backup records");
                        _activityLogger.WriteLine("Retention: Thinning backup records according to backup plan settings.");
                        List<string> backupFolderUUIDs = StoredBackupFolderUUIDs(ref error);
                        if (backupFolderUUIDs == null)
                        {
                            this.ErrorOccurred(error, null, null);
                            SaveRetentionOutcome("failed", error);
                        }
                        else
                        {
                            BackupRecordThinner thinner = new BackupRecordThinner(_expandedBackupPlan, backupFolderUUIDs, (long)(_storageLocation.DbId), _backupRecordReader, _backupSetWriter, _backupSetDB, _activityLogger, _arqServer);
                            if (!thinner.ThinBackupRecords(this, ref error))
                            {
                                log.Debug("ThinBackupRecords error: " + error.Description);
                                this.ErrorOccurred(error, null, null);
                                SaveRetentionOutcome("failed", error);
                            }
                            else
                            {
                                SaveRetentionOutcome("applied", null);
                            }
                        }
                    }
                }
                else
                {
                    SaveRetentionOutcome("keepAll", null);
                }
            }

            // Runs for every run type, including after errors.
            RemoveEmptyBackupFolders();

            // Any recorded error blocks budget enforcement and unreferenced-data removal, so
            // nothing is deleted after a faulty run.
            if (_allBackupRecordErrors.Count > 0)
            {
                _activityLogger.WriteLine("Errors occurred; not enforcing budget or removing unreferenced data");
            }
            else
            {
                _activityType = BackupActivityType.kActivityTypeCleaningUp;
                // A budget, in GB or dollars, replaces the unreferenced-data pass; cleanup-only
                // runs always take the unreferenced-data pass.
                if (!_cleanupOnly && (_originalBackupPlan.BudgetGB != null || _originalBackupPlan.BudgetDollars != null))
                {
                    if (_originalBackupPlan.BudgetGB != null)
                    {
                        _activityLogger.WriteLine("Enforcing " + _originalBackupPlan.BudgetGB.Value.ToString() + " GB budget.");
                    }
                    else if (_originalBackupPlan.BudgetDollars != null)
                    {
                        _activityLogger.WriteLine("Enforcing $" + _originalBackupPlan.BudgetDollars.Value.ToString() + " budget.");
                    }

                    List<string> backupFolderUUIDs = StoredBackupFolderUUIDs(ref error);
                    if (backupFolderUUIDs == null)
                    {
                        this.ErrorOccurred(error, null, null);
                    }
                    else
                    {
                        BudgetEnforcer enforcer = new BudgetEnforcer(_expandedBackupPlan, backupFolderUUIDs, _storageLocation, _backupRecordReader, _backupSetWriter, _backupSetDB, _activityLogger, _arqServer);
                        if (!enforcer.EnforceBudget(this, ref error))
                        {
                            this.ErrorOccurred(error, null, null);
                        }
                    }
                }
                else
                {
                    _activityLogger.WriteLine("Removing unreferenced data");
                    // Stored totals before and after are logged only when they can be read; a
                    // failure to read them is recorded.
                    Nullable<long> totalStoredBytesBefore = _backupSetWriter.TotalStoredBytes(ref error);
                    if (totalStoredBytesBefore == null)
                    {
                        this.ErrorOccurred(error, null, null);
                    }
                    else
                    {
                        _activityLogger.WriteLine("Total stored size before cleanup: " + ByteSize.GetDescriptionForSize((UInt64)totalStoredBytesBefore.Value));
                    }
                    if (!_backupSetWriter.DeleteUnreferencedData(_cleanupOnly, _activityLogger, this, ref error))
                    {
                        log.Error("error deleting unreferenced data: " + error.Description);
                        this.ErrorOccurred(error, null, null);
                    }
                    else
                    {
                        Nullable<long> totalStoredBytesAfter = _backupSetWriter.TotalStoredBytes(ref error);
                        if (totalStoredBytesAfter == null)
                        {
                            this.ErrorOccurred(error, null, null);
                        }
                        else
                        {
                            _activityLogger.WriteLine("Total stored size after cleanup:  " + ByteSize.GetDescriptionForSize((UInt64)(totalStoredBytesAfter.Value)));
                        }
                    }
                }
            }

            // Compaction and the final stats upload run regardless of the errors above.
            CompactBackupSetDB();

            if (!UploadStats(ref error))
            {
                log.Error("error uploading Arq Premium stats: " + error.Description);
                this.ErrorOccurred(error, null, null);
            }
        }

        private void CompactBackupSetDB()
        {
            /* A full VACUUM rebuilds the whole file and needs roughly twice its size in free disk space, so it's only run when that
               much is available; the space it would have reclaimed accumulates in the file (which you'll see in the activity log)
               until there's enough room. Databases of auto_vacuum=incremental can also be shrunk in place, gradually, with no extra
               disk space used, and are checked every time. */
            if (StopRequested())
            {
                return;
            }
            FError error = null;
            long pageCount;
            long pageSize;
            long freelistCount;
            int autoVacuumMode;
            // Reads page size, page count, free-page count and auto_vacuum mode; a failed read
            // skips compaction.
            if (!_backupSetDB.GetPageStats(out pageSize, out pageCount, out freelistCount, out autoVacuumMode, ref error))
            {
                log.Error("error reading backupset.db page counts: " + error.Description);
                return;
            }

            // For example 500,000 pages of 4,096 bytes with 60,000 free give a 2,048,000,000-byte
            // file, 245,760,000 free bytes and 12% free.
            long dbSize = pageCount * pageSize;
            long freeBytes = freelistCount * pageSize;
            double freePercent = (pageCount > 0) ? (100.0 * freelistCount / pageCount) : 0.0;
            bool fullVacuum = false;

            if (autoVacuumMode == SQLITE_AUTO_VACUUM_INCREMENTAL)
            {
                // An incremental-mode database with no free pages needs nothing.
                if (freelistCount == 0)
                {
                    return; // incremental auto-vacuum frees space as it goes; nothing to do
                }
            }
            else if (autoVacuumMode == SQLITE_AUTO_VACUUM_NONE)
            {
                // A full VACUUM is skipped when free space is both under 1,000,000,000 bytes and
                // under 10%; in the 12% example above the percent test passes.
                if (freeBytes < FULL_VACUUM_MIN_FREE_BYTES && freePercent < FULL_VACUUM_MIN_FREE_PERCENT)
                {
                    log.Debug("backupset.db: " + ByteSize.GetDescriptionForSize((UInt64)freeBytes) + " free of " + ByteSize.GetDescriptionForSize((UInt64)dbSize) + " (" + freePercent.ToString("F1") + "%); not worth a full VACUUM yet");
                    return;
                }
                string shortfall;
                // Only the used bytes, file size minus free bytes, count toward the disk space
                // needed.
                if (!HasRoomForFullVacuum(dbSize - freeBytes, out shortfall))
                {
                    log.Info("not compacting backupset.db (" + ByteSize.GetDescriptionForSize((UInt64)dbSize) + ", " + ByteSize.GetDescriptionForSize((UInt64)freeBytes) + " free): " + shortfall);
                    _activityLogger.WriteLine("Not compacting internal database: " + shortfall);
                    return;
                }
                fullVacuum = true;
            }
            else
            {
                return; // 3 == full auto-vacuum needs no maintenance
            }

            string what = fullVacuum ? "full VACUUM" : "incremental vacuum";
            // The previous activity type is restored after vacuuming so Activity shows the earlier
            // phase again.
            BackupActivityType previousActivityType = _activityType;
            _activityType = BackupActivityType.kActivityTypeCompactingDB;
            log.Info("backupset.db before " + what + ": " + ByteSize.GetDescriptionForSize((UInt64)dbSize) + ", " + ByteSize.GetDescriptionForSize((UInt64)freeBytes) + " free (" + freePercent.ToString("F1") + "%)");
            if (fullVacuum)
            {
                _activityLogger.WriteLine("Compacting internal database (" + ByteSize.GetDescriptionForSize((UInt64)dbSize) + ", " + ByteSize.GetDescriptionForSize((UInt64)freeBytes) + " free)");
            }
            DateTime start = DateTime.UtcNow;
            // Both vacuum kinds call this delegate so a stop request can interrupt them.
            Func<bool> shouldStop = delegate ()
            {
                return StopRequested();
            };
            bool ok = fullVacuum ? _backupSetDB.VacuumAndEnableIncrementalAutoVacuum(shouldStop, ref error)
                                 : _backupSetDB.IncrementalVacuum(INCREMENTAL_VACUUM_CHUNK_PAGES, shouldStop, ref error);
            double seconds = (DateTime.UtcNow - start).TotalSeconds;
            _activityType = previousActivityType;
            if (!ok)
            {
                log.Error("error compacting backupset.db after " + seconds.ToString("F1") + " s: " + error.Description);
                if (fullVacuum)
                {
                    _activityLogger.WriteLine("Failed to compact internal database: " + error.Description);
                }
                return;
            }
            // Stats are re-read only to log the result; reclaimed size is clamped at zero.
            if (!_backupSetDB.GetPageStats(out pageSize, out pageCount, out freelistCount, out autoVacuumMode, ref error))
            {
                log.Error("error reading backupset.db page counts: " + error.Description);
                return;
            }
            long newSize = pageCount * pageSize;
            log.Info("backupset.db after " + what + " (" + seconds.ToString("F1") + " s): " + ByteSize.GetDescriptionForSize((UInt64)newSize) + ", " + ByteSize.GetDescriptionForSize((UInt64)(freelistCount * pageSize)) + " free, auto_vacuum=" + autoVacuumMode + "; reclaimed " + ByteSize.GetDescriptionForSize((UInt64)(Math.Max(0L, dbSize - newSize))));
            if (fullVacuum)
            {
                _activityLogger.WriteLine("Compacted internal database from " + ByteSize.GetDescriptionForSize((UInt64)dbSize) + " to " + ByteSize.GetDescriptionForSize((UInt64)newSize));
            }
        }

        // A full VACUUM needs its temp DB on the same disk and at least the current DB size free. Returns false (with a reason) if not.
        private bool HasRoomForFullVacuum(long theUsedBytes, out string outShortfall)
        {
            outShortfall = null;
            try
            {
                // Free space is checked on the drive roots of the database directory and of the
                // system temp directory.
                string dbPath = BackupSetDB.DBPathForStorageLocationIdAndBackupPlanUUID(_storageLocation.DbId.Value, _originalBackupPlan.PlanUUID);
                string dbDir = Path.GetDirectoryName(dbPath);
                string tempDir = Path.GetTempPath();
                string dbRoot = Path.GetPathRoot(Path.GetFullPath(dbDir));
                string tempRoot = Path.GetPathRoot(Path.GetFullPath(tempDir));

                var checks = new List<KeyValuePair<string, long>>();
                // On one shared drive it needs twice the used bytes plus the margin: 1,800,000,000
                // used bytes need 4,600,000,000 free. On separate drives each needs the used bytes
                // plus the margin.
                if (string.Equals(dbRoot, tempRoot, StringComparison.OrdinalIgnoreCase))
                {
                    checks.Add(new KeyValuePair<string, long>(dbRoot, (2 * theUsedBytes) + FULL_VACUUM_DISK_MARGIN_BYTES));
                }
                else
                {
                    checks.Add(new KeyValuePair<string, long>(dbRoot, theUsedBytes + FULL_VACUUM_DISK_MARGIN_BYTES));
                    checks.Add(new KeyValuePair<string, long>(tempRoot, theUsedBytes + FULL_VACUUM_DISK_MARGIN_BYTES));
                }

                foreach (KeyValuePair<string, long> check in checks)
                {
                    long available = new DriveInfo(check.Key).AvailableFreeSpace;
                    if (available < check.Value)
                    {
                        outShortfall = "needs " + ByteSize.GetDescriptionForSize((UInt64)check.Value) + " of free disk space on " + check.Key + ", " + ByteSize.GetDescriptionForSize((UInt64)available) + " available";
                        return false;
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                // Any exception while reading drive space counts as not enough room, with its
                // message as the reason.
                outShortfall = "error reading free disk space: " + e.Message;
                return false;
            }
        }

        /// <summary>
        /// Runs the object-lock extender over the current folders; it reports progress through
        /// ObjectLockExtenderCountDidChange and stops when OpShouldContinue fails.
        /// </summary>
        private bool ExtendObjectLocks(ref FError error)
        {
            _activityType = BackupActivityType.kActivityExtendingObjectLocks;
            List<BackupRunnerFolder> backupRunnerFolders = new List<BackupRunnerFolder>(_backupRunnerFoldersByBackupFolderUUID.Values);
            ObjectLockExtender extender = new ObjectLockExtender(_backupSetDB, _originalBackupPlan, _slfs, backupRunnerFolders, this);
            if (!extender.ExtendObjectLocks(ref error))
            {
                return false;
            }
            long extendedCount = extender.CountOfExtendedObjects;
            _activityLogger.WriteLine("Extended locks on " + extendedCount.ToString() + " object" + ((extendedCount == 1) ? "" : "s"));
            return true;
        }

        /// <summary>
        /// Asks the writer to delete each stored backup folder that has become empty and tells the
        /// server about each deletion; errors are recorded and the loop goes on.
        /// </summary>
        private void RemoveEmptyBackupFolders()
        {
            log.Debug("removing empty backup folders");
            FError error = null;
            Dictionary<string, Item> itemsByName = _slfs.ItemsByName("/" + _originalBackupPlan.PlanUUID + "/backupfolders", this, ref error);
            if (itemsByName == null)
            {
                this.ErrorOccurred(error, null, null);
                return;
            }

            foreach (string backupFolderUUID in itemsByName.Keys)
            {
                if (backupFolderUUID.Equals(".DS_Store"))
                {
                    continue;
                }

                Nullable<bool> deleted = _backupSetWriter.DeleteBackupFolderIfEmpty(backupFolderUUID, this, ref error);
                if (deleted == null)
                {
                    this.ErrorOccurred(error, null, null);
                }
                else if ((bool)deleted)
                {
                    _arqServer.BackupFolderWasDeleted((long)(_storageLocation.DbId), _originalBackupPlan.PlanUUID, backupFolderUUID);
                }
            }
        }

        /// <summary>
        /// For each folder asks the root item for an in-progress node. Code -51 means that root is
        /// not ready and is skipped; any other failure records the error and returns false. A new
        /// incomplete record is written only when the node changed, and the previous record is
        /// deleted only if it was itself incomplete and not object-locked.
        /// </summary>
        private bool SaveInProgressBackupRecords()
        {
            FError error = null;
            if (StopRequested())
            {
                return false;
            }

            HTTPThrottle throttle = BackupPlanTransferRate.CurrentThrottleForTransferRateJSON(_originalBackupPlan.TransferRateJSON);
            // Uses the throttle in force now, since this runs between rounds.
            DataTransferDelegate dtd = new SimpleDTD(this, throttle);

            using (BufferSet bufferSet = new BufferSet())
            {
                using (MemoryStream workBuffer = new MemoryStream(Streams.STANDARD_LOH_BUFFER_SIZE))
                {
                    foreach (string backupFolderUUID in _backupRunnerFoldersByBackupFolderUUID.Keys)
                    {
                        log.Debug("backup folder UUID: " + backupFolderUUID);
                        BackupRunnerFolder brf = _backupRunnerFoldersByBackupFolderUUID[backupFolderUUID];

                        log.Debug("calling MakeInProgressNode()");
                        if (brf.RootBackupItem == null)
                        {
                            log.Error("no root backup item for backup runner folder " + brf.BackupFolderUUID);
                            continue;
                        }
                        Node inProgressNode = brf.RootBackupItem.MakeInProgressNode(bufferSet, workBuffer, dtd, ref error);
                        if (inProgressNode == null)
                        {
                            if (error == null)
                            {
                                log.Debug("null FError from MakeInProgressNode failure");
                                error = new FError(GetErrorDomain(), -1, "missing error information");
                            }
                            log.Debug("MakeInProgressNode failed: " + error);
                            if (error.Code != -51) // not ready for commit
                            {
                                log.Error("error saving in-progress node: " + error.Description);
                                this.ErrorOccurred(error, null, brf);
                                return false;
                            }
                            log.Debug(backupFolderUUID + ": root node not processed yet");
                            continue;
                        }

                        if (brf.LatestBackupRecord == null)
                        {
                            log.Debug(backupFolderUUID + ": latest backup record is null");
                        }
                        else if (brf.LatestBackupRecord.Node == null)
                        {
                            log.Debug(backupFolderUUID + ": latest backup record's node is null");
                        }

                        // Writing only when the node changed avoids piling up identical
                        // in-progress records between rounds.
                        if (brf.LatestBackupRecord == null || brf.LatestBackupRecord.Node == null || !brf.LatestBackupRecord.Node.Equals(inProgressNode))
                        {
                            /* Only write backup record if the node changed. */
                            log.Debug("creating new in-progress backup record");
                            BackupRecord backupRecord = new BackupRecord();
                            backupRecord.SelrinorVersion = Agent.GetAppVersion();
                            backupRecord.BackupFolderUUID = backupFolderUUID;
                            backupRecord.BackupPlanUUID = _originalBackupPlan.PlanUUID;
                            backupRecord.ComputerOSType = ComputerOSType.kComputerOSTypeWindows;
                            backupRecord.CreationDateUtc = DateTime.UtcNow;
                            backupRecord.IsComplete = false;
                            backupRecord.BackupPlanJSON = _originalBackupPlan.ToJSON();
                            backupRecord.BackupRecordErrors = brf.BackupRecordErrors;
                            backupRecord.LocalPath = brf.RealLocalPath;
                            backupRecord.LocalMountPoint = brf.RealMountPoint;
                            backupRecord.DiskIdentifier = brf.BackupFolderPlan.DiskIdentifier;
                            backupRecord.StorageClass = brf.BlobStorageClass;
                            backupRecord.Node = inProgressNode;
                            if (!_backupSetWriter.PutBackupRecord(backupRecord, _objectLockDays, _objectLockUpdateIntervalDays, workBuffer, dtd, this, ref error))
                            {
                                log.Error("error writing in-progress backup record " + backupRecord.RelativePath() + ": " + error.Description);
                                this.ErrorOccurred(error, null, brf);
                                return false;
                            }

                            log.Info("created in-progress backup record for backup folder " + backupRecord.BackupFolderUUID + ": " + backupRecord.RelativePath());
                            _arqServer.BackupRecordWasCreated(_storageLocation.DbId.Value, backupRecord.ToJSON());

                            /* Remove the previous in-progress backup record. */
                            BackupRecord previousInProgressBackupRecord = brf.LatestBackupRecord;
                            // Complete records are never deleted here; locked in-progress records
                            // are left for a later run to remove.
                            if (previousInProgressBackupRecord != null && !previousInProgressBackupRecord.IsComplete)
                            {
                                DateTime? previousInProgressObjectLockRetainUntilUtc = previousInProgressBackupRecord.ObjectLockRetainUntilUtc();
                                if (previousInProgressObjectLockRetainUntilUtc != null && previousInProgressObjectLockRetainUntilUtc.GetValueOrDefault() > DateTime.UtcNow)
                                {
                                    log.Info("not deleting previous in-progress backup record " + previousInProgressBackupRecord.RelativePath() + ": object-locked until " + previousInProgressObjectLockRetainUntilUtc.GetValueOrDefault().ToString() + " UTC");
                                }
                                else
                                {
                                    log.Debug("deleting previous in-progress backup record " + previousInProgressBackupRecord.RelativePath());
                                    if (!_backupSetWriter.DeleteBackupRecordWithRelativePath(previousInProgressBackupRecord.RelativePath(), this, ref error))
                                    {
                                        this.ErrorOccurred(error, null, brf);
                                    }
                                    else
                                    {
                                        _arqServer.BackupRecordWasDeleted(_storageLocation.DbId.Value, _originalBackupPlan.PlanUUID, backupFolderUUID, previousInProgressBackupRecord.CreationDateUtc);
                                    }
                                }
                            }

                            // The new record becomes the folder's latest, so SetBackupNode and
                            // later rounds compare against it.
                            brf.LatestBackupRecord = backupRecord;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Prefers the record held in memory for a running folder and falls back to the database;
        /// returns -2 when the folder has no record.
        /// </summary>
        private BackupRecord LatestBackupRecordForBackupFolderUUID(string theBackupFolderUUID, ref FError error)
        {
            if (_backupRunnerFoldersByBackupFolderUUID.ContainsKey(theBackupFolderUUID))
            {
                BackupRunnerFolder brf = _backupRunnerFoldersByBackupFolderUUID[theBackupFolderUUID];
                if (brf.LatestBackupRecord != null)
                {
                    return brf.LatestBackupRecord;
                }
            }

            FError internalError = null;
            string relativePath = _backupSetDB.RelativePathOfLatestBackupRecordForBackupFolderUUID(theBackupFolderUUID, false, ref internalError);
            if (relativePath != null)
            {
                return _backupRecordReader.BackupRecordWithRelativePath(relativePath, this, ref error);
            }
            else
            {
                if (internalError.Code != -2)
                {
                    error = internalError;
                    return null;
                }
            }

            error = new FError(GetErrorDomain(), -2, "no BackupRecord found for backup folder " + theBackupFolderUUID);
            return null;
        }

        /// <summary>
        /// Collects every folder UUID from the expanded plan plus stored whole-volume folders, so
        /// unattached volumes still count. Premium storage uploads totals and latest records to the
        /// server; a pro license sends per-storage-class totals. A 401 from the server stops the
        /// run.
        /// </summary>
        private bool UploadStats(ref FError error)
        {
            HashSet<string> allBackupFolderUUIDs = new HashSet<string>(_expandedBackupPlan.BackupFolderPlansByUUID.Keys);
            if (_volumeBackupFolderInfos != null)
            {
                foreach (BackupFolderInfo bfi in _volumeBackupFolderInfos)
                {
                    allBackupFolderUUIDs.Add(bfi.UUID);
                }
            }

            if (_storageLocation.ProviderType.Equals("arqpremium"))
            {
                Nullable<long> totalStoredBytes = _backupSetWriter.TotalStoredBytes(ref error);
                if (totalStoredBytes == null)
                {
                    return false;
                }

                List<BackupRecord> latestBackupRecords = new List<BackupRecord>();

                FError internalError = null;
                foreach (string backupFolderUUID in allBackupFolderUUIDs)
                {
                    BackupRecord latestBackupRecord = LatestBackupRecordForBackupFolderUUID(backupFolderUUID, ref internalError);
                    if (latestBackupRecord == null)
                    {
                        if (internalError.Code == -2)
                        {
                            // not found
                            continue;
                        }
                        else
                        {
                            error = internalError;
                            return false;
                        }
                    }

                    latestBackupRecords.Add(latestBackupRecord);
                }

                if (!_arqServer.UploadSelrinorPremiumStats(_originalBackupPlan.PlanUUID, _originalBackupPlan.Name, (ulong)totalStoredBytes.Value, latestBackupRecords, this, ref internalError))
                {
                    log.Error("error uploading Arq Premium info: " + internalError.Description);
                    if (internalError.Code == 401)
                    {
                        // The server is told about the removal only once per runner, while Stop is
                        // requested on every 401.
                        if (!_computerRemovedFromSubscriptionSignaled)
                        {
                            _computerRemovedFromSubscriptionSignaled = true;
                            StorageLocation storageLocation = _storageLocation; // local copy for closure
                            DispatchQueue.GetMainQueue().ProcessSync(new Action(() =>
                            {
                                _arqServer.BackupRunnerComputerRemovedFromSubscriptionForStorageLocation(storageLocation);
                            }));
                        }

                        DispatchQueue.GetMainQueue().ProcessSync(new Action(() =>
                        {
                            this.Stop("Computer was removed from Arq Premium subscription");
                        }));
                    }
                    error = internalError;
                    return false;
                }
            }

            if (_arqLicense != null && _arqLicense.ProComputerUUID != null)
            {
                Nullable<long> totalStoredBytes = _backupSetWriter.TotalStoredBytes(ref error);
                if (totalStoredBytes == null)
                {
                    return false;
                }

                // The config must still load; a failure ends the stats upload with its error.
                if (FenneDorConfig.NewFromFile(ref error) == null)
                {
                    return false;
                }

                string computerSerial = _arqLicense.ComputerSerial;
                string licenseKey4 = _arqLicense.LicenseKey4;
                string licenseCode = _arqLicense.LicenseCode;

                if (licenseCode == null)
                {
                    error = new FError(GetErrorDomain(), -1, "missing license code");
                    return false;
                }
                if (computerSerial == null)
                {
                    error = new FError(GetErrorDomain(), -1, "missing computer serial");
                    return false;
                }
                if (licenseKey4 == null)
                {
                    error = new FError(GetErrorDomain(), -1, "missing license key");
                    return false;
                }

                ProComputerKeyPair existingKeyPair = ProComputerKeyPair.Existing(ref error);
                if (existingKeyPair == null)
                {
                    return false;
                }
                string publicKeyPEM = existingKeyPair.PublicKeyPEM(ref error);
                if (publicKeyPEM == null)
                {
                    return false;
                }

                List<BackupRecord> latestBackupRecords = new List<BackupRecord>();
                UInt64 standardBytes = 0;
                UInt64 standardFiles = 0;
                UInt64 standardIABytes = 0;
                UInt64 standardIAFiles = 0;
                UInt64 onezoneIABytes = 0;
                UInt64 onezoneIAFiles = 0;
                UInt64 glacierBytes = 0;
                UInt64 glacierFiles = 0;
                UInt64 deepArchiveBytes = 0;
                UInt64 deepArchiveFiles = 0;
                bool complete = true;
                FError internalError = null;
                foreach (string backupFolderUUID in allBackupFolderUUIDs)
                {
                    BackupRecord latestBackupRecord = LatestBackupRecordForBackupFolderUUID(backupFolderUUID, ref internalError);
                    // Folders with no record or no node are left out; errors other than -2 end the
                    // upload.
                    if (latestBackupRecord == null || latestBackupRecord.Node == null)
                    {
                        if (latestBackupRecord == null && internalError != null && internalError.Code != -2) // -2 is file not found
                        {
                            error = internalError;
                            return false;
                        }
                        complete = false;
                        continue;
                    }
                    latestBackupRecords.Add(latestBackupRecord);
                    complete &= latestBackupRecord.IsComplete;
                    UInt64 size = latestBackupRecord.Node.ItemSize;
                    UInt64 count = latestBackupRecord.Node.ContainedFilesCount;
                    // Records with no storage class, or an unrecognized one, count as standard.
                    if (latestBackupRecord.StorageClass != null && latestBackupRecord.StorageClass.Equals("STANDARD_IA"))
                    {
                        standardIABytes += size;
                        standardIAFiles += count;
                    }
                    else if (latestBackupRecord.StorageClass != null && latestBackupRecord.StorageClass.Equals("ONEZONE_IA"))
                    {
                        onezoneIABytes += size;
                        onezoneIAFiles += count;
                    }
                    else if (latestBackupRecord.StorageClass != null && latestBackupRecord.StorageClass.Equals("GLACIER"))
                    {
                        glacierBytes += size;
                        glacierFiles += count;
                    }
                    else if (latestBackupRecord.StorageClass != null && latestBackupRecord.StorageClass.Equals("DEEP_ARCHIVE"))
                    {
                        deepArchiveBytes += size;
                        deepArchiveFiles += count;
                    }
                    else
                    {
                        standardBytes += size;
                        standardFiles += count;
                    }
                }

                Dictionary<string, object> json = new Dictionary<string, object>();
                json["licenseCode"] = licenseCode;
                json["computerSerial"] = computerSerial;
                json["licenseKey4"] = licenseKey4;
                json["publicKeyPEM"] = publicKeyPEM;
                json["backupPlanUUID"] = _originalBackupPlan.PlanUUID;
                json["managed"] = _originalBackupPlan.Managed;
                json["totalStoredSize"] = totalStoredBytes;
                json["standardBytes"] = standardBytes;
                json["standardFiles"] = standardFiles;
                json["standardIABytes"] = standardIABytes;
                json["standardIAFiles"] = standardIAFiles;
                json["onezoneIABytes"] = onezoneIABytes;
                json["onezoneIAFiles"] = onezoneIAFiles;
                json["glacierBytes"] = glacierBytes;
                json["glacierFiles"] = glacierFiles;
                json["deepArchiveBytes"] = deepArchiveBytes;
                json["deepArchiveFiles"] = deepArchiveFiles;

                SelrinorProService service = new SelrinorProService();
                if (!service.SaveBackupPlanStats(json, ref error))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Stores the earliest qualifying creation date among folders plus summed sizes and file
        /// counts. Folders without a complete record or with high-severity errors are skipped;
        /// unchanged folders count as now. With no qualifying folder the stored date stays
        /// DateTime.MaxValue.
        /// </summary>
        private void SaveLastCompleteBackupStats()
        {
            if (_backupRunnerFoldersByBackupFolderUUID.Count > 0)
            {
                FError error = null;
                PlanLasts lasts = PlanLasts.New((long)(_originalBackupPlan.PlanDbId), ref error);
                if (lasts == null)
                {
                    log.Error("failed to load lasts: " + error.Description);
                    return;
                }

                DateTime now = DateTime.UtcNow;
                DateTime lastCompleteSnapshotCreationDate = DateTime.MaxValue;
                UInt64 lastCompleteSnapshotTotalBytes = 0;
                UInt64 lastCompleteSnapshotTotalFiles = 0;
                foreach (BackupRunnerFolder brf in _backupRunnerFoldersByBackupFolderUUID.Values)
                {
                    BackupRecord backupRecord = brf.LatestCompleteBackupRecord;
                    if (backupRecord == null)
                    {
                        log.Debug("no complete backup record for " + brf.BackupFolderUUID);
                        continue;
                    }

                    /* Folders whose latest complete backup record carries a high-severity error don't count. */
                    if (backupRecord.MaxErrorSeverity() >= ActivityErrorSeverity.High)
                    {
                        log.Debug("latest complete backup record for " + brf.BackupFolderUUID + " has high-severity errors; not counting toward lastCompleteSnapshotCreationDate");
                        continue;
                    }

                    DateTime creationDate = backupRecord.CreationDateUtc;
                    if (brf.NoChangesSinceLastCompleteBackupRecord)
                    {
                        /* This handles the case where a computer is restarted after a successful backup, so the next backup checks every file.
                         Instead of checking all files again, just set the creationDate to now. Otherwise, the next backup after will check
                         all files again.
                         */
                        log.Debug("no changes since last complete backup record for " + brf.BackupFolderUUID);
                        creationDate = now;
                    }
                    // Keeps the earliest date: records at 10:00 and now give 10:00.
                    if (lastCompleteSnapshotCreationDate > creationDate)
                    {
                        lastCompleteSnapshotCreationDate = creationDate;
                    }

                    if (backupRecord.Node == null)
                    {
                        log.Debug("Node is null for backup record " + backupRecord.RelativePath());
                    }
                    else
                    {
                        lastCompleteSnapshotTotalBytes += backupRecord.Node.ItemSize;
                        lastCompleteSnapshotTotalFiles += backupRecord.Node.ContainedFilesCount;
                    }
                }

                lasts.LastCompleteSnapshotCreationDateUtc = lastCompleteSnapshotCreationDate;
                lasts.LastCompleteSnapshotTotalBytes = (long)lastCompleteSnapshotTotalBytes;
                lasts.LastCompleteSnapshotTotalFiles = (long)lastCompleteSnapshotTotalFiles;
                if (!lasts.Save(ref error))
                {
                    log.Error("failed to save lasts: " + error.Description);
                    return;
                }
                if (!_arqServer.SetLastBackedUpForBackupPlanDbId((long)(_originalBackupPlan.PlanDbId), lastCompleteSnapshotCreationDate, ref error))
                {
                    log.Error("failed to save last backed-up date: " + error.Description);
                }
            }
        }

        /// <summary>
        /// Saves the time, outcome and error text of a retention attempt; only 'applied' also
        /// stamps the applied date.
        /// </summary>
        private void SaveRetentionOutcome(string theOutcome, FError theError)
        {
            FError error = null;
            PlanLasts lasts = PlanLasts.New((long)(_originalBackupPlan.PlanDbId), ref error);
            if (lasts == null)
            {
                log.Error("failed to load lasts: " + error.Description);
                return;
            }

            DateTime now = DateTime.UtcNow;
            lasts.LastRetentionDateUtc = now;
            lasts.LastRetentionOutcome = theOutcome;
            lasts.LastRetentionError = (theError != null) ? theError.Description : null;
            if (theOutcome == "applied")
            {
                lasts.LastRetentionAppliedDateUtc = now;
            }
            if (!lasts.Save(ref error))
            {
                log.Error("failed to save lasts: " + error.Description);
            }
        }

        /// <summary>
        /// Saves a snapshot's creation date and totals as the last complete stats and tells the
        /// server the date.
        /// </summary>
        private void SaveLastCompleteSnapshotStats(Snapshot theSnapshot)
        {
            FError error = null;
            PlanLasts lasts = PlanLasts.New((long)(_originalBackupPlan.PlanDbId), ref error);
            if (lasts == null)
            {
                log.Error("failed to load lasts: " + error.Description);
                return;
            }

            lasts.LastCompleteSnapshotCreationDateUtc = theSnapshot.CreationDateUtc;
            lasts.LastCompleteSnapshotTotalBytes = theSnapshot.TotalBytes;
            lasts.LastCompleteSnapshotTotalFiles = theSnapshot.TotalFiles;

            if (!lasts.Save(ref error))
            {
                log.Error("failed to save lasts: " + error.Description);
                return;
            }
            if (!_arqServer.SetLastBackedUpForBackupPlanDbId((long)(_originalBackupPlan.PlanDbId), theSnapshot.CreationDateUtc, ref error))
            {
                log.Error("failed to save last backed-up date: " + error.Description);
            }
        }

        /// <summary>
        /// Runs a script after ScriptPermissions has checked and normalized its path. Standard
        /// input is closed at once, and each output or error line goes to the activity log. A
        /// non-zero exit fails with that exit code as the error code, for example 3.
        /// </summary>
        private bool RunScript(string thePath, string theArgs, ref FError error)
        {
            string revisedPath;
            if (!ScriptPermissions.CheckScript(thePath, theArgs, GetErrorDomain(), out revisedPath, ref error))
            {
                return false;
            }
            thePath = revisedPath;  // it's now normalized

            log.Debug("running script " + thePath);
            _activityLogger.WriteLine("Executing script " + thePath);

            try
            {
                Process scriptProcess = new Process()
                {
                    StartInfo =
                    {
                        FileName = thePath,
                        Arguments = theArgs,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardInput = true,
                        RedirectStandardOutput = true,
                    }
                };

                scriptProcess.OutputDataReceived += new DataReceivedEventHandler((object sender, DataReceivedEventArgs eventArgs) =>
                {
                    if (eventArgs.Data != null)
                    {
                        _activityLogger.WriteLine(eventArgs.Data);
                    }
                });
                scriptProcess.StartInfo.RedirectStandardError = true;
                scriptProcess.ErrorDataReceived += new DataReceivedEventHandler((object sender, DataReceivedEventArgs eventArgs) =>
                {
                    if (eventArgs.Data != null)
                    {
                        _activityLogger.WriteLine(eventArgs.Data);
                    }
                });

                scriptProcess.Start();
                // Closing input immediately gives a script that reads standard input an end of
                // file instead of letting it wait.
                scriptProcess.StandardInput.Close();
                scriptProcess.BeginErrorReadLine();
                scriptProcess.BeginOutputReadLine();
                // Both output streams are read asynchronously before waiting, so full pipe buffers
                // cannot hold the script up.
                scriptProcess.WaitForExit();

                int status = scriptProcess.ExitCode;

                if (status != 0)
                {
                    error = new FError(GetErrorDomain(), status, "script returned exit code " + status.ToString());
                    return false;
                }
                _activityLogger.WriteLine("Successfully executed script " + thePath);
                return true;
            }
            catch (Exception e)
            {
                log.Error("error executing script " + thePath + ": " + e.Message);
                error = new FError(GetErrorDomain(), -1, "Failed to execute " + thePath + ": " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Chooses the reason in order: a failed open, then a pending reason saved earlier, then
        /// the plan's first session, else 'notLoaded'.
        /// </summary>
        private string DBRebuildReason()
        {
            if (_backupSetDB.RecreatedAfterOpenError || BackupSetDB.RecreatedAfterOpenErrorMarkerExists((long)(_storageLocation.DbId), _originalBackupPlan.PlanUUID))
            {
                return "openFailed";
            }
            FError error = null;
            PlanLasts lasts = PlanLasts.New((long)(_originalBackupPlan.PlanDbId), ref error);
            if (lasts == null)
            {
                log.Error("failed to load lasts: " + ((error != null) ? error.Description : "unknown error"));
            }
            else if (!string.IsNullOrEmpty(lasts.PendingDBRebuildReason))
            {
                return lasts.PendingDBRebuildReason;
            }
            if (_isFirstSessionOfPlan)
            {
                return "firstBackupOfPlan";
            }
            return "notLoaded";
        }

        /// <summary>
        /// Any reason not listed falls back to 'no usable database found'.
        /// </summary>
        private static string DescriptionOfDBRebuildReason(string theReason)
        {
            switch (theReason)
            {
                case "clearCache":
                    return "the cache was cleared";
                case "backUpAndValidate":
                    return "back up and validate";
                case "corruptDB":
                    return "the previous database was damaged";
                case "openFailed":
                    return "the previous database couldn't be opened";
                case "firstBackupOfPlan":
                    return "first backup of this backup plan on this computer";
                case "notLoaded":
                default:
                    return "no usable database found";
            }
        }

        /// <summary>
        /// Records duration, reason and downloaded bytes. Success also bumps the rebuild count,
        /// clears the pending reason and removes the open-failure marker, so the next rebuild does
        /// not repeat the old reason.
        /// </summary>
        private void SaveDBRebuild(string theReason, bool theDBFileExisted, DateTime theStartDateUtc, bool theSucceeded, long thePackDownloadBytes)
        {
            double seconds = (DateTime.UtcNow - theStartDateUtc).TotalSeconds;
            log.Info("backup set DB rebuild for plan " + _originalBackupPlan.PlanUUID + " " + (theSucceeded ? "succeeded" : "failed") + " after " + seconds.ToString("F0") + " s: reason=" + theReason + ", " + thePackDownloadBytes.ToString() + " bytes of packs downloaded");
            FError error = null;
            PlanLasts lasts = PlanLasts.New((long)(_originalBackupPlan.PlanDbId), ref error);
            if (lasts == null)
            {
                log.Error("failed to load lasts: " + ((error != null) ? error.Description : "unknown error"));
                return;
            }
            lasts.LastDBRebuildDateUtc = theStartDateUtc;
            lasts.LastDBRebuildReason = theReason;
            lasts.LastDBRebuildSucceeded = theSucceeded;
            lasts.LastDBRebuildDBFileExisted = theDBFileExisted;
            lasts.LastDBRebuildSeconds = seconds;
            lasts.LastDBRebuildPackDownloadBytes = thePackDownloadBytes;
            if (theSucceeded)
            {
                lasts.DBRebuildCount = lasts.DBRebuildCount + 1;
                lasts.PendingDBRebuildReason = null;
                BackupSetDB.RemoveRecreatedAfterOpenErrorMarker((long)(_storageLocation.DbId), _originalBackupPlan.PlanUUID);
            }
            if (!lasts.Save(ref error))
            {
                log.Error("failed to save lasts: " + ((error != null) ? error.Description : "unknown error"));
            }
        }

        /// <summary>
        /// Marks the first session when no start date exists yet and may turn on a scheduled
        /// validation for FOLDER, SFTP and PCLOUD storage when the schedule allows it (default
        /// true). Both dates are saved.
        /// </summary>
        private void SaveLastBackupSessionStartDate(DateTime theDateUtc)
        {
            FError error = null;
            PlanLasts lasts = PlanLasts.New((long)(_originalBackupPlan.PlanDbId), ref error);
            if (lasts == null)
            {
                log.Error("failed to load lasts: " + error.Description);
                return;
            }

            _isFirstSessionOfPlan = (lasts.LastSessionStartDateUtc == null);

            // BackUpAndValidateSessionStartDate will be nil the first time the plan is run.
            if (lasts.LastBackUpAndValidateSessionStartDateUtc == null)
            {
                // Starting the clock at the first run means the first scheduled validation comes
                // 30 days later.
                lasts.LastBackUpAndValidateSessionStartDateUtc = theDateUtc;
            }

            if (!_validate && Dictionaries.GetBoolValue(_originalBackupPlan.ScheduleJSON, "backUpAndValidate", true))
            {
                if (_storageLocation.ProviderType.Equals(ProviderType.FOLDER) || _storageLocation.ProviderType.Equals(ProviderType.SFTP) || _storageLocation.ProviderType.Equals(ProviderType.PCLOUD))
                {
                    // A last validation 35 days ago turns validation on; one 20 days ago does not.
                    if (((DateTime)(lasts.LastBackUpAndValidateSessionStartDateUtc)).AddDays(BACKUP_AND_VALIDATE_INTERVAL_DAYS) < theDateUtc)
                    {
                        log.Debug("time to back-up-and-validate");
                        _validate = true;
                    }
                }
            }

            lasts.LastSessionStartDateUtc = theDateUtc;
            if (_validate)
            {
                lasts.LastBackUpAndValidateSessionStartDateUtc = theDateUtc;
            }
            if (!lasts.Save(ref error))
            {
                log.Error("failed to save lasts: " + error.Description);
                return;
            }
        }

        private void SaveLastBackupSessionEndDate(DateTime theDateUtc)
        {
            FError error = null;
            PlanLasts lasts = PlanLasts.New((long)(_originalBackupPlan.PlanDbId), ref error);
            if (lasts == null)
            {
                log.Error("failed to load lasts: " + error.Description);
                return;
            }

            lasts.LastSessionEndDateUtc = theDateUtc;
            if (!lasts.Save(ref error))
            {
                log.Error("failed to save lasts: " + error.Description);
                return;
            }
        }

        /// <summary>
        /// Applies the plan's WiFi and interface rules; each list acts as a deny list or an allow
        /// list depending on its Include flag. WiFi is checked only when active and named; an
        /// interface-set failure is only logged and counts as allowed.
        /// </summary>
        private bool IsOnAllowedNetwork(ref FError error)
        {
            if (_originalBackupPlan.ExcludedWiFiNetworkNames != null && _originalBackupPlan.ExcludedWiFiNetworkNames.Count > 0 && ArqNetworkInterfaceSet.IsWiFiActive())
            {
                string currentWiFiNetworkName = ArqNetworkInterfaceSet.CurrentWiFiNetworkName();
                if (currentWiFiNetworkName != null)
                {
                    // WiFi names are compared ignoring case.
                    bool networkIsExcluded = _originalBackupPlan.ExcludedWiFiNetworkNames.Contains(currentWiFiNetworkName, StringComparer.OrdinalIgnoreCase);
                    if (networkIsExcluded && !_originalBackupPlan.IncludeWiFiNetworks)
                    {
                        error = new FError(GetErrorDomain(), -1, "Connected to WiFi network '" + currentWiFiNetworkName + "' which is excluded in Arq's settings.");
                        return false;
                    }
                    if (!networkIsExcluded && _originalBackupPlan.IncludeWiFiNetworks)
                    {
                        error = new FError(GetErrorDomain(), -1, "Not connected a WiFi network listed in the backup plan's settings.");
                        return false;
                    }
                }
            }

            if (_originalBackupPlan.ExcludedNetworkInterfaces != null && _originalBackupPlan.ExcludedNetworkInterfaces.Count > 0)
            {
                FError internalError = null;
                ArqNetworkInterfaceSet arqNetIS = ArqNetworkInterfaceSet.NewNetInterfaceSet(ref internalError);
                if (arqNetIS == null)
                {
                    log.Error("failed to get network interface set: " + internalError.Description);
                }
                else
                {
                    // Only the primary interface is compared, by BSD name.
                    ArqNetworkInterface primary = arqNetIS.GetPrimaryInterface();
                    bool out_network_is_excluded = false;
                    foreach (ArqNetworkInterface excluded_interface in _originalBackupPlan.ExcludedNetworkInterfaces)
                    {
                        if (excluded_interface.BSDName.Equals(primary.BSDName))
                        {
                            out_network_is_excluded = true;
                            break;
                        }
                    }

                    if (out_network_is_excluded && !_originalBackupPlan.IncludeNetworkInterfaces)
                    {
                        error = new FError(GetErrorDomain(), -1, "Connected to network interface '" + primary.BSDName + "' which is excluded in the backup's settings.");
                        return false;
                    }
                    if (!out_network_is_excluded && _originalBackupPlan.IncludeNetworkInterfaces)
                    {
                        error = new FError(GetErrorDomain(), -1, "Not connected a network interface listed in the backup plan's settings.");
                        return false;
                    }
                }
            }
            return true;
        }

        private DateTime? ManualResumeDateUtc
        {
            get
            {
                DateTime? resumeDateUtc = null;
                lock (_manualResumeDateLock)
                {
                    resumeDateUtc = _manualResumeDateUtc;
                }
                return resumeDateUtc;
            }
        }

        public void SetManualResumeDateUtc(DateTime? theResumeDateUtc)
        {
            lock (_manualResumeDateLock)
            {
                _manualResumeDateUtc = theResumeDateUtc;
            }
        }

        public bool IsPaused()
        {
            string pauseReason;
            return IsPaused(out pauseReason);
        }

        private bool IsPaused(out string outPauseReason)
        {
            lock (_pausedLock)
            {
                outPauseReason = _pauseReason;
                return _paused;
            }
        }

        public void SetPaused(bool thePaused, string thePauseReason)
        {
            lock (_pausedLock)
            {
                _paused = thePaused;
                _pauseReason = thePauseReason;
            }
        }

        /// <summary>
        /// Precedence: a future manual resume date, then the pause window, then battery power;
        /// otherwise not paused.
        /// </summary>
        private void ResetPausedState()
        {
            DateTime? resumeDateUtc = ManualResumeDateUtc;
            if (resumeDateUtc != null)
            {
                if (DateTime.UtcNow < resumeDateUtc)
                {
                    SetPaused(true, "Paused until " + resumeDateUtc.Value.ToLocalTime().ToString("g"));
                    return;
                }
            }

            if (InPauseWindow())
            {
                SetPaused(true, "Paused between " + _pauseFrom + " and " + _pauseTo);
                return;
            }

            if (_originalBackupPlan.PauseOnBattery && Computer.Shared.OnBatteryPower)
            {
                SetPaused(true, "Paused while on battery power");
                return;
            }

            SetPaused(false, null);
        }

        /// <summary>
        /// Compares the current local minute of the day with the window; for example 12:00–13:00
        /// pauses minutes 720 to 779, and equal start and end never pause.
        /// </summary>
        private bool InPauseWindow()
        {
            bool inPauseWindow = false;
            if (_pauseDuringWindow)
            {
                DateTime localTime = DateTime.Now;
                int hour = localTime.Hour;
                int minute = localTime.Minute;
                int localTimeMinute = (hour * 60) + minute;
                if (_pauseFromMinuteLocal < _pauseToMinuteLocal)
                {
                    if (localTimeMinute >= _pauseFromMinuteLocal && localTimeMinute < _pauseToMinuteLocal)
                    {
                        inPauseWindow = true;
                    }
                }
                else if (_pauseFromMinuteLocal > _pauseToMinuteLocal)
                {
                    // Pause from one night to the next. E.g. from 23:30 to 7:00.
                    if (localTimeMinute >= _pauseFromMinuteLocal || localTimeMinute < _pauseToMinuteLocal)
                    {
                        // With 23:30–07:00, 02:00 is minute 120 < 420, so paused.
                        inPauseWindow = true;
                    }
                }
            }
            return inPauseWindow;
        }

        #endregion

        #region ivars

        private Activity _activity;
        private Agent _agent;
        private ArqServer _arqServer;
        /// <summary>
        /// Replaced during Initialize by server-returned plans; comparisons and stored plan JSON
        /// use this one.
        /// </summary>
        private BackupPlan _originalBackupPlan;
        /// <summary>
        /// Copy of the plan with all-drives expanded into one folder per volume.
        /// </summary>
        private BackupPlan _expandedBackupPlan;
        private List<BackupFolderInfo> _volumeBackupFolderInfos;
        private StorageLocation _storageLocation;
        private KeySet _keySet;
        private Encryptor _encryptor;
        private Decryptor _decryptor;
        private StorageLocationFS _slfs;
        private string _arqVersion;
        private ChangedDirSet _changedDirSet;
        private bool _validate;
        private bool _applyRetentionRulesOnly;
        private bool _cleanupOnly;
        /// <summary>
        /// Written by the runner thread, read by the reporting thread.
        /// </summary>
        bool _runFinished;

        private BackupConfig _backupConfig;
        private BlobReader _blobReader;
        private BlobLocReader _blobLocReader;
        private BackupRecordReader _backupRecordReader;
        private BackupSetDB _backupSetDB;
        private BackupSetWriter _backupSetWriter;

        /// <summary>
        /// Only folders that initialized; ones whose root items failed are removed.
        /// </summary>
        private Dictionary<string, BackupRunnerFolder> _backupRunnerFoldersByBackupFolderUUID;
        private List<BackupItem> _rootBackupBackupItems;
        private List<BackupItem> _rootCalculateBackupItems;

        private bool _stopRequested;
        private String _stopRequestReason;
        private bool _backupSetDBIsCorrupt;
        private bool _isFirstSessionOfPlan;
        private bool _restartRequested;

        private ActivityLogger _activityLogger;

        private List<BackupItem> _calculateBackupItemStack;
        private SemaphoreSlim _calculateBackupItemStackSemaphore;
        private BackupItemWorker _calculateWorker;
        private DispatchGroup _calculateWorkerGroup;
        /// <summary>
        /// Changed only on _calculateItemsQueue.
        /// </summary>
        private int _outstandingCalculateItemsCount;
        private DispatchQueue _calculateItemsQueue;

        private List<BackupItem> _backupBackupItemStack;
        private SemaphoreSlim _backupBackupItemStackSemaphore;
        private List<BackupItemWorker> _backupWorkers;
        /// <summary>
        /// Changed only on _backupItemsQueue.
        /// </summary>
        private int _outstandingBackupItemsCount;
        private DispatchQueue _backupItemsQueue;

        private List<BackupRecordError> _allBackupRecordErrors;
        private List<BackupRecordError> _nonFolderSpecificBackupRecordErrors;
        private ActivityErrorRecorder _activityErrorRecorder;

        private Dictionary<int, ItemWorkerStatus> _calculateItemWorkerStatusesById;
        private Dictionary<int, ItemWorkerStatus> _backupItemWorkerStatusesById;

        private BackupActivityType _activityType;
        /// <summary>
        /// True while the calculate pass runs.
        /// </summary>
        private bool _calculating;
        private bool _loggedAbort;

        private double _lastAllowedNetworkCheckTime;

        private List<UploadingFile> _uploadingFiles;
        private string _largestUploadingFile; // path.
        private DateTime? _dateFinishedUtc;
        private long _uploadedFilesCount;
        private long _datalessSkipCount;
        private List<VSSVolume> _vssVolumes;
        private NoIdleSleep _noIdleSleep;
        /// <summary>
        /// Seconds since 1970 of the last free-space check.
        /// </summary>
        private double _lastFreeSpaceCheck;
        bool _noFreeSpace;
        private bool _computerRemovedFromSubscriptionSignaled;

        private bool _paused;
        private string _pauseReason;
        private DateTime? _manualResumeDateUtc;
        private bool _pauseDuringWindow;
        private string _pauseFrom;
        /// <summary>
        /// Minute of the local day, for example 1,410 for 23:30.
        /// </summary>
        private int _pauseFromMinuteLocal;
        private string _pauseTo;
        private int _pauseToMinuteLocal;

        // For throttling.
        int _iterationsBetweenSleeps;

        private long _backupSetDBLoaderItemsProcessed;
        private long _backupSetDBLoaderCountOfLoadedBackupRecords;
        private long _backupSetDBLoaderCountOfBackupRecords;
        private long _snapshotsMigrated;
        private long _commitsMigrated;
        /// <summary>
        /// Null when the plan uses no object lock.
        /// </summary>
        private Nullable<long> _objectLockDays;
        private long _objectLockUpdateIntervalDays;
        private bool _allBackupRecordsAreComplete;
        private long _countOfExtendedLocks;
        private ArqLicense _arqLicense;
        #endregion
    }
}
