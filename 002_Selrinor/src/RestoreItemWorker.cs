/*
 * Runs a worker loop that pulls restore items from a restore job and processes each one with a
 * single buffer set. After each item, it reports running byte and file totals back to the job. The
 * loop ends when StopASAP has set the stop flag, when PopRestoreItem returns null, or when a
 * sentinel item arrives. The worker also passes itself into each item's processing as the data
 * transfer delegate. In that role it reads the job's stop flag on the main queue, so in-progress
 * transfers can abort.
 */
using System;
using log4net;

namespace Selrinor
{
	public class RestoreItemWorker : DataTransferDelegate
	{
		private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		private static int WAIT_MILLISECONDS = 1000;

		int _workerId;
		WeakReference _restoreJobRef;
		RestoreItemWorkerStatus _status;
		bool _stopRequested;

		public RestoreItemWorker(int theId, RestoreJob theRestoreJob) {
			_workerId = theId;
			_restoreJobRef = new WeakReference(theRestoreJob);
			_status = new RestoreItemWorkerStatus();
		}
		public void Run() {
			using (BufferSet bufferSet = new BufferSet()) {
				while (true) {

					// Check for stop request.
					bool requested = false;
					// StopASAP sets this flag under the same lock, so the flag is read under the
					// lock that guards its write from another thread.
					lock (this) {
						requested = _stopRequested;
					}
					if (requested) {
						log.Debug("restore worker " + _workerId.ToString() + ": stop requested");
						break;
					}

					RestoreItem restoreItem = (_restoreJobRef.Target as RestoreJob).PopRestoreItem(WAIT_MILLISECONDS);
					if (restoreItem == null) {
						break;
					}
                    if (restoreItem is SentinelRestoreItem) {
						break;
                    }
					if (restoreItem != null) {
						restoreItem.Process(_restoreJobRef.Target as RestoreJob, bufferSet, this);

						// Update status.
						 _status.TotalBytesProcessed += restoreItem.BytesProcessed();
						 _status.TotalFilesProcessed += restoreItem.FilesProcessed();
						(_restoreJobRef.Target as RestoreJob).RestoreItemWorkerDidUpdateStatus(_workerId, _status);
					}
				}
			}
		}
		public void StopASAP() {
			lock (this) {
				_stopRequested = true;
			}
		}

		// DataTransferDelegate
		public HTTPThrottle DataTransferDelegateHTTPThrottle() {
			return null;
		}
		public bool DataTransferShouldContinue(ref FError error) {
			bool stopRequested = false;
			// ProcessSync blocks this worker thread until the main queue has read the job's
			// StopRequested value.
			DispatchQueue.GetMainQueue().ProcessSync(() => {
				stopRequested = (_restoreJobRef.Target as RestoreJob).StopRequested;
			});
			if (stopRequested) {
				log.Debug("abort requested; stopping work");
				// The error is handed back through the ref parameter alongside the false result.
				error = new FError(GetErrorDomain(), FErrorCode.AbortRequested, "abort requested");
				return false;
			}
			return true;
		}

		public bool DataTransferDidUploadBytes(long theCount, ref FError error) {
			return true;
		}
		public void DataTransferDidRestart() {
		}
		public void DataTransferDidCompleteWithError(FError theError) {
		}
		private string GetErrorDomain() {
			return "RestoreItemWorkerErrorDomain";
		}
	}
}
