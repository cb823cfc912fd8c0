/*
 * Records an error for one activity. It copies an FError and the affected path details into a new
 * ActivityError, classifies its severity and inserts it through ArqServer under the activity UUID
 * given at construction. An insert failure is only logged, so RecordError never reports failure to
 * its caller.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using log4net;

namespace Selrinor{
    public class ActivityErrorRecorder {
        public ActivityErrorRecorder(
            ArqServer theSelrinorServer,
            string theActivityUUID){
            _selrinorServer = theSelrinorServer;
            _activityUUID = theActivityUUID;
        }
        
        
        /// <summary>
        /// Each call inserts a one-element list, so every recorded error becomes its own insert
        /// with its own UTC timestamp.
        /// </summary>
        public void RecordError(
            FError theError,
            string theLocalPath,
            string theRelativePath,
            bool thePathIsDirectory,
            string theBackupFolderUUID,
            string theVolumeName){
            ActivityError activityError = new ActivityError();
            activityError.ErrorDomain = theError.Domain;
            activityError.ErrorCode = theError.Code;
            activityError.ErrorMessage = theError.Description;
            activityError.LocalPath = theLocalPath;
            activityError.RelativePath = theRelativePath;
            activityError.PathIsDirectory = thePathIsDirectory;
            activityError.BackupFolderUUID = theBackupFolderUUID;
            activityError.VolumeName = theVolumeName;
            // The timestamp is taken when the error is recorded, not when the failure happened.
            activityError.CreatedDateUTC = DateTime.UtcNow;
            // A null backup folder UUID is passed as the nil flag, which makes the classifier
            // return High for any code.
            activityError.Severity = ActivityErrorClassifier.SeverityForError(activityError.ErrorDomain, activityError.ErrorCode, theBackupFolderUUID == null);
            
            FError error = null;
            // InsertActivityErrors reports failure through its return value and the ref error.
            // Only the description is logged, with a placeholder when the server supplies no
            // error.
            if(!_selrinorServer.InsertActivityErrors(new List<ActivityError>{activityError}, _activityUUID, ref error)){
                log.Error("failed to insert activity_errors row: " + (error != null ? error.Description : "(no error)"));
            }
        }

        
        private readonly ArqServer _selrinorServer;
        private readonly string _activityUUID;
        
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
