/*
 * Describes one error recorded during an activity. An instance is either created empty and filled
 * through its public setters, or loaded from a database row. ToJSON turns it into a dictionary for
 * serialization. Severity is stored as an int in both the row and the JSON, and SeverityLabel
 * turns it into display text.
 */
using System;
using System.Collections.Generic;

namespace Selrinor{
    public class ActivityError {
        /// <summary>
        /// A new error starts as Unclassified and counts itself once. Callers set Severity and the
        /// other fields afterwards.
        /// </summary>
        public ActivityError(){
            Severity = ActivityErrorSeverity.Unclassified;
            AggregatedCount = 1;
        }
        public ActivityError(ArqResultSet rs){
            // Casting an int to the enum does no range check, so a stored number with no named
            // member still loads. SeverityLabel then reports it as "Unclassified".
            Severity = (ActivityErrorSeverity)rs.GetIntForColumn("severity");
            if(!rs.ColumnIsNull("error_domain")){
                ErrorDomain = rs.GetStringForColumn("error_domain");
            }
            ErrorCode = rs.GetIntForColumn("error_code");
            if(!rs.ColumnIsNull("error_message")){
                ErrorMessage = rs.GetStringForColumn("error_message");
            }
            if(!rs.ColumnIsNull("local_path")){
                LocalPath = rs.GetStringForColumn("local_path");
            }
            if(!rs.ColumnIsNull("relative_path")){
                RelativePath = rs.GetStringForColumn("relative_path");
            }
            if(!rs.ColumnIsNull("volume_name")){
                VolumeName = rs.GetStringForColumn("volume_name");
            }
            if(!rs.ColumnIsNull("disk_identifier")){
                DiskIdentifier = rs.GetStringForColumn("disk_identifier");
            }
            if(!rs.ColumnIsNull("backup_folder_uuid")){
                BackupFolderUUID = rs.GetStringForColumn("backup_folder_uuid");
            }
            PathIsDirectory = rs.GetBoolForColumn("path_is_directory");
            // aggregated_count is read as a long and narrowed to the uint property.
            AggregatedCount = (uint)rs.GetLongForColumn("aggregated_count");
            // created_time is stored as a double of seconds and converted to a UTC DateTime
            // through Dates.
            CreatedDateUTC = Dates.UtcDateWithTimeIntervalSince1970(rs.GetDoubleForColumn("created_time"));
        }
        
        public ActivityErrorSeverity Severity { get; set; }
        /// <summary>
        /// Maps each named severity to its display text. The default branch covers values with no
        /// named member, so the label is never null.
        /// </summary>
        public string SeverityLabel {
            get {
                switch(Severity){
                case ActivityErrorSeverity.High:
                    return "High";
                case ActivityErrorSeverity.Moderate:
                    return "Moderate";
                case ActivityErrorSeverity.Retried:
                    return "Retried";
                case ActivityErrorSeverity.Filtered:
                    return "Filtered";
                case ActivityErrorSeverity.Unclassified:
                    return "Unclassified";
                default:
                    return "Unclassified";
                }
            }
        }
        public string ErrorDomain { get; set; }
        public int ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        public string LocalPath { get; set; }
        public string RelativePath { get; set; }
        public string VolumeName { get; set; }
        public string DiskIdentifier { get; set; }
        public string BackupFolderUUID { get; set; }
        public bool PathIsDirectory { get; set; }
        public uint AggregatedCount { get; set; }
        public DateTime CreatedDateUTC { get; set; }
        
        /// <summary>
        /// Severity, errorCode, pathIsDirectory, aggregatedCount and createdTime are always written
        /// through the indexer. The optional strings go through Dictionaries.SetIfNotNil.
        /// </summary>
        public Dictionary<string, object> ToJSON(){
            Dictionary<string, object> ret = new Dictionary<string, object>{
                ["severity"] = (int)Severity
            };
            Dictionaries.SetIfNotNil(ret, "errorDomain", ErrorDomain);
            ret["errorCode"] = ErrorCode;
            Dictionaries.SetIfNotNil(ret, "errorMessage", ErrorMessage);
            Dictionaries.SetIfNotNil(ret, "localPath", LocalPath);
            Dictionaries.SetIfNotNil(ret, "relativePath", RelativePath);
            Dictionaries.SetIfNotNil(ret, "volumeName", VolumeName);
            Dictionaries.SetIfNotNil(ret, "diskIdentifier", DiskIdentifier);
            Dictionaries.SetIfNotNil(ret, "backupFolderUUID", BackupFolderUUID);
            ret["pathIsDirectory"] = PathIsDirectory;
            // Written as a boxed uint, so JSON readers receive an unsigned value.
            ret["aggregatedCount"] = AggregatedCount;
            // The creation time goes back to seconds since 1970, matching the row format read by
            // the constructor.
            ret["createdTime"] = Dates.TimeIntervalSince1970(CreatedDateUTC);
            return ret;
        }
    }
}
