namespace Selrinor
{
    /// <summary>
    /// Hands out connected UNCVolume objects for network shares and takes them back. This build
    /// contains no UNCVolume implementation (no SMB client), so every acquire fails with an error
    /// and network shares are unavailable, both as backup sources and as storage locations.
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
        /// Returns null and sets error: no SMB client is available.
        /// </summary>
        public UNCVolume AcquireUNCVolume(string theProtocol, string theUNCPath, string theUsername, string thePassword, ref FError error)
        {
            error = new FError(GetErrorDomain(), -1, "cannot connect to " + theUNCPath + ": network volumes (" + theProtocol + ") are not supported by this build");
            return null;
        }

        public void ReleaseVolume(UNCVolume theVolume)
        {
        }

        private UNCVolumeFactory()
        {
        }
    }
}
