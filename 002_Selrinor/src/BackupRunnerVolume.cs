/*
 * Identifies a volume being backed up, either a UNC share or a local volume with an optional
 * snapshot mount point, and tells readers which mount point to use. EffectiveMountPoint prefers
 * the snapshot over the volume's own mount point.
 */
using System.IO;
using System.Reflection;

using log4net;
using log4net.Config;

namespace Selrinor {
    public class BackupRunnerVolume {

        /// <summary>
        /// A UNC share uses its path as disk identifier, name and mount point alike; with no
        /// snapshot, EffectiveMountPoint returns that path.
        /// </summary>
        public BackupRunnerVolume ( UNCVolume theUNCVolume ) {
            _uncVolume = theUNCVolume;
            string path = theUNCVolume.Path();
            _diskIdentifier = path;
            _volumeName = path;
            _volumeMountPoint = path;
        }

        public BackupRunnerVolume ( Volume theVolume, string theSnapshotMountPoint ) {
            log.Debug ( "BackupRunnerVolume: volume mount point=" + theVolume.MountPoint + "; snapshot mount point=" + theSnapshotMountPoint );
            _diskIdentifier = theVolume.DiskIdentifier;
            _volumeName = theVolume.VolumeName;
            _volumeMountPoint = theVolume.MountPoint;
            _snapshotMountPoint = theSnapshotMountPoint;
        }

        public string DiskIdentifier {
            get { return _diskIdentifier; }
        }

        public string VolumeName {
            get { return _volumeName; }
        }

        public string VolumeMountPoint {
            get { return _volumeMountPoint; }
        }

        public string SnapshotMountPoint {
            get { return _snapshotMountPoint; }
        }

        public string EffectiveMountPoint {
            get {
                if ( _snapshotMountPoint != null ) {
                    return _snapshotMountPoint;
                }
                return _volumeMountPoint;
            }
        }

        /// <summary>
        /// Two volumes are equal only when all five fields match, snapshot mount point and UNC
        /// volume included.
        /// </summary>
        public override bool Equals ( object obj ) {
            if ( obj == null || !(obj is BackupRunnerVolume) ) {
                return false;
            }
            BackupRunnerVolume other = obj as BackupRunnerVolume;
            return Objects.AreEqual ( _diskIdentifier, other.DiskIdentifier )
                   && Objects.AreEqual ( _volumeName, other.VolumeName )
                   && Objects.AreEqual ( _volumeMountPoint, other.VolumeMountPoint )
                   && Objects.AreEqual ( _snapshotMountPoint, other.SnapshotMountPoint )
                   && Objects.AreEqual ( _uncVolume, other._uncVolume );
        }

        /// <summary>
        /// Uses only DiskIdentifier, which Equals also compares, so equal instances hash alike.
        /// </summary>
        public override int GetHashCode() {
            return DiskIdentifier.GetHashCode();
        }

        private string _diskIdentifier;
        private string _volumeName;
        private string _volumeMountPoint;
        private string _snapshotMountPoint;
        private UNCVolume _uncVolume;

        private static readonly ILog log = LogManager.GetLogger ( MethodBase.GetCurrentMethod().DeclaringType );
    }

}
