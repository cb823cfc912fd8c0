using System;
using Newtonsoft.Json.Linq;

namespace Selrinor {
    /// <summary>
    /// The clients' view of a backup plan, built from the agent's plan JSON (the agent's
    /// BackupPlan.ToJSON keys). Only the fields the clients read are kept.
    /// </summary>
    public class BackupPlan {
        public BackupPlan(JObject theJSON) {
            this.PlanDbId = JObjects.LongValueOrNull(theJSON, "id");
            this.Active = JObjects.BoolValue(theJSON, "active");
            this.PlanUUID = JObjects.StringValue(theJSON, "planUUID");
            this.Name = JObjects.StringValue(theJSON, "name");
            this.StorageLocationDbId = JObjects.LongValueOrNull(theJSON, "storageLocationId");
        }

        public static string GetErrorDomain() {
            return "BackupPlanErrorDomain";
        }

        /// <summary>
        /// Returns null with error set when the value is not a JSON object.
        /// </summary>
        public static BackupPlan FromJSON(JToken theJSON, ref FError error) {
            JObject json = theJSON as JObject;
            if (json == null) {
                error = new FError(GetErrorDomain(), -1, "backup plan JSON is not an object");
                return null;
            }
            return new BackupPlan(json);
        }

        public long? PlanDbId { get; private set; }
        public bool Active { get; private set; }
        public string PlanUUID { get; private set; }
        public string Name { get; private set; }
        public long? StorageLocationDbId { get; private set; }
    }
}
