/*
 * Uploads a local backup set folder to a storage location on a dedicated background thread. It
 * walks subdirectories and sends every file to the matching path under "/" + the folder's name.
 * Start queues the work on the private run queue, and counters grow as files are written. Activity
 * snapshots are built on the main thread through ProcessSync, because Activity asserts it runs
 * there. The first failure ends the upload and is recorded. RequestStop makes OpShouldContinue
 * answer false with an abort error, and this object is passed as the OpDelegate to each storage
 * call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using log4net;

namespace Selrinor
{
	public class BackupSetUploader : OpDelegate
	{
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		
		private Activity _activity;
		private ActivityLogger _activityLogger;
		private StorageLocation _storageLocation;
		public StorageLocation StorageLocation { get { return _storageLocation; } }
		private StorageLocationFS _slfs;
		private LocalItemFS _localItemFS;
		private string _localBackupSetPath;
		public string LocalBackupSetPath { get { return _localBackupSetPath; } }
		private string _backupSetUUID;
		private BackupSetUploadManager _bsum;
		private long _bytes = 0;
		private long _files = 0;
		private DispatchQueue _runQueue;
		private readonly object _currentFileLock = new object();
		private bool _succeeded = false;
		private bool _stopRequested = false;
		private DateTime? _dateCompletedUtc = null;

		/// <summary>
		/// Seconds since 1970 of the last progress report. At 0, the first uploaded file always
		/// reports.
		/// </summary>
		private double _lastUpdateTime = 0;
		
		private List<FError> _errors = new List<FError>();
		
		public BackupSetUploader(Activity theActivity, 
							ActivityLogger theActivityLogger,
							StorageLocation theStorageLocation,
							string theLocalBackupSetPath,
							BackupSetUploadManager theBSUM) {
			this._activity = theActivity;
			this._activityLogger = theActivityLogger;
			this._storageLocation = theStorageLocation;
			this._localBackupSetPath = theLocalBackupSetPath;
			// The set UUID is the last component of the local path, so the folder must be named
			// after the set.
			this._backupSetUUID = Strings.GetLastPathComponent(theLocalBackupSetPath);
			this._bsum = theBSUM;
			this._localItemFS = new LocalItemFS(null, null);
			this._runQueue = new DispatchQueue();
			Thread thread = new Thread(new ThreadStart(
				delegate()
				{
					this._runQueue.ProcessEvents();
				}));
			// The thread only pumps the run queue. As a background thread it does not keep the
			// process alive.
			thread.IsBackground = true;
			thread.Start();
		}
		
		public void Start() {
			this._runQueue.ProcessAsync(
				delegate()
				{
					FError error = null;
					string windowsSource = Strings.GetWindowsPath(this._localBackupSetPath, ref error);
					if (windowsSource == null) {
						windowsSource = this._localBackupSetPath;
					}
					this._activityLogger.WriteLine("Upload activity started");
					this._activityLogger.WriteLine("Arq version " + Agent.GetAppVersion());
					this._activityLogger.WriteLine("Uploading backup set " + this._backupSetUUID + " to " + this._storageLocation.Name);
				
					DispatchQueue.GetMainQueue().ProcessSync(
						delegate()
						{
							Activity temp = this.Activity();
							this._bsum.ActivityDidChange(temp);
						});
					
					this.Run();
					log.Info("backup set upload finished");
					
					// Set before the final snapshot so that snapshot carries the completion time.
					// The manager drops the uploader only after that.
					this._dateCompletedUtc = DateTime.UtcNow;
					DispatchQueue.GetMainQueue().ProcessSync(
						delegate()
						{
							Activity temp = this.Activity();
							this._bsum.ActivityDidChange(temp);
							this._bsum.BackupSetUploaderDidFinish(this._activity.UUID);
						});
				});
		}
		
		public string GetErrorDomain() {
			return "BackupSetUploaderErrorDomain";
		}
		
		public Activity Activity() {
			DispatchQueue.AssertOnMainThread();
			// Unlike the download snapshot, the snapshot path and restore date are passed as null.
			// The byte and file counters are passed twice.
			return new Activity(this._activity.CreatedDateUTC, DateTime.UtcNow, this._activity.DataVersion, this._activity.UUID, this._activity.Type, this._activity.SubType, "Uploading", this._bytes, this._files, 
					this._bytes, this._files, 0, 0, null, this._dateCompletedUtc, null, this._stopRequested, null, 
					this._activity.BackupSetUUID, this._activity.BackupPlanDbId, this._activity.StorageLocationDbId, 
					this._activity.ActivityLogPath, this._activity.RemoteActivityLogDir, this._errors.Count, null, 
					this._activity.SelectedKeys, this._activity.RestoreOption, this._activity.RestoreDestination, this._activity.PauseReason);
		}
		
		public void RequestStop() {
			this._stopRequested = true;
		}
		
		// Private
		
		private void Run() {
			FError error = null;
			this._succeeded = this.Run(ref error);
			if (this._succeeded) {
				log.Info("upload of " + this._backupSetUUID + " to " + this._storageLocation.Name + " succeeded");
			} else {
				// Guarantees a recorded error on any failure, so the error count in the final
				// snapshot is at least one.
				if (error == null) { 
					error = new FError(this.GetErrorDomain(), -1, "unknown error");
				}
				this._errors.Add(error);
				this._activityLogger.WriteLine("Error: " + error.Description);
				log.Info("upload of " + this._backupSetUUID + " to " + this._storageLocation.Name + " failed: " + error);
			}
		}
		
		private bool Run(ref FError error) {
			this._slfs = StorageLocationFS.New(this._storageLocation, this, ref error);
			if (this._slfs == null) { 
				return false;
			}
			
			// One buffer is shared by every CreateFile call in the walk and disposed when the walk
			// ends, whether it succeeded or not.
			using (MemoryStream workBuffer = new MemoryStream()) {
				string sourceBackupSetDir = this._localBackupSetPath;
				string destBackupSetDir = "/" + this._backupSetUUID;

				if (!this.CopyLocalDirToCloudDir(sourceBackupSetDir, destBackupSetDir, workBuffer, ref error)) {
					return false;
				}
			}
			
			return true;
		}
		
		private bool CopyLocalDirToCloudDir(string theLocalDir, string theCloudDir, MemoryStream theWorkBuffer, ref FError error) {
			// A listing failure ends the walk. An empty folder uploads nothing and still succeeds.
			Dictionary<string, Item> localItems = this._localItemFS.ItemsByNameInDirectory(theLocalDir, this, ref error);
			if (localItems == null) {
				return false;
			}
			foreach (Item localItem in localItems.Values) {
				string childLocalPath = Strings.GetStringByAppendingPathComponent(theLocalDir, localItem.Name);
				string childCloudPath = Strings.GetStringByAppendingPathComponent(theCloudDir, localItem.Name);
				
				if (localItem.IsDirectory) {
					// A failing child stops the rest of the walk. Files already uploaded stay at
					// the storage location.
					if (!this.CopyLocalDirToCloudDir(childLocalPath, childCloudPath, theWorkBuffer, ref error)) {
						return false;
					}
				} else {
					if (!this.CopyLocalFileToCloudFile(childLocalPath, childCloudPath, theWorkBuffer, ref error)) {
						return false;
					}
				}
			}
			
			return true;
		}
		
		private bool CopyLocalFileToCloudFile(string theLocalFile, string theCloudFile, MemoryStream theWorkBuffer, ref FError error) {
			// Every file is read whole into memory and sent, with no check for whether it already
			// exists remotely.
			byte[] data = this._localItemFS.ContentsOfFile(theLocalFile, null, this, ref error);
			if (data == null) {
				return false;
			}

			if (this._slfs.CreateFile(theLocalFile, data, theCloudFile, null, null, theWorkBuffer, null, this, ref error) == null) {
				return false;
			}
			log.Debug("wrote " + theLocalFile + " to " + theCloudFile);
			// Counters change under the lock; Activity reads them on the main thread.
			lock(this._currentFileLock) {
				++this._files;
				this._bytes += data.Length;
			}
			
			DateTime currentUTC = DateTime.UtcNow;
			// Throttles reports to about one per three seconds. With the last report at 200.0, a
			// time of 202.0 gives 200.0 < 199.0, which is false. A time of 203.5 gives 200.0 <
			// 200.5, so it reports and moves the mark.
			if (this._lastUpdateTime < Dates.TimeIntervalSince1970(currentUTC) - 3) {
				this._lastUpdateTime = Dates.TimeIntervalSince1970(currentUTC);
				DispatchQueue.GetMainQueue().ProcessSync(
					delegate()
					{
						Activity temp = this.Activity();
						this._bsum.ActivityDidChange(temp);
					});
			}
			return true;
		}
		
		// OpDelegate
		public bool OpShouldContinue(ref FError error) {
			// Only the RequestStop flag decides. The AbortRequested code tells a requested stop
			// apart from other failures.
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
