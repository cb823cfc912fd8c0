/*
 * Keeps, for each backup set id, the UTC time of its last full file system scan, loaded from and
 * saved to a JSON file in the application support directory. New reads the file when it exists and
 * converts each seconds-since-1970 value to a UTC DateTime; a missing file gives an empty map.
 * Lookups and updates touch only memory until Save converts the map back to seconds and writes the
 * whole file atomically.
 */
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

/* file_change_lasts.dat

It's a dictionary, JSONized.
Maps (string) backup set ID to (number) Unix timestamp of last-known full file system scan.

*/
namespace Selrinor
{
    public class FileChangeLasts
    {
        static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        Dictionary<string, DateTime> _lastFullScanDatesUtcById = new Dictionary<string, DateTime>();
        string _path;

        public static FileChangeLasts New(ref FError error)
        {
            return new FileChangeLasts().Init(ref error);
        }
        /// <summary>
        /// The path is fixed, so every instance reads and writes the same file.
        /// </summary>
        FileChangeLasts()
        {
            this._path = FenneDorConstants.Shared.ApplicationSupportDir + "/file_change_lasts.dat";
        }
        string GetErrorDomain() 
        {
            return "FileChangeLastsErrorDomain";
        }
        /// <summary>
        /// A failed read from FileManager returns null. So does any exception while decoding or
        /// converting, such as malformed JSON or a file whose JSON is null, which also sets error.
        /// </summary>
        FileChangeLasts Init(ref FError error)
        {
            if (FileManager.SharedFileManager.ItemExistsAtPath(this._path))
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    if (!FileManager.SharedFileManager.GetContentsOfFile(this._path, ms, ref error))
                    {
                        return null;
                    }
                    try
                    {
                        string jsonString = Encoding.UTF8.GetString(ms.ToArray());
                        Dictionary<string, double> intervalSince1970ByBackupSetId = JsonConvert.DeserializeObject<Dictionary<string, double>>(jsonString);

                        foreach (string backupSetID in intervalSince1970ByBackupSetId.Keys)
                        {
                            double intervalSince1970 = intervalSince1970ByBackupSetId[backupSetID];
                            DateTime utcDate = Dates.UtcDateWithTimeIntervalSince1970(intervalSince1970);
                            this._lastFullScanDatesUtcById.Add(backupSetID, utcDate);
                        }
                    }
                    catch (Exception e)
                    {
                        log.Debug(e.ToString());
                        error = new FError(GetErrorDomain(), -1, e.Message);
                        return null;
                    }
                }
            }
            return this;
        }

        /// <summary>
        /// Ids are stored as their decimal strings, so 42 is looked up under "42"; returns null
        /// when no scan is recorded for the id.
        /// </summary>
        public DateTime? LastFullScanDateForId(long theId)
        {
            string name = theId.ToString();
            if (_lastFullScanDatesUtcById.ContainsKey(name))
            {
                return _lastFullScanDatesUtcById[name];
            }
            return null;
        }
        /// <summary>
        /// Adds or overwrites the entry; nothing reaches disk until Save.
        /// </summary>
        public void SetLastFullScanDateForId(long theId, DateTime theDateUtc)
        {
            _lastFullScanDatesUtcById[theId.ToString()] = theDateUtc;
        }

        public bool Save(ref FError error)
        {
            Dictionary<string, double> intervalSince1970ByBackupSetId = new Dictionary<string, double>();
            foreach (string backupSetID in _lastFullScanDatesUtcById.Keys)
            {
                double intervalSince1970 = Dates.TimeIntervalSince1970(_lastFullScanDatesUtcById[backupSetID]);
                intervalSince1970ByBackupSetId.Add(backupSetID, intervalSince1970);
            }
            try
            {
                string jsonString = JsonConvert.SerializeObject(intervalSince1970ByBackupSetId);
                byte[] json = Encoding.UTF8.GetBytes(jsonString);

                if (!FileManager.SharedFileManager.EnsureParentPathExistsForPath(_path, ref error))
                {
                    return false;
                }
                // Writes through the parent directory of _path, which the step above ensured
                // exists; any exception is logged and turned into an error.
                if (!FileManager.SharedFileManager.WriteDataAtomicallyToFile(Strings.GetStringByDeletingLastPathComponent(_path), json, "file change lasts", _path, ref error))
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                log.Debug(e.ToString());
                error = new FError(GetErrorDomain(), -1, e.Message);
                return false;
            }
            return true;
        }

    }
}
