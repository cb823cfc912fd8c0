/*
 * Checks for an app update 30 seconds after construction, then again 24 hours after each check
 * finishes. A System.Timers.Timer fires CheckForUpdate, which disposes that timer and starts a
 * background thread. The thread runs DoCheckForUpdate and then arms a new timer. DoCheckForUpdate
 * stops early when no update applies or the version was skipped. When auto update is off, it may
 * notify the ArqServer instead of installing. Otherwise it waits until no restore is running and
 * no process named Arq exists, then installs.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using log4net;
using Newtonsoft.Json.Linq;

namespace Selrinor {
    public class AutoUpdater {
        private const int FIRST_CHECK_DELAY_SECONDS = 30;
        private const int NEXT_CHECK_SECONDS = 60 * 60 * 24;

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private System.Timers.Timer timer;
        private ArqServer _arqServer;

        public AutoUpdater(ArqServer theArqServer) {
            _arqServer = theArqServer;
            int delaySeconds = FIRST_CHECK_DELAY_SECONDS;
            this.CheckForUpdateAfterSeconds(delaySeconds);
        }
        public string GetErrorDomain() {
            return "AutoUpdaterErrorDomain";
        }

        private void CheckForUpdateAfterSeconds(int theSeconds) {
            log.Debug("will check for app update in " + theSeconds + " seconds");
            // The interval is in milliseconds. For example, 86400 seconds becomes 86,400,000,
            // which still fits in an int. AutoReset keeps its default of true, so it is the Stop
            // and Dispose in CheckForUpdate that keep this timer from firing again.
            timer = new System.Timers.Timer(theSeconds * 1000);
            timer.Elapsed += (object sender, ElapsedEventArgs e) => {
                this.CheckForUpdate();
            };
            timer.Start();
        }

        /// <summary>
        /// Runs on a timer thread and hands the work to a new background thread named AutoUpdater,
        /// which does not keep the process alive. The next timer is armed only after
        /// DoCheckForUpdate returns, so checks never overlap, and a long wait for Arq.exe pushes
        /// the next check back by that wait.
        /// </summary>
        private void CheckForUpdate() {
            if (timer != null) {
                timer.Stop();
                timer.Dispose();
                timer = null;
            }
            Thread t = new Thread(new ThreadStart(() => {
                Thread.CurrentThread.Name = "AutoUpdater";
                this.DoCheckForUpdate();
                this.CheckForUpdateAfterSeconds(NEXT_CHECK_SECONDS);
            }));
            t.IsBackground = true;
            t.Start();
        }

        private void DoCheckForUpdate() {
            log.Debug("checking for app update");
            FError error = null;

            // A null result ends this round only. The calling thread still schedules the next
            // check.
            Arq7Update update = Arq7Update.New(ref error);
            if (update == null) {
                log.Error("error checking for update: " + error);
                return;
            }
            if (!update.UpdateAvailable) {
                log.Info("no Arq update available");
                return;
            }
            if (!update.UpdateIncludedInLicense) {
                log.Info("Arq update " + update.UpdateVersion + " not included in license");
                return;
            }
            log.Info("Arq version " + update.UpdateVersion + " available");

            // Check if this update is in the skipped-updates list.
            SkippedUpdateList skippedUpdateList = SkippedUpdateList.NewFromFile(ref error);
            // A missing or unreadable skipped-update list is logged and treated as empty, so the
            // update goes ahead.
            if (skippedUpdateList == null) {
                log.Error("error reading skipped-update list: " + error.Description);
            } else {
                if (skippedUpdateList.ContainsUpdateVersion(update.UpdateVersion)) {
                    log.Info("user chose to skip update " + update.UpdateVersion + "; not installing");
                    return;
                }
            }

            // Check autoUpdate config setting and either install or notify.
            FenneDorConfig config = FenneDorConfig.NewFromFile(ref error);
            if (config == null) {
                log.Error(error.Description);
            } else if (!config.AutoUpdate) {
                log.Info("auto update disabled; not installing");

                ArqLicense license = ArqLicense.NewFromLocalFile(ref error);
                if (license == null) {
                    log.Error("error reading license: " + error.Description);
                } else if (license.ProComputerUUID != null) {
                    log.Info("Arq Pro license; not notifying arq 7 update available");
                    return;
                }

                if (update.UpdateIncludedInLicense || config.NotifyOfUpdatesAfterExpiration) {
                    log.Debug("notifying arq 7 update available");
                    _arqServer.Arq7UpdateAvailable(update.ToJSON(), false);
                } else {
                    log.Debug("not notifying arq 7 update available");
                }
                return;
            }

            // Wait for restore to finish.
            bool loggedRestoreInProgressMessage = false;
            bool waitingForArqToQuitMessageLogged = false;
            // Polls every 5 seconds. waitToInstall is reset on each pass and set again if a
            // restore is running or any process named Arq exists. Each wait message is logged at
            // most once per check.
            for (;;) {
                Boolean waitToInstall = false;

                // ProcessSync runs the restore check on the main dispatch queue, and this thread
                // reads waitToInstall after it returns.
                DispatchQueue.GetMainQueue().ProcessSync(() => {
                    if (_arqServer.RestoreInProgress()) {
                        waitToInstall = true;
                        if (!loggedRestoreInProgressMessage) {
                            loggedRestoreInProgressMessage = true;
                            log.Info("restore job in progress; waiting to apply update");
                        }
                    }
                });

                // Don't install updates while Arq.exe is running because the user may be the one starting restores, etc.
                if (Process.GetProcessesByName("Arq").Length != 0) {
                    waitToInstall = true;

                    if (!waitingForArqToQuitMessageLogged) {
                        waitingForArqToQuitMessageLogged = true;
                        log.Info("waiting for Arq.exe to quit before applying update");
                    }
                }

                if (!waitToInstall) {
                    break;
                }
                Thread.Sleep(5000);
            }

            FError error2 = null;
            // A failed install is only logged. The next check still follows 24 hours later.
            if (!this.ApplyUpdate(update, ref error2)) {
                log.Error("failed to apply update: " + error2.Description);
            }
        }
        private bool ApplyUpdate(Arq7Update theUpdate, ref FError error) {
            return theUpdate.Install(ref error);
        }
    }
}
