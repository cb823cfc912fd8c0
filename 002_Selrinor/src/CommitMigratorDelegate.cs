namespace Selrinor {
    /// <summary>
    /// Progress callback of CommitMigrator (implemented by BackupRunner).
    /// </summary>
    public interface CommitMigratorDelegate {
        void CommitMigratorDidProcessItems(long theCount);
    }
}
