/*
 * Drives the agent's HTTP and websocket API end to end against one ArqServer. AgentFixture starts
 * that server through Program.StartServer for the whole "Agent" collection and stops it on
 * disposal. Each ApiTests instance works in its own temporary folder, which Dispose deletes.
 * Requests go through Get, which retries until the port opens and returns any status with its
 * body; Call adds the demand for a 200 and parses the JSON. The tests create storage locations and
 * plans over the API, then check the answers against the agent's secrets, config file, activities
 * and folder tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using Xunit;

namespace Selrinor.Tests {
    /// <summary>
    /// The agent started as Program starts it, with its API on the real ports. The main dispatch
    /// queue is one per process, so the agent is started once, for the tests of the "Agent"
    /// collection.
    /// </summary>
    public class AgentFixture : IDisposable {
        public ArqServer Server { get; private set; }

        public AgentFixture() {
            FError error = null;
            // If the start fails, the fixture cannot be built and the error's description becomes
            // the failure message.
            Server = Program.StartServer(false, ref error);
            Assert.True(Server != null, error == null ? "" : error.Description);
        }

        public void Dispose() {
            // xUnit disposes a collection fixture once, after the collection's last test.
            Program.StopServer(Server);
        }
    }

    /// <summary>
    /// In the "Agent" collection (defined beside BackupRestoreTests), which shares one AgentFixture.
    /// </summary>
    [Collection("Agent")]
    public class ApiTests : IDisposable {
        private readonly AgentFixture _agent;
        // The local folders a test backs up, stores to or browses.
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "ApiTests-" + Guid.NewGuid());

        /// <summary>
        /// xUnit makes a new ApiTests for each test, so each test gets its own _dir and the shared
        /// fixture.
        /// </summary>
        public ApiTests(AgentFixture theAgent) {
            _agent = theAgent;
        }

        public void Dispose() {
            // Some tests never create the folder, hence the check; the delete is recursive because
            // tests add files and subfolders.
            if (Directory.Exists(_dir)) {
                Directory.Delete(_dir, true);
            }
        }

        private string Credential() {
            FError error = null;
            // Read from the running server's agent config on each call, so it is the credential
            // the agent holds.
            APIAuthenticator authenticator = _agent.Server.APIAuthenticatorForAgentConfig(ref error);
            Assert.True(authenticator != null, error == null ? "" : error.Description);
            return authenticator.Credential;
        }

        /// <summary>
        /// Sends one request (a POST when there is a body), retrying while the agent's start has
        /// not opened the port yet.
        /// </summary>
        private static int Get(string thePath, string theCredential, out string theBody, JObject thePostBody = null) {
            // Sixty seconds for the agent to open its port; after that, a connection failure is no
            // longer caught and fails the test.
            DateTime deadline = DateTime.UtcNow.AddSeconds(60);
            while (true) {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://localhost:" + FenneDorConstants.Shared.AgentRequestPort + thePath);
                // No proxy, so the localhost request goes straight to the agent.
                request.Proxy = null;
                // The agent reads the credential from the "Authentication" header, the same header
                // the fake agent in ArqServerAPITests records.
                request.Headers["Authentication"] = theCredential;
                try {
                    if (thePostBody != null) {
                        request.Method = "POST";
                        byte[] data = Encoding.UTF8.GetBytes(thePostBody.ToString());
                        using (Stream stream = request.GetRequestStream()) {
                            stream.Write(data, 0, data.Length);
                        }
                    }
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                        return Read(response, out theBody);
                    }
                } catch (WebException e) when (e.Response != null) {
                    // An error status throws a WebException that still carries the response; its
                    // status and body are returned rather than retried, so tests can assert on 500
                    // answers.
                    using (HttpWebResponse response = (HttpWebResponse)e.Response) {
                        return Read(response, out theBody);
                    }
                } catch (WebException) when (DateTime.UtcNow < deadline) {
                    // No response at all means the agent is not listening yet, so the loop waits
                    // and tries again.
                    Thread.Sleep(200);
                }
            }
        }

        private static int Read(HttpWebResponse theResponse, out string theBody) {
            // The whole body is read before the caller's using block disposes the response.
            using (StreamReader reader = new StreamReader(theResponse.GetResponseStream(), Encoding.UTF8)) {
                theBody = reader.ReadToEnd();
            }
            return (int)theResponse.StatusCode;
        }

        /// <summary>
        /// The answer of a request that must succeed.
        /// </summary>
        private JToken Call(string thePath, JObject thePostBody = null) {
            string body;
            int status = Get(thePath, Credential(), out body, thePostBody);
            // The path and the agent's answer become the failure message.
            Assert.True(status == 200, thePath + ": " + body);
            // Lists come back as arrays and single items as objects, so the result is parsed as a
            // JToken.
            return JToken.Parse(body);
        }

        private JObject AddFolderStorageLocation(string thePath) {
            // The folder is created before the location is saved, so the path it names exists.
            Directory.CreateDirectory(thePath);
            // The answer is the saved location, with the id the tests use for later calls.
            return (JObject)Call("/api/v1/storagelocations/save", new JObject {
                { "uuid", Guid.NewGuid().ToString().ToUpper() }, { "active", true }, { "name", "Folder" }, { "planType", "backup" },
                { "providerType", ProviderType.FOLDER }, { "path", thePath }, { "password", "location password" } });
        }

        /// <summary>
        /// A plan in the JSON form BackupPlan writes, backing up one local folder.
        /// </summary>
        private JObject AddPlan(long theStorageLocationId, string theFolder) {
            BackupPlan plan = BackupPlan.NewWithDefaults();
            plan.PlanUUID = Guid.NewGuid().ToString().ToUpper();
            plan.StorageLocationDbId = theStorageLocationId;
            plan.IsEncrypted = true;
            // Each folder plan is pointed at theFolder, with AllDrives turned off.
            foreach (BackupFolderPlan folderPlan in plan.BackupFolderPlansByUUID.Values) {
                folderPlan.AllDrives = false;
                folderPlan.LocalPath = theFolder;
            }
            JObject planJSON = JObject.FromObject(plan.ToJSON());
            // The password goes only into the request; the test checks that the answer leaves it
            // out and that it is stored as a secret.
            planJSON["encryptionPassword"] = "plan password";
            return (JObject)Call("/api/v1/backups/save", planJSON);
        }

        [Fact]
        public void StorageLocationsAndPlansAreAddedChangedAndDeletedWithTheirPasswordsKeptAsSecrets() {
            JObject location = AddFolderStorageLocation(Path.Combine(_dir, "destination"));
            long locationId = location["id"].Value<long>();
            // The answer only reports that a password is set; Secret returns the value under the
            // location's database id.
            Assert.True(location["hasPassword"].Value<bool>());
            Assert.Null(location["password"]);
            FError error = null;
            Assert.Equal("location password", Secret.ExistingPasswordForStorageLocationId(locationId, ref error).StringValue);

            JObject plan = AddPlan(locationId, _dir);
            long planId = plan["id"].Value<long>();
            // The plan's encryption password is handled the same way, keyed by the plan's database
            // id.
            Assert.Null(plan["encryptionPassword"]);
            Assert.Equal("plan password", Secret.ExistingDeprecatedEncryptionPasswordForBackupPlanDbId(planId, ref error).StringValue);
            Assert.Contains(Call("/api/v1/backups/all"), p => p["planUUID"].Value<string>() == plan["planUUID"].Value<string>());

            // What the API answers is saved back with changes.
            plan["name"] = "Renamed";
            // The nested schedule is edited too, so save must accept the whole answer form,
            // including the nested scheduleJSON.
            plan["scheduleJSON"]["type"] = "Daily";
            Call("/api/v1/backups/save", plan);
            // Reads the plan back by database id to see that both edits were kept.
            JToken saved = Call("/api/v1/backups/get?id=" + planId);
            Assert.Equal("Renamed", saved["name"].Value<string>());
            Assert.Equal("Daily", saved["scheduleJSON"]["type"].Value<string>());
            location["name"] = "Renamed location";
            Call("/api/v1/storagelocations/save", location);
            Assert.Contains(Call("/api/v1/storagelocations/all"), l => l["name"].Value<string>() == "Renamed location" && l["id"].Value<long>() == locationId);
            // New settings that fail the connection test (a file for a folder) keep the old password.
            string notAFolder = Path.Combine(_dir, "not a folder");
            File.WriteAllText(notAFolder, "");
            string body;
            // The update fails with 500, and the secret still holds the first password.
            Assert.Equal(500, Get("/api/v1/storagelocations/update", Credential(), out body, new JObject { { "slDbId", locationId }, { "password", "new password" }, { "path", notAFolder } }));
            Assert.Equal("location password", Secret.ExistingPasswordForStorageLocationId(locationId, ref error).StringValue);

            // Each deletion is checked in the list it leaves: active plans, then all storage
            // locations.
            Call("/api/v1/backups/delete", new JObject { { "id", planId } });
            Assert.DoesNotContain(Call("/api/v1/backups/active"), p => p["id"].Value<long>() == planId);
            Call("/api/v1/storagelocations/delete", new JObject { { "id", locationId } });
            Assert.DoesNotContain(Call("/api/v1/storagelocations/all"), l => l["id"].Value<long>() == locationId);
        }

        [Fact]
        public void StartingAPlanWithoutALicenceRecordsTheLicenceErrorInItsActivity() {
            JObject plan = AddPlan(AddFolderStorageLocation(Path.Combine(_dir, "destination"))["id"].Value<long>(), _dir);
            // Seconds since 1970, truncated by the cast, minus one: a start at 1000.7 s gives 999,
            // so the since query cannot miss an activity created in the same second.
            long startTime = (long)Dates.TimeIntervalSince1970(DateTime.UtcNow) - 1;
            Call("/api/v1/backups/start", new JObject { { "id", plan["id"] } });

            DateTime deadline = DateTime.UtcNow.AddSeconds(60);
            JToken activity = null;
            // Polls the plan's activities every 200 ms until the first one has a finishedTime,
            // failing after 60 seconds.
            while (activity == null || activity["finishedTime"] == null) {
                Assert.True(DateTime.UtcNow < deadline, "the backup activity did not finish");
                Thread.Sleep(200);
                JArray activities = (JArray)Call("/api/v1/activities/forplan?planUUID=" + plan["planUUID"]);
                activity = activities.Count == 0 ? null : activities[0];
            }
            string uuid = activity["uuid"].Value<string>();
            JArray errors = (JArray)Call("/api/v1/activities/errors?activityUUID=" + uuid);
            // The first recorded error must come from the licence domain, and its message must
            // also appear in the activity's log.
            Assert.Equal("ArqLicenseErrorDomain", errors[0]["errorDomain"].Value<string>());
            Assert.Contains(errors[0]["errorMessage"].Value<string>(), Call("/api/v1/activities/log?uuid=" + uuid)["log"].Value<string>());
            Assert.Equal(1, Call("/api/v1/activities/errorssummary?activityUUID=" + uuid)["total"].Value<long>());
            Assert.Contains(Call("/api/v1/activities/since?date=" + startTime), a => a["uuid"].Value<string>() == uuid);
            Assert.Equal(uuid, Call("/api/v1/activities/get?uuid=" + uuid)["uuid"].Value<string>());
            // The test expects no folder named after the plan UUID in the destination.
            Assert.False(Directory.Exists(Path.Combine(_dir, "destination", plan["planUUID"].Value<string>())));
        }

        [Fact]
        public void AMadeUpLegacyLicenceIsRefusedAndNotSaved() {
            string body;
            int status = Get("/api/v1/license/activatelegacy", Credential(), out body, new JObject {
                { "productCode", "arq5" }, { "licenseUser", "nobody" }, { "licenseKey", "not a key" } });
            // A 500 answer, and the agent must not have written license.json to its application
            // support folder.
            Assert.Equal(500, status);
            Assert.False(File.Exists(Path.Combine(FenneDorConstants.Shared.ApplicationSupportDir, "license.json")));
        }

        [Fact]
        public void TheFolderBrowserListsThisMachinesFolders() {
            Directory.CreateDirectory(Path.Combine(_dir, "child"));
            JToken root = null;
            foreach (JToken node in Call("/api/v1/folders/root")) {
                // The test expects one volume mounted at "/" and uses that node.
                if (node["mountPoint"].Value<string>() == "/") {
                    root = node;
                }
            }
            Assert.NotNull(root);
            // _dir without its first character is its path relative to that volume, escaped for
            // the query: "/a/b" becomes "a/b".
            JToken children = Call("/api/v1/folders/children?diskIdentifier=" + root["diskIdentifier"] + "&relativePath=" + Uri.EscapeDataString(_dir.Substring(1)));
            // The child must come back as a directory whose path is the full local path.
            Assert.Contains(children, c => c["title"].Value<string>() == "child" && c["isDirectory"].Value<bool>() && c["path"].Value<string>() == Path.Combine(_dir, "child"));
        }

        [Fact]
        public void RequestsNeedTheAppPasswordAndReachTheServer() {
            string body;
            // A credential the agent did not issue is refused with code -46 from
            // RequestManagerErrorDomain.
            int status = Get("/api/v1/backups/all", Convert.ToBase64String(new byte[64]), out body);
            Assert.Equal(500, status);
            JObject error = JObject.Parse(body);
            Assert.Equal(-46, error["code"].Value<int>());
            Assert.Equal("RequestManagerErrorDomain", error["domain"].Value<string>());

            status = Get("/api/v1/backups/all", Credential(), out body);
            FError planError = null;
            // The plan list answered over HTTP must hold as many plans as the server returns
            // directly.
            List<BackupPlan> plans = _agent.Server.AllBackupPlans(ref planError);
            Assert.True(plans != null, planError == null ? "" : planError.Description);
            Assert.Equal(200, status);
            Assert.Equal(plans.Count, JArray.Parse(body).Count);
        }

        [Fact]
        public void WebSocketRefusesAWrongPassword() {
            // The right password first, retried until the agent's start has opened the websocket.
            DateTime deadline = DateTime.UtcNow.AddSeconds(60);
            // Connects with the right password until a socket opens, and fails once the deadline
            // passes without one.
            while (true) {
                using (WebSocket socket = new WebSocket("ws://localhost:" + FenneDorConstants.Shared.WebSocketPort)) {
                    socket.SetCredentials("administrator", Credential(), true);
                    socket.Connect();
                    if (socket.ReadyState == WebSocketState.Open || DateTime.UtcNow > deadline) {
                        Assert.Equal(WebSocketState.Open, socket.ReadyState);
                        break;
                    }
                }
                Thread.Sleep(200);
            }
            using (WebSocket socket = new WebSocket("ws://localhost:" + FenneDorConstants.Shared.WebSocketPort)) {
                socket.SetCredentials("administrator", Convert.ToBase64String(new byte[64]), true);
                socket.Connect();
                // Same user with a made-up password: the socket must not end up open.
                Assert.NotEqual(WebSocketState.Open, socket.ReadyState);
            }
        }

        private static HSLogLevel ConfiguredLogLevel() {
            FError error = null;
            // Reads the config file afresh, so each call sees what the API last wrote.
            FenneDorConfig config = FenneDorConfig.NewFromFile(ref error);
            Assert.True(config != null, error == null ? "" : error.Description);
            return config.LogLevel;
        }

        [Fact]
        public void SetLogLevelChangesTheAgentConfig() {
            HSLogLevel before = ConfiguredLogLevel();
            // A level different from the current one, so the change shows in the file.
            HSLogLevel other = before == HSLogLevel.WARN ? HSLogLevel.ERROR : HSLogLevel.WARN;
            // The set call answers with an empty JSON object.
            Assert.Equal("{}", Call("/api/v1/loglevel/set", new JObject { { "logLevel", (int)other } }).ToString());
            Assert.Equal(other, ConfiguredLogLevel());
            // Restores the first level, as the same config file belongs to the agent that the
            // whole collection shares.
            Call("/api/v1/loglevel/set", new JObject { { "logLevel", (int)before } });
            Assert.Equal(before, ConfiguredLogLevel());
        }
    }
}
