/*
 * Turns B2 bucket-list JSON into B2Bucket objects, each holding the bucket's account id, id, name
 * and type plus the whole JSON object as a dictionary for ToJSON. GetBucketsWithJSONData decodes
 * the bytes as UTF-8, parses them and builds one bucket for each element of the "buckets" array.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Selrinor {
	public class B2Bucket {
		static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		public static log4net.ILog Log {
			get {
				return log;
			}
		}

		public static List<B2Bucket> GetBucketsWithJSONData(byte[] theData, ref FError error) {
			string s = Encoding.UTF8.GetString(theData);
			// Any failure, from malformed JSON to a missing "buckets" key, is caught here and
			// reported as error -1, so callers get either the full list or null, never a partial
			// list.
			try {
				JToken jsonDecodedBody = JToken.Parse(s);
				List<B2Bucket> ret = new List<B2Bucket>();
				foreach (var jsonDecodedBucket in jsonDecodedBody["buckets"].Values<JToken>()) {
					B2Bucket bucket = new B2Bucket(jsonDecodedBucket);
					ret.Add(bucket);
				}
				return ret;
			} catch(Exception ex) {
				error = new FError(B2.GetErrorDomain(), -1, "error parsing list-buckets JSON: " + ex.ToString());
				return null;
			}
		}
		
		
		
		private string accountId;
		private string bucketId;
		private string bucketName;
		private string bucketType;
		private Dictionary<string, object> _json;
		
		public B2Bucket(JToken fileJSON) {
			this.accountId = fileJSON["accountId"].Value<string>();
			this.bucketId = fileJSON["bucketId"].Value<string>();
			this.bucketName = fileJSON["bucketName"].Value<string>();
			this.bucketType = fileJSON["bucketType"].Value<string>();
			_json = fileJSON.ToObject<Dictionary<string, object>>();
            // Lifecycle rules are read only for a debug log; any failure, including a missing
            // lifecycleRules array that leaves rules null, is logged and does not stop
            // construction.
            try {
                JArray rules = fileJSON["lifecycleRules"] as JArray;
                foreach (JToken ruleToken in rules) {
                    var rule = ruleToken as JObject;
                    var hidden = JObjects.LongValueOrNull(rule, "daysFromHidingToDeleting");
                    log.Debug(bucketName + " daysFromHidingToDeleting: " + hidden);
                }
            } catch (Exception ex) {
                log.Error("error reading lifecycle rules from B2 bucket json: " + ex.Message);
                log.Debug(ex.StackTrace);
            }
		}
		/// <summary>
		/// Buckets built this way store no JSON, so ToJSON returns null for them.
		/// </summary>
		public B2Bucket(string theAccountId, string theBucketId, string theBucketName, string theBucketType) {
			this.accountId = theAccountId;
			this.bucketId = theBucketId;
			this.bucketName = theBucketName;
			this.bucketType = theBucketType;
		}
		
		public string BucketId {
			get {
				return bucketId;
			}
		}
		public string BucketName {
			get {
				return this.bucketName;
			}
		}
		public Dictionary<string, object> ToJSON() {
			return this._json;
		}
	}
}
