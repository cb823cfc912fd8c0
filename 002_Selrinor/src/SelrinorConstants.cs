using System;

namespace Selrinor {
    /// <summary>
    /// Paths of the clients (talvinex, the monitor's agent socket). The folder is per user, since
    /// the clients run as the logged-in user and must write their log and config there; the
    /// agent's own folder is FenneDorConstants.ApplicationSupportDir.
    /// </summary>
    public class SelrinorConstants {
        static readonly SelrinorConstants shared = new SelrinorConstants();

        public static SelrinorConstants Shared {
            get {
                return shared;
            }
        }

        public string ApplicationSupportDir {
            get;
            private set;
        }

        private SelrinorConstants() {
            FError error = null;
            this.ApplicationSupportDir = Strings.GetUnixPathForWindowsPath(System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Selrinor"), ref error);
        }
    }
}
