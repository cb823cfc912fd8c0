namespace Selrinor
{
    /// <summary>
    /// Phase a backup run is in; BackupRunner turns it into the activity's message.
    /// </summary>
    public enum BackupActivityType : int
    {
        kActivityTypeIdle = 0,
        kActivityTypeInitializing,
        kActivityTypeCheckingStorageLocationReachability,
        kActivityTypeCreatingAPFSSnapshot,
        kActivityTypeMigratingSnapshots,
        kActivityTypeMigratingCommits,
        kActivityTypeBackingUp,
        kActivityTypeSavingInProgressBackupRecord,
        kActivityTypeCleaningUp,
        kActivityTypeCompactingDB,
        kActivityConvertingArq5ToArq7,
        kActivityLoadingBackupSetDB,
        kActivityExtendingObjectLocks
    }
}
