/*
 * Keeps a SQLite index, one file per storage location id and backup plan UUID, of a backup set's
 * pack files, packed and unpacked blobs, trees, backup records, child names and the reference rows
 * that link them. New opens the file through Init, which builds or migrates the schema and
 * recreates the file once after a damage-like SQLite error. Public methods run their SQL inside
 * the shared _dbq queue, often through private overloads that take the callback's ArqDatabase, and
 * copy results and errors out of the lambda into out and ref parameters. Rows go in bottom up:
 * pack files and blobs, then trees, then backup records, because the ref lookups fail with code -2
 * when a referenced row is missing. Cleanup methods go the other way, finding trees, blobs and
 * pack files that nothing refers to.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Selrinor {
    /// <summary>
    /// Wraps one backup set database file and its ArqDatabaseQueue. Instances come only from New,
    /// because the constructor is private, and New returns null when the file can't be opened or
    /// migrated. Dispose closes the queue, after which the methods that use _dbq must not be
    /// called. Most methods report failure by returning null or false and filling the ref FError:
    /// -2 for a row not found, -1 for general database problems, and -50 for failures while
    /// assembling tree rows or unpacked blob rows.
    /// </summary>
    public class BackupSetDB : IDisposable {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Appended to a child's name to form the names row under which its ACL blob is referenced,
        /// so a file called "notes.txt" gets an ACL entry named "notes.txt/acl". SearchFor filters
        /// these names out with the literal pattern '%/acl', so the value here and that pattern
        /// have to be changed together. The field is static but not readonly, so any code can
        /// reassign it.
        /// </summary>
        public static string ACL_BLOB_SUFFIX = "/acl";
        /// <summary>
        /// Suffix for the names row that holds a child's extended-attribute blob refs, for example
        /// "notes.txt/xattrs", with one ref row per xattrs blob keyed by blob_index. Like
        /// ACL_BLOB_SUFFIX, it is matched by a literal '%/xattrs' pattern in SearchFor.
        /// </summary>
        public static string XATTRS_BLOB_SUFFIX = "/xattrs";

        /// <summary>
        /// Kept alongside _backupSetUUID so that CreateSqliteDBWithStorageLocationProviderType can
        /// delete and recreate the files of a schema version 1 database without being passed the
        /// ids again.
        /// </summary>
        private long _storageLocationDbId;
        private string _backupSetUUID;
        /// <summary>
        /// Full path of the database file, built by DBPathForStorageLocationIdAndBackupPlanUUID in
        /// Init. GetSchemaVersion tests whether this file exists to decide whether the database is
        /// new, and the checkpoint and vacuum log messages name it.
        /// </summary>
        private string _dbPath;
        /// <summary>
        /// Queue that serializes access to the SQLite connection; reads and writes go through its
        /// InDatabase or InTransaction callbacks. It is null before
        /// CreateSqliteDBWithStorageLocationProviderType opens it, while Init deletes a damaged
        /// file, and after Dispose. Methods that use it don't check for null.
        /// </summary>
        private ArqDatabaseQueue _dbq;

        /// <summary>
        /// True only on an instance whose database file Init deleted and recreated after a
        /// damage-like open error. The same fact survives restarts through the marker file written
        /// next to the database, which RecreatedAfterOpenErrorMarkerExists reports and
        /// DeleteForStorageLocationIdAndBackupPlanUUID removes.
        /// </summary>
        public bool RecreatedAfterOpenError { get; private set; }

        /// <summary>
        /// Removes the database file and its -shm, -wal and -journal companions for one storage
        /// location and plan, then removes the recreated-after-error marker. Files that don't exist
        /// are skipped, so deleting an absent database returns true. The first removal that fails
        /// stops the method with false and its error, leaving the later files and the marker in
        /// place. Callers close any open queue on the file first, as Init and
        /// CreateSqliteDBWithStorageLocationProviderType do.
        /// </summary>
        public static bool DeleteForStorageLocationIdAndBackupPlanUUID(long theSLDbId, string thePlanUUID, ref FError error) {
            string dbpath = DBPathForStorageLocationIdAndBackupPlanUUID(theSLDbId, thePlanUUID);
            if (FileManager.SharedFileManager.ItemExistsAtPath(dbpath)) {
                if (!FileManager.SharedFileManager.RemoveItemAtPath(dbpath, ref error)) {
                    return false;
                }
            }
            // In WAL mode the shared-memory and write-ahead log files sit beside the database.
            // They are removed with the main file so that nothing from the old database is left
            // next to a new one created at the same path.
            string shmPath = dbpath + "-shm";
            if (FileManager.SharedFileManager.ItemExistsAtPath(shmPath)) {
                if (!FileManager.SharedFileManager.RemoveItemAtPath(shmPath, ref error)) {
                    return false;
                }
            }
            string walPath = dbpath + "-wal";
            if (FileManager.SharedFileManager.ItemExistsAtPath(walPath)) {
                if (!FileManager.SharedFileManager.RemoveItemAtPath(walPath, ref error)) {
                    return false;
                }
            }
            string journalPath = dbpath + "-journal";
            if (FileManager.SharedFileManager.ItemExistsAtPath(journalPath)) {
                // Delete -journal because we're not running in journaling mode and we might have killed the process during a transaction.
                if (!FileManager.SharedFileManager.RemoveItemAtPath(journalPath, ref error)) {
                    return false;
                }
            }
            // The marker is cleared only after all four files are gone. Init calls this method to
            // delete a damaged database and writes the marker afterwards, so the new marker is not
            // removed by this line.
            RemoveRecreatedAfterOpenErrorMarker(theSLDbId, thePlanUUID);
            return true;
        }

        /// <summary>
        /// Allocates an instance and runs Init on it. The result is either a fully opened and
        /// migrated database, or null with error set. theBackupPlanUUID becomes the backup set UUID
        /// used in the file path.
        /// </summary>
        public static BackupSetDB New(long theSLDbId, string theBackupPlanUUID, string theStorageLocationProviderType, ref FError error) {
            return new BackupSetDB().Init(theSLDbId, theBackupPlanUUID, theStorageLocationProviderType, ref error);
        }
        /// <summary>
        /// Domain for errors created in this class. It differs from ArqDatabase.GetErrorDomain(),
        /// so ShouldRecreateAfterOpenError never takes an error made here as a reason to delete the
        /// file.
        /// </summary>
        public string GetErrorDomain() {
            return "BackupSetDBErrorDomain";
        }

        /// <summary>
        /// Private so that instances are made only through New. Dispose(false) skips the disposing
        /// branch and only calls GC.KeepAlive, so this call releases nothing.
        /// </summary>
        private BackupSetDB() {
            Dispose(false);
        }
        /// <summary>
        /// Opens or creates the file, migrates it, and then decides what to do with a failure. An
        /// error that ShouldRecreateAfterOpenError rejects (busy, locked, I/O and similar) closes
        /// the queue and returns null without touching the file. Any other SQLite error, such as a
        /// corrupt file, closes the queue, deletes the files, sets RecreatedAfterOpenError, writes
        /// the marker and tries once more. A second failure returns null. Returns this on success.
        /// </summary>
        private BackupSetDB Init(long theStorageLocationDbId, string theBackupSetUUID, string theStorageLocationProviderType, ref FError error) {
            _storageLocationDbId = theStorageLocationDbId;
            _backupSetUUID = theBackupSetUUID;
            _dbPath = DBPathForStorageLocationIdAndBackupPlanUUID(theStorageLocationDbId, theBackupSetUUID);
            log.Debug("BackupSetDB init: sl=" + theStorageLocationDbId + " backupSetUUID=" + theBackupSetUUID + " path=" + _dbPath);
            FError createError = null;
            bool createResult = CreateSqliteDBWithStorageLocationProviderType(theStorageLocationProviderType, ref createError);
            if (!createResult && !ShouldRecreateAfterOpenError(createError)) {
                // The error doesn't indicate a damaged database, so don't delete it; fail instead and let the caller retry later.
                log.Error("error opening " + _dbPath + "; not recreating it: " + createError.Description);
                // Closes the queue so the connection doesn't stay open on a file this instance
                // will not use. New then drops the instance and returns null.
                if (_dbq != null) {
                    _dbq.Dispose();
                    _dbq = null;
                }
                error = createError;
                return null;
            }
            if (!createResult) {
                // The database appears to be damaged: delete it and create it again.
                log.Info("error creating " + _dbPath + "; trying again: " + createError.Description);
                // The connection has to be closed before its files are removed. _dbq is set to
                // null so nothing uses the disposed queue.
                if (_dbq != null) {
                    _dbq.Dispose();
                    _dbq = null;
                }
                // If deletion fails, error holds the file manager's error and the damaged file may
                // still be present. Init gives up rather than opening the file again.
                if (!DeleteForStorageLocationIdAndBackupPlanUUID(theStorageLocationDbId, theBackupSetUUID, ref error)) {
                    return null;
                }
                // Set as soon as the old files are gone, before the retry below.
                RecreatedAfterOpenError = true;
                string recreatedMarkerPath = RecreatedAfterOpenErrorMarkerPath(theStorageLocationDbId, theBackupSetUUID);
                FError markerError = null;
                // A failure to write the marker is only logged. The database has already been
                // deleted, so recreation continues even though a later process won't see the
                // marker.
                if (!FileManager.SharedFileManager.EnsureParentPathExistsForPath(recreatedMarkerPath, ref markerError)
                        || !FileManager.SharedFileManager.TouchFile(recreatedMarkerPath, ref markerError)) {
                    log.Error("failed to write " + recreatedMarkerPath + ": " + (markerError != null ? markerError.Description : "unknown error"));
                }
                // The second attempt runs after the files were removed. Its error, if any,
                // replaces the first one in createError.
                createResult = CreateSqliteDBWithStorageLocationProviderType(theStorageLocationProviderType, ref createError);
            }
            // Reached when the first attempt succeeded or after the retry. A failure here is
            // reported whether or not the file was recreated.
            if (!createResult) {
                error = createError;
                log.Error("error creating " + _dbPath + ": " + createError.Description);
                return null;
            }
            return this;
        }

        /// <summary>
        /// Returns one of three values: true if the initialized table has at least one row, false
        /// if it is empty, and null with error set if the query fails. Only the presence of a row
        /// matters, not its value.
        /// </summary>
        public bool? IsInitialized(ref FError error) {
            bool? ret = null;
            FError myError = null;
            _dbq.InDatabase((ArqDatabase db) => {
                using (ArqResultSet rs = db.ExecuteQuery("SELECT * FROM initialized")) {
                    if (rs == null) {
                        myError = db.LastError();
                        return;
                    }
                    // rs.Next() is true when there is a first row, which is all the check needs.
                    ret = rs.Next();
                }
            });
            if (ret == null) {
                error = myError;
            }
            return ret;
        }
        /// <summary>
        /// Adds a row with value 1 to the initialized table. Calling it again adds another row
        /// rather than failing, and IsInitialized still reads that as true.
        /// </summary>
        public bool SetInitialized(ref FError error) {
            FError myError = null;
            bool ret = false;
            _dbq.InDatabase((ArqDatabase db) => {
                if (!db.ExecuteUpdate("INSERT INTO initialized (value) VALUES (?)", 1)) {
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
        /// Delete tree BlobLocs that aren't referenced by a backup record or other referring trees.
        /// Deleting these unreferenced trees will allow the packed data blobs therein be deleted.
        /// </summary>
        /// <param name="error"></param>
        /// <returns></returns>
        public bool DeleteUncommittedTreeBlobLocs(ref FError error) {
            // Each pass selects trees stored in uncommitted pack files that no tree_tree_refs row
            // points to, then deletes them. Deleting a tree also deletes the refs it makes to its
            // children, so those children become eligible on the next pass; the loop ends when a
            // pass finds nothing. Example: uncommitted tree A holds tree B. Pass 1 finds only A
            // and deletes it along with its ref to B. Pass 2 finds and deletes B. Pass 3 finds
            // nothing and breaks.
            while (true) {
                // A fresh list is made each pass. The callback sets it to null to signal a query
                // error, which is how a failure is told apart from an empty pass.
                List<BlobLoc> blobLocs = new List<BlobLoc>();
                FError myError = null;
                _dbq.InDatabase((ArqDatabase db) => {
                    // Only tree-to-tree references keep a tree here; references from
                    // backup_record_tree_refs are not part of the test. The COUNT subquery is 0
                    // exactly when no tree names this one as a child.
                    using (ArqResultSet rs = db.ExecuteQuery("SELECT pfrd.path, pf.filename, t.offset, t.length, t.blob_identifier, pf.is_large_pack "
                                                                + " FROM pack_files pf, relative_dirs pfrd, trees t "
                                                                + " WHERE pf.id = t.pack_file_id "
                                                                + " AND pf.relative_dir_id = pfrd.id "
                                                                + " AND pf.committed = 0 "
                                                                + " AND (SELECT COUNT(*) FROM tree_tree_refs WHERE referred_to_tree_id = t.id) = 0")) {
                        if (rs == null) {
                            blobLocs = null;
                            myError = db.LastError();
                            log.Debug("select unreferenced trees error: " + myError.Description);
                            if (myError == null) {
                                myError = new FError(GetErrorDomain(), -1, "database error (missing error information)");
                            }
                            return;
                        }
                        while (rs.Next()) {
                            string path = rs.GetStringForColumnIndex(0);
                            string filename = rs.GetStringForColumnIndex(1);
                            string relativePath = Strings.GetStringByAppendingPathComponent(path, filename);
                            long offset = rs.GetLongForColumnIndex(2);
                            long length = rs.GetLongForColumnIndex(3);
                            string blobIdentifier = rs.GetStringForColumnIndex(4);
                            bool isLargePack = rs.GetIntForColumnIndex(5) != 0;
                            // Trees are built here as packed, with stretch encryption and LZ4.
                            // DeleteTreeWithBlobLoc finds the row by identifier, offset, length
                            // and pack file path only, so those two flags don't affect which row
                            // is deleted.
                            BlobLoc blobLoc = new BlobLoc(blobIdentifier, true, isLargePack, relativePath, (ulong)offset, (ulong)length, true, CompressionType.kCompressionTypeLZ4);
                            blobLocs.Add(blobLoc);
                        }
                    }
                });
                if (blobLocs == null) {
                    error = myError;
                    return false;
                }
                // An empty pass means that every remaining uncommitted tree is held by another
                // tree, or that none remain.
                if (blobLocs.Count == 0) {
                    break;
                }
                // Deletions run after the read callback returns, each in its own transaction. A
                // failure part way through leaves the trees already deleted removed.
                foreach (BlobLoc blobLoc in blobLocs) {
                    if (!DeleteTreeWithBlobLoc(blobLoc, ref error)) {
                        return false;
                    }
                }
            }
            // With the trees gone, packed blobs in uncommitted pack files that no tree refers to
            // are removed, and then every uncommitted pack_files row. Blobs go first because
            // packed_blobs rows point at pack_files rows.
            if (!DeleteUnreferencedUncommittedPackedBlobLocs(ref error)) {
                return false;
            }
            if (!DeleteUnreferencedUncommittedPackFiles(ref error)) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Finds the valid packed blob with this identifier whose pack file has this storage class,
        /// preferring the pack file with the highest id. Returns its BlobLoc and fills the out
        /// values from the same row. When nothing matches, it returns null with a -2 error and the
        /// out values keep their defaults of 0, false and null.
        /// </summary>
        public BlobLoc BlobLocForNewestValidPackedBlobWithBlobIdentifier(string theBlobIdentifier, string theStorageClass, out long outPackedBlobDbId, out bool outPackFileIsCommitted, out DateTime? outLockedUntilUtc, ref FError error) {
            BlobLoc ret = null;
            FError myError = null;
            outPackedBlobDbId = 0;
            outPackFileIsCommitted = false;
            outLockedUntilUtc = null;
            long packedBlobDbId = 0;
            bool packFileIsCommitted = false;
            DateTime? lockedUntilUtc = null;
            // ORDER BY pf.id DESC LIMIT 1 picks the most recently inserted pack file when the same
            // blob identifier has been packed more than once.
            string stmt = "SELECT pfrd.path, pf.filename, pb.offset, pb.length, pb.stretch_encryption_key, pb.compression_type, pb.id, pf.committed, pf.locked_until, pf.is_large_pack "
                            + "FROM pack_files pf, relative_dirs pfrd, packed_blobs pb "
                            + "WHERE pb.valid = 1 AND pf.id = pb.pack_file_id AND pf.relative_dir_id = pfrd.id "
                            + "AND pb.blob_identifier = ? AND pf.storage_class = ? "
                            + "ORDER BY pf.id DESC LIMIT 1";
            _dbq.InDatabase((ArqDatabase db) => {
                List<object> parms = new List<object>() { theBlobIdentifier, theStorageClass };
                using (ArqResultSet rs = db.ExecuteQuery(stmt, parms)) {
                    if (rs == null) {
                        myError = db.LastError();
                        return;
                    }
                    if (rs.Next()) {
                        string pfRelDirPath = rs.GetStringForColumnIndex(0);
                        string pfRelPath = rs.GetStringForColumnIndex(1);
                        string relativePath = Strings.GetStringByAppendingPathComponent(pfRelDirPath, pfRelPath);
                        long offset = rs.GetLongForColumnIndex(2);
                        long length = rs.GetLongForColumnIndex(3);
                        // stretch_encryption_key and compression_type are stored as integers.
                        // Nonzero means the key is stretched, and the compression number is cast
                        // back to the CompressionType enum whose int value the inserts wrote.
                        bool stretchEncryptionKey = rs.GetIntForColumnIndex(4) != 0;
                        CompressionType compressionType = (CompressionType)rs.GetIntForColumnIndex(5);
                        string stretchEncryptionKeySetString = rs.GetStringForColumnIndex(4);
                        string compressionTypeString = rs.GetStringForColumnIndex(5);
                        packedBlobDbId = rs.GetLongForColumnIndex(6);
                        // committed and locked_until let callers see whether the containing pack
                        // file has been committed and whether it is still under a lock.
                        packFileIsCommitted = rs.GetIntForColumnIndex(7) != 0;
                        lockedUntilUtc = rs.GetDateForColumnIndex(8);
                        bool isLargePack = rs.GetIntForColumnIndex(9) != 0;
                        ret = new BlobLoc(theBlobIdentifier, true, isLargePack, relativePath, (ulong)offset, (ulong)length, stretchEncryptionKey, compressionType);
                    }
                    else {
                        myError = new FError(GetErrorDomain(), -2, "packed blob " + theBlobIdentifier + " not found in database");
                    }
                }
            });
            if (ret == null) {
                error = myError;
            }
            // The outs are copied from locals because C# lambdas can't assign out parameters. They
            // are assigned on failure too, carrying the defaults.
            outPackedBlobDbId = packedBlobDbId;
            outPackFileIsCommitted = packFileIsCommitted;
            outLockedUntilUtc = lockedUntilUtc;
            return ret;
        }

        /// <summary>
        /// Returns the BlobLoc of the valid tree with this identifier in the highest-numbered pack
        /// file, or null with a -2 error. There is no storage class filter. The BlobLoc is built
        /// with the packed, stretched-key and LZ4 flags set, the same shape that
        /// DeleteUncommittedTreeBlobLocs and UnreferencedTreeBlobLocs produce.
        /// </summary>
        public BlobLoc BlobLocForNewestValidTreeWithBlobIdentifier(string theBlobIdentifier, ref FError error) {
            BlobLoc ret = null;
            FError myError = null;
            string stmt = "SELECT pfrd.path, pf.filename, t.offset, t.length, pf.is_large_pack "
                            + "FROM pack_files pf, relative_dirs pfrd, trees t "
                            + "WHERE pf.id = t.pack_file_id AND pf.relative_dir_id = pfrd.id AND t.blob_identifier = ? AND t.valid = 1 "
                            + "ORDER BY pf.id DESC LIMIT 1";
            _dbq.InDatabase((ArqDatabase db) => {
                List<object> parms = new List<object>() { theBlobIdentifier };
                using (ArqResultSet rs = db.ExecuteQuery(stmt, parms)) {
                    if (rs == null) {
                        myError = db.LastError();
                        return;
                    }
                    if (rs.Next()) {
                        string pfRelDirPath = rs.GetStringForColumnIndex(0);
                        string pfRelPath = rs.GetStringForColumnIndex(1);
                        string relativePath = Strings.GetStringByAppendingPathComponent(pfRelDirPath, pfRelPath);
                        long offset = rs.GetLongForColumnIndex(2);
                        long length = rs.GetLongForColumnIndex(3);
                        bool isLargePack = rs.GetIntForColumnIndex(4) != 0;
                        ret = new BlobLoc(theBlobIdentifier, true, isLargePack, relativePath, (ulong)offset, (ulong)length, true, CompressionType.kCompressionTypeLZ4);
                    }
                    else {
                        myError = new FError(GetErrorDomain(), -2, "tree " + theBlobIdentifier + " not found in database");
                    }
                }
            });
            if (ret == null) {
                error = myError;
            }
            return ret;
        }

        /// <summary>
        /// Public entry that runs the private overload inside the queue and converts the unsigned
        /// length to long for storage. The row is inserted as valid, with NULL
        /// stretch_encryption_key and compression_type. On a path conflict, the existing row's id
        /// is returned and that row is left unchanged.
        /// </summary>
        public long? InsertValidUnpackedBlobWithBlobIdentifier(string theBlobIdentifier, string theRelativePath, string theStorageClass, ulong theLength, string theChecksum, ref FError error) {
            long? ret = null;
            FError myError = null;
            _dbq.InDatabase((ArqDatabase db) => {
                ret = InsertValidUnpackedBlobWithBlobIdentifier(theBlobIdentifier, theRelativePath, theStorageClass, (long)theLength, theChecksum, db, ref myError);
            });
            if (ret == null) {
                error = myError;
            }
            return ret;
        }

        /// <summary>
        /// Counts unpacked blobs missing either stretch_encryption_key or compression_type, and
        /// sums their lengths. The total is written to outTotalSize only on success; on failure
        /// outTotalSize stays 0 and the result is null.
        /// </summary>
        public long? CountOfUnpackedBlobsWithNullColumnsWithTotalSize(out long outTotalSize, ref FError error) {
            long? ret = null;
            outTotalSize = 0;
            long totalSize = 0;
            FError myError = null;
            _dbq.InDatabase((ArqDatabase db) => {
                using (ArqResultSet rs = db.ExecuteQuery("SELECT COUNT(*), SUM(length) FROM unpacked_blobs WHERE stretch_encryption_key IS NULL OR compression_type IS NULL")) {
                    if (rs == null) {
                        myError = db.LastError();
                        return;
                    }
                    // COUNT and SUM over a table without GROUP BY produce exactly one row, so the
                    // result of Next isn't checked.
                    rs.Next();
                    ret = rs.GetLongForColumnIndex(0);
                    totalSize = rs.GetLongForColumnIndex(1);
                }
            });
            if (ret == null) {
                error = myError;
                return null;
            }
            outTotalSize = totalSize;
            return ret;
        }

        /// <summary>
        /// Calls theHandler with the path of every unpacked blob missing stretch_encryption_key or
        /// compression_type, sorted by directory and then filename. The handler runs inside the
        /// InDatabase callback, before the result set is disposed.
        /// </summary>
        public bool SelectUnpackedBlobsWithNullColumns(Action<string> theHandler, ref FError error) {
            bool ret = false;
            FError myError = null;
            _dbq.InDatabase((ArqDatabase db) => {
                using (ArqResultSet rs = db.ExecuteQuery("SELECT rd.path, ub.filename "
                                                            + " FROM unpacked_blobs ub, relative_dirs rd "
                                                            + " WHERE ub.relative_dir_id = rd.id "
                                                            + " AND ub.id IN(SELECT id FROM unpacked_blobs WHERE stretch_encryption_key IS NULL OR compression_type IS NULL) ORDER BY rd.path, ub.filename")) {
                    if (rs == null) {
                        myError = db.LastError();
                        return;
                    }
                    while (rs.Next()) {
                        string path = rs.GetStringForColumnIndex(0);
                        string filename = rs.GetStringForColumnIndex(1);
                        // Joined with a literal slash: path "a/b" and filename "c" give "a/b/c".
                        string relativePath = path + "/" + filename;
                        theHandler(relativePath);
                    }
                    ret = true;
                }
            });
            if (!ret) {
                error = myError;
            }
            return ret;
        }
        /// <summary>
        /// Sets unknown = 1 on pack files that no packed_blobs or trees row points to.
        /// UnreferencedPackFilesWithIncludeUnknown(false) then leaves those files out. The number
        /// of marked rows is logged.
        /// </summary>
        public bool MarkUnreferencedPackFilesAsUnknown(ref FError error) {
            bool ret = false;
            FError myError = null;
            _dbq.InDatabase((ArqDatabase db) => {
                if (!db.ExecuteUpdate("UPDATE pack_files "
                                            + " SET unknown = 1 "
                                            + " WHERE (SELECT COUNT(*) FROM packed_blobs WHERE pack_file_id = pack_files.id) = 0 "
                                            + " AND (SELECT COUNT(*) FROM trees WHERE pack_file_id = pack_files.id) = 0")) {
                    myError = db.LastError();
                    return;
                }
                ret = true;
                // Changes reports the rows affected by the last statement on this connection, so
                // it is read straight after the UPDATE.
                int rows = db.Changes;
                log.Info("marked " + rows + " pack file(s) as unknown");
            });
            if (!ret) {
                error = myError;
            }
            return ret;
        }
        /// <summary>
        /// Sets unknown = 1 on every unpacked blob missing stretch_encryption_key or
        /// compression_type; references from trees or records are not consulted. The number of rows
        /// changed is logged.
        /// </summary>
        public bool MarkUnreferencedUnpackedBlobsAsUnknown(ref FError error) {
            bool ret = false;
            FError myError = null;
            _dbq.InDatabase((ArqDatabase db) => {
                if (!db.ExecuteUpdate("UPDATE unpacked_blobs SET unknown = 1 WHERE stretch_encryption_key IS NULL OR compression_type IS NULL")) {
                    myError = db.LastError();
                    return;
                }
                ret = true;
                int rows = db.Changes;
                log.Info("marked " + rows + " unpacked object(s) as unknown");
            });
            if (!ret) {
                error = myError;
            }
            return ret;
        }


        /// <summary>
        /// Runs SelectDbIdForNewestValidUnpackedBlobWithBlobIdentifier in the queue. outBlobLoc is
        /// set before the null check, so on failure it is null. On success it can still be null
        /// when the chosen row lacks the encryption or compression columns.
        /// </summary>
        public long? DbIdForNewestValidUnpackedBlobWithBlobIdentifier(string theBlobIdentifier, string theStorageClass, out BlobLoc outBlobLoc, ref FError error) {
            BlobLoc blobLoc = null;
            long? ret = null;
            FError myError = null;
            _dbq.InDatabase((ArqDatabase db) => {
                ret = SelectDbIdForNewestValidUnpackedBlobWithBlobIdentifier(theBlobIdentifier, theStorageClass, out blobLoc, db, ref myError);
            });
            outBlobLoc = blobLoc;
            if (ret == null) {
                error = myError;
                return null;
            }
            return ret;
        }

        /// <summary>
        /// Public wrapper for the lookup below. The out values are filled only when a path is
        /// found. Otherwise they stay at their defaults (0, false, None, null, 0, null) and error
        /// holds the lookup's error.
        /// </summary>
        public string RelativePathForValidUnpackedBlobWithBlobIdentifier(string theBlobIdentifier, string theStorageClass, out long outLength, out bool? outStretchEncryptionKey, out CompressionType? outCompressionType, out string outItemChecksum, out long outUnpackedBlobDbId, out DateTime? outLockedUntil, ref FError error) {
            outLength = 0;
            outStretchEncryptionKey = false;
            outCompressionType = CompressionType.kCompressionTypeNone;
            outItemChecksum = null;
            outUnpackedBlobDbId = 0;
            outLockedUntil = null;
            FError myError = null;
            string relativePath = null;
            long length = 0;
            bool? stretchEncryptionKey = null;
            CompressionType? compressionType = null;
            string itemChecksum = null;
            long unpackedBlobDbId = 0;
            DateTime? lockedUntil = null;
            _dbq.InDatabase((ArqDatabase db) => {
                relativePath = SelectRelativePathForValidUnpackedBlobWithBlobIdentifier(theBlobIdentifier, theStorageClass, out length, out stretchEncryptionKey, out compressionType, out itemChecksum, out unpackedBlobDbId, out lockedUntil, db, ref myError);
            });
            if (relativePath == null) {
                error = myError;
                return null;
            }
            outLength = length;
            outStretchEncryptionKey = stretchEncryptionKey;
            outCompressionType = compressionType;
            outItemChecksum = itemChecksum;
            outUnpackedBlobDbId = unpackedBlobDbId;
            outLockedUntil = lockedUntil;
            return relativePath;
        }
        /// <summary>
        /// Returns the relative path and attributes of a valid unpacked blob with this identifier
        /// and storage class. The query orders by ub.id ascending, so when several rows match, the
        /// one with the lowest id is returned.
        /// </summary>
        private string SelectRelativePathForValidUnpackedBlobWithBlobIdentifier(string theBlobIdentifier, string theStorageClass, out long outLength, out bool? outStretchEncryptionKey, out CompressionType? outCompressionType, out string outItemChecksum, out long outUnpackedBlobDbId, out DateTime? outLockedUntil, ArqDatabase db, ref FError error) {
            outLength = 0;
            outStretchEncryptionKey = false;
            outCompressionType = CompressionType.kCompressionTypeNone;
            outItemChecksum = null;
            outUnpackedBlobDbId = 0;
            outLockedUntil = null;
            using (ArqResultSet rs = db.ExecuteQuery("SELECT rd.path, ub.filename, ub.length, ub.stretch_encryption_key, ub.compression_type, ub.item_checksum, ub.id, ub.locked_until "
                                                  + " FROM unpacked_blobs ub, relative_dirs rd "
                                                  + " WHERE ub.valid = 1 AND ub.relative_dir_id = rd.id AND ub.blob_identifier = ? AND ub.storage_class = ? "
                                                  + " ORDER BY ub.id",
                                             new List<object>() { theBlobIdentifier, theStorageClass })) {
                if (rs == null) {
                    error = db.LastError();
                    return null;
                }
                string relativePath = null;
                if (rs.Next()) {
                    string path = rs.GetStringForColumnIndex(0);
                    string filename = rs.GetStringForColumnIndex(1);
                    relativePath = Strings.GetStringByAppendingPathComponent(path, filename);
                    outLength = rs.GetLongForColumnIndex(2);
                    // Flags are read as integers, with nonzero meaning true, matching the 1 or 0
                    // that the inserts and updates write.
                    outStretchEncryptionKey = rs.GetIntForColumnIndex(3) != 0;
                    outCompressionType = (CompressionType)rs.GetIntForColumnIndex(4);
                    outItemChecksum = rs.GetStringForColumnIndex(5);
                    outUnpackedBlobDbId = rs.GetLongForColumnIndex(6);
                    outLockedUntil = rs.GetDateForColumnIndex(7);
                }
                else {
                    // Not found is code -2, the same code the other lookups here use for missing
                    // rows.
                    error = new FError(GetErrorDomain(), -2, "unpacked blob " + theBlobIdentifier + " (" + theStorageClass + ") not found in backup set db");
                }
                return relativePath;
            }
        }

        /// <summary>
        /// Calls theHandler with the path of every pack file that no packed_blobs or trees row
        /// refers to, in whatever order SQLite returns them. The selection is the same as the one
        /// MarkUnreferencedPackFilesAsUnknown uses.
        /// </summary>
        public bool SelectPackFilesWithNullColumns(Action<string> theHandler, ref FError error) {
            bool ret = false;
            FError myError = null;
            _dbq.InDatabase((ArqDatabase db) => {
                using (ArqResultSet rs = db.ExecuteQuery("SELECT rd.path, pf.filename "
                                                            + " FROM pack_files pf, relative_dirs rd "
                                                            + " WHERE pf.relative_dir_id = rd.id "
                                                            + " AND (SELECT COUNT(*) FROM packed_blobs WHERE pack_file_id = pf.id) = 0 "
                                                            + " AND (SELECT COUNT(*) FROM trees WHERE pack_file_id = pf.id) = 0")) {
                    if (rs == null) {
                        myError = db.LastError();
                        return;
                    }
                    while (rs.Next()) {
                        string path = rs.GetStringForColumnIndex(0);
                        string filename = rs.GetStringForColumnIndex(1);
                        string relativePath = path + "/" + filename;
                        theHandler(relativePath);
                    }
                    ret = true;
                }
            });
            if (!ret) {
                error = myError;
            }
            return ret;
        }

        /// <summary>
        /// Looks up the newest valid unpacked blob at the BlobLoc's exact path. When either
        /// stretch_encryption_key or compression_type is NULL, it fills both from the BlobLoc; rows
        /// that already have both keep them. Returns the row id whether or not it was updated, or
        /// null with -2 when no valid row has that path. It takes the caller's db, so it has to run
        /// inside an InDatabase or InTransaction callback.
        /// </summary>
        public long? UpdateNewestValidUnpackedBlobWithBlobLoc(BlobLoc theBlobLoc, ArqDatabase db, ref FError error) {
            // Splits the path into directory and filename to match relative_dirs.path and
            // unpacked_blobs.filename: "x/y/z" gives "x/y" and "z".
            string path = Strings.GetStringByDeletingLastPathComponent(theBlobLoc.RelativePath);
            string filename = Strings.GetLastPathComponent(theBlobLoc.RelativePath);
            using (ArqResultSet rs = db.ExecuteQuery("SELECT ub.id, ub.stretch_encryption_key, ub.compression_type "
                                                + " FROM unpacked_blobs ub, relative_dirs rd "
                                                + " WHERE ub.relative_dir_id = rd.id AND rd.path = ? AND ub.filename = ? AND ub.valid = 1 "
                                                + " ORDER BY ub.id DESC", new List<object>() { path, filename })) {
                if (rs == null) {
                    error = db.LastError();
                    return null;
                }
                bool needsUpdate = false;
                long? id = null;
                if (rs.Next()) {
                    id = rs.GetLongForColumnIndex(0);
                    // Both columns are written together, even when only one of them was NULL.
                    needsUpdate = rs.ColumnIndexIsNull(1) || rs.ColumnIndexIsNull(2);
                }
                if (id == null) {
                    error = new FError(GetErrorDomain(), -2, "unpacked blob " + theBlobLoc.RelativePath + " not found in backup set db");
                    return null;
                }
                if (needsUpdate) {
                    // The flag is stored as 1 or 0 and the compression as the enum's int value,
                    // the same encoding the readers cast back.
                    if (!db.ExecuteUpdate("UPDATE unpacked_blobs SET stretch_encryption_key = ?, compression_type = ? WHERE id = ?", new List<object>() { theBlobLoc.StretchEncryptionKey ? 1 : 0, (int)theBlobLoc.CompressionType, id.Value })) {
                        error = db.LastError();
                        return null;
                    }
                }
                return id;
            }
        }

        /// <summary>
        /// Queue wrapper for the overload below.
        /// </summary>
        public bool UpdateUnpackedBlobWithDbId(long theDbId, bool isStretchEncryptionKey, CompressionType theCompressionType, bool theUnknown, ref FError error) {
            bool ret = false;
            FError myError = null;
            _dbq.InDatabase((ArqDatabase db) => {
                ret = UpdateUnpackedBlobWithDbId(theDbId, isStretchEncryptionKey, theCompressionType, theUnknown, db, ref myError);
            });
            if (!ret) {
                error = myError;
            }
            return ret;
        }
        /// <summary>
        /// Overwrites stretch_encryption_key, compression_type and unknown on one row, chosen by
        /// id. Fails with -1 when no row changed, which is how a missing id shows, because id is
        /// the primary key.
        /// </summary>
        public bool UpdateUnpackedBlobWithDbId(long theDbId, bool isStretchEncryptionKey, CompressionType theCompressionType, bool theUnknown, ArqDatabase db, ref FError error) {
            List<object> parms = new List<object>() { isStretchEncryptionKey, (int)theCompressionType, theUnknown, theDbId };
            if (!db.ExecuteUpdate("UPDATE unpacked_blobs "
                                                + " SET stretch_encryption_key = ?, compression_type = ?, unknown = ? "
                                                + " WHERE id = ?", parms)) {
                error = db.LastError();
                return false;
            }
            if (db.Changes != 1) {
                error = new FError(GetErrorDomain(), -1, "failed to update unpacked blob id " + theDbId);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Queue wrapper for the db-taking overload. Returns the id of the new or existing row.
        /// </summary>
        public long? InsertValidUnpackedBlobLoc(BlobLoc theBlobLoc, string theStorageClass, string theChecksum, DateTime? theLockedUntilUtc, string theVersionIds, ref FError error) {
            long? ret = null;
            FError myError = null;
            _dbq.InDatabase((ArqDatabase db) => {
                ret = InsertValidUnpackedBlobLoc(theBlobLoc, theStorageClass, theChecksum, theLockedUntilUtc, theVersionIds, db, ref myError);
            });
            if (ret == null) {
                error = myError;
                return null;
            }
            return ret;
        }
        /// <summary>
        /// Queue wrapper; see InsertCommitedPackFileWithRelativePath.
        /// </summary>
        public long? InsertCommittedPackFileWithRelativePath(string theRelativePath, bool theIsLargePack, string theStorageClass, ulong theSize, string theItemChecksum, DateTime? theLockedUntilUtc, string theVersionIds, ref FError error) {
            long? ret = null;
            FError myError = null;
            _dbq.InDatabase((ArqDatabase db) => {
                ret = InsertCommitedPackFileWithRelativePath(theRelativePath, theIsLargePack, theStorageClass, theSize, theItemChecksum, theLockedUntilUtc, theVersionIds, db, ref myError);
            });
            if (ret == null) {
                error = myError;
            }
            return ret;
        }
        /// <summary>
        /// Inserts a pack_files row already marked committed, with length, checksum, lock time and
        /// version ids, after finding or creating its relative_dirs row. If the directory and
        /// filename are already present, the UNIQUE index on (relative_dir_id, filename) rejects
        /// the insert, and the existing row's id is returned with its stored columns left as they
        /// were.
        /// </summary>
        public long? InsertCommitedPackFileWithRelativePath(string theRelativePath, bool theIsLargePack, string theStorageClass, ulong theSize, string theItemChecksum, DateTime? theLockedUntilUtc, string theVersionIds, ArqDatabase db, ref FError error) {
            string dirName = Strings.GetStringByDeletingLastPathComponent(theRelativePath);
            string lastPathComponent = Strings.GetLastPathComponent(theRelativePath);
            long? dirId = SelectOrInsertDbIdForRelativeDirWithPath(dirName, db, ref error);
            if (dirId == null) {
                return null;
            }
            // Values follow the column order of the INSERT. The 1 in sixth place is committed, and
            // is_large_pack is stored as 1 or 0.
            List<object> parms = new List<object>() { dirId.Value,
                                                      lastPathComponent,
                                                      theIsLargePack ? 1 : 0,
                                                      theStorageClass,
                                                      theSize,
                                                      1,
                                                      theItemChecksum,
                                                      theLockedUntilUtc,
                                                      theVersionIds };
            if (!db.ExecuteUpdate("INSERT INTO pack_files (relative_dir_id, filename, is_large_pack, storage_class, length, committed, item_checksum, locked_until, version_ids) "
                                                           + "VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?)", parms)) {
                FError myError = db.LastError();
                if (myError == null) {
                    myError = new FError(GetErrorDomain(), -1, "database error (missing error information)");
                }
                // SQLite reports UNIQUE and NOT NULL failures with the same constraint code. The
                // message prefix picks out the duplicate-row case, which is the only one treated
                // as success.
                if (myError.Code == (int)SQLiteConstants.SQLITE_CONSTRAINT && myError.Description.StartsWith("UNIQUE")) {
                    log.Debug("pack file " + theRelativePath + " already inserted");
                    return SelectDbIdForPackFileWithRelativePath(theRelativePath, db, ref error);
                }
                return null;
            }
            // LastInsertRowId is the rowid of the row just inserted on this connection, which for
            // pack_files is its id.
            return db.LastInsertRowId;
        }

        /// <summary>
        /// Finds the id of the pack file at a relative path, or returns null with -2. The directory
        /// lookup uses SelectOrInsertDbIdForRelativeDirWithPath, so asking about a path in an
        /// unknown directory adds a relative_dirs row even though the pack file is then not found.
        /// </summary>
        public long? DbIdForPackFileWithRelativePath(string theRelativePath, ref FError error) {
            long? ret = null;
            FError myError = null;
            _dbq.InDatabase((ArqDatabase db) => {
                string dirName = Strings.GetStringByDeletingLastPathComponent(theRelativePath);
                string lastPathComponent = Strings.GetLastPathComponent(theRelativePath);
                long? dirId = SelectOrInsertDbIdForRelativeDirWithPath(dirName, db, ref myError);
                if (dirId == null) {
                    return;
                }
                List<object> parms = new List<object>() { dirId, lastPathComponent };
                using (ArqResultSet rs = db.ExecuteQuery("SELECT id FROM pack_files WHERE relative_dir_id = ? AND filename = ?", parms)) {
                    if (rs == null) {
                        myError = db.LastError();
                        return;
                    }
                    if (rs.Next()) {
                        ret = rs.GetLongForColumnIndex(0);
                    }
                    else {
                        myError = new FError(GetErrorDomain(), -2, "pack file " + theRelativePath + " not found in database");
                    }
                }
            });
            if (ret == null) {
                error = myError;
                return null;
            }
            return ret;
        }

        /// <summary>
        /// The same lookup as DbIdForPackFileWithRelativePath, but on the caller's db so it can run
        /// inside an existing callback, such as after a unique conflict in
        /// InsertCommitedPackFileWithRelativePath.
        /// </summary>
        public long? SelectDbIdForPackFileWithRelativePath(string theRelativePath, ArqDatabase db, ref FError error) {
            string dirName = Strings.GetStringByDeletingLastPathComponent(theRelativePath);
            string lastPathComponent = Strings.GetLastPathComponent(theRelativePath);
            long? dirId = SelectOrInsertDbIdForRelativeDirWithPath(dirName, db, ref error);
            if (dirId == null) {
                return null;
            }
            List<object> parms = new List<object>() { dirId, lastPathComponent };
            long? ret = null;
            using (ArqResultSet rs = db.ExecuteQuery("SELECT id FROM pack_files WHERE relative_dir_id = ? AND filename = ?", parms)) {
                if (rs == null) {
                    error = db.LastError();
                    return null;
                }
                if (rs.Next()) {
                    ret = rs.GetLongForColumnIndex(0);
                }
                else {
                    error = new FError(GetErrorDomain(), -2, "pack file " + theRelativePath + " not found in database");
                }
            }
            return ret;
        }
        /// <summary>
        /// Adds a pack_files row with committed = 0 and no length or checksum, and returns its id.
        /// Unlike the committed insert, a duplicate path is reported as an error.
        /// CommitPackFileWithDbId later marks the row committed; rows left at 0 are removed by
        /// DeleteUnreferencedUncommittedPackFiles.
        /// </summary>
        public long? InsertUncommittedPackFileWithRelativePath(string theRelativePath, bool theIsLargePack, string theStorageClass, ref FError error) {
            long? ret = null;
            FError myError = null;
            _dbq.InDatabase((ArqDatabase db) => {
                string dirName = Strings.GetStringByDeletingLastPathComponent(theRelativePath);
                string lastPathComponent = Strings.GetLastPathComponent(theRelativePath);
                long? dirId = SelectOrInsertDbIdForRelativeDirWithPath(dirName, db, ref myError);
                if (dirId == null) {
                    return;
                }
                List<object> parms = new List<object>() { dirId.Value, lastPathComponent, theIsLargePack ? 1 : 0, theStorageClass, 0 };
                if (!db.ExecuteUpdate("INSERT INTO pack_files (relative_dir_id, filename, is_large_pack, storage_class, committed) "
                                                                + "VALUES (?, ?, ?, ?, ?)", parms)) {
                    myError = db.LastError();
                    if (myError == null) {
                        myError = new FError(GetErrorDomain(), -1, "database error (missing error information)");
                    }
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
        /// Chooses the lookup by the kind of BlobLoc. Packed blobs match on pack file path,
        /// identifier, offset and length. Unpacked blobs match on their own path and
        /// theStorageClass. Both take only valid rows and return the highest id.
        /// </summary>
        public long? SelectDbIdForNewestValidBlobLoc(BlobLoc theBlobLoc, string theStorageClass, ArqDatabase db, ref FError error) {
            long? ret = null;
            if (theBlobLoc.IsPacked) {
                ret = SelectDbIdForNewestValidPackedBlobLoc(theBlobLoc, db, ref error);
            }
            else {
                ret = SelectDbIdForNewestValidUnpackedBlobWithRelativePath(theBlobLoc.RelativePath, theStorageClass, db, ref error);
            }
            return ret;
        }
        /// <summary>
        /// Queue wrapper. Returns true when a valid packed blob with exactly this BlobLoc's
        /// identifier, position and flags exists in the given pack file, false when it doesn't, and
        /// null with an error if the query fails.
        /// </summary>
        public bool? ContainsValidPackedBlobLoc(BlobLoc theBlobLoc, long thePackFileDbId, ref FError error) {
            bool? ret = null;
            FError myError = null;
            _dbq.InDatabase((ArqDatabase db) => {
                ret = ContainsValidPackedBlobLoc(theBlobLoc, thePackFileDbId, db, ref myError);
            });
            if (ret == null) {
                error = myError;
            }
            return ret;
        }
        /// <summary>
        /// Queue wrapper; see the db-taking InsertPackedBlobLoc.
        /// </summary>
        public long? InsertPackedBlobLoc(BlobLoc theBlobLoc, long thePackFileDbId, ref FError error) {
            long? ret = null;
            FError myError = null;
            _dbq.InDatabase((ArqDatabase db) => {
                ret = InsertPackedBlobLoc(theBlobLoc, thePackFileDbId, db, ref myError);
            });
            if (ret == null) {
                error = myError;
            }
            return ret;
        }
        /// <summary>
        /// Records a tree in two steps. First, inside a plain InDatabase callback, it resolves each
        /// child's name id and the id of every tree or blob the child refers to, collecting
        /// parameter rows in three lists. Then InsertTreeWithBlobLoc writes the tree and its ref
        /// rows in one transaction. Every referenced tree and blob must already be in the database;
        /// a missing one fails with -50. Names inserted in the first step remain even if the second
        /// step fails.
        /// </summary>
        public long? InsertTree(Tree theTree, BlobLoc theTreeBlobLoc, long thePackFileDbId, string theStorageClass, ref FError error) {
            // The identifier is written to trees.blob_identifier, which is NOT NULL, so a missing
            // one is rejected before any database work.
            if (theTreeBlobLoc.BlobIdentifier == null) {
                error = new FError(GetErrorDomain(), -50, "missing blob identifier for tree");
                return null;
            }
            // Rows are [name id, child tree id] for trees and [name id, blob index, blob id] for
            // blobs. InsertTreeWithBlobLoc prepends the new tree's id to each.
            List<List<object>> treeTreeRefParamSets = new List<List<object>>();
            List<List<object>> treePackedBlobRefParamSets = new List<List<object>>();
            List<List<object>> treeUnpackedBlobRefParamSets = new List<List<object>>();
            FError myError = null;
            bool loaded = false;
            _dbq.InDatabase((ArqDatabase db) => {
                // Ensure "PRAGMA foreign_keys" returns success.
                using (ArqResultSet rs = db.ExecuteQuery("PRAGMA foreign_keys")) {
                    // A failure here stops the load before any names row is written.
                    if (rs == null) {
                        myError = db.LastError();
                        log.Error("PRAGMA foreign_keys failed: " + myError.Description);
                        myError = new FError(GetErrorDomain(), -50, "PRAGMA failed: " + myError.Description);
                        return;
                    }
                }
                foreach (string childName in theTree.ChildNodeNames) {
                    Node childNode = theTree.ChildNodeWithName(childName);
                    // Names are shared: the same child name in many trees maps to one names row.
                    long? nameId = SelectOrInsertDbIdForName(childName, db, ref myError);
                    if (nameId == null) {
                        log.Error("selectOrInsertDbIdForName(" + childName + ") failed: " + myError.Description);
                        myError = new FError(GetErrorDomain(), -50, "ID for name '" + childName + "': " + myError.Description);
                        return;
                    }
                    // A directory child contributes one tree ref. A file child contributes one
                    // blob ref per data blob, with its position in DataBlobLocs as blob_index, so
                    // the order of the blobs is kept.
                    if (childNode.IsTree) {
                        // Looks up the child tree by identifier, offset, length and pack file path
                        // and takes the highest id. Its valid flag is not checked.
                        long? childTreeId = SelectDbIdForNewestTreeWithBlobLoc(childNode.TreeBlobLoc, db, ref myError);
                        if (childTreeId == null) {
                            log.Error("SelectDbIdForNewestTreeWithBlobLoc(" + childNode.TreeBlobLoc + ") for child tree named '" + childName + "' failed: " + myError.Description);
                            myError = new FError(GetErrorDomain(), -50, "ID for child directory '" + childName + "' (" + childNode.TreeBlobLoc + "): " + myError.Description);
                            return;
                        }
                        treeTreeRefParamSets.Add(new List<object>() { nameId.Value, childTreeId.Value });
                    }
                    else {
                        for (int i = 0; i < childNode.DataBlobLocs.Count; i++) {
                            BlobLoc dataBlobLoc = childNode.DataBlobLocs[i];
                            if (dataBlobLoc.IsPacked) {
                                // Packed data blobs are matched on pack file path, identifier,
                                // offset and length, taking the newest row regardless of valid.
                                long? packedBlobId = SelectDbIdForNewestPackedBlobLoc(dataBlobLoc, db, ref myError);
                                if (packedBlobId == null) {
                                    log.Error("SelectDbIdForNewestPackedBlobLoc(" + dataBlobLoc + ") for data blob " + i + " of node '" + childName + "' of tree " + theTreeBlobLoc + " failed: " + myError.Description);
                                    myError = new FError(GetErrorDomain(), -50, "ID for packed data blob " + i + " of node '" + childName + "': " + myError.Description);
                                    return;
                                }
                                treePackedBlobRefParamSets.Add(new List<object>() { nameId.Value, i, packedBlobId.Value });
                            }
                            else {
                                // Use the "GLACIER_VAULT" storage class if path begins with "glacier:".
                                // Fall back to default storageClass if "glacier:" isn't present.
                                string storageClass = theStorageClass;
                                // A path prefix overrides the storage class for this blob only:
                                // "glacier:abc" is looked up under "GLACIER_VAULT", and any other
                                // path under theStorageClass.
                                if (dataBlobLoc.RelativePath.StartsWith("glacier:")) {
                                    storageClass = "GLACIER_VAULT";
                                }
                                // Unpacked blobs are found by identifier and storage class, not by
                                // path, taking the newest valid row.
                                long? nonPackedBlobId = SelectDbIdForNewestValidUnpackedBlobIdentifier(dataBlobLoc.BlobIdentifier, storageClass, db, ref myError);
                                if (nonPackedBlobId == null) {
                                    log.Error("SelectDbIdForNewestValidUnpackedBlobIdentifier(" + dataBlobLoc.BlobIdentifier + ", " + storageClass + ") for data blob " + i + " of node " + childName + " of tree " + theTreeBlobLoc + " failed: " + myError.Description);
                                    myError = new FError(GetErrorDomain(), -50, "ID for unpacked data blob " + i + " of node '" + childName + "' (" + dataBlobLoc + "): " + myError.Description);
                                    return;
                                }
                                treeUnpackedBlobRefParamSets.Add(new List<object>() { nameId.Value, i, nonPackedBlobId.Value });
                            }
                        }
                    }
                    // The ACL gets its own name, childName plus "/acl", and a single ref at
                    // blob_index 0. The ref goes into the packed or unpacked list according to how
                    // the blob is stored.
                    if (childNode.AclBlobLoc != null) {
                        string aclName = childName + ACL_BLOB_SUFFIX;
                        long? aclNameId = SelectOrInsertDbIdForName(aclName, db, ref myError);
                        if (aclNameId == null) {
                            log.Error("SelectOrInsertDbIdForName(" + aclName + ") (ACL) failed: " + myError.Description);
                            myError = new FError(GetErrorDomain(), -50, "ID for name '" + aclName + "): " + myError.Description);
                            return;
                        }
                        if (childNode.AclBlobLoc.IsPacked) {
                            long? packedBlobId = SelectDbIdForNewestPackedBlobLoc(childNode.AclBlobLoc, db, ref myError);
                            if (packedBlobId == null) {
                                log.Error("SelectDbIdForNewestPackedBlobLoc(" + childNode.AclBlobLoc + ") for acl blob of node '" + childName + "' of tree " + theTreeBlobLoc + " failed: " + myError.Description);
                                myError = new FError(GetErrorDomain(), -50, "ID for packed ACL blob of node '" + childName + "' (" + childNode.AclBlobLoc + "): " + myError.Description);
                                return;
                            }
                            treePackedBlobRefParamSets.Add(new List<object>() { aclNameId.Value, 0, packedBlobId.Value });
                        }
                        else {
                            // Use the "GLACIER_VAULT" storage class if path begins with "glacier:".
                            // Fall back to default storageClass if "glacier:" isn't present.
                            string storageClass = theStorageClass;
                            if (childNode.AclBlobLoc.RelativePath.StartsWith("glacier:")) {
                                storageClass = "GLACIER_VAULT";
                            }
                            long? nonPackedBlobId = SelectDbIdForNewestValidUnpackedBlobIdentifier(childNode.AclBlobLoc.BlobIdentifier, storageClass, db, ref myError);
                            if (nonPackedBlobId == null) {
                                log.Error("SelectDbIdForNewestValidUnpackedBlobIdentifier(" + childNode.AclBlobLoc + ", " + storageClass + ") for acl blob of node '" + childName + "' of tree " + theTreeBlobLoc + " failed: " + myError.Description);
                                myError = new FError(GetErrorDomain(), -50, "ID for unpacked ACL blob of node '" + childName + "' (" + childNode.AclBlobLoc + "): " + myError.Description);
                                return;
                            }
                            treeUnpackedBlobRefParamSets.Add(new List<object>() { aclNameId.Value, 0, nonPackedBlobId.Value });
                        }
                    }
                    // Extended attributes use the name childName plus "/xattrs", looked up once,
                    // with one ref per blob indexed by its position in XAttrsBlobLocs.
                    if (childNode.XAttrsBlobLocs.Count > 0) {
                        string xattrsName = childName + XATTRS_BLOB_SUFFIX;
                        long? xattrsNameId = SelectOrInsertDbIdForName(xattrsName, db, ref myError);
                        if (xattrsNameId == null) {
                            log.Error("SelectOrInsertDbIdForName(" + xattrsName + ") (XATTRS) failed: " + myError.Description);
                            myError = new FError(GetErrorDomain(), -50, "ID for name '" + xattrsName + "): " + myError.Description);
                            return;
                        }
                        for (int i = 0; i < childNode.XAttrsBlobLocs.Count; i++) {
                            BlobLoc xattrsBlobLoc = childNode.XAttrsBlobLocs[i];

                            if (xattrsBlobLoc.IsPacked) {
                                long? packedBlobId = SelectDbIdForNewestPackedBlobLoc(xattrsBlobLoc, db, ref myError);
                                if (packedBlobId == null) {
                                    log.Error("SelectDbIdForNewestPackedBlobLoc(" + xattrsBlobLoc + ") for xattrs blob " + i + " of node '" + xattrsName + "' of tree " + theTreeBlobLoc + " failed: " + myError.Description);
                                    myError = new FError(GetErrorDomain(), -50, "ID for packed xattrs blob " + i + " of node '" + xattrsName + "': " + myError.Description);
                                    return;
                                }
                                treePackedBlobRefParamSets.Add(new List<object>() { xattrsNameId.Value, i, packedBlobId.Value });
                            }
                            else {
                                // Use the "GLACIER_VAULT" storage class if path begins with "glacier:".
                                // Fall back to default storageClass if "glacier:" isn't present.
                                string storageClass = theStorageClass;
                                if (xattrsBlobLoc.RelativePath.StartsWith("glacier:")) {
                                    storageClass = "GLACIER_VAULT";
                                }
                                long? nonPackedBlobId = SelectDbIdForNewestValidUnpackedBlobIdentifier(xattrsBlobLoc.BlobIdentifier, storageClass, db, ref myError);
                                if (nonPackedBlobId == null) {
                                    log.Error("SelectDbIdForNewestValidUnpackedBlobIdentifier(" + xattrsBlobLoc.BlobIdentifier + ", " + storageClass + ") for data blob " + i + " of node " + xattrsName + " of tree " + theTreeBlobLoc + " failed: " + myError.Description);
                                    myError = new FError(GetErrorDomain(), -50, "ID for unpacked data blob " + i + " of node '" + xattrsName + "' (" + xattrsBlobLoc + "): " + myError.Description);
                                    return;
                                }
                                treeUnpackedBlobRefParamSets.Add(new List<object>() { xattrsNameId.Value, i, nonPackedBlobId.Value });
                            }
                        }
                    }
                }
                // Set only after every child has been resolved. Any early return leaves it false
                // with myError set.
                loaded = true;
            });
            if (!loaded) {
                error = myError;
                return null;
            }
            // The insert runs in a separate transaction after the load callback has returned, so
            // other work on the queue can run between the two steps.
            return InsertTreeWithBlobLoc(theTreeBlobLoc, treeTreeRefParamSets, treePackedBlobRefParamSets, treeUnpackedBlobRefParamSets, ref error);
        }

        /// <summary>
        /// Resolves the pack file id from the tree BlobLoc's relative path, failing with -2 if the
        /// pack file isn't recorded, then hands off to the transactional overload.
        /// </summary>
        private long? InsertTreeWithBlobLoc(BlobLoc theTreeBlobLoc, List<List<object>> theLoaderTreeTreeRefs, List<List<object>> theLoaderTreePackedBlobRefs, List<List<object>> theLoaderTreeUnpackedBlobRefs, ref FError error) {
            long? packFileDbId = DbIdForPackFileWithRelativePath(theTreeBlobLoc.RelativePath, ref error);
            if (packFileDbId == null) {
                return null;
            }
            return InsertTreeWithBlobLoc(theTreeBlobLoc, (long)packFileDbId, theLoaderTreeTreeRefs, theLoaderTreePackedBlobRefs, theLoaderTreeUnpackedBlobRefs, ref error);
        }
        /// <summary>
        /// Inserts the trees row and, only when that row is new, its tree, unpacked-blob and
        /// packed-blob ref rows, all in one transaction that rolls back on any failure. When the
        /// tree already exists, the insert hits the unique index, the existing id is returned, and
        /// the three ref lists are not written. Returns the tree id, or null after logging myError
        /// and passing it back.
        /// </summary>
        private long? InsertTreeWithBlobLoc(BlobLoc theTreeBlobLoc, long thePackFileDbId, List<List<object>> theTreeTreeRefParamSets, List<List<object>> theTreePackedBlobRefParamSets, List<List<object>> theTreeUnpackedBlobRefParamSets, ref FError error) {
            long? treeDbId = null;
            FError myError = null;
            _dbq.InTransaction((ArqDatabase db, ref bool rollback) => {
                // backup_folder_uuid is NOT NULL and part of the trees_unique index. Writing the
                // same "unused" string for every row makes uniqueness depend on pack file,
                // identifier, offset and length.
                List<object> treeParams = new List<object>() { thePackFileDbId, theTreeBlobLoc.BlobIdentifier, theTreeBlobLoc.Offset, theTreeBlobLoc.Length, "unused" };
                if (!db.ExecuteUpdate("INSERT INTO trees(pack_file_id, blob_identifier, offset, length, backup_folder_uuid) VALUES (?, ?, ?, ?, ?)", treeParams)) {
                    myError = db.LastError();
                    if (myError == null) {
                        myError = new FError(GetErrorDomain(), -1, "database error (missing error information)");
                    }
                    // A constraint failure is taken to mean the tree is already present, so its id
                    // is looked up with the same four values.
                    if (myError.Code == (int)SQLiteConstants.SQLITE_CONSTRAINT) {
                        // Tree already exists. Use that one.
                        using (ArqResultSet rs = db.ExecuteQuery("SELECT t.id FROM trees t WHERE t.blob_identifier = ? AND t.offset = ? AND t.length = ? AND t.pack_file_id = ?", new List<object>() { theTreeBlobLoc.BlobIdentifier, theTreeBlobLoc.Offset, theTreeBlobLoc.Length, thePackFileDbId })) {
                            if (rs == null) {
                                myError = db.LastError();
                                myError = new FError(GetErrorDomain(), -50, "ID for existing tree " + theTreeBlobLoc.BlobIdentifier + " (" + theTreeBlobLoc.Offset + ", " + theTreeBlobLoc.Length + "): " + myError.Description);
                                rollback = true;
                                return;
                            }
                            if (rs.Next()) {
                                treeDbId = rs.GetLongForColumnIndex(0);
                            }
                        }
                        // No row with those values means the constraint that fired was something
                        // other than a duplicate, so the failure stands.
                        if (treeDbId == null) {
                            rollback = true;
                            log.Error("select-from-trees-after-constraint-violation error: " + myError);
                            myError = new FError(GetErrorDomain(), -50, "Insert tree: " + myError.Description);
                            return;
                        }
                    }
                    else {
                        rollback = true;
                        log.Error("insert into trees error: " + myError.Description);
                        myError = new FError(GetErrorDomain(), -50, "Insert tree: " + myError.Description);
                        return;
                    }
                }
                else {
                    // The new tree id becomes referring_tree_id for every ref row below.
                    treeDbId = db.LastInsertRowId;
                    foreach (List<object> treeTreeRefParamSet in theTreeTreeRefParamSets) {
                        // treeTreeRefParamSet contains name_id and referred_to_tree_id.
                        List<object> params2 = new List<object>();
                        // Prepends the tree id. For tree 103, a tree ref set [7, 42] becomes [103,
                        // 7, 42], matching (referring_tree_id, name_id, referred_to_tree_id).
                        params2.Add(treeDbId.Value);
                        params2.AddRange(treeTreeRefParamSet);
                        if (!db.ExecuteUpdate("INSERT INTO tree_tree_refs(referring_tree_id, name_id, referred_to_tree_id) VALUES (?, ?, ?)", params2)) {
                            // treeDbId already holds the inserted id, so clearing it is what tells
                            // the code after the transaction that the insert failed.
                            treeDbId = null;
                            rollback = true;
                            myError = db.LastError();
                            if (myError == null) {
                                myError = new FError(GetErrorDomain(), -1, "database error (missing error information)");
                            }
                            myError = new FError(GetErrorDomain(), -50, "Insert tree-tree-ref: " + myError.Description);
                            return;
                        }
                    }
                    foreach (List<object> treeUnpackedBlobRefParamSet in theTreeUnpackedBlobRefParamSets) {
                        // treeUnpackedBlobRefParamSet contains name_id, blob_index, and referred_to_unpacked_blob_id.
                        List<object> params2 = new List<object>();
                        params2.Add(treeDbId.Value);
                        params2.AddRange(treeUnpackedBlobRefParamSet);
                        if (!db.ExecuteUpdate("INSERT INTO tree_unpacked_blob_refs (referring_tree_id, name_id, blob_index, referred_to_unpacked_blob_id) VALUES (?, ?, ?, ?)", params2)) {
                            treeDbId = null;
                            rollback = true;
                            myError = db.LastError();
                            if (myError == null) {
                                myError = new FError(GetErrorDomain(), -1, "database error (missing error information)");
                            }
                            // Sets built by InsertTree have three values, so with the tree id
                            // there are four parameters and the log line can print each one.
                            if (params2.Count == 4) {
                                log.Error("failed to insert into tree_unpacked_blob_refs values (" + params2[0] + "," + params2[1] + "," + params2[2] + "," + params2[3] + "): " + myError.Description);
                            }
                            myError = new FError(GetErrorDomain(), -50, "Insert tree-unpacked-blob-ref: " + myError.Description);
                            return;
                        }
                    }
                    foreach (List<object> treePackedBlobRefParamSet in theTreePackedBlobRefParamSets) {
                        // treePackedBlobRefParamSet contains name_id, blob_index, and referred_to_packed_blob_id.
                        List<object> params2 = new List<object>();
                        params2.Add(treeDbId.Value);
                        params2.AddRange(treePackedBlobRefParamSet);
                        if (!db.ExecuteUpdate("INSERT INTO tree_packed_blob_refs (referring_tree_id, name_id, blob_index, referred_to_packed_blob_id) VALUES (?, ?, ?, ?)", params2)) {
                            treeDbId = null;
                            rollback = true;
                            myError = db.LastError();
                            if (myError == null) {
                                myError = new FError(GetErrorDomain(), -1, "database error (missing error information)");
                            }
                            if (params2.Count == 4) {
                                log.Error("failed to insert into tree_packed_blob_refs values (" + params2[0] + "," + params2[1] + "," + params2[2] + "," + params2[3] + "): " + myError.Description);
                            }
                            myError = new FError(GetErrorDomain(), -50, "Insert tree-packed-blob-ref: " + myError.Description);
                            return;
                        }
                    }
                }
            });
            // Every failing branch sets myError before leaving the transaction, so its Description
            // is available here.
            if (treeDbId == null) {
                log.Error("failed to insert tree " + theTreeBlobLoc.BlobIdentifier + ": " + myError.Description);
                error = myError;
                return null;
            }
            return treeDbId;
        }
        /// <summary>
        ///  Insert the BackupRecords referred-to trees and blobs (by querying for their id).
        ///  </summary>
        /// <param name="theBackupRecord"></param>
        /// <param name="theItemChecksum"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        public long? InsertBackupRecord(BackupRecord theBackupRecord, string theItemChecksum, ref FError error) {
            // Passes no tree BlobLoc. Records that point at their tree only through
            // Selrinor5TreeBlobKey therefore fail with -1 through this overload.
            return InsertBackupRecord(theBackupRecord, null, theItemChecksum, ref error);
        }
        /// <summary>
        /// Adds a backup record and its refs. An existing record with the same relative path is
        /// returned as is, with a warning. Otherwise the refs are resolved in an InDatabase
        /// callback, much as in InsertTree but under the name ".", and then the record row and its
        /// ref rows are inserted in one transaction. Returns the record id, or null with error.
        /// </summary>
        public long? InsertBackupRecord(BackupRecord theBackupRecord, BlobLoc theArq5TreeBlobLoc, string theItemChecksum, ref FError error) {
            FError myError = null;
            long? ret = DbIdForBackupRecordWithRelativePath(theBackupRecord.RelativePath(), ref myError);
            if (ret != null) {
                log.Warn("backup record already inserted: " + theBackupRecord.RelativePath());
                return ret;
            }
            // Only a -2 not-found result lets the insert continue; any other lookup error is
            // returned. This relies on DbIdForBackupRecordWithRelativePath using -2 only for a
            // missing row.
            if (myError.Code != -2) {
                error = myError;
                return null;
            }
            List<List<object>> backupRecordTreeRefParamSets = new List<List<object>>();
            List<List<object>> backupRecordPackedBlobRefParamSets = new List<List<object>>();
            List<List<object>> backupRecordUnpackedBlobRefParamSets = new List<List<object>>();
            bool loaded = false;
            _dbq.InDatabase((ArqDatabase db) => {
                // Ensure "PRAGMA foreign_keys" returns success.
                using (ArqResultSet rs = db.ExecuteQuery("PRAGMA foreign_keys")) {
                    if (rs == null) {
                        myError = db.LastError();
                        return;
                    }
                }
                if (theBackupRecord.Node != null) {
                    // The record's root node is stored under the name ".", so its ACL and xattrs
                    // names become "./acl" and "./xattrs".
                    string childName = ".";
                    Node childNode = theBackupRecord.Node;
                    long? nameId = SelectOrInsertDbIdForName(childName, db, ref myError);
                    if (nameId == null) {
                        return;
                    }
                    if (childNode.IsTree) {
                        long? childTreeId = SelectDbIdForNewestTreeWithBlobLoc(childNode.TreeBlobLoc, db, ref myError);
                        if (childTreeId == null) {
                            return;
                        }
                        // backup_record_tree_refs has no name_id or blob_index columns, so the set
                        // holds only the tree id.
                        backupRecordTreeRefParamSets.Add(new List<object>() { childTreeId.Value });
                    }
                    else {
                        for (int i = 0; i < childNode.DataBlobLocs.Count; i++) {
                            BlobLoc dataBlobLoc = childNode.DataBlobLocs[i];
                            if (dataBlobLoc.IsPacked) {
                                long? packedBlobId = SelectDbIdForNewestPackedBlobLoc(dataBlobLoc, db, ref myError);
                                if (packedBlobId == null) {
                                    return;
                                }
                                backupRecordPackedBlobRefParamSets.Add(new List<object>() { nameId.Value, i, packedBlobId.Value });
                            }
                            else {
                                // Unpacked blobs are looked up under the record's StorageClass.
                                // Unlike InsertTree, there is no "glacier:" prefix check here.
                                long? nonPackedBlobId = SelectDbIdForNewestValidUnpackedBlobIdentifier(dataBlobLoc.BlobIdentifier, theBackupRecord.StorageClass, db, ref myError);
                                if (nonPackedBlobId == null) {
                                    return;
                                }
                                backupRecordUnpackedBlobRefParamSets.Add(new List<object>() { nameId.Value, i, nonPackedBlobId.Value });
                            }
                        }
                    }
                    if (childNode.AclBlobLoc != null) {
                        string aclName = childName + ACL_BLOB_SUFFIX;
                        long? aclNameId = SelectOrInsertDbIdForName(aclName, db, ref myError);
                        if (aclNameId == null) {
                            return;
                        }
                        if (childNode.AclBlobLoc.IsPacked) {
                            long? packedBlobId = SelectDbIdForNewestPackedBlobLoc(childNode.AclBlobLoc, db, ref myError);
                            if (packedBlobId == null) {
                                return;
                            }
                            backupRecordPackedBlobRefParamSets.Add(new List<object>() { aclNameId.Value, 0, packedBlobId.Value });
                        }
                        else {
                            long? nonPackedBlobId = SelectDbIdForNewestValidUnpackedBlobIdentifier(childNode.AclBlobLoc.BlobIdentifier, theBackupRecord.StorageClass, db, ref myError);
                            if (nonPackedBlobId == null) {
                                return;
                            }
                            backupRecordUnpackedBlobRefParamSets.Add(new List<object>() { aclNameId.Value, 0, nonPackedBlobId.Value });
                        }
                    }
                    if (childNode.XAttrsBlobLocs.Count > 0) {
                        string xattrsName = childName + XATTRS_BLOB_SUFFIX;
                        long? xattrsNameId = SelectOrInsertDbIdForName(xattrsName, db, ref myError);
                        if (xattrsNameId == null) {
                            return;
                        }
                        for (int i = 0; i < childNode.XAttrsBlobLocs.Count; i++) {
                            BlobLoc xattrsBlobLoc = childNode.XAttrsBlobLocs[i];
                            if (xattrsBlobLoc.IsPacked) {
                                long? packedBlobId = SelectDbIdForNewestPackedBlobLoc(xattrsBlobLoc, db, ref myError);
                                if (packedBlobId == null) {
                                    return;
                                }
                                backupRecordPackedBlobRefParamSets.Add(new List<object>() { xattrsNameId.Value, i, packedBlobId.Value });
                            }
                            else {
                                long? nonPackedBlobId = SelectDbIdForNewestValidUnpackedBlobIdentifier(xattrsBlobLoc.BlobIdentifier, theBackupRecord.StorageClass, db, ref myError);
                                if (nonPackedBlobId == null) {
                                    return;
                                }
                                backupRecordUnpackedBlobRefParamSets.Add(new List<object>() { xattrsNameId.Value, i, nonPackedBlobId.Value });
                            }
                        }
                    }
                }
                else if (theBackupRecord.Selrinor5TreeBlobKey != null) {
                    // Records without a Node point at a tree through Selrinor5TreeBlobKey, so the
                    // caller must pass that tree's BlobLoc. The tree must already be in the
                    // database.
                    if (theArq5TreeBlobLoc == null) {
                        myError = new FError(GetErrorDomain(), -1, "missing Arq 5 tree BlobLoc parameter");
                        return;
                    }
                    // Check to ensure we actually have the tree in our index, using the given tree BlobLoc.
                    long? childTreeId = SelectDbIdForNewestTreeWithBlobLoc(theArq5TreeBlobLoc, db, ref myError);
                    if (childTreeId == null) {
                        return;
                    }
                    backupRecordTreeRefParamSets.Add(new List<object>() { childTreeId.Value });
                }
                else {
                    // A record must have either a Node or a Selrinor5TreeBlobKey; with neither,
                    // there is nothing for it to refer to.
                    myError = new FError(GetErrorDomain(), -1, "BackupRecord doesn't have a Node or an Arq5TreeBlobKey");
                    return;
                }
                loaded = true;
            });
            if (!loaded) {
                error = myError;
                return null;
            }

            // Round-trips the creation date through whole seconds since 1970. The cast to long
            // drops any fraction of a second, so 12:00:00.750 is stored as 12:00:00.
            DateTime creationDateUtc = Dates.UtcDateWithTimeIntervalSince1970((long)Dates.TimeIntervalSince1970(theBackupRecord.CreationDateUtc));

            long? backupRecordDbId = null;
            _dbq.InTransaction((ArqDatabase db, ref bool rollback) => {
                // Without a Node, the ?. operators yield null, so contained_files_count and
                // item_size are stored as NULL. GetBackupRecordTotals treats such rows as missing
                // values.
                List<object> params1 = new List<object>() { theBackupRecord.BackupFolderUUID, theBackupRecord.RelativePath(), creationDateUtc, theBackupRecord.IsComplete, theItemChecksum, theBackupRecord.Node?.ContainedFilesCount, theBackupRecord.Node?.ItemSize };
                if (!db.ExecuteUpdate("INSERT INTO backup_records(backup_folder_uuid, relative_path, date_created, is_complete, item_checksum, contained_files_count, item_size) VALUES (?, ?, ?, ?, ?, ?, ?)", params1)) {
                    myError = db.LastError();
                    if (myError == null) {
                        myError = new FError(GetErrorDomain(), -1, "database error (missing error information)");
                    }
                    rollback = true;
                    log.Debug("insert into backup_records error: " + myError.Description);
                    return;
                }
                // The new id is prepended to every ref set below, as in InsertTreeWithBlobLoc.
                backupRecordDbId = db.LastInsertRowId;
                foreach (List<object> backupRecordTreeRefParamSet in backupRecordTreeRefParamSets) {
                    // backupRecordTreeRefParamSet contains referred_to_tree_id.
                    List<object> params2 = new List<object>();
                    params2.Add(backupRecordDbId.Value);
                    params2.AddRange(backupRecordTreeRefParamSet);
                    if (!db.ExecuteUpdate("INSERT INTO backup_record_tree_refs(backup_record_id, referred_to_tree_id) VALUES (?, ?)", params2)) {
                        // Clearing the id marks the failure for the check after the transaction.
                        backupRecordDbId = null;
                        rollback = true;
                        myError = db.LastError();
                        log.Debug("insert into tree_tree_refs error: " + myError.Description);
                        if (myError == null) {
                            myError = new FError(GetErrorDomain(), -1, "database error (missing error information)");
                        }
                        return;
                    }
                }
                foreach (List<object> backupRecordUnpackedBlobRefParamSet in backupRecordUnpackedBlobRefParamSets) {
                    // backupRecordUnpackedBlobRefParamSet contains name_id, blob_index, referred_to_unpacked_blob_id.
                    List<object> params2 = new List<object>();
                    params2.Add(backupRecordDbId.Value);
                    params2.AddRange(backupRecordUnpackedBlobRefParamSet);
                    if (!db.ExecuteUpdate("INSERT INTO backup_record_unpacked_blob_refs (backup_record_id, name_id, blob_index, referred_to_unpacked_blob_id) VALUES (?, ?, ?, ?)", params2)) {
                        backupRecordDbId = null;
                        rollback = true;
                        myError = db.LastError();
                        if (myError == null) {
                            myError = new FError(GetErrorDomain(), -1, "database error (missing error information)");
                        }
                        return;
                    }
                }
                foreach (List<object> backupRecordPackedBlobRefParamSet in backupRecordPackedBlobRefParamSets) {
                    // backupRecordPackedBlobRefParamSet contains name_id, blob_index, referred_to_packed_blob_id.
                    List<object> params2 = new List<object>();
                    params2.Add(backupRecordDbId.Value);
                    params2.AddRange(backupRecordPackedBlobRefParamSet);
                    if (!db.ExecuteUpdate("INSERT INTO backup_record_packed_blob_refs (backup_record_id, name_id, blob_index, referred_to_packed_blob_id) VALUES (?, ?, ?, ?)", params2)) {
                        backupRecordDbId = null;
                        rollback = true;
                        myError = db.LastError();
                        if (myError == null) {
                            myError = new FError(GetErrorDomain(), -1, "database error (missing error information)");
                        }
                        return;
                    }
                }
            });
            // A null id covers both a failed record insert and a failed ref insert; in each case
            // the transaction was rolled back.
            if (backupRecordDbId == null) {
                log.Error("failed to insert backup record " + theBackupRecord.RelativePath() + ": " + myError.Description);
                error = myError;
                return null;
            }
            return backupRecordDbId;
        }

        /// <summary>
        /// Records a backup record that could not be read. Only the backup_records row is written,
        /// with unreadable = 1 and no checksum, counts or refs. Listing and latest-record queries
        /// leave it out unless theIncludeUnreadable is true, and GetBackupRecordTotals skips it
        /// when summing.
        /// </summary>
        public bool InsertUnreadableBackupRecord(BackupRecord theBackupRecord, ref FError error) {
            FError myError = null;
            bool ret = false;
            // Uses the same whole-second rounding as InsertBackupRecord, so both kinds of record
            // sort by date_created in the same way.
            DateTime creationDateUtc = Dates.UtcDateWithTimeIntervalSince1970((long)Dates.TimeIntervalSince1970(theBackupRecord.CreationDateUtc));

            _dbq.InTransaction((ArqDatabase db, ref bool rollback) => {
                if (!db.ExecuteUpdate("INSERT INTO backup_records(backup_folder_uuid, relative_path, date_created, is_complete, unreadable) VALUES (?, ?, ?, ?, ?)", new List<object>() { theBackupRecord.BackupFolderUUID, theBackupRecord.RelativePath(), creationDateUtc, theBackupRecord.IsComplete, true })) {
                    myError = db.LastError();
                    if (myError == null) {
                        myError = new FError(GetErrorDomain(), -1, "database error (missing error information)");
                    }
                    log.Debug("insert unreadable backup record error: " + myError.Description);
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
        /// Finds the record id by relative path (-2 if absent). Then, in one transaction, it
        /// deletes the record row, requiring exactly one, and the record's rows in the three
        /// backup-record ref tables. The trees and blobs the record referred to are not touched;
        /// cleanup methods such as UnreferencedTreeBlobLocs find them later.
        /// </summary>
        public bool DeleteBackupRecordWithRelativePath(string theRelativePath, ref FError error) {
            FError myError = null;
            long? backupRecordDbId = null;
            _dbq.InDatabase((ArqDatabase db) => {
                using (ArqResultSet rs = db.ExecuteQuery("PRAGMA foreign_keys")) {
                    if (rs == null) {
                        myError = db.LastError();
                        return;
                    }
                }
                List<object> parms = new List<object>() { theRelativePath };
                using (ArqResultSet rs = db.ExecuteQuery("SELECT id FROM backup_records WHERE relative_path = ?", parms)) {
                    if (rs == null) {
                        myError = db.LastError();
                        return;
                    }
                    if (!rs.Next()) {
                        myError = new FError(GetErrorDomain(), -2, "backup record not found in database: " + theRelativePath);
                        return;
                    }
                    backupRecordDbId = rs.GetLongForColumnIndex(0);
                }
            });
            if (backupRecordDbId == null) {
                error = myError;
                return false;
            }
            bool ret = false;
            _dbq.InTransaction((ArqDatabase db, ref bool rollback) => {
                if (!db.ExecuteUpdate("DELETE FROM backup_records WHERE id = ?", new List<object>() { backupRecordDbId.Value })) {
                    rollback = true;
                    myError = db.LastError();
                    return;
                }
                // A count other than one rolls back, so the ref deletes below run only after
                // exactly one record row was removed.
                if (db.Changes != 1) {
                    rollback = true;
                    myError = new FError(GetErrorDomain(), -1, "failed to delete backup record " + backupRecordDbId.Value + " from database");
                    return;
                }
                if (!db.ExecuteUpdate("DELETE FROM backup_record_tree_refs WHERE backup_record_id = ?", new List<object>() { backupRecordDbId.Value })) {
                    rollback = true;
                    myError = db.LastError();
                    return;
                }
                if (!db.ExecuteUpdate("DELETE FROM backup_record_unpacked_blob_refs WHERE backup_record_id = ?", new List<object>() { backupRecordDbId.Value })) {
                    rollback = true;
                    myError = db.LastError();
                    return;
                }
                if (!db.ExecuteUpdate("DELETE FROM backup_record_packed_blob_refs WHERE backup_record_id = ?", new List<object>() { backupRecordDbId.Value })) {
                    rollback = true;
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
        /// Lists the distinct record paths for a backup folder, newest date_created first, leaving
        /// out unreadable records unless asked to include them. Returns an empty list when there
        /// are none, and null only on a query error.
        /// </summary>
        public List<string> ReverseChronoBackupRecordRelativePathsForBackupFolderUUID(string theBackupFolderUUID, bool theIncludeUnreadable, ref FError error) {
            FError myError = null;
            List<string> ret = new List<string>();
            _dbq.InDatabase((ArqDatabase db) => {

                // The unreadable filter is added as fixed text, so theBackupFolderUUID is the only
                // value bound as a parameter.
                using (ArqResultSet rs = db.ExecuteQuery("SELECT DISTINCT relative_path FROM backup_records WHERE backup_folder_uuid = ?" + (theIncludeUnreadable ? "" : " AND unreadable = 0") + " ORDER BY date_created DESC", new List<object>() { theBackupFolderUUID })) {
                    if (rs == null) {
                        ret = null;
                        myError = db.LastError();
                        return;
                    }
                    while (rs.Next()) {
                        ret.Add(rs.GetStringForColumnIndex(0));
                    }
                }
            });
            if (ret == null) {
                error = myError;
            }
            return ret;
        }

        /// <summary>
        /// Deletes unpacked blobs whose stretch_encryption_key and compression_type are both NULL.
        /// The other null-column methods here use OR, so rows missing only one of the two are
        /// counted and marked by those methods but not deleted by this one.
        /// </summary>
        public bool DeleteUnpackedBlobsWithNullColumns(ref FError error) {
            bool ret = false;
            FError myError = null;
            _dbq.InDatabase((ArqDatabase db) => {
                // Ensure "PRAGMA foreign_keys" returns success.
                using (ArqResultSet rs = db.ExecuteQuery("PRAGMA foreign_keys")) {
                    if (rs == null) {
                        myError = db.LastError();
                        return;
                    }
                }
                if (!db.ExecuteUpdate("DELETE FROM unpacked_blobs WHERE stretch_encryption_key IS NULL AND compression_type IS NULL")) {
                    myError = db.LastError();
                    return;
                }
                int rowsdeleted = db.Changes;
                log.Debug("DeleteUnpackedBlobsWithNullColumns: rows deleted: " + rowsdeleted);
                ret = true;
            });
            if (!ret) {
                error = myError;
            }
            return ret;
        }

        /// <summary>
        /// Adds up length over all pack files and all unpacked blobs. SQL SUM skips NULLs, so
        /// uncommitted pack files, whose length is not set, contribute nothing.
        /// </summary>
        public long? TotalStoredBytes(ref FError error) {
            long? total = null;
            FError myError = null;
            _dbq.InDatabase((ArqDatabase db) => {
                long t = 0;
                using (ArqResultSet rs = db.ExecuteQuery("SELECT SUM(length) FROM pack_files")) {
                    if (rs == null) {
                        myError = db.LastError();
                        return;
                    }
                    // Each SUM query returns a single row, so the result of Next isn't checked.
                    rs.Next();
                    t = rs.GetLongForColumnIndex(0);
                }
                using (ArqResultSet rs = db.ExecuteQuery("SELECT SUM(length) FROM unpacked_blobs")) {
                    if (rs == null) {
                        myError = db.LastError();
                        return;
                    }
                    rs.Next();
                    t += rs.GetLongForColumnIndex(0);
                }
                total = t;
            });
            if (total == null) {
                error = myError;
            }
            return total;
        }

        /// <summary>
        /// Returns the number of backup records and, when every needed value is present, the file
        /// count and size of the latest complete, readable record of each backup folder. Returns
        /// null with an error only when a query fails.
        /// </summary>
        public BackupRecordTotals GetBackupRecordTotals(ref FError error) {
            FError myError = null;
            BackupRecordTotals ret = null;
            _dbq.InDatabase((ArqDatabase db) => {
                long backupRecordCount = 0;
                using (ArqResultSet rs = db.ExecuteQuery("SELECT COUNT(*) FROM backup_records")) {
                    if (rs == null) {
                        myError = db.LastError();
                        return;
                    }
                    rs.Next();
                    backupRecordCount = rs.GetLongForColumnIndex(0);
                }

                long containedFilesCount = 0;
                long totalSize = 0;
                bool recordsMissingValues = false;
                // With a single MAX() aggregate, SQLite takes the bare columns from the row
                // holding the maximum, so each group gives the latest record's counts. Example: if
                // folder A's latest complete record has 10 files and 500 bytes and folder B's has
                // 3 files and 200 bytes, the totals are 13 files and 700 bytes.
                using (ArqResultSet rs = db.ExecuteQuery("SELECT contained_files_count, item_size, MAX(date_created) FROM backup_records WHERE is_complete = 1 AND unreadable = 0 GROUP BY backup_folder_uuid")) {
                    if (rs == null) {
                        myError = db.LastError();
                        return;
                    }
                    while (rs.Next()) {
                        // A NULL in either column, as for records inserted without a Node, makes
                        // the sums incomplete, so both totals are withheld.
                        if (rs.ColumnIndexIsNull(0) || rs.ColumnIndexIsNull(1)) {
                            recordsMissingValues = true;
                        } else {
                            containedFilesCount += rs.GetLongForColumnIndex(0);
                            totalSize += rs.GetLongForColumnIndex(1);
                        }
                    }
                }

                ret = new BackupRecordTotals {
                    BackupRecordCount = backupRecordCount
                };
                // When any value is missing, ContainedFilesCount and TotalSize keep whatever
                // values BackupRecordTotals starts them with.
                if (!recordsMissingValues) {
                    ret.ContainedFilesCount = containedFilesCount;
                    ret.TotalSize = totalSize;
                }
            });
            if (ret == null) {
                // The callback leaves ret null without setting myError only when LastError
                // returned null, so a generic error is supplied in that case.
                if (myError == null) {
                    myError = new FError(GetErrorDomain(), -1, "database error (missing error information)");
                }
                error = myError;
            }
            return ret;
        }

        /// <summary>
        /// The same as TotalStoredBytes, restricted to the pack files and unpacked blobs of one
        /// storage class.
        /// </summary>
        public long? TotalBytesForStorageClass(string theStorageClass, ref FError error) {
            long? total = null;
            FError myError = null;
            _dbq.InDatabase((ArqDatabase db) => {
                long t = 0;
                using (ArqResultSet rs = db.ExecuteQuery("SELECT SUM(length) FROM pack_files WHERE storage_class = ?", new List<object> { theStorageClass })) {
                    if (rs == null) {
                        myError = db.LastError();
                        return;
                    }
                    rs.Next();
                    t = rs.GetLongForColumnIndex(0);
                }
                using (ArqResultSet rs = db.ExecuteQuery("SELECT SUM(length) FROM unpacked_blobs WHERE storage_class = ?", new List<object> { theStorageClass })) {
                    if (rs == null) {
                        myError = db.LastError();
                        return;
                    }
                    rs.Next();
                    t += rs.GetLongForColumnIndex(0);
                }
                total = t;
            });
            if (total == null) {
                error = myError;
            }
            return total;
        }

        /// <summary>
        /// Returns up to theLimit trees with id below theTreeDbId that no backup record and no tree
        /// refers to, highest id first. They come back as BlobLocs in the same packed, stretched,
        /// LZ4 shape used elsewhere. theHighestTreeDbId gets the id of the first row, the largest
        /// in the page, or stays theTreeDbId when none are found. Example: start 1000, limit 3 and
        /// unreferenced ids 998, 995 and 990 give three BlobLocs and 998.
        /// </summary>
        public List<BlobLoc> UnreferencedTreeBlobLocs(long theTreeDbId, int theLimit, out long theHighestTreeDbId, ref FError error) {
            List<BlobLoc> ret = null;
            FError myError = null;
            long highestTreeDbId = theTreeDbId;
            _dbq.InDatabase((ArqDatabase db) => {
                // NOT EXISTS stops at the first referring row instead of counting them all.
                using (ArqResultSet rs = db.ExecuteQuery("SELECT pfrd.path, pf.filename, t.offset, t.length, t.blob_identifier, pf.is_large_pack, t.id "
                                                            + " FROM trees t CROSS JOIN pack_files pf CROSS JOIN relative_dirs pfrd "
                                                            + " WHERE t.id < ? "
                                                            + " AND pf.id = t.pack_file_id "
                                                            + " AND pf.relative_dir_id = pfrd.id "
                                                            + " AND NOT EXISTS (SELECT 1 FROM backup_record_tree_refs WHERE referred_to_tree_id = t.id) "
                                                            + " AND NOT EXISTS (SELECT 1 FROM tree_tree_refs WHERE referred_to_tree_id = t.id) "
                                                            + " ORDER BY t.id DESC "
                                                            + " LIMIT ?", new List<object>() { theTreeDbId, theLimit })) {
                    if (rs == null) {
                        myError = db.LastError();
                        if (myError == null) {
                            myError = new FError(GetErrorDomain(), -1, "database error (missing error information)");
                        }
                        return;
                    }
                    ret = new List<BlobLoc>();
                    while (rs.Next()) {
                        string path = rs.GetStringForColumnIndex(0);
                        string filename = rs.GetStringForColumnIndex(1);
                        string relativePath = Strings.GetStringByAppendingPathComponent(path, filename);
                        long offset = rs.GetLongForColumnIndex(2);
                        long length = rs.GetLongForColumnIndex(3);
                        string blobIdentifier = rs.GetStringForColumnIndex(4);
                        bool isLargePack = rs.GetIntForColumnIndex(5) != 0;
                        if (ret.Count == 0) {
                            highestTreeDbId = rs.GetLongForColumnIndex(6);
                        }
                        BlobLoc blobLoc = new BlobLoc(blobIdentifier, true, isLargePack, relativePath, (ulong)offset, (ulong)length, true, CompressionType.kCompressionTypeLZ4);
                        ret.Add(blobLoc);
                    }
                }
            });
            theHighestTreeDbId = highestTreeDbId;
            if (ret == null) {
                error = myError;
            }
            return ret;
        }

        /// <summary>
        /// Deletes a tree and the refs it makes to its children in one transaction, requiring
        /// exactly one trees row to go. Refs that point at this tree from other trees or from
        /// backup records are not removed here. Callers pick trees that have none, as
        /// DeleteUncommittedTreeBlobLocs does.
        /// </summary>
        public bool DeleteTreeWithBlobLoc(BlobLoc theBlobLoc, ref FError error) {
            FError myError = null;
            bool ret = false;
            _dbq.InTransaction((ArqDatabase db, ref bool rollback) => {
                // Ensure "PRAGMA foreign_keys" returns success.
                using (ArqResultSet rs = db.ExecuteQuery("PRAGMA foreign_keys")) {
                    if (rs == null) {
                        myError = db.LastError();
                        return;
                    }
                }
                long? treeId = SelectDbIdForTreeWithBlobLoc(theBlobLoc, db, ref myError);
                if (treeId == null) {
                    rollback = true;
                    return;
                }
                // The tree's outgoing ref rows are removed before the tree row because they hold
                // its id as referring_tree_id.
                if (!db.ExecuteUpdate("DELETE FROM tree_unpacked_blob_refs WHERE referring_tree_id = ?", new List<object>() { treeId.Value })) {
                    rollback = true;
                    myError = db.LastError();
                    return;
                }
                if (!db.ExecuteUpdate("DELETE FROM tree_packed_blob_refs WHERE referring_tree_id = ?", new List<object>() { treeId.Value })) {
                    rollback = true;
                    myError = db.LastError();
                    return;
                }
                if (!db.ExecuteUpdate("DELETE FROM tree_tree_refs WHERE referring_tree_id = ?", new List<object>() { treeId.Value })) {
                    rollback = true;
                    myError = db.LastError();
                    return;
                }
                if (!db.ExecuteUpdate("DELETE FROM trees WHERE id = ?", new List<object>() { treeId.Value })) {
                    rollback = true;
                    myError = db.LastError();
                    return;
                }
                // The tree was found by id just above, so any count other than one deleted row
                // rolls the whole transaction back.
                if (db.Changes != 1) {
                    log.Error("expected to delete 1 row from trees; deleted " + db.Changes);
                    myError = new FError(GetErrorDomain(), -1, "unexpected delete of " + db.Changes + " rows from trees table");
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
        /// Deletes packed blobs that no tree and no backup record refers to, in committed and
        /// uncommitted pack files alike. It doesn't delete pack files;
        /// UnreferencedPackFilesWithIncludeUnknown can then list the ones left empty.
        /// </summary>
        public bool DeleteUnreferencedPackedBlobs(ref FError error) {
            FError myError = null;
            bool ret = false;
            _dbq.InDatabase((ArqDatabase db) => {
                // Ensure "PRAGMA foreign_keys" returns success.
                using (ArqResultSet rs = db.ExecuteQuery("PRAGMA foreign_keys")) {
                    if (rs == null) {
                        myError = db.LastError();
                        return;
                    }
                }
                if (!db.ExecuteUpdate("DELETE FROM packed_blobs "
                                        + " WHERE (SELECT COUNT(*) FROM tree_packed_blob_refs WHERE referred_to_packed_blob_id = packed_blobs.id) = 0 "
                                        + " AND (SELECT COUNT(*) FROM backup_record_packed_blob_refs WHERE referred_to_packed_blob_id = packed_blobs.id) = 0")) {
                    myError = db.LastError();
                    return;
                }
                int rowsdeleted = db.Changes;
                log.Debug("deleted " + rowsdeleted + " unreferenced unpacked blobs");
                ret = true;
            });
            if (!ret) {
                error = myError;
            }
            return ret;
        }

        /// <summary>
        /// Lists pack files that no packed blob or tree points to and whose lock is absent or
        /// earlier than DateTime.UtcNow at the time of the call. Files flagged unknown are included
        /// only when theIncludeUnknown is true. Each entry has "relativePath" and "versionIds", and
        /// the latter can be null. Returns null with an error on query failure.
        /// </summary>
        public List<Dictionary<string, string>> UnreferencedPackFilesWithIncludeUnknown(bool theIncludeUnknown, ref FError error) {
            List<Dictionary<string, string>> ret = null;
            FError myError = null;
            _dbq.InDatabase((ArqDatabase db) => {
                string stmt = "SELECT pfrd.path, pf.filename, pf.version_ids "
                                + " FROM pack_files pf, relative_dirs pfrd "
                                + " WHERE (SELECT COUNT(*) FROM packed_blobs WHERE pack_file_id = pf.id) = 0 "
                                + " AND (SELECT COUNT(*) FROM trees WHERE pack_file_id = pf.id) = 0 "
                                + " AND pf.relative_dir_id = pfrd.id "
                                + " AND (pf.locked_until IS NULL OR pf.locked_until < ?)";
                if (!theIncludeUnknown) {
                    stmt += " AND pf.unknown = 0";
                }
                using (ArqResultSet rs = db.ExecuteQuery(stmt, new List<object> { DateTime.UtcNow })) {
                    if (rs == null) {
                        myError = db.LastError();
                        if (myError == null) {
                            myError = new FError(GetErrorDomain(), -1, "database error (missing error information)");
                        }
                        return;
                    }
                    ret = new List<Dictionary<string, string>>();
                    while (rs.Next()) {
                        string path = rs.GetStringForColumnIndex(0);
                        string filename = rs.GetStringForColumnIndex(1);
                        string relativePath = Strings.GetStringByAppendingPathComponent(path, filename);

                        string versionIds = rs.GetStringForColumnIndex(2);

                        Dictionary<string, string> dict = new Dictionary<string, string>();
                        dict["relativePath"] = relativePath;
                        dict["versionIds"] = versionIds;
                        ret.Add(dict);
                    }
                }
            });
            if (ret == null) {
                error = myError;
            }
            return ret;
        }

        /// <summary>
        /// Deletes the pack_files row at a relative path. The number of rows removed isn't checked,
        /// so a path that isn't recorded still returns true, and the directory lookup can add a
        /// relative_dirs row.
        /// </summary>
        public bool DeletePackFileWithRelativePath(string theRelativePath, ref FError error) {
            FError myError = null;
            bool ret = false;
            _dbq.InDatabase((ArqDatabase db) => {
                // Ensure "PRAGMA foreign_keys" returns success.
                using (ArqResultSet rs = db.ExecuteQuery("PRAGMA foreign_keys")) {
                    if (rs == null) {
                        myError = db.LastError();
                        return;
                    }
                }
                string path = Strings.GetStringByDeletingLastPathComponent(theRelativePath);
                string filename = Strings.GetLastPathComponent(theRelativePath);
                long? dirId = SelectOrInsertDbIdForRelativeDirWithPath(path, db, ref myError);
                if (dirId == null) {
                    return;
                }
                if (!db.ExecuteUpdate("DELETE FROM pack_files WHERE relative_dir_id = ? AND filename = ?", new List<object>() { dirId.Value, filename })) {
                    myError = db.LastError();
                    if (myError == null) {
                        myError = new FError(GetErrorDomain(), -1, "database error (missing error information)");
                    }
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
        /// Lists unpacked blobs that have both the encryption and compression columns set, that no
        /// tree and no backup record refers to, and whose lock is absent or past. Each entry holds
        /// "relativePath" and "versionIds". Returns null with an error on query failure.
        /// </summary>
        public List<Dictionary<string, string>> UnreferencedUnpackedBlobsWithIncludeUnknown(bool theIncludeUnknown, ref FError error) {
            List<Dictionary<string, string>> ret = null;
            FError myError = null;
            _dbq.InDatabase((ArqDatabase db) => {
                string stmt = "SELECT rd.path, b.filename, b.version_ids "
                                + " FROM unpacked_blobs b, relative_dirs rd "
                                + " WHERE (b.relative_dir_id = rd.id) "
                                + " AND b.stretch_encryption_key IS NOT NULL "
                                + " AND b.compression_type IS NOT NULL "
                                + " AND (SELECT COUNT(*) FROM tree_unpacked_blob_refs WHERE referred_to_unpacked_blob_id = b.id) = 0 "
                                + " AND (SELECT COUNT(*) FROM backup_record_unpacked_blob_refs WHERE referred_to_unpacked_blob_id = b.id) = 0 "
                                + " AND (b.locked_until IS NULL OR b.locked_until < ?)";
                if (!theIncludeUnknown) {
                    stmt += " AND b.stretch_encryption_key IS NOT NULL AND b.compression_type IS NOT NULL";
                }
                using (ArqResultSet rs = db.ExecuteQuery(stmt, new List<object>() { DateTime.UtcNow })) {
                    if (rs == null) {
                        myError = db.LastError();
                        if (myError == null) {
                            myError = new FError(GetErrorDomain(), -1, "database error (missing error information)");
                        }
                        return;
                    }
                    ret = new List<Dictionary<string, string>>();
                    while (rs.Next()) {
                        string path = rs.GetStringForColumnIndex(0);
                        string filename = rs.GetStringForColumnIndex(1);
                        string relativePath = Strings.GetStringByAppendingPathComponent(path, filename);
                        string versionIds = rs.GetStringForColumnIndex(2);

                        Dictionary<string, string> dict = new Dictionary<string, string>();
                        dict["relativePath"] = relativePath;
                        dict["versionIds"] = versionIds;
                        ret.Add(dict);
                    }
                }
            });
            if (ret == null) {
                error = myError;
            }
            return ret;
        }

        /// <summary>
        /// Deletes the unpacked blob at a relative path. The unique index on (relative_dir_id,
        /// filename) allows at most one match, so a count other than one means the path wasn't
        /// recorded, and that is reported as -1.
        /// </summary>
        public bool DeleteUnpackedBlobWithRelativePath(string theRelativePath, ref FError error) {
            FError myError = null;
            bool ret = false;
            _dbq.InDatabase((ArqDatabase db) => {
                // Ensure "PRAGMA foreign_keys" returns success.
                using (ArqResultSet rs = db.ExecuteQuery("PRAGMA foreign_keys")) {
                    if (rs == null) {
                        myError = db.LastError();
                        return;
                    }
                }
                string path = Strings.GetStringByDeletingLastPathComponent(theRelativePath);
                string filename = Strings.GetLastPathComponent(theRelativePath);
                long? dirId = SelectOrInsertDbIdForRelativeDirWithPath(path, db, ref myError);
                if (dirId == null) {
                    return;
                }
                if (!db.ExecuteUpdate("DELETE FROM unpacked_blobs WHERE relative_dir_id = ? AND filename = ?", new List<object>() { dirId.Value, filename })) {
                    myError = db.LastError();
                    if (myError == null) {
                        myError = new FError(GetErrorDomain(), -1, "database error (missing error information)");
                    }
                    return;
                }
                if (db.Changes != 1) {
                    log.Error("expected to delete 1 row from unpacked_blobs; deleted " + db.Changes);
                    myError = new FError(GetErrorDomain(), -1, "unexpected delete of " + db.Changes + " rows from unpacked_blobs table");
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
        /// Searches child names for text and reports every backup record path that leads to a
        /// match. It checks, in order, the names of files stored as unpacked blobs, files stored as
        /// packed blobs, and directories, and walks each hit up to its backup records with
        /// ProcessSearchResultBuilder. The delegate receives each result and can cancel between
        /// steps. Returns false if the text is null or empty, a query fails, or the delegate stops
        /// the search.
        /// </summary>
        public bool SearchFor(string theSearchText, BackupRecordReader theBackupRecordReader, long theSLDBId, BackupSetDBSearchDelegate theDelegate, ref FError error) {
            if (theSearchText == null) {
                error = new FError(GetErrorDomain(), -1, "search text is null");
                return false;
            }
            if (theSearchText.Length == 0) {
                error = new FError(GetErrorDomain(), -1, "search text is ''");
                return false;
            }
            // Wraps the text in LIKE wildcards so that any name containing it matches: "report"
            // becomes "%report%". SQLite's LIKE ignores case for ASCII letters by default.
            string searchParam = "%" + theSearchText.Replace("%", "%%") + "%";
            FError myError = null;
            bool ret = false;
            _dbq.InDatabase((ArqDatabase db) => {
                // Requiring blob_index 0 makes a file with several data blobs match once per tree
                // rather than once per blob. ACL and xattrs names are excluded so that only file
                // and directory names are reported.
                using (ArqResultSet rs = db.ExecuteQuery("SELECT tubr.referring_tree_id, names.name "
                                                            + " FROM tree_unpacked_blob_refs tubr, names "
                                                            + " WHERE tubr.name_id = names.id "
                                                            + " AND tubr.blob_index = 0 "
                                                            + " AND names.name LIKE ? "
                                                            + " AND names.name NOT LIKE '%/acl' "
                                                            + " AND names.name NOT LIKE '%/xattrs'", new List<object>() { searchParam })) {
                    if (rs == null) {
                        myError = db.LastError();
                        if (myError == null) {
                            myError = new FError(GetErrorDomain(), -1, "database error (missing error information)");
                        }
                        return;
                    }
                    while (rs.Next()) {
                        long referring_tree_id = rs.GetLongForColumnIndex(0);
                        string name = rs.GetStringForColumnIndex(1);
                        log.Debug("search for '" + theSearchText + "' found unpacked blob named '" + name + "' in tree " + referring_tree_id);
                        SearchResultBuilder builder = new SearchResultBuilder(referring_tree_id, name);
                        // A delegate cancellation or a lookup failure stops the whole search, and
                        // ret stays false.
                        if (!ProcessSearchResultBuilder(builder, theDelegate, theBackupRecordReader, theSLDBId, db, ref myError)) {
                            return;
                        }
                    }
                }

                using (ArqResultSet rs = db.ExecuteQuery("SELECT tpbr.referring_tree_id, names.name "
                                                            + " FROM tree_packed_blob_refs tpbr, names "
                                                            + " WHERE tpbr.name_id = names.id "
                                                            + " AND tpbr.blob_index = 0 "
                                                            + " AND names.name LIKE ? "
                                                            + " AND names.name NOT LIKE '%/acl' "
                                                            + " AND names.name NOT LIKE '%/xattrs'", new List<object>() { searchParam })) {
                    if (rs == null) {
                        myError = db.LastError();
                        if (myError == null) {
                            myError = new FError(GetErrorDomain(), -1, "database error (missing error information)");
                        }
                        return;
                    }
                    while (rs.Next()) {
                        long referring_tree_id = rs.GetLongForColumnIndex(0);
                        string name = rs.GetStringForColumnIndex(1);
                        log.Debug("search for '" + theSearchText + "' found packed blob named '" + name + "' in tree " + referring_tree_id);
                        SearchResultBuilder builder = new SearchResultBuilder(referring_tree_id, name);
                        if (!ProcessSearchResultBuilder(builder, theDelegate, theBackupRecordReader, theSLDBId, db, ref myError)) {
                            return;
                        }
                    }
                }

                // Directory refs have no blob_index, so every tree ref whose name matches counts.
                using (ArqResultSet rs = db.ExecuteQuery("SELECT ttr.referring_tree_id, names.name "
                                                            + " FROM tree_tree_refs ttr, names "
                                                            + " WHERE ttr.name_id = names.id "
                                                            + " AND names.name LIKE ? "
                                                            + " AND names.name NOT LIKE '%/acl' "
                                                            + " AND names.name NOT LIKE '%/xattrs'", new List<object>() { searchParam })) {
                    if (rs == null) {
                        myError = db.LastError();
                        if (myError == null) {
                            myError = new FError(GetErrorDomain(), -1, "database error (missing error information)");
                            log.Debug("search error: " + myError);
                        }
                        return;
                    }
                    while (rs.Next()) {
                        long referring_tree_id = rs.GetLongForColumnIndex(0);
                        string name = rs.GetStringForColumnIndex(1);
                        log.Debug("search for '" + theSearchText + "' found tree named '" + name + "' in tree " + referring_tree_id);
                        SearchResultBuilder builder = new SearchResultBuilder(referring_tree_id, name);
                        if (!ProcessSearchResultBuilder(builder, theDelegate, theBackupRecordReader, theSLDBId, db, ref myError)) {
                            return;
                        }
                    }
                }

                ret = true;
            });
            if (!ret) {
                error = myError;
            }
            return ret;
        }

        /// <summary>
        /// Walks from a tree holding a matching name up to the backup records that reach it. A list
        /// used as a stack holds partial paths. Each step takes the last entry, finds the trees
        /// that hold its top tree, and pushes one copy per parent, extended with the parent's id
        /// and the child's name. A tree with no parent is a root, and each record referring to it
        /// yields a SearchResult. Example: a.txt in tree 30, held as "docs" by tree 10, which
        /// record R refers to, gives one result for R.
        /// </summary>
        private bool ProcessSearchResultBuilder(SearchResultBuilder theSRB, BackupSetDBSearchDelegate theDelegate, BackupRecordReader theBackupRecordReader, long theSLDbId, ArqDatabase db, ref FError error) {
            List<SearchResultBuilder> srbs = new List<SearchResultBuilder>();
            srbs.Add(theSRB);
            while (srbs.Count > 0) {
                log.Debug("search result builders count: " + srbs.Count);
                // Checked before every step, so a long walk can be cancelled.
                if (!theDelegate.BackupSetDBSearchShouldContinue(ref error)) {
                    return false;
                }
                SearchResultBuilder rightmostSRB = srbs.Last();
                srbs.Remove(rightmostSRB);
                List<KeyValuePair<long, string>> kvps = ReferringTreeIdNamePairsForTreeId(rightmostSRB.TopTreeId, db, ref error);
                if (kvps == null) {
                    return false;
                }
                // No referring tree means this is a top tree, so the path is complete and only its
                // backup records remain to be found. A top tree with no records gives no result.
                if (kvps.Count == 0) {
                    // Build a "complete" SearchResult.
                    List<string> relativePaths = ReferringBackupRecordRelativePathsForTreeId(rightmostSRB.TopTreeId, db, ref error);
                    if (relativePaths == null) {
                        return false;
                    }
                    foreach (string relativePath in relativePaths) {
                        // Each record is read through theBackupRecordReader. A read failure ends
                        // the search with that error.
                        BackupRecord br = theBackupRecordReader.BackupRecordWithRelativePath(relativePath, null, ref error);
                        if (br == null) {
                            return false;
                        }
                        SearchResult searchResult = new SearchResult(br, rightmostSRB.RelativePath, theSLDbId);
                        log.Debug("completed search result: " + searchResult);
                        if (!theDelegate.BackupSetDBSearchResultFound(searchResult, ref error)) {
                            return false;
                        }
                    }
                }
                else {
                    foreach (KeyValuePair<long, string> kvp in kvps) {
                        long referringTreeId = kvp.Key;
                        string name = kvp.Value;
                        // Copies the builder so that paths branching at a shared tree don't
                        // overwrite each other.
                        SearchResultBuilder childSRB = new SearchResultBuilder(rightmostSRB);
                        childSRB.PushTreeIdAndName(referringTreeId, name);
                        srbs.Add(childSRB);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the trees that hold theTreeDbId as a child, each with the name it is held under,
        /// using the ttr_referred_to_tree_id index. An empty list means no tree refers to it.
        /// </summary>
        private List<KeyValuePair<long, string>> ReferringTreeIdNamePairsForTreeId(long theTreeDbId, ArqDatabase db, ref FError error) {
            using (ArqResultSet rs = db.ExecuteQuery("SELECT ttr.referring_tree_id, names.name "
                                                     + " FROM tree_tree_refs ttr, names "
                                                     + " WHERE ttr.referred_to_tree_id = ? "
                                                     + " AND names.id = ttr.name_id", new List<object>() { theTreeDbId })) {
                if (rs == null) {
                    error = db.LastError();
                    if (error == null) {
                        error = new FError(GetErrorDomain(), -1, "database error (missing error information)");
                    }
                    return null;
                }
                List<KeyValuePair<long, string>> kvps = new List<KeyValuePair<long, string>>();
                while (rs.Next()) {
                    long referring_tree_id = rs.GetLongForColumnIndex(0);
                    string name = rs.GetStringForColumnIndex(1);
                    kvps.Add(new KeyValuePair<long, string>(referring_tree_id, name));
                }
                return kvps;
            }
        }

        /// <summary>
        /// Returns the relative paths of the backup records that refer directly to the tree, or an
        /// empty list when none do.
        /// </summary>
        private List<string> ReferringBackupRecordRelativePathsForTreeId(long theTreeDbId, ArqDatabase db, ref FError error) {
            using (ArqResultSet rs = db.ExecuteQuery("SELECT br.relative_path "
                                                        + " FROM backup_records br, backup_record_tree_refs brtr "
                                                        + " WHERE brtr.referred_to_tree_id = ? "
                                                        + " AND br.id = brtr.backup_record_id", new List<object>() { theTreeDbId })) {
                if (rs == null) {
                    error = db.LastError();
                    if (error == null) {
                        error = new FError(GetErrorDomain(), -1, "database error (missing error information)");
                    }
                    return null;
                }
                List<string> relativePaths = new List<string>();
                while (rs.Next()) {
                    string relativePath = rs.GetStringForColumnIndex(0);
                    relativePaths.Add(relativePath);
                }
                return relativePaths;
            }
        }

        /// <summary>
        /// Returns the newest record of a backup folder by date_created, complete or not. Returns
        /// null with -2 when the folder has none, or with the database error when the query fails.
        /// </summary>
        public string RelativePathOfLatestBackupRecordForBackupFolderUUID(string theBackupFolderUUID, bool theIncludeUnreadable, ref FError error) {
            FError myError = null;
            string relativePath = null;
            _dbq.InDatabase((ArqDatabase db) => {
                using (ArqResultSet rs = db.ExecuteQuery("SELECT relative_path FROM backup_records WHERE backup_folder_uuid = ?" + (theIncludeUnreadable ? "" : " AND unreadable = 0") + " ORDER BY date_created DESC", new List<object>() { theBackupFolderUUID })) {
                    if (rs == null) {
                        myError = db.LastError();
                        if (myError == null) {
                            myError = new FError(GetErrorDomain(), -1, "database error (missing error information)");
                        }
                        return;
                    }
                    if (rs.Next()) {
                        relativePath = rs.GetStringForColumnIndex(0);
                    }
                    else {
                        myError = new FError(GetErrorDomain(), -2, "no latest backup record found");
                    }
                }
            });
            if (relativePath == null) {
                error = myError;
            }
            return relativePath;
        }
        /// <summary>
        /// Like RelativePathOfLatestBackupRecordForBackupFolderUUID, but limited to records with
        /// is_complete = 1.
        /// </summary>
        public string RelativePathOfLatestCompleteBackupRecordForBackupFolderUUID(string theBackupFolderUUID, bool theIncludeUnreadable, ref FError error) {
            FError myError = null;
            string relativePath = null;
            _dbq.InDatabase((ArqDatabase db) => {
                using (ArqResultSet rs = db.ExecuteQuery("SELECT relative_path FROM backup_records WHERE is_complete = 1 AND backup_folder_uuid = ?" + (theIncludeUnreadable ? "" : " AND unreadable = 0") + " ORDER BY date_created DESC", new List<object>() { theBackupFolderUUID })) {
                    if (rs == null) {
                        myError = db.LastError();
                        if (myError == null) {
                            myError = new FError(GetErrorDomain(), -1, "database error (missing error information)");
                        }
                        return;
                    }
                    if (rs.Next()) {
                        relativePath = rs.GetStringForColumnIndex(0);
                    }
                    else {
                        myError = new FError(GetErrorDomain(), -2, "no latest complete backup record found");
                    }
                }
            });
            if (relativePath == null) {
                error = myError;
            }
            return relativePath;
        }

        /// <summary>
        /// Like the two methods above, but limited to records with is_complete = 0; finding none
        /// gives -2.
        /// </summary>
        public string RelativePathOfLatestIncompleteBackupRecordForBackupFolderUUID(string theBackupFolderUUID, bool theIncludeUnreadable, ref FError error) {
            FError myError = null;
            string relativePath = null;
            _dbq.InDatabase((ArqDatabase db) => {
                using (ArqResultSet rs = db.ExecuteQuery("SELECT relative_path FROM backup_records WHERE is_complete = 0 AND backup_folder_uuid = ?" + (theIncludeUnreadable ? "" : " AND unreadable = 0") + " ORDER BY date_created DESC", new List<object>() { theBackupFolderUUID })) {
                    if (rs == null) {
                        myError = db.LastError();
                        if (myError == null) {
                            myError = new FError(GetErrorDomain(), -1, "database error (missing error information)");
                        }
                        return;
                    }
                    if (rs.Next()) {
                        relativePath = rs.GetStringForColumnIndex(0);
                    }
                    else {
                        myError = new FError(GetErrorDomain(), -2, "no latest complete backup record found");
                    }
                }
            });
            if (relativePath == null) {
                error = myError;
            }
            return relativePath;
        }

        /// <summary>
        /// Returns all incomplete records of a folder, newest first. Returns an empty list when
        /// there are none, and null only on a query error.
        /// </summary>
        public List<string> RelativePathsOfIncompleteBackupRecordsForBackupFolderUUID(string theBackupFolderUUID, bool theIncludeUnreadable, ref FError error) {
            FError myError = null;
            List<string> relativePaths = null;
            _dbq.InDatabase((ArqDatabase db) => {
                using (ArqResultSet rs = db.ExecuteQuery("SELECT relative_path FROM backup_records WHERE is_complete = 0 AND backup_folder_uuid = ?" + (theIncludeUnreadable ? "" : " AND unreadable = 0") + " ORDER BY date_created DESC", new List<object>() { theBackupFolderUUID })) {
                    if (rs == null) {
                        myError = db.LastError();
                        if (myError == null) {
                            myError = new FError(GetErrorDomain(), -1, "database error (missing error information)");
                        }
                        return;
                    }
                    relativePaths = new List<string>();
                    while (rs.Next()) {
                        relativePaths.Add(rs.GetStringForColumnIndex(0));
                    }
                }
            });
            if (relativePaths == null) {
                error = myError;
            }
            return relativePaths;
        }

        /// <summary>
        /// Lets callers run their own transaction on this database's queue, so db-taking methods
        /// such as InsertPackedBlobLoc and UpdateNewestValidUnpackedBlobWithBlobLoc can be combined
        /// in one commit.
        /// </summary>
        public void InTransaction(ArqDatabaseQueue.TransactionAction action) {
            _dbq.InTransaction(action);
        }

        /// <summary>
        /// Returns the SQLite cache_size in pages (negative = KB).
        /// </summary>
        public long? GetCacheSize(ref FError error) {
            long? ret = null;
            FError myError = null;
            _dbq.InDatabase((ArqDatabase db) => {
                using (ArqResultSet rs = db.ExecuteQuery("PRAGMA cache_size")) {
                    if (rs == null) {
                        myError = db.LastError();
                        return;
                    }
                    if (rs.Next()) {
                        ret = rs.GetLongForColumnIndex(0);
                    }
                }
            });
            if (ret == null) {
                error = myError ?? new FError(GetErrorDomain(), -1, "PRAGMA cache_size returned no value");
            }
            return ret;
        }

        /// <summary>
        /// Sets the SQLite cache_size in pages (negative = KB).
        /// </summary>
        public bool SetCacheSize(long theCacheSize, ref FError error) {
            bool ret = false;
            FError myError = null;
            _dbq.InDatabase((ArqDatabase db) => {
                // The value is written into the statement text rather than bound. As a long, it
                // can only contain digits and a leading minus sign. cache_size applies to this
                // connection only.
                ret = db.ExecuteUpdate("PRAGMA cache_size=" + theCacheSize);
                if (!ret) {
                    myError = db.LastError();
                }
            });
            if (!ret) {
                error = myError ?? new FError(GetErrorDomain(), -1, "PRAGMA cache_size failed");
            }
            return ret;
        }

        /// <summary>
        /// Reports page counts and the auto_vacuum mode (0 = none, 1 = full, 2 = incremental).
        /// All returned as 0 on error (check error).
        /// </summary>
        public bool GetPageStats(out long outPageSize, out long outPageCount, out long outFreePageCount, out int outAutoVacuum, ref FError error) {
            long[] values = new long[4];
            bool ret = false;
            FError myError = null;
            _dbq.InDatabase((ArqDatabase db) => {
                string[] pragmas = { "page_size", "page_count", "freelist_count", "auto_vacuum" };
                for (int i = 0; i < pragmas.Length; i++) {
                    using (ArqResultSet rs = db.ExecuteQuery("PRAGMA " + pragmas[i])) {
                        if (rs == null) {
                            myError = db.LastError();
                            return;
                        }
                        if (!rs.Next()) {
                            myError = new FError(GetErrorDomain(), -1, "PRAGMA " + pragmas[i] + " returned no value");
                            return;
                        }
                        values[i] = rs.GetLongForColumnIndex(0);
                    }
                }
                ret = true;
            });
            outPageSize = values[0];
            outPageCount = values[1];
            outFreePageCount = values[2];
            // auto_vacuum is a small mode number, so the narrowing cast to int keeps its value.
            outAutoVacuum = (int)values[3];
            if (!ret) {
                error = myError ?? new FError(GetErrorDomain(), -1, "failed to read page counts");
            }
            return ret;
        }

        /// <summary>
        /// Moves WAL content into the database file and truncates the WAL; it runs after vacuuming.
        /// Failures are only logged. The first result column is nonzero when the checkpoint could
        /// not finish because the database was busy.
        /// </summary>
        private void CheckpointAndTruncateWAL() {
            _dbq.InDatabase((ArqDatabase db) => {
                using (ArqResultSet rs = db.ExecuteQuery("PRAGMA wal_checkpoint(TRUNCATE)")) {
                    if (rs == null) {
                        log.Warn("error checkpointing " + _dbPath + ": " + db.LastError().Description);
                        return;
                    }
                    if (rs.Next() && rs.GetLongForColumnIndex(0) != 0) {
                        log.Info("WAL checkpoint of " + _dbPath + " was busy; the WAL will be truncated later");
                    }
                }
            });
        }

        /// <summary>
        /// Returns SQLite's data_version: it changes when another connection to this database commits a change.
        /// </summary>
        public long? DataVersion(ArqDatabase db, ref FError error) {
            // Reads data_version on the caller's db, so it has to run inside a queue callback.
            // Comparing two readings shows whether another connection committed in between.
            long? ret = null;
            using (ArqResultSet rs = db.ExecuteQuery("PRAGMA data_version")) {
                if (rs == null) {
                    error = db.LastError();
                    return null;
                }
                if (rs.Next()) {
                    ret = rs.GetLongForColumnIndex(0);
                }
            }
            if (ret == null) {
                error = new FError(GetErrorDomain(), -1, "PRAGMA data_version returned no value");
            }
            return ret;
        }

        /// <summary>
        /// Enables incremental auto_vacuum and vacuums the database.
        /// </summary>
        public bool VacuumAndEnableIncrementalAutoVacuum(Func<bool> theShouldStop, ref FError error) {
            // Switches auto_vacuum to INCREMENTAL and runs VACUUM, which rebuilds the file so that
            // the new mode takes effect. If theShouldStop is given, it is polled every second
            // while VACUUM runs. On success the WAL is checkpointed and truncated.
            bool ret = false;
            FError myError = null;
            _dbq.InDatabase((ArqDatabase db) => {
                if (!db.ExecuteUpdate("PRAGMA auto_vacuum = INCREMENTAL")) {
                    myError = db.LastError();
                    return;
                }
                Timer vacuumInterruptTimer = null;
                if (theShouldStop != null) {
                    // Check periodically whether to stop, and interrupt the VACUUM if so.
                    vacuumInterruptTimer = new Timer((object state) => {
                        if (theShouldStop.Invoke()) {
                            db.Interrupt();
                        }
                    }, null, 1000, 1000);
                }
                bool vacuumed = db.ExecuteUpdate("VACUUM");
                // Disposing the timer stops the polling once VACUUM has returned, whether it
                // succeeded or not.
                if (vacuumInterruptTimer != null) {
                    vacuumInterruptTimer.Dispose();
                }
                if (!vacuumed) {
                    myError = db.LastError();
                    return;
                }
                ret = true;
            });
            if (!ret) {
                error = myError ?? new FError(GetErrorDomain(), -1, "VACUUM failed");
                return false;
            }
            // Only a successful vacuum is followed by the checkpoint and truncation.
            CheckpointAndTruncateWAL();
            return true;
        }

        /// <summary>
        /// Frees unused pages theChunkPages at a time, returning them to the file system, until none are left.
        /// </summary>
        public bool IncrementalVacuum(long theChunkPages, Func<bool> theShouldStop, ref FError error) {
            // Frees free pages in chunks, each in its own queue call, until freelist_count reaches
            // 0 or theShouldStop says to stop, then checkpoints and truncates the WAL. Example:
            // 2,500 free pages with a chunk of 1,000 take three passes, leaving 1,500, then 500,
            // then 0. SQLite's incremental_vacuum frees the whole freelist when its argument is 0
            // or negative.
            do {
                // Testing theShouldStop before each chunk lets the work be stopped between chunks.
                if (theShouldStop != null && theShouldStop.Invoke()) {
                    log.Info("incremental vacuum of " + _dbPath + " stopped early");
                    break;
                }
                bool ret = false;
                FError myError = null;
                // Starts at 0, so if freelist_count returns no row, the loop ends after this pass.
                long freePages = 0;
                _dbq.InDatabase((ArqDatabase db) => {
                    if (!db.ExecuteUpdate("PRAGMA incremental_vacuum(" + theChunkPages + ")")) {
                        myError = db.LastError();
                        return;
                    }
                    // incremental_vacuum doesn't report how many pages it actually freed, so check the freelist afterward.
                    using (ArqResultSet rs = db.ExecuteQuery("PRAGMA freelist_count")) {
                        if (rs == null) {
                            myError = db.LastError();
                            return;
                        }
                        if (rs.Next()) {
                            freePages = rs.GetLongForColumnIndex(0);
                        }
                    }
                    ret = true;
                });
                // A failed chunk ends the method without a checkpoint; chunks already freed stay
                // freed.
                if (!ret) {
                    error = myError ?? new FError(GetErrorDomain(), -1, "incremental vacuum failed");
                    return false;
                }
                if (freePages == 0) {
                    break;
                }
            } while (true);
            // Reached both when the freelist is empty and when theShouldStop ended the loop early.
            CheckpointAndTruncateWAL();
            return true;
        }

        /// <summary>
        /// Sets valid on one packed blob by id. A count other than one, meaning the id doesn't
        /// exist, is an error. Lookups that filter on valid = 1 skip rows set to false.
        /// </summary>
        public bool SetValidForPackedBlobDbId(bool theValid, long thePackedBlobDbId, ref FError error) {
            bool ret = false;
            FError myError = null;
            _dbq.InDatabase((ArqDatabase db) => {
                if (!db.ExecuteUpdate("UPDATE packed_blobs SET valid = ? WHERE id = ?", new List<object>() { theValid ? 1 : 0, thePackedBlobDbId })) {
                    myError = db.LastError();
                    return;
                }
                if (db.Changes != 1) {
                    myError = new FError(GetErrorDomain(), -1, "must update exactly 1 row in packed_blobs");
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
        /// The same as SetValidForPackedBlobDbId, for unpacked_blobs.
        /// </summary>
        public bool SetValidForUnpackedBlobDbId(bool theValid, long theUnpackedBlobDbId, ref FError error) {
            bool ret = false;
            FError myError = null;
            _dbq.InDatabase((ArqDatabase db) => {
                if (!db.ExecuteUpdate("UPDATE unpacked_blobs SET valid = ? WHERE id = ?", new List<object>() { theValid ? 1 : 0, theUnpackedBlobDbId })) {
                    myError = db.LastError();
                    return;
                }
                if (db.Changes != 1) {
                    myError = new FError(GetErrorDomain(), -1, "must update exactly 1 row in unpacked_blobs");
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
        /// Sets valid on the unpacked blob at a relative path. The unique (relative_dir_id,
        /// filename) index means exactly one row matches if the path is recorded. A missing
        /// directory gets a relative_dirs row from the lookup before the update finds nothing.
        /// </summary>
        public bool SetValidForUnpackedBlobWithRelativePath(bool theValid, string theRelativePath, ref FError error) {
            bool ret = false;
            FError myError = null;
            _dbq.InDatabase((ArqDatabase db) => {
                string dirName = Strings.GetStringByDeletingLastPathComponent(theRelativePath);
                string lastPathComponent = Strings.GetLastPathComponent(theRelativePath);
                Nullable<long> dirId = SelectOrInsertDbIdForRelativeDirWithPath(dirName, db, ref myError);
                if (dirId == null) {
                    return;
                }
                List<object> parms = new List<object> { theValid, dirId, lastPathComponent };
                if (!db.ExecuteUpdate("UPDATE unpacked_blobs SET valid = ? WHERE relative_dir_id = ? AND filename = ?", parms)) {
                    myError = db.LastError();
                    return;
                }
                if (db.Changes != 1) {
                    log.Error("expected to set valid on 1 row from unpacked_blobs: set on " + db.Changes);
                    myError = new FError(GetErrorDomain(), -1, "unexpected set valid of " + db.Changes + " rows in unpacked_blobs table");
                    return;
                }
                ret = true;
            });
            if (!ret) {
                error = myError;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Finds the tree by identifier, offset, length and pack file path, then sets its valid
        /// flag. BlobLocForNewestValidTreeWithBlobIdentifier skips trees whose flag is false.
        /// </summary>
        public bool SetValidForTreeWithBlobLoc(bool theValid, BlobLoc theTreeBlobLoc, ref FError error) {
            bool ret = false;
            FError myError = null;
            _dbq.InDatabase((ArqDatabase db) => {
                long? treeId = SelectDbIdForTreeWithBlobLoc(theTreeBlobLoc, db, ref myError);
                if (treeId == null) {
                    return;
                }
                if (!db.ExecuteUpdate("UPDATE trees SET valid = ? WHERE id = ?", new List<object>() { theValid ? 1 : 0, treeId.Value })) {
                    myError = db.LastError();
                    return;
                }
                if (db.Changes != 1) {
                    myError = new FError(GetErrorDomain(), -1, "must update exactly 1 row in trees");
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
        /// The database lives in the cache directory for this storage location and plan. The same
        /// directory holds the recreated-after-error marker.
        /// </summary>
        public static string DBPathForStorageLocationIdAndBackupPlanUUID(long theSLDbId, string theBackupPlanUUID) {
            return CachedFile.CacheDirForStorageLocationDbId(theSLDbId, theBackupPlanUUID) + "/backupset.db";
        }

        /// <summary>
        /// An empty marker file next to backupset.db, touched by Init after it recreates a damaged
        /// database.
        /// </summary>
        private static string RecreatedAfterOpenErrorMarkerPath(long theSLDbId, string theBackupPlanUUID) {
            return CachedFile.CacheDirForStorageLocationDbId(theSLDbId, theBackupPlanUUID) + "/dbRecreatedAfterOpenError";
        }

        public static bool RecreatedAfterOpenErrorMarkerExists(long theSLDbId, string theBackupPlanUUID) {
            return FileManager.SharedFileManager.ItemExistsAtPath(RecreatedAfterOpenErrorMarkerPath(theSLDbId, theBackupPlanUUID));
        }

        /// <summary>
        /// A failure to remove the marker is logged and otherwise ignored, so
        /// DeleteForStorageLocationIdAndBackupPlanUUID still reports success.
        /// </summary>
        public static void RemoveRecreatedAfterOpenErrorMarker(long theSLDbId, string theBackupPlanUUID) {
            string path = RecreatedAfterOpenErrorMarkerPath(theSLDbId, theBackupPlanUUID);
            FError error = null;
            if (FileManager.SharedFileManager.ItemExistsAtPath(path)) {
                if (!FileManager.SharedFileManager.RemoveItemAtPath(path, ref error)) {
                    log.Error("failed to remove " + path + ": " + (error != null ? error.Description : "unknown error"));
                }
            }
        }

        /// <summary>
        /// Deleting and recreating the database is done only for SQLite errors that suggest the database itself is damaged.
        /// Transient or environmental errors (busy, locked, out of memory, permissions, read-only, interrupted, I/O, disk full,
        /// can't open, locking protocol) don't, so the database is kept then.
        /// </summary>
        private static bool ShouldRecreateAfterOpenError(FError theError) {
            // Only SQLite errors from ArqDatabase with a nonnegative code can lead to recreation.
            // Null, errors made in this class and file manager errors all return false.
            if (theError == null || theError.Domain != ArqDatabase.GetErrorDomain() || theError.Code < 0) {
                return false;
            }
            // Keep the primary error code: extended error codes add the secondary code in the upper bits.
            switch ((SQLiteErrorCode)(theError.Code & 0xFF)) {
                // Example: SQLITE_IOERR_SHORT_READ is 522, which is 10 plus 2 shifted left by 8.
                // 522 & 0xFF is 10, IoErr, so the file is kept. A corrupt file (11) or a
                // not-a-database error (26) falls through to the default and is recreated.
                case SQLiteErrorCode.Perm:
                case SQLiteErrorCode.Busy:
                case SQLiteErrorCode.Locked:
                case SQLiteErrorCode.NoMem:
                case SQLiteErrorCode.ReadOnly:
                case SQLiteErrorCode.Interrupt:
                case SQLiteErrorCode.IoErr:
                case SQLiteErrorCode.Full:
                case SQLiteErrorCode.CantOpen:
                case SQLiteErrorCode.Protocol:
                    return false;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Counts the valid packed blobs in the pack file that match every attribute of the
        /// BlobLoc; a count above zero is true. COUNT without GROUP BY returns one row, so the
        /// result of Next isn't checked.
        /// </summary>
        private bool? ContainsValidPackedBlobLoc(BlobLoc thePackedBlobLoc, long thePackFileDbId, ArqDatabase db, ref FError error) {
            using (ArqResultSet rs = db.ExecuteQuery("SELECT COUNT(*) FROM packed_blobs "
                                                     + " WHERE pack_file_id = ? "
                                                     + " AND blob_identifier = ? "
                                                     + " AND offset = ? "
                                                     + " AND length = ? "
                                                     + " AND stretch_encryption_key = ? "
                                                     + " AND compression_type = ? "
                                                     + " AND valid = 1",
                                                 new List<object>() { thePackFileDbId, thePackedBlobLoc.BlobIdentifier, thePackedBlobLoc.Offset, thePackedBlobLoc.Length, thePackedBlobLoc.StretchEncryptionKey ? 1 : 0, (int)thePackedBlobLoc.CompressionType })) {
                if (rs == null) {
                    error = db.LastError();
                    if (error == null) {
                        error = new FError(GetErrorDomain(), -1, "database error (missing error information)");
                    }
                    return null;
                }
                rs.Next();
                return (rs.GetLongForColumnIndex(0) > 0);
            }
        }

        /// <summary>
        /// Inserts a packed blob row for the given pack file and returns its id. The
        /// packed_blobs_unique index covers (pack_file_id, offset, length). On a conflict, the row
        /// with all the same attributes is looked up and its id returned. Example: a conflicting
        /// row at offset 0, length 100 with a different identifier is not matched, so the insert
        /// fails with -1.
        /// </summary>
        public long? InsertPackedBlobLoc(BlobLoc thePackedBlobLoc, long thePackFileDbId, ArqDatabase db, ref FError error) {
            FError myError = null;
            long? ret = null;
            // backup_folder_uuid is NOT NULL, and the same "unused" text is written for every
            // packed blob.
            List<object> parms = new List<object>() { thePackFileDbId, thePackedBlobLoc.BlobIdentifier, thePackedBlobLoc.Offset, thePackedBlobLoc.Length, thePackedBlobLoc.StretchEncryptionKey ? 1 : 0, (int)thePackedBlobLoc.CompressionType, "unused" };
            if (!db.ExecuteUpdate("INSERT INTO packed_blobs (pack_file_id, blob_identifier, offset, length, stretch_encryption_key, compression_type, backup_folder_uuid) VALUES (?, ?, ?, ?, ?, ?, ?)", parms)) {
                myError = db.LastError();
                if (myError == null) {
                    myError = new FError(GetErrorDomain(), -1, "database error (missing error information)");
                }
                if (myError.Code == (int)SQLiteConstants.SQLITE_CONSTRAINT) {
                    // The unique constraint was triggered: look up the existing row.
                    parms = new List<object>() { thePackFileDbId, thePackedBlobLoc.BlobIdentifier, thePackedBlobLoc.Offset, thePackedBlobLoc.Length, thePackedBlobLoc.StretchEncryptionKey ? 1 : 0, (int)thePackedBlobLoc.CompressionType };
                    using (ArqResultSet rs = db.ExecuteQuery("SELECT id FROM packed_blobs WHERE pack_file_id = ? AND blob_identifier = ? AND offset = ? AND length = ? AND stretch_encryption_key = ? AND compression_type = ?", parms)) {
                        if (rs == null) {
                            error = db.LastError();
                            if (error == null) {
                                error = new FError(GetErrorDomain(), -1, "database error (missing error information)");
                            }
                            return null;
                        }
                        if (rs.Next()) {
                            ret = rs.GetLongForColumnIndex(0);
                        }
                        else {
                            myError = new FError(GetErrorDomain(), -1, "insert failed; packed blob already exists but with different attributes");
                        }
                    }
                    if (ret == null) {
                        error = myError;
                        return null;
                    }
                }
                else {
                    error = myError;
                    return null;
                }
            }
            else {
                ret = db.LastInsertRowId;
            }
            return ret;
        }

        /// <summary>
        /// Inserts a valid unpacked blob without stretch_encryption_key or compression_type,
        /// leaving both NULL; these are the rows the null-column methods find. On a path conflict,
        /// it returns the existing row's id without changing that row.
        /// </summary>
        private long? InsertValidUnpackedBlobWithBlobIdentifier(string theBlobIdentifier, string theRelativePath, string theStorageClass, long theLength, string theChecksum, ArqDatabase db, ref FError error) {
            string dirName = Strings.GetStringByDeletingLastPathComponent(theRelativePath);
            string lastPathComponent = Strings.GetLastPathComponent(theRelativePath);
            long? dirId = SelectOrInsertDbIdForRelativeDirWithPath(dirName, db, ref error);
            if (dirId == null) {
                return null;
            }
            long? ret = null;
            FError myError = null;
            object checksumValue = theChecksum;
            List<object> parms = new List<object>() { theStorageClass, dirId.Value, lastPathComponent, theBlobIdentifier, theLength, checksumValue, 1 };
            if (!db.ExecuteUpdate("INSERT INTO unpacked_blobs (storage_class, relative_dir_id, filename, blob_identifier, length, item_checksum, valid) VALUES (?, ?, ?, ?, ?, ?, ?)", parms)) {
                myError = db.LastError();
                if (myError == null) {
                    myError = new FError(GetErrorDomain(), -50, "database error (missing error information)");
                }
                // error is set before the conflict is handled. The public wrapper copies it out
                // only when the result is null, so a resolved conflict doesn't surface it.
                error = myError;
                if (myError.Code == (int)SQLiteConstants.SQLITE_CONSTRAINT) {
                    // Ignore because it just means this object already exists; look up its id.
                    using (ArqResultSet rs = db.ExecuteQuery("SELECT id FROM unpacked_blobs WHERE relative_dir_id = ? AND filename = ?", new List<object>() { dirId.Value, lastPathComponent })) {
                        if (rs == null) {
                            error = db.LastError();
                            if (error == null) {
                                error = new FError(GetErrorDomain(), -1, "database error (missing error information)");
                            }
                            return null;
                        }
                        if (rs.Next()) {
                            ret = rs.GetLongForColumnIndex(0);
                        }
                    }
                    if (ret == null) {
                        return null;
                    }
                }
                else {
                    return null;
                }
            }
            else {
                ret = db.LastInsertRowId;
            }
            return ret;
        }

        /// <summary>
        /// Walks the valid rows with this identifier and storage class from newest to oldest. The
        /// first row with both stretch_encryption_key and compression_type set wins, giving its id
        /// and a BlobLoc. If no row has both, the newest id is returned and outBlobLoc stays null.
        /// Example: ids 9 (both NULL), 7 (both set) and 4 return 7 with a BlobLoc; if 7 were also
        /// NULL, 9 would come back with no BlobLoc. No rows at all gives -2.
        /// </summary>
        public long? SelectDbIdForNewestValidUnpackedBlobWithBlobIdentifier(string theBlobIdentifier, string theStorageClass, out BlobLoc outBlobLoc, ArqDatabase db, ref FError error) {
            long? ret = null;
            outBlobLoc = null;
            using (ArqResultSet rs = db.ExecuteQuery("SELECT rd.path, ub.filename, ub.length, ub.stretch_encryption_key, ub.compression_type, ub.id "
                                                     + "FROM unpacked_blobs ub, relative_dirs rd "
                                                     + "WHERE ub.valid = 1 AND ub.relative_dir_id = rd.id AND ub.blob_identifier = ? AND ub.storage_class = ? "
                                                     + "ORDER BY ub.id DESC",
                                                 new List<object>() { theBlobIdentifier, theStorageClass })) {
                if (rs == null) {
                    FError myError = db.LastError();
                    if (myError == null) {
                        myError = new FError(GetErrorDomain(), -1, "database error (missing error information)");
                    }
                    error = myError;
                    return null;
                }
                while (rs.Next()) {
                    string path = rs.GetStringForColumnIndex(0);
                    string filename = rs.GetStringForColumnIndex(1);
                    string relativePath = Strings.GetStringByAppendingPathComponent(path, filename);
                    if (!rs.ColumnIndexIsNull(3) && !rs.ColumnIndexIsNull(4)) {
                        // Found a row with stretch_encryption_key and compression_type set (not null), so we can return them.
                        outBlobLoc = new BlobLoc(theBlobIdentifier, false, false, relativePath, 0, (ulong)rs.GetLongForColumnIndex(2), rs.GetIntForColumnIndex(3) != 0, (CompressionType)rs.GetIntForColumnIndex(4));
                        ret = rs.GetLongForColumnIndex(5);
                        break;
                    }
                    if (ret == null) {
                        // Remember the first row we found (it's the newest).
                        ret = rs.GetLongForColumnIndex(5);
                    }
                }
            }
            if (ret == null) {
                error = new FError(GetErrorDomain(), -2, "unpacked blob " + theBlobIdentifier + " (" + theStorageClass + ") not found in backup set db");
            }
            return ret;
        }
        /// <summary>
        /// Inserts a fully described valid unpacked blob. If its path is already recorded, the
        /// existing row is updated with the new storage class, identifier, length, flags and
        /// checksum, and its id is returned.
        /// </summary>
        public long? InsertValidUnpackedBlobLoc(BlobLoc theBlobLoc, string theStorageClass, string theItemChecksum, DateTime? theLockedUntilUtc, string theVersionIds, ArqDatabase db, ref FError error) {
            string dirName = Strings.GetStringByDeletingLastPathComponent(theBlobLoc.RelativePath);
            string lastPathComponent = Strings.GetLastPathComponent(theBlobLoc.RelativePath);
            long? dirId = SelectOrInsertDbIdForRelativeDirWithPath(dirName, db, ref error);
            if (dirId == null) {
                return null;
            }
            long? ret = null;
            FError myError = null;
            object checksumValue = theItemChecksum;
            List<object> parms = new List<object>() { theStorageClass, dirId.Value, lastPathComponent, theBlobLoc.BlobIdentifier, theBlobLoc.Length, theBlobLoc.StretchEncryptionKey ? 1 : 0, (int)theBlobLoc.CompressionType, checksumValue, 1, theLockedUntilUtc, theVersionIds };
            if (!db.ExecuteUpdate("INSERT INTO unpacked_blobs (storage_class, relative_dir_id, filename, blob_identifier, length, stretch_encryption_key, compression_type, item_checksum, valid, locked_until, version_ids) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)", parms)) {
                myError = db.LastError();
                if (myError == null) {
                    myError = new FError(GetErrorDomain(), -50, "database error (missing error information)");
                }
                error = myError;
                if (myError.Code == (int)SQLiteConstants.SQLITE_CONSTRAINT) {
                    // The object already exists (e.g. it was uploaded again).
                    // Update the unpacked_blobs row.
                    parms = new List<object> { theStorageClass, theBlobLoc.BlobIdentifier, theBlobLoc.Length, theBlobLoc.StretchEncryptionKey ? 1 : 0, (int)theBlobLoc.CompressionType, checksumValue, 1, dirId.Value, lastPathComponent };
                    // locked_until and version_ids are not in this UPDATE, so an existing row
                    // keeps its lock and version ids.
                    if (!db.ExecuteUpdate("UPDATE unpacked_blobs SET storage_class = ?, blob_identifier = ?, length = ?, stretch_encryption_key = ?, compression_type = ?, item_checksum = ?, valid = ? WHERE relative_dir_id = ? AND filename = ?", parms)) {
                        myError = db.LastError();
                        error = new FError(GetErrorDomain(), -50, myError.Description);
                        return null;
                    }
                    // The path's unique index allows at most one row; zero rows means the
                    // constraint that fired was not about the path.
                    if (db.Changes != 1) {
                        error = new FError(GetErrorDomain(), -50, "must update exactly 1 row in unpacked_blobs");
                        return null;
                    }

                    // Get the row's dbId.
                    using (ArqResultSet rs = db.ExecuteQuery("SELECT id FROM unpacked_blobs WHERE relative_dir_id = ? AND filename = ?", new List<object>() { dirId, lastPathComponent })) {
                        if (rs == null) {
                            myError = db.LastError();
                            log.Debug(myError);
                            if (myError == null) {
                                myError = new FError(GetErrorDomain(), -50, "database error (missing error information)");
                            }
                            error = myError;
                            return null;
                        }
                        if (rs.Next()) {
                            ret = rs.GetLongForColumnIndex(0);
                        }
                        if (ret == null) {
                            error = new FError(GetErrorDomain(), -50, "unpacked_blobs row not found after update");
                            return null;
                        }
                    }
                }
                else {
                    log.Debug("insertValidUnpackedBLobLoc: " + myError);
                    error = new FError(GetErrorDomain(), -50, "unpacked_blobs row not found after update");
                    return null;
                }
            }
            else {
                ret = db.LastInsertRowId;
            }
            return ret;
        }

        /// <summary>
        /// Returns the id of the tree matching identifier, offset, length and pack file path,
        /// highest id first; valid is not checked. Used while assembling tree refs and
        /// backup-record refs.
        /// </summary>
        private long? SelectDbIdForNewestTreeWithBlobLoc(BlobLoc theBlobLoc, ArqDatabase db, ref FError error) {
            string path = Strings.GetStringByDeletingLastPathComponent(theBlobLoc.RelativePath);
            string filename = Strings.GetLastPathComponent(theBlobLoc.RelativePath);
            using (ArqResultSet rs = db.ExecuteQuery("SELECT t.id "
                                                     + " FROM pack_files pf, trees t, relative_dirs rd "
                                                     + " WHERE pf.id = t.pack_file_id "
                                                     + " AND t.blob_identifier = ? "
                                                     + " AND t.offset = ? "
                                                     + " AND t.length = ? "
                                                     + " AND pf.relative_dir_id = rd.id "
                                                     + " AND rd.path = ? "
                                                     + " AND pf.filename = ? "
                                                     + " ORDER BY t.id DESC "
                                                     + " LIMIT 1",
                                                 new List<object>() { theBlobLoc.BlobIdentifier, theBlobLoc.Offset, theBlobLoc.Length, path, filename })) {
                if (rs == null) {
                    error = db.LastError();
                    return null;
                }
                long? ret = null;
                if (rs.Next()) {
                    ret = rs.GetLongForColumnIndex(0);
                }
                else {
                    error = new FError(GetErrorDomain(), -2, "tree " + theBlobLoc + " not found");
                }
                return ret;
            }
        }

        /// <summary>
        /// The same match as SelectDbIdForNewestTreeWithBlobLoc, without ORDER BY or LIMIT; the
        /// first row SQLite returns is used.
        /// </summary>
        public long? SelectDbIdForTreeWithBlobLoc(BlobLoc theBlobLoc, ArqDatabase db, ref FError error) {
            string path = Strings.GetStringByDeletingLastPathComponent(theBlobLoc.RelativePath);
            string filename = Strings.GetLastPathComponent(theBlobLoc.RelativePath);
            using (ArqResultSet rs = db.ExecuteQuery("SELECT t.id "
                                                     + " FROM pack_files pf, trees t, relative_dirs rd "
                                                     + " WHERE pf.id = t.pack_file_id "
                                                     + " AND t.blob_identifier = ? "
                                                     + " AND t.offset = ? "
                                                     + " AND t.length = ? "
                                                     + " AND pf.relative_dir_id = rd.id "
                                                     + " AND rd.path = ? "
                                                     + " AND pf.filename = ? ",
                                                 new List<object>() { theBlobLoc.BlobIdentifier, theBlobLoc.Offset, theBlobLoc.Length, path, filename })) {
                if (rs == null) {
                    error = db.LastError();
                    return null;
                }
                long? ret = null;
                if (rs.Next()) {
                    ret = rs.GetLongForColumnIndex(0);
                }
                else {
                    error = new FError(GetErrorDomain(), -2, "tree " + theBlobLoc + " not found");
                }
                return ret;
            }
        }

        /// <summary>
        /// Returns the id of the newest valid packed blob with this identifier, offset and length
        /// in the pack file at the BlobLoc's path, or -2 when there is none.
        /// </summary>
        private long? SelectDbIdForNewestValidPackedBlobLoc(BlobLoc theBlobLoc, ArqDatabase db, ref FError error) {
            string path = Strings.GetStringByDeletingLastPathComponent(theBlobLoc.RelativePath);
            string filename = Strings.GetLastPathComponent(theBlobLoc.RelativePath);
            using (ArqResultSet rs = db.ExecuteQuery("SELECT pb.id "
                                                     + " FROM packed_blobs pb, pack_files pf, relative_dirs rd "
                                                     + " WHERE pb.pack_file_id = pf.id "
                                                     + " AND pb.blob_identifier = ? "
                                                     + " AND pf.relative_dir_id = rd.id "
                                                     + " AND rd.path = ? "
                                                     + " AND pf.filename = ? "
                                                     + " AND pb.offset = ? "
                                                     + " AND pb.length = ? "
                                                     + " AND pb.valid = 1 "
                                                     + " ORDER BY pb.id DESC "
                                                     + " LIMIT 1",
                                                 new List<object>() { theBlobLoc.BlobIdentifier, path, filename, theBlobLoc.Offset, theBlobLoc.Length })) {
                if (rs == null) {
                    error = db.LastError();
                    return null;
                }
                long? ret = null;
                if (rs.Next()) {
                    ret = rs.GetLongForColumnIndex(0);
                }
                else {
                    error = new FError(GetErrorDomain(), -2, "packed blob " + theBlobLoc + " not found");
                }
                return ret;
            }
        }
        /// <summary>
        /// The same match as the valid variant above, but including rows with valid = 0, so tree
        /// and record refs can point at blobs whose valid flag was cleared.
        /// </summary>
        private long? SelectDbIdForNewestPackedBlobLoc(BlobLoc theBlobLoc, ArqDatabase db, ref FError error) {
            string path = Strings.GetStringByDeletingLastPathComponent(theBlobLoc.RelativePath);
            string filename = Strings.GetLastPathComponent(theBlobLoc.RelativePath);
            using (ArqResultSet rs = db.ExecuteQuery("SELECT pb.id "
                                                     + " FROM packed_blobs pb, pack_files pf, relative_dirs rd "
                                                     + " WHERE pb.pack_file_id = pf.id "
                                                     + " AND pb.blob_identifier = ? "
                                                     + " AND pf.relative_dir_id = rd.id "
                                                     + " AND rd.path = ? "
                                                     + " AND pf.filename = ? "
                                                     + " AND pb.offset = ? "
                                                     + " AND pb.length = ? "
                                                     + " ORDER BY pb.id DESC "
                                                     + " LIMIT 1",
                                                 new List<object>() { theBlobLoc.BlobIdentifier, path, filename, theBlobLoc.Offset, theBlobLoc.Length })) {
                if (rs == null) {
                    error = db.LastError();
                    return null;
                }
                long? ret = null;
                if (rs.Next()) {
                    ret = rs.GetLongForColumnIndex(0);
                }
                else {
                    error = new FError(GetErrorDomain(), -2, "packed blob " + theBlobLoc + " not found");
                }
                return ret;
            }
        }

        /// <summary>
        /// Public form of the same query as SelectDbIdForNewestPackedBlobLoc, including invalid
        /// rows and taking the highest id.
        /// </summary>
        public long? SelectDbIdForPackedBlobLoc(BlobLoc theBlobLoc, ArqDatabase db, ref FError error) {
            string path = Strings.GetStringByDeletingLastPathComponent(theBlobLoc.RelativePath);
            string filename = Strings.GetLastPathComponent(theBlobLoc.RelativePath);
            using (ArqResultSet rs = db.ExecuteQuery("SELECT pb.id "
                                                     + " FROM packed_blobs pb, pack_files pf, relative_dirs rd "
                                                     + " WHERE pb.pack_file_id = pf.id "
                                                     + " AND pb.blob_identifier = ? "
                                                     + " AND pf.relative_dir_id = rd.id "
                                                     + " AND rd.path = ? "
                                                     + " AND pf.filename = ? "
                                                     + " AND pb.offset = ? "
                                                     + " AND pb.length = ? "
                                                     + " ORDER BY pb.id DESC "
                                                     + " LIMIT 1",
                                                 new List<object>() { theBlobLoc.BlobIdentifier, path, filename, theBlobLoc.Offset, theBlobLoc.Length })) {
                if (rs == null) {
                    error = db.LastError();
                    return null;
                }
                long? ret = null;
                if (rs.Next()) {
                    ret = rs.GetLongForColumnIndex(0);
                }
                else {
                    error = new FError(GetErrorDomain(), -2, "packed blob " + theBlobLoc + " not found");
                }
                return ret;
            }
        }

        /// <summary>
        /// Returns the id of the newest valid unpacked blob at this path in this storage class. The
        /// parameters follow placeholder order: filename, then directory, then storage class.
        /// </summary>
        public long? SelectDbIdForNewestValidUnpackedBlobWithRelativePath(string theRelativePath, string theStorageClass, ArqDatabase db, ref FError error) {
            using (ArqResultSet rs = db.ExecuteQuery("SELECT ub.id FROM unpacked_blobs ub, relative_dirs rd "
                                                     + " WHERE ub.relative_dir_id = rd.id "
                                                     + " AND ub.filename = ? "
                                                     + " AND rd.path = ? "
                                                     + " AND ub.storage_class = ? "
                                                     + " AND ub.valid = 1 "
                                                     + " ORDER BY ub.id DESC",
                                                 new List<object>() { Strings.GetLastPathComponent(theRelativePath), Strings.GetStringByDeletingLastPathComponent(theRelativePath), theStorageClass })) {
                if (rs == null) {
                    error = db.LastError();
                    return null;
                }
                long? ret = null;
                if (rs.Next()) {
                    ret = rs.GetLongForColumnIndex(0);
                }
                else {
                    error = new FError(GetErrorDomain(), -2, "unpacked blob " + theRelativePath + " not found");
                }
                return ret;
            }
        }
        /// <summary>
        /// Returns the id of the unpacked blob at a path, with no valid or storage class filter;
        /// the unique path index means at most one row matches.
        /// </summary>
        public long? SelectDbIdForUnpackedBlobWithRelativePath(string theRelativePath, ArqDatabase db, ref FError error) {
            using (ArqResultSet rs = db.ExecuteQuery("SELECT ub.id FROM unpacked_blobs ub, relative_dirs rd "
                                                     + " WHERE ub.relative_dir_id = rd.id "
                                                     + " AND ub.filename = ? "
                                                     + " AND rd.path = ? ", new List<object>() { Strings.GetLastPathComponent(theRelativePath), Strings.GetStringByDeletingLastPathComponent(theRelativePath) })) {
                if (rs == null) {
                    error = db.LastError();
                    return null;
                }
                long? ret = null;
                if (rs.Next()) {
                    ret = rs.GetLongForColumnIndex(0);
                }
                else {
                    error = new FError(GetErrorDomain(), -2, "unpacked blob " + theRelativePath + " not found");
                }
                return ret;
            }
        }

        /// <summary>
        /// Returns the newest valid unpacked blob id by identifier and storage class, using the
        /// unpacked_blobs_identifier_storage_class index, or -2 when there is none.
        /// </summary>
        public long? SelectDbIdForNewestValidUnpackedBlobIdentifier(string theBlobIdentifier, string theStorageClass, ArqDatabase db, ref FError error) {
            using (ArqResultSet rs = db.ExecuteQuery("SELECT id FROM unpacked_blobs WHERE blob_identifier = ? AND storage_class = ? AND valid = 1 ORDER BY id DESC",
                                                 new List<object>() { theBlobIdentifier, theStorageClass })) {
                if (rs == null) {
                    error = db.LastError();
                    return null;
                }
                long? ret = null;
                if (rs.Next()) {
                    ret = rs.GetLongForColumnIndex(0);
                }
                else {
                    error = new FError(GetErrorDomain(), -2, "unpacked blob " + theBlobIdentifier + " (" + theStorageClass + ") not found");
                }
                return ret;
            }
        }

        /// <summary>
        /// Marks an uncommitted pack file committed and records its final size, checksum and lock
        /// time. Exactly one row must change; otherwise the id doesn't exist. A pack file that is
        /// still uncommitted when DeleteUncommittedTreeBlobLocs runs is deleted along with its
        /// trees and blobs.
        /// </summary>
        public bool CommitPackFileWithDbId(long thePackFileDbId, long theSize, string theChecksum, DateTime? theLockedUntilUtc, ref FError error) {
            log.Debug("committing pack file db id " + thePackFileDbId);
            bool ret = false;
            FError myError = null;
            _dbq.InDatabase((ArqDatabase db) => {
                object checksumValue = theChecksum;
                if (!db.ExecuteUpdate("UPDATE pack_files SET committed = 1, length = ?, item_checksum = ?, locked_until = ? WHERE id = ?", new List<object>() { theSize, checksumValue, theLockedUntilUtc, thePackFileDbId })) {
                    myError = db.LastError();
                    return;
                }
                if (db.Changes != 1) {
                    myError = new FError(GetErrorDomain(), -1, "must update exactly 1 row to committed in pack_files");
                    return;
                }
                ret = true;
            });
            if (!ret) {
                error = myError;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Deletes packed blobs in uncommitted pack files that no tree refers to. Backup record
        /// refs are not part of the test.
        /// </summary>
        public bool DeleteUnreferencedUncommittedPackedBlobLocs(ref FError error) {
            log.Debug("deleting unreferenced uncommitted packed blobs");
            bool ret = false;
            FError myError = null;
            _dbq.InDatabase((ArqDatabase db) => {
                // Ensure "PRAGMA foreign_keys" returns success.
                using (ArqResultSet rs = db.ExecuteQuery("PRAGMA foreign_keys")) {
                    if (rs == null) {
                        myError = db.LastError();
                        return;
                    }
                }
                if (!db.ExecuteUpdate("DELETE FROM packed_blobs "
                                                     + " WHERE (SELECT COUNT(*) FROM tree_packed_blob_refs WHERE referred_to_packed_blob_id = packed_blobs.id) = 0 "
                                                     + " AND pack_file_id IN(SELECT id FROM pack_files WHERE committed = 0)")) {
                    myError = db.LastError();
                    return;
                }
                int rowsDeleted = db.Changes;
                log.Debug("rows deleted from packed_blobs: " + rowsDeleted);
                ret = true;
            });
            if (!ret) {
                error = myError;
            }
            return ret;
        }

        /// <summary>
        /// Deletes every pack_files row with committed = 0, referenced or not.
        /// DeleteUncommittedTreeBlobLocs calls it last, after the trees and blobs stored in those
        /// files have been removed.
        /// </summary>
        public bool DeleteUnreferencedUncommittedPackFiles(ref FError error) {
            log.Debug("deleting unreferenced uncommitted pack files");
            bool ret = false;
            FError myError = null;
            _dbq.InDatabase((ArqDatabase db) => {
                // Ensure "PRAGMA foreign_keys" returns success.
                using (ArqResultSet rs = db.ExecuteQuery("PRAGMA foreign_keys")) {
                    if (rs == null) {
                        myError = db.LastError();
                        return;
                    }
                }
                if (!db.ExecuteUpdate("DELETE FROM pack_files WHERE committed = 0")) {
                    myError = db.LastError();
                    return;
                }
                int rowsDeleted = db.Changes;
                log.Debug("rows deleted from pack_files: " + rowsDeleted);
                ret = true;
            });
            if (!ret) {
                error = myError;
            }
            return ret;
        }

        /// <summary>
        /// Returns the id for a name, inserting the name when absent. If the insert hits the unique
        /// constraint because the name appeared after the first SELECT, the id is read again; other
        /// insert errors are returned.
        /// </summary>
        public long? SelectOrInsertDbIdForName(string theName, ArqDatabase db, ref FError error) {
            long? ret = null;
            FError myError = null;
            using (ArqResultSet rs = db.ExecuteQuery("SELECT id FROM names WHERE name = ?", new List<object>() { theName })) {
                if (rs == null) {
                    error = db.LastError();
                    return null;
                }
                if (rs.Next()) {
                    ret = rs.GetLongForColumnIndex(0);
                }
            }
            if (ret == null) {
                if (!db.ExecuteUpdate("INSERT INTO names (name) VALUES (?)", new List<object>() { theName })) {
                    myError = db.LastError();
                    if (myError == null) {
                        myError = new FError(GetErrorDomain(), -1, "database error (missing error information)");
                    }
                    if (myError.Code == (int)SQLiteConstants.SQLITE_CONSTRAINT) {
                        // We tried to insert a name that already exists: look up its rowid.
                        using (ArqResultSet rs = db.ExecuteQuery("SELECT id FROM names WHERE name = ?", new List<object>() { theName })) {
                            if (rs == null) {
                                error = db.LastError();
                                return null;
                            }
                            if (rs.Next()) {
                                ret = rs.GetLongForColumnIndex(0);
                            }
                        }
                        if (ret == null) {
                            error = myError;
                            return null;
                        }
                    }
                    else {
                        error = myError;
                        return null;
                    }
                }
                else {
                    ret = db.LastInsertRowId;
                }
            }
            return ret;
        }
        /// <summary>
        /// Returns the id of the backup record with this relative path, or null with -2 when there
        /// is none. InsertBackupRecord relies on that code to tell a new record from a failed
        /// lookup.
        /// </summary>
        public long? DbIdForBackupRecordWithRelativePath(string theRelativePath, ref FError error) {
            long? ret = null;
            FError myError = null;
            _dbq.InDatabase((ArqDatabase db) => {
                using (ArqResultSet rs = db.ExecuteQuery("SELECT id FROM backup_records WHERE relative_path = ?", new List<object>() { theRelativePath })) {
                    if (rs == null) {
                        myError = db.LastError();
                        return;
                    }
                    if (rs.Next()) {
                        ret = rs.GetLongForColumnIndex(0);
                        return;
                    }
                    myError = new FError(GetErrorDomain(), -2, "backup record " + theRelativePath + " not found in database");
                }
            });
            if (ret == null) {
                error = myError;
            }
            return ret;
        }

        /// <summary>
        /// Queue wrapper for the query below.
        /// </summary>
        public List<string> PackFileRelativePathsForBackupRecordPackedBlobsWithLockedUntilBefore(DateTime theLockedUntilBeforeUtc, long theBackupRecordDbId, ref FError error) {
            List<string> ret = null;
            FError myError = null;
            _dbq.InDatabase((ArqDatabase db) => {
                ret = PackFileRelativePathsForBackupRecordPackedBlobsWithLockedUntilBefore(theLockedUntilBeforeUtc, theBackupRecordDbId, db, ref myError);
            });
            if (ret == null) {
                error = myError;
            }
            return ret;
        }
        /// <summary>
        /// Returns the paths of the pack files holding packed blobs that a backup record refers to
        /// directly, limited to files with no lock or a lock before the cutoff. DISTINCT lists each
        /// pack file once, however many of its blobs the record uses.
        /// </summary>
        private List<string> PackFileRelativePathsForBackupRecordPackedBlobsWithLockedUntilBefore(DateTime theLockedUntilBeforeUtc, long theBackupRecordDbId, ArqDatabase db, ref FError error) {
            List<object> parms = new List<object>() { theBackupRecordDbId, theLockedUntilBeforeUtc };
            using (ArqResultSet rs = db.ExecuteQuery("SELECT DISTINCT "
                                                        + " rd.path, pf.filename "
                                                        + " FROM "
                                                        + " backup_record_packed_blob_refs brpbr, "
                                                        + " packed_blobs pb, "
                                                        + " pack_files pf, "
                                                        + " relative_dirs rd "
                                                        + " WHERE "
                                                        + " brpbr.referred_to_packed_blob_id = pb.id "
                                                        + " AND pb.pack_file_id = pf.id "
                                                        + " AND pf.relative_dir_id = rd.id "
                                                        + " AND brpbr.backup_record_id = ? "
                                                        + " AND (pf.locked_until IS NULL OR pf.locked_until < ?)", parms)) {
                if (rs == null) {
                    error = db.LastError();
                    return null;
                }
                List<string> ret = new List<string>();
                while (rs.Next()) {
                    string path = rs.GetStringForColumnIndex(0);
                    string filename = rs.GetStringForColumnIndex(1);
                    string relativePath = Strings.GetStringByAppendingPathComponent(path, filename);
                    ret.Add(relativePath);
                }
                return ret;
            }
        }

        /// <summary>
        /// Queue wrapper for the query below.
        /// </summary>
        public List<string> RelativePathsForBackupRecordUnpackedBlobsWithLockedUntilBefore(DateTime theLockedUntilBeforeUtc, long theBackupRecordDbId, ref FError error) {
            List<string> ret = null;
            FError myError = null;
            _dbq.InDatabase((ArqDatabase db) => {
                ret = RelativePathsForBackupRecordUnpackedBlobsWithLockedUntilBefore(theLockedUntilBeforeUtc, theBackupRecordDbId, db, ref myError);
            });
            if (ret == null) {
                error = myError;
            }
            return ret;
        }
        /// <summary>
        /// Returns the paths of unpacked blobs that a backup record refers to directly and whose
        /// lock is absent or before the cutoff.
        /// </summary>
        private List<string> RelativePathsForBackupRecordUnpackedBlobsWithLockedUntilBefore(DateTime theLockedUntilBeforeUtc, long theBackupRecordDbId, ArqDatabase db, ref FError error) {
            List<object> parms = new List<object>() { theBackupRecordDbId, theLockedUntilBeforeUtc };
            using (ArqResultSet rs = db.ExecuteQuery("SELECT DISTINCT "
                                                     + " rd.path, ub.filename "
                                                     + " FROM "
                                                     + " backup_record_unpacked_blob_refs brubr, "
                                                     + " unpacked_blobs ub, "
                                                     + " relative_dirs rd "
                                                     + " WHERE "
                                                     + " brubr.referred_to_unpacked_blob_id = ub.id "
                                                     + " AND ub.relative_dir_id = rd.id "
                                                     + " AND brubr.backup_record_id = ? "
                                                     + " AND (ub.locked_until IS NULL OR ub.locked_until < ?)", parms)) {
                if (rs == null) {
                    error = db.LastError();
                    return null;
                }
                List<string> ret = new List<string>();
                while (rs.Next()) {
                    string path = rs.GetStringForColumnIndex(0);
                    string filename = rs.GetStringForColumnIndex(1);
                    string relativePath = Strings.GetStringByAppendingPathComponent(path, filename);
                    ret.Add(relativePath);
                }
                return ret;
            }
        }

        /// <summary>
        /// Queue wrapper for the query below.
        /// </summary>
        public List<long> DbIdsForBackupRecordTreesWithBackupRecordDbId(long theBackupRecordDbId, ref FError error) {
            List<long> ret = null;
            FError myError = null;
            _dbq.InDatabase((ArqDatabase db) => {
                ret = DbIdsForBackupRecordTreesWithBackupRecordDbId(theBackupRecordDbId, db, ref myError);
            });
            if (ret == null) {
                error = myError;
            }
            return ret;
        }
        /// <summary>
        /// Returns the ids of the top trees a backup record refers to; nested trees are reached
        /// with ReferredToTreeDbIdsForTreeDbId.
        /// </summary>
        private List<long> DbIdsForBackupRecordTreesWithBackupRecordDbId(long theBackupRecordDbId, ArqDatabase db, ref FError error) {
            List<object> parms = new List<object>() { theBackupRecordDbId };
            using (ArqResultSet rs = db.ExecuteQuery("SELECT DISTINCT "
                                                     + " referred_to_tree_id "
                                                     + " FROM "
                                                     + " backup_record_tree_refs "
                                                     + " WHERE "
                                                     + " backup_record_id = ?", parms)) {
                if (rs == null) {
                    error = db.LastError();
                    return null;
                }
                List<long> ret = new List<long>();
                while (rs.Next()) {
                    long treeDbId = rs.GetLongForColumnIndex(0);
                    ret.Add(treeDbId);
                }
                return ret;
            }
        }

        /// <summary>
        /// Queue wrapper for the query below.
        /// </summary>
        public string PackFileRelativePathForTreeWithDbId(long theTreeDbId, DateTime theLockedUntilBeforeUtc, ref FError error) {
            string ret = null;
            FError myError = null;
            _dbq.InDatabase((ArqDatabase db) => {
                ret = PackFileRelativePathForTreeWithDbId(theTreeDbId, theLockedUntilBeforeUtc, db, ref myError);
            });
            if (ret == null) {
                error = myError;
            }
            return ret;
        }
        /// <summary>
        /// Returns the path of the pack file holding a tree, but only if that file is unlocked or
        /// locked until before the cutoff. A file locked past the cutoff gives the same -2 as a
        /// missing tree.
        /// </summary>
        private string PackFileRelativePathForTreeWithDbId(long theTreeDbId, DateTime theLockedUntilBeforeUtc, ArqDatabase db, ref FError error) {
            List<object> parms = new List<object> { theTreeDbId, theLockedUntilBeforeUtc };
            using (ArqResultSet rs = db.ExecuteQuery("SELECT DISTINCT "
                                                     + " rd.path, pf.filename "
                                                     + " FROM "
                                                     + " trees t, "
                                                     + " pack_files pf, "
                                                     + " relative_dirs rd "
                                                     + " WHERE "
                                                     + " t.id = ? "
                                                     + " AND t.pack_file_id = pf.id "
                                                     + " AND pf.relative_dir_id = rd.id "
                                                     + " AND (pf.locked_until IS NULL OR pf.locked_until < ?)", parms)) {
                if (rs == null) {
                    error = db.LastError();
                    return null;
                }
                string ret = null;
                if (!rs.Next()) {
                    error = new FError(GetErrorDomain(), -2, "pack file for tree " + theTreeDbId + " with locked-until before " + theLockedUntilBeforeUtc + " not found");
                }
                else {
                    string path = rs.GetStringForColumnIndex(0);
                    string filename = rs.GetStringForColumnIndex(1);
                    ret = Strings.GetStringByAppendingPathComponent(path, filename);
                }
                return ret;
            }
        }

        /// <summary>
        /// Queue wrapper for the query below.
        /// </summary>
        public List<string> PackFileRelativePathsForPackedBlobsForTreeWithDbId(long theTreeDbId, DateTime theLockedUntilBeforeUtc, ref FError error) {
            List<string> ret = null;
            FError myError = null;
            _dbq.InDatabase((ArqDatabase db) => {
                ret = PackFileRelativePathsForPackedBlobsForTreeWithDbId(theTreeDbId, theLockedUntilBeforeUtc, db, ref myError);
            });
            if (ret == null) {
                error = myError;
            }
            return ret;
        }
        /// <summary>
        /// Returns the distinct pack file paths holding packed blobs that a tree refers to
        /// directly, filtered by the pack file's lock as above.
        /// </summary>
        private List<string> PackFileRelativePathsForPackedBlobsForTreeWithDbId(long theTreeDbId, DateTime theLockedUntilBeforeUtc, ArqDatabase db, ref FError error) {
            List<object> parms = new List<object> { theTreeDbId, theLockedUntilBeforeUtc };
            using (ArqResultSet rs = db.ExecuteQuery("SELECT DISTINCT "
                                                     + " rd.path, pf.filename "
                                                     + " FROM "
                                                     + " tree_packed_blob_refs tpbr, "
                                                     + " packed_blobs pb, "
                                                     + " pack_files pf, relative_dirs rd "
                                                     + " WHERE "
                                                     + " tpbr.referring_tree_id = ? "
                                                     + " AND tpbr.referred_to_packed_blob_id = pb.id "
                                                     + " AND pb.pack_file_id = pf.id "
                                                     + " AND pf.relative_dir_id = rd.id "
                                                     + " AND (pf.locked_until IS NULL OR pf.locked_until < ?)", parms)) {
                if (rs == null) {
                    error = db.LastError();
                    return null;
                }
                List<string> ret = new List<string>();
                while (rs.Next()) {
                    string path = rs.GetStringForColumnIndex(0);
                    string filename = rs.GetStringForColumnIndex(1);
                    string relativePath = Strings.GetStringByAppendingPathComponent(path, filename);
                    ret.Add(relativePath);
                }
                return ret;
            }
        }

        /// <summary>
        /// Queue wrapper for the query below.
        /// </summary>
        public List<string> RelativePathsForUnpackedBlobsForTreeWithDbId(long theTreeDbId, DateTime theLockedUntilBeforeUtc, ref FError error) {
            List<string> ret = null;
            FError myError = null;
            _dbq.InDatabase((ArqDatabase db) => {
                ret = RelativePathsForUnpackedBlobsForTreeWithDbId(theTreeDbId, theLockedUntilBeforeUtc, db, ref myError);
            });
            if (ret == null) {
                error = myError;
            }
            return ret;
        }
        /// <summary>
        /// Returns the paths of unpacked blobs that a tree refers to directly, filtered by each
        /// blob's own lock.
        /// </summary>
        private List<string> RelativePathsForUnpackedBlobsForTreeWithDbId(long theTreeDbId, DateTime theLockedUntilBeforeUtc, ArqDatabase db, ref FError error) {
            List<object> parms = new List<object> { theTreeDbId, theLockedUntilBeforeUtc };
            using (ArqResultSet rs = db.ExecuteQuery("SELECT DISTINCT "
                                                     + " rd.path, ub.filename "
                                                     + " FROM "
                                                     + " tree_unpacked_blob_refs tubr, unpacked_blobs ub, relative_dirs rd "
                                                     + " WHERE "
                                                     + " tubr.referring_tree_id = ? "
                                                     + " AND tubr.referred_to_unpacked_blob_id = ub.id "
                                                     + " AND ub.relative_dir_id = rd.id "
                                                     + " AND (ub.locked_until IS NULL OR ub.locked_until < ?)", parms)) {
                if (rs == null) {
                    error = db.LastError();
                    return null;
                }
                List<string> ret = new List<string>();
                while (rs.Next()) {
                    string path = rs.GetStringForColumnIndex(0);
                    string filename = rs.GetStringForColumnIndex(1);
                    string relativePath = Strings.GetStringByAppendingPathComponent(path, filename);
                    ret.Add(relativePath);
                }
                return ret;
            }
        }

        /// <summary>
        /// Queue wrapper for the query below.
        /// </summary>
        public List<long> ReferredToTreeDbIdsForTreeDbId(long theTreeDbId, ref FError error) {
            List<long> ret = null;
            FError myError = null;
            _dbq.InDatabase((ArqDatabase db) => {
                ret = ReferredToTreeDbIdsForTreeDbId(theTreeDbId, db, ref myError);
            });
            if (ret == null) {
                error = myError;
            }
            return ret;
        }
        /// <summary>
        /// Returns the ids of the child trees a tree refers to. Repeated calls walk a tree
        /// hierarchy down from the ids that DbIdsForBackupRecordTreesWithBackupRecordDbId returns.
        /// </summary>
        private List<long> ReferredToTreeDbIdsForTreeDbId(long theTreeDbId, ArqDatabase db, ref FError error) {
            List<object> parms = new List<object>() { theTreeDbId };
            using (ArqResultSet rs = db.ExecuteQuery("SELECT DISTINCT "
                                                     + " referred_to_tree_id "
                                                     + " FROM "
                                                     + " tree_tree_refs "
                                                     + " WHERE "
                                                     + " referring_tree_id = ? ", parms)) {
                if (rs == null) {
                    error = db.LastError();
                    return null;
                }
                List<long> ret = new List<long>();
                while (rs.Next()) {
                    long treeDbId = rs.GetLongForColumnIndex(0);
                    ret.Add(treeDbId);
                }
                return ret;
            }
        }

        /// <summary>
        /// Locks are kept per stored object: a packed blob's lock is set on its whole pack file,
        /// and an unpacked blob's lock on its own row.
        /// </summary>
        public bool UpdateLockedUntilForBlobLoc(BlobLoc theBLobLoc, DateTime theLockedUntilUtc, ref FError error) {
            if (theBLobLoc.IsPacked) {
                if (!UpdateLockedUntilForPackFileWithRelativePath(theBLobLoc.RelativePath, theLockedUntilUtc, ref error)) {
                    return false;
                }
            }
            else {
                if (!UpdateLockedUntilForUnpackedBlobWithRelativePath(theBLobLoc.RelativePath, theLockedUntilUtc, ref error)) {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Sets locked_until on the pack file at a path. The path must be recorded, and exactly one
        /// row must change.
        /// </summary>
        public bool UpdateLockedUntilForPackFileWithRelativePath(string thePackFileRelativePath, DateTime theLockedUntilUtc, ref FError error) {
            bool ret = false;
            FError myError = null;
            _dbq.InDatabase((ArqDatabase db) => {
                Nullable<long> dbId = SelectDbIdForPackFileWithRelativePath(thePackFileRelativePath, db, ref myError);
                if (dbId == null) {
                    return;
                }
                List<object> parms = new List<object>();
                parms.Add(theLockedUntilUtc);
                parms.Add(dbId.Value);
                if (!db.ExecuteUpdate("UPDATE pack_files SET locked_until = ? WHERE id = ?", parms)) {
                    myError = db.LastError();
                    return;
                }
                if (db.Changes != 1) {
                    myError = new FError(GetErrorDomain(), -1, "must update exactly 1 row in pack_files");
                    return;
                }
                ret = true;
            });
            if (!ret) {
                error = myError;
                return false;
            }
            return true;
        }
        /// <summary>
        /// Sets locked_until on the unpacked blob at a path, found without valid or storage class
        /// filters. Exactly one row must change.
        /// </summary>
        public bool UpdateLockedUntilForUnpackedBlobWithRelativePath(string theRelativePath, DateTime theLockedUntilUtc, ref FError error) {
            bool ret = false;
            FError myError = null;
            _dbq.InDatabase((ArqDatabase db) => {
                Nullable<long> dbId = SelectDbIdForUnpackedBlobWithRelativePath(theRelativePath, db, ref myError);
                if (dbId == null) {
                    return;
                }
                List<object> parms = new List<object>();
                parms.Add(theLockedUntilUtc);
                parms.Add(dbId.Value);
                if (!db.ExecuteUpdate("UPDATE unpacked_blobs SET locked_until = ? WHERE id = ?", parms)) {
                    myError = db.LastError();
                    return;
                }
                if (db.Changes != 1) {
                    myError = new FError(GetErrorDomain(), -1, "must update exactly 1 row in pack_files");
                    return;
                }
                ret = true;
            });
            if (!ret) {
                error = myError;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the id for a directory path, inserting the path when absent; relative_dirs.path
        /// is unique. A constraint failure on insert means the path appeared in between, so it is
        /// read again. Other errors are returned.
        /// </summary>
        private long? SelectOrInsertDbIdForRelativeDirWithPath(string thePath, ArqDatabase db, ref FError error) {
            long? ret = null;
            FError myError = null;
            using (ArqResultSet rs = db.ExecuteQuery("SELECT id FROM relative_dirs WHERE path = ?", new List<object>() { thePath })) {
                if (rs == null) {
                    error = db.LastError();
                    return null;
                }
                if (rs.Next()) {
                    ret = rs.GetLongForColumnIndex(0);
                }
            }
            if (ret == null) {
                if (!db.ExecuteUpdate("INSERT INTO relative_dirs (path) VALUES (?)", new List<object> { thePath })) {
                    myError = db.LastError();
                    if (myError == null) {
                        myError = new FError(GetErrorDomain(), -1, "database error (missing error information)");
                    }
                    if (myError.Code == (int)SQLiteConstants.SQLITE_CONSTRAINT) {
                        using (ArqResultSet rs = db.ExecuteQuery("SELECT id FROM relative_dirs WHERE path = ?", new List<object>() { thePath })) {
                            if (rs == null) {
                                error = db.LastError();
                                return null;
                            }
                            if (rs.Next()) {
                                ret = rs.GetLongForColumnIndex(0);
                            }
                        }
                        if (ret == null) {
                            error = myError;
                            return null;
                        }
                    }
                    else {
                        error = myError;
                        return null;
                    }
                }
                else {
                    ret = db.LastInsertRowId;
                }
            }
            return ret;
        }

        /// <summary>
        /// Opens the queue and brings the schema to its current form. A version 1 file is deleted
        /// and started again. Version 0 gets the whole schema and is stamped version 2. Each later
        /// step runs in its own callback and bumps the stored version, so an interrupted upgrade
        /// resumes from the last completed step. Example: a file at version 7 runs the steps from 7
        /// to 8 through 17 to 18. Last, the leftover indexes named below are dropped, on every
        /// open.
        /// </summary>
        private bool CreateSqliteDBWithStorageLocationProviderType(string theStorageLocationProviderType, ref FError error) {
            if (!FileManager.SharedFileManager.EnsureParentPathExistsForPath(_dbPath, ref error)) {
                return false;
            }
            _dbq = ArqDatabaseQueue.NewArqDatabaseQueue(_dbPath, ref error);
            if (_dbq == null) {
                return false;
            }

            // GetSchemaVersion returns 0 without querying when the file doesn't exist; otherwise
            // it reads the index_schema row or creates it.
            int? schemaVersion = GetSchemaVersion(ref error);
            if (schemaVersion == null) {
                return false;
            }
            // Version 1 files are not migrated. Closing the queue, deleting the files (which also
            // clears the recreated marker) and reopening makes the next version read return 0, so
            // the full schema is built below.
            if (schemaVersion.Value == 1) {
                _dbq.Dispose();
                _dbq = null;
                if (!DeleteForStorageLocationIdAndBackupPlanUUID(_storageLocationDbId, _backupSetUUID, ref error)) {
                    return false;
                }
                _dbq = ArqDatabaseQueue.NewArqDatabaseQueue(_dbPath, ref error);
                if (_dbq == null) {
                    return false;
                }
                schemaVersion = GetSchemaVersion(ref error);
                if (schemaVersion == null) {
                    return false;
                }
            }

            // Version 0 -> 2
            if (schemaVersion.Value == 0) {
                log.Info("initializing backup set database");
                bool ret = false;
                FError myError = null;
                _dbq.InDatabase((ArqDatabase db) => {
                    using (ArqResultSet rs = db.ExecuteQuery("PRAGMA journal_mode=WAL")) {
                        if (rs == null) {
                            myError = db.LastError();
                            return;
                        }
                        rs.Next();
                        log.Debug("journal_mode for " + _dbPath + ": " + rs.GetStringForColumnIndex(0));
                    }
                    // A change of auto_vacuum on an existing file takes effect only after VACUUM,
                    // which is why VACUUM follows at once.
                    if (!db.ExecuteUpdate("PRAGMA auto_vacuum = INCREMENTAL")) {
                        myError = db.LastError();
                        return;
                    }
                    if (!db.ExecuteUpdate("VACUUM")) {
                        myError = db.LastError();
                        return;
                    }
                    // Holds the rows written by SetInitialized; IsInitialized checks only whether
                    // any exist.
                    if (!db.ExecuteUpdate("CREATE TABLE IF NOT EXISTS initialized (id INTEGER PRIMARY KEY AUTOINCREMENT, value INTEGER NOT NULL)")) {
                        myError = db.LastError();
                        return;
                    }
                    // Directories are stored once and referred to by id from pack_files and
                    // unpacked_blobs. Every relative path is split into directory and filename
                    // before lookup.
                    if (!db.ExecuteUpdate("CREATE TABLE IF NOT EXISTS relative_dirs ( id INTEGER PRIMARY KEY AUTOINCREMENT,  path TEXT NOT NULL UNIQUE)")) {
                        myError = db.LastError();
                        return;
                    }
                    // Rows inserted by InsertValidUnpackedBlobWithBlobIdentifier leave the two
                    // nullable attribute columns empty until
                    // UpdateNewestValidUnpackedBlobWithBlobLoc or UpdateUnpackedBlobWithDbId fills
                    // them.
                    if (!db.ExecuteUpdate("CREATE TABLE IF NOT EXISTS unpacked_blobs ("
                                            + "  id INTEGER PRIMARY KEY AUTOINCREMENT,"
                                            + "  relative_dir_id INTEGER NOT NULL,"
                                            + "  filename TEXT NOT NULL,"
                                            + "  storage_class TEXT NOT NULL,"
                                            + "  blob_identifier TEXT NOT NULL,"
                                            + "  length INTEGER NOT NULL,"
                                            + "  stretch_encryption_key INTEGER," // may be NULL
                                            + "  compression_type INTEGER," // may be NULL
                                            + "  item_checksum TEXT," // may be NULL
                                            + "  FOREIGN KEY (relative_dir_id) REFERENCES relative_dirs(id))")) {
                        myError = db.LastError();
                        return;
                    }
                    // One row per path. The insert methods rely on this index's constraint failure
                    // to find an existing row.
                    if (!db.ExecuteUpdate("CREATE UNIQUE INDEX IF NOT EXISTS unpacked_blobs_unique ON unpacked_blobs (relative_dir_id, filename)")) {
                        myError = db.LastError();
                        return;
                    }
                    // Serves the lookups by blob identifier and storage class.
                    if (!db.ExecuteUpdate("CREATE INDEX IF NOT EXISTS unpacked_blobs_identifier_storage_class ON unpacked_blobs (blob_identifier, storage_class)")) {
                        myError = db.LastError();
                        return;
                    }
                    // committed is 0 while a pack file is being assembled and becomes 1 when
                    // CommitPackFileWithDbId or the committed insert records its size.
                    if (!db.ExecuteUpdate("CREATE TABLE IF NOT EXISTS pack_files ( "
                                            + " id INTEGER PRIMARY KEY AUTOINCREMENT, "
                                            + " relative_dir_id INTEGER NOT NULL, "
                                            + " filename TEXT NOT NULL, "
                                            + " storage_class TEXT NOT NULL,"
                                            + " committed INTEGER NOT NULL,"
                                            + " length INTEGER," // may be NULL
                                            + " item_checksum TEXT," // may be NULL
                                            + " FOREIGN KEY (relative_dir_id) REFERENCES relative_dirs(id))")) {
                        myError = db.LastError();
                        return;
                    }
                    // Unique path, which InsertCommitedPackFileWithRelativePath relies on to
                    // return an existing row.
                    if (!db.ExecuteUpdate("CREATE UNIQUE INDEX IF NOT EXISTS pack_files_blobs_unique "
                                            + " ON pack_files (relative_dir_id, filename)")) {
                        myError = db.LastError();
                        return;
                    }
                    // backup_folder_uuid is required, though the inserts write "unused" to it.
                    if (!db.ExecuteUpdate("CREATE TABLE IF NOT EXISTS packed_blobs ("
                                            + " id INTEGER PRIMARY KEY AUTOINCREMENT,"
                                            + " blob_identifier TEXT NOT NULL, "
                                            + " pack_file_id INTEGER NOT NULL,"
                                            + " offset INTEGER NOT NULL,"
                                            + " length INTEGER NOT NULL,"
                                            + " stretch_encryption_key INTEGER NOT NULL,"
                                            + " compression_type INTEGER NOT NULL,"
                                            + " backup_folder_uuid TEXT NOT NULL,"
                                            + " FOREIGN KEY (pack_file_id) REFERENCES pack_files(id))")) {
                        myError = db.LastError();
                        return;
                    }
                    // No two packed blobs may occupy the same offset and length in one pack file.
                    // InsertPackedBlobLoc treats a conflict here as an existing row.
                    if (!db.ExecuteUpdate("CREATE UNIQUE INDEX IF NOT EXISTS packed_blobs_unique ON packed_blobs(pack_file_id, offset, length)")) {
                        myError = db.LastError();
                        return;
                    }
                    if (!db.ExecuteUpdate("CREATE INDEX IF NOT EXISTS packed_blobs_blob_identifier ON packed_blobs (blob_identifier)")) {
                        myError = db.LastError();
                        return;
                    }
                    // Trees are stored in pack files like packed blobs and are located by offset
                    // and length.
                    if (!db.ExecuteUpdate("CREATE TABLE IF NOT EXISTS trees ("
                                            + " id INTEGER PRIMARY KEY AUTOINCREMENT,"
                                            + " pack_file_id INTEGER NOT NULL,"
                                            + " blob_identifier TEXT NOT NULL, "
                                            + " offset INTEGER NOT NULL,"
                                            + " length INTEGER NOT NULL,"
                                            + " backup_folder_uuid TEXT NOT NULL,"
                                            + " FOREIGN KEY (pack_file_id) REFERENCES pack_files(id))")) {
                        myError = db.LastError();
                        return;
                    }
                    // The insert writes backup_folder_uuid as "unused" for every tree, so the
                    // index makes each combination of pack file, identifier, offset and length
                    // unique.
                    if (!db.ExecuteUpdate("CREATE UNIQUE INDEX IF NOT EXISTS trees_unique " +
                                      " ON trees(pack_file_id, blob_identifier, offset, length, backup_folder_uuid)")) {
                        myError = db.LastError();
                        return;
                    }
                    if (!db.ExecuteUpdate("CREATE INDEX IF NOT EXISTS trees_blob_identifier " +
                                            " ON trees (blob_identifier)")) {
                        myError = db.LastError();
                        return;
                    }
                    // Created here without contained_files_count, item_size and unreadable; later
                    // steps add them.
                    if (!db.ExecuteUpdate("CREATE TABLE IF NOT EXISTS backup_records ("
                                  + " id INTEGER PRIMARY KEY AUTOINCREMENT,"
                                  + " backup_folder_uuid TEXT NOT NULL,"
                                  + " relative_path TEXT NOT NULL,"
                                  + " date_created DATETIME NOT NULL,"
                                  + " is_complete INTEGER NOT NULL,"
                                  + " item_checksum TEXT)")) { // may be NULL
                        myError = db.LastError();
                        return;
                    }
                    if (!db.ExecuteUpdate("CREATE INDEX IF NOT EXISTS backup_records_relative_path ON backup_records(relative_path)")) {
                        myError = db.LastError();
                        return;
                    }

                    // Child names shared by all trees and records. The column is unique, so
                    // SelectOrInsertDbIdForName finds one id per string.
                    if (!db.ExecuteUpdate("CREATE TABLE IF NOT EXISTS names(id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL UNIQUE)")) {
                        myError = db.LastError();
                        return;
                    }
                    // A WITHOUT ROWID table keyed by the whole ref. The extra index on
                    // referred_to_tree_id serves the lookups of a tree's parents.
                    if (!db.ExecuteUpdate("CREATE TABLE IF NOT EXISTS tree_tree_refs ("
                                            + " referring_tree_id INTEGER REFERENCES trees(id), "
                                            + " name_id INTEGER REFERENCES names(id), "
                                            + " referred_to_tree_id INTEGER REFERENCES trees(id), "
                                            + " PRIMARY KEY (referring_tree_id, name_id, referred_to_tree_id)) "
                                            + " WITHOUT ROWID")) {
                        myError = db.LastError();
                        return;
                    }
                    if (!db.ExecuteUpdate("CREATE INDEX IF NOT EXISTS ttr_referred_to_tree_id ON tree_tree_refs (referred_to_tree_id)")) {
                        myError = db.LastError();
                        return;
                    }
                    // blob_index orders a file's blobs. The index on the blob id serves the
                    // unreferenced-blob queries.
                    if (!db.ExecuteUpdate("CREATE TABLE IF NOT EXISTS tree_unpacked_blob_refs "
                                            + "(referring_tree_id INTEGER REFERENCES trees(id), "
                                            + "name_id INTEGER REFERENCES names(id), "
                                            + "blob_index INTEGER, "
                                            + "referred_to_unpacked_blob_id INTEGER REFERENCES unpacked_blobs(id), "
                                            + "PRIMARY KEY (referring_tree_id, name_id, blob_index, referred_to_unpacked_blob_id)) "
                                            + "WITHOUT ROWID")) {
                        myError = db.LastError();
                        return;
                    }
                    if (!db.ExecuteUpdate("CREATE INDEX IF NOT EXISTS tubr_referred_to_blob_id ON tree_unpacked_blob_refs (referred_to_unpacked_blob_id)")) {
                        myError = db.LastError();
                        return;
                    }

                    // Packed counterpart of tree_unpacked_blob_refs.
                    if (!db.ExecuteUpdate("CREATE TABLE IF NOT EXISTS tree_packed_blob_refs "
                                          + "(referring_tree_id INTEGER REFERENCES trees(id), "
                                          + "name_id INTEGER REFERENCES names(id), "
                                          + "blob_index INTEGER, "
                                          + "referred_to_packed_blob_id INTEGER REFERENCES packed_blobs(id), "
                                          + "PRIMARY KEY (referring_tree_id, name_id, blob_index, referred_to_packed_blob_id)) "
                                          + "WITHOUT ROWID")) {
                        myError = db.LastError();
                        return;
                    }
                    if (!db.ExecuteUpdate("CREATE INDEX IF NOT EXISTS tpbr_referred_to_blob_id ON tree_packed_blob_refs (referred_to_packed_blob_id)")) {
                        myError = db.LastError();
                        return;
                    }
                    // Links a record to its top tree; the second index finds records by tree.
                    if (!db.ExecuteUpdate("CREATE TABLE IF NOT EXISTS backup_record_tree_refs ("
                                        + " backup_record_id INTEGER REFERENCES backup_records(id),"
                                        + " referred_to_tree_id INTEGER REFERENCES trees(id), "
                                        + " PRIMARY KEY(backup_record_id, referred_to_tree_id)) "
                                        + " WITHOUT ROWID")) {
                        myError = db.LastError();
                        return;
                    }
                    if (!db.ExecuteUpdate("CREATE INDEX IF NOT EXISTS brtr_tree_id ON backup_record_tree_refs(referred_to_tree_id)")) {
                        myError = db.LastError();
                        return;
                    }


                    // Record-level blob refs, used when the record's node is a file.
                    if (!db.ExecuteUpdate("CREATE TABLE IF NOT EXISTS backup_record_unpacked_blob_refs ("
                                        + " backup_record_id INTEGER REFERENCES backup_records(id),"
                                        + " name_id INTEGER REFERENCES names(id),"
                                        + " blob_index INTEGER,"
                                        + " referred_to_unpacked_blob_id INTEGER REFERENCES unpacked_blobs(id),"
                                        + " PRIMARY KEY(backup_record_id, name_id, blob_index, referred_to_unpacked_blob_id)) "
                                        + " WITHOUT ROWID")) {
                        myError = db.LastError();
                        return;
                    }
                    if (!db.ExecuteUpdate("CREATE INDEX IF NOT EXISTS brubr_referred_to_blob_id ON backup_record_unpacked_blob_refs (referred_to_unpacked_blob_id)")) {
                        myError = db.LastError();
                        return;
                    }

                    // Same shape as the unpacked table, keyed by the full ref.
                    if (!db.ExecuteUpdate("CREATE TABLE IF NOT EXISTS backup_record_packed_blob_refs ("
                                        + " backup_record_id INTEGER REFERENCES trees(id),"
                                        + " name_id INTEGER REFERENCES names(id),"
                                        + " blob_index INTEGER,"
                                        + " referred_to_packed_blob_id INTEGER REFERENCES packed_blobs(id),"
                                        + " PRIMARY KEY(backup_record_id, name_id, blob_index, referred_to_packed_blob_id)) "
                                        + " WITHOUT ROWID")) {
                        myError = db.LastError();
                        return;
                    }
                    if (!db.ExecuteUpdate("CREATE INDEX IF NOT EXISTS brpbr_referred_to_blob_id ON backup_record_packed_blob_refs (referred_to_packed_blob_id)")) {
                        myError = db.LastError();
                        return;
                    }

                    ret = true;
                });
                if (!ret) {
                    if (myError == null) {
                        myError = new FError(GetErrorDomain(), -1, "database error (missing error information)");
                    }
                    error = myError;
                    return false;
                }
                // Two increments take a new database from 0 through 1 to 2, because the tables
                // just created already have the version 2 shape.
                schemaVersion = IncrementSchemaVersion(schemaVersion.Value, ref error);
                if (schemaVersion == null) {
                    return false;
                }
                schemaVersion = IncrementSchemaVersion(schemaVersion.Value, ref error);
                if (schemaVersion == null) {
                    return false;
                }
            }

            // Version 2 -> 3
            if (schemaVersion.Value == 2) {
                bool ret = false;
                FError myError = null;
                _dbq.InDatabase((ArqDatabase db) => {
                    // SQLite requires a default when adding a NOT NULL column, and existing rows
                    // become valid.
                    if (!db.ExecuteUpdate("ALTER TABLE unpacked_blobs ADD COLUMN valid INTEGER NOT NULL DEFAULT 1")) {
                        myError = db.LastError();
                        return;
                    }
                    ret = true;
                });
                if (!ret) {
                    error = myError;
                    return false;
                }
                schemaVersion = IncrementSchemaVersion(schemaVersion.Value, ref error);
                if (schemaVersion == null) {
                    return false;
                }
            }

            // Version 3 -> 4
            if (schemaVersion.Value == 3) {
                bool ret = false;
                FError myError = null;
                _dbq.InDatabase((ArqDatabase db) => {
                    if (!db.ExecuteUpdate("ALTER TABLE packed_blobs ADD COLUMN valid INTEGER NOT NULL DEFAULT 1")) {
                        myError = db.LastError();
                        return;
                    }
                    ret = true;
                });
                if (!ret) {
                    error = myError;
                    return false;
                }
                schemaVersion = IncrementSchemaVersion(schemaVersion.Value, ref error);
                if (schemaVersion == null) {
                    return false;
                }
            }

            // Version 4 -> 5
            if (schemaVersion.Value == 4) {
                bool ret = false;
                FError myError = null;
                _dbq.InDatabase((ArqDatabase db) => {
                    if (!db.ExecuteUpdate("ALTER TABLE trees ADD COLUMN valid INTEGER NOT NULL DEFAULT 1")) {
                        myError = db.LastError();
                        return;
                    }
                    ret = true;
                });
                if (!ret) {
                    error = myError;
                    return false;
                }
                schemaVersion = IncrementSchemaVersion(schemaVersion.Value, ref error);
                if (schemaVersion == null) {
                    return false;
                }
            }

            // Version 5 -> 6
            if (schemaVersion.Value == 5) {
                // Stored checksums are cleared only for Folder and SFTP locations; other provider
                // types keep them. The version increments either way.
                if (theStorageLocationProviderType.Equals(ProviderType.FOLDER) || theStorageLocationProviderType.Equals(ProviderType.SFTP)) {
                    bool ret = false;
                    FError myError = null;
                    _dbq.InDatabase((ArqDatabase db) => {
                        // Don't use item_checksums for Folder or SFTP.
                        if (!db.ExecuteUpdate("UPDATE unpacked_blobs SET item_checksum = NULL")) {
                            myError = db.LastError();
                            return;
                        }
                        if (!db.ExecuteUpdate("UPDATE pack_files SET item_checksum = NULL")) {
                            myError = db.LastError();
                            return;
                        }
                        if (!db.ExecuteUpdate("UPDATE backup_records SET item_checksum = NULL")) {
                            myError = db.LastError();
                            return;
                        }
                        ret = true;
                    });
                    if (!ret) {
                        error = myError;
                        return false;
                    }
                }
                schemaVersion = IncrementSchemaVersion(schemaVersion.Value, ref error);
                if (schemaVersion == null) {
                    return false;
                }
            }

            // Version 6 -> 7
            if (schemaVersion.Value == 6) {
                // Enable locking for unpacked_blobs.
                bool ret = false;
                FError myError = null;
                _dbq.InDatabase((ArqDatabase db) => {
                    // Add locked_until DATETIME column.
                    if (!db.ExecuteUpdate("ALTER TABLE unpacked_blobs ADD COLUMN locked_until DATETIME")) {
                        myError = db.LastError();
                        return;
                    }
                    ret = true;
                });
                if (!ret) {
                    error = myError;
                    return false;
                }
                schemaVersion = IncrementSchemaVersion(schemaVersion.Value, ref error);
                if (schemaVersion == null) {
                    return false;
                }
            }

            // Version 7 -> 8
            if (schemaVersion.Value == 7) {
                // Enable locking for pack_files.
                bool ret = false;
                FError myError = null;
                _dbq.InDatabase((ArqDatabase db) => {
                    // Add locked_until DATETIME column.
                    if (!db.ExecuteUpdate("ALTER TABLE pack_files ADD COLUMN locked_until DATETIME")) {
                        myError = db.LastError();
                        return;
                    }
                    ret = true;
                });
                if (!ret) {
                    error = myError;
                    return false;
                }
                schemaVersion = IncrementSchemaVersion(schemaVersion.Value, ref error);
                if (schemaVersion == null) {
                    return false;
                }
            }

            // Version 8 -> 9
            if (schemaVersion.Value == 8) {
                bool ret = false;
                FError myError = null;
                _dbq.InDatabase((ArqDatabase db) => {
                    if (!db.ExecuteUpdate("ALTER TABLE unpacked_blobs ADD COLUMN version_ids TEXT")) {
                        myError = db.LastError();
                        return;
                    }
                    ret = true;
                });
                if (!ret) {
                    error = myError;
                    return false;
                }
                schemaVersion = IncrementSchemaVersion(schemaVersion.Value, ref error);
                if (schemaVersion == null) {
                    return false;
                }
            }

            // Version 9 -> 10
            if (schemaVersion.Value == 9) {
                bool ret = false;
                FError myError = null;
                _dbq.InDatabase((ArqDatabase db) => {
                    if (!db.ExecuteUpdate("ALTER TABLE pack_files ADD COLUMN version_ids TEXT")) {
                        myError = db.LastError();
                        return;
                    }
                    ret = true;
                });
                if (!ret) {
                    error = myError;
                    return false;
                }
                schemaVersion = IncrementSchemaVersion(schemaVersion.Value, ref error);
                if (schemaVersion == null) {
                    return false;
                }
            }

            // Version 10 -> 11
            if (schemaVersion.Value == 10) {
                // Erase locked_until DATETIME values.
                bool ret = false;
                FError myError = null;
                _dbq.InDatabase((ArqDatabase db) => {
                    // Clears every lock, so all pack files and unpacked blobs pass the
                    // locked_until filters until locks are set again.
                    if (!db.ExecuteUpdate("UPDATE pack_files SET locked_until = NULL")) {
                        myError = db.LastError();
                        return;
                    }
                    if (!db.ExecuteUpdate("UPDATE unpacked_blobs SET locked_until = NULL")) {
                        myError = db.LastError();
                        return;
                    }
                    ret = true;
                });
                if (!ret) {
                    error = myError;
                    return false;
                }
                schemaVersion = IncrementSchemaVersion(schemaVersion.Value, ref error);
                if (schemaVersion == null) {
                    return false;
                }
            }

            // Version 11 -> 12
            if (schemaVersion.Value == 11) {
                bool ret = false;
                FError myError = null;
                _dbq.InDatabase((ArqDatabase db) => {
                    // Existing pack files are recorded as not large.
                    if (!db.ExecuteUpdate("ALTER TABLE pack_files ADD COLUMN is_large_pack INTEGER NOT NULL DEFAULT 0")) {
                        myError = db.LastError();
                        return;
                    }
                    ret = true;
                });
                if (!ret) {
                    error = myError;
                    return false;
                }
                schemaVersion = IncrementSchemaVersion(schemaVersion.Value, ref error);
                if (schemaVersion == null) {
                    return false;
                }
            }

            // Version 12 -> 13
            if (schemaVersion.Value == 12) {
                bool ret = false;
                FError myError = null;
                _dbq.InDatabase((ArqDatabase db) => {
                    // unknown starts at 0 for existing rows;
                    // MarkUnreferencedUnpackedBlobsAsUnknown sets it later.
                    if (!db.ExecuteUpdate("ALTER TABLE unpacked_blobs ADD COLUMN unknown INTEGER NOT NULL DEFAULT 0")) {
                        myError = db.LastError();
                        return;
                    }
                    ret = true;
                });
                if (!ret) {
                    error = myError;
                    return false;
                }
                schemaVersion = IncrementSchemaVersion(schemaVersion.Value, ref error);
                if (schemaVersion == null) {
                    return false;
                }
            }

            // Version 13 -> 14
            if (schemaVersion.Value == 13) {
                bool ret = false;
                FError myError = null;
                _dbq.InDatabase((ArqDatabase db) => {
                    // The same for pack_files; UnreferencedPackFilesWithIncludeUnknown filters on
                    // it.
                    if (!db.ExecuteUpdate("ALTER TABLE pack_files ADD COLUMN unknown INTEGER NOT NULL DEFAULT 0")) {
                        myError = db.LastError();
                        return;
                    }
                    ret = true;
                });
                if (!ret) {
                    error = myError;
                    return false;
                }
                schemaVersion = IncrementSchemaVersion(schemaVersion.Value, ref error);
                if (schemaVersion == null) {
                    return false;
                }
            }

            // Version 14 -> 15
            if (schemaVersion.Value == 14) {
                bool ret = false;
                FError myError = null;
                _dbq.InDatabase((ArqDatabase db) => {
                    // Remove duplicate backup records.

                    using (ArqResultSet rs = db.ExecuteQuery("SELECT id, relative_path FROM backup_records ORDER BY relative_path, id")) {
                        if (rs == null) {
                            myError = db.LastError();
                            return;
                        }
                        // Sorting by path and then id puts duplicates next to each other with the
                        // lowest id first, and each later row with the same path is deleted.
                        // Example: ids 4 and 9 for "x" keep 4 and delete 9.
                        string previousRelativePath = null;
                        while (rs.Next()) {
                            string relativePath = rs.GetStringForColumnIndex(1);
                            if (previousRelativePath != null) {
                                if (relativePath.Equals(previousRelativePath)) {
                                    // Found a duplicate. Delete it.
                                    long id = rs.GetLongForColumnIndex(0);
                                    log.Warn("deleting duplicate backup record " + relativePath);
                                    if (!db.ExecuteUpdate("DELETE FROM backup_records WHERE id = ?", id)) {
                                        myError = db.LastError();
                                        log.Error("error deleting duplicate backup record: " + myError);
                                        return;
                                    }
                                }
                            }
                            previousRelativePath = relativePath;
                        }
                    }
                    ret = true;
                });
                if (!ret) {
                    error = myError;
                    return false;
                }
                schemaVersion = IncrementSchemaVersion(schemaVersion.Value, ref error);
                if (schemaVersion == null) {
                    return false;
                }
            }

            // Version 15 -> 16
            if (schemaVersion.Value == 15) {
                // Make "relative_path" unique.
                bool ret = false;
                FError myError = null;
                _dbq.InDatabase((ArqDatabase db) => {
                    if (!db.ExecuteUpdate("CREATE UNIQUE INDEX IF NOT EXISTS backup_records_relative_path ON backup_records (relative_path)")) {
                        myError = db.LastError();
                        return;
                    }
                    ret = true;
                });
                if (!ret) {
                    error = myError;
                    return false;
                }
                schemaVersion = IncrementSchemaVersion(schemaVersion.Value, ref error);
                if (schemaVersion == null) {
                    return false;
                }
            }

            // Version 16 -> 17
            if (schemaVersion.Value == 16) {
                // Add "contained_files_count" and "item_size" NULLable integer columns.
                bool ret = false;
                FError myError = null;
                _dbq.InDatabase((ArqDatabase db) => {
                    // Older records keep NULL in these columns, which GetBackupRecordTotals treats
                    // as missing.
                    if (!db.ExecuteUpdate("ALTER TABLE backup_records ADD COLUMN contained_files_count INTEGER")) {
                        myError = db.LastError();
                        log.Error("error adding backup_records.contained_files_count column: " + myError);
                        return;
                    }

                    if (!db.ExecuteUpdate("ALTER TABLE backup_records ADD COLUMN item_size INTEGER")) {
                        myError = db.LastError();
                        log.Error("error adding backup_records.item_size column: " + myError);
                        return;
                    }

                    ret = true;
                });
                if (!ret) {
                    error = myError;
                    return false;
                }
                schemaVersion = IncrementSchemaVersion(schemaVersion.Value, ref error);
                if (schemaVersion == null) {
                    return false;
                }
            }

            // Version 17 -> 18
            if (schemaVersion.Value == 17) {
                // Add unreadable bit.
                bool ret = false;
                FError myError = null;
                _dbq.InDatabase((ArqDatabase db) => {
                    // Existing records count as readable by default.
                    if (!db.ExecuteUpdate("ALTER TABLE backup_records ADD COLUMN unreadable INTEGER NOT NULL DEFAULT 0")) {
                        myError = db.LastError();
                        log.Error("error adding backup_records.unreadable column: " + myError);
                        return;
                    }

                    ret = true;
                });
                if (!ret) {
                    error = myError;
                    return false;
                }
                schemaVersion = IncrementSchemaVersion(schemaVersion.Value, ref error);
                if (schemaVersion == null) {
                    return false;
                }
            }

            // Drop redundant indexes that earlier versions created.
            List<string> existingIndexes = new List<string>();
            // Not tied to a schema version: this runs on every open and drops whichever of the
            // five named indexes are present. The names come from this fixed list, so the DROP
            // statement built below concatenates only these names.
            FError lookupError = null;
            bool lookedUp = false;
            _dbq.InDatabase((ArqDatabase db) => {
                using (ArqResultSet rs = db.ExecuteQuery("SELECT name FROM sqlite_master WHERE type = 'index' AND name IN "
                                                        + "('names_name', 'packed_blobs_pack_file_id', 'trees_pack_file_id', 'ttr_referring_tree_id', 'brtr_backup_record_id')")) {
                    if (rs == null) {
                        lookupError = db.LastError();
                        return;
                    }
                    while (rs.Next()) {
                        existingIndexes.Add(rs.GetStringForColumnIndex(0));
                    }
                    lookedUp = true;
                }
            });
            if (!lookedUp) {
                error = lookupError ?? new FError(GetErrorDomain(), -1, "failed to look up redundant indexes");
                return false;
            }
            foreach (string indexName in existingIndexes) {
                log.Info("dropping redundant index " + indexName + " from " + _dbPath);

                bool dropped = false;
                FError dropError = null;
                _dbq.InDatabase((ArqDatabase db) => {
                    dropped = db.ExecuteUpdate("DROP INDEX IF EXISTS " + indexName);
                    if (!dropped) {
                        dropError = db.LastError();
                    }
                });
                if (!dropped) {
                    error = dropError ?? new FError(GetErrorDomain(), -1, "failed to drop " + indexName + " index");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns 0 for a file that doesn't exist yet, without touching the queue. Otherwise it
        /// makes sure index_schema exists and reads its version, inserting 0 on first use, so a
        /// file without the table also reads as 0.
        /// </summary>
        private int? GetSchemaVersion(ref FError error) {
            if (!FileManager.SharedFileManager.ItemExistsAtPath(_dbPath)) {
                return 0;
            }
            bool ret = false;
            FError myError = null;
            int schemaVersion = 0;
            _dbq.InDatabase((ArqDatabase db) => {
                if (!db.ExecuteUpdate("CREATE TABLE IF NOT EXISTS index_schema (version INTEGER PRIMARY KEY)")) {
                    myError = db.LastError();
                    return;
                }
                using (ArqResultSet rs = db.ExecuteQuery("SELECT version FROM index_schema")) {
                    if (rs == null) {
                        myError = db.LastError();
                        return;
                    }
                    if (!rs.Next()) {
                        // No version number in the table yet.
                        if (!db.ExecuteUpdate("INSERT INTO index_schema (version) VALUES (0)")) {
                            myError = db.LastError();
                            return;
                        }
                    }
                    else {
                        schemaVersion = rs.GetIntForColumnIndex(0);
                    }
                }
                ret = true;
            });
            if (!ret) {
                error = myError;
                return null;
            }
            return schemaVersion;
        }

        /// <summary>
        /// Writes n + 1 into the single index_schema row and returns it. Returns null with an error
        /// if the update fails, leaving the stored version at n.
        /// </summary>
        private int? IncrementSchemaVersion(int theSchemaVersion, ref FError error) {
            bool ret = false;
            FError myError = null;
            _dbq.InDatabase((ArqDatabase db) => {
                if (!db.ExecuteUpdate("UPDATE index_schema SET version = ?", theSchemaVersion + 1)) {
                    myError = db.LastError();
                    return;
                }
                log.Debug("updated repo db schema version to " + (theSchemaVersion + 1));
                ret = true;
            });
            if (!ret) {
                error = myError;
                return null;
            }
            int retSchemaVersion = theSchemaVersion + 1;
            log.Debug("schema version updated to " + retSchemaVersion);
            return retSchemaVersion;
        }

        // Implement IDisposable.
        // Do not make this method virtual.
        // See http://msdn.microsoft.com/en-us/library/b1yfkh5e(VS.80).aspx
        public void Dispose() {
            // Dispose of managed resources.
            Dispose(true);
            // Use SuppressFinalize in case a subclass of this type implements a finalizer.
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Only disposing = true releases the queue. The lock keeps two concurrent calls from both
        /// disposing it: the first closes the queue and sets it to null, and later calls find null.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (disposing) {
                // Free other state (managed objects).
                lock (this) {
                    if (_dbq != null) {
                        _dbq.Dispose();
                        _dbq = null;
                    }
                }
            }
            // Keeps this instance reachable until the end of the method.
            GC.KeepAlive(this);
        }
    }
}
