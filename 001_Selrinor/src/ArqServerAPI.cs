/*
 * Fetches backup plans and the latest activities from a local HTTP server on the agent request
 * port, sending the stored authentication value as a header with each GET. Both public methods
 * follow the same path: run the request into a memory stream, turn an HTTP 500 response into an
 * FError read from the body's JSON, and otherwise parse the body into result objects. On any
 * failure they return null, and the caller reads the reason from the ref error parameter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using log4net;
using Newtonsoft.Json.Linq;
using System.Reflection;
namespace Selrinor {
	/**
	 * Class that gets information from Arq's local HTTP server.
	 */
	public class ArqServerAPI {
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// Sent unchanged as the "Authentication" request header on every call.
		/// </summary>
		private String _authentication;
		
		public	ArqServerAPI(String theAuthentication) {
			_authentication = theAuthentication;
		}
		
		public	List<BackupPlan>	AllBackupPlans(ref FError error) {
			HTTPConnection httpConnection = new HTTPConnection(new Uri("http://localhost:" + FenneDorConstants.Shared.AgentRequestPort.ToString() + "/api/v1/backups/all"), "GET");
			httpConnection.SetRequestHeader("Authentication", _authentication);
			using (MemoryStream responseBodyData = new MemoryStream()) {
				// The ref error goes to ExecuteRequest, so on a transport failure this method
				// returns null without setting error itself.
				if (!httpConnection.ExecuteRequest(null, -1, -1, responseBodyData, null, ref error)) {
					return null;
				}
				// Only status 500 is read as a structured server error; any other status falls
				// through to JSON parsing below.
				if (httpConnection.ResponseCode == (int)HttpStatusCode.InternalServerError) {
                    error = ParseError(responseBodyData);
                    return null;
				}
				try {
					JToken token = JToken.Parse(Encoding.UTF8.GetString(responseBodyData.ToArray()));
					List<BackupPlan> backupPlans = new List<BackupPlan>();
					// Iterating the token expects a JSON array, and a single plan that fails to
					// parse abandons the whole list, keeping the error FromJSON set.
					foreach (JToken backupPlanJSON in token) {
						BackupPlan backupPlan = BackupPlan.FromJSON(backupPlanJSON, ref error);
						if (backupPlan == null) {
							return null;
						}
						backupPlans.Add(backupPlan);
					}
					return backupPlans;
				} catch (Exception ex) {
					error = new FError(this.GetErrorDomain(), -1, ex.Message);
					return null;
				}
			}
		}
		
		/**
		 * @returns a Dictionary of a Dictionary, first by plan UUID, each inner Dictionary keyed by the activity's plan UUID.
		 */
		public	Dictionary<String, Dictionary<String, Activity>>	LatestActivitiesByPlanUUID(ref FError error) {
			HTTPConnection httpConnection = new HTTPConnection(new Uri("http://localhost:" + FenneDorConstants.Shared.AgentRequestPort.ToString() + "/api/v1/activities/latest"), "GET");
			httpConnection.SetRequestHeader("Authentication", _authentication);
			using (MemoryStream responseBodyData = new MemoryStream()) {
				if (!httpConnection.ExecuteRequest(null, -1, -1, responseBodyData, null, ref error)) {
					return null;
				}
				if (httpConnection.ResponseCode == (int)HttpStatusCode.InternalServerError) {
                    error = ParseError(responseBodyData);
                    return null;
				}
				try {
					JToken token = JToken.Parse(Encoding.UTF8.GetString(responseBodyData.ToArray()));
					Dictionary<string, Dictionary<string, Activity>> activitiesByPlanUUID = new Dictionary<string, Dictionary<string, Activity>>();
					// If the body is not a JSON object, this cast gives null and the foreach
					// throws, which lands in the catch.
					JObject objectAsToken = token as JObject;
					foreach (KeyValuePair<String, JToken> entry in objectAsToken) {
						string planUUID = entry.Key;
						JArray arr = entry.Value as JArray;
						Dictionary<string, Activity> activitiesOfPlan = new Dictionary<string, Activity>();
						// For example, {"p1":[a,b]} maps "p1" to a and b keyed by their UUIDs, and
						// a repeated UUID makes Add throw, failing the whole call.
						foreach (JToken item in arr) {
							Activity activity = new Activity(item);
							// Keys are each activity's UUID, as the activities of one array share
							// their PlanUUID.
							activitiesOfPlan.Add(activity.UUID, activity);
						}
						activitiesByPlanUUID.Add(planUUID, activitiesOfPlan);
					}
					return activitiesByPlanUUID;
				} catch (Exception ex) {
					log.Debug(ex);
					error = new FError(this.GetErrorDomain(), -1, ex.Message);
					return null;
				}
			}
		}
		
		/// <summary>
		/// Domain given to every error this class creates itself.
		/// </summary>
		private	String	GetErrorDomain() {
			return "ArqServerAPIErrorDomain";
		}
		
		/// <summary>
		/// Expects a body with code, domain and userInfo.NSLocalizedDescription, and a missing
		/// field or bad JSON falls back to this class's domain with code -1.
		/// </summary>
		private FError ParseError(MemoryStream responseBody) {
            try {
                JToken json = JToken.Parse(Encoding.UTF8.GetString(responseBody.ToArray()));
                int code = json["code"].Value<int>();
                string domain = json["domain"].Value<string>();
                string userInfo = json["userInfo"]["NSLocalizedDescription"].Value<string>();
                return new FError(domain, code, userInfo);
            } catch (Exception ex) {
                return new FError(this.GetErrorDomain(), -1, ex.Message);
            }
		}
	}
}
