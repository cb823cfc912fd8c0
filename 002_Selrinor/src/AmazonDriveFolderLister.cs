/*
 * Lists one Amazon Drive folder by building a filter string, escaping a given name with
 * EscapedFilterValue, and sending GET requests for the folder's children through
 * AmazonDriveRequest. It keeps asking with each reply's nextToken until a reply has none. Each
 * returned node is turned into an Item by ItemWithNode and stored under its name. A failed request
 * or a reply that can't be parsed makes the whole call return null with error set, discarding any
 * earlier pages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Selrinor {
    /// <summary>
    /// Lists the available children of one Amazon Drive folder, page by page. With a name, only
    /// children of that name are asked for.
    /// </summary>
    public class AmazonDriveFolderLister {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private AmazonDriveEndpoint _endpoint;
        private string _folderId;
        private string _refreshToken;
        /// <summary>
        /// Null means no name filter is added, so every available child is listed.
        /// </summary>
        private string _name;

        public AmazonDriveFolderLister(AmazonDriveEndpoint theEndpoint, string theFolderId, string theRefreshToken, string theName) {
            _endpoint = theEndpoint;
            _folderId = theFolderId;
            _refreshToken = theRefreshToken;
            _name = theName;
        }

        /// <summary>
        /// Later nodes overwrite earlier ones with the same name, so the dictionary holds one Item
        /// per name. An empty folder gives an empty dictionary, not null.
        /// </summary>
        public Dictionary<string, Item> ItemsByName(OpDelegate theOD, ref FError error) {
            string filters = "status:AVAILABLE";
            if (_name != null) {
                filters += " AND name:" + EscapedFilterValue(_name);
            }
            Dictionary<string, Item> ret = new Dictionary<string, Item>();
            string nextToken = null;
            do {
                // The filter is URL-encoded after its own backslash escaping: a name "a b" gives
                // "status:AVAILABLE AND name:a\ b", which is then encoded into the query.
                string url = _endpoint.MetadataURL + "nodes/" + Uri.EscapeDataString(_folderId) + "/children?filters=" + Uri.EscapeDataString(filters);
                if (nextToken != null) {
                    url += "&startToken=" + Uri.EscapeDataString(nextToken);
                }
                AmazonDriveRequest req = new AmazonDriveRequest("GET", new Uri(url), _refreshToken);
                using (MemoryStream response = new MemoryStream()) {
                    // There is no request body. Retries and token renewal happen inside Execute,
                    // so a false result here is final.
                    if (!req.Execute(null, 0, 0, response, null, theOD, ref error)) {
                        return null;
                    }
                    try {
                        JObject json = JObject.Parse(Encoding.UTF8.GetString(response.ToArray()));
                        // A reply without a "data" array throws inside this try and is reported as
                        // a parsing error.
                        foreach (JToken node in (JArray)json["data"]) {
                            Item item = ItemWithNode(node);
                            // A node without a name makes the dictionary throw; that is caught
                            // below as a parsing error.
                            ret[item.Name] = item;
                        }
                        nextToken = (string)json["nextToken"];
                    } catch (Exception e) {
                        error = new FError(AmazonDriveConstants.ErrorDomain, -1, "error parsing Amazon Drive folder listing: " + e.Message);
                        return null;
                    }
                }
            } while (!string.IsNullOrEmpty(nextToken));
            return ret;
        }

        /// <summary>
        /// Only the kind "FOLDER" marks a directory. The dates, size and checksum are set only when
        /// the node carries them, and they stay at their defaults otherwise.
        /// </summary>
        private static Item ItemWithNode(JToken theNode) {
            Item item = new Item();
            item.Name = (string)theNode["name"];
            item.ItemId = (string)theNode["id"];
            item.IsDirectory = "FOLDER".Equals((string)theNode["kind"]);
            if (theNode["modifiedDate"] != null) {
                // The parsed date is converted to UTC.
                item.FileLastModifiedUtc = ((DateTime)theNode["modifiedDate"]).ToUniversalTime();
            }
            if (theNode["createdDate"] != null) {
                item.CreatedDateUtc = ((DateTime)theNode["createdDate"]).ToUniversalTime();
            }
            JToken contentProperties = theNode["contentProperties"];
            if (contentProperties != null) {
                if (contentProperties["size"] != null) {
                    item.FileSize = (ulong)contentProperties["size"];
                }
                string md5 = (string)contentProperties["md5"];
                if (md5 != null) {
                    // The hash is prefixed with "md5:" to give the Item's checksum.
                    item.Checksum = "md5:" + md5;
                }
            }
            return item;
        }

        /// <summary>
        /// Filter values escape the query syntax's special characters and spaces with a backslash.
        /// </summary>
        private static string EscapedFilterValue(string theValue) {
            // Example: "my (1)" becomes "my\ \(1\)"; letters and digits pass through unchanged.
            StringBuilder sb = new StringBuilder();
            foreach (char c in theValue) {
                if ("+-&|!(){}[]^'\"~*?:\\/ ".IndexOf(c) >= 0) {
                    sb.Append('\\');
                }
                sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
