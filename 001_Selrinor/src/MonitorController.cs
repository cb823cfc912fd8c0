using System;
using System.Windows.Forms;
using Selrinor.Properties;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;

namespace Selrinor {
    /// <summary>
    /// OK is 1 and Cancel is 0.
    /// </summary>
    public enum ModalResponse : int {
        OK = 1,
        Cancel = 0
    }

    /// <summary>
    /// Callbacks for AgentSocket events. All pass the socket except the log-level and
    /// notification-suppression changes.
    /// </summary>
    public interface AgentSocketListener {
        void AgentSocketDidConnect(AgentSocket theAgentSocket);
        void AgentSocketDidDisconnect(AgentSocket theAgentSocket, int theCloseStatus);
        void AgentSocketConnectDidFail(AgentSocket theAgentSocket, FError theError);
        void AgentSocketActivityDidUpdate(AgentSocket theAgentSocket, Activity theActivity);
        void AgentSocketBackupPlanWasAdded(AgentSocket theAgentSocket, BackupPlan theBackupPlan);
        void AgentSocketBackupPlanWasModified(AgentSocket theAgentSocket, BackupPlan theBackupPlan);
        void AgentSocketStorageLocationWasAdded(AgentSocket theAgentSocket, StorageLocation theStorageLocation);
        void AgentSocketStorageLocationWasModified(AgentSocket theAgentSocket, StorageLocation theStorageLocation);
        void AgentSocketArqLicenseDidChange(AgentSocket theAgentSocket, JObject theArqLicenseJSON);
        void AgentSocketFenneDorConfigDidChange(AgentSocket theAgentSocket, JObject theFenneDorConfigJSON);
        /// <summary>
        /// theDays is unsigned, so never negative.
        /// </summary>
        void AgentSocketBackupPlanNoBackups(AgentSocket theAgentSocket, BackupPlan theBackupPlan, uint theDays);
        void AgentSocketBackupRecordWasDeleted(AgentSocket theAgentSocket, long theSLDbId, string theBackupSetUUID, string theBackupFolderUUID, DateTime theCreationDateUtc);
        void AgentSocketBackupFolderWasDeleted(AgentSocket theAgentSocket, long theSLDbId, string theBackupSetUUID, string theBackupFolderUUID);
        void AgentSocketBackupRecordWasCreated(AgentSocket theAgentSocket, long theSLDbId, JObject theJSON);
        void AgentSocketLogLevelDidChange(int theLogLevel);
        void AgentSocketArq7UpdateAvailable(AgentSocket theAgentSocket, JObject theUpdateJSON, bool theShowImmediate);
        void AgentSocketSuppressAllUserNotificationsDidChange(bool theSuppressAllUserNotifications);
        void AgentSocketComputerRemovedFromSubscription(AgentSocket theAgentSocket, long theStorageLocationDbId, string theStorageLocationName);
        void AgentSocketCacheUsageReportSendDidFail(AgentSocket theAgentSocket, string theErrorMessage);
    }
}
