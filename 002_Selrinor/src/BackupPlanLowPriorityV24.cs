using System.Collections.Generic;

namespace Selrinor
{
    /// <summary>
    /// Server database step 24: how hard a backup may work (its CPU usage, which paces the backup
    /// threads) is read from the plan json's cpuUsage; a json without it reads as 0, the slowest
    /// pace. The plan's cpu_usage column (25 unless set otherwise) is copied in where the json has
    /// no cpuUsage.
    /// </summary>
    public static class BackupPlanLowPriorityV24
    {
        public static bool Run(ArqDatabase db)
        {
            return db.ExecuteUpdate("UPDATE backup_plans SET json = json_set(json, ?, cpu_usage)"
                + " WHERE cpu_usage > 0"
                + " AND CASE WHEN json_valid(json) THEN json_type(json, ?) IS NULL ELSE 0 END",
                new List<object>() { "$.cpuUsage", "$.cpuUsage" });
        }
    }
}
