/*
 * Collects everything one backup record refers to, namely one tree row id and lists of packed and
 * unpacked blob references, then writes it all in Save. Save first inserts the backup_records row
 * and uses its new row id as backup_record_id for the tree reference and for every blob reference
 * row. SetTreeDbId and the Add methods only take effect if they are called before Save.
 */
using System.Collections.Generic;
using System.Reflection;

namespace Selrinor {
    public class BackupRecordSaver {
        private BackupRecord _backupRecord;
        private string _itemChecksum;
        /// <summary>
        /// Stays null when no tree was resolved, and then no tree reference row is written.
        /// </summary>
        private long? _treeDbId;
        /// <summary>
        /// Each tuple is (name id, blob index, blob id), matching the column order of the reference
        /// inserts after backup_record_id.
        /// </summary>
        private List<List<long>> _packedBlobTuples;
        private List<List<long>> _unpackedBlobTuples;

        public BackupRecordSaver(BackupRecord theBackupRecord, string theItemChecksum) {
            _backupRecord = theBackupRecord;
            _itemChecksum = theItemChecksum;
            _packedBlobTuples = new List<List<long>>();
            _unpackedBlobTuples = new List<List<long>>();
        }

        public string GetErrorDomain() {
            return "BackupRecordSaverErrorDomain";
        }

        public void SetTreeDbId(long theTreeDbId) {
            _treeDbId = theTreeDbId;
        }
        /// <summary>
        /// For example, blob 42, name 7 and index 2 are stored as [7, 2, 42].
        /// </summary>
        public void AddPackedBlobDbId(long theBlobDbId, long theNameDbId, int theIndex) {
            List<long> tuple = new List<long>();
            tuple.Add(theNameDbId);
            tuple.Add(theIndex);
            tuple.Add(theBlobDbId);

            _packedBlobTuples.Add(tuple);
        }

        public void AddUnpackedBlobDbId(long theBlobDbId, long theNameDbId, int theIndex) {
            List<long> tuple = new List<long>();
            tuple.Add(theNameDbId);
            tuple.Add(theIndex);
            tuple.Add(theBlobDbId);

            _unpackedBlobTuples.Add(tuple);
        }

        /// <summary>
        /// Returns false with error set at the first failing insert; rows already inserted by this
        /// call are not removed here.
        /// </summary>
        public bool Save(ArqDatabase db, ref FError error) {
            // The (long) cast keeps whole seconds only, so the stored date has no sub-second part.
            long dateCreatedSecondsSince1970 = (long)Dates.TimeIntervalSince1970(_backupRecord.CreationDateUtc);
            System.DateTime dateCreated = Dates.UtcDateWithTimeIntervalSince1970(dateCreatedSecondsSince1970);
            // The binding order must match the column list of the insert below; checksum, file
            // count and size may be null.
            List<object> bindings = new List<object> { _backupRecord.BackupFolderUUID, _backupRecord.RelativePath(), dateCreated, _backupRecord.IsComplete };
            if(_itemChecksum != null) {
                bindings.Add(_itemChecksum);
            }
            else {
                bindings.Add(null);
            }
            Node node = _backupRecord.Node;
            // A null node gives null for both contained_files_count and item_size.
            bindings.Add(node?.ContainedFilesCount);
            bindings.Add(node?.ItemSize);

            FError myError = null;
            if(!db.ExecuteUpdate("INSERT INTO backup_records(backup_folder_uuid, relative_path, date_created, is_complete, item_checksum, contained_files_count, item_size) VALUES (?, ?, ?, ?, ?, ?, ?)", bindings)) {
                myError = db.LastError();
                // The database may report no error, so a generic one is created to keep error
                // non-null on failure.
                if(myError == null) {
                    myError = new FError(GetErrorDomain(), -1, "database error (missing error information)");
                }
                error = myError;
                log.Debug("insert into backup_records error: " + myError.Description);
                return false;
            }
            // Read right after the insert, before any other insert could change it.
            long backupRecordDbId = db.LastInsertRowId;

            if(_treeDbId != null) {
                List<object> treeBindings = new List<object>();
                treeBindings.Add(backupRecordDbId);
                treeBindings.Add(_treeDbId.Value);
                if(!db.ExecuteUpdate("INSERT INTO backup_record_tree_refs(backup_record_id, referred_to_tree_id) VALUES (?, ?)", treeBindings)) {
                    myError = db.LastError();
                    if(myError == null) {
                        myError = new FError(GetErrorDomain(), -1, "database error (missing error information)");
                    }
                    log.Debug("insert into tree_tree_refs error: " + myError.Description);
                    error = myError;
                    return false;
                }
            }

            // Each reference row is the record id followed by the three tuple values.
            foreach(List<long> unpackedBlobTuple in _unpackedBlobTuples) {
                List<object> unpackedBlobBindings = new List<object>();
                unpackedBlobBindings.Add(backupRecordDbId);
                for(int i = 0; i < unpackedBlobTuple.Count; i++) {
                    unpackedBlobBindings.Add(unpackedBlobTuple[i]);
                }
                if(!db.ExecuteUpdate("INSERT INTO backup_record_unpacked_blob_refs (backup_record_id, name_id, blob_index, referred_to_unpacked_blob_id) VALUES (?, ?, ?, ?)", unpackedBlobBindings)) {
                    myError = db.LastError();
                    if(myError == null) {
                        myError = new FError(GetErrorDomain(), -1, "database error (missing error information)");
                    }
                    error = myError;
                    return false;
                }
            }

            foreach(List<long> packedBlobTuple in _packedBlobTuples) {
                List<object> packedBlobBindings = new List<object>();
                packedBlobBindings.Add(backupRecordDbId);
                for(int i = 0; i < packedBlobTuple.Count; i++) {
                    packedBlobBindings.Add(packedBlobTuple[i]);
                }
                if(!db.ExecuteUpdate("INSERT INTO backup_record_packed_blob_refs (backup_record_id, name_id, blob_index, referred_to_packed_blob_id) VALUES (?, ?, ?, ?)", packedBlobBindings)) {
                    myError = db.LastError();
                    if(myError == null) {
                        myError = new FError(GetErrorDomain(), -1, "database error (missing error information)");
                    }
                    error = myError;
                    return false;
                }
            }

            return true;
        }

        static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
    }
}
