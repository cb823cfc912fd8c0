using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Reflection;

namespace Selrinor {
    /// <summary>
    /// Facts about other processes that System.Diagnostics.Process does not give.
    /// </summary>
    public static class Processes {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The name of the user who owns the process (as Environment.UserName gives it, without a
        /// domain), or null when it can't be read. On Windows it comes from WMI; elsewhere from the
        /// real uid in /proc/&lt;pid&gt;/status, looked up in /etc/passwd.
        /// </summary>
        public static string GetProcessUser(Process theProcess) {
            try {
                if (Environment.OSVersion.Platform == PlatformID.Unix) {
                    return GetUnixProcessUser(theProcess.Id);
                }
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Process WHERE ProcessId = " + theProcess.Id)) {
                    foreach (ManagementObject process in searcher.Get()) {
                        string[] owner = new string[2];
                        object result = process.InvokeMethod("GetOwner", owner);
                        if (Convert.ToInt32(result) == 0) {
                            return owner[0];
                        }
                    }
                }
            } catch (Exception e) {
                log.Debug("failed to get owner of process " + theProcess.Id + ": " + e.Message);
            }
            return null;
        }

        private static string GetUnixProcessUser(int thePid) {
            string uid = null;
            foreach (string line in File.ReadAllLines("/proc/" + thePid + "/status")) {
                if (line.StartsWith("Uid:")) {
                    // "Uid:" is followed by the real, effective, saved and filesystem uids.
                    uid = line.Substring(4).Trim().Split(new char[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries)[0];
                    break;
                }
            }
            if (uid == null) {
                return null;
            }
            foreach (string line in File.ReadAllLines("/etc/passwd")) {
                string[] fields = line.Split(':');
                if (fields.Length > 2 && fields[2].Equals(uid)) {
                    return fields[0];
                }
            }
            return null;
        }
    }
}
