/*
 * Notified when a restore activity changes and when it finishes.
 */
namespace Selrinor
{
    public interface RestoreJobManagerDelegate
    {
        void RestoreActivityDidChange(Activity theActivity);
        void RestoreActivityDidFinish(Activity theActivity);
    }
}
