/*
 * Brings a backup plan's stored data under its configured budget: either a size limit in GB or,
 * for S3 storage locations, a dollar limit priced per storage class by region. EnforceBudget first
 * purges unreferenced data and measures. If the total is still over, it loads each included backup
 * folder's records newest first into a shared dictionary. It then repeatedly asks
 * OldestDeletableBackupRecord for a candidate, deletes it, drops it from the dictionary, notifies
 * the server, purges newly unreferenced data and measures again. The loop ends when the total fits
 * or no candidate remains, and any failed step returns false with error set.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Selrinor {
    public class BudgetEnforcer {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private BackupPlan _backupPlan;
        private List<string> _storedBackupFolderUUIDs;
        private StorageLocation _sl;
        private BackupRecordReader _backupRecordReader;
        private BackupSetWriter _backupSetWriter;
        private BackupSetDB _backupSetDB;
        private ActivityLogger _activityLogger;
        private ArqServer _arqServer;
        /// <summary>
        /// Per backup folder UUID, that folder's backup records ordered newest first; filled by
        /// EnforceBudget and shrunk by one entry after each deletion.
        /// </summary>
        private Dictionary<string, List<BackupRecord>> _reverseChronoBackupRecordsByBackupFolderUUID;

        public BudgetEnforcer(BackupPlan theBackupPlan, List<string> theStoredBackupFolderUUIDs, StorageLocation theSL, BackupRecordReader theBackupRecordReader, BackupSetWriter theBackupSetWriter, BackupSetDB theBackupSetDB, ActivityLogger theActivityLogger, ArqServer theArqServer) {
            _backupPlan = theBackupPlan;
            _storedBackupFolderUUIDs = theStoredBackupFolderUUIDs;
            _sl = theSL;
            _backupRecordReader = theBackupRecordReader;
            _backupSetWriter = theBackupSetWriter;
            _backupSetDB = theBackupSetDB;
            _activityLogger = theActivityLogger;
            _arqServer = theArqServer;
            _reverseChronoBackupRecordsByBackupFolderUUID = new Dictionary<string, List<BackupRecord>>();
        }

        public string GetErrorDomain() {
            return "BudgetEnforcerErrorDomain";
        }
        /// <summary>
        /// Returns true both when the total ends within budget and when it stays over budget
        /// because nothing more is deletable; false means a step failed and error describes it.
        /// When both a GB and a dollar budget are set, only the GB budget is checked.
        /// </summary>
        public bool EnforceBudget(OpDelegate theOD, ref FError error) {
            const int BYTES_PER_GB = 1000 * 1000 * 1000; // GB as we compute it on our invoices, not 1024*1024*1024 GiB. 

            // With neither budget set there is nothing to compare against, so it fails before
            // touching storage.
            if (_backupPlan.BudgetGB == null && _backupPlan.BudgetDollars == null) {
                error = new FError(this.GetErrorDomain(), -1, "no budget configured");
                return false;
            }

            if (!LogTotalStoredSize("before", ref error)) {
                return false;
            }

            // Purging unreferenced data before the first measurement means records are deleted
            // only if the data still referenced is over budget.
            if (!_backupSetWriter.DeleteUnreferencedData(false, _activityLogger, theOD, ref error)) {
                return false;
            }

            if (_backupPlan.BudgetGB != null) {
                // The cast to long makes the product 64-bit: a 50 GB budget gives 50,000,000,000
                // bytes, which is beyond the int range.
                long budgetMaxBytes = ((long)_backupPlan.BudgetGB.Value) * BYTES_PER_GB;

                long? totalStoredBytes = _backupSetDB.TotalStoredBytes(ref error);
                if (totalStoredBytes == null) {
                    return false;
                }

                if (totalStoredBytes.Value <= budgetMaxBytes) {
                    _activityLogger.WriteLine("Total stored bytes " + totalStoredBytes.Value.ToString() + " is less than or equal to the budget maximum " + _backupPlan.BudgetGB.Value.ToString() + " GB");
                    return LogTotalStoredSize("after", ref error);
                }
            }
            else if (_backupPlan.BudgetDollars != null) {
                // TotalDollars looks up the region without a null test, so it depends on this S3
                // and known-region check having passed.
                if (!_sl.ProviderType.Equals(ProviderType.S3)) {
                    error = new FError(this.GetErrorDomain(), -1, "invalid storage location type for dollar-based budget: " + _sl.ProviderType);
                    return false;
                }
                if (AWSRegion.GetAWSRegionWithName(_sl.RegionName) == null) {
                    error = new FError(this.GetErrorDomain(), -1, "unknown AWS region: " + _sl.RegionName);
                    return false;
                }

                double budgetDollars = _backupPlan.BudgetDollars.Value;

                double? totalDollars = this.TotalDollars(ref error);
                if (totalDollars == null) {
                    return false;
                }

                if (totalDollars.Value <= budgetDollars) {
                    _activityLogger.WriteLine("Storage cost " + String.Format("{0:C}", totalDollars.Value) + " is less than or equal to the budget maximum " + String.Format("{0:C}", budgetDollars));
                    return LogTotalStoredSize("after", ref error);
                }
            }

            // Load records, one BackupFolder at a time.
            // Don't load the newest (index 0) backup record because it isn't deletable.
            foreach (string backupFolderUUID in _storedBackupFolderUUIDs) {
                // Folders listed as stored but absent from the plan, and folders marked to skip
                // during backup, get no dictionary entry, so their records are never chosen for
                // deletion.
                if (_backupPlan.BackupFolderPlansByUUID.ContainsKey(backupFolderUUID)) {
                    BackupFolderPlan backupFolderPlan = _backupPlan.BackupFolderPlansByUUID[backupFolderUUID];
                    if (backupFolderPlan.SkipDuringBackup) {
                        log.Info("no including skip-during-backup folder in budget enforcement: " + backupFolderPlan.BackupFolderUUID + " (" + backupFolderPlan.LocalPath + ")");
                        continue;
                    }

                    List<string> brRelPathsReverseChrono = _backupSetDB.ReverseChronoBackupRecordRelativePathsForBackupFolderUUID(backupFolderUUID, false, ref error);
                    if (brRelPathsReverseChrono == null) {
                        return false;
                    }
                    List<BackupRecord> brsReverseChrono = new List<BackupRecord>();
                    foreach (string brRelPath in brRelPathsReverseChrono) {
                        // A record that fails to load aborts enforcement before anything is
                        // deleted.
                        BackupRecord br = _backupRecordReader.BackupRecordWithRelativePath(brRelPath, theOD, ref error);
                        if (br == null) {
                            return false;
                        }
                        brsReverseChrono.Add(br);
                    }
                    _reverseChronoBackupRecordsByBackupFolderUUID[backupFolderUUID] = brsReverseChrono;
                }
            }

            int deleted = 0;
            // Each pass deletes one record and re-measures, so deletion stops as soon as the
            // budget is met rather than after a precomputed batch.
            for (; ; ) {
                BackupRecord br = OldestDeletableBackupRecord();
                if (br == null) {
                    if (deleted == 0) {
                        _activityLogger.WriteLine("No backup records available to delete");
                    }
                    else {
                        _activityLogger.WriteLine("No more backup records available to delete");
                    }
                    // Running out of candidates still returns true, even though the total may
                    // remain above budget.
                    return LogTotalStoredSize("after", ref error);
                }
                _activityLogger.WriteLine("Deleting backup record: " + br.CreationDateUtc.ToString());
                if (!_backupSetWriter.DeleteBackupRecordWithRelativePath(br.RelativePath(), theOD, ref error)) {
                    return false;
                }
                // Without this removal the next OldestDeletableBackupRecord call could choose the
                // already deleted record again.
                _reverseChronoBackupRecordsByBackupFolderUUID[br.BackupFolderUUID].Remove(br);

                // DbId must have a value here; reading Value of an empty nullable throws
                // InvalidOperationException.
                _arqServer.BackupRecordWasDeleted(_sl.DbId.Value, _backupPlan.PlanUUID, br.BackupFolderUUID, br.CreationDateUtc);
                deleted++;

                // Deleting a record can leave data no other record references; purging it before
                // re-measuring lets the freed space count toward the budget.
                if (!_backupSetWriter.DeleteUnreferencedData(false, _activityLogger, theOD, ref error)) {
                    return false;
                }

                // This mirrors the initial check; the S3 and region checks are not repeated, since
                // they passed before the loop.
                if (_backupPlan.BudgetGB != null) {
                    long budgetMaxBytes = ((long)_backupPlan.BudgetGB.Value) * BYTES_PER_GB;

                    long? totalStoredBytes = _backupSetDB.TotalStoredBytes(ref error);
                    if (totalStoredBytes == null) {
                        return false;
                    }

                    if (totalStoredBytes.Value <= budgetMaxBytes) {
                        _activityLogger.WriteLine("Total stored bytes " + totalStoredBytes.Value.ToString() + " is now less than or equal to the budget maximum " + _backupPlan.BudgetGB.Value.ToString() + " GB");
                        return LogTotalStoredSize("after", ref error);
                    }
                }
                else if (_backupPlan.BudgetDollars != null) {
                    double budgetDollars = _backupPlan.BudgetDollars.Value;

                    double? totalDollars = this.TotalDollars(ref error);
                    if (totalDollars == null) {
                        return false;
                    }

                    if (totalDollars.Value <= budgetDollars) {
                        _activityLogger.WriteLine("Storage cost " + String.Format("{0:C}", totalDollars.Value) + " is now less than or equal to the budget maximum " + String.Format("{0:C}", budgetDollars));
                        return LogTotalStoredSize("after", ref error);
                    }
                }
            }
        }
        /// <summary>
        /// Reads the total stored bytes fresh from the database and writes it to the activity log
        /// with theLabel; false only when that read fails.
        /// </summary>
        private bool LogTotalStoredSize(string theLabel, ref FError error) {
            long? totalStoredBytes = _backupSetDB.TotalStoredBytes(ref error);
            if (totalStoredBytes == null) {
                return false;
            }
            _activityLogger.WriteLine("Total stored size " + theLabel + " budget enforcement: " + ByteSize.GetDescriptionForSize((UInt64)totalStoredBytes.Value));
            return true;
        }

        /// <summary>
        /// Sums, over seven fixed storage class names, each class's stored bytes times the region's
        /// dollars per GB divided by 1,000,000,000; for example 2,000,000,000 bytes at 0.023 per GB
        /// costs 0.046. Returns null if any class's byte total cannot be read.
        /// </summary>
        private double? TotalDollars(ref FError error) {
            double totalDollars = 0.0;
            long totalNumBytes = 0;

            AWSRegion awsRegion = AWSRegion.GetAWSRegionWithName(_sl.RegionName);
            string[] storageClasses = new string[] { "STANDARD", "STANDARD_IA", "ONEZONE_IA", "GLACIER", "GLACIER_IR", "DEEP_ARCHIVE", "GLACIER_VAULT" };

            foreach (string storageClass in storageClasses) {
                long? numBytes = _backupSetDB.TotalBytesForStorageClass(storageClass, ref error);
                if (numBytes == null) {
                    return null;
                }
                double dollarsPerGB = awsRegion.DollarsPerGBForStorageClass(storageClass);

                double numDollars = (numBytes.Value * dollarsPerGB / 1000.0 / 1000.0 / 1000.0);
                // A class with zero bytes contributes exactly 0, whatever price the region reports
                // for it.
                if (numBytes.Value == 0) {
                    numDollars = 0;
                }

                totalNumBytes += numBytes.Value;
                totalDollars += numDollars;

                log.Debug(storageClass + ": " + numBytes.Value.ToString() + " bytes, $" + numDollars.ToString());
            }
            log.Debug("total bytes across all storage classes: " + totalNumBytes.ToString());
            log.Debug("total dollars across all storage classes: " + totalDollars.ToString());
            return totalDollars;
        }

        /// <summary>
        /// Picks, across all folders, the oldest non-archived record that is not its folder's
        /// newest, or null when none qualifies. For each folder it scans from the oldest end toward
        /// index 1 and stops at the first non-archived record, since every entry after it is newer.
        /// That record replaces the current pick only if strictly older. Example: folder A's
        /// candidate from the 3rd and folder B's from the 1st gives B's; on equal dates the first
        /// folder visited wins.
        /// </summary>
        private BackupRecord OldestDeletableBackupRecord() {
            BackupRecord oldestBR = null;
            foreach (string backupFolderUUID in _reverseChronoBackupRecordsByBackupFolderUUID.Keys) {
                List<BackupRecord> brsReverseChrono = _reverseChronoBackupRecordsByBackupFolderUUID[backupFolderUUID];

                // Don't delete the newest BackupRecord (index 0).
                for (int i = brsReverseChrono.Count - 1; i >= 1; i--) {
                    BackupRecord br = brsReverseChrono[i];
                    if (br.Archived) {
                        continue;
                    }
                    if (oldestBR != null && br.CreationDateUtc >= oldestBR.CreationDateUtc) {
                        // We already have an older BackupRecord, and this BackupRecord isn't older.
                        break;
                    }
                    oldestBR = br;
                    break;
                }
            }
            return oldestBR;
        }
    }
}
