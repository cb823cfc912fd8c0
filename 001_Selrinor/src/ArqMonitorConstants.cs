using System;

namespace Selrinor {
    /// <summary>
    /// Paths of the monitor. It runs as the logged-in user, so its folder (log, start flag) is per
    /// user: the "ArqMonitor" folder of the user's local application data, which also holds the
    /// launcher's copy of the exe (Program.PerUserCopyDir, its "app" subfolder).
    /// </summary>
    public class ArqMonitorConstants {
        static readonly ArqMonitorConstants shared = new ArqMonitorConstants();

        public static ArqMonitorConstants Shared {
            get {
                return shared;
            }
        }

        public string ApplicationSupportDir {
            get;
            private set;
        }

        private ArqMonitorConstants() {
            FError error = null;
            this.ApplicationSupportDir = Strings.GetUnixPathForWindowsPath(System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "ArqMonitor"), ref error);
        }
    }
}
