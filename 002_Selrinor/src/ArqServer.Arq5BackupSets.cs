/*
 * Imports Arq 5 backup targets into this server's backup plans and gives callers a view into Arq 5
 * data at a storage location: buckets, the commit chain and trees. Commit and tree reads go
 * through CachedArq5Repo, which keeps one repo per computer, location, password and bucket across
 * calls. When no password is passed in, it is looked up among the secrets of matching active
 * plans. Also in the file: tree-index caching jobs, one lock-guarded cache usage report job,
 * storage location credential and hostname updates that roll back on a failed test, and backup set
 * download and upload activities, whose agent calls are made through the main dispatch queue.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Selrinor;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;

namespace Selrinor
{
    public partial class ArqServer : AgentDelegate, FenneDorConfigDelegate
    {
        /// <summary>
        /// Builds a saved backup plan from one Arq 5 target plist plus settings the caller passes
        /// in. The steps run in order: copy the cached packsets, check that the location is
        /// reachable, adopt the existing backup, fill in the plan fields, then SaveBackupPlan. Any
        /// step that fails returns false with error set, except a failed packset copy, which is
        /// only logged. The SMTP secret is keyed by the PlanDbId from AdoptOtherBackup, so it can
        /// only be written after that call.
        /// </summary>
        private Boolean LoadArq5BackupPlan(String theComputerUUID, String theTargetUUID, DictNode theTargetPlist, StorageLocation theStorageLocation, String theEncryptionPassword, int? theMaxKBPS, Boolean theThinBackups, Boolean theUseSpecificNetworkInterfaces, List<ArqNetworkInterface> theSelectedNetworkInterfaces, Boolean theUseSpecificWirelessNetworks, List<String> theSelectedWirelessNetworks, Dictionary<String, Object> theEmailReportJSON, String theSMTPPassword, Boolean theIncludeFileListInActivityLog, ref FError error)
        {
            // Copy all packsets to local app data to avoid re-downloading.
            String packsetsPath = FenneDorConstants.Shared.Arq5LibraryDir + "/Cache/" + theTargetUUID + "/" + theComputerUUID + "/packsets";
            if (FileManager.SharedFileManager.ItemExistsAtPath(packsetsPath)) {
                // The destination is keyed by the storage location DbId, not by the target UUID,
                // so the copied packsets sit with that storage location's cache.
                String toPath = FenneDorConstants.Shared.ApplicationSupportDir + "/cache.noindex/storageLocations/" + theStorageLocation.DbId.Value.ToString() + "/arq5/packsets";
                // A failure to create the parent folder stops the import, while a failed copy
                // below only logs.
                if (!FileManager.SharedFileManager.EnsureParentPathExistsForPath(toPath, ref error)) {
                    return false;
                }

                // On a failed copy the import still continues. Error keeps the copy's description
                // unless a later step overwrites it.
                if (!FileManager.SharedFileManager.CopyDirectory(packsetsPath, toPath, ref error)) {
                    log.Error("did not copy Arq 5 cached packsets: " + error.Description);
                } else {
                    log.Debug("copied Arq 5 cache files from " + packsetsPath + " to " + toPath);
                }
            }
            
            // A separate error variable lets the reachability detail be wrapped in a message that
            // names the computer UUID.
            FError storageLocationReachabilityError = null;
            if (!StorageLocationReachability.IsStorageLocationReachable(theStorageLocation, ref storageLocationReachabilityError)) {
                error = new FError(GetErrorDomain(), -1, "Cannot import Arq 5 settings for " + theComputerUUID + " because the storage location is unreachable: " + storageLocationReachabilityError.Description);
                return false;
            }

            // A null plan means AdoptOtherBackup failed and has already set error.
            BackupPlan backupPlan = AdoptOtherBackup(theStorageLocation.DbId.Value, theComputerUUID, theEncryptionPassword, false, ref error);
            if (backupPlan == null) {
                return false;
            }

            // The interface list is assigned only when the flag is true. Otherwise the plan keeps
            // whatever list AdoptOtherBackup gave it.
            backupPlan.IncludeNetworkInterfaces = theUseSpecificNetworkInterfaces;
            if (theUseSpecificNetworkInterfaces) {
                backupPlan.ExcludedNetworkInterfaces = theSelectedNetworkInterfaces;
            }

            backupPlan.IncludeWiFiNetworks = theUseSpecificWirelessNetworks;
            if (theUseSpecificWirelessNetworks) {
                backupPlan.ExcludedWiFiNetworkNames = theSelectedWirelessNetworks;
            }
            
            // The "targetSchedule" dictionary and its "type" key are dereferenced without a check.
            // Type 1 maps to "Daily", 2 to "Manual", and any other value, 0 included, to "Hourly".
            DictNode targetScheduleDictNode = theTargetPlist.DictNodeForKey("targetSchedule");
            int scheduleTypeNum = targetScheduleDictNode.IntegerNodeForKey("type").IntValue();
            String scheduleType = "Hourly";
            if (scheduleTypeNum == 1) {
                scheduleType = "Daily";
            }
            else if (scheduleTypeNum == 2) {
                scheduleType = "Manual";
            }
            
            // Hours and minutes are copied unchanged. The backup hour becomes a two-digit hour
            // with minutes fixed at 00, for example 7 → "07:00" and 13 → "13:00".
            int numberOfHours =  targetScheduleDictNode.IntegerNodeForKey("numberOfHours").IntValue();
            int minutesAfterHour =  targetScheduleDictNode.IntegerNodeForKey("minutesAfterHour").IntValue();
            int backupHour = targetScheduleDictNode.IntegerNodeForKey("backupHour").IntValue();
            String timeOfDay = backupHour.ToString("D2") + ":00";

            targetScheduleDictNode.IntegerNodeForKey("budgetEnforcementIntervalHours").IntValue();
            Boolean pauseDuringWindow = targetScheduleDictNode.BooleanNodeForKey("pauseDuringWindow").BoolValue();
            // pauseFrom and pauseTo stay null when the plist has no pauseFromHour or pauseToHour
            // key. Otherwise they are formatted like timeOfDay, for example 22 → "22:00".
            String pauseFrom = null;
            if (targetScheduleDictNode.ContainsKey("pauseFromHour")) {
                int pauseFromHour = targetScheduleDictNode.IntegerNodeForKey("pauseFromHour").IntValue();
                pauseFrom = pauseFromHour.ToString("D2") + ":00";
            }
            String pauseTo = null;
            if (targetScheduleDictNode.ContainsKey("pauseToHour")) {
                int pauseToHour = targetScheduleDictNode.IntegerNodeForKey("pauseToHour").IntValue();
                pauseTo = pauseToHour.ToString("D2") + ":00";
            }
            
            // Only the type, everyHours, minutesAfterHour, timeOfDay and pause values come from
            // the plist. The other entries are fixed defaults: every day, every week, Monday, the
            // first day of the month, and no start on volume connect.
            Dictionary<String, Object> backupScheduleJSON = new Dictionary<String, Object>() {
                { "type", scheduleType },
                { "everyHours", numberOfHours },
                { "minutesAfterHour", minutesAfterHour },
                { "daysOfWeek", new List<String>(){"Mon","Tue","Wed","Thu","Fri","Sat","Sun"} },
                { "everyWeeks", 1 },
                { "dayOfWeek", "Mon" },
                { "timeOfDay", timeOfDay },
                { "monthlyIndex", "first" },
                { "dayOfMonth", "day" },
                { "startWhenVolumeIsConnected", false },
                { "pauseDuringWindow", pauseDuringWindow }
            };
            Dictionaries.SetIfNotNil(backupScheduleJSON, "pauseFrom", pauseFrom);
            Dictionaries.SetIfNotNil(backupScheduleJSON, "pauseTo", pauseTo);
            backupPlan.ScheduleJSON = backupScheduleJSON;

            // Only set to true if S3 Infrequent Access was enabled.
            if (theTargetPlist.ContainsKey("useS3IA") && theTargetPlist.BooleanNodeForKey("useS3IA").BoolValue()) {
                backupPlan.Arq5UseS3IA = true;
            }
            
            // "budgetEnabled" is read without a ContainsKey check. S3 locations get a dollar
            // budget from the real node "budgetDollars"; every other provider gets a GB budget
            // from the integer node "budgetGB". Only one of the two is set.
            if (theTargetPlist.BooleanNodeForKey("budgetEnabled").BoolValue()) {
                if (theStorageLocation.ProviderType.Equals(ProviderType.S3)) {
                    backupPlan.BudgetDollars = theTargetPlist.RealNodeForKey("budgetDollars").DoubleValue();
                }
                else {
                    backupPlan.BudgetGB = theTargetPlist.IntegerNodeForKey("budgetGB").IntValue();
                }
            }

            // All six pre- and postflight keys are optional. The run flags default to false and
            // the paths and arguments default to null.
            Boolean runPreflightExe = false;
            if (theTargetPlist.ContainsKey("runPreflightExe")) {
                runPreflightExe = theTargetPlist.BooleanNodeForKey("runPreflightExe").BoolValue();
            }
            String preflightExe = null;
            if (theTargetPlist.ContainsKey("preflightExe")) {
                preflightExe = theTargetPlist.StringNodeForKey("preflightExe").StringValue();
            }
            String preflightExeArgs = null;
            if (theTargetPlist.ContainsKey("preflightExeArgs")) {
                preflightExeArgs = theTargetPlist.StringNodeForKey("preflightExeArgs").StringValue();
            }
            Boolean runPostflightExe = false;
            if (theTargetPlist.ContainsKey("runPostflightExe")) {
                runPostflightExe = theTargetPlist.BooleanNodeForKey("runPostflightExe").BoolValue();
            }
            String postflightExe = null;
            if (theTargetPlist.ContainsKey("postflightExe")) {
                postflightExe = theTargetPlist.StringNodeForKey("postflightExe").StringValue();
            }
            String postflightExeArgs = null;
            if (theTargetPlist.ContainsKey("postflightExeArgs")) {
                postflightExeArgs = theTargetPlist.StringNodeForKey("postflightExeArgs").StringValue();
            }

            // A script path and its arguments are copied only when the matching run flag is true,
            // so a path stored with its flag off is dropped. A true flag with no path stored sets
            // a null script.
            if (runPreflightExe) {
                backupPlan.PreflightScript = preflightExe;
                backupPlan.PreflightScriptArgs = preflightExeArgs;
            }
            if (runPostflightExe) {
                backupPlan.PostflightScript = postflightExe;
                backupPlan.PostflightScriptArgs = postflightExeArgs;
            }

            // The transfer rate JSON is written in both branches, and only "enabled" and "maxKBPS"
            // differ. A given limit is enabled; with no limit, rate limiting is disabled with 100
            // as the stored value. Both use the "Always" schedule, 08:00–17:00 and all days.
            if (theMaxKBPS.HasValue) {
                backupPlan.TransferRateJSON = new Dictionary<String, Object> {
                    { "enabled", true },
                    { "maxKBPS", theMaxKBPS.Value },                    
                    { "scheduleType", "Always" },
                    { "startTimeOfDay", "08:00" },
                    { "endTimeOfDay", "17:00" },
                    { "daysOfWeek", new List<String>(){"Mon","Tue","Wed","Thu","Fri","Sat","Sun"} }
                };
            } else {
                backupPlan.TransferRateJSON = new Dictionary<String, Object> {
                    { "enabled", false },
                    { "maxKBPS", 100 },                    
                    { "scheduleType", "Always" },
                    { "startTimeOfDay", "08:00" },
                    { "endTimeOfDay", "17:00" },
                    { "daysOfWeek", new List<String>(){"Mon","Tue","Wed","Thu","Fri","Sat","Sun"} }
                };
            } 
            
            // Thinning maps to fixed retention: 24 hourly, 30 daily, 10000 weekly and 0 monthly.
            // Without thinning only RetainAll is set, and the Retain counts keep their prior
            // values.
            if (theThinBackups) {
                backupPlan.RetainAll = false;
                backupPlan.RetainHours = 24;
                backupPlan.RetainDays = 30;
                backupPlan.RetainWeeks = 10000;
                backupPlan.RetainMonths = 0;
            } else {
                backupPlan.RetainAll = true;
            }
            backupPlan.EmailReportJSON = theEmailReportJSON;
            // A null SMTP password writes no secret. If saving the secret fails, the method
            // returns before SaveBackupPlan, so none of the fields set above are saved by this
            // call.
            if (theSMTPPassword != null) {
                if (!Secret.NewSMTPPasswordForBackupPlanDbId(theSMTPPassword, backupPlan.PlanDbId.Value).Save(ref error)) {
                    return false;
                }
            }

            backupPlan.IncludeFileListInActivityLog = theIncludeFileListInActivityLog;
            // SaveBackupPlan returns the stored plan, or null with error set.
            backupPlan = SaveBackupPlan(backupPlan, ref error);
            if (backupPlan == null)
                return false;

            return true;
        }

        /// <summary>
        /// Reads the whole interface file into memory, parses it as a JSON array and wraps each
        /// element in an ArqNetworkInterface. It returns null with error when the read fails or the
        /// data isn't an array. Any exception becomes an FError with code -1. An element that isn't
        /// a JSON object reaches the constructor as null, because "as JObject" yields null.
        /// </summary>
        private List<ArqNetworkInterface> ReadArq5NetworkInterfacesJSON(ref FError error)
        {
            try {
                String path = FenneDorConstants.Shared.Arq5LibraryDir + "/config/arqnetworkinterfaces.json";
                using (MemoryStream stream = new MemoryStream()) {
                    if (!FileManager.SharedFileManager.GetContentsOfFile(path, stream, ref error)) {
                        return null;
                    }
                    byte[] bytes = stream.ToArray();
                    JArray array = JSONSerialization.JArrayWithData(bytes, ref error);
                    if (array == null) {
                        return null;
                    }
                    List<ArqNetworkInterface> networkInterfaces = new List<ArqNetworkInterface>();
                    foreach (JToken jToken in array) {
                        networkInterfaces.Add(new ArqNetworkInterface(jToken as JObject));
                    }
                    return networkInterfaces;
                }
            }
            catch (Exception e) {
                error = new FError(GetErrorDomain(), -1, e.Message);
                return null;
            }
        }

        /// <summary>
        /// Same read-and-parse path as the interface reader, but the array is converted straight to
        /// a list of strings. An element that can't convert throws, and the catch turns that into
        /// code -1.
        /// </summary>
        private List<String> ReadArq5WirelessNetworksJSON(ref FError error)
        {
            try {
                String path = FenneDorConstants.Shared.Arq5LibraryDir + "/config/wirelessnetworks.json";
                using (MemoryStream stream = new MemoryStream()) {
                    if (!FileManager.SharedFileManager.GetContentsOfFile(path, stream, ref error)) {
                        return null;
                    }
                    byte[] bytes = stream.ToArray();
                    JArray array = JSONSerialization.JArrayWithData(bytes, ref error);
                    if (array == null) {
                        return null;
                    }
                    List<String> networkNames = array.ToObject<List<String>>();
                    return networkNames;
                }
            }
            catch (Exception e) {
                error = new FError(GetErrorDomain(), -1, e.Message);
                return null;
            }
        }

        /// <summary>
        /// Resolves the location DbId, opens a filesystem view of it and passes that to
        /// Arq5Bucket.Buckets. Null from any step is passed back with error set.
        /// </summary>
        public List<Arq5Bucket> Arq5BucketsForComputerUUID(String theComputerUUID, long theStorageLocationDbId, String theEncryptionPassword, ref FError error)
        {
            StorageLocation theStorageLocation = StorageLocationWithDbId(theStorageLocationDbId, ref error);
            if (theStorageLocation == null) {
                return null;
            }

            StorageLocationFS storageLocationFS = StorageLocationFS.New(theStorageLocation, null, ref error);
            if (storageLocationFS == null) {
                return null;
            }

            return Arq5Bucket.Buckets(storageLocationFS, theComputerUUID, theEncryptionPassword, null, ref error);
        }

        /// <summary>
        /// Starts the "trees" cache job for one bucket in the shared job manager. This method, the
        /// status method and the cancel method all pass "trees" and Arq5StorageType.S3, so they
        /// address the same job whatever the location's provider.
        /// </summary>
        public Boolean StartCachingTreeIndexes(String theComputerUUID, long theStorageLocationDbId, String theBucketUUID, String theEncryptionPassword, ref FError error)
        {
            StorageLocation theStorageLocation = StorageLocationWithDbId(theStorageLocationDbId, ref error);
            if (theStorageLocation == null) {
                return false;
            }
            return Arq5CacheJobManager.Shared.StartJob(theComputerUUID, theStorageLocation, theBucketUUID, theEncryptionPassword, "trees", Arq5StorageType.S3, ref error);
        }

        public Dictionary<String, Object> TreeIndexCachingStatus(String theComputerUUID, long theStorageLocationDbId, String theBucketUUID, ref FError error)
        {
            StorageLocation theStorageLocation = StorageLocationWithDbId(theStorageLocationDbId, ref error);
            if (theStorageLocation == null) {
                return null;
            }
            return Arq5CacheJobManager.Shared.Status(theComputerUUID, theStorageLocation, theBucketUUID, "trees", Arq5StorageType.S3, ref error);
        }

        public void CancelTreeIndexCaching(String theComputerUUID, long theStorageLocationDbId, String theBucketUUID)
        {
            // Unlike start and status, cancel passes the DbId directly without looking up the
            // location, so it reports nothing for an unknown id.
            Arq5CacheJobManager.Shared.CancelJob(theComputerUUID, theStorageLocationDbId, theBucketUUID, "trees", Arq5StorageType.S3);
        }

        public void StartCacheUsageReport()
        {
            // _cacheUsageJobLock guards every read and write of _cacheUsageJob in these methods.
            lock (_cacheUsageJobLock)
            {
                // A new job is made only when there is none or the last one is no longer running,
                // so repeated calls during a run keep the current job.
                if (_cacheUsageJob == null || !_cacheUsageJob.IsRunning())
                {
                    _cacheUsageJob = new CacheUsageJob(this);
                }
            }
        }

        public Dictionary<String, Object> CacheUsageReportStatus()
        {
            lock (_cacheUsageJobLock)
            {
                // Before any job has been made the status is {"state": "none", "progress": ""}.
                // After that the last job's own status is returned, even once it has ended or been
                // cancelled.
                return _cacheUsageJob == null ? new Dictionary<string, object>() { { "state", "none" }, { "progress", "" } } : _cacheUsageJob.StatusJSON();
            }
        }

        public void CancelCacheUsageReport()
        {
            lock (_cacheUsageJobLock)
            {
                // With no job this does nothing. After a cancel the job reference is kept, so
                // status and send still see it.
                if (_cacheUsageJob != null)
                {
                    _cacheUsageJob.Cancel();
                }
            }
        }

        public Dictionary<String, Object> SendCacheUsageReport(String theEmailAddress, ref FError error)
        {
            CacheUsageJob cacheUsageJob;
            lock (_cacheUsageJobLock)
            {
                // The reference is copied under the lock and the send runs outside it, so Start,
                // Status and Cancel callers are not blocked during the send.
                cacheUsageJob = _cacheUsageJob;
            }
            // A report can be sent only after StartCacheUsageReport has created a job at least
            // once. Otherwise an error with code -1 is returned.
            if (cacheUsageJob == null)
            {
                error = new FError(GetErrorDomain(), -1, "There are no cache statistics to send");
                return null;
            }
            return cacheUsageJob.SendToSupport(theEmailAddress, ref error);
        }

        public void CacheUsageReportSendDidFail(String theErrorMessage)
        {
            // With no delegate set, the failure message is dropped.
            if (Delegate != null)
            {
                Delegate.ArqServerCacheUsageReportSendDidFail(theErrorMessage);
            }
        }

        /// <summary>
        /// Looks for an active plan whose PlanUUID equals the backup set UUID at this storage
        /// location, and returns its deprecated encryption password. A lookup code of -2 is treated
        /// as "no secret" and the search moves on to the next match; any other lookup error is
        /// returned. If no match yields a password, error gets code -2, which callers treat as
        /// "carry on without a password".
        /// </summary>
        private String EncryptionPasswordForActiveBackupPlanWithStorageLocationDbIdAndBackupSetUUID(long theSLDbId, String theBackupSetUUID, ref FError error)
        {
            List<FError> errors;
            List<BackupPlan> backupPlans = AllBackupPlans(out errors, ref error);
            if (backupPlans == null)
            {
                return null;
            }
            foreach (BackupPlan backupPlan in backupPlans)
            {
                if (backupPlan.Active && backupPlan.PlanUUID.Equals(theBackupSetUUID) && backupPlan.StorageLocationDbId == theSLDbId)
                {
                    FError lookupError = null;
                    Secret password = Secret.ExistingDeprecatedEncryptionPasswordForBackupPlanDbId((long) backupPlan.PlanDbId, ref lookupError);
                    if (password == null) {
                        // This reads lookupError.Code, so it depends on the lookup setting an
                        // error whenever it returns null.
                        if (lookupError.Code == -2) {
                            continue;
                        } else {
                            error = lookupError;
                            return null;
                        }
                    }
                    else {
                        log.Debug("using encryption password from active backup plan " + theBackupSetUUID);
                        return password.StringValue;
                    }
                }
            }
            error = new FError(GetErrorDomain(), -2, "no encryption password found in keychain for backup plan " + theBackupSetUUID);
            return null;
        }

        /// <summary>
        /// For the first matching active plan whose lookup comes back with code -2, stores the
        /// given password and stops. Matching plans that already have a password are skipped and
        /// not overwritten. Returns true when nothing matched, and false only on a failed listing,
        /// lookup or save.
        /// </summary>
        private Boolean SaveArq5EncryptionPasswordForActiveBackupPlanWithStorageLocationDbIdAndBackupSetUUID(String theEncryptionPassword, long theSLDbId, String theBackupSetUUID, ref FError error)
        {
            List<FError> errors;
            List<BackupPlan> backupPlans = AllBackupPlans(out errors, ref error);
            if (backupPlans == null)
            {
                return false;
            }
            foreach (BackupPlan backupPlan in backupPlans)
            {
                if (backupPlan.Active && backupPlan.PlanUUID.Equals(theBackupSetUUID) && backupPlan.StorageLocationDbId == theSLDbId)
                {
                    FError lookupError = null;
                    Secret password = Secret.ExistingDeprecatedEncryptionPasswordForBackupPlanDbId((long)backupPlan.PlanDbId, ref lookupError);
                    if (password == null) {
                        if (lookupError.Code == -2) {
                            Secret secret = Secret.NewDeprecatedEncryptionPasswordForBackupPlanDbId(theEncryptionPassword, (long) backupPlan.PlanDbId);
                            if (!secret.Save(ref error)) {
                                return false;
                            }

                            break;
                        } else {
                            error = lookupError;
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// The computer UUID is passed to the password lookup as the backup set UUID. If no
        /// password is given and none is found (code -2), the read goes on with a null password.
        /// The method then follows the commit chain from the head through each ParentCommitBlobKey.
        /// The result is {"commits": [...]}, with an "error" entry added if a commit read fails
        /// partway.
        /// </summary>
        public Dictionary<String, Object> Arq5CommitsJSONForComputerUUID(String theComputerUUID, long theStorageLocationId, String theEncryptionPassword, String theBucketUUID, String theStartCommitSHA1, long theLimit, ref FError error)
        {
            FError passwordError = null;
            if (theEncryptionPassword == null) {
                theEncryptionPassword = EncryptionPasswordForActiveBackupPlanWithStorageLocationDbIdAndBackupSetUUID(theStorageLocationId, theComputerUUID, ref passwordError);
                if (theEncryptionPassword == null && passwordError.Code != -2) {
                    error = passwordError;
                    return null;
                }
            }

            // The result object is built before the repo is opened so the empty-bucket case below
            // can return it as is.
            List<Dictionary<String, Object>> commitsJSON = new List<Dictionary<string, object>>();
            Dictionary<String, Object> json = new Dictionary<String, Object>();
            json["commits"] = commitsJSON;
            
            Arq5Repo arq5Repo = CachedArq5Repo(theComputerUUID, theStorageLocationId, theEncryptionPassword, theBucketUUID, ref error);
            if (arq5Repo == null) {
                return null;
            }
            // The head lookup reuses passwordError, which is cleared first. A null head with code
            // -2 means the bucket has no commits, so an empty "commits" list is returned.
            passwordError = null;
            BlobKey headBlobKey = arq5Repo.HeadBlobKey(null, ref passwordError);
            if (headBlobKey == null) {
                if (passwordError.Code != -2) {
                    error = passwordError;
                    return null;
                }
                return json;
            }
            
            BlobKey commitBlobKey = headBlobKey;
            // Commits are added only from the start SHA1 onward. For head C3 → C2 → C1 with start
            // C2, C3 is skipped and C2 and C1 are added. With a null start all three are added. A
            // start that is never matched gives an empty list after walking the whole chain.
            Boolean foundStart = theStartCommitSHA1 == null;
            String nextCommitSHA1 = null;
            while (commitBlobKey != null) {
                // The start match is checked before the commit is read, so the start commit itself
                // is included.
                if (theStartCommitSHA1 != null && commitBlobKey.SHA1.Equals(theStartCommitSHA1)) {
                    foundStart = true;
                }
                // A failed read stops the walk but keeps the commits gathered so far. The failure
                // goes into the JSON instead of being returned as the method's error.
                Arq5Commit commit = arq5Repo.Commit(commitBlobKey, null, ref passwordError);
                if (commit == null) {
                    break;
                }
                if (foundStart) {
                    Dictionary<String, Object> commitJSON = commit.ToJSON();
                    commitJSON["blobKey"] = commitBlobKey.ToJSON();
                    commitsJSON.Add(commitJSON);
                }
                // The walk ends at a commit whose parent key is null.
                commitBlobKey = commit.ParentCommitBlobKey;
            }
            
            // passwordError was cleared before the head lookup, so it only lands here as "error"
            // when reading the commits failed.
            if (passwordError != null) {
                json["error"] = passwordError.ToJSON();
            } else {
                Dictionaries.SetIfNotNil(json, "nextCommitSHA1", nextCommitSHA1);
            }
            return json;
        }

        /// <summary>
        /// Resolves the password as the commit reader does, then reads one tree from the cached
        /// repo. When the caller supplied the password and the tree read succeeded, the password is
        /// stored for a matching active plan that has none, so later calls can omit it. If that
        /// save fails the method returns null even though the tree was read.
        /// </summary>
        public Arq5Tree Arq5Tree(String theComputerUUID, long theStorageLocationId, String theEncryptionPassword, String theBucketUUID, BlobKey theBlobKey, ref FError error)
        {
            Boolean thePasswordWasProvided = false;
            if (theEncryptionPassword == null) {
                FError passwordError = null;
                theEncryptionPassword = EncryptionPasswordForActiveBackupPlanWithStorageLocationDbIdAndBackupSetUUID(theStorageLocationId, theComputerUUID, ref passwordError);
                if (theEncryptionPassword == null && passwordError.Code != -2) {
                    error = passwordError;
                    return null;
                }
            } else {
                thePasswordWasProvided = true;
            }

            Arq5Repo arq5Repo = CachedArq5Repo(theComputerUUID, theStorageLocationId, theEncryptionPassword, theBucketUUID, ref error);
            if (arq5Repo == null) {
                return null;
            }
            Arq5Tree arq5Tree = arq5Repo.Tree(theBlobKey, null, ref error);
            if (arq5Tree == null) {
                return null;
            }
            if (thePasswordWasProvided && !SaveArq5EncryptionPasswordForActiveBackupPlanWithStorageLocationDbIdAndBackupSetUUID(theEncryptionPassword, theStorageLocationId, theComputerUUID, ref error)) {
                return null;
            }

            return arq5Tree;
        }

        public Boolean UpdateStorageLocation(long theSLDbId, String theUsername, String thePassword, String thePrivateKeyPath, String thePrivateKeyPassphrase, String theHostname, long? thePort, String thePath, ref FError error)
        {
            // Sets the new username, credentials, key path and address, tests them by listing the
            // root, and saves the location only after the test passes. A null password or
            // passphrase deletes the stored secret instead of keeping it.
            StorageLocation sl = StorageLocationWithDbId(theSLDbId, ref error);
            if (sl == null) {
                return false;
            }
            // Read now, so that settings which fail the connection test leave the stored secrets
            // as they were.
            FError oldSecretError = null;
            // Both lookups share oldSecretError. A secret that isn't found comes back as null, and
            // RestoreStorageLocationSecrets treats null as "delete".
            Secret oldPassword = Secret.ExistingPasswordForStorageLocationId(theSLDbId, ref oldSecretError);
            Secret oldPrivateKeyPassphrase = Secret.ExistingPrivateKeyPassphraseForStorageLocationId(theSLDbId, ref oldSecretError);

            sl.Username = theUsername;
            if (thePassword != null) {
                // The secrets are written or deleted before the connection test, which reads them
                // from the secret store.
                if (!Secret.NewPasswordForStorageLocationId(thePassword, theSLDbId).Save(ref error)) {
                    return false;
                }
                sl.HasPassword = true;
            } else {
                if (!Secret.DeleteExistingPasswordForStorageLocationId(theSLDbId, ref error)) {
                    return false;
                }
                sl.HasPassword = false;
            }
            
            sl.PrivateKeyPath = thePrivateKeyPath;
            if (thePrivateKeyPassphrase != null) {
                if (!Secret.NewPrivateKeyPassphraseForStorageLocationId(thePrivateKeyPassphrase, theSLDbId).Save(ref error)) {
                    return false;
                }
                sl.HasPrivateKeyPassphrase = true;
            } else {
                if (!Secret.DeleteExistingPrivateKeyPassphraseForStorageLocationId(theSLDbId, ref error)) {
                    return false;
                }
                sl.HasPrivateKeyPassphrase = false;
            }
            
            sl.Hostname = theHostname;
            sl.Port = thePort;
            sl.Path = thePath;
            
            // The test has two parts: the filesystem view must build and the root "/" must list.
            // If either fails, the old secrets are put back and the changed fields in sl are not
            // saved.
            StorageLocationFS sfs = StorageLocationFS.New(sl, null, ref error);
            if (sfs == null) {
                RestoreStorageLocationSecrets(theSLDbId, oldPassword, oldPrivateKeyPassphrase);
                return false;
            }
            if (sfs.ItemsByName("/", null, ref error) == null) {
                RestoreStorageLocationSecrets(theSLDbId, oldPassword, oldPrivateKeyPassphrase);
                return false;
            }

            // SaveStorageLocation returns the stored location, or null with error set.
            sl = SaveStorageLocation(sl, ref error);
            if (sl == null) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Puts back the secrets a location had before an update (a null one is deleted).
        /// </summary>
        private static void RestoreStorageLocationSecrets(long theSLDbId, Secret theOldPassword, Secret theOldPrivateKeyPassphrase)
        {
            // Restore errors land in a local that is never read, so the error the caller sees is
            // the one from the failed test.
            FError restoreError = null;
            if (theOldPassword != null) {
                theOldPassword.Save(ref restoreError);
            } else {
                Secret.DeleteExistingPasswordForStorageLocationId(theSLDbId, ref restoreError);
            }
            if (theOldPrivateKeyPassphrase != null) {
                theOldPrivateKeyPassphrase.Save(ref restoreError);
            } else {
                Secret.DeleteExistingPrivateKeyPassphraseForStorageLocationId(theSLDbId, ref restoreError);
            }
        }

        /// <summary>
        /// Accepts only hostnames ending in ".amazonaws.com". It finds the AWS region from the
        /// current hostname, then replaces the hostname with that region's dual-stack or standard
        /// S3 hostname and saves the location.
        /// </summary>
        public Boolean SetDualStackHostname(long theSLDbId, Boolean theUseDualStack, ref FError error)
        {
            StorageLocation sl = StorageLocationWithDbId(theSLDbId, ref error);
            if (sl == null)
                return false;

            String hostname = sl.Hostname;
            if (!hostname.EndsWith(".amazonaws.com"))
            {
                error = new FError(GetErrorDomain(), -1, "invalid hostname (not AWS): " + hostname);
                return false;
            }
            // A hostname under amazonaws.com that maps to no known region is rejected, and nothing
            // is changed.
            AWSRegion awsRegion = AWSRegion.GetAWSRegionWithHostname(hostname);
            if (awsRegion == null)
            {
                error = new FError(GetErrorDomain(), -1, "AWS region not found for hostname: " + hostname);
                return false;
            }
            if (theUseDualStack)
                hostname = awsRegion.DualStackS3Hostname;
            else
                hostname = awsRegion.S3Hostname;
            sl.Hostname = hostname;
            sl = SaveStorageLocation(sl, ref error);
            if (sl == null)
                return false;
            return true;
        }

        public Activity DownloadBackupSet(long theStorageLocationId, String theBackupSetUUID, JObject destinationParams, ref FError error)
        {
            StorageLocation sl = StorageLocationWithDbId(theStorageLocationId, ref error);
            if (sl == null)
            {
                return null;
            }

            // The destination comes from destinationParams. A mountPoint starting with "//" is
            // joined with relativePath, for example "//host/share" and "Backups/Set" become one
            // UNC path. Any other mountPoint, or a null one, falls back to the "path" value.
            String destinationPath = null;
            String mountPoint = JObjects.StringValue(destinationParams, "mountPoint");
            String relativePath = JObjects.StringValue(destinationParams, "relativePath");
            if (mountPoint != null && mountPoint.StartsWith("//"))
            {
                // assume UNC path and just combine them:
                destinationPath = Strings.GetStringByAppendingPathComponent(mountPoint, relativePath);
            }
            else
            {
                destinationPath = JObjects.StringValue(destinationParams, "path");
            }

            DateTime now = DateTime.UtcNow;
            // One random UUID names both the activity and its logger, so the log paths and the
            // activity record match.
            String activityUUID = Strings.StringWithRandomUUID();
            ActivityLogger activityLogger = ActivityLogger.NewDownloadLogger(theBackupSetUUID, now, activityUUID);

            // The activity is a "download" in the "Initializing" state that carries the backup set
            // UUID, the log paths and the destination path. The slot where the upload activity
            // passes the storage location id is null here.
            Activity activity = new Activity(now, now, Activity.CURRENT_DATA_VERSION, activityUUID, "download", "", "Initializing", 0, 0, null, null, 0, 0, null, null, null, false, null, theBackupSetUUID, null, null, activityLogger.LocalLogPath, activityLogger.RemoteLogDir, 0, null, null, null, destinationPath, null);
            // The activity is stored before the agent is called. If the agent then fails, the
            // method returns null while the inserted record stays.
            if (!InsertActivity(activity, ref error))
            {
                return null;
            }
            Boolean ret = false;
            FError myError = null;
            // The agent call runs through the main queue, and its outcome returns through the
            // captured locals ret and myError.
            DispatchQueue.GetMainQueue().ProcessSync(() =>
            {
                ret = _agent.DownloadBackupSet(activity, activityLogger, sl, theBackupSetUUID, destinationPath, ref myError);
            });
            if (!ret)
            {
                error = myError;
                return null;
            }
            return activity;
        }

        public void AbortBackupSetDownload(String theActivityUUID)
        {
            // Only the activity UUID is passed, and the agent call runs through the main queue
            // like the start call.
            DispatchQueue.GetMainQueue().ProcessSync(() =>
            {
                _agent.AbortBackupSetDownload(theActivityUUID);
            });
        }

        /// <summary>
        /// Checks that the folder name looks like a UUID, refuses a name that already exists at the
        /// location's root, records an "upload" activity with the storage location id, and hands
        /// the work to the agent. Every refusal returns null with error set before any activity is
        /// stored.
        /// </summary>
        public Activity UploadBackupSet(long theStorageLocationId, String theLocalBackupSetPath, ref FError error)
        {
            // Make sure it's a UUID:
            String backupSetUUID = Strings.GetLastPathComponent(theLocalBackupSetPath);
            // \S accepts any non-space character, so only the 8-4-4-4-12 shape is checked and the
            // characters need not be hex. For example, "zzzzzzzz-zzzz-zzzz-zzzz-zzzzzzzzzzzz"
            // passes.
            Match m = new Regex("^\\S{8}-\\S{4}-\\S{4}-\\S{4}-\\S{12}$").Match(backupSetUUID);
            if (!m.Success)
            {
                error = new FError(GetErrorDomain(), -1, "Backup set folder name must be a UUID.");
                return null;
            }

            // don't overwrite existing backup set, make sure the storage location doesn't already have a backup set with that UUID...
            StorageLocation sl = StorageLocationWithDbId(theStorageLocationId, ref error);
            if (sl == null)
            {
                return null;
            }
            StorageLocationFS storageLocationFS = StorageLocationFS.New(sl, null, ref error);
            if (storageLocationFS == null)
            {
                return null;
            }
            // The duplicate check looks only at names in the root listing of the location.
            Dictionary<String, Item> itemsByName = storageLocationFS.ItemsByName("/", null, ref error);
            if (itemsByName == null)
            {
                return null;
            }
            if (itemsByName.ContainsKey(backupSetUUID))
            {
                error = new FError(GetErrorDomain(), -1, "A backup set with the name " + backupSetUUID + " already exists at " + sl.Name);
                return null;
            }

            DateTime now = DateTime.UtcNow;
            String activityUUID = Strings.StringWithRandomUUID();
            // The upload activity uses NewDownloadLogger as well, keyed by the backup set UUID
            // taken from the folder name.
            ActivityLogger activityLogger = ActivityLogger.NewDownloadLogger(backupSetUUID, now, activityUUID);

            Activity activity = new Activity(now, now, Activity.CURRENT_DATA_VERSION, activityUUID, "upload", "", "Initializing", 0, 0, null, null, 0, 0, null, null, null, false, null, backupSetUUID, null, theStorageLocationId, activityLogger.LocalLogPath, activityLogger.RemoteLogDir, 0, null, null, null, null, null);
            if (!InsertActivity(activity, ref error))
            {
                return null;
            }
            Boolean ret = false;
            FError myError = null;
            // As with download, the agent result comes back through ret and myError, and a failure
            // leaves the inserted activity in place.
            DispatchQueue.GetMainQueue().ProcessSync(() =>
            {
                ret = _agent.UploadBackupSet(activity, activityLogger, sl, theLocalBackupSetPath, ref myError);
            });
            if (!ret)
            {
                error = myError;
                return null;
            }
            return activity;
        }

        public void AbortBackupSetUpload(String theActivityUUID)
        {
            DispatchQueue.GetMainQueue().ProcessSync(() =>
            {
                _agent.AbortBackupSetUpload(theActivityUUID);
            });
        }
        
        /// <summary>
        /// Lists one folder at the storage location and maps each name to {"isDirectory": …},
        /// adding "fileSize" only for files. For example, a file gives {"a.dat": {"isDirectory":
        /// false, "fileSize": 512}}. An empty folder gives an empty object.
        /// </summary>
        public Dictionary<String, Object> ItemsByNameJSON(long theSLDbId, String theRelativePath, ref FError error)
        {
            StorageLocation sl = StorageLocationWithDbId(theSLDbId, ref error);
            if (sl == null)
            {
                return null;
            }
            StorageLocationFS sfs = StorageLocationFS.New(sl, null, ref error);
            if (sfs == null)
            {
                return null;
            }
            Dictionary<String, Item> itemsByName = sfs.ItemsByName(theRelativePath, null, ref error);
            if (itemsByName == null)
            {
                return null;
            }
            
            Dictionary<String, Object> json = new Dictionary<String, Object>();
            foreach (String name in itemsByName.Keys) {
                Item item = itemsByName[name];
                Dictionary<String, Object> itemJSON = new Dictionary<string, object>();
                itemJSON["isDirectory"] = item.IsDirectory;
                if (!item.IsDirectory) {
                    itemJSON["fileSize"] = item.FileSize;
                }
                json[name] = itemJSON;
            }
            return json;
        }

        // Needed to keep the cache around between API calls
        private Arq5Repo CachedArq5Repo(String theComputerUUID, long theStorageLocationId, String theEncryptionPassword, String theBucketUUID, ref FError error)
        {
            // The key joins the computer UUID, location id, password and bucket UUID with ":", so
            // each password gets its own repo. A null password adds empty text to the key, for
            // example "C::B" style gaps.
            String key = theComputerUUID + ":" + theStorageLocationId.ToString() + ":" + theEncryptionPassword + ":" + theBucketUUID;
            // Creation runs under the dictionary's lock, so at most one repo is built per key.
            // Builds for different keys wait for each other. No entry is removed in this file.
            lock (_cachedArq5Repos) {
                if (!_cachedArq5Repos.ContainsKey(key)) {                    
                    StorageLocation theStorageLocation = StorageLocationWithDbId(theStorageLocationId, ref error);
                    if (theStorageLocation == null) {
                        return null;
                    }
                    StorageLocationFS storageLocationFS = StorageLocationFS.New(theStorageLocation, null, ref error);
                    if (storageLocationFS == null) {
                        return null;
                    }
                    // The bucket and the object encryptor are both built with the password. If
                    // either fails, null is returned with error set and nothing is cached.
                    Arq5Bucket arq5Bucket = Arq5Bucket.New(storageLocationFS, theComputerUUID, theBucketUUID, theEncryptionPassword, null, ref error);
                    if (arq5Bucket == null) {
                        return null;
                    }
                    Arq5ObjectEncryptor objectEncryptor = Arq5ObjectEncryptor.New(storageLocationFS, theComputerUUID, theEncryptionPassword, null, ref error);
                    if (objectEncryptor == null) {
                        return null;
                    }
                    // A failed creation is not cached, so a later call with the same arguments
                    // tries again.
                    Arq5Repo arq5Repo = Arq5Repo.New(theStorageLocation, storageLocationFS, objectEncryptor, arq5Bucket, null, ref error);
                    if (arq5Repo == null) {
                        return null;
                    }
                    _cachedArq5Repos[key] = arq5Repo;
                }
                // A cached repo is reused without looking up the storage location again.
                return _cachedArq5Repos[key];
            }
        }
    }
}
