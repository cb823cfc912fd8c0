using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

namespace Selrinor.Tests {
    [Collection("Agent")]
    public class ApiSettingsTests {
        private readonly AgentFixture _agent;

        public ApiSettingsTests(AgentFixture theAgent) {
            _agent = theAgent;
        }

        /// <summary>
        /// POSTs a JSON body, retrying while the agent's start has not opened the port yet.
        /// </summary>
        private int Post(string thePath, string theBody, out string theAnswer) {
            FError error = null;
            string credential = _agent.Server.APIAuthenticatorForAgentConfig(ref error).Credential;
            DateTime deadline = DateTime.UtcNow.AddSeconds(60);
            while (true) {
                WebClient client = new WebClient { Proxy = null };
                client.Headers["Authentication"] = credential;
                try {
                    theAnswer = client.UploadString("http://localhost:" + FenneDorConstants.Shared.AgentRequestPort + thePath, theBody);
                    return 200;
                } catch (WebException e) when (e.Response != null) {
                    theAnswer = new StreamReader(e.Response.GetResponseStream(), Encoding.UTF8).ReadToEnd();
                    return (int)((HttpWebResponse)e.Response).StatusCode;
                } catch (WebException) when (DateTime.UtcNow < deadline) {
                    Thread.Sleep(200);
                }
            }
        }

        private static HSLogLevel ConfiguredLogLevel() {
            FError error = null;
            FenneDorConfig config = FenneDorConfig.NewFromFile(ref error);
            Assert.True(config != null, error == null ? "" : error.Description);
            return config.LogLevel;
        }

        [Fact]
        public void SetLogLevelChangesTheAgentConfig() {
            HSLogLevel before = ConfiguredLogLevel();
            HSLogLevel other = before == HSLogLevel.WARN ? HSLogLevel.ERROR : HSLogLevel.WARN;
            string answer;
            Assert.Equal(200, Post("/api/v1/loglevel/set", "{\"logLevel\":" + (int)other + "}", out answer));
            Assert.Equal("{}", answer);
            Assert.Equal(other, ConfiguredLogLevel());
            Assert.Equal(200, Post("/api/v1/loglevel/set", "{\"logLevel\":" + (int)before + "}", out answer));
            Assert.Equal(before, ConfiguredLogLevel());
        }
    }
}
