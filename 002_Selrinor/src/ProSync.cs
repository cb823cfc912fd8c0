/*
 * Runs a background loop that works only while the current licence has a Pro computer UUID. Each
 * pass gathers all storage locations, all backup plans and the updated activities from the server,
 * sends them as JSON to SelrinorProService, and then waits up to SYNC_INTERVAL_SECONDS. Start,
 * Stop and SelrinorLicenseDidChange share _lock with the loop. Stop and a licence change both
 * pulse the monitor, so the wait ends early and the loop either exits or runs a pass with the new
 * licence. Activities lose their sync-needed flag only after a successful send.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Selrinor {
    /// <summary>
    /// Keeps the management service (SelrinorProService) up to date for a licence with a Pro
    /// computer UUID: every SYNC_INTERVAL_SECONDS on its own thread it sends the storage
    /// locations, backup plans and updated activities. A failed send flags plans and locations
    /// for sync again, so the next pass sends them again.
    /// </summary>
    public class ProSync {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const int SYNC_INTERVAL_SECONDS = 60;

        /// <summary>
        /// The weak reference means this loop does not keep the server alive; once the server is
        /// collected, each pass fails with a logged error.
        /// </summary>
        private readonly WeakReference _arqServerRef;
        private readonly object _lock = new object();
        private ArqLicense _license;
        private Thread _thread;
        /// <summary>
        /// Read and written only under _lock; the loop checks it both before each pass and before
        /// each wait.
        /// </summary>
        private bool _stopRequested;

        public ProSync(ArqServer theArqServer, ArqLicense theArqLicense) {
            _arqServerRef = new WeakReference(theArqServer);
            _license = theArqLicense;
        }

        public static string GetErrorDomain() {
            return "ProSyncErrorDomain";
        }

        public bool Start(ref FError error) {
            lock (_lock) {
                // A second Start is refused while _thread is set.
                if (_thread != null) {
                    error = new FError(GetErrorDomain(), -1, "pro sync already started");
                    return false;
                }
                _stopRequested = false;
                _thread = new Thread(Run);
                _thread.Name = "ProSync";
                _thread.IsBackground = true;
                _thread.Start();
            }
            return true;
        }

        public void Stop() {
            lock (_lock) {
                _stopRequested = true;
                // Wakes the loop if it is waiting, so it stops without sitting out the rest of the
                // interval.
                Monitor.PulseAll(_lock);
            }
        }

        public void SelrinorLicenseDidChange(ArqLicense theArqLicense) {
            lock (_lock) {
                _license = theArqLicense;
                // Ends the current wait, so the loop picks up the new licence at once instead of
                // at the end of the interval.
                Monitor.PulseAll(_lock);
            }
        }

        private void Run() {
            log.Info("pro sync started");
            while (true) {
                ArqLicense license;
                lock (_lock) {
                    if (_stopRequested) {
                        break;
                    }
                    // The licence is copied under the lock so the pass runs without holding it; a
                    // change made during a pass takes effect on the next one.
                    license = _license;
                }
                FError error = null;
                // Without a licence or a Pro computer UUID the pass is skipped but the loop keeps
                // waiting, so a later licence change can start syncing.
                if (license != null && license.ProComputerUUID != null && !SyncOnce(license, ref error)) {
                    log.Error("pro sync failed: " + error);
                }
                lock (_lock) {
                    if (_stopRequested) {
                        break;
                    }
                    // Wait releases _lock while waiting; a pulse from Stop or a licence change, or
                    // the 60000 ms timeout, ends it.
                    Monitor.Wait(_lock, SYNC_INTERVAL_SECONDS * 1000);
                }
            }
            log.Info("pro sync stopped");
        }

        private bool SyncOnce(ArqLicense theLicense, ref FError error) {
            ArqServer server = _arqServerRef.Target as ArqServer;
            if (server == null) {
                error = new FError(GetErrorDomain(), -1, "agent is shutting down");
                return false;
            }
            List<StorageLocation> storageLocations;
            List<BackupPlan> backupPlans;
            List<Activity> activities;
            if (!server.ProSyncAllStorageLocationsAllBackupPlansAndUpdatedActivities(out storageLocations, out backupPlans, out activities, true, ref error)) {
                return false;
            }
            List<object> storageLocationsJSON = new List<object>();
            foreach (StorageLocation sl in storageLocations) {
                storageLocationsJSON.Add(sl.ToJSON());
            }
            List<object> backupPlansJSON = new List<object>();
            foreach (BackupPlan plan in backupPlans) {
                backupPlansJSON.Add(plan.ToJSON());
            }
            List<object> activitiesJSON = new List<object>();
            foreach (Activity activity in activities) {
                activitiesJSON.Add(activity.ToJSON());
            }
            Dictionary<string, object> syncParams = new Dictionary<string, object>();
            syncParams["computerUUID"] = theLicense.ProComputerUUID;
            syncParams["storageLocations"] = storageLocationsJSON;
            syncParams["backupPlans"] = backupPlansJSON;
            syncParams["activities"] = activitiesJSON;
            JObject response = new SelrinorProService().Sync(syncParams, ref error);
            if (response == null) {
                FError flagError = null;
                // A separate error object keeps the send's error for the caller; a failure to flag
                // is only logged.
                if (!server.SetSyncNeededOnAllBackupPlansAndStorageLocations(ref flagError)) {
                    log.Error("failed to flag plans and storage locations for the next sync: " + flagError);
                }
                return false;
            }
            // Runs only after a successful send, and its result becomes the pass's result.
            return server.ClearSyncNeededOnActivities(ref error);
        }
    }
}
