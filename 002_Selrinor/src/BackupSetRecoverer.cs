/*
 * Restores deleted files of one backup set at a storage location on its own background thread,
 * while a reporting loop pushes a progress snapshot to the Agent every three seconds. Start queues
 * the job, and the job walks the set's directory tree recursively. It recovers and counts each
 * deleted file that still has version IDs, stopping at the first failure. After the walk it sets
 * the completion date and the finish flag, then waits for the reporter's last snapshot, whose
 * message then reads as complete.
 */
using System;
using System.Collections.Generic;
using log4net;
using System.Reflection;
using System.Threading;
using System.Linq;

namespace Selrinor
{
	public class BackupSetRecoverer: OpDelegate
	{
		/// <summary>
		/// Uses the same threading setup as BackupDeleter: a background thread drains this
		/// instance's queue, and the Agent is held through a weak reference.
		/// </summary>
		public BackupSetRecoverer(Activity theActivity, ActivityLogger theActivityLogger, StorageLocation theStorageLocation, string thePlanUUID, Agent theAgent) {
			this._activity = theActivity;
			this._activityLogger = theActivityLogger;
			this._sl = theStorageLocation;
			this._planUUID = thePlanUUID;
			this._agentRef = new WeakReference(theAgent);
			this._runQueue = new DispatchQueue();

			Thread t = new Thread(new ThreadStart(delegate() {
				_runQueue.ProcessEvents();
			}));
			t.IsBackground = true;
			t.Name = "BackupSetRecoverer";
			t.Start();
		}
		
		public void Start() {
			this._runQueue.ProcessAsync(delegate() {
				this._activityLogger.WriteLine("Recovery activity started");
				this._activityLogger.WriteLine("Arq version " + Agent.GetAppVersion());
				this._activityLogger.WriteLine("Recovering backup set " + this._planUUID + " from " + this._sl.Name);
				
				DispatchGroup statusReportingGroup = new DispatchGroup();
				statusReportingGroup.DispatchAsync(delegate() {
					while (true) {
						Thread.Sleep(3 * 1000);
						
						DispatchQueue.GetMainQueue().ProcessSync(delegate() {
							Activity theActivity = this.GetActivity();
							((Agent)this._agentRef.Target).ActivityDidChange(theActivity);
						});
						
						if (this._runFinished) {
							break;
						}
					}
					
					DispatchQueue.GetMainQueue().ProcessSync(delegate() {
						Activity theActivity = this.GetActivity();
						((Agent)this._agentRef.Target).ActivityDidChange(theActivity);
					});
					
					BackupSetRecoverer.log.Debug("recovery activity reporting loop exiting");
				}); // end status reporting dispatch
				
				this.Run();
				
				this._activityLogger.WriteLine("Arq recovery activity ended");
				BackupSetRecoverer.log.Info("recovery job finished");
				// The completion date is set before the flag, so the final snapshot switches its
				// message to the complete text.
				this._dateCompletedUtc = DateTime.UtcNow;
				this._runFinished = true;
				
				statusReportingGroup.Wait();
				BackupSetRecoverer.log.Debug("recovery job exiting thread");
			});
		}
		
		// OpDelegate method
		public bool OpShouldContinue(ref FError error) {
			// Never asks a storage call to stop, so recovery cannot be cancelled through this
			// delegate.
			return true;
		}

		public void OpStatusMessageDidChange(object theObject, string theStatusMessage, long theObjectCount) {
		}
		
		private void Run() {
			FError error = null;
			if (!this.Run(ref error)) {
				BackupSetRecoverer.log.Error(error.Description);
				this._activityLogger.WriteLine(error.Description);
				this._errorCount++;
			}
		}
		
		/// <summary>
		/// Returns false when the storage location cannot be opened or when any listing or recovery
		/// fails. The wrapper above logs that failure once and adds one error.
		/// </summary>
		private bool Run(ref FError error) {
			this._slfs = StorageLocationFS.New(this._sl, this, ref error);
			if (this._slfs == null) {
				return false;
			}
			
			string bsRelativePath = "/" + this._planUUID;
			if (!this.RecoverDeletedFilesAtRelativePath(bsRelativePath, ref error)) {
				return false;
			}
			return true;
		}
		
		/// <summary>
		/// Walks depth-first: each listing includes deleted entries, and directories are descended
		/// into whatever their state. The first failure anywhere aborts the whole walk with error
		/// set. Paths are built by plain concatenation; for example, /abc plus data gives
		/// /abc/data.
		/// </summary>
		private bool RecoverDeletedFilesAtRelativePath(string theRelativePath, ref FError error) {
			Dictionary<string, Item> includingDeletedItemsByName = this._slfs.ItemsByNameIncludingDeleted(theRelativePath, true, this, ref error);
			if (includingDeletedItemsByName == null) {
				return false;
			}
			
			foreach (KeyValuePair<string, Item> kv in includingDeletedItemsByName) {
				Item childItem = kv.Value;
				if (childItem.IsDirectory) {
					string childRelativePath = theRelativePath + "/" + kv.Key;
					if (!this.RecoverDeletedFilesAtRelativePath(childRelativePath, ref error)) {
						return false;
					}
				} else {
					// Only files marked deleted with at least one version ID are recovered. A
					// deleted file with a null or empty VersionIds array is skipped and is not
					// counted as an error.
					if (childItem.IsDeleted && childItem.VersionIds != null && childItem.VersionIds.Length > 0) {
						string childRelativePath = theRelativePath + "/" + kv.Key;
						BackupSetRecoverer.log.Info("recover: recovering " + childRelativePath);
						this._activityLogger.WriteLine("Recovering " + childRelativePath);
						
						if (!this._slfs.RecoverDeletedFileAtRelativePath(childRelativePath, childItem.VersionIds, this, ref error)) {
							return false;
						}
						// Counted only after a successful recovery; this is the file count the
						// snapshot reports.
						this._files++;
					}
				}
			}

			return true;
		}
		
		private Activity GetActivity() {
			// The message changes once the completion date is set. Bytes are always reported as
			// zero because only files are counted.
			string message = ((this._dateCompletedUtc != null) ? "Recovery complete" : "Recovering");
			return new Activity(this._activity.CreatedDateUTC,
			                    DateTime.UtcNow,
			                    this._activity.DataVersion,
			                    this._activity.UUID,
			                    this._activity.Type,
			                    this._activity.SubType,
			                    message,
			                    0L,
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
		
		private Activity _activity;
		private StorageLocation _sl;
		private string _planUUID;
		private StorageLocationFS _slfs;
		private ActivityLogger _activityLogger;
		private WeakReference _agentRef;
		private DateTime? _dateCompletedUtc;
		private long _files;
		private DispatchQueue _runQueue;
		private bool _runFinished;
		private long _errorCount;

		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
	}
}
