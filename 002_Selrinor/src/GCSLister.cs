/*
 * Lists one level of a Google Cloud Storage bucket path, page by page, through the JSON API
 * objects list call, and returns Items keyed by their last path component. GetItemsByName splits
 * the path, then calls GetNextPage until a response has no nextPageToken. The page token and the
 * truncation flag are the state the two methods share. Folder prefixes become directory Items, and
 * objects become file Items with a time, a size and an MD5 checksum. If any page fails, the whole
 * result is null and error is set.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using log4net;

namespace Selrinor
{
	public class GCSLister {
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private GoogleAccessTokenGenerator _accessTokenGenerator;
		private string _path;
		private string _projectNumber;
		private string _bucketName;
		private string _pathPrefix;
		private string _gcsRequestPath;
		private bool _isTruncated;
		private string _pageToken;
		
		public GCSLister(GoogleAccessTokenGenerator theAccessTokenGenerator, string thePath) {
			_accessTokenGenerator = theAccessTokenGenerator;
			_path = thePath;
			// Starts true so the loop in GetItemsByName fetches at least the first page.
			_isTruncated = true;
		}
		
		// No ?versions: https://developers.google.com/storage/docs/json_api/v1/objects/list
		// see https://cloud.google.com/storage/docs/json_api/v1/objects/list
		public Dictionary<string, Item> GetItemsByName(OpDelegate theOD, ref FError error) {
			// Fills the project number, bucket name and path prefix from _path. On failure, error
			// comes from SplitPath.
			if (!GoogleCloudStorage.SplitPath(_path, ref _projectNumber, ref _bucketName, ref _pathPrefix, ref error)) {
				return null;
			}
			_gcsRequestPath = "/storage/v1/b/" + _bucketName + "/o";

			Dictionary<string, Item> ret = new Dictionary<string, Item>();
			while (_isTruncated) {
				List<Item> items = GetNextPage(theOD, ref error);
				// A failed page discards everything gathered so far. The caller gets null and the
				// error from Execute.
				if (items == null) {
					ret = null;
					break;
				}
				foreach (Item item in items) {
					// On a duplicate name, for example a folder prefix and an object that share
					// a last path component, the first item is kept.
					if (!ret.ContainsKey(item.Name)) {
						ret.Add(item.Name, item);
					}
				}
			}
			return ret;
		}
		
		private List<Item> GetNextPage(OpDelegate theOD, ref FError error) {
			// Relies on SplitPath giving a prefix with a leading slash: "/photos/2020/" becomes
			// the object prefix "photos/2020/".
			string objectName = _pathPrefix.Substring(1); // remove leading "/"
			
			StringBuilder queryString = new StringBuilder();
			if (objectName.Length > 0) {
				queryString.Append("prefix=" + Uri.EscapeDataString(objectName));
			}
			// The "/" delimiter, sent escaped as %2F, makes the service report deeper objects
			// under "prefixes", so only one level is listed.
			queryString.Append("&delimiter=");
			queryString.Append(Uri.EscapeDataString("/"));
			if (_pageToken != null) {
				queryString.Append("&pageToken=");
				queryString.Append(Uri.EscapeDataString(_pageToken));
			}
			// Each page holds at most 2000 entries, so larger listings take several requests.
			queryString.Append("&maxResults=2000");
			
			GCSRequest req = new GCSRequest("GET", "/storage/v1/b/" + Uri.EscapeDataString(_bucketName) + "/o", queryString.ToString(), _accessTokenGenerator);
			// Execute requires this stream to be empty and writes the response body into it.
			using (MemoryStream mem = new MemoryStream(Streams.STANDARD_LOH_BUFFER_SIZE)) {
				if (!req.Execute(null, 0, 0, mem, null, theOD, ref error)) {
					return null;
				}
				
				JToken resJson = JToken.Parse(Encoding.UTF8.GetString(mem.ToArray()));
				
				List<Item> ret = new List<Item>();
				JToken folders = resJson["prefixes"];
				if (folders != null) {
					// have to remove trailing slash or GetLastPathComponent will return ""
					foreach (string prefix in folders.Values<string>()) {
						string s = Strings.GetStringByDeletingTrailingSlash(prefix);
						Item item = new Item();
						item.IsDirectory = true;
						item.Name = Strings.GetLastPathComponent(s);
						ret.Add(item);
					}
				}
				if (resJson.Value<JToken>("items") != null) {
					foreach (JToken itemJSON in resJson["items"]) {
						// Example: with the prefix "photos/2020/", the object named exactly
						// "photos/2020/" is skipped.
						if (itemJSON.Value<string>("name").Equals(objectName)) {
							// Don't know if I should be filtering this out, but skip the item that represents this folder as a "Directory Placeholder" object
							log.Debug("skipping this-dir item " + itemJSON.Value<string>("name"));
							continue;
						}
						Item item = new Item();
						item.Name = Strings.GetLastPathComponent(itemJSON.Value<string>("name"));
						item.IsDirectory = false;
						// This fallback is kept only if reading "updated" as a DateTime throws.
						DateTime utc = DateTime.MinValue.ToUniversalTime();
						try {
							utc = itemJSON.Value<DateTime>("updated");
						}
						catch (Exception ex) {
							log.Debug("exception in GCSLister.GetNextPage: " + ex.Message + "; " + ex.StackTrace);
							try {
								log.Error("failed to parse Google updated time '" + itemJSON.Value<string>("updated") + "': " + ex);
							}
							catch (Exception ex2) {
								log.Error("failed to read 'updated' value: " + ex2);
							}
						}
						item.FileLastModifiedUtc = utc;
						try {
							item.FileSize = itemJSON.Value<ulong>("size");
						}
						catch (Exception ex) {
							log.Error("failed to parse Google item's size: " + ex.Message);
						}
						try {
							// The API's md5Hash is base64 and is stored as "md5:" followed by hex.
							// If it is missing or malformed, the conversion throws and Checksum
							// stays unset.
							string hex = Strings.HexStringWithBytes(Convert.FromBase64String(itemJSON.Value<string>("md5Hash")));
							item.Checksum = "md5:" + hex;
						}
						catch (Exception ex) {
							log.Error("failed to parse Google item's md5Hash: " + ex.Message);
						}
						ret.Add(item);
					}
				}
				_pageToken = resJson.Value<string>("nextPageToken");
				// An absent or empty nextPageToken ends the loop in GetItemsByName.
				_isTruncated = (_pageToken != null && _pageToken.Length > 0);
				return ret;
			}
		}
	}
}
