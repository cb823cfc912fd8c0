using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Selrinor;
using Xunit;

namespace Selrinor.Tests {
    public class TalvinexTests {
        static TalvinexTests() {
            // The clients' folder is per user (LocalApplicationData, which Mono takes from
            // XDG_DATA_HOME): point it at a scratch folder before SelrinorConstants is first read.
            string dir = Path.Combine(Path.GetTempPath(), "talvinex-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        }

        private static void ResetConfig(bool theAccepted) {
            File.Delete(ArqConfig.ConfigFilePath());
            if (theAccepted) {
                ArqConfig config = ArqConfig.NewWithDefaults();
                config.AcceptedLicenseAgreementV5 = true;
                FError error = null;
                Assert.True(config.Save(ref error));
            }
        }

        [Fact]
        public void CommandsWaitForTheLicenceAgreement() {
            ResetConfig(false);
            FError error = null;
            Assert.False(new Talvinex(new[] { "listBackupPlans" }).Execute(ref error));
            Assert.Equal(-1, error.Code);
            Assert.Contains("talvinex acceptLicenseAgreement", error.Description);

            error = null;
            Assert.True(new Talvinex(new[] { "acceptLicenseAgreement" }).Execute(ref error));
            Assert.True(ArqConfig.NewFromFile(ref error).AcceptedLicenseAgreementV5);

            error = null;
            Assert.False(new Talvinex(new[] { "listBackupPlan" }).Execute(ref error));
            Assert.Contains("unknown command", error.Description);
        }

        [Fact]
        public void PauseBackupsSendsItsRequestAndRewordsAWrongPasswordAnswer() {
            ResetConfig(true);
            Environment.SetEnvironmentVariable("SELRINOR_PASSWORD", "test app password");
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + AgentAPIConstants.Shared.AgentRequestPort + "/");
            listener.Start();
            try {
                string method = null, path = null, authentication = null, body = null;
                // Answers the one request talvinex sends, as the agent does when the app password
                // is wrong.
                Thread agent = new Thread(() => {
                    HttpListenerContext context;
                    try {
                        context = listener.GetContext();
                    } catch (Exception) {
                        return;
                    }
                    method = context.Request.HttpMethod;
                    path = context.Request.Url.AbsolutePath;
                    authentication = context.Request.Headers["Authentication"];
                    using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) {
                        body = reader.ReadToEnd();
                    }
                    byte[] answer = Encoding.UTF8.GetBytes("{\"code\":-46,\"domain\":\"RequestManagerErrorDomain\",\"userInfo\":{\"NSLocalizedDescription\":\"wrong app password\"}}");
                    context.Response.StatusCode = 500;
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                    context.Response.Close();
                });
                agent.IsBackground = true;
                agent.Start();

                DateTime before = DateTime.UtcNow;
                FError error = null;
                Assert.False(new Talvinex(new[] { "pauseBackups", "30" }).Execute(ref error));
                Assert.True(agent.Join(10000));

                Assert.Equal("POST", method);
                Assert.Equal("/api/v1/backups/pause", path);
                FError authError = null;
                Assert.Equal(APIAuthenticator.NewWithAppPassword("test app password", ref authError).Credential, authentication);
                double resumeTime = JObject.Parse(body)["resumeTime"].Value<double>();
                double expected = Dates.TimeIntervalSince1970(before.AddMinutes(30));
                Assert.InRange(resumeTime, expected - 1, expected + 60);

                Assert.Equal("TalvinexErrorDomain", error.Domain);
                Assert.Equal(-46, error.Code);
                Assert.Equal("Invalid app password. Please set SELRINOR_PASSWORD environment variable.", error.Description);
            } finally {
                listener.Close();
                Environment.SetEnvironmentVariable("SELRINOR_PASSWORD", null);
                FenneDorAPI.FenneDorAPI.Shared.SetPassword("password");
            }
        }
    }
}
