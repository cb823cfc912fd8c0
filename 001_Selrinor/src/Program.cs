/*
 * Starts the tray monitor through two processes. Run from its install location, it copies itself
 * and its libraries into a per-user folder under local application data, stops that user's running
 * copy, starts the copy with the install path as its argument and exits. The copy checks that it
 * runs from that folder. It then starts a non-background thread that compares file times with the
 * installed exe every 60 s, or sooner when a file watcher sees a change. A newer installed exe
 * replaces the running copy, which relaunches; if the installed exe stays missing past 10 s, the
 * monitor ends. Any other process name just runs the monitor.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Selrinor.Properties;
using log4net;

namespace Selrinor {
	internal static class Program {
		/// <summary>
		/// Set by the file watcher to wake the update loop before its 60-second wait ends; it
		/// resets itself on each wake, so a burst of events between checks causes one extra check.
		/// </summary>
		private static readonly AutoResetEvent _checkForUpdateEvent = new AutoResetEvent(false);
		private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// When the installed exe was first found missing; reset to null once it is found again.
		/// </summary>
		private static DateTime? _noticedUninstalledTimeUtc = null;
		/// <summary>
		/// Held so the update thread can end the monitor through ExitArqMonitor.
		/// </summary>
		private static MonitorController _monitorController;
		/// <summary>
		/// Kept in a static field so the watcher stays reachable for the life of the process.
		/// </summary>
		private static FileSystemWatcher _updateWatcher;

		/// <summary>
		/// The main entry point for the application.
        /// </summary>
		[STAThread]
		static void Main(string[] args) {
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);

			FError error = null;
			// A failed log setup is only printed; startup goes on.
			if (!HSLog.Init(ArqMonitorConstants.Shared.ApplicationSupportDir, ref error)) {
				Console.WriteLine(error.Description);
			}
			// Starts at DEBUG; the agent can change the level later through
			// AgentSocketLogLevelDidChange.
			HSLog.SetLogLevel(HSLogLevel.DEBUG, ref error);
			
			// Move to an unprivileged place and exit, or continue running and to keep updated.
			try {
				string processName = Process.GetCurrentProcess().ProcessName;
				Console.WriteLine("process name: " + processName);
				
				string winMyExePath = Assembly.GetExecutingAssembly().Location;
				
				// The default, for the install-location case: the master exe is this very file.
				MasterExePath = winMyExePath;

				// The process name is the exe file name without its extension, so this picks the
				// role.
				if(processName.Equals("ArqMonitor")) {
					// 1. Copy self to _ArqMonitor.exe, start _ArqMonitor.exe and immediately exit.
					Console.WriteLine("copying self to _ArqMonitor.exe");
					// On success this never returns, since it exits the process; on failure it
					// logs and falls through to run the monitor in this process.
					CopySelfTo_ArqMonitorExeAndLaunch();
				}
				else if(processName.Equals("_ArqMonitor")) {
					MasterExePath = GetMasterExePath(args, winMyExePath);

					// A copy found anywhere else hands over to the master, which then launches the
					// per-user copy.
					if(! IsInPerUserCopyDir(winMyExePath)) {
						// If the executing assembly isn't in the per-user copy directory, launch the master exe and exit.
						log.Info(winMyExePath + " isn't in " + PerUserCopyDir() + "; launching " + MasterExePath);
						Process.Start(MasterExePath);
						System.Environment.Exit(0);
					}

					// 2. Check for updates every minute.
					WatchForUpdateAndRelaunch();
				}

				// Blocks this thread until ExitThread ends the message loop; the update thread
				// runs alongside it.
				_monitorController = new MonitorController();
				Application.Run(_monitorController);
			}
			catch (Exception ex) {
				// Any startup exception is shown in a message box, and Main returns.
				MessageBox.Show(ex.Message, "Error");
			}
		}

		/// <summary>
		/// Path of the installed exe that updates are taken from; Main sets it before the update
		/// thread starts.
		/// </summary>
		public static string MasterExePath { get; private set; }

		/// <summary>
		/// The per-user copy's folder, two levels below the user's local application data folder.
		/// </summary>
		private static string PerUserCopyDir() {
			return Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                "ArqMonitor",
                "app");
		}

		/// <summary>
		/// Both sides are made absolute and lose trailing backslashes before an ordinal,
		/// case-insensitive compare, so C:\X\app\ and c:\x\APP match.
		/// </summary>
		private static bool IsInPerUserCopyDir(string theWinExePath) {
			return string.Equals(
				Path.GetFullPath(Path.GetDirectoryName(theWinExePath)).TrimEnd('\\'),
				Path.GetFullPath(PerUserCopyDir()).TrimEnd('\\'),
				StringComparison.OrdinalIgnoreCase);
		}
		
		// If the first arg is ArqMonitor.exe, return that; otherwise calculate it from winMyExePath.
		private static string GetMasterExePath(string[] args, string theWinMyExePath) {
			// The argument is used only if it has the expected file name and exists. Otherwise the
			// path is derived: for C:\A\B\app\copy.exe the two GetDirectoryName calls give C:\A\B,
			// and a fixed subfolder and file name are appended.
			if(args.Length >= 1 && Path.GetFileName(args[0]).Equals("ArqMonitor.exe", StringComparison.OrdinalIgnoreCase) && File.Exists(args[0])) {
				return args[0];
			}
			
			return Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(theWinMyExePath)),
			                    "ArqMonitorExe",
			                    "ArqMonitor.exe");
		}
		
		
		/// <summary>
		/// Runs in the master process and ends it with Environment.Exit when everything succeeds.
		/// </summary>
		private static void CopySelfTo_ArqMonitorExeAndLaunch() {
			try {						
				// Always use the ArqMonitor.exe path passed in
				string arqMonitorExePath = MasterExePath;
				log.Info("winExePath:" + arqMonitorExePath);
				Console.WriteLine("winExePath:" + arqMonitorExePath);
				
				string winExeDirPath = Path.GetDirectoryName(arqMonitorExePath);
				
				string winMyAppDirPath = PerUserCopyDir();
				string winMyExePath = Path.Combine(winMyAppDirPath, "_ArqMonitor.exe");
				
				Directory.CreateDirectory(winMyAppDirPath);
				// The files are copied only when the per-user exe is missing; an existing copy is
				// replaced later by the copy's own update check.
				if (! File.Exists(winMyExePath)) {
					// rm
					string[] fnames = new string[] { "AlphaFS.dll", "log4net.dll", "LZ4.dll", 
						"Newtonsoft.Json.dll", "Pri.LongPath.dll", "websocket-sharp.dll" };
					foreach(string fname in fnames) {
						string srcPath = Path.Combine(winExeDirPath, fname);
						string dstPath = Path.Combine(winMyAppDirPath, fname);
						// File.Copy without overwrite throws on an existing destination, so each
						// library is deleted first.
						if(File.Exists(dstPath)) {
							log.Info("deleting " + dstPath);
							Console.WriteLine("deleting " + dstPath);
							File.Delete(dstPath);
						}
						
						log.Info("copying " + srcPath + " to " + dstPath);
						Console.WriteLine("copying " + srcPath + " to " + dstPath);
						File.Copy(srcPath, dstPath);
					}

					log.Info("copying " + arqMonitorExePath + " to " + winMyExePath);
					Console.WriteLine("copying " + arqMonitorExePath + " to " + winMyExePath);
					File.Copy(arqMonitorExePath, winMyExePath);
				}
				
				string user = Environment.UserName;
				
				// Only the current user's copies are touched, and the loop stops after the first
				// match whether or not the close request succeeded.
				foreach(var p in Process.GetProcessesByName("_ArqMonitor")) {
					string puser = Processes.GetProcessUser(p);
					if(puser != null && puser.Equals(user)) {
						log.Info("closing _ArqMonitor process " + p.Id);
						Console.WriteLine("closing _ArqMonitor process " + p.Id);
						try {
							p.CloseMainWindow();
							break;
						}
						catch(Win32Exception e) {
							Console.WriteLine("failed to close _ArqMonitor process " + p.Id + ": " + e.Message);
							break;
						}
					}
				}
                // Half a second for a closed copy to exit before any remaining one is killed.
                Thread.Sleep(500);
				// Again, only the first same-user copy still running is killed.
				foreach(var p in Process.GetProcessesByName("_ArqMonitor")) {
					string puser = Processes.GetProcessUser(p);
					if(puser != null && puser.Equals(user)) {
						log.Info("killing _ArqMonitor process " + p.Id);
						Console.WriteLine("killing _ArqMonitor process " + p.Id);
						try {
							p.Kill();
							break;
						}
						catch(Win32Exception e) {
							Console.WriteLine("failed to kill _ArqMonitor process " + p.Id + ": " + e.Message);
							break;
						}
					}
				}
				
				// launch
				log.Info("launching " + winMyExePath);
				Console.WriteLine("launching " + winMyExePath);

				// The master path is quoted so spaces survive, and the copy reads it back as
				// args[0].
				Process.Start(winMyExePath, "\"" + MasterExePath + "\"");
				System.Environment.Exit(0);
			}
			catch(Exception e) {
				// Failures are logged and swallowed; Main then runs the monitor itself.
				log.Debug(e.ToString());

				log.Error("failed to copy self to _ArqMonitor.exe: " + e.Message);
				Console.WriteLine("failed to copy self to _ArqMonitor.exe: " + e.ToString());
			}
		}		

		private static void WatchForUpdateAndRelaunch() {
			try {
				// A missing directory or a watcher failure is only printed; the polling thread
				// below starts either way.
				string updateDir = Path.GetDirectoryName(MasterExePath);
				if (updateDir != null && Directory.Exists(updateDir)) {
					_updateWatcher = new FileSystemWatcher(updateDir, "ArqMonitor.exe");
					// Creation, deletion, renaming, size changes and write-time changes of the
					// installed exe all wake the loop.
					_updateWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite;
					FileSystemEventHandler h = (s, e) => {
						_checkForUpdateEvent.Set();
					};
					_updateWatcher.Changed += h;
					_updateWatcher.Created += h;
					_updateWatcher.Deleted += h;
					_updateWatcher.Renamed += (s, e) => {
						_checkForUpdateEvent.Set();
					};
					_updateWatcher.Error += (s, e) => {
						Console.WriteLine("update watcher error: " + e.GetException().Message);
					};
					_updateWatcher.EnableRaisingEvents = true;
				} else {
					Console.WriteLine("not watching for updates; directory does not exist: " + updateDir);
				}
			} catch (Exception e) {
				Console.WriteLine("failed to start update watcher: " + e.Message);
			}

            // Not a background thread, so it keeps the process alive after the message loop ends;
            // Environment.Exit in ExitArqMonitor ends it. The first check runs at once.
            new Thread(() => {
                while(true) {
                    UpdateExeIfNecessary();
                    _checkForUpdateEvent.WaitOne(TimeSpan.FromSeconds(60));
                }
            }).Start();
		}

		/// <summary>
		/// Runs on the update thread; any failure is printed, and the next wake tries again.
		/// </summary>
		private static void UpdateExeIfNecessary() {
			Console.WriteLine("entered UpdateExeIfNecessary");
			try {
				FError error = null;
				string myExePath = Assembly.GetExecutingAssembly().Location;
				Console.WriteLine("my exe: " + myExePath);

				string myAppDir = Strings.GetStringByDeletingLastPathComponent(Strings.GetUnixPathForWindowsPath(myExePath, ref error));
				// The user name keeps each user's parked old exe separate.
				string tmpExeFilename = "_ArqMonitor.tmp." + System.Environment.UserName;

				// make sure no instances of tmp exe are running
				try {
					// GetProcessesByName takes a name without .exe, and this name has none; ending
					// such processes lets the delete below remove the file.
					foreach (Process p in Process.GetProcessesByName(tmpExeFilename)) {
						p.Kill();
					}
				} catch (Exception e) {
					Console.WriteLine("exception terminating " + tmpExeFilename + ": " + e.Message);
				}

				// Removes the exe parked by the previous update; a failure just leaves it for a
				// later round.
				string tmpExePath = Strings.GetWindowsPath(Strings.GetStringByAppendingPathComponent(myAppDir, tmpExeFilename) + ".exe", ref error);
				try {
					if (File.Exists(tmpExePath)) {
						Console.WriteLine("deleting existing tmp exe " + tmpExePath);
						File.Delete(tmpExePath);
					}
				} catch (Exception e) {
					Console.WriteLine("exception deleting " + tmpExePath + ": " + e.Message);
				}

				string arqMonitorExePath = MasterExePath;
				Console.WriteLine("arqMonitorExePath: " + arqMonitorExePath);
				if (File.Exists(arqMonitorExePath)) {
					// Seeing the installed exe again clears the missing-since time.
					_noticedUninstalledTimeUtc = null;
					FileInfo myInfo = new FileInfo(myExePath);
					FileInfo arqMonitorInfo = new FileInfo(arqMonitorExePath);
					// The newer installed file wins: installed written 10:05 and copy 10:00 means
					// update; equal or older means nothing happens.
					if (myInfo.LastWriteTimeUtc < arqMonitorInfo.LastWriteTimeUtc) {
						Console.WriteLine(arqMonitorExePath + " has been updated");
						
						Console.WriteLine("moving " + myExePath + " to " + tmpExePath);
						// The running exe is moved aside rather than overwritten; the new file
						// then takes its name and is launched before this process exits.
						File.Move(myExePath, tmpExePath);
						
						Console.WriteLine("copying " + arqMonitorExePath + " to " + myExePath);
						File.Copy(arqMonitorExePath, myExePath);
						Console.WriteLine("launching new " + myExePath);
						Process.Start(myExePath, "\"" + MasterExePath + "\"");
						Console.WriteLine(myExePath + " exiting");
						_monitorController.ExitArqMonitor();
					} else {
						Console.WriteLine(arqMonitorExePath + " has not been updated");
					}
				} else {
					Console.WriteLine(arqMonitorExePath + " does not exist");
					DateTime now = DateTime.UtcNow;
					if (!_noticedUninstalledTimeUtc.HasValue) {
						_noticedUninstalledTimeUtc = now;
					}
					// The first miss only records the time; exiting needs a later check more than
					// 10 s on, so a file missing only briefly between checks doesn't end the
					// monitor.
					if (now > _noticedUninstalledTimeUtc.Value.AddSeconds(10)) {
						Console.WriteLine(arqMonitorExePath + " does not exist; exiting");
						_monitorController.ExitArqMonitor();
					}
				}
				Console.WriteLine("leaving UpdateExeIfNecessary");
			} catch (Exception e) {
				Console.WriteLine("failed to update self: " + e.Message);
				Console.WriteLine(e.ToString());
			}
		}
	}
}
