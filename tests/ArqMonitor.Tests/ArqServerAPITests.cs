/*
 * Serves the agent's request port with an HttpListener, so ArqServerAPI's requests get fixed JSON
 * answers that the test can check. A background thread answers exactly three requests, one after
 * another, while the test thread makes the client calls. The calls must therefore come in the
 * order the thread expects: the plan list, then activities, then activities again. Each request's
 * Authentication header is recorded and compared after the thread has ended.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Selrinor;
using Xunit;

namespace Selrinor.Tests {
    public class ArqServerAPITests {
        private static HttpListener ListenOnAgentPort() {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + FenneDorConstants.Shared.AgentRequestPort + "/");
            listener.Start();
            return listener;
        }

        [Fact]
        public void LoadsPlansAndActivitiesAndReadsTheAgentsErrorAnswer() {
            HttpListener listener = ListenOnAgentPort();
            try {
                // The agent thread fills this list, and it is read only after Join, so all three
                // entries are in.
                List<string> authentications = new List<string>();
                // The agent's answers: the plan list, the activities (two of one plan), then an
                // error for the activities.
                Thread agent = new Thread(() => {
                    // GetContext blocks until the next request arrives, so the thread answers
                    // three requests and then ends.
                    for (int i = 0; i < 3; i++) {
                        HttpListenerContext context = listener.GetContext();
                        authentications.Add(context.Request.Headers["Authentication"]);
                        string body;
                        // The path selects the plan list, but the loop index selects the other two
                        // answers, so the first activities call must be the second request.
                        if (context.Request.Url.AbsolutePath.Equals("/api/v1/backups/all")) {
                            context.Response.StatusCode = 200;
                            body = "[{\"id\": 3, \"planUUID\": \"P-1\", \"name\": \"Documents\", \"active\": true, \"storageLocationId\": 2}]";
                        } else if (i == 1) {
                            context.Response.StatusCode = 200;
                            // Shared start of one activity, ending just before the uuid value; the
                            // next line closes two copies with "A-1" and "A-2".
                            string activity = "{\"createdTime\": 1, \"updatedTime\": 2, \"type\": \"backup\", \"subType\": \"backup\", \"countOfBytes\": 0, \"countOfFiles\": 0, "
                                + "\"countOfBytesUploaded\": 0, \"countOfFilesUploaded\": 0, \"aborted\": false, \"errorCount\": 0, \"backupSetUUID\": \"P-1\", \"uuid\": ";
                            body = "{\"P-1\": [" + activity + "\"A-1\"}, " + activity + "\"A-2\"}]}";
                        } else {
                            // A 500 carrying the agent's error JSON, whose code, domain and
                            // userInfo NSLocalizedDescription are expected in the FError.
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
                Assert.Equal(3, plans[0].PlanDbId);

                Dictionary<string, Dictionary<string, Activity>> activities = api.LatestActivitiesByPlanUUID(ref error);
                Assert.True(activities != null, error == null ? "" : error.Description);
                Assert.Equal(new[] { "A-1", "A-2" }, activities["P-1"].Values.Select(a => a.UUID));

                // The same call now meets the 500 answer and must return null with the error
                // filled from the body.
                Assert.Null(api.LatestActivitiesByPlanUUID(ref error));
                Assert.Equal(-46, error.Code);
                Assert.Equal("APIAuthenticatorErrorDomain", error.Domain);
                Assert.Equal("wrong app password", error.Description);

                agent.Join();
                Assert.Equal(new[] { "credential", "credential", "credential" }, authentications);
            } finally {
                // Closing in finally frees the port even when an assertion fails.
                listener.Close();
            }
        }
    }
}
