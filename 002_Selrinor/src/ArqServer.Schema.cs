/*
 * Opens the server database and brings its schema up to the current version. DoInitializeDB makes
 * sure the database's parent directory exists, opens an ArqDatabaseQueue into _dbq, reads the
 * stored schema version into _serverDBSchemaVersion, and then walks a chain of version blocks.
 * Each block tests for one exact version, changes tables or rows, and calls
 * IncrementSchemaVersion. Each later test reads _serverDBSchemaVersion again, so one call can take
 * a database through several blocks only if IncrementSchemaVersion advances that field. Every
 * failure returns false and leaves the cause in the ref error. A version above 24 is refused at
 * the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Selrinor;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Selrinor
{
    public partial class ArqServer : AgentDelegate, FenneDorConfigDelegate
    {
        /// <summary>
        /// Returns true once the database is open and no version block has failed, with a stored
        /// version of at most 24. On false, error holds what the failing step reported, from
        /// FileManager, ArqDatabaseQueue, SchemaVersion, a database callback, a save helper or
        /// IncrementSchemaVersion. Order matters: _dbq must be set before any block runs, and the
        /// blocks must stay in ascending version order so that each one sees the columns added by
        /// earlier ones.
        /// </summary>
        private bool DoInitializeDB(ref FError error)
        {
            // The database file cannot be created in a directory that does not exist, so its
            // parent path is created first. The helper fills error itself on failure.
            if (!FileManager.SharedFileManager.EnsureParentPathExistsForPath(_dbPath, ref error))
            {
                // Only logs and returns. error already holds the FileManager failure, so it is
                // passed up unchanged.
                log.Debug("ensureparentpathexists failed for " + _dbPath + ": " + error);
                return false;
            }
            // _dbq is the queue that every later step in this method uses, both the InDatabase and
            // InTransaction callbacks and the helper methods called between them.
            _dbq = ArqDatabaseQueue.NewArqDatabaseQueue(_dbPath, ref error);
            // A null queue means the open failed. error was filled by NewArqDatabaseQueue and is
            // returned as is.
            if (_dbq == null)
            {
                log.Debug("NewArqDatabaseQueue(" + _dbPath + ") failed: " + error);
                return false;
            }

            // SchemaVersion returns a nullable value. The result is kept in a field rather than a
            // local because each version block below compares against it, and the chain only moves
            // on when that field changes.
            _serverDBSchemaVersion = SchemaVersion(ref error);
            // No value means the version could not be read. error was set by SchemaVersion, so
            // nothing is added here.
            if (!_serverDBSchemaVersion.HasValue)
            {
                return false;
            }

            // Version 0 is a database with no tables yet. This block creates every core table,
            // adds the trial storage location row and creates the activities index, all in one
            // callback.
            if (_serverDBSchemaVersion.Value == 0)
            {
                // Create core tables.

                bool ret = false;
                // A lambda cannot capture a ref parameter such as error. The callback therefore
                // records failure in the locals myError and ret, and error is assigned from them
                // after the callback returns. This pattern repeats in every block below.
                FError myError = null;

                _dbq.InDatabase((db) =>
                {
                    // The CREATE TABLE statements are joined with ||. Evaluation stops at the
                    // first one that returns false, so LastError describes exactly that statement
                    // and nothing after it runs. users and users_history have the same user
                    // columns, and the history table adds a user_id column.
                    if (!db.ExecuteUpdate(@"CREATE TABLE users (
                        id INTEGER PRIMARY KEY AUTOINCREMENT,
                        active INTEGER NOT NULL,
                        created_time REAL NOT NULL,
                        updated_time REAL NOT NULL,
                        uuid TEXT NOT NULL,
                        username TEXT NOT NULL UNIQUE,
                        password_hash TEXT NOT NULL
                    )") || !db.ExecuteUpdate(@"CREATE TABLE users_history (
                        id INTEGER PRIMARY KEY AUTOINCREMENT,
                        user_id INTEGER NOT NULL,
                        active INTEGER NOT NULL,
                        created_time REAL NOT NULL,
                        updated_time REAL NOT NULL,
                        uuid TEXT NOT NULL,
                        username TEXT NOT NULL UNIQUE,
                        password_hash TEXT NOT NULL
                    )") || !db.ExecuteUpdate(@"CREATE TABLE storage_locations (
                        id INTEGER PRIMARY KEY AUTOINCREMENT,
                        active INTEGER NOT NULL,
                        created_time REAL NOT NULL,
                        updated_time REAL NOT NULL,
                        name TEXT NOT NULL,
                        plan_type TEXT NOT NULL,
                        provider_type TEXT NOT NULL,
                        username TEXT,
                        password TEXT,
                        private_key_path TEXT,
                        private_key_passphrase TEXT,
                        hostname TEXT,
                        port INTEGER,
                        use_ssl INTEGER,
                        path TEXT,
                        region_name TEXT
                    )"))
                    {
                        // Returning here leaves ret false. The code after InDatabase turns that
                        // into a false result carrying this error.
                        myError = db.LastError();
                        return;
                    }

                    // Add trial storage location.
                    DateTime nowDate = DateTime.UtcNow;
                    // Holds the values for the INSERT's six placeholders, in the same order as its
                    // column list. The list must keep exactly six entries, matching the six
                    // question marks.
                    List<object> trialStorageLocationParams = new List<object>();
                    trialStorageLocationParams.Add(1);  // active
                    // The same nowDate feeds both time columns, so the trial row starts with
                    // created_time equal to updated_time. Both values come from
                    // Dates.TimeIntervalSince1970.
                    trialStorageLocationParams.Add(Dates.TimeIntervalSince1970(nowDate));  // created_time
                    trialStorageLocationParams.Add(Dates.TimeIntervalSince1970(nowDate));  // updated_time
                    trialStorageLocationParams.Add("Arq Cloud Storage free trial");  // name
                    trialStorageLocationParams.Add("backup");  // plan_type
                    trialStorageLocationParams.Add("arqpremium");  // provider_type; trial
                    // The insert runs right after storage_locations is created and before the
                    // remaining tables, because it only needs that one table. Columns not named
                    // here (username, password, hostname, port and the rest) stay NULL, which the
                    // schema allows.
                    if (!db.ExecuteUpdate("INSERT INTO storage_locations (active, created_time, updated_time, name, plan_type, provider_type) VALUES(?, ?, ?, ?, ?, ?)", trialStorageLocationParams))
                    {
                        // A failed insert stops the callback before any of the later tables are
                        // created.
                        myError = db.LastError();
                        return;
                    }

                    // The second chain creates the remaining history, plan, restore, activity and
                    // legacy tables. The index on activities (plan_uuid, updated_time) comes last
                    // so that the activities table already exists when it is built. The same index
                    // name is reused in the version 9 block.
                    if (!db.ExecuteUpdate(@"CREATE TABLE storage_locations_history (
                        id INTEGER PRIMARY KEY AUTOINCREMENT,
                        storage_location_id INTEGER NOT NULL,
                        active INTEGER NOT NULL,
                        created_time REAL NOT NULL,
                        updated_time REAL NOT NULL,
                        name TEXT NOT NULL,
                        plan_type TEXT NOT NULL,
                        provider_type TEXT NOT NULL,
                        username TEXT,
                        password TEXT,
                        hostname TEXT,
                        port INTEGER,
                        use_ssl INTEGER,
                        path TEXT,
                        region_name TEXT
                        )") || !db.ExecuteUpdate(@"CREATE TABLE backup_plans (
                        id INTEGER PRIMARY KEY AUTOINCREMENT,
                        active INTEGER NOT NULL,
                        created_time REAL NOT NULL,
                        updated_time REAL NOT NULL,
                        storage_location_id INTEGER NOT NULL,
                        blob_storage_class TEXT,
                        files_option INTEGER NOT NULL,
                        selected_keys TEXT,
                        smb_path TEXT,
                        smb_username TEXT,
                        smb_password TEXT,
                        exclude_rules TEXT NOT NULL,
                        encryption_password TEXT,
                        schedule_json TEXT NOT NULL,
                        retain_all INTEGER NOT NULL,
                        retain_hours INTEGER NOT NULL,
                        retain_days INTEGER NOT NULL,
                        retain_weeks INTEGER NOT NULL,
                        retain_months INTEGER NOT NULL,
                        use_apfs_snapshots INTEGER NOT NULL,
                        keep_deleted_files INTEGER NOT NULL,
                        wake_for_backup INTEGER NOT NULL,
                        prevent_sleep INTEGER NOT NULL,
                        notify_on_error INTEGER NOT NULL,
                        notify_on_success INTEGER NOT NULL,
                        transfer_rate_json TEXT NOT NULL,
                        no_backups_alert_days INTEGER,
                        name TEXT NOT NULL,
                        plan_uuid TEXT NOT NULL,
                        thread_count INTEGER NOT NULL,
                        pause_on_battery INTEGER NOT NULL,
                        include_new_volumes INTEGER NOT NULL,
                        use_buzhash INTEGER NOT NULL,
                        skip_tm_excludes INTEGER NOT NULL,
                        excluded_network_interfaces TEXT NOT NULL,
                        excluded_wifi_network_names TEXT NOT NULL,
                        email_report_json TEXT NOT NULL,
                        budget_gb REAL,
                        preflight_script TEXT,
                        postflight_script TEXT,
                        FOREIGN KEY (storage_location_id) REFERENCES storage_locations(id)
                        )") || !db.ExecuteUpdate(@"CREATE TABLE backup_plans_history (
                        id INTEGER PRIMARY KEY AUTOINCREMENT,
                        backup_plan_id INTEGER NOT NULL,
                        active INTEGER NOT NULL,
                        created_time REAL NOT NULL,
                        updated_time REAL NOT NULL,
                        storage_location_id INTEGER NOT NULL,
                        blob_storage_class TEXT,
                        files_option TEXT NOT NULL,
                        selected_keys TEXT,
                        smb_path TEXT NOT NULL,
                        smb_username TEXT NOT NULL,
                        smb_password TEXT NOT NULL,
                        exclude_rules TEXT NOT NULL,
                        encryption_password TEXT,
                        schedule_json TEXT NOT NULL,
                        retain_all INTEGER NOT NULL,
                        retain_hours INTEGER NOT NULL,
                        retain_days INTEGER NOT NULL,
                        retain_weeks INTEGER NOT NULL,
                        retain_months INTEGER NOT NULL,
                        use_apfs_snapshots INTEGER NOT NULL,
                        keep_deleted_files INTEGER NOT NULL,
                        wake_for_backup INTEGER NOT NULL,
                        prevent_sleep INTEGER NOT NULL,
                        notify_on_error INTEGER NOT NULL,
                        notify_on_success INTEGER NOT NULL,
                        transfer_rate_json TEXT NOT NULL,
                        no_backups_alert_days INTEGER,
                        name TEXT NOT NULL,
                        plan_uuid TEXT NOT NULL,
                        thread_count INTEGER NOT NULL,
                        pause_on_battery INTEGER NOT NULL,
                        include_new_volumes INTEGER NOT NULL,
                        use_buzhash INTEGER NOT NULL,
                        skip_tm_excludes INTEGER NOT NULL,
                        excluded_network_interfaces TEXT NOT NULL,
                        excluded_wifi_network_names TEXT NOT NULL,
                        email_report_json TEXT NOT NULL,
                        budget_gb REAL,
                        preflight_script TEXT,
                        postflight_script TEXT,
                        FOREIGN KEY (storage_location_id) REFERENCES storage_locations(id)
                        )") || !db.ExecuteUpdate(@"CREATE TABLE restore_jobs (
                        id INTEGER PRIMARY KEY AUTOINCREMENT,
                        active INTEGER NOT NULL,
                        created_time REAL NOT NULL,
                        updated_time REAL NOT NULL,
                        storage_location_id INTEGER NOT NULL,
                        snapshot_json TEXT NOT NULL,
                        selected_keys TEXT NOT NULL,
                        restore_to_original_location INTEGER NOT NULL,
                        restore_location TEXT,
                        errors TEXT NOT NULL,
                        activity_id INTEGER NOT NULL,
                        FOREIGN KEY (storage_location_id) REFERENCES storage_locations(id)
                        FOREIGN KEY (activity_id) REFERENCES activities(id)
                        )") || !db.ExecuteUpdate(@"CREATE TABLE activities (
                        id INTEGER PRIMARY KEY AUTOINCREMENT,
                        active INTEGER NOT NULL,
                        created_time REAL NOT NULL,
                        updated_time REAL NOT NULL,
			            uuid TEXT NOT NULL,
			            type TEXT NOT NULL,
			            sub_type TEXT NOT NULL,
			            message TEXT,
			            processed_bytes INTEGER NOT NULL,
			            total_bytes INTEGER,
                        processed_files INTEGER NOT NULL,
			            total_files INTEGER,
			            uploaded_files_count INTEGER,
			            current_file TEXT,
                        finished_time REAL,
			            snapshot_path TEXT,
			            aborted INTEGER NOT NULL,
			            abort_reason TEXT,
			            plan_uuid TEXT,
			            activity_log_path TEXT,
			            error_count INTEGER,
			            snapshot_json TEXT,
			            selected_keys TEXT,
                        restore_option TEXT
                        )") || !db.ExecuteUpdate(@"CREATE TABLE legacy_backups (
                        id INTEGER PRIMARY KEY AUTOINCREMENT,
                        active INTEGER NOT NULL,
                        created_time REAL NOT NULL,
                        updated_time REAL NOT NULL,
                        computer_uuid TEXT NOT NULL,
                        storage_location_id INTEGER NOT NULL,
                        schedule_type TEXT NOT NULL,
                        schedule_number_of_hours INTEGER NOT NULL,
                        schedule_minutes_after_hour INTEGER NOT NULL,
                        schedule_backup_hour INTEGER NOT NULL,
                        thin_backups INTEGER NOT NULL,
                        budget_enforcement_interval_hours INTEGER NOT NULL,
                        data_validation_interval_hours INTEGER NOT NULL,
                        pause_during_window INTEGER NOT NULL,
                        pause_from_hour INTEGER NOT NULL,
                        pause_to_hour INTEGER NOT NULL,
                        storage_class TEXT,
                        encryption_password TEXT,
                        prevent_sleep INTEGER NOT NULL,
                        notify_on_successful_backup INTEGER NOT NULL,
                        max_kbps INTEGER,
                        pause_on_battery INTEGER NOT NULL,
                        budget_gb REAL,
                        preflight_script TEXT,
                        postflight_script TEXT,
                        email_report_json TEXT,
                        import_activity_uuid TEXT,
                        found_at_install INTEGER NOT NULL)") || !db.ExecuteUpdate(@"CREATE TABLE imported_legacy_commits (
                            id INTEGER PRIMARY KEY AUTOINCREMENT,
                            sha1 TEXT NOT NULL,
                            bucket_uuid TEXT NOT NULL
                            )") || !db.ExecuteUpdate(@"CREATE TABLE imported_acb_commits (
                            id INTEGER PRIMARY KEY AUTOINCREMENT,
                            commit_id TEXT NOT NULL
                            )") || !db.ExecuteUpdate(@"CREATE INDEX activities_updated_time ON activities (plan_uuid, updated_time)"))
                    {
                        // Same handling as the first chain: the first failing statement's error is
                        // kept and the callback exits with ret still false.
                        myError = db.LastError();
                        return;
                    }

                    // Reached only when every CREATE statement and the trial insert have
                    // succeeded.
                    ret = true;
                });
                // A false ret means the callback stopped early, and myError holds the database
                // error that stopped it.
                if (!ret)
                {
                    error = myError;
                    return false;
                }

                // Done with migration 0.
                if (!IncrementSchemaVersion(ref error))
                {
                    // The tables now exist but the stored version was not raised. The error from
                    // IncrementSchemaVersion is returned.
                    return false;
                }
            }


            // Version 1 adds cpu_usage to backup_plans. The column is NOT NULL with DEFAULT 25, so
            // every existing plan row gets 25.
            if (_serverDBSchemaVersion.Value == 1)
            {
                bool ret = false;
                FError myError = null;
                _dbq.InDatabase((db) =>
                {
                    // An ALTER that fails because the column is already present is not treated as
                    // a failure. A rerun of this step on a database that already has the column
                    // still reaches the version increment.
                    if (!db.ExecuteUpdate(@"ALTER TABLE backup_plans ADD COLUMN cpu_usage INTEGER NOT NULL DEFAULT 25"))
                    {
                        myError = db.LastError();
                        // Errors are told apart only by their description text. Any error whose
                        // text lacks "duplicate column" stops the migration.
                        if (!myError.Description.Contains("duplicate column"))
                        {
                            return;
                        }
                    }

                    // ret becomes true also in the duplicate-column case. myError then still holds
                    // that error, but it is never copied into error because ret is true.
                    ret = true;
                });
                if (!ret)
                {
                    error = myError;
                    return false;
                }

                // Done with migration 1.
                if (!IncrementSchemaVersion(ref error))
                {
                    return false;
                }
            }

            // Version 2 has two steps in separate scopes. The first adds a json column to
            // storage_locations. The second reads every location row, moves its secrets into
            // Secret records, and rewrites each location through SaveStorageLocation.
            if (_serverDBSchemaVersion.Value == 2)
            {
                {
                    bool ret = false;
                    FError myError = null;
                    _dbq.InDatabase((db) =>
                    {
                        // Same duplicate-column tolerance as the other ALTER steps.
                        if (!db.ExecuteUpdate(@"ALTER TABLE storage_locations ADD json TEXT"))
                        {
                            myError = db.LastError();
                            if (!myError.Description.Contains("duplicate column"))
                            {
                                return;
                            }
                        }

                        ret = true;
                    });
                    if (!ret)
                    {
                        error = myError;
                        return false;
                    }
                }

                {
                    bool ret = false;
                    FError myError = null;
                    // The list is filled inside the callback but saved only after the callback
                    // returns. SaveStorageLocation is therefore never called from within this
                    // InDatabase callback.
                    List<StorageLocation> storageLocations = new List<StorageLocation>();
                    _dbq.InDatabase((db) =>
                    {
                        // ORDER BY id makes the rows, and so the saves, go in ascending id order.
                        // The using block disposes the result set even when the callback returns
                        // early.
                        using (ArqResultSet rs = db.ExecuteQuery("SELECT * FROM storage_locations ORDER BY id"))
                        {
                            // A null result set means the query itself failed. Setting ret to
                            // false again is harmless, since it was already false.
                            if (rs == null)
                            {
                                ret = false;
                                myError = db.LastError();
                                return;
                            }
                            while (rs.Next())
                            {
                                long id = rs.GetLongForColumn("id");
                                bool active = rs.GetBoolForColumn("active");
                                string name = rs.GetStringForColumn("name");
                                string planType = rs.GetStringForColumn("plan_type");
                                string providerType = rs.GetStringForColumn("provider_type");

                                string username = rs.GetStringForColumn("username");
                                string password = rs.GetStringForColumn("password");
                                string privateKeyPath = rs.GetStringForColumn("private_key_path");
                                string privateKeyPassphrase = rs.GetStringForColumn("private_key_passphrase");
                                string hostname = rs.GetStringForColumn("hostname");
                                // port is read only when the column is not NULL, so a location
                                // with no port keeps null instead of a number.
                                long? port = null;
                                if (!rs.ColumnIsNull("port"))
                                {
                                    port = rs.GetLongForColumn("port");
                                }
                                bool useSSL = rs.GetBoolForColumn("use_ssl");
                                string path = rs.GetStringForColumn("path");
                                string regionName = rs.GetStringForColumn("region_name");

                                StorageLocation sl = new StorageLocation();
                                // Every migrated location gets a fresh random UUID here, before
                                // any provider-specific handling.
                                sl.UUID = Strings.StringWithRandomUUID();
                                sl.DbId = id;
                                sl.Active = active;
                                sl.Name = name;
                                sl.PlanType = planType;
                                sl.ProviderType = providerType;
                                
                                // Rows with provider "smb" are turned into FOLDER locations. The
                                // path's backslashes become forward slashes and ":/" is appended.
                                // For example, a path of \\server\share gives a networkPath of
                                // //server/share and a stored path of //server/share:/.
                                if (sl.ProviderType.Equals("smb"))
                                {
                                    // SMB is now a local folder provider.
                                    sl.ProviderType = ProviderType.FOLDER;

                                    string networkPath = path.Replace("\\", "/");
                                    path = networkPath + ":/";
                                    // A NetworkVolume record is saved for the converted path. It
                                    // takes the type "smb", the username, and a flag that is true
                                    // only when an encrypted password was stored.
                                    NetworkVolume nv = new NetworkVolume(networkPath, "smb", username, password != null);
                                    // A failed save returns with myError set by Save and ret
                                    // false, which aborts the whole version 2 step.
                                    if (!nv.Save(ref myError))
                                    {
                                        return;
                                    }

                                    // For SMB rows the decrypted password is stored as a Secret
                                    // keyed by the network path, not by the location id.
                                    // HasPassword is not set on sl in this branch.
                                    if (password != null)
                                    {
                                        // Decrypt returns null on failure and fills myError.
                                        // Returning then aborts the migration with that error.
                                        password = PasswordCryptor.Shared.Decrypt(password, ref myError);
                                        if (password == null)
                                        {
                                            return;
                                        }

                                        Secret secret = Secret.NewPasswordForUNCPath(password, networkPath);
                                        if (!secret.Save(ref myError))
                                        {
                                            return;
                                        }
                                    }
                                }
                                else
                                {
                                    // For every other provider, a stored password marks the
                                    // location with HasPassword. It is decrypted and saved as a
                                    // Secret keyed by the location's database id.
                                    if (password != null)
                                    {
                                        sl.HasPassword = true;
                                        password = PasswordCryptor.Shared.Decrypt(password, ref myError);
                                        if (password == null)
                                        {
                                            return;
                                        }

                                        // sl.DbId was set from the row's id above, so .Value is
                                        // always present here.
                                        Secret secret = Secret.NewPasswordForStorageLocationId(password, sl.DbId.Value);
                                        if (!secret.Save(ref myError))
                                        {
                                            return;
                                        }
                                    }
                                }
                                // The username and key path are copied unchanged. The passphrase,
                                // when present, is decrypted and saved as a separate Secret keyed
                                // by the same row id, and only the HasPrivateKeyPassphrase flag
                                // stays on the location.
                                sl.Username = username;
                                sl.PrivateKeyPath = privateKeyPath;
                                if (privateKeyPassphrase != null)
                                {
                                    sl.HasPrivateKeyPassphrase = true;
                                    // As with the password, a null result from Decrypt stops the
                                    // whole migration with the decryptor's error.
                                    privateKeyPassphrase = PasswordCryptor.Shared.Decrypt(privateKeyPassphrase, ref myError);
                                    if (privateKeyPassphrase == null)
                                    {
                                        return;
                                    }

                                    Secret privateKeyPassphraseSecret = Secret.NewPrivateKeyPassphraseForStorageLocationId(privateKeyPassphrase, id);
                                    if (!privateKeyPassphraseSecret.Save(ref myError))
                                    {
                                        return;
                                    }
                                }
                                sl.Hostname = hostname;
                                // port is the nullable value read above, so a NULL column stays
                                // null on the location.
                                sl.Port = port;
                                sl.UseSSL = useSSL;
                                sl.RegionName = regionName;
                                // For SMB rows this is the converted path ending in ":/". For
                                // other providers it is the column value unchanged.
                                sl.Path = path;

                                // Added only after all of its secrets have been saved. A row that
                                // fails part-way never reaches the list.
                                storageLocations.Add(sl);
                            }
                        }

                        ret = true;
                    });

                    if (!ret)
                    {
                        error = myError;
                        return false;
                    }

                    // Runs outside the callback, one location at a time, in the order read.
                    foreach (StorageLocation sl in storageLocations)
                    {
                        log.Debug("saving StorageLocation as JSON: " + sl.Name);
                        if (sl.UUID == null)
                        {
                            log.Debug("adding UUID to StorageLocation that doesn't have one: " + sl.Name);
                            sl.UUID = Strings.StringWithRandomUUID();
                        }
                        // SaveStorageLocation returns null on failure and fills error directly, so
                        // its result is returned as is. Locations saved earlier in the loop stay
                        // saved.
                        if (SaveStorageLocation(sl, ref error) == null)
                        {
                            return false;
                        }
                    }
                }

                // Done with this migration.
                if (!IncrementSchemaVersion(ref error))
                {
                    return false;
                }
            }

            // Version 3 adds a json column to backup_plans. It then reads every plan through
            // BackupPlanFromResultSet and writes each plan's JSON form into that column.
            if (_serverDBSchemaVersion.Value == 3)
            {
                {
                    bool ret = false;
                    FError myError = null;
                    _dbq.InDatabase((db) =>
                    {
                        // The duplicate-column case counts as success, as in the other ALTER
                        // steps.
                        if (!db.ExecuteUpdate(@"ALTER TABLE backup_plans ADD json TEXT"))
                        {
                            myError = db.LastError();
                            if (!myError.Description.Contains("duplicate column"))
                            {
                                return;
                            }
                        }

                        ret = true;
                    });
                    if (!ret)
                    {
                        error = myError;
                        return false;
                    }
                }

                {
                    bool ret = false;
                    FError myError = null;
                    List<BackupPlan> backupPlans = new List<BackupPlan>();
                    _dbq.InDatabase((db) =>
                    {
                        // Rows are read in ascending id order. The using block disposes the result
                        // set on every exit path.
                        using (ArqResultSet rs = db.ExecuteQuery("SELECT * FROM backup_plans ORDER BY id"))
                        {
                            if (rs == null)
                            {
                                myError = db.LastError();
                                return;
                            }

                            while (rs.Next())
                            {
                                // BackupPlanFromResultSet fills myError and returns null on
                                // failure. That ends the callback with ret false, so no plan JSON
                                // is written at all.
                                BackupPlan plan = BackupPlanFromResultSet(rs, ref myError);
                                if (plan == null)
                                {
                                    return;
                                }
                                // Every migrated plan is written as active, whatever its row held.
                                plan.Active = true;
                                backupPlans.Add(plan);
                            }
                        }

                        ret = true;
                    });
                    if (!ret)
                    {
                        error = myError;
                        return false;
                    }

                    // Each plan is updated in its own InDatabase call. ret and myError are reset
                    // at the start of each pass so that an earlier plan's success cannot hide a
                    // later failure.
                    foreach (BackupPlan bp in backupPlans)
                    {
                        ret = false;
                        myError = null;
                        _dbq.InDatabase((db) =>
                        {
                            // bp.ToJSON gives the object that Json.NET serializes into the string
                            // stored in the json column.
                            string json = JsonConvert.SerializeObject(bp.ToJSON());
                            log.Info("saving BackupPlan " + bp.PlanDbId.Value.ToString() + " as JSON");
                            // The order matches the UPDATE's placeholders: the JSON text first,
                            // then the plan's row id for the WHERE clause.
                            List<object> updateParams = new List<object>()
                            {
                                json,
                                bp.PlanDbId.Value
                            };


                            if (!db.ExecuteUpdate("UPDATE backup_plans SET json = ? WHERE id = ?", updateParams))
                            {
                                myError = db.LastError();
                                return;
                            }

                            ret = true;
                        });
                        if (!ret)
                        {
                            // Plans updated before the failing one keep their json value. The
                            // version stays at 3, so this block runs again on the next start.
                            error = myError;
                            return false;
                        }
                    }
                }

                // Done with this migration.
                if (!IncrementSchemaVersion(ref error))
                {
                    return false;
                }
            }

            // Version 4 adds the nullable pause_reason column to activities. Existing rows get
            // NULL.
            if (_serverDBSchemaVersion.Value == 4)
            {
                bool ret = false;
                FError myError = null;
                _dbq.InDatabase((db) =>
                {
                    if (!db.ExecuteUpdate("ALTER TABLE activities ADD pause_reason TEXT"))
                    {
                        myError = db.LastError();
                        if (!myError.Description.Contains("duplicate column"))
                        {
                            return;
                        }
                    }

                    ret = true;
                });
                if (!ret)
                {
                    error = myError;
                    return false;
                }

                // Done with this migration.
                if (!IncrementSchemaVersion(ref error))
                {
                    return false;
                }
            }

            // Version 5 adds the nullable restore_destination text column to activities, with the
            // same duplicate-column tolerance.
            if (_serverDBSchemaVersion.Value == 5)
            {
                bool ret = false;
                FError myError = null;
                _dbq.InDatabase((db) =>
                {
                    if (!db.ExecuteUpdate("ALTER TABLE activities ADD restore_destination TEXT"))
                    {
                        myError = db.LastError();
                        if (!myError.Description.Contains("duplicate column"))
                        {
                            return;
                        }
                    }

                    ret = true;
                });
                if (!ret)
                {
                    error = myError;
                    return false;
                }

                // Done with this migration.
                if (!IncrementSchemaVersion(ref error))
                {
                    return false;
                }
            }

            // Version 6 adds backup_record_json to activities. The column has no default, so
            // existing activities get NULL.
            if (_serverDBSchemaVersion.Value == 6)
            {
                bool ret = false;
                FError myError = null;
                _dbq.InDatabase((db) =>
                {
                    if (!db.ExecuteUpdate("ALTER TABLE activities ADD backup_record_json TEXT"))
                    {
                        myError = db.LastError();
                        if (!myError.Description.Contains("duplicate column"))
                        {
                            return;
                        }
                    }

                    ret = true;
                });
                if (!ret)
                {
                    error = myError;
                    return false;
                }

                // Done with this migration.
                if (!IncrementSchemaVersion(ref error))
                {
                    return false;
                }
            }

            // Version 7 adds the nullable arq5_commit_json text column to activities.
            if (_serverDBSchemaVersion.Value == 7)
            {
                bool ret = false;
                FError myError = null;
                _dbq.InDatabase((db) =>
                {
                    if (!db.ExecuteUpdate("ALTER TABLE activities ADD arq5_commit_json TEXT"))
                    {
                        myError = db.LastError();
                        if (!myError.Description.Contains("duplicate column"))
                        {
                            return;
                        }
                    }

                    ret = true;
                });
                if (!ret)
                {
                    error = myError;
                    return false;
                }

                // Done with this migration.
                if (!IncrementSchemaVersion(ref error))
                {
                    return false;
                }
            }

            // Version 8 adds restore_from_date to activities. It is a REAL column, like the other
            // time columns in this schema.
            if (_serverDBSchemaVersion.Value == 8)
            {
                bool ret = false;
                FError myError = null;
                _dbq.InDatabase((db) =>
                {
                    if (!db.ExecuteUpdate("ALTER TABLE activities ADD restore_from_date REAL"))
                    {
                        myError = db.LastError();
                        if (!myError.Description.Contains("duplicate column"))
                        {
                            return;
                        }
                    }

                    ret = true;
                });
                if (!ret)
                {
                    error = myError;
                    return false;
                }

                // Done with this migration.
                if (!IncrementSchemaVersion(ref error))
                {
                    return false;
                }
            }

            // Version 9 makes sure the activities index exists, adds storage_location_id to
            // activities, and fills that column from each activity's backup plan.
            if (_serverDBSchemaVersion.Value == 9)
            {
                bool ret = false;
                FError myError = null;

                // Create plan_uuid index.
                _dbq.InDatabase((db) =>
                {
                    // IF NOT EXISTS is needed because databases created by the version 0 block
                    // already have an index with this name. A plain CREATE INDEX would fail there.
                    if (!db.ExecuteUpdate("CREATE INDEX IF NOT EXISTS activities_updated_time ON activities (plan_uuid, updated_time)"))
                    {
                        myError = db.LastError();
                        return;
                    }
                    // The update below needs the column that migration 12 adds; 12 then finds it.
                    if (!db.ExecuteUpdate("ALTER TABLE activities ADD storage_location_id INTEGER") && !db.LastError().Description.Contains("duplicate column"))
                    {
                        // LastError is read again here because the check above kept no copy of it.
                        // This path is reached only for an error other than a duplicate column.
                        myError = db.LastError();
                        return;
                    }
                    ret = true;
                });
                if (!ret)
                {
                    error = myError;
                    return false;
                }

                // All plans are loaded before the transaction. The update loop can then find a
                // plan by UUID without querying backup_plans once per activity.
                List<BackupPlan> allPlans = AllBackupPlans(ref error);
                if (allPlans == null)
                {
                    return false;
                }
                Dictionary<string, BackupPlan> backupPlansByUUID = new Dictionary<string, BackupPlan>();
                foreach (BackupPlan bp in allPlans)
                {
                    // Assigning through the indexer keeps the last plan seen when two plans share
                    // a PlanUUID. Add would throw instead.
                    backupPlansByUUID[bp.PlanUUID] = bp;
                }

                // Update storage_location_id in each activities row.
                ret = false;
                myError = null;
                // Unlike InDatabase, this callback receives a rollback flag. Setting it to true on
                // failure discards the activity updates already made in this pass, so the backfill
                // is applied completely or not at all.
                _dbq.InTransaction(delegate(ArqDatabase db, ref bool rollback)
                {
                    using (ArqResultSet rs = db.ExecuteQuery("SELECT uuid, plan_uuid FROM activities"))
                    {
                        if (rs == null)
                        {
                            myError = db.LastError(); rollback = true;
                            return;
                        }
                        while (rs.Next())
                        {
                            // Checks for cancellation before each activity row is handled, so a
                            // long activities table does not block cancellation until the end.
                            FileSystem.CheckCancelThreadAndThrowAIfCancelled();
                            string uuid = rs.GetStringForColumn("uuid");
                            string planUUID = rs.GetStringForColumn("plan_uuid");

                            BackupPlan plan;
                            // Activities with no plan_uuid, or whose plan is no longer among the
                            // loaded plans, are skipped and keep a NULL storage_location_id.
                            if (planUUID == null || !backupPlansByUUID.TryGetValue(planUUID, out plan))
                            {
                                continue;
                            }

                            // The order matches the placeholders: the plan's storage location id,
                            // then the activity's uuid for the WHERE clause.
                            List<object> parms = new List<object>() {
                                plan.StorageLocationDbId,
                                uuid
                            };
                            if (!db.ExecuteUpdate("UPDATE activities SET storage_location_id = ? WHERE uuid = ?", parms))
                            {
                                myError = db.LastError(); rollback = true;
                                return;
                            }
                        }
                    }
                    // Reached only after every row has been read without a failed update. The
                    // rollback flag is left false, so the updates are kept.
                    ret = true;
                });
                if (!ret)
                {
                    error = myError;
                    return false;
                }


                // Done with this migration.
                if (!IncrementSchemaVersion(ref error))
                {
                    return false;
                }
            }

            // Version 10 adds two nullable INTEGER columns, uploaded_bytes and data_version. Each
            // ALTER tolerates a duplicate column on its own, so the second one still runs when the
            // first column already existed.
            if (_serverDBSchemaVersion.Value == 10)
            {
                {
                    bool ret = false;
                    FError myError = null;
                    _dbq.InDatabase((db) =>
                    {
                        if (!db.ExecuteUpdate("ALTER TABLE activities ADD uploaded_bytes INTEGER"))
                        {
                            myError = db.LastError();
                            if (!myError.Description.Contains("duplicate column"))
                            {
                                return;
                            }
                        }

                        // myError may still hold the first ALTER's duplicate-column error. It is
                        // overwritten here only if this ALTER also fails.
                        if (!db.ExecuteUpdate("ALTER TABLE activities ADD data_version INTEGER"))
                        {
                            myError = db.LastError();
                            if (!myError.Description.Contains("duplicate column"))
                            {
                                return;
                            }
                        }
                        ret = true;
                    });
                    if (!ret)
                    {
                        error = myError;
                        return false;
                    }
                }

                // Done with this migration.
                if (!IncrementSchemaVersion(ref error))
                {
                    return false;
                }
            }

            if (_serverDBSchemaVersion.Value == 11)
            {
                // Version 11 gives a UUID to every storage location that lacks one. Locations are
                // read through AllStorageLocationsWithoutSyncNeeded, where the later blocks use
                // AllStorageLocations.
                List<StorageLocation> storageLocations = AllStorageLocationsWithoutSyncNeeded(ref error);
                if (storageLocations == null)
                {
                    return false;
                }

                foreach (StorageLocation sl in storageLocations)
                {
                    if (sl.UUID == null)
                    {
                        string uuid = Strings.StringWithRandomUUID();
                        // Only locations with a null UUID are written, each through
                        // SetUUIDOnStorageLocation with a new random UUID. A failure stops the
                        // loop with that helper's error.
                        if (!SetUUIDOnStorageLocation(uuid, sl, ref error))
                        {
                            return false;
                        }
                    }
                }

                // Done with this migration.
                if (!IncrementSchemaVersion(ref error))
                {
                    return false;
                }
            }

            // Version 12 adds activities.storage_location_id. On a database that went through the
            // version 9 block the column already exists, and the duplicate-column error is
            // accepted.
            if (_serverDBSchemaVersion.Value == 12)
            {
                // Add storage_location_id to each activity row.

                bool ret = false;
                FError myError = null;
                _dbq.InDatabase((db) =>
                {
                    if (!db.ExecuteUpdate("ALTER TABLE activities ADD storage_location_id INTEGER"))
                    {
                        myError = db.LastError();
                        if (!myError.Description.Contains("duplicate column"))
                        {
                            return;
                        }
                    }
                    ret = true;
                });
                if (!ret)
                {
                    error = myError;
                    return false;
                }

                // Done with this migration.
                if (!IncrementSchemaVersion(ref error))
                {
                    return false;
                }
            }

            // Version 13 adds the nullable remote_activity_log_dir text column to activities.
            if (_serverDBSchemaVersion.Value == 13)
            {
                bool ret = false;
                FError myError = null;
                _dbq.InDatabase((db) =>
                {
                    if (!db.ExecuteUpdate("ALTER TABLE activities ADD remote_activity_log_dir TEXT"))
                    {
                        myError = db.LastError();
                        if (!myError.Description.Contains("duplicate column"))
                        {
                            return;
                        }
                    }
                    ret = true;
                });
                if (!ret)
                {
                    error = myError;
                    return false;
                }

                // Done with this migration.
                if (!IncrementSchemaVersion(ref error))
                {
                    return false;
                }
            }

            // Version 14 adds sync_needed to storage_locations, backup_plans and activities. The
            // column is NOT NULL DEFAULT 1, so every existing row in all three tables starts with
            // the value 1.
            if (_serverDBSchemaVersion.Value == 14)
            {
                bool ret = false;
                FError myError = null;
                _dbq.InDatabase((db) =>
                {
                    if (!db.ExecuteUpdate("ALTER TABLE storage_locations ADD sync_needed INTEGER NOT NULL DEFAULT 1"))
                    {
                        myError = db.LastError();
                        if (!myError.Description.Contains("duplicate column"))
                        {
                            return;
                        }
                    }

                    // Each table's ALTER is checked on its own. A duplicate column in
                    // storage_locations does not skip the changes to backup_plans and activities.
                    if (!db.ExecuteUpdate("ALTER TABLE backup_plans ADD sync_needed INTEGER NOT NULL DEFAULT 1"))
                    {
                        myError = db.LastError();
                        if (!myError.Description.Contains("duplicate column"))
                        {
                            return;
                        }
                    }

                    if (!db.ExecuteUpdate("ALTER TABLE activities ADD sync_needed INTEGER NOT NULL DEFAULT 1"))
                    {
                        myError = db.LastError();
                        if (!myError.Description.Contains("duplicate column"))
                        {
                            return;
                        }
                    }

                    ret = true;
                });
                if (!ret)
                {
                    error = myError;
                    return false;
                }

                // Done with this migration.
                if (!IncrementSchemaVersion(ref error))
                {
                    return false;
                }
            }

            // Version 15 repeats the UUID fill, this time through AllStorageLocations and
            // SaveStorageLocation. Only locations whose UUID is still null are saved.
            if (_serverDBSchemaVersion.Value == 15)
            {
                // Add UUIDs to StorageLocations.

                List<StorageLocation> storageLocations = AllStorageLocations(ref error);
                if (storageLocations == null)
                {
                    return false;
                }
                foreach (StorageLocation sl in storageLocations)
                {
                    if (sl.UUID == null)
                    {
                        sl.UUID = Strings.StringWithRandomUUID();
                        if (SaveStorageLocation(sl, ref error) == null)
                        {
                            return false;
                        }
                    }
                }

                // Done with this migration.
                if (!IncrementSchemaVersion(ref error))
                {
                    return false;
                }
            }

            // Version 16 fills missing creation and update dates with DateTime.MinValue. Locations
            // that already have both dates are skipped and not saved again.
            if (_serverDBSchemaVersion.Value == 16)
            {
                // Update StorageLocations with null UTC dates to min date and save.

                List<StorageLocation> storageLocations = AllStorageLocations(ref error);
                if (storageLocations == null)
                {
                    return false;
                }

                foreach (StorageLocation sl in storageLocations)
                {
                    // Only a location missing at least one of the two dates is saved. A location
                    // missing just one keeps its other date unchanged.
                    if (sl.CreationDateUtc.HasValue && sl.UpdatedDateUtc.HasValue)
                    {
                        continue;
                    }
                    if (!sl.CreationDateUtc.HasValue)
                    {
                        sl.CreationDateUtc = DateTime.MinValue;
                    }
                    if (!sl.UpdatedDateUtc.HasValue)
                    {
                        sl.UpdatedDateUtc = DateTime.MinValue;
                    }
                    if (SaveStorageLocation(sl, ref error) == null)
                    {
                        return false;
                    }
                }

                // Done with this migration.
                if (!IncrementSchemaVersion(ref error))
                {
                    return false;
                }
            }

            if (_serverDBSchemaVersion.Value == 17)
            {
                List<StorageLocation> storageLocations = AllStorageLocations(ref error);
                if (storageLocations == null)
                {
                    return false;
                }

                foreach (StorageLocation sl in storageLocations)
                {
                    // Version 17 prefixes GOOGLE_DRIVE paths with "/me". For example, "/Backups"
                    // becomes "/me/Backups", while a path that already starts with "/me" is left
                    // alone.
                    if (sl.ProviderType.Equals(ProviderType.GOOGLE_DRIVE) && !sl.Path.StartsWith("/me"))
                    {
                        log.Debug("updating Google Drive storage location path from " + sl.Path + " to /me" + sl.Path);
                        sl.Path = "/me" + sl.Path;
                        if (SaveStorageLocation(sl, ref error) == null)
                        {
                            return false;
                        }

                        // After the new path is saved, a StorageLocationFS is built for the
                        // location, with null as its second argument, and its item-id cache is
                        // cleared. Ids cached for the location before the path change do not
                        // remain.
                        StorageLocationFS locFS = StorageLocationFS.New(sl, null, ref error);
                        if (locFS == null)
                        {
                            return false;
                        }
                        if (!locFS.ClearItemIdCache(ref error))
                        {
                            return false;
                        }
                    }
                }

                // Done with this migration.
                if (!IncrementSchemaVersion(ref error))
                {
                    return false;
                }
            }

          // Version 18 runs five migration steps inside one transaction. If any step fails,
          // rollback undoes all of them and the version stays at 18, so the same five steps run
          // again on the next start.
          if (_serverDBSchemaVersion.Value == 18) {
            FError migErr = null;
            bool migRet = false;
            _dbq.InTransaction(delegate(ArqDatabase db, ref bool rollback) {
              // Each Run reports failure by returning false. The error is then taken from the
              // database's LastError, since the steps are handed only db.
              if (!PlanPreflightPostflightMigrationV19.Run(db)) {
                migErr = db.LastError(); rollback = true;
                return;
              }
              if (!BackupRecordPlanV20.Run(db)) {
                migErr = db.LastError(); rollback = true;
                return;
              }
              if (!ActivityRestoreArq7V21.Run(db)) {
                migErr = db.LastError(); rollback = true;
                return;
              }
              if (!RestoreJobOriginalLocationConvertV22.Run(db)) {
                migErr = db.LastError(); rollback = true;
                return;
              }
              if (!ActivityRestoreFlagV23.Run(db)) {
                migErr = db.LastError(); rollback = true;
                return;
              }
              migRet = true;
            });
            // migRet is true only when all five steps succeeded and the transaction was not marked
            // for rollback.
            if (!migRet) {
              error = migErr;
              return false;
            }
            if (!IncrementSchemaVersion(ref error)) {
              return false;
            }
          }

          // Version 19 runs two plan migrations in one transaction, with the same all-or-nothing
          // rollback as the version 18 block.
          if (_serverDBSchemaVersion.Value == 19) {
            FError migErr = null;
            bool migRet = false;
            _dbq.InTransaction(delegate(ArqDatabase db, ref bool rollback) {
              if (!BackupPlanLowPriorityV24.Run(db)) {
                migErr = db.LastError(); rollback = true;
                return;
              }
              if (!BackupPlanNoSnapshotV25.Run(db)) {
                migErr = db.LastError(); rollback = true;
                return;
              }
              migRet = true;
            });
            if (!migRet) {
              error = migErr;
              return false;
            }
            if (!IncrementSchemaVersion(ref error)) {
              return false;
            }
          }

          // Version 20 maps each listed hostname of the MEGAS4 provider to its replacement. For
          // example, s3.eu-central-1.s4.mega.io becomes s3.eu-amsterdam.megas4.com. Lookup uses
          // the dictionary's default string comparer, so only exact, case-sensitive matches are
          // rewritten.
          if (_serverDBSchemaVersion.Value == 20) {
            // Move Mega S4 storage locations from the old hostnames to the new ones.
            Dictionary<string, string> s4Renames = new Dictionary<string, string> {
              { "s3.eu-central-1.s4.mega.io", "s3.eu-amsterdam.megas4.com" },
              { "s3.eu-central-2.s4.mega.io", "s3.eu-luxembourg.megas4.com" },
              { "s3.ca-central-1.s4.mega.io", "s3.ca-montreal.megas4.com" },
              { "s3.ca-west-1.s4.mega.io",    "s3.ca-vancouver.megas4.com" }
            };

            List<StorageLocation> storageLocations = AllStorageLocations(ref error);
            if (storageLocations == null) {
              return false;
            }

            foreach (StorageLocation sl in storageLocations) {
              string newHostname;
              // The constant is the receiver of Equals, so a location with a null ProviderType
              // does not throw. Hostname is checked for null before TryGetValue, because a null
              // key would throw ArgumentNullException.
              if (ProviderType.MEGAS4.Equals(sl.ProviderType) &&
                  sl.Hostname != null &&
                  s4Renames.TryGetValue(sl.Hostname, out newHostname)) {
                log.Info("updating Mega S4 storage location " + sl.UUID + " hostname " + sl.Hostname + " -> " + newHostname);
                sl.Hostname = newHostname;
                // Only matching locations are saved. A failure returns the save's error, and
                // locations already renamed stay renamed.
                if (SaveStorageLocation(sl, ref error) == null) {
                  return false;
                }
              }
            }

            // Done with this migration.
            if (!IncrementSchemaVersion(ref error))
            {
                return false;
            }
          }

          // Version 21 adds last_backed_up to backup_plans. The column is nullable with no
          // default, so every existing plan starts at NULL until the version 22 backfill.
          if (_serverDBSchemaVersion.Value == 21) {
            // Add last_backed_up to backup_plans.

            bool ret = false;
            FError myError = null;
            _dbq.InDatabase((db) =>
            {
                if (!db.ExecuteUpdate("ALTER TABLE backup_plans ADD last_backed_up REAL"))
                {
                    myError = db.LastError();
                    if (!myError.Description.Contains("duplicate column"))
                    {
                        return;
                    }
                }

                ret = true;
            });
            if (!ret)
            {
                error = myError;
                return false;
            }
            if (!IncrementSchemaVersion(ref error))
            {
                return false;
            }
          }

          // Version 22 uses only the plans returned by ActiveBackupPlans, so any other plan keeps
          // a NULL last_backed_up.
          if (_serverDBSchemaVersion.Value == 22) {
            // Backfill backup_plans.last_backed_up from PlanLasts for plans that
            // already have at least one complete snapshot.

            List<BackupPlan> backupPlans = ActiveBackupPlans(ref error);
            if (backupPlans == null)
            {
                return false;
            }

            foreach (BackupPlan bp in backupPlans)
            {
                FError lastsError = null;
                // A plan whose PlanLasts cannot be loaded is logged and skipped, not treated as a
                // failure. Only database errors from the UPDATE below stop the migration.
                PlanLasts lasts = PlanLasts.New(bp.PlanDbId.Value, ref lastsError);
                if (lasts == null)
                {
                    // lastsError may be null even when New returns null, so the log falls back to
                    // a fixed text rather than dereferencing it.
                    log.Warn("last_backed_up backfill: skipping plan " + bp.PlanUUID + ": " + (lastsError != null ? lastsError.Description : "unknown error"));
                    continue;
                }
                // A plan with no complete snapshot yet is left with a NULL last_backed_up.
                if (!lasts.LastCompleteSnapshotCreationDateUtc.HasValue)
                {
                    continue;
                }
                // The stored value is the last complete snapshot's creation date, converted
                // through Dates.TimeIntervalSince1970, the same conversion used for the other REAL
                // time columns here.
                double ts = Dates.TimeIntervalSince1970(lasts.LastCompleteSnapshotCreationDateUtc.Value);
                bool ok = false;
                FError myError = null;
                _dbq.InDatabase((db) =>
                {
                    // The IS NULL condition means a last_backed_up value that is already set is
                    // never overwritten. If this block runs again after a partial pass, plans
                    // updated before are left as they are.
                    if (!db.ExecuteUpdate("UPDATE backup_plans SET last_backed_up = ? WHERE id = ? AND last_backed_up IS NULL",
                        new List<object>() { ts, bp.PlanDbId.Value }))
                    {
                        myError = db.LastError();
                        return;
                    }
                    ok = true;
                });
                if (!ok)
                {
                    error = myError;
                    return false;
                }
            }

            if (!IncrementSchemaVersion(ref error))
            {
                return false;
            }
          }

          if (_serverDBSchemaVersion.Value == 23) {
            // Create activity_errors, which the activity error code reads and writes.
            FError migErr = null;
            // Version 23 creates activity_errors through MigrateDb_to_4, but only when the table
            // is missing. A rerun on a database that already has it does nothing before the
            // version increment.
            _dbq.InDatabase((db) => {
              if (!db.TableExists("activity_errors")) {
                MigrateDb_to_4(db, 23, ref migErr);
              }
            });
            // This block has no ret flag. Failure is detected only through migErr having been set
            // by MigrateDb_to_4 inside the callback.
            if (migErr != null) {
              error = migErr;
              return false;
            }
            if (!IncrementSchemaVersion(ref error)) {
              return false;
            }
          }

          // Refuses any stored version above 24, with the error code -1 in this class's error
          // domain. Version 24 itself, and any lower version whose blocks have all run, passes.
          if (_serverDBSchemaVersion.Value > 24) {
            error = new FError(GetErrorDomain(), -1, "FenneDor database is a newer version than expected (" + _serverDBSchemaVersion.Value.ToString() + "). Please install, remove C:\\ProgramData\\FenneDor, and re-install.");
            return false;
          }
            // Reached when every block that matched the stored version has succeeded, or when no
            // block matched and the version is not above 24.
            return true;
        }
    }
}
