/*
 * Maintains the writable side of a per-plan SQLite index of a backup repository: pack files,
 * packed and unpacked blobs, trees, snapshots, entry names, and the reference rows that link trees
 * to blobs, child trees and snapshots. The factory builds an instance and then, under a
 * process-wide lock, brings the schema up step by step, filling tables by listing the storage
 * location and by reading snapshots and trees through the repo; if that fails it deletes the
 * database and tries once more. Writes go through an ArqDatabaseQueue, either as single statements
 * or inside transactions, while read-only lookups go to a separate RepoDB built from the same plan
 * UUID. Lookups report absence with error code -2, which callers test to choose between reusing a
 * row and inserting one. Trees must be inserted after the names, blobs and child trees they point
 * to, and snapshots after their root trees.
 */
using Selrinor;
using System;
using System.Collections.Generic;
using System.Reflection;
using log4net;

namespace Selrinor {
    public class MutableRepoDB : IDisposable {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Static, so one lock is shared by every instance in the process: two MutableRepoDB
        /// objects for different plans still initialize their databases one after the other, never
        /// at once.
        /// </summary>
        private static readonly Object _staticLockObject = new Object();
        private bool _disposed = false;
        private string _planUUID = null;
        /// <summary>
        /// Path computed from the plan UUID by RepoDB.DBPathForPlanUUID in Init; DoInitializeDB
        /// opens the queue on it and the initialization log lines print it.
        /// </summary>
        private string _dbPath = null;
        /// <summary>
        /// Runs nearly every statement in this class; assigned in DoInitializeDB, and released and
        /// set to null in Dispose, after which any method that uses it throws.
        /// </summary>
        private ArqDatabaseQueue _dbq = null;
        /// <summary>
        /// Supplies the schema version during initialization and answers the forwarded read queries
        /// in the public region; created in DoInitializeDB from the plan UUID alone.
        /// </summary>
        private RepoDB _repoDB = null;
        
        /// <summary>
        /// Only public way to get an instance. It returns null with error set when initialization
        /// fails, even after InitializeDB's delete-and-retry. The two out sets are replaced only
        /// when the snapshot-loading schema step runs; otherwise they keep the caller's values.
        /// </summary>
        static public MutableRepoDB New(StorageLocationFS theSLFS, String thePlanUUID, List<String> theAdditionalUnpackedBlobDirs, Repo theRepo, BufferSet theBufferSet, ref HashSet<string> outMissingFiles, ref HashSet<string> outIncompleteSnapshotRelativePaths, ref FError error) {
            return new MutableRepoDB().Init(theSLFS, thePlanUUID, theAdditionalUnpackedBlobDirs, theRepo, theBufferSet, ref outMissingFiles, ref outIncompleteSnapshotRelativePaths, ref error);
        }
        /// <summary>
        /// Passes false, so finalization releases nothing managed; _dbq and _repoDB are disposed
        /// only by an explicit Dispose call.
        /// </summary>
        ~MutableRepoDB() {
            this.Dispose(false);
        }
        
        #region public
        /// <summary>
        /// Finds the snapshot_files row for the snapshot's relative path, or inserts one with the
        /// checksum, and then adds the snapshots row and its snapshot_tree_refs. The checksum is
        /// stored only when the file row is new and is not updated on an existing row. Every root
        /// tree of the snapshot must already be in trees, or InsertSnapshot fails and returns null.
        /// </summary>
        public bool PutSnapshot(Snapshot theSnapshot, String theChecksum, ref FError error) {
            FError myError = null;
            long? snapshotFileDbId = this.SnapshotFileDbIdForRelativePath(theSnapshot.RelativePath, ref myError);
            if (snapshotFileDbId == null) {
                // Code -2 is the not-found result of the lookup and leads to an insert. Any other
                // code is a real query failure and is handed back unchanged. A local error is used
                // so that a not-found result does not leak into the caller's error.
                if (myError.Code != -2) {
                    error = myError;
                    return false;
                }
                snapshotFileDbId = this.InsertSnapshotFileWithRelativePath(theSnapshot.RelativePath, theChecksum, ref error);
                if (snapshotFileDbId == null) {
                    return false;
                }
            }
            if (this.InsertSnapshot(theSnapshot, snapshotFileDbId.Value, ref error) == null) {
                return false;
            }
            
            return true;
        }
        
        /// <summary>
        /// Insert-or-update keyed by blob identifier. A missing row is inserted with length, path
        /// and checksum. An existing row gets only its encryption flag, compression type and
        /// checksum overwritten, so its stored relative_path and length stay as they were.
        /// </summary>
        public bool PutUnpackedBlob(BlobLoc theBlobLoc, String theChecksum, ref FError error) {
            FError myError = null;
            long? blobDbId = this.BlobDbIdForBlobLoc(theBlobLoc, ref myError);
            if (blobDbId == null) {
                if (myError.Code != -2) {
                    error = myError;
                    return false;
                }
                if (this.InsertUnpackedBlobLoc(theBlobLoc, theChecksum, ref error) == null) {
                    return false;
                }
            }
            else {
                if (!this.UpdateUnpackedBlob(theBlobLoc, theChecksum, ref error)) {
                    return false;
                }
            }
            return true;
        }
        
        /// <summary>
        /// The boolean and the enum are stored as integers via Convert.ToInt32 (true becomes 1, the
        /// enum its numeric value). It returns true even if no row has the identifier, since only a
        /// failed statement is treated as an error.
        /// </summary>
        public bool UpdateUnpackedBlob(BlobLoc theBlobLoc, String theChecksum, ref FError error) {
            bool ret = false;
            FError myError = null;
            // The result and error are carried out of the lambda through captured locals because
            // C# does not let a lambda use a ref parameter; error is written only on failure, so a
            // caller's existing value is left alone on success.
            _dbq.InDatabase((db) => {
                if (!db.ExecuteUpdate("UPDATE unpacked_blobs SET stretch_encryption_key = ?, compression_type = ?, checksum = ? WHERE blob_identifier = ?", new List<Object>() { Convert.ToInt32(theBlobLoc.StretchEncryptionKey), Convert.ToInt32(theBlobLoc.CompressionType), theChecksum, theBlobLoc.BlobIdentifier })) {
                    myError = db.LastError();
                    return;
                }
                ret = true;
            });
            if (!ret) {
                error = myError;
            }
            return ret;
        }
        
        /// <summary>
        /// Adds a pack_files row with committed 0 and returns its row id for the tree and blob
        /// inserts that follow. The row counts as uncommitted until CommitPackFileWithDbId;
        /// DeleteUncommittedPackFiles removes such rows along with their blobs and trees.
        /// </summary>
        public Int64? InsertUncommittedPackFile(string theRelativePath, ref FError error) {
            Int64? ret =null;
            FError myError = null;
            _dbq.InDatabase((db) => {
                ret = InsertPackFile(theRelativePath, false, db, ref myError);
            });
            if (ret == null) {
                error = myError;
            }
            return ret;
        }
        
        /// <summary>
        /// Passes the known pack file id through, so DoInsertTree does not look up the pack file by
        /// the tree's relative path; success means DoInsertTree produced a row id, new or existing.
        /// </summary>
        public bool InsertTree(Tree theTree, BlobLoc theBlobLoc, Int64 thePackFileDbId, ref FError error) {
            return this.DoInsertTree(theTree, theBlobLoc, thePackFileDbId, ref error) != null;
        }
        
        /// <summary>
        /// The whole insert runs in one queue call. When the insert hits a constraint violation,
        /// the helper returns the id of an existing row matching identifier, offset, length,
        /// encryption flag and compression, and that also counts as success.
        /// </summary>
        public bool InsertPackedBlobLoc(BlobLoc theBlobLoc, Int64 thePackFileDbId, ref FError error) {
            Int64? dbid = null;
            FError myError = null;
            _dbq.InDatabase((db) => {
                dbid = InsertPackedBlobLoc(theBlobLoc, thePackFileDbId, db, ref myError);
            });
            if (dbid == null) {
                error = myError;
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// Sets committed to 1 and stores the checksum for this id; an id with no row still returns
        /// true, because only statement failure is checked.
        /// </summary>
        public bool CommitPackFileWithDbId(Int64 thePackFileDbId, string theChecksum, ref FError error) {
            bool ret = false;
            FError myError = null;
            _dbq.InDatabase((db) => {
                if (!db.ExecuteUpdate("UPDATE pack_files SET committed = 1, checksum = ? WHERE id = ?", new List<Object>() { theChecksum, thePackFileDbId })) {
                    myError = db.LastError();
                    return;
                }
                Int32 changes = db.Changes;
                ret = true;
            });
            if (!ret) {
                error = myError;
            }
            return ret;
        }

        /// <summary>
        /// Cleans out everything tied to uncommitted pack files in dependency order: trees first,
        /// then packed blobs, then the pack_files rows, so that no row is deleted while a reference
        /// row still points at it through the foreign keys. It stops at the first failure with
        /// error set, leaving later stages undone.
        /// </summary>
        public bool DeleteUncommittedPackFiles(ref FError error) {
            // Repeats until no candidate is left, because deleting a tree also deletes its
            // tree_tree_refs rows, which can make its children unreferenced. Example: uncommitted
            // tree A refers to B. Pass one returns only A, and deleting it removes the A-to-B row.
            // Pass two returns B. Pass three returns an empty list and the loop ends.
            for (;;) {
                // Get any unreferenced uncommitted tree blobs and delete them (recursively).
                FError myError = null;
                List<BlobLoc> uncommittedTreeBlobLocs = this.UnreferencedUncommittedTreeBlobLocs(ref myError);
                if (uncommittedTreeBlobLocs == null) {
                    error = myError;
                    return false;
                }
                if (uncommittedTreeBlobLocs.Count == 0) {
                    break;
                }
                foreach (var uncommittedTreeBlobLoc in uncommittedTreeBlobLocs) {
                    if (!this.DeleteTree(uncommittedTreeBlobLoc, ref error)) {
                        return false;
                    }
                }
            }
            
            // Runs after the tree loop because DeleteTree removed the tree_packed_blob_refs rows
            // of the deleted trees, so the blobs they alone used now have no references and match
            // this delete.
            if (!this.DeleteUnreferencedUncommittedPackedBlobLocs(ref error)) {
                return false;
            }
            // Removes every pack_files row with committed 0. By now their trees and unreferenced
            // packed blobs are gone.
            if (!this.DeleteUnreferencedUncommittedPackFiles(ref error)) {
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// Records a packed blob whose pack file may not be indexed yet. A pack file not found by
        /// relative path is inserted with committed 1, unlike InsertUncommittedPackFile. The
        /// lookup, optional pack insert and blob insert all share one db inside a single queue
        /// call.
        /// </summary>
        public bool InsertExistingPackedBlobLoc(BlobLoc theBlobLoc, ref FError error) {
            bool ret = false;
            FError myError = null;
            _dbq.InDatabase((db) => {
                Int64? packFileDbId = this.SelectPackFileIdWithRelativePath(theBlobLoc.RelativePath, db, ref myError);
                if (packFileDbId == null) {
                    // Any lookup failure other than not-found (-2) ends the lambda with ret still
                    // false, and the code after the call copies myError into error.
                    if (myError.Code != -2) {
                        return;
                    }
                    packFileDbId = this.InsertPackFile(theBlobLoc.RelativePath, true, db, ref myError);
                    if (packFileDbId == null) {
                        return;
                    }
                }
                if (this.InsertPackedBlobLoc(theBlobLoc, packFileDbId.Value, db, ref myError) == null) {
                    return;
                }
                ret = true;
            });
            if (!ret) {
                error = myError;
            }
            return ret;
        }
        
        /// <summary>
        /// Lists trees no snapshot refers to and no other tree refers to, across committed and
        /// uncommitted pack files alike. Each BlobLoc carries the pack file's relative path with
        /// the tree's offset and length.
        /// </summary>
        public List<BlobLoc> UnreferencedTreeBlobLocs(ref FError error) {
            List<BlobLoc> ret = null;
            FError myError = null;
            _dbq.InDatabase((db) => {
                using (ArqResultSet resultSet = db.ExecuteQuery("SELECT pf.relative_path, t.offset, t.length, t.blob_identifier "
                                                                + " FROM pack_files pf, trees t "
                                                                + " WHERE pf.id = t.pack_file_id "
                                                                + " AND(SELECT COUNT(*) FROM snapshot_tree_refs WHERE tree_id = t.id) = 0 "
                                                                + " AND(SELECT COUNT(*) FROM tree_tree_refs WHERE referred_to_tree_id = t.id) = 0")) {
                    if (resultSet == null) {
                        myError = db.LastError();
                        return;
                    }
                    ret = new List<BlobLoc>();
                    while (resultSet.Next()) {
                        String rp = resultSet.GetStringForColumnIndex(0);
                        Int64 offset = resultSet.GetLongForColumnIndex(1);
                        Int64 length = resultSet.GetLongForColumnIndex(2);
                        String blobIdentifier = resultSet.GetStringForColumnIndex(3);
                        // The trees table keeps no packed flag, encryption flag or compression
                        // type, so every result is built as packed, encryption flag true and LZ4.
                        // Convert.ToUInt64 throws OverflowException if a stored offset or length
                        // is negative.
                        ret.Add(new BlobLoc(blobIdentifier, true, rp, Convert.ToUInt64(offset), Convert.ToUInt64(length), true, CompressionType.kCompressionTypeLZ4));
                    }
                }
            });
            if (ret == null) {
                error = myError;
            }
            return ret;
        }
        
        /// <summary>
        /// Returns relative paths of pack files that no packed_blobs row and no trees row points
        /// at, whether committed or not; an empty list is success, and null means the query failed.
        /// </summary>
        public List<string> UnreferencedPackFilePaths(ref FError error) {
            List<string> ret = null;
            FError myError = null;
            _dbq.InDatabase((db) => {
                using (ArqResultSet resultSet = db.ExecuteQuery("SELECT pf.relative_path "
                                                                + " FROM pack_files pf "
                                                                + " WHERE(SELECT COUNT(*) FROM packed_blobs WHERE pack_file_id = pf.id) = 0 "
                                                                + " AND(SELECT COUNT(*) FROM trees WHERE pack_file_id = pf.id) = 0")) {
                    if (resultSet == null) {
                        myError = db.LastError();
                        return;
                    }
                    ret = new List<string>();
                    while (resultSet.Next()) {
                        ret.Add(resultSet.GetStringForColumnIndex(0));
                    }
                }
            });
            if (ret == null) {
                error = myError;
            }
            return ret;
        }

        /// <summary>
        /// Lists unpacked blobs that no tree_unpacked_blob_refs row points at. Unlike the tree
        /// listing, it rebuilds each BlobLoc from the stored length, encryption flag and
        /// compression type; offset is always 0 because unpacked blobs are whole files.
        /// </summary>
        public List<BlobLoc> UnreferencedUnpackedBlobLocs(ref FError error) {
            List<BlobLoc> ret = null;
            FError myError = null;
            _dbq.InDatabase((db) => {
                using (ArqResultSet resultSet = db.ExecuteQuery("SELECT relative_path, blob_identifier, length, stretch_encryption_key, compression_type "
                                                                + " FROM unpacked_blobs b "
                                                                + " WHERE(SELECT COUNT(*) FROM tree_unpacked_blob_refs WHERE referred_to_unpacked_blob_id = b.id) = 0")) {
                    if (resultSet == null) {
                        myError = db.LastError();
                        return;
                    }
                    ret = new List<BlobLoc>();
                    while (resultSet.Next()) {
                        String rp = resultSet.GetStringForColumnIndex(0);
                        String blobIdentifier = resultSet.GetStringForColumnIndex(1);
                        UInt64 length = Convert.ToUInt64(resultSet.GetLongForColumnIndex(2));
                        // Encryption flag and compression are stored as integers: any non-zero
                        // value reads back as true, and the integer is cast straight to
                        // CompressionType without a range check.
                        bool stretchEncryptionKey = resultSet.GetIntForColumnIndex(3) != 0;
                        CompressionType compressionType = (CompressionType)resultSet.GetIntForColumnIndex(4);
                        ret.Add(new BlobLoc(blobIdentifier, false, rp, 0, length, stretchEncryptionKey, compressionType));
                    }
                }
            });
            if (ret == null) {
                error = myError;
            }
            return ret;
        }

        /// <summary>
        /// Snapshot files that no snapshots row points at, for example a file whose snapshot failed
        /// to load in LoadSnapshot after its snapshot_files row had been inserted.
        /// </summary>
        public List<String> UnreferencedSnapshotFiles(ref FError error) {
            List<String> ret = null;
            FError myError = null;
            _dbq.InDatabase((db) => {
                using (ArqResultSet resultSet = db.ExecuteQuery("SELECT relative_path FROM snapshot_files WHERE (SELECT COUNT(*) FROM snapshots WHERE snapshot_file_id = snapshot_files.id) = 0")) {
                    if (resultSet == null) {
                        myError = db.LastError();
                        return;
                    }
                    ret = new List<String>();
                    while (resultSet.Next()) {
                        ret.Add(resultSet.GetStringForColumnIndex(0));
                    }
                }
            });
            if (ret == null) {
                error = myError;
            }
            return ret;
        }
        
        /// <summary>
        /// Removes one snapshot and its file record: the two lookups run outside the transaction,
        /// and the three deletes inside it. A missing snapshot_files row or snapshots row returns
        /// false with that lookup's -2 error, and nothing is deleted.
        /// </summary>
        public bool DeleteSnapshotWithRelativePath(String theRelativePath, ref FError error) {
            long? snapshotFileDbId = this.SnapshotFileDbIdForRelativePath(theRelativePath, ref error);
            if (snapshotFileDbId == null) {
                return false;
            }
            long? snapshotDbId = this.SnapshotDbIdForSnapshotFileDbId(snapshotFileDbId.Value, ref error);
            if (snapshotDbId == null) {
                return false;
            }
            
            bool ret = false;
            FError myError = null;
            _dbq.InTransaction((ArqDatabase db, ref bool rollback) => {
                if (!db.ExecuteUpdate("PRAGMA foreign_keys")) {
                    myError = db.LastError();
                    return;
                }
                // Tree refs go first so that no snapshot_tree_refs row is left pointing at the
                // snapshot; then the snapshot row, then its snapshot_files row, which the snapshot
                // pointed at.
                if (!db.ExecuteUpdate("DELETE FROM snapshot_tree_refs WHERE snapshot_id = ?", new List<Object>() { snapshotDbId.Value })) {
                    myError = db.LastError();
                    return;
                }
                if (!db.ExecuteUpdate("DELETE FROM snapshots WHERE id = ?", new List<Object>() { snapshotDbId.Value })) {
                    myError = db.LastError();
                    return;
                }
                // Exactly one snapshots row must have gone. Any other count sets rollback, so the
                // ref deletion in the same transaction is undone as well.
                Int32 changes = db.Changes;
                if (changes != 1) {
                    log.ErrorFormat("expected to delete 1 row from snapshots; deleted {0}", changes);
                    myError = new FError(this.GetErrorDomain(), -1, "unexpected delete of " + changes + " rows from snapshots table");
                    rollback = true;
                    return;
                }
                if (!db.ExecuteUpdate("DELETE FROM snapshot_files WHERE id = ?", new List<Object>() { snapshotFileDbId.Value })) {
                    myError = db.LastError();
                    return;
                }
                changes = db.Changes;
                if (changes != 1) {
                    log.ErrorFormat("expected to delete 1 row from snapshot_files; deleted {0}", changes);
                    myError = new FError(this.GetErrorDomain(), -1, "unexpected delete of " + changes + " rows from snapshot_files table");
                    rollback = true;
                    return;
                }
                ret = true;
            });
            if (!ret) {
                error = myError;
            }
            return ret;
        }
        
        /// <summary>
        /// Deletes a snapshot_files row by path only, leaving snapshots and snapshot_tree_refs
        /// alone; if no row has the path it still returns true.
        /// </summary>
        public bool DeleteSnapshotFile(String theRelativePath, ref FError error) {
            bool ret = false;
            FError myError = null;
            _dbq.InDatabase((db) => {
                if (!db.ExecuteUpdate("PRAGMA foreign_keys")) {
                    myError = db.LastError();
                    return;
                }
                if (!db.ExecuteUpdate("DELETE FROM snapshot_files WHERE relative_path = ?", new List<Object>() { theRelativePath })) {
                    myError = db.LastError();
                    return;
                }
                ret = true;
            });
            if (!ret) {
                error = myError;
            }
            return ret;
        }

        /// <summary>
        /// Deletes one tree and its outgoing references in one transaction: refs to unpacked blobs,
        /// to packed blobs and to child trees, then the trees row. The id comes from
        /// TreeDbIdForBlobIdentifier, so when several rows share the identifier the one in the
        /// highest pack file id is chosen. Rows that point at this tree are not touched; the caller
        /// shown passes trees that no parent tree refers to.
        /// </summary>
        public bool DeleteTree(BlobLoc theBlobLoc, ref FError error) {
            long? treeDbId = this.TreeDbIdForBlobIdentifier(theBlobLoc.BlobIdentifier, ref error);
            if (treeDbId == null) {
                return false;
            }
            bool ret = false;
            FError myError = null;
            _dbq.InTransaction((ArqDatabase db, ref bool rollback) => {
                if (!db.ExecuteUpdate("PRAGMA foreign_keys")) {
                    myError = db.LastError();
                    return;
                }
                if (!db.ExecuteUpdate("DELETE FROM tree_unpacked_blob_refs WHERE referring_tree_id = ?", new List<Object>() { treeDbId.Value })) {
                    myError = db.LastError();
                    return;
                }
                if (!db.ExecuteUpdate("DELETE FROM tree_packed_blob_refs WHERE referring_tree_id = ?", new List<Object>() { treeDbId.Value })) {
                    myError = db.LastError();
                    return;
                }
                if (!db.ExecuteUpdate("DELETE FROM tree_tree_refs WHERE referring_tree_id = ?", new List<Object>() { treeDbId.Value })) {
                    myError = db.LastError();
                    return;
                }
                if (!db.ExecuteUpdate("DELETE FROM trees WHERE id = ?", new List<Object>() { treeDbId.Value })) {
                    myError = db.LastError();
                    return;
                }
                // Success needs exactly one trees row removed; any other count returns false with
                // a -1 error.
                if (db.Changes != 1) {
                    myError = new FError(this.GetErrorDomain(), -1, "unexpected delete of " + db.Changes + " rows from trees table");
                    return;
                }
                ret = true;
            });
            if (!ret) {
                error = myError;
            }
            return ret;
        }
        
        /// <summary>
        /// Removes the pack_files row with this path; packed_blobs and trees rows are not touched
        /// here, and a path with no row still returns true.
        /// </summary>
        public bool DeletePackFile(String theRelativePath, ref FError error) {
            bool ret = false;
            FError myError = null;
            _dbq.InDatabase((db) => {
                if (!db.ExecuteUpdate("PRAGMA foreign_keys")) {
                    myError = db.LastError();
                    return;
                }
                if (!db.ExecuteUpdate("DELETE FROM pack_files WHERE relative_path = ?", new List<Object>() { theRelativePath })) {
                    myError = db.LastError();
                    return;
                }
                ret = true;
            });
            if (!ret) {
                error = myError;
            }
            return ret;
        }
        
        /// <summary>
        /// Deletes by blob identifier, which is UNIQUE in unpacked_blobs, so success needs exactly
        /// one row removed; zero or more than one returns a -1 error. tree_unpacked_blob_refs rows
        /// are not touched.
        /// </summary>
        public bool DeleteUnpackedBlob(BlobLoc theBlobLoc, ref FError error) {
            bool ret = false;
            FError myError = null;
            _dbq.InDatabase((db) => {
                if (!db.ExecuteUpdate("PRAGMA foreign_keys")) {
                    myError = db.LastError();
                    return;
                }
                if (!db.ExecuteUpdate("DELETE FROM unpacked_blobs WHERE blob_identifier = ?", new List<Object>() { theBlobLoc.BlobIdentifier })) {
                    myError = db.LastError();
                    return;
                }
                if (db.Changes != 1) {
                    myError = new FError(this.GetErrorDomain(), -1, "unexpected delete of " + db.Changes + " rows from unpacked_blobs table");
                    return;
                }
                ret = true;
            });
            if (!ret) {
                error = myError;
            }
            return ret;
        }
        
        /// <summary>
        /// Deletes packed blobs in any pack file, committed or not, that no tree_packed_blob_refs
        /// row points at. It returns the number of rows deleted, read from db.Changes; 0 is a valid
        /// success, and null means failure with error set.
        /// </summary>
        public Int64? DeleteUnreferencedPackedBlobLocs(ref FError error) {
            Int64? ret =null;
            FError myError = null;
            _dbq.InDatabase((db) => {
                if (!db.ExecuteUpdate("PRAGMA foreign_keys")) {
                    myError = db.LastError();
                    return;
                }
                if (!db.ExecuteUpdate("DELETE FROM packed_blobs WHERE (SELECT COUNT(*) FROM tree_packed_blob_refs WHERE referred_to_packed_blob_id = packed_blobs.id) = 0")) {
                    myError = db.LastError();
                    return;
                }
                ret = db.Changes;
            });
            if (ret == null) {
                error = myError;
            }
            return ret;
        }

        /// <summary>
        /// Deletes names that none of the three tree reference tables use; run it after tree
        /// deletions, since those remove the reference rows that keep names alive.
        /// </summary>
        public bool DeleteUnreferencedNames(ref FError error) {
            bool ret = false;
            FError myError = null;
            this._dbq.InDatabase((db) => {
                if (!db.ExecuteUpdate("PRAGMA foreign_keys")) {
                    myError = db.LastError();
                    return;
                }
                if (!db.ExecuteUpdate("DELETE FROM names "
                                      + " WHERE(SELECT COUNT(*) FROM tree_tree_refs WHERE name_id = names.id) = 0 "
                                      + " AND(SELECT COUNT(*) FROM tree_unpacked_blob_refs WHERE name_id = names.id) = 0 "
                                      + " AND(SELECT COUNT(*) FROM tree_packed_blob_refs WHERE name_id = names.id) = 0")) {
                    myError = db.LastError();
                    return;
                }
                ret = true;
            });
            if (!ret) {
                error = myError;
            }
            return ret;
        }

        /// <summary>
        /// This and the following lookups are forwarded to _repoDB without any added logic; only
        /// the write paths and the garbage-collection queries are implemented in this class.
        /// </summary>
        public bool IsInitialized() {
            return this._repoDB.IsInitialized();
        }
        
        public BlobLoc BlobLocForTreeWithBlobIdentifier(String theBlobIdentifier, ref FError error) {
            return _repoDB.BlobLocForTreeWithBlobIdentifier(theBlobIdentifier, ref error);
        }
        
        /// <summary>
        /// outPackFileChecksum is filled by RepoDB; this method only passes the ref through.
        /// </summary>
        public BlobLoc BlobLocForPackedBlobWithBlobIdentifier(String theBlobIdentifier, ref string outPackFileChecksum, ref FError error) {
            return this._repoDB.BlobLocForPackedBlobWithBlobIdentifier(theBlobIdentifier, ref outPackFileChecksum, ref error);
        }
        
        public BlobLoc BlobLocForUnpackedBlobWithBlobIdentifier(String theBlobIdentifier, ref string outChecksum, ref FError error) {
            return this._repoDB.BlobLocForUnpackedBlobWithBlobIdentifier(theBlobIdentifier, ref outChecksum, ref error);
        }
        
        public List<String> ReverseChronoSnapshotRelativePaths(ref FError error) {
            return _repoDB.ReverseChronoSnapshotRelativePaths(ref error);
        }
        
        public string RelativePathForLatestSnapshot(ref FError error) {
            return _repoDB.RelativePathForLatestSnapshot(ref error);
        }
        
        public string RelativePathForLatestCompleteSnapshot(ref FError error) {
            return _repoDB.RelativePathForLatestCompleteSnapshot(ref error);
        }
        
        public UInt64? TotalStoredBytes(ref FError error) {
            return _repoDB.TotalStoredBytes(ref error);
        }

        #endregion
                
        /// <summary>
        /// SuppressFinalize stops the finalizer from running later, since Dispose(true) has already
        /// released everything.
        /// </summary>
        public void Dispose() {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        
        /// <summary>
        /// With disposing true it disposes the queue and the RepoDB under a lock on this instance.
        /// The _disposed flag makes any later call a no-op. With disposing false, on the finalizer
        /// path, it does nothing but the KeepAlive.
        /// </summary>
        protected virtual void Dispose(Boolean disposing) {
            if (disposing) {
                lock (this) {
                    if (this._disposed) {
                        return;
                    }
                    if (this._dbq != null) {
                        this._dbq.Dispose();
                        this._dbq = null;
                    }
                    if (this._repoDB != null) {
                        this._repoDB.Dispose();
                        this._repoDB = null;
                    }
                    this._disposed = true;
                }
            }
            // Keeps this object reachable until the method ends, so it cannot be finalized while
            // Dispose is still running.
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Private so that every instance goes through New, which runs Init before returning.
        /// </summary>
        private MutableRepoDB() {
        }
        
        /// <summary>
        /// Error domain for failures made in this class: code -2 marks a lookup that found nothing,
        /// and -1 marks other failures.
        /// </summary>
        private string GetErrorDomain() {
            return "MutableRepoDBErrorDomain";
        }

        /// <summary>
        /// Records the plan UUID and database path before InitializeDB, because DoInitializeDB and
        /// the load steps build storage paths and the database location from them. Returns null
        /// when initialization fails.
        /// </summary>
        private MutableRepoDB Init(StorageLocationFS theSLFS, String thePlanUUID, List<String> theAdditionalUnpackedBlobDirs, Repo theRepo, BufferSet theBufferSet, ref HashSet<string> outMissingFiles, ref HashSet<string> outIncompleteSnapshotRelativePaths, ref FError error) {
            this._planUUID = thePlanUUID;
            this._dbPath = RepoDB.DBPathForPlanUUID(thePlanUUID);
            if (!this.InitializeDB(theRepo, thePlanUUID, theAdditionalUnpackedBlobDirs, theSLFS, theBufferSet, ref outMissingFiles, ref outIncompleteSnapshotRelativePaths, ref error)) {
                return null;
            }
            return this;
        }
        
        /// <summary>
        /// Runs DoInitializeDB under the process-wide lock. If it fails, it disposes whatever was
        /// opened, deletes the plan's repo database with RepoDB.DeleteRepoDB, and runs
        /// DoInitializeDB once more against a fresh file. If deletion fails it returns false with
        /// the deletion error; if the second attempt fails, that attempt's error is reported.
        /// </summary>
        private bool InitializeDB(Repo theRepo, String thePlanUUID, List<String> theAdditionalUnpackedBlobDirs, StorageLocationFS theStorageLocationFS, BufferSet theBufferSet, ref HashSet<string> outMissingFiles, ref HashSet<string> outIncompleteSnapshotRelativePaths, ref FError error) {
            FError myError = null;

            lock (_staticLockObject) {
                log.Info("repo database initialization started: " + _dbPath);
                bool ret = this.DoInitializeDB(theRepo, thePlanUUID, theAdditionalUnpackedBlobDirs, theStorageLocationFS, theBufferSet, ref outMissingFiles, ref outIncompleteSnapshotRelativePaths, ref myError);
                // The first failure's error is not reported; it is replaced by the result of the
                // retry.
                if (!ret) {
                    if (_dbq != null) {
                        _dbq.Dispose();
                    }

                    if (_repoDB != null) {
                        _repoDB.Dispose();
                    }

                    if (!RepoDB.DeleteRepoDB(_planUUID, ref error)) {
                        return false;
                    }

                    // The retry starts from schema version 0 against a deleted database, so every
                    // migration step and storage listing runs again; the fields are reassigned
                    // inside DoInitializeDB.
                    ret = this.DoInitializeDB(theRepo, thePlanUUID, theAdditionalUnpackedBlobDirs, theStorageLocationFS, theBufferSet, ref outMissingFiles, ref outIncompleteSnapshotRelativePaths, ref myError);
                }
                if (ret) {
                    log.Info("repo database initialization succeeded: " + _dbPath);
                }
                else {
                    error = myError;
                    // Ensures a failed initialization never returns with a null error, for example
                    // when the steps return false without setting one.
                    if (error == null) {
                        error = new FError(this.GetErrorDomain(), -1, "unknown repo db initialization error");
                    }
                    log.Info("repo database initialization error: " + _dbPath + ": " + error.Description);
                }

                return ret;
            }
        }

        /// <summary>
        /// Opens the queue and RepoDB, then brings the schema up one version at a time. Each block
        /// runs only when the current version equals its number, and it bumps the version before
        /// the next check. So a new database at 0 passes through every block in order, while one
        /// left at, say, 3 resumes at snapshot loading. Any step failure returns false with the
        /// version left at the last completed step.
        /// </summary>
        private bool DoInitializeDB(Repo theRepo, String thePlanUUID, List<String> theAdditionalUnpackedBlobDirs, StorageLocationFS theStorageLocationFS, BufferSet theBufferSet, ref HashSet<string> outMissingFiles, ref HashSet<string> outIncompleteSnapshotRelativePaths, ref FError error) {
            // The database file's parent directory must exist before the queue opens the file at
            // _dbPath.
            if (!FileManager.SharedFileManager.EnsureParentPathExistsForPath(_dbPath, ref error)) {
                return false;
            }
            _dbq = ArqDatabaseQueue.NewArqDatabaseQueue(_dbPath, ref error);
            if (_dbq == null) {
                return false;
            }
            _repoDB = RepoDB.New(thePlanUUID, ref error);
            if (_repoDB == null) {
                return false;
            }
            // Read through RepoDB rather than the queue; null means the read failed, and error has
            // already been set by RepoDB.
            Int32? schemaVersion = _repoDB.GetSchemaVersion(ref error);
            if (schemaVersion == null) {
                return false;
            }
            if (schemaVersion.Value == 0) {
                log.Info("initializing repo database");
                FError myError = null;
                bool ret = false;
                _dbq.InDatabase((db) => {
                    using (ArqResultSet resultSet = db.ExecuteQuery("PRAGMA journal_mode=WAL")) {
                        if (resultSet == null) {
                            myError = db.LastError();
                            return;
                        }
                        resultSet.Next();
                        log.Debug("journal_mode for " + _dbPath + ": " + resultSet.GetStringForColumnIndex(0));
                    }
                    // Creates every table and index used by this class. IF NOT EXISTS keeps this
                    // safe on a partly built database, so a rerun after a crash between statements
                    // does not fail. Any single failure ends the lambda, and the version stays at
                    // 0.
                    if (!db.ExecuteUpdate("CREATE TABLE IF NOT EXISTS unpacked_blobs ("
                                               + "  id INTEGER PRIMARY KEY AUTOINCREMENT,"
                                               + "  relative_path TEXT NOT NULL UNIQUE,"
                                               + "  blob_identifier TEXT NOT NULL UNIQUE,"
                                               + "  length INTEGER NOT NULL,"
                                               + "  stretch_encryption_key INTEGER NOT NULL,"
                                               + "  compression_type INTEGER NOT NULL,"
                                               + "  checksum TEXT)")) {
                        myError = db.LastError();
                        return;
                    }
                    if (!db.ExecuteUpdate("CREATE INDEX IF NOT EXISTS unpacked_blobs_blob_identifier ON unpacked_blobs (blob_identifier)")) {
                        myError = db.LastError();
                        return;
                    }
                    if (!db.ExecuteUpdate("CREATE TABLE IF NOT EXISTS pack_files ("
                                          + " id INTEGER PRIMARY KEY AUTOINCREMENT,"
                                          + " relative_path TEXT NOT NULL UNIQUE,"
                                          + " committed INTEGER NOT NULL,"
                                          + " checksum TEXT)")) {
                        myError = db.LastError();
                        return;
                    }
                    if (!db.ExecuteUpdate("CREATE INDEX IF NOT EXISTS pack_files_relative_path "
                                          + " ON pack_files (relative_path)")) {
                        myError = db.LastError();
                        return;
                    }
                    // packed_blobs has no UNIQUE column; identity for lookup is the identifier,
                    // offset, length, encryption flag and compression together, as
                    // BlobDbIdForBlobLoc matches them.
                    if (!db.ExecuteUpdate("CREATE TABLE IF NOT EXISTS packed_blobs ("
                                          + " id INTEGER PRIMARY KEY AUTOINCREMENT,"
                                          + " blob_identifier TEXT NOT NULL,"
                                          + " pack_file_id INTEGER NOT NULL,"
                                          + " offset INTEGER NOT NULL,"
                                          + " length INTEGER NOT NULL,"
                                          + " stretch_encryption_key INTEGER NOT NULL,"
                                          + " compression_type INTEGER NOT NULL,"
                                          + " FOREIGN KEY (pack_file_id) REFERENCES pack_files(id))")) {
                        myError = db.LastError();
                        return;
                    }
                    if (!db.ExecuteUpdate("CREATE INDEX IF NOT EXISTS packed_blobs_blob_identifier ON packed_blobs (blob_identifier)")) {
                        myError = db.LastError();
                        return;
                    }
                    if (!db.ExecuteUpdate("CREATE INDEX IF NOT EXISTS packed_blobs_pack_file_id "
                                          + " ON packed_blobs (pack_file_id)")) {
                        myError = db.LastError();
                        return;
                    }
                    if (!db.ExecuteUpdate("CREATE TABLE IF NOT EXISTS trees ("
                                          + " id INTEGER PRIMARY KEY AUTOINCREMENT,"
                                          + " pack_file_id INTEGER NOT NULL,"
                                          + " blob_identifier TEXT NOT NULL, "
                                          + " offset INTEGER NOT NULL, "
                                          + " length INTEGER NOT NULL, "
                                          + " FOREIGN KEY (pack_file_id) REFERENCES pack_files(id))")) {
                        myError = db.LastError();
                        return;
                    }
                    if (!db.ExecuteUpdate("CREATE INDEX IF NOT EXISTS trees_pack_file_id "
                                          + " ON trees (pack_file_id)")) {
                        myError = db.LastError();
                        return;
                    }
                    if (!db.ExecuteUpdate("CREATE INDEX IF NOT EXISTS trees_blob_identifier "
                                          + " ON trees (blob_identifier)")) {
                        myError = db.LastError();
                        return;
                    }
                    if (!db.ExecuteUpdate("CREATE TABLE IF NOT EXISTS snapshot_files ("
                                          + " id INTEGER PRIMARY KEY AUTOINCREMENT,"
                                          + " relative_path TEXT NOT NULL UNIQUE, "
                                          + " checksum TEXT)")) {
                        myError = db.LastError();
                        return;
                    }
                    if (!db.ExecuteUpdate("CREATE TABLE IF NOT EXISTS snapshots ("
                                          + " id INTEGER PRIMARY KEY AUTOINCREMENT,"
                                          + " name TEXT NOT NULL, "
                                          + " snapshot_file_id INTEGER NOT NULL,"
                                          + " date_created DATETIME NOT NULL,"
                                          + " is_complete INTEGER NOT NULL,"
                                          + " FOREIGN KEY (snapshot_file_id) REFERENCES snapshot_files(id))")) {
                        myError = db.LastError();
                        return;
                    }
                    // Keyed on snapshot, disk identifier and tree together, so one snapshot can
                    // point at one root tree per disk; WITHOUT ROWID stores the rows in
                    // primary-key order.
                    if (!db.ExecuteUpdate("CREATE TABLE IF NOT EXISTS snapshot_tree_refs ("
                                          + " snapshot_id INTEGER REFERENCES snapshots(id), "
                                          + " disk_identifier TEXT NOT NULL,"
                                          + " tree_id INTEGER references trees(id),"
                                          + " PRIMARY KEY (snapshot_id, disk_identifier, tree_id)) "
                                          + " WITHOUT ROWID")) {
                        myError = db.LastError();
                        return;
                    }
                    if (!db.ExecuteUpdate("CREATE TABLE IF NOT EXISTS names("
                                          + "id INTEGER PRIMARY KEY AUTOINCREMENT,"
                                          + "name TEXT NOT NULL UNIQUE)")) {
                        myError = db.LastError();
                        return;
                    }
                    if (!db.ExecuteUpdate("CREATE INDEX IF NOT EXISTS names_name ON names (name)")) {
                        myError = db.LastError();
                        return;
                    }
                    // Each row links a parent tree to a child tree under a names row; garbage
                    // collection counts these rows to decide whether a tree or name is still in
                    // use.
                    if (!db.ExecuteUpdate("CREATE TABLE IF NOT EXISTS tree_tree_refs ("
                                          + " referring_tree_id INTEGER REFERENCES trees(id), "
                                          + " name_id INTEGER REFERENCES names(id), "
                                          + " referred_to_tree_id INTEGER REFERENCES trees(id), "
                                          + " PRIMARY KEY (referring_tree_id, name_id, referred_to_tree_id)) "
                                          + " WITHOUT ROWID")) {
                        myError = db.LastError();
                        return;
                    }
                    if (!db.ExecuteUpdate("CREATE INDEX IF NOT EXISTS ttr_referring_tree_id ON tree_tree_refs (referring_tree_id)")) {
                        myError = db.LastError();
                        return;
                    }
                    if (!db.ExecuteUpdate("CREATE INDEX IF NOT EXISTS ttr_referred_to_tree_id ON tree_tree_refs (referred_to_tree_id)")) {
                        myError = db.LastError();
                        return;
                    }
                    // blob_index keeps the order of a file's data blobs, so the same blob can
                    // appear twice under one name at different indexes without breaking the
                    // primary key.
                    if (!db.ExecuteUpdate("CREATE TABLE IF NOT EXISTS tree_unpacked_blob_refs ("
                                          + "referring_tree_id INTEGER REFERENCES trees(id), "
                                          + "name_id INTEGER REFERENCES names(id), "
                                          + "blob_index INTEGER,"
                                          + "referred_to_unpacked_blob_id INTEGER REFERENCES unpacked_blobs(id), "
                                          + "PRIMARY KEY (referring_tree_id, name_id, blob_index, referred_to_unpacked_blob_id)) "
                                          + "WITHOUT ROWID")) {
                        myError = db.LastError();
                        return;
                    }
                    if (!db.ExecuteUpdate("CREATE TABLE IF NOT EXISTS tree_packed_blob_refs ("
                                          + "referring_tree_id INTEGER REFERENCES trees(id), "
                                          + "name_id INTEGER REFERENCES names(id), "
                                          + "blob_index INTEGER,"
                                          + "referred_to_packed_blob_id INTEGER REFERENCES packed_blobs(id), "
                                          + "PRIMARY KEY (referring_tree_id, name_id, blob_index, referred_to_packed_blob_id)) "
                                          + "WITHOUT ROWID")) {
                        myError = db.LastError();
                        return;
                    }
                    if (!db.ExecuteUpdate("CREATE INDEX IF NOT EXISTS tubr_referred_to_blob_id "
                                          + " ON tree_unpacked_blob_refs (referred_to_unpacked_blob_id)")) {
                        myError = db.LastError();
                        return;
                    }
                    if (!db.ExecuteUpdate("CREATE INDEX IF NOT EXISTS tpbr_referred_to_blob_id "
                                          + " ON tree_packed_blob_refs (referred_to_packed_blob_id)")) {
                        myError = db.LastError();
                        return;
                    }
                    if (!db.ExecuteUpdate("CREATE INDEX IF NOT EXISTS str_tree_id ON snapshot_tree_refs(tree_id)")) {
                        myError = db.LastError();
                        return;
                    }
                    if (!db.ExecuteUpdate("CREATE INDEX IF NOT EXISTS snapshot_files_relative_path ON snapshot_files(relative_path)")) {
                        myError = db.LastError();
                        return;
                    }
                    if (!db.ExecuteUpdate("CREATE INDEX IF NOT EXISTS str_snapshot_id ON snapshot_tree_refs(snapshot_id)")) {
                        myError = db.LastError();
                        return;
                    }
                    if (!db.ExecuteUpdate("CREATE INDEX IF NOT EXISTS str_tree_id ON snapshot_tree_refs(tree_id)")) {
                        myError = db.LastError();
                        return;
                    }
                    ret = true;
                });
                if (!ret) {
                    error = myError;
                    return false;
                }
                // The version is written only after every CREATE has succeeded; a failure leaves
                // it at 0 so the whole block runs again next time.
                schemaVersion = this.IncrementSchemaVersion(schemaVersion.Value, ref error);
                if (schemaVersion == null) {
                    return false;
                }
            }
            // Step 1 indexes unpacked blobs found by listing storage; it runs before the tree
            // load, because DoInsertTree needs unpacked blob rows to exist when it resolves a
            // tree's references.
            if (schemaVersion.Value == 1) {
                if (!this.LoadUnpackedBlobs(theStorageLocationFS, theAdditionalUnpackedBlobDirs, theRepo, ref error)) {
                    return false;
                }
                schemaVersion = this.IncrementSchemaVersion(schemaVersion.Value, ref error);
                if (schemaVersion == null) {
                    return false;
                }
            }

            // Tree packs are listed before blob packs. Both must be in pack_files before step 3,
            // since DoInsertTree and LoadPackedBlobLoc find pack file ids by relative path.
            if (schemaVersion.Value == 2) {
                if (!this.LoadTreePackFiles(theStorageLocationFS, theRepo, ref error)) {
                    return false;
                }
                if (!this.LoadBlobPackFiles(theStorageLocationFS, theRepo, ref error)) {
                    return false;
                }
                schemaVersion = this.IncrementSchemaVersion(schemaVersion.Value, ref error);
                if (schemaVersion == null) {
                    return false;
                }
            }
            // Step 3 loads every snapshot and the trees it reaches. Snapshots that fail are
            // reported in the out sets, not as an error, so the step still completes and the
            // version advances.
            if (schemaVersion.Value == 3) {
                if (!this.LoadSnapshotsAndTrees(theStorageLocationFS, theRepo, theBufferSet, ref outMissingFiles, ref outIncompleteSnapshotRelativePaths, ref error)) {
                    return false;
                }
                schemaVersion = this.IncrementSchemaVersion(schemaVersion.Value, ref error);
                if (schemaVersion == null) {
                    return false;
                }
            }
            // Adds the packed_blobs identifier index for databases created before it was part of
            // the step-0 script; IF NOT EXISTS makes it a no-op otherwise.
            if (schemaVersion.Value == 4) {
                bool ret = false;
                FError myError = null;
                _dbq.InDatabase((db) => {
                    if (!db.ExecuteUpdate("CREATE INDEX IF NOT EXISTS packed_blobs_blob_identifier ON packed_blobs(blob_identifier)")) {
                        myError = db.LastError();
                        return;
                    }
                    ret = true;
                });
                if (!ret) {
                    error = myError;
                    return false;
                }
                schemaVersion = this.IncrementSchemaVersion(schemaVersion.Value, ref error);
                if (schemaVersion == null) {
                    return false;
                }
            }
            // Same catch-up for the unpacked_blobs identifier index and the names index.
            if (schemaVersion.Value == 5) {
                bool ret = false;
                FError myError = null;
                _dbq.InDatabase((db) => {
                    if (!db.ExecuteUpdate("CREATE INDEX IF NOT EXISTS unpacked_blobs_blob_identifier ON unpacked_blobs(blob_identifier)")) {
                        myError = db.LastError();
                        return;
                    }
                    if (!db.ExecuteUpdate("CREATE INDEX IF NOT EXISTS names_name ON names(name)")) {
                        myError = db.LastError();
                        return;
                    }
                    ret = true;
                });
                if (!ret) {
                    error = myError;
                    return false;
                }
                schemaVersion = this.IncrementSchemaVersion(schemaVersion.Value, ref error);
                if (schemaVersion == null) {
                    return false;
                }
            }
            // Walks only the two objects directories again, not blobs or the additional dirs from
            // step 1. Blobs already indexed go through PutUnpackedBlob's update path, so the walk
            // refreshes their encryption flag, compression and checksum without duplicating rows.
            if (schemaVersion.Value == 6) {
                List<string> dirs = new List<string>();
                dirs.Add("/" + this._planUUID + "/objects");
                dirs.Add("/" + this._planUUID + "/objects2");
                foreach (var dir in dirs) {
                    if (!this.LoadUnpackedBlobsInDir(dir, theStorageLocationFS, "", theRepo, ref error)) {
                        return false;
                    }
                }
                schemaVersion = this.IncrementSchemaVersion(schemaVersion.Value, ref error);
                if (schemaVersion == null) {
                    return false;
                }
            }
            // Adds the checksum column to any of the three tables that lacks it; tables created by
            // the step-0 script already have it, so TableColumnExists skips the ALTER there.
            if (schemaVersion.Value == 7) {
                bool ret = false;
                FError myError = null;
                _dbq.InDatabase((db) => {
                    if (!db.TableColumnExists("unpacked_blobs", "checksum")) {
                        if (!db.ExecuteUpdate("ALTER TABLE unpacked_blobs ADD checksum TEXT")) {
                            myError = db.LastError();
                            return;
                        }
                    }
                    if (!db.TableColumnExists("pack_files", "checksum")) {
                        if (!db.ExecuteUpdate("ALTER TABLE pack_files ADD checksum TEXT")) {
                            myError = db.LastError();
                            return;
                        }
                    }
                    if (!db.TableColumnExists("snapshot_files", "checksum")) {
                        if (!db.ExecuteUpdate("ALTER TABLE snapshot_files ADD checksum TEXT")) {
                            myError = db.LastError();
                            return;
                        }
                    }
                    ret = true;
                });
                if (!ret) {
                    error = myError;
                    return false;
                }
                schemaVersion = this.IncrementSchemaVersion(schemaVersion.Value, ref error);
                if (schemaVersion == null) {
                    return false;
                }
                // The version is bumped twice, so a database at 7 ends this block at 9 and the
                // check for 8 below does not match it.
                schemaVersion = this.IncrementSchemaVersion(schemaVersion.Value, ref error);
                if (schemaVersion == null) {
                    return false;
                }
            }
            // Version 8 is refused outright; InitializeDB then deletes the database and rebuilds
            // it from version 0.
            if (schemaVersion.Value == 8) {
                error = new FError(this.GetErrorDomain(), -1, "invalid database version 8");
                return false;
            }
            // Whatever version the ladder ends on must equal RepoDB.CURRENT_REPODB_SCHEMA_VERSION;
            // a version newer than any step here also fails, and InitializeDB then rebuilds.
            if (schemaVersion.Value != RepoDB.CURRENT_REPODB_SCHEMA_VERSION) {
                error = new FError(this.GetErrorDomain(), -1, "wrong RepoDB schema version");
                return false;
            }
            
            return true;
        }
        /// <summary>
        /// Lists trees stored in uncommitted pack files that no other tree points at;
        /// snapshot_tree_refs is not consulted here. As in UnreferencedTreeBlobLocs, each BlobLoc
        /// is built as packed, encryption flag true and LZ4, because trees keeps none of those
        /// columns.
        /// </summary>
        private List<BlobLoc> UnreferencedUncommittedTreeBlobLocs(ref FError error) {
            List<BlobLoc>ret = null;
            FError myError = null;
            _dbq.InDatabase((db) => {
                using (ArqResultSet resultSet = db.ExecuteQuery("SELECT pf.relative_path, t.offset, t.length, t.blob_identifier " +
                                                                " FROM pack_files pf, trees t " +
                                                                " WHERE pf.id = t.pack_file_id " +
                                                                " AND pf.committed = 0 " +
                                                                " AND (SELECT COUNT(*) FROM tree_tree_refs WHERE referred_to_tree_id = t.id) = 0")) {
                    if (resultSet == null) {
                        myError = db.LastError();
                        return;
                    }
                    ret = new List<BlobLoc>();
                    while (resultSet.Next()) {
                        String rp = resultSet.GetStringForColumnIndex(0);
                        UInt64 offset = Convert.ToUInt64(resultSet.GetLongForColumnIndex(1));
                        UInt64 length = Convert.ToUInt64(resultSet.GetLongForColumnIndex(2));
                        String blobIdentifier = resultSet.GetStringForColumnIndex(3);
                        ret.Add(new BlobLoc(blobIdentifier, true, rp, offset, length, true, CompressionType.kCompressionTypeLZ4));
                    }
                }
            });
            if (ret == null) {
                error = myError;
            }
            return ret;
        }

        /// <summary>
        /// Deletes only packed blobs that have no tree refs and whose pack file has committed 0;
        /// blobs in committed packs stay even when unreferenced. The removed row count is logged.
        /// </summary>
        private bool DeleteUnreferencedUncommittedPackedBlobLocs(ref FError error) {
            bool ret = false;
            FError myError = null;
            _dbq.InDatabase((db) => {
                if (!db.ExecuteUpdate("PRAGMA foreign_keys")) {
                    myError = db.LastError();
                    return;
                }
                if (!db.ExecuteUpdate("DELETE FROM packed_blobs "
                                      + " WHERE (SELECT COUNT(*) FROM tree_packed_blob_refs WHERE referred_to_packed_blob_id = packed_blobs.id) = 0 "
                                      + " AND pack_file_id IN(SELECT id FROM pack_files WHERE committed = 0)")) {
                    myError = db.LastError();
                    return;
                }
                Int32 changes = db.Changes;
                log.DebugFormat("deleted {0} rows from packed_blobs", changes);
                ret = true;
            });
            if (!ret) {
                error = myError;
            }
            return ret;
        }
        /// <summary>
        /// Deletes every pack file with committed 0 and logs how many went. It runs last in
        /// DeleteUncommittedPackFiles, after the trees and blobs pointing at those packs have been
        /// removed.
        /// </summary>
        private bool DeleteUnreferencedUncommittedPackFiles(ref FError error) {
            bool ret = false;
            FError myError = null;
            _dbq.InDatabase((db) => {
                if (!db.ExecuteUpdate("PRAGMA foreign_keys")) {
                    myError = db.LastError();
                    return;
                }
                if (!db.ExecuteUpdate("DELETE FROM pack_files WHERE committed = 0")) {
                    myError = db.LastError();
                    return;
                }
                Int32 changes = db.Changes;
                log.DebugFormat("deleted {0} rows from pack_files", changes);
                ret =  true;
            });
            if (!ret) {
                error = myError;
            }
            return ret;
        }

        /// <summary>
        /// Lists the plan's blobs, objects and objects2 directories, then any extra directories,
        /// and indexes every file as an unpacked blob. theAdditionalUnpackedBlobDirs must not be
        /// null, since List.AddRange throws ArgumentNullException on null.
        /// </summary>
        private bool LoadUnpackedBlobs(StorageLocationFS theSLFS, List<string> theAdditionalUnpackedBlobDirs, OpDelegate theOD, ref FError error) {
            List<string> dirs = new List<string> { "/" + this._planUUID + "/blobs", "/" + this._planUUID + "/objects", "/" + this._planUUID + "/objects2" };
            dirs.AddRange(theAdditionalUnpackedBlobDirs);
            log.Debug("loading the list of existing unpacked blobs into database");
            foreach (var dir in dirs) {
                if (!this.LoadUnpackedBlobsInDir(dir, theSLFS, "", theOD, ref error)) {
                    return false;
                }
            }

            return true;
        }
        
        /// <summary>
        /// Walks a storage directory depth-first and puts each file as an unpacked blob. The blob
        /// identifier is the concatenation of every subdirectory name below the starting directory
        /// plus the file name. Example: theDir /P/objects holds directory ab, which holds file
        /// cdef. The recursion gets prefix "ab", and the file becomes identifier "abcdef", with its
        /// own item path, length from the listing, and the listing's checksum.
        /// </summary>
        private bool LoadUnpackedBlobsInDir(string theDir, StorageLocationFS theSLFS, string theBlobIdentifierPrefix, OpDelegate theOD, ref FError error) {
            // theOD may be null; when it is given and OpShouldContinue returns false, the walk
            // stops at once with the error it supplied.
            if (theOD != null && !theOD.OpShouldContinue(ref error)) {
                return false;
            }
            if (theOD != null) {
                theOD.OpStatusMessageDidChange(this, "Listing objects in " + theDir, 0);
            }
            Dictionary<string, Item> itemsByName = theSLFS.ItemsByName(theDir, theOD, ref error);
            if (itemsByName == null) {
                return false;
            }
            
            foreach (string name in itemsByName.Keys) {
                Item item = itemsByName[name];
                string itemPath = Strings.GetStringByAppendingPathComponent(theDir, name);
                if (item.IsDirectory) {
                    string bid = theBlobIdentifierPrefix + name;
                    if (!this.LoadUnpackedBlobsInDir(itemPath, theSLFS, bid, theOD, ref error)) {
                        return false;
                    }
                }
                else {
                    // Files found in storage are indexed as unpacked, with offset 0, encryption
                    // flag true and LZ4; PutUnpackedBlob updates the row when the identifier is
                    // already known.
                    BlobLoc blobLoc = new BlobLoc(theBlobIdentifierPrefix + name, false, itemPath, 0, item.FileSize, true, CompressionType.kCompressionTypeLZ4);
                    if (!this.PutUnpackedBlob(blobLoc, item.Checksum, ref error)) {
                        return false;
                    }
                }
            }
            return true;
        }
        
        /// <summary>
        /// Indexes tree pack files under the plan's treepacks directory as committed pack_files
        /// rows.
        /// </summary>
        private bool LoadTreePackFiles(StorageLocationFS theSLFS, OpDelegate theOD, ref FError error) {
            String thePacksDir = "/" + this._planUUID + "/treepacks";
            return this.LoadPackFilesInDir(thePacksDir, theSLFS, theOD, ref error);
        }
        
        /// <summary>
        /// Blob packs come from two directories, blobpacks and packsets, indexed in that order; the
        /// first failure stops the rest.
        /// </summary>
        private bool LoadBlobPackFiles(StorageLocationFS theSLFS, OpDelegate theOD, ref FError error) {
            List<string> dirs = new List<string>();
            dirs.Add("/" + this._planUUID + "/blobpacks");
            dirs.Add("/" + this._planUUID + "/packsets");
            foreach (var dir in dirs) {
                if (!this.LoadPackFilesInDir(dir, theSLFS, theOD, ref error)) {
                    return false;
                }
            }
            return true;
        }
        
        /// <summary>
        /// Runs the whole recursive listing inside one queue call, so every pack_files insert uses
        /// the same db. It reports the error only when the inner call returns false.
        /// </summary>
        private bool LoadPackFilesInDir(string thePacksDir, StorageLocationFS theSLFS, OpDelegate theOD, ref FError error) {
            bool? ret = false;
            FError myError = null;
            _dbq.InDatabase((db) => {
                ret = this.LoadPackFilesInDir(thePacksDir, theSLFS, theOD, db, ref myError);
            });
            if (ret == false) {
                error = myError;
            }
            return (ret == true);
        }
        
        /// <summary>
        /// Recursive worker that needs a db already handed out by the queue. Subdirectories are
        /// descended into, and each file becomes a pack_files row with committed 1 keyed by its
        /// full path. OpShouldContinue is checked before each entry, so a stop takes effect between
        /// files.
        /// </summary>
        private bool LoadPackFilesInDir(string thePacksDir, StorageLocationFS theSLFS, OpDelegate theOD, ArqDatabase db, ref FError error) {
            if (theOD != null) {
                theOD.OpStatusMessageDidChange(this, "Listing objects in " + thePacksDir, 0);
            }
            var itemsByName = theSLFS.ItemsByName(thePacksDir, theOD, ref error);
            if (itemsByName == null) {
                return false;
            }
            
            foreach (string name in itemsByName.Keys) {
                if (theOD != null && !theOD.OpShouldContinue(ref error)) {
                    return false;
                }
                Item item = itemsByName[name];
                string packPath = Strings.GetStringByAppendingPathComponent(thePacksDir, name);
                if (item.IsDirectory) {
                    if (!this.LoadPackFilesInDir(packPath, theSLFS, theOD, db, ref error)) {
                        return false;
                    }
                }
                else {
                    // relative_path is UNIQUE in pack_files, so a path already in the table makes
                    // this insert return null and the walk stop with that error.
                    if (this.InsertPackFile(packPath, true, db, ref error) == null) {
                        return false;
                    }
                }
            }
            
            return true;
        }

        /// <summary>
        /// Snapshots sit two levels below the plan's snapshots directory. Both levels are sorted by
        /// name, so snapshots load in a fixed order. A snapshot that fails to load is logged and
        /// recorded rather than ending the step, so the method returns true unless a directory
        /// listing fails. Both out sets are always replaced with new sets here.
        /// </summary>
        private bool LoadSnapshotsAndTrees(StorageLocationFS theSLFS, Repo theRepo, BufferSet theBufferSet, ref HashSet<string> outMissingFiles, ref HashSet<string> outIncompleteSnapshotRelativePaths, ref FError error) {
            outMissingFiles = new HashSet<String>();
            outIncompleteSnapshotRelativePaths = new HashSet<String>();
            string thePrefix = "/" + this._planUUID + "/snapshots";
            var itemsByName = theSLFS.ItemsByName(thePrefix, theRepo, ref error);
            if (itemsByName == null) {
                return false;
            }
            List<String> names = new List<String>();
            names.AddRange(itemsByName.Keys);
            names.Sort();
            
            foreach (String name in names) {
                String zpath = Strings.GetStringByAppendingPathComponent(thePrefix, name);
                Dictionary<String, Item> childItemsByName = theSLFS.ItemsByName(zpath, theRepo, ref error);
                if (childItemsByName == null) {
                    return false;
                }
                List<String> childNames = new List<String>();
                childNames.AddRange(childItemsByName.Keys);
                childNames.Sort();
                foreach (String childName in childNames) {
                    Item item = childItemsByName[childName];
                    String snapshotRelativePath = Strings.GetStringByAppendingPathComponent(zpath, childName);
                    FError myError = null;
                    // A fresh error per snapshot, so one failure cannot leak into the next; a
                    // failed snapshot is still listed as incomplete even if the failure was not a
                    // missing file.
                    if (!this.LoadSnapshot(snapshotRelativePath, item.Checksum, theRepo, theBufferSet, ref myError)) {
                        log.Error("error loading snapshot " + snapshotRelativePath + ": " + myError.Description);
                        outIncompleteSnapshotRelativePaths.Add(snapshotRelativePath);
                        // A missing file is known only when the error's UserInfo holds a "path"
                        // value; otherwise just the snapshot path is recorded.
                        string missingFile = myError.UserInfo.GetString("path");
                        if (missingFile != null) {
                            outMissingFiles.Add(missingFile);
                        }
                    }
                }
            }

            return true;
        }
        
        /// <summary>
        /// Loads one snapshot into the index, reusing an existing snapshot_files row or inserting
        /// one with the checksum. If a snapshots row already points at that file, nothing more
        /// happens, so a rerun after an interrupted step 3 skips snapshots already done. Otherwise
        /// the snapshot is read from the repo, its root trees are loaded, and then it is inserted.
        /// </summary>
        private bool LoadSnapshot(String theRelativePath, string theChecksum, Repo theRepo, BufferSet theBufferSet, ref FError error) {
            FError myError = null;
            long? snapshotFileDbId = this.SnapshotFileDbIdForRelativePath(theRelativePath, ref myError);
            if (snapshotFileDbId == null) {
                if (myError.Code != -2) {
                    error = myError;
                    return false;
                }
                snapshotFileDbId = this.InsertSnapshotFileWithRelativePath(theRelativePath, theChecksum, ref error);
                if (snapshotFileDbId == null) {
                    return false;
                }
            }

            long? snapshotDbId = this.SnapshotDbIdForSnapshotFileDbId(snapshotFileDbId.Value, ref myError);
            if (snapshotDbId == null) {
                if (myError.Code != -2) {
                    error = myError;
                    return false;
                }
                // If the repo cannot read the snapshot, the snapshot_files row inserted above
                // stays with no snapshots row; UnreferencedSnapshotFiles will list it.
                Snapshot snapshot = theRepo.SnapshotWithRelativePath(theRelativePath, ref error);
                if (snapshot == null) {
                    log.Debug("failed to read snapshot " + theRelativePath + ": " + error);
                    return false;
                }
                // Root trees must be in the trees table before InsertSnapshot, because it resolves
                // each volume's root tree id and fails when one is missing.
                foreach (SnapshotVolume snapshotVolume in snapshot.SnapshotVolumesByDiskIdentifier.Values) {
                    BlobLoc treeBlobLoc = snapshotVolume.Node.TreeBlobLoc;
                    if (!this.LoadTreeWithBlobLoc(treeBlobLoc, theRepo, theBufferSet, ref error)) {
                        return false;
                    }
                }
                if (this.InsertSnapshot(snapshot, snapshotFileDbId.Value, ref error) == null) {
                    return false;
                }
            }
            
            return true;
        }

        /// <summary>
        /// Indexes a tree and everything below it. A tree whose identifier is already in the table
        /// is skipped along with its whole subtree. Otherwise it is read from the repo, every child
        /// node is loaded first, and the tree is inserted last, so that DoInsertTree finds the ids
        /// of its child trees and packed blobs.
        /// </summary>
        private bool LoadTreeWithBlobLoc(BlobLoc theTreeBlobLoc, Repo theRepo, BufferSet theBufferSet, ref FError error) {
            FError myError = null;
            long? treeDbId = this.TreeDbIdForBlobIdentifier(theTreeBlobLoc.BlobIdentifier, ref myError);
            if (treeDbId == null) {
                if (myError.Code != -2) {
                    error = myError;
                    return false;
                }
                
                Tree tree = theRepo.TreeWithBlobLoc(theTreeBlobLoc, theBufferSet, ref error);
                if (tree == null) {
                    return false;
                }
                foreach (String childNodeName in tree.ChildNodeNames) {
                    Node childNode = tree.ChildNodeWithName(childNodeName);
                    if (!this.LoadNode(childNode, theRepo, theBufferSet, ref error)) {
                        return false;
                    }
                }
                
                // The pack file id is passed as null, so DoInsertTree finds it from the tree
                // BlobLoc's relative path; that pack file must already be in pack_files from the
                // step-2 listing.
                treeDbId = this.DoInsertTree(tree, theTreeBlobLoc, null, ref error);
                if (treeDbId == null) {
                    return false;
                }
            }
            
            return true;
        }
        
        /// <summary>
        /// Loads what one node refers to. Packed ACL, extended-attribute and data blobs are
        /// inserted, and a child tree is loaded recursively. Unpacked blobs are not inserted here;
        /// DoInsertTree later looks them up and fails if step 1 did not index them.
        /// OpShouldContinue is checked once per node, so stopping takes effect during deep walks
        /// too.
        /// </summary>
        private bool LoadNode(Node theNode, Repo theRepo, BufferSet theBufferSet, ref FError error)
        {
            if (!theRepo.OpShouldContinue(ref error)) {
                return false;
            }
            if (theNode.AclBlobLoc != null && theNode.AclBlobLoc.IsPacked && !this.LoadPackedBlobLoc(theNode.AclBlobLoc, ref error)) {
                return false;
            }
            foreach (BlobLoc blobLoc in theNode.XAttrsBlobLocs) {
                if (blobLoc.IsPacked && !this.LoadPackedBlobLoc(blobLoc, ref error)) {
                    return false;
                }
            }
            // A tree node's data blobs are not loaded; only a file node's DataBlobLocs are,
            // matching the refs DoInsertTree writes.
            if (theNode.IsTree) {
                if (!this.LoadTreeWithBlobLoc(theNode.TreeBlobLoc, theRepo, theBufferSet, ref error)) {
                    return false;
                }
            }
            else {
                foreach (BlobLoc blobLoc in theNode.DataBlobLocs) {
                    if (blobLoc.IsPacked && !this.LoadPackedBlobLoc(blobLoc, ref error)) {
                        return false;
                    }
                }
            }
            return true;
        }
        
        /// <summary>
        /// Adds a packed blob only when no matching row exists. Its pack file must already be in
        /// pack_files: if the lookup by relative path finds nothing, the -2 error is returned and
        /// nothing is inserted, unlike InsertExistingPackedBlobLoc, which creates the pack file
        /// row.
        /// </summary>
        private bool LoadPackedBlobLoc(BlobLoc theBlobLoc, ref FError error) {
            FError myError = null;
            long? dbId = this.BlobDbIdForBlobLoc(theBlobLoc, ref myError);
            if (dbId == null) {
                if (myError.Code != -2) {
                    error = myError;
                    return false;
                }
                bool ret = false;
                myError = null;
                this._dbq.InDatabase((db) => {
                    Int64? packFileDbId = this.SelectPackFileIdWithRelativePath(theBlobLoc.RelativePath, db, ref myError);
                    if (packFileDbId == null) {
                        return;
                    }
                    dbId = this.InsertPackedBlobLoc(theBlobLoc, packFileDbId.Value, db, ref myError);
                    if (dbId == null) {
                        return;
                    }
                    ret = true;
                });
                if (!ret) {
                    error = myError;
                    return false;
                }
            }
            return true;
        }
        
        /// <summary>
        /// Looks up the snapshot_files id for a path. No matching row returns null with a -2 error,
        /// which PutSnapshot and LoadSnapshot treat as "insert one"; a failed query returns the
        /// database error.
        /// </summary>
        private Int64? SnapshotFileDbIdForRelativePath(String theRelativePath, ref FError error) {
            Int64? snapshotFileDbId = null;
            FError myError = null;
            _dbq.InDatabase((db) => {
                using (ArqResultSet resultSet = db.ExecuteQuery("SELECT id FROM snapshot_files WHERE relative_path = ?", new List<Object>() { theRelativePath })) {
                    if (resultSet == null) {
                        myError = db.LastError();
                        return;
                    }
                    if (resultSet.Next()) {
                        snapshotFileDbId = resultSet.GetLongForColumnIndex(0);
                    }
                    else {
                        myError = new FError(this.GetErrorDomain(), -2, "snapshot file " + theRelativePath + " not found in database");
                    }
                }
            });
            if (snapshotFileDbId == null) {
                error = myError;
            }
            return snapshotFileDbId;
        }
        
        /// <summary>
        /// relative_path is UNIQUE, so inserting a path already present fails with the database
        /// error; callers run this only after the lookup reported -2.
        /// </summary>
        private Int64? InsertSnapshotFileWithRelativePath(String theRelativePath, String theChecksum, ref FError error) {
            Int64? ret = null;
            FError myError = null;
            _dbq.InDatabase((db) => {
                if (!db.ExecuteUpdate("INSERT INTO snapshot_files (relative_path, checksum) VALUES (?, ?)", new List<Object>() { theRelativePath, theChecksum })) {
                    myError = db.LastError();
                    return;
                }
                ret = db.LastInsertRowId;
            });
            if (ret == null) {
                error = myError;
            }
            return ret;
        }
        
        /// <summary>
        /// Inserts a snapshots row and one snapshot_tree_refs row per disk volume. The row id is
        /// returned, or null with error set. The creation date is stored as the value from
        /// Dates.TimeIntervalSince1970, and completeness as 1 or 0.
        /// </summary>
        private Int64? InsertSnapshot(Snapshot theSnapshot, Int64 theSnapshotFileDbId, ref FError error) {
            // Get tree dbids:
            var treeDbIdsByBlobIdentifier = new Dictionary<String, Int64>();
            // Tree ids are resolved before the transaction opens, so a missing root tree fails the
            // call before anything is written.
            foreach (String diskIdentifier in theSnapshot.SnapshotVolumesByDiskIdentifier.Keys) {
                BlobLoc nodeTreeBlobLoc = theSnapshot.SnapshotVolumesByDiskIdentifier[diskIdentifier].Node.TreeBlobLoc;
                Int64? treeDbId = this.TreeDbIdForBlobIdentifier(nodeTreeBlobLoc.BlobIdentifier, ref error);
                if (treeDbId == null) {
                    return null;
                }
                treeDbIdsByBlobIdentifier[nodeTreeBlobLoc.BlobIdentifier] = treeDbId.Value;
            }
            Int64? snapshotDbId = null;
            FError myError = null;
            _dbq.InTransaction((ArqDatabase db, ref bool rollback) => {
                if (db.ExecuteUpdate("INSERT INTO snapshots (name, snapshot_file_id, date_created, is_complete) VALUES (?, ?, ?, ?)", new List<Object>() { theSnapshot.Name, theSnapshotFileDbId, Dates.TimeIntervalSince1970(theSnapshot.CreationDateUtc), (theSnapshot.IsComplete ? 1 : 0) }) == false) {
                    rollback = true;
                    myError = db.LastError();
                    return;
                }
                snapshotDbId = db.LastInsertRowId;
                foreach (String diskIdentifier in theSnapshot.SnapshotVolumesByDiskIdentifier.Keys) {
                    String nodeTreeBlobIdentifier = theSnapshot.SnapshotVolumesByDiskIdentifier[diskIdentifier].Node.TreeBlobLoc.BlobIdentifier;
                    // The map is keyed by tree identifier, so two volumes sharing one root tree
                    // reuse one id, while each still gets its own ref row under its disk
                    // identifier.
                    Int64 treeDbId = treeDbIdsByBlobIdentifier[nodeTreeBlobIdentifier];
                    if (db.ExecuteUpdate("INSERT INTO snapshot_tree_refs (snapshot_id, disk_identifier, tree_id) VALUES (?, ?, ?)",
                                                   new List<Object>() { snapshotDbId, diskIdentifier, treeDbId }) == false) {
                        // Setting the id back to null and rolling back undoes the snapshots row as
                        // well, so a failed ref insert leaves no partial snapshot behind.
                        snapshotDbId = null;
                        rollback = true;
                        myError = db.LastError();
                        return;
                    }
                }
            });
            if (snapshotDbId == null) {
                error = myError;
            }
            return snapshotDbId;
        }

        /// <summary>
        /// Inserts a tree and its references in two phases. First, outside any transaction, it
        /// resolves or creates ids for every name and resolves ids for child trees and blobs; a
        /// child tree or blob that is not already indexed fails the whole call. Second, in one
        /// transaction, it inserts the trees row and every ref row. It returns the tree row id, or
        /// null with error set.
        /// </summary>
        private Int64? DoInsertTree(Tree theTree, BlobLoc theTreeBlobLoc, Int64? thePackFileDbId, ref FError error) {
            // Get db ids for names, tree blob locs, and data blob locs:
            FError myError = null;
            Dictionary<String, Int64> nameDbIdsByName = new Dictionary<String, Int64>();
            Dictionary<BlobLoc, Int64> blobDbIdsByBlobLoc = new Dictionary<BlobLoc, Int64>();
            Dictionary<BlobLoc, Int64> treeDbIdsByBlobLoc = new Dictionary<BlobLoc, Int64>();
            foreach (String childNodeName in theTree.ChildNodeNames) {
                Node childNode = theTree.ChildNodeWithName(childNodeName);
                // Names are cached per call, so a name used by several kinds of refs is looked up
                // only once. A name absent from the table (code -2) is inserted immediately,
                // outside the later transaction, so it stays even if the tree insert fails.
                if (!nameDbIdsByName.ContainsKey(childNodeName)) {
                    Int64? nameDbId = this.NameDbIdForName(childNodeName, ref myError);
                    if (nameDbId == null) {
                        if (myError.Code != -2) {
                            error = myError;
                            return null;
                        }

                        nameDbId = this.InsertNameDbIdForName(childNodeName, ref error);
                        if (nameDbId == null) {
                            return null;
                        }
                    }
                    nameDbIdsByName.Add(childNodeName, nameDbId.Value);
                }
                if (childNode.IsTree) {
                    if (!treeDbIdsByBlobLoc.ContainsKey(childNode.TreeBlobLoc)) {
                        Int64? childTreeDbId = this.TreeDbIdForBlobIdentifier(childNode.TreeBlobLoc.BlobIdentifier, ref error);
                        if (childTreeDbId == null) {
                            return null;
                        }
                        treeDbIdsByBlobLoc.Add(childNode.TreeBlobLoc, childTreeDbId.Value);
                    }
                }
                else {
                    // Each data BlobLoc is resolved by BlobDbIdForBlobLoc: packed blobs must match
                    // on identifier, offset, length, encryption flag and compression; unpacked
                    // blobs only on identifier.
                    for (int childNodeDatBlobLocIndex = 0; childNodeDatBlobLocIndex < childNode.DataBlobLocs.Count; childNodeDatBlobLocIndex++) {
                        BlobLoc childNodeDataBlobLoc = childNode.DataBlobLocs[childNodeDatBlobLocIndex];
                        if (!blobDbIdsByBlobLoc.ContainsKey(childNodeDataBlobLoc)) {
                            Int64? blobDbId = this.BlobDbIdForBlobLoc(childNodeDataBlobLoc, ref error);
                            if (blobDbId == null) {
                                return null;
                            }
                            blobDbIdsByBlobLoc.Add(childNodeDataBlobLoc, blobDbId.Value);
                        }
                    }
                }
                
                // An ACL is stored as a blob ref under the child's name plus
                // RepoDB.ACL_BLOB_SUFFIX, which keeps it apart from the child's data refs in the
                // same reference tables.
                if (childNode.AclBlobLoc != null) {
                    String name = childNodeName + RepoDB.ACL_BLOB_SUFFIX;
                    if (!nameDbIdsByName.ContainsKey(name)) {
                        Int64? nameDbId = this.NameDbIdForName(name, ref myError);
                        if (nameDbId == null) {
                            if (myError.Code != -2) {
                                error = myError;
                                return null;
                            }
                            nameDbId = this.InsertNameDbIdForName(name, ref myError);
                            if (nameDbId == null) {
                                error = myError;
                                return null;
                            }
                        }
                        nameDbIdsByName.Add(name, nameDbId.Value);
                    }
                    if (!blobDbIdsByBlobLoc.ContainsKey(childNode.AclBlobLoc)) {
                        Int64? aclBlobDbId = this.BlobDbIdForBlobLoc(childNode.AclBlobLoc, ref error);
                        if (aclBlobDbId == null) {
                            return null;
                        }
                        blobDbIdsByBlobLoc.Add(childNode.AclBlobLoc, aclBlobDbId.Value);
                    }
                }
                
                // Extended attributes use the child's name plus RepoDB.XATTRS_BLOB_SUFFIX; their
                // list position becomes blob_index in the transaction below.
                if (childNode.XAttrsBlobLocs.Count > 0) {
                    String name = childNodeName + RepoDB.XATTRS_BLOB_SUFFIX;
                    if (!nameDbIdsByName.ContainsKey(name)) {
                        Int64? nameDbId = this.NameDbIdForName(name, ref myError);
                        if (nameDbId == null) {
                            nameDbId = this.InsertNameDbIdForName(name, ref myError);
                            if (nameDbId == null) {
                                error = myError;
                                return null;
                            }
                        }
                        nameDbIdsByName.Add(name, nameDbId.Value);
                    }
                    for (int index = 0; index < childNode.XAttrsBlobLocs.Count; index++) {
                        BlobLoc blobLoc = childNode.XAttrsBlobLocs[index];
                        if (blobDbIdsByBlobLoc.ContainsKey(blobLoc)) {
                            continue;
                        }
                        Int64? blobDbId = this.BlobDbIdForBlobLoc(blobLoc, ref error);
                        if (blobDbId == null) {
                            return null;
                        }
                        blobDbIdsByBlobLoc.Add(blobLoc, blobDbId.Value);
                    }
                }
            }
            
            // Insert into database:
            Int64? treeDbId = null;
            // All inserts share one transaction; each failure sets rollback, so a tree row never
            // stays without its full set of refs.
            _dbq.InTransaction((ArqDatabase db, ref bool rollback) => {
                // trees:
                Int64? packFileDbId = thePackFileDbId;
                // The tree's own pack file id, when not given, is looked up by relative path
                // inside the transaction; not found rolls back with the -2 error.
                if (packFileDbId == null) {
                    packFileDbId = this.SelectPackFileIdWithRelativePath(theTreeBlobLoc.RelativePath, db, ref myError);
                    if (packFileDbId == null) {
                        rollback = true;
                        return;
                    }
                }
                var args = new List<Object>() { packFileDbId.Value, theTreeBlobLoc.BlobIdentifier, theTreeBlobLoc.Offset, theTreeBlobLoc.Length };
                if (!db.ExecuteUpdate("INSERT INTO trees(pack_file_id, blob_identifier, offset, length) VALUES (?, ?, ?, ?)", args)) {
                    myError = db.LastError();
                    // On a constraint violation the existing tree with the same identifier,
                    // offset, length and pack file is returned instead, and no ref rows are
                    // inserted, since that row's refs were written when it was first added. When
                    // no such row is found, it rolls back and the constraint error is reported.
                    if (myError.IsErrorWithDomainAndCode(ArqDatabase.GetErrorDomain(), SQLiteConstants.SQLITE_CONSTRAINT)) {
                        using (ArqResultSet resultSet = db.ExecuteQuery("SELECT id FROM trees WHERE blob_identifier = ? AND offset = ? AND length = ? AND pack_file_id = ?", new List<Object>() { theTreeBlobLoc.BlobIdentifier, theTreeBlobLoc.Offset, theTreeBlobLoc.Length, packFileDbId.Value })) {
                            if (resultSet == null) {
                                myError = db.LastError();
                                log.Debug("select tree id error: " + myError.Description);
                                rollback = true;
                                return;
                            }
                            if (resultSet.Next()) {
                                treeDbId = resultSet.GetLongForColumnIndex(0);
                            }
                            if (treeDbId == null) {
                                rollback = true;
                                log.Debug("insert into trees error: " + myError.Description);
                            }
                        }
                    }
                    else {
                        rollback = true;
                        log.Debug("insert into trees error: " + myError.Description);
                        return;
                    }
                }
                else {
                    // Every lookup below must hit, because phase one filled the maps for each
                    // child name, suffix name, blob and child tree; a missing key would throw
                    // KeyNotFoundException.
                    treeDbId = db.LastInsertRowId;
                    foreach (String childNodeName in theTree.ChildNodeNames) {
                        Node childNode = theTree.ChildNodeWithName(childNodeName);
                        if (childNode.AclBlobLoc != null) {
                            String nodeName = childNodeName + RepoDB.ACL_BLOB_SUFFIX;
                            Int64 nameDbId = nameDbIdsByName[nodeName];
                            Int64 blobDbId = blobDbIdsByBlobLoc[childNode.AclBlobLoc];
                            String query = null;
                            // The BlobLoc's packed flag picks the reference table: packed refs
                            // point into packed_blobs and unpacked refs into unpacked_blobs.
                            if (childNode.AclBlobLoc.IsPacked) {
                                query = "INSERT INTO tree_packed_blob_refs (referring_tree_id, name_id, blob_index, referred_to_packed_blob_id) VALUES (?, ?, ?, ?)";
                            }
                            else {
                                query = "INSERT INTO tree_unpacked_blob_refs (referring_tree_id, name_id, blob_index, referred_to_unpacked_blob_id) VALUES (?, ?, ?, ?)";
                            }
                            // An ACL is a single blob, so its blob_index is always 0.
                            if (!db.ExecuteUpdate(query, new List<Object>() { treeDbId, nameDbId, 0, blobDbId })) {
                                treeDbId = null;
                                rollback = true;
                                myError = db.LastError();
                                log.Debug(query + " error: " + myError.Description);
                                return;
                            }
                        }
                        if (childNode.XAttrsBlobLocs.Count > 0) {
                            String nodeName = childNodeName + RepoDB.XATTRS_BLOB_SUFFIX;
                            Int64 nameDbId = nameDbIdsByName[nodeName];
                            for (int index = 0; index < childNode.XAttrsBlobLocs.Count; index++) {
                                BlobLoc blobLoc = childNode.XAttrsBlobLocs[index];
                                Int64 blobDbId = blobDbIdsByBlobLoc[blobLoc];
                                String query = null;
                                if (blobLoc.IsPacked) {
                                    query = "INSERT INTO tree_packed_blob_refs (referring_tree_id, name_id, blob_index, referred_to_packed_blob_id) VALUES (?, ?, ?, ?)";
                                }
                                else {
                                    query = "INSERT INTO tree_unpacked_blob_refs (referring_tree_id, name_id, blob_index, referred_to_unpacked_blob_id) VALUES (?, ?, ?, ?)";
                                }
                                // index is the attribute blob's position in XAttrsBlobLocs; the
                                // first goes in with blob_index 0, the second with 1, and so on.
                                if (!db.ExecuteUpdate(query, new List<Object>() { treeDbId, nameDbId, index, blobDbId })) {
                                    treeDbId = null;
                                    rollback = true;
                                    myError = db.LastError();
                                    log.Debug(query + " error: " + myError.Description);
                                    return;
                                }
                            }
                        }
                        Int64 childNodeNameDbId = nameDbIdsByName[childNodeName];
                        if (childNode.IsTree) {
                            Int64 childTreeDbId = treeDbIdsByBlobLoc[childNode.TreeBlobLoc];
                            // A child tree gets one tree_tree_refs row under its name;
                            // DeleteUncommittedPackFiles and the unreferenced-tree queries count
                            // these rows.
                            if (!db.ExecuteUpdate("INSERT INTO tree_tree_refs(referring_tree_id, name_id, referred_to_tree_id) VALUES (?, ?, ?)", new List<Object>() { treeDbId, childNodeNameDbId, childTreeDbId })) {
                                treeDbId = null;
                                rollback = true;
                                myError = db.LastError();
                                log.Debug("insert into tree_tree_refs error: " + myError.Description);
                                return;
                            }
                        }
                        else {
                            for (int blobIndex = 0; blobIndex < childNode.DataBlobLocs.Count; blobIndex++) {
                                BlobLoc dataBlobLoc = childNode.DataBlobLocs[blobIndex];
                                Int64 blobDbId = blobDbIdsByBlobLoc[dataBlobLoc];
                                String query = null;
                                if (dataBlobLoc.IsPacked) {
                                    query = "INSERT INTO tree_packed_blob_refs (referring_tree_id, name_id, blob_index, referred_to_packed_blob_id) VALUES (?, ?, ?, ?)";
                                }
                                else {
                                    query = "INSERT INTO tree_unpacked_blob_refs (referring_tree_id, name_id, blob_index, referred_to_unpacked_blob_id) VALUES (?, ?, ?, ?)";
                                }
                                // blobIndex keeps the order of a file's data chunks. A file with
                                // three data blobs gets rows with indexes 0, 1 and 2, each in the
                                // table that matches that blob's packed flag.
                                if (!db.ExecuteUpdate(query, new List<Object>() { treeDbId, childNodeNameDbId, blobIndex, blobDbId })) {
                                    treeDbId = null;
                                    rollback = true;
                                    myError = db.LastError();
                                    log.Debug(query + " error: " + myError.Description);
                                    return;
                                }
                            }
                        }
                    }
                }
            });
            
            if (treeDbId == null) {
                log.Error("failed to insert tree: " + myError.Description);
                error = myError;
            }
            return treeDbId;
        }
        
        /// <summary>
        /// Refuses a packed BlobLoc with a -1 error. On a constraint violation it returns the id of
        /// the row that already has this blob identifier. If the violation came from a different
        /// row sharing the relative_path, the select finds nothing and the constraint error is
        /// returned.
        /// </summary>
        private Int64? InsertUnpackedBlobLoc(BlobLoc theBlobLoc, String theChecksum, ref FError error) {
            if (theBlobLoc.IsPacked) {
                error = new FError(this.GetErrorDomain(), -1, "can't inserted packed blobloc as unpacked blobloc");
                return null;
            }

            FError myError = null;
            Int64? blobDbId = null;
            string stmt = "INSERT INTO unpacked_blobs (relative_path, blob_identifier, length, stretch_encryption_key, compression_type, checksum) VALUES (?, ?, ?, ?, ?, ?)";
            List<Object> args = new List<Object>() { theBlobLoc.RelativePath, theBlobLoc.BlobIdentifier, theBlobLoc.Length, Convert.ToInt32(theBlobLoc.StretchEncryptionKey), Convert.ToInt32(theBlobLoc.CompressionType), theChecksum };
            _dbq.InDatabase((db) => {
                if (!db.ExecuteUpdate(stmt, args)) {
                    myError = db.LastError();
                    // Only a constraint violation leads to the fallback select; any other failure
                    // ends the lambda with blobDbId null and the database error kept.
                    if (myError.IsErrorWithDomainAndCode(ArqDatabase.GetErrorDomain(), SQLiteConstants.SQLITE_CONSTRAINT)) {
                        using (ArqResultSet resultSet = db.ExecuteQuery("SELECT id FROM unpacked_blobs WHERE blob_identifier = ?", new List<Object>() { theBlobLoc.BlobIdentifier })) {
                            if (resultSet == null) {
                                myError = db.LastError();
                                return;
                            }
                            if (resultSet.Next()) {
                                blobDbId = resultSet.GetLongForColumnIndex(0);
                            }
                        }
                    }
                    else {
                        return;
                    }
                }
                else {
                    blobDbId = db.LastInsertRowId;
                }
            });
            if (blobDbId == null) {
                error = myError;
            }
            return blobDbId;
        }
        
        /// <summary>
        /// Takes a db so that it can run inside a queue call the caller already holds, as
        /// InsertExistingPackedBlobLoc, LoadPackedBlobLoc and the public InsertPackedBlobLoc do. It
        /// refuses an unpacked BlobLoc.
        /// </summary>
        private Int64? InsertPackedBlobLoc(BlobLoc theBlobLoc, Int64 thePackFileDbId, ArqDatabase db, ref FError error) {
            if (!theBlobLoc.IsPacked) {
                error = new FError(this.GetErrorDomain(), -1, "can't inserted unpacked blobloc as packed blobloc");
                return null;
            }
            Int64? rowId = null;
            String query = "INSERT INTO packed_blobs (pack_file_id, blob_identifier, offset, length, stretch_encryption_key, compression_type) VALUES (?, ?, ?, ?, ?, ?)";
            if (!db.ExecuteUpdate(query, new List<Object>() { thePackFileDbId, theBlobLoc.BlobIdentifier, theBlobLoc.Offset, theBlobLoc.Length, Convert.ToInt32(theBlobLoc.StretchEncryptionKey), Convert.ToInt32(theBlobLoc.CompressionType) })) {
                FError myError = db.LastError();
                if (myError.IsErrorWithDomainAndCode(ArqDatabase.GetErrorDomain(), SQLiteConstants.SQLITE_CONSTRAINT)) {
                    // The fallback matches every stored attribute except pack_file_id, so an
                    // existing row for the same blob in another pack file can be returned.
                    String q2 = "SELECT id FROM packed_blobs WHERE blob_identifier = ? AND offset = ? AND length = ? AND stretch_encryption_key = ? AND compression_type = ?";
                    using (ArqResultSet resultSet = db.ExecuteQuery(q2, new List<Object>() { theBlobLoc.BlobIdentifier, theBlobLoc.Offset, theBlobLoc.Length, Convert.ToInt32(theBlobLoc.StretchEncryptionKey), Convert.ToInt32(theBlobLoc.CompressionType) })) {
                        if (resultSet == null) {
                            error = db.LastError();
                            return null;
                        }
                        if (resultSet.Next()) {
                            rowId = resultSet.GetLongForColumnIndex(0);
                        }
                    }
                    if (rowId == null) {
                        log.Debug(query + " error: " + myError.Description);
                        error = myError;
                        return null;
                    }
                }
                else {
                    log.Debug(query + " error: " + myError.Description);
                    error = myError;
                    return null;
                }
            }
            else {
                rowId = db.LastInsertRowId;
            }
            return rowId;
        }
        
        /// <summary>
        /// Inserts a pack_files row with committed as 1 or 0 and returns the new row id; any
        /// failure, including a duplicate relative_path, returns null with the database error.
        /// </summary>
        private Int64? InsertPackFile(string theRelativePath, bool theCommitted, ArqDatabase db, ref FError error) {
            List<Object> args = new List<Object>() { theRelativePath, theCommitted ? 1 : 0 };
            if (!db.ExecuteUpdate("INSERT INTO pack_files (relative_path, committed) VALUES (?, ?)", args)) {
                error = db.LastError();
                if (error != null) {
                    error.IsErrorWithDomainAndCode(ArqDatabase.GetErrorDomain(), SQLiteConstants.SQLITE_CONSTRAINT);
                }
                return null;
            }
            return db.LastInsertRowId;
        }
        
        /// <summary>
        /// Must be called with a db obtained inside a queue call. A missing row yields null with
        /// code -2; a failed query yields the database error.
        /// </summary>
        private Int64? SelectPackFileIdWithRelativePath(string theRelativePath, ArqDatabase db, ref FError error) {
            using (ArqResultSet resultSet = db.ExecuteQuery("SELECT id FROM pack_files WHERE relative_path = ?", new List<Object>() { theRelativePath })) {
                if (resultSet == null) {
                    error = db.LastError();
                    return null;
                }
                Int64? ret = null;
                if (resultSet.Next()) {
                    ret = resultSet.GetLongForColumnIndex(0);
                }
                else {
                    error = new FError(this.GetErrorDomain(), -2, "pack file not found in database: " + theRelativePath);
                }
                return ret;
            }
        }
        
        /// <summary>
        /// Returns the first snapshots row for the file id; no row gives -2, which LoadSnapshot
        /// takes as "not loaded yet".
        /// </summary>
        private Int64? SnapshotDbIdForSnapshotFileDbId(Int64 theSnapshotFileDbId, ref FError error) {
            Int64? snapshotDbId = null;
            FError myError = null;
            _dbq.InDatabase((db) => {
                using (ArqResultSet resultSet = db.ExecuteQuery("SELECT id FROM snapshots WHERE snapshot_file_id = ?", new List<Object>() { theSnapshotFileDbId })) {
                    if (resultSet == null) {
                        myError = db.LastError();
                        return;
                    }
                    if (resultSet.Next()) {
                        snapshotDbId = resultSet.GetLongForColumnIndex(0);
                    }
                    else {
                        myError = new FError(this.GetErrorDomain(), -2, "snapshot not found in database for snapshot file id " + theSnapshotFileDbId);
                    }
                }
            });
            if (snapshotDbId == null) {
                error = myError;
            }
            return snapshotDbId;
        }
        
        /// <summary>
        /// Joins trees with pack_files and sorts by pack file id descending, so when one identifier
        /// is stored in several pack files, the row in the most recently inserted pack file
        /// (largest AUTOINCREMENT id) is returned.
        /// </summary>
        private Int64? TreeDbIdForBlobIdentifier(String theBlobIdentifier, ref FError error) {
            Int64? treeDbId = null;
            FError myError = null;
            _dbq.InDatabase((db) => {
                using (ArqResultSet resultSet = db.ExecuteQuery("SELECT t.id FROM trees t, pack_files pf WHERE t.blob_identifier = ? AND t.pack_file_id = pf.id ORDER BY pf.id DESC", new List<Object>() { theBlobIdentifier })) {
                    if (resultSet == null) {
                        myError = db.LastError();
                        return;
                    }
                    if (resultSet.Next()) {
                        treeDbId = resultSet.GetLongForColumnIndex(0);
                    }
                    else {
                        myError = new FError(GetErrorDomain(), -2, "tree not found in database: " + theBlobIdentifier);
                    }
                }
            });
            if (treeDbId == null) {
                error = myError;
            }
            return treeDbId;
        }
        
        /// <summary>
        /// Writes theSchemaVersion + 1 to every row of index_schema, since the UPDATE has no WHERE
        /// clause, and returns the new value; it returns null with error set if the write fails.
        /// Example: passing 3 stores and returns 4.
        /// </summary>
        private Int32? IncrementSchemaVersion(Int32 theSchemaVersion, ref FError error) {
            bool ret = false;
            FError myError = null;
            _dbq.InDatabase((db) => {
                if (!db.ExecuteUpdate("UPDATE index_schema SET version = ?", theSchemaVersion + 1)) {
                    myError = db.LastError();
                    return;
                }
                log.DebugFormat("updated repo db schema version to {0}", theSchemaVersion + 1);
                ret = true;
            });
            if (!ret) {
                error = myError;
                return null;
            }
            return theSchemaVersion + 1;
        }
        
        /// <summary>
        /// Chooses the lookup by the packed flag. A packed blob must match identifier, offset,
        /// length, encryption flag and compression, preferring the highest pack file id when
        /// several match. An unpacked blob is found by identifier alone. Not found gives -2.
        /// </summary>
        private Int64? BlobDbIdForBlobLoc(BlobLoc theBlobLoc, ref FError error) {
            Int64? blobDbId = null;
            FError myError = null;
            String stmt = null;
            List<Object> args = new List<object>();
            if (theBlobLoc.IsPacked) {
                stmt = "SELECT pb.id FROM packed_blobs pb, pack_files pf WHERE pb.blob_identifier = ? AND pb.offset = ? AND pb.length = ? AND pb.stretch_encryption_key = ? AND pb.compression_type = ? AND pb.pack_file_id = pf.id ORDER BY pf.id DESC";
                args.Add(theBlobLoc.BlobIdentifier);
                args.Add(theBlobLoc.Offset);
                args.Add(theBlobLoc.Length);
                args.Add(Convert.ToInt32(theBlobLoc.StretchEncryptionKey));
                args.Add(Convert.ToInt32(theBlobLoc.CompressionType));
            }
            else {
                stmt = "SELECT id FROM unpacked_blobs WHERE blob_identifier = ?";
                args.Add(theBlobLoc.BlobIdentifier);
            }

            _dbq.InDatabase((db) => {
                using (ArqResultSet resultSet = db.ExecuteQuery(stmt, args)) {
                    if (resultSet == null) {
                        myError = db.LastError();
                        return;
                    }
                    if (resultSet.Next()) {
                        blobDbId = resultSet.GetLongForColumnIndex(0);
                    }
                    else {
                        myError = new FError(GetErrorDomain(), -2, "blob " + theBlobLoc.BlobIdentifier + " not found in database");
                    }
                }
            });
            if (blobDbId == null) {
                error = myError;
            }
            return blobDbId;
        }
        
        /// <summary>
        /// Exact lookup in names; no row gives -2, which DoInsertTree answers by inserting the
        /// name.
        /// </summary>
        private Int64? NameDbIdForName(string theName, ref FError error) {
            FError myError = null;
            Int64? nameDbId = null;
            _dbq.InDatabase((db) => {
                using (ArqResultSet resultSet = db.ExecuteQuery("SELECT id FROM names WHERE name = ?", new List<Object>() { theName })) {
                    if (resultSet == null) {
                        myError = db.LastError();
                        return;
                    }
                    if (resultSet.Next()) {
                        nameDbId = resultSet.GetLongForColumnIndex(0);
                    }
                    else {
                        myError = new FError(GetErrorDomain(), -2, "name not found in database: " + theName);
                    }
                }
            });
            if (nameDbId == null) {
                error = myError;
            }
            return nameDbId;
        }
        
        /// <summary>
        /// Returns the new row id, or on a UNIQUE constraint violation the id of the row that
        /// already holds the name; any other failure returns null with the database error.
        /// </summary>
        private Int64? InsertNameDbIdForName(string theName, ref FError error) {
            FError myError = null;
            Int64? nameDbId = null;
            _dbq.InDatabase((db) => {
                if (!db.ExecuteUpdate("INSERT INTO names (name) VALUES (?)", new List<Object>() { theName })) {
                    myError = db.LastError();
                    if (myError.IsErrorWithDomainAndCode(ArqDatabase.GetErrorDomain(), SQLiteConstants.SQLITE_CONSTRAINT)) {
                        // Must have been inserted between our SELECT and our INSERT.
                        using (ArqResultSet resultSet = db.ExecuteQuery("SELECT id FROM names WHERE name = ?" , new List<Object>() { theName })) {
                            if (resultSet == null) {
                                myError = db.LastError();
                                return;
                            }
                            if (resultSet.Next()) {
                                nameDbId = resultSet.GetLongForColumnIndex(0);
                            }
                        }
                    }
                    else {
                        return;
                    }
                }
                else {
                    nameDbId = db.LastInsertRowId;
                }
            });
            if (nameDbId == null) {
                error = myError;
            }
            return nameDbId;
        }
    }
}
