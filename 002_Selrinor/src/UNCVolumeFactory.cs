using System.Collections.Generic;

namespace Selrinor
{
    /// <summary>
    /// Hands out connected UNCVolume objects for network shares and takes them back. Callers with
    /// the same protocol, share and credentials share one connected UNCVolumeImpl (SMBLibrary's
    /// SMB2 client); it is disconnected when the last of them releases it.
    /// </summary>
    public class UNCVolumeFactory
    {
        private static readonly UNCVolumeFactory _shared = new UNCVolumeFactory();

        public static UNCVolumeFactory Shared
        {
            get { return _shared; }
        }

        public static string GetErrorDomain()
        {
            return "UNCVolumeFactoryErrorDomain";
        }

        /// <summary>
        /// Returns null and sets error when the protocol is not "smb" or the share cannot be
        /// connected with these credentials.
        /// </summary>
        public UNCVolume AcquireUNCVolume(string theProtocol, string theUNCPath, string theUsername, string thePassword, ref FError error)
        {
            if (!"smb".Equals(theProtocol))
            {
                error = new FError(GetErrorDomain(), -1, "cannot connect to " + theUNCPath + ": unknown network volume protocol " + theProtocol);
                return null;
            }
            string key = theUNCPath + "\n" + theUsername + "\n" + thePassword;
            lock (_volumesByKey)
            {
                UNCVolumeImpl volume = null;
                if (!_volumesByKey.TryGetValue(key, out volume))
                {
                    volume = UNCVolumeImpl.New(theProtocol, theUNCPath, theUsername, thePassword, ref error);
                    if (volume == null)
                    {
                        return null;
                    }
                    _volumesByKey[key] = volume;
                    _useCounts[volume] = 0;
                }
                _useCounts[volume]++;
                return volume;
            }
        }

        public void ReleaseVolume(UNCVolume theVolume)
        {
            lock (_volumesByKey)
            {
                UNCVolumeImpl volume = theVolume as UNCVolumeImpl;
                if (volume == null || !_useCounts.ContainsKey(volume) || --_useCounts[volume] > 0)
                {
                    return;
                }
                _useCounts.Remove(volume);
                _volumesByKey.Remove(volume.Path() + "\n" + volume.Username() + "\n" + volume.Password());
                volume.Dispose();
            }
        }

        private UNCVolumeFactory()
        {
        }

        private Dictionary<string, UNCVolumeImpl> _volumesByKey = new Dictionary<string, UNCVolumeImpl>();
        private Dictionary<UNCVolumeImpl, int> _useCounts = new Dictionary<UNCVolumeImpl, int>();
    }
}
