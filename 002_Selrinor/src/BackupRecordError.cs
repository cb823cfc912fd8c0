/*
 * Holds one error reported against a backup record and converts it to and from JSON with the same
 * camelCase keys, so a ToJSON result read back through the JObject constructor gives the same
 * values. Severity is stored as its integer value in both directions.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
    public class BackupRecordError
    {
        public BackupRecordError()
        {
        }
        /// <summary>
        /// Missing "severity" and "errorCode" fall back to 0. "pathIsDirectory" is cast directly,
        /// so it must be present as a boolean for the constructor to succeed.
        /// </summary>
        public BackupRecordError(JObject theJSON)
        {
            ErrorMessage = JObjects.StringValue(theJSON, "errorMessage");
            LocalPath = JObjects.StringValue(theJSON, "localPath");
            DiskIdentifier = JObjects.StringValue(theJSON, "diskIdentifier");
            VolumeName = JObjects.StringValue(theJSON, "volumeName");
            RelativePath = JObjects.StringValue(theJSON, "relativePath");
            PathIsDirectory = (bool)theJSON["pathIsDirectory"];
            Severity = (ActivityErrorSeverity)(theJSON["severity"] == null ? 0 : (int)theJSON["severity"]);
            ErrorDomain = JObjects.StringValue(theJSON, "errorDomain");
            ErrorCode = theJSON["errorCode"] == null ? 0 : (int)theJSON["errorCode"];
        }
        public string ErrorMessage
        {
            get;
            set;
        }
        public string LocalPath
        {
            get;
            set;
        }
        public string DiskIdentifier
        {
            get;
            set;
        }
        public string VolumeName
        {
            get;
            set;
        }
        public string RelativePath
        {
            get;
            set;
        }
        public bool PathIsDirectory
        {
            get;
            set;
        }
        public ActivityErrorSeverity Severity
        {
            get;
            set;
        }
        public string ErrorDomain
        {
            get;
            set;
        }
        public int ErrorCode
        {
            get;
            set;
        }

        /// <summary>
        /// The string fields go through SetIfNotNil, while the bool and both integers are always
        /// written, so even an otherwise empty error carries pathIsDirectory, severity and
        /// errorCode.
        /// </summary>
        public Dictionary<string, object> ToJSON()
        {
            Dictionary<string, object> ret = new Dictionary<string, object>();
            ret.SetIfNotNil("errorMessage", ErrorMessage);
            ret.SetIfNotNil("localPath", LocalPath);
            ret.SetIfNotNil("diskIdentifier", DiskIdentifier);
            ret.SetIfNotNil("volumeName", VolumeName);
            ret.SetIfNotNil("relativePath", RelativePath);
            ret["pathIsDirectory"] = PathIsDirectory;
            ret["severity"] = (int)Severity;
            ret.SetIfNotNil("errorDomain", ErrorDomain);
            ret["errorCode"] = ErrorCode;
            return ret;
        }
    }
}
