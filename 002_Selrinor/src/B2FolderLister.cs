/*
 * Builds a name-to-item map for one folder level of a bucket by calling b2_list_file_names page by
 * page. The constructor turns the path into a prefix once. GetItemsByName then loops: it requests
 * a page starting at the previous page's nextFileName, adds folder and upload entries to the map,
 * and stops when the listing ends or the count limit is reached. Each page is a separate
 * WithConfig call.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Selrinor {
    /// <summary>
    /// Lists one folder level of a bucket with b2_list_file_names (delimiter "/"), following
    /// nextFileName until the listing ends or theMaxCount names (when positive) have been read.
    /// Folders come back as directory items and files with their file id and SHA-1.
    /// </summary>
    public class B2FolderLister {
        /// <summary>
        /// No request asks for more than 1000 names.
        /// </summary>
        private const int MAX_FILE_COUNT_PER_REQUEST = 1000;

        private string _keyId;
        private string _applicationKey;
        private string _bucketId;
        private string _prefix;
        private int _maxCount;
        private string _startFileName;

        /// <summary>
        /// thePath is the folder inside the bucket: "/" for its top, "/a/b" for a folder.
        /// </summary>
        public B2FolderLister(string theKeyId, string theApplicationKey, string theBucketId, string thePath, int theMaxCount, string theStartFileName) {
            _keyId = theKeyId;
            _applicationKey = theApplicationKey;
            _bucketId = theBucketId;
            // "/a/b" becomes "a/b/" and "/" becomes "", so an empty prefix lists the bucket's top
            // level.
            string prefix = thePath.TrimStart('/');
            if (prefix.Length > 0 && !prefix.EndsWith("/")) {
                prefix += "/";
            }
            _prefix = prefix;
            _maxCount = theMaxCount;
            _startFileName = theStartFileName;
        }

        public Dictionary<string, Item> GetItemsByName(OpDelegate theOD, ref FError error) {
            Dictionary<string, Item> ret = new Dictionary<string, Item>();
            string startFileName = _startFileName;
            int count = 0;
            while (true) {
                int pageSize = MAX_FILE_COUNT_PER_REQUEST;
                if (_maxCount > 0) {
                    // With theMaxCount 2500, pages ask for 1000, 1000, then 500. Zero or less
                    // means no limit.
                    pageSize = Math.Min(pageSize, _maxCount - count);
                }
                JObject reply = null;
                // Keeps this page's start name for the delegate, separate from startFileName,
                // which is updated after the reply.
                string pageStart = startFileName;
                bool ok = B2Request.WithConfig(_keyId, _applicationKey, delegate(B2Config config, ref bool dropConfig, ref FError attemptError) {
                    Dictionary<string, object> body = new Dictionary<string, object> {
                        { "bucketId", _bucketId },
                        { "prefix", _prefix },
                        { "delimiter", "/" },
                        { "maxFileCount", pageSize }
                    };
                    if (pageStart != null) {
                        body["startFileName"] = pageStart;
                    }
                    reply = B2Request.CallAPI(config, "b2_list_file_names", body, ref dropConfig, ref attemptError);
                    return reply != null;
                }, null, theOD, ref error);
                if (!ok) {
                    return null;
                }
                try {
                    foreach (JToken file in (JArray)reply["files"]) {
                        // Counts every returned entry, including actions other than folder and
                        // upload, which are skipped and so add nothing to the map.
                        count++;
                        string action = (string)file["action"];
                        if ("folder".Equals(action)) {
                            Item folder = new Item();
                            // A folder entry "a/b/" is trimmed to "a/b", and its last component
                            // "b" becomes the item name.
                            folder.Name = Strings.GetLastPathComponent(((string)file["fileName"]).TrimEnd('/'));
                            folder.IsDirectory = true;
                            // A later entry with the same name replaces an earlier one.
                            ret[folder.Name] = folder;
                        } else if ("upload".Equals(action)) {
                            Item item = B2Request.ItemWithFileJSON(file);
                            ret[item.Name] = item;
                        }
                    }
                    startFileName = (string)reply["nextFileName"];
                } catch (Exception e) {
                    error = new FError(B2.GetErrorDomain(), -1, "error parsing b2_list_file_names response: " + e.Message);
                    return null;
                }
                // A null nextFileName means the listing is complete.
                if (startFileName == null || (_maxCount > 0 && count >= _maxCount)) {
                    return ret;
                }
            }
        }
    }
}
