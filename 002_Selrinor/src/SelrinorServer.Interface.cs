/*
 * Converts requests and system events into database, storage-location and agent actions. Restores
 * and imports of the older bucket format are checked against storage before any activity row is
 * written, and the job itself is handed to the agent on the main dispatch queue. Database work
 * runs in closures given to _dbq. Those closures set captured locals, and the caller's ref FError
 * is assigned from them only on failure. The search job and the per-plan wake timers are shared
 * state, each used only under a lock. Volume, power and activity callbacks route back into the
 * agent's schedule checks or into the Delegate.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using log4net;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace Selrinor {
    public partial class ArqServer : AgentDelegate, FenneDorConfigDelegate {
        #region Interface
        /// <summary>
        /// Validates the parameters, storage location, bucket and repo before creating anything.
        /// Only after all of these succeed does it insert an Activity row and start the agent's
        /// restore. Every early exit returns null with error set by the failing call.
        /// </summary>
        public Activity StartSelrinor5RestoreJob(JObject theParams, ref FError error) {
            try {
                // Calling .Value on a missing storageLocationId or restoreFromDate throws. The
                // catch block below turns that into an FError with code -1.
                var storageLocationId = JObjects.LongValueOrNull(theParams, "storageLocationId").Value;
                var planUuid = JObjects.StringValue(theParams, "planUUID");
                var bucketUuid = JObjects.StringValue(theParams, "bucketUUID");
                var restoreFromDate = JObjects.DateValue(theParams, "restoreFromDate").Value;
                var rootTreeBlobKey = new BlobKey(theParams["rootTreeBlobKey"]);
                var encryptionPassword = JObjects.StringValue(theParams, "encryptionPassword");
                var selectedRelativePath = JObjects.StringValue(theParams, "selectedRelativePath");
                var overwriteExistingFiles = JObjects.BoolValue(theParams, "overwriteExistingFiles");
                var destinationParams = theParams["destinationParams"] as JObject;
                // With no password in the parameters, the stored one for the plan is looked up. A
                // lookup error with code -2 is tolerated and leaves the password null, while any
                // other code aborts the restore.
                if (encryptionPassword == null) {
                    FError encryptionError = null;
                    encryptionPassword = EncryptionPasswordForActiveBackupPlanWithStorageLocationDbIdAndBackupSetUUID(storageLocationId, planUuid, ref encryptionError);
                    if (encryptionPassword == null && encryptionError.Code != -2) {
                        error = encryptionError;
                        return null;
                    }
                }

                var storageLocation = StorageLocationWithDbId(storageLocationId, ref error);
                if (storageLocation == null) {
                    return null;
                }

                var storageLocationFS = StorageLocationFS.New(storageLocation, null, ref error);
                if (storageLocationFS == null) {
                    return null;
                }

                // The returned bucket is not kept. This call only has to succeed with the given
                // password before the restore goes ahead.
                if (Arq5Bucket.New(storageLocationFS, planUuid, bucketUuid, encryptionPassword, null, ref error) == null) {
                    return null;
                }

                // The repo must be obtainable for this plan, location, password and bucket, or the
                // restore stops before any activity exists.
                var selrinor5Repo = CachedArq5Repo(planUuid, storageLocationId, encryptionPassword, bucketUuid, ref error);
                if (selrinor5Repo == null) {
                    return null;
                }

                // One timestamp serves as the activity's creation and update time and is also
                // passed to the restore logger.
                var now = DateTime.UtcNow;
                var activityUuid = Strings.StringWithRandomUUID();

                var activityLogger = ActivityLogger.NewRestoreLogger(planUuid, now, activityUuid);

                // destinationParams must be present and must hold "restoreOption" and "path".
                // Otherwise an exception is thrown here and reported through the catch block. The
                // selected relative path becomes a one-element list.
                var activity = new Activity(now, now, Activity.CURRENT_DATA_VERSION, activityUuid, "restore",
                    "restore", "Initializing",
                    0, 0, null, null, 0, 0, null, null, null,
                    false, null, planUuid, null, null, 
                    activityLogger.LocalLogPath, 
                    activityLogger.RemoteLogDir, 
                    0, restoreFromDate, new List<string> { selectedRelativePath }, 
                    destinationParams["restoreOption"].Value<string>(), 
                    destinationParams["path"].Value<string>(),
                    null);

                // The row is inserted before the job is dispatched, so a failed insert means no
                // restore is started.
                if (!InsertActivity(activity, ref error)) {
                    return null;
                }
                // ProcessSync runs the agent call on the main queue and waits for it, so the
                // activity is returned only after the agent has been handed the job.
                DispatchQueue.GetMainQueue().ProcessSync(delegate() {
                    _agent.StartArq5RestoreJob(activity, activityLogger, storageLocation, planUuid, bucketUuid, rootTreeBlobKey,
                        encryptionPassword, selectedRelativePath, destinationParams.ToObject<Dictionary<string, object>>(), overwriteExistingFiles);
                });
                return activity;
            }
            catch (Exception ex) {
                // Any exception in the steps above is logged at debug level and reported as code
                // -1 carrying the exception message.
                log.Debug(ex);
                error = new FError(GetErrorDomain(), -1, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Counts imported_legacy_commits rows matching both the SHA-1 and the bucket UUID. A
        /// failed query is only logged, so it reads the same as "not imported" (false).
        /// </summary>
        public bool IsLegacyCommitImportedWithSHA1(string theSHA1, string theBucketUUID) {
            var ret = false;

            _dbq.InDatabase(delegate(ArqDatabase db) {
                using (var rs = db.ExecuteQuery("SELECT COUNT(*) FROM imported_legacy_commits WHERE sha1 = ? AND bucket_uuid = ?", new List<object> { theSHA1, theBucketUUID})) {
                    if (rs == null) {
                        log.Error("query error: " + db.LastError().Description);
                        return;
                    }

                    // COUNT(*) always yields exactly one row, so the result of Next is not
                    // checked.
                    rs.Next();
                    var count = rs.GetIntForColumnIndex(0);
                    ret = count > 0;
                }
            });
            return ret;
        }

        /// <summary>
        /// Records a SHA-1/bucket pair as imported. On an insert failure, error takes the
        /// database's last error and false is returned.
        /// </summary>
        public bool LegacyCommitWasImportedWithSHA1(string theSHA1, string theBucketUUID, ref FError error) {
            var ret = false;
            FError myError = null;

            _dbq.InDatabase(delegate(ArqDatabase db) {
                if (!db.ExecuteUpdate("INSERT INTO imported_legacy_commits (sha1, bucket_uuid) VALUES (?, ?)", new List<object> { theSHA1, theBucketUUID })) {
                    myError = db.LastError();
                    return;
                }
                ret = true;
            });
            // error is written only on failure, so a successful call leaves the caller's value
            // untouched.
            if (!ret) {
                error = myError;
            }
            return ret;
        }

        /// <summary>
        /// Needs a local license and the premium storage location, whose stored password is sent as
        /// the passphrase together with the license's computer serial. Failures are retried only
        /// while they are transient and the caller allows it.
        /// </summary>
        public bool UploadSelrinorPremiumStats(string thePlanUUID, string thePlanName, ulong theTotalStoredSize, List<BackupRecord> theBackupRecords, OpDelegate theOD, ref FError error) {
            var license = ArqLicense.NewFromLocalFile(ref error);
            if (license == null) {
                return false;
            }
            var selrinorPremiumStorageLocation = ArqPremiumStorageLocation(ref error);
            if (selrinorPremiumStorageLocation == null) {
                return false;
            }

            ArqService selrinorService = new ArqService();

            // There is no attempt limit. For example, repeated 503 responses loop once per second
            // until theOD.OpShouldContinue returns false.
            while (true) {
                // The secret is re-read on every attempt, and a missing secret ends the loop with
                // false.
                var secret = Secret.ExistingPasswordForStorageLocationId(selrinorPremiumStorageLocation.DbId.Value, ref error);
                if (secret == null) {
                    return false;
                }
                var passphrase = secret.StringValue;
                FError selrinorServiceError = null;
                if (selrinorService.UploadArqPremiumStats(passphrase, license.ComputerSerial,
                    thePlanUUID, thePlanName, theTotalStoredSize, theBackupRecords,
                    ref selrinorServiceError)) {
                    break;
                }

                // retry if HttpStatusCode == 5xx
                var isTransientError = selrinorServiceError.Code >= 500 && selrinorServiceError.Code <= 599;

                // A status of 500–599 counts as transient, and so does any error that reports
                // itself transient. A 404, for instance, is transient only if IsTransientError
                // says so.
                isTransientError |= selrinorServiceError.IsTransientError();

                if (!isTransientError) {
                    error = selrinorServiceError;
                    return false;
                }
                // Without an OpDelegate there is no way to stop a retry, so even a transient error
                // is returned at once.
                if (theOD == null) {
                    error = selrinorServiceError;
                    return false;
                }
                if (!theOD.OpShouldContinue(ref error)) {
                    return false;
                }
                // The fixed one-second pause blocks the calling thread between attempts.
                System.Threading.Thread.Sleep(1000);
            }
            return true;
        }

        /// <summary>
        /// Decides, for each active plan marked to start on volume connection, whether the new
        /// volume concerns it, and starts those plans. Errors are logged and never thrown.
        /// </summary>
        public void VolumeWasAdded(Volume theVolume) {
            // The "ROOT" disk identifier is ignored entirely.
            if (theVolume.DiskIdentifier.Equals("ROOT")) {
                return;
            }
            FError error = null;
            List<FError> errors;
            // Only the ref error is examined. The per-plan errors list is not used.
            var plans = ActiveBackupPlans(out errors, ref error);
            if (plans == null) {
                log.Error("error getting backup plans: " + error.Description);
                return;
            }

            var storageLocations = AllStorageLocations(ref error);
            if (storageLocations == null) {
                log.Error("error getting storage locations: " + error.Description);
                return;
            }
            // Indexes storage locations by DbId. A duplicate DbId keeps the last one.
            var storageLocationsByDbId = new Dictionary<long, StorageLocation>();
            foreach (var sl in storageLocations) {
                storageLocationsByDbId[sl.DbId.Value] = sl;
            }


            foreach (var plan in plans) {
                var startsWhenVolumeIsConnected = false;
                // A missing or non-boolean "startWhenVolumeIsConnected" throws. It is logged at
                // debug level, and the flag stays false, so the plan is skipped.
                try {
                    startsWhenVolumeIsConnected = (bool)plan.ScheduleJSON["startWhenVolumeIsConnected"];
                }
                catch (Exception ex) {
                    log.Debug(ex.ToString());
                }

                if (startsWhenVolumeIsConnected) {
                    var startBackup = false;
                    // Every folder is checked and any match sets startBackup. An AllDrives folder
                    // matches any volume. A UseDiskIdentifier folder matches on equal disk
                    // identifiers. Any other folder matches when its LocalMountPoint equals the
                    // volume's mount point.
                    foreach (var folder in plan.BackupFolderPlansByUUID.Values) {
                        if (folder.AllDrives) {
                            startBackup = true;
                            log.Info("volume " + theVolume.VolumeName + " was added; starting all-drives backup " + plan.Name);
                        }
                        else if (folder.UseDiskIdentifier) {                            
                            if (folder.DiskIdentifier != null && Objects.AreEqual(folder.DiskIdentifier, theVolume.DiskIdentifier)) {                                
                                startBackup = true;
                                log.Info("volume " + theVolume.DiskIdentifier + " was added; starting all-drives backup " + plan.Name);
                            }
                        }
                        else if (folder.LocalMountPoint != null && folder.LocalMountPoint.Equals(theVolume.MountPoint)) {
                            startBackup = true;
                            log.Info("volume " + theVolume.VolumeName + " was added; starting backup " + plan.Name);
                        }
                    }
                    // If no folder matched, the plan still starts when its storage location is a
                    // FOLDER-type location. The test is whether the slashed location path begins
                    // with the slashed mount point of the new volume.
                    if (!startBackup) {
                        // A plan whose storage location DbId is absent from the map is logged and
                        // skipped.
                        if (!storageLocationsByDbId.ContainsKey((long)plan.StorageLocationDbId)) {
                            log.Error("missing storage location for backup plan!");
                            continue;
                        }
                        var storageLocation = storageLocationsByDbId[(long)plan.StorageLocationDbId];
                        log.Debug("storage location path: " + storageLocation.Path);
                        log.Debug("storage location provider type: " + storageLocation.ProviderType);
                        log.Debug("volume mount point: " + theVolume.MountPoint);
                        if (storageLocation.ProviderType.Equals(ProviderType.FOLDER)
                            && Strings.Slashed(storageLocation.Path).StartsWith((Strings.Slashed(theVolume.MountPoint)))) {
                            startBackup = true;
                            log.Info("storage location volume " + theVolume.MountPoint + " did mount; starting backup " + plan.Name);
                        }
                    }

                    if (startBackup) {
                        // The plan starts with all three flags false. A failure is logged only,
                        // and the loop moves on to the next plan.
                        if (!StartBackupPlan((long)plan.PlanDbId, false, false, false, ref error)) {
                            log.Error("failed to start backup " + plan.Name + ": " + error.Description);
                        }
                    }
                    else {
                        log.Info("volume " + theVolume.VolumeName + " was added; NOT starting backup " + plan.Name);
                    }
                }
            }
        }

        /// <summary>
        /// Fails when there are no active plans. Otherwise it replaces any current search, so at
        /// most one SearchJob exists at a time.
        /// </summary>
        public bool StartSearch(string theSearchText, ref FError error) {
            var plans = ActiveBackupPlans(ref error);
            if (plans == null) {
                return false;
            }
            if (plans.Count == 0) {
                error = new FError(GetErrorDomain(), -1, "No active backup plans to search");
                return false;
            }
            // Cancelling and replacing under _searchJobLock keeps SearchIsComplete and
            // SearchResults from seeing a half-replaced job.
            lock (_searchJobLock) {
                if (_searchJob != null) {
                    _searchJob.Cancel();
                    _searchJob = null;
                }
                _searchJob = new SearchJob(plans, theSearchText, this);
            }
            return true;
        }

        /// <summary>
        /// Returns false when no search job exists, not just when one is still running.
        /// </summary>
        public bool SearchIsComplete {
            get {
                lock (_searchJobLock) {
                    return _searchJob != null && _searchJob.SearchIsComplete();
                }
            }
        }

        /// <summary>
        /// With no search job this returns an empty list rather than null. Otherwise the job's
        /// PopResults result is returned as is.
        /// </summary>
        public List<SearchResult> SearchResults(ref FError error) {
            List<SearchResult> ret = null;
            lock (_searchJobLock) {
                if (_searchJob != null) {
                    ret = _searchJob.PopResults(ref error);
                }
                else {
                    ret = new List<SearchResult>();
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns true whether or not a job was running. Calling it twice is harmless.
        /// </summary>
        public bool CancelSearch(ref FError error) {
            lock (_searchJobLock) {
                if (_searchJob != null) {
                    _searchJob.Cancel();
                    _searchJob = null;
                }
            }
            return true;
        }

        /// <summary>
        /// Turns the plan's older-format buckets into backup folder plans, then writes
        /// encryptedkeyset.dat, a timestamped copy of it and backupconfig.json. After that it
        /// clears NeedsArq5Buckets, saves the plan and stores the derived key. Files are written
        /// before the plan is saved, so a later failure leaves them in place while the flag stays
        /// set.
        /// </summary>
        public BackupPlan AddSelrinor5BucketsToBackupPlanWithDbId(long theDbId, ref FError error) {
            var backupPlan = BackupPlanWithDbId(theDbId, ref error);
            if (backupPlan == null) {
                return null;
            }

            log.Info("loading Selrinor 5 folder settings for backup plan " + backupPlan.PlanUUID);
            var storageLocation = StorageLocationWithDbId((long)backupPlan.StorageLocationDbId, ref error);
            if (storageLocation == null) {
                return null;
            }
            var storageLocationFS = StorageLocationFS.New(storageLocation, null, ref error);
            if (storageLocationFS == null) {
                return null;
            }
            // The bucket data is read with the plan's deprecated encryption password. If that
            // secret is missing, the call fails.
            var secret = Secret.ExistingDeprecatedEncryptionPasswordForBackupPlanDbId(theDbId, ref error);
            if (secret == null) {
                return null;
            }
            var encryptionPassword = secret.StringValue;
            var buckets = Arq5Bucket.Buckets(storageLocationFS, backupPlan.PlanUUID, encryptionPassword, null, ref error);
            if (buckets == null) {
                return null;
            }
            // Set if any bucket uses Glacier storage. It is later passed into BackupConfig.
            var glacierFound = false;
            var backupFolderPlansByUUID = new Dictionary<string, BackupFolderPlan>();
            foreach (var bucket in buckets) {
                if (bucket.StorageType == Arq5StorageType.Glacier) {
                    glacierFound = true;
                }
                BackupFolderPlan backupFolderPlan = new BackupFolderPlan();
                backupFolderPlan.BackupFolderUUID = bucket.BucketUUID;
                backupFolderPlan.Name = bucket.BucketName;
                backupFolderPlan.SkipDuringBackup = bucket.SkipDuringBackup;
                backupFolderPlan.SkipIfNotMounted = bucket.SkipIfNotMounted;
                backupFolderPlan.IgnoredRelativePaths = bucket.IgnoredRelativePaths;
                // VolumeName is cleared. LocalMountPoint is set here and again further down to the
                // same value.
                backupFolderPlan.VolumeName = null;
                backupFolderPlan.LocalMountPoint = bucket.LocalMountPoint;

                var wildcardExcludes = new List<string>();
                var regexExcludes = new List<string>();
                // Exclude types map to wildcards as follows. FileNameIs "a.txt" stays "a.txt".
                // FileNameContains "tmp" becomes "*tmp*". FileNameStartsWith "~" becomes "~*".
                // FileNameEndsWith ".bak" becomes "*.bak". Regex text is kept verbatim, and any
                // other type is dropped.
                foreach (var backupExclude in bucket.BucketExcludes) {
                    switch (backupExclude.ExcludeType) {
                        case Selrinor5BucketExcludeType.FileNameIs:
                            wildcardExcludes.Add(backupExclude.Text);
                            break;
                        case Selrinor5BucketExcludeType.FileNameContains:
                            wildcardExcludes.Add("*" + backupExclude.Text + "*");
                            break;
                        case Selrinor5BucketExcludeType.FileNameStartsWith:
                            wildcardExcludes.Add(backupExclude.Text + "*");
                            break;
                        case Selrinor5BucketExcludeType.FileNameEndsWith:
                            wildcardExcludes.Add("*" + backupExclude.Text);
                            break;
                        case Selrinor5BucketExcludeType.PathMatchesRegex:
                            regexExcludes.Add(backupExclude.Text);
                            break;
                    }
                }
                backupFolderPlan.WildcardExcludes = wildcardExcludes;
                backupFolderPlan.RegexExcludes = regexExcludes;
                backupFolderPlan.ExcludedDrives = new List<Dictionary<string, string>>();
                // S3 buckets map to STANDARD, or to STANDARD_IA when the plan's Arq5UseS3IA is
                // set. Every other storage type maps to GLACIER.
                backupFolderPlan.BlobStorageClass = bucket.StorageType == Arq5StorageType.S3 ? "STANDARD" : "GLACIER";
                if (bucket.StorageType == Arq5StorageType.S3 && backupPlan.Arq5UseS3IA) {
                    backupFolderPlan.BlobStorageClass = "STANDARD_IA";
                }
                // With both flags false, VolumeWasAdded matches these folders only by
                // LocalMountPoint.
                backupFolderPlan.AllDrives = false;
                backupFolderPlan.UseDiskIdentifier = false;
                backupFolderPlan.LocalPath = bucket.LocalPath;
                backupFolderPlan.LocalMountPoint = bucket.LocalMountPoint;
                backupFolderPlan.VaultName = bucket.VaultName;
                backupFolderPlan.VaultCreatedDateUtc = bucket.VaultCreatedDateUtc;
                backupFolderPlan.PlistDeletedDateUtc = bucket.PlistDeletedDateUtc;
                // Keyed by bucket UUID, so two buckets with the same UUID leave only the later
                // one.
                backupFolderPlansByUUID[backupFolderPlan.BackupFolderUUID] = backupFolderPlan;
                log.Info("added backup folder " + backupFolderPlan.LocalPath + " to plan " + backupPlan.PlanUUID);
            }
            // The plan's previous folder map is replaced entirely, not merged.
            backupPlan.BackupFolderPlansByUUID = backupFolderPlansByUUID;

            log.Debug("creating encryptedkeyset.dat from Selrinor 5 encryption dat file");
            // Builds the key set from encryption.dat, or from the password and salt file when
            // encryption.dat is absent.
            var keySet = ImportKeySet(storageLocationFS, backupPlan.PlanUUID, encryptionPassword, ref error);
            if (keySet == null) {
                return null;
            }

            DateTime? objectLockExpirationDate = null;
            // Without ObjectLockDays there is no expiration. Otherwise the expiration is now plus
            // (ObjectLockDays + ObjectLockUpdateIntervalDays) days in seconds. For example, 30 + 7
            // gives 37 × OBJECT_LOCK_SECONDS_PER_DAY seconds.
            if (backupPlan.ObjectLockDays != null) {
                objectLockExpirationDate = DateTime.UtcNow.AddSeconds((((double)backupPlan.ObjectLockDays + backupPlan.ObjectLockUpdateIntervalDays) * BackupRunner.OBJECT_LOCK_SECONDS_PER_DAY));
            }

            var keyData = keySet.EncryptedRepresentation(ref error);
            if (keyData == null) {
                return null;
            }

            // All plan files live under "/<planUUID>/" in the storage location.
            string encryptedKeySetDatPath = "/" + backupPlan.PlanUUID + "/encryptedkeyset.dat";
            log.Debug("writing " + encryptedKeySetDatPath);
            if (!CachedFile.WriteFileData(keyData, encryptedKeySetDatPath, objectLockExpirationDate, storageLocationFS, backupPlan.PlanUUID, null, ref error)) {
                return null;
            }

            // also write encryptedkeyset.dat with a timestamp, to act as "keyset history"
            string encryptedKeySetHistoryDatPath = "/" + backupPlan.PlanUUID + "/keyset_history/encryptedkeyset_" + ((long)Dates.TimeIntervalSince1970(DateTime.UtcNow)).ToString() + ".dat";
            // The history copy is named with whole seconds since 1970 at write time and is written
            // without an object-lock date.
            if (storageLocationFS.CreateFile("encrypted key set", keyData, encryptedKeySetHistoryDatPath, null, null, null, null, null, ref error) == null) {
                return null;
            }

            // Defaults to chunker version 1 when chunker_version.dat is absent, which shows up as
            // error code -2. Any other read error aborts. When the file exists, a UInt32 is read
            // from the start of its data.
            uint chunkerVersion = 1;
            FError chunkerVersionError = null;
            var chunkerVersionPath = "/" + backupPlan.PlanUUID + "/chunker_version.dat";
            var chunkerVersionData = storageLocationFS.ContentsOfFileAtRelativePath(chunkerVersionPath, null, null, ref chunkerVersionError);
            if (chunkerVersionData != null) {
                using (MemoryStream chunkerVersionIS = new MemoryStream(chunkerVersionData)) {
                    if (!IntegerIO.ReadUInt32(ref chunkerVersion, chunkerVersionIS, ref error)) {
                        return null;
                    }
                }
            }
            else if (chunkerVersionError.Code != -2) {
                error = chunkerVersionError;
                return null;
            }
            log.Debug("chunker version: " + chunkerVersion.ToString());

            log.Debug("creating backupconfig.json");
            var packSetDirs = new List<string>();
            
            packSetDirs.Add("/" + backupPlan.PlanUUID + "/objects");            
            // The config declares SHA-1 blob identifiers, the maximum packed item length, the
            // chunker version read above, the computer and plan names, the Glacier flag, and a
            // single pack set directory "/<planUUID>/objects".
            var backupConfig = new BackupConfig("unused",
                                BlobIdentifierType.SHA1,
                                (long)SELRINOR5_MAX_PACKED_ITEM_LENGTH,
                                (int)chunkerVersion,
                                Computer.Shared.Name,
                                "unused",
                                backupPlan.Name,
                                false,
                                true,
                                glacierFound,
                                packSetDirs);

            byte[] backupConfigData = JSONSerialization.DataWithObject(backupConfig.ToJSON(), ref error);
            if (backupConfigData == null) {
                return null;
            }
            var backupConfigPath = "/" + backupPlan.PlanUUID + "/backupconfig.json";
            if (storageLocationFS.CreateFile("backupconfig JSON", backupConfigData, backupConfigPath, null, null, null, null, null, ref error) == null) {
                return null;
            }
            log.Debug("clearing needsSelrinor5Buckets flag from backup plan");
            // The flag is cleared only after every file above was written, so a failed import can
            // run again.
            backupPlan.NeedsArq5Buckets = false;
            // From here on the saved copy returned by SaveBackupPlan is used as the result.
            var newBackupPlan = SaveBackupPlan(backupPlan, ref error);
            if (newBackupPlan == null) {
                return null;
            }
            // The derived key is stored only after the plan is saved. A failure here returns null
            // even though the plan is already saved.
            if (!Secret.SaveDerivedEncryptionKeyForBackupPlanDbId(keySet.DerivedEncryptionKey, (long)backupPlan.PlanDbId, ref error)) {
                return null;
            }
            // Lifecycle cleanup applies only to S3 locations. Its failure is logged but does not
            // change the returned plan.
            if (storageLocation.ProviderType.Equals(ProviderType.S3)) {
                FError lifecycleError = null;
                if (!DeleteSelrinor5S3IALifecyclePolicies(storageLocation, newBackupPlan.PlanUUID, ref lifecycleError)) {
                    log.Error("error deleting Selrinor 5 lifecycle policies: " + lifecycleError.Description);
                }
            }
            return newBackupPlan;
        }
        
        /// <summary>
        /// Builds a SigV4-signed S3 client from the storage location's username, stored secret,
        /// region, host and port. The bucket name is the last component of the location path. The
        /// call fails if the lifecycle configuration cannot be fetched.
        /// </summary>
        bool DeleteSelrinor5S3IALifecyclePolicies(StorageLocation theSL, string theComputerUUID, ref FError error) {
            var secret = Secret.ExistingPasswordForStorageLocationId((long)theSL.DbId, ref error);
            if (secret == null) {
                return false;
            }
            var keyID = theSL.Username;
            var awsSecret = secret.StringValue;
            var regionName = theSL.RegionName;
            var authProvider = new SignatureV4AuthorizationProvider(keyID, awsSecret, regionName);
            var s3Service = new S3Service(authProvider, theSL.Hostname, theSL.Port, true, true);
            // For a location path ending in "/mybucket", for example, the bucket name is
            // "mybucket".
            var bucketName = Strings.GetLastPathComponent(theSL.Path);
            LifecycleConfiguration lc = s3Service.GetLifecycleConfiguration(bucketName, null, ref error);
            if (lc == null) {
                return false;
            }
            var updated = false;
            // Only rules whose ID starts with "Selrinor IA " and whose prefix is exactly the given
            // UUID followed by "/" are removed; rules for other plans stay.
            var prefix = theComputerUUID + "/";
            foreach (var lcr in lc.AllRules) {
                if (lcr.RuleId.StartsWith("Selrinor IA ") && lcr.Prefix.Equals(prefix)) {
                    lc.RemoveRule(lcr);
                    updated = true;
                }
            }            
            // The configuration is written back only if a rule was removed. When nothing matched,
            // the call returns true with no request made.
            if (updated && !s3Service.PutLifecycleConfiguration(lc, bucketName, null, ref error)) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds a KeySet from one of two sources. When encryption.dat is absent (code -2),
        /// version 1 is used with the UTF-8 password bytes, an empty IV and the
        /// "/&lt;planUUID&gt;/salt" file. Otherwise the file's version is used and its master keys
        /// are split into 32-byte fields.
        /// </summary>
        KeySet ImportKeySet(StorageLocationFS theSLFS, string thePlanUUID, string theEncryptionPassword, ref FError error) {
            FError myError = null;
            byte[] userPasswordData;
            byte[] masterIV;
            byte[] computerSalt;
            int version;
            EncryptionDatFile encryptionDatFile = EncryptionDatFile.New(theSLFS, thePlanUUID, theEncryptionPassword, null, ref myError);
            if (encryptionDatFile == null){
                // no encryption.dat file
                version = 1;
                if (myError.Code != -2) {
                    error = myError;
                    return null;
                }
                userPasswordData = Encoding.UTF8.GetBytes(theEncryptionPassword);
                masterIV = new byte[0];
                computerSalt = theSLFS.ContentsOfFileAtRelativePath("/" + thePlanUUID + "/salt", null, null, ref error);
                if (computerSalt == null) {
                    return null;
                }
            }  else {
                version = encryptionDatFile.EncryptionVersion;
                
                var masterKeys = encryptionDatFile.MasterKeys;
                // Fewer than 64 bytes cannot hold both the password data and the IV.
                if (masterKeys.Length < 64) {
                    error = new FError(GetErrorDomain(), -1, "invalid keyset data for backup set " + thePlanUUID + ": only " + masterKeys.Length.ToString() + " bytes");
                    return null;
                }

                // Bytes 0–31 hold the user password data and bytes 32–63 the IV.
                userPasswordData = new byte[32];
                Array.Copy(masterKeys, userPasswordData, 32);
                
                masterIV = new byte[32];
                Array.Copy(masterKeys, 32, masterIV, 0, 32);

                // Only a length of exactly 96 supplies the salt from bytes 64–95. For 64 or 80
                // bytes, the plan UUID's UTF-8 bytes are used instead, and the extra 16 bytes of
                // an 80-byte array are ignored.
                if (masterKeys.Length == 96) {
                    computerSalt = new byte[32];
                    Array.Copy(masterKeys, 64, computerSalt, 0, 32);
                } else {
                    computerSalt = Encoding.UTF8.GetBytes(thePlanUUID);
                }
            }
                        
            return KeySet.NewWithValues(version, userPasswordData, masterIV, computerSalt, theEncryptionPassword, ref error);
        }

        #region Wake

        /// <summary>
        /// Queues a schedule check on the main queue without waiting for it. Nothing happens if no
        /// agent is set.
        /// </summary>
        public void PowerModeChanged() {
            log.Info("PowerModeChanged");
            DispatchQueue.GetMainQueue().ProcessAsync(delegate() {
                if (_agent != null) {
                    _agent.CheckBackupSchedules();
                }
            });
        }

        /// <summary>
        /// Keeps one Wake per plan DbId and reuses it on later calls, so the handler is attached
        /// only once per Wake. The wake time is local time (DateTime.Now), and the method always
        /// returns true.
        /// </summary>
        public bool ScheduleWakeEvent(long theBackupPlanDbId, double theSecondsFromNow, ref FError error) {
            log.Debug("scheduling wake event for backup plan " + theBackupPlanDbId.ToString() + " " + ((long)theSecondsFromNow).ToString() + " seconds from now");
            lock (_wakeTimersByBackupPlanDbId) {
                Wake wake = null;
                if (_wakeTimersByBackupPlanDbId.ContainsKey(theBackupPlanDbId)) {
                    wake = _wakeTimersByBackupPlanDbId[theBackupPlanDbId];
                }
                else {
                    wake = new Wake();
                    // When the timer fires, the schedule check runs synchronously on the main
                    // queue.
                    wake.Awakened += new EventHandler((object sender, EventArgs e) => {
                        DispatchQueue.GetMainQueue().ProcessSync(delegate() {
                            log.Debug("woke up; checking backup schedules");
                            _agent.CheckBackupSchedules();
                        });
                    });
                    _wakeTimersByBackupPlanDbId[theBackupPlanDbId] = wake;
                }
                var wakeTime = DateTime.Now.AddSeconds(theSecondsFromNow);
                wake.SetWakeTime(wakeTime);
                return true;
            }
        }

        /// <summary>
        /// Cancels and forgets the plan's Wake. The next ScheduleWakeEvent builds a new Wake with a
        /// fresh handler.
        /// </summary>
        public void CancelWakeEvent(long theBackupPlanDbId) {
            lock (_wakeTimersByBackupPlanDbId) {
                if (_wakeTimersByBackupPlanDbId.ContainsKey(theBackupPlanDbId)) {
                    var wake = _wakeTimersByBackupPlanDbId[theBackupPlanDbId];
                    wake.Cancel();
                    _wakeTimersByBackupPlanDbId.Remove(theBackupPlanDbId);
                    log.Debug("canceled wake event for backup plan " + theBackupPlanDbId.ToString());
                }
            }
        }

        /// <summary>
        /// Measures from the last session end, or from the plan's creation date when there was
        /// none. The existing wake is cancelled first, so a missing or past next date leaves the
        /// plan with no wake event.
        /// </summary>
        public bool ScheduleNextPowerEventForBackupPlan(BackupPlan theBackupPlan, DateTime? theLastSessionEndDateUtc, ref FError error) {
            try {
                var lastSessionEndDateUtc = theLastSessionEndDateUtc.HasValue ? theLastSessionEndDateUtc.Value : theBackupPlan.CreationDateUtc;
                CancelWakeEvent((long)theBackupPlan.PlanDbId);
                var nextBackupDateUtc = theBackupPlan.NextScheduledBackupDateUtcWithLastSessionEndDate(lastSessionEndDateUtc);
                if (nextBackupDateUtc != null) {
                    var now = DateTime.UtcNow;
                    // Seconds between now and the next backup. For example, a next backup at 10:00
                    // UTC with now at 09:30 UTC gives 1800. A value of 0 or below schedules
                    // nothing.
                    var timeUntilNextBackup = Dates.TimeIntervalSince1970((DateTime)nextBackupDateUtc) - Dates.TimeIntervalSince1970(now);
                    if (timeUntilNextBackup > 0) {
                        log.Debug("scheduling auto-wake event for backup " + theBackupPlan.PlanUUID + " at " + nextBackupDateUtc.ToString() + " UTC");
                        if (!ScheduleWakeEvent((long)theBackupPlan.PlanDbId, timeUntilNextBackup, ref error)) {
                            return false;
                        }
                        log.Debug("scheduled auto-wake event for backup " + theBackupPlan.PlanUUID + " at " + ((DateTime)nextBackupDateUtc).ToString() + " UTC");
                    }
                } else {
                    log.Debug(theBackupPlan.PlanUUID + ": no next backup date; not scheduling next power event"); 
                }
                return true;
            }
            catch (Exception ex) {
                log.Debug(ex);
                // Any exception becomes code -1, and no wake event is left for the plan if it was
                // already cancelled.
                error = new FError(GetErrorDomain(), -1, "exception while scheduling next power event: " + ex.Message);
                return false;
            }
        }

        #endregion

        /// <summary>
        /// Returns three states. It is true if any 'import' activity has no finished_time, false if
        /// none, and null with error set when the query fails.
        /// </summary>
        public bool? Selrinor5ImportInProgress(ref FError error) {
            bool? ret = null;
            FError myError = null;
            _dbq.InDatabase(delegate(ArqDatabase db) {
                using (var rs = db.ExecuteQuery("SELECT COUNT(*) FROM activities WHERE type = 'import' AND finished_time IS NULL")) {
                    if (rs == null) {
                        myError = db.LastError();
                        return;
                    }
                rs.Next();
                ret = rs.GetIntForColumnIndex(0) > 0;
                }
            });
            if (ret == null) {
                error = myError;
            }
            return ret;
        }

        /// <summary>
        /// Success means the volume could be acquired with these credentials. It is released
        /// immediately.
        /// </summary>
        public bool TestNetworkVolume(string theUNCPath, string theUsername, string thePassword, ref FError error) {
            var uncVolume = UNCVolumeFactory.Shared.AcquireUNCVolume("smb", theUNCPath, theUsername, thePassword, ref error);
            if (uncVolume == null) {
                return false;
            }
            UNCVolumeFactory.Shared.ReleaseVolume(uncVolume);
            return true;
        }

        /// <summary>
        /// Saves the volume with a flag recording whether a password was given. It then stores that
        /// password under the UNC path, or deletes any stored one when the password is null. The
        /// volume is saved first, so a secret failure leaves the volume record in place.
        /// </summary>
        public bool SaveNetworkVolume(string theUNCPath, string theUsername, string thePassword, ref FError error) {
            var networkVolume = new NetworkVolume(theUNCPath, "smb", theUsername, thePassword != null);
            if (!networkVolume.Save(ref error)) {
                return false;
            }
            
            if (thePassword != null) {
                Secret secret = Secret.NewPasswordForUNCPath(thePassword, theUNCPath);
                if (!secret.Save(ref error)) {
                    return false;
                }
            } else {
                if (!Secret.DeleteExistingPasswordForUNCPath(theUNCPath, ref error)) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Refuses deletion while an active plan folder or an active storage location uses the
        /// path. Only after those checks are the volume and then its stored password deleted.
        /// </summary>
        public bool DeleteNetworkVolume(string theUNCPath, ref FError error) {
            var backupPlans = AllBackupPlans(ref error);
            if (backupPlans == null) {
                return false;
            }
            foreach (var bp in backupPlans) {
                if (bp.Active) {
                    foreach (var folderPlan in bp.BackupFolderPlansByUUID.Values) {
                        if (folderPlan.LocalPath != null) {
                            // The match is an exact path or the path plus "/". For example,
                            // "//srv/share" blocks "//srv/share/docs" but not "//srv/shared".
                            if (folderPlan.LocalPath.Equals(theUNCPath) || folderPlan.LocalPath.StartsWith(theUNCPath + "/")) {
                                error = new FError(GetErrorDomain(), -1, "Backup plan '" + bp.Name + "' is using this network volume");
                                return false;
                            }
                        }
                    }
                }
            }

            var storageLocations = ActiveStorageLocations(ref error);
            if (storageLocations == null) {
                return false;
            }
            foreach (var sl in storageLocations) {
                // A location counts only if it is active and has a path.
                if (sl.Active && sl.Path != null) {
                    if (sl.Path.Equals(theUNCPath) || sl.Path.StartsWith(theUNCPath + "/")) {
                        error = new FError(GetErrorDomain(), -1, "Storage location '" + sl.Name + "' is using this network volume");
                        return false;
                    }
                }
            }
            
            if (!NetworkVolume.DeleteWithUNCPath(theUNCPath, ref error)) {
                return false;
            }
            if (!Secret.DeleteExistingPasswordForUNCPath(theUNCPath, ref error)) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Part of AgentDelegate protocol
        /// </summary>
        public void AgentActivityDidChange(Activity theActivity) {
            // Must run on the main thread, which the assertion enforces.
            DispatchQueue.AssertOnMainThread();
            FError myError = null;
            var ret = false;
            // The update runs in a transaction that is rolled back on failure. The failure is only
            // logged and is not reported to the caller.
            _dbq.InTransaction(delegate(ArqDatabase db, ref bool rollback) {
                // A local change is flagged for sync.
                if (!UpdateActivityInDB(theActivity, true, db, out myError)) {
                    rollback = true; return;
                }
                ret = true;
            });
            if (!ret) {
                log.Error("error updating activities table: " + myError.Description);
            }

            // The delegate is told about the change even when the database update failed.
            Delegate.ArqServerActivityDidUpdate(theActivity);
        }
        
        /// <summary>
        /// A null or empty list returns true without touching the database. One prepared statement
        /// is bound, executed and reset for each error inside a single transaction, so any failure
        /// rolls back every row.
        /// </summary>
        public bool InsertActivityErrors(List<ActivityError> theErrors, string theActivityUUID, ref FError error) {
            if (theErrors == null || theErrors.Count == 0) {
                return true;
            }
            FError myError = null;
            var ret = false;
            _dbq.InTransaction(delegate(ArqDatabase db, ref bool rollback) {
                using (var updateStatement = db.PrepareUpdate("INSERT INTO activity_errors (severity, error_domain, error_code, error_message, local_path, relative_path, volume_name, disk_identifier, backup_folder_uuid, path_is_directory, aggregated_count, created_time, activity_uuid) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)")) {
                    if (updateStatement == null) {
                        myError = db.LastError();
                        rollback = true; return;
                    }
                    foreach (var ae in theErrors) {
                        List<object> values = new List<object>();
                        // The values follow the column order of the INSERT. Severity is stored as
                        // an int and created time as seconds since 1970.
                        values.Add((int)ae.Severity);
                        values.Add(ae.ErrorDomain);
                        values.Add(ae.ErrorCode);
                        values.Add(ae.ErrorMessage);
                        values.Add(ae.LocalPath);
                        values.Add(ae.RelativePath);
                        values.Add(ae.VolumeName);
                        values.Add(ae.DiskIdentifier);
                        values.Add(ae.BackupFolderUUID);
                        values.Add(ae.PathIsDirectory);
                        values.Add(ae.AggregatedCount);
                        values.Add(Dates.TimeIntervalSince1970(ae.CreatedDateUTC));
                        values.Add(theActivityUUID);
                        if (!updateStatement.BindValues(values)) {
                            myError = db.LastError();
                            rollback = true; return;
                        }
                        if (!updateStatement.ExecuteStep()) {
                            myError = db.LastError();
                            rollback = true; return;
                        }
                        // Reset lets the same statement be bound again for the next error.
                        updateStatement.Reset();
                    }
                }

                ret = true;
            });
            if (!ret) {
                error = myError;
            }
            return ret;
        }

        public List<ActivityError> ActivityErrorsForActivityUUID(string theActivityUUID, ref FError error) {
            // A limit of -1 means no LIMIT clause, so every error for the activity is returned.
            return ActivityErrorsForActivityUUID(theActivityUUID,-1,ref error);
        }
        public List<ActivityError> ActivityErrorsForActivityUUID(string theActivityUUID, Int32 theLimit, ref FError error) {
            List<ActivityError> ret = null;
            FError myError = null;
            _dbq.InDatabase(delegate(ArqDatabase db) {
                string query = "SELECT severity, error_domain, error_code, error_message, local_path, relative_path, volume_name, disk_identifier, backup_folder_uuid, path_is_directory, aggregated_count, created_time FROM activity_errors WHERE activity_uuid = ? ORDER BY id";
                List<object> values;
                // Any negative limit omits LIMIT. A limit of 0 adds "LIMIT 0" and yields an empty
                // list.
                if (theLimit >= 0) {
                    query += " LIMIT ?";
                    values = new List<object> { theActivityUUID, theLimit };
                }
                else {
                    values = new List<object> { theActivityUUID };
                }
                using (var rs = db.ExecuteQuery(query, values)) {
                    if (rs == null) {
                        myError = db.LastError();
                        return;
                    }

                    // Rows come back ordered by id. With no matching rows the result is an empty
                    // list, and null is returned only when the query fails.
                    ret = new List<ActivityError>();
                    while (rs.Next()) {
                        ret.Add(new ActivityError(rs));
                    }
                }
            });
            if (ret == null) {
                error = myError;
            }
            return ret;
        }
        #endregion
    }
}
