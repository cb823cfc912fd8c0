/*
 * Copies one backup set directory from a storage location to a local folder on a dedicated
 * background thread, recursing through subdirectories and writing each file not yet present
 * locally. Start queues the work on the private run queue. Counters grow as files are written.
 * Activity snapshots are built on the main thread through ProcessSync, because Activity asserts it
 * runs there. The first error ends the whole copy and is recorded. RequestStop makes
 * OpShouldContinue answer false with an abort error, and this object is passed as the OpDelegate
 * to each storage call.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using log4net;

namespace Selrinor
{
	public class BackupSetDownloader : OpDelegate
	{
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		
		private Activity _activity;
		private ActivityLogger _activityLogger;
		private StorageLocation _storageLocation;
		public StorageLocation StorageLocation { get { return _storageLocation; } }
		private StorageLocationFS _slfs;
		private string _backupSetUUID;
		public string BackupSetUUID { get { return _backupSetUUID; } }
		private string _destination;
		private BackupSetDownloadManager _bsdm;
		private long _bytes = 0;
		private long _files = 0;
		private DispatchQueue _runQueue;
		private readonly object _currentFileLock = new object();
		private bool _succeeded = false;
		private bool _stopRequested = false;
		/// <summary>
		/// Stays null until the run ends, so earlier snapshots carry no completion time.
		/// </summary>
		private DateTime? _dateCompletedUtc = null;

		/// <summary>
		/// Seconds since 1970 of the last progress report. Starting at 0 makes the first written
		/// file always report.
		/// </summary>
		private double _lastUpdateTime = 0;
		
		private List<FError> _errors = new List<FError>();
		
		public BackupSetDownloader(Activity theActivity, ActivityLogger theActivityLogger, StorageLocation theStorageLocation, string theBackupSetUUID, string theDestination, BackupSetDownloadManager theBSDM) {
			this._activity = theActivity;
			this._activityLogger = theActivityLogger;
			this._storageLocation = theStorageLocation;
			this._backupSetUUID = theBackupSetUUID;
			this._destination = theDestination;
			this._bsdm = theBSDM;
			this._runQueue = new DispatchQueue();
			// The thread only pumps the run queue's events. As a background thread it does not
			// keep the process alive.
			Thread thread = new Thread(new ThreadStart(
						   delegate()
						   {
							   this._runQueue.ProcessEvents();
						   }));
			thread.IsBackground = true;
			thread.Start();
		}
		
		public void Start() {
			this._runQueue.ProcessAsync(
				delegate()
				{
					FError error = null;
					// Falls back to the raw destination for the log line when no Windows form of
					// the path can be made.
					string windowsDest = Strings.GetWindowsPath(this._destination, ref error);
					if (windowsDest == null) {
						windowsDest = this._destination;
					}
					this._activityLogger.WriteLine("Download activity started");
					this._activityLogger.WriteLine("Arq version " + Agent.GetAppVersion());
					this._activityLogger.WriteLine("Downloading backup set " + this._backupSetUUID + " from " + this._storageLocation.Name + " to " + windowsDest);
				
					DispatchQueue.GetMainQueue().ProcessSync(
						delegate()
						{
							Activity temp = this.Activity();
							this._bsdm.ActivityDidChange(temp);
						});
					
					this.Run();
					log.Info("backup set download finished");
					
					// Set before the final snapshot so that snapshot carries the completion time.
					// The manager is told of the finish only after that snapshot.
					this._dateCompletedUtc = DateTime.UtcNow;
					DispatchQueue.GetMainQueue().ProcessSync(
						delegate()
						{
							Activity temp = this.Activity();
							this._bsdm.ActivityDidChange(temp);
							this._bsdm.BackupSetDownloaderDidFinish(this._activity.UUID);
						});
				});
		}
		
		public string GetErrorDomain() {
			return "BackupSetDownloaderErrorDomain";
		}
		
		/// <summary>
		/// Builds a fresh snapshot each call: the byte and file counters are passed twice, and the
		/// remaining fields are copied from the activity that started the download.
		/// </summary>
		public Activity Activity() {
			DispatchQueue.AssertOnMainThread();
			return new Activity(this._activity.CreatedDateUTC, DateTime.UtcNow, this._activity.DataVersion, this._activity.UUID, this._activity.Type, this._activity.SubType, "Downloading", this._bytes, this._files, 
					this._bytes, this._files, 0, 0, null, this._dateCompletedUtc, this._activity.SnapshotPath, 
					this._stopRequested, null, this._activity.BackupSetUUID, this._activity.BackupPlanDbId, this._activity.StorageLocationDbId, 
					this._activity.ActivityLogPath, this._activity.RemoteActivityLogDir, this._errors.Count, this._activity.RestoreFromDate, this._activity.SelectedKeys,
					this._activity.RestoreOption, this._activity.RestoreDestination, this._activity.PauseReason);
		}
		
		public void RequestStop() {
			this._stopRequested = true;
		}
		
		// Private
		
		private void Run() {
			FError error = null;
			this._succeeded = this.Run(ref error);
			if (this._succeeded) {
				log.Info("download of " + this._backupSetUUID + " to " + this._destination + " succeeded");
			} else {
				// A failed run that set no error still records one, so the error count in the
				// final snapshot is at least one on failure.
				if (error == null) { 
					error = new FError(this.GetErrorDomain(), -1, "unknown error");
				}
				this._errors.Add(error);
				this._activityLogger.WriteLine("Error: " + error.Description);
				log.Info("download of " + this._backupSetUUID + " to " + this._destination + " failed: " + error);
			}
		}
		
		private bool Run(ref FError error) {
			this._slfs = StorageLocationFS.New(this._storageLocation, this, ref error);
			if (this._slfs == null) { 
				return false;
			}
			
			string cloudSourceBackupSetDir = "/" + this._backupSetUUID;
			// The set lands in a subfolder named by its UUID under the destination, mirroring the
			// cloud path "/" + UUID.
			string localTargetBackupSetDir = this._destination + "/" + this._backupSetUUID;
			
			if (!this.CopyCloudDirToLocalDir(cloudSourceBackupSetDir, localTargetBackupSetDir, ref error)) {
				return false;
			}
			
			return true;
		}
		
		private bool CopyCloudDirToLocalDir(string theCloudDir, string theLocalDir, ref FError error) {
			// The local directory is made before listing, so an empty cloud directory still yields
			// an empty local one.
			if (!FileManager.SharedFileManager.EnsureDirectoryExists(theLocalDir, ref error)) {
				return false;
			}
			
			Dictionary<string, Item> cloudItems = this._slfs.ItemsByName(theCloudDir, this, ref error);
			if (cloudItems == null) {
				return false;
			}
			foreach (Item cloudItem in cloudItems.Values) {
				string childCloudPath = Strings.GetStringByAppendingPathComponent(theCloudDir, cloudItem.Name);
				string childLocalPath = Strings.GetStringByAppendingPathComponent(theLocalDir, cloudItem.Name);

				if (cloudItem.IsDirectory) {
					// Any failing child aborts the remaining siblings and every parent level,
					// leaving files already written in place.
					if (!this.CopyCloudDirToLocalDir(childCloudPath, childLocalPath, ref error)) {
						return false;
					}
				} else {
					if (!this.CopyCloudFileToLocalFile(childCloudPath, childLocalPath, ref error)) {
						return false;
					}
				}
			}
			
			return true;
		}
		
		private bool CopyCloudFileToLocalFile(string theCloudFile, string theLocalFile, ref FError error) {
			bool shouldCopy = false;
			// An existing local file is skipped without download or counting, so a rerun into the
			// same destination fetches only what is missing. Its size and contents are not
			// checked.
			if (!FileManager.SharedFileManager.ItemExistsAtPath(theLocalFile)) {
				shouldCopy = true;
			}
			
			if (shouldCopy) {
				byte[] data = this._slfs.ContentsOfFileAtRelativePath(theCloudFile, null, this, ref error);
				if (data == null) {
					return false;
				}

				if (!FileManager.SharedFileManager.WriteDataAtomicallyToFile(this._destination, data, theCloudFile, theLocalFile, ref error)) {
					return false;
				}
				log.Debug("wrote " + theCloudFile + " to " + theLocalFile);
				// Counters change under the lock; Activity reads them on the main thread.
				lock(this._currentFileLock) {
					++this._files;
					this._bytes += data.Length;
				}
				
				DateTime currentUTC = DateTime.UtcNow;
				// Reports at most about once every three seconds. With the last report at 100.0, a
				// file written at 102.5 gives 100.0 < 99.5, which is false, so no report. One
				// written at 103.5 gives 100.0 < 100.5, so it reports and moves the mark.
				if (this._lastUpdateTime < Dates.TimeIntervalSince1970(currentUTC) - 3) {
					this._lastUpdateTime = Dates.TimeIntervalSince1970(currentUTC);
					DispatchQueue.GetMainQueue().ProcessSync(
						delegate()
						{
							Activity temp = this.Activity();
							this._bsdm.ActivityDidChange(temp);
						});
				}
			}
			return true;
		}
		
		// OpDelegate
		public bool OpShouldContinue(ref FError error) {
			// Only the RequestStop flag decides. The AbortRequested code marks the failure as a
			// requested stop.
			if (this._stopRequested) {
				error = new FError(this.GetErrorDomain(), FErrorCode.AbortRequested, "abort requested");
				return false;
			}
			
			return true;
		}
		
		public void OpStatusMessageDidChange(object theObject, string theStatusMessage, long theObjectCount) {
		}
    }
}
