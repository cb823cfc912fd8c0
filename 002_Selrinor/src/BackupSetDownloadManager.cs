/*
 * Tracks running backup-set downloads on the main thread, keyed by activity UUID, and forwards
 * their progress to a delegate. StartBackupSetDownload refuses a second download of the same
 * backup set from the same storage location. Otherwise it registers a new BackupSetDownloader,
 * notifies the delegate and starts it. The downloader later reports progress through
 * ActivityDidChange and removes itself through BackupSetDownloaderDidFinish.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using log4net;

namespace Selrinor
{
	public class BackupSetDownloadManager
	{
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		private BackupSetDownloadManagerDelegate _delegate;
		/// <summary>
		/// Only changed on the main thread, as each mutating method asserts. An entry leaves on
		/// abort or on finish, whichever comes first.
		/// </summary>
		private Dictionary<string, BackupSetDownloader> _downloadersByActivityUUID = new Dictionary<string, BackupSetDownloader>();
		
		public BackupSetDownloadManager(BackupSetDownloadManagerDelegate theDelegate) {
			this._delegate = theDelegate;
		}
		
		public string GetErrorDomain() {
			return "BackupSetDownloadManagerErrorDomain";
		}
		
		public bool StartBackupSetDownload(Activity theActivity, ActivityLogger theActivityLogger, StorageLocation theStorageLocation, string theBackupSetUUID, string theDestination, ref FError error) {
			DispatchQueue.AssertOnMainThread();
			
			foreach (BackupSetDownloader bsd in this._downloadersByActivityUUID.Values) {
				if (bsd.StorageLocation.DbId.Value == theStorageLocation.DbId.Value && theBackupSetUUID.Equals(bsd.BackupSetUUID)) {
					error = new FError(this.GetErrorDomain(), -1, "Backup set is already being downloaded");
					return false;
				}
			}
			
			BackupSetDownloader bsdownloader = new BackupSetDownloader(theActivity, theActivityLogger, theStorageLocation, theBackupSetUUID, theDestination, this);
			// A reused activity UUID overwrites the earlier entry instead of failing.
			this._downloadersByActivityUUID[theActivity.UUID] = bsdownloader;

			this._delegate.DownloadActivityDidChange(theActivity);
			
			bsdownloader.Start();
			
			return true;
		}
		
		public void AbortBackupSetDownload(string theActivityUUID) {
			DispatchQueue.AssertOnMainThread();
			if (this._downloadersByActivityUUID.ContainsKey(theActivityUUID)) {
				// Removing the entry right after the stop request lets the same set be downloaded
				// again at once while the old downloader winds down. That downloader's later
				// finish call then removes nothing.
				this._downloadersByActivityUUID[theActivityUUID].RequestStop();
				this._downloadersByActivityUUID.Remove(theActivityUUID);
			}
		}
		
		public void ActivityDidChange(Activity theActivity) {
			this._delegate.DownloadActivityDidChange(theActivity);
		}
		
		public void BackupSetDownloaderDidFinish(string theActivityUUID) {
			DispatchQueue.AssertOnMainThread();
			this._downloadersByActivityUUID.Remove(theActivityUUID);
		}
	}
}
