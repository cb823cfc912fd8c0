/*
 * Periodically checks the server's active backup plans and asks the server to notify listeners
 * about any plan that has gone longer than its own alert threshold without a backup. The
 * constructor arms a timer for a first check 30 seconds later. When it fires, CheckForNoBackups
 * stops and discards that timer, runs the check on a background thread, and only then arms a new
 * timer for one day later, so one check finishes before the next is scheduled. Listener
 * notifications are run synchronously on the main dispatch queue.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Timers;
using log4net;

namespace Selrinor {
    public class NoBackupsAlerter {
        public NoBackupsAlerter(ArqServer theArqServer) {
            this._arqServer = theArqServer;
            this.CheckForNoBackupsAfterSeconds(FIRST_CHECK_DELAY_SECONDS);
        }
        public string GetErrorDomain() {
            return "NoBackupsAlerterErrorDomain";
        }
        
        private void CheckForNoBackupsAfterSeconds(int theSeconds) {
            log.Debug("will check for no backups in " + theSeconds + " seconds");
            // The interval is in milliseconds, so 30 seconds becomes 30000; the timer repeats by
            // default, so CheckForNoBackups stops it on its first tick.
            _timer = new Timer(theSeconds*1000);
            _timer.Elapsed += (a,b) => {
                CheckForNoBackups();
            };
            _timer.Start();
        }
        
        private void CheckForNoBackups() {
            // Stopping and clearing the timer makes each timer fire at most once; the worker
            // thread then creates a new one.
            if (_timer != null) {
                _timer.Stop();
                _timer.Dispose();
                _timer = null;
            }

            System.Threading.Thread thread = new System.Threading.Thread(()=>{
                System.Threading.Thread.CurrentThread.Name = "NoBackupsAlerter";

                FError error = null;
                if (!DoCheckForNoBackups(ref error)) {
                    log.Error("error checking for no backups: " + error.Description);
                }

                // Schedule the *next* check (after having done the *last* check).
                CheckForNoBackupsAfterSeconds(NEXT_CHECK_SECONDS);
            });
            // A background thread does not keep the process alive while a check is running.
            thread.IsBackground = true;
            thread.Start();
        }
        
        private bool DoCheckForNoBackups(ref FError error) {
            try {
                List<FError> errs;
                // A null result means the plans could not be loaded, and the method reports
                // failure.
                List<BackupPlan> theBackupPlans = this._arqServer.ActiveBackupPlans(out errs, ref error);
                if (theBackupPlans == null) {
                    return false;
                }
                
                foreach (BackupPlan bp in theBackupPlans) {
                    // Plans with no alert threshold set are skipped.
                    if (bp.NoBackupsAlertDays != null) {
                        DateTime lastBackedUpUtc;
                        if (bp.LastBackedUpUtc != null) {
                            lastBackedUpUtc = bp.LastBackedUpUtc.Value;
                            log.Debug("backup plan " + bp.PlanUUID + " LastBackedUpUtc: " + lastBackedUpUtc);
                        }
                        else {
                            // If LastBackedUpUtc is missing, fall back to CreationDateUtc (so the user is
                            // not immediately notified of never having backed up after the plan is created).
                            lastBackedUpUtc = bp.CreationDateUtc;
                            log.Debug("backup plan " + bp.PlanUUID + " has no LastBackedUpUtc; falling back to CreationDateUtc " + lastBackedUpUtc);
                        }
                        
                        DateTime now = DateTime.UtcNow;
                        // Gives fractional days; 129600 seconds gives 1.5.
                        double daysSinceLastBackup = (Dates.TimeIntervalSince1970(now) - Dates.TimeIntervalSince1970(lastBackedUpUtc)) / 86400d;
                        log.Debug("days since last backup: " + daysSinceLastBackup + "; no-backups-alert-days: " + bp.NoBackupsAlertDays.Value);
                        
                        // The test is strictly greater than the threshold. With a threshold of 1
                        // and 1.5 days elapsed, listeners are notified and receive (uint)1.5,
                        // which is 1.
                        if (daysSinceLastBackup > bp.NoBackupsAlertDays.Value) {
                            // The worker thread blocks until the notification has run on the main
                            // queue.
                            DispatchQueue.GetMainQueue().ProcessSync(()=>{
                                log.Debug($"calling NotifyListenersNoBackups for backup plan {bp.PlanUUID}");
                                this._arqServer.NotifyListenersNoBackups(bp, (uint)daysSinceLastBackup);
                            });
                        }
                        else {
                            log.Debug($"NOT calling NotifyListenersNoBackups for backup plan {bp.PlanUUID}");
                        }
                    }
                }
                
                return true;
            }
            catch (Exception e) {
                log.Debug(e.ToString());
                // Any exception ends the whole pass, so plans after the failing one are not
                // checked during this run.
                error = new FError(this.GetErrorDomain(), -1, "error checking for no backups: " + e.Message);
                return false;
            }
        }
        
        private Timer _timer;
        private ArqServer _arqServer;

        private const int FIRST_CHECK_DELAY_SECONDS = 30;
        private const int NEXT_CHECK_SECONDS = 60*60*24; // one day
        
        static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
