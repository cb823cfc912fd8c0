using System;
using Newtonsoft.Json.Linq;

namespace Selrinor {
    /// <summary>
    /// The clients' view of a storage location, built from the agent's storage-location JSON:
    /// its database id ("id") and name.
    /// </summary>
    public class StorageLocation {
        public StorageLocation(JObject theJSON) {
            this.DbId = JObjects.LongValueOrNull(theJSON, "id");
            this.Name = JObjects.StringValue(theJSON, "name");
        }

        public long? DbId { get; private set; }
        public string Name { get; private set; }
    }
}
