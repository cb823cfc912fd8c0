namespace Selrinor
{
    /// <summary>
    /// Told how far a BackupSetDBLoader load has got.
    /// </summary>
    public interface BackupSetDBLoaderDelegate
    {
        void BackupSetDBLoaderDidProcessItems(long theCount, long theCountOfLoadedBackupRecords, long theCountOfBackupRecords);
    }
}
