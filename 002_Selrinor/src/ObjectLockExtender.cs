/*
 * Pushes the object-lock expiry forward on everything that the latest complete backup of each
 * folder depends on. ExtendObjectLocks walks the folders in order: it locks each folder's
 * backupfolder.json, then the backup record, the record's pack files and unpacked blobs, and then
 * drains a stack of tree ids where each tree pushes the trees it refers to. Each file is locked in
 * storage through the StorageLocationFS before its locked-until value is written to the
 * BackupSetDB, and _extendedCount counts each such pair. The first failure stops the whole run and
 * leaves its FError in the ref parameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Selrinor {
    public class ObjectLockExtender {
        static log4net.ILog log = log4net.LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        private BackupSetDB _backupSetDB;
        private BackupPlan _backupPlan;
        private StorageLocationFS _slfs;
        private List<BackupRunnerFolder> _backupRunnerFolders;
        private BackupRunner _backupRunner;

        /// <summary>
        /// Stack of tree database ids still to visit, shared by every backup record processed. It
        /// is filled from a record's top-level trees and must be empty before that record's
        /// extension returns true.
        /// </summary>
        private List<long> _treeDbIds;
        private DateTime _lockUntilUtc;
        private DateTime _extendLockUntilUtc;
        private long _extendedCount;

        // for adjusting CPU usage:
        private long _iterationsBetweenSleeps;

        public ObjectLockExtender(BackupSetDB theBackupSetDB, BackupPlan theBackupPlan, StorageLocationFS theSLFS, List<BackupRunnerFolder> theBackupRunnerFolders, BackupRunner theBackupRunner) {
            _backupSetDB = theBackupSetDB;
            _backupPlan = theBackupPlan;
            _slfs = theSLFS;
            _backupRunnerFolders = theBackupRunnerFolders;
            _backupRunner = theBackupRunner;

            _treeDbIds = new List<long>();
            // Both dates are fixed once here, so every object in a run gets the same target and
            // ObjectLockDays must have a value or .Value throws. Objects whose locked-until is
            // before _lockUntilUtc are selected and re-locked until _extendLockUntilUtc. Example:
            // ObjectLockDays 30 and ObjectLockUpdateIntervalDays 7 give a selection cutoff of now
            // plus 30 days and a new expiry of now plus 37 days.
            _lockUntilUtc = DateTime.UtcNow.AddSeconds(((long)_backupPlan.ObjectLockDays.Value) * BackupRunner.OBJECT_LOCK_SECONDS_PER_DAY);
            _extendLockUntilUtc = DateTime.UtcNow.AddSeconds(((long)_backupPlan.ObjectLockDays.Value  + _backupPlan.ObjectLockUpdateIntervalDays) * BackupRunner.OBJECT_LOCK_SECONDS_PER_DAY);

            _iterationsBetweenSleeps = 0;
            long cpuUsage = _backupPlan.CpuUsage;
            // At 100 or more there is no pausing. Below 100, the number of trees between 100 ms
            // pauses is cpuUsage times the runner's CpuUsageFactor, truncated. For example, 40
            // with a factor of 2.5 gives 100. A product below 1 truncates to 0, which also
            // disables pausing.
            if(cpuUsage < 100) {
                double adj = _backupRunner.CpuUsageFactor;
                _iterationsBetweenSleeps = (long)(cpuUsage * adj);
                log.Debug("iterations between sleeps: " + _iterationsBetweenSleeps.ToString());
            }
        }

        /// <summary>
        /// Counts lock-and-update pairs, not distinct files.
        /// </summary>
        public long CountOfExtendedObjects {
            get {
                return _extendedCount;
            }
        }

        /// <summary>
        /// Folders are handled in list order, and a folder with no complete backup record only has
        /// its backupfolder.json re-locked. On the first failure the method returns false, and
        /// earlier folders stay extended.
        /// </summary>
        public bool ExtendObjectLocks(ref FError error) {
            foreach(BackupRunnerFolder brf in _backupRunnerFolders) {
                // Update backupfolder.json first, since it's the most important file:
                if(!ExtendBackupFolderJSONObjectLockForBackupRunnerFolder(brf, ref error)) {
                    return false;
                }
                // Finally, update the actual data:
                BackupRecord br = brf.LatestCompleteBackupRecord;
                if(br != null) {
                    if(!ExtendObjectLocksForBackupRecord(br, ref error)) {
                        return false;
                    }
                }
            }
            log.Info("extended object locks on " + _extendedCount.ToString() + " object(s)");
            return true;
        }

        private bool ExtendBackupFolderJSONObjectLockForBackupRunnerFolder(BackupRunnerFolder theBRF, ref FError error) {
            string fileRelativePath = "/" + _backupPlan.PlanUUID + "/backupfolders/" + theBRF.BackupFolderUUID + "/backupfolder.json";
            // This file is re-locked with no locked-until check, unlike the data files selected
            // below.
            if(!_slfs.LockFileAtRelativePath(fileRelativePath, _extendLockUntilUtc, _backupRunner, ref error)) {
                return false;
            }
            return true;
        }

        private bool ExtendObjectLocksForBackupRecord(BackupRecord theBackupRecord, ref FError error) {
            // Lock the record itself first, because if we're interrupted, we don't want an operator to be able to delete pack files but not the record:
            if(!_slfs.LockFileAtRelativePath(theBackupRecord.RelativePath(), _extendLockUntilUtc, _backupRunner, ref error)) {
                return false;
            }

            // The record's database id scopes the pack-file, unpacked-blob and tree queries below.
            // A null id ends the method with the error the lookup set.
            long? backupRecordDbId = _backupSetDB.DbIdForBackupRecordWithRelativePath(theBackupRecord.RelativePath(), ref error);
            if(!backupRecordDbId.HasValue) {
                return false;
            }
            List<string> packFileRelativePaths = _backupSetDB.PackFileRelativePathsForBackupRecordPackedBlobsWithLockedUntilBefore(_lockUntilUtc, backupRecordDbId.Value, ref error);
            if(packFileRelativePaths == null) {
                return false;
            }
            // Storage is locked before the database row is updated. If the update fails, the
            // database still shows the older expiry rather than one that was never applied to the
            // file.
            foreach(string packFileRelativePath in packFileRelativePaths) {
                if(!_slfs.LockFileAtRelativePath(packFileRelativePath, _extendLockUntilUtc, _backupRunner, ref error)) {
                    return false;
                }
                if(!_backupSetDB.UpdateLockedUntilForPackFileWithRelativePath(packFileRelativePath, _extendLockUntilUtc, ref error)) {
                    return false;
                }
                _extendedCount++;
            }

            List<string> loneFileRelativePaths = _backupSetDB.RelativePathsForBackupRecordUnpackedBlobsWithLockedUntilBefore(_lockUntilUtc, backupRecordDbId.Value, ref error);
            if(loneFileRelativePaths == null) {
                return false;
            }
            foreach(string loneFileRelativePath in loneFileRelativePaths) {
                if(!_slfs.LockFileAtRelativePath(loneFileRelativePath, _extendLockUntilUtc, _backupRunner, ref error)) {
                    return false;
                }
                if(!_backupSetDB.UpdateLockedUntilForUnpackedBlobWithRelativePath(loneFileRelativePath, _extendLockUntilUtc, ref error)) {
                    return false;
                }
                _extendedCount++;
            }

            List<long> treeDbIds = _backupSetDB.DbIdsForBackupRecordTreesWithBackupRecordDbId(backupRecordDbId.Value, ref error);
            if(treeDbIds == null) {
                return false;
            }

            // Add the top-level trees.
            _treeDbIds.AddRange(treeDbIds);

            long iterationCount = 0;
            // The walk is depth-first: ProcessQueue pops ids from the end of the list, and each
            // tree pushes its referred trees. With _iterationsBetweenSleeps at 100, the pauses
            // come before trees 101, 201 and so on, and never before the first.
            while(_treeDbIds.Count > 0) {
                if(iterationCount > 0 && _iterationsBetweenSleeps > 0 && (iterationCount % _iterationsBetweenSleeps) == 0) {
                    Thread.Sleep(100);
                }
                iterationCount++;
                // A fresh error variable is used, so only an error from this tree is copied out.
                FError processError = null;
                if(!ProcessQueue(ref processError)) {
                    error = processError;
                    return false;
                }
            }
            return true;
        }
        private bool ProcessQueue(ref FError error) {
            long treeDbId = _treeDbIds.Last();
            _treeDbIds.RemoveAt(_treeDbIds.Count - 1);
            if(!ExtendTree(treeDbId, ref error)) {
                return false;
            }
            // The runner receives the running count after every tree. A false answer stops the
            // walk with the error the runner set.
            if(!_backupRunner.ObjectLockExtenderCountDidChange(_extendedCount, ref error)) {
                return false;
            }
            return true;
        }
        private bool ExtendTree(long theTreeDbId, ref FError error) {
            // Lock the PackFile that this Tree is in, if applicable:
            FError e = null;
            // Looks up the tree's own pack file if its lock is before _lockUntilUtc. A null result
            // with error code -2 is passed over and the rest of the tree is still processed. Any
            // other code fails the tree.
            string packFileRelativePath = _backupSetDB.PackFileRelativePathForTreeWithDbId(theTreeDbId, _lockUntilUtc, ref e);
            if(packFileRelativePath == null) {
                if(e.Code != -2) {
                    error = e;
                    return false;
                }
            }
            else {
                if(!_slfs.LockFileAtRelativePath(packFileRelativePath, _extendLockUntilUtc, _backupRunner, ref error)) {
                    return false;
                }
                if(!_backupSetDB.UpdateLockedUntilForPackFileWithRelativePath(packFileRelativePath, _extendLockUntilUtc, ref error)) {
                    return false;
                }
                _extendedCount++;
            }

            // Lock pack files that contain PackedBlobs in this tree:
            List<string> packFileRelativePaths = _backupSetDB.PackFileRelativePathsForPackedBlobsForTreeWithDbId(theTreeDbId, _lockUntilUtc, ref e);
            if(packFileRelativePaths == null) {
                if(e.Code != -2) {
                    error = e;
                    return false;
                }
            }
            else {
                foreach(string blobPackFileRelativePath in packFileRelativePaths) {
                    if(!_slfs.LockFileAtRelativePath(blobPackFileRelativePath, _extendLockUntilUtc, _backupRunner, ref error)) {
                        return false;
                    }
                    if(!_backupSetDB.UpdateLockedUntilForPackFileWithRelativePath(blobPackFileRelativePath, _extendLockUntilUtc, ref error)) {
                        return false;
                    }
                    _extendedCount++;
                }
            }

            // Lock unpacked blobs in this tree:
            List<string> relativePaths = _backupSetDB.RelativePathsForUnpackedBlobsForTreeWithDbId(theTreeDbId, _lockUntilUtc, ref error);
            if(relativePaths == null) {
                return false;
            }
            foreach(string relativePath in relativePaths) {
                if(!_slfs.LockFileAtRelativePath(relativePath, _extendLockUntilUtc, _backupRunner, ref error)) {
                    return false;
                }
                if(!_backupSetDB.UpdateLockedUntilForUnpackedBlobWithRelativePath(relativePath, _extendLockUntilUtc, ref error)) {
                    return false;
                }
                _extendedCount++;
            }

            // Add referenced Trees to queue:
            List<long> referredTreeDbIds = _backupSetDB.ReferredToTreeDbIdsForTreeDbId(theTreeDbId, ref error);
            if(referredTreeDbIds == null) {
                return false;
            }

            _treeDbIds.AddRange(referredTreeDbIds);

            return true;
        }
    }
}
