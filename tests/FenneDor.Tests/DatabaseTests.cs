using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using Selrinor;
using Xunit;

namespace FenneDor.Tests {
    public class DatabaseTests : IDisposable {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "FenneDorDatabaseTests-" + Guid.NewGuid().ToString("N"));
        private readonly List<ArqDatabaseQueue> _queues = new List<ArqDatabaseQueue>();
        // The bare server whose database MigrateServerDB opened last.
        private ArqServer _server;

        public void Dispose() {
            foreach (ArqDatabaseQueue dbq in _queues) {
                dbq.Dispose();
            }
            if (Directory.Exists(_dir)) {
                Directory.Delete(_dir, true);
            }
        }

        [Fact]
        public void NewServerDBMigratesToTheCurrentVersion() {
            ArqDatabaseQueue dbq = MigrateServerDB();
            Assert.Equal(24, Scalar(dbq, "SELECT version FROM items_schema"));
            Assert.Equal(1, Scalar(dbq, "SELECT COUNT(*) FROM storage_locations WHERE json IS NOT NULL"));
            dbq.InDatabase(db => {
                foreach (string table in new[] { "storage_locations", "backup_plans", "activities", "activity_errors", "legacy_backups", "imported_legacy_commits" }) {
                    Assert.True(db.TableExists(table), table);
                }
                foreach (string column in new[] { "data_version", "uploaded_bytes", "backup_plan_id", "storage_location_id", "remote_activity_log_dir", "restore_destination", "restore_from_date", "pause_reason", "sync_needed" }) {
                    Assert.True(db.TableColumnExists("activities", column), column);
                }
                foreach (string column in new[] { "json", "sync_needed", "last_backed_up" }) {
                    Assert.True(db.TableColumnExists("backup_plans", column), column);
                }
                Assert.True(db.TableColumnExists("storage_locations", "sync_needed"));
            });
        }

        [Fact]
        public void Version18StepsConvertOlderRestoreActivities() {
            ArqDatabaseQueue dbq = MigrateServerDB();
            dbq.InDatabase(db => {
                // Back to version 18 with an older restore: the snapshot in snapshot_json, the
                // destination in its restore_jobs row.
                Assert.True(db.ExecuteUpdate("UPDATE items_schema SET version = 18"));
                Assert.True(db.ExecuteUpdate("DROP TABLE activity_errors"));
                Assert.True(db.ExecuteUpdate("INSERT INTO activities (active, created_time, updated_time, uuid, type, sub_type, processed_bytes, processed_files, aborted, snapshot_json) VALUES (1, 0, 0, 'A1', 'restore', 'restore', 0, 0, 0, ?)",
                    "{\"relativePath\": \"/P1/snapshots/1\", \"creationDate\": 1700000000}"));
                Assert.True(db.ExecuteUpdate("INSERT INTO restore_jobs (active, created_time, updated_time, storage_location_id, snapshot_json, selected_keys, restore_to_original_location, errors, activity_id) VALUES (1, 0, 0, 1, '', '', 1, '', ?)",
                    db.LastInsertRowId));
            });
            dbq.Dispose();

            dbq = MigrateServerDB();
            Assert.Equal(24, Scalar(dbq, "SELECT version FROM items_schema"));
            dbq.InDatabase(db => {
                Assert.True(db.TableExists("activity_errors"));
                using (ArqResultSet rs = db.ExecuteQuery("SELECT snapshot_path, restore_from_date, restore_option FROM activities WHERE uuid = 'A1'")) {
                    Assert.True(rs.Next());
                    Assert.Equal("/P1/snapshots/1", rs.GetStringForColumn("snapshot_path"));
                    Assert.Equal(1700000000.0, rs.GetDoubleForColumn("restore_from_date"));
                    Assert.Equal("original", rs.GetStringForColumn("restore_option"));
                }
            });
        }

        [Fact]
        public void AnActivityReadBackKeepsItsUploadedCountsAndRestoreDate() {
            MigrateServerDB();
            DateTime restoreFromDate = Dates.UtcDateWithTimeIntervalSince1970(1700000000);
            Activity activity = new Activity(DateTime.UtcNow, DateTime.UtcNow, Activity.CURRENT_DATA_VERSION, "A2", "restore", "restore", "Done", 3477992, 6, null, null, 3477992, 6,
                null, null, null, false, null, "P1", null, null, null, null, 0, restoreFromDate, null, null, null, null);
            FError error = null;
            Assert.True(_server.InsertActivity(activity, ref error), error?.Description);
            Activity read = _server.ActivityWithUUID("A2", ref error);
            Assert.True(read != null, error?.Description);
            Assert.Equal(3477992L, read.CountOfBytesUploaded);
            Assert.Equal(6L, read.CountOfFilesUploaded);
            Assert.Equal(restoreFromDate, read.RestoreFromDate);
        }

        [Fact]
        public void TransactionThatSetsRollbackLeavesNoChange() {
            FError error = null;
            ArqDatabaseQueue dbq = ArqDatabaseQueue.NewArqDatabaseQueue(Path.Combine(_dir, "t.db"), ref error);
            Assert.NotNull(dbq);
            _queues.Add(dbq);
            dbq.InDatabase(db => Assert.True(db.ExecuteUpdate("CREATE TABLE t (v INTEGER)")));

            dbq.InTransaction((ArqDatabase db, ref bool rollback) => {
                Assert.True(db.ExecuteUpdate("INSERT INTO t (v) VALUES (?)", 1));
                rollback = true;
            });
            Assert.Equal(0, Scalar(dbq, "SELECT COUNT(*) FROM t"));

            dbq.InTransaction((ArqDatabase db, ref bool rollback) => Assert.True(db.ExecuteUpdate("INSERT INTO t (v) VALUES (?)", 2)));
            Assert.Equal(1, Scalar(dbq, "SELECT COUNT(*) FROM t"));
        }

        /// <summary>
        /// ArqServer opens and migrates server.db in its private DoInitializeDB, which the
        /// constructor reaches only after config, licence and logging setup on a background
        /// thread. This runs it on an otherwise bare ArqServer whose database path is the test's.
        /// </summary>
        private ArqDatabaseQueue MigrateServerDB() {
            Type serverType = typeof(ArqDatabase).Assembly.GetType("Selrinor.ArqServer", true);
            object server = FormatterServices.GetUninitializedObject(serverType);
            _server = (ArqServer)server;
            BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
            serverType.GetField("_dbPath", flags).SetValue(server, Path.Combine(_dir, "server.db"));
            object[] args = { null };
            bool ok = (bool)serverType.GetMethod("DoInitializeDB", flags).Invoke(server, args);
            ArqDatabaseQueue dbq = (ArqDatabaseQueue)serverType.GetField("_dbq", flags).GetValue(server);
            if (dbq != null) {
                _queues.Add(dbq);
            }
            Assert.True(ok, (args[0] as FError)?.Description);
            return dbq;
        }

        private static long Scalar(ArqDatabaseQueue dbq, string theQuery) {
            long ret = -1;
            dbq.InDatabase(db => {
                using (ArqResultSet rs = db.ExecuteQuery(theQuery)) {
                    Assert.True(rs.Next());
                    ret = rs.GetLongForColumnIndex(0);
                }
            });
            return ret;
        }
    }
}
