/*
 * Holds one activity record: its dates, progress counts, abort and pause state, the backup plan
 * and storage location it belongs to, its log locations and its restore options. An instance is
 * built either from explicit values or from one database row read through ArqResultSet, and ToJSON
 * turns it into a string-keyed dictionary. Dates are held as UTC DateTime values and go through
 * Dates to and from seconds since 1970, both when reading rows and when writing JSON. Every
 * property has a private setter except MaxErrorSeverity. Neither constructor sets
 * MaxErrorSeverity, so callers assign it after construction and ToJSON writes it as an int.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using log4net;

namespace Selrinor{
    public class Activity {
        /// <summary>
        /// Copies each argument into the matching property with no checks, so nulls and negative
        /// counts are stored as given. MaxErrorSeverity is not a parameter and keeps its enum
        /// default until a caller sets it.
        /// </summary>
        public Activity(
            DateTime theCreatedDateUTC,
            DateTime theUpdatedDateUTC,
            int theDataVersion,
            string theUUID,
            string theType,
            string theSubType,
            string theMessage,
            long theCountOfBytes,
            long theCountOfFiles,
            long? theTotalBytes,
            long? theTotalFiles,
            long theCountOfBytesUploaded,
            long theCountOfFilesUploaded,
            string theCurrentFile,
            DateTime? theFinishedDateUTC,
            string theSnapshotPath,
            bool theAborted,
            string theAbortReason,
            string theBackupSetUUID,
            long? theBackupPlanDbId,
            long? theStorageLocationDbId,
            string theActivityLogPath,
            string theRemoteActivityLogDir,
            long theErrorCount,
            DateTime? theRestoreFromDate,
            List<string> theSelectedKeys,
            string theRestoreOption,
            string theRestoreDestination,
            string thePauseReason){
            CreatedDateUTC = theCreatedDateUTC;
            UpdatedDateUTC = theUpdatedDateUTC;
            DataVersion = theDataVersion;
            UUID = theUUID;
            Type = theType;
            SubType = theSubType;
            Message = theMessage;
            CountOfBytes = theCountOfBytes;
            CountOfFiles = theCountOfFiles;
            TotalBytes = theTotalBytes;
            TotalFiles = theTotalFiles;
            CountOfBytesUploaded = theCountOfBytesUploaded;
            CountOfFilesUploaded = theCountOfFilesUploaded;
            CurrentFile = theCurrentFile;
            FinishedDateUTC = theFinishedDateUTC;
            SnapshotPath = theSnapshotPath;
            Aborted = theAborted;
            AbortReason = theAbortReason;
            BackupSetUUID = theBackupSetUUID;
            BackupPlanDbId = theBackupPlanDbId;
            StorageLocationDbId = theStorageLocationDbId;
            ActivityLogPath = theActivityLogPath;
            RemoteActivityLogDir = theRemoteActivityLogDir;
            ErrorCount = theErrorCount;
            RestoreFromDate = theRestoreFromDate;
            SelectedKeys = theSelectedKeys;
            RestoreOption = theRestoreOption;
            RestoreDestination = theRestoreDestination;
            PauseReason = thePauseReason;
        }
        /// <summary>
        /// Reads one row. Columns that every row must supply (the times, data_version, uuid, type,
        /// sub_type, message, the processed counts, aborted and error_count) are read directly.
        /// Each optional column is read only after ColumnIsNull reports a value, so a null column
        /// leaves its property at the type default.
        /// </summary>
        public Activity(ArqResultSet rs) {
            // Row times are stored as a double count of seconds, and
            // Dates.UtcDateWithTimeIntervalSince1970 converts them to DateTime.
            CreatedDateUTC = Dates.UtcDateWithTimeIntervalSince1970(rs.GetDoubleForColumn("created_time"));
            UpdatedDateUTC = Dates.UtcDateWithTimeIntervalSince1970(rs.GetDoubleForColumn("updated_time"));
            DataVersion = rs.GetIntForColumn("data_version");
            UUID = rs.GetStringForColumn("uuid");
            Type = rs.GetStringForColumn("type");
            SubType = rs.GetStringForColumn("sub_type");
            Message = rs.GetStringForColumn("message");
            CountOfBytes = rs.GetLongForColumn("processed_bytes");
            CountOfFiles = rs.GetLongForColumn("processed_files");
            // A null total_bytes leaves TotalBytes null, so ToJSON can leave totalBytes out.
            if(!rs.ColumnIsNull("total_bytes")){
                TotalBytes = rs.GetLongForColumn("total_bytes");
            }
            if(!rs.ColumnIsNull("total_files")){
                TotalFiles = rs.GetLongForColumn("total_files");
            }
            // The uploaded counts are non-nullable longs, so a null uploaded_bytes or
            // uploaded_files_count column reads as 0, not as unknown.
            if(!rs.ColumnIsNull("uploaded_bytes")){
                CountOfBytesUploaded = rs.GetLongForColumn("uploaded_bytes");
            }
            if(!rs.ColumnIsNull("uploaded_files_count")){
                CountOfFilesUploaded = rs.GetLongForColumn("uploaded_files_count");
            }
            if(!rs.ColumnIsNull("current_file")){
                CurrentFile = rs.GetStringForColumn("current_file");
            }
            if(!rs.ColumnIsNull("finished_time")){
                FinishedDateUTC = Dates.UtcDateWithTimeIntervalSince1970(rs.GetDoubleForColumn("finished_time"));
            }
            if(!rs.ColumnIsNull("snapshot_path")){
                SnapshotPath = rs.GetStringForColumn("snapshot_path");
            }
            Aborted = rs.GetBoolForColumn("aborted");
            if(!rs.ColumnIsNull("abort_reason")){
                AbortReason = rs.GetStringForColumn("abort_reason");
            }
            if(!rs.ColumnIsNull("plan_uuid")) {
                BackupSetUUID = rs.GetStringForColumn("plan_uuid");
            }
            if(!rs.ColumnIsNull("backup_plan_id")){
                BackupPlanDbId = rs.GetLongForColumn("backup_plan_id");
            }
            if(!rs.ColumnIsNull("storage_location_id")){
                StorageLocationDbId = rs.GetLongForColumn("storage_location_id");
            }
            if(!rs.ColumnIsNull("activity_log_path")) {
                ActivityLogPath = rs.GetStringForColumn("activity_log_path");
            }
            if(!rs.ColumnIsNull("remote_activity_log_dir")) {
                RemoteActivityLogDir = rs.GetStringForColumn("remote_activity_log_dir");
            }
            ErrorCount = rs.GetLongForColumn("error_count");
            // The column holds the keys as one newline-separated string. String.Split keeps empty
            // entries, so "a\nb\n" becomes the list ["a", "b", ""] and an empty string becomes
            // [""].
            if(!rs.ColumnIsNull("selected_keys")){
                SelectedKeys = new List<string>(rs.GetStringForColumn("selected_keys").Split(new char[]{'\n'}));
            }
            if(!rs.ColumnIsNull("restore_option")) {
                RestoreOption = rs.GetStringForColumn("restore_option");
            }
            if(!rs.ColumnIsNull("restore_destination")) {
                RestoreDestination = rs.GetStringForColumn("restore_destination");
            }
            if(!rs.ColumnIsNull("restore_from_date")) {
                RestoreFromDate = Dates.UtcDateWithTimeIntervalSince1970(rs.GetDoubleForColumn("restore_from_date"));
            }
            if(!rs.ColumnIsNull("pause_reason")) {
                PauseReason = rs.GetStringForColumn("pause_reason");
            }
        }
        
        
        public DateTime CreatedDateUTC { get; private set; }
        public DateTime UpdatedDateUTC { get; private set; }
        public int DataVersion { get; private set; }
        public string UUID { get; private set; }
        public string Type { get; private set; }
        public string SubType { get; private set; }
        public string Message { get; private set; }
        public long CountOfBytes { get; private set; }
        public long CountOfFiles { get; private set; }
        /// <summary>
        /// TotalBytes and TotalFiles are null when no total was supplied or the column was null.
        /// </summary>
        public long? TotalBytes { get; private set; }
        public long? TotalFiles { get; private set; }
        public long CountOfBytesUploaded { get; private set; }
        public long CountOfFilesUploaded { get; private set; }
        public string CurrentFile { get; private set; }
        public DateTime? FinishedDateUTC { get; private set; }
        public string SnapshotPath { get; private set; }
        public bool Aborted { get; private set; }
        public string AbortReason { get; private set; }
        public string BackupSetUUID { get; private set; }
        public long? BackupPlanDbId { get; private set; }
        public long? StorageLocationDbId { get; private set; }
        public string ActivityLogPath { get; private set; }
        public string RemoteActivityLogDir { get; private set; }
        public long ErrorCount { get; private set; }
        /// <summary>
        /// The only property with a public setter, since neither constructor fills it.
        /// </summary>
        public ActivityErrorSeverity MaxErrorSeverity { get; set; }
        public DateTime? RestoreFromDate { get; private set; }
        public List<string> SelectedKeys { get; private set; }
        public string RestoreOption { get; private set; }
        public string RestoreDestination { get; private set; }
        public string PauseReason { get; private set; }

        /// <summary>
        /// Builds the JSON shape with camelCase keys. Value-type fields are always written. Null
        /// strings and null nullables are left out of the dictionary, not written as null, so
        /// readers must treat a missing key as absent.
        /// </summary>
        public Dictionary<string, object> ToJSON() {
            Dictionary<string, object> ret = new Dictionary<string, object>();
            // Dates go back to seconds since 1970, mirroring how the row constructor reads them.
            ret.Add("createdTime", Dates.TimeIntervalSince1970(CreatedDateUTC));
            ret.Add("updatedTime", Dates.TimeIntervalSince1970(UpdatedDateUTC));
            ret.Add("dataVersion", DataVersion);
            ret.Add("uuid", UUID);
            ret.Add("type", Type);
            ret.Add("subType", SubType);
            if(Message != null){
                ret.Add("message", Message);
            }
            ret.Add("countOfBytes", CountOfBytes);
            ret.Add("countOfFiles", CountOfFiles);
            if(TotalBytes != null){
                ret.Add("totalBytes", TotalBytes.Value);
            }
            if(TotalFiles != null){
                ret.Add("totalFiles", TotalFiles.Value);
            }
            ret.Add("countOfBytesUploaded", CountOfBytesUploaded);
            ret.Add("countOfFilesUploaded", CountOfFilesUploaded);
            if(CurrentFile != null){
                ret.Add("currentFile", CurrentFile);
            }
            // FinishedDateUTC is handed to Dictionaries.SetDate as a nullable, not null-checked
            // here like the other optional fields.
            Dictionaries.SetDate(ret, "finishedTime", FinishedDateUTC);
            if(SnapshotPath != null) {
                ret.Add("snapshotPath", SnapshotPath);
            }
            ret.Add("aborted", Aborted);
            if(AbortReason != null) {
                ret.Add("abortReason", AbortReason);
            }
            if(BackupSetUUID != null) {
                ret.Add("backupSetUUID", BackupSetUUID);
            }
            if(BackupPlanDbId != null) {
                ret.Add("backupPlanDbId", BackupPlanDbId.Value);
            }
            if(StorageLocationDbId != null) {
                // The nullable is added without .Value. Boxing a non-null long? boxes the
                // underlying long, so the stored value has the same type as backupPlanDbId's.
                ret.Add("storageLocationDbId", StorageLocationDbId);
            }
            if(ActivityLogPath != null) {
                ret.Add("activityLogPath", ActivityLogPath);
            }
            if(RemoteActivityLogDir != null) {
                ret.Add("remoteActivityLogDir", RemoteActivityLogDir);
            }
            ret.Add("errorCount", ErrorCount);
            // The severity goes out as the enum's integer value.
            ret.Add("maxErrorSeverity", (int)MaxErrorSeverity);
            if(RestoreFromDate != null) {
                ret.Add("restoreFromDate", Dates.TimeIntervalSince1970(RestoreFromDate.Value));
            }
            if(SelectedKeys != null) {
                // The list itself is stored, not a copy, so later changes to SelectedKeys show up
                // in the returned dictionary.
                ret.Add("selectedKeys", SelectedKeys);
            }
            if(RestoreOption != null) {
                ret.Add("restoreOption", RestoreOption);
            }
            if(RestoreDestination != null) {
                ret.Add("restoreDestination", RestoreDestination);
            }
            if(PauseReason != null) {
                ret.Add("pauseReason", PauseReason);
            }
            return ret;
        }
        
        /// <summary>
        /// Keeps outside code from creating an instance with no fields set.
        /// </summary>
        private Activity() { }


        
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static int CURRENT_DATA_VERSION = 1;
    }
}
