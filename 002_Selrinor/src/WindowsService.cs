using System;
using System.Collections.Generic;
using System.Reflection;
using System.ServiceProcess;

namespace Selrinor {
    /// <summary>
    /// The agent as a Windows service. Shared is set while the service runs and stays null when
    /// the agent runs in the console.
    /// </summary>
    public class WindowsService : ServiceBase {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static WindowsService Shared { get; private set; }

        private ArqServer _server;
        private readonly HashSet<NoIdleSleep> _noIdleSleeps = new HashSet<NoIdleSleep>();

        public WindowsService() {
            // The name WindowsServiceInstaller installs the service under and the monitor watches.
            this.ServiceName = "Arq7Agent";
            this.CanStop = true;
            this.CanShutdown = true;
            this.CanHandlePowerEvent = true;
        }

        protected override void OnStart(string[] args) {
            Shared = this;
            FError error = null;
            _server = Program.StartServer(true, ref error);
            if (_server == null) {
                Shared = null;
                // The service control manager reports the service as failed to start.
                throw new InvalidOperationException("failed to start: " + error.Description);
            }
        }

        protected override void OnStop() {
            ShutDownServer();
        }

        protected override void OnShutdown() {
            ShutDownServer();
        }

        private void ShutDownServer() {
            if (_server != null) {
                Program.StopServer(_server);
                _server = null;
            }
            Shared = null;
        }

        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus) {
            log.Info("power event: " + powerStatus);
            if (_server != null) {
                _server.PowerModeChanged();
            }
            return true;
        }

        /// <summary>
        /// While any NoIdleSleep is registered the computer is kept from idle sleep. The execution
        /// state belongs to the thread that sets it, so the service sets and clears it on the main
        /// queue's thread, which lives as long as the service.
        /// </summary>
        public void AddNoIdleSleep(NoIdleSleep theNoIdleSleep) {
            lock (_noIdleSleeps) {
                if (_noIdleSleeps.Add(theNoIdleSleep) && _noIdleSleeps.Count == 1) {
                    DispatchQueue.GetMainQueue().ProcessAsync(() => {
                        if (NoIdleSleep.NativeMethods.SetThreadExecutionState(NoIdleSleep.NativeMethods.ES_CONTINUOUS | NoIdleSleep.NativeMethods.ES_SYSTEM_REQUIRED) == 0) {
                            log.Error("failed to set thread execution state");
                        }
                    });
                }
            }
        }

        public void RemoveNoIdleSleep(NoIdleSleep theNoIdleSleep) {
            lock (_noIdleSleeps) {
                if (_noIdleSleeps.Remove(theNoIdleSleep) && _noIdleSleeps.Count == 0) {
                    DispatchQueue.GetMainQueue().ProcessAsync(() => {
                        if (NoIdleSleep.NativeMethods.SetThreadExecutionState(NoIdleSleep.NativeMethods.ES_CONTINUOUS) == 0) {
                            log.Error("failed to clear thread execution state");
                        }
                    });
                }
            }
        }

        /// <summary>
        /// The service registers no device notifications, so no drive's changes are watched: every
        /// mounted volume counts as unwatched and a backup rescans it.
        /// </summary>
        public bool ContainsWatchedDeviceForDriveLetter(string theDriveLetter) {
            return false;
        }
    }
}
