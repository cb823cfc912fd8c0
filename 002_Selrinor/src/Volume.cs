namespace Selrinor
{
    /// <summary>
    /// A mounted local volume as VolumeManager sees it. MountPoint is in the agent's path form
    /// ("/C" for drive C: on Windows, the mount directory elsewhere). DiskIdentifier stays the same
    /// while the volume is attached and never contains ':' (storage location paths use
    /// "diskIdentifier:/path"); the system volume's is "ROOT".
    /// </summary>
    public class Volume
    {
        public Volume(string theMountPoint, string theDiskIdentifier, string theVolumeName)
        {
            MountPoint = theMountPoint;
            DiskIdentifier = theDiskIdentifier;
            VolumeName = theVolumeName;
        }

        public string MountPoint { get; private set; }
        public string DiskIdentifier { get; private set; }
        public string VolumeName { get; private set; }

        public override bool Equals(object obj)
        {
            Volume other = obj as Volume;
            return other != null && MountPoint == other.MountPoint && DiskIdentifier == other.DiskIdentifier && VolumeName == other.VolumeName;
        }

        public override int GetHashCode()
        {
            return MountPoint.GetHashCode();
        }
    }
}
