/*
 * Lists one level of a Google Cloud Storage bucket path with versions=true, so each generation of
 * an object comes back, and folds the generations that share a name into one Item. GetNextPage
 * groups a page's entries by last path component and collapses each group. GetItemsByName repeats
 * this until no nextPageToken remains, merges the pages into one dictionary, and can drop deleted
 * entries. _pageToken and _isTruncated carry the paging state between the two methods. A failed
 * page returns null with error set.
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
	public class GCSVersionLister {
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private GoogleAccessTokenGenerator _accessTokenGenerator;
		private string _path;
		private string _projectNumber;
		private string _bucketName;
		private string _pathPrefix;
		private bool _isTruncated;
		private string _pageToken;
		
		public GCSVersionLister(GoogleAccessTokenGenerator theAccessTokenGenerator, string thePath) {
			_accessTokenGenerator = theAccessTokenGenerator;
			_path = thePath;
			// Starts true so the first page is always requested.
			_isTruncated = true;
		}
		
		// https://developers.google.com/storage/docs/json_api/v1/objects/list
		// https://cloud.google.com/storage/docs/json_api/v1/objects/list
		// theOD allowed to be nil.
		public Dictionary<string, Item> GetItemsByName(bool theIncludeDeletedItems, OpDelegate theOD, ref FError error) {
			// Fills the project number, bucket name and path prefix. The prefix must begin with
			// "/" for GetNextPage.
			if (!GoogleCloudStorage.SplitPath(_path, ref _projectNumber, ref _bucketName, ref _pathPrefix, ref error)) {
				return null;
			}

			Dictionary<string, Item> ret = new Dictionary<string, Item>();
			while (_isTruncated) {
				Dictionary<string, Item> nextPageItems = GetNextPage(theOD, ref error);
				if (nextPageItems == null) {
					return null;
				}
				foreach (KeyValuePair<string, Item> entry in nextPageItems) {
					// The deleted filter sees each page's collapsed entry, whose IsDeleted comes
					// from the newest version on that page.
					if (theIncludeDeletedItems || !entry.Value.IsDeleted) {
						if (ret.ContainsKey(entry.Key)) {
							Item item = ret[entry.Key];
							// Example: "100 200" from one page and "300" from a later page give
							// "100 200 300".
							if (entry.Value.VersionIds != null && entry.Value.VersionIds.Length > 0) {
								if (item.VersionIds == null || item.VersionIds.Length == 0) {
									item.VersionIds = entry.Value.VersionIds;
								}
								else {
									item.VersionIds = item.VersionIds + " " + entry.Value.VersionIds;
								}
							}
							// The size, checksum, timestamp and deleted state of the latest page
							// win for a name seen across pages.
							item.FileSize = entry.Value.FileSize;
							item.Checksum = entry.Value.Checksum;
							item.FileLastModifiedUtc = entry.Value.FileLastModifiedUtc;
							item.IsDeleted = entry.Value.IsDeleted;
						}
						else {
							ret.Add(entry.Key, entry.Value);
						}
					}
				}
			}
			return ret;
		}
		
		private Dictionary<string, Item> GetNextPage(OpDelegate theOD, ref FError error) {
			// Example: "/docs/" becomes the prefix "docs/". An empty objectName sends no prefix.
			string objectName = _pathPrefix.Substring(1); // remove leading "/"
			
			StringBuilder queryString = new StringBuilder();
			queryString.Append("versions=true");
			if (objectName.Length > 0) {
				queryString.Append("&prefix=" + Uri.EscapeDataString(objectName));
			}
			queryString.Append("&delimiter=");
			// EscapeUriString leaves "/" unescaped, so the delimiter goes out as a literal slash
			// here.
			queryString.Append(Uri.EscapeUriString("/"));
			if (_pageToken != null) {
				queryString.Append("&pageToken=");
				queryString.Append(Uri.EscapeDataString(_pageToken));
			}
			queryString.Append("&maxResults=2000");
			
			GCSRequest req = new GCSRequest("GET", "/storage/v1/b/" + Uri.EscapeDataString(_bucketName) + "/o", queryString.ToString(), _accessTokenGenerator);
			using (MemoryStream mem = new MemoryStream(Streams.STANDARD_LOH_BUFFER_SIZE)) {
				if (!req.Execute(null, 0, 0, mem, null, theOD, ref error)) {
					return null;
				}
				
				JToken resJson = JToken.Parse(Encoding.UTF8.GetString(mem.ToArray()));
				
				// version IDs are doubling and tripling up.
				// To fix this, we track all objects as a list, then collapse
				// each sorted list into one item, with all version ids included.
				
				Dictionary<string, List<Item>> itemListsByName = new Dictionary<string, List<Item>>();
				JToken folders = resJson["prefixes"];
				if (folders != null) {
					// have to remove trailing slash or GetLastPathComponent will return ""
					foreach (string prefix in folders.Values<string>()) {
						string s = Strings.GetStringByDeletingTrailingSlash(prefix);
						Item item = new Item();
						item.IsDirectory = true;
						item.Name = Strings.GetLastPathComponent(s);
						// A folder entry starts its name's list. An object whose last component
						// matches is later added to that same list.
						itemListsByName[item.Name] = new List<Item>{item};
					}
				}
				if (resJson.Value<JToken>("items") != null) {
					foreach (JToken itemJSON in resJson["items"]) {
						// Example: with the prefix "docs/", the object named "docs/" itself is
						// skipped.
						if (itemJSON.Value<string>("name").Equals(objectName)) {
							// Don't know if I should be filtering this out, but skip the item that represents this folder as a "Directory Placeholder" object
							log.Debug("skipping this-dir item " + itemJSON.Value<string>("name"));
							continue;
						}
						Item item = new Item();
						item.Name = Strings.GetLastPathComponent(itemJSON.Value<string>("name"));
						item.IsDirectory = false;
						DateTime utc = DateTime.MinValue.ToUniversalTime();
						try {
							utc = itemJSON.Value<DateTime>("updated");
						}
						catch (Exception ex) {
							log.Debug("exception in GCSVersionLister.GetNextPage: " + ex.Message);
						}
						item.FileLastModifiedUtc = utc;
						try {
							item.FileSize = itemJSON.Value<ulong>("size");
						}
						catch (Exception ex) {
							log.Error("failed to parse Google item's size: " + ex.Message);
						}
						try {
							string hex = Strings.HexStringWithBytes(Convert.FromBase64String(itemJSON.Value<string>("md5Hash")));
							item.Checksum = "md5:" + hex;
						}
						catch (Exception ex) {
							log.Error("failed to parse Google item's md5Hash: " + ex.Message);
						}
						
						// Each generation number becomes one version id. If "generation" is
						// missing, VersionIds stays unset.
						string generation = itemJSON.Value<string>("generation");
						if (generation != null) {
							item.VersionIds = generation;
						}
						
						string timeDeleted = itemJSON.Value<string>("timeDeleted");
						// Any timeDeleted value marks this generation as deleted.
						item.IsDeleted = (timeDeleted != null);
						
						if (!itemListsByName.ContainsKey(item.Name)) {
							itemListsByName[item.Name] = new List<Item>();
						}
						itemListsByName[item.Name].Add(item);
					}
				}
				Dictionary<string, Item> ret = new Dictionary<string, Item>();
				foreach (KeyValuePair<string, List<Item>> entry in itemListsByName) {
					List<Item> items = entry.Value;
					// A name with a single entry is kept as it is.
					if (items.Count == 1) {
						ret[entry.Key] = items[0];
					}
					else {
						// Sorting oldest first makes the oldest item the result, with the newest
						// item's size, checksum, timestamp and deleted state. Version ids end up
						// ordered oldest to newest.
						items.Sort(delegate(Item a, Item b) {
							return DateTime.Compare(a.FileLastModifiedUtc, b.FileLastModifiedUtc);
						});
						Item resultItem = null;
						foreach (Item item in items) {
							if (resultItem == null) {
								resultItem = item;
							}
							else {
								// result item's version ids come first:
								if (resultItem.VersionIds == null || resultItem.VersionIds.Length == 0) {
									resultItem.VersionIds = item.VersionIds;
								}
								else if (item.VersionIds != null && item.VersionIds.Length > 0) {
									resultItem.VersionIds = resultItem.VersionIds + " " + item.VersionIds;
								}
								resultItem.FileSize = item.FileSize;
								resultItem.Checksum = item.Checksum;
								resultItem.FileLastModifiedUtc = item.FileLastModifiedUtc;
								resultItem.IsDeleted = item.IsDeleted;
							}
						}
						if (resultItem != null) {
							ret[entry.Key] = resultItem;
						}
					}
				}
				
				// An absent or empty nextPageToken ends the loop in GetItemsByName.
				_pageToken = resJson.Value<string>("nextPageToken");
				_isTruncated = (_pageToken != null && _pageToken.Length > 0);
				return ret;
			}
		}
	}
}
