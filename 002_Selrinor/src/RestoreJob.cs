/*
 * Restores the selected paths of one snapshot or backup record from a storage location to a local
 * folder or a UNC share. Start runs the job on a private dispatch queue with its own background
 * thread: it logs the settings, then starts a loop that reports progress to the manager every 3
 * seconds. It then calls Run, deletes the AWS notification resources and Glacier job output, and
 * finally saves the activity log. Run loads the backup config and keys and resolves the
 * destination, then performs one or more passes; a Glacier request pass may come before a restore
 * pass. Each pass pushes one root item per selected path onto a shared LIFO stack counted by a
 * semaphore, and a fixed set of workers drains it. Workers call back through the IRestoreJob
 * methods to read blobs, report errors and request Glacier data, while _stopRequested, read by
 * OpShouldContinue, halts them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Globalization;
using System.IO;

namespace Selrinor
{
	/// <summary>
	/// Serves as the IRestoreJob that workers call back into, and as the OpDelegate whose
	/// OpShouldContinue lets storage operations stop when a stop is requested.
	/// </summary>
	public class RestoreJob : IDisposable, IRestoreJob, OpDelegate
	{
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		
		/// <summary>
		/// Passed as the days argument when asking S3 to make an archived object downloadable.
		/// </summary>
		static readonly uint GLACIER_RESTORE_DAYS = 10;
		/// <summary>
		/// Sets both how many workers are built and how many sentinels TreeWasProcessed pushes;
		/// each worker needs its own sentinel.
		/// </summary>
		static readonly int DEFAULT_THREAD_COUNT = 5;
		
		/// <summary>
		/// Stores the inputs and builds all shared state, including workers with ids 0 to 4 that
		/// all point back at this job. It then starts a background thread that drains _runQueue, so
		/// Start only enqueues work and returns.
		/// </summary>
		public RestoreJob(Activity theActivity, ActivityLogger theActivityLogger, StorageLocation theStorageLocation, Snapshot theSnapshot, BackupRecord theBackupRecord, Decryptor theDecryptor, string theEncryptionPassword, string theSelectedDiskIdentifier, List<string> theSelectedRelativePaths, Dictionary<string, object> theDestinationParams, bool theOverwriteExistingFiles, RestoreJobManager theRJM) {
			_activity = theActivity;
			_activityLogger = theActivityLogger;
			_storageLocation = theStorageLocation;
			_snapshot = theSnapshot;
			_backupRecord = theBackupRecord;
			_decryptor = theDecryptor;
			_encryptionPassword = theEncryptionPassword;
			_selectedDiskIdentifier = theSelectedDiskIdentifier;
			_selectedRelativePaths = theSelectedRelativePaths;
			_destinationParams = theDestinationParams;
			_threadCount = DEFAULT_THREAD_COUNT;
			_overwriteExistingFiles = theOverwriteExistingFiles;
			_restoreJobManager = theRJM;
			_errors = new List<FError>();
			_restoreItemStack = new List<RestoreItem>();
			// The count starts at 0 and rises by one for every pushed item, so PopRestoreItem
			// blocks until something is pushed.
			_restoreItemStackSemaphore = new SemaphoreSlim(0);
			_workers = new List<RestoreItemWorker>();
			for (int i = 0; i < _threadCount; i++) {
				_workers.Add(new RestoreItemWorker(i, this));
			}
			_workerGroup = new DispatchGroup();
			_restoreItemWorkerStatusesByWorkerId = new Dictionary<int, RestoreItemWorkerStatus>();
			
			_requestedS3GlacierObjectRelativePaths = new HashSet<string>();
			_failedS3GlacierRelativePaths = new HashSet<string>();
			_requestedGlacierArchiveIds = new HashSet<string>();
			_jobIdsByArchiveId = new Dictionary<string, string>();
			_failedGlacierArchiveIds = new HashSet<string>();
			_completedGlacierJobIds = new HashSet<string>();
			_downloadedJobOutputPathsByJobId = new Dictionary<string, string>();
			_noIdleSleep = new NoIdleSleep();

			_runQueue = new DispatchQueue();
			(new Thread(() => {
				_runQueue.ProcessEvents();
			}){ IsBackground = true }).Start();
		}
		
		public bool OverwriteExistingFiles {
			get { return _overwriteExistingFiles; }
		}
		
		/// <summary>
		/// Returns at once, because everything runs on _runQueue in this order: log settings, start
		/// the reporting loop, Run, clean up, save the log, and signal the loop to finish.
		/// NoIdleSleep is switched on and off through the main queue around the whole job.
		/// </summary>
		public void Start() {
			_runQueue.ProcessAsync(() => {
				DispatchQueue.GetMainQueue().ProcessAsync(() => {
					_noIdleSleep.Activate();
				});
				
				_activityLogger.WriteLine("Restore activity started");
				_activityLogger.WriteLine("Arq version " + Agent.GetAppVersion());

				if (_storageLocation.ProviderType.Equals(ProviderType.ARQ_PREMIUM)) {
					_activityLogger.WriteLine("Restoring from " + _storageLocation.Name);
				} else {
					_activityLogger.WriteLine("Restoring from " + _storageLocation.Name + " (" + _storageLocation.DisplayDescription + ")");
				}
				if (_activity.RestoreFromDate != null) {
					_activityLogger.WriteLine("Restoring from backup record created " + _activity.RestoreFromDate.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " +0000");
				}
				
				// Only the first selected key appears in the log line. Its Windows form is used
				// when GetWindowsPath succeeds, and the stored key otherwise.
				string selectedKey = _activity.SelectedKeys[0];
				FError e = null;
				string winPath = Strings.GetWindowsPath(selectedKey, ref e);
				if (winPath != null) {
					selectedKey = winPath;
				}
				string destinationPath = _destinationParams["path"] as string;
				destinationPath = Strings.GetWindowsPath(destinationPath, ref e);
				
				_activityLogger.WriteLine("Restoring " + selectedKey + " to " + destinationPath);

				// Report activity periodically until main loop completes:
				DispatchGroup activityLoopGroup = new DispatchGroup();
				// The loop sleeps before it checks _runFinished, so at least one change report is
				// sent even for a short job. The finish report can therefore arrive up to 3
				// seconds after the run ends, and it carries _dateCompletedUtc.
				activityLoopGroup.DispatchAsync(() => {
					do {
						Thread.Sleep(3000);
						DispatchQueue.GetMainQueue().ProcessSync(() => {
							Activity activity = Activity();
							_restoreJobManager.RestoreActivityDidChange(activity);
						});
					} while (!_runFinished);
					DispatchQueue.GetMainQueue().ProcessSync(() => {
						Activity activity = Activity();
						_restoreJobManager.RestoreActivityDidFinish(activity);
					});
					log.Debug("activity reporting loop exiting");
				});

				// Do it:
				Run();

				// Cleanup:
				if (_uncVolume != null) {
	                UNCVolumeFactory.Shared.ReleaseVolume(_uncVolume);
					_uncVolume = null;
				}
				
				// _topicArn and _queueUrl are set only by ConfigureQueue. Each one that exists is
				// deleted, even if ConfigureQueue failed partway. Delete failures are only logged
				// and do not affect the job result.
				if (_topicArn != null) {
					log.Debug("deleting SNS topic " + _topicArn);
					if (!_sns.DeleteTopic(_topicArn, this, ref e)) {
						log.Error("error deleting SNS topic " + _topicArn + ": " + e.Description);
					}
				}
				if (_queueUrl != null) {
					log.Debug("deleting SQS queue " + _queueUrl);
					if (!_sqs.DeleteQueue(_queueUrl, this, ref e)) {
						log.Error("error deleting queue " + _queueUrl + ": " + e.Description);
					}
				}
				
				// Cached Glacier pack downloads for this activity are removed once no worker can
				// need them.
				string jobOutputDir = JobOutputDir();
				if (FileManager.SharedFileManager.ItemExistsAtPath(jobOutputDir)) {
					if (!FileManager.SharedFileManager.RemoveItemAtPath(jobOutputDir, ref e)) {
						log.Error("error deleting Glacier job output dir " + jobOutputDir + ": " + e.Description);
					}
				}
				
				_activityLogger.WriteLine("Arq restore activity ended");
				// The log is saved only for managed locations, and only after the "ended" line, so
				// that line is part of the saved copy.
				if (_storageLocation.Managed) {
					WriteActivityLogToStorageLocation();
				}

				log.Info("restore job finished");
				// This is set before _runFinished so that the final RestoreActivityDidFinish
				// report includes the completion date.
				_dateCompletedUtc = DateTime.UtcNow;
				_runFinished = true;

				// Wait for activity loop to exit:
				activityLoopGroup.Wait();
				// NoIdleSleep is switched off only after the reporting loop has sent its final
				// report.
				DispatchQueue.GetMainQueue().ProcessAsync(() => {
					_noIdleSleep.Deactivate();
				});
			});
		}
		
		/// <summary>
		/// Must be called on the main thread. The flag makes OpShouldContinue fail and
		/// ErrorOccurred return false, and every worker is also told to stop. _abortReason is then
		/// reported through Activity.
		/// </summary>
		public void RequestStop() {
			DispatchQueue.AssertOnMainThread();

			_stopRequested = true;
			_abortReason = "User requested abort";

			foreach (RestoreItemWorker worker in _workers) {
				worker.StopASAP();
			}
		}

		public bool StopRequested {
			get {
				DispatchQueue.AssertOnMainThread();
				return _stopRequested;
			}
		}
		
		public string GetErrorDomain() {
			return "RestoreJobErrorDomain";
		}
		
		/// <summary>
		/// Release runs inside the lock, so the semaphore count is never ahead of the stack. The
		/// list must be non-empty, because SemaphoreSlim.Release(0) throws
		/// ArgumentOutOfRangeException.
		/// </summary>
		public void PushRestoreItems(List<RestoreItem> theRestoreItems) {
			lock(_restoreItemStack) {
				_restoreItemStack.AddRange(theRestoreItems);
				_restoreItemStackSemaphore.Release(theRestoreItems.Count);
			}
		}
		
		public void PushRestoreItem(RestoreItem theRestoreItem) {
			lock (_restoreItemStack) {
				_restoreItemStack.Add(theRestoreItem);
				_restoreItemStackSemaphore.Release();
			}
		}
		
		/// <summary>
		/// A successful Wait consumes one permit, and each permit matches one pushed item, so the
		/// stack cannot be empty here. The newest item is taken first, which makes traversal
		/// depth-first. On timeout the method returns null.
		/// </summary>
		public RestoreItem PopRestoreItem(int theWaitMilliseconds) {
			bool signaled = _restoreItemStackSemaphore.Wait(theWaitMilliseconds);
			if (!signaled) {
				return null;
			}
			
			RestoreItem restoreItem = null;
			lock (_restoreItemStack) {
				restoreItem = _restoreItemStack.Last();
				_restoreItemStack.RemoveAt(_restoreItemStack.Count - 1);
			}
			return restoreItem;
		}

		/// <summary>
		/// _remainingSelectedItems is set to the number of selected paths at the start of each
		/// pass. With 3 selected paths, the first two calls decrement it to 2 and 1 and return; the
		/// third reaches 0 and pushes 5 sentinels.
		/// </summary>
		public void TreeWasProcessed() {
			// Only when the last selected item is done: other selected items may still be queued.
			if (Interlocked.Decrement(ref _remainingSelectedItems) > 0) return;
			// Push a sentinel for each thread to tell them we're done with the tree.
			for (int i = 0; i < _threadCount; i++) {
				PushRestoreItem(new SentinelRestoreItem());
			}
		}
		
		// IRestoreJob
		public void WriteLineToLog(string theLine) {
			_activityLogger.WriteLine(theLine);
		}
		
		/// <summary>
		/// A null error is replaced by a generic one. AbortRequested errors are never stored: they
		/// log "Abort requested" once, but not when the stop came from
		/// EncounteredGlacierObjectInOngoingRestore before any request pass. Other errors get the
		/// path in UserInfo, go into _errors under its lock, and are logged with the Windows path
		/// when it can be converted. The return value is false once a stop is requested, and true
		/// otherwise.
		/// </summary>
		public bool ErrorOccurred(FError theError, string thePath) {
			if (theError == null) {
				theError = new FError(GetErrorDomain(), -1, "Restore job error (error information is missing)");
			}
			
			if (theError.Code == FErrorCode.AbortRequested) {
				if (!_loggedAbort) {
					if (!_waitingForGlacier || _requestedGlacierObjects) {
						_loggedAbort = true;
						_activityLogger.WriteLine("Abort requested");
					}
				}
			} else {
				if (thePath != null) {
					theError.UserInfo.Put("RestorePath", thePath);
				}
				lock (_errors) {
					_errors.Add(theError);
				}
				if (thePath != null) {
					FError ignore = null;
					string winPath = Strings.GetWindowsPath(thePath, ref ignore);
					if (winPath == null) {
						winPath = thePath;
					}
					_activityLogger.WriteLine("Error: " + winPath + ": " + theError.Description);
				} else {
					_activityLogger.WriteLine("Error: " + theError.Description);
				}
			}
			if (_stopRequested) {
				return false;
			}
			return true;
		}
		
		public List<FError> Errors() {
			return _errors;
		}
		
		public void RestoreItemWorkerDidUpdateStatus(int theWorkerId, RestoreItemWorkerStatus theRIWS) {
			DispatchQueue.GetMainQueue().ProcessSync(() => {
				// Remove comes first because Dictionary.Add throws when the key exists; each
				// worker keeps only its latest status.
				_restoreItemWorkerStatusesByWorkerId.Remove(theWorkerId);
				_restoreItemWorkerStatusesByWorkerId.Add(theWorkerId, theRIWS);
				// Don't update too many times in a second.
				DateTime utcNow = DateTime.UtcNow;
				// Reports closer than 0.2 seconds apart are dropped. The periodic loop in Start
				// still reports totals every 3 seconds from the stored statuses.
				if (Dates.TimeIntervalSince1970(utcNow) > _lastStatusUpdateSentTime + 0.2) {
					Activity activity = Activity();
					_restoreJobManager.RestoreActivityDidChange(activity);
					_lastStatusUpdateSentTime = Dates.TimeIntervalSince1970(utcNow);
				}
			});
		}

		// IRestoreJob
		public Tree TreeWithBlobLoc(BlobLoc theBlobLoc, BufferSet theBufferSet, ref FError error) {
			return _blobLocReader.TreeWithBlobLoc(theBlobLoc, theBufferSet, this, ref error);
		}
		
		// IRestoreJob
		public bool ReadBlob(BlobLoc theBlobLoc, BufferSet theBufferSet, string blobDescription, DataTransferDelegate theDTD, ref FError error) {
			if (theBlobLoc.RelativePath.StartsWith("glacier:")) {
				// Glacier vault paths have the form "glacier:vault:archiveId". Group 1 is the
				// vault and group 2 is everything after the second colon; for example
				// "glacier:v1:abc" gives vault "v1" and archive "abc".
				Match m = Regex.Match(theBlobLoc.RelativePath, @"^glacier:([^:]+):(.+)$");
				if (!m.Success) {
					error = new FError(GetErrorDomain(), -1, "invalid Glacier archive path: " + theBlobLoc.RelativePath);
					return false;
				}
		
				string archiveId = m.Groups[2].Value;
				// An archive whose retrieval job could not be started fails at once, without a
				// download attempt.
				if (_failedGlacierArchiveIds.Contains(archiveId)) {
					error = new FError(GetErrorDomain(), -1, "failed to make Glacier archive downloadable: " + archiveId);
					return false;
				}
			}
			
			// S3 objects whose restore request failed also fail at once, so workers do not attempt
			// a download that cannot succeed.
			if (_failedS3GlacierRelativePaths.Contains(theBlobLoc.RelativePath)) {
				error = new FError(GetErrorDomain(), -1, "failed to make object downloadable: " + theBlobLoc.RelativePath);
				return false;
			}

			return _blobLocReader.ReadBlob(theBlobLoc, theBufferSet, blobDescription, theDTD, this, ref error);
		}
		
		//IRestoreJob
		public bool DecryptAndUncompress(BufferSet theBufferSet, string blobDescription, bool theStretchEncryptionKey, ref FError error) {
			return _blobReader.DecryptAndUncompress(theBufferSet, blobDescription, theStretchEncryptionKey, ref error);
		}
		
		// IRestoreJob
		public void RequestS3GlacierObjectWithRelativePath(string theRelativePath) {
			lock (_requestedS3GlacierObjectRelativePaths) {
				if (_requestedS3GlacierObjectRelativePaths.Contains(theRelativePath)) {
					return;
				}
				if (_failedS3GlacierRelativePaths.Contains(theRelativePath)) {
					// already tried, give up
					return;
				}
				
				if (_s3 == null) {
					SignatureV4AuthorizationProvider ap = new SignatureV4AuthorizationProvider(_storageLocation.Username, _slfs.Password, _storageLocation.RegionName);
					AWSRegion region = AWSRegion.GetAWSRegionWithName(_storageLocation.RegionName);
					_s3 = new S3Service(ap, region.S3Hostname, null, true, true);
				}
				
				string fullS3Path = Strings.GetStringByAppendingPathComponent(_storageLocation.Path, theRelativePath);
				FError e = null;
				if (!_s3.RequestObject(fullS3Path, GLACIER_RESTORE_DAYS, this, ref e)) {
					log.Error("failed to restore Glacier object " + theRelativePath + ": " + e.Description);
					ErrorOccurred(e, theRelativePath);
					// Putting the path in the failed set stops any later request for it and makes
					// ReadBlob fail fast for it.
					_failedS3GlacierRelativePaths.Add(theRelativePath);
					ErrorOccurred(e.ErrorWithModifiedDescription("Failed to request Glacier object: " + e.Description), fullS3Path);
					return;
				}
				
				_requestedS3GlacierObjectRelativePaths.Add(theRelativePath);
			}
		}
		
		// IRestoreJob
		public void RequestGlacierArchive(BlobLoc theBlobLoc, string theFilePath) {
			FError e = null;
			Match m = Regex.Match(theBlobLoc.RelativePath, @"^glacier:([^:]+):(.+)$");
			if (!m.Success) {
				e = new FError(GetErrorDomain(), -1, "invalid Glacier archive path: " + theBlobLoc.RelativePath);
				ErrorOccurred(e, theBlobLoc.RelativePath);
				return;
			}
			
			string vaultName = m.Groups[1].Value;
			string archiveId = m.Groups[2].Value;
			
			bool alreadyRequested = false;
			lock (_glacierRequestLock) {
				alreadyRequested = _requestedGlacierArchiveIds.Contains(archiveId);
				if (!alreadyRequested) {
					_requestedGlacierArchiveIds.Add(archiveId);
				}
			}
			
			if (!alreadyRequested) {
				string glacierJobId = _glacier.InitiateRetrievalJob(vaultName, archiveId, _topicArn, this, ref e);
				lock (_glacierRequestLock) {
					// Under the lock, the result is either a job id stored by archive id or the
					// archive id added to the failed set; ReadBlob and ReadGlacierArchive read
					// these.
					if (glacierJobId == null) {
						ErrorOccurred(e, theFilePath);
						_failedGlacierArchiveIds.Add(archiveId);
					} else {
						_jobIdsByArchiveId.Add(archiveId, glacierJobId);
					}
				}
			}
		}
		
		// IRestoreJob
		public bool ReadGlacierArchive(BlobLoc theBlobLoc, MemoryStream theBuffer, DataTransferDelegate theDTD, ref FError error) {
			Match m = Regex.Match(theBlobLoc.RelativePath, @"^glacier:([^:]+):(.+)$");
			if (!m.Success) {
				error = new FError(GetErrorDomain(), -1, "invalid Glacier archive path: " + theBlobLoc.RelativePath);
				return false;
			}
			
			string vaultName = m.Groups[1].Value;
			string archiveId = m.Groups[2].Value;
			bool ret = false;
			if (theBlobLoc.IsPacked) {
				ret = ReadGlacierPackArchive(archiveId, vaultName, (long)theBlobLoc.Offset, (long)theBlobLoc.Length, theBuffer, ref error);
			} else {
				ret = ReadGlacierArchive(archiveId, vaultName, theBuffer, ref error);
			}
			return ret;
		}
		
		// IRestoreJob
		public void EncounteredGlacierObjectInOngoingRestore() {
			_waitingForGlacier = true;
			if (!_requestedGlacierObjects) {
				log.Info("found an unexpected Glacier object; requesting all objects be made downloadable");
				_stopRequested = true;
			}
		}
		
		// IRestoreJob
		public void GlacierObjectFinishedRestoring() {
			_waitingForGlacier = false;
		}
		
		/// <summary>
		/// The AbortRequested code lets ErrorOccurred log the abort once and keep it out of
		/// _errors.
		/// </summary>
		public bool OpShouldContinue(ref FError error) {
			if (_stopRequested) {
				error = new FError(GetErrorDomain(), FErrorCode.AbortRequested, "abort requested");
				return false;
			}
			return true;
		}

		public void OpStatusMessageDidChange(object theObject, string theStatusMessage, long theObjectCount) {
			// do nothing
		}
		
		/// <summary>
		/// Not read anywhere in this class.
		/// </summary>
		private readonly object _remainingDiskItemsLock = new object();

		/// <summary>
		/// Guards the Glacier archive sets, _jobIdsByArchiveId and
		/// _downloadedJobOutputPathsByJobId, which several workers use at once.
		/// </summary>
		private readonly object _glacierRequestLock = new object();

		~RestoreJob() {
			Dispose(false);
		}
		
		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		
		/// <summary>
		/// _runQueue is set to null after Stop, so a second call from Dispose or the finalizer does
		/// nothing.
		/// </summary>
		protected virtual void Dispose(bool disposing) {
			if (_runQueue != null) {
				_runQueue.Stop();
				_runQueue = null;
			}
		}
		
		/// <summary>
		/// The path includes the storage location id and the activity UUID, so each restore
		/// activity caches Glacier pack downloads in its own directory.
		/// </summary>
		private string JobOutputDir() {
			return FenneDorConstants.Shared.ApplicationSupportDir + "/cache.noindex/storageLocations/" + _storageLocation.DbId + "/arq/glacierJobOutput/" + _activity.UUID;
		}
		
		/// <summary>
		/// Must run on the main thread, because the worker status dictionary is only written there.
		/// It sums the last status of every worker. The request phase takes precedence over waiting
		/// when choosing the description.
		/// </summary>
		private Activity Activity() {
			DispatchQueue.AssertOnMainThread();
			
			long totalBytesProcessed = 0;
			long totalFilesProcessed = 0;
			foreach (RestoreItemWorkerStatus status in _restoreItemWorkerStatusesByWorkerId.Values) {
				totalBytesProcessed += status.TotalBytesProcessed;
				totalFilesProcessed += status.TotalFilesProcessed;
			}
			
			string description = "Restoring";
			if (_requestingGlacierObjects) {
				description = "Requesting Glacier objects be made downloadable";
			} else if (_waitingForGlacier) {
				description = "Waiting for Glacier objects to become downloadable";
			}
			return new Activity(
				_activity.CreatedDateUTC,
				DateTime.UtcNow,
				_activity.DataVersion,
				_activity.UUID,
				_activity.Type,
				_activity.SubType,
				description,
				totalBytesProcessed,
				totalFilesProcessed,
				_totalBytes,
				_totalFiles,
				0,
				0,
				null,
				_dateCompletedUtc,
				_activity.SnapshotPath,
				_stopRequested,
				_abortReason,
				_activity.BackupSetUUID,
				_activity.BackupPlanDbId,
				_activity.StorageLocationDbId,
				_activity.ActivityLogPath,
				_activity.RemoteActivityLogDir,
				_errors.Count,
				_activity.RestoreFromDate,
				_activity.SelectedKeys,
				_activity.RestoreOption,
				_activity.RestoreDestination,
				_activity.PauseReason);
		}

		/// <summary>
		/// Each failing step reports through ErrorOccurred and returns early; cleanup is still done
		/// by Start after Run returns.
		/// </summary>
		private void Run() {
			FError error = null;
			_slfs = StorageLocationFS.New(_storageLocation, this, ref error);
			if (_slfs == null) {
				ErrorOccurred(error, null);
				return;
			}
			
			string backupSetUUID = _activity.BackupSetUUID;
			
			// Read the BackupConfig.					
			string backupConfigRelativePath = "/" + backupSetUUID + "/backupconfig.json";
			byte[] backupConfigData = _slfs.ContentsOfFileAtRelativePath(backupConfigRelativePath, null, this, ref error);
			if (backupConfigData == null) {
				ErrorOccurred(error, null);
				return;
			}
			// backupConfig decides two things: whether the SNS/SQS/Glacier setup is needed, and,
			// for snapshots, the storage class.
			BackupConfig backupConfig = BackupConfig.New(backupConfigData, ref error);
			if (backupConfig == null) {
				ErrorOccurred(error, null);
				return;
			}
			
			// Read the EncryptedKeySet if we need it.
			if (_decryptor == null && _encryptionPassword != null) {
				// Read the encrypted key set.
				string keySetRelativePath = "/" + backupSetUUID + "/encryptedkeyset.dat";
				byte[] keySetData = _slfs.ContentsOfFileAtRelativePath(keySetRelativePath, null, this, ref error);
				if (keySetData == null) {
					ErrorOccurred(error, null);
					return;
				}
				// The key set is loaded only when no decryptor was supplied and a password was.
				// _keySet is kept so the activity log can be encrypted when it is saved.
				_keySet = KeySet.NewWithEncryptedRepresentationAndPassword(keySetData, _encryptionPassword, ref error);
				if (_keySet == null) {
					ErrorOccurred(error, null);
					return;
				}
				
				_decryptor = Decryptor.NewWithKeySet(_keySet, ref error);
				if (_decryptor == null) {
					ErrorOccurred(error, null);
					return;
				}
			}

			_blobLocReader = new BlobLocReader(_slfs, backupSetUUID, _decryptor);
			_blobReader = new BlobReader(_decryptor);

			// A mountPoint starting with "//" is treated as a UNC share: its network volume and
			// stored password are looked up and the volume is acquired. The destination becomes
			// the volume path plus relativePath.
			if (_destinationParams.ContainsKey("mountPoint") && ((string)_destinationParams["mountPoint"]).StartsWith("//")) {
				NetworkVolume nvol = NetworkVolume.ExistingWithUNCPath(_destinationParams["mountPoint"] as string, ref error);
				if (nvol == null) {
					ErrorOccurred(error, null);
					return;
				}
				Secret sec = Secret.ExistingPasswordForUNCPath(_destinationParams["mountPoint"] as string, ref error);
				// A missing secret with error code -2 is accepted, and the volume is then acquired
				// with a null password; any other lookup failure ends the run.
				if (sec == null && error.Code != -2) {
					ErrorOccurred(error, null);
					return;
				}
				
				string password = sec != null ? sec.StringValue : null;
                _uncVolume = UNCVolumeFactory.Shared.AcquireUNCVolume(nvol.Protocol, nvol.UNCPath, nvol.Username, password, ref error);
                if (_uncVolume == null) {
                    ErrorOccurred(error, null);
                    return;
                }
				_rootDestinationPath = Strings.GetStringByAppendingPathComponent(_uncVolume.Path(), _destinationParams["relativePath"] as string);
			} else {
				_rootDestinationPath = _destinationParams["path"] as string;
			}
			
			// Configure SNS topic / SQS queue
			if (backupConfig.ContainsGlacierArchives && !ConfigureQueue(ref error)) {
				ErrorOccurred(error, null);
				return;
			}
			
	        string backupRecStorageClass = null;
            // A snapshot takes its storage class from the backup config and a backup record from
            // the record itself. GLACIER or DEEP_ARCHIVE triggers a request pass before the
            // restore. Setting _requestedGlacierObjects afterwards keeps later Glacier objects
            // from stopping the restore pass.
            if (_snapshot != null) {
                backupRecStorageClass = backupConfig.BlobStorageClass;
            } else if (_backupRecord != null) {
                backupRecStorageClass = _backupRecord.StorageClass;
            }
            if (backupRecStorageClass != null && (backupRecStorageClass.Equals("GLACIER") || backupRecStorageClass.Equals("DEEP_ARCHIVE"))) {
                _requestingGlacierObjects = true;
                _activityLogger.WriteLine("Requesting Glacier objects be made downloadable.");
                if (!Run(true, ref error)) {
                    ErrorOccurred(error, null);
                    return;
                }
                _requestingGlacierObjects = false;
                _activityLogger.WriteLine("Finished requesting Glacier objects. Waiting for objects to become downloadable.");
                _requestedGlacierObjects = true;
            }
			
			// Run the restore:
			try {
				// Only the restore pass is wrapped in a catch that turns exceptions into a
				// recorded error.
				if (!Run(false, ref error)) {
					ErrorOccurred(error, null);
					return;
				}
			} catch (Exception e) {
				error = new FError(GetErrorDomain(), -1, "unexpected error in restore job: " + e.Message);
				ErrorOccurred(error, null);
				return;
			}
			
			// Did we find any Glacier objects during the restore?
			if (_waitingForGlacier) {
				_waitingForGlacier = false;
				_stopRequested = false;
				// restart the restore:
				_requestingGlacierObjects = true;
				_activityLogger.WriteLine("Requesting Glacier objects be made downloadable.");
				if (!Run(true, ref error)) {
					ErrorOccurred(error, null);
					return;
				}
				_requestingGlacierObjects = false;
				_activityLogger.WriteLine("Finished requesting Glacier objects. Waiting for objects to become downloadable.");
				_requestedGlacierObjects = true;
				if (!Run(false, ref error)) {
					ErrorOccurred(error, null);
					return;
				}
			}
			
			_workers.Clear();
		}
		
		/// <summary>
		/// Creates a topic and a queue named after one random UUID, lets the queue receive from the
		/// topic, subscribes it, and creates the Glacier client. _topicArn is stored before the
		/// queue is created, so if a later step fails, Start still deletes whatever was already
		/// created.
		/// </summary>
		private bool ConfigureQueue(ref FError error) {
			_sns = new SNS(_storageLocation.Username, _slfs.Password, _storageLocation.RegionName);
			_sqs = new SQS(_storageLocation.Username, _slfs.Password, _storageLocation.RegionName);
			
			// Create the SNS topic
			_snsJobUUID = Strings.StringWithRandomUUID();
			_topicArn = _sns.CreateTopic(_snsJobUUID + "_topic", this, ref error);
			if (_topicArn == null) {
				return false;
			}
			
			// Create the SQS queue
			_queueUrl = _sqs.CreateQueue(_snsJobUUID + "_queue", this, ref error);
			if (_queueUrl == null) {
				return false;
			}
			_queueArn = _sqs.GetQueueArnForQueueUri(_queueUrl, this, ref error);
			if (_queueArn == null) {
				return false;
			}
			
			// Allow the queue to receive messages from the topic
			if (!_sqs.SetSendMessagePermissionToQueueForSource(_queueUrl, _queueArn, _topicArn, this, ref error)) {
				return false;
			}
			
			// Subscribe the topic to the queue
			_subscriptionArn = _sns.SubscribeQueueToTopic(_queueArn, _topicArn, this, ref error);
			if (_subscriptionArn == null) {
				return false;
			}

			// Create the Glacier client
			GlacierAuthorizationProvider ap = new GlacierAuthorizationProvider(_storageLocation.Username, _slfs.Password);
			_glacier = new GlacierService(ap, _storageLocation.RegionName);

			return true;
		}

		/// <summary>
		/// Every pass resets the totals, so a second pass does not double them. The BufferSet is
		/// used only while walking the trees. All root items are pushed before any worker starts,
		/// and the semaphore holds their count until workers pop them. The same worker objects are
		/// reused in every pass.
		/// </summary>
		private bool Run(bool theRequestGlacierObjects, ref FError error) {
			if (_selectedRelativePaths.Count == 0) {
				error = new FError(GetErrorDomain(), -1, "no relative paths specified");
				return false;
			}
			
			_totalBytes = 0;
			_totalFiles = 0;
			using (BufferSet bufferSet = new BufferSet()) {
				string commonRelDir = CommonRelativeDir();
				_remainingSelectedItems = _selectedRelativePaths.Count;
				foreach (string selectedRelativePath in _selectedRelativePaths) {
					Node node = null;
					if (_snapshot != null) {
						if (_selectedDiskIdentifier == null) {
							error = new FError(GetErrorDomain(), -1, "no disk identifier specified");
							return false;
						}
						if (!_snapshot.SnapshotVolumesByDiskIdentifier.ContainsKey(_selectedDiskIdentifier)) {
							error = new FError(GetErrorDomain(), -1, "volume not found in snapshot: " + _selectedDiskIdentifier);
							return false;
						}
						node = _snapshot.SnapshotVolumesByDiskIdentifier[_selectedDiskIdentifier].Node;
					} else {
						if (_backupRecord != null) {
							node = _backupRecord.Node;
						} else {
							error = new FError(GetErrorDomain(), -1, "no snapshot or backup record specified");
							return false;
						}
					}
					
					// Each path component reads the current node's tree and moves to the named
					// child. For example, "a/b" reads the root tree to find "a", then a's tree to
					// find "b"; a missing component ends the pass with an error naming it.
					foreach (string pathComponent in Strings.GetPathComponents(selectedRelativePath)) {
						Tree tree = TreeWithBlobLoc(node.TreeBlobLoc, bufferSet, ref error);
						if (tree == null) {
							return false;
						}
						
						node = tree.ChildNodeWithName(pathComponent);
						if (node == null) {
							error = new FError(GetErrorDomain(), -1, pathComponent + " not found in the snapshot");
							return false;
						}
					}
					
					if (node == null) {
						error = new FError(GetErrorDomain(), -1, selectedRelativePath + " not found in the backup record");
						return false;
					}
					
					string destinationAbsolutePath = _rootDestinationPath;
					// With several selections, each goes under the root at its path relative to
					// the common directory. With one selection, "original" restores directly to
					// the root; any other option appends the selected path. In the single case,
					// restoreOption must be in _destinationParams, or the indexer throws
					// KeyNotFoundException.
					if (_selectedRelativePaths.Count > 1) {
						string destRelPath = UniqueRelativePathForSelectedRelativePath(selectedRelativePath, commonRelDir);
						destinationAbsolutePath = Strings.GetStringByAppendingPathComponent(_rootDestinationPath, destRelPath);
					} else {
						if (_destinationParams["restoreOption"].Equals("original")) {
							destinationAbsolutePath = _rootDestinationPath;
						} else {
							destinationAbsolutePath = Strings.GetStringByAppendingPathComponent(_rootDestinationPath, _selectedRelativePaths[0]);
						}
					}

					if (!FileManager.SharedFileManager.EnsureParentPathExistsForPath(destinationAbsolutePath, ref error)) {
						return false;
					}

					if (node.IsTree) {
						// Tree items are pushed with a null parent, and both item types carry the
						// pass flag that says whether to request Glacier data or restore.
						TreeRestoreItem tri = new TreeRestoreItem(null, node, destinationAbsolutePath, theRequestGlacierObjects);
						PushRestoreItem(tri);
					} else {
						NodeRestoreItem nri = new NodeRestoreItem(node, destinationAbsolutePath, theRequestGlacierObjects);
						PushRestoreItem(nri);
					}
					_totalBytes += (long)node.ItemSize;
					_totalFiles += (long)node.ContainedFilesCount;
				}
			}

			// Dispatch workers:
			foreach (RestoreItemWorker worker in _workers) {
				// Each worker's Run goes to _workerGroup, and Wait blocks the run-queue thread
				// until all of them have returned.
				_workerGroup.DispatchAsync(() => {
					worker.Run();
				});
			}
			
			// Wait for workers to complete:
			_workerGroup.Wait();

			return true;
		}
		
		/// <summary>
		/// The "original" option, or no shared first component, gives "/". Otherwise the prefix
		/// grows one component of the first path at a time while every selected path, in Slashed
		/// form, starts with it in Slashed form; it stops at the first mismatch.
		/// </summary>
		private string CommonRelativeDir() {
			string commonRelativeDir = null;
			if (_destinationParams.ContainsKey("restoreOption") && _destinationParams["restoreOption"].Equals("original")) {
				commonRelativeDir = "/";
			} else {
				foreach (string pathComponent in Strings.GetPathComponents(_selectedRelativePaths[0])) {
					string tryCommonRelativeDir = null;
					if (commonRelativeDir == null) {
						tryCommonRelativeDir = pathComponent;
					} else {
						tryCommonRelativeDir = Strings.GetStringByAppendingPathComponent(commonRelativeDir, pathComponent);
					}
					string tryCommonRelativeDirSlash = Strings.Slashed(tryCommonRelativeDir);
					bool ok = true;
					foreach (string relativePath in _selectedRelativePaths) {
						if (!Strings.Slashed(relativePath).StartsWith(tryCommonRelativeDirSlash)) {
							ok = false;
							break;
						}
					}
					if (!ok) {
						break;
					}
					commonRelativeDir = tryCommonRelativeDir;
				}
			}
			if (commonRelativeDir == null) {
				commonRelativeDir = "/";
			}
			return commonRelativeDir;
		}
		
		/// <summary>
		/// With common directory "a/b" (length 3), the path "a/b/x" becomes "/x". With "/" the path
		/// is returned whole.
		/// </summary>
		private string UniqueRelativePathForSelectedRelativePath(string theSelectedRelativePath, string theCommonRelativeDir) {
			if (theCommonRelativeDir.Equals("/")) {
				return theSelectedRelativePath;
			}
			return theSelectedRelativePath.Substring(theCommonRelativeDir.Length);
		}
		
		/// <summary>
		/// Whether the archive is ready is decided under the lock: error -1 when its job failed or
		/// was never started, and -45 while the job id is not in _completedGlacierJobIds. The
		/// download then runs outside the lock.
		/// </summary>
		private bool ReadGlacierArchive(string theArchiveId, string theVaultName, MemoryStream theBuffer, ref FError error) {
			bool ready = false;
			string glacierJobId = null;
			lock (_glacierRequestLock) {
				bool failed = _failedGlacierArchiveIds.Contains(theArchiveId);
				if (_jobIdsByArchiveId.ContainsKey(theArchiveId)) {
					glacierJobId = _jobIdsByArchiveId[theArchiveId];
				}
				if (failed) {
					error = new FError(GetErrorDomain(), -1, "Glacier restore request failed for archive: " + theArchiveId);
				} else if (glacierJobId == null) {
					error = new FError(GetErrorDomain(), -1, "Glacier archive was not requested: " + theArchiveId);
				} else if (!_completedGlacierJobIds.Contains(glacierJobId)) {
					error = new FError(GetErrorDomain(), -45, "Glacier archive not available yet: " + theArchiveId);
				} else {
					ready = true;
				}
			}
			if (!ready) {
				return false;
			}
			return _glacier.GetData(theVaultName, glacierJobId, theBuffer, this, ref error);
		}
		
		/// <summary>
		/// A pack archive is downloaded once per job id and written to a file under JobOutputDir.
		/// Each blob read then copies its own slice from that file.
		/// </summary>
		private bool ReadGlacierPackArchive(string theArchiveId, string theVaultName, long offset, long length, MemoryStream theBuffer, ref FError error) {
			bool ready = false;
			string glacierJobId = null;
			lock (_glacierRequestLock) {
				if (_jobIdsByArchiveId.ContainsKey(theArchiveId)) {
					glacierJobId = _jobIdsByArchiveId[theArchiveId];
				}
				if (glacierJobId == null) {
					error = new FError(GetErrorDomain(), -1, "Glacier archive was not requested: " + theArchiveId);
				} else if (!_completedGlacierJobIds.Contains(glacierJobId)) {
					error = new FError(GetErrorDomain(), -45, "Glacier archive not available yet: " + theArchiveId);
				} else {
					ready = true;
				}
			}
			if (!ready) {
				return false;
			}
			
			string downloadedJobOutputPath = null;
			// Both the download and the file write happen while holding _glacierRequestLock.
			// Concurrent reads of the same pack therefore wait and then find the cached path
			// instead of downloading again.
			lock (_glacierRequestLock) {
				// read from memory or file, if exists, already downloaded:
				if (_downloadedJobOutputPathsByJobId.ContainsKey(glacierJobId)) {
					downloadedJobOutputPath = _downloadedJobOutputPathsByJobId[glacierJobId];
				}
				if (downloadedJobOutputPath == null) {
					if (_glacier.GetData(theVaultName, glacierJobId, theBuffer, this, ref error)) {
						string jobOutputPath = JobOutputPathForJobId(glacierJobId);
						if (FileManager.SharedFileManager.EnsureParentPathExistsForPath(jobOutputPath, ref error)) {
							// The file is written atomically in the same directory as its final
							// path. The path is recorded only after a successful write, so a
							// failed write leaves no entry and the next read downloads again.
							if (FileManager.SharedFileManager.WriteDataAtomicallyToFile(Strings.GetStringByDeletingLastPathComponent(jobOutputPath), theBuffer.ToArray(), "glacier pack entry", jobOutputPath, ref error)) {
								_downloadedJobOutputPathsByJobId.Add(glacierJobId, jobOutputPath);
								downloadedJobOutputPath = jobOutputPath;
							}
						}
					}
				}
			}
			
			if (downloadedJobOutputPath == null) {
				return false;
			}
			
			using (FileStream fis = FileManager.SharedFileManager.CreateFileInputStream(downloadedJobOutputPath, ref error)) {
				if (fis == null) {
					return false;
				}
				// theBuffer may still hold the whole archive from GetData, so it is emptied before
				// the slice is copied in; for example, offset 100 and length 50 should leave just
				// those 50 bytes.
				Streams.SetLengthAndPositionToZero(theBuffer);
				if (!Streams.CopyFromStreamToStream(fis, "glacier archive", offset, length, theBuffer, "memory stream", ref error)) {
					return false;
				}
			}
			
			return true;
		}
		
		private string JobOutputPathForJobId(string theJobId) {
			return Strings.GetStringByAppendingPathComponent(JobOutputDir(), theJobId);
		}
		
		/// <summary>
		/// The result line is written after the save, so the stored copy does not contain it.
		/// </summary>
		private void WriteActivityLogToStorageLocation() {
			FError error = null;
			if (!WriteActivityLogToStorageLocation(ref error)) {
				_activityLogger.WriteLine("Failed to save activity log to storage location: " + error.Description);
				return;
			}
			_activityLogger.WriteLine("Saved activity log to storage location");
		}
		
		private bool WriteActivityLogToStorageLocation(ref FError error) {
			Encryptor encryptor = null;
			// An encryptor exists only when Run loaded _keySet from the password; otherwise null
			// is passed for it.
			if (_keySet != null) {
				encryptor = Encryptor.New(_keySet, ref error);
				if (encryptor == null) {
					return false;
				}
			}
			if (!_activityLogger.SaveToStorageLocation(_slfs, null, _decryptor, encryptor, null, ref error)) {
				return false;
			}
			return true;
		}

		private readonly Activity _activity;
		private readonly ActivityLogger _activityLogger;
		private readonly StorageLocation _storageLocation;
		private readonly Snapshot _snapshot;
		private readonly BackupRecord _backupRecord;
		private Decryptor _decryptor;
		private readonly string _encryptionPassword;
		private readonly string _selectedDiskIdentifier;
		private readonly List<string> _selectedRelativePaths;
		private readonly int _threadCount;
		private readonly Dictionary<string, object> _destinationParams;
		private string _rootDestinationPath;
		private UNCVolume _uncVolume;
		private readonly bool _overwriteExistingFiles;
		private readonly RestoreJobManager _restoreJobManager;
		private KeySet _keySet;
		private BlobLocReader _blobLocReader;
		private BlobReader _blobReader;
		private readonly List<FError> _errors;
		/// <summary>
		/// Set by RequestStop and by EncounteredGlacierObjectInOngoingRestore, and cleared by Run
		/// before the Glacier restart; OpShouldContinue and ErrorOccurred read it.
		/// </summary>
		private bool _stopRequested;
		private string _abortReason;
		/// <summary>
		/// Used as a LIFO stack and guarded by locking on the list itself;
		/// _restoreItemStackSemaphore counts its items.
		/// </summary>
		private readonly List<RestoreItem> _restoreItemStack;
		private readonly SemaphoreSlim _restoreItemStackSemaphore;
		private readonly List<RestoreItemWorker> _workers;
		private readonly DispatchGroup _workerGroup;
		/// <summary>
		/// Seconds since 1970 of the last throttled report; it is read and written only on the main
		/// queue.
		/// </summary>
		private double _lastStatusUpdateSentTime;
		/// <summary>
		/// Written in RestoreItemWorkerDidUpdateStatus and read in Activity, both on the main
		/// queue.
		/// </summary>
		private readonly Dictionary<int, RestoreItemWorkerStatus> _restoreItemWorkerStatusesByWorkerId;
		private DateTime? _dateCompletedUtc;
		
		private bool _loggedAbort;
		
		private long _totalBytes;
		private long _totalFiles;
		/// <summary>
		/// Decremented with Interlocked in TreeWasProcessed because several workers may finish
		/// selected trees at the same time.
		/// </summary>
		private int _remainingSelectedItems;
		
		private StorageLocationFS _slfs;

		/// <summary>
		/// True only while a request pass runs; Activity then reports the request phase.
		/// </summary>
		private bool _requestingGlacierObjects;
		/// <summary>
		/// Set after the first request pass; from then on, an unexpected Glacier object no longer
		/// stops the restore.
		/// </summary>
		private bool _requestedGlacierObjects;
		/// <summary>
		/// Set when a worker meets a Glacier object and cleared when one finishes restoring; Run
		/// reads it after the restore pass.
		/// </summary>
		private bool _waitingForGlacier;
		private S3Service _s3;
		private string _snsJobUUID;
		private SNS _sns;
		private SQS _sqs;
		private string _topicArn;
		private Uri _queueUrl;
		private string _queueArn;
		private string _subscriptionArn;
		private GlacierService _glacier;
		private readonly HashSet<string> _requestedS3GlacierObjectRelativePaths;
		private readonly HashSet<string> _failedS3GlacierRelativePaths;
		private readonly HashSet<string> _requestedGlacierArchiveIds;
		private readonly Dictionary<string, string> _jobIdsByArchiveId;
		private readonly HashSet<string> _failedGlacierArchiveIds;
		private readonly HashSet<string> _completedGlacierJobIds;
		private readonly Dictionary<string, string> _downloadedJobOutputPathsByJobId;
		private DispatchQueue _runQueue;
		/// <summary>
		/// Set by Start after cleanup; it ends the reporting loop.
		/// </summary>
		private bool _runFinished;
		private NoIdleSleep _noIdleSleep;
	}
}
