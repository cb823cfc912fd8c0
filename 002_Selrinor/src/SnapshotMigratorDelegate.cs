/*
 * Receives counts of items processed by a snapshot migration.
 */
namespace Selrinor
{
    public interface SnapshotMigratorDelegate
    {
        void SnapshotMigratorDidProcessItems(long theCount);
    }
}
