using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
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
    /// A backup begins behind the licence check, so the backup side is driven one level below
    /// BackupRunner, as it joins the parts: files go in as blobs through BackupSetWriter, folders
    /// as trees, the root node into a backup record; then RestoreJob restores from that record out
    /// of a "folder" storage location on local disk.
    /// </summary>
    [Collection("Agent")]
    public class BackupRestoreTests : RestoreJobManagerDelegate, OpDelegate {
        private readonly ManualResetEvent _restoreFinished = new ManualResetEvent(false);
        private Activity _finishedActivity;

        void RestoreJobManagerDelegate.RestoreActivityDidChange(Activity theActivity) {
        }

        void RestoreJobManagerDelegate.RestoreActivityDidFinish(Activity theActivity) {
            _finishedActivity = theActivity;
            _restoreFinished.Set();
        }

        bool OpDelegate.OpShouldContinue(ref FError error) {
            return true;
        }

        void OpDelegate.OpStatusMessageDidChange(object theObject, string theStatusMessage, long theObjectCount) {
        }

        [Fact]
        public void FolderBackedUpToLocalFolderRestoresByteIdentical() {
            string root = Path.Combine(Path.GetTempPath(), "fennedor-backup-" + Guid.NewGuid().ToString("N"));
            string source = Path.Combine(root, "source");
            string destination = Path.Combine(root, "restored");
            Directory.CreateDirectory(Path.Combine(source, "sub", "deeper"));
            Directory.CreateDirectory(destination);
            Random random = new Random(7);
            byte[] big = new byte[1500000]; // more than a packed item, so stored unpacked
            random.NextBytes(big);
            File.WriteAllBytes(Path.Combine(source, "a.bin"), big);
            random.NextBytes(big);
            File.WriteAllBytes(Path.Combine(source, "sub", "big.bin"), big);
            File.WriteAllBytes(Path.Combine(source, "sub", "deeper", "empty.dat"), new byte[0]);
            // Many small packed files keep the folder's restore busy while the other selected item
            // finishes: that must not stop the workers before the folder is done.
            for (int i = 0; i < 400; i++) {
                File.WriteAllText(Path.Combine(source, "sub", "file" + i + ".txt"), "small file " + i);
            }

            StorageLocation sl = new StorageLocation();
            sl.DbId = 900000000 + random.Next(1000000);
            sl.UUID = Guid.NewGuid().ToString().ToUpper();
            sl.Name = "test folder";
            sl.ProviderType = ProviderType.FOLDER;
            sl.Path = Path.Combine(root, "storage");
            sl.Active = true;
            Directory.CreateDirectory(sl.Path);
            string planUUID = Guid.NewGuid().ToString().ToUpper();
            string folderUUID = Guid.NewGuid().ToString().ToUpper();
            BackupSetDB db = null;
            try {
                FError error = null;
                StorageLocationFS slfs = StorageLocationFS.New(sl, this, ref error);
                Assert.True(slfs != null, error?.Description);
                KeySet keySet = KeySet.NewV3SetWithRandomKeysAndEncryptionPassword("test password", ref error);
                Encryptor encryptor = Encryptor.New(keySet, ref error);
                Decryptor decryptor = Decryptor.NewWithKeySet(keySet, ref error);
                BackupConfig config = new BackupConfig("STANDARD", BlobIdentifierType.SHA256, PackSetWriter.PACK_SET_WRITER_MAX_PACKED_ITEM_SIZE, 3,
                    "computer", "serial", "test plan", false, true, false, new List<string>());
                Assert.NotNull(slfs.CreateFile("backup config", JSONSerialization.DataWithObject(config.ToJSON(), ref error),
                    "/" + planUUID + "/backupconfig.json", null, null, null, null, this, ref error));

                BackupPlan plan = new BackupPlan();
                plan.PlanUUID = planUUID;
                plan.StorageLocationDbId = sl.DbId;
                BackupFolderPlan folderPlan = new BackupFolderPlan();
                folderPlan.BackupFolderUUID = folderUUID;
                folderPlan.BlobStorageClass = "STANDARD";
                plan.BackupFolderPlansByUUID = new Dictionary<string, BackupFolderPlan> { { folderUUID, folderPlan } };
                db = BackupSetDB.New(sl.DbId.Value, planUUID, sl.ProviderType, ref error);
                Assert.True(db != null, error?.Description);
                BackupSetWriter writer = BackupSetWriter.New(slfs, plan, keySet, encryptor, decryptor, new BlobReader(decryptor),
                    new BlobLocReader(slfs, planUUID, decryptor), config.BlobIdentifierType, config.MaxPackedItemLength, db, false, ref error);
                Assert.True(writer != null, error?.Description);

                Node rootNode;
                using (BufferSet bufferSet = new BufferSet())
                using (MemoryStream workBuffer = new MemoryStream()) {
                    rootNode = BackUpDirectory(writer, folderUUID, source, bufferSet, workBuffer);
                    BackupRecord record = new BackupRecord();
                    record.Version = BackupRecord.CURRENT_BACKUP_RECORD_VERSION;
                    record.BackupPlanUUID = planUUID;
                    record.BackupFolderUUID = folderUUID;
                    record.StorageClass = "STANDARD";
                    record.ComputerOSType = ComputerOSType.kComputerOSTypeWindows;
                    record.CreationDateUtc = DateTime.UtcNow;
                    record.IsComplete = true;
                    record.LocalPath = source;
                    record.BackupRecordErrors = new List<BackupRecordError>();
                    record.Node = rootNode;
                    Assert.True(writer.PutBackupRecord(record, null, 0, workBuffer, null, this, ref error), error?.Description);

                    // Restore two of the selected items, as the program starts a restore job.
                    List<string> selected = new List<string> { "a.bin", "sub" };
                    DateTime now = DateTime.UtcNow;
                    string activityUUID = Guid.NewGuid().ToString().ToUpper();
                    ActivityLogger logger = ActivityLogger.NewRestoreLogger(planUUID, now, activityUUID);
                    Activity activity = new Activity(now, now, Activity.CURRENT_DATA_VERSION, activityUUID, "restore", "restore", "Initializing",
                        0, 0, null, null, 0, 0, null, null, null, false, null, planUUID, null, sl.DbId, logger.LocalLogPath, null,
                        0, record.CreationDateUtc, selected, "other", destination, null);
                    Dictionary<string, object> destinationParams = new Dictionary<string, object> { { "path", destination }, { "restoreOption", "other" } };
                    DispatchQueue.GetMainQueue().ProcessSync(() => {
                        new RestoreJobManager(this).StartRestoreJob(activity, logger, sl, null, record, decryptor, null, null, selected, destinationParams, false);
                    });
                }
                Assert.True(_restoreFinished.WaitOne(TimeSpan.FromMinutes(2)), "restore did not finish");
                Assert.Equal(0L, _finishedActivity.ErrorCount);

                string[] sourceFiles = Directory.GetFiles(source, "*", SearchOption.AllDirectories);
                Assert.Equal(sourceFiles.Length, Directory.GetFiles(destination, "*", SearchOption.AllDirectories).Length);
                foreach (string sourceFile in sourceFiles) {
                    string restoredFile = destination + sourceFile.Substring(source.Length);
                    Assert.True(File.Exists(restoredFile), "not restored: " + restoredFile);
                    Assert.Equal(File.ReadAllBytes(sourceFile), File.ReadAllBytes(restoredFile));
                }
                TimeSpan mtimeDifference = File.GetLastWriteTimeUtc(Path.Combine(source, "a.bin")) - File.GetLastWriteTimeUtc(Path.Combine(destination, "a.bin"));
                Assert.True(Math.Abs(mtimeDifference.TotalSeconds) < 1, "modification time not restored");
            } finally {
                if (db != null) {
                    db.Dispose();
                }
                string cacheDir = FenneDorConstants.Shared.ApplicationSupportDir + "/cache.noindex/backups/" + sl.DbId.Value;
                if (Directory.Exists(cacheDir)) {
                    Directory.Delete(cacheDir, true);
                }
                Directory.Delete(root, true);
            }
        }

        /// <summary>
        /// As TreeBackupItem and NodeBackupItem store a folder: each file's data as a blob, then the
        /// folder's tree of child nodes; returns the folder's node.
        /// </summary>
        private Node BackUpDirectory(BackupSetWriter theWriter, string theFolderUUID, string thePath, BufferSet theBufferSet, MemoryStream theWorkBuffer) {
            FError error = null;
            Dictionary<string, Node> children = new Dictionary<string, Node>();
            foreach (string dir in Directory.GetDirectories(thePath)) {
                children[Path.GetFileName(dir)] = BackUpDirectory(theWriter, theFolderUUID, dir, theBufferSet, theWorkBuffer);
            }
            foreach (string file in Directory.GetFiles(thePath)) {
                byte[] data = File.ReadAllBytes(file);
                List<BlobLoc> dataBlobLocs = new List<BlobLoc>();
                if (data.Length > 0) {
                    Streams.SetLengthAndPositionToZero(theBufferSet.PlainTextBuffer);
                    theBufferSet.PlainTextBuffer.Write(data, 0, data.Length);
                    bool uploaded;
                    BlobLoc blobLoc = theWriter.PutBlob(theBufferSet, file, data.Length, "STANDARD", theFolderUUID, null, 0, theWorkBuffer, null, this, out uploaded, ref error);
                    Assert.True(blobLoc != null, error?.Description);
                    dataBlobLocs.Add(blobLoc);
                }
                long sec, nsec;
                SplitTime(File.GetLastWriteTimeUtc(file), out sec, out nsec);
                children[Path.GetFileName(file)] = new Node(dataBlobLocs, ComputerOSType.kComputerOSTypeWindows, null, new List<BlobLoc>(), (ulong)data.Length, 1,
                    sec, nsec, sec, nsec, sec, nsec, null, null, false, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, false);
            }
            Tree tree = new Tree(children);
            BlobLoc treeBlobLoc = theWriter.PutTree(tree, thePath, theFolderUUID, null, 0, theBufferSet, theWorkBuffer, null, this, ref error);
            Assert.True(treeBlobLoc != null, error?.Description);
            long dsec, dnsec;
            SplitTime(Directory.GetLastWriteTimeUtc(thePath), out dsec, out dnsec);
            return new Node(treeBlobLoc, ComputerOSType.kComputerOSTypeWindows, null, new List<BlobLoc>(), tree.ItemSize, tree.ContainedFilesCount,
                dsec, dnsec, dsec, dnsec, dsec, dnsec, null, null, false, 0, 0, 0, 0, 0, 0, 0, 0, 0);
        }

        private static void SplitTime(DateTime theUtc, out long theSec, out long theNsec) {
            long ticks = theUtc.Ticks - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks;
            theSec = ticks / TimeSpan.TicksPerSecond;
            theNsec = (ticks % TimeSpan.TicksPerSecond) * 100;
        }
    }
}
