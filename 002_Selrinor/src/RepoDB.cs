/*
 * Opens and queries a per-plan index database that records snapshots, trees, packed and unpacked
 * blobs and the pack files holding them, and can delete that database along with its companion
 * files. New builds the path from the plan UUID, makes sure the parent directory exists and opens
 * an ArqDatabaseQueue. Every query then runs as a callback through that queue's InDatabase and
 * hands its result and error back through captured locals. Most lookups first call IsInitialized,
 * which compares the stored schema version with CURRENT_REPODB_SCHEMA_VERSION. Failures come back
 * as null or false with an FError in the ref parameter, and Dispose releases the queue.
 */
using log4net;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Selrinor
{
        /// <summary>
        /// Owns one ArqDatabaseQueue for one plan's database file. Instances come only from New,
        /// because the constructor is private.
        /// </summary>
        public class RepoDB : IDisposable
        {
                /// <summary>
                /// Names ending in this suffix or in XATTRS_BLOB_SUFFIX are left out of
                /// TreeBlobLocNamePairsMatching results. The values are spliced into the SQL text
                /// as LIKE patterns such as '%/acl'.
                /// </summary>
                public static readonly string ACL_BLOB_SUFFIX = "/acl";
                public static readonly string XATTRS_BLOB_SUFFIX = "/xattrs";
                /// <summary>
                /// IsInitialized is true only when index_schema holds exactly this value. A lower
                /// or higher version counts as not initialized, and so does the 0 row that
                /// GetSchemaVersion inserts into an empty table.
                /// </summary>
                public static readonly int CURRENT_REPODB_SCHEMA_VERSION = 9;

                /// <summary>
                /// Removes the database file and then its -shm, -wal and -journal companions,
                /// checking each for existence first. Absent files are skipped, so deleting a plan
                /// that never had a database returns true. It stops at the first removal that
                /// fails, returning false with the error from RemoveItemAtPath and leaving the
                /// later files in place.
                /// </summary>
                public static bool DeleteRepoDB(string thePlanUUID, ref FError error)
                {
                        string dbPath = DBPathForPlanUUID(thePlanUUID);
                        if (FileManager.SharedFileManager.ItemExistsAtPath(dbPath))
                        {
                                if (!FileManager.SharedFileManager.RemoveItemAtPath(dbPath, ref error))
                                {
                                        return false;
                                }
                        }

                        // Each companion name is the database path with a suffix appended, e.g.
                        // X/cache.noindex/backups/abc/repo.db-shm.
                        string shmPath = dbPath + "-shm";
                        if (FileManager.SharedFileManager.ItemExistsAtPath(shmPath))
                        {
                                if (!FileManager.SharedFileManager.RemoveItemAtPath(shmPath, ref error))
                                {
                                        return false;
                                }
                        }

                        string walPath = dbPath + "-wal";
                        if (FileManager.SharedFileManager.ItemExistsAtPath(walPath))
                        {
                                if (!FileManager.SharedFileManager.RemoveItemAtPath(walPath, ref error))
                                {
                                        return false;
                                }
                        }

                        string journalPath = dbPath + "-journal";
                        if (FileManager.SharedFileManager.ItemExistsAtPath(journalPath))
                        {
                                if (!FileManager.SharedFileManager.RemoveItemAtPath(journalPath, ref error))
                                {
                                        return false;
                                }
                        }

                        return true;
                }
                /// <summary>
                /// Builds the path by plain concatenation with '/' separators: for an
                /// ApplicationSupportDir of X and a plan UUID abc it yields
                /// X/cache.noindex/backups/abc/repo.db. DeleteRepoDB and Init both use it, so the
                /// two always refer to the same file.
                /// </summary>
                public static string DBPathForPlanUUID(string thePlanUUID)
                {
                        return FenneDorConstants.Shared.ApplicationSupportDir + "/cache.noindex/" + "backups" + "/" + thePlanUUID + "/repo.db";
                }
                /// <summary>
                /// Returns null when the parent directory cannot be created or the queue cannot be
                /// opened, with error filled in by the failing call inside Init. Otherwise the
                /// caller owns the returned object and should Dispose it to release the queue.
                /// </summary>
                public static RepoDB New(string thePlanUUID, ref FError error)
                {
                        return new RepoDB().Init(thePlanUUID, ref error);
                }
                /// <summary>
                /// The finalizer passes false, and Dispose(false) skips releasing _dbq, so the
                /// queue is released only through an explicit Dispose.
                /// </summary>
                ~RepoDB()
                {
                        Dispose(false);
                }

                /// <summary>
                /// Reports true only when the stored schema version equals
                /// CURRENT_REPODB_SCHEMA_VERSION; a missing file gives version 0 and so false. A
                /// failed lookup is logged and also reported as false, so callers cannot tell an
                /// unreadable database from an outdated one. Because GetSchemaVersion may create
                /// the index_schema table and insert a row, this check can write to an existing
                /// database.
                /// </summary>
                public bool IsInitialized()
                {
                        FError error = null;
                        int? schemaVersion = GetSchemaVersion(ref error);
                        if (schemaVersion == null)
                        {
                                log.Error("error checking schema version: " + error.Description);
                                return false;
                        }

                        return (schemaVersion == RepoDB.CURRENT_REPODB_SCHEMA_VERSION);
                }

                /// <summary>
                /// Returns 0 without using the queue when the database file does not exist.
                /// Otherwise it creates index_schema if needed and reads its version. An empty
                /// table gets a 0 row inserted and the method returns 0; a table with rows gives
                /// the version from the first row read. Returns null with error set if any
                /// statement fails, and leaves error untouched on success.
                /// </summary>
                public int? GetSchemaVersion(ref FError error)
                {
                        if (!FileManager.SharedFileManager.ItemExistsAtPath(_dbPath))
                        {
                                return 0;
                        }

                        // ret becomes true only at the end of the callback, so any early return
                        // inside it leaves ret false and makes the method report myError.
                        bool ret = false;
                        FError myError = null;
                        int schemaVersion = 0;
                        // The captured locals are read right after InDatabase returns, so this
                        // pattern needs the callback to have finished by then. The same holds for
                        // every query method below.
                        _dbq.InDatabase((db) =>
                        {
                                if (!db.ExecuteUpdate("CREATE TABLE IF NOT EXISTS index_schema (version INTEGER PRIMARY KEY)"))
                                {
                                        myError = db.LastError();
                                        return;
                                }

                                // The using block disposes the result set even when the callback
                                // returns early from inside it.
                                using (ArqResultSet rs = db.ExecuteQuery("SELECT version FROM index_schema"))
                                {
                                        if (rs == null)
                                        {
                                                myError = db.LastError();
                                                return;
                                        }

                                        // An empty table gets a version 0 row so later reads find
                                        // one; schemaVersion keeps its initial 0.
                                        if (!rs.Next())
                                        {
                                                if (!db.ExecuteUpdate("INSERT INTO index_schema (version) VALUES (0)"))
                                                {
                                                        myError = db.LastError();
                                                        return;
                                                }
                                        }
                                        else
                                        {
                                                // If the table holds several rows, only the first
                                                // one read is used.
                                                schemaVersion = rs.GetIntForColumnIndex(0);
                                        }
                                }

                                ret = true;
                        });
                        if (!ret)
                        {
                                error = myError;
                                return null;
                        }

                        return schemaVersion;
                }

                /// <summary>
                /// Lists the relative path of every snapshot, newest date_created first, by joining
                /// snapshots to snapshot_files. Returns an empty list when there are no snapshots.
                /// Returns null with error set when the database is not initialized (code -1) or
                /// when the query fails.
                /// </summary>
                public List<string> ReverseChronoSnapshotRelativePaths(ref FError error)
                {
                        if (!IsInitialized())
                        {
                                error = new FError(GetErrorDomain(), -1, "database is not initialized");
                                return null;
                        }

                        List<string> ret = null;
                        FError myError = null;
                        _dbq.InDatabase((db) =>
                        {
                                // The inner join drops any snapshot whose snapshot_file_id has no
                                // matching snapshot_files row.
                                using (ArqResultSet rs = db.ExecuteQuery("SELECT sf.relative_path "
                                                                                                 + "FROM snapshots s, snapshot_files sf "
                                                                                                 + "WHERE s.snapshot_file_id = sf.id "
                                                                                                 + "ORDER BY s.date_created DESC"))
                                {
                                        if (rs == null)
                                        {
                                                myError = db.LastError();
                                                return;
                                        }

                                        // The list is created only after the query succeeds, so a
                                        // null ret after the callback marks failure and an empty
                                        // list marks no rows.
                                        ret = new List<string>();
                                        while (rs.Next())
                                        {
                                                ret.Add(rs.GetStringForColumnIndex(0));
                                        }
                                }
                        });
                        if (ret == null)
                        {
                                error = myError;
                        }
                        return ret;
                }
                /// <summary>
                /// Returns the newest snapshot's path whether or not that snapshot is complete.
                /// </summary>
                public string RelativePathForLatestSnapshot(ref FError error)
                {
                        return RelativePathForLatestSnapshotIncludingIncomplete(true, ref error);
                }
                /// <summary>
                /// Skips newer incomplete snapshots and returns the newest one whose is_complete
                /// column is true.
                /// </summary>
                public string RelativePathForLatestCompleteSnapshot(ref FError error)
                {
                        return RelativePathForLatestSnapshotIncludingIncomplete(false, ref error);
                }

                /// <summary>
                /// Walks all snapshots newest first and returns the first path that passes the
                /// filter. Given rows, newest first, of an incomplete A then a complete B,
                /// includeIncomplete true returns A and false returns B. If no row passes, it
                /// returns null with code -2; not initialized gives -1, and a failed query gives
                /// the database's last error.
                /// </summary>
                private string RelativePathForLatestSnapshotIncludingIncomplete(bool includeIncomplete, ref FError error)
                {
                        if (!IsInitialized())
                        {
                                error = new FError(GetErrorDomain(), -1, "database not initialized");
                                return null;
                        }

                        string ret = null;
                        FError myError = null;
                        _dbq.InDatabase((db) =>
                        {
                                // is_complete is selected as column 0 so that each row can be
                                // filtered in C# instead of in the SQL.
                                using (ArqResultSet rs = db.ExecuteQuery("SELECT s.is_complete, sf.relative_path "
                                                                                                + "FROM snapshots s, snapshot_files sf "
                                                                                                + "WHERE s.snapshot_file_id = sf.id "
                                                                                                + "ORDER BY s.date_created DESC"))
                                {
                                        if (rs == null)
                                        {
                                                myError = db.LastError();
                                                return;
                                        }

                                        while (rs.Next())
                                        {
                                                bool complete = rs.GetBoolForColumnIndex(0);
                                                string relativePath = rs.GetStringForColumnIndex(1);
                                                if (includeIncomplete || complete)
                                                {
                                                        ret = relativePath;
                                                        // Stopping at the first match gives the newest
                                                        // qualifying snapshot, because of the ORDER BY.
                                                        break;
                                                }
                                        }

                                        // Reached only after the loop, so -2 is set when there are
                                        // no snapshots at all or, with includeIncomplete false,
                                        // when none of them is complete.
                                        if (ret == null)
                                        {
                                                myError = new FError(GetErrorDomain(), -2, "no snapshot found");
                                        }
                                }
                        });
                        if (ret == null)
                        {
                                error = myError;
                        }
                        return ret;
                }

                /// <summary>
                /// Adds the summed length columns of packed_blobs, unpacked_blobs and trees; for
                /// example, sums of 100, 50 and 10 give 160. The three sums run as separate
                /// queries. The first one that fails makes the method return null with that query's
                /// error, and the partial total is discarded.
                /// </summary>
                public ulong? TotalStoredBytes(ref FError error)
                {
                        if (!IsInitialized())
                        {
                                error = new FError(GetErrorDomain(), -1, "database is not initialized");
                                return null;
                        }


                        ulong ret = 0;
                        // Total writes its own error into the shared ref parameter, so a failure
                        // in any of the three sums reaches the caller directly.
                        ulong? total = Total("SELECT SUM(length) FROM packed_blobs", ref error);
                        if (total == null)
                        {
                                return total;
                        }
                        ret += (ulong)total;
                
                        total = Total("SELECT SUM(length) FROM unpacked_blobs", ref error);
                        if (total == null)
                        {
                                return total;
                        }
                        ret += (ulong)total;
                
                        total = Total("SELECT SUM(length) FROM trees", ref error);
                        if (total == null)
                        {
                                return total;
                        }
                        ret += (ulong)total;

                        return ret;
                }

                /// <summary>
                /// Runs a single-value aggregate query and returns its first column as a ulong. A
                /// null result, with error set, means the query could not be run.
                /// </summary>
                private ulong? Total(string sql, ref FError error)
                {
                        ulong? ret = null;
                        FError myError = null;
                        _dbq.InDatabase((db) =>
                        {
                                using (ArqResultSet rs = db.ExecuteQuery(sql))
                                {
                                        if (rs == null)
                                        {
                                                myError = db.LastError();
                                                return;
                                        }

                                        // An aggregate query without GROUP BY yields one row, so
                                        // the result of Next is not checked before column 0 is
                                        // read.
                                        rs.Next();
                                        ret = (ulong)rs.GetLongForColumnIndex(0);
                                }
                        });
                        if (ret == null)
                        {
                                error = myError;
                        }
                        return ret;
                }
                /// <summary>
                /// Finds tree entries whose name contains theSearchText and returns, for each one,
                /// the location of the tree holding that entry plus the entry name. Three queries
                /// cover entries that refer to unpacked blobs, to packed blobs and to subtrees, and
                /// their rows are appended in that order. Only trees stored in committed pack files
                /// are returned, and names ending in /acl or /xattrs are excluded. Returns null
                /// with error set if any query fails; this method does not call IsInitialized
                /// first.
                /// </summary>
                public List<TreeBlobLocNamePair> TreeBlobLocNamePairsMatching(string theSearchText, ref FError error)
                {
                        // Wraps the text for LIKE, so "doc" becomes "%doc%" and matches any name
                        // containing doc. A % or _ inside the search text also acts as a wildcard.
                        // The same single-parameter list is bound to all three queries.
                        string sql = "%" + theSearchText + "%";
                        List<object> paramList = new List<object>();
                        paramList.Add(sql);

                        FError myError = null;
                        // ret starts as an empty list so that matches from all three queries
                        // accumulate in it. It is set to null only when a query fails.
                        List<TreeBlobLocNamePair> ret = new List<TreeBlobLocNamePair>();
                        _dbq.InDatabase((db) =>
                        {
                                // Covers entries that refer to unpacked blobs. Only reference rows
                                // with blob_index 0 are kept, so each entry contributes its
                                // index-0 reference rather than one row per blob index.
                                using (ArqResultSet rs = db.ExecuteQuery("SELECT t.blob_identifier, tpf.relative_path, t.offset, t.length, n.name "
                                                                                                + " FROM trees t, pack_files tpf, names n, tree_unpacked_blob_refs tubr "
                                                                                                + " WHERE tubr.referring_tree_id = t.id "
                                                                                                + " AND t.pack_file_id = tpf.id "
                                                                                                + " AND tpf.committed = 1 "
                                                                                                + " AND tubr.name_id = n.id "
                                                                                                + " AND tubr.blob_index = 0 "
                                                                                                + " AND n.name LIKE ? "
                                                                                                + " AND n.name NOT LIKE '%" + ACL_BLOB_SUFFIX + "' "
                                                                                                + " AND n.name NOT LIKE '%" + XATTRS_BLOB_SUFFIX + "'", paramList))
                                {
                                        if (rs == null)
                                        {
                                                ret = null;
                                                myError = db.LastError();
                                                return;
                                        }

                                        while (rs.Next())
                                        {
                                                // Tree locations use fixed arguments: true for the
                                                // second and sixth parameters and LZ4 compression.
                                                // The offset and length are read from the trees row.
                                                BlobLoc bl = new BlobLoc(rs.GetStringForColumnIndex(0),
                                                                                                 true,
                                                                                                 rs.GetStringForColumnIndex(1),
                                                                                                 (ulong)rs.GetLongForColumnIndex(2),
                                                                                                 (ulong)rs.GetLongForColumnIndex(3),
                                                                                                 true,
                                                                                                 CompressionType.kCompressionTypeLZ4);
                                                string name = rs.GetStringForColumnIndex(4);
                                                TreeBlobLocNamePair tbln = new TreeBlobLocNamePair();
                                                tbln.Name = name;
                                                tbln.TreeBlobLoc = bl;
                                                ret.Add(tbln);
                                        }
                                }
                                // A failed first query leaves ret null. Returning here skips the
                                // remaining queries, so the error reported is the one from the
                                // first failure.
                                if (ret == null)
                                {
                                        return;
                                }

                                // Same shape as the unpacked query, but goes through
                                // tree_packed_blob_refs for entries whose data sits in packed
                                // blobs.
                                using (ArqResultSet rs = db.ExecuteQuery("SELECT t.blob_identifier, tpf.relative_path, t.offset, t.length, n.name "
                                                                                                + " FROM trees t, pack_files tpf, names n, tree_packed_blob_refs tpbr "
                                                                                                + " WHERE tpbr.referring_tree_id = t.id "
                                                                                                + " AND t.pack_file_id = tpf.id "
                                                                                                + " AND tpf.committed = 1 "
                                                                                                + " AND tpbr.name_id = n.id "
                                                                                                + " AND tpbr.blob_index = 0 "
                                                                                                + " AND n.name LIKE ? "
                                                                                                + " AND n.name NOT LIKE '%" + ACL_BLOB_SUFFIX + "' "
                                                                                                + " AND n.name NOT LIKE '%" + XATTRS_BLOB_SUFFIX + "'", paramList))
                                {
                                        if (rs == null)
                                        {
                                                ret = null;
                                                myError = db.LastError();
                                                return;
                                        }

                                        while (rs.Next())
                                        {
                                                BlobLoc bl = new BlobLoc(rs.GetStringForColumnIndex(0),
                                                                                                 true,
                                                                                                 rs.GetStringForColumnIndex(1),
                                                                                                 (ulong)rs.GetLongForColumnIndex(2),
                                                                                                 (ulong)rs.GetLongForColumnIndex(3),
                                                                                                 true,
                                                                                                 CompressionType.kCompressionTypeLZ4);
                                                string name = rs.GetStringForColumnIndex(4);
                                                TreeBlobLocNamePair tbln = new TreeBlobLocNamePair();
                                                tbln.Name = name;
                                                tbln.TreeBlobLoc = bl;
                                                ret.Add(tbln);
                                        }
                                }
                                // Stops before the subtree query if the packed-blob query failed.
                                if (ret == null)
                                {
                                        return;
                                }

                                // Subtree entries have no blob_index filter, so each
                                // tree_tree_refs row with a matching name yields one result.
                                using (ArqResultSet rs = db.ExecuteQuery("SELECT t.blob_identifier, tpf.relative_path, t.offset, t.length, n.name "
                                                                                                + " FROM trees t, pack_files tpf, names n, tree_tree_refs ttr "
                                                                                                + " WHERE ttr.referring_tree_id = t.id "
                                                                                                + " AND t.pack_file_id = tpf.id "
                                                                                                + " AND tpf.committed = 1 "
                                                                                                + " AND ttr.name_id = n.id "
                                                                                                + " AND n.name LIKE ? "
                                                                                                + " AND n.name NOT LIKE '%" + ACL_BLOB_SUFFIX + "' "
                                                                                                + " AND n.name NOT LIKE '%" + XATTRS_BLOB_SUFFIX + "'", paramList))
                                {
                                        if (rs == null)
                                        {
                                                ret = null;
                                                myError = db.LastError();
                                                return;
                                        }

                                        while (rs.Next())
                                        {
                                                BlobLoc bl = new BlobLoc(rs.GetStringForColumnIndex(0),
                                                                                                 true,
                                                                                                 rs.GetStringForColumnIndex(1),
                                                                                                 (ulong)rs.GetLongForColumnIndex(2),
                                                                                                 (ulong)rs.GetLongForColumnIndex(3),
                                                                                                 true,
                                                                                                 CompressionType.kCompressionTypeLZ4);
                                                string name = rs.GetStringForColumnIndex(4);
                                                TreeBlobLocNamePair tbln = new TreeBlobLocNamePair();
                                                tbln.Name = name;
                                                tbln.TreeBlobLoc = bl;
                                                ret.Add(tbln);
                                        }
                                }
                        });
                        // Only the failure case copies myError out. A search with no matches
                        // returns an empty list and leaves error as it was.
                        if (ret == null)
                        {
                                error = myError;
                        }
                        return ret;
                }

                /// <summary>
                /// Finds the parent trees of a given tree. Each tree_tree_refs row whose
                /// referred-to tree has this blob identifier yields the referring tree's location
                /// and the name the child has inside it. Both trees must sit in committed pack
                /// files. Returns an empty list when nothing refers to the tree and null with error
                /// set when the query fails; only theTreeBlobLoc.BlobIdentifier is used.
                /// </summary>
                public List<TreeBlobLocNamePair> ReferringTreeBlobLocNamePairsForTreeBlobLoc(BlobLoc theTreeBlobLoc, ref FError error)
                {
                        List<object> paramList = new List<object>();
                        paramList.Add(theTreeBlobLoc.BlobIdentifier);

                        FError myError = null;
                        List<TreeBlobLocNamePair> ret = new List<TreeBlobLocNamePair>();
                        _dbq.InDatabase((db) =>
                        {
                                // trees appears twice, under the aliases referring and
                                // referred_to, and each alias is joined to its own pack_files row
                                // so that both committed checks can apply.
                                using (ArqResultSet rs = db.ExecuteQuery("SELECT referring.blob_identifier, referring_pack_files.relative_path, referring.offset, referring.length, names.name "
                                                                                                + " FROM tree_tree_refs ttr, trees referring, pack_files referring_pack_files, trees referred_to, pack_files referred_to_pack_files, names "
                                                                                                + " WHERE ttr.referring_tree_id = referring.id "
                                                                                                + " AND ttr.referred_to_tree_id = referred_to.id "
                                                                                                + " AND referring.pack_file_id = referring_pack_files.id "
                                                                                                + " AND referring_pack_files.committed = 1 "
                                                                                                + " AND referred_to.pack_file_id = referred_to_pack_files.id "
                                                                                                + " AND referred_to_pack_files.committed = 1 "
                                                                                                + " AND names.id = ttr.name_id "
                                                                                                + " AND referred_to.blob_identifier = ? ", paramList))
                                {
                                        if (rs == null)
                                        {
                                                ret = null;
                                                myError = db.LastError();
                                                return;
                                        }

                                        while (rs.Next())
                                        {
                                                BlobLoc bl = new BlobLoc(rs.GetStringForColumnIndex(0),
                                                                                                 true,
                                                                                                 rs.GetStringForColumnIndex(1),
                                                                                                 (ulong)rs.GetLongForColumnIndex(2),
                                                                                                 (ulong)rs.GetLongForColumnIndex(3),
                                                                                                 true,
                                                                                                 CompressionType.kCompressionTypeLZ4);
                                                string name = rs.GetStringForColumnIndex(4);
                                                TreeBlobLocNamePair tbln = new TreeBlobLocNamePair();
                                                tbln.Name = name;
                                                tbln.TreeBlobLoc = bl;
                                                ret.Add(tbln);
                                        }
                                }
                        });
                        if (ret == null)
                        {
                                error = myError;
                        }
                        return ret;
                }

                /// <summary>
                /// Lists the relative path of each snapshot whose snapshot_tree_refs rows point at
                /// a tree with the given blob identifier. Only theTreeBlobLoc.BlobIdentifier is
                /// used, and no committed-pack filter applies here. Returns an empty list when no
                /// snapshot refers to the tree and null with error set if the query fails.
                /// </summary>
                public List<string> ReferringSnapshotRelativePathsForTreeBlobLoc(BlobLoc theTreeBlobLoc, ref FError error)
                {
                        List<object> paramList = new List<object>();
                        paramList.Add(theTreeBlobLoc.BlobIdentifier);

                        FError myError = null;
                        List<string> ret = new List<string>();
                        _dbq.InDatabase((db) =>
                        {
                                using (ArqResultSet rs = db.ExecuteQuery("SELECT sf.relative_path "
                                                                                                + " FROM snapshot_files sf, snapshots s, snapshot_tree_refs str, trees t "
                                                                                                + " WHERE sf.id = s.snapshot_file_id "
                                                                                                + " AND str.snapshot_id = s.id  "
                                                                                                + " AND str.tree_id = t.id "
                                                                                                + " AND t.blob_identifier = ? ", paramList))
                                {
                                        if (rs == null)
                                        {
                                                ret = null;
                                                myError = db.LastError();
                                                return;
                                        }

                                        while (rs.Next())
                                        {
                                                ret.Add(rs.GetStringForColumnIndex(0));
                                        }
                                }
                        });
                        if (ret == null)
                        {
                                error = myError;
                        }
                        return ret;
                }

                /// <summary>
                /// Looks up the pack file path, offset and length of a tree by its blob identifier.
                /// When the identifier appears in several pack files, ORDER BY pf.id DESC makes the
                /// row with the highest pack_files id win. Returns null with code -1 when not
                /// initialized, -2 when the tree is absent, or the database's last error when the
                /// query fails.
                /// </summary>
                public BlobLoc BlobLocForTreeWithBlobIdentifier(string theBlobIdentifier, ref FError error)
                {
                        if (!IsInitialized())
                        {
                                error = new FError(GetErrorDomain(), -1, "database is not initialized");
                                return null;
                        }

                        BlobLoc ret = null;
                        FError myError = null;
                        _dbq.InDatabase((db) =>
                        {
                                // This query has no committed filter, so a tree in an uncommitted
                                // pack file can still be returned.
                                using (ArqResultSet rs = db.ExecuteQuery("SELECT pf.relative_path, t.offset, t.length "
                                                                                                + "FROM pack_files pf, trees t "
                                                                                                + "WHERE pf.id = t.pack_file_id "
                                                                                                + "AND t.blob_identifier = ? "
                                                                                                + "ORDER BY pf.id DESC", new List<object> { theBlobIdentifier }))
                                {
                                        if (rs == null)
                                        {
                                                myError = db.LastError();
                                                return;
                                        }

                                        if (rs.Next())
                                        {
                                                // The identifier passed in is reused instead of
                                                // being read back, and the same fixed tree arguments
                                                // as in the search methods apply.
                                                ret = new BlobLoc(theBlobIdentifier,
                                                                                  true,
                                                                                  rs.GetStringForColumnIndex(0),
                                                                                  (ulong)rs.GetLongForColumnIndex(1),
                                                                                  (ulong)rs.GetLongForColumnIndex(2),
                                                                                  true,
                                                                                  CompressionType.kCompressionTypeLZ4);
                                        }
                                        else
                                        {
                                                myError = new FError(GetErrorDomain(), -2, "tree " + theBlobIdentifier + " not found in database");
                                        }
                                }
                        });
                        if (ret == null)
                        {
                                error = myError;
                        }
                        return ret;
                }

                /// <summary>
                /// Looks up a blob in unpacked_blobs and returns its location with offset 0, since
                /// the query selects no offset. The second argument is false here, unlike the
                /// pack-file lookups. The sixth argument becomes true when stretch_encryption_key
                /// is nonzero, and the seventh is compression_type cast to CompressionType. Errors
                /// are -1 when not initialized, -2 when not found, or the database's last error.
                /// </summary>
                public BlobLoc BlobLocForUnpackedBlobWithBlobIdentifier(string theBlobIdentifier, ref string outChecksum, ref FError error)
                {
                        if (!IsInitialized())
                        {
                                error = new FError(GetErrorDomain(), -1, "database not initialized");
                                return null;
                        }

                        BlobLoc ret = null;
                        FError myError = null;
                        string checksum = null;
                        _dbq.InDatabase((db) =>
                        {
                                // blob_identifier is the only filter; if several rows share it,
                                // the first one the database returns is used.
                                using (ArqResultSet rs = db.ExecuteQuery("SELECT relative_path, length, stretch_encryption_key, compression_type, checksum "
                                                                                                + "FROM unpacked_blobs "
                                                                                                + "WHERE blob_identifier = ?", new List<object> { theBlobIdentifier }))
                                {
                                        if (rs == null)
                                        {
                                                myError = db.LastError();
                                                return;
                                        }

                                        if (rs.Next())
                                        {
                                                ret = new BlobLoc(theBlobIdentifier,
                                                                                  false,
                                                                                  rs.GetStringForColumnIndex(0),
                                                                                  0,
                                                                                  (ulong)rs.GetLongForColumnIndex(1),
                                                                                  rs.GetIntForColumnIndex(2) != 0,
                                                                                  (CompressionType)rs.GetIntForColumnIndex(3));
                                                checksum = rs.GetStringForColumnIndex(4);
                                        }
                                        else
                                        {
                                                myError = new FError(GetErrorDomain(), -2, "unpacked blob " + theBlobIdentifier + " not found in database");
                                        }
                                }
                        });
                        // Out values are assigned only after the callback and only on success, so
                        // a failed lookup never overwrites the caller's outChecksum.
                        if (ret == null)
                        {
                                error = myError;
                        }
                        else
                        {
                                outChecksum = checksum;
                        }
                        return ret;
                }
                /// <summary>
                /// Finds a blob inside a pack file by joining packed_blobs to pack_files. The row
                /// with the highest pack_files id wins, and its offset and length are returned with
                /// the pack file's path. outPackFileChecksum receives the pack_files row's checksum
                /// and is written only on success. Errors follow the other lookups: -1 when not
                /// initialized, -2 when not found, or the database's last error.
                /// </summary>
                public BlobLoc BlobLocForPackedBlobWithBlobIdentifier(string theBlobIdentifier, ref string outPackFileChecksum, ref FError error)
                {
                        if (!IsInitialized())
                        {
                                error = new FError(GetErrorDomain(), -1, "database not initialized");
                                return null;
                        }

                        BlobLoc ret = null;
                        FError myError = null;
                        string packFileChecksum = null;
                        _dbq.InDatabase((db) =>
                        {
                                // pb.offset and pb.length locate the blob inside the file named by
                                // pf.relative_path.
                                using (ArqResultSet rs = db.ExecuteQuery("SELECT pf.relative_path, pb.offset, pb.length, pb.stretch_encryption_key, pb.compression_type, pf.checksum "
                                                                                                + "FROM pack_files pf, packed_blobs pb "
                                                                                                + "WHERE pf.id = pb.pack_file_id "
                                                                                                + "AND pb.blob_identifier = ? "
                                                                                                + "ORDER BY pf.id DESC", new List<object> { theBlobIdentifier }))
                                {
                                        if (rs == null)
                                        {
                                                myError = db.LastError();
                                                return;
                                        }

                                        if (rs.Next())
                                        {
                                                ret = new BlobLoc(theBlobIdentifier,
                                                                                  true,
                                                                                  rs.GetStringForColumnIndex(0),
                                                                                  (ulong)rs.GetLongForColumnIndex(1),
                                                                                  (ulong)rs.GetLongForColumnIndex(2),
                                                                                  rs.GetIntForColumnIndex(3) != 0,
                                                                                  (CompressionType)rs.GetIntForColumnIndex(4));
                                                packFileChecksum = rs.GetStringForColumnIndex(5);
                                        }
                                        // When the query itself failed, the early return above has
                                        // already set myError, so this check only reports a
                                        // successful query that returned no row.
                                        if (ret == null)
                                        {
                                                myError = new FError(GetErrorDomain(), -2, "packed blob " + theBlobIdentifier + " not found in database");
                                        }
                                }
                        });
                        if (ret == null)
                        {
                                error = myError;
                        }
                        else
                        {
                                outPackFileChecksum = packFileChecksum;
                        }
                        return ret;
                }
                /// <summary>
                /// Suppressing finalization is harmless, because the finalizer's Dispose(false)
                /// would release nothing further.
                /// </summary>
                public void Dispose()
                {
                        Dispose(true);
                        GC.SuppressFinalize(this);
                }
                /// <summary>
                /// Only the disposing path releases _dbq, and setting it to null makes a second
                /// Dispose a no-op. The lock on this object serializes concurrent Dispose calls.
                /// After disposal _dbq is null, so query methods must not be called on the object
                /// again.
                /// </summary>
                protected virtual void Dispose(bool disposing)
                {
                        if (disposing)
                        {
                                lock (this)
                                {
                                        if (_dbq != null)
                                        {
                                                _dbq.Dispose();
                                                _dbq = null;
                                        }
                                }
                        }

                        GC.KeepAlive(this);
                }

                /// <summary>
                /// One logger shared by all instances and named after RepoDB; IsInitialized writes
                /// its lookup failures here.
                /// </summary>
                private static readonly ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

                private bool _disposed;

                private string _planUUID;
                /// <summary>
                /// Set once by Init. GetSchemaVersion reads it to test whether the file exists
                /// before using the queue.
                /// </summary>
                private string _dbPath;
                /// <summary>
                /// Created by Init and nulled by Dispose; every query runs through its InDatabase
                /// callback.
                /// </summary>
                private ArqDatabaseQueue _dbq;

                /// <summary>
                /// Private so that objects come only through New, which runs Init and returns null
                /// instead of a half-built instance.
                /// </summary>
                private RepoDB() { }

                /// <summary>
                /// Every FError created directly by this class uses this domain, with code -1 for
                /// not initialized and -2 for not found.
                /// </summary>
                private string GetErrorDomain()
                {
                        return "RepoDBErrorDomain";
                }
                /// <summary>
                /// Sets _dbPath first, then creates the parent directory and opens the queue.
                /// Either failure returns null with error set by the failing call, and the object
                /// is left without a usable _dbq.
                /// </summary>
                private RepoDB Init(string thePlanUUID, ref FError error)
                {
                        _planUUID = thePlanUUID;
                        _dbPath = DBPathForPlanUUID(thePlanUUID);
                        if (!FileManager.SharedFileManager.EnsureParentPathExistsForPath(_dbPath, ref error))
                        {
                                return null;
                        }

                        _dbq = ArqDatabaseQueue.NewArqDatabaseQueue(_dbPath, ref error);
                        if (_dbq == null)
                        {
                                return null;
                        }

                        return this;
                }
        }
}
