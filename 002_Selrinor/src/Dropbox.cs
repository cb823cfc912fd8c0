/*
 * Implements the ItemFS storage interface on Dropbox by turning each operation into an HTTPS POST.
 * RPC endpoints go through CallRPC with a JSON body and a JSON reply. Uploads and downloads go to
 * the content host with their arguments in the Dropbox-API-Arg header. Both paths end in Call,
 * which repeats CallOnce. CallOnce turns a non-2xx reply into an FError and maps a not-found
 * conflict to -2, so Delete and other callers can tell a missing path from other failures.
 * Metadata from replies becomes Item objects through ItemWithMetadata. Methods with no Dropbox
 * counterpart fail at once with error -1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Selrinor {
    /// <summary>
    /// Item store over the Dropbox API v2, authorized with the OAuth access token the storage
    /// location keeps as its password. Paths are Dropbox paths ("/folder/file"). A missing path
    /// is code -2; other failed calls carry the HTTP status as code and Dropbox's error summary as
    /// description. Rate limiting (429), server errors and dropped connections are retried with a
    /// growing sleep while theOD lets the operation continue. Item checksums are "dropbox:" plus
    /// the content hash (DropboxHash); versions are file revisions.
    /// </summary>
    public class Dropbox : ItemFS {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// RPC endpoints live on the API host; uploads and downloads, whose bodies are file bytes,
        /// live on the content host.
        /// </summary>
        private const string API_URL = "https://api.dropboxapi.com/2/";
        private const string CONTENT_URL = "https://content.dropboxapi.com/2/";
        /// <summary>
        /// With these values Call sleeps 1, 2, 4, 8, 16 and 16 seconds between attempts, so one
        /// call makes at most 7 attempts; a Retry-After header can lengthen any of these sleeps.
        /// </summary>
        private const int INITIAL_RETRY_SLEEP_MILLIS = 1000;
        private const int MAX_RETRY_SLEEP_MILLIS = 16000;
        private const int MAX_RETRIES = 6;

        private string _accessToken;

        public Dropbox(string theAccessToken) {
            _accessToken = theAccessToken;
        }

        public static string GetErrorDomain() {
            return "DropboxErrorDomain";
        }

        public Dictionary<string, Item> ItemsByNameInDirectory(string thePath, OpDelegate theOD, ref FError error) {
            return ItemsByNameInDirectory(thePath, false, theOD, ref error);
        }

        /// <summary>
        /// Follows the listing cursor page by page until has_more is false. If any page request
        /// fails, the items already gathered are dropped and null is returned with error set.
        /// </summary>
        public Dictionary<string, Item> ItemsByNameInDirectory(string thePath, bool theIncludeDeletedItems, OpDelegate theOD, ref FError error) {
            Dictionary<string, Item> ret = new Dictionary<string, Item>();
            JObject page = CallRPC("files/list_folder", new Dictionary<string, object> {
                { "path", DropboxPath(thePath) },
                { "include_deleted", theIncludeDeletedItems }
            }, theOD, ref error);
            while (page != null) {
                foreach (JToken entry in (JArray)page["entries"]) {
                    Item item = ItemWithMetadata(entry);
                    // A deleted entry never hides a live one of the same name.
                    Item existing;
                    // A live entry always overwrites; a deleted entry is stored only when its name
                    // is not yet present. So a live entry followed by a deleted one keeps the live
                    // one, and a deleted entry followed by a live one is overwritten by the live
                    // one.
                    if (!item.IsDeleted || !ret.TryGetValue(item.Name, out existing)) {
                        ret[item.Name] = item;
                    }
                }
                if (!(bool)page["has_more"]) {
                    return ret;
                }
                page = CallRPC("files/list_folder/continue", new Dictionary<string, object> {
                    { "cursor", (string)page["cursor"] }
                }, theOD, ref error);
            }
            return null;
        }

        /// <summary>
        /// A missing path gives null with code -2, through the not_found mapping in CallOnce.
        /// </summary>
        public Item ItemAtPath(string thePath, OpDelegate theOD, ref FError error) {
            JObject metadata = CallRPC("files/get_metadata", new Dictionary<string, object> { { "path", DropboxPath(thePath) } }, theOD, ref error);
            return metadata == null ? null : ItemWithMetadata(metadata);
        }

        /// <summary>
        /// An offset and length of -1 mean no Range header is sent, so the whole file is read.
        /// </summary>
        public byte[] ContentsOfFile(string thePath, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
            return ContentsOfRange(-1, -1, thePath, theDTD, theOD, ref error);
        }

        /// <summary>
        /// There is no item-id cache, so the refresh flag changes nothing.
        /// </summary>
        public byte[] ContentsOfFile(string thePath, bool theRefreshItemIdCacheIfNotFound, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
            return ContentsOfRange(-1, -1, thePath, theDTD, theOD, ref error);
        }

        public byte[] ContentsOfRange(long offset, long length, string thePath, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
            using (MemoryStream stream = new MemoryStream()) {
                if (!ReadContentsOfRange(offset, length, thePath, stream, theDTD, theOD, ref error)) {
                    return null;
                }
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Appends the bytes to theOutputStream; a length of zero or less reads the whole file.
        /// </summary>
        public bool ReadContentsOfRange(long offset, long length, string thePath, MemoryStream theOutputStream, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
            return Download(DropboxPath(thePath), offset, length, theOutputStream, theDTD, theOD, ref error);
        }

        /// <summary>
        /// Uploads length bytes from offset, overwriting any file at thePath.
        /// </summary>
        public Item CreateFile(MemoryStream theStream, string theStreamDescription, long offset, long length, string thePath, string theStorageClass, DateTime? theLockUntilUtc, MemoryStream theWorkBuffer, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
            // An object lock can't be set here, so such a request fails before anything is sent.
            if (theLockUntilUtc != null) {
                error = new FError(GetErrorDomain(), -1, "object lock not available");
                return null;
            }
            string arg = APIArg(new Dictionary<string, object> {
                { "path", DropboxPath(thePath) },
                { "mode", "overwrite" },
                { "mute", true }
            });
            using (MemoryStream response = new MemoryStream()) {
                // The request body is length bytes of theStream starting at offset; the reply is
                // the new file's metadata, which becomes the returned Item.
                if (!Call(CONTENT_URL + "files/upload", arg, "application/octet-stream", theStream, offset, length, response, -1, -1, theDTD, theOD, ref error)) {
                    return null;
                }
                JObject metadata = ParseJSON(response, ref error);
                return metadata == null ? null : ItemWithMetadata(metadata);
            }
        }

        /// <summary>
        /// Deletes the file; Dropbox keeps its revisions as a deleted file. Items carry no
        /// version ids, so theVersionIds is empty. A file that is already gone counts as removed.
        /// </summary>
        public bool RemoveFileAtPath(string thePath, string theVersionIds, OpDelegate theOD, ref FError error) {
            return Delete(thePath, theOD, ref error);
        }

        public bool RemoveDirectoryAtPath(string thePath, OpDelegate theOD, ref FError error) {
            return Delete(thePath, theOD, ref error);
        }

        public ulong? FreeBytesAtPath(string thePath, ref FError error) {
            // The usage covers the whole account, so thePath plays no part. With no OpDelegate,
            // transient failures are retried up to the limit without asking.
            JObject usage = CallRPC("users/get_space_usage", null, null, ref error);
            if (usage == null) {
                return null;
            }
            try {
                long used = (long)usage["used"];
                long allocated = (long)usage.SelectToken("allocation.allocated");
                // Example: allocated 2,000,000 and used 500,000 give 1,500,000 free; used at or
                // above allocated gives 0 rather than a wrapped ulong. A reply lacking either
                // field fails its cast and ends in the catch as error -1.
                return allocated > used ? (ulong)(allocated - used) : 0;
            } catch (Exception e) {
                error = new FError(GetErrorDomain(), -1, "error reading Dropbox space usage: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// No item-id cache exists, so there is nothing to clear and this always succeeds.
        /// </summary>
        public bool ClearItemIdCache(ref FError error) {
            return true;
        }

        /// <summary>
        /// This method and the ones down to OpenPathForReading have no Dropbox counterpart; each
        /// always fails with error -1 and makes no request.
        /// </summary>
        public List<string> ItemNamesInDirectory(string thePath, OpDelegate theOD, ref FError error) {
            error = new FError(GetErrorDomain(), -1, "ItemFS method not available");
            return null;
        }

        public Stat LstatPath(string thePath, OpDelegate theOD, ref FError error) {
            error = new FError(GetErrorDomain(), -1, "ItemFS method not available");
            return null;
        }

        public string AclTextForPath(string thePath, OpDelegate theOD, ref FError error) {
            error = new FError(GetErrorDomain(), -1, "ItemFS method not available");
            return null;
        }

        public bool ReadReparseTagAtPath(string thePath, out uint outReparseTag, OpDelegate theOD, ref FError error) {
            outReparseTag = 0;
            error = new FError(GetErrorDomain(), -1, "ItemFS method not available");
            return false;
        }

        public byte[] ReadReparsePointAtPath(string thePath, out uint outReparseTag, OpDelegate theOD, ref FError error) {
            outReparseTag = 0;
            error = new FError(GetErrorDomain(), -1, "ItemFS method not available");
            return null;
        }

        public FileStream OpenPathForReading(string thePath, OpDelegate theOD, ref FError error) {
            error = new FError(GetErrorDomain(), -1, "ItemFS method not available");
            return null;
        }

        /// <summary>
        /// theGeneration is a file revision.
        /// </summary>
        public byte[] ContentsOfFileWithGeneration(string thePath, string theGeneration, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
            using (MemoryStream stream = new MemoryStream()) {
                // Dropbox's download endpoint takes "rev:" plus a revision in place of a path, so
                // the revision alone selects the file.
                if (!Download("rev:" + theGeneration, -1, -1, stream, theDTD, theOD, ref error)) {
                    return null;
                }
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Restores revision theGeneration as the current file. Dropbox has no object lock.
        /// </summary>
        public bool RewriteFileAtPath(string thePath, string theGeneration, DateTime? theLockUntilUtc, OpDelegate theOD, ref FError error) {
            if (theLockUntilUtc != null) {
                error = new FError(GetErrorDomain(), -1, "object lock not available");
                return false;
            }
            // Success is judged only by whether the restore call returned metadata.
            return CallRPC("files/restore", new Dictionary<string, object> {
                { "path", DropboxPath(thePath) },
                { "rev", theGeneration }
            }, theOD, ref error) != null;
        }

        /// <summary>
        /// Restores the newest revision of a deleted file.
        /// </summary>
        public bool RecoverDeletedFileAtPath(string thePath, string theVersionIds, OpDelegate theOD, ref FError error) {
            // Mode "path" lists revisions of whatever has been stored at this path, even after it
            // was deleted; limit 1 keeps only the first entry.
            JObject revisions = CallRPC("files/list_revisions", new Dictionary<string, object> {
                { "path", DropboxPath(thePath) },
                { "mode", "path" },
                { "limit", 1 }
            }, theOD, ref error);
            if (revisions == null) {
                return false;
            }
            JArray entries = (JArray)revisions["entries"];
            // No revisions means there is nothing to recover, which is reported as -2, the same
            // code as a missing path.
            if (entries == null || entries.Count == 0) {
                error = new FError(GetErrorDomain(), -2, "no revisions of " + thePath + " to recover");
                return false;
            }
            return RewriteFileAtPath(thePath, (string)entries[0]["rev"], null, theOD, ref error);
        }

        /// <summary>
        /// No object lock is offered, so this is a definite false and never null or an error.
        /// </summary>
        public bool? IsObjectLockEnabledForPath(string thePath, ref FError error) {
            return false;
        }

        public bool LockFileAtPath(string thePath, DateTime theLockUntilUtc, OpDelegate theOD, ref FError error) {
            error = new FError(GetErrorDomain(), -1, "object lock not available");
            return false;
        }

        /// <summary>
        /// A refused token (HTTP 401) makes the location's access invalid; any other failure
        /// leaves validity unknown.
        /// </summary>
        public bool? OAuthTokenIsvalidAtPath(string thePath, ref FError storageLocationError, ref FError error) {
            // Using a local error lets a 401 go to storageLocationError alone, leaving error
            // untouched. A 401 is in this class's domain and below 500, so Call never retries it.
            FError callError = null;
            if (CallRPC("users/get_current_account", null, null, ref callError) == null) {
                if (callError.IsErrorWithDomainAndCode(GetErrorDomain(), 401)) {
                    storageLocationError = callError;
                    return false;
                }
                error = callError;
                return null;
            }
            return true;
        }

        /// <summary>
        /// Maps -2 from CallOnce's not_found handling to success, so deleting the same path twice
        /// returns true both times.
        /// </summary>
        private bool Delete(string thePath, OpDelegate theOD, ref FError error) {
            FError deleteError = null;
            if (CallRPC("files/delete_v2", new Dictionary<string, object> { { "path", DropboxPath(thePath) } }, theOD, ref deleteError) == null) {
                if (deleteError.IsErrorWithDomainAndCode(GetErrorDomain(), -2)) {
                    return true;
                }
                error = deleteError;
                return false;
            }
            return true;
        }

        private bool Download(string theDropboxPath, long offset, long length, MemoryStream theOutputStream, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
            string arg = APIArg(new Dictionary<string, object> { { "path", theDropboxPath } });
            // Ranges are inclusive: offset 100 and length 50 become bytes 100 to 149. A length of
            // zero or less sends no Range header and ignores offset.
            long rangeFrom = length > 0 ? offset : -1;
            long rangeTo = length > 0 ? offset + length - 1 : -1;
            return Call(CONTENT_URL + "files/download", arg, null, null, 0, 0, theOutputStream, rangeFrom, rangeTo, theDTD, theOD, ref error);
        }

        /// <summary>
        /// An RPC endpoint: JSON arguments in the body (none when null), JSON reply.
        /// </summary>
        private JObject CallRPC(string theEndpoint, Dictionary<string, object> theArgs, OpDelegate theOD, ref FError error) {
            using (MemoryStream response = new MemoryStream()) {
                bool ok;
                // Endpoints called with null arguments send no body and no Content-Type.
                if (theArgs == null) {
                    ok = Call(API_URL + theEndpoint, null, null, null, 0, 0, response, -1, -1, null, theOD, ref error);
                } else {
                    byte[] body = JSONSerialization.DataWithObject(theArgs, ref error);
                    if (body == null) {
                        return null;
                    }
                    using (MemoryStream request = new MemoryStream(body)) {
                        ok = Call(API_URL + theEndpoint, null, "application/json", request, 0, request.Length, response, -1, -1, null, theOD, ref error);
                    }
                }
                return ok ? ParseJSON(response, ref error) : null;
            }
        }

        /// <summary>
        /// One POST, retried. The response is appended to theResponse; a retry first drops what
        /// an earlier attempt appended.
        /// </summary>
        private bool Call(string theURL, string theAPIArg, string theContentType, MemoryStream theBody, long theOffset, long theLength, MemoryStream theResponse, long theRangeFrom, long theRangeTo, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
            // Bytes before start belong to the caller. Each attempt first cuts the stream back to
            // start, so a partial download from a failed attempt never mixes with the next
            // attempt's bytes.
            long start = theResponse.Length;
            int sleepMillis = INITIAL_RETRY_SLEEP_MILLIS;
            for (int retries = 0; ; retries++) {
                theResponse.SetLength(start);
                theResponse.Position = start;
                int retryAfterSeconds = 0;
                if (CallOnce(theURL, theAPIArg, theContentType, theBody, theOffset, theLength, theResponse, theRangeFrom, theRangeTo, theDTD, ref retryAfterSeconds, ref error)) {
                    return true;
                }
                // Errors from this class carry the HTTP status as their code, so 429 and 5xx are
                // retried. Errors from the connection itself are retried only when reset or
                // transient. Anything else, such as 401, 409 or -2, returns at once.
                bool retry = error.Domain == GetErrorDomain() ? (error.Code == 429 || error.Code >= 500) : (error.IsConnectionResetError() || error.IsTransientError());
                // The OpDelegate can end the retries, and it may replace error as it does so.
                if (!retry || retries >= MAX_RETRIES || (theOD != null && !theOD.OpShouldContinue(ref error))) {
                    return false;
                }
                if (theDTD != null) {
                    // Tells the transfer delegate that the bytes counted so far were discarded
                    // when the stream was cut back.
                    theDTD.DataTransferDidRestart();
                }
                // Example: at the third failure sleepMillis is 4000; a Retry-After of 10 raises
                // this sleep to 10000 ms, and sleepMillis then doubles to 8000 either way.
                int sleep = Math.Max(sleepMillis, retryAfterSeconds * 1000);
                log.Info("sleeping " + sleep + " ms before retrying " + theURL + " (got error " + error + ")");
                Thread.Sleep(sleep);
                sleepMillis = Math.Min(sleepMillis * 2, MAX_RETRY_SLEEP_MILLIS);
            }
        }

        private bool CallOnce(string theURL, string theAPIArg, string theContentType, MemoryStream theBody, long theOffset, long theLength, MemoryStream theResponse, long theRangeFrom, long theRangeTo, DataTransferDelegate theDTD, ref int outRetryAfterSeconds, ref FError error) {
            HTTPConnection conn = new HTTPConnection(new Uri(theURL), "POST");
            conn.SetRequestHeader("Authorization", "Bearer " + _accessToken);
            if (theAPIArg != null) {
                conn.SetRequestHeader("Dropbox-API-Arg", theAPIArg);
            }
            if (theContentType != null) {
                conn.SetRequestHeader("Content-Type", theContentType);
            }
            if (theRangeFrom >= 0) {
                conn.AddRange(theRangeFrom, theRangeTo);
            }
            long start = theResponse.Length;
            // A false here means there was no usable HTTP response; error then comes from the
            // connection in its own domain, which Call checks when it decides whether to retry.
            if (!conn.ExecuteRequest(theBody, theBody != null ? theOffset : -1, theLength, theResponse, theDTD, ref error)) {
                return false;
            }
            int status = conn.ResponseCode;
            if (status >= 200 && status <= 299) {
                return true;
            }
            // The body of a non-2xx reply is error text, not data. It is read as UTF-8 and then
            // cut off, so the caller's stream holds only what it had before this attempt.
            byte[] all = theResponse.ToArray();
            string replyText = Encoding.UTF8.GetString(all, (int)start, all.Length - (int)start);
            theResponse.SetLength(start);
            string retryAfter = conn.GetResponseHeaderForKey("Retry-After");
            if (retryAfter != null) {
                // TryParse leaves 0 when the header is not a whole number of seconds, so only the
                // doubling sleep applies.
                int.TryParse(retryAfter, out outRetryAfterSeconds);
            }
            // The summary falls back to the raw reply, or to text such as "HTTP 503" when the
            // reply is empty; JSON without error_summary keeps that fallback.
            string summary = replyText.Length > 0 ? replyText : "HTTP " + status;
            try {
                // e.g. {"error_summary": "path/not_found/..", "error": {...}}
                JObject json = JObject.Parse(replyText);
                summary = (string)json["error_summary"] ?? summary;
            } catch (Exception e) {
                log.Debug("Dropbox error response is not JSON: " + e.Message);
            }
            UserInfo userInfo = new UserInfo();
            userInfo.Put("HTTPStatusCode", status);
            int code = status;
            // Only a 409 whose summary names not_found becomes -2: "path/not_found/.." gives -2,
            // while any other 409 keeps code 409. The real status is in userInfo in both cases.
            if (status == 409 && summary.Contains("not_found")) {
                code = -2;
            }
            error = new FError(GetErrorDomain(), code, theURL + ": " + summary, userInfo);
            return false;
        }

        /// <summary>
        /// JObject.Parse accepts only a JSON object, so an empty reply or a top-level array also
        /// ends as error -1.
        /// </summary>
        private static JObject ParseJSON(MemoryStream theResponse, ref FError error) {
            try {
                return JObject.Parse(Encoding.UTF8.GetString(theResponse.ToArray()));
            } catch (Exception e) {
                error = new FError(GetErrorDomain(), -1, "error parsing Dropbox response: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// The Dropbox-API-Arg header: JSON with every non-ASCII character escaped, as HTTP
        /// headers must be ASCII.
        /// </summary>
        private static string APIArg(Dictionary<string, object> theArgs) {
            return JsonConvert.SerializeObject(theArgs, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeNonAscii });
        }

        /// <summary>
        /// Dropbox names its root "" and takes no trailing slash.
        /// </summary>
        private static string DropboxPath(string thePath) {
            // "/" becomes "", the root, and "/a/b//" becomes "/a/b"; every trailing slash is
            // trimmed.
            return thePath.TrimEnd('/');
        }

        private static Item ItemWithMetadata(JToken theMetadata) {
            Item item = new Item();
            item.Name = (string)theMetadata["name"];
            // The .tag field tells file, folder and deleted entries apart. Size, dates and
            // checksum are read only for files, so folders and deleted entries keep their default
            // values.
            string tag = (string)theMetadata[".tag"];
            item.IsDirectory = "folder".Equals(tag);
            item.IsDeleted = "deleted".Equals(tag);
            item.ItemId = (string)theMetadata["id"];
            if ("file".Equals(tag)) {
                item.FileSize = (ulong)theMetadata["size"];
                item.FileLastModifiedUtc = ((DateTime)theMetadata["server_modified"]).ToUniversalTime();
                // The creation date is set to the server modification time, because the metadata
                // read here has no creation time.
                item.CreatedDateUtc = item.FileLastModifiedUtc;
                string contentHash = (string)theMetadata["content_hash"];
                // Entries without content_hash get no checksum at all, rather than a bare
                // "dropbox:" prefix.
                if (contentHash != null) {
                    item.Checksum = "dropbox:" + contentHash;
                }
            }
            return item;
        }
    }
}
