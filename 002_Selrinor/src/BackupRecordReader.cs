/*
 * Reads a plan's backup records from a storage location, where each backup folder keeps them under
 * backuprecords in one directory per leading part of the creation time. Every record goes through
 * BackupRecordWithRelativePath: the file is copied into a local cache by CacheRelativePath,
 * decrypted when a Decryptor was given, LZ4-inflated and parsed as JSON into a BackupRecord. The
 * listing methods walk directory names in descending string order so records come newest first.
 * They either stop at the first match (latest, latest complete, plan JSON) or page through records
 * with a limit and a start date. Errors come back as null with error set, and ObjectNotFound marks
 * an empty result that callers may skip.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using log4net;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
    public class BackupRecordReader
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private StorageLocationFS _slfs;
        private string _planUUID;
        /// <summary>
        /// When null, records are read as unencrypted, and a file that Streams.ContainsARQOHeader
        /// recognizes is refused.
        /// </summary>
        private Decryptor _decryptor;

        public BackupRecordReader(StorageLocationFS theSLFS, string thePlanUUID, Decryptor theDecryptor)
        {
            _slfs = theSLFS;
            _planUUID = thePlanUUID;
            _decryptor = theDecryptor;
        }
        public string GetErrorDomain()
        {
            return "BackupRecordReaderErrorDomain";
        }
        /// <summary>
        /// Scans backup folders in the dictionary's enumeration order, skipping the .DS_Store and
        /// eaDir entries, and returns the plan JSON of the first folder whose latest record has
        /// one. A folder with no records (ObjectNotFound) is passed over, but any other error stops
        /// the scan; exceptions become an Invalid error.
        /// </summary>
        public JObject BackupPlanJSONFromLatestBackupRecord(ref FError error)
        {
            try
            {
                Dictionary<string, Item> backupFolderItems = _slfs.ItemsByName("/" + _planUUID + "/" + "backupfolders", null, ref error);
                if (backupFolderItems == null)
                {
                    return null;
                }
                foreach (string backupFolderUUID in backupFolderItems.Keys)
                {
                    if (backupFolderUUID.Equals(".DS_Store") || backupFolderUUID.Equals("eaDir"))
                    {
                        continue;
                    }
                    FError myError = null;
                    BackupRecord backupRecord = LatestBackupRecordForBackupFolderUUID(backupFolderUUID, null, ref myError);
                    if (backupRecord == null)
                    {
                        if (myError.Code == FErrorCode.ObjectNotFound)
                        {
                            continue;
                        }
                        error = myError;
                        return null;
                    }
                    Dictionary<string, object> backupPlanJSON = backupRecord.BackupPlanJSON;
                    if (backupPlanJSON != null)
                    {
                        return JObject.FromObject(backupPlanJSON);
                    }
                }
                error = new FError(GetErrorDomain(), FErrorCode.ObjectNotFound, " no backup plan JSON found for backup set " + _planUUID);
                return null;
            }
            catch (Exception ex)
            {
                error = new FError(GetErrorDomain(), FErrorCode.Invalid, ex.Message);
                return null;
            }
        }
        /// <summary>
        /// Both public forms share the private walk; the complete variant passes over records whose
        /// IsComplete is false.
        /// </summary>
        public BackupRecord LatestBackupRecordForBackupFolderUUID(string theBackupFolderUUID, OpDelegate theOD, ref FError error)
        {
            return LatestBackupRecordForBackupFolderUUID(theBackupFolderUUID, false, theOD, ref error);
        }
        public BackupRecord LatestCompleteBackupRecordForBackupFolderUUID(string theBackupFolderUUID, OpDelegate theOD, ref FError error)
        {
            return LatestBackupRecordForBackupFolderUUID(theBackupFolderUUID, true, theOD, ref error);
        }
        /// <summary>
        /// Counts every entry in each year directory as one record; unlike
        /// ReverseChronoBackupRecords, it reads no files and applies no name or directory filter.
        /// </summary>
        public long? CountOfBackupRecordsForBackupFolderUUID(string theBackupFolderUUID, OpDelegate theOD, ref FError error)
        {
            string yyyyPathS = "/" + _planUUID + "/" + "backupfolders" + "/" + theBackupFolderUUID + "/" + "backuprecords";
            Dictionary<string, Item> yyyyItemsByName = _slfs.ItemsByName(yyyyPathS, theOD, ref error);
            if (yyyyItemsByName == null)
            {
                return null;
            }
            long count = 0L;
            foreach (string yyyyS in yyyyItemsByName.Keys)
            {
                string yyyymmPathS = Strings.GetStringByAppendingPathComponent(yyyyPathS, yyyyS);
                Dictionary<string, Item> yyyymmItemsByName = _slfs.ItemsByName(yyyymmPathS, theOD, ref error);
                if (yyyymmItemsByName == null)
                {
                    return null;
                }
                count += (long)yyyymmItemsByName.Count;
            }
            return count;
        }
        /// <summary>
        /// Pages through a folder's records newest first; a theLimit of 0 or less means no limit.
        /// Otherwise, once theLimit records are collected, the time of the next record is returned
        /// in outNextStartDateUtc. Passing it back as theStartDateUtc resumes at that record,
        /// because records at or before the start are included: with times 30, 20, 10 and a limit
        /// of 2, the first call returns 30 and 20 with a next start of 10, and the second call
        /// returns 10.
        /// </summary>
        public List<BackupRecord> ReverseChronoBackupRecords(string theBackupFolderUUID, DateTime? theStartDateUtc, long theLimit, out DateTime? outNextStartDateUtc, OpDelegate theOD, ref FError error)
        {
            outNextStartDateUtc = null;
            long startTimeIntervalSince1970 = 0L;
            if (theStartDateUtc != null)
            {
                startTimeIntervalSince1970 = (long)Dates.TimeIntervalSince1970(theStartDateUtc.Value);
            }
            List<BackupRecord> recs = new List<BackupRecord>();
            bool reachedStart = theStartDateUtc == null;

            string yearS = "/" + _planUUID + "/" + "backupfolders" + "/" + theBackupFolderUUID + "/" + "backuprecords";
            Dictionary<string, Item> itemsByYear = _slfs.ItemsByName(yearS, theOD, ref error);
            if (itemsByYear == null)
            {
                return null;
            }
            List<string> years = new List<string>();
            years.AddRange(itemsByYear.Keys);
            // Descending string order puts later years first when the names have the same number
            // of digits.
            years.Sort((string a, string b) => { return b.CompareTo(a); });

            foreach (string year in years)
            {
                string monthS = Strings.GetStringByAppendingPathComponent(yearS, year);
                Dictionary<string, Item> itemsByMonth = _slfs.ItemsByName(monthS, theOD, ref error);
                if (itemsByMonth == null)
                {
                    return null;
                }
                List<string> months = new List<string>();
                months.AddRange(itemsByMonth.Keys);
                months.Sort((string a, string b) => { return b.CompareTo(a); });

                foreach (string month in months)
                {
                    Item item = itemsByMonth[month];
                    // Directories under a year are skipped with a warning; only files are treated
                    // as records.
                    if (item.IsDirectory)
                    {
                        log.Warn("unexpected directory in " + monthS + ": " + month);
                        continue;
                    }
                    string backupRecordRelPath = Strings.GetStringByAppendingPathComponent(monthS, month);
                    // The creation time, in seconds since 1970, is the year directory name
                    // followed by the part of the file name before its only dot, e.g. a file
                    // "45678.x" in directory "123" gives 12345678. Names with no dot or more than
                    // one dot are logged and skipped.
                    string[] firstDot = month.Split('.');
                    long? backupRecordCreateTimeSec = null;
                    if (firstDot.Length == 2)
                    {
                        string createTimeStr = year + firstDot[0];
                        try
                        {
                            backupRecordCreateTimeSec = Int64.Parse(createTimeStr);
                        }
                        catch (Exception ex)
                        {
                            log.Error("failed to parse " + createTimeStr + ": " + ex.Message);
                        }
                    }
                    if (backupRecordCreateTimeSec == null)
                    {
                        log.Error("cannot parse backup record create time: " + backupRecordRelPath);
                        continue;
                    }

                    // Limit.
                    if (theLimit > 0 && (long)recs.Count >= theLimit)
                    {
                        // The limit is checked before this record is read, so the record returned
                        // as the next start is the first one not included.
                        outNextStartDateUtc = Dates.UtcDateWithTimeIntervalSince1970(backupRecordCreateTimeSec.Value);
                        return recs;
                    }

                    // StartDate
                    if (!reachedStart)
                    {
                        if (theStartDateUtc != null)
                        {
                            // Records newer than the start are passed over without being read;
                            // from the first one at or before it, every later, older record is
                            // read.
                            if (backupRecordCreateTimeSec.Value <= startTimeIntervalSince1970)
                            {
                                reachedStart = true;
                            }
                        }
                    }
                    if (reachedStart)
                    {
                        // One unreadable record fails the whole page rather than being skipped.
                        BackupRecord backupRecord = BackupRecordWithRelativePath(backupRecordRelPath, theOD, ref error);
                        if (backupRecord == null)
                        {
                            log.Debug("error reading backup record " + backupRecordRelPath + ": " + error.Description);
                            return null;
                        }
                        recs.Add(backupRecord);
                    }
                }
            }
            return recs;
        }

        /// <summary>
        /// The file is always read from the local cache, which is downloaded first if absent. The
        /// raw bytes land in encryptedData whether or not they are encrypted. With a Decryptor they
        /// are decrypted into plainData and then inflated. Without one they are inflated directly,
        /// unless Streams.ContainsARQOHeader finds its header, which is reported as
        /// NoEncryptionPassword.
        /// </summary>
        public BackupRecord BackupRecordWithRelativePath(string theRelativePath, OpDelegate theOD, ref FError error)
        {
            string brPath = CacheRelativePath(theRelativePath, theOD, ref error);
            if (brPath == null)
            {
                return null;
            }

            using (MemoryStream encryptedData = new MemoryStream(Streams.STANDARD_LOH_BUFFER_SIZE))
            using (MemoryStream plainData = new MemoryStream(Streams.STANDARD_LOH_BUFFER_SIZE))
            using (MemoryStream inflatedData = new MemoryStream(Streams.STANDARD_LOH_BUFFER_SIZE))
            {
                if (!FileManager.SharedFileManager.GetContentsOfFile(brPath, encryptedData, ref error))
                {
                    return null;
                }

                if (_decryptor != null)
                {
                    string description = "backup record " + theRelativePath;
                    if (!_decryptor.Decrypt(encryptedData, description, 0L, encryptedData.Length, true, plainData, ref error))
                    {
                        log.Debug("failed to decrypt backup record " + theRelativePath + ": " + error.Description);
                        return null;
                    }
                    if (!Streams.LZ4Inflate(plainData, inflatedData, ref error))
                    {
                        return null;
                    }
                }
                else
                {
                    if (Streams.ContainsARQOHeader(encryptedData))
                    {
                        error = new FError(GetErrorDomain(), FErrorCode.NoEncryptionPassword, "no encryption password given");
                        return null;
                    }
                    if (!Streams.LZ4Inflate(encryptedData, inflatedData, ref error))
                    {
                        return null;
                    }
                }

                // A JSON parse failure returns the error set by JObjectWithData. An exception from
                // the BackupRecord constructor is logged at debug level along with the inflated
                // text, then returned as an Invalid error.
                JObject json = JSONSerialization.JObjectWithData(inflatedData.ToArray(), ref error);
                if (json == null)
                {
                    return null;
                }
                try
                {
                    return new BackupRecord(json);
                }
                catch (Exception e)
                {
                    log.Debug("failed to parse backup record " + theRelativePath + ": " + e.Message);
                    log.Debug(e.ToString());
                    try
                    {
                        log.Debug("backup record JSON: " + Encoding.UTF8.GetString(inflatedData.ToArray()));
                    }
                    catch (Exception ex2)
                    {
                        log.Debug("error parsing backup record JSON data: " + ex2);
                    }
                    error = new FError(GetErrorDomain(), FErrorCode.Invalid, e.Message);
                    return null;
                }
            }
        }
        /// <summary>
        /// A cache file that already exists is reused as is; this method does not fetch it again.
        /// Otherwise the parent directory is created, the bytes are fetched from storage and
        /// written atomically to the cache path.
        /// </summary>
        private string CacheRelativePath(string theRelativePath, OpDelegate theOD, ref FError error)
        {
            string cachePath = PathForCachedFileWithRelativePath(theRelativePath);
            if (!FileManager.SharedFileManager.ItemExistsAtPath(cachePath))
            {
                if (!FileManager.SharedFileManager.EnsureParentPathExistsForPath(cachePath, ref error))
                {
                    return null;
                }
                byte[] data = _slfs.ContentsOfFileAtRelativePath(theRelativePath, null, theOD, ref error);
                if (data == null)
                {
                    log.Debug("ContentsOfFileAtRelativePath(" + theRelativePath + ") error: " + error.Description);
                    return null;
                }
                if (!FileManager.SharedFileManager.WriteDataAtomicallyToFile(Strings.GetStringByDeletingLastPathComponent(cachePath), data, "backup record " + theRelativePath, cachePath, ref error))
                {
                    return null;
                }
                log.Debug("cached " + theRelativePath + " at " + cachePath);
            }
            else
            {
                log.Debug("already cached " + theRelativePath + " at " + cachePath);
            }
            return cachePath;
        }
        /// <summary>
        /// The cache path depends on the storage location's database id and the plan UUID as well
        /// as the relative path.
        /// </summary>
        private string PathForCachedFileWithRelativePath(string theRelativePath)
        {
            return CachedFile.PathForCachedFileWithRelativePath(theRelativePath, _slfs.StorageLocationDbId, _planUUID);
        }

        /// <summary>
        /// Walks the year directories and their entries newest first by descending name and returns
        /// the first record read, or, with theMustBeComplete, the first whose IsComplete is set.
        /// Unlike ReverseChronoBackupRecords it reads every entry without filtering names or
        /// directories, and any read failure ends the search with that error instead of trying an
        /// older record. If nothing qualifies, the result is an ObjectNotFound error.
        /// </summary>
        private BackupRecord LatestBackupRecordForBackupFolderUUID(string theBackupFolderUUID, bool theMustBeComplete, OpDelegate theOD, ref FError error)
        {
            string yyyyPathS = "/" + _planUUID + "/" + "backupfolders" + "/" + theBackupFolderUUID + "/" + "backuprecords";
            Dictionary<string, Item> yyyyItemsByName = _slfs.ItemsByName(yyyyPathS, theOD, ref error);
            if (yyyyItemsByName == null)
            {
                return null;
            }

            List<string> yyyyS = new List<string>();
            yyyyS.AddRange(yyyyItemsByName.Keys);
            yyyyS.Sort(delegate(string a, string b)
            {
                return b.CompareTo(a);
            });
            foreach (string yyyyElem in yyyyS)
            {
                string yyyymmPathS = Strings.GetStringByAppendingPathComponent(yyyyPathS, yyyyElem);
                Dictionary<string, Item> yyyymmItemsByName = _slfs.ItemsByName(yyyymmPathS, theOD, ref error);
                if (yyyymmItemsByName == null)
                {
                    return null;
                }
                List<string> yyyymmS = new List<string>();
                yyyymmS.AddRange(yyyymmItemsByName.Keys);
                yyyymmS.Sort(delegate(string a, string b)
                {
                    return b.CompareTo(a);
                });
                foreach (string yyyymmElem in yyyymmS)
                {
                    string backupRecordPathS = Strings.GetStringByAppendingPathComponent(yyyymmPathS, yyyymmElem);
                    BackupRecord backupRecord = BackupRecordWithRelativePath(backupRecordPathS, theOD, ref error);
                    if (backupRecord == null)
                    {
                        return null;
                    }
                    if (!theMustBeComplete || backupRecord.IsComplete)
                    {
                        return backupRecord;
                    }
                }
            }
            error = new FError(GetErrorDomain(), FErrorCode.ObjectNotFound, "no " + (theMustBeComplete ? "complete " : "") + "backup record found");
            return null;
        }
    }
}
