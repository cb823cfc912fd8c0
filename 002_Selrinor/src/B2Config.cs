/*
 * Carries the results of one config request: account id, authorization token, API and download
 * base URLs, and the map from bucket name to id that the key may use. Every field is set once in
 * the constructor.
 */
using System.Collections.Generic;

namespace Selrinor {
	public class B2Config {
		private string accountId;
		private string authorizationToken;
		private string apiUrlString;
		private string downloadUrlString;
		/// <summary>
		/// B2.GetBucketIdForBucketName reads null here as an unrestricted key and a non-null map as
		/// the full set of allowed buckets.
		/// </summary>
		private Dictionary<string, string> allowedBucketIdsByName;

		public B2Config(string theAccountId, string theAuthorizationToken, string theApiUrlString, string theDownloadUrlString, Dictionary<string, string> theAllowedBucketIdsByName) {
			this.accountId = theAccountId;
			this.authorizationToken = theAuthorizationToken;
			this.apiUrlString = theApiUrlString;
			this.downloadUrlString = theDownloadUrlString;
			this.allowedBucketIdsByName = theAllowedBucketIdsByName;
		}

		public string AccountId {
			get {
				return this.accountId;
			}
		}
		public string AuthorizationToken {
			get {
				return this.authorizationToken;
			}
		}
		public string ApiUrlString {
			get {
				return this.apiUrlString;
			}
		}
		public string DownloadUrlString {
			get {
				return this.downloadUrlString;
			}
		}
		public Dictionary<string, string> AllowedBucketIdsByName {
			get {
				return this.allowedBucketIdsByName;
			}
		}
	}
}
