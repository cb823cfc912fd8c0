/*
 * Lists backup sets at a storage location and summarises each one, and starts, stops and controls
 * backup, thinning and restore work through the agent held in _agent. Most work on the agent is
 * handed to the main DispatchQueue with ProcessSync, so the calling thread waits until the main
 * thread has run it. The exceptions are StartBackupPlan when it is already on the main thread,
 * CancelRestoreJob and RestoreInProgress, which call the agent directly. Failures come back as a
 * false or null result, with the cause in the ref FError. Backup set summaries are built from JSON
 * or XML files read through a StorageLocationFS, and an encryption password change rewrites the
 * key set stored there.
 */
using System;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Management;
using Newtonsoft.Json;
using log4net;

namespace Selrinor
{
    public partial class ArqServer : AgentDelegate, FenneDorConfigDelegate
    {
        #region - Backup Summaries

        /// <summary>
        /// Returns a dictionary keyed by backup set directory name, where each value is a summary
        /// dictionary or an error dictionary for that set. A failure on one set's files usually
        /// becomes an error summary for that set and the loop goes on. A failed root listing, or a
        /// file read failing with any error code other than -2, makes the whole method return null
        /// and drops the summaries already gathered.
        /// </summary>
        public Dictionary<string, Object> BackupSummariesByBackupSetUUIDForStorageLocation(StorageLocation theStorageLocation, ref FError error)
        {
            // workaround for server bug where we send lots of requests from here (before dbUUID is registered) causing it to say bad creds
            if (theStorageLocation.ProviderType.Equals("arqpremium") && theStorageLocation.Username == null)
            {
                // An empty dictionary, unlike null, reports no backup sets and no error to the
                // caller.
                return new Dictionary<string, object>(); ;
            }
            
            // Every read below goes through this StorageLocationFS, and the item id cache is
            // cleared before the root listing is made; a failure in either step returns null with
            // error set.
            var sl = StorageLocationFS.New(theStorageLocation, null, ref error);
            if (sl == null)
            {
                return null;
            }
            if (!sl.ClearItemIdCache(ref error))
            {
                return null;
            }

            Dictionary<string, Item> itemsByName = null;
            FError itemsError = null;
            int maxNumTries = 2;
            for (int tryCount = 0; tryCount < maxNumTries; tryCount++)
            {
                itemsByName = sl.ItemsByName("/", null, ref itemsError);
                if (itemsByName != null)
                {
                    break;
                }
                // Only a 401 from a Selrinor Premium location is retried; every other failure, or
                // any failure on another provider, is returned at once. With maxNumTries at 2 the
                // listing is tried at most twice, with a 2 second pause after each 401, so a
                // persistent 401 costs about 4 seconds.
                if (!theStorageLocation.ProviderType.Equals(ProviderType.ARQ_PREMIUM) || itemsError.Code != 401)
                {
                    error = itemsError;
                    return null;
                }

                // workaround for Selrinor Premium server bug till we make the underlying infrastructure change to fix users hitting the bad host....
                log.Debug("401 error indicates Selrinor Premium account hasn't propogated yet; retrying");
                Thread.Sleep(2000);
            }
            // This is reached with a null listing only when every try ended in a 401 from a
            // premium location, so the last 401 error is returned.
            if (itemsByName == null)
            {
                error = itemsError;
                return null;
            }

            // Deleted backup sets are only looked for on the GOOGLE_CLOUD_STORAGE provider with
            // bucket versioning on. A null S3BucketVersioningIsOn counts as off, because the test
            // is for == true.
            bool checkDeletedBackupSets = theStorageLocation.ProviderType.Equals(ProviderType.GOOGLE_CLOUD_STORAGE) && theStorageLocation.S3BucketVersioningIsOn == true;

            Dictionary<string, Object> summariesByUUID = new Dictionary<string, Object>();
            // Only root entries that are directories and whose names pass the pattern below are
            // treated as backup sets; files and other directories are logged and skipped.
            foreach (string itemName in itemsByName.Keys)
            {
                Item item = itemsByName[itemName];
                if (!item.IsDirectory)
                {
                    log.Debug("BackupSummaries: skipping " + itemName);
                    continue;
                }
                // The name must be a UUID laid out as 8-4-4-4-12 hex digits in either case,
                // optionally followed by "-glacier", so a "-glacier" set and the plain set with
                // the same UUID get separate summaries.
                bool matches = Regex.Match(itemName, "^[a-fA-F0-9]{8}-[a-fA-F0-9]{4}-[a-fA-F0-9]{4}-[a-fA-F0-9]{4}-[a-fA-F0-9]{12}(-glacier)?$").Success;
                if (!matches)
                {
                    log.Debug("BackupSummaries: skipping " + itemName);
                    continue;
                }
                log.Debug("BackupSummaries: found backup set " + itemName);

                // The set's key and its file paths come from the item's Name, including any
                // "-glacier" suffix.
                string backupSetUUID = item.Name;
                bool isDeletedBackupSet = false;
                // The contents of the set directory are listed only to write each child to the
                // debug log. A failed listing is logged and does not stop the set from being
                // summarised.
                Dictionary<string, Item> backupSetItem = sl.ItemsByName("/" + backupSetUUID, null, ref error);
                if (backupSetItem == null)
                {
                    log.Error(error.Description);
                }
                else
                {
                    log.Debug("BackupSummaries: " + backupSetUUID + ": found " + backupSetItem.Count + " item(s)");
                    foreach (string childItemName in backupSetItem.Keys)
                    {
                        Item childItem = backupSetItem[childItemName];
                        log.Debug("BackupSummaries: found " + (childItem.IsDirectory ? "dir  " : "file ") + backupSetUUID + "/" + childItemName);
                    }
                }

                // The summary is chosen in this order: a parse-failure message, then a
                // backupconfig.json summary (version 7 or 6), then a computerinfo summary (version
                // 5), and finally an "Incomplete backup set data" error.
                Dictionary<string, Object> summary = null;
                try
                {
                    var backupfoldersRelativePath = "/" + backupSetUUID + "/backupfolders.json";
                    JObject backupfoldersJSONObject = null;
                    // A missing file is accepted only when the read fails with code -2. Any other
                    // code makes the whole method return null, not just this set.
                    byte[] backupfoldersData = sl.ContentsOfFileAtRelativePath(backupfoldersRelativePath, null, null, ref itemsError);
                    if (backupfoldersData == null)
                    {
                        if (itemsError.Code != -2)
                        {
                            error = itemsError;
                            return null;
                        }
                    }
                    else
                    {
                        log.Debug("BackupSummaries: " + backupSetUUID + ": found backupfolders.json");
                        // When backupfolders.json does not parse, the set gets a version "7"
                        // summary carrying the parse message. Because every later step needs
                        // summary to still be null, that message becomes the final summary even if
                        // backupconfig.json is fine.
                        backupfoldersJSONObject = JSONSerialization.JObjectWithData(backupfoldersData, ref itemsError);
                        if (backupfoldersJSONObject == null)
                        {
                            log.Debug("failed to load backupfolders.json: " + itemsError.Description);
                            string desc = itemsError != null ? itemsError.Description : "Unknwon error";
                            summary = new Dictionary<string, Object>()
                            {
                                { "backupSetVersion", "7" },
                                { "message", desc}
                            };
                        }
                    }

                    var backupconfigRelativePath = "/" + backupSetUUID + "/backupconfig.json";
                    JObject backupconfigJSONObject = null;
                    // If both files fail to parse, this message replaces the one from
                    // backupfolders.json, since summary is simply reassigned.
                    byte[] backupconfigData = sl.ContentsOfFileAtRelativePath(backupconfigRelativePath, null, null, ref itemsError);
                    if (backupconfigData == null)
                    {
                        if (itemsError.Code != -2)
                        {
                            error = itemsError;
                            return null;
                        }
                    }
                    else
                    {
                        log.Debug("BackupSummaries: " + backupSetUUID + ": found backupconfig.json");
                        backupconfigJSONObject = JSONSerialization.JObjectWithData(backupconfigData, ref error);
                        if (backupconfigJSONObject == null)
                        {
                            log.Debug("failed to load backupconfig.json: " + error.Description);
                            string desc = error != null ? error.Description : "Unknwon error";
                            summary = new Dictionary<string, Object>()
                            {
                                { "backupSetVersion", "7" },
                                { "message", desc}
                            };
                        }
                    }

                    // The deleted-file fallback runs only when neither file gave a parsed object
                    // and no parse-failure summary was set. So a file that exists but does not
                    // parse is never replaced by an older generation.
                    if (backupconfigJSONObject == null && backupfoldersJSONObject == null && summary == null && checkDeletedBackupSets)
                    {
                        FError innerErr = null;
                        // Errors from the deleted-items listing and from the generation reads stay
                        // in local error variables. When they fail, the set just falls through to
                        // the computerinfo step.
                        Dictionary<string, Item> deletedInnerItemsByName = sl.ItemsByNameIncludingDeleted("/" + backupSetUUID, true, null, ref innerErr);
                        if (deletedInnerItemsByName != null)
                        {
                            if (deletedInnerItemsByName.ContainsKey("backupconfig.json"))
                            {
                                Item deletedInnerItem = deletedInnerItemsByName["backupconfig.json"];
                                if (deletedInnerItem.IsDeleted && deletedInnerItem.VersionIds != null && deletedInnerItem.VersionIds.Length > 0)
                                {
                                    // VersionIds holds space-separated version ids and the last
                                    // one is fetched; for "101 205 318" the generation read is
                                    // "318".
                                    string[] innerVersionIds = deletedInnerItem.VersionIds.Split(' ');
                                    string generationVersionId = innerVersionIds[innerVersionIds.Length - 1];
                                    FError backupconfigError = null;
                                    var deletedBackupconfigData = sl.ContentsOfFileAtRelativePathWithGeneration("/" + backupSetUUID + "/backupconfig.json", generationVersionId, null, null, ref backupconfigError);
                                    if (deletedBackupconfigData != null)
                                    {
                                        backupconfigJSONObject = JSONSerialization.JObjectWithData(deletedBackupconfigData, ref backupconfigError);
                                        if (backupconfigJSONObject != null)
                                        {
                                            isDeletedBackupSet = true;
                                        }
                                    }
                                }
                            }

                            // backupfolders.json is recovered the same way. Recovering either file
                            // marks the set as deleted, but only a recovered backupconfig.json can
                            // turn it into a JSON summary.
                            if (deletedInnerItemsByName.ContainsKey("backupfolders.json"))
                            {
                                Item deletedInnerItem = deletedInnerItemsByName["backupfolders.json"];
                                if (deletedInnerItem.IsDeleted && deletedInnerItem.VersionIds != null && deletedInnerItem.VersionIds.Length > 0)
                                {
                                    string[] innerVersionIds = deletedInnerItem.VersionIds.Split(' ');
                                    string generationVersionId = innerVersionIds[innerVersionIds.Length - 1];
                                    FError backupfoldersError = null;
                                    var deletedBackupfoldersData = sl.ContentsOfFileAtRelativePathWithGeneration("/" + backupSetUUID + "/backupfolders.json", generationVersionId, null, null, ref backupfoldersError);
                                    if (deletedBackupfoldersData != null)
                                    {
                                        backupfoldersJSONObject = JSONSerialization.JObjectWithData(deletedBackupfoldersData, ref backupfoldersError);
                                        if (backupfoldersJSONObject != null)
                                        {
                                            isDeletedBackupSet = true;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // The summary starts as a copy of the backupconfig.json fields, and
                    // backupSetVersion is added on top. It is "7" when backupfolders.json also
                    // parsed, for example a set holding both files, and "6" when only
                    // backupconfig.json did.
                    if (summary == null && backupconfigJSONObject != null)
                    {
                        summary = backupconfigJSONObject.ToObject<Dictionary<string, object>>();
                        summary["backupSetVersion"] = backupfoldersJSONObject != null ? "7" : "6";
                        // isDeletedBackupSet is added only when one of the files came from a
                        // deleted generation; in every other case the key is absent rather than
                        // false.
                        if (isDeletedBackupSet)
                        {
                            summary["isDeletedBackupSet"] = true;
                        }
                    }

                    // Reached when no JSON-based or parse-failure summary exists, which includes
                    // the case where backupfolders.json parsed but backupconfig.json is absent.
                    if (summary == null)
                    {
                        var computerinfoRelativePath = "/" + backupSetUUID + "/computerinfo";
                        byte[] data = sl.ContentsOfFileAtRelativePath(computerinfoRelativePath, null, null, ref itemsError);
                        if (data != null)
                        {
                            log.Debug("BackupSummaries: " + backupSetUUID + ": found computerinfo");
                            // computerinfo is parsed as XML into a DictNode. A parse failure gives
                            // an error summary without a backupSetVersion key, unlike the
                            // read-error case below.
                            DictNode dict = DictNode.DictNodeWithXMLData(data, ref itemsError);
                            if (dict == null)
                            {
                                log.Error("failed to parse " + computerinfoRelativePath + ": " + itemsError.Description);
                                string desc = itemsError.Description;
                                if (desc == null)
                                {
                                    desc = "Unknown error";
                                }
                                summary = new Dictionary<string, Object>()
                            {
                                {"error", new Dictionary<string, string>() { { "message", desc }} },
                            };
                            }
                            else
                            {
                                // A key missing from computerinfo is reported as "unknown" rather
                                // than left out, so a version "5" summary always has both userName
                                // and computerName.
                                string username = "unknown";
                                if (dict.ContainsKey("userName"))
                                {
                                    username = dict.StringNodeForKey("userName").StringValue();
                                }
                                string computerName = "unknown";
                                if (dict.ContainsKey("computerName"))
                                {
                                    computerName = dict.StringNodeForKey("computerName").StringValue();
                                }
                                summary = new Dictionary<string, Object>()
                                {
                                    { "backupSetVersion", "5" },
                                    { "userName", username },
                                    { "computerName", computerName },
                                };
                            }
                        }
                        else if (itemsError.Code != -2)
                        {
                            // A read failure other than -2 becomes a version "5" error summary. A
                            // -2 failure leaves summary null, so the set is reported as incomplete
                            // below.
                            log.Debug("BackupSummaries: " + backupSetUUID + ": error reading computerinfo: " + itemsError.Description);
                            string desc = itemsError.Description;
                            if (desc == null)
                            {
                                desc = "Unknown error";
                            }
                            summary = new Dictionary<string, Object>
                        {
                            { "backupSetVersion", "5" },
                            { "error", new Dictionary<string, string>() { { "message", desc } }},
                        };
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception while reading or parsing one set's files becomes an error
                    // summary for that set only, and the loop moves on to the next directory.
                    log.Debug("BackupSummaries: " + backupSetUUID + " exception: " + ((ex == null) ? null : ex.ToString()));
                    summary = new Dictionary<string, Object>()
                    {
                        {"error", new Dictionary<string, string>() { { "message", ex.Message }} },
                    };
                }
                if (summary == null)
                {
                    // Every matching directory ends up in the result, even one with none of the
                    // recognised files, so callers can show it with an error message.
                    log.Debug("BackupSummaries: " + backupSetUUID + " unknown backup set format");
                    Dictionary<string, string> innerMessage = new Dictionary<string, string>();
                    innerMessage["message"] = "Incomplete backup set data";
                    summary = new Dictionary<string, Object>();
                    summary["error"] = innerMessage;
                }
                if (summary != null)
                {
                    summariesByUUID.Add(backupSetUUID, summary);
                }
            }
            // If no root entry matched, the result is an empty dictionary rather than null.
            log.Debug("BackupSummaries: returning " + summariesByUUID.Count + " summaries");
            return summariesByUUID;
        }
        #endregion - Backup Summaries

        #region - Backup Jobs
        /// <summary>
        /// Returns false only when no plan has the given id. Otherwise it returns true after the
        /// agent has been told to run the plan; whether the run later succeeds is not reflected in
        /// the result.
        /// </summary>
        public bool StartBackupPlan(long theDbId, bool theValidate, bool theApplyRetentionRules, bool theCleanupOnly, ref FError error)
        {
            var currentPlan = this.BackupPlanWithDbId(theDbId, ref error);
            if (currentPlan == null)
            {
                return false;
            }
            // Runs the agent call directly when already on the main queue's thread, and otherwise
            // waits while the main queue runs it, so the agent is always reached from that thread.
            if (!Thread.CurrentThread.Equals(DispatchQueue.GetMainQueue().Thread))
            {
                DispatchQueue.GetMainQueue().ProcessSync(() =>
                {
                    this._agent.RunBackupPlan(currentPlan, theValidate, theApplyRetentionRules, theCleanupOnly, false);
                });
            }
            else
            {
                this._agent.RunBackupPlan(currentPlan, theValidate, theApplyRetentionRules, theCleanupOnly, false);
            }
            return true;
        }

        /// <summary>
        /// Dispatches the stop synchronously without checking which thread it is on, and returns
        /// true once the agent has been called.
        /// </summary>
        public bool StopBackupPlan(long theDbId, ref FError error)
        {
            var currentPlan = this.BackupPlanWithDbId(theDbId, ref error);
            if (currentPlan == null)
            {
                return false;
            }
            DispatchQueue.GetMainQueue().ProcessSync(() =>
            {
                this._agent.StopBackup(currentPlan);
            });
            return true;
        }
        /// <summary>
        /// Clears the plan's local cache and then records "clearCache" as the pending database
        /// rebuild reason for the plan. If the clear fails, no rebuild reason is recorded and false
        /// is returned.
        /// </summary>
        public bool ClearCacheForBackupPlanWithDbId(long theDbId, ref FError error)
        {
            var plan = this.BackupPlanWithDbId(theDbId, ref error);
            if (plan == null)
            {
                return false;
            }
            if (!ClearCacheForBackupPlan(plan, ref error))
            {
                return false;
            }
            PlanLasts.SetPendingDBRebuildReason("clearCache", theDbId);
            return true;
        }

        public bool CreateTestBackupRecordsForBackupPlanWithDbId(long theDbId, ref FError error) // for testing only
        {
            var plan = this.BackupPlanWithDbId(theDbId, ref error);
            if (plan == null)
            {
                return false;
            }
            // Value throws if the plan has no StorageLocationDbId; nothing here catches it.
            var sl = this.StorageLocationWithDbId(plan.StorageLocationDbId.Value, ref error);
            if (sl == null)
            {
                return false;
            }
            TestBackupRecordCreator backupRecordCreator = new TestBackupRecordCreator(plan, sl);
            if (!backupRecordCreator.CreateTestBackupRecords(ref error))
            {
                return false;
            }
            return true;
        }
        #endregion - Backup Jobs

        #region - Thin Backup Records
        /// <summary>
        /// Records a start activity and then thins backup records on a new thread. A true result
        /// means only that the activity was inserted and the thread started, not that thinning
        /// succeeded.
        /// </summary>
        public bool ThinBackupRecords(long theBackupPlanDbId, long theDays, ref FError error)
        {
            var plan = this.BackupPlanWithDbId(theBackupPlanDbId, ref error);
            if (plan == null)
            {
                return false;
            }
            DateTime date = DateTime.UtcNow;
            String activityUUID = Strings.StringWithRandomUUID();
            // The start activity and every finished activity share activityUUID and this logger,
            // so all of the thread's passes write to one activity log.
            ActivityLogger activityLogger = ActivityLogger.NewBackupLogger(plan.PlanUUID, date, activityUUID);
            Activity startActivity = new Activity(date, date, Activity.CURRENT_DATA_VERSION, activityUUID, "backup", "backup", "Initializing",
                0L, 0L, null, null, 0, 0, null, null, null, false, null,
                plan.PlanUUID, plan.PlanDbId.Value, plan.StorageLocationDbId.Value, activityLogger.LocalLogPath, activityLogger.RemoteLogDir, 0, null, null, null, null, null);
            // If the start activity cannot be inserted, false is returned and no thread is
            // started.
            if (!this.InsertActivity(startActivity, ref error))
            {
                return false;
            }
            Thread t = new Thread(() =>
            {
                // The loop makes theDays * 24 thinning passes; for theDays 2 that is 48 passes,
                // one after another on the same thread. A theDays of zero or less makes no passes,
                // and in that case no finished activity is ever reported.
                long hours = theDays * 24;
                for (long i = 0; i < hours; i++)
                {
                    BackupRecordThinnerInitializer thinnerInitializer = new BackupRecordThinnerInitializer();
                    FError myError = null;
                    // A new thinner is created for each pass from the same plan, start activity
                    // and logger. A failure to create it, or a failed thinning run, is written to
                    // both logs and does not stop later passes.
                    BackupRecordThinner thinner = thinnerInitializer.CreateBackupRecordThinner(plan, this, startActivity, activityLogger, ref myError);
                    bool succeeded = false;
                    if (thinner == null)
                    {
                        ArqServer.log.Error("thinning error: " + myError.Description);
                        activityLogger.WriteLine(myError.Description);
                    }
                    else
                    {
                        succeeded = thinner.ThinBackupRecords(null, ref myError);
                        if (!succeeded)
                        {
                            ArqServer.log.Error("thinning error: " + myError.Description);
                            activityLogger.WriteLine(myError.Description);
                        }
                        else
                        {
                            activityLogger.WriteLine("Thinning operation completed.");
                        }
                    }
                    // Each pass reports a "Finished" activity with the shared UUID, carrying 0
                    // after a successful run and 1 after a failure.
                    date = DateTime.UtcNow;
                    Activity finishedActivity = new Activity(date, date, Activity.CURRENT_DATA_VERSION, activityUUID, "backup", "backup", "Finished",
                    0L, 0L, null, null, 0L, 0, null, date, null, false, null,
                    plan.PlanUUID, plan.PlanDbId.Value, plan.StorageLocationDbId.Value, activityLogger.LocalLogPath, activityLogger.RemoteLogDir, succeeded ? 0L : 1L, null, null, null, null, null);
                    // The activity change is sent to the main queue synchronously, so the next
                    // pass starts only after the main thread has handled this report.
                    DispatchQueue.GetMainQueue().ProcessSync(() =>
                    {
                        this.AgentActivityDidChange(finishedActivity);
                    });
                }
            });
            t.Start();
            return true;
        }
        #endregion - Thin Backup Records

        #region Global Throttling

        /// <summary>
        /// Blocks the caller until the agent, on the main queue, has recorded the pause. No result
        /// or error is returned.
        /// </summary>
        public void PauseAllBackupJobsUntil(DateTime theResumeDate)
        {
            DispatchQueue.GetMainQueue().ProcessSync(() =>
            {
                this._agent.PauseAllBackupsUntil(theResumeDate);
            });
        }

        /// <summary>
        /// Blocks the caller until the agent, on the main queue, has handled the resume.
        /// </summary>
        public void ResumeAllBackupJobs()
        {
            DispatchQueue.GetMainQueue().ProcessSync(() =>
            {
                this._agent.ResumeAllBackups();
            });
        }
        #endregion - Global Throttling        

        #region - Encryption Password
        /// <summary>
        /// Changes the password of an encrypted plan without re-encrypting backup data. It decrypts
        /// the stored key set with the locally saved derived key, derives a new key from
        /// theNewPassword, and writes the re-encrypted key set back. The steps run in order and
        /// stop at the first failure. Because the storage location is written before local secrets
        /// and the plan are saved, a failure late in the sequence leaves the new key set stored
        /// remotely.
        /// </summary>
        public bool SetEncryptionPasswordForBackupPlanWithId(long theDbId, string theNewPassword, ref FError error)
        {
            BackupPlan plan = this.BackupPlanWithDbId(theDbId, ref error);
            if (plan == null)
            {
                return false;
            }
            // An unencrypted plan is refused with code -12 before anything is read, because it has
            // no key set to rewrap.
            if (!plan.IsEncrypted)
            {
                error = new FError(GetErrorDomain(), -12, "No current encryption password");
                return false;
            }
            StorageLocation storageLocation = this.StorageLocationWithDbId(plan.StorageLocationDbId.Value, ref error);
            if (storageLocation == null)
            {
                return false;
            }
            StorageLocationFS sl = StorageLocationFS.New(storageLocation, null, ref error);
            if (sl == null)
            {
                return false;
            }
            var keysetRelativePath = "/" + plan.PlanUUID + "/encryptedkeyset.dat";
            // The current key set is read from encryptedkeyset.dat inside the plan's UUID
            // directory at the storage location.
            byte[] encryptedKeySetData = sl.ContentsOfFileAtRelativePath(keysetRelativePath, null, null, ref error);
            if (encryptedKeySetData == null)
            {
                return false;
            }
            // The old password is never needed: the key saved locally for this plan id opens the
            // current key set.
            byte[] encKey = Secret.DerivedEncryptionKeyForBackupPlanDbId(plan.PlanDbId.Value, ref error);
            if (encKey == null)
            {
                return false;
            }
            KeySet keySet = KeySet.NewWithEncryptedRepresentationAndDerivedEncryptionKey(encryptedKeySetData, encKey, ref error);
            if (keySet == null)
            {
                return false;
            }
            // Only the key derived from the password changes; the keys inside the set are carried
            // over into the new encrypted representation.
            keySet.SetDerivedKeyUsingEncryptionPassword(theNewPassword);
            byte[] newEncryptedKeySetData = keySet.EncryptedRepresentation(ref error);
            if (newEncryptedKeySetData == null)
            {
                return false;
            }
            // With object lock days set, the expiry is now plus (ObjectLockDays +
            // ObjectLockUpdateIntervalDays) days, measured in OBJECT_LOCK_SECONDS_PER_DAY units.
            // With 30 and 7, the file is locked for 37 such days; with no object lock days, it
            // gets no expiry.
            DateTime? expirationDate = null;
            if (plan.ObjectLockDays != null)
            {
                expirationDate = DateTime.UtcNow.AddSeconds((plan.ObjectLockDays.Value + plan.ObjectLockUpdateIntervalDays) * BackupRunner.OBJECT_LOCK_SECONDS_PER_DAY);
            }
            if (!CachedFile.WriteFileData(newEncryptedKeySetData, keysetRelativePath, expirationDate, sl, plan.PlanUUID, null, ref error))
            {
                return false;
            }
            if (!CachedFile.WriteFileData(newEncryptedKeySetData, keysetRelativePath, expirationDate, sl, plan.PlanUUID, null, ref error))
            {
                return false;
            }
            using (MemoryStream keySetIn = new MemoryStream(newEncryptedKeySetData))
            {
                // A history copy is also written under keyset_history, named with the whole Unix
                // seconds at the time of writing, for example encryptedkeyset_1700000000.dat.
                var historyPath = "/" + plan.PlanUUID + "/keyset_history/encryptedkeyset_" + ((long)Dates.TimeIntervalSince1970(DateTime.UtcNow)).ToString() + ".dat";
                var historyRecord = sl.CreateFile(keySetIn, "encrypted key set", 0, newEncryptedKeySetData.Length, historyPath, null, null, null, null, null, ref error);
                if (historyRecord == null)
                {
                    return false;
                }
            }
            // The new derived key is saved locally only after the storage location holds the new
            // key set, so later reads of that key set can be decrypted.
            if (!Secret.SaveDerivedEncryptionKeyForBackupPlanDbId(keySet.DerivedEncryptionKey, plan.PlanDbId.Value, ref error))
            {
                return false;
            }
            // Any older stored password for this plan id is deleted, so only the derived key is
            // left locally.
            if (!Secret.DeleteExistingDeprecatedEncryptionPasswordForBackupPlanDbId(theDbId, ref error))
            {
                return false;
            }
            // The plan is saved last; the method reports success only when SaveBackupPlan returns
            // a plan.
            BackupPlan newPlan = this.SaveBackupPlan(plan, ref error);
            if (newPlan == null)
            {
                return false;
            }
            return true;
        }
        #endregion - Encryption Password

        #region - Restore Jobs
        /// <summary>
        /// Resolves the storage location, encryption password, decryptor and optional snapshot or
        /// backup record from theParams. It then inserts an "Initializing" restore activity, hands
        /// the job to the agent on the main queue, and returns that activity. Any exception,
        /// including one from malformed parameters, becomes a -1 error carrying the exception
        /// message.
        /// </summary>
        public Activity StartRestoreJob(JObject theParams, ref FError error)
        {
            try
            {
                long? storageLocationDbId = JObjects.LongValueOrNull(theParams, "storageLocationId");
                String backupSetUUID = theParams["planUUID"].Value<String>();
                String snapshotRelativePath = JObjects.StringValue(theParams, "snapshotRelativePath");
                String backupRecordRelativePath = JObjects.StringValue(theParams, "backupRecordRelativePath");

                // encryption password may be included
                String encryptionPassword = JObjects.StringValue(theParams, "encryptionPassword");

                String selectedDiskIdentifier = JObjects.StringValue(theParams, "selectedDiskIdentifier");
                bool overwriteExistingFiles = JObjects.BoolValue(theParams, "overwriteExistingFiles");

                JObject destinationParams = theParams["destinationParams"] as JObject;

                // A selectedRelativePaths array takes precedence over a single
                // selectedRelativePath. If neither is present, the call fails with -1 before any
                // lookup.
                List<String> selectedRelativePaths = null;
                if (theParams["selectedRelativePaths"] != null)
                {
                    selectedRelativePaths = theParams["selectedRelativePaths"].ToObject<List<String>>();
                }
                else
                {
                    if (JObjects.StringValue(theParams, "selectedRelativePath") != null)
                    {
                        selectedRelativePaths = new List<string>();
                        selectedRelativePaths.Add(JObjects.StringValue(theParams, "selectedRelativePath"));
                    }
                    else
                    {
                        error = new FError(GetErrorDomain(), -1, "no selectedRelativePaths or selectedRelativePath given for restore job");
                        return null;
                    }
                }

                FError passError = null;
                if (storageLocationDbId == null)
                {
                    error = new FError(GetErrorDomain(), -1, "missing storage location id");
                    return null;
                }

                // A password passed in the parameters is used as given. Otherwise the stored one
                // for the matching active plan is looked up, and a -2 failure is accepted, so the
                // restore goes on with a null password.
                if (encryptionPassword == null)
                {
                    encryptionPassword = this.EncryptionPasswordForActiveBackupPlanWithStorageLocationDbIdAndBackupSetUUID(storageLocationDbId.Value, backupSetUUID, ref passError);
                    if (encryptionPassword == null && passError.Code != -2)
                    {
                        error = passError;
                        return null;
                    }
                }

                StorageLocation sl = this.StorageLocationWithDbId(storageLocationDbId.Value, ref error);
                if (sl == null)
                {
                    return null;
                }

                StorageLocationFS storageLocation = StorageLocationFS.New(sl, null, ref error);
                if (storageLocation == null)
                {
                    return null;
                }
                // A null decryptor is accepted when the failure code is -2, and the restore then
                // goes on with a null decryptor.
                Decryptor decryptor = this.DecryptorForBackupSetUUID(backupSetUUID, storageLocation, encryptionPassword, ref passError);
                if (decryptor == null && passError.Code != -2)
                {
                    error = passError;
                    return null;
                }

                // creationDate stays DateTime.MinValue when neither a snapshot nor a backup record
                // path is given. When both are given, the backup record's date wins because it is
                // assigned last.
                DateTime creationDate = DateTime.MinValue;
                Snapshot snapshot = null;
                if (snapshotRelativePath != null)
                {
                    snapshot = SnapshotList.SnapshotAtRelativePath(snapshotRelativePath, decryptor, storageLocation, null, ref error);
                    if (snapshot == null)
                    {
                        return null;
                    }

                    creationDate = snapshot.CreationDateUtc;
                }

                BackupRecord backupRecord = null;
                if (backupRecordRelativePath != null)
                {
                    BackupRecordReader reader = new BackupRecordReader(storageLocation, backupSetUUID, decryptor);
                    backupRecord = reader.BackupRecordWithRelativePath(backupRecordRelativePath, null, ref error);
                    if (backupRecord == null)
                    {
                        return null;
                    }

                    creationDate = backupRecord.CreationDateUtc;
                }

                string destinationMountPoint = JObjects.StringValue(destinationParams, "mountPoint");
                string destinationRelativePath = JObjects.StringValue(destinationParams, "relativePath");
                string destination = null;
                // A mount point beginning with "//" is joined with relativePath to form the
                // destination; any other mount point, or none, makes the destination the "path"
                // value instead.
                if (destinationMountPoint != null && destinationMountPoint.StartsWith("//"))
                {
                    destination = Strings.GetStringByAppendingPathComponent(destinationMountPoint, destinationRelativePath);
                }
                else
                {
                    destination = JObjects.StringValue(destinationParams, "path");
                }

                DateTime startDate = DateTime.UtcNow;
                String activityUUID = Strings.StringWithRandomUUID();
                ActivityLogger activityLogger = ActivityLogger.NewRestoreLogger(backupSetUUID, startDate, activityUUID);
                // The activity records the snapshot path, the creation date, the selected paths,
                // the destinationParams restoreOption and the computed destination. It has no plan
                // or storage location id.
                Activity startActivity = new Activity(startDate, startDate, Activity.CURRENT_DATA_VERSION, activityUUID, "restore", "restore", "Initializing",
                    0L, 0L, null, null, 0, 0, null, null, snapshotRelativePath, false, null,
                    backupSetUUID, null, null, activityLogger.LocalLogPath, activityLogger.RemoteLogDir, 0, creationDate, selectedRelativePaths, JObjects.StringValue(destinationParams, "restoreOption"), destination, null);
                // The activity is inserted before the job is handed over, so an insert failure
                // returns null and no restore is started.
                if (!this.InsertActivity(startActivity, ref error))
                {
                    return null;
                }
                // The caller waits while the main queue passes the job to the agent; the returned
                // activity is the initial one, and progress is reported elsewhere.
                DispatchQueue.GetMainQueue().ProcessSync(() =>
                {
                    _agent.StartRestoreJob(startActivity, activityLogger, sl, snapshot, backupRecord, decryptor, encryptionPassword, selectedDiskIdentifier, selectedRelativePaths,
                        destinationParams.ToObject<Dictionary<String, object>>(), overwriteExistingFiles);
                });
                return startActivity;
            }
            catch (Exception ex)
            {
                error = new FError(GetErrorDomain(), -1, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Finds the active plan matching planUUID and storageLocationDbId and always uses its
        /// stored password. It then restores one path from one backup record, with no snapshot and
        /// no disk identifier.
        /// </summary>
        public Activity RestoreFromSearchResult(JObject theParams, ref FError error) // for Restore using search result - does not need disk identifier because search results are per volume - and not encryption password because password already provided is used
        {
            try
            {
                List<String> selectedRelativePaths = null;
                String backupSetUUID = JObjects.StringValue(theParams, "planUUID");
                // The storage location id is read under "storageLocationDbId", not
                // "storageLocationId" as in StartRestoreJob, through LongValue rather than
                // LongValueOrNull.
                Int64 storageLocationDbId = JObjects.LongValue(theParams, "storageLocationDbId");
                String backupRecordRelativePath = JObjects.StringValue(theParams, "backupRecordRelativePath");
                String selectedRelativePath = JObjects.StringValue(theParams, "selectedRelativePath");
                bool overwriteExistingFiles = JObjects.BoolValue(theParams, "overwriteExistingFiles");
                JObject destinationParams = theParams["destinationParams"] as JObject;

                var plans = this.ActiveBackupPlans(ref error);
                if (plans == null)
                {
                    return null;
                }

                BackupPlan plan = null;
                // The first active plan with both the same UUID and the same storage location is
                // used. An inactive plan is never matched and gives a -1 "backup plan not found"
                // error.
                foreach (BackupPlan aPlan in plans)
                {
                    if (aPlan.PlanUUID.Equals(backupSetUUID) && aPlan.StorageLocationDbId.Value == storageLocationDbId)
                    {
                        plan = aPlan;
                        break;
                    }
                }
                if (plan == null)
                {
                    error = new FError(GetErrorDomain(), -1, "backup plan not found: " + backupSetUUID);
                    return null;
                }

                FError innerError = null;
                // As in StartRestoreJob, a -2 failure when looking up the password, or later the
                // decryptor, lets the restore go on with null.
                string encryptionPassword = this.EncryptionPasswordForActiveBackupPlanWithStorageLocationDbIdAndBackupSetUUID(storageLocationDbId, backupSetUUID, ref innerError);
                if (encryptionPassword == null && innerError.Code != -2)
                {
                    error = innerError;
                    return null;
                }

                StorageLocation sl = this.StorageLocationWithDbId(storageLocationDbId, ref error);
                if (sl == null)
                {
                    return null;
                }

                StorageLocationFS storageLocation = StorageLocationFS.New(sl, null, ref error);
                if (storageLocation == null)
                {
                    return null;
                }

                Decryptor decryptor = this.DecryptorForBackupSetUUID(backupSetUUID, storageLocation, encryptionPassword, ref innerError);
                if (decryptor == null && innerError.Code != -2)
                {
                    error = innerError;
                    return null;
                }

                BackupRecordReader reader = new BackupRecordReader(storageLocation, backupSetUUID, decryptor);
                BackupRecord backupRecord = reader.BackupRecordWithRelativePath(backupRecordRelativePath, null, ref error);
                if (backupRecord == null)
                {
                    return null;
                }

                DateTime creationDate = backupRecord.CreationDateUtc;
                // The backup record's LocalPath joined with selectedRelativePath is turned into a
                // Windows path. It is used only as the path shown in the activity, and a
                // conversion failure returns null before any activity is inserted.
                string fullPath = Strings.GetWindowsPath(Strings.GetStringByAppendingPathComponent(backupRecord.LocalPath, selectedRelativePath), ref error);
                if (fullPath == null)
                {
                    return null;
                }

                string destinationMountPoint = JObjects.StringValue(destinationParams, "mountPoint");
                string destinationRelativePath = JObjects.StringValue(destinationParams, "relativePath");
                string destination = null;
                if (destinationMountPoint != null && destinationMountPoint.StartsWith("//"))
                {
                    destination = Strings.GetStringByAppendingPathComponent(destinationMountPoint, destinationRelativePath);
                }
                else
                {
                    destination = JObjects.StringValue(destinationParams, "path");
                }

                DateTime startDate = DateTime.UtcNow;
                String activityUUID = Strings.StringWithRandomUUID();
                ActivityLogger activityLogger = ActivityLogger.NewRestoreLogger(backupSetUUID, startDate, activityUUID);
                Activity startActivity = new Activity(startDate, startDate, Activity.CURRENT_DATA_VERSION, activityUUID, "restore", "restore", "Initializing",
                    0L, 0L, null, null, 0, 0, null, null, null, false, null,
                    backupSetUUID, null, null, activityLogger.LocalLogPath, activityLogger.RemoteLogDir, 0, creationDate, new List<string>() { fullPath }, JObjects.StringValue(destinationParams, "restoreOption"), destination, null);
                if (!this.InsertActivity(startActivity, ref error))
                {
                    return null;
                }

                // The agent receives the relative path, not the Windows path recorded in the
                // activity, with the backup record and a null snapshot.
                selectedRelativePaths = new List<string>() { selectedRelativePath };
                DispatchQueue.GetMainQueue().ProcessSync(() =>
                {
                    _agent.StartRestoreJob(startActivity, activityLogger, sl, null, backupRecord, decryptor, encryptionPassword, null, selectedRelativePaths,
                        destinationParams.ToObject<Dictionary<String, object>>(), overwriteExistingFiles);
                });
                return startActivity;
            }
            catch (Exception ex)
            {
                error = new FError(GetErrorDomain(), -1, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Calls the agent directly on the calling thread, without going through the main queue.
        /// </summary>
        public void CancelRestoreJob(String theActivityUUID)
        {
            _agent.CancelRestoreJob(theActivityUUID);
        }

        /// <summary>
        /// Reads the agent's flag directly on the calling thread, without going through the main
        /// queue.
        /// </summary>
        public bool RestoreInProgress()
        {
            return _agent.RestoreInProgress;
        }

        #endregion - Restore Jobs
    }
}
