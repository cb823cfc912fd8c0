using System.Collections.Generic;

namespace Selrinor
{
    /// <summary>
    /// Server database step 19: plans keep their pre- and postflight scripts in the json column,
    /// which is all BackupPlan reads. A script still held only in the older preflight_script or
    /// postflight_script column is copied into the json where the json has none.
    /// </summary>
    public static class PlanPreflightPostflightMigrationV19
    {
        public static bool Run(ArqDatabase db)
        {
            return CopyColumnIntoJSON("preflight_script", "$.preflightScript", db)
                && CopyColumnIntoJSON("postflight_script", "$.postflightScript", db);
        }

        private static bool CopyColumnIntoJSON(string theColumn, string theJSONPath, ArqDatabase db)
        {
            return db.ExecuteUpdate("UPDATE backup_plans SET json = json_set(json, ?, " + theColumn + ")"
                + " WHERE " + theColumn + " IS NOT NULL AND " + theColumn + " <> ?"
                + " AND CASE WHEN json_valid(json) THEN json_type(json, ?) IS NULL ELSE 0 END",
                new List<object>() { theJSONPath, "", theJSONPath });
        }
    }
}
