/*
 * Calls the Google Drive v3 REST API for one account: quota lookup, shared-drive listing, folder
 * listing, folder and file creation, ranged download, delete and trash. The stored email, refresh
 * token and OAuth client name go into every GoogleDriveRequest built here. Each method runs
 * Execute into a MemoryStream, parses JSON replies with Newtonsoft, and reports failure by
 * returning null or false with an FError in the ref parameter. Uploads under 8 MB go as one
 * multipart body, and larger ones go as a resumable session of 8 MB chunks. GetItemsByName can
 * merge same-named duplicates, moving folder children before deleting the extras.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Linq;
using System.Web;

using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace Selrinor
{
	/// <summary>
	/// Only the three credential fields are kept between calls; every method builds fresh request
	/// objects, and folder listings are handed to GoogleDriveFolderLister.
	/// </summary>
	public class GoogleDrive
	{
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        // https://developers.google.com/drive/api/reference/rest/v3/files

        public const string kFolderMimeType = "application/vnd.google-apps.folder";
        /// <summary>
        /// Sent as the mimeType in upload metadata and as X-Upload-Content-Type when a resumable
        /// session is opened.
        /// </summary>
        public const string kFileMimeType = "binary/octet-stream";

        private const ulong MIN_FREE_SPACE = 1000000000UL; // match the other backends' threshold

        // Files at or above this size are uploaded with the Drive resumable
        // session protocol; smaller files use the multipart path.
        private const long RESUMABLE_THRESHOLD = 8L * 1024 * 1024; // 8 MB
        // Chunk granularity for the resumable protocol. Must be a multiple of
        // 256 KiB (Google requirement); 8 MB is the common-case choice.
        private const int UPLOAD_CHUNK_SIZE = 8 * 1024 * 1024;

        /// <summary>
        /// Copied unchanged into every GoogleDriveRequest this class creates; nothing here checks
        /// their values.
        /// </summary>
        private string _emailAddress;
        private string _refreshToken;
        private string _oauthClientName;

        /// <summary>
        /// Returns the same domain string GoogleDriveErrorResult stamps on parsed errors, so
        /// callers can test errors from either source with IsErrorWithDomainAndCode.
        /// </summary>
        public static string GetErrorDomain()
        {
            return GoogleDriveConstants.ErrorDomain;
        }

        public GoogleDrive(string theEmailAddress, string theRefreshToken, string theOauthClientName)
        {
            _emailAddress = theEmailAddress;
            _refreshToken = theRefreshToken;
            _oauthClientName = theOauthClientName;
        }

        /// <summary>
        /// Requests only the storageQuota fields of the about resource and returns the parsed JSON,
        /// or null with error set when the request fails; GetFreeBytes reads the result.
        /// </summary>
        public JToken GetAbout(OpDelegate theOD, ref FError error)
        {
            // https://developers.google.com/drive/api/reference/rest/v3/about/get
            string fields = HttpUtility.UrlEncode("storageQuota/*");
            // The field mask is URL-encoded because it contains a slash before it is placed in the
            // query string.
            GoogleDriveRequest req = new GoogleDriveRequest(_emailAddress, "GET", "/drive/v3/about", "fields="+fields, _refreshToken, _oauthClientName);
			using(MemoryStream outBuffer = new MemoryStream()) {
				if(!req.Execute(null, 0, 0, outBuffer, null, theOD, ref error)) {
					return null;
				}
                // A reply that is not valid JSON throws here, and the exception is not caught
                // inside this method.
                return JToken.Parse(Encoding.UTF8.GetString(outBuffer.ToArray()));
			}
        }

        /// <summary>
        /// Lists the shared drives visible to the account and returns the "drives" array. A reply
        /// that parses but has no such array gives error -1 and null.
        /// </summary>
        public JArray SharedDrives(OpDelegate theOD, ref FError error)
        {
            // https://developers.google.com/drive/api/reference/rest/v3/drives/list
            GoogleDriveRequest req = new GoogleDriveRequest(_emailAddress, "GET", "/drive/v3/drives", null, _refreshToken, _oauthClientName);
			using(MemoryStream outBuffer = new MemoryStream()) {
				if(!req.Execute(null, 0, 0, outBuffer, null, theOD, ref error)) {
					return null;
				}
                log.Debug("Google Drive drives returned " + outBuffer);
                JArray drivesArray = JObject.Parse(Encoding.UTF8.GetString(outBuffer.ToArray()))["drives"] as JArray;
                if(drivesArray == null) {
                    error = new FError(GetErrorDomain(), -1, "missing 'drives' value in Google Drive response");
                    return null;
                }

                return drivesArray;
			}
        }

        /// <summary>
        /// Looks up one child by name, because the lister is given the file name as a filter. An
        /// empty result is reported as -2, the same code a JSON 404 maps to, so callers can treat
        /// both alike. When several items share the name, the first one the lister returned wins.
        /// </summary>
        public Item ItemInDirectoryItemIdWithFileName(string theItemId, string theDirectoryPath, string theFileName, OpDelegate theOD, ref FError error)
        {
            // https://developers.google.com/drive/api/reference/rest/v3/files/list
            GoogleDriveFolderLister googleDriveFolderLister = new GoogleDriveFolderLister(_emailAddress, _refreshToken, _oauthClientName, theDirectoryPath, theItemId, theFileName);

            List<Item> filteredItems = googleDriveFolderLister.GetGoogleDriveItems(theOD, ref error);
            if(filteredItems == null) {
                return null;
            }
            if(filteredItems.Count == 0) {
                error = new FError(GetErrorDomain(), -2, theDirectoryPath + "/" + theFileName + " not found");
                return null;
            }
            return filteredItems.First();
        }

        /// <summary>
        /// Builds a name-to-item map for one folder. When the folder path is at or under
        /// theMergeRootPath, same-named items count as duplicates. The map keeps the oldest by
        /// CreatedDateUtc, and the others are deleted, with any folder children first moved into
        /// the kept folder. Each merged name is added to outMergedNames if that set is given.
        /// Outside the merge root nothing is deleted. It returns null with error set if listing,
        /// moving or deleting fails, and deletions already made stay done.
        /// </summary>
        public Dictionary<string, Item> GetItemsByName(string theDirectoryItemId, string theDirectoryPath, string theMergeRootPath,
                                                       HashSet<string> outMergedNames, OpDelegate theOD, ref FError error)
        {
            bool isMergeRoot = false;
            // Trailing slashes are stripped so "/data/" and "/data" behave alike, while a lone "/"
            // is kept. Example: root "/data/" becomes "/data". Then "/data" and "/data/x" match,
            // but "/database" does not, because the prefix test appends "/".
            if (theMergeRootPath != null) {
                string normalizedRoot = theMergeRootPath;
                while (normalizedRoot.Length > 1 && normalizedRoot.EndsWith("/")) {
                    normalizedRoot = normalizedRoot.Substring(0, normalizedRoot.Length - 1);
                }

                isMergeRoot = theDirectoryPath.Equals(normalizedRoot) || theDirectoryPath.StartsWith(normalizedRoot + "/");
            }

            // https://developers.google.com/drive/api/reference/rest/v3/files/list
            GoogleDriveFolderLister googleDriveFolderLister = new GoogleDriveFolderLister(_emailAddress, _refreshToken, _oauthClientName, theDirectoryPath, theDirectoryItemId, null);

            List<Item> notTrashedItems = googleDriveFolderLister.GetGoogleDriveItems(theOD, ref error);
            if(notTrashedItems == null) {
                return null;
            }

            // Sorting by ItemId in descending order fixes the visiting order, so which copy wins
            // on a tie does not depend on the order the lister returned.
            notTrashedItems.Sort((x, y) => y.ItemId.CompareTo(x.ItemId));

            Dictionary<string, Item> itemsByName = new Dictionary<string, Item>();
            HashSet<string> mergedItemNames = new HashSet<string>();

            foreach(Item item in notTrashedItems) {
                // The first copy seen under a name stays unless a later one has a strictly earlier
                // CreatedDateUtc. With equal timestamps, the copy with the higher ItemId is kept.
                if(itemsByName.ContainsKey(item.Name) && isMergeRoot) {
                    // Two items with the same name are a transient Drive duplicate:
                    // remember the name so the duplicates get merged below.
                    Item existingItem = itemsByName[item.Name];
                    mergedItemNames.Add(item.Name);
                    if(item.CreatedDateUtc < existingItem.CreatedDateUtc) {
                        log.Debug("found older item '" + item.Name + " in " + theDirectoryPath);
                        itemsByName.Remove(item.Name);
                        itemsByName.Add(item.Name, item);
                    }
                    continue;
                }
                // Outside a merge root a repeated name simply overwrites, so the item with the
                // lowest ItemId ends up in the map.
                itemsByName[item.Name] = item;
            }

            // We can't delete files here, because this runs under ReadOnlyLockSet and doing so will cause a deadlock.
            // So delete them later.
            foreach(string name in mergedItemNames) {
                // Rescans the whole listing for this name to collect every copy and pick the
                // oldest again. On equal CreatedDateUtc the first in sorted order (highest ItemId)
                // is kept, which matches the choice made in the map above.
                List<Item> duplicateItems = new List<Item>();
                Item oldestItem = null;
                foreach(Item item in notTrashedItems) {
                    if(item.Name.Equals(name)) {
                        if(oldestItem == null) {
                            oldestItem = item;
                        } else if(item.CreatedDateUtc < oldestItem.CreatedDateUtc) {
                            oldestItem = item;
                        }
                        duplicateItems.Add(item);
                    }
                }
                duplicateItems.Remove(oldestItem); // skip the newer one
                // A name only enters mergedItemNames after two copies were seen, so an empty list
                // here means the listing and the set disagree. That case is reported as error -1
                // instead of continuing.
                if(duplicateItems.Count == 0) {
                    error = new FError(GetErrorDomain(), -1, "must be at least 1 duplicate");
                    return null;
                }
                foreach(Item item in duplicateItems) {
                    // Children of a duplicate folder are reparented into the kept folder before
                    // the duplicate is deleted, so the delete does not take them along. A
                    // duplicate file, or a folder paired with a file, is deleted without moving
                    // anything.
                    if (item.IsDirectory && oldestItem.IsDirectory) {
                        bool success = MoveItemsInFolderIdToFolderId(item.ItemId, oldestItem.ItemId,
                                                                     Strings.GetStringByAppendingPathComponent(theDirectoryPath, item.Name), theOD, ref error);
                        if (!success) {
                            return null;
                        }
                    }

                    string path = Strings.GetStringByAppendingPathComponent(theDirectoryPath, item.Name);
                    log.Info("deleting duplicate " + ((item.IsDirectory) ? "directory" : "file") + " " + path);
                    // This is a permanent delete, not a trash. A copy that is already gone (-2)
                    // counts as success inside DeleteItemById.
                    if(!DeleteItemById(item.ItemId, theOD, ref error)) {
                        return null;
                    }
                }
                // A name is reported only after all its extra copies were removed.
                outMergedNames?.Add(name);
            }

            return itemsByName;
        }

        /// <summary>
        /// Creates a folder named theName inside theDirectoryItemId and returns an Item holding
        /// only the new id, the name and IsDirectory. A failed request returns null with the
        /// request's FError; any exception thrown while building the body or reading the reply
        /// becomes error -1.
        /// </summary>
        public Item CreateDirectory(string theName, string theDirectoryItemId, string thePath, OpDelegate theOD, ref FError error)
        {
            // https://developers.google.com/drive/api/reference/rest/v3/files/create

            List<string> parentsArray = new List<string>();
            parentsArray.Add(theDirectoryItemId);

            Dictionary<string, object> attributes = new Dictionary<string, object> {
                {"name", theName}, 
                {"parents", parentsArray}, 
                {"mimeType", kFolderMimeType} 
            };
            try {
                string body = JsonConvert.SerializeObject(attributes);
                byte[] bodyBytes = Encoding.UTF8.GetBytes(body);

                // supportsAllDrives=true lets the parent be a folder on a shared drive as well as
                // in the user's own Drive.
                GoogleDriveRequest req = new GoogleDriveRequest(_emailAddress, "POST", "/drive/v3/files", "supportsAllDrives=true", _refreshToken, _oauthClientName);
                req.SetRequestHeader("Content-Type", "application/json");

                using(MemoryStream inBuffer = new MemoryStream(bodyBytes)) {
                    using(MemoryStream outBuffer = new MemoryStream()) {
                        FError reqError = null;
                        if(!req.Execute(inBuffer, 0, bodyBytes.Length, outBuffer, null, theOD, ref reqError)) {
                            error = reqError;
                            log.Error("failed to create directory " + thePath + ": " + reqError.Description);
                            log.Debug(reqError.ToString()); // need to know actual error -2 or 404
                            // Error -2 comes from a JSON 404 reply. When its first error entry
                            // names the fileId parameter with reason notFound, the missing item is
                            // the parent, so the description is rewritten to say so. Problems
                            // reading UserInfo are only logged and leave the original error in
                            // place.
                            if (reqError.Code == -2) {
                                try {
                                    string locationType = reqError.UserInfo.GetString("locationType");
                                    string location = reqError.UserInfo.GetString("location");
                                    string reason = reqError.UserInfo.GetString("reason");
                                    if (locationType != null && location != null && reason != null &&
                                        locationType.Equals("parameter") && location.Equals("fileId") && reason.Equals("notFound")) {
                                        reqError = reqError.ErrorWithModifiedDescription("Failed to create directory " + thePath + " because parent directory wasn't found");
                                        error = reqError;
                                    }
                                } catch (Exception exception) {
                                    log.Debug("error parsing response error for create directory: " + exception.Message);
                                }
                            }
                            return null;
                        }

                        JObject result = JObject.Parse(Encoding.UTF8.GetString(outBuffer.ToArray()));

                        Item item = new Item();
                        item.ItemId = result["id"].Value<string>();
                        item.Name = theName;
                        item.IsDirectory = true;
                        return item;
                    }
                }
            } catch (Exception ex) {
                error = new FError(GetErrorDomain(), -1, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Downloads file bytes into theOutBuffer using alt=media. With length &gt; 0 it asks for
        /// the inclusive range offset to offset+length-1; for example, offset 100 and length 50
        /// request bytes 100-149. With length 0 or less no Range is added, so the whole file is
        /// fetched and offset has no effect.
        /// </summary>
        public bool GetContentsOfRangeOfFileItem(string theItemId, long offset, long length, string theFullPath, 
                                                 MemoryStream theOutBuffer, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error)
        {
            string resourcePath = "/drive/v3/files/" + theItemId;

            GoogleDriveRequest req = new GoogleDriveRequest(_emailAddress, "GET", resourcePath, "supportsAllDrives=true&alt=media", _refreshToken, _oauthClientName);
            if (length > 0) {
                req.AddRange(offset, offset + length - 1);
            }

            return req.Execute(null, 0, 0, theOutBuffer, theDTD, theOD, ref error);
        }

        /// <summary>
        /// Uploads length bytes of stream starting at offset. It creates a new file under
        /// theDirectoryItemId, or, when theExistingItemId is set, replaces that file's content and
        /// name. It returns an Item with the new id and, when Drive reports one, an "md5:"-prefixed
        /// checksum.
        /// </summary>
        public Item CreateFile(MemoryStream stream, string streamDescription, long offset, long length, string theName, string theDirectoryItemId, string theExistingItemId,
                               string theFullPath, MemoryStream theWorkBuffer, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error)
        {
            // Large files (>= RESUMABLE_THRESHOLD) go through the Drive resumable
            // session protocol so a flaky link retransmits at most one chunk; small
            // files stay on the multipart path.
            if (length >= RESUMABLE_THRESHOLD) {
                // Exactly 8388608 bytes already takes the resumable path, while 8388607 bytes
                // stays multipart.
                return CreateFileResumable(stream, streamDescription, offset, length, theName, theDirectoryItemId,
                                           theExistingItemId, theFullPath, theDTD, theOD, ref error);
            }

            string httpMethod = "POST";
            string resourcePath = "/upload/drive/v3/files";
            // A null theExistingItemId means a POST that creates a file. An existing id switches
            // to PATCH on that file's upload URL, updating it instead of adding a second file with
            // the same name.
            if (theExistingItemId == null) {
                // https://developers.google.com/drive/api/reference/rest/v3/files/create
                log.Debug("creating Google Drive file: " + theFullPath);
            } else {
                // https://developers.google.com/drive/api/reference/rest/v3/files/update
                httpMethod = "PATCH";
                resourcePath = "/upload/drive/v3/files/" + theExistingItemId;
                log.Debug("creating Google Drive file (overwriting): " + theFullPath);
            }

            GoogleDriveRequest req = new GoogleDriveRequest(_emailAddress, httpMethod, resourcePath, "uploadType=multipart&supportsAllDrives=true", _refreshToken, _oauthClientName);

            // metadata
            List<string> parentsArray = new List<string>();
            parentsArray.Add(theDirectoryItemId);
            Dictionary<string, object> attributes = new Dictionary<string, object> {
                {"name", theName}, 
                {"mimeType", kFileMimeType},
                {"supportsAllDrives", true}
            };
            if (theExistingItemId == null) {
                // "Setting or adding parents has no effect when an item is updated."
                attributes.Add("parents", parentsArray);
            }

            // https://developers.google.com/drive/api/guides/manage-uploads#multipart
            MemoryStream bodyStream = theWorkBuffer;
            // A caller-supplied theWorkBuffer is reused after being emptied. Otherwise a temporary
            // buffer is made here and disposed in the finally block, so a supplied buffer is never
            // disposed by this method.
            if (bodyStream == null) {
                bodyStream = new MemoryStream(Streams.STANDARD_LOH_BUFFER_SIZE);
            }
            Streams.SetLengthAndPositionToZero(bodyStream);
            try {
                string attrs = JsonConvert.SerializeObject(attributes);
                // A fresh random UUID serves as the multipart boundary, so it is very unlikely to
                // appear inside the file bytes.
                string boundary = Strings.StringWithRandomUUID();
                req.SetRequestHeader("Content-Type", "multipart/related; boundary=\"" + boundary + "\"");

                // The body is laid out in this order: boundary line, JSON part header, blank line,
                // metadata JSON, newline, boundary line, binary part header, blank line, file
                // bytes, newline, and the closing boundary ending in "--". Lines end with a bare
                // "\n". Drive expects the metadata part before the media part.
                byte[] boundaryBytes = Encoding.UTF8.GetBytes("--" + boundary + "\n");
                bodyStream.Write(boundaryBytes, 0, boundaryBytes.Length);

                byte[] attrHeader = Encoding.UTF8.GetBytes("Content-Type: application/json; charset=UTF-8\n");
                bodyStream.Write(attrHeader, 0, attrHeader.Length);

                byte[] lineBreak = Encoding.UTF8.GetBytes("\n");
                bodyStream.Write(lineBreak, 0, lineBreak.Length);

                byte[] attrs_bytes = Encoding.UTF8.GetBytes(attrs);
                bodyStream.Write(attrs_bytes, 0, attrs_bytes.Length);
                bodyStream.Write(lineBreak, 0, lineBreak.Length);
                bodyStream.Write(boundaryBytes, 0, boundaryBytes.Length);

                byte[] octetStreamHeader = Encoding.UTF8.GetBytes("Content-Type: binary/octet-stream\n");
                bodyStream.Write(octetStreamHeader, 0, octetStreamHeader.Length);

                bodyStream.Write(lineBreak, 0, lineBreak.Length);

                // Copies exactly the requested slice of the source into the body. On failure the
                // copy's own error is returned.
                if(!Streams.CopyFromStreamToStream(stream, streamDescription, offset, length, bodyStream, "GoogleDrive request body stream", ref error)) {
                    log.Error("error copying " + length.ToString() + " bytes at offset " + offset.ToString() + " from stream '" + streamDescription + "': " + error?.ToString());
                    return null;
                }

                bodyStream.Write(lineBreak, 0, lineBreak.Length);
                byte[] ending = Encoding.UTF8.GetBytes("--" + boundary + "--\n");
                bodyStream.Write(ending, 0, ending.Length);

                using(MemoryStream outBuffer = new MemoryStream()) {
                    FError reqError = null;
                    if(!req.Execute(bodyStream, 0, bodyStream.Length, outBuffer, theDTD, theOD, ref reqError)) {
                        error = reqError;
                        // if creating returned -2, check to see if it's the parent folder not found and make a decent description
                        if (reqError.Code == -2) {
                            try {
                                string locationType = reqError.UserInfo.GetString("locationType");
                                string location = reqError.UserInfo.GetString("location");
                                string reason = reqError.UserInfo.GetString("reason");
                                if (locationType != null && location != null && reason != null &&
                                    locationType.Equals("parameter") && location.Equals("fileId") && reason.Equals("notFound")) {
                                    reqError = reqError.ErrorWithModifiedDescription("Failed to create file " + theFullPath + " because parent directory wasn't found");
                                    error = reqError;
                                }
                            } catch (Exception exception) {
                                log.Debug("error parsing response error for create file: " + exception.Message);
                            }
                        }
                        return null;
                    }
                    JObject result = JObject.Parse(Encoding.UTF8.GetString(outBuffer.ToArray()));

                    Item item = new Item();
                    item.ItemId = result["id"].Value<string>();
                    item.Name = theName;
                    item.IsDirectory = false;
                    item.FileSize = (ulong)stream.Length;
                    // The modification time is the local clock when the upload finished, not a
                    // value returned by Drive.
                    item.FileLastModifiedUtc = DateTime.UtcNow;
                    if (result["md5Checksum"] != null) {
                        item.Checksum = "md5:" + result["md5Checksum"].Value<string>();
                    }
                    return item;
                }
            } catch (Exception ex) {
                error = new FError(GetErrorDomain(), -1, ex.Message);
                return null;
            } finally {
                if(theWorkBuffer == null) {
                    bodyStream.Dispose();
                }
            }
        }

        /// <summary>
        /// Uploads in two phases. First, a POST (new file) or PATCH (existing file) carrying only
        /// metadata opens a session, whose URI comes back in the Location header. Then the bytes go
        /// to that URI as PUTs of at most 8 MB, each labelled with a Content-Range. Each chunk is
        /// passed to Execute as stream, offset+position and chunkLen rather than being copied into
        /// a work buffer here.
        /// </summary>
        private Item CreateFileResumable(MemoryStream stream, string streamDescription, long offset, long length, string theName, string theDirectoryItemId,
                                         string theExistingItemId, string theFullPath, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error)
        {
            string httpMethod = "POST";
            string initResourcePath = "/upload/drive/v3/files";
            if (theExistingItemId != null) {
                // https://developers.google.com/drive/api/guides/manage-uploads#resumable
                httpMethod = "PATCH";
                initResourcePath = "/upload/drive/v3/files/" + theExistingItemId;
                log.Debug("creating Google Drive file (resumable, overwriting, " + length.ToString() + " bytes): " + theFullPath);
            } else {
                // https://developers.google.com/drive/api/guides/manage-uploads#resumable
                log.Debug("creating Google Drive file (resumable, " + length.ToString() + " bytes): " + theFullPath);
            }

            try {
                // Session-initiation metadata (same fields as the multipart path).
                Dictionary<string, object> attributes = new Dictionary<string, object> {
                    {"name", theName},
                    {"mimeType", kFileMimeType},
                    {"supportsAllDrives", true}
                };
                if (theExistingItemId == null) {
                    // "Setting or adding parents has no effect when an item is updated."
                    List<string> parentsArray = new List<string>();
                    parentsArray.Add(theDirectoryItemId);
                    attributes.Add("parents", parentsArray);
                }
                string attrs = JsonConvert.SerializeObject(attributes);
                byte[] attrsBytes = Encoding.UTF8.GetBytes(attrs);

                // Request a resumable upload URI.
                GoogleDriveRequest initReq = new GoogleDriveRequest(_emailAddress, httpMethod, initResourcePath, "uploadType=resumable&supportsAllDrives=true", _refreshToken, _oauthClientName);
                // The X-Upload headers give the media type and total byte count before any content
                // is sent.
                initReq.SetRequestHeader("Content-Type", "application/json; charset=UTF-8");
                initReq.SetRequestHeader("X-Upload-Content-Type", kFileMimeType);
                initReq.SetRequestHeader("X-Upload-Content-Length", length.ToString());

                using(MemoryStream attrInBuffer = new MemoryStream(attrsBytes)) {
                    using(MemoryStream initOutBuffer = new MemoryStream()) {
                        FError initError = null;
                        if(!initReq.Execute(attrInBuffer, 0, attrsBytes.Length, initOutBuffer, null, theOD, ref initError)) {
                            error = initError;
                            log.Error("failed to initiate resumable upload for " + theFullPath + ": " + initError.Description);
                            return null;
                        }
                    }
                }

                string locationHeader = initReq.GetResponseHeaderForKey("Location");
                // Without a Location header there is no session URI to upload to, so the upload
                // stops with -1.
                if (locationHeader == null) {
                    error = new FError(GetErrorDomain(), -1, "resumable upload session for " + theFullPath + " did not return a Location header");
                    return null;
                }
                Uri uploadUri = new Uri(locationHeader);

                byte[] finalResponseData = null;
                long position = 0;
                while (position < length) {
                    // Cancellation is checked once per chunk, so a stop request takes effect
                    // between chunks. An interrupted session is not resumed later by this method.
                    if (theOD != null && !theOD.OpShouldContinue(ref error)) {
                        return null;
                    }

                    // Example for length 20971520: the chunks cover bytes 0-8388607,
                    // 8388608-16777215 and 16777216-20971519, and the last one is 4194304 bytes.
                    // The first Content-Range is "bytes 0-8388607/20971520".
                    long chunkLen = Math.Min((long)UPLOAD_CHUNK_SIZE, length - position);
                    long chunkLastByte = position + chunkLen - 1;

                    // Upload one byte range.
                    GoogleDriveRequest putReq = new GoogleDriveRequest(_emailAddress, "PUT", uploadUri, _refreshToken, _oauthClientName);
                    // A mid-upload 308 (resume incomplete) counts as success.
                    putReq.SetTreatResumeIncompleteAsSuccess(true);
                    // Content-Range uses inclusive byte positions relative to the upload, and the
                    // total is always length.
                    putReq.SetRequestHeader("Content-Range", "bytes " + position.ToString() + "-" + chunkLastByte.ToString() + "/" + length.ToString());

                    using(MemoryStream chunkOutBuffer = new MemoryStream()) {
                        FError chunkError = null;
                        if (!putReq.Execute(stream, offset + position, chunkLen, chunkOutBuffer, theDTD, theOD, ref chunkError)) {
                            error = chunkError;
                            log.Error("failed to upload chunk at offset " + position.ToString() + " for " + theFullPath + ": " + chunkError.Description);
                            return null;
                        }

                        if (putReq.getResponseCode() == 308) {
                            // "Resume Incomplete": advance from the Range header (the highest byte
                            // Drive has committed), not from position+chunkLen.
                            long nextPosition = position + chunkLen;
                            long rangeLast;
                            // If the Range header is absent or malformed, nextPosition stays at
                            // position plus the chunk just sent.
                            if (TryParseResumableRangeLastByte(putReq.GetResponseHeaderForKey("Range"), out rangeLast)) {
                                nextPosition = rangeLast + 1;
                            }
                            // A reported last byte that does not move past the current position
                            // ends the upload with -1 instead of resending the same range again
                            // and again. For example, position 8388608 with Range ending at
                            // 4194303 gives 4194304, which fails.
                            if (nextPosition <= position) {
                                error = new FError(GetErrorDomain(), -1, "resumable upload made no progress at offset " + position.ToString() + " for " + theFullPath);
                                return null;
                            }
                            position = nextPosition;
                        } else {
                            // Final chunk: Drive returns the new file item.
                            finalResponseData = chunkOutBuffer.ToArray();
                            // Any non-308 success is taken as the final reply holding the file
                            // resource. Setting position to length ends the loop.
                            position = length;
                        }
                    }
                }

                // The loop can also end through 308 replies alone, for example when Range reports
                // the last byte as length-1. With no final body there is no file id to return, so
                // that case ends in -1.
                if (finalResponseData == null) {
                    error = new FError(GetErrorDomain(), -1, "resumable upload for " + theFullPath + " finished without a final response");
                    return null;
                }

                JObject result = JObject.Parse(Encoding.UTF8.GetString(finalResponseData));

                Item item = new Item();
                item.ItemId = result["id"].Value<string>();
                item.Name = theName;
                item.IsDirectory = false;
                // FileSize is taken from length, the number of bytes sent in the session.
                item.FileSize = (ulong)length;
                item.FileLastModifiedUtc = DateTime.UtcNow;
                if (result["md5Checksum"] != null) {
                    item.Checksum = "md5:" + result["md5Checksum"].Value<string>();
                }
                return item;
            } catch (Exception ex) {
                error = new FError(GetErrorDomain(), -1, ex.Message);
                return null;
            }
        }

        // Parses the Range header of a 308 "Resume Incomplete" response
        // ("bytes=0-{lastByte}"); only the inclusive last byte is consulted.
        // Absent or malformed -> no advancement detected.
        private static bool TryParseResumableRangeLastByte(string theRangeHeader, out long lastByte)
        {
            lastByte = 0;
            if (theRangeHeader == null) {
                return false;
            }
            // Example: "bytes=0-8388607" splits at the last dash and yields 8388607.
            int dash = theRangeHeader.LastIndexOf('-');
            if (dash < 0) {
                return false;
            }
            return long.TryParse(theRangeHeader.Substring(dash + 1).Trim(), out lastByte);
        }

        /// <summary>
        /// Permanently deletes an item. A -2 reply, which is what a JSON 404 maps to, counts as
        /// success, so deleting an item that is already missing is not an error. The ref error is
        /// only set on other failures.
        /// </summary>
        public bool DeleteItemById(string theItemId, OpDelegate theOD, ref FError error)
        {
            // https://developers.google.com/drive/api/reference/rest/v3/files/delete
            GoogleDriveRequest req = new GoogleDriveRequest(_emailAddress, "DELETE", "/drive/v3/files/" + theItemId, "supportsAllDrives=true", _refreshToken, _oauthClientName);

			using(MemoryStream outBuffer = new MemoryStream()) {
                FError reqError = null;
				if(!req.Execute(null, 0, 0, outBuffer, null, theOD, ref reqError) && !reqError.IsErrorWithDomainAndCode(GoogleDrive.GetErrorDomain(), -2)) {
                    error = reqError;
					return false;
				}
            }
            return true;
        }

        /// <summary>
        /// Moves an item to the trash by PATCHing trashed=true instead of deleting it. As in
        /// DeleteItemById, a -2 reply counts as success.
        /// </summary>
        public bool TrashItemById(string theItemId, OpDelegate theOD, ref FError error)
        {
            // https://developers.google.com/drive/api/reference/rest/v3/files/update
            GoogleDriveRequest req = new GoogleDriveRequest(_emailAddress, "PATCH", "/drive/v3/files/" + theItemId, "supportsAllDrives=true", _refreshToken, _oauthClientName);
            req.SetRequestHeader("Content-Type", "application/json; charset=UTF-8");

            byte[] inData = Encoding.UTF8.GetBytes("{ \"trashed\": true }");
            using(MemoryStream inBuffer = new MemoryStream(inData)) {
                using(MemoryStream outBuffer = new MemoryStream()) {
                    FError reqError = null;
                    if(!req.Execute(inBuffer, 0, inData.Length, outBuffer, null, theOD, ref reqError) && !reqError.IsErrorWithDomainAndCode(GoogleDrive.GetErrorDomain(), -2)) {
                        error = reqError;
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Returns free bytes as quota limit minus usage, clamped at 0. For example, limit
        /// 15000000000 and usage 16000000000 give 0. With no limit in storageQuota the quota is
        /// treated as unlimited and long.MaxValue is returned. Exceptions while reading the quota
        /// fields become error -1.
        /// </summary>
        public ulong? GetFreeBytes(string thePath, OpDelegate theOD, ref FError error)
        {
            JToken about = GetAbout(theOD, ref error);
            if(about == null) {
                return null;
            }
            try {
                long freeBytes = 0;
                log.Debug("about: " + about);

                JToken storageQuotaObj = about["storageQuota"];
                if (storageQuotaObj["limit"] == null) {
                    freeBytes = long.MaxValue;
                } else {
                    long totalBytes = storageQuotaObj["limit"].Value<long>();
                    long usedBytes = storageQuotaObj["usage"].Value<long>();
                    log.Debug("Google Drive space for " + _emailAddress + ": " + ByteSize.GetDescriptionForSize((ulong)usedBytes) + " of " + ByteSize.GetDescriptionForSize((ulong)totalBytes));
                    freeBytes = totalBytes - usedBytes;
                    if (freeBytes < 0) {
                        freeBytes = 0;
                    }
                }

                return (ulong)freeBytes;
            } catch (Exception ex) {
                log.Debug(ex.ToString());
                error = new FError(GetErrorDomain(), -1, "Failed to get Google Drive free space information: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Moves every child of theFromFolderId into theToFolderId by PATCHing each one with
        /// removeParents and addParents in the query string and an empty JSON object as the body.
        /// Only the parent links change, so nothing is copied. It stops at the first failed move
        /// and returns false with error set, and earlier moves stay in place. An empty folder
        /// returns true at once.
        /// </summary>
        private bool MoveItemsInFolderIdToFolderId(string theFromFolderId, string theToFolderId, string theDirectoryPath, OpDelegate theOD, ref FError error)
        {
            GoogleDriveFolderLister googleDriveFolderLister = new GoogleDriveFolderLister(_emailAddress, _refreshToken, _oauthClientName, theDirectoryPath, theFromFolderId, null);
            List<Item> items = googleDriveFolderLister.GetGoogleDriveItems(theOD, ref error);
            if(items == null) {
                return false;
            }

            if(items.Count == 0) {
                log.Debug("no items in duplicate folder " + theFromFolderId + " (" + theDirectoryPath + ")");
                return true;
            }

            foreach(Item item in items) {
                // https://developers.google.com/drive/api/reference/rest/v3/files/update
                StringBuilder resourcePath = new StringBuilder();
                resourcePath.Append("removeParents=");
                resourcePath.Append(theFromFolderId);
                resourcePath.Append("&addParents=");
                resourcePath.Append(theToFolderId);
                resourcePath.Append("&supportsAllDrives=true");
                resourcePath.Append("&uploadType=multipart");

                GoogleDriveRequest req = new GoogleDriveRequest(_emailAddress, "PATCH", "/drive/v3/files/" + item.ItemId, resourcePath.ToString(), _refreshToken, _oauthClientName);
                string boundary = Strings.StringWithRandomUUID();
                req.SetRequestHeader("Content-Type", "application/json; charset=UTF-8");

                using(MemoryStream bodyStream = new MemoryStream()) {
                    // it's a bald-faced lie that we're sending a multipart upload, when we're not. Send an empty body.
                    byte[] bodyBytes = Encoding.UTF8.GetBytes("{}");
                    bodyStream.Write(bodyBytes, 0, bodyBytes.Length);

                    using(MemoryStream outBuffer = new MemoryStream()) {
                        if(!req.Execute(bodyStream, 0, bodyStream.Length, outBuffer, null, theOD, ref error)) {
                            return false;
                        }
                    }
                }
            }
            return true;
        }
	}
}
