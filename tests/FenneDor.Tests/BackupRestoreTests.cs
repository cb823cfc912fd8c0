/*
 * Integration tests that run real backups inside the running agent. Each test saves a folder
 * storage location and an encrypted plan through the server, stores the plan's password, then
 * drives BackupRunner by reflection through Initialize and BackUp, and checks the counts, stored
 * bytes and logs. The first test backs up twice, restores from the latest backup record and
 * compares the files byte for byte. The second adds test backup records and checks that one day of
 * thinning removes some of them. Every test works in its own temporary folder, which is deleted at
 * the end.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Selrinor.Tests {
    /// <summary>
    /// The engine's classes need the process's one main dispatch queue, which the running agent
    /// pumps, so these tests share the agent with ApiTests.
    /// </summary>
    [CollectionDefinition("Agent")]
    public class AgentCollection : ICollectionFixture<AgentFixture> {
    }

    /// <summary>
    /// A backup begins behind the licence check, so the program's own backup is run from just
    /// behind it: the runner made as Agent.RunBackupPlan makes it, then the steps of
    /// BackupRunner.DoRunPlan that follow CheckLicense (Initialize, BackUp), for a plan and a
    /// "folder" storage location saved as the program saves them. The restore is started as the
    /// API starts it.
    /// </summary>
    [Collection("Agent")]
    public class BackupRestoreTests {
        /// <summary>
        /// Reaches the private fields and methods of ArqServer and BackupRunner.
        /// </summary>
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        private readonly ArqServer _server;
        private readonly Agent _agent;

        /// <summary>
        /// The server makes its agent when its start has opened the database, on the main queue.
        /// </summary>
        public BackupRestoreTests(AgentFixture theAgent) {
            _server = theAgent.Server;
            // Polls the server's private _agent every 100 ms for up to 60 seconds, because the
            // fixture can hand over the server before its start has made the agent.
            for (DateTime deadline = DateTime.UtcNow.AddSeconds(60); _agent == null && DateTime.UtcNow < deadline; Thread.Sleep(100)) {
                _agent = (Agent)typeof(ArqServer).GetField("_agent", Private).GetValue(_server);
            }
            DispatchQueue.GetMainQueue().ProcessSync(() => { });
        }

        [Fact]
        public void EncryptedPlanBacksUpTwiceAndRestoresByteIdentical() {
            string root = Path.Combine(Path.GetTempPath(), "fennedor-backup-" + Guid.NewGuid().ToString("N"));
            string source = Path.Combine(root, "source");
            string destination = Path.Combine(root, "restored");
            Directory.CreateDirectory(Path.Combine(source, "sub", "deeper"));
            Directory.CreateDirectory(destination);
            byte[] big = new byte[3000000]; // more than a packed item, so it goes into a large pack
            new Random(7).NextBytes(big);
            File.WriteAllBytes(Path.Combine(source, "sub", "big.bin"), big);
            File.WriteAllBytes(Path.Combine(source, "sub", "deeper", "empty.dat"), new byte[0]);
            File.WriteAllText(Path.Combine(source, "a.txt"), "first version");
            File.WriteAllText(Path.Combine(source, "sub", "deeper", "b.txt"), "unchanged");
            try {
                FError error = null;
                BackupPlan plan = SavePlan(root, source);
                // The plan is encrypted, so the password is saved under its database id before any
                // backup runs.
                Assert.True(Secret.NewDeprecatedEncryptionPasswordForBackupPlanDbId("test password", plan.PlanDbId.Value).Save(ref error), error?.Description);
                string storage = Path.Combine(root, "storage");

                string log;
                Activity first = BackUp(plan.PlanDbId.Value, out log);
                Assert.Equal(0L, first.ErrorCount);
                // The four files are a.txt, b.txt, big.bin and empty.dat; the two folders are not
                // counted.
                Assert.Equal(4L, first.CountOfFiles);
                Assert.Equal(3L, first.CountOfFilesUploaded); // the empty file has no data to upload
                // The storage folder is new, so every byte the backup uploads is in a .pack or
                // .backuprecord file there, and the two totals must match.
                Assert.Equal(StoredBytes(storage), first.CountOfBytesUploaded);
                Assert.NotNull(_server.BackupPlanWithDbId(plan.PlanDbId.Value, ref error).LastBackedUpUtc);

                long storedBefore = StoredBytes(storage);
                Thread.Sleep(1000); // backup records are named by the second they are made in
                File.WriteAllText(Path.Combine(source, "a.txt"), "second version");
                Activity second = BackUp(plan.PlanDbId.Value, out log);
                Assert.Equal(0L, second.ErrorCount);
                // Only a.txt changed, so one file is uploaded, and its bytes equal how much the
                // stored packs and records grew.
                Assert.Equal(1L, second.CountOfFilesUploaded);
                Assert.Equal(StoredBytes(storage) - storedBefore, second.CountOfBytesUploaded);
                // The plan was not edited between the two runs, so the log must not report a plan
                // change.
                Assert.DoesNotContain("Backup plan changed", log);

                // The plan has exactly one folder plan, and its records are under
                // storage/planUUID/backupfolders/folderUUID/backuprecords. Because record names
                // follow the second they were made in, the greatest path by string comparison is
                // taken as the latest record.
                string recordsDir = Path.Combine(storage, plan.PlanUUID, "backupfolders", plan.BackupFolderPlansByUUID.Keys.Single(), "backuprecords");
                string latestRecord = Directory.GetFiles(recordsDir, "*.backuprecord", SearchOption.AllDirectories).Max();
                // The record path is made relative to the storage root and keeps its leading
                // separator. Selecting "a.txt" and "sub" covers the whole source tree, and the
                // "other" option writes into destination.
                JObject restoreParams = new JObject {
                    { "storageLocationId", plan.StorageLocationDbId.Value }, { "planUUID", plan.PlanUUID },
                    { "backupRecordRelativePath", latestRecord.Substring(storage.Length) },
                    { "selectedRelativePaths", new JArray("a.txt", "sub") },
                    { "destinationParams", new JObject { { "path", destination }, { "restoreOption", "other" } } } };
                Activity restore = _server.StartRestoreJob(restoreParams, ref error);
                Assert.True(restore != null, error?.Description);
                // The restore runs in the background, so its activity is polled until it has a
                // finish date.
                restore = Finished(() => _server.ActivityWithUUID(restore.UUID, ref error));
                Assert.Equal(0L, restore.ErrorCount);
                Assert.Equal(4L, restore.CountOfFiles);
                // The restore restores the latest versions: 3,000,000 + 14 + 9 = 3,000,023 bytes,
                // and empty.dat adds 0.
                Assert.Equal(big.Length + "second version".Length + "unchanged".Length, restore.CountOfBytes);
                string[] sourceFiles = Directory.GetFiles(source, "*", SearchOption.AllDirectories);
                // The file counts must match, and each restored file must equal its source at the
                // same relative path, so empty.dat must come back as an empty file.
                Assert.Equal(sourceFiles.Length, Directory.GetFiles(destination, "*", SearchOption.AllDirectories).Length);
                foreach (string sourceFile in sourceFiles) {
                    Assert.Equal(File.ReadAllBytes(sourceFile), File.ReadAllBytes(destination + sourceFile.Substring(source.Length)));
                }
            } finally {
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void ThinningDeletesTheRecordsThatRetentionDoesNotKeep() {
            string root = Path.Combine(Path.GetTempPath(), "fennedor-thin-" + Guid.NewGuid().ToString("N"));
            string source = Path.Combine(root, "source");
            Directory.CreateDirectory(source);
            File.WriteAllText(Path.Combine(source, "a.txt"), "contents");
            try {
                FError error = null;
                BackupPlan plan = SavePlan(root, source);
                Assert.True(Secret.NewDeprecatedEncryptionPasswordForBackupPlanDbId("test password", plan.PlanDbId.Value).Save(ref error), error?.Description);
                string log;
                Assert.Equal(0L, BackUp(plan.PlanDbId.Value, out log).ErrorCount);
                // After one real backup, the server makes extra records so that thinning has
                // records to delete.
                Assert.True(_server.CreateTestBackupRecordsForBackupPlanWithDbId(plan.PlanDbId.Value, ref error), error?.Description);
                string storage = Path.Combine(root, "storage", plan.PlanUUID);
                Func<int> records = () => Directory.GetFiles(storage, "*.backuprecord", SearchOption.AllDirectories).Length;
                int before = records();

                Assert.True(_server.ThinBackupRecords(plan.PlanDbId.Value, 1, ref error), error?.Description);
                Activity thinning = _server.ActivitiesForPlanUUID(plan.PlanUUID, ref error).First(); // the newest
                // One day is 24 passes.
                string[] lines = new string[0];
                // Rereads the activity log every half second for up to two minutes, until 24
                // completion lines appear. While the file does not exist yet, the previous lines
                // are kept.
                for (DateTime deadline = DateTime.UtcNow.AddMinutes(2); lines.Count(l => l.EndsWith("Thinning operation completed.")) < 24 && DateTime.UtcNow < deadline; Thread.Sleep(500)) {
                    lines = File.Exists(thinning.ActivityLogPath) ? File.ReadAllLines(thinning.ActivityLogPath) : lines;
                }
                Assert.Equal(24, lines.Count(l => l.EndsWith("Thinning operation completed.")));
                // At least one record must be gone, and at least two must remain.
                Assert.InRange(records(), 2, before - 1);
            } finally {
                Directory.Delete(root, true);
            }
        }

        /// <summary>
        /// A "folder" storage location under theRoot and an encrypted plan of theSource, saved as the API saves them.
        /// </summary>
        private BackupPlan SavePlan(string theRoot, string theSource) {
            FError error = null;
            // A folder storage location under root/storage, the folder the tests later scan for
            // packs and records.
            StorageLocation sl = _server.SaveStorageLocation(new StorageLocation { UUID = Strings.StringWithRandomUUID(), Name = "test folder", PlanType = "backup",
                ProviderType = ProviderType.FOLDER, Path = Path.Combine(theRoot, "storage"), Active = true }, ref error);
            Assert.True(sl != null, error?.Description);
            BackupPlan plan = BackupPlan.NewWithDefaults();
            plan.PlanUUID = Strings.StringWithRandomUUID();
            plan.IsEncrypted = true;
            plan.StorageLocationDbId = sl.DbId;
            // Single() requires the default plan to hold exactly one folder plan. That folder plan
            // is pointed at the source folder instead of all drives.
            BackupFolderPlan folderPlan = plan.BackupFolderPlansByUUID.Values.Single();
            folderPlan.AllDrives = false;
            folderPlan.Name = "source";
            folderPlan.LocalPath = theSource;
            // The plan returned by the save carries the database id that the later calls use.
            plan = _server.SaveBackupPlan(plan, ref error);
            Assert.True(plan != null, error?.Description);
            return plan;
        }

        private static Activity Finished(Func<Activity> theActivity) {
            Activity activity = theActivity();
            // Polls every 500 ms for up to two minutes, and keeps polling while the lookup returns
            // null. The test fails if no finish date appears.
            for (DateTime deadline = DateTime.UtcNow.AddMinutes(2); (activity == null || activity.FinishedDateUTC == null) && DateTime.UtcNow < deadline; Thread.Sleep(500)) {
                activity = theActivity();
            }
            Assert.True(activity?.FinishedDateUTC != null, "activity did not finish");
            return activity;
        }

        /// <summary>
        /// What a backup writes through its data transfers: packs and backup records.
        /// </summary>
        private static long StoredBytes(string theStorage) {
            return Directory.GetFiles(theStorage, "*", SearchOption.AllDirectories).Where(f => f.EndsWith(".pack") || f.EndsWith(".backuprecord")).Sum(f => new FileInfo(f).Length);
        }

        /// <summary>
        /// As Agent.RunBackupPlan makes the runner and Start takes its checkpoint, then the runner's
        /// steps after the licence check.
        /// </summary>
        private Activity BackUp(long thePlanDbId, out string theLog) {
            BackupRunner runner = null;
            ActivityLogger logger = null;
            // The plan lookup, the activity insert and the runner's construction run on the main
            // queue, where the engine's classes expect to be called.
            DispatchQueue.GetMainQueue().ProcessSync(() => {
                FError error = null;
                BackupPlan plan = _server.BackupPlanWithDbId(thePlanDbId, ref error);
                DateTime now = DateTime.UtcNow;
                string uuid = Strings.StringWithRandomUUID();
                logger = ActivityLogger.NewBackupLogger(plan.PlanUUID, now, uuid);
                // A new "backup" activity in state Initializing with zero counts, tied to the
                // plan, its storage location and the logger's local and remote log paths. It is
                // inserted before the runner is built around it.
                Activity activity = new Activity(now, now, Activity.CURRENT_DATA_VERSION, uuid, "backup", "backup", "Initializing", 0, 0, null, null, 0, 0,
                    null, null, null, false, null, plan.PlanUUID, plan.PlanDbId.Value, plan.StorageLocationDbId, logger.LocalLogPath, logger.RemoteLogDir,
                    0, null, null, null, null, null);
                Assert.True(_server.InsertActivity(activity, ref error), error?.Description);
                runner = new BackupRunner(_agent, _server, plan, logger,
                    _server.StorageLocationWithDbId(plan.StorageLocationDbId.Value, ref error), activity, Agent.GetAppVersion(), false, false, false);
            });
            // Sets the runner's private changed-directory set to a new checkpoint that
            // FileChangeListener saves for this plan.
            typeof(BackupRunner).GetField("_changedDirSet", Private).SetValue(runner, FileChangeListener.Shared.SaveCheckpointForId(thePlanDbId));
            object[] args = new object[] { null };
            // Initialize's FError is its one argument, written back into args[0] by Invoke, so a
            // failed assertion shows that error's description.
            Assert.True((bool)typeof(BackupRunner).GetMethod("Initialize", Private).Invoke(runner, args), (args[0] as FError)?.Description);
            // BackUp is invoked directly on the test thread. The activity is read only after the
            // call has returned.
            typeof(BackupRunner).GetMethod("BackUp", Private).Invoke(runner, null);
            Activity ret = null;
            // Reading the final activity and disposing the runner go back onto the main queue.
            DispatchQueue.GetMainQueue().ProcessSync(() => {
                ret = runner.Activity();
                runner.Dispose();
            });
            // The backup's local log is read so the caller can check its text.
            theLog = File.ReadAllText(logger.LocalLogPath);
            return ret;
        }
    }
}
