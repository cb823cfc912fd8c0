using System.Collections.Generic;

namespace Selrinor
{
    /// <summary>
    /// Server database step 21: a restore activity names what it restores by snapshot_path and
    /// restore_from_date, as the restore code writes them now. Older restore activities kept the
    /// whole snapshot in snapshot_json; its relativePath and creationDate fill those columns.
    /// </summary>
    public static class ActivityRestoreArq7V21
    {
        public static bool Run(ArqDatabase db)
        {
            return db.ExecuteUpdate("UPDATE activities SET snapshot_path = json_extract(snapshot_json, ?),"
                + " restore_from_date = COALESCE(restore_from_date, json_extract(snapshot_json, ?))"
                + " WHERE type = ? AND snapshot_path IS NULL AND json_valid(snapshot_json)",
                new List<object>() { "$.relativePath", "$.creationDate", "restore" });
        }
    }
}
