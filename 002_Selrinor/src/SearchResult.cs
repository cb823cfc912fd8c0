/*
 * Holds either one search hit (a backup record, a relative path within it and a storage location
 * id) or an error in place of a hit, and renders either form for JSON or logging.
 */
using System.Collections.Generic;

namespace Selrinor
{
    public class SearchResult
    {
        public SearchResult(FError theError) { Error = theError; }
        public SearchResult(BackupRecord theBackupRecord, string theRelativePath, long theSLDbId) { BackupRecord = theBackupRecord; RelativePath = theRelativePath; StorageLocationDbId = theSLDbId; }

        public FError Error { get; private set; }
        public BackupRecord BackupRecord { get; private set; }
        public string RelativePath { get; private set; }
        public long StorageLocationDbId { get; private set; }

        /// <summary>
        /// An error result serializes only under the "error" key. Otherwise BackupRecord is
        /// dereferenced, so a hit must have been built with a non-null record.
        /// </summary>
        public Dictionary<string, object> ToJSON()
        {
            if (Error != null)
            {
                return new Dictionary<string, object>() { { "error", Error.ToJSON() } };
            }
            return new Dictionary<string, object>() {
                { "backupRecord", BackupRecord.ToJSON() }
                ,{ "relativePath", RelativePath }
                ,{ "storageLocationDbId", StorageLocationDbId }
            };
        }

        public override string ToString()
        {
            if (Error != null)
            {
                return "<SearchResult: " + Error.ToString() + ">";
            }
            else
            {
                return "<SearchResult: " + BackupRecord.RelativePath() + ":" + RelativePath + ">";
            }
        }
    }
}
