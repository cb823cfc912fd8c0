/*
 * Builds a monitoring snapshot of backup plans and manages the backup plan lifecycle: loading,
 * saving, deactivating and deleting plans, deleting or recovering backup sets and records, and
 * adopting existing backup sets found at a storage location. Most steps follow one error
 * convention: a method returns null or false and fills the ref FError, and code -2 marks "not
 * found," which several callers accept as a normal outcome. SaveBackupPlan is the central write
 * path; deactivation, deletion and every adoption route go through it, so they all get its
 * delegate notifications, wake-event handling, key cleanup and schedule recheck. Adoption picks
 * one of three readers from the files in the backup set folder, then saves the plan before storing
 * its derived encryption key under the new row id.
 */
using System;
using System.Collections.Generic;
using log4net;
using Newtonsoft.Json.Linq;
using System.Data.Common;
using System.Threading;
using Newtonsoft.Json;
using System.Text;
using System.Linq;
using System.Globalization;

namespace Selrinor {
	public partial class ArqServer : AgentDelegate, FenneDorConfigDelegate {

        // status/stats support

        // Builds a JSON-serialisable snapshot of the backup/storage-location config,
        // latest activities and per-backup-set totals. Intended for external monitoring.
        public Dictionary<string, object> StatsJSON(ref FError error) {
            // This scratch error is shared by every optional step below, whose failures are only
            // logged; the caller's error is set only by the config and plan loads, which abort the
            // whole snapshot.
            FError myError = null;

            // app-level config.
            FenneDorConfig config = FenneDorConfig.NewFromFile(ref error);
            if (config == null) {
                return null;
            }

            // active backup plans and their latest backup activities.
            List<BackupPlan> plans = ActiveBackupPlans(ref error);
            if(plans == null) {
                return null;
            }
            // A failure here does not abort the snapshot: the activity list becomes empty, and
            // each plan's latestActivity is then JSON null.
            List<Activity> latestActivities = LatestBackupActivities(ref myError);
            if(latestActivities == null) {
                log.Error("stats: error loading latest backup activities: " + (myError == null ? "" : myError.ToString()));
                latestActivities = new List<Activity>();
            }
            // map backup plan id -> latest activity.
            Dictionary<long, Activity> activityForPlanId = new Dictionary<long, Activity>();
            // If two activities share a plan id, the one later in the list overwrites the earlier
            // one in the map. Activities with no plan id are dropped.
            foreach(Activity activity in latestActivities) {
                if(activity.BackupPlanDbId != null) {
                    activityForPlanId[(long)activity.BackupPlanDbId] = activity;
                }
            }

            List<object> backupPlans = new List<object>();
            long totalStoredBytes = 0;
            DateTime? latestOverallBackupDateUtc = null;
            bool anyPlanNeverBackedUp = false;

            // Each plan becomes one dictionary. Keys whose data cannot be read are left out
            // (storedBytes, backupRecordCount, containedFilesCount, totalSize) or set to null
            // (destination, latestActivity), so consumers must allow for both.
            foreach(BackupPlan plan in plans) {
                Dictionary<string, object> pj = new Dictionary<string, object>();
                pj["uuid"] = plan.PlanUUID;
                pj["name"] = plan.Name != null ? plan.Name : "";
                // The ternary is cast to object so a null LastBackedUpUtc is stored as JSON null
                // rather than failing to type-check against the string branch.
                pj["lastBackedUp"] = plan.LastBackedUpUtc != null ? StatsISO8601((DateTime)plan.LastBackedUpUtc) : (object)null;
                pj["schedule"] = plan.ScheduleJSON;

                // A plan with no LastBackedUpUtc sets the flag that makes the top-level
                // lastBackedUp null. Plans with a date feed latestOverallBackupDateUtc.
                if(plan.LastBackedUpUtc == null) {
                    anyPlanNeverBackedUp = true;
                } else if(latestOverallBackupDateUtc == null || plan.LastBackedUpUtc < latestOverallBackupDateUtc) {
                    latestOverallBackupDateUtc = plan.LastBackedUpUtc;
                }

                // storage location.
                StorageLocation sl = null;
                // A plan with no storage location id skips the lookup, so sl stays null and is
                // logged and reported like a failed lookup.
                if(plan.StorageLocationDbId != null) {
                    sl = StorageLocationWithDbId((long)plan.StorageLocationDbId, ref myError);
                }
                if(sl == null) {
                    log.Error("stats: error loading storage location for plan " + plan.PlanUUID + ": " + (myError == null ? "" : myError.ToString()));
                    pj["destination"] = null;
                } else {
                    pj["destination"] = new Dictionary<string, object>() {
                        {"name", sl.Name != null ? sl.Name : ""},
                        {"type", sl.ProviderType != null ? sl.ProviderType : ""},
                    };
                }

                // backup set storage figures.
                if(plan.BackupSetIsInitialized && sl != null) {
                    // Exceptions from opening or reading the backup set database are caught per
                    // plan, so one broken set only drops that plan's figures and the loop
                    // continues.
                    try {
                        using(BackupSetDB backupSetDB = BackupSetDB.New((long)sl.DbId, plan.PlanUUID, sl.ProviderType, ref myError)) {
                            if(backupSetDB == null) {
                                log.Debug("stats: couldn't open BackupSetDB for plan " + plan.PlanUUID + ": " + (myError == null ? "" : myError.ToString()));
                            } else {
                                long? storedBytes = backupSetDB.TotalStoredBytes(ref myError);
                                if(storedBytes == null) {
                                    log.Error("stats: error getting TotalStoredBytes for plan " + plan.PlanUUID + ": " + (myError == null ? "" : myError.ToString()));
                                } else {
                                    pj["storedBytes"] = (long)storedBytes;
                                    // Only plans whose TotalStoredBytes was read add to the total,
                                    // so the top-level figure can undercount when a read fails.
                                    totalStoredBytes += (long)storedBytes;
                                }
                                BackupRecordTotals totals = backupSetDB.GetBackupRecordTotals(ref myError);
                                if(totals == null) {
                                    log.Error("stats: error getting backup record totals for plan " + plan.PlanUUID + ": " + (myError == null ? "" : myError.ToString()));
                                } else {
                                    pj["backupRecordCount"] = totals.BackupRecordCount;
                                    if(totals.ContainedFilesCount != null) {
                                        pj["containedFilesCount"] = (long)totals.ContainedFilesCount;
                                    }
                                    if(totals.TotalSize != null) {
                                        pj["totalSize"] = (long)totals.TotalSize;
                                    }
                                }
                            }
                        }
                    } catch(Exception bse) {
                        log.Error("stats: error reading backup set db for plan " + plan.PlanUUID + ": " + bse);
                    }
                }

                // latest backup activity (nullable fields: latestActivity may be absent/JSON null for plans with no backup activity).
                Activity latestActivity = null;
                if(plan.PlanDbId != null) {
                    activityForPlanId.TryGetValue((long)plan.PlanDbId, out latestActivity);
                }
                pj["latestActivity"] = latestActivity != null ? StatsActivityJSON(latestActivity) : null;

                backupPlans.Add(pj);
            }

            // Top-level document. schemaVersion is a fixed 1; all timestamps use the same
            // millisecond UTC format from StatsISO8601.
            Dictionary<string, object> ret = new Dictionary<string, object>();
            ret["schemaVersion"] = 1;
            ret["generatedAt"] = StatsISO8601(DateTime.UtcNow);
            ret["arqVersion"] = Agent.GetAppVersion();
            ret["autoUpdate"] = config.AutoUpdate;
            ret["appPasswordIsSet"] = config.AppPasswordIsSet();
            ret["lastBackedUp"] = (anyPlanNeverBackedUp || latestOverallBackupDateUtc == null) ? (object)null : StatsISO8601((DateTime)latestOverallBackupDateUtc);
            ret["totalStoredBytes"] = totalStoredBytes;
            ret["backupPlans"] = backupPlans;

            return ret;
        }

        private static string StatsISO8601(DateTime theDate) {
            // Utc values pass through, Unspecified values are relabelled as UTC without shifting
            // the clock, and Local values are converted. A Local time one hour ahead of UTC
            // therefore comes out one hour earlier, while the same value marked Unspecified would
            // not change.
            DateTime utc = theDate.Kind == DateTimeKind.Utc ? theDate : (theDate.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(theDate, DateTimeKind.Utc) : theDate.ToUniversalTime());
            // Invariant culture keeps the digits and separators fixed whatever the machine's
            // locale. The quoted T and Z are literal characters.
            return utc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Converts one activity into its stats dictionary and loads a bounded list of its stored
        /// errors. A failed error lookup is logged and yields an empty errors array, never null.
        /// </summary>
        private Dictionary<string, object> StatsActivityJSON(Activity theActivity) {
            Dictionary<string, object> ret = new Dictionary<string, object>();

            ret["startedAt"] = StatsISO8601(theActivity.CreatedDateUTC);
            ret["finishedAt"] = theActivity.FinishedDateUTC != null ? StatsISO8601((DateTime)theActivity.FinishedDateUTC) : (object)null;
            ret["aborted"] = theActivity.Aborted;
            ret["filesProcessed"] = theActivity.CountOfFiles;
            ret["bytesProcessed"] = theActivity.CountOfBytes;
            ret["errorCount"] = theActivity.ErrorCount;

            // errors themselves are stored in the activity error table, keyed by activity uuid;
            // pull up to STATS_MAX_ERRORS of them so external monitoring can see what actually went wrong.
            ret["maxErrorSeverity"] = theActivity.ErrorCount == 0 ? "None" : new ActivityError { Severity = theActivity.MaxErrorSeverity }.SeverityLabel;
            FError myError = null;
            List<ActivityError> activityErrors = ActivityErrorsForActivityUUID(theActivity.UUID, STATS_MAX_ERRORS, ref myError);
            List<Dictionary<string, object>> errors = new List<Dictionary<string, object>>();
            if(activityErrors == null) {
                log.Error("stats: error loading activity errors for " + theActivity.UUID + ": " + (myError == null ? "" : myError.ToString()));
            } else {
                foreach(ActivityError ae in activityErrors) {
                    Dictionary<string, object> err = new Dictionary<string, object>();
                    err["severity"] = ae.SeverityLabel;
                    err["message"] = ae.ErrorMessage != null ? ae.ErrorMessage : "";
                    if(ae.LocalPath != null) {
                        // path is added only when the error has a local path, so consumers must
                        // treat it as optional.
                        err["path"] = ae.LocalPath;
                    }
                    errors.Add(err);
                }
            }
            ret["errors"] = errors;

            return ret;
        }

        // backup plans.
		public BackupPlan BackupPlanWithDbId(long theDbId, ref FError error) {
			// The query runs inside the lambda passed to InDatabase; ret and myError are captured
			// so the result and any error can be read after the call returns.
			BackupPlan ret = null;
			FError myError = null;
			this._dbq.InDatabase((ArqDatabase db) => {
				using(ArqResultSet rs = db.ExecuteQuery("SELECT * FROM backup_plans WHERE id = ? ORDER BY id", new List<object>() { theDbId })) {
					if(rs == null) {
						myError = db.LastError();
						return;
					}
					if(!rs.Next()) {
						// Code -2 is this file's "not found" convention, which callers such as
						// DeleteBackupRecord and the adoption readers test for.
						myError = new FError(GetErrorDomain(), -2, "backup plan not found");
						return;
					}
					ret = BackupPlan.New(rs, ref myError);
				}
			});
			// The caller's error is written only on failure, so a successful lookup leaves any
			// earlier error value in place.
			if(ret == null) {
				error = myError;
			}
			return ret;
		}

		/// <summary>
		/// Convenience overload that always marks the saved row for sync.
		/// </summary>
		public BackupPlan SaveBackupPlan(BackupPlan theBackupPlan, ref FError error) {
			return this.SaveBackupPlan(theBackupPlan, true, ref error);
		}

		// Saves the plan; when setSyncNeeded is true, the row is flagged sync_needed.
		public BackupPlan SaveBackupPlan(BackupPlan theBackupPlan, bool setSyncNeeded, ref FError error) {
			if(theBackupPlan == null) {
				error = new FError(GetErrorDomain(), -1, "cannot save; backup plan is nil");
				return null;
			}

			FError myError = null;
			BackupPlan ret = null;

			// validation
			if(theBackupPlan.PlanDbId != null) {
				// An existing plan must still exist in the database; a missing row returns here
				// with the lookup's error (-2 when it is not found).
				BackupPlan oldBackupPlan = this.BackupPlanWithDbId((long)theBackupPlan.PlanDbId, ref error);
				if(oldBackupPlan == null) {
					return null;
				}
				// ensure the planUUID has not changed.
				if(!theBackupPlan.PlanUUID.Equals(oldBackupPlan.PlanUUID)) {
					error = new FError(GetErrorDomain(), -1, "changing the planUUID is not allowed");
					return null;
				}
			}

			// AddBackupPlan writes the real backup_plans columns (json, active, storage_location_id,
			// last_backed_up, sync_needed) in one transaction.
			ret = this.AddBackupPlan(theBackupPlan, setSyncNeeded, ref error);

			// AddBackupPlan's result is used only for its PlanDbId; a failed re-read also makes
			// the save return null.
			if(ret != null) {
				// The plan is re-read from the database so callers and delegates get the stored
				// values, including the new row id and the updated_time written above, not the
				// object passed in.
				ret = this.BackupPlanWithDbId((long)ret.PlanDbId, ref error);
			}
			if(ret == null) {
				return null;
			}
			// Whether the plan arrived with a PlanDbId decides between the modified and added
			// notifications, so a new plan must be passed with a null PlanDbId.
			if(this.Delegate != null) {
				if(theBackupPlan.PlanDbId != null) {
					this.Delegate.ArqServerBackupPlanWasModified(ret);
				} else {
					this.Delegate.ArqServerBackupPlanWasAdded(ret);
				}
			}
			// Only active plans that wake for backup get a scheduled power event, based on the
			// last session end recorded in PlanLasts. A failure reading PlanLasts or scheduling
			// makes the method return null even though the plan row was already saved.
			if(ret.Active && ret.WakeForBackup) {
				PlanLasts planLasts = PlanLasts.New((long)ret.PlanDbId, ref error);
				if(planLasts == null) {
					return null;
				}
				DateTime? planLastSessionEndDateUtc = planLasts.LastSessionEndDateUtc;
				if(!this.ScheduleNextPowerEventForBackupPlan(ret, planLastSessionEndDateUtc, ref error)) {
					return null;
				}
			} else {
				// set power event to not wake for this backup plan,
				// by resetting the wake time.
				this.CancelWakeEvent((long)ret.PlanDbId);
			}
			if(!ret.Active) {
				// Deactivating a plan removes its stored derived encryption key; an adopted plan
				// would need the key saved again after reactivation.
				if(!Secret.DeleteDerivedEncryptionKeyForBackupPlanDbId((long)ret.PlanDbId, ref error)) {
					return null;
				}
			}
			// Schedules are rechecked, and a running backup of a modified plan restarted, on the main
			// queue, synchronously, so both match the saved plan before this method returns.
			DispatchQueue.GetMainQueue().ProcessSync(() => {
				this._agent.CheckBackupSchedules();
				// Only an edited plan triggers BackupPlanWasModified on the agent; newly added
				// plans only get the schedule recheck.
				if(theBackupPlan.PlanDbId != null) {
					this._agent.BackupPlanWasModified(ret);
				}
			});
			return ret;
		}

		/// <summary>
		/// Deactivates any active backup plan whose storage location is inactive or doesn't
		/// exist. Such plans can't run, so they'd otherwise sit there looking
		/// active while never backing anything up.
		/// </summary>
		private bool DeactivateBackupPlansWithInactiveStorageLocations(ref FError error) {
			// Both lists are loaded once up front, and membership is checked by storage location
			// id through a HashSet.
			List<BackupPlan> activePlans = this.ActiveBackupPlans(ref error);
			if(activePlans == null) {
				return false;
			}
			List<StorageLocation> activeStorageLocations = this.ActiveStorageLocations(ref error);
			if(activeStorageLocations == null) {
				return false;
			}
			HashSet<long> activeStorageLocationDbIds = new HashSet<long>();
			foreach(StorageLocation sl in activeStorageLocations) {
				activeStorageLocationDbIds.Add((long)sl.DbId);
			}
			foreach(BackupPlan plan in activePlans) {
				// A plan with a null storage location id is always deactivated, because it can
				// never match an active location.
				if(plan.StorageLocationDbId != null && activeStorageLocationDbIds.Contains((long)plan.StorageLocationDbId)) {
					continue;
				}
				// When the id is null, Nullable ToString yields an empty string, so the message
				// simply shows no id.
				log.Info("deactivating backup plan " + plan.PlanUUID + " (" + plan.Name + "): storage location "
						+ plan.StorageLocationDbId.ToString() + " is inactive or missing");
				plan.Active = false;
				plan.UpdatedDateUtc = DateTime.UtcNow;
				// Each deactivation goes through the full save path, which also cancels the wake
				// event and deletes the derived key. The loop stops at the first failed save,
				// leaving earlier plans already deactivated.
				if(this.SaveBackupPlan(plan, ref error) == null) {
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Deletion is a soft delete: the row stays with Active false. Cache and PlanLasts cleanup
		/// failures are only logged, and the plan is re-read before the final notification.
		/// </summary>
		public bool DeleteBackupPlan(long theDbId, ref FError error) {
			BackupPlan backupPlan = this.BackupPlanWithDbId(theDbId, ref error);
			if(backupPlan == null) {
				return false;
			}
			// must happen before Active is set to false
			DispatchQueue.GetMainQueue().ProcessSync(() => {
				this._agent.StopBackup(backupPlan);
			});
			// simply set active to false.
			backupPlan.Active = false;
			backupPlan.UpdatedDateUtc = DateTime.UtcNow;
			backupPlan = this.SaveBackupPlan(backupPlan, ref error);
			if(backupPlan == null) {
				return false;
			}

			FError e = null;
			// A fresh error variable is used for each cleanup step so one logged failure does not
			// leak into the next message or into the caller's error.
			if(!this.ClearCacheForBackupPlan(backupPlan, ref e)) {
				log.Error("error deleting cache data for backup plan " + backupPlan.PlanUUID + ": " + e.Description);
			}
			e = null;
			if(!PlanLasts.DeleteForId(theDbId, ref e)) {
				log.Error("error deleting lasts for backup plan " + theDbId + ": " + e.Description);
			}
			// The re-read gives the delegate the stored row after cleanup rather than the object
			// returned by the save.
			backupPlan = this.BackupPlanWithDbId(theDbId, ref error);
			if(backupPlan == null) {
				return false;
			}
			if(this.Delegate != null) {
				this.Delegate.ArqServerBackupPlanWasModified(backupPlan);
			}
			return true;
		}

		/// <summary>
		/// Clears the storage location's item id cache and then the local cached-file directory for
		/// this plan, stopping at the first failure.
		/// </summary>
		private bool ClearCacheForBackupPlan(BackupPlan backupPlan, ref FError error) {
			// The cast requires the plan to have a storage location id.
			StorageLocation sl = this.StorageLocationWithDbId((long)backupPlan.StorageLocationDbId, ref error);
			if(sl == null) {
				return false;
			}
			StorageLocationFS slFS = StorageLocationFS.New(sl, null, ref error);
			if(slFS == null) {
				return false;
			}
			if(!slFS.ClearItemIdCache(ref error)) {
				return false;
			}
			if(!CachedFile.RemoveCacheDirForStorageLocationDbId((long)backupPlan.StorageLocationDbId, backupPlan.PlanUUID, ref error)) {
				return false;
			}
			return true;
		}

		/// <summary>
		/// Refuses managed storage locations, then records a "delete" activity in the Initializing
		/// state before handing the work to the agent. The inserted activity is returned so the
		/// caller can follow its progress.
		/// </summary>
		public Activity DeleteBackupSet(long theStorageLocationDbId, string theBackupSetUUID, ref FError error) {
			StorageLocation sl = this.StorageLocationWithDbId(theStorageLocationDbId, ref error);
			if(sl == null) {
				return null;
			}
			if(sl.Managed) {
				error = new FError(GetErrorDomain(), -1, "This data belongs to a managed storage location and cannot be deleted here.");
				return null;
			}

			DateTime startDate = DateTime.UtcNow;
			string uuid = Strings.StringWithRandomUUID();
			ActivityLogger actLogger = ActivityLogger.NewRestoreLogger(theBackupSetUUID, startDate, uuid);
			Activity activity = new Activity(startDate, startDate, Activity.CURRENT_DATA_VERSION, uuid, "delete", "", "Initializing", 0, 0, null, null, 0, 0, null, null, null, false, null, theBackupSetUUID, null, null, actLogger.LocalLogPath, actLogger.RemoteLogDir, 0, null, null, null, null, null);

			// The activity row is inserted before the agent is called; if the insert fails, no
			// delete is started.
			if(!this.InsertActivity(activity, ref error)) {
				return null;
			}

			this._agent.DeleteBackupSet(activity, actLogger, sl, theBackupSetUUID);
			return activity;
		}

		/// <summary>
		/// Same sequence as DeleteBackupSet with a "recover" activity, limited to Google Cloud
		/// Storage and S3 locations.
		/// </summary>
		public Activity RecoverDeletedBackupSet(long theStorageLocationDbId, string theBackupSetUUID, ref FError error) {
			StorageLocation sl = this.StorageLocationWithDbId(theStorageLocationDbId, ref error);
			if(sl == null) {
				return null;
			}
			if(sl.ProviderType != ProviderType.GOOGLE_CLOUD_STORAGE && sl.ProviderType != ProviderType.S3) {
				error = new FError(GetErrorDomain(), -1, "Recovery is only supported for Google Cloud Storage and S3.");
				return null;
			}

			DateTime startDate = DateTime.UtcNow;
			string uuid = Strings.StringWithRandomUUID();
			ActivityLogger actLogger = ActivityLogger.NewDeleteLogger(theBackupSetUUID, startDate, uuid);
			Activity activity = new Activity(startDate, startDate, Activity.CURRENT_DATA_VERSION, uuid, "recover", "", "Initializing", 0, 0, null, null, 0, 0, null, null, null, false, null, theBackupSetUUID, null, null, actLogger.LocalLogPath, actLogger.RemoteLogDir, 0, null, null, null, null, null);

			if(!this.InsertActivity(activity, ref error)) {
				return null;
			}

			this._agent.RecoverDeletedBackupSet(activity, actLogger, sl, theBackupSetUUID);
			return activity;
		}

		/// <summary>
		/// Removes one backup record file from storage and, when an active plan uses this backup
		/// set on this location, also removes its row from the backup set database.
		/// </summary>
		public bool DeleteBackupRecord(long theStorageLocationDbId, string theBackupPlanUUID, string theBackupFolderUUID, DateTime theCreationDateUtc, ref FError error) {
			StorageLocation sl = this.StorageLocationWithDbId(theStorageLocationDbId, ref error);
			if(sl == null) {
				return false;
			}
			if(sl.Managed) {
				error = new FError(GetErrorDomain(), -1, "This data belongs to a managed storage location and cannot be deleted here.");
				return false;
			}

			StorageLocationFS storageLocationFS = StorageLocationFS.New(sl, null, ref error);
			if(storageLocationFS == null) {
				return false;
			}

			// does the backup plan exist (meaning it's active?)
			List<BackupPlan> activeBackupPlans = this.ActiveBackupPlans(ref error);
			if(activeBackupPlans == null) {
				return false;
			}
			BackupPlan backupPlan = null;
			// A plan matches only if both its UUID and its storage location id agree; otherwise
			// backupPlan stays null and only the file is removed.
			foreach(BackupPlan plan in activeBackupPlans) {
				if(plan.PlanUUID.Equals(theBackupPlanUUID)) {
					if((long)plan.StorageLocationDbId == theStorageLocationDbId) {
						backupPlan = plan;
						break;
					}
				}
			}

			// remove the backup record
			string relPath = BackupRecord.RelativePathFor(theBackupPlanUUID, theBackupFolderUUID, theCreationDateUtc);
			// The remote file is removed first, so a later database failure returns false after
			// the file is already gone.
			if(!storageLocationFS.RemoveFileAtRelativePath(relPath, null, null, ref error)) {
				return false;
			}

			// if the backup plan is active, remove the record from its backup set DB too.
            bool latestBackupRecord = false;
            if(backupPlan != null) {
			    using(BackupSetDB backupSetDB = BackupSetDB.New(theStorageLocationDbId, theBackupPlanUUID, sl.ProviderType, ref error)) {
				    if(backupSetDB == null) {
					    return false;
				    }

				    // A set whose database is not initialized has no rows to update, so only the
				    // file removal applies.
				    bool? backupSetIsInitialized = backupSetDB.IsInitialized(ref error);
				    if(backupSetIsInitialized == null) {
                        return false;
				    }
                    if((bool)backupSetIsInitialized) {
				        // is this the latest backup record?
                        FError latestErr = null;
				        // The latest record path is read before deleting the row; afterwards the
				        // latest record would be a different one.
				        string latestRecordPath = backupSetDB.RelativePathOfLatestBackupRecordForBackupFolderUUID(theBackupFolderUUID, false, ref latestErr);
				        if(latestRecordPath == null) {
					        // no latest record is fine.
					        if(latestErr.Code != -2) {
						        error = latestErr;
						        return false;
					        }
				        } else {
                            latestBackupRecord = latestRecordPath.Equals(relPath);
                        }
				        // remove the record in the DB
                        FError recordDBError = null;
				        // A -2 from the row delete means the record was not in the database, which
				        // counts as success.
				        if(!backupSetDB.DeleteBackupRecordWithRelativePath(relPath, ref recordDBError) && recordDBError.Code != -2) {
					        error = recordDBError;
					        return false;
				        }
                    }
			    }
            }

            // notify that backup plan needs to reload list of backups.
            this.Delegate?.ArqServerBackupRecordWasDeleted(theStorageLocationDbId, theBackupPlanUUID, theBackupFolderUUID, theCreationDateUtc);
            if(latestBackupRecord) {
                log.Debug("user deleted latest backup record; rescan all files");
                // Deleting the latest record triggers a rescan by queuing the root path as
                // changed.
                FileChangeListener.Shared.AddChangedPath("/");
            }
		    return true;
        }

		// Refuses to adopt a backup set that an active backup plan is already writing to —
		// adopting one again would create a second backup plan writing to the same data.
		private bool ValidateNoActiveBackupPlan(string thePlanUUID, long? theStorageLocationDbId, ref FError error) {
			// Missing inputs cannot match any plan, so they pass.
			if(thePlanUUID == null || theStorageLocationDbId == null) {
				return true;
			}
			List<BackupPlan> activeBackupPlans = this.ActiveBackupPlans(ref error);
			if(activeBackupPlans == null) {
				return false;
			}
			foreach(BackupPlan plan in activeBackupPlans) {
				// Both a matching plan UUID and a matching storage location id are needed; the
				// long? comparison is false when the plan has no location id.
				if(thePlanUUID.Equals(plan.PlanUUID) && plan.StorageLocationDbId == theStorageLocationDbId) {
					error = new FError(GetErrorDomain(), -1, "Arq is already backing up to this backup set with backup plan \"" + plan.Name + "\". Adopting it again would create a second backup plan writing to the same data.");
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Detects the backup set format from the names in its top-level folder and hands off to
		/// the matching adopter. The checks run in order and the first match wins:
		/// backupfolders.json first, then snapshots, blobs, blobpacks or treepacks, then buckets.
		/// </summary>
		public BackupPlan AdoptOtherBackup(long theStorageLocationDbId, string theBackupSetUUID, string theEncryptionPassword, bool theValidateEncryptionPassword, ref FError error) {
			StorageLocation sl = this.StorageLocationWithDbId(theStorageLocationDbId, ref error);
			if(sl == null) {
				return null;
			}
			// This early check uses the backup set UUID. The readers check again once the plan's
			// own UUID and location are known.
			if(!this.ValidateNoActiveBackupPlan(theBackupSetUUID, theStorageLocationDbId, ref error)) {
				return null;
			}

			StorageLocationFS storageLocationFS = StorageLocationFS.New(sl, null, ref error);
			if(storageLocationFS == null) {
				return null;
			}

			// The folder listing is keyed by item name, so presence checks are dictionary lookups.
			Dictionary<string, Item> itemsForBackupSetFolder = storageLocationFS.ItemsByName("/" + theBackupSetUUID, null, ref error);
			if(itemsForBackupSetFolder == null) {
				return null;
			}

			if(itemsForBackupSetFolder.ContainsKey("backupfolders.json")) {
				return this.AdoptArq7BackupSet(sl, storageLocationFS, theBackupSetUUID, theEncryptionPassword, ref error);
			}
			if(itemsForBackupSetFolder.ContainsKey("snapshots") || itemsForBackupSetFolder.ContainsKey("blobs") || itemsForBackupSetFolder.ContainsKey("blobpacks") || itemsForBackupSetFolder.ContainsKey("treepacks")) {
                return this.AdoptArq60BackupSet(storageLocationFS, theBackupSetUUID, theEncryptionPassword, ref error);
			}
			if(itemsForBackupSetFolder.ContainsKey("buckets")) {
				return this.AdoptArq5BackupSet(sl, storageLocationFS, theBackupSetUUID, theEncryptionPassword, theValidateEncryptionPassword, ref error);
			}
			error = new FError(GetErrorDomain(), -1, "Cannot adopt: unrecognized or empty backup set " + theBackupSetUUID + " at " + sl.DisplayDescription);
			return null;
		}

		/// <summary>
		/// The keyset is optional: when it is missing the set is treated as unencrypted. When
		/// present, a password is required and the keyset supplies both the decryptor and the
		/// derived key stored after the save.
		/// </summary>
		private BackupPlan AdoptArq7BackupSet(StorageLocation theSL, StorageLocationFS theSLFS, string theBackupSetUUID, string theEncryptionPassword, ref FError error) {
			// try to load the keyset to get the encryption password.
			// (it may not exist, if encryption is off)
			KeySet keySet = null;
			string encryptedKeysetPath = "/" + theBackupSetUUID + "/encryptedkeyset.dat";
			FError myError = null;
			byte[] encryptedKeysetData = theSLFS.ContentsOfFileAtRelativePath(encryptedKeysetPath, null, null, ref myError);
			if(encryptedKeysetData == null) {
				// Only a -2 "not found" means no encryption; any other read error aborts the
				// adoption.
				if(myError.Code != -2) {
					error = myError;
					return null;
				}
				// the keyset doesn't exist; leave keySet null.
			} else {
				// the keyset exists; decrypt it with the encryption password.
				if(theEncryptionPassword == null) {
					error = new FError(GetErrorDomain(), FErrorCode.NoEncryptionPassword, "no encryption password given");
					return null;
				}
				keySet = KeySet.NewWithEncryptedRepresentationAndPassword(encryptedKeysetData, theEncryptionPassword, ref error);
				if(keySet == null) {
					return null;
				}
			}

			// if encrypted, decrypt backupplan.json and set the derived encryption key for it.
			Decryptor backupPlanDecryptor = null;
			if(keySet != null) {
				backupPlanDecryptor = Decryptor.NewWithKeySet(keySet, ref error);
				if(backupPlanDecryptor == null) {
					return null;
				}
			}

			JObject planJSON = null;
			string backupPlanPath = "/" + theBackupSetUUID + "/backupplan.json";
			byte[] backupPlanData = theSLFS.ContentsOfFileAtRelativePath(backupPlanPath, null, null, ref myError);
			// If backupplan.json is absent (-2), the plan JSON is taken from the latest backup
			// record instead; other read errors abort.
			if(backupPlanData == null) {
				if(myError.Code != -2) {
					error = myError;
					return null;
				}
				BackupRecordReader reader = new BackupRecordReader(theSLFS, theBackupSetUUID, backupPlanDecryptor);
				planJSON = reader.BackupPlanJSONFromLatestBackupRecord(ref error);
				if(planJSON == null) {
					return null;
				}
			} else {
				if(backupPlanDecryptor != null) {
					// Decryption runs only when a keyset was found; otherwise the file bytes are
					// parsed as plain JSON.
					backupPlanData = backupPlanDecryptor.Decrypt(backupPlanData, "backupplan JSON", true, ref error);
					if(backupPlanData == null) {
                        log.Debug($"failed to decrypt /{theBackupSetUUID}/backupplan.json: {error.Description}");
						return null;
					}
				}
				planJSON = JSONSerialization.JObjectWithData(backupPlanData, ref error);
				if(planJSON == null) {
					return null;
				}
			}

			// PlanDbId is cleared so the save inserts a new row and sends an "added" notification.
			// The storage location comes from the filesystem object, not from the JSON.
			BackupPlan backupPlan = new BackupPlan(planJSON) {
				PlanDbId = null,
				CreationDateUtc = DateTime.UtcNow,
				StorageLocationDbId = theSLFS.StorageLocationDbId,
				ObjectLockAvailable = (theSL.S3BucketVersioningIsOn == true),
                Managed = false
			};
            // best-effort object-lock check (read-only): distinguish a bucket with Object Lock on from one with it missing/off.
            bool? objectLockEnabled = theSLFS.IsObjectLockEnabled(ref myError);
            if(objectLockEnabled == null) {
                log.Info("error checking for object lock availability: " + (myError == null ? "" : myError.ToString()));
            } else {
                backupPlan.ObjectLockAvailable = (bool)objectLockEnabled;
            }

			// A backup set takes its storage location and UUID from backupplan.json; another active
			// backup plan may already be writing to this backup set.
			if(!this.ValidateNoActiveBackupPlan(backupPlan.PlanUUID, backupPlan.StorageLocationDbId, ref error)) {
				return null;
			}

			// The plan must be saved first, because the derived key is stored under the new
			// PlanDbId.
			BackupPlan ret = this.SaveBackupPlan(backupPlan, ref error);
			if(ret == null) {
				return null;
			}

			// if encrypted, set the derived encryption key for it.
			if(keySet != null) {
				// A failure here returns null, but the plan row saved above remains.
				if(!Secret.SaveDerivedEncryptionKeyForBackupPlanDbId(keySet.DerivedEncryptionKey, (long)ret.PlanDbId, ref error)) {
					return null;
				}
				// it has become deprecated. so delete it.
				if(!Secret.DeleteExistingDeprecatedEncryptionPasswordForBackupPlanDbId((long)ret.PlanDbId, ref error)) {
					return null;
				}
			}

			return ret;
		}

		/// <summary>
		/// Reads an older layout: an optional keyset, an optional backupconfig.json and a snapshot
		/// list, then builds the plan from the newest snapshot's embedded plan JSON or from
		/// defaults.
		/// </summary>
		private BackupPlan AdoptArq60BackupSet(StorageLocationFS theSLFS, string theBackupSetUUID, string theEncryptionPassword, ref FError error) {
			// the backup set is encrypted if encryptedkeyset.dat exists.
			Decryptor decryptor = null;
			string keysetPath = "/" + theBackupSetUUID + "/encryptedkeyset.dat";
			FError myError = null;
			// As in the other reader, only -2 means the set is unencrypted; a present keyset
			// requires the password and builds the decryptor used for the snapshots.
			byte[] encryptedKeysetData = theSLFS.ContentsOfFileAtRelativePath(keysetPath, null, null, ref myError);
			KeySet keySet = null;
			if(encryptedKeysetData == null) {
				if(myError.Code != -2) {
					error = myError;
					return null;
				}
				// 	leave decryptor nil.
			} else {
				if(theEncryptionPassword == null) {
					error = new FError(GetErrorDomain(), FErrorCode.NoEncryptionPassword, "no encryption password given");
					return null;
				}
				keySet = KeySet.NewWithEncryptedRepresentationAndPassword(encryptedKeysetData, theEncryptionPassword, ref error);
				if(keySet == null) {
					return null;
				}
                decryptor = Decryptor.NewWithKeySet(keySet, ref error);
                if(decryptor == null) {
					return null;
				}
			}

			string backupConfigRelPath = "/" + theBackupSetUUID + "/backupconfig.json";
			byte[] backupConfigData = theSLFS.ContentsOfFileAtRelativePath(backupConfigRelPath, null, null, ref myError);
			BackupConfig backupConfig = null;
			// Any read failure of backupconfig.json is only a warning and adoption continues; a
			// file that exists but cannot be parsed aborts.
			if(backupConfigData == null) {
				log.Warn("unable to read backup config: " + myError.Description);
			} else {
				backupConfig = BackupConfig.New(backupConfigData, ref error);
				if(backupConfig == null) {
					return null;
				}
				// Backup set UUIDs ending in "-glacier" are expected to list additional unpacked
				// blob dirs; an empty list only logs a warning.
				if((theBackupSetUUID.EndsWith("-glacier"))) {
					if(backupConfig.AdditionalUnpackedBlobDirs.Count == 0) {
						log.Warn("no additional unpacked blobs dirs found in backupconfig.json");
					}
				}
			}

            // use the newest snapshot's embedded backup plan JSON, else the default plan.
            SnapshotList snapshots = SnapshotList.New(theSLFS, theBackupSetUUID, decryptor, 1, null, ref error);
			if(snapshots == null) {
				return null;
			}

			// The snapshot plan JSON is used only if it exists and contains planUUID; in each
			// other case a warning is logged and the default plan is used.
			bool hasBackupPlan = false;
			Snapshot newestSnapshot = snapshots.NewestSnapshot();
			if(newestSnapshot == null) {
				log.Warn("no snapshots found; using default backup plan");
			} else if(newestSnapshot.PlanJSON == null) {
				log.Warn("backup plan JSON not found in snapshot; using default backup plan");
			} else if(!newestSnapshot.PlanJSON.ContainsKey("planUUID")) {
				log.Warn("missing backup plan info in latest snapshot; using default backup plan");
			} else {
				log.Info("found backup plan in latest snapshot");
				hasBackupPlan = true;
			}

			BackupPlan backupPlan = null;
			if(hasBackupPlan) {
				// The flag tells the snapshot converter whether the backup set is encrypted, based
				// on whether a decryptor was built.
				backupPlan = this.BackupPlanFromArq60Snapshot(newestSnapshot, (decryptor != null), ref error);
				if(backupPlan == null) {
					return null;
				}
			} else {
				backupPlan = BackupPlan.NewWithDefaults();
			}
			// Whatever the snapshot held, the plan is bound to this storage location and to the
			// backup set UUID, and given a null id and fresh dates so the save inserts a new plan.
			backupPlan.StorageLocationDbId = theSLFS.StorageLocationDbId;
			backupPlan.PlanUUID = theBackupSetUUID;
			backupPlan.PlanDbId = null;
			backupPlan.CreationDateUtc = DateTime.UtcNow;
			backupPlan.UpdatedDateUtc = backupPlan.CreationDateUtc;

			// A backup set takes its storage location and UUID from the recovered backup plan; another
			// active backup plan may already be writing to this backup set.
			if(!this.ValidateNoActiveBackupPlan(backupPlan.PlanUUID, backupPlan.StorageLocationDbId, ref error)) {
				return null;
			}

			BackupPlan ret = this.SaveBackupPlan(backupPlan, ref error);
			if(ret == null) {
				return null;
			}

			// As in the other reader, the derived key is stored only after the save has produced a
			// PlanDbId, and the deprecated password entry for that id is then deleted.
			if(keySet != null) {
				if(!Secret.SaveDerivedEncryptionKeyForBackupPlanDbId(keySet.DerivedEncryptionKey, (long)ret.PlanDbId, ref error)) {
					return null;
				}
				// it has become deprecated. so delete it.
				if(!Secret.DeleteExistingDeprecatedEncryptionPasswordForBackupPlanDbId((long)ret.PlanDbId, ref error)) {
					return null;
				}
			}

			return ret;
		}
	}
}
