/*
 * Tracks running restore jobs by activity UUID, starting them, cancelling them and forwarding
 * their activity changes to a RestoreJobManagerDelegate. Each Start method builds a job that is
 * handed this manager, registers it in the dictionary, tells the delegate about the new activity
 * and only then starts it. RestoreActivityDidChange throttles change notifications, while
 * RestoreActivityDidFinish notifies the delegate and then drops the job. A job stays registered
 * until it is cancelled or finishes, and ContainsUnfinishedJobs counts exactly those registered
 * jobs.
 */
#region Usings

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using log4net;

#endregion Usings

namespace Selrinor
{
    public class RestoreJobManager
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);


        #region Constructor

        public RestoreJobManager(RestoreJobManagerDelegate theDelegate)
        {
            _delegate = theDelegate;
        }

        #endregion Constructor
        
        #region Public methods

        public void StartRestoreJob(Activity theActivity, ActivityLogger theActivityLogger,
                                    StorageLocation theStorageLocation, Snapshot theSnapshot,
                                    BackupRecord theBackupRecord, Decryptor theDecryptor, string theEncryptionPassword,
                                    string theSelectedDiskIdentifier, List<string> theSelectedRelativePaths,
                                    Dictionary<string, object> theDestinationParams, bool theOverwriteExistingFiles)
        {
            DispatchQueue.AssertOnMainThread();

            RestoreJob aRestoreJob = new RestoreJob(theActivity, theActivityLogger, theStorageLocation,
                                                    theSnapshot, theBackupRecord, theDecryptor, theEncryptionPassword,
                                                    theSelectedDiskIdentifier, theSelectedRelativePaths,
                                                    theDestinationParams, theOverwriteExistingFiles, this);

            // Dictionary.Add throws ArgumentException if a job for this activity UUID is already
            // registered, so a duplicate start fails before the delegate is told and before the
            // new job starts.
            _restoreJobsByActivityUUID.Add(theActivity.UUID, aRestoreJob);

            _delegate.RestoreActivityDidChange(theActivity);

            // Started last, so the job is already registered and the delegate has already seen the
            // activity by the time the job runs.
            aRestoreJob.Start();
        }


        public void StartArq5RestoreJob(Activity theActivity, ActivityLogger theActivityLogger,
                                        StorageLocation theStorageLocation, string theComputerUUID, string theBucketUUID, BlobKey theRootTreeBlobKey,
                                        string theEncryptionPassword, string theSelectedRelativePath,
                                        Dictionary<string, object> theDestinationParams, bool theOverwriteExistingFiles)
        {
            DispatchQueue.AssertOnMainThread();

            Arq5RestoreJob aRestoreJob = new Arq5RestoreJob(theActivity, theActivityLogger, theStorageLocation,
                                                            theComputerUUID, theBucketUUID, theRootTreeBlobKey,
                                                            theEncryptionPassword, theSelectedRelativePath,
                                                            theDestinationParams, theOverwriteExistingFiles, this);
            _restoreJobsByActivityUUID.Add(theActivity.UUID, aRestoreJob);
            
            _delegate.RestoreActivityDidChange(theActivity);

            aRestoreJob.Start();
        }


        public void CancelRestoreJobWithActivityUUID(string theActivityUUID)
        {
            DispatchQueue.AssertOnMainThread();

            if (!_restoreJobsByActivityUUID.ContainsKey(theActivityUUID))
            {
                log.Error("cancel: no restore job found for " + theActivityUUID);
                return;
            }

            // The job is asked to stop and forgotten at once, so
            // ErrorsForRestoreJobWithActivityUUID returns null for it afterwards, and a later
            // RestoreActivityDidFinish finds nothing to remove.
            _restoreJobsByActivityUUID[theActivityUUID].RequestStop();
            _restoreJobsByActivityUUID.Remove(theActivityUUID);
        }

        public List<FError> ErrorsForRestoreJobWithActivityUUID(string theActivityUUID)
        {
            // Null means no job is registered for the UUID, which is distinct from a registered
            // job that has an empty error list.
            List<FError> aList = null;
            if (_restoreJobsByActivityUUID.ContainsKey(theActivityUUID))
            {
                aList = _restoreJobsByActivityUUID[theActivityUUID].Errors();
            }

            return aList;
        }

        public void RestoreActivityDidFinish(Activity theActivity)
        {
			DispatchQueue.AssertOnMainThread();

            // The delegate is told before the removal, so during that call ContainsUnfinishedJobs
            // still counts this job.
            _delegate.RestoreActivityDidFinish(theActivity);
            _restoreJobsByActivityUUID.Remove(theActivity.UUID);
        }

        public void RestoreActivityDidChange(Activity theActivity)
        {
            DispatchQueue.AssertOnMainThread();

            DateTime dateTimeNow = DateTime.UtcNow;
            // A finished activity always goes through. Otherwise an update is dropped unless more
            // than 0.2 has passed since the last one sent: with the last send at 100.0, a change
            // at 100.1 is dropped and one at 100.3 is sent. The stamp is shared by all jobs.
            if (theActivity.FinishedDateUTC != null || Dates.TimeIntervalSince1970(dateTimeNow) > (_lastStatusUpdateSentTime + 0.2))
            {
                _delegate.RestoreActivityDidChange(theActivity);
                _lastStatusUpdateSentTime = Dates.TimeIntervalSince1970(dateTimeNow);
            }
        }

        public bool ContainsUnfinishedJobs()
        {
            return _restoreJobsByActivityUUID.Count > 0;
        }

        public void StopAllJobs()
        {
			DispatchQueue.AssertOnMainThread();

            // Stop is only requested here, and jobs stay registered until they finish or are
            // cancelled.
            foreach (IRestoreJob aRestoreJob in _restoreJobsByActivityUUID.Values)
            {
                aRestoreJob.RequestStop();
            }
        }
        #endregion Public methods

        #region Private properties

        private RestoreJobManagerDelegate _delegate;
        private Dictionary<string, IRestoreJob> _restoreJobsByActivityUUID = new Dictionary<string, IRestoreJob>();
        /// <summary>
        /// Starts at zero, so the first change notification is always forwarded.
        /// </summary>
        private double _lastStatusUpdateSentTime;
        #endregion
    }
}
