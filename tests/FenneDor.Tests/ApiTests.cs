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
            Server = Program.StartServer(false, ref error);
            Assert.True(Server != null, error == null ? "" : error.Description);
        }

        public void Dispose() {
            Program.StopServer(Server);
        }
    }

    /// <summary>
    /// In the "Agent" collection (defined beside BackupRestoreTests), which shares one AgentFixture.
    /// </summary>
    [Collection("Agent")]
    public class ApiTests {
        private readonly AgentFixture _agent;

        public ApiTests(AgentFixture theAgent) {
            _agent = theAgent;
        }

        private string Credential() {
            FError error = null;
            APIAuthenticator authenticator = _agent.Server.APIAuthenticatorForAgentConfig(ref error);
            Assert.True(authenticator != null, error == null ? "" : error.Description);
            return authenticator.Credential;
        }

        /// <summary>
        /// Sends one request, retrying while the agent's start has not opened the port yet.
        /// </summary>
        private static int Get(string thePath, string theCredential, out string theBody) {
            DateTime deadline = DateTime.UtcNow.AddSeconds(60);
            while (true) {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://localhost:" + FenneDorConstants.Shared.AgentRequestPort + thePath);
                request.Proxy = null;
                request.Headers["Authentication"] = theCredential;
                try {
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                        return Read(response, out theBody);
                    }
                } catch (WebException e) when (e.Response != null) {
                    using (HttpWebResponse response = (HttpWebResponse)e.Response) {
                        return Read(response, out theBody);
                    }
                } catch (WebException) when (DateTime.UtcNow < deadline) {
                    Thread.Sleep(200);
                }
            }
        }

        private static int Read(HttpWebResponse theResponse, out string theBody) {
            using (StreamReader reader = new StreamReader(theResponse.GetResponseStream(), Encoding.UTF8)) {
                theBody = reader.ReadToEnd();
            }
            return (int)theResponse.StatusCode;
        }

        [Fact]
        public void RequestsNeedTheAppPasswordAndReachTheServer() {
            string body;
            int status = Get("/api/v1/backups/all", Convert.ToBase64String(new byte[64]), out body);
            Assert.Equal(500, status);
            JObject error = JObject.Parse(body);
            Assert.Equal(-46, error["code"].Value<int>());
            Assert.Equal("RequestManagerErrorDomain", error["domain"].Value<string>());

            status = Get("/api/v1/backups/all", Credential(), out body);
            FError planError = null;
            List<BackupPlan> plans = _agent.Server.AllBackupPlans(ref planError);
            Assert.True(plans != null, planError == null ? "" : planError.Description);
            Assert.Equal(200, status);
            Assert.Equal(plans.Count, JArray.Parse(body).Count);
        }

        [Fact]
        public void WebSocketRefusesAWrongPassword() {
            // The right password first, retried until the agent's start has opened the websocket.
            DateTime deadline = DateTime.UtcNow.AddSeconds(60);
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
                Assert.NotEqual(WebSocketState.Open, socket.ReadyState);
            }
        }
    }
}
