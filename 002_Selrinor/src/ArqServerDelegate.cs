/*
 * Lists the notices ArqServer sends out: activity progress and aborts, plan and storage-location
 * changes, licence, config and log-level changes, backup record and folder changes, available
 * updates and cache-report failures. Most pass the changed object; records and config go as JSON
 * dictionaries.
 */
using System;
using System.Collections.Generic;

namespace Selrinor {
    // What ArqServer tells its delegate (the WebSocketManager, which pushes each call to the
    // connected clients as one websocket command).
    public interface ArqServerDelegate {
        void ArqServerActivityDidUpdate(Activity theActivity);
        void ArqServerActivitiesWereAborted();
        void ArqServerBackupPlanWasAdded(BackupPlan theBackupPlan);
        void ArqServerBackupPlanWasModified(BackupPlan theBackupPlan);
        void ArqServerBackupPlanNoBackups(BackupPlan theBackupPlan, uint theDays);
        void ArqServerStorageLocationWasAdded(StorageLocation theStorageLocation);
        void ArqServerStorageLocationWasModified(StorageLocation theStorageLocation);
        void ArqLicenseDidChange(ArqLicense theArqLicense);
        void FenneDorConfigDidChange(Dictionary<string, object> theJSON);
        void ArqServerLogLevelDidChange(int theLogLevel);
        /// <summary>
        /// A deleted record is named by its storage location's database id, plan UUID, backup
        /// folder UUID and creation time in UTC.
        /// </summary>
        void ArqServerBackupRecordWasDeleted(long theStorageLocationDbId, string thePlanUUID, string theBackupFolderUUID, DateTime theCreationDateUtc);
        void ArqServerBackupRecordWasCreated(long theStorageLocationDbId, Dictionary<string, object> theJSON);
        void ArqServerBackupFolderWasDeleted(long theStorageLocationDbId, string thePlanUUID, string theBackupFolderUUID);
        void ArqServerArq7UpdateAvailable(Dictionary<string, object> theJSON, bool theShowImmediate);
        void ArqServerComputerRemovedFromSubscriptionForStorageLocation(StorageLocation theStorageLocation);
        void ArqServerCacheUsageReportSendDidFail(string theErrorMessage);
    }
}
