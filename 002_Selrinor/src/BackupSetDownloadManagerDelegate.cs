/*
 * Callback through which a backup set download manager reports activity changes.
 */
namespace Selrinor {
    public interface BackupSetDownloadManagerDelegate {
        void DownloadActivityDidChange(Activity theActivity);
    }
}
