/*
 * Notified when a volume is added, is about to unmount, and is removed.
 */
namespace Selrinor
{
    public interface VolumeManagerListener
    {
        void VolumeManagerVolumeWasAdded(Volume theVolume);
        void VolumeManagerVolumeWillUnmount(Volume theVolume);
        void VolumeManagerVolumeWasRemoved(Volume theVolume);
    }
}
