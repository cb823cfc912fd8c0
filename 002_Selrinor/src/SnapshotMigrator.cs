/*
 * Turns the snapshots stored for a backup plan into one backup record per volume, and then writes
 * a backupfolders.json that lists the plan's object directories. Migrate reads backupconfig.json
 * to get the blob storage class. It then loads each backupfolder.json under backupfolders into a
 * dictionary keyed by disk identifier, decrypting them when a key set was given. It then walks the
 * snapshots newest first, and MigrateSnapshot writes each record LZ4-compressed, and encrypted
 * when there is a key set; it also creates and stores a backup folder for any disk identifier not
 * yet in the dictionary. MigrateSnapshot uses the encryptor, the dictionary and the record counter
 * that Migrate sets up, so it only runs from inside Migrate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using System.Threading;
using log4net;
using System.Reflection;

namespace Selrinor
{
    public class SnapshotMigrator
    {
        /// <summary>
        /// Only stores the arguments; the encryptor and decryptor are built later in Migrate. An
        /// iterations-between-sleeps value of zero turns off the pauses in Migrate.
        /// </summary>
        public SnapshotMigrator(StorageLocationFS theSLFS, BackupPlan theBackupPlan, KeySet theKeySet, 
            ActivityLogger theActivityLogger, long theIterationsBetweenSleeps)
        {
            _slfs = theSLFS;
            _backupPlan = theBackupPlan;
            _keySet = theKeySet;
            _activityLogger = theActivityLogger;
            _iterationsBetweenSleeps = theIterationsBetweenSleeps;
            _backupFolderInfoByDiskIdentifier = new Dictionary<string, BackupFolderInfo>();
        }

        /// <summary>
        /// Domain given to each FError that this class builds itself.
        /// </summary>
        public string GetErrorDomain() 
        {
            return "SnapshotMigratorErrorDomain";
        }

        /// <summary>
        /// Returns true once backupfolders.json is written, and false at the first step that fails.
        /// The BufferSet and work buffer are made once here and reused for every record that
        /// MigrateSnapshot writes. theDelegate gets the running snapshot count after each snapshot.
        /// </summary>
        public bool Migrate(SnapshotMigratorDelegate theDelegate,
                            OpDelegate theOD,
                            ref FError error)
        {
            using (BufferSet bs = new BufferSet())
            using (MemoryStream workBuffer = new MemoryStream(Streams.STANDARD_LOH_BUFFER_SIZE))
            {
                // With no key set, both stay null: folder files are parsed as plain JSON and
                // records are written unencrypted.
                if (_keySet != null)
                {
                    _encryptor = Encryptor.New(_keySet, ref error);
                    if (_encryptor == null)
                    {
                        return false;
                    }
                    _decryptor = Decryptor.NewWithKeySet(_keySet, ref error);
                    if (_decryptor == null)
                    {
                        return false;
                    }
                }

                _activityLogger.WriteLine("Migrating Selrinor 6 backup data (one-time operation)");

                // First read all the backup folder info files so we can match snapshots with volumes.
                byte[] backupConfigData = _slfs.ContentsOfFileAtRelativePath("/" + _backupPlan.PlanUUID + "/backupconfig.json", null, theOD, ref error);
                if (backupConfigData == null)
                {
                    return false;
                }
                JObject backupConfig = JSONSerialization.JObjectWithData(backupConfigData, ref error);
                if (backupConfig == null)
                {
                    return false;
                }
                // The storage class chosen here is stamped on new backup folders and on every
                // record, and it decides which list gets the plan's legacy blobs and objects
                // directories.
                string storageClass = JObjects.StringValue(backupConfig, "blobStorageClass");
                if (storageClass == null)
                {
                    error = new FError(GetErrorDomain(), -1, "missing storage class from backup set " + _backupPlan.PlanUUID);
                    return false;
                }

                // Each entry under backupfolders is read as a folder whose backupfolder.json
                // describes one volume.
                Dictionary<string, Item> itemsByName = _slfs.ItemsByName("/" + _backupPlan.PlanUUID + "/backupfolders", theOD, ref error);
                if (itemsByName == null)
                {
                    return false;
                }
                foreach (string itemName in itemsByName.Keys)
                {
                    string backupFolderRelPath = "/" + _backupPlan.PlanUUID + "/backupfolders/" + itemName + "/backupfolder.json";
                    // A local error variable lets a read that fails with code -2 skip this folder
                    // without setting error; any other failed read is copied to error and stops
                    // the migration.
                    FError getDataError = null;
                    byte[] backupFolderData = _slfs.ContentsOfFileAtRelativePath(backupFolderRelPath, null, theOD, ref getDataError);
                    if (backupFolderData == null)
                    {
                        if (getDataError.Code == -2)
                        {
                            continue;
                        }
                        error = getDataError;
                        return false;
                    }
                    // With a key set, each folder file must decrypt or the whole migration fails.
                    // Without one, data for which Bytes.ContainsARQOHeader is true is rejected
                    // with NoEncryptionPassword instead of being handed to the JSON parser.
                    if (_decryptor != null)
                    {
                        backupFolderData = _decryptor.Decrypt(backupFolderData, "backupfolder JSON", true, ref error);
                        if (backupFolderData == null)
                        {
                            log.Debug("failed to decrypt " + backupFolderRelPath + ": " + error.Description);
                            return false;
                        }
                    }
                    else if (Bytes.ContainsARQOHeader(backupFolderData))
                    {
                        error = new FError(GetErrorDomain(), FErrorCode.NoEncryptionPassword, "no encryption password given");
                        return false;
                    }

                    JObject backupFolderJSON = JSONSerialization.JObjectWithData(backupFolderData, ref error);
                    if (backupFolderJSON == null)
                    {
                        return false;
                    }

                    BackupFolderInfo bfInfo = new BackupFolderInfo(backupFolderJSON);
                    if (bfInfo.DiskIdentifier == null)
                    {
                        error = new FError(GetErrorDomain(), -1, "missing diskIdentifier in " + backupFolderRelPath);
                        return false;
                    }
                    // Assignment overwrites, so if two folder files share a disk identifier, the
                    // later one read wins.
                    _backupFolderInfoByDiskIdentifier[bfInfo.DiskIdentifier] = bfInfo;
                }

                // Snapshots are loaded with the same decryptor as the folder files, which is null
                // when there is no key set.
                SnapshotList snapshotList = SnapshotList.New(_slfs, _backupPlan.PlanUUID, _decryptor, -1, theOD, ref error);
                if (snapshotList == null)
                {
                    return false;
                }

                long itemsMigrated = 0;
                // Snapshots run newest first. The first one that fails ends the loop and Migrate
                // returns false; records already written for earlier snapshots are not removed
                // here.
                foreach (Snapshot snapshot in snapshotList.ReverseChronoSnapshots())
                {
                    if (!MigrateSnapshot(snapshot, storageClass, bs, workBuffer, theOD, ref error))
                    {
                        return false;
                    }
                    itemsMigrated++;
                    theDelegate.SnapshotMigratorDidProcessItems(itemsMigrated);
                    // Example: with a value of 50, the thread sleeps 100 ms after the 50th, 100th,
                    // 150th snapshot and so on; with 0 it never sleeps.
                    if (itemsMigrated > 0 && _iterationsBetweenSleeps != 0 && itemsMigrated % _iterationsBetweenSleeps == 0)
                    {
                        Thread.Sleep(100);
                    }
                }

                // Set the object dirs in the backup folders JSON.
                List<string> standardObjectDirs = new List<string>();
                // One list per storage class, each starting with that class's standard directory
                // under the plan from BackupSetConstants.
                List<string> standardIAObjectDirs = new List<string>();
                List<string> onezoneIAObjectDirs = new List<string>();
                List<string> glacierObjectDirs = new List<string>();
                List<string> deepArchiveObjectDirs = new List<string>();
                standardObjectDirs.Add("/" + _backupPlan.PlanUUID + "/" + BackupSetConstants.STANDARD_OBJECTS_DIR);
                standardIAObjectDirs.Add("/" + _backupPlan.PlanUUID + "/" + BackupSetConstants.STANDARD_IA_OBJECTS_DIR);
                onezoneIAObjectDirs.Add("/" + _backupPlan.PlanUUID + "/" + BackupSetConstants.ONEZONE_IA_OBJECTS_DIR);
                glacierObjectDirs.Add("/" + _backupPlan.PlanUUID + "/" + BackupSetConstants.GLACIER_OBJECTS_DIR);
                deepArchiveObjectDirs.Add("/" + _backupPlan.PlanUUID + "/" + BackupSetConstants.DEEP_ARCHIVE_OBJECTS_DIR);
                // The plan's legacy blobs and objects directories go into the list for the
                // configured class, and GLACIER takes its objects directory under the /glacier/
                // prefix. The match is exact and case-sensitive, so STANDARD or any other value
                // lands in the standard list. Example: "ONEZONE_IA" adds /plan/blobs and
                // /plan/objects to onezoneIAObjectDirs.
                if (storageClass == "GLACIER")
                {
                    // This is for old migrated Selrinor 5 backup data that was using separate GLACIER bucket.
                    glacierObjectDirs.Add("/" + _backupPlan.PlanUUID + "/blobs");
                    glacierObjectDirs.Add("/glacier/" + _backupPlan.PlanUUID + "/objects");
                }
                else if (storageClass == "STANDARD_IA")
                {
                    standardIAObjectDirs.Add("/" + _backupPlan.PlanUUID + "/objects");
                    standardIAObjectDirs.Add("/" + _backupPlan.PlanUUID + "/blobs");
                }
                else if (storageClass == "ONEZONE_IA")
                {
                    onezoneIAObjectDirs.Add("/" + _backupPlan.PlanUUID + "/blobs");
                    onezoneIAObjectDirs.Add("/" + _backupPlan.PlanUUID + "/objects");
                }
                else if (storageClass == "DEEP_ARCHIVE")
                {
                    deepArchiveObjectDirs.Add("/" + _backupPlan.PlanUUID + "/blobs");
                    deepArchiveObjectDirs.Add("/" + _backupPlan.PlanUUID + "/objects");
                }
                else
                {
                    standardObjectDirs.Add("/" + _backupPlan.PlanUUID + "/blobs");
                    standardObjectDirs.Add("/" + _backupPlan.PlanUUID + "/objects");
                }

                // Migrate from old separate-bucket behavior.
                if (_slfs.SLFSType == SLFSType.kSLFSTypeS3 && _backupPlan.PlanUUID.EndsWith("-glacier"))
                {
                    // Example: on S3, plan UUID "abc-glacier" gives "abc", which adds
                    // /glacier/abc/objects to the Glacier list on top of whatever the storage
                    // class already added.
                    string migratedPlanUUID = _backupPlan.PlanUUID.Substring(0, _backupPlan.PlanUUID.Length - "-glacier".Length);
                    glacierObjectDirs.Add("/glacier/" + migratedPlanUUID + "/objects");
                }

                // Always add objects2 for cloud providers that don't allow renaming.
                if (_slfs.SLFSType == SLFSType.kSLFSTypeOneDrive
                    || _slfs.SLFSType == SLFSType.kSLFSTypeSharePoint
                    || _slfs.SLFSType == SLFSType.kSLFSTypeDropbox)
                {
                    standardObjectDirs.Add("/" + _backupPlan.PlanUUID + "/objects2");
                }

                // The written JSON holds only the five directory lists and importedFrom "5.x"; the
                // folder infos read earlier are not part of it.
                byte[] updatedBackupFolderData = JSONSerialization.DataWithObject(new Dictionary<string, object>() {
                    { "standardObjectDirs", standardObjectDirs },
                    { "standardIAObjectDirs", standardIAObjectDirs },
                    { "onezoneIAObjectDirs", onezoneIAObjectDirs },
                    { "s3GlacierObjectDirs", glacierObjectDirs },
                    { "s3DeepArchiveObjectDirs", deepArchiveObjectDirs },
                    { "importedFrom", "5.x" }
                }, ref error);
                if (updatedBackupFolderData == null)
                {
                    return false;
                }
                // Written at the plan root, beside the backupfolders directory that was read at
                // the start.
                string backupFoldersRelPath = "/" + _backupPlan.PlanUUID + "/backupfolders.json";
                if (_slfs.CreateFile("backupfolders JSON", updatedBackupFolderData, backupFoldersRelPath,
                                     null, null, null, null, theOD, ref error) == null)
                {
                    return false;
                }

                _activityLogger.WriteLine("Finished migrating Selrinor 6 backup data");
                return true;
            }
        }

        /// <summary>
        /// Used only for the debug message when a backupfolder.json fails to decrypt.
        /// </summary>
        private readonly static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private StorageLocationFS       _slfs;
        private BackupPlan              _backupPlan;
        private KeySet                  _keySet;
        private Encryptor               _encryptor;
        private Decryptor               _decryptor;
        private ActivityLogger          _activityLogger;
        private long                    _iterationsBetweenSleeps;
        /// <summary>
        /// Filled by Migrate from the stored folder files and extended by MigrateSnapshot, so a
        /// disk that first appears in one snapshot reuses the same folder UUID in every later
        /// snapshot.
        /// </summary>
        private Dictionary<string, BackupFolderInfo> _backupFolderInfoByDiskIdentifier;
        /// <summary>
        /// Counts records written across all snapshots for this instance; it drives the progress
        /// lines and is never reset.
        /// </summary>
        private long                    _count;

        /// <summary>
        /// Writes one backup record for each volume in the snapshot and returns false at the first
        /// failure. Records already written for earlier volumes of the same snapshot stay written.
        /// </summary>
        private bool MigrateSnapshot(Snapshot theSnapshot, string theBlobStorageClass,
                                     BufferSet theBufferSet, MemoryStream theWorkBuffer,
                                     OpDelegate theOD, ref FError error)
        {
            foreach (string diskIdentifier in theSnapshot.SnapshotVolumesByDiskIdentifier.Keys)
            {
                SnapshotVolume snapshotVolume = theSnapshot.SnapshotVolumesByDiskIdentifier[diskIdentifier];

                BackupFolderInfo backupFolderInfo = null;
                // For an unknown disk identifier, a folder with a random UUID is built from the
                // volume's name and mount point. It is written, encrypted when there is a key set,
                // to backupfolders/<UUID>/backupfolder.json.
                if (_backupFolderInfoByDiskIdentifier.ContainsKey(diskIdentifier))
                {
                    backupFolderInfo = _backupFolderInfoByDiskIdentifier[diskIdentifier];
                }
                else
                {
                    backupFolderInfo = new BackupFolderInfo(Strings.StringWithRandomUUID(), snapshotVolume.Name, theBlobStorageClass,
                                                                        snapshotVolume.MountPoint, diskIdentifier,
                                                                        snapshotVolume.MountPoint, true, false);
                    byte[] bfiData = JSONSerialization.DataWithObject(backupFolderInfo.ToJSON(), ref error);
                    if (bfiData == null)
                    {
                        return false;
                    }
                    if (_encryptor != null)
                    {
                        bfiData = _encryptor.Encrypt(bfiData, "backupfolder JSON", true, ref error);
                        if (bfiData == null)
                        {
                            return false;
                        }
                    }
                    string backupFolderJSONRelativePath = "/" + _backupPlan.PlanUUID + "/backupfolders/" + backupFolderInfo.UUID + "/backupfolder.json";
                    if (_slfs.CreateFile("backupfolder JSON", bfiData, backupFolderJSONRelativePath,
                                         null, null, null, null, theOD, ref error) == null)
                    {
                        return false;
                    }
                    // Added to the dictionary only after the file write succeeds, so a failed
                    // write leaves no folder entry behind.
                    _backupFolderInfoByDiskIdentifier[diskIdentifier] = backupFolderInfo;
                }
                string backupFolderUUID = backupFolderInfo.UUID;

                // Write backup record(s).
                BackupRecord backupRecord = new BackupRecord();
                // Every volume of a snapshot gets its own record. The records share the version,
                // OS type, creation date, completion and archive flags and plan JSON, and differ
                // in folder UUID, node, mount point and disk identifier.
                backupRecord.Version = theSnapshot.Version;
                backupRecord.SelrinorVersion = theSnapshot.ArqVersion;
                backupRecord.BackupFolderUUID = backupFolderUUID;
                backupRecord.BackupPlanUUID = _backupPlan.PlanUUID;
                backupRecord.StorageClass = theBlobStorageClass;
                backupRecord.ComputerOSType = theSnapshot.ComputerOSType;
                backupRecord.CreationDateUtc = theSnapshot.CreationDateUtc;
                backupRecord.IsComplete = theSnapshot.IsComplete;
                backupRecord.BackupPlanJSON = theSnapshot.PlanJSON;
                backupRecord.Node = snapshotVolume.Node;
                backupRecord.Archived = theSnapshot.IsArchived;
                List<BackupRecordError> backupRecordErrors = new List<BackupRecordError>();
                // Every error of the snapshot goes into each volume's record, whatever its disk
                // identifier, and LocalPath is left null on each one.
                foreach (SnapshotError snapError in theSnapshot.SnapshotErrors)
                {
                    BackupRecordError bre = new BackupRecordError();
                    bre.ErrorMessage = snapError.ErrorMessage;
                    bre.LocalPath = null;
                    bre.DiskIdentifier = snapError.DiskIdentifier;
                    bre.VolumeName = snapError.VolumeName;
                    bre.RelativePath = snapError.RelativePath;
                    bre.PathIsDirectory = snapError.PathIsDirectory;
                    backupRecordErrors.Add(bre);
                }
                backupRecord.BackupRecordErrors = backupRecordErrors;
                // LocalPath and LocalMountPoint both take the volume's mount point.
                backupRecord.LocalPath = snapshotVolume.MountPoint;
                backupRecord.LocalMountPoint = snapshotVolume.MountPoint;
                backupRecord.DiskIdentifier = snapshotVolume.DiskIdentifier;
                backupRecord.CopiedFromSnapshot = true;
                byte[] backupRecordData = JSONSerialization.DataWithObject(backupRecord.ToJSON(), ref error);
                if (backupRecordData == null)
                {
                    return false;
                }
                // The shared buffers are cleared before each use, because a shorter record written
                // into a buffer that still held a longer one would leave stale trailing bytes. The
                // data then goes from JSON bytes to PlainTextBuffer, is LZ4-compressed into
                // CompressedBuffer, and with a key set is encrypted into
                // EncryptedCompressedBuffer.
                Streams.SetLengthAndPositionToZero(theBufferSet.PlainTextBuffer);
                theBufferSet.PlainTextBuffer.Write(backupRecordData, 0, backupRecordData.Length);
                Streams.SetLengthAndPositionToZero(theBufferSet.CompressedBuffer);
                if (!Streams.LZ4Deflate(theBufferSet.PlainTextBuffer, theBufferSet.CompressedBuffer, ref error))
                {
                    return false;
                }

                // Points at whichever buffer holds the final bytes, so the write below needs no
                // branch.
                MemoryStream streamToWrite = theBufferSet.CompressedBuffer;
                if (_encryptor != null)
                {
                    Streams.SetLengthAndPositionToZero(theBufferSet.EncryptedCompressedBuffer);
                    if (!_encryptor.Encrypt(streamToWrite, "backuprecord from snapshot", 0, streamToWrite.Length, true, theBufferSet.EncryptedCompressedBuffer, ref error))
                    {
                        return false;
                    }
                    streamToWrite = theBufferSet.EncryptedCompressedBuffer;
                }

                // Writes the whole stream, from offset 0 to its length, at the path that
                // backupRecord.RelativePath() gives.
                if (_slfs.CreateFile(streamToWrite, "backup record from snapshot", 0, streamToWrite.Length, backupRecord.RelativePath(),
                                     null, null, theWorkBuffer, null, theOD, ref error) == null)
                {
                    return false;
                }

                // Example: the 100th, 200th and 300th records each log a progress line.
                _count++;
                if (_count % 100 == 0)
                {
                    _activityLogger.WriteLine(_count.ToString() + " backup record" + (_count == 1 ? "" : "s") + " migrated");
                }
            }

            // A closing line is logged after each snapshot unless the count is a multiple of 100,
            // since the loop has just logged it then. Example: a snapshot with three volumes, run
            // first, logs "3 backup records migrated"; a count of 1 uses the singular "record".
            if (_count % 100 != 0)
            {
                _activityLogger.WriteLine(_count.ToString() + " backup record" + (_count == 1 ? "" : "s") + " migrated");
            }

            return true;
        }
    }
}
