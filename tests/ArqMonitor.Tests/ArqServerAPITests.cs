using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;
using Selrinor;
using Xunit;

namespace Selrinor.Tests {
    public class ArqServerAPITests {
        /// <summary>
        /// Listens on the agent's request port in the agent's place, so the port must be free while
        /// the test runs.
        /// </summary>
        private static HttpListener ListenOnAgentPort() {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + FenneDorConstants.Shared.AgentRequestPort + "/");
            listener.Start();
            return listener;
        }

        [Fact]
        public void LoadsPlansAndReadsTheAgentsErrorAnswer() {
            HttpListener listener = ListenOnAgentPort();
            try {
                List<string> authentications = new List<string>();
                // The agent's two answers: the plan list, then an error for the activities.
                Thread agent = new Thread(() => {
                    // Serves exactly the two requests made below and then ends, so Join returns.
                    for (int i = 0; i < 2; i++) {
                        HttpListenerContext context = listener.GetContext();
                        authentications.Add(context.Request.Headers["Authentication"]);
                        string body;
                        if (context.Request.Url.AbsolutePath.Equals("/api/v1/backups/all")) {
                            context.Response.StatusCode = 200;
                            body = "[{\"id\": 3, \"planUUID\": \"P-1\", \"name\": \"Documents\", \"active\": true, \"storageLocationId\": 2}]";
                        } else {
                            context.Response.StatusCode = 500;
                            body = "{\"code\": -46, \"domain\": \"APIAuthenticatorErrorDomain\", \"userInfo\": {\"NSLocalizedDescription\": \"wrong app password\"}}";
                        }
                        byte[] data = Encoding.UTF8.GetBytes(body);
                        context.Response.OutputStream.Write(data, 0, data.Length);
                        context.Response.Close();
                    }
                });
                agent.Start();

                ArqServerAPI api = new ArqServerAPI("credential");
                FError error = null;
                List<BackupPlan> plans = api.AllBackupPlans(ref error);
                Assert.NotNull(plans);
                Assert.Single(plans);
                Assert.Equal("P-1", plans[0].PlanUUID);
                Assert.Equal("Documents", plans[0].Name);
                // The plan's id field is read as PlanDbId.
                Assert.Equal(3, plans[0].PlanDbId);

                Assert.Null(api.LatestActivitiesByPlanUUID(ref error));
                Assert.Equal(-46, error.Code);
                Assert.Equal("APIAuthenticatorErrorDomain", error.Domain);
                Assert.Equal("wrong app password", error.Description);

                agent.Join();
                // Both requests carried the credential given to the constructor, unchanged, in the
                // Authentication header.
                Assert.Equal(new[] { "credential", "credential" }, authentications);
            } finally {
                listener.Close();
            }
        }
    }
}
