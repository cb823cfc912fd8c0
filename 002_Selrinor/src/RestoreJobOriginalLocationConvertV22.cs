using System.Collections.Generic;

namespace Selrinor
{
    /// <summary>
    /// Server database step 22: where a restore went is read from the activity's restore_option
    /// ("original" for the original location, as RestoreJob compares it) and restore_destination.
    /// Older restores kept it in their restore_jobs row (restore_to_original_location,
    /// restore_location); it is copied to the activity where the activity has none.
    /// </summary>
    public static class RestoreJobOriginalLocationConvertV22
    {
        public static bool Run(ArqDatabase db)
        {
            return db.ExecuteUpdate("UPDATE activities SET restore_option = ?"
                    + " WHERE restore_option IS NULL"
                    + " AND id IN (SELECT activity_id FROM restore_jobs WHERE restore_to_original_location <> 0)",
                    new List<object>() { "original" })
                && db.ExecuteUpdate("UPDATE activities SET restore_destination = ("
                    + "SELECT rj.restore_location FROM restore_jobs rj"
                    + " WHERE rj.activity_id = activities.id AND rj.restore_to_original_location = 0 AND rj.restore_location IS NOT NULL"
                    + " ORDER BY rj.id DESC LIMIT 1)"
                    + " WHERE restore_destination IS NULL"
                    + " AND id IN (SELECT activity_id FROM restore_jobs WHERE restore_to_original_location = 0 AND restore_location IS NOT NULL)");
        }
    }
}
