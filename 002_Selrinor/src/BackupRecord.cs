/*
 * Holds the metadata of one backup record and converts it to and from JSON. A record is loaded
 * from a JObject key by key and written back by the private ToJSON, which emits the same keys plus
 * a derived "relativePath" and, when errors are omitted, "errorCount". The storage path is derived
 * from the plan UUID, folder UUID and creation time. The remaining helpers compute values from the
 * stored plan JSON, version string and error list without changing the record.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Reflection;

namespace Selrinor
{
    public class BackupRecord
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        public static readonly int CURRENT_BACKUP_RECORD_VERSION = 101;

        /// <summary>
        /// Takes the creation time in whole seconds since the Unix epoch, zero-padded to at least
        /// 12 digits; the first five digits name a directory and the rest the file. Example:
        /// 1700000000 s gives "001700000000", so ".../backuprecords/00170/0000000.backuprecord".
        /// </summary>
        public static String RelativePathFor(String theBackupPlanUUID, String theBackupFolderUUID, DateTime theCreationDateUtc)
        {
            String s = ((ulong)Dates.TimeIntervalSince1970(theCreationDateUtc)).ToString("D12");
            String dir = s.Substring(0, 5);
            String file = s.Substring(5);

            return "/" + theBackupPlanUUID + "/backupfolders/" + theBackupFolderUUID + "/backuprecords/" + dir + "/" + file + ".backuprecord";
        }

        /// <summary>
        /// New records start at node tree version 4; every other property keeps its default until
        /// set.
        /// </summary>
        public BackupRecord()
        {
            NodeTreeVersion = 4; // Selrinor 7.
        }

        /// <summary>
        /// Reads each key through the JObjects helpers; the plan dictionary, node and tree blob key
        /// are set only when their key is present. The "relativePath" and "errorCount" keys that
        /// ToJSON writes are not read back.
        /// </summary>
        public BackupRecord(JObject theJSON)
        {
            Version = JObjects.IntValue(theJSON, "version");
            SelrinorVersion = JObjects.StringValue(theJSON, "selrinorVersion");
            BackupFolderUUID = JObjects.StringValue(theJSON, "backupFolderUUID");
            BackupPlanUUID = JObjects.StringValue(theJSON, "backupPlanUUID");
            ComputerOSType = (ComputerOSType)JObjects.IntValue(theJSON, "computerOSType");
            CreationDateUtc = (DateTime)JObjects.DateValue(theJSON, "creationDate");
            IsComplete = JObjects.BoolValue(theJSON, "isComplete");
            if (theJSON.ContainsKey("backupPlanJSON"))
            {
                BackupPlanJSON = theJSON["backupPlanJSON"].ToObject<Dictionary<String, Object>>();
            }
            Selrinor5BucketXML = JObjects.StringValue(theJSON, "selrinor5BucketXML");
            List<BackupRecordError> recordErrors = new List<BackupRecordError>();
            // Without a "backupRecordErrors" key the list is empty rather than null; each element
            // is parsed as a JObject.
            if (theJSON.ContainsKey("backupRecordErrors"))
            {
                foreach (JToken t in (theJSON["backupRecordErrors"] as JArray))
                {
                    BackupRecordError recordError = new BackupRecordError(t as JObject);
                    recordErrors.Add(recordError);
                }
            }
            BackupRecordErrors = recordErrors;

            LocalPath = JObjects.StringValue(theJSON, "localPath");
            LocalMountPoint = JObjects.StringValue(theJSON, "localMountPoint");
            DiskIdentifier = JObjects.StringValue(theJSON, "diskIdentifier");
            VolumeName = JObjects.StringValue(theJSON, "volumeName");
            StorageClass = JObjects.StringValue(theJSON, "storageClass");
            CopiedFromSnapshot = JObjects.BoolValue(theJSON, "copiedFromSnapshot");
            CopiedFromCommit = JObjects.BoolValue(theJSON, "copiedFromCommit");
            if (theJSON.ContainsKey("node"))
            {
                Node = new Node(theJSON["node"] as JObject);
            }
            NodeTreeVersion = JObjects.IntValue(theJSON, "nodeTreeVersion");
            if (theJSON.ContainsKey("selrinor5TreeBlobKey")) {
                Selrinor5TreeBlobKey = new BlobKey(theJSON["selrinor5TreeBlobKey"] as JObject);
            }
            VaultName = JObjects.StringValue(theJSON, "vaultName");
            Archived = JObjects.BoolValue(theJSON, "archived");
        }

        /// <summary>
        /// The error list is a new list over the same error objects, while BackupPlanJSON, Node and
        /// Selrinor5TreeBlobKey are shared references, so changing them through the copy changes
        /// the original too.
        /// </summary>
        public BackupRecord Copy()
        {
            BackupRecord ret = new BackupRecord();
            ret.Version = this.Version;
            ret.SelrinorVersion = this.SelrinorVersion;
            ret.BackupFolderUUID = this.BackupFolderUUID;
            ret.BackupPlanUUID = this.BackupPlanUUID;
            ret.ComputerOSType = this.ComputerOSType;
            ret.CreationDateUtc = this.CreationDateUtc;
            ret.IsComplete = this.IsComplete;
            ret.BackupPlanJSON = this.BackupPlanJSON;
            ret.Selrinor5BucketXML = this.Selrinor5BucketXML;
            ret.BackupRecordErrors = this.BackupRecordErrors != null ? new List<BackupRecordError>(this.BackupRecordErrors) : null;
            ret.LocalPath = this.LocalPath;
            ret.LocalMountPoint = this.LocalMountPoint;
            ret.DiskIdentifier = this.DiskIdentifier;
            ret.VolumeName = this.VolumeName;
            ret.StorageClass = this.StorageClass;
            ret.CopiedFromSnapshot = this.CopiedFromSnapshot;
            ret.CopiedFromCommit = this.CopiedFromCommit;
            ret.Node = this.Node;
            ret.NodeTreeVersion = this.NodeTreeVersion;
            ret.Selrinor5TreeBlobKey = this.Selrinor5TreeBlobKey;
            ret.VaultName = this.VaultName;
            ret.Archived = this.Archived;
            return ret;
        }

        public int Version { get; set; }
        public String SelrinorVersion { get; set; }
        public String BackupFolderUUID { get; set; }
        public String BackupPlanUUID { get; set; }
        public ComputerOSType ComputerOSType { get; set; }
        public DateTime CreationDateUtc { get; set; }
        public bool IsComplete { get; set; }
        public Dictionary<String, Object> BackupPlanJSON { get; set; }
        public String Selrinor5BucketXML { get; set; } // Legacy.
        public List<BackupRecordError> BackupRecordErrors { get; set; }

        public String LocalPath { get; set; }
        public String LocalMountPoint { get; set; }
        public String DiskIdentifier { get; set; }
        public String VolumeName { get; set; }
        public String StorageClass { get; set; }
        public bool CopiedFromSnapshot { get; set; }
        public bool CopiedFromCommit { get; set; }
        public Node Node { get; set; }
        public int NodeTreeVersion { get; set; }
        public BlobKey Selrinor5TreeBlobKey { get; set; }
        public String VaultName { get; set; }

        public bool Archived { get; set; }

        public String RelativePath()
        {
            return RelativePathFor(this.BackupPlanUUID, this.BackupFolderUUID, this.CreationDateUtc);
        }

        /// <summary>
        /// Returns null when there is no plan JSON, when it cannot be turned into a JObject
        /// (logged), or when objectLockDays comes back null. Otherwise the result is
        /// CreationDateUtc plus objectLockDays plus objectLockUpdateIntervalDays days of
        /// OBJECT_LOCK_SECONDS_PER_DAY seconds each; 30 and 7 give 37 such days.
        /// </summary>
        public DateTime? ObjectLockRetainUntilUtc()
        {
            if (BackupPlanJSON == null)
            {
                return null;
            }
            
            JObject backupPlanJSON;
            try
            {
                backupPlanJSON = JSONSerialization.JObjectWithDictionary(BackupPlanJSON);
            }
            catch (Exception e)
            {
                log.Error("failed to parse backup plan JSON of backup record " + RelativePath() + ": " + e.Message);
                return null;
            }

            long? objectLockDays = JObjects.LongValueOrNull(backupPlanJSON, "objectLockDays");
            if (objectLockDays == null)
            {
                return null;
            }

            long objectLockUpdateIntervalDays = JObjects.LongValue(backupPlanJSON, "objectLockUpdateIntervalDays");
            return CreationDateUtc.AddSeconds((objectLockDays.Value + objectLockUpdateIntervalDays) * BackupRunner.OBJECT_LOCK_SECONDS_PER_DAY);
        }

        /// <summary>
        /// Compares severities by integer value starting from Unclassified, so a null or empty
        /// list, or errors no higher than Unclassified, give Unclassified.
        /// </summary>
        public ActivityErrorSeverity MaxErrorSeverity()
        {
            ActivityErrorSeverity severity = ActivityErrorSeverity.Unclassified;
            if (null != BackupRecordErrors)
            {
                foreach (BackupRecordError e in BackupRecordErrors)
                {
                    if ((int)e.Severity > (int)severity)
                    {
                        severity = e.Severity;
                    }
                }
            }
            return severity;
        }

        public bool CreatedByBadSelrinorVersion()
        {
            List<String> badSelrinorVersions = new List<String> {
                "7.6.1.0",
                "7.6.2.0",
                "7.6.3.0",
                "7.6.4.0",
                "7.6.5.0",
                "7.6.6.0",
                "7.6.7.0",
                "7.6.8.0",
                "7.6.9.0",
                "7.6.10.0",
                "7.6.11.0",
                "7.6.12.0",
                "7.6.13.0",
                "7.6.14.0",
                "7.6.15.0",
                "7.7.0.0",
                "7.7.1.0",
                "7.7.2.0",
                "7.7.3.0",
                "7.7.4.0",
                "7.7.5.0",
                "7.7.6.0",
                "7.7.7.0",
            };

            // True only when SelrinorVersion equals one of the listed strings exactly; a null
            // version gives false.
            foreach (String badSelrinorVersion in badSelrinorVersions)
            {
                if (SelrinorVersion != null && SelrinorVersion.Equals(badSelrinorVersion))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Writes the number of errors as "errorCount" instead of the errors themselves.
        /// </summary>
        public Dictionary<String, Object> ToJSONWithoutBackupRecordErrors()
        {
            return ToJSON(false);
        }

        public Dictionary<String, Object> ToJSON()
        {
            return ToJSON(true);
        }

        /// <summary>
        /// Builds the dictionary the JSON constructor reads back, plus keys it ignores.
        /// </summary>
        private Dictionary<String, Object> ToJSON(bool theIncludeBackupRecordErrors)
        {
            Dictionary<String, Object> ret = new Dictionary<String, Object>();
            ret["version"] = Version;
            Dictionaries.SetIfNotNil(ret, "selrinorVersion", SelrinorVersion);
            ret["backupFolderUUID"] = BackupFolderUUID;
            ret["backupPlanUUID"] = BackupPlanUUID;
            ret["computerOSType"] = (int)ComputerOSType;
            Dictionaries.SetDate(ret, "creationDate", CreationDateUtc);
            ret["isComplete"] = IsComplete;
            Dictionaries.SetIfNotNil(ret, "backupPlanJSON", BackupPlanJSON);
            Dictionaries.SetIfNotNil(ret, "selrinor5BucketXML", Selrinor5BucketXML);

            List<Dictionary<String, Object>> backupRecordErrorsJSON = new List<Dictionary<string, object>>();
            // The full list is written only when requested and present; a null list with errors
            // requested takes the else branch and writes errorCount 0.
            if (theIncludeBackupRecordErrors && BackupRecordErrors != null)
            {
                foreach (BackupRecordError t in BackupRecordErrors)
                {
                    backupRecordErrorsJSON.Add(t.ToJSON());
                    // The check runs after each add, so once 101 errors are in, a truncation
                    // marker is appended and the loop stops, giving at most 102 entries.
                    if (backupRecordErrorsJSON.Count > 100) // Limit to 100.
                    {
                        BackupRecordError e = new BackupRecordError();
                        e.ErrorMessage = "(errors truncated)";
                        backupRecordErrorsJSON.Add(e.ToJSON());
                        break;
                    }
                }
                ret["backupRecordErrors"] = backupRecordErrorsJSON;
            } else
            {
                ret["errorCount"] = BackupRecordErrors != null ? BackupRecordErrors.Count : 0;
            }

            Dictionaries.SetIfNotNil(ret, "localPath", LocalPath);
            Dictionaries.SetIfNotNil(ret, "localMountPoint", LocalMountPoint);
            Dictionaries.SetIfNotNil(ret, "diskIdentifier", DiskIdentifier);
            Dictionaries.SetIfNotNil(ret, "volumeName", VolumeName);
            // Unlike the optional strings above, storageClass is written even when null.
            ret["storageClass"] = StorageClass;
            ret["copiedFromSnapshot"] = CopiedFromSnapshot;
            ret["copiedFromCommit"] = CopiedFromCommit;
            if (Node != null)
            {
                ret["node"] = Node.ToJSON();
            }
            ret["nodeTreeVersion"] = NodeTreeVersion;
            if (Selrinor5TreeBlobKey != null)
            {
                ret["selrinor5TreeBlobKey"] = Selrinor5TreeBlobKey.ToJSON();
            }
            Dictionaries.SetIfNotNil(ret, "vaultName", VaultName);
            ret["archived"] = Archived;
            // Recomputed from the UUIDs and creation date on every write.
            ret["relativePath"] = RelativePath();

            return ret;
        }


    }
}
