/*
 * Builds an in-memory record of one activity from a JSON object and writes it back out as a
 * dictionary of plain values. The JObject constructor reads some keys unconditionally and others
 * only when present, leaving those properties null when absent. The JToken constructor just casts
 * its argument and forwards to the JObject constructor. ToJSON goes the other way: it turns dates
 * back into numbers through Dates and skips unset optional properties rather than writing nulls.
 * DbId and Message are never filled from JSON, so a caller must assign them before ToJSON if they
 * are to appear.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace Selrinor
{
    public class Activity
    {
        /// <summary>
        /// For a JSON value that the caller has not yet cast: anything but an object throws.
        /// </summary>
        public Activity(JToken theJSON) : this((JObject)theJSON)
        {
        }

        /// <summary>
        /// Keys such as createdTime, uuid, type, aborted, errorCount and the four byte and file
        /// counters are read with no null check, so the incoming object is expected to carry them;
        /// the optional keys are guarded one by one.
        /// </summary>
        public Activity(JObject theJSON)
        {
            // Both timestamps are read as 64-bit integers and converted through Dates; ToJSON
            // turns them back into numbers with Dates.TimeIntervalSince1970.
            this.CreatedDateUtc = Dates.UtcDateWithTimeIntervalSince1970(theJSON["createdTime"].Value<Int64>());
            this.UpdatedDateUtc = Dates.UtcDateWithTimeIntervalSince1970(theJSON["updatedTime"].Value<Int64>());
            this.UUID = theJSON["uuid"].Value<string>();
            this.ActivityType = theJSON["type"].Value<string>();
            this.SubType = theJSON["subType"].Value<string>();
            this.CountOfBytes = theJSON["countOfBytes"].Value<long>();
            this.CountOfFiles = theJSON["countOfFiles"].Value<long>();
            // Totals stay null when absent, which is why TotalBytes and TotalFiles are nullable
            // while the running counts are not; ToJSON writes them only when they have a value.
            if (theJSON["totalBytes"] != null)
            {
                this.TotalBytes = theJSON["totalBytes"].Value<long>();
            }
            if (theJSON["totalFiles"] != null)
            {
                this.TotalFiles = theJSON["totalFiles"].Value<long>();
            }
            this.CountOfBytesUploaded = theJSON["countOfBytesUploaded"].Value<long>();
            this.CountOfFilesUploaded = theJSON["countOfFilesUploaded"].Value<long>();
            if (theJSON["currentFile"] != null)
            {
                this.CurrentFile = theJSON["currentFile"].Value<string>();
            }
            if (theJSON["finishedTime"] != null)
            {
                this.FinishedDateUtc = Dates.UtcDateWithTimeIntervalSince1970(theJSON["finishedTime"].Value<long>());
            }
            if (theJSON["snapshotPath"] != null)
            {
                this.SnapshotPath = theJSON["snapshotPath"].Value<string>();
            }
            this.Aborted = theJSON["aborted"].Value<bool>();
            if (theJSON["abortReason"] != null)
            {
                this.AbortReason = theJSON["abortReason"].Value<string>();
            }
            // BackupPlanDbId is long?, so it can stay unset; ToJSON writes backupPlanDbId only
            // when it has a value.
            this.BackupPlanDbId = JObjects.LongValueOrNull(theJSON, "backupPlanDbId");
            this.BackupSetUUID = JObjects.StringValue(theJSON, "backupSetUUID");
            this.ActivityLogPath = JObjects.StringValue(theJSON, "activityLogPath");
            this.ErrorCount = theJSON["errorCount"].Value<long>();
            // A missing maxErrorSeverity becomes the enum value cast from 0. Otherwise the integer
            // is cast directly, so a number that matches no ActivityErrorSeverity member still
            // comes through as that number.
            this.MaxErrorSeverity = (ActivityErrorSeverity)(theJSON["maxErrorSeverity"] != null ? theJSON["maxErrorSeverity"].Value<int>() : 0);
            this.RestoreFromDateUtc = JObjects.DateValue(theJSON, "restoreFromDate");
            if( theJSON["selectedKeys"] != null )
            {
                // The JSON array is converted to a string array and then copied into a new List,
                // so SelectedKeys does not share storage with the JObject.
                this.SelectedKeys = new List<string>( theJSON["selectedKeys"].ToObject<string[]>() );
            }
            this.RestoreOption = JObjects.StringValue(theJSON, "restoreOption");
            this.RestoreDestination = JObjects.StringValue(theJSON, "restoreDestination");
            this.PauseReason = JObjects.StringValue(theJSON, "pauseReason");
        }

        /// <summary>
        /// Not set by either constructor, so it stays 0 unless assigned; ToJSON writes it under id.
        /// </summary>
        public long DbId { get; set; }
        public DateTime CreatedDateUtc { get; set; }
        public DateTime UpdatedDateUtc { get; set; }
        public string UUID { get; set; }
        public string ActivityType { get; set; }
        public string SubType { get; set; }
        /// <summary>
        /// Never read from JSON; ToJSON writes message only if a caller has assigned it.
        /// </summary>
        public string Message { get; set; }
        public Int64 CountOfBytes { get; set; }
        public Int64 CountOfFiles { get; set; }
        public Int64? TotalBytes { get; set; }
        public Int64? TotalFiles { get; set; }
        public Int64 CountOfBytesUploaded { get; set; }
        public Int64 CountOfFilesUploaded { get; set; }
        public string CurrentFile { get; set; }
        public DateTime? FinishedDateUtc { get; set; }
        public string SnapshotPath { get; set; }
        public bool Aborted { get; set; }
        public string AbortReason { get; set; }
        public string BackupSetUUID { get; set; }
        /// <summary>
        /// The UUID of the activity's backup plan: the agent sends it as backupSetUUID (its
        /// activities' plan_uuid column).
        /// </summary>
        public string PlanUUID { get { return this.BackupSetUUID; } }
        public long? BackupPlanDbId { get; set; }
        public string ActivityLogPath { get; set; }
        public long ErrorCount { get; set; }
        public ActivityErrorSeverity MaxErrorSeverity { get; set; }
        public DateTime? RestoreFromDateUtc { get; set; }
        public List<string> SelectedKeys { get; set; }
        public string RestoreOption { get; set; }
        public string RestoreDestination { get; set; }
        public string PauseReason { get; set; }

        /// <summary>
        /// Builds a fresh dictionary on each call. Optional properties are added only when set, so
        /// a consumer must treat an absent key as unset rather than expect a null value.
        /// </summary>
        public Dictionary<string, Object> ToJSON()
        {
            Dictionary<string, Object> j = new Dictionary<string, Object>();
            j.Add("id", this.DbId);
            j.Add("createdTime", Dates.TimeIntervalSince1970(this.CreatedDateUtc));
            j.Add("updatedTime", Dates.TimeIntervalSince1970(this.UpdatedDateUtc));
            j.Add("uuid", this.UUID);
            j.Add("subType", this.SubType);
            if (this.Message != null)
            {
                j.Add("message", this.Message);
            }
            j.Add("countOfBytes", this.CountOfBytes);
            j.Add("countOfFiles", this.CountOfFiles);
            if (this.TotalBytes.HasValue)
            {
                j.Add("totalBytes", this.TotalBytes.Value);
            }
            if (this.TotalFiles.HasValue)
            {
                j.Add("totalFiles", this.TotalFiles.Value);
            }
            j.Add("countOfBytesUploaded", this.CountOfBytesUploaded);
            j.Add("countOfFilesUploaded", this.CountOfFilesUploaded);
            if (this.CurrentFile != null)
            {
                j.Add("currentFile", this.CurrentFile);
            }
            // Unlike the other optional fields, finishedTime is handed to Dictionaries.SetDate as
            // the nullable value, leaving the null case to that helper.
            Dictionaries.SetDate(j, "finishedTime", this.FinishedDateUtc);
            if (this.SnapshotPath != null)
            {
                j.Add("snapshotPath", this.SnapshotPath);
            }
            j.Add("aborted", this.Aborted);
            if (this.AbortReason != null)
            {
                j.Add("abortReason", this.AbortReason);
            }
            if (this.BackupSetUUID != null)
            {
                j.Add("backupSetUUID", this.BackupSetUUID);
            }
            if (this.BackupPlanDbId.HasValue)
            {
                j.Add("backupPlanDbId", this.BackupPlanDbId.Value);
            }
            if (this.ActivityLogPath != null)
            {
                j.Add("activityLogPath", this.ActivityLogPath);
            }
            j.Add("errorCount", this.ErrorCount);
            // Written as an int, so the constructor's Value<int>() cast reads it back as the same
            // enum value.
            j.Add("maxErrorSeverity", (int)this.MaxErrorSeverity);
            if (this.RestoreFromDateUtc.HasValue)
            {
                j.Add("restoreFromDate", Dates.TimeIntervalSince1970(this.RestoreFromDateUtc.Value));
            }
            if (this.SelectedKeys != null)
            {
                // The list object itself is stored, not a copy, so changing SelectedKeys
                // afterwards also changes what this dictionary holds.
                j.Add("selectedKeys", this.SelectedKeys);
            }
            if (this.RestoreOption != null)
            {
                j.Add("restoreOption", this.RestoreOption);
            }
            if (this.RestoreDestination != null)
            {
                j.Add("restoreDestination", this.RestoreDestination);
            }
            if (this.PauseReason != null)
            {
                j.Add("pauseReason", this.PauseReason);
            }
            return j;
        }
    }

}
