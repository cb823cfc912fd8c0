/*
 * Holds one shared set of settings: two service URLs, two local port numbers and several directory
 * paths. The private constructor fills every property once, and the setters are private, so the
 * values stay fixed after that. Both base directories are built from the common application data
 * folder and passed through Strings.GetUnixPathForWindowsPath. The log folders are then derived
 * from ApplicationSupportDir.
 */
using System;
namespace Selrinor
{
	public class FenneDorConstants
	{
		/// <summary>
		/// Created by the static initializer; with the constructor private, this is the only
		/// instance the class can make.
		/// </summary>
		static readonly FenneDorConstants shared = new FenneDorConstants ();

		public static FenneDorConstants Shared {
			get {
				return shared;
			}
		}

		public string AgentLogsDir {
			get;
			private set;
		}

		public string ApplicationSupportDir {
			get;
			private set;
		}

		public string ArqServiceURLString {
			get;
			private set;
		}

		public string SelrinorProServiceURLString {
			get;
			private set;
		}

		public long AgentRequestPort {
			get;
			private set;
		}

        public int WebSocketPort {
            get;
            private set;
        }

		public string BackupLogsDir {
			get;
			private set;
		}

		public string RestoreLogsDir {
			get;
			private set;
		}

		public string ImportLogsDir {
			get;
			private set;
		}

		public string DeleteLogsDir {
			get;
			private set;
		}

		public string DownloadLogsDir {
			get;
			private set;
		}

		public string Arq5LibraryDir {
			get;
			private set;
		}

		private FenneDorConstants ()
		{
            FError error = null;
            this.ApplicationSupportDir = Strings.GetUnixPathForWindowsPath(System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "FenneDor"), ref error);
			this.ArqServiceURLString = "https://cloud.backupservice.example";
			this.SelrinorProServiceURLString = "https://pro.backupservice.example";
			this.AgentRequestPort = 49050;
            this.WebSocketPort = 49051;
            this.Arq5LibraryDir = Strings.GetUnixPathForWindowsPath(System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "Arq"), ref error);

			// Needs ApplicationSupportDir set first; joins with a literal '/' instead of
			// Path.Combine, so a support dir "D" gives "D/log".
			this.AgentLogsDir = this.ApplicationSupportDir + "/log";
			this.BackupLogsDir = this.ApplicationSupportDir + "/backup";
			this.RestoreLogsDir = this.ApplicationSupportDir + "/restore";
			this.ImportLogsDir = this.ApplicationSupportDir + "/import";
			this.DeleteLogsDir = this.ApplicationSupportDir + "/delete";
			this.DownloadLogsDir = this.ApplicationSupportDir + "/download";
		}
	}
}
