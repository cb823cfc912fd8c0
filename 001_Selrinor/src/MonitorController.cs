/*
 * Runs a windowless notification-area icon. Its menu shows whether the backup agent is reachable
 * and how each backup plan's latest backup went, and balloons report stopped or failed backups and
 * other agent events. Connecting runs on pool threads, and results go back to the UI thread
 * through a hidden control, so the plan list, the latest-activity map and the menu are changed
 * there. A successful connect starts an HTTP load of plans and activities, and socket events then
 * keep them current. A disconnect or failure arms a one-shot 30-second timer that retries.
 * _exiting stops all later UI work once teardown begins.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Selrinor.Properties;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;

namespace Selrinor {
    public enum ModalResponse : int {
        OK = 1,
        Cancel = 0
    }

    /// <summary>
    /// Callbacks an AgentSocket makes on the object set as its Listener; MonitorController
    /// implements every one, most as logging or a balloon.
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

    /// <summary>
    /// The tray monitor: an icon in the notification area whose menu shows whether the agent is
    /// connected and, for each backup plan, how its latest backup went. It keeps a websocket to the
    /// agent (AgentSocket) for live events, loads the plans and latest activities over the agent's
    /// HTTP API (ArqServerAPI) on each connect, and shows notifications for what the agent reports.
    /// Application.Run runs it; it has no window of its own.
    /// </summary>
    public class MonitorController : ApplicationContext, AgentSocketListener {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The agent's password when none was set (ArqServer.DerivedAppPassword).
        /// </summary>
        private const string DefaultAppPassword = "password";
        /// <summary>
        /// Delay before the next connect attempt after a lost or failed connection;
        /// ScheduleReconnect restarts the countdown, so repeated failures don't stack retries.
        /// </summary>
        private const int ReconnectIntervalMillis = 30000;
        /// <summary>
        /// How long, in milliseconds, each balloon is asked to stay up.
        /// </summary>
        private const int NotificationTimeoutMillis = 10000;
        /// <summary>
        /// Longest tooltip text the icon is given; SetNotifyIconText truncates to it.
        /// </summary>
        private const int MaxNotifyIconTextLength = 63;

        /// <summary>
        /// Hidden control used only for InvokeRequired, Invoke and BeginInvoke, which reach the
        /// thread that created its handle.
        /// </summary>
        private readonly Control _uiControl;
        private readonly NotifyIcon _notifyIcon;
        private readonly ContextMenuStrip _menu;
        private readonly ToolStripMenuItem _statusItem;
        /// <summary>
        /// Marks where the plan section ends; UpdateMenu inserts plan entries just above it,
        /// between the status line and Quit.
        /// </summary>
        private readonly ToolStripSeparator _plansEndSeparator;
        /// <summary>
        /// The items UpdateMenu added on its last run, so the next run can remove and dispose
        /// exactly those.
        /// </summary>
        private readonly List<ToolStripItem> _planItems = new List<ToolStripItem>();
        private readonly System.Windows.Forms.Timer _reconnectTimer;
        private readonly AgentSocket _agentSocket;
        private readonly ServiceWatcher _serviceWatcher;
        private readonly string _appPassword;
        /// <summary>
        /// Guards _connecting, which stays true while a pool thread is inside ConnectWithPassword,
        /// so the timer and the startup call can't start two connects at once.
        /// </summary>
        private readonly object _connectLock = new object();
        private bool _connecting;
        /// <summary>
        /// Set only by the connect, disconnect and failure callbacks on the UI thread; StartConnect
        /// and ScheduleReconnect do nothing while it is true.
        /// </summary>
        private bool _connected;
        /// <summary>
        /// Set first in TearDown; after that UpdateMenu, Notify, ScheduleReconnect and StartConnect
        /// all return without acting.
        /// </summary>
        private bool _exiting;
        /// <summary>
        /// Limits the service-stopped balloon to one per disconnected spell; AgentSocketDidConnect
        /// clears it.
        /// </summary>
        private bool _serviceStoppedAlertShown;
        /// <summary>
        /// Mirrors the agent's setting; false until the config-change or suppress-change callback
        /// sets it.
        /// </summary>
        private bool _suppressAllUserNotifications;
        /// <summary>
        /// Replaced as a whole by LoadPlansAndActivities and edited in place by the plan-added and
        /// plan-modified callbacks.
        /// </summary>
        private List<BackupPlan> _backupPlans = new List<BackupPlan>();
        /// <summary>
        /// For each plan UUID, the activity with the newest CreatedDateUtc seen so far (see
        /// RecordBackupActivity); UpdateMenu reads it for menu text and the tooltip.
        /// </summary>
        private Dictionary<string, Activity> _latestBackupActivityByPlanUUID = new Dictionary<string, Activity>();

        /// <summary>
        /// Builds the menu (disabled status line, end separator, Quit), shows the icon as not
        /// connected, wires the socket and the reconnect timer, starts the service watcher and
        /// queues the first connect.
        /// </summary>
        public MonitorController() {
            // AgentSocket hands every incoming message to the UI thread through this control, so its
            // handle must exist before the first message arrives.
            _uiControl = new Control();
            // Reading the property creates the handle; the local variable is not used afterwards.
            IntPtr handle = _uiControl.Handle;

            // The app password is the one talvinex uses (SELRINOR_PASSWORD), else the agent's default.
            _appPassword = Environment.GetEnvironmentVariable("SELRINOR_PASSWORD");
            // An unset variable and an empty one both fall back to the default.
            if (String.IsNullOrEmpty(_appPassword)) {
                _appPassword = DefaultAppPassword;
            }

            // Disabled items can't be clicked, so the status line and the plan lines are display
            // only.
            _statusItem = new ToolStripMenuItem("Connecting to the backup agent...") { Enabled = false };
            _plansEndSeparator = new ToolStripSeparator();
            ToolStripMenuItem quitItem = new ToolStripMenuItem("Quit ArqMonitor");
            // Quit goes through the same exit path as an update relaunch or uninstall, and so it
            // ends in Environment.Exit.
            quitItem.Click += (sender, e) => ExitArqMonitor();
            _menu = new ContextMenuStrip();
            _menu.Items.Add(_statusItem);
            _menu.Items.Add(_plansEndSeparator);
            _menu.Items.Add(quitItem);

            _notifyIcon = new NotifyIcon();
            _notifyIcon.Icon = Resources.AppIcon;
            _notifyIcon.ContextMenuStrip = _menu;
            SetNotifyIconText("not connected");
            _notifyIcon.Visible = true;

            _agentSocket = new AgentSocket(_uiControl);
            _agentSocket.Listener = this;

            _reconnectTimer = new System.Windows.Forms.Timer();
            _reconnectTimer.Interval = ReconnectIntervalMillis;
            // The timer works as a one-shot: it stops itself before connecting, so a failed
            // attempt has to re-arm it through ScheduleReconnect.
            _reconnectTimer.Tick += (sender, e) => {
                _reconnectTimer.Stop();
                StartConnect();
            };

            // ServiceWatcher starts its polling thread in its own constructor, so service checks
            // begin here.
            _serviceWatcher = new ServiceWatcher(this);

            // The first connect starts once the message loop runs.
            _uiControl.BeginInvoke(new Action(StartConnect));
        }

        /// <summary>
        /// Ends the monitor. Callable from any thread; the tray icon is removed on the UI thread
        /// and then the process exits, since Program's update thread would keep it alive.
        /// </summary>
        public void ExitArqMonitor() {
            log.Info("exiting");
            try {
                // Invoke rather than BeginInvoke, so the caller waits until the icon is removed
                // before Environment.Exit ends the process.
                if (_uiControl.InvokeRequired) {
                    _uiControl.Invoke(new Action(TearDown));
                } else {
                    TearDown();
                }
            } catch (Exception e) {
                log.Error("exception removing the tray icon: " + e.Message);
            }
            Environment.Exit(0);
        }

        /// <summary>
        /// Called by ServiceWatcher (on its own thread) on each poll that finds the agent's service
        /// stopped. The alert shows once until the agent is connected again.
        /// </summary>
        public void ShowServiceStoppedAlert() {
            RunOnUIThread(() => {
                if (_serviceStoppedAlertShown) {
                    return;
                }
                _serviceStoppedAlertShown = true;
                Notify("Backup agent stopped", "The backup agent service is stopped, so no backups run.", ToolTipIcon.Warning);
            });
        }

        /// <summary>
        /// Sets _exiting before anything else, so any disconnect callback that follows neither
        /// redraws the menu nor re-arms the timer. ExitThread ends the message loop that
        /// Application.Run runs for this context.
        /// </summary>
        private void TearDown() {
            _exiting = true;
            _reconnectTimer.Stop();
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
            try {
                _agentSocket.Disconnect();
            } catch (Exception e) {
                // Disconnect throws when there is no open socket.
                log.Debug("no socket to disconnect: " + e.Message);
            }
            ExitThread();
        }

        /// <summary>
        /// From a worker thread, the action is queued and the caller returns at once; on the UI
        /// thread it runs inline before returning. A BeginInvoke failure, such as when the control
        /// has no handle, is only logged.
        /// </summary>
        private void RunOnUIThread(Action theAction) {
            if (_uiControl.InvokeRequired) {
                try {
                    _uiControl.BeginInvoke(theAction);
                } catch (Exception e) {
                    log.Error("failed to run on the UI thread: " + e.Message);
                }
            } else {
                theAction();
            }
        }

        /// <summary>
        /// Connects on a worker thread: deriving the password's keys and opening the socket block.
        /// </summary>
        private void StartConnect() {
            // Check and claim under one lock so two callers can't both get past the test.
            lock (_connectLock) {
                if (_connecting || _connected || _exiting) {
                    return;
                }
                _connecting = true;
            }
            // The finally block clears the flag whether ConnectWithPassword returns or throws. A
            // throw schedules a retry here; otherwise the connect, disconnect or failure callbacks
            // decide what happens next.
            ThreadPool.QueueUserWorkItem(state => {
                try {
                    log.Debug("connecting to the agent");
                    _agentSocket.ConnectWithPassword(_appPassword);
                } catch (Exception e) {
                    log.Error("exception connecting to the agent: " + e);
                    RunOnUIThread(ScheduleReconnect);
                } finally {
                    lock (_connectLock) {
                        _connecting = false;
                    }
                }
            });
        }

        /// <summary>
        /// Stop then Start restarts the countdown, so several calls within 30 s still lead to one
        /// attempt, 30 s after the last call. Every caller reaches it on the UI thread.
        /// </summary>
        private void ScheduleReconnect() {
            if (!_exiting && !_connected) {
                _reconnectTimer.Stop();
                _reconnectTimer.Start();
            }
        }

        /// <summary>
        /// Reads the plans and each plan's latest backup activity over HTTP, off the UI thread.
        /// </summary>
        private void LoadPlansAndActivities() {
            // Authentication, plans and activities run in that order, each only if the one before
            // succeeded. A null activities map is therefore the single failure test below, and
            // error holds the reason from the step that failed.
            ThreadPool.QueueUserWorkItem(state => {
                FError error = null;
                List<BackupPlan> plans = null;
                Dictionary<string, Dictionary<string, Activity>> activities = null;
                APIAuthenticator authenticator = APIAuthenticator.NewWithAppPassword(_appPassword, ref error);
                if (authenticator != null) {
                    ArqServerAPI api = new ArqServerAPI(authenticator.Credential);
                    plans = api.AllBackupPlans(ref error);
                    if (plans != null) {
                        activities = api.LatestActivitiesByPlanUUID(ref error);
                    }
                }
                // Results are applied on the UI thread, where the plan list and the map are
                // changed elsewhere as well.
                RunOnUIThread(() => {
                    // On failure the previous plans and activities are kept; only the status text
                    // changes.
                    if (activities == null) {
                        log.Error("failed to load backup plans and activities: " + error);
                        _statusItem.Text = "Connected; can't read backup plans: " + error.Description;
                        return;
                    }
                    _backupPlans = plans;
                    // The map is rebuilt from scratch. The outer keys are ignored, and
                    // RecordBackupActivity keeps, for each activity's own PlanUUID, the newest
                    // one.
                    _latestBackupActivityByPlanUUID.Clear();
                    foreach (Dictionary<string, Activity> activitiesOfPlan in activities.Values) {
                        foreach (Activity activity in activitiesOfPlan.Values) {
                            RecordBackupActivity(activity);
                        }
                    }
                    UpdateMenu();
                });
            });
        }

        /// <summary>
        /// Keeps the activity with the latest CreatedDateUtc per plan, and an equal date replaces
        /// the stored one, so an update to the same activity overwrites its older copy. For
        /// example, with 10:00 stored, an incoming 09:00 is dropped and an incoming 10:00 (now
        /// finished) is stored.
        /// </summary>
        private void RecordBackupActivity(Activity theActivity) {
            Activity latest;
            if (_latestBackupActivityByPlanUUID.TryGetValue(theActivity.PlanUUID, out latest) && latest.CreatedDateUtc > theActivity.CreatedDateUtc) {
                return;
            }
            _latestBackupActivityByPlanUUID[theActivity.PlanUUID] = theActivity;
        }

        /// <summary>
        /// Rebuilds the plan section from _backupPlans and the activity map and recomputes the
        /// tooltip; it runs on the UI thread after every change to either.
        /// </summary>
        private void UpdateMenu() {
            if (_exiting) {
                return;
            }
            // Last run's items are removed and disposed before new ones are added, so entries
            // never pile up.
            foreach (ToolStripItem item in _planItems) {
                _menu.Items.Remove(item);
                item.Dispose();
            }
            _planItems.Clear();

            _statusItem.Text = _connected ? "Connected to the backup agent" : "Not connected to the backup agent";
            // Each Insert at index pushes the end separator down, so the new items land in order
            // just above it.
            int index = _menu.Items.IndexOf(_plansEndSeparator);
            if (_connected) {
                _planItems.Add(new ToolStripSeparator());
                // When connected with no plans, a single disabled placeholder stands in for the
                // plan lines.
                if (_backupPlans.Count == 0) {
                    _planItems.Add(new ToolStripMenuItem("No backup plans") { Enabled = false });
                }
                foreach (BackupPlan plan in _backupPlans) {
                    Activity activity = null;
                    // A plan without a UUID gets a null activity, which reads as no backups yet
                    // unless the plan is inactive.
                    if (plan.PlanUUID != null) {
                        _latestBackupActivityByPlanUUID.TryGetValue(plan.PlanUUID, out activity);
                    }
                    string text = plan.Name + ": " + (plan.Active ? DescribeBackupActivity(activity) : "inactive");
                    _planItems.Add(new ToolStripMenuItem(text) { Enabled = false });
                }
            }
            foreach (ToolStripItem item in _planItems) {
                _menu.Items.Insert(index++, item);
            }

            // The tooltip names only the first plan, in list order, whose latest activity has no
            // finish time; otherwise it says idle.
            string state = "idle";
            if (!_connected) {
                state = "not connected";
            } else {
                foreach (BackupPlan plan in _backupPlans) {
                    Activity activity;
                    if (plan.PlanUUID != null && _latestBackupActivityByPlanUUID.TryGetValue(plan.PlanUUID, out activity) && !activity.FinishedDateUtc.HasValue) {
                        state = "backing up " + plan.Name;
                        break;
                    }
                }
            }
            SetNotifyIconText(state);
        }

        /// <summary>
        /// For an unfinished activity, shows paused, then a percentage, then a file count, taking
        /// the first that applies. For a finished one, shows the local finish time plus stop or
        /// error details.
        /// </summary>
        private static string DescribeBackupActivity(Activity theActivity) {
            if (theActivity == null) {
                return "no backups yet";
            }
            if (!theActivity.FinishedDateUtc.HasValue) {
                if (theActivity.PauseReason != null) {
                    return "paused (" + theActivity.PauseReason + ")";
                }
                if (theActivity.TotalBytes.HasValue && theActivity.TotalBytes.Value > 0) {
                    // For example, 250 of 1000 bytes gives "backing up, 25%". The TotalBytes > 0
                    // test keeps the divisor nonzero; without a total the file count is shown
                    // instead.
                    return "backing up, " + (theActivity.CountOfBytes * 100 / theActivity.TotalBytes.Value) + "%";
                }
                return "backing up, " + theActivity.CountOfFiles + " files so far";
            }
            // "g" is the current culture's short date and short time pattern.
            string when = theActivity.FinishedDateUtc.Value.ToLocalTime().ToString("g");
            if (theActivity.Aborted) {
                return "last backup " + when + " stopped" + (theActivity.AbortReason != null ? " (" + theActivity.AbortReason + ")" : "");
            }
            if (theActivity.ErrorCount > 0) {
                return "last backup " + when + " with " + theActivity.ErrorCount + " errors";
            }
            return "last backup " + when;
        }

        /// <summary>
        /// Linear search that returns null when no plan matches; AgentSocketActivityDidUpdate then
        /// shows the UUID instead of a name.
        /// </summary>
        private BackupPlan PlanWithUUID(string thePlanUUID) {
            foreach (BackupPlan plan in _backupPlans) {
                if (plan.PlanUUID != null && plan.PlanUUID.Equals(thePlanUUID)) {
                    return plan;
                }
            }
            return null;
        }

        /// <summary>
        /// The prefix is 12 characters, so only the first 51 characters of the state are kept; a
        /// long plan name in "backing up ..." gets cut.
        /// </summary>
        private void SetNotifyIconText(string theState) {
            string text = "ArqMonitor: " + theState;
            if (text.Length > MaxNotifyIconTextLength) {
                text = text.Substring(0, MaxNotifyIconTextLength);
            }
            _notifyIcon.Text = text;
        }

        /// <summary>
        /// A balloon from the tray icon, unless the agent's settings suppress notifications
        /// (theForce overrides that).
        /// </summary>
        private void Notify(string theTitle, string theText, ToolTipIcon theIcon, bool theForce = false) {
            // Logged before the checks, so suppressed notifications, and those after exit, still
            // appear in the log.
            log.Info("notification: " + theTitle + ": " + theText);
            if (_exiting || (_suppressAllUserNotifications && !theForce)) {
                return;
            }
            _notifyIcon.ShowBalloonTip(NotificationTimeoutMillis, theTitle, theText, theIcon);
        }

        // AgentSocketListener. Messages arrive on the UI thread (AgentSocket invokes through
        // _uiControl); connect, disconnect and failure come on the socket's threads.

        public void AgentSocketDidConnect(AgentSocket theAgentSocket) {
            // Clearing the alert flag lets a later service stop warn again. The menu first shows
            // Connected with whatever plans are already held, and the HTTP load then refreshes
            // them.
            RunOnUIThread(() => {
                log.Info("connected to the agent");
                _connected = true;
                _serviceStoppedAlertShown = false;
                _reconnectTimer.Stop();
                UpdateMenu();
                LoadPlansAndActivities();
            });
        }

        /// <summary>
        /// Plans and activities are kept, but UpdateMenu hides them while disconnected.
        /// </summary>
        public void AgentSocketDidDisconnect(AgentSocket theAgentSocket, int theCloseStatus) {
            RunOnUIThread(() => {
                log.Info("disconnected from the agent (close status " + theCloseStatus + ")");
                _connected = false;
                UpdateMenu();
                ScheduleReconnect();
            });
        }

        public void AgentSocketConnectDidFail(AgentSocket theAgentSocket, FError theError) {
            RunOnUIThread(() => {
                log.Error("connection to the agent failed: " + theError);
                _connected = false;
                UpdateMenu();
                // Set after UpdateMenu, which would otherwise overwrite it with the generic
                // not-connected text.
                _statusItem.Text = "Can't connect to the backup agent: " + theError.Description;
                ScheduleReconnect();
            });
        }

        public void AgentSocketActivityDidUpdate(AgentSocket theAgentSocket, Activity theActivity) {
            // Only backup activities tied to a plan are tracked; everything else is ignored.
            if (!"backup".Equals(theActivity.ActivityType) || theActivity.PlanUUID == null) {
                return;
            }
            Activity previous;
            // wasRunning is false only when the stored entry is this same activity and already
            // finished, so a finished activity sent again doesn't notify twice. For example,
            // stored unfinished A and incoming finished A notifies; stored finished A and incoming
            // finished A stays silent.
            bool wasRunning = !_latestBackupActivityByPlanUUID.TryGetValue(theActivity.PlanUUID, out previous)
                || !previous.UUID.Equals(theActivity.UUID)
                || !previous.FinishedDateUtc.HasValue;
            RecordBackupActivity(theActivity);
            UpdateMenu();
            // Only a change to finished notifies, and only when the backup was aborted or had
            // errors; a clean finish just updates the menu.
            if (wasRunning && theActivity.FinishedDateUtc.HasValue) {
                BackupPlan plan = PlanWithUUID(theActivity.PlanUUID);
                string planName = plan != null ? plan.Name : theActivity.PlanUUID;
                if (theActivity.Aborted) {
                    Notify("Backup stopped", planName + ": " + (theActivity.AbortReason ?? "the backup was stopped"), ToolTipIcon.Warning);
                } else if (theActivity.ErrorCount > 0) {
                    Notify("Backup finished with errors", planName + ": " + theActivity.ErrorCount + " errors", ToolTipIcon.Warning);
                }
            }
        }

        public void AgentSocketBackupPlanWasAdded(AgentSocket theAgentSocket, BackupPlan theBackupPlan) {
            _backupPlans.Add(theBackupPlan);
            UpdateMenu();
        }

        public void AgentSocketBackupPlanWasModified(AgentSocket theAgentSocket, BackupPlan theBackupPlan) {
            // Replaces the plan with the same UUID, or appends it when none matches.
            int index = _backupPlans.FindIndex(plan => plan.PlanUUID != null && plan.PlanUUID.Equals(theBackupPlan.PlanUUID));
            if (index >= 0) {
                _backupPlans[index] = theBackupPlan;
            } else {
                _backupPlans.Add(theBackupPlan);
            }
            UpdateMenu();
        }

        public void AgentSocketStorageLocationWasAdded(AgentSocket theAgentSocket, StorageLocation theStorageLocation) {
            log.Debug("storage location added: " + theStorageLocation.Name);
        }

        public void AgentSocketStorageLocationWasModified(AgentSocket theAgentSocket, StorageLocation theStorageLocation) {
            log.Debug("storage location modified: " + theStorageLocation.Name);
        }

        public void AgentSocketArqLicenseDidChange(AgentSocket theAgentSocket, JObject theArqLicenseJSON) {
            log.Debug("licence changed");
        }

        /// <summary>
        /// The agent's config carries the suppress-notifications setting; saving it sends the
        /// whole config here.
        /// </summary>
        public void AgentSocketFenneDorConfigDidChange(AgentSocket theAgentSocket, JObject theFenneDorConfigJSON) {
            log.Debug("agent config changed");
            // When the key is missing, the previous setting is kept rather than reset to false.
            if (theFenneDorConfigJSON != null && theFenneDorConfigJSON["suppressAllUserNotifications"] != null) {
                _suppressAllUserNotifications = JObjects.BoolValue(theFenneDorConfigJSON, "suppressAllUserNotifications");
            }
        }

        public void AgentSocketBackupPlanNoBackups(AgentSocket theAgentSocket, BackupPlan theBackupPlan, uint theDays) {
            // For example, a plan named Docs and 3 days gives "Docs has not backed up for 3 days."
            Notify("No recent backups", theBackupPlan.Name + " has not backed up for " + theDays + " days.", ToolTipIcon.Warning);
        }

        public void AgentSocketBackupRecordWasDeleted(AgentSocket theAgentSocket, long theSLDbId, string theBackupSetUUID, string theBackupFolderUUID, DateTime theCreationDateUtc) {
            log.Debug("backup record of " + theBackupFolderUUID + " from " + theCreationDateUtc + " deleted");
        }

        public void AgentSocketBackupFolderWasDeleted(AgentSocket theAgentSocket, long theSLDbId, string theBackupSetUUID, string theBackupFolderUUID) {
            log.Debug("backup folder " + theBackupFolderUUID + " deleted");
        }

        public void AgentSocketBackupRecordWasCreated(AgentSocket theAgentSocket, long theSLDbId, JObject theJSON) {
            log.Debug("backup record created in storage location " + theSLDbId);
        }

        public void AgentSocketLogLevelDidChange(int theLogLevel) {
            FError error = null;
            // The integer is cast without checking it against HSLogLevel's members.
            if (!HSLog.SetLogLevel((HSLogLevel)theLogLevel, ref error)) {
                log.Error("failed to set log level: " + error);
            }
        }

        /// <summary>
        /// theShowImmediate is set when the user asked for the check, so the offer shows even with
        /// notifications suppressed.
        /// </summary>
        public void AgentSocketArq7UpdateAvailable(AgentSocket theAgentSocket, JObject theUpdateJSON, bool theShowImmediate) {
            // theShowImmediate is passed as Notify's theForce.
            Notify("Update available", "A new version of the backup agent is available.", ToolTipIcon.Info, theShowImmediate);
        }

        public void AgentSocketSuppressAllUserNotificationsDidChange(bool theSuppressAllUserNotifications) {
            _suppressAllUserNotifications = theSuppressAllUserNotifications;
        }

        public void AgentSocketComputerRemovedFromSubscription(AgentSocket theAgentSocket, long theStorageLocationDbId, string theStorageLocationName) {
            Notify("Computer removed", "This computer was removed from the subscription of " + theStorageLocationName + ".", ToolTipIcon.Warning);
        }

        public void AgentSocketCacheUsageReportSendDidFail(AgentSocket theAgentSocket, string theErrorMessage) {
            // The agent's message text is shown as is, with the error icon.
            Notify("Cache usage report not sent", theErrorMessage, ToolTipIcon.Error);
        }
    }
}
