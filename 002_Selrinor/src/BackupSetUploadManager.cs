/*
 * Tracks running backup-set uploads on the main thread, keyed by activity UUID, and relays their
 * progress to a delegate. StartBackupSetUpload rejects a second upload of the same local path to
 * the same storage location. Otherwise it registers and announces a new BackupSetUploader, then
 * starts it. The uploader reports progress through ActivityDidChange and removes itself through
 * BackupSetUploaderDidFinish.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using log4net;

namespace Selrinor
{
	public class BackupSetUploadManager
	{
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		private BackupSetUploadManagerDelegate _delegate;
		private Dictionary<string, BackupSetUploader> _uploadersByActivityUUID = new Dictionary<string, BackupSetUploader>();
		
		public BackupSetUploadManager(BackupSetUploadManagerDelegate theDelegate) {
			this._delegate = theDelegate;
		}
		
		public string GetErrorDomain() {
			return "BackupSetUploadManagerErrorDomain";
		}
		
		public bool StartBackupSetUpload(Activity theActivity, ActivityLogger theActivityLogger, StorageLocation theStorageLocation, string theLocalBackupSetPath, ref FError error) {
			DispatchQueue.AssertOnMainThread();
			
			foreach (BackupSetUploader bsu in this._uploadersByActivityUUID.Values) {
				// Paths are compared as exact strings, so two spellings of one folder count as
				// different sets.
				if (bsu.StorageLocation.DbId.Value == theStorageLocation.DbId.Value && theLocalBackupSetPath.Equals(bsu.LocalBackupSetPath)) {
					error = new FError(this.GetErrorDomain(), -1, "Backup set is already being uploaded");
					return false;
				}
			}

			BackupSetUploader bsuploader = new BackupSetUploader(theActivity, theActivityLogger, theStorageLocation, theLocalBackupSetPath, this);
			// A reused activity UUID overwrites the earlier entry instead of failing.
			this._uploadersByActivityUUID[theActivity.UUID] = bsuploader;

			this._delegate.UploadActivityDidChange(theActivity);
			
			bsuploader.Start();
			
			return true;
		}
		
		public void AbortBackupSetUpload(string theActivityUUID) {
			DispatchQueue.AssertOnMainThread();
			if (this._uploadersByActivityUUID.ContainsKey(theActivityUUID)) {
				this._uploadersByActivityUUID[theActivityUUID].RequestStop();
				// Removed right after the stop request, so a new upload of the same path may start
				// while the old one winds down. That uploader's later finish call removes nothing.
				this._uploadersByActivityUUID.Remove(theActivityUUID);
			}
		}
		
		public void ActivityDidChange(Activity theActivity) {
			this._delegate.UploadActivityDidChange(theActivity);
		}
		
		public void BackupSetUploaderDidFinish(string theActivityUUID) {
			DispatchQueue.AssertOnMainThread();
			this._uploadersByActivityUUID.Remove(theActivityUUID);
		}
	}
}
