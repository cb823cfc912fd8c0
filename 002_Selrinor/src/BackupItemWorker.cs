/*
 * Runs a worker loop that pulls backup items from a runner's queue and processes each one, either
 * only sizing them or also uploading them, as fixed by a flag given at construction. On each pass
 * the worker checks its own stop flag, which is guarded by a lock on the instance, and the
 * runner's stop and pause state. The worker also passes itself into each item's Process as the
 * transfer callback, so upload byte counts and abort checks come back through it. It adds all
 * counts to one status object and reports that to the runner after each item and each uploaded
 * chunk. Both buffers are created once, reused across items and released in Dispose.
 */
using log4net;
using System;
using System.IO;
using System.Reflection;
using System.Threading;

namespace Selrinor
{
    public class BackupItemWorker : IDisposable, DataTransferDelegate
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Passed as the wait argument to the runner's pop calls, so an empty queue returns null
        /// and the loop goes round to recheck the stop and pause flags.
        /// </summary>
        private static int WAIT_MILLISECONDS = 1000;

        private int _workerId;
        /// <summary>
        /// Every use casts Target to BackupRunner without a null check, so the runner has to
        /// outlive the worker.
        /// </summary>
        private WeakReference _backupRunnerRef;
        private HTTPThrottle _httpThrottle;
        private bool _calculateOnly;
        private ItemWorkerStatus _status;
        private bool _stopRequested;
        /// <summary>
        /// Zero disables the periodic sleep; it is only set when the plan's CpuUsage is below 100.
        /// </summary>
        private long _iterationsBetweenSleeps;
        private MemoryStream _workBuffer;
        private BufferSet _bufferSet;

        public BackupItemWorker(int theId, BackupRunner theBackupRunner, bool theCalculateOnly)
        {
            _workerId = theId;
            _backupRunnerRef = new WeakReference(theBackupRunner);
            _calculateOnly = theCalculateOnly;
            _status = new ItemWorkerStatus();
            _iterationsBetweenSleeps = 0;
            long cpuUsage = (_backupRunnerRef.Target as BackupRunner).OriginalBackupPlan.CpuUsage;
            if (cpuUsage < 100)
            {
                double factor = (_backupRunnerRef.Target as BackupRunner).CpuUsageFactor;
                // Truncates toward zero: CpuUsage 50 with factor 2.0 gives 100, but 50 with factor
                // 0.01 gives 0, which turns throttling off.
                _iterationsBetweenSleeps = (long)(cpuUsage * factor);
                log.Debug("iterations between sleeps: " + _iterationsBetweenSleeps.ToString());
            }

            // These objects are held open over multiple items to save reallocation.
            _bufferSet = new BufferSet();
            _workBuffer = new MemoryStream(Streams.STANDARD_LOH_BUFFER_SIZE);
        }

        public void SetHTTPThrottle(HTTPThrottle theHTTPThrottle)
        {
            _httpThrottle = theHTTPThrottle;
        }

        public void Run()
        {
            ClearStopRequestedFlag();
            log.Debug((_calculateOnly ? "calculate" : "backup") + " worker ID " + _workerId.ToString() + " started");
            // Counts every pass, including paused passes and pops that return nothing, so with a
            // value of 100 the worker sleeps before passes 100, 200 and so on, never before the
            // first.
            long loopIterations = 0;
            for (; ; )
            {
                // Periodically sleep to yield CPU time:
                if (loopIterations > 0 && _iterationsBetweenSleeps != 0 && (loopIterations % _iterationsBetweenSleeps) == 0)
                {
                    // Calculate workers yield for 20 ms and upload workers for 100 ms.
                    if (_calculateOnly)
                    {
                        Thread.Sleep(20);
                    }
                    else
                    {
                        Thread.Sleep(100);
                    }
                }

                // Check to see if we should stop.
                var stopRequested = false;
                // Read under the same lock that StopASAP and ClearStopRequestedFlag use to write
                // it.
                lock (this)
                {
                    stopRequested = _stopRequested;
                }
                if (stopRequested)
                {
                    log.Debug((_calculateOnly ? "calculate" : "backup") + " worker ID " + _workerId.ToString() + ": stop requested");
                    break;
                }
                // The lambda runs on the main dispatch queue and sets the captured local, and
                // ProcessSync is expected to have run it by the time it returns.
                DispatchQueue.GetMainQueue().ProcessSync(() => { stopRequested = (_backupRunnerRef.Target as BackupRunner).StopRequested(); });
                if (stopRequested)
                {
                    log.Debug((_calculateOnly ? "calculate" : "backup") + " worker ID " + _workerId.ToString() + ": plan runner stop requested");
                    break;
                }

                // While paused, the else branch sleeps one second per pass and takes no items.
                if ((_backupRunnerRef.Target as BackupRunner).IsPaused() == false)
                {
                    // Get the next backup item.
                    BackupItem backupItem = null;
                    if (_calculateOnly)
                    {
                        // Calculate and backup workers draw from separate queues on the runner.
                        backupItem = (_backupRunnerRef.Target as BackupRunner).PopCalculateBackupItem(WAIT_MILLISECONDS);
                    }
                    else
                    {
                        backupItem = (_backupRunnerRef.Target as BackupRunner).PopBackupBackupItem(WAIT_MILLISECONDS);
                    }
                    if (backupItem != null)
                    {
                        // Check for sentinel.
                        if (backupItem is SentinelBackupItem)
                        {
                            // This indicates that we've processed all items.
                            log.Debug((_calculateOnly ? "calculate" : "backup") + " worker ID " + _workerId.ToString() + " got sentinel item");
                            // The sentinel ends only this worker's loop, and no status update is
                            // sent for it.
                            break;
                        }

                        // Process item.
                        bool uploadedFile;
                        // Passing this lets the item report uploaded bytes and ask whether to
                        // continue through the DataTransferDelegate methods below.
                        backupItem.Process(_bufferSet, _workBuffer, this, _calculateOnly, out uploadedFile);
                        if (uploadedFile)
                        {
                            _status.CountOfFilesUploaded++;
                        }

                        // Update status.
                        if (backupItem.BackupItemIsFile())
                        {
                            // Scanned bytes count the whole file size for every file item, whether
                            // or not it was uploaded.
                            _status.CountOfBytesScanned += (long)backupItem.BackupItemFileSize();
                            _status.CountOfFilesScanned++;
                        }
                        (_backupRunnerRef.Target as BackupRunner).BackupItemWorkerDidUpdateStatus(_workerId, _status, _calculateOnly);
                    }
                }
                else
                {
                    Thread.Sleep(1000);
                }
                loopIterations++;
            }
            log.Debug("BackupItemWorker exiting");
        }

        /// <summary>
        /// Run calls this first, so a StopASAP made before Run starts is discarded.
        /// </summary>
        public void ClearStopRequestedFlag()
        {
            lock (this)
            {
                _stopRequested = false;
            }
        }

        public void StopASAP()
        {
            lock (this)
            {
                _stopRequested = true;
            }
        }

        public ItemWorkerStatus Status
        {
            get
            {
                return _status;
            }
        }

        //
        // DataTransferDelegate:
        //
        public HTTPThrottle DataTransferDelegateHTTPThrottle()
        {
            return _httpThrottle;
        }

        /// <summary>
        /// Only the runner's stop flag is consulted here; the worker's own StopASAP flag is only
        /// read in Run.
        /// </summary>
        public bool DataTransferShouldContinue(ref FError error)
        {
            if ((_backupRunnerRef.Target as BackupRunner).StopRequested())
            {
                log.Debug("abort requested; stopping work");
                error = new FError(GetErrorDomain(), FErrorCode.AbortRequested, "abort requested");
                return false;
            }
            return true;
        }

        public bool DataTransferDidUploadBytes(long theCount, ref FError error)
        {
            // Counts add up across all items this worker handles, and the status is reported
            // before the abort check, so the last chunk is counted even when the transfer stops.
            _status.CountOfBytesUploaded += theCount;
            (_backupRunnerRef.Target as BackupRunner).BackupItemWorkerDidUpdateStatus(_workerId, _status, _calculateOnly);

            if ((_backupRunnerRef.Target as BackupRunner).StopRequested())
            {
                log.Debug("abort requested; stopping work");
                error = new FError(GetErrorDomain(), FErrorCode.AbortRequested, "abort requested");
                // Returning false with an AbortRequested error tells the transfer to stop.
                return false;
            }
            return true;
        }

        public void DataTransferDidRestart()
        {
            // Clears the worker's whole uploaded-byte total, including bytes counted for earlier
            // items.
            _status.CountOfBytesUploaded = 0;
        }

        private string GetErrorDomain()
        {
            return "BackupItemWorkerErrorDomain";
        }

        public void DataTransferDidCompleteWithError(FError theError)
        {
        }

        //
        // IDisposable
        //
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// With disposing false nothing is released, and after disposal both buffer fields are
        /// null.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _workBuffer.Dispose();
                _workBuffer = null;
                _bufferSet.Dispose();
                _bufferSet = null;
            }
        }
    }
}
