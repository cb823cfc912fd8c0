using System.Collections.Generic;

namespace Selrinor
{
    /// <summary>
    /// Server database step 20: activities name their backup plan by row id in backup_plan_id,
    /// which InsertActivity writes and Activity and LatestBackupActivities read. The column is
    /// added, and existing activities get the id of the plan whose json has their plan_uuid (an
    /// active, most recently updated plan first, as AllBackupPlans orders them).
    /// </summary>
    public static class BackupRecordPlanV20
    {
        public static bool Run(ArqDatabase db)
        {
            if (!db.ExecuteUpdate("ALTER TABLE activities ADD backup_plan_id INTEGER")
                && !db.LastError().Description.Contains("duplicate column"))
            {
                return false;
            }
            return db.ExecuteUpdate("UPDATE activities SET backup_plan_id = ("
                + "SELECT bp.id FROM backup_plans bp"
                + " WHERE json_extract(CASE WHEN json_valid(bp.json) THEN bp.json END, ?) = activities.plan_uuid"
                + " ORDER BY bp.active DESC, bp.updated_time DESC LIMIT 1)"
                + " WHERE backup_plan_id IS NULL AND plan_uuid IS NOT NULL",
                new List<object>() { "$.planUUID" });
        }
    }
}
