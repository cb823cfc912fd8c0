/*
 * Runs the agent's websocket server and turns each ArqServer delegate callback into a JSON message
 * broadcast to every connected client. The constructor makes itself the server's delegate, then
 * starts listening on the loopback address with Basic authentication. For each login,
 * FindCredentials works out the expected credential from the agent config. Each callback builds a
 * fresh dictionary and hands it to Push, which adds the "command" key, serializes it and
 * broadcasts it to all sessions on the one service path. DisconnectAllWebSockets and ShutDown act
 * on the same server, and Push and ShutDown check IsListening first.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using System.Security.Principal;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Selrinor {
    /// <summary>
    /// The agent's websocket on localhost:WebSocketPort. Clients (the monitor's AgentSocket) log in
    /// with Basic credentials "administrator" / the APIAuthenticator credential of the app password.
    /// As the server's delegate it pushes each event to every connected client as one JSON message
    /// {"command": ..., ...}.
    /// </summary>
    public class WebSocketManager : ArqServerDelegate {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const string USER_NAME = "administrator";
        private const string SERVICE_PATH = "/";

        private readonly ArqServer _arqServer;
        private readonly WebSocketServer _server;

        /// <summary>
        /// Clients only listen: a session sends nothing back.
        /// </summary>
        private class AgentWebSocketBehavior : WebSocketBehavior {
        }

        public WebSocketManager(ArqServer theArqServer) {
            _arqServer = theArqServer;
            // The delegate is set before the server starts, so callbacks can arrive even if Start
            // fails. Push drops them while the server is not listening.
            _arqServer.Delegate = this;

            // Binding to IPAddress.Loopback accepts connections only from the same machine.
            _server = new WebSocketServer(IPAddress.Loopback, FenneDorConstants.Shared.WebSocketPort);
            // Messages from the websocket library go to this class's log4net logger at debug
            // level.
            _server.Log.Output = (data, path) => {
                log.Debug("websocket: " + data.Message);
            };
            // Every handshake must carry Basic credentials. The library checks them against what
            // UserCredentialsFinder returns, and a null result refuses the login.
            _server.AuthenticationSchemes = WebSocketSharp.Net.AuthenticationSchemes.Basic;
            _server.Realm = Program.Name;
            _server.UserCredentialsFinder = FindCredentials;
            // Only one service path is registered. Push and DisconnectAllWebSockets look up their
            // sessions by the same SERVICE_PATH.
            _server.AddWebSocketService<AgentWebSocketBehavior>(SERVICE_PATH);
            try {
                _server.Start();
            } catch (Exception e) {
                log.Error("failed to start websocket server on port " + FenneDorConstants.Shared.WebSocketPort + ": " + e.Message);
                // The object stays usable after a failed start: Push and ShutDown both check
                // IsListening and do nothing.
                return;
            }
            log.Info("listening for websocket clients on port " + FenneDorConstants.Shared.WebSocketPort);
        }

        /// <summary>
        /// The credentials a client must send; the password is read from the agent's config each
        /// time, so a new app password applies to the next login.
        /// </summary>
        private WebSocketSharp.Net.NetworkCredential FindCredentials(IIdentity theIdentity) {
            // The user name is compared exactly, so "Administrator" is refused.
            if (theIdentity.Name != USER_NAME) {
                log.Warn("websocket login refused for user " + theIdentity.Name);
                return null;
            }
            FError error = null;
            // error is filled only on failure, and only to be logged here. Any failure refuses the
            // login.
            APIAuthenticator authenticator = _arqServer.APIAuthenticatorForAgentConfig(ref error);
            if (authenticator == null) {
                log.Error("websocket login refused: no API authenticator: " + (error == null ? "" : error.Description));
                return null;
            }
            return new WebSocketSharp.Net.NetworkCredential(USER_NAME, authenticator.Credential);
        }

        /// <summary>
        /// Closes every client's connection; clients log in again, with the current app password.
        /// </summary>
        public void DisconnectAllWebSockets() {
            try {
                // The lookup and every close run inside the try, so a failure is logged and not
                // thrown to the caller.
                WebSocketSessionManager sessions = _server.WebSocketServices[SERVICE_PATH].Sessions;
                foreach (string id in sessions.IDs) {
                    sessions.CloseSession(id);
                }
            } catch (Exception e) {
                log.Error("failed to disconnect websockets: " + e.Message);
            }
        }

        public void ShutDown() {
            // A server that failed to start or is already stopped is left alone.
            if (_server.IsListening) {
                _server.Stop();
            }
        }

        /// <summary>
        /// Sends without waiting, since the server calls its delegate on the main queue.
        /// </summary>
        private void Push(string theCommand, Dictionary<string, object> theValues) {
            // The key is added to the caller's dictionary. A value under "command" would be
            // overwritten, which is why each caller builds a new dictionary.
            theValues["command"] = theCommand;
            FError error = null;
            string json = JSONSerialization.StringWithObject(theValues, ref error);
            if (json == null) {
                log.Error("failed to serialize websocket command " + theCommand + ": " + error);
                return;
            }
            try {
                if (_server.IsListening) {
                    // BroadcastAsync is given a null completion callback, so sends that fail at a
                    // client are not reported here.
                    _server.WebSocketServices[SERVICE_PATH].Sessions.BroadcastAsync(json, null);
                }
            } catch (Exception e) {
                log.Error("failed to send websocket command " + theCommand + ": " + e.Message);
            }
        }

        public void ArqServerActivityDidUpdate(Activity theActivity) {
            // Example message: {"command":"arqServerActivityDidUpdate","activity":{...}}.
            Push("arqServerActivityDidUpdate", new Dictionary<string, object> { { "activity", theActivity.ToJSON() } });
        }

        /// <summary>
        /// Clients have no command for this; they read the aborted activities with the latest
        /// activities.
        /// </summary>
        public void ArqServerActivitiesWereAborted() {
        }

        public void ArqServerBackupPlanWasAdded(BackupPlan theBackupPlan) {
            Push("arqServerBackupPlanWasAdded", new Dictionary<string, object> { { "backupPlan", theBackupPlan.ToJSON() } });
        }

        public void ArqServerBackupPlanWasModified(BackupPlan theBackupPlan) {
            Push("arqServerBackupPlanWasModified", new Dictionary<string, object> { { "backupPlan", theBackupPlan.ToJSON() } });
        }

        public void ArqServerBackupPlanNoBackups(BackupPlan theBackupPlan, uint theDays) {
            // The command name adds "ForDays", and the count goes under "days".
            Push("arqServerBackupPlanNoBackupsForDays", new Dictionary<string, object> { { "backupPlan", theBackupPlan.ToJSON() }, { "days", theDays } });
        }

        public void ArqServerStorageLocationWasAdded(StorageLocation theStorageLocation) {
            Push("arqServerStorageLocationWasAdded", new Dictionary<string, object> { { "storageLocation", theStorageLocation.ToJSON() } });
        }

        public void ArqServerStorageLocationWasModified(StorageLocation theStorageLocation) {
            Push("arqServerStorageLocationWasModified", new Dictionary<string, object> { { "storageLocation", theStorageLocation.ToJSON() } });
        }

        /// <summary>
        /// A null licence (deactivated) is sent as null.
        /// </summary>
        public void ArqLicenseDidChange(ArqLicense theArqLicense) {
            Dictionary<string, object> licenseJSON = null;
            if (theArqLicense != null) {
                FError error = null;
                licenseJSON = theArqLicense.ToJSON(ref error);
                if (licenseJSON == null) {
                    log.Error("failed to send licence change: " + error);
                    return;
                }
            }
            // When theArqLicense is null this sends "arqLicense": null. If a licence fails to
            // serialize, nothing is sent.
            Push("arqLicenseDidChange", new Dictionary<string, object> { { "arqLicense", licenseJSON } });
        }

        public void FenneDorConfigDidChange(Dictionary<string, object> theJSON) {
            Push("fenneDorConfigDidChange", new Dictionary<string, object> { { "fenneDorConfig", theJSON } });
        }

        public void ArqServerLogLevelDidChange(int theLogLevel) {
            Push("arqServerLogLevelDidChange", new Dictionary<string, object> { { "logLevel", theLogLevel } });
        }

        public void ArqServerBackupRecordWasDeleted(long theStorageLocationDbId, string thePlanUUID, string theBackupFolderUUID, DateTime theCreationDateUtc) {
            // The plan UUID goes under the key "backupSetUUID", the name clients read. The
            // creation date is passed through Dates.TimeIntervalSince1970 and not sent as a
            // DateTime.
            Push("arqServerBackupRecordWasDeleted", new Dictionary<string, object> {
                { "storageLocationDbId", theStorageLocationDbId },
                { "backupSetUUID", thePlanUUID },
                { "backupFolderUUID", theBackupFolderUUID },
                { "creationDate", Dates.TimeIntervalSince1970(theCreationDateUtc) }
            });
        }

        public void ArqServerBackupRecordWasCreated(long theStorageLocationDbId, Dictionary<string, object> theJSON) {
            Push("arqServerBackupRecordWasCreated", new Dictionary<string, object> { { "storageLocationDbId", theStorageLocationDbId }, { "json", theJSON } });
        }

        public void ArqServerBackupFolderWasDeleted(long theStorageLocationDbId, string thePlanUUID, string theBackupFolderUUID) {
            Push("arqServerBackupFolderWasDeleted", new Dictionary<string, object> {
                { "storageLocationDbId", theStorageLocationDbId },
                { "backupSetUUID", thePlanUUID },
                { "backupFolderUUID", theBackupFolderUUID }
            });
        }

        public void ArqServerArq7UpdateAvailable(Dictionary<string, object> theJSON, bool theShowImmediate) {
            Push("arqServerArq7UpdateAvailable", new Dictionary<string, object> { { "updateJSON", theJSON }, { "showImmediate", theShowImmediate } });
        }

        public void ArqServerComputerRemovedFromSubscriptionForStorageLocation(StorageLocation theStorageLocation) {
            // Only the location's database id and name are sent, not its full JSON.
            Push("arqServerComputerRemovedFromSubscription", new Dictionary<string, object> {
                { "storageLocationDbId", theStorageLocation.DbId },
                { "storageLocationName", theStorageLocation.Name }
            });
        }

        public void ArqServerCacheUsageReportSendDidFail(string theErrorMessage) {
            Push("arqServerCacheUsageReportSendDidFail", new Dictionary<string, object> { { "errorMessage", theErrorMessage } });
        }
    }
}
