/*
 * Wraps a bucket's JSON resource and reads name, storageClass and location from it on each access.
 * ToJSON copies those three values into a new dictionary, and a key that is absent reads as null.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace Selrinor {
	public class GCSBucket {
		private JToken json;

		public GCSBucket(JToken theJSON) {
			json = theJSON;
		}
		
		public string Name {
			get {
				return json.Value<string>("name");
			}
		}
		
		public string StorageClass {
			get {
				return json.Value<string>("storageClass");
			}
		}
		
		public string Location {
			get {
				return json.Value<string>("location");
			}
		}
		
		public Dictionary<string, object> ToJSON() {
			Dictionary<string, object> ret = new Dictionary<string, object>();
			ret["name"] = this.Name;
			ret["storageClass"] = this.StorageClass;
			ret["location"] = this.Location;
			return ret;
		}
	}
}
