/*
 * Database helpers for the server's SQLite store, and migration of Selrinor 5 data. Each database
 * operation runs its SQL in a closure passed to _dbq.InDatabase, keeps results and errors in
 * captured locals, and copies them to the ref error parameter only after the closure returns.
 * BackupPlanFromResultSet turns an old plan row into a plan with per-folder plans and saves its
 * passwords as secrets along the way. DecryptorForBackupSetUUID finds a key by trying a stored
 * derived key first, then a given or stored password. items_schema holds one version number, and
 * IncrementSchemaVersion needs _serverDBSchemaVersion to be loaded first.
 */
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Linq;
using System.Net.NetworkInformation;

namespace Selrinor
{
    public partial class ArqServer : AgentDelegate, FenneDorConfigDelegate
    {
        /// <summary>
        /// Logger bound to the declaring type via reflection, so each entry carries the
        /// SelrinorServer type name.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static readonly int SELRINOR5_MAX_PACKED_ITEM_LENGTH = 65536;

        #region SelrinorServer objects
        /// <summary>
        /// Writes uuid into the storage location's JSON column, found by its DbId. It returns false
        /// and sets error if serializing fails or either statement fails. sl.UUID stays changed in
        /// memory even when the database update fails.
        /// </summary>
        private bool SetUUIDOnStorageLocation(string uuid,
                                             StorageLocation sl,
                                             ref FError error)
        {
            // Set before serializing so the new UUID is included in the JSON written below.
            sl.UUID = uuid;
            Dictionary<string, object> sloDict = sl.ToJSON();
            string json = JSONSerialization.StringWithObject(sloDict,
                                                             ref error);
            // A null string means serialization failed and error was already set by
            // StringWithObject, so nothing is written.
            if (json == null)
            {
                return false;
            }
            // The lambda cannot assign the ref parameter, so failures are kept here and copied to
            // error after InDatabase returns.
            FError myError = null;
            bool ret = false;
            _dbq.InDatabase((db) =>
            {
                // If this query fails, the method returns before the UPDATE runs. The result set
                // is only checked for null, then disposed.
                using (ArqResultSet rs = db.ExecuteQuery("PRAGMA foreign_keys"))
                {
                    if (rs == null)
                    {
                        myError = db.LastError();
                        return;
                    }
                }
                List<object> args = new List<object>();
                args.Add(json);
                // DbId must have a value. A null DbId throws here instead of returning false.
                args.Add(sl.DbId.Value);
                if (!db.ExecuteUpdate("UPDATE storage_locations SET json = ? WHERE id = ?",
                                      args))
                {
                    myError = db.LastError();
                    return;
                }
                ret = true;
            });
            // ret only becomes true after the UPDATE succeeds, so any early return from the lambda
            // leads here.
            if (!ret)
            {
                error = myError;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Turns one Selrinor 5 backup plan row into a BackupPlan with Selrinor 6 backup folder
        /// plans. On the way it saves passwords as secrets and can save a network volume, so it has
        /// side effects before returning. Returns null and sets error on any failure, and then
        /// earlier saves are not undone.
        /// </summary>
        public static BackupPlan BackupPlanFromResultSet(ArqResultSet rs,
                                                         ref FError error)
        {
            try
            {
                // A null in a date column would throw at its cast. The catch at the end turns any
                // such exception into a null result with error set.
                bool active = rs.GetBoolForColumn("active");
                DateTime createdDT = (DateTime)rs.GetDateForColumn("created_time");
                DateTime updatedDT = (DateTime)rs.GetDateForColumn("updated_time");
                long dbId = rs.GetLongForColumn("id");
                long slDbId = rs.GetLongForColumn("storage_location_id");
                string blobStorageClass = rs.GetStringForColumn("blob_storage_class");
                int filesOption = rs.GetIntForColumn("files_option");
                List<string> selectedPaths = null;
                // selected_keys holds one path per line. A null column leaves selectedPaths null,
                // while an empty string gives an empty list and so no folder plans below.
                string selectedPathsStr = rs.GetStringForColumn("selected_keys");
                if (selectedPathsStr != null)
                {
                    selectedPaths = new List<string>();
                    if (selectedPathsStr.Length > 0)
                    {
                        foreach (string s in new List<string>(selectedPathsStr.Split('\n')))
                        {
                            string newSelectedPath = s;
                            // Only UNC-style entries that start with two backslashes are
                            // rewritten. When the entry has exactly one colon, the backslashes
                            // before it become forward slashes. For example, \\nas\share:/docs
                            // becomes //nas/share:/docs. Entries with no colon or more than one
                            // colon are kept as they are.
                            if (s.StartsWith("\\\\"))
                            {
                                string[] toks = s.Split(':');
                                if (toks.Length == 2)
                                {
                                    newSelectedPath = toks[0].Replace("\\", "/") + ":" + toks[1];
                                }
                            }
                            selectedPaths.Add(newSelectedPath);
                        }
                    }
                }
                string smbPath = rs.GetStringForColumn("smb_path");
                string smbUserName = rs.GetStringForColumn("smb_username");
                string smbPassword = rs.GetStringForColumn("smb_password");
                List<string> excludes = null;
                // An empty exclude_rules string splits into a list holding one empty string, not
                // an empty list.
                string excludesStr = rs.GetStringForColumn("exclude_rules");
                if (excludesStr != null)
                {
                    excludes = new List<string>(excludesStr.Split('\n'));
                }
                bool isEncrypted = false;
                // The encryption password column is checked for null before it is read, because
                // its presence alone marks the plan as encrypted.
                if (!rs.ColumnIsNull("encryption_password"))
                {
                    isEncrypted = true;
                    string encrypted = rs.GetStringForColumn("encryption_password");
                    // The stored value is decrypted and saved again as a secret keyed by the
                    // plan's database id. A failure to decrypt or save aborts the whole
                    // conversion.
                    string pw = PasswordCryptor.Shared.Decrypt(encrypted, ref error);
                    if (pw == null)
                    {
                        return null;
                    }
                    Secret encPasswordSecret = Secret.NewDeprecatedEncryptionPasswordForBackupPlanDbId(pw, dbId);
                    if (!encPasswordSecret.Save(ref error))
                    {
                        return null;
                    }
                }
                // Unlike the other JSON columns, the schedule defaults to an empty dictionary
                // rather than null when the column is null.
                Dictionary<string, object> scheduleJSON = new Dictionary<string, object>();
                // This overload reports read failures through error, so a failed read stops the
                // conversion here.
                if (!rs.GetStringForColumn("schedule_json", out string scheduleJSONStr, ref error))
                {
                    return null;
                }
                if (scheduleJSONStr != null)
                {
                    scheduleJSON = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(scheduleJSONStr);
                }
                bool retainAll = rs.GetBoolForColumn("retain_all");
                int retainHours = rs.GetIntForColumn("retain_hours");
                int retainDays = rs.GetIntForColumn("retain_days");
                int retainWeeks = rs.GetIntForColumn("retain_weeks");
                int retainMonths = rs.GetIntForColumn("retain_months");
                bool useAPFSSnapshots = rs.GetBoolForColumn("use_apfs_snapshots");
                bool keepDeletedFiles = rs.GetBoolForColumn("keep_deleted_files");
                bool wakeForBackup = rs.GetBoolForColumn("wake_for_backup");
                bool preventSleep = rs.GetBoolForColumn("prevent_sleep");
                bool notifyOnError = rs.GetBoolForColumn("notify_on_error");
                bool notifyOnSuccess = rs.GetBoolForColumn("notify_on_success");
                string transferRateJSONStr = rs.GetStringForColumn("transfer_rate_json");
                Dictionary<string, object> transferRateJSON = null;
                if (transferRateJSONStr != null)
                {
                    transferRateJSON = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(transferRateJSONStr);
                }
                string excludedNICJSON = rs.GetStringForColumn("excluded_network_interfaces");
                List<ArqNetworkInterface> excludedNetworkInterfaces = new List<ArqNetworkInterface>();
                if (excludedNICJSON != null)
                {
                    // Each array element is a string-to-string dictionary that ArqNetworkInterface
                    // is built from. A value of a different shape throws during deserialization
                    // and ends up in the catch.
                    foreach (Dictionary<string, string> dict in Newtonsoft.Json.JsonConvert.DeserializeObject<List<Dictionary<string, string>>>(excludedNICJSON))
                    {
                        excludedNetworkInterfaces.Add(new ArqNetworkInterface(dict));
                    }
                }
                List<string> excludedWiFiNetworkNames = new List<string>();
                string excludedWiFiNetworkNamesStr = rs.GetStringForColumn("excluded_wifi_network_names");
                if (excludedWiFiNetworkNamesStr != null)
                {
                    excludedWiFiNetworkNames.AddRange(excludedWiFiNetworkNamesStr.Split('\n'));
                }
                string emailReportJSONStr = rs.GetStringForColumn("email_report_json");
                Dictionary<string, object> emailReportJSON = null;
                if (emailReportJSONStr != null)
                {
                    emailReportJSON = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(emailReportJSONStr);
                    // The stored password is decrypted and saved as a secret for this plan id. The
                    // decrypted value is then also written back into the dictionary, so
                    // EmailReportJSON carries the plaintext password.
                    if (emailReportJSON.ContainsKey("password"))
                    {
                        // Save plaintext password in SMTP_credentials secret.
                        string encPassword = (string)emailReportJSON["password"];
                        string plaintext = PasswordCryptor.Shared.Decrypt(encPassword, ref error);
                        if (plaintext == null)
                        {
                            return null;
                        }
                        Secret smtpSecret = Secret.NewSMTPPasswordForBackupPlanDbId(plaintext, dbId);
                        if (!smtpSecret.Save(ref error))
                        {
                            return null;
                        }
                        // Replace encrypted SMTP.password value in JSON with plaintext value.
                        emailReportJSON["password"] = plaintext;
                    }
                }
                int? noAlertDays = null;
                // Checked for null first so a missing value stays null instead of reading as 0.
                if (!rs.ColumnIsNull("no_backups_alert_days"))
                {
                    noAlertDays = rs.GetIntForColumn("no_backups_alert_days");
                }
                string name = rs.GetStringForColumn("name");
                string planUUID = rs.GetStringForColumn("plan_uuid");
                int threadCount = rs.GetIntForColumn("thread_count");
                bool pauseOnBattery = rs.GetBoolForColumn("pause_on_battery");
                bool includeNewVolumes = rs.GetBoolForColumn("include_new_volumes");
                bool useBuzhash = rs.GetBoolForColumn("use_buzhash");
                double? budgetGB = null;
                if (!rs.ColumnIsNull("budget_gb"))
                {
                    // As with the schedule, the double read can fail on its own and stops the
                    // conversion with error set.
                    if (!rs.GetDoubleForColumn("budget_gb", out double budgetGB_, ref error))
                    {
                        return null;
                    }
                    budgetGB = budgetGB_;
                }
                long cpuUsage = rs.GetLongForColumn("cpu_usage");
                string preflightScript = rs.GetStringForColumn("preflight_script");
                string postflightScript = rs.GetStringForColumn("postflight_script");

                // The fields read above are copied one to one. Only the folder plans below are
                // built from the old columns rather than copied.
                BackupPlan bp = new BackupPlan();
                // BEGIN Selrinor 5 BackupPlan properties.
                bp.Active = active;
                bp.PlanDbId = dbId;
                bp.CreationDateUtc = createdDT;
                bp.UpdatedDateUtc = updatedDT;
                bp.StorageLocationDbId = slDbId;
                bp.IsEncrypted = isEncrypted;
                bp.ScheduleJSON = scheduleJSON;
                bp.RetainAll = retainAll;
                bp.RetainHours = retainHours;
                bp.RetainDays = retainDays;
                bp.RetainWeeks = retainWeeks;
                bp.RetainMonths = retainMonths;
                bp.UseAPFSSnapshots = useAPFSSnapshots;
                bp.KeepDeletedFiles = keepDeletedFiles;
                bp.WakeForBackup = wakeForBackup;
                bp.PreventSleep = preventSleep;
                bp.NotifyOnError = notifyOnError;
                bp.NotifyOnSuccess = notifyOnSuccess;
                bp.TransferRateJSON = transferRateJSON;
                bp.ExcludedNetworkInterfaces = excludedNetworkInterfaces;
                bp.ExcludedWiFiNetworkNames = excludedWiFiNetworkNames;
                bp.EmailReportJSON = emailReportJSON;
                bp.NoBackupsAlertDays = noAlertDays;
                bp.Name = name;
                bp.PlanUUID = planUUID;
                bp.ThreadCount = threadCount;
                bp.PauseOnBattery = pauseOnBattery;
                bp.IncludeNewVolumes = includeNewVolumes;
                bp.UseBuzhash = useBuzhash;
                bp.BudgetGB = budgetGB;
                bp.CpuUsage = cpuUsage;
                bp.PreflightScript = preflightScript;
                bp.PostflightScript = postflightScript;
                // END Selrinor 5 BackupPlan properties.
                // BEGIN Selrinor 6 BackupPlan properties.
                Dictionary<string, BackupFolderPlan> backupFolderPlansByUUID = new Dictionary<string, BackupFolderPlan>();
                // A files_option of 1 means all files. One folder plan covers every drive, and the
                // SMB columns and selected paths are ignored.
                if (filesOption == 1)
                {
                    // All files.
                    // Create a single backupfolderPlan based on this BackupPlan; makes no changes to this BackupPlan.
                    BackupFolderPlan bfp = new BackupFolderPlan();
                    bfp.IgnoredRelativePaths = new List<string>();
                    bfp.BackupFolderUUID = Strings.StringWithRandomUUID();
                    bfp.Name = "All Drives";
                    bfp.SkipDuringBackup = false;
                    bfp.SkipIfNotMounted = false;
                    bfp.WildcardExcludes = excludes;
                    bfp.RegexExcludes = new List<string>();
                    bfp.ExcludedDrives = new List<Dictionary<string, string>>();
                    bfp.BlobStorageClass = blobStorageClass;
                    // A null blob storage class defaults to STANDARD. The same default is applied
                    // to each per-path folder plan below.
                    if (bfp.BlobStorageClass == null)
                    {
                        bfp.BlobStorageClass = "STANDARD";
                    }
                    bfp.AllDrives = true;
                    bfp.UseDiskIdentifier = true;
                    backupFolderPlansByUUID[bfp.BackupFolderUUID] = bfp;
                }
                else
                {
                    // The network volume is saved before its password secret. If the secret step
                    // fails, the volume stays saved and null is returned.
                    if (smbPath != null)
                    {
                        // The last argument is true only when the row has an SMB password. The
                        // encrypted password itself is handled below.
                        NetworkVolume nv = new NetworkVolume(smbPath, "smb", smbUserName, smbPassword != null);
                        if (!nv.Save(ref error))
                        {
                            return null;
                        }

                        // Save plaintext password in SMB_Credentials secret.
                        if (smbPassword != null)
                        {
                            string plaintext = PasswordCryptor.Shared.Decrypt(smbPassword, ref error);
                            if (plaintext == null)
                            {
                                return null;
                            }
                            // The secret is keyed by the UNC path, not by the plan id as the other
                            // secrets are.
                            Secret secret = Secret.NewPasswordForUNCPath(plaintext, smbPath);
                            if (!secret.Save(ref error))
                            {
                                return null;
                            }
                        }
                    }

                    // Each entry must hold a colon. An entry without one makes pathToks[1] throw,
                    // and a null selectedPaths throws here. In both cases the catch returns null
                    // with error set.
                    foreach (string s in selectedPaths)
                    {
                        string[] pathToks = s.Split(':');
                        // Text before the colon is the disk identifier, and text after it is the
                        // path within that disk or share.
                        string diskIdentifier = pathToks[0];
                        string smbPathNoVol = pathToks[1];

                        // Create a BackupFolderPlan for each selected path.
                        BackupFolderPlan bfp = new BackupFolderPlan();
                        bfp.IgnoredRelativePaths = new List<string>();
                        bfp.BackupFolderUUID = Strings.StringWithRandomUUID();
                        // The folder plan is named after the last component of the path. For
                        // example, X:/docs/work yields the name "work".
                        bfp.Name = Strings.GetLastPathComponent(smbPathNoVol);
                        bfp.SkipDuringBackup = false;
                        bfp.SkipIfNotMounted = false;
                        bfp.WildcardExcludes = excludes;
                        bfp.RegexExcludes = new List<string>();
                        bfp.ExcludedDrives = new List<Dictionary<string, string>>();
                        bfp.BlobStorageClass = blobStorageClass;
                        if (bfp.BlobStorageClass == null)
                        {
                            bfp.BlobStorageClass = "STANDARD";
                        }
                        bfp.AllDrives = false;
                        // With an SMB path, every selected path is resolved under the share. For
                        // example, smbPath //nas/share and entry X:/docs gives LocalPath
                        // //nas/share/docs with the share as mount point, and the disk identifier
                        // is dropped.
                        if (smbPath != null)
                        {
                            // Local_path is (smbPath / path_minus_disk_id).
                            bfp.UseDiskIdentifier = false;
                            bfp.LocalPath = Strings.GetStringByAppendingPathComponent(smbPath, smbPathNoVol);
                            bfp.LocalMountPoint = smbPath;
                        }
                        else
                        {
                            // Use disk identifer
                            bfp.UseDiskIdentifier = true;
                            bfp.DiskIdentifier = diskIdentifier;
                            bfp.RelativePath = smbPathNoVol;
                            // If volume is mounted: Calculate LocalPath based on diskIdentifier, volume name, and path.
                            Volume vol = null;
                            // The volume lookup runs synchronously on the main queue, so vol is
                            // set before the null check below.
                            DispatchQueue.GetMainQueue().ProcessSync(() =>
                            {
                                vol = VolumeManager.Shared.VolumeForDiskIdentifier(diskIdentifier);
                            });
                            // When no volume matches, only DiskIdentifier and RelativePath are
                            // set, and LocalPath, VolumeName and LocalMountPoint stay unset.
                            if (vol != null)
                            {
                                bfp.VolumeName = vol.VolumeName;
                                bfp.LocalMountPoint = vol.MountPoint;
                                bfp.LocalPath = Strings.GetStringByAppendingPathComponent(vol.MountPoint, smbPathNoVol);
                            }
                        }

                        // Keys are fresh random UUIDs, so two identical selected paths still
                        // produce two separate folder plans.
                        backupFolderPlansByUUID[bfp.BackupFolderUUID] = bfp;
                    }
                }

                bp.BackupFolderPlansByUUID = backupFolderPlansByUUID;
                // END Selrinor 6 BackupPlan properties.

                return bp;
            }
            catch (Exception e)
            {
                log.Debug(e.ToString()); // to get stack trace
                // Every exception turns into a -1 error in this server's domain. Secrets and
                // volumes saved before the failure stay saved.
                error = new FError(GetErrorDomain(), -1, e.Message);
                return null;
            }
        }
        #endregion

        #region SelrinorServer
        /// <summary>
        /// Reads the one version number in items_schema. It creates the table if it is missing and
        /// inserts 0 if the table is empty, so a new database reports version 0. Returns null on
        /// failure.
        /// </summary>
        private int? SchemaVersion(ref FError error)
        {
            int? ret = null;
            FError myError = null;
            _dbq.InDatabase((db) =>
            {
                // The table is only created when TableExists says it is missing. A failed CREATE
                // stops the lookup with the database error.
                if (!db.TableExists("items_schema") && !db.ExecuteUpdate("CREATE TABLE IF NOT EXISTS items_schema (version INTEGER NOT NULL PRIMARY KEY)"))
                {
                    myError = db.LastError();
                    log.Error("db create table: error=" + db.LastError().Description);
                    return;
                }
                using (ArqResultSet rs = db.ExecuteQuery("select version FROM items_schema", new List<object>()))
                {
                    if (rs == null)
                    {
                        myError = db.LastError();
                        log.Error("db select from items_schema: error=" + db.LastError().Description);
                        return;
                    }
                    // Only the first row is read, because the schema table is expected to hold a
                    // single row.
                    if (rs.Next())
                    {
                        ret = rs.GetIntForColumn("version");
                    }
                }
                // ret is still null here only when the table had no row, so the starting version 0
                // is inserted.
                if (ret == null)
                {
                    if (!db.ExecuteUpdate("INSERT INTO items_schema (version) VALUES (0)"))
                    {
                        log.Error("db insert into items_schema: error=" + db.LastError().Description);
                        return;
                    }
                    ret = 0;
                }
            });
            // A null result means one of the steps above failed, and the recorded error is passed
            // out.
            if (ret == null)
            {
                error = myError;
                log.Debug("SchemaVersion: error: " + error?.ToString());
            }
            return ret;
        }

        /// <summary>
        /// Raises the stored schema version by one and updates the cached _serverDBSchemaVersion
        /// only if the write succeeds. The cache must already hold a value, because .Value throws
        /// on null.
        /// </summary>
        private bool IncrementSchemaVersion(ref FError error)
        {
            int? ret = null;
            FError myError = null;
            _dbq.InDatabase((db) =>
            {
                // The overload that takes the open database handle does the work, so it can also
                // be called from code already running inside InDatabase.
                ret = IncrementSchemaVersion(_serverDBSchemaVersion.Value,
                                                db,
                                                ref myError);
            });
            if (ret == null)
            {
                error = myError;
                return false;
            }
            _serverDBSchemaVersion = ret;
            return true;
        }

        /// <summary>
        /// Writes theVersion + 1 and returns it. For example, 3 is written as 4 and 4 is returned.
        /// The UPDATE has no WHERE clause because items_schema holds a single row. On failure it
        /// returns null and sets error.
        /// </summary>
        private int? IncrementSchemaVersion(int? theVersion,
                                           ArqDatabase db,
                                           ref FError error)
        {
            List<object> args = new List<object>();
            args.Add(theVersion.Value + 1);
            log.Debug("IncrementSchemaVersion: setting version to " + args[0]);
            if (!db.ExecuteUpdate("UPDATE items_schema SET version = ?", args))
            {
                error = db.LastError();
                log.Debug("IncrementSchemaVersion: error: " + error?.ToString());
                return null;
            }
            return theVersion.Value + 1;
        }

        /// <summary>
        /// Runs stmt and builds a BackupPlan from each row. Rows that fail to convert are left out
        /// and their errors are added to errors, so a partial list still counts as success. Null is
        /// returned only when the database is missing or the query fails.
        /// </summary>
        private List<BackupPlan> BackupPlansForStatement(string stmt,
                                                        out List<FError> errors,
                                                        ref FError error)
        {
            List<FError> myErrors = new List<FError>();
            // errors is assigned a list before any check, so callers get a list even on failure.
            errors = myErrors;
            List<BackupPlan> ret = null;
            FError myError = null;
            if (_dbq == null)
            {
                error = new FError(GetErrorDomain(), -1, "database not initialized");
                return null;
            }
            _dbq.InDatabase((db) =>
            {
                using (ArqResultSet rs = db.ExecuteQuery(stmt))
                {
                    if (rs == null)
                    {
                        myError = db.LastError();
                        ret = null;
                        return;
                    }
                    ret = new List<BackupPlan>();
                    while (rs.Next())
                    {
                        // myError is shared across rows, and each failed row appends whichever
                        // error BackupPlan.New left in it.
                        BackupPlan bp = BackupPlan.New(rs, ref myError);
                        if (bp == null)
                        {
                            myErrors.Add(myError);
                        }
                        else
                        {
                            ret.Add(bp);
                        }
                    }
                }
            });
            // ret is null only when the query itself failed. Per-row failures do not set error.
            if (ret == null)
            {
                error = myError;
            }
            return ret;
        }

        /// <summary>
        /// Deletes every active plan whose storage location id matches, one by one. It stops at the
        /// first failed delete, and plans deleted before that stay deleted. Inactive plans are not
        /// looked at, and per-row load errors from ActiveBackupPlans are ignored.
        /// </summary>
        private bool DeleteBackupPlansForStorageLocationId(long theSLDbId,
                                                          ref FError error)
        {
            List<FError> myErrors;
            List<BackupPlan> backupPlans = ActiveBackupPlans(out myErrors, ref error);
            if (backupPlans == null)
            {
                return false;
            }
            foreach (BackupPlan bp in backupPlans)
            {
                // StorageLocationDbId must have a value, because .Value throws on a null id.
                if (bp.StorageLocationDbId.Value == theSLDbId)
                {
                    if (!DeleteBackupPlan(bp.PlanDbId.Value, ref error))
                    {
                        return false;
                    }
                }
            }
            return true;
        }
        #endregion

        #region Selrinor 5 migration

        /// <summary>
        /// Reads a stored secret from two files under keychain/label/account: a .key file with the
        /// protected bytes and a .entropy file with the extra entropy. It unprotects them with the
        /// Windows data protection API for the current user and decodes the result as UTF-8. A
        /// missing file gives error code -2 in this server's domain.
        /// </summary>
        private string ReadArq5KeychainEntry(string theApplicationSupportDir, string theLabel, string theAccount, ref FError error)
        {
            string keyAndEntropyPath = string.Format("{0}/keychain/{1}/{2}", theApplicationSupportDir, theLabel, theAccount);

            using (MemoryStream ms = new MemoryStream())
            {
                if (!FileManager.SharedFileManager.GetContentsOfFile(keyAndEntropyPath + ".key", ms, ref error))
                {
                    // A -2 from the file manager means the file does not exist. It is turned into
                    // a "not found" error in this server's domain, and other read errors are
                    // logged and passed out unchanged.
                    if (error.Code == -2)
                    {
                        error = new FError(GetErrorDomain(), -2, string.Format("keychain item not found for {0}:{1}", theLabel, theAccount));
                    }
                    else
                    {
                        log.Error("failed to read " + keyAndEntropyPath + ": " + error.Description);
                    }
                    return null;
                }
                byte[] encrypted = ms.ToArray();

                // The same stream is reused for the entropy file, so it is emptied first.
                // Otherwise the entropy bytes would be read after the key bytes.
                Streams.SetLengthAndPositionToZero(ms);

                if (!FileManager.SharedFileManager.GetContentsOfFile(keyAndEntropyPath + ".entropy", ms, ref error))
                {
                    if (error.Code == -2)
                    {
                        error = new FError(GetErrorDomain(), -2, error.Description);
                    }
                    return null;
                }
                byte[] entropy = ms.ToArray();

                byte[] decrypted = null;
                try
                {
                    // Unprotect only succeeds for the same Windows user that protected the data.
                    // Failures are thrown and caught below.
                    decrypted = System.Security.Cryptography.ProtectedData.Unprotect(encrypted,
                                                                                                entropy,
                                                                                                System.Security.Cryptography.DataProtectionScope.CurrentUser);
                    return Encoding.UTF8.GetString(decrypted);
                }
                catch (Exception e)
                {
                    error = new FError(GetErrorDomain(), -1, "failed to decrypt keychain item: " + e.Message);
                    return null;
                }
            }
        }

        /// <summary>
        /// Builds a decryptor for a backup set from its encryptedkeyset.dat on the storage
        /// location. It tries a stored derived key from a matching active plan first. If there is
        /// none, it uses the password passed in, or the stored password when none is passed in. A
        /// -2 code from either lookup means "not found, try the next source". Any other error stops
        /// it.
        /// </summary>
        private Decryptor DecryptorForBackupSetUUID(string theBackupSetUUID,
                                                   StorageLocationFS theSLFS,
                                                   string theUserEnteredEncryptionPassword,
                                                   ref FError error)
        {
            FError myError = null;
            Decryptor dec = null;

            string relPath = String.Format("/{0}/encryptedkeyset.dat", theBackupSetUUID);
            byte[] encryptedKeySetData = theSLFS.ContentsOfFileAtRelativePath(relPath,
                                                                              (DataTransferDelegate)null,
                                                                              (OpDelegate)null,
                                                                              ref myError);
            if (encryptedKeySetData == null)
            {
                // Both branches return null with the read error. A missing file (-2) is only
                // logged first, and the caller can tell it apart by the code.
                if (myError.Code != -2)
                {
                    error = myError;
                    return null;
                }
                else
                {
                    log.Debug(relPath + " does not exist");
                    error = myError;
                    return null;
                }
            }
            log.Debug(relPath + " exists");

            KeySet keySet = null;

            // Try to get the derived encryption key.
            byte[] derivedEncryptionKey = DerivedEncryptionKeyForActiveBackupPlanWithStorageLocationDbIdAndBackupSetUUID(theSLFS.StorageLocationDbId,
                                                                                                                       theBackupSetUUID,
                                                                                                                       ref myError);
            if (derivedEncryptionKey == null)
            {
                if (myError.Code != -2)
                {
                    error = myError;
                    return null;
                }
                // A password passed in by the caller takes precedence over the stored one.
                if (theUserEnteredEncryptionPassword == null)
                {
                    // Get the encryption password from the keychain.
                    theUserEnteredEncryptionPassword = EncryptionPasswordForActiveBackupPlanWithStorageLocationDbIdAndBackupSetUUID(theSLFS.StorageLocationDbId, theBackupSetUUID, ref myError);
                    // A -2 here leaves the password null, so the code falls through to the
                    // NoEncryptionPassword error below.
                    if (theUserEnteredEncryptionPassword == null
                        && myError.Code != -2)
                    {
                        error = myError;
                        return null;
                    }
                }

                if (theUserEnteredEncryptionPassword != null)
                {
                    keySet = KeySet.NewWithEncryptedRepresentationAndPassword(encryptedKeySetData,
                                                                               theUserEnteredEncryptionPassword,
                                                                               ref error);
                    if (keySet == null)
                    {
                        return null;
                    }
                }
            }
            else
            {
                keySet = KeySet.NewWithEncryptedRepresentationAndDerivedEncryptionKey(encryptedKeySetData,
                                                                                       derivedEncryptionKey,
                                                                                       ref error);
                if (keySet == null)
                {
                    return null;
                }
            }
            // keySet is null here only when no derived key and no password were found. Failed key
            // set builds already returned above.
            if (keySet == null)
            {
                error = new FError(GetErrorDomain(), FErrorCode.NoEncryptionPassword, "No encryption password given for backup set");
                return null;
            }

            dec = Decryptor.NewWithKeySet(keySet, ref error);
            if (dec == null)
            {
                return null;
            }
            return dec;
        }

        /// <summary>
        /// Searches all plans for an active one with this backup set UUID and storage location. It
        /// returns the first such plan's derived key from the secret store. Matching plans without
        /// a stored key are skipped. When none has one, the result is a -2 error, which
        /// DecryptorForBackupSetUUID treats as "try a password instead".
        /// </summary>
        private byte[] DerivedEncryptionKeyForActiveBackupPlanWithStorageLocationDbIdAndBackupSetUUID(long theSLDbId, string theBackupSetUUID, ref FError error)
        {
            List<FError> errs;
            List<BackupPlan> backupPlans = AllBackupPlans(out errs, ref error);
            if (backupPlans == null)
            {
                return null;
            }
            foreach (BackupPlan bp in backupPlans)
            {
                // AllBackupPlans also returns inactive plans, so the Active check is what limits
                // the search to active plans.
                if (bp.Active && bp.PlanUUID.Equals(theBackupSetUUID) && bp.StorageLocationDbId == theSLDbId)
                {
                    FError myError = null;
                    byte[] ret = Secret.DerivedEncryptionKeyForBackupPlanDbId(bp.PlanDbId.Value, ref myError);
                    if (ret == null)
                    {
                        if (myError.Code == -2)
                        {
                            // No secret in the keychain.
                            continue;
                        }
                        error = myError;
                        return null;
                    }
                    log.Debug("using derived encryption key from active backup plan " + theBackupSetUUID);
                    return ret;
                }
            }
            // Also reached when no plan matched at all, so -2 covers both "no plan" and "no stored
            // key".
            error = new FError(GetErrorDomain(), -2, "no derived encryption key found in keychain for backup plan " + theBackupSetUUID);
            return null;
        }

        #endregion

        #region internal
        /// <summary>
        /// With a license that has a pro computer UUID, it marks all plans and storage locations as
        /// needing sync and clears activity sync flags. It then starts a new ProSync or passes the
        /// license to the running one. Without such a license, any running ProSync is told of the
        /// change, stopped and dropped. The delegate is notified last, and only when every earlier
        /// step succeeded.
        /// </summary>
        private bool LicenseDidChange(ArqLicense theSelrinorLicense,
                                      ref FError error)
        {
            // theSelrinorLicense may be null.

            if (theSelrinorLicense != null && theSelrinorLicense.ProComputerUUID != null)
            {
                log.Debug("proComputerUUID: " + theSelrinorLicense.ProComputerUUID);

                // These flag updates run before ProSync starts, so the first sync sees everything
                // marked. Any failure returns before the delegate is notified.
                if (!SetSyncNeededOnAllBackupPlansAndStorageLocations(ref error))
                {
                    return false;
                }
                if (!ClearSyncNeededOnActivities(ref error))
                {
                    return false;
                }

                if (_proSync == null)
                {
                    // The field is set before Start, so if Start fails, _proSync still holds the
                    // instance that did not start.
                    _proSync = new ProSync(this, theSelrinorLicense);
                    if (!_proSync.Start(ref error))
                    {
                        return false;
                    }
                }
                else
                {
                    _proSync.SelrinorLicenseDidChange(theSelrinorLicense);
                }
            }
            else
            {
                if (_proSync != null)
                {
                    // The running sync is told of the change before Stop is called, then the field
                    // is cleared so a later license creates a fresh instance.
                    _proSync.SelrinorLicenseDidChange(theSelrinorLicense);
                    _proSync.Stop();
                    _proSync = null;
                }
            }
            if (Delegate != null)
            {
                // Only LicenseKey4 is logged, and "null" is logged when the license itself is
                // null.
                log.Info("notifying delegate: SelrinorLicenseDidChange; licenseKey4=" + (theSelrinorLicense == null ? "null" : theSelrinorLicense.LicenseKey4));
                Delegate.ArqLicenseDidChange(theSelrinorLicense);
            }
            else
            {
                log.Info("no delegate; not notifying SelrinorLicenseDidChange; licenseKey4=" + (theSelrinorLicense == null ? "null" : theSelrinorLicense.LicenseKey4));
            }
            return true;
        }
        #endregion
    }
}
