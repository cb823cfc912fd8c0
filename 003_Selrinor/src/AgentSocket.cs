/*
 * Opens a web socket to a local agent, authenticates with a credential derived from the app
 * password, and turns each incoming JSON message into a call on Listener. ConnectWithPassword
 * chooses the port, builds the credential, wires the open, message, error and close handlers, then
 * connects. Incoming messages are parsed and dispatched on the thread of the Control passed to the
 * constructor. Listener must be set before connecting, because failures and events all report to
 * it. While _socket is non-null, another connect returns early; the close handler clears it so a
 * later connect can start over.
 */
using System;
using System.Windows.Forms;
using WebSocketSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
    public class AgentSocket
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private int _webSocketPort;
        private WebSocket _socket;
        /// <summary>
        /// Used only to marshal message handling onto its thread through Invoke.
        /// </summary>
        private Control _control;
        private APIAuthenticator _apiAuthenticator;

        public AgentSocketListener Listener { get; set; }

        public AgentSocket(Control theControl)
        {
            _control = theControl;
        }

        public string GetErrorDomain()
        {
            return "AgentSocketErrorDomain";
        }

        /// <summary>
        /// Falls back to ArqConfig.DefaultWebSocketPort when the config cannot be read, logging the
        /// error. The port is chosen before the existing-socket check, so a repeated call while
        /// connected still updates _webSocketPort.
        /// </summary>
        public void ConnectWithPassword( string thePassword )
        {
            _webSocketPort = Selrinor.ArqConfig.DefaultWebSocketPort;
            FError error = null;
            ArqConfig config = ArqConfig.NewFromFile(ref error);
            if (config == null)
            {
                log.Error("error reading arq config: " + error);
            }
            else
            {
                _webSocketPort = config.WebSocketPort;
            }

            if (_socket != null)
            {
                log.Debug("socket already created");
                return;
            }

            FError myError = null;
            // If the authenticator cannot be created, the failure goes to the listener and no
            // socket is made, so _socket stays null and a later call can retry.
            _apiAuthenticator = APIAuthenticator.NewWithAppPassword( thePassword, ref myError );
            if (_apiAuthenticator == null)
            {
                log.Error("failed to configure API authentication: " + myError.Description );
                Listener.AgentSocketConnectDidFail(this, myError);
                return;
            }


            string appPasswordUTF8 = null;
            try
            {
                // The password is run through GetPBKDF2SHA256DerivedKeys with APIAuthenticator's
                // salt and round count. The first 32 bytes of the encryption key and of the HMAC
                // key are then placed back to back and Base64-encoded to form the socket password.
                DerivedKeyPairCache.KeyPair keys = DerivedKeyPairCache.Shared.GetPBKDF2SHA256DerivedKeys(thePassword, APIAuthenticator.Salt, APIAuthenticator.APP_PASSWORD_DERIVATION_ROUNDS);
                byte[] all = new byte[APIAuthenticator.DERIVED_APP_PASSWORD_LENGTH];
                System.Buffer.BlockCopy(keys.EncryptionKey, 0, all, 0, 32);
                System.Buffer.BlockCopy(keys.HMACKey, 0, all, 32, 32);

                appPasswordUTF8 = Bytes.EncodeBase64(all);
            }
            catch (Exception exc)
            {
                log.Error("error making UTF-8 string from derived app password: " + exc.Message);
                Listener.AgentSocketConnectDidFail(this, new FError(this.GetErrorDomain(), -1, exc.Message));
            }
            // This is null only when the derivation threw; the catch has already reported that
            // failure to the listener, so this just stops before any socket exists.
            if (appPasswordUTF8 == null)
            {
                return;
            }

            // The host is always localhost; only the port varies.
            _socket = new WebSocket("ws://localhost:" + this._webSocketPort.ToString());
            // The derived string, not the password the user typed, is sent with the fixed user
            // name. Passing true asks websocket-sharp to send these credentials with the opening
            // handshake instead of waiting for a challenge.
            _socket.SetCredentials("administrator", appPasswordUTF8, true);
            _socket.OnMessage += (sender, e) =>
            {
                // A message that fails to parse or names an unknown command is only logged; the
                // socket stays open.
                FError error = null;
                if (!ProcessMessage(e.RawData, ref error))
                {
                    log.Error("error processing web socket message: " + error);
                }
            };

            _socket.OnOpen += (sender, e) =>
            {
                // Exceptions thrown by the listener are caught and logged here, so they do not
                // escape into the socket's event handling.
                try
                {
                    log.Debug("opened web socket");
                    Listener.AgentSocketDidConnect(this);
                }
                catch (Exception exc)
                {
                    log.Error("exception in OnOpen: " + exc);
                }
            };

            _socket.OnError += (sender, e) =>
            {
                log.Error("websocket error: " + e.Message);
                log.Debug("websocket error exception: " + (e.Exception != null ? e.Exception.ToString() : ""));
                log.Debug("websocket error stack trace: " + (e.Exception != null ? e.Exception.StackTrace : ""));
                // Every socket error goes to the listener through the connect-failure callback,
                // whether or not the connection had been open.
                Listener.AgentSocketConnectDidFail(this, new FError(GetErrorDomain(), -1, e.Message));
            };

            _socket.OnClose += (sender, e) =>
            {
                // Clearing _socket before notifying lets the listener, or any later caller, run
                // ConnectWithPassword again.
                _socket = null;
                Listener.AgentSocketDidDisconnect(this, e.Code);
            };
            _socket.Connect();
        }

        public void Disconnect()
        {
            _socket.Close();
        }

        /// <summary>
        /// Control.Invoke runs DoProcessMessage on the control's thread and blocks until it
        /// returns, so listener callbacks happen there. A lambda cannot capture a ref parameter, so
        /// the result and error pass through the locals ret and myError and are copied out
        /// afterwards; on success, error is left untouched.
        /// </summary>
        private bool ProcessMessage( byte[] data, ref FError error )
        {
            bool ret = false;
            FError myError = null;
            _control.Invoke(new Action(() =>
           {
               ret = DoProcessMessage(data, ref myError);
           }));

            if (!ret)
            {
                error = myError;
            }
            return ret;
        }

        private bool DoProcessMessage(byte[] data, ref FError error)
        {
            try
            {
                // On data that is not valid JSON this returns null with error set, so the method
                // returns false without reaching the catch.
                JToken message = JSONSerialization.JTokenWithData(data, ref error);
                if (message == null)
                {
                    return false;
                }

                // The command string selects one branch, and each branch pulls the keys it needs
                // from the same message and calls one listener method. Any exception thrown while
                // reading a key or building an object is caught at the bottom and becomes an
                // FError carrying that exception's message.
                string command = message["command"].Value<string>();
                log.Debug("incoming web socket message: " + command);

                if (command.Equals("arqServerActivityDidUpdate"))
                {
                    // The as-cast yields null when the value is missing or is not an object; the
                    // constructor then fails while indexing it, and the catch reports that failure
                    // as the error.
                    Activity activity = new Activity((message["activity"] as JObject));
                    Listener.AgentSocketActivityDidUpdate(this, activity);
                }
                else if (command.Equals("arqServerBackupPlanWasAdded"))
                {
                    BackupPlan bp = new BackupPlan((message["backupPlan"] as JObject));
                    Listener.AgentSocketBackupPlanWasAdded(this, bp);
                }

                else if (command.Equals("arqServerBackupPlanWasModified"))
                {
                    BackupPlan bp = new BackupPlan((message["backupPlan"] as JObject));
                    Listener.AgentSocketBackupPlanWasModified(this, bp);
                }
                else if (command.Equals("arqServerStorageLocationWasAdded"))
                {
                    StorageLocation sl = new StorageLocation((message["storageLocation"] as JObject));
                    Listener.AgentSocketStorageLocationWasAdded(this, sl);
                }
                else if (command.Equals("arqServerStorageLocationWasModified"))
                {
                    StorageLocation sl = new StorageLocation((message["storageLocation"] as JObject));
                    Listener.AgentSocketStorageLocationWasModified(this, sl);
                }
                else if (command.Equals("arqLicenseDidChange"))
                {
                    JObject jlic = (message["arqLicense"] as JObject);
                    Listener.AgentSocketArqLicenseDidChange(this, jlic);
                }
                else if (command.Equals("arqServerBackupPlanNoBackupsForDays"))
                {
                    log.Debug("received command: arqServerBackupPlanNoBackupsForDays");
                    BackupPlan bp = new BackupPlan((message["backupPlan"] as JObject));
                    log.Debug("backup plan: " + bp.PlanUUID);
                    uint days = message["days"].Value<uint>();
                    log.Debug("days: " + days);
                    Listener.AgentSocketBackupPlanNoBackups(this, bp, days);
                }
                else if (command.Equals("fenneDorConfigDidChange"))
                {
                    JObject fenneDorConfig = message["fenneDorConfig"] as JObject;
                    Listener.AgentSocketFenneDorConfigDidChange(this, fenneDorConfig);
                }
                else if (command.Equals("arqServerLogLevelDidChange"))
                {
                    int ll = message["logLevel"].Value<int>();
                    Listener.AgentSocketLogLevelDidChange(ll);
                }
                else if (command.Equals("arqServerBackupRecordWasDeleted"))
                {
                    JObject json = (message as JObject);
                    long storageLocationDbId = message["storageLocationDbId"].Value<long>();
                    string backupSetUUID = message["backupSetUUID"].Value<string>();
                    string backupFolderUUID = message["backupFolderUUID"].Value<string>();
                    // DateValue gives a nullable date, and .Value throws when creationDate is
                    // missing, so the catch turns that into an error instead of a call with a
                    // default date.
                    DateTime backupRecordCreationDate = JObjects.DateValue(json, "creationDate").Value;
                    Listener.AgentSocketBackupRecordWasDeleted(this, storageLocationDbId, backupSetUUID, backupFolderUUID, backupRecordCreationDate);
                }
                else if (command.Equals("arqServerBackupRecordWasCreated"))
                {
                    long storageLocationDbId = message["storageLocationDbId"].Value<long>();
                    JObject backupRecordJSON = (message["json"] as JObject);
                    Listener.AgentSocketBackupRecordWasCreated(this, storageLocationDbId, backupRecordJSON);
                }
                else if (command.Equals("arqServerArq7UpdateAvailable"))
                {
                    JObject updateJSON = (message["updateJSON"] as JObject);
                    bool showImmediate = JObjects.BoolValue(message as JObject, "showImmediate");
                    Listener.AgentSocketArq7UpdateAvailable(this, updateJSON, showImmediate);
                }
                else if (command.Equals("arqServerSuppressAllUserNotificationsDidChange"))
                {
                    bool suppressAllUserNotifications = JObjects.BoolValue(message as JObject, "suppressAllUserNotifications");
                    Listener.AgentSocketSuppressAllUserNotificationsDidChange(suppressAllUserNotifications);
                }
                else if (command.Equals("arqServerBackupFolderWasDeleted"))
                {
                    long storageLocationDbId = message["storageLocationDbId"].Value<long>();
                    string backupSetUUID = message["backupSetUUID"].Value<string>();
                    string backupFolderUUID = message["backupFolderUUID"].Value<string>();
                    Listener.AgentSocketBackupFolderWasDeleted(this, storageLocationDbId, backupSetUUID, backupFolderUUID);
                }
                else if (command.Equals("arqServerComputerRemovedFromSubscription"))
                {
                    // Here storageLocationDbId is optional and defaults to 0, while the other
                    // branches that read it require it.
                    long storageLocationDbId = message["storageLocationDbId"] != null ? message["storageLocationDbId"].Value<long>() : 0;
                    string locationName = JObjects.StringValue((message as JObject), "storageLocationName");
                    Listener.AgentSocketComputerRemovedFromSubscription(this, storageLocationDbId, locationName);
                }
                else if (command.Equals("arqServerCacheUsageReportSendDidFail"))
                {
                    string errorMessage = JObjects.StringValue((message as JObject), "errorMessage");
                    Listener.AgentSocketCacheUsageReportSendDidFail(this, errorMessage);
                }
                else
                {
                    // Unrecognized commands are not forwarded; they produce an error naming the
                    // command, which the OnMessage handler logs.
                    error = new FError(GetErrorDomain(), -1, "unknown web socket command: " + command);
                    return false;
                }

                return true;
            }
            catch (Exception exc)
            {
                error = new FError(GetErrorDomain(), -1, exc.Message);
                return false;
            }
        }
    }
}
