namespace Selrinor
{
    /// <summary>
    /// Server database step 23: the activity lists show only activities flagged active. An older
    /// restore whose restore_jobs row was made inactive keeps that flag on its activity.
    /// </summary>
    public static class ActivityRestoreFlagV23
    {
        public static bool Run(ArqDatabase db)
        {
            return db.ExecuteUpdate("UPDATE activities SET active = 0"
                + " WHERE active <> 0 AND id IN (SELECT activity_id FROM restore_jobs WHERE active = 0)");
        }
    }
}
