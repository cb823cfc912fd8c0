/*
 * Holds one error reported for an activity, built either empty or from a JSON object, and derives
 * display strings from its stored values. For each key it indexes directly, the JSON constructor
 * checks for null and falls back to a default. It also forces AggregatedCount to be at least 1.
 * SeverityLabel, LocalPathWindows and DisplayMessage are recomputed on every read, and
 * DisplayMessage builds on LocalPathWindows.
 */
using Newtonsoft.Json.Linq;
using System;

namespace Selrinor
{
    public class ActivityError
    {
        /// <summary>
        /// These defaults match the JSON constructor's fallback for a missing aggregatedCount: a
        /// new error counts once.
        /// </summary>
        public ActivityError()
        {
            this.Severity = ActivityErrorSeverity.Unclassified;
            this.AggregatedCount = 1;
        }

        public ActivityError(JObject theJSON)
        {
            this.Severity = (ActivityErrorSeverity)(theJSON["severity"] != null ? theJSON["severity"].Value<int>() : 0);
            this.ErrorDomain = JObjects.StringValue(theJSON, "errorDomain");
            this.ErrorCode = theJSON["errorCode"] != null ? theJSON["errorCode"].Value<int>() : 0;
            this.ErrorMessage = JObjects.StringValue(theJSON, "errorMessage");
            this.LocalPath = JObjects.StringValue(theJSON, "localPath");
            this.RelativePath = JObjects.StringValue(theJSON, "relativePath");
            this.VolumeName = JObjects.StringValue(theJSON, "volumeName");
            this.DiskIdentifier = JObjects.StringValue(theJSON, "diskIdentifier");
            this.BackupFolderUUID = JObjects.StringValue(theJSON, "backupFolderUUID");
            this.PathIsDirectory = theJSON["pathIsDirectory"] != null && theJSON["pathIsDirectory"].Value<bool>();
            // Absent or zero both end up as 1: a missing key gives 1, aggregatedCount 0 becomes 1,
            // and 5 stays 5.
            this.AggregatedCount = theJSON["aggregatedCount"] != null ? theJSON["aggregatedCount"].Value<uint>() : 1;
            if (this.AggregatedCount == 0)
            {
                this.AggregatedCount = 1;
            }
            // Without createdTime, CreatedDateUTC keeps default(DateTime). Here the value is read
            // as a double, unlike Activity's Int64 timestamps.
            if (theJSON["createdTime"] != null)
            {
                this.CreatedDateUTC = Dates.UtcDateWithTimeIntervalSince1970(theJSON["createdTime"].Value<double>());
            }
        }

        public ActivityErrorSeverity Severity { get; set; }
        public string SeverityLabel
        {
            get
            {
                // Any value without its own case, including an integer cast in from JSON that
                // matches no member, reads as Unclassified.
                switch (this.Severity)
                {
                    case ActivityErrorSeverity.High:
                        return "High";
                    case ActivityErrorSeverity.Moderate:
                        return "Moderate";
                    case ActivityErrorSeverity.Retried:
                        return "Retried";
                    case ActivityErrorSeverity.Filtered:
                        return "Filtered";
                    case ActivityErrorSeverity.Unclassified:
                    default:
                        return "Unclassified";
                }
            }
        }
        public string ErrorDomain { get; set; }
        public int ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        public string LocalPath { get; set; }
        public string LocalPathWindows
        {
            get
            {
                // Null and empty paths are returned unchanged and are not passed to
                // Strings.TryGetWindowsPath.
                if (String.IsNullOrEmpty(this.LocalPath))
                {
                    return this.LocalPath;
                }
                return Strings.TryGetWindowsPath(this.LocalPath);
            }
        }
        /// <summary>
        /// Strips a leading path prefix that would repeat the path shown beside the message. With
        /// LocalPathWindows "C:\a.txt" and ErrorMessage "C:\a.txt: not found", the result is "not
        /// found". The match is ordinal, so case must agree exactly; otherwise the whole message is
        /// returned.
        /// </summary>
        public string DisplayMessage
        {
            get
            {
                if (this.ErrorMessage == null)
                {
                    return this.ErrorMessage;
                }
                string localPath = this.LocalPathWindows;
                if (!String.IsNullOrEmpty(localPath))
                {
                    string localPathMessage = localPath + ": ";
                    if (this.ErrorMessage.StartsWith(localPathMessage, StringComparison.Ordinal))
                    {
                        return this.ErrorMessage.Substring(localPathMessage.Length);
                    }
                }
                return this.ErrorMessage;
            }
        }

        public string RelativePath { get; set; }
        public string VolumeName { get; set; }
        public string DiskIdentifier { get; set; }
        public string BackupFolderUUID { get; set; }
        public bool PathIsDirectory { get; set; }
        public uint AggregatedCount { get; set; }
        public DateTime CreatedDateUTC { get; set; }
    }
}
