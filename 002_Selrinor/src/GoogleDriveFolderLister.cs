/*
 * Lists the children of one Google Drive path as Item records, with one lister instance per path.
 * When the folder id is "/", GetGoogleDriveItems returns a synthetic "me" entry plus one entry per
 * shared drive. For any other folder it calls GetNextPage repeatedly; each call sends one
 * files-list request and stores the continuation token in _pageToken, and the loop ends when a
 * response carries no nextPageToken. DriveId takes the shared-drive id from the first path
 * segment, which decides whether the query targets a shared drive. Errors come back as a null list
 * with the FError ref filled in.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Text;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Reflection;
using log4net;

namespace Selrinor {
    public class GoogleDriveFolderLister  {
        static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private string _emailAddress;
        private string _refreshToken;
        private string _oauthClientName;
        private string _originalPath;
        private string _folderId;
        private string _filename;
        /// <summary>
        /// Continuation token from the last page. It is null before the first request and after the
        /// final page, which is how GetGoogleDriveItems knows to stop.
        /// </summary>
        private string _pageToken = null;


        /// <summary>
        /// theDirectoryPath is parsed by DriveId and compared against "/me" prefixes, theFolderId
        /// goes into the parents query, and a non-null theFilename narrows the listing to entries
        /// with exactly that name.
        /// </summary>
        public GoogleDriveFolderLister(string theEmailAddress, string theRefreshToken, string theOauthClientName, string theDirectoryPath, string theFolderId, string theFilename) {
            _emailAddress = theEmailAddress;
            _refreshToken = theRefreshToken;
            _oauthClientName = theOauthClientName;
            _originalPath = theDirectoryPath;
            _folderId = theFolderId;
            _filename = theFilename;
        }
        public List<Item> GetGoogleDriveItems(OpDelegate theOD, ref FError error) {
            log.Info("Google Drive: contents of " + _originalPath + " (folder ID " + _folderId + ")");
            
            List<Item> ret = new List<Item>();

            // At the root, shared drives are listed by id alone, so each entry's Name is its id. A
            // failed shared-drive lookup returns null.
            if (_folderId.Equals("/")) {
                // make a top-level list with "me" and all shared drives.
                Item me = new Item();
                me.ItemId = "me";
                me.Name = "me";
                me.IsDirectory = true;
                ret.Add(me);

                GoogleDrive googleDrive = new GoogleDrive(_emailAddress, _refreshToken, _oauthClientName);
                JArray driveArray = googleDrive.SharedDrives(theOD, ref error);
                if (driveArray == null) {
                    return null;
                }

                foreach (JToken token in driveArray) {
                    string id = JObjects.StringValue(token as JObject, "id");
                    Item item = new Item();
                    item.ItemId = id;
                    item.Name = id;
                    item.IsDirectory = true;
                    ret.Add(item);
                }
            }
            else {
                int pageNum = 0;
                while (true) {
                    // A failed page discards the items already gathered, so the whole result
                    // becomes null rather than a partial list.
                    List<Item> thisList = GetNextPage(theOD, ref error);
                    if (thisList == null) {
                        log.Debug("GetNextPage returned error: " + error.ToString());
                        ret = null;
                        break;
                    }
                    ret.AddRange(thisList);
                    if (_pageToken == null) {
                        break;
                    }
                    log.Debug(_originalPath + " page " + (pageNum + 1).ToString() + ": " + ret.Count.ToString() + ": item(s) so far");
                    pageNum++;
                }
            }
            if (ret == null) {
                return null;
            }

            // appDataFolder is added only when listing exactly "/me", after the real children, so
            // it appears as an extra directory beside them. GetNextPage later recognises paths
            // under "/me/appDataFolder" and restricts the query to that space.
            if (_originalPath.Equals("/me")) {
                Item appDataItem = new Item();
                appDataItem.ItemId = "appDataFolder";
                appDataItem.Name = "appDataFolder";
                appDataItem.IsDirectory = true;
                ret.Add(appDataItem);
            }

            log.Debug(_originalPath + ": " + ret.Count.ToString() + " item(s) total");
            return ret;
        }
        /// <summary>
        /// Builds one files-list query from the instance fields, sends it, advances _pageToken from
        /// the response and converts each returned file into an Item.
        /// </summary>
        private List<Item> GetNextPage(OpDelegate theOD, ref FError error) {
            if (_folderId == null) {
                log.Debug("GetNextPage; folderId is null!");
                error = new FError(GoogleDrive.GetErrorDomain(), -1, "folderId is null!");
                return null;
            }

            // 1000 entries per page, so larger folders take several round trips through the loop
            // in GetGoogleDriveItems.
            string queryString = "pageSize=1000";

            string inQuery = "trashed = false and '" + _folderId + "' in parents";
            if (_filename != null) {
                // Backslashes are escaped before quotes so that the backslash added for a quote
                // isn't doubled. For example, O'Neil\x becomes O\'Neil\\x inside the single-quoted
                // query literal.
                string escapedFilename = _filename.Replace("\\", "\\\\").Replace("'", "\\'");
                inQuery += " and name = '" + escapedFilename + "'";
            }

            string driveId = null;
            if (!DriveId(ref driveId, ref error)) {
                return null;
            }
            // Only a path whose first segment isn't "me" yields a drive id. The extra parameters
            // then scope the search to that shared drive.
            if (driveId != null) {
                queryString += "&supportsAllDrives=true&corpora=drive&includeItemsFromAllDrives=true&driveId=" + HttpUtility.UrlEncode(driveId);
            }

            if (_originalPath.StartsWith("/me/appDataFolder")) {
                queryString += "&spaces=appDataFolder";
            }

            queryString += "&q=";
            // The whole q expression, including its quotes and spaces, is percent-encoded as one
            // value.
            string urlEncodedQuery = Uri.EscapeDataString(inQuery);
            queryString += urlEncodedQuery;
            if (_pageToken != null) {
                string urlEncodedPageToken = Uri.EscapeDataString(_pageToken);
                queryString += "&pageToken=" + urlEncodedPageToken;
            }

            // Restricting fields keeps each response to the page token and the seven per-file
            // properties read below.
            string fields = HttpUtility.UrlEncode("nextPageToken,files/id,files/name,files/mimeType,files/size,files/modifiedTime,files/createdTime,files/md5Checksum");
            queryString += "&fields=" + fields;

            GoogleDriveRequest req = new GoogleDriveRequest(_emailAddress, "GET", "/drive/v3/files", queryString, _refreshToken, _oauthClientName);
            using (MemoryStream os = new MemoryStream(Streams.STANDARD_LOH_BUFFER_SIZE)) {
                if (!req.Execute(null, 0L, 0L, os, null, theOD, ref error)) {
                    return null;
                }
                JToken json = JToken.Parse(Encoding.UTF8.GetString(os.ToArray()));

                // Cleared before reading, so a response without nextPageToken ends the paging
                // loop.
                _pageToken = null;
                if (json["nextPageToken"] != null) {
                    _pageToken = json["nextPageToken"].Value<string>();
                }

                List<Item> ret = new List<Item>();
                foreach (JObject obj in json["files"]) {
                    Item item = new Item();
                    item.ItemId = obj["id"].Value<string>();
                    item.Name = obj["name"].Value<string>();
                    // Folders are recognised only by the Drive folder MIME type. Every other entry
                    // counts as a file and gets size, dates and checksum below.
                    item.IsDirectory = obj["mimeType"].Value<string>().Equals("application/vnd.google-apps.folder");
                    if (!item.IsDirectory) {
                        if (obj["size"] != null) {
                            item.FileSize = obj["size"].Value<ulong>();
                        }
                        // dt starts at the current time but is copied into the item only after a
                        // successful parse. An unparseable timestamp leaves that item field
                        // untouched, and the error is only logged.
                        DateTime dt = DateTime.UtcNow;
                        if (obj["modifiedTime"] != null) {
                            FError parseError = null;
                            try {
                                if (!ISO8601Date.DateFromString(obj["modifiedTime"].Value<string>(), ref dt, ref parseError)) {
                                    log.Error(parseError.Description);
                                }
                                else {
                                    item.FileLastModifiedUtc = dt;
                                }
                            }
                            catch (Exception ex) {
                                log.Debug("exception in GoogleDriveFolderLister.GetNextPage: " + ex.Message + "; " + ex.StackTrace);
                                log.Error("exception parsing GoogleDrive modifiedTime: " + ex.ToString());
                            }
                        }
                        if (obj["createdTime"] != null) {
                            FError parseError = null;
                            try {
                                if (!ISO8601Date.DateFromString(obj["createdTime"].Value<string>(), ref dt, ref parseError)) {
                                    log.Error(parseError.Description);
                                }
                                else {
                                    item.CreatedDateUtc = dt;
                                }
                            }
                            catch (Exception ex) {
                                log.Debug("exception in GoogleDriveFolderLister.GetNextPage: " + ex.Message + "; " + ex.StackTrace);
                                log.Error("exception parsing GoogleDrive createdTime: " + ex.ToString());
                            }
                        }
                        if (obj["md5Checksum"] != null) {
                            // The checksum is stored with a prefix; for example, a returned value
                            // abc becomes "md5:abc".
                            item.Checksum = "md5:" + obj["md5Checksum"].Value<string>();
                        }
                    }
                    ret.Add(item);
                }
                return ret;
            }
        }
        /// <summary>
        /// Takes the first segment of _originalPath as the shared-drive id unless it is "me", and
        /// leaves outDriveId null for "/" or "me" paths. A path not starting with "/" is an error.
        /// Examples: "/me/docs" gives null, "/0AbC" gives "0AbC", and "/0AbC/sub/dir" gives "0AbC".
        /// </summary>
        private bool DriveId(ref string outDriveId, ref FError error) {
            outDriveId = null;
            if (!_originalPath.StartsWith("/")) {
                error = new FError(GoogleDrive.GetErrorDomain(), -1, "path must start with /");
                return false;
            }

            if (_originalPath.Equals("/")) {
                // top-level; no drive.
                return true;
            }

            string s = _originalPath.Substring(1);
            int i = s.IndexOf('/');
            if (i < 0) {
                if (!s.Equals("me")) {
                    outDriveId = s;
                }
                return true;
            }

            string first = s.Substring(0, i);
            if (!first.Equals("me")) {
                outDriveId = first;
            }
            return true;
        }
    }
}
