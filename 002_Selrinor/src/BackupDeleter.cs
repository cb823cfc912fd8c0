/*
 * Deletes one backup plan's data from a storage location on a dedicated background thread, while a
 * second task reports progress to the Agent every three seconds. The constructor starts the thread
 * that drains a private dispatch queue. Start queues the whole job on that queue: it launches the
 * reporting loop, runs the deletion, sets the completion date and the finish flag, then waits for
 * the reporter's last snapshot. The deletion removes the plan's backupconfig.json first, then each
 * remaining item depth-first, then the plan directory, then the local cache, and for one provider
 * type the plan record on a remote service. The job writes the byte, file and error counters, and
 * the reporter reads them each time it builds a snapshot.
 */
using System;
using System.Collections.Generic;
using log4net;
using System.Reflection;
using System.Threading;

namespace Selrinor
{
	/// <summary>
	/// Acts as its own OpDelegate for every storage call, so those calls are never asked to stop
	/// and their status messages are discarded.
	/// </summary>
	public class BackupDeleter: OpDelegate
	{
		/// <summary>
		/// The Agent is held through a WeakReference so this object does not keep it reachable. The
		/// thread is marked background so it does not keep the process alive, and it processes this
		/// instance's queue for as long as ProcessEvents runs.
		/// </summary>
		public BackupDeleter(Activity theActivity, ActivityLogger theActivityLogger, StorageLocation theStorageLocation, string thePlanUUID, Agent theAgent) {
			_activity = theActivity;
			_activityLogger = theActivityLogger;
			this._sl = theStorageLocation;
			this._planUUID = thePlanUUID;
			this._agentRef = new WeakReference(theAgent);
			this._runQueue = new DispatchQueue();

			Thread t = new Thread(new ThreadStart(delegate() {
				_runQueue.ProcessEvents();
			}));
			t.IsBackground = true;
			t.Name = "BackupDeleter";
			t.Start();
		}
		
		/// <summary>
		/// Returns at once; the queued job runs on the thread started by the constructor.
		/// </summary>
		public void Start() {
			this._runQueue.ProcessAsync(delegate() {
				this._activityLogger.WriteLine("Delete activity started");

				this._activityLogger.WriteLine("Arq version " + Agent.GetAppVersion());
				
				this._activityLogger.WriteLine("Deleting backup " + this._planUUID + " from " + this._sl.Name);
				
				DispatchGroup statusReportingGroup = new DispatchGroup();
				// The reporting loop sleeps before each report, so the first snapshot goes out
				// about three seconds after start. It checks the finish flag only after reporting,
				// so even a run shorter than that produces one periodic report plus the final one
				// below.
				statusReportingGroup.DispatchAsync(delegate() {
					while (true) {
						Thread.Sleep(3 * 1000);
						
						DispatchQueue.GetMainQueue().ProcessSync(delegate() {
							Activity theActivity = this.Activity();
							((Agent)this._agentRef.Target).ActivityDidChange(theActivity);
						});
						
						if (this._runFinished) {
							break;
						}
					}
					
					// This final report is sent after the job has set the completion date, so the
					// Agent sees the finished state and the final counts.
					DispatchQueue.GetMainQueue().ProcessSync(delegate() {
						Activity theActivity = this.Activity();
						((Agent)this._agentRef.Target).ActivityDidChange(theActivity);
					});
					
					BackupDeleter.log.Debug("activity reporting loop exiting");
				}); // end status reporting dispatch
				
				// Runs the deletion on this thread. A failed result is only logged and counted, so
				// the finishing steps below run either way.
				this.Run();
				
				this._activityLogger.WriteLine("Arq delete activity ended");
				BackupDeleter.log.Info("Arq 5 delete job finished");
				// The completion date is set before the flag, so the reporter's last snapshot,
				// taken after it sees the flag, carries that date.
				this._dateCompletedUtc = DateTime.UtcNow;
				this._runFinished = true;
				
				// Blocks until the reporting loop has sent its final snapshot, so the queued job
				// does not end before it.
				statusReportingGroup.Wait();
				BackupDeleter.log.Debug("Arq 5 import job exiting thread");
			});
		}
		
		// OpDelegate method
		public bool OpShouldContinue(ref FError error) {
			// Never asks a storage operation to stop, so a deletion cannot be cancelled through
			// this delegate.
			return true;
		}

		public void OpStatusMessageDidChange(object theObject, string theStatusMessage, long theObjectCount) {
		}
		
		/// <summary>
		/// Turns a failed run into one logged line, one activity-log line and one added error.
		/// Per-item failures inside the run are counted separately and do not reach here.
		/// </summary>
		private void Run() {
			FError e = null;
			if (!this.Run(ref e)) {
				BackupDeleter.log.Error(e.Description);
				this._activityLogger.WriteLine(e.Description);
				this._errorCount++;
			}
		}
		
		/// <summary>
		/// Returns false only when the storage location cannot be opened, the plan directory cannot
		/// be listed, backupconfig.json cannot be removed, or the saved password is missing. Every
		/// other failure is counted in _errorCount, and the method carries on and returns true.
		/// </summary>
		private bool Run(ref FError error) {
			this._slfs = StorageLocationFS.New(this._sl, this, ref error);
			if (this._slfs == null) {
				return false;
			}
			
			// All paths are relative to the storage location root; for example, a plan UUID of abc
			// gives /abc.
			string bpPath = "/" + this._planUUID;
			
			Dictionary<string, Item> itemsByName = this._slfs.ItemsByName(bpPath, this, ref error);
			if (itemsByName == null) {
				return false;
			}

			// Delete backupconfig.json manually, and then the rest.
			// This is because we delete via StorageLocation APIs, which means plug-ins delete files with their own delete APIs,
			// which means that deleting lots of files might not happen in lexicographical order.
			// We want backupconfig.json to be deleted first so that if the delete fails in the middle,
			// restore won't restore the incomplete backup.
			
			if (itemsByName.ContainsKey(BACKUPCONFIG_FILENAME)) {
				string bcPath = Strings.GetStringByAppendingPathComponent(bpPath, BACKUPCONFIG_FILENAME);
				FError removeError = null;
				// A not-found result means the config is already gone, so it is logged and not
				// treated as a failure.
				if (!this._slfs.RemoveFileAtRelativePath(bcPath, null, this, ref removeError)) {
					if (removeError.Code != ERROR_CODE_FILE_NOT_FOUND) {
						error = removeError;
						return false;					
					} else {
						BackupDeleter.log.Debug(bcPath + " already gone");
					}
				}
			}

			FError subError = null;
			// Copies the listing and drops the config entry, which was handled above. Remove
			// simply returns false if the key is absent.
			Dictionary<string, Item> moreItemsByName = new Dictionary<string, Item>(itemsByName);
			moreItemsByName.Remove(BACKUPCONFIG_FILENAME);
			// Each top-level item is removed on its own, so a failure is logged and counted and
			// the loop moves on to the next item.
			foreach (string relativePath in moreItemsByName.Keys) {
				string p = Strings.GetStringByAppendingPathComponent(bpPath, relativePath);
				Item i = moreItemsByName[relativePath];
				if (!this.RemoveItem(i, p, ref subError)) {
					BackupDeleter.log.Error("failed to remove " + p + ": " + subError.Description);
					this._activityLogger.WriteLine(subError.Description);
					this._errorCount++;
				}
			}
			
			
			if (!this._slfs.RemoveDirectoryAtRelativePath(bpPath, this, ref subError)) {
				BackupDeleter.log.Error("error deleting " + bpPath + ": " + subError.Description);
				this._activityLogger.WriteLine(subError.Description);
				this._errorCount++;

				// don't return false; let cache directory get removed...
			} else {
				BackupDeleter.log.Debug("removed " + bpPath);
			}
			
			FError e3 = null;
			// Removes the local cached data for this storage location and plan, even if the remote
			// removals above had errors.
			if (!CachedFile.RemoveCacheDirForStorageLocationDbId((long)this._sl.DbId, this._planUUID, ref e3)) {
				BackupDeleter.log.Error("error deleting cached data for backup set " + this._planUUID + ": " + e3.Description);
				this._activityLogger.WriteLine(e3.Description);
				this._errorCount++;
			}

			// Only for this provider type is the plan also deleted from the remote service, which
			// needs the local license's computer serial and the storage location's saved password.
			if (this._sl.ProviderType.Equals("arqpremium")) {
				ArqLicense license = ArqLicense.NewFromLocalFile(ref e3);
				if (license == null) {
					this._activityLogger.WriteLine(e3.Description);
					this._errorCount++;
				} else {
					Secret sec = Secret.ExistingPasswordForStorageLocationId((long)this._sl.DbId, ref error);
					// A missing password ends the run with false, which the wrapper logs and
					// counts as one error.
					if (sec == null) {
						return false;
					}
					string p = sec.StringValue;
					ArqService arqService = new ArqService();
					if (!arqService.DeleteArqPremiumBackupPlan(p, this._planUUID, license.ComputerSerial, ref e3)) {
						this._activityLogger.WriteLine("Error deleting backup plan from service: " + e3.Description);
						this._errorCount++;
					}
				}
			}
			
			return true;
		}
		
		/// <summary>
		/// Removes depth-first: a directory's children go before the directory itself. Unlike the
		/// top-level loop, the first child failure stops this branch and is passed up through
		/// error. Items that are already gone count as removed.
		/// </summary>
		private bool RemoveItem(Item theItem, string theRelativePath, ref FError error) {
			if (theItem.IsDirectory) {
				FError subError = null;
				Dictionary<string, Item> itemsByName = this._slfs.ItemsByName(theRelativePath, this, ref subError);
				if (itemsByName == null) {
					if (subError.Code == ERROR_CODE_FILE_NOT_FOUND) {
						BackupDeleter.log.Debug(theRelativePath + " already gone");
						return true;
					}
					error = subError;
					return false;
				}
				
				foreach (string relativePath in itemsByName.Keys) {
					string p = Strings.GetStringByAppendingPathComponent(theRelativePath, relativePath);
					Item i = itemsByName[relativePath];
					if (!this.RemoveItem(i, p, ref error)) {
						return false;
					}
				}
				
				FError e3 = null;
				if (!this._slfs.RemoveDirectoryAtRelativePath(theRelativePath, this, ref e3)) {
					if (e3.Code != ERROR_CODE_FILE_NOT_FOUND) {
						error = e3;
						return false;
					} else {
						BackupDeleter.log.Debug(theRelativePath + " already gone");
					}
				}
			} else {
				FError e2 = null;
				if (!this._slfs.RemoveFileAtRelativePath(theRelativePath, null, this, ref e2)) {
					if (e2.Code != ERROR_CODE_FILE_NOT_FOUND) {
						error = e2;
						return false;
					} else {
						BackupDeleter.log.Debug(theRelativePath + " already gone");
					}
				}
				// Bytes and files are counted after the attempt, using the listed size, even when
				// the file was already gone.
				this._bytes += (long)theItem.FileSize;
				this._files++;
			}

			return true;
		}
		
		/// <summary>
		/// Builds a fresh snapshot for the Agent. Identity, paths and options are copied from the
		/// activity passed in, and the message is the fixed Deleting text. Bytes, files, completion
		/// date and error count are the current values.
		/// </summary>
		private Activity Activity() {
			return new Activity(this._activity.CreatedDateUTC,
			                    DateTime.UtcNow,
			                    this._activity.DataVersion,
			                    this._activity.UUID,
			                    this._activity.Type,
			                    this._activity.SubType,
			                    "Deleting",
			                    this._bytes,
			                    this._files,
			                    null,
			                    null,
			                    0L,
			                    0L,
				                null,
			                    this._dateCompletedUtc,
				                null,
				                false,
				                null,
			                    this._activity.BackupSetUUID,
			                    this._activity.BackupPlanDbId,
			                    this._activity.StorageLocationDbId,
			                    this._activity.ActivityLogPath,
			                    this._activity.RemoteActivityLogDir,
			                    this._errorCount,
			                    null,
			                    this._activity.SelectedKeys,
			                    this._activity.RestoreOption,
			                    this._activity.RestoreDestination,
			                    null);
		}
		
		private const string BACKUPCONFIG_FILENAME = "backupconfig.json";
		/// <summary>
		/// Error code this class compares against to treat an item that no longer exists as already
		/// deleted.
		/// </summary>
		private const int ERROR_CODE_FILE_NOT_FOUND = -2;
		
		private Activity _activity;
		private StorageLocation _sl;
		private string _planUUID;
		private StorageLocationFS _slfs;
		private ActivityLogger _activityLogger;
		private WeakReference _agentRef;
		/// <summary>
		/// Null until the run finishes; the snapshot passes it as the completion date.
		/// </summary>
		private DateTime? _dateCompletedUtc;
		private long _bytes;
		private long _files;
		private DispatchQueue _runQueue;
		private bool _runFinished;
		private long _errorCount;
		
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
	}
}
