/*
 * Converts a plan's format-5 buckets into backup folders and backup records. Migrate first builds
 * an encryptor when a key set is given, then loads the buckets and, if there are any, the object
 * encryptor. For each bucket it writes a backupfolder.json, then walks the commit chain from the
 * head back through parent keys, writing one record per commit. After each commit it reports
 * progress to the delegate, and it can pause every few commits. Finally it writes
 * backupfolders.json, listing the current object directories plus the format-5 ones. Any failing
 * step makes Migrate return false at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using log4net;

namespace Selrinor
{
    /// <summary>
    /// One-time migration of a format-5 plan folder ("buckets"), the counterpart of
    /// SnapshotMigrator: every bucket becomes a backup folder, every commit of it a backup record
    /// that keeps the format-5 tree key (BackupRunner converts the newest one with
    /// BackupRecordConverter), and backupfolders.json is written last.
    /// </summary>
    public class CommitMigrator
    {
        /// <summary>
        /// theIterationsBetweenSleeps of 0 turns the pauses off. A null theKeySet means backup
        /// folder and record files are written unencrypted.
        /// </summary>
        public CommitMigrator(StorageLocation theStorageLocation, StorageLocationFS theSLFS, BackupPlan theBackupPlan, string theEncryptionPassword,
            KeySet theKeySet, ActivityLogger theActivityLogger, long theIterationsBetweenSleeps)
        {
            _storageLocation = theStorageLocation;
            _slfs = theSLFS;
            _backupPlan = theBackupPlan;
            _encryptionPassword = theEncryptionPassword;
            _keySet = theKeySet;
            _activityLogger = theActivityLogger;
            _iterationsBetweenSleeps = theIterationsBetweenSleeps;
        }

        public string GetErrorDomain()
        {
            return "CommitMigratorErrorDomain";
        }

        public bool Migrate(CommitMigratorDelegate theDelegate, OpDelegate theOD, ref FError error)
        {
            // The buffer set and work buffer are reused for every commit's record and are disposed
            // when Migrate returns, on every path.
            using (BufferSet bs = new BufferSet())
            using (MemoryStream workBuffer = new MemoryStream(Streams.STANDARD_LOH_BUFFER_SIZE))
            {
                if (_keySet != null)
                {
                    // Kept in a field so that WriteBackupFolder and MigrateCommit share the same
                    // encryptor.
                    _encryptor = Encryptor.New(_keySet, ref error);
                    if (_encryptor == null)
                    {
                        return false;
                    }
                }

                _activityLogger.WriteLine("Migrating Selrinor 5 backup data (one-time operation)");

                List<Arq5Bucket> buckets = Arq5Bucket.Buckets(_slfs, _backupPlan.PlanUUID, _encryptionPassword, theOD, ref error);
                if (buckets == null)
                {
                    return false;
                }
                Arq5ObjectEncryptor objectEncryptor = null;
                // The object encryptor is needed only to open bucket repos. A plan with no buckets
                // skips creating it and goes straight to writing backupfolders.json.
                if (buckets.Count > 0)
                {
                    objectEncryptor = Arq5ObjectEncryptor.New(_slfs, _backupPlan.PlanUUID, _encryptionPassword, theOD, ref error);
                    if (objectEncryptor == null)
                    {
                        return false;
                    }
                }

                bool glacierFound = false;
                long itemsMigrated = 0;
                foreach (Arq5Bucket bucket in buckets)
                {
                    // Any storage type other than S3 is treated as Glacier. One such bucket is
                    // enough to add the /glacier object directory later.
                    string storageClass = bucket.StorageType == Arq5StorageType.S3 ? "STANDARD" : "GLACIER";
                    if (bucket.StorageType != Arq5StorageType.S3)
                    {
                        glacierFound = true;
                    }
                    // A bucket's folder file is written before its commits are read. A failure in
                    // a later commit therefore leaves folder files behind but no
                    // backupfolders.json.
                    if (!WriteBackupFolder(bucket, storageClass, theOD, ref error))
                    {
                        return false;
                    }
                    Arq5Repo repo = Arq5Repo.New(_storageLocation, _slfs, objectEncryptor, bucket, theOD, ref error);
                    if (repo == null)
                    {
                        return false;
                    }
                    // A separate error lets a missing head (ObjectNotFound) mean a bucket with no
                    // commits, which the loop below then skips. Any other error is passed on.
                    FError headError = null;
                    BlobKey commitBlobKey = repo.HeadBlobKey(theOD, ref headError);
                    if (commitBlobKey == null && headError.Code != FErrorCode.ObjectNotFound)
                    {
                        error = headError;
                        return false;
                    }
                    // Walks from newest to oldest: each commit's ParentCommitBlobKey leads to the
                    // previous one, and a null parent ends the chain.
                    while (commitBlobKey != null)
                    {
                        Arq5Commit commit = repo.Commit(commitBlobKey, theOD, ref error);
                        if (commit == null)
                        {
                            return false;
                        }
                        if (!MigrateCommit(commit, bucket, storageClass, bs, workBuffer, theOD, ref error))
                        {
                            return false;
                        }
                        // The count runs across all buckets, not per bucket, both for progress and
                        // for the sleep interval.
                        itemsMigrated++;
                        theDelegate.CommitMigratorDidProcessItems(itemsMigrated);
                        // Example: with 50 between sleeps, the thread sleeps 100 ms after the
                        // 50th, 100th and 150th commit.
                        if (_iterationsBetweenSleeps != 0 && itemsMigrated % _iterationsBetweenSleeps == 0)
                        {
                            Thread.Sleep(100);
                        }
                        commitBlobKey = commit.ParentCommitBlobKey;
                    }
                }
                // Uses the singular only when exactly one record was migrated; zero prints "0
                // backup records migrated".
                _activityLogger.WriteLine(itemsMigrated.ToString() + " backup record" + (itemsMigrated == 1 ? "" : "s") + " migrated");

                // Format-5 objects stay where they are: loose objects under /<plan>/objects, and
                // (for Glacier buckets) the separate /glacier prefix.
                List<string> standardObjectDirs = new List<string>();
                List<string> glacierObjectDirs = new List<string>();
                standardObjectDirs.Add("/" + _backupPlan.PlanUUID + "/" + BackupSetConstants.STANDARD_OBJECTS_DIR);
                standardObjectDirs.Add("/" + _backupPlan.PlanUUID + "/objects");
                glacierObjectDirs.Add("/" + _backupPlan.PlanUUID + "/" + BackupSetConstants.GLACIER_OBJECTS_DIR);
                // The /glacier prefix is added only when at least one non-S3 bucket was seen in
                // the loop above.
                if (glacierFound)
                {
                    glacierObjectDirs.Add("/glacier/" + _backupPlan.PlanUUID + "/objects");
                }
                // Serialized without the encryptor, unlike each bucket's backupfolder.json.
                // importedFrom records the value "5.x".
                byte[] backupFoldersData = JSONSerialization.DataWithObject(new Dictionary<string, object>() {
                    { "standardObjectDirs", standardObjectDirs },
                    { "standardIAObjectDirs", new List<string>() { "/" + _backupPlan.PlanUUID + "/" + BackupSetConstants.STANDARD_IA_OBJECTS_DIR } },
                    { "onezoneIAObjectDirs", new List<string>() { "/" + _backupPlan.PlanUUID + "/" + BackupSetConstants.ONEZONE_IA_OBJECTS_DIR } },
                    { "s3GlacierObjectDirs", glacierObjectDirs },
                    { "s3DeepArchiveObjectDirs", new List<string>() { "/" + _backupPlan.PlanUUID + "/" + BackupSetConstants.DEEP_ARCHIVE_OBJECTS_DIR } },
                    { "importedFrom", "5.x" }
                }, ref error);
                if (backupFoldersData == null)
                {
                    return false;
                }
                // Written only after every commit succeeded, so an interrupted run migrates again.
                if (_slfs.CreateFile("backupfolders JSON", backupFoldersData, "/" + _backupPlan.PlanUUID + "/backupfolders.json",
                                     null, null, null, null, theOD, ref error) == null)
                {
                    return false;
                }
                _activityLogger.WriteLine("Finished migrating Selrinor 5 backup data");
                return true;
            }
        }

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// All fields are set by the constructor except _encryptor, which Migrate fills and the two
        /// private writers read.
        /// </summary>
        private StorageLocation _storageLocation;
        private StorageLocationFS _slfs;
        private BackupPlan _backupPlan;
        private string _encryptionPassword;
        private KeySet _keySet;
        private Encryptor _encryptor;
        private ActivityLogger _activityLogger;
        private long _iterationsBetweenSleeps;

        private bool WriteBackupFolder(Arq5Bucket theBucket, string theStorageClass, OpDelegate theOD, ref FError error)
        {
            // The bucket UUID becomes the backup folder UUID, and MigrateCommit stores the same
            // UUID in each record, so the records refer to this folder.
            BackupFolderInfo backupFolderInfo = new BackupFolderInfo(theBucket.BucketUUID, theBucket.BucketName, theStorageClass,
                theBucket.LocalMountPoint, null, theBucket.LocalPath, false, true);
            byte[] data = JSONSerialization.DataWithObject(backupFolderInfo.ToJSON(), ref error);
            if (data == null)
            {
                return false;
            }
            if (_encryptor != null)
            {
                data = _encryptor.Encrypt(data, "backupfolder JSON", true, ref error);
                if (data == null)
                {
                    return false;
                }
            }
            // Each bucket gets its own folder under backupfolders, keyed by bucket UUID.
            string relativePath = "/" + _backupPlan.PlanUUID + "/backupfolders/" + theBucket.BucketUUID + "/backupfolder.json";
            return _slfs.CreateFile("backupfolder JSON", data, relativePath, null, null, null, null, theOD, ref error) != null;
        }

        /// <summary>
        /// Writes one backup record for the commit, compressed and encrypted the way
        /// SnapshotMigrator writes its records.
        /// </summary>
        private bool MigrateCommit(Arq5Commit theCommit, Arq5Bucket theBucket, string theStorageClass, BufferSet theBufferSet, MemoryStream theWorkBuffer,
            OpDelegate theOD, ref FError error)
        {
            // Most fields are copied straight from the commit and the bucket. The format-5 tree
            // key and bucket XML are kept on the record as they are.
            BackupRecord backupRecord = new BackupRecord();
            backupRecord.Version = BackupRecord.CURRENT_BACKUP_RECORD_VERSION;
            backupRecord.SelrinorVersion = theCommit.ArqVersion;
            backupRecord.BackupFolderUUID = theBucket.BucketUUID;
            backupRecord.BackupPlanUUID = _backupPlan.PlanUUID;
            backupRecord.StorageClass = theStorageClass;
            backupRecord.ComputerOSType = ComputerOSType.kComputerOSTypeWindows;
            backupRecord.CreationDateUtc = theCommit.CreationDateUtc;
            backupRecord.IsComplete = theCommit.IsComplete;
            // Bucket XML bytes are decoded as UTF-8; a commit without them stores null.
            backupRecord.Selrinor5BucketXML = theCommit.BucketXMLData == null ? null : Encoding.UTF8.GetString(theCommit.BucketXMLData);
            backupRecord.Selrinor5TreeBlobKey = theCommit.TreeBlobKey;
            backupRecord.VaultName = theBucket.VaultName;
            backupRecord.LocalPath = theBucket.LocalPath;
            backupRecord.LocalMountPoint = theBucket.LocalMountPoint;
            backupRecord.CopiedFromCommit = true;
            List<BackupRecordError> backupRecordErrors = new List<BackupRecordError>();
            // Each failed file of the commit becomes a record error with its path and message.
            foreach (CommitFailedFile cff in theCommit.CommitFailedFiles)
            {
                BackupRecordError bre = new BackupRecordError();
                bre.ErrorMessage = cff.ErrorMessage;
                bre.LocalPath = cff.Path;
                backupRecordErrors.Add(bre);
            }
            backupRecord.BackupRecordErrors = backupRecordErrors;

            byte[] backupRecordData = JSONSerialization.DataWithObject(backupRecord.ToJSON(), ref error);
            if (backupRecordData == null)
            {
                return false;
            }
            // The buffers are shared across commits, so each is reset first. Otherwise, stale
            // bytes from a longer earlier record would be compressed or written.
            Streams.SetLengthAndPositionToZero(theBufferSet.PlainTextBuffer);
            theBufferSet.PlainTextBuffer.Write(backupRecordData, 0, backupRecordData.Length);
            Streams.SetLengthAndPositionToZero(theBufferSet.CompressedBuffer);
            // Compression always happens. Encryption happens only when a key set was given,
            // reading the whole compressed buffer from offset 0.
            if (!Streams.LZ4Deflate(theBufferSet.PlainTextBuffer, theBufferSet.CompressedBuffer, ref error))
            {
                return false;
            }
            MemoryStream streamToWrite = theBufferSet.CompressedBuffer;
            if (_encryptor != null)
            {
                Streams.SetLengthAndPositionToZero(theBufferSet.EncryptedCompressedBuffer);
                if (!_encryptor.Encrypt(streamToWrite, "backuprecord from commit", 0, streamToWrite.Length, true, theBufferSet.EncryptedCompressedBuffer, ref error))
                {
                    return false;
                }
                streamToWrite = theBufferSet.EncryptedCompressedBuffer;
            }
            // The record's own RelativePath decides where it is stored. The shared work buffer is
            // passed along for the write.
            return _slfs.CreateFile(streamToWrite, "backup record from commit", 0, streamToWrite.Length, backupRecord.RelativePath(),
                                    null, null, theWorkBuffer, null, theOD, ref error) != null;
        }
    }
}
