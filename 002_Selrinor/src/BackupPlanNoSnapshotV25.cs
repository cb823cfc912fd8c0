using System.Collections.Generic;

namespace Selrinor
{
    /// <summary>
    /// Server database step 25: whether a backup works from a snapshot is read from the plan
    /// json's useAPFSSnapshots; a json without it reads as no snapshot. The plan's
    /// use_apfs_snapshots column is copied in where the json has no useAPFSSnapshots.
    /// </summary>
    public static class BackupPlanNoSnapshotV25
    {
        public static bool Run(ArqDatabase db)
        {
            return db.ExecuteUpdate("UPDATE backup_plans SET json = json_set(json, ?, json(CASE WHEN use_apfs_snapshots <> 0 THEN ? ELSE ? END))"
                + " WHERE use_apfs_snapshots IS NOT NULL"
                + " AND CASE WHEN json_valid(json) THEN json_type(json, ?) IS NULL ELSE 0 END",
                new List<object>() { "$.useAPFSSnapshots", "true", "false", "$.useAPFSSnapshots" });
        }
    }
}
