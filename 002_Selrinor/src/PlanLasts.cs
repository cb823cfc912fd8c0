/*
 * Stores one plan's "last run" record (snapshot totals, session dates, retention outcome, database
 * rebuild details) as a JSON file named by the plan id under the application support directory.
 * New reads the file through Init and Load; a missing file yields a record with default values.
 * Save writes every property back as one object, replacing the whole file.
 * SetPendingDBRebuildReason loads the record, changes one field and saves it again, while
 * DeleteForId removes the file. Failures are reported through the ref FError argument and a false
 * or null result.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace Selrinor
{
    public class PlanLasts
    {
        static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Outcome strings; the class itself never assigns them, and any of them set on
        /// LastRetentionOutcome is saved and loaded unchanged as plain text.
        /// </summary>
        public const string RetentionApplied = "applied";
        public const string RetentionSkippedBackupErrors = "skippedBackupErrors";
        public const string RetentionFailed = "failed";
        public const string RetentionKeepAll = "keepAll";

        /// <summary>
        /// Reason strings. Save and Load treat PendingDBRebuildReason and LastDBRebuildReason as
        /// free text, so any of these values is stored unchanged.
        /// </summary>
        public const string DBRebuildClearCache = "clearCache";
        public const string DBRebuildValidate = "backUpAndValidate";
        public const string DBRebuildCorrupt = "corruptDB";
        public const string DBRebuildOpenFailed = "openFailed";
        public const string DBRebuildFirstBackup = "firstBackupOfPlan";
        public const string DBRebuildNotLoaded = "notLoaded";

        /// <summary>
        /// Plan id that picks the file through PathForId; it is set only in Init, before Load runs.
        /// </summary>
        private long _id;

        /// <summary>
        /// Returns null when Load fails, for example on unreadable or malformed JSON, with error
        /// filled in by the failing step.
        /// </summary>
        public static PlanLasts New(long theId, ref FError error)
        {
            return new PlanLasts().Init(theId, ref error);
        }

        /// <summary>
        /// An absent file counts as success, so calling this twice for the same id returns true
        /// both times.
        /// </summary>
        public static bool DeleteForId(long theId, ref FError error)
        {
            string path = PathForId(theId);
            if (FileManager.SharedFileManager.ItemExistsAtPath(path))
            {
                if (!FileManager.SharedFileManager.RemoveItemAtPath(path, ref error))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Nullable dates stay null, numbers stay 0 and strings stay null until Load finds the
        /// matching key or a caller sets them.
        /// </summary>
        public DateTime? LastCompleteSnapshotCreationDateUtc { get; set; }
        public long LastCompleteSnapshotTotalBytes { get; set; }
        public long LastCompleteSnapshotTotalFiles { get; set; }
        public DateTime? LastSessionStartDateUtc { get; set; }
        public DateTime? LastSessionEndDateUtc { get; set; }
        public DateTime? LastBackUpAndValidateSessionStartDateUtc { get; set; }

        public DateTime? LastRetentionDateUtc { get; set; }
        public string LastRetentionOutcome { get; set; }
        public string LastRetentionError { get; set; }
        public DateTime? LastRetentionAppliedDateUtc { get; set; }

        public string PendingDBRebuildReason { get; set; }
        public DateTime? LastDBRebuildDateUtc { get; set; }
        public string LastDBRebuildReason { get; set; }
        public bool LastDBRebuildSucceeded { get; set; }
        public bool LastDBRebuildDBFileExisted { get; set; }
        public double LastDBRebuildSeconds { get; set; }
        public long LastDBRebuildPackDownloadBytes { get; set; }
        public long DBRebuildCount { get; set; }

        /// <summary>
        /// Load, change and save in one call. Errors are logged rather than returned, so the caller
        /// cannot tell whether the reason was stored.
        /// </summary>
        public static void SetPendingDBRebuildReason(string theReason, long theId)
        {
            FError error = null;
            PlanLasts lasts = PlanLasts.New(theId, ref error);
            if (lasts == null)
            {
                log.Error("failed to load lasts for plan " + theId + " to record DB rebuild reason " + theReason
                    + ": " + (error != null ? error.Description : "unknown error"));
                return;
            }
            // The record was just read from disk, so the save writes back the stored fields plus
            // this reason.
            lasts.PendingDBRebuildReason = theReason;
            if (!lasts.Save(ref error))
            {
                log.Error("failed to save lasts for plan " + theId + " with DB rebuild reason " + theReason
                    + ": " + (error != null ? error.Description : "unknown error"));
            }
        }

        /// <summary>
        /// Builds a dictionary of JSON keys in lowerCamelCase, serializes it and replaces the
        /// plan's file. Returns false with error set on any failure.
        /// </summary>
        public bool Save(ref FError error)
        {
            Dictionary<string, object> dict = new Dictionary<string, object>();
            dict.Add("lastCompleteSnapshotTotalBytes", LastCompleteSnapshotTotalBytes);
            dict.Add("lastCompleteSnapshotTotalFiles", LastCompleteSnapshotTotalFiles);
            // Null dates and strings are left out of the JSON, not written as null. Load then
            // skips the absent key, and the property stays null after the next load.
            if (LastCompleteSnapshotCreationDateUtc.HasValue)
            {
                // Dates are stored as the number from Dates.TimeIntervalSince1970 and read back
                // with Dates.UtcDateWithTimeIntervalSince1970.
                dict.Add("lastCompleteSnapshotCreationDate", Dates.TimeIntervalSince1970(LastCompleteSnapshotCreationDateUtc.Value));
            }
            if (LastSessionStartDateUtc.HasValue)
            {
                dict.Add("lastSessionStartDate", Dates.TimeIntervalSince1970(LastSessionStartDateUtc.Value));
            }
            if (LastBackUpAndValidateSessionStartDateUtc.HasValue)
            {
                dict.Add("lastBackUpAndValidateSessionStartDate", Dates.TimeIntervalSince1970(LastBackUpAndValidateSessionStartDateUtc.Value));
            }
            if (LastSessionEndDateUtc.HasValue)
            {
                dict.Add("lastSessionEndDate", Dates.TimeIntervalSince1970(LastSessionEndDateUtc.Value));
            }
            if (LastRetentionDateUtc.HasValue)
            {
                dict.Add("lastRetentionDate", Dates.TimeIntervalSince1970(LastRetentionDateUtc.Value));
            }
            if (LastRetentionOutcome != null)
            {
                dict.Add("lastRetentionOutcome", LastRetentionOutcome);
            }
            if (LastRetentionError != null)
            {
                dict.Add("lastRetentionError", LastRetentionError);
            }
            if (LastRetentionAppliedDateUtc.HasValue)
            {
                dict.Add("lastRetentionAppliedDate", Dates.TimeIntervalSince1970(LastRetentionAppliedDateUtc.Value));
            }
            if (PendingDBRebuildReason != null)
            {
                dict.Add("pendingDBRebuildReason", PendingDBRebuildReason);
            }
            if (LastDBRebuildDateUtc.HasValue)
            {
                dict.Add("lastDBRebuildDate", Dates.TimeIntervalSince1970(LastDBRebuildDateUtc.Value));
            }
            if (LastDBRebuildReason != null)
            {
                dict.Add("lastDBRebuildReason", LastDBRebuildReason);
            }
            // These value-type fields are always written, even when they hold false or 0.
            dict.Add("lastDBRebuildSucceeded", LastDBRebuildSucceeded);
            dict.Add("lastDBRebuildDBFileExisted", LastDBRebuildDBFileExisted);
            dict.Add("lastDBRebuildSeconds", LastDBRebuildSeconds);
            dict.Add("lastDBRebuildPackDownloadBytes", LastDBRebuildPackDownloadBytes);
            dict.Add("dbRebuildCount", DBRebuildCount);

            string path = PathForId(_id);
            try
            {
                byte[] data = JSONSerialization.DataWithObject(dict, ref error);
                if (data == null)
                {
                    return false;
                }
                // The lasts directory may not exist yet for the first plan saved, so it is created
                // before the write.
                if (!FileManager.SharedFileManager.EnsureParentPathExistsForPath(path, ref error))
                {
                    return false;
                }

                log.Debug("saving plan lasts to " + path);
                // The first argument is the directory part of the path, e.g. ".../lasts" for
                // ".../lasts/42.json".
                if (!FileManager.SharedFileManager.WriteDataAtomicallyToFile(Strings.GetStringByDeletingLastPathComponent(path), data, "plan lasts", path, ref error))
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                // Any exception from serialization or file access becomes an FError in this
                // class's domain with code -1.
                log.Debug(e.ToString());
                error = new FError(GetErrorDomain(), -1, e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Private so that instances come only from New, which always sets the id and loads the
        /// file.
        /// </summary>
        private PlanLasts()
        {
        }

        private string GetErrorDomain()
        {
            return "PlanLastsErrorDomain";
        }
        /// <summary>
        /// Returns this on success so New can return the loaded object in one expression, or null
        /// on failure.
        /// </summary>
        private PlanLasts Init(long theId, ref FError error)
        {
            _id = theId;
            if (!Load(ref error))
            {
                return null;
            }
            return this;
        }

        /// <summary>
        /// Example: id 42 gives ApplicationSupportDir + "/lasts/42.json".
        /// </summary>
        private static string PathForId(long theId)
        {
            return FenneDorConstants.Shared.ApplicationSupportDir + "/lasts/" + theId + ".json";
        }

        /// <summary>
        /// A missing file is not an error: properties keep their defaults and the method returns
        /// true. Every key is optional, so files without the later fields still load.
        /// </summary>
        private bool Load(ref FError error)
        {
            string path = PathForId(_id);
            if (FileManager.SharedFileManager.ItemExistsAtPath(path))
            {
                log.Debug("loading plan lasts from " + path);
                using (MemoryStream bis = new MemoryStream())
                {
                    // A read failure returns false with error set by FileManager, without entering
                    // the try block.
                    if (!FileManager.SharedFileManager.GetContentsOfFile(path, bis, ref error))
                    {
                        return false;
                    }
                    try
                    {
                        string jsonString = Encoding.UTF8.GetString(bis.ToArray());
                        log.Debug("lasts json: " + jsonString);
                        // With Dictionary<string, object>, Newtonsoft.Json gives JSON integers as
                        // boxed Int64 and numbers with a fraction as boxed Double, which the casts
                        // and conversions below rely on.
                        Dictionary<string, object> dict = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(jsonString);
                        log.Debug("deserialized json string");
                        if (dict.ContainsKey("lastCompleteSnapshotTotalBytes"))
                        {
                            // A direct unboxing cast succeeds only when the value is a boxed long;
                            // any other type throws, and the catch below reports it.
                            LastCompleteSnapshotTotalBytes = (long)dict["lastCompleteSnapshotTotalBytes"];
                            log.Debug("last complete snapshot total bytes: " + LastCompleteSnapshotTotalBytes);
                        }
                        if (dict.ContainsKey("lastCompleteSnapshotTotalFiles"))
                        {
                            LastCompleteSnapshotTotalFiles = (long)dict["lastCompleteSnapshotTotalFiles"];
                            log.Debug("last complete snapshot total files: " + LastCompleteSnapshotTotalFiles);
                        }
                        if (dict.ContainsKey("lastCompleteSnapshotCreationDate"))
                        {
                            // This direct cast needs a boxed double. A whole number stored without
                            // a fraction would come back as Int64 and throw here.
                            LastCompleteSnapshotCreationDateUtc = Dates.UtcDateWithTimeIntervalSince1970((double)dict["lastCompleteSnapshotCreationDate"]);
                            log.Debug("last complete snapshot creation date: " + LastCompleteSnapshotCreationDateUtc);
                        }
                        if (dict.ContainsKey("lastSessionStartDate"))
                        {
                            LastSessionStartDateUtc = Dates.UtcDateWithTimeIntervalSince1970((double)dict["lastSessionStartDate"]);
                            log.Debug("last session start date: " + LastSessionStartDateUtc);
                        }
                        if (dict.ContainsKey("lastSessionEndDate"))
                        {
                            LastSessionEndDateUtc = Dates.UtcDateWithTimeIntervalSince1970((double)dict["lastSessionEndDate"]);
                            log.Debug("last session end date: " + LastSessionEndDateUtc);
                        }
                        if (dict.ContainsKey("lastBackUpAndValidateSessionStartDate"))
                        {
                            LastBackUpAndValidateSessionStartDateUtc = Dates.UtcDateWithTimeIntervalSince1970((double)dict["lastBackUpAndValidateSessionStartDate"]);
                            log.Debug("last back up and validate start date: " + LastBackUpAndValidateSessionStartDateUtc);
                        }
                        if (dict.ContainsKey("lastRetentionDate"))
                        {
                            LastRetentionDateUtc = Dates.UtcDateWithTimeIntervalSince1970(Convert.ToDouble(dict["lastRetentionDate"]));
                        }
                        if (dict.ContainsKey("lastRetentionOutcome"))
                        {
                            // "as string" yields null for a JSON null or a non-string value
                            // instead of throwing.
                            LastRetentionOutcome = dict["lastRetentionOutcome"] as string;
                        }
                        if (dict.ContainsKey("lastRetentionError"))
                        {
                            LastRetentionError = dict["lastRetentionError"] as string;
                        }
                        if (dict.ContainsKey("lastRetentionAppliedDate"))
                        {
                            LastRetentionAppliedDateUtc = Dates.UtcDateWithTimeIntervalSince1970(Convert.ToDouble(dict["lastRetentionAppliedDate"]));
                        }
                        if (dict.ContainsKey("pendingDBRebuildReason"))
                        {
                            PendingDBRebuildReason = dict["pendingDBRebuildReason"] as string;
                        }
                        if (dict.ContainsKey("lastDBRebuildDate"))
                        {
                            LastDBRebuildDateUtc = Dates.UtcDateWithTimeIntervalSince1970(Convert.ToDouble(dict["lastDBRebuildDate"]));
                        }
                        if (dict.ContainsKey("lastDBRebuildReason"))
                        {
                            LastDBRebuildReason = dict["lastDBRebuildReason"] as string;
                        }
                        if (dict.ContainsKey("lastDBRebuildSucceeded"))
                        {
                            // Convert.ToBoolean takes a boxed bool directly. Numbers map to false
                            // only when they are 0.
                            LastDBRebuildSucceeded = Convert.ToBoolean(dict["lastDBRebuildSucceeded"]);
                        }
                        if (dict.ContainsKey("lastDBRebuildDBFileExisted"))
                        {
                            LastDBRebuildDBFileExisted = Convert.ToBoolean(dict["lastDBRebuildDBFileExisted"]);
                        }
                        if (dict.ContainsKey("lastDBRebuildSeconds"))
                        {
                            LastDBRebuildSeconds = Convert.ToDouble(dict["lastDBRebuildSeconds"]);
                        }
                        if (dict.ContainsKey("lastDBRebuildPackDownloadBytes"))
                        {
                            LastDBRebuildPackDownloadBytes = Convert.ToInt64(dict["lastDBRebuildPackDownloadBytes"]);
                        }
                        if (dict.ContainsKey("dbRebuildCount"))
                        {
                            DBRebuildCount = Convert.ToInt64(dict["dbRebuildCount"]);
                        }
                    }
                    catch (Exception e)
                    {
                        log.Debug(e);
                        // A parse or conversion error stops loading at that key. Properties set
                        // before it keep their loaded values, but New discards the object anyway.
                        error = new FError(GetErrorDomain(), -1, e.Message);
                        return false;
                    }
                }
            }
            return true;
        }
    }
}
