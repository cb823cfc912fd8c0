/*
 * Holds schema migration steps and the sync_needed bookkeeping for the storage_locations,
 * backup_plans, activities and activity_errors tables. Sync and SyncAll set the flag, and so do
 * the plan, location and activity writers when asked. QueryAll reads rows for syncing and can
 * clear the flags, and ResetSyncNeeded and the Unset helpers also clear them. Each migration and
 * public method runs its statements in one transaction. Its lambda reports back through captured
 * error and result variables and a rollback flag, which the outer method turns into its ref error.
 * The helpers that take an ArqDatabase run on the connection they are handed and open no
 * transaction of their own.
 */
using System;
using System.Collections.Generic;

namespace Selrinor
{
    public partial class ArqServer : AgentDelegate, FenneDorConfigDelegate
    {
        /// <summary>
        /// Adds the activity_errors table and its two indexes in one transaction, so a failure in
        /// any of the three statements rolls all of them back and no partial table is left. Each
        /// row references an activity's uuid with ON DELETE CASCADE. New rows start at severity 0,
        /// aggregated_count 1 and sync_needed 1 unless values are given.
        /// </summary>
        private void MigrateDb_to_4(ArqDatabase db, int dbVersion, ref FError error)
        {
            var migErr = default(FError);
            var migRet = default(bool);
            // The lambda reports through migErr and migRet; DoInTransaction's own result only
            // tells whether the transaction could begin, commit or roll back.
            if (!db.DoInTransaction((ArqDatabase tDb, ref bool tRollback) =>
            {
                if (!tDb.ExecuteUpdate("CREATE TABLE activity_errors (id INTEGER PRIMARY KEY AUTOINCREMENT, activity_uuid TEXT NOT NULL REFERENCES activities(uuid) ON DELETE CASCADE, severity INTEGER NOT NULL DEFAULT 0, error_domain TEXT, error_code INTEGER NOT NULL DEFAULT 0, error_message TEXT, local_path TEXT, relative_path TEXT, volume_name TEXT, disk_identifier TEXT, backup_folder_uuid TEXT, path_is_directory INTEGER NOT NULL DEFAULT 0, aggregated_count INTEGER NOT NULL DEFAULT 1, created_time REAL NOT NULL, sync_needed INTEGER NOT NULL DEFAULT 1)"))
                {
                    migErr = tDb.LastError();
                    tRollback = true;
                    return;
                }
                if (!tDb.ExecuteUpdate("CREATE INDEX activity_errors_activity_uuid ON activity_errors(activity_uuid)"))
                {
                    migErr = tDb.LastError();
                    tRollback = true;
                    return;
                }
                if (!tDb.ExecuteUpdate("CREATE INDEX activity_errors_sync_needed ON activity_errors(sync_needed)"))
                {
                    migErr = tDb.LastError();
                    tRollback = true;
                    return;
                }
                migRet = true;
            }))
            {
                // When the transaction itself fails, the lambda may never have set migErr, so the
                // connection's last error is used instead.
                error = (migErr ?? db.LastError()).CopyWithStackTrace();
                return;
            }
            // A statement failure sets tRollback and leaves migRet false, yet the rollback itself
            // can succeed and DoInTransaction return true, so only this check surfaces that
            // statement's error.
            if (!migRet)
            {
                error = migErr.CopyWithStackTrace();
            }
        }

        /// <summary>
        /// Recomputes the severity of every activity_errors row still at severity 0 using
        /// ActivityErrorClassifier.SeverityForError, in one transaction; rows with a nonzero
        /// severity are left as they are.
        /// </summary>
        private void MigrateDb_to_10(ArqDatabase db, int dbVersion, ref FError error)
        {
            var migErr = default(FError);
            var migRet = default(bool);
            if (!db.DoInTransaction((ArqDatabase tDb, ref bool tRollback) =>
            {
                // Pairs of row id and new severity are gathered first and written only after the
                // using block has disposed the result set, so no UPDATE runs while the SELECT is
                // still being stepped.
                var updates = new List<KeyValuePair<long, int>>();
                using (var rs = tDb.ExecuteQuery("SELECT id, error_domain, error_code, backup_folder_uuid FROM activity_errors WHERE severity = 0"))
                {
                    if (rs is null)
                    {
                        migErr = tDb.LastError();
                        tRollback = true;
                        return;
                    }
                    while (rs.Next())
                    {
                        var id = rs.GetLongForColumn("id");
                        // A NULL error_domain is passed on as null rather than read as a string,
                        // and the classifier gets only whether backup_folder_uuid is NULL, never
                        // its value.
                        var domain = rs.ColumnIsNull("error_domain") ? null : rs.GetStringForColumn("error_domain");
                        var code = rs.GetIntForColumn("error_code");
                        var backupFolderUUIDIsNull = rs.ColumnIsNull("backup_folder_uuid");
                        var sev = ActivityErrorClassifier.SeverityForError(domain, code, backupFolderUUIDIsNull);
                        updates.Add(new KeyValuePair<long, int>(id, (int) sev));
                    }
                }
                // Every selected row is written, even when its computed severity is still 0; a
                // failed UPDATE rolls back all severities written before it.
                foreach (var kv in updates)
                {
                    if (!tDb.ExecuteUpdate("UPDATE activity_errors SET severity = ? WHERE id = ?", new List<object>() { (int) kv.Value, kv.Key }))
                    {
                        migErr = tDb.LastError();
                        tRollback = true;
                        return;
                    }
                }
                migRet = true;
            }))
            {
                error = migErr.CopyWithStackTrace();
                return;
            }
            if (!migRet)
            {
                error = migErr.CopyWithStackTrace();
            }
        }

        /// <summary>
        /// Reads every storage location and backup plan, newest updated_time first, plus only the
        /// activities flagged sync_needed, all in one transaction. With clearSyncNeeded the flags
        /// of all three tables are cleared in that same transaction, so a failure anywhere also
        /// undoes the clearing. The out lists are null on failure and set only when both the
        /// transaction and the lambda succeeded.
        /// </summary>
        public bool QueryAll(ref FError error, out List<StorageLocation> allStorageLocations, out List<BackupPlan> allBackupPlans, out List<Activity> updatedActivities, bool clearSyncNeeded)
        {
            FError myError = null;
            bool ret = false;
            // Rows gather in these locals and reach the out parameters only at the end, because a
            // lambda cannot capture out parameters.
            var allStorageLocations_tmp = new List<StorageLocation>();
            var allBackupPlans_tmp = new List<BackupPlan>();
            var updatedActivities_tmp = new List<Activity>();
            if (!DoInTransaction((ArqDatabase db, ref bool rollback) =>
            {
                // Only whether this query yields a result set matters; its value is not read, and
                // a null result set aborts with the connection's error.
                using (var rs = db.ExecuteQuery("PRAGMA foreign_keys"))
                {
                    if (rs is null)
                    {
                        myError = db.LastError();
                        rollback = true;
                        return;
                    }
                }
                using (var rs = db.ExecuteQuery("SELECT * FROM storage_locations ORDER BY updated_time DESC"))
                {
                    if (rs is null)
                    {
                        myError = db.LastError();
                        rollback = true;
                        return;
                    }
                    while (rs.Next())
                    {
                        // StorageLocation.New gets myError by ref, so any error it sets is what
                        // the caller receives; one row that yields null fails the whole call and
                        // returns no lists.
                        var storageLoc = StorageLocation.New(rs, ref myError);
                        if (storageLoc is null)
                        {
                            rollback = true;
                            return;
                        }
                        allStorageLocations_tmp.Add(storageLoc);
                    }
                }
                using (var rs = db.ExecuteQuery("SELECT * FROM backup_plans ORDER BY updated_time DESC"))
                {
                    if (rs is null)
                    {
                        myError = db.LastError();
                        rollback = true;
                        return;
                    }
                    while (rs.Next())
                    {
                        var newPlan = BackupPlan.New(rs, ref myError);
                        if (newPlan is null)
                        {
                            rollback = true;
                            return;
                        }
                        allBackupPlans_tmp.Add(newPlan);
                    }
                }

                // Unlike the two tables above, only flagged activities are read, so after a
                // clearing call the next call returns an empty activity list until rows are
                // flagged again.
                using (var rs = db.ExecuteQuery("SELECT * FROM activities WHERE sync_needed = 1 ORDER BY updated_time DESC"))
                {
                    if (rs is null)
                    {
                        myError = db.LastError();
                        rollback = true;
                        return;
                    }
                    while (rs.Next())
                    {
                        var activity = new Activity(rs);
                        updatedActivities_tmp.Add(activity);
                    }
                    // Severities are filled on the same connection inside the transaction, before
                    // any flag is cleared.
                    FillMaxErrorSeverityForActivities(updatedActivities_tmp, db);
                }
                // Every flagged location and plan is cleared here, although all rows of those two
                // tables were returned whether flagged or not.
                if (clearSyncNeeded)
                {
                    if (!db.ExecuteUpdate("UPDATE storage_locations SET sync_needed = 0 WHERE sync_needed = 1"))
                    {
                        myError = db.LastError();
                        rollback = true;
                        return;
                    }
                    if (!db.ExecuteUpdate("UPDATE backup_plans SET sync_needed = 0 WHERE sync_needed = 1"))
                    {
                        myError = db.LastError();
                        rollback = true;
                        return;
                    }
                    if (!db.ExecuteUpdate("UPDATE activities SET sync_needed = 0 WHERE sync_needed = 1"))
                    {
                        myError = db.LastError();
                        rollback = true;
                        return;
                    }
                }
                ret = true;
            }))
            {
                allStorageLocations = null;
                allBackupPlans = null;
                updatedActivities = null;
                error = myError.CopyWithStackTrace();
                return false;
            }
            if (!ret)
            {
                allStorageLocations = null;
                allBackupPlans = null;
                updatedActivities = null;
                error = myError.CopyWithStackTrace();
                return false;
            }
            allStorageLocations = allStorageLocations_tmp;
            allBackupPlans = allBackupPlans_tmp;
            updatedActivities = updatedActivities_tmp;
            return true;
        }

        /// <summary>
        /// Sets sync_needed to 1 on each given storage location and backup plan by database id and
        /// on each given activity by UUID, in one transaction, so one failed UPDATE leaves no row
        /// flagged by this call. Locations and plans need a database id: DbId.Value and
        /// PlanDbId.Value throw InvalidOperationException when empty.
        /// </summary>
        public bool Sync(List<StorageLocation> theStorageLocations, List<BackupPlan> theBackupPlans, List<Activity> theActivities, ref FError error)
        {
            FError myError = null;
            bool ret = false;
            if (!DoInTransaction((ArqDatabase db, ref bool rollback) =>
            {
                using (var rs = db.ExecuteQuery("PRAGMA foreign_keys"))
                {
                    if (rs is null)
                    {
                        myError = db.LastError();
                        rollback = true;
                        return;
                    }
                }
                foreach (var storageLoc in theStorageLocations)
                {
                    if (!db.ExecuteUpdate("UPDATE storage_locations SET sync_needed = 1 WHERE id = ?", storageLoc.DbId.Value))
                    {
                        myError = db.LastError();
                        rollback = true;
                        return;
                    }
                }
                foreach (var backupPlan in theBackupPlans)
                {
                    if (!db.ExecuteUpdate("UPDATE backup_plans SET sync_needed = 1 WHERE id = ?", backupPlan.PlanDbId.Value))
                    {
                        myError = db.LastError();
                        rollback = true;
                        return;
                    }
                }
                foreach (var activity in theActivities)
                {
                    if (!db.ExecuteUpdate("UPDATE activities SET sync_needed = 1 WHERE uuid = ?", activity.UUID))
                    {
                        myError = db.LastError();
                        rollback = true;
                        return;
                    }
                }
                ret = true;
            }))
            {
                error = myError.CopyWithStackTrace();
                return false;
            }
            if (!ret)
            {
                error = myError.CopyWithStackTrace();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Flags every storage location and backup plan, flagged already or not. Activities are not
        /// touched, so QueryAll still returns only the activities flagged by other calls.
        /// </summary>
        public bool SyncAll(ref FError error)
        {
            FError myError = null;
            bool ret = false;
            if (!DoInTransaction((ArqDatabase db, ref bool rollback) =>
            {
                using (var rs = db.ExecuteQuery("PRAGMA foreign_keys"))
                {
                    if (rs is null)
                    {
                        myError = db.LastError();
                        rollback = true;
                        return;
                    }
                }
                if (!db.ExecuteUpdate("UPDATE storage_locations SET sync_needed = 1"))
                {
                    myError = db.LastError();
                    rollback = true;
                    return;
                }
                if (!db.ExecuteUpdate("UPDATE backup_plans SET sync_needed = 1"))
                {
                    myError = db.LastError();
                    rollback = true;
                    return;
                }
                ret = true;
            }))
            {
                error = myError.CopyWithStackTrace();
                return false;
            }
            if (!ret)
            {
                error = myError.CopyWithStackTrace();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Clears sync_needed on activities only; the flags of storage locations and backup plans
        /// stay as they are.
        /// </summary>
        public bool ResetSyncNeeded(ref FError error)
        {
            FError myError = null;
            var ret = false;
            if (!DoInTransaction((ArqDatabase db, ref bool rollback) =>
            {
                using (var rs = db.ExecuteQuery("PRAGMA foreign_keys"))
                {
                    if (rs is null)
                    {
                        myError = db.LastError();
                        rollback = true;
                        return;
                    }
                }
                if (!db.ExecuteUpdate("UPDATE activities SET sync_needed = 0 WHERE sync_needed = 1"))
                {
                    myError = db.LastError();
                    rollback = true;
                    return;
                }
                ret = true;
            }))
            {
                error = myError.CopyWithStackTrace();
                return false;
            }
            if (!ret)
            {
                error = myError.CopyWithStackTrace();
                return false;
            }
            return true;
        }

        // Runs theAction in one transaction on the queue's database; false when the transaction
        // could not begin, commit or roll back.
        private bool DoInTransaction(ArqDatabaseQueue.TransactionAction theAction)
        {
            // ret is read after InDatabase returns, so this relies on the queue having run the
            // callback by then. Failures inside theAction come back through the variables it
            // captures, not through this result.
            bool ret = false;
            _dbq.InDatabase((ArqDatabase db) => { ret = db.DoInTransaction(theAction); });
            return ret;
        }

        /// <summary>
        /// Inserts a plan that has no PlanDbId yet, or updates the row of one that has, and returns
        /// a new BackupPlan built from the plan's JSON. It returns null with error set on failure.
        /// The dates are stamped on theBackupPlan before ToJSON is called, so the JSON is taken
        /// from the stamped plan.
        /// </summary>
        private BackupPlan AddBackupPlan(BackupPlan theBackupPlan, bool setSyncNeeded, ref FError error)
        {
            FError myError = null;
            BackupPlan ret = null;
            if (!DoInTransaction((ArqDatabase db, ref bool rollback) =>
            {
                using (var rs = db.ExecuteQuery("PRAGMA foreign_keys"))
                {
                    if (rs is null)
                    {
                        // On this path ret stays null, so the method returns null with this error.
                        myError = db.LastError();
                        return;
                    }
                }
                // One timestamp serves created_time, updated_time and the plan's own dates, so a
                // new plan's created and updated times are equal.
                var now = DateTime.UtcNow;
                if (!theBackupPlan.PlanDbId.HasValue)
                {
                    theBackupPlan.CreationDateUtc = now;
                }
                theBackupPlan.UpdatedDateUtc = now;
                var planJson = theBackupPlan.ToJSON();
                var jsonStr = JSONSerialization.StringWithObject(planJson, ref myError);
                if (jsonStr is null)
                {
                    rollback = true;
                    return;
                }
                if (!theBackupPlan.PlanDbId.HasValue)
                {
                    // Positional values, one for each column of the INSERT below and in the same
                    // order. The plan's settings travel in the json column, and the other columns
                    // get empty strings or zeros. A new column needs both a name and a value at
                    // the same position.
                    var insertValues = new List<object>() {
                        theBackupPlan.Active == true ? 1 : 0,
                        Dates.TimeIntervalSince1970(now),
                        Dates.TimeIntervalSince1970(now),
                        jsonStr,
                        theBackupPlan.StorageLocationDbId,
                        "",
                        "",
                        "", // selected_keys
                        "", // smb_path
                        "", // smb_username
                        "", // smb_password
                        "", // exclude_rules
                        "", // encryption_password
                        "", // schedule_json
                        0, // retain_all
                        0, // retain_hours
                        0, // retain_days
                        0, // retain_weeks
                        0, // retain_months
                        0, // use_apfs_snapshots
                        0, // wake_for_backup
                        0, // keep_deleted_files
                        0, // prevent_sleep
                        0, // notify_on_error
                        0, // notify_on_success
                        "", // transfer_rate_json
                        "", // excluded_network_interfaces
                        "", // excluded_wifi_network_names
                        "", // email_report_json
                        0, // no_backups_alert_days
                        "", // name
                        "", // plan_uuid
                        0, // thread_count
                        0, // pause_on_battery
                        0, // include_new_volumes
                        0, // use_buzhash
                        0, // skip_tm_excludes
                        0, // budget_gb
                        0, // cpu_usage
                        "", // preflight_script
                        "", // postflight_script
                        setSyncNeeded ? 1 : 0,
                    };
                    if (!db.ExecuteUpdate("INSERT INTO backup_plans ( active, created_time, updated_time, json,  storage_location_id, blob_storage_class, files_option, selected_keys,  smb_path, smb_username, smb_password,  exclude_rules, encryption_password, schedule_json,  retain_all, retain_hours, retain_days,  retain_weeks, retain_months, use_apfs_snapshots, wake_for_backup, keep_deleted_files,  prevent_sleep, notify_on_error, notify_on_success,  transfer_rate_json, excluded_network_interfaces, excluded_wifi_network_names,  email_report_json, no_backups_alert_days, name,  plan_uuid, thread_count, pause_on_battery,  include_new_volumes, use_buzhash, skip_tm_excludes, budget_gb, cpu_usage, preflight_script, postflight_script, sync_needed ) " +
                        " VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)",
                        insertValues))
                    {
                        myError = db.LastError();
                        rollback = true;
                        return;
                    }
                    // The row id is read right after the INSERT on the same connection, inside the
                    // transaction.
                    var lastInsertRowId = db.LastInsertRowId;
                    // Add the backup plan DB ID to plan JSON
                    planJson["id"] = lastInsertRowId;
                }
                else
                {
                    // Values follow the SET placeholders in order, with the row id last for the
                    // WHERE. last_backed_up becomes NULL when the plan has no last backup date.
                    var updateValues = new List<object>();
                    updateValues.Add(theBackupPlan.Active == true ? 1 : 0);
                    updateValues.Add((long)Dates.TimeIntervalSince1970(now));
                    updateValues.Add(jsonStr);
                    updateValues.Add(theBackupPlan.StorageLocationDbId);
                    updateValues.Add(theBackupPlan.LastBackedUpUtc.HasValue ? (object)Dates.TimeIntervalSince1970(theBackupPlan.LastBackedUpUtc.Value) : null);
                    updateValues.Add(setSyncNeeded ? 1 : 0);
                    updateValues.Add(theBackupPlan.PlanDbId.Value);
                    if (!db.ExecuteUpdate("UPDATE backup_plans SET active = ?, updated_time = ?, json = ?, storage_location_id = ?, last_backed_up = ?, sync_needed = ? WHERE id = ?", updateValues))
                    {
                        myError = db.LastError();
                        rollback = true;
                        return;
                    }
                }
                // Both branches rebuild the returned plan from planJson. After an insert it
                // carries the new row id, which theBackupPlan itself is not given here.
                ret = new BackupPlan(JSONSerialization.JObjectWithDictionary(planJson));
            }))
            {
                error = myError.CopyWithStackTrace();
                return null;
            }
            if (ret is null)
            {
                error = myError.CopyWithStackTrace();
                return null;
            }
            // SaveBackupPlan, the caller, rechecks schedules on the main queue.
            return ret;
        }

        // Helpers of the ProSync methods (ArqServer.cs) and AgentActivityDidChange. Each runs its
        // statements on the database it is given (or, for the plan and location writers, on the
        // queue's database, joining the transaction the caller holds).
        private delegate T RowReader<T>(ArqResultSet rs, ref FError error);

        /// <summary>
        /// Runs theSQL with theArgs and converts each row with theReader. A failed query returns
        /// null with the connection's error. A row that converts to null returns null with whatever
        /// error the reader left and drops the rows already read. A query with no rows gives an
        /// empty list, not null.
        /// </summary>
        private static List<T> ReadRows<T>(ArqDatabase theDB, string theSQL, List<object> theArgs, RowReader<T> theReader, out FError error)
        {
            error = null;
            List<T> ret = new List<T>();
            using (ArqResultSet rs = theDB.ExecuteQuery(theSQL, theArgs))
            {
                if (rs is null)
                {
                    error = theDB.LastError();
                    return null;
                }
                while (rs.Next())
                {
                    T item = theReader(rs, ref error);
                    if (item == null)
                    {
                        return null;
                    }
                    ret.Add(item);
                }
            }
            return ret;
        }

        /// <summary>
        /// error is null on success and the connection's last error otherwise, so callers can pass
        /// both straight back.
        /// </summary>
        private static bool ExecuteUpdate(ArqDatabase theDB, string theSQL, List<object> theArgs, out FError error)
        {
            error = null;
            if (!theDB.ExecuteUpdate(theSQL, theArgs))
            {
                error = theDB.LastError();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Unlike QueryAll, these readers order by id ascending and open no transaction; they run
        /// on whatever connection the caller passes.
        /// </summary>
        private List<StorageLocation> AllStorageLocations(ArqDatabase theDB, out FError error)
        {
            return ReadRows<StorageLocation>(theDB, "SELECT * FROM storage_locations ORDER BY id", new List<object>(), StorageLocation.New, out error);
        }

        private List<BackupPlan> AllBackupPlans(ArqDatabase theDB, out FError error)
        {
            return ReadRows<BackupPlan>(theDB, "SELECT * FROM backup_plans ORDER BY id", new List<object>(), BackupPlan.New, out error);
        }

        /// <summary>
        /// The comparison is strict: with theTimestamp 1000.5, a row updated at 1000.5 is skipped
        /// and one at 1000.6 is returned, so passing the newest time already seen does not return
        /// that row again. Activity rows never convert to null, so only a failed query gives null,
        /// and severities are filled only for a non-null list.
        /// </summary>
        private List<Activity> AllActivitiesUpdatedTimestampGreaterThan(double theTimestamp, ArqDatabase theDB, out FError error)
        {
            List<Activity> ret = ReadRows<Activity>(theDB, "SELECT * FROM activities WHERE updated_time > ? ORDER BY id", new List<object> { theTimestamp }, (ArqResultSet rs, ref FError e) => new Activity(rs), out error);
            if (ret != null)
            {
                FillMaxErrorSeverityForActivities(ret, theDB);
            }
            return ret;
        }

        /// <summary>
        /// The setters flag every row. The Unset helpers below touch only rows already flagged,
        /// which ends in the same state as clearing all of them.
        /// </summary>
        private bool SetSyncNeededOnAllBackupPlans(ArqDatabase theDB, out FError error)
        {
            return ExecuteUpdate(theDB, "UPDATE backup_plans SET sync_needed = 1", new List<object>(), out error);
        }

        private bool SetSyncNeededOnAllStorageLocations(ArqDatabase theDB, out FError error)
        {
            return ExecuteUpdate(theDB, "UPDATE storage_locations SET sync_needed = 1", new List<object>(), out error);
        }

        private bool UnsetSyncNeededForAllBackupPlans(ArqDatabase theDB, out FError error)
        {
            return ExecuteUpdate(theDB, "UPDATE backup_plans SET sync_needed = 0 WHERE sync_needed = 1", new List<object>(), out error);
        }

        private bool UnsetSyncNeededForAllStorageLocations(ArqDatabase theDB, out FError error)
        {
            return ExecuteUpdate(theDB, "UPDATE storage_locations SET sync_needed = 0 WHERE sync_needed = 1", new List<object>(), out error);
        }

        /// <summary>
        /// Activities have an unset helper here but no set-all helper. They are flagged row by row
        /// through UpdateActivityInDB or Sync.
        /// </summary>
        private bool UnsetSyncNeededForAllActivities(ArqDatabase theDB, out FError error)
        {
            return ExecuteUpdate(theDB, "UPDATE activities SET sync_needed = 0 WHERE sync_needed = 1", new List<object>(), out error);
        }

        /// <summary>
        /// Writes a plan as it is (json, active, storage location, last backup) into its row;
        /// sync_needed is set to theSyncNeeded. theNotify tells the delegate.
        /// </summary>
        private bool UpdateBackupPlan(BackupPlan thePlan, bool theSyncNeeded, bool theNotify, out FError error)
        {
            // Serialization runs before the queue is entered. If it fails, nothing is written, the
            // delegate is not told, and error is the serialization error. updated_time comes from
            // the plan's UpdatedDateUtc as it stands, not from the current time, and PlanDbId must
            // have a value.
            FError myError = null;
            string json = JSONSerialization.StringWithObject(thePlan.ToJSON(), ref myError);
            bool ret = json != null;
            if (ret)
            {
                _dbq.InDatabase((ArqDatabase db) => {
                    ret = ExecuteUpdate(db, "UPDATE backup_plans SET active = ?, updated_time = ?, json = ?, storage_location_id = ?, last_backed_up = ?, sync_needed = ? WHERE id = ?", new List<object> {
                        thePlan.Active ? 1 : 0, Dates.TimeIntervalSince1970(thePlan.UpdatedDateUtc), json, thePlan.StorageLocationDbId,
                        thePlan.LastBackedUpUtc.HasValue ? (object)Dates.TimeIntervalSince1970(thePlan.LastBackedUpUtc.Value) : null,
                        theSyncNeeded ? 1 : 0, thePlan.PlanDbId.Value }, out myError);
                });
            }
            error = myError;
            // The delegate is told only after a successful write, and only outside the InDatabase
            // callback.
            if (ret && theNotify && Delegate != null)
            {
                Delegate.ArqServerBackupPlanWasModified(thePlan);
            }
            return ret;
        }

        /// <summary>
        /// Sets a plan's last_backed_up, as the schema-22 step fills it from PlanLasts, and nothing
        /// else of the plan.
        /// </summary>
        public bool SetLastBackedUpForBackupPlanDbId(long thePlanDbId, DateTime theDateUtc, ref FError error)
        {
            FError myError = null;
            bool ret = false;
            // Only last_backed_up changes: updated_time and sync_needed stay as they are, and no
            // delegate is told.
            _dbq.InDatabase((ArqDatabase db) => {
                ret = ExecuteUpdate(db, "UPDATE backup_plans SET last_backed_up = ? WHERE id = ?", new List<object> { Dates.TimeIntervalSince1970(theDateUtc), thePlanDbId }, out myError);
            });
            error = myError;
            return ret;
        }

        /// <summary>
        /// Writes a storage location as it is (json, active) into its row; sync_needed is set to
        /// theSyncNeeded. theNotify tells the delegate.
        /// </summary>
        private bool UpdateStorageLocation(StorageLocation theStorageLocation, bool theSyncNeeded, bool theNotify, out FError error)
        {
            // Unlike UpdateBackupPlan, updated_time is the current UTC time of the write rather
            // than a value kept on the location, and DbId must have a value.
            FError myError = null;
            string json = JSONSerialization.StringWithObject(theStorageLocation.ToJSON(), ref myError);
            bool ret = json != null;
            if (ret)
            {
                _dbq.InDatabase((ArqDatabase db) => {
                    ret = ExecuteUpdate(db, "UPDATE storage_locations SET active = ?, updated_time = ?, json = ?, sync_needed = ? WHERE id = ?", new List<object> {
                        theStorageLocation.Active ? 1 : 0, Dates.TimeIntervalSince1970(DateTime.UtcNow), json, theSyncNeeded ? 1 : 0, theStorageLocation.DbId.Value }, out myError);
                });
            }
            error = myError;
            if (ret && theNotify && Delegate != null)
            {
                Delegate.ArqServerStorageLocationWasModified(theStorageLocation);
            }
            return ret;
        }

        /// <summary>
        /// Writes an activity's state into its row (the columns InsertActivity writes and Activity
        /// reads), found by UUID; sync_needed is set to theSyncNeeded.
        /// </summary>
        private bool UpdateActivityInDB(Activity theActivity, bool theSyncNeeded, ArqDatabase theDB, out FError error)
        {
            // Runs on theDB directly, without the queue or a transaction of its own. Values follow
            // the SET columns in order with the UUID last for the WHERE, and plan_uuid takes
            // BackupSetUUID. SelectedKeys are joined with newlines, so ["a", "b"] is stored as
            // "a\nb". Missing finished or restore-from dates are stored as NULL.
            return ExecuteUpdate(theDB, "UPDATE activities SET updated_time = ?, data_version = ?, type = ?, sub_type = ?, message = ?, processed_bytes = ?, total_bytes = ?, processed_files = ?, total_files = ?," +
                " uploaded_bytes = ?, uploaded_files_count = ?, current_file = ?, finished_time = ?, snapshot_path = ?, aborted = ?, abort_reason = ?, plan_uuid = ?, backup_plan_id = ?, storage_location_id = ?," +
                " activity_log_path = ?, remote_activity_log_dir = ?, error_count = ?, selected_keys = ?, restore_option = ?, restore_destination = ?, restore_from_date = ?, pause_reason = ?, sync_needed = ? WHERE uuid = ?",
                new List<object> {
                    Dates.TimeIntervalSince1970(theActivity.UpdatedDateUTC), theActivity.DataVersion, theActivity.Type, theActivity.SubType, theActivity.Message,
                    theActivity.CountOfBytes, theActivity.TotalBytes, theActivity.CountOfFiles, theActivity.TotalFiles, theActivity.CountOfBytesUploaded, theActivity.CountOfFilesUploaded,
                    theActivity.CurrentFile, theActivity.FinishedDateUTC.HasValue ? (object)Dates.TimeIntervalSince1970(theActivity.FinishedDateUTC.Value) : null,
                    theActivity.SnapshotPath, theActivity.Aborted, theActivity.AbortReason, theActivity.BackupSetUUID, theActivity.BackupPlanDbId, theActivity.StorageLocationDbId,
                    theActivity.ActivityLogPath, theActivity.RemoteActivityLogDir, theActivity.ErrorCount,
                    theActivity.SelectedKeys != null ? String.Join("\n", theActivity.SelectedKeys) : null, theActivity.RestoreOption, theActivity.RestoreDestination,
                    theActivity.RestoreFromDate.HasValue ? (object)Dates.TimeIntervalSince1970(theActivity.RestoreFromDate.Value) : null,
                    theActivity.PauseReason, theSyncNeeded ? 1 : 0, theActivity.UUID }, out error);
        }
    }
}
