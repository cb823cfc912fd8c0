/*
 * Callback through which a backup set upload manager reports activity changes.
 */
namespace Selrinor {
    public interface BackupSetUploadManagerDelegate {
        void UploadActivityDidChange(Activity theActivity);
    }
}
