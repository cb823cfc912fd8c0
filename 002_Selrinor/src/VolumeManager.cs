/*
 * Keeps a cached list of attached local volumes and answers lookups by disk identifier, mount
 * point or path against a fresh scan each time. Every lookup goes through AttachedVolumes, which
 * calls Rescan under _lock; Rescan compares the new scan with the cached list and queues add and
 * remove notifications for listeners on the main queue. The first AddListener takes a baseline
 * scan and starts a timer that rescans under the same lock. Scanning reads DriveInfo on Windows
 * and /proc/self/mounts elsewhere. Paths given as "C:\dir" are turned into the "/C/dir" form
 * before they are compared with mount points.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;

namespace Selrinor
{
    /// <summary>
    /// Knows the local volumes that are attached now and tells listeners, on the main queue, when
    /// one is added or removed. The list is read again on every lookup and, while anyone listens,
    /// every RESCAN_INTERVAL_MILLISECONDS.
    /// On Windows the volumes are the ready fixed and removable drives, with mount points "/C",
    /// "/D", ...; elsewhere they are the mounts in /proc/self/mounts that are backed by a device,
    /// plus the root file system.
    /// </summary>
    public class VolumeManager
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private const int RESCAN_INTERVAL_MILLISECONDS = 10000;
        private const string ROOT_DISK_IDENTIFIER = "ROOT";

        private static readonly VolumeManager _shared = new VolumeManager();

        public static VolumeManager Shared
        {
            get { return _shared; }
        }

        public static string GetErrorDomain()
        {
            return "VolumeManagerErrorDomain";
        }

        public void AddListener(VolumeManagerListener theListener)
        {
            // The same lock guards the listener list, the cached volume list and the timer field,
            // because the timer callback runs on a thread-pool thread.
            lock (_lock)
            {
                // Each listener is held once, so it hears each change once even if it is added
                // twice.
                if (!_listeners.Contains(theListener))
                {
                    _listeners.Add(theListener);
                }
                // The baseline scan sends no notifications. Without it, the first timer tick would
                // only set the baseline, and changes made before that tick would not be reported.
                if (_attachedVolumes == null)
                {
                    Rescan();
                }
                if (_timer == null)
                {
                    // The first tick comes one interval after the first AddListener. A later
                    // AddListener finds _timer set and starts no second timer.
                    _timer = new Timer(delegate (object state) {
                        lock (_lock)
                        {
                            Rescan();
                        }
                    }, null, RESCAN_INTERVAL_MILLISECONDS, RESCAN_INTERVAL_MILLISECONDS);
                }
            }
        }

        public void RemoveListener(VolumeManagerListener theListener)
        {
            lock (_lock)
            {
                _listeners.Remove(theListener);
            }
        }

        public List<Volume> AttachedVolumes()
        {
            lock (_lock)
            {
                Rescan();
                // The caller gets a copy, so it cannot change the cached list that the next Rescan
                // diffs against. Each call rescans, so it can also queue add or remove
                // notifications.
                return new List<Volume>(_attachedVolumes);
            }
        }

        /// <summary>
        /// Null when no attached volume has that identifier.
        /// </summary>
        public Volume VolumeForDiskIdentifier(string theDiskIdentifier)
        {
            // The match is exact and case-sensitive, on any platform. On Windows the system drive
            // matches "ROOT", not its letter.
            foreach (Volume volume in AttachedVolumes())
            {
                if (volume.DiskIdentifier.Equals(theDiskIdentifier))
                {
                    return volume;
                }
            }
            return null;
        }

        public Volume VolumeForMountPoint(string theMountPoint, ref FError error)
        {
            string mountPoint = AgentPath(theMountPoint);
            // A trailing slash is trimmed so that "/mnt/usb/" matches "/mnt/usb". The length check
            // keeps "/" from being trimmed to an empty string.
            if (mountPoint.Length > 1)
            {
                mountPoint = mountPoint.TrimEnd('/');
            }
            foreach (Volume volume in AttachedVolumes())
            {
                if (string.Equals(volume.MountPoint, mountPoint, PathComparison()))
                {
                    return volume;
                }
            }
            // error is set only when nothing matches; on success it is left as the caller passed
            // it.
            error = new FError(GetErrorDomain(), -1, "no volume is mounted at " + theMountPoint);
            return null;
        }

        /// <summary>
        /// The volume whose mount point is the longest leading part of thePath.
        /// </summary>
        public Volume VolumeForPath(string thePath, ref FError error)
        {
            Volume ret = null;
            if (thePath != null)
            {
                string path = AgentPath(thePath);
                // Every attached volume is tested, and the longest matching mount point wins.
                foreach (Volume volume in AttachedVolumes())
                {
                    // The slash keeps "/mnt/usb" from matching "/mnt/usb2/x". The root "/" already
                    // ends in '/', so every absolute path matches the root at least.
                    string slashedMountPoint = volume.MountPoint.EndsWith("/") ? volume.MountPoint : volume.MountPoint + "/";
                    if (string.Equals(path, volume.MountPoint, PathComparison()) || path.StartsWith(slashedMountPoint, PathComparison()))
                    {
                        // Example: "/mnt/usb/photos" matches "/" (length 1) and "/mnt/usb" (length
                        // 8), so the result is "/mnt/usb". On Windows "C:\dir" becomes "/C/dir"
                        // and matches "/C".
                        if (ret == null || volume.MountPoint.Length > ret.MountPoint.Length)
                        {
                            ret = volume;
                        }
                    }
                }
            }
            if (ret == null)
            {
                // A null path also ends here, so the caller gets an error and not an exception.
                error = new FError(GetErrorDomain(), -1, "volume not found for path " + thePath);
            }
            return ret;
        }

        #region internal
        private readonly object _lock = new object();
        private readonly List<VolumeManagerListener> _listeners = new List<VolumeManagerListener>();
        private List<Volume> _attachedVolumes;
        private Timer _timer;

        private VolumeManager()
        {
        }

        private static bool IsWindows()
        {
            // The platform is told by its directory separator, '\' on Windows.
            return System.IO.Path.DirectorySeparatorChar == '\\';
        }

        private static StringComparison PathComparison()
        {
            // Windows paths are compared case-insensitively, so "/c/dir" finds the volume "/C".
            return IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        }

        /// <summary>
        /// "C:\dir" becomes "/C/dir"; paths already in the agent's form are returned as they are.
        /// </summary>
        private static string AgentPath(string thePath)
        {
            // Only a drive-letter path on Windows is changed. Example: "c:\Users\x\" becomes
            // "/C/Users/x"; "C:\" becomes "/C/", which is trimmed to "/C".
            if (IsWindows() && thePath.Length >= 2 && thePath[1] == ':')
            {
                return ("/" + thePath.Substring(0, 1).ToUpperInvariant() + thePath.Substring(2).Replace('\\', '/')).TrimEnd('/');
            }
            return thePath;
        }

        /// <summary>
        /// Caller holds _lock. Listeners hear about the differences from the previous scan.
        /// </summary>
        private void Rescan()
        {
            List<Volume> current = IsWindows() ? ScanWindowsDrives() : ScanMounts();
            if (_attachedVolumes != null)
            {
                // Each queued callback gets a snapshot of the listeners, so a later AddListener or
                // RemoveListener does not change who hears this scan's changes.
                List<VolumeManagerListener> listeners = new List<VolumeManagerListener>(_listeners);
                foreach (Volume removed in _attachedVolumes)
                {
                    // Volume equality compares mount point, identifier and name together. A volume
                    // whose label changes is reported as removed and then added.
                    if (!current.Contains(removed))
                    {
                        log.Info("volume removed: " + removed.MountPoint);
                        // Callbacks are queued and run later on the main queue, not under _lock.
                        // All removals are queued before the additions.
                        DispatchQueue.GetMainQueue().ProcessAsync(() => {
                            foreach (VolumeManagerListener listener in listeners)
                            {
                                listener.VolumeManagerVolumeWasRemoved(removed);
                            }
                        });
                    }
                }
                foreach (Volume added in current)
                {
                    if (!_attachedVolumes.Contains(added))
                    {
                        log.Info("volume added: " + added.MountPoint);
                        DispatchQueue.GetMainQueue().ProcessAsync(() => {
                            foreach (VolumeManagerListener listener in listeners)
                            {
                                listener.VolumeManagerVolumeWasAdded(added);
                            }
                        });
                    }
                }
            }
            // The new scan becomes the baseline for the next diff.
            _attachedVolumes = current;
        }

        private static List<Volume> ScanWindowsDrives()
        {
            List<Volume> ret = new List<Volume>();
            string systemDrive = Environment.GetEnvironmentVariable("SystemDrive");
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                try
                {
                    // Drives that are not ready, such as an empty card reader, and network,
                    // optical or RAM drives are skipped. Any exception thrown while reading a
                    // drive skips only that drive.
                    if (!drive.IsReady || (drive.DriveType != DriveType.Fixed && drive.DriveType != DriveType.Removable))
                    {
                        continue;
                    }
                    string letter = drive.Name.Substring(0, 1).ToUpperInvariant();
                    // SystemDrive is like "C:", so for drive "C:\" the letter "C" matches and the
                    // volume gets the identifier "ROOT" instead of "C".
                    bool isSystem = systemDrive != null && systemDrive.StartsWith(letter, StringComparison.OrdinalIgnoreCase);
                    string label = drive.VolumeLabel;
                    // Example: drive "D:\" with no label becomes mount point "/D", identifier "D"
                    // and name "D:".
                    ret.Add(new Volume("/" + letter, isSystem ? ROOT_DISK_IDENTIFIER : letter, string.IsNullOrEmpty(label) ? letter + ":" : label));
                }
                catch (Exception e)
                {
                    log.Debug("skipping drive " + drive.Name + ": " + e.Message);
                }
            }
            return ret;
        }

        /// <summary>
        /// Device-backed mounts only, so /proc, /sys, tmpfs and the like are left out; a path on
        /// them still resolves to the root volume. A mount point mounted over keeps the last entry.
        /// The disk identifier is the device path after "/dev/", with '/' turned into '-'.
        /// </summary>
        private static List<Volume> ScanMounts()
        {
            Dictionary<string, Volume> volumesByMountPoint = new Dictionary<string, Volume>();
            List<string> order = new List<string>();
            string[] lines = new string[0];
            try
            {
                if (File.Exists("/proc/self/mounts"))
                {
                    // If the file is missing or cannot be read, no lines are parsed and the result
                    // holds only the root volume.
                    lines = File.ReadAllLines("/proc/self/mounts");
                }
            }
            catch (Exception e)
            {
                log.Error("error reading /proc/self/mounts: " + e.Message);
            }
            foreach (string line in lines)
            {
                // The fields are device, mount point, file system type and so on; only the first
                // two are used.
                string[] fields = line.Split(' ');
                if (fields.Length < 3 || !fields[0].StartsWith("/dev/"))
                {
                    continue;
                }
                // Mount points are unescaped before use, so a directory with a space matches the
                // paths callers pass.
                string mountPoint = UnescapeMountField(fields[1]);
                if (mountPoint.Equals("/"))
                {
                    // The root file system is added once, below, with the fixed identifier "ROOT",
                    // whatever device backs it.
                    continue;
                }
                // Example: "/dev/sdb1" gives "sdb1" and "/dev/mapper/vg-data" gives
                // "mapper-vg-data".
                string diskIdentifier = fields[0].Substring("/dev/".Length).Replace('/', '-');
                // The order list keeps the position where a mount point was first seen, while the
                // dictionary takes the last entry for it.
                if (!order.Contains(mountPoint))
                {
                    order.Add(mountPoint);
                }
                // The name is the last path part: "/media/usb stick" gives "usb stick".
                volumesByMountPoint[mountPoint] = new Volume(mountPoint, diskIdentifier, mountPoint.Substring(mountPoint.LastIndexOf('/') + 1));
            }
            List<Volume> ret = new List<Volume>();
            // Root comes first, then the mounts in file order.
            ret.Add(new Volume("/", ROOT_DISK_IDENTIFIER, "/"));
            foreach (string mountPoint in order)
            {
                ret.Add(volumesByMountPoint[mountPoint]);
            }
            return ret;
        }

        /// <summary>
        /// /proc/self/mounts writes space, tab, newline and backslash as octal escapes ("\040").
        /// </summary>
        private static string UnescapeMountField(string theField)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < theField.Length; i++)
            {
                // Example: "/mnt/my\040disk" gives "/mnt/my disk", since octal 040 is 32, a space.
                // A backslash not followed by three octal digits is copied as it is.
                if (theField[i] == '\\' && IsOctal(theField, i + 1))
                {
                    sb.Append((char)Convert.ToInt32(theField.Substring(i + 1, 3), 8));
                    // Together with the loop's i++, this skips the backslash and its three digits.
                    i += 3;
                }
                else
                {
                    sb.Append(theField[i]);
                }
            }
            return sb.ToString();
        }

        private static bool IsOctal(string s, int start)
        {
            // This bounds check keeps Substring(i + 1, 3) within the string when a backslash is
            // near the end.
            if (start + 3 > s.Length)
            {
                return false;
            }
            for (int i = start; i < start + 3; i++)
            {
                if (s[i] < '0' || s[i] > '7')
                {
                    return false;
                }
            }
            return true;
        }
        #endregion
    }
}
