/*
 * Converts older backup-plan formats into saved BackupPlan records, and reads, saves and deletes
 * storage-location rows. BackupPlanFromArq60Snapshot maps a snapshot's plan JSON onto a default
 * BackupPlan and builds its folder plans from the selected keys, or one all-drives plan; it may
 * also store network-volume and password records along the way. AdoptArq5BackupSet validates a
 * password, saves an empty plan and stores the password against the new plan's id, naming the plan
 * from its storage location's provider. Each storage-location query runs inside a _dbq closure
 * that passes its result and FError out through captured locals. Saving writes JSON and
 * timestamps, picks columns by schema version, reloads the row and notifies Delegate; deleting
 * removes the row, reports the location as inactive and clears its cache.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Timers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using log4net;
using log4net.Config;
using Renci.SshNet.Security.Cryptography;
using File = System.IO.File;
using System.Xml.Linq;
using Tasks = System.Threading.Tasks;


namespace Selrinor{
    public partial class ArqServer:AgentDelegate, FenneDorConfigDelegate
    {
        /// <summary>
        /// Returns null with error set when the plan UUID is missing, filesOption is outside 1 to
        /// 3, a network volume or secret cannot be found or saved, or anything throws. Every field
        /// not assigned here keeps the value from BackupPlan.NewWithDefaults.
        /// </summary>
        private BackupPlan BackupPlanFromArq60Snapshot(Snapshot theSnapshot, bool theIsEncrypted, ref FError error){
            // Shared by the network-volume lookup and the main-queue closure below; it is copied
            // into error only on the specific failures that need it.
            FError myError = null;
            try{
                log.Debug ("theSnapshot: " + JsonConvert.SerializeObject (theSnapshot.ToJSON ()));
                // Round-trips PlanJSON through JSON text so the JObjects helpers and indexers can
                // read it as a JObject.
                JObject snapJO = JObject.Parse (JsonConvert.SerializeObject (theSnapshot.PlanJSON));
                BackupPlan ret = BackupPlan.NewWithDefaults ();
                ret.Active = JObjects.BoolValue (snapJO, "active");
                // The version is always the current one, not the snapshot's, so the converted plan
                // is treated as a plan in today's format.
                ret.Version = BackupPlan.CURRENT_BACKUP_PLAN_VERSION;
                ret.IsEncrypted = theIsEncrypted;
                // Optional nested objects are copied only when the key is present; otherwise the
                // default from NewWithDefaults stays.
                if (snapJO["scheduleJSON"] != null)
                    ret.ScheduleJSON = snapJO["scheduleJSON"].ToObject<Dictionary<string,object>> ();
                ret.RetainAll = JObjects.BoolValue (snapJO, "retainAll");
                ret.RetainHours = JObjects.IntValue (snapJO, "retainHours");
                ret.RetainDays = JObjects.IntValue (snapJO, "retainDays");
                ret.RetainWeeks = JObjects.IntValue (snapJO, "retainWeeks");
                ret.RetainMonths = JObjects.IntValue (snapJO, "retainMonths");
                ret.KeepDeletedFiles = JObjects.BoolValue (snapJO, "keepDeletedFiles");
                ret.WakeForBackup = JObjects.BoolValue (snapJO, "wakeForBackup");
                ret.PreventSleep = JObjects.BoolValue (snapJO, "preventSleep");
                ret.NotifyOnError = JObjects.BoolValue (snapJO, "notifyOnError");
                ret.NotifyOnSuccess = JObjects.BoolValue (snapJO, "notifyOnSuccess");
                if (snapJO["transferRateJSON"] != null)
                    ret.TransferRateJSON = snapJO["transferRateJSON"].ToObject<Dictionary<string, object>> ();

                // Each excluded interface entry is re-serialised into a JObject for the
                // ArqNetworkInterface constructor; when the key is absent the plan gets an empty
                // list rather than the default.
                List<ArqNetworkInterface> enis = new List<ArqNetworkInterface> ();
                if (snapJO.ContainsKey ("excludedNetworkInterfaces")) {
                    foreach (Dictionary<string,object> eni in snapJO["excludedNetworkInterfaces"].ToObject<List<Dictionary<string,object>>> ()) {
                        enis.Add (new ArqNetworkInterface (JObject.Parse (JsonConvert.SerializeObject (eni))));
                    }
                }
                ret.ExcludedNetworkInterfaces = enis;
                // Reset to an empty list first so that a snapshot without this key does not carry
                // over the default's contents.
                ret.ExcludedWiFiNetworkNames = new List<string> ();
                if (snapJO["excludedWiFiNetworkNames"] != null)
                    ret.ExcludedWiFiNetworkNames = snapJO["excludedWiFiNetworkNames"].ToObject<List<string>> ();
                if (snapJO["emailReportJSON"] != null)
                    ret.EmailReportJSON = snapJO["emailReportJSON"].ToObject<Dictionary<string, object>> ();
                // The OrNull readers leave the field null when the key is missing, unlike IntValue
                // and BoolValue above.
                ret.NoBackupsAlertDays = JObjects.IntValueOrNull (snapJO, "noBackupsAlertDays");
                ret.Name = JObjects.StringValue (snapJO, "name");
                ret.PlanUUID = JObjects.StringValue (snapJO, "planUUID");
                // Checked before any folder plan, network volume or secret is created, so a plan
                // without a UUID leaves no records behind.
                if (ret.PlanUUID == null) {
                    error = new FError (GetErrorDomain (), -1, "missing uuid in backup plan");
                    return null;
                }
                // A non-positive thread count falls back to 2; for example 0 becomes 2 while 4
                // stays 4.
                ret.ThreadCount = JObjects.IntValue (snapJO, "threadCount");
                if (ret.ThreadCount <= 0)
                    ret.ThreadCount = 2;
                ret.PauseOnBattery = JObjects.BoolValue (snapJO, "pauseOnBattery");
                ret.IncludeNewVolumes = JObjects.BoolValue (snapJO, "includeNewVolumes");
                ret.UseBuzhash = JObjects.BoolValue (snapJO, "useBuzhash");
                ret.BudgetGB = JObjects.DoubleValueOrNull (snapJO, "budgetGB");
                // Same rule as the thread count: a value of 0 or below becomes 25, any positive
                // value is kept.
                ret.CpuUsage = JObjects.IntValue (snapJO, "cpuUsage");
                if (ret.CpuUsage <= 0)
                    ret.CpuUsage = 25;
                ret.PreflightScript = JObjects.StringValue (snapJO, "preflightScript");
                ret.PostflightScript = JObjects.StringValue (snapJO, "postflightScript");

                // Value 1 produces a single all-drives folder plan; 2 and 3 both take the else
                // branch and are handled identically here. Values such as 0 or 4 abort the
                // conversion.
                int filesOption = JObjects.IntValue (snapJO, "filesOption");
                if (filesOption < 1 || filesOption > 3) {
                    error = new FError (GetErrorDomain (), -1, "invalid files option: " + filesOption.ToString ());
                    return null;
                }
                // Keys are freshly generated random UUIDs, so each conversion of the same snapshot
                // yields new folder-plan identities.
                Dictionary<string, BackupFolderPlan> plansByUUID = new Dictionary<string, BackupFolderPlan> ();
                if (filesOption == 1) {
                    // All Drives...
                    BackupFolderPlan plan = new BackupFolderPlan ();
                    plan.IgnoredRelativePaths = new List<string> ();
                    plan.BackupFolderUUID = Strings.StringWithRandomUUID ();
                    plan.Name = "All Drives";
                    plan.SkipDuringBackup = false;
                    plan.SkipIfNotMounted = false;
                    // The plan-wide exclude rules become this folder plan's wildcard excludes;
                    // regex excludes and excluded drives start empty.
                    plan.WildcardExcludes = snapJO["excludeRules"].ToObject<List<string>> ();
                    plan.RegexExcludes = new List<string> ();
                    plan.ExcludedDrives = new List<Dictionary<string, string>> ();
                    plan.BlobStorageClass = JObjects.StringValue (snapJO, "blobStorageClass");
                    // A snapshot without a storage class gets "STANDARD".
                    if (plan.BlobStorageClass == null)
                        plan.BlobStorageClass = "STANDARD";
                    plan.AllDrives = true;
                    plan.UseDiskIdentifier = true;
                    plansByUUID[plan.BackupFolderUUID] = plan;
                } else {
                    // For a network-share plan, makes sure a NetworkVolume record exists for the
                    // UNC path before folder plans refer to it.
                    if (snapJO.ContainsKey ("smbPath")) {
                        // create network volumes and secrets for network volumes.
                        String nvPath = JObjects.StringValue (snapJO, "smbPath");
                        // A null lookup with error code -2 is read as "not found" and leads to
                        // creating the volume; any other code is returned as the failure. If the
                        // volume already exists, neither it nor its secret is touched.
                        if (NetworkVolume.ExistingWithUNCPath (nvPath, ref myError) == null) {
                            if (myError.Code != -2) {
                                error = myError;
                                return null;
                            }
                            // The last argument records whether the snapshot carried a password,
                            // matching whether a secret is stored just below.
                            NetworkVolume nv = new NetworkVolume (nvPath, 
                                                                  "smb",
                                                                  JObjects.StringValue (snapJO, "smbUsername"),
                                                                  snapJO.ContainsKey ("smbPassword"));
                            if (!nv.Save (ref error))
                                return null;
                            // The password is saved as a separate Secret keyed by the UNC path,
                            // only when the snapshot includes one.
                            if (snapJO.ContainsKey ("smbPassword")) {
                                if (!Secret.NewPasswordForUNCPath (JObjects.StringValue (snapJO, "smbPassword"), nvPath).Save (ref error))
                                    return null;
                            }
                        }
                    }

                    // find the actual non-network root volume. nb: the snapshot JSON doesn't know, which is why we need this.
                    Volume rootVolume = null;
                    // The lookup runs synchronously on the main queue; rootVolume and myError are
                    // captured and read after ProcessSync returns. A failed lookup is only logged
                    // and conversion continues with no identifier remapping.
                    DispatchQueue.GetMainQueue ().ProcessSync (delegate {
                        rootVolume = VolumeManager.Shared.VolumeForPath ("/C", ref myError);	// nb: /C is always a local volume.
                    });
                    if (rootVolume == null)
                        log.Error ("failed to find volume for /C: " + myError.Description);
                    // lookup actual diskidentifier of the root channel as a string so we can compare it
                    string rootDiskIdentifier = null;
                    if (rootVolume != null) {
                        // Looks for a snapshot volume mounted at /C whose recorded disk identifier
                        // differs from the current /C volume's. For example, a snapshot that
                        // recorded /C as "A" while /C is now "B" sets rootDiskIdentifier to "A",
                        // so keys on "A" are moved to "B" below. If the identifiers already match,
                        // nothing needs remapping and it stays null.
                        foreach (SnapshotVolume sv in theSnapshot.SnapshotVolumesByDiskIdentifier.Values) {
                            if (sv.MountPoint != null && sv.MountPoint.Equals ("/C")
                                    && sv.DiskIdentifier != null && !sv.DiskIdentifier.Equals (rootVolume.DiskIdentifier)) {
                                // hold it
                                rootDiskIdentifier = sv.DiskIdentifier;
                                break;
                            }
                        }
                    }

                    // selectedKeys, which might be null...
                    List<string> selectedKeys = null;
                    // When selectedKeys is absent, no folder plans are built and the result has an
                    // empty folder-plan map.
                    if (snapJO["selectedKeys"] != null)
                        selectedKeys = snapJO["selectedKeys"].ToObject<List<string>> ();

                    if (selectedKeys != null) {
                        foreach (string key in selectedKeys) {
                            // Keys have the form "diskIdentifier:path", e.g. "X:/Users/me" gives
                            // disk "X" and path "/Users/me". Only the first two pieces are used,
                            // so anything after a second colon is dropped.
                            String[] comps = key.Split (new Char[] { ':' });
                            string diskIdentifier = comps [0];
                            string path = comps [1];
                            BackupFolderPlan plan = new BackupFolderPlan ();
                            plan.IgnoredRelativePaths = new List<string> ();
                            plan.BackupFolderUUID = Strings.StringWithRandomUUID ();
                            // The folder plan is named after the last path component, e.g.
                            // "/Users/me" gives "me".
                            plan.Name = Strings.GetLastPathComponent (path);
                            plan.SkipDuringBackup = false;
                            plan.SkipIfNotMounted = false;
                            plan.WildcardExcludes = snapJO["excludeRules"].ToObject<List<string>> ();
                            plan.RegexExcludes = new List<string> ();
                            plan.ExcludedDrives = new List<Dictionary<string, string>> ();
                            plan.BlobStorageClass = JObjects.StringValue (snapJO, "blobStorageClass");
                            if (plan.BlobStorageClass == null)
                                plan.BlobStorageClass = "STANDARD";
                            plan.AllDrives = false;
                            // For a network share the folder is located by path under the UNC root
                            // rather than by disk identifier; the disk identifier from the key is
                            // not used.
                            if (snapJO.ContainsKey ("smbPath")) {
                                plan.UseDiskIdentifier = false;
                                String nvPath = JObjects.StringValue (snapJO, "smbPath");
                                plan.LocalPath = Strings.GetStringByAppendingPathComponent (nvPath, path);
                                plan.LocalMountPoint = nvPath;
                            } else {
                                plan.UseDiskIdentifier = true;
                                plan.DiskIdentifier = diskIdentifier;
                                plan.RelativePath = path;
                                // Mount point and volume name come from the snapshot's volume for
                                // this identifier. A key naming an unknown identifier makes the
                                // indexer throw, which the outer catch turns into an error.
                                SnapshotVolume sv = theSnapshot.SnapshotVolumesByDiskIdentifier [diskIdentifier];
                                plan.LocalMountPoint = sv.MountPoint;
                                plan.LocalPath = Strings.GetStringByAppendingPathComponent (sv.MountPoint, path);
                                plan.VolumeName = sv.Name;
                                // Only folders on the old /C identifier are redirected to the
                                // current one; their mount point and local path stay as the
                                // snapshot recorded them.
                                if (Objects.AreEqual (diskIdentifier, rootDiskIdentifier)) {
                                    plan.DiskIdentifier = rootVolume.DiskIdentifier;
                                    log.Debug ("using new root disk identifier " + plan.DiskIdentifier + " for " + plan.LocalMountPoint);
                                }
                            }
                            plansByUUID [plan.BackupFolderUUID] = plan;
                        }
                    }
                }
                // Replaces the defaults' folder-plan map entirely with the plans built above.
                ret.BackupFolderPlansByUUID = plansByUUID;
                return ret;
            }catch(Exception e){
                log.Debug (e.ToString ());
                error = new FError (GetErrorDomain (), -1, e.Message);
                return null;
            }
        }
        /// <summary>
        /// Requires a password and, when asked, validates it by listing the set's buckets; a null
        /// listing means failure with error set by that call. It then creates a plan with no folder
        /// plans, checks that no active plan already uses this UUID and location, saves it, and
        /// stores the password against the saved plan's id. The secret must come after saving
        /// because PlanDbId only exists then; if storing the secret fails, the plan stays saved.
        /// </summary>
        private BackupPlan AdoptArq5BackupSet (StorageLocation theSL, StorageLocationFS theSLFS, String theBackupSetUUID, String theEncryptionPassword, bool theValidateEncryptionPassword, ref FError error) {
            if (theEncryptionPassword == null) {
                error = new FError (GetErrorDomain (), FErrorCode.NoEncryptionPassword, "missing password for " + theBackupSetUUID);
                return null;
            }
            if (theValidateEncryptionPassword) {
                if (Arq5Bucket.Buckets (theSLFS, theBackupSetUUID, theEncryptionPassword, null, ref error) == null) {
                    return null;
                }
            }

            BackupPlan plan = BackupPlan.NewWithDefaults ();
            plan.Name = NameForArq5BackupSetWithStorageLocation (theSL);
            plan.IsEncrypted = true;
            // The adopted plan starts with no folder plans; NeedsArq5Buckets marks it as still
            // needing its buckets.
            plan.BackupFolderPlansByUUID.Clear ();
            plan.StorageLocationDbId = theSLFS.StorageLocationDbId;
            // The backup set's UUID becomes the plan UUID, which is what the active-plan check
            // below compares.
            plan.PlanUUID = theBackupSetUUID;
            plan.NeedsArq5Buckets = true;

            if (!ValidateNoActiveBackupPlan (plan.PlanUUID, plan.StorageLocationDbId, ref error)) {
                return null;
            }
            // SaveBackupPlan returns the stored plan, and reassigning it gives access to PlanDbId
            // for the secret.
            plan = SaveBackupPlan (plan, ref error);
            if (plan == null) {
                return null;
            }
            if (!Secret.NewDeprecatedEncryptionPasswordForBackupPlanDbId (theEncryptionPassword, plan.PlanDbId.Value).Save (ref error)) {
                return null;
            }
            return plan;
        }

        /// <summary>
        /// Derives a display name from the provider type; providers not listed keep "Backup Plan".
        /// For example, a folder location at "/Volumes/Backup/Arq" becomes "To Arq", and an SFTP
        /// location on host h becomes "To h".
        /// </summary>
        private String NameForArq5BackupSetWithStorageLocation (StorageLocation theSL) {
            String name = "Backup Plan";
            if (theSL.ProviderType.Equals (ProviderType.S3)) {
                // The S3 name uses the region's short display name, so it depends on the region
                // name resolving to a known AWSRegion.
                AWSRegion region = AWSRegion.GetAWSRegionWithName (theSL.RegionName);
                name = "To AWS " + region.ShortDisplayName;
            } else if (theSL.ProviderType.Equals (ProviderType.SFTP)) {
                name = "To " + theSL.Hostname;
            } else if (theSL.ProviderType.Equals (ProviderType.GOOGLE_DRIVE)) {
                name = "To Google Drive Storage";
            } else if (theSL.ProviderType.Equals (ProviderType.DROPBOX)) {
                name = "To Dropbox";
            } else if (theSL.ProviderType.Equals (ProviderType.GOOGLE_CLOUD_STORAGE)) {
                name = "To Google Cloud Storage";
            } else if (theSL.ProviderType.Equals (ProviderType.ONE_DRIVE)) {
                name = "To OneDrive";
            } else if (theSL.ProviderType.Equals (ProviderType.SHARE_POINT)) {
                name = "To SharePoint";
            } else if (theSL.ProviderType.Equals (ProviderType.AMAZON_DRIVE)) {
                name = "To Amazon Drive";
            } else if (theSL.ProviderType.Equals (ProviderType.FOLDER)) {
                name = "To " + Strings.GetLastPathComponent (theSL.Path);
            } else if (theSL.ProviderType.Equals (ProviderType.B2)) {
                name = "To B2";
            } else if (theSL.ProviderType.Equals (ProviderType.WASABI)) {
                name = "To Wasabi";
            } else if (theSL.ProviderType.Equals (ProviderType.FILEBASE)) {
                name = "To Filebase";
            } else if (theSL.ProviderType.Equals (ProviderType.MEGAS4)) {
                name = "To Mega S4";
            } else if (theSL.ProviderType.Equals (ProviderType.STORJ)) {
                name = "To Storj";
            } else if (theSL.ProviderType.Equals (ProviderType.S3_COMPATIBLE)) {
                name = "To " + theSL.Hostname;
            }
            return name;
        }

        // ==============================
        //	StorageLocations
        // ==============================
        /**
         * List of StorageLocation.
         * On failure, error is set and null is returned.
         */
        public List<StorageLocation> ActiveStorageLocations (ref FError error) {
            // The query keeps only rows with active = 1, ordered by id; ret becomes non-null as
            // soon as the query succeeds.
            List<StorageLocation> ret = null;
            FError myError = null;
            // The closure runs on the database queue; results and errors leave it only through the
            // captured ret and myError.
            this._dbq.InDatabase (delegate (ArqDatabase db) {
                using (ArqResultSet rs = db.ExecuteQuery ("SELECT * FROM storage_locations WHERE active = 1 ORDER BY id")) {
                    if (rs == null) {
                        myError = db.LastError ();
                        return;
                    }
                    ret = new List<StorageLocation> ();
                    while (rs.Next ()) {
                        StorageLocation sl = StorageLocation.New (rs, ref myError);
                        if (sl == null) {
                            return;
                        }
                        ret.Add (sl);
                    }
                }
            });
            // error is copied only when no list was produced.
            if (ret == null) {
                error = myError;
            }
            return ret;
        }

        /// <summary>
        /// Returns every row, active or not, with no filter on sync state. Each StorageLocation is
        /// built directly from the json column and row id, with true as the third constructor
        /// argument, rather than through StorageLocation.New.
        /// </summary>
        public List<StorageLocation> AllStorageLocationsWithoutSyncNeeded (ref FError error) {
            List<StorageLocation> ret = null;
            FError myError = null;
            this._dbq.InDatabase (delegate (ArqDatabase db) {
                using (ArqResultSet rs = db.ExecuteQuery ("SELECT * FROM storage_locations ORDER BY id")) {
                    if (rs == null) {
                        myError = db.LastError ();
                        return;
                    }
                    ret = new List<StorageLocation> ();
                    while (rs.Next ()) {
                        // A row whose json cannot be parsed stops the loop, and the list read so
                        // far is returned.
                        JObject slJO = JSONSerialization.JObjectWithString (rs.GetStringForColumn ("json"), ref myError);
                        if (slJO == null) {
                            return;
                        }
                        long dbId = rs.GetLongForColumn ("id");
                        StorageLocation sl = new StorageLocation (slJO, dbId, true);
                        ret.Add (sl);
                    }
                }
            });
            if (ret == null) {
                error = myError;
            }
            return ret;
        }

        /// <summary>
        /// Returns every row, active or not, ordered by id. If any row fails to load, ret is reset
        /// to null, so the caller gets either the full list or null with the error, never a partial
        /// list.
        /// </summary>
        public List<StorageLocation> AllStorageLocations (ref FError error) {
            List<StorageLocation> ret = null;
            FError myError = null;
            this._dbq.InDatabase (delegate (ArqDatabase db) {
                using (ArqResultSet rs = db.ExecuteQuery ("SELECT * FROM storage_locations ORDER BY id")) {
                    if (rs == null) {
                        myError = db.LastError ();
                        return;
                    }
                    ret = new List<StorageLocation> ();
                    while (rs.Next ()) {
                        StorageLocation sl = StorageLocation.New (rs, ref myError);
                        if (sl == null) {
                            ret = null;
                            return;
                        }
                        ret.Add (sl);
                    }
                }
            });
            if (ret == null)
                error = myError;
            return ret;
        }

        /// <summary>
        /// Returns the first active location with the ARQ_PREMIUM provider; since rows are ordered
        /// by id, the lowest id wins. Code -2 signals "not found", the same convention
        /// StorageLocationWithDbId uses.
        /// </summary>
        public StorageLocation ArqPremiumStorageLocation (ref FError error) {
            List<StorageLocation> sls = ActiveStorageLocations (ref error);
            if (sls == null)
                return null;
            foreach (StorageLocation sl in sls) {
                if (sl.ProviderType.Equals (ProviderType.ARQ_PREMIUM))
                    return sl;
            }
            error = new FError (GetErrorDomain (), -2, "Arq Premium storage location not found");
            return null;
        }

        /// <summary>
        /// Chains four steps: local license, premium storage location, that location's stored
        /// password, then the service call with password, computer serial and plan UUID. The first
        /// step that fails returns null with its own error. The result has the keys
        /// "totalStoredSize" and "dateUpdated".
        /// </summary>
        public Dictionary<string, object> ArqPremiumStoredSize (string thePlanUUID, ref FError error) {
            ArqLicense license = ArqLicense.NewFromLocalFile (ref error);
            if (license == null) {
                return null;
            }
            StorageLocation sl = ArqPremiumStorageLocation (ref error);
            if (sl == null) {
                return null;
            }
            Secret secret = Secret.ExistingPasswordForStorageLocationId (sl.DbId.Value, ref error);
            if (secret == null) {
                return null;
            }
            ArqService service = new ArqService ();
            JObject sizeJO = service.GetArqPremiumStoredSize (secret.StringValue, license.ComputerSerial, thePlanUUID, ref error);
            if (sizeJO == null) {
                return null;
            }
            Dictionary<string, object> ret = new Dictionary<string, object> ();
            ret["totalStoredSize"] = sizeJO.Value<long> ("totalStoredSize");
            JToken dateJson = sizeJO["dateUpdated"];
            // dateUpdated is formatted only when the token is a JSON date; a missing token or one
            // of another type yields null.
            ret["dateUpdated"] = dateJson != null && dateJson.Type == JTokenType.Date ? StatsISO8601 ((DateTime) dateJson) : null;
            return ret;
        }

        /**
         * Nil if not found.
         */
        public StorageLocation StorageLocationWithDbId (long theDBId, ref FError error) {
            // A missing row yields null with error code -2, which lets callers tell "not found"
            // apart from a query failure. If StorageLocation.New fails, myError holds its error
            // instead.
            StorageLocation ret = null;
            FError myError = null;
            this._dbq.InDatabase (delegate (ArqDatabase db) {
                using (ArqResultSet rs = db.ExecuteQuery ("SELECT * FROM storage_locations WHERE id = ?", new List<object> { theDBId })) {
                    if (rs == null) {
                        myError = db.LastError ();
                        return;
                    }
                    if (!rs.Next ()) {
                        myError = new FError (GetErrorDomain (), -2, "storage location not found");
                        return;
                    }
                    ret = StorageLocation.New (rs, ref myError);
                }
            });
            if (ret == null) {
                error = myError;
            }
            return ret;
        }

        /// <summary>
        /// Saves with sync_needed set to 1 on schemas that have that column.
        /// </summary>
        public StorageLocation SaveStorageLocation (StorageLocation theStorageLocation, ref FError error) {
            return SaveStorageLocation (theStorageLocation, true, ref error);
        }

        /// <summary>
        /// Inserts when DbId is null and updates otherwise, then reloads the row so the caller
        /// receives it as stored. A missing UUID is rejected before any work is done. On failure it
        /// returns null with error set.
        /// </summary>
        public StorageLocation SaveStorageLocation (StorageLocation theStorageLocation, bool setSyncNeeded, ref FError error) {
            FError myError = null;
            StorageLocation ret = null;
            if (theStorageLocation.UUID == null) {
                error = new FError (GetErrorDomain (), -1, "missing uuid in storage location");
                return null;
            }
            // Timestamps are written into this dictionary before serialising so the stored json
            // carries them; the same instant feeds the created_time and updated_time columns.
            Dictionary<String, object> slJSON = theStorageLocation.ToJSON ();
            DateTime updatedDateUtc = DateTime.UtcNow;

            // ensure creationTime is inserted into json:
            if (!theStorageLocation.DbId.HasValue) {
                // this insert
                Dictionaries.SetDate (slJSON, "creationTime", updatedDateUtc);
            } else if (!theStorageLocation.CreationDateUtc.HasValue) {
                // An existing row whose json lacks a creation time gets the current time, so after
                // this save its creation and update times are equal.
                log.Debug ("setting missing StorageLocation.CreationDateUtc");
                Dictionaries.SetDate (slJSON, "creationTime", updatedDateUtc);
            }
            Dictionaries.SetDate (slJSON, "updateTime", updatedDateUtc);

            // A serialisation failure returns before the database is touched.
            String jsonString = JSONSerialization.StringWithObject (slJSON, ref error);
            if (jsonString == null) {
                return null;
            }

            this._dbq.InDatabase (delegate (ArqDatabase db) {
                // The result set is discarded; only a null result is treated as a failure that
                // stops the save.
                using (ArqResultSet rs = db.ExecuteQuery ("PRAGMA foreign_keys")) {
                    if (rs == null) {
                        myError = db.LastError ();
                        return;
                    }
                }
                // Statements for schema versions below 15 never write sync_needed, so
                // setSyncNeeded has no effect there.
                if (_serverDBSchemaVersion.Value < 15) {
                    if (!theStorageLocation.DbId.HasValue) {
                        // insert
                        if (!db.ExecuteUpdate (@"INSERT INTO storage_locations (active, created_time, updated_time, json, name, plan_type, provider_type
                                            ) VALUES (?, ?, ?, ?, ?, ?, ?)",
                                new List<object> {
                                    theStorageLocation.Active,
                                    Dates.TimeIntervalSince1970 (updatedDateUtc),
                                    Dates.TimeIntervalSince1970 (updatedDateUtc),
                                    jsonString,
                                    theStorageLocation.Name,
                                    theStorageLocation.PlanType,
                                    theStorageLocation.ProviderType
                                })
                        ) {
                            myError = db.LastError ();
                            return;
                        }
                        // Read inside the same closure, directly after the insert, so it is this
                        // insert's row id.
                        long dbId = db.LastInsertRowId;

                        // parse the original JSON again and insert the id, so ret is the same object.
                        try {
                            // Builds ret from the exact JSON text that was stored plus the new row
                            // id; ret then carries that id to the reload after the closure.
                            JObject slJO = JObject.Parse (jsonString);
                            slJSON.Remove ("id");
                            slJO.Add ("id", new JValue (dbId));
                            ret = new StorageLocation (slJO);
                        } catch (Exception e) {
                            myError = new FError (GetErrorDomain (), -1, e.Message);
                        }

                    } else {
                        // Updates change only active, updated_time and json; name, plan_type,
                        // provider_type and created_time keep the values written at insert.
                        if (!db.ExecuteUpdate ("UPDATE storage_locations " +
                                    " SET active = ?," +
                                    " updated_time = ?," +
                                    " json = ?" +
                                    " WHERE id = ?",
                                new List<object> {
                                    theStorageLocation.Active,
                                    Dates.TimeIntervalSince1970 (updatedDateUtc),
                                    jsonString,
                                    theStorageLocation.DbId.Value
                                })
                        ) {
                            myError = db.LastError ();
                            return;
                        }
                        // The caller's object is used only for its DbId in the reload below.
                        ret = theStorageLocation;
                    }
                } else {
                    if (!theStorageLocation.DbId.HasValue) {
                        // insert
                        if (!db.ExecuteUpdate (@"INSERT INTO storage_locations (active, created_time, updated_time, json, sync_needed, name, plan_type, provider_type
                                            ) VALUES (?, ?, ?, ?, ?, ?, ?, ?)",
                                new List<object> {
                                    theStorageLocation.Active,
                                    Dates.TimeIntervalSince1970 (updatedDateUtc),
                                    Dates.TimeIntervalSince1970 (updatedDateUtc),
                                    jsonString,
                                    setSyncNeeded ? 1 : 0,
                                    theStorageLocation.Name,
                                    theStorageLocation.PlanType,
                                    theStorageLocation.ProviderType
                                })
                        ) {
                            myError = db.LastError ();
                            return;
                        }
                        long dbId = db.LastInsertRowId;

                        // parse the original JSON again and insert the id, so ret is the same object.
                        try {
                            JObject slJO = JObject.Parse (jsonString);
                            slJSON.Remove ("id");
                            slJO.Add ("id", new JValue (dbId));
                            ret = new StorageLocation (slJO);
                        } catch (Exception e) {
                            myError = new FError (GetErrorDomain (), -1, e.Message);
                        }

                    } else {
                        // sync_needed is overwritten on every update, so saving with setSyncNeeded
                        // false clears an earlier flag.
                        if (!db.ExecuteUpdate ("UPDATE storage_locations " +
                                    " SET active = ?," +
                                    " updated_time = ?," +
                                    " json = ?," +
                                    " sync_needed = ?" +
                                    " WHERE id = ?",
                                new List<object> {
                                    theStorageLocation.Active,
                                    Dates.TimeIntervalSince1970 (updatedDateUtc),
                                    jsonString,
                                    setSyncNeeded ? 1 : 0,
                                    theStorageLocation.DbId.Value
                                })
                        ) {
                            myError = db.LastError ();
                            return;
                        }
                        ret = theStorageLocation;
                    }
                }
            });

            // ret is null when a statement failed or when the post-insert JSON rebuild failed.
            if (ret == null) {
                error = myError;
                return null;
            }

            // The reload returns the row as StorageLocation.New reads it. If it fails, null is
            // returned even though the write succeeded.
            ret = StorageLocationWithDbId (ret.DbId.Value, ref error);
            if (ret == null) {
                return null;
            }

            // Insert versus update is decided from the caller's object, because ret always has a
            // DbId after the reload.
            if (Delegate != null) {
                if (theStorageLocation.DbId.HasValue) {
                    Delegate.ArqServerStorageLocationWasModified (ret);
                } else {
                    Delegate.ArqServerStorageLocationWasAdded (ret);
                }
            }

            // Only on updates of SFTP locations: the generated key file is removed when the
            // location is inactive or its PrivateKeyPath is that generated file. A failed removal
            // is only logged and does not change the result.
            if (theStorageLocation.DbId.HasValue && theStorageLocation.ProviderType.Equals ("sftp")) {
                // check for orphaned sftp private key
                String generatedPrivKeyPath = theStorageLocation.GeneratedPrivateKeyPath ();
                if (FileManager.SharedFileManager.ItemExistsAtPath (generatedPrivKeyPath)) {
                    if (!theStorageLocation.Active || (theStorageLocation.PrivateKeyPath != null && theStorageLocation.PrivateKeyPath.Equals (generatedPrivKeyPath))) {
                        // delete it
                        if (!FileManager.SharedFileManager.RemoveItemAtPath (generatedPrivKeyPath, ref myError)) {
                            log.Error ("failed to delete SFTP private key file: " + myError.Description);
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Loads the location first, so a missing id returns false with error code -2 and the
        /// loaded object is still available to report afterwards. The delete runs in a transaction
        /// that is rolled back when the statement fails. Delegate receives a modification with
        /// Active false rather than a removal. Cache cleanup happens last; its failure is only
        /// logged and the method still returns true.
        /// </summary>
        public bool DeleteStorageLocation (long theDbId, ref FError error) {
            bool ret = false;
            StorageLocation sl = StorageLocationWithDbId (theDbId, ref error);
            if (sl == null) {
                return false;
            }
            FError myError = null;
            // ret is set inside the transaction and read afterwards to decide between failure and
            // the follow-up steps.
            this._dbq.InTransaction (delegate (ArqDatabase db, ref bool rollback) {
                ret = db.ExecuteUpdate ("DELETE FROM storage_locations WHERE id = ?",
                                              new List<object> { theDbId } );
                if (!ret) {
                    myError = db.LastError (); rollback = true;
                    return;
                }
            });
            if (!ret) {
                error = myError;
                return false;
            }

            // The row is gone, so the delegate is told of the location as inactive.
            sl.Active = false;
            if (Delegate != null) {
                Delegate.ArqServerStorageLocationWasModified (sl);
            }

            // remove cached backups
            FError removeErr = null;
            // Runs after the row is deleted; a failure here does not restore the row.
            if (!CachedFile.RemoveBackupsCacheDirForStorageLocationDbId (theDbId, ref removeErr)) {
                log.Error ("error deleting cached data for storage location " + theDbId.ToString () + ": " + removeErr.Description);
            }
            return true;
        }

    }
}
