/*
 * Wraps the pCloud HTTP JSON API for a storage backend: account info and free space from
 * /userinfo, folder listing and creation, verified file upload, range downloads, checksums and
 * deletion. Each call builds a PCloudRequest against the configured host with the bearer token and
 * lets Execute handle transport retries into a MemoryStream. The body then goes through
 * PCloudJSONResponse, which turns a non-zero result into an FError in this class's domain.
 * Listings and uploads convert pCloud metadata into Item objects with timestamps parsed to UTC.
 * Uploads go through CreateFile, which loops over DoCreateFile; each attempt PUTs the bytes,
 * checks the reported size and sha1 against the local range, and deletes the remote file on a
 * mismatch so the next attempt starts fresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Reflection;
using log4net;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Web;

namespace Selrinor
{
    // Backend for pCloud object storage.
    //
    // Authentication: OAuth 2.0 token passed as Authorization: Bearer header.

    public class PCloud
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Bearer token sent by every PCloudRequest made here, including the content-server
        /// download in GetContentsOfRangeOfFileItem.
        /// </summary>
        string _accessToken;
        string _hostname;

        /// <summary>
        /// Uploads an empty stream to folder id 0 and logs the error when CreateFile returns null;
        /// DoCreateFile rejects a zero length before any request is made.
        /// </summary>
        public static void DeleteMe()
        {
            PCloud pcloud = new PCloud("YOUR_PCLOUD_ACCESS_TOKEN", "api.pcloud.com");
            using (MemoryStream stream = new MemoryStream())
            {
                FError error = null;
                if (pcloud.CreateFile(stream, "file", 0, stream.Length, "empty.txt", "0", "/empty.txt", null, null, null, ref error) == null)
                {
                    log.Error(error);
                }
            }
        }

        /// <summary>
        /// Stores the credentials only; no request is made until a method is called.
        /// </summary>
        public PCloud(string theAccessToken, string theHostname)
        {
            _accessToken = theAccessToken;
            _hostname = theHostname;
        }

        /// <summary>
        /// Domain for errors raised from pCloud JSON results and from this class's own checks,
        /// separate from PCloudRequest's transport domain; callers such as CreateDirectory match on
        /// domain and code together.
        /// </summary>
        public static string GetErrorDomain()
        {
            return "PCloudErrorDomain";
        }

        /// <summary>
        /// Reads the email field from the /userinfo result; returns null with error set when the
        /// request or the pCloud result fails.
        /// </summary>
        public string AccountEmailAddress(OpDelegate theOD, ref FError error)
        {
            log.Debug("getting pCloud account info");
            JObject account = UserInfo(theOD, ref error);
            if (account == null)
            {
                return null;
            }

            string email = JObjects.StringValue(account, "email");
            return email;
        }

        /// <summary>
        /// Bodiless POST to /userinfo, shared by AccountEmailAddress and GetFreeBytes; it returns
        /// the whole result object so each caller reads its own fields.
        /// </summary>
        JObject UserInfo(OpDelegate theOD, ref FError error)
        {
            PCloudRequest request = new PCloudRequest("POST", _hostname, "/userinfo", _accessToken);
            using (MemoryStream response = new MemoryStream())
            {
                if (!request.Execute(null, 0, 0, response, null, theOD, ref error))
                {
                    return null;
                }

                return PCloudJSONResponse(response, ref error);
            }
        }

        //MARK: - Items

        public Dictionary<string, Item> GetItemsByName(string theDirectoryItemId, OpDelegate theOD, ref FError error)
        {
            // Lists a single folder by its numeric id; the id is placed in the query as given.
            PCloudRequest request = new PCloudRequest("GET", _hostname, "/listfolder?folderid=" + theDirectoryItemId, _accessToken);
            using (MemoryStream response = new MemoryStream())
            {
                if (!request.Execute(null, 0, 0, response, null, theOD, ref error))
                {
                    return null;
                }

                JObject jossResponse = PCloudJSONResponse(response, ref error);
                if (jossResponse == null)
                {
                    return null;
                }

                JArray jaItems = (jossResponse["metadata"] as JObject)["contents"] as JArray;
                // Keyed by name with the default ordinal, case-sensitive comparer, which
                // ItemInDirectoryItemId relies on; a later entry with the same name overwrites an
                // earlier one.
                Dictionary<string, Item> ret = new Dictionary<string, Item>();
                foreach (JToken jtoken in jaItems)
                {
                    JObject joss = jtoken as JObject;
                    Item item = new Item();
                    item.Name = JObjects.StringValue(joss, "name");
                    item.IsDirectory = JObjects.BoolValue(joss, "isfolder");

                    // One unparsable date makes the whole listing fail with error set, not just
                    // this entry.
                    DateTime? createdDate = DateTimeFromString(JObjects.StringValue(joss, "created"), ref error);
                    if (createdDate == null)
                    {
                        return null;
                    }
                    item.CreatedDateUtc = createdDate.Value;

                    // Folders and files carry their ids in different fields; both become strings
                    // so callers handle ids alike. Folders get no size, modified date or checksum.
                    if (item.IsDirectory)
                    {
                        item.ItemId = JObjects.LongValue(joss, "folderid").ToString();
                    }
                    else
                    {
                        item.ItemId = JObjects.LongValue(joss, "fileid").ToString();

                        DateTime? modifiedDate = DateTimeFromString(JObjects.StringValue(joss, "modified"), ref error);
                        if (modifiedDate == null)
                        {
                            return null;
                        }
                        item.FileLastModifiedUtc = modifiedDate.Value;

                        item.FileSize = JObjects.ULongValue(joss, "size");

                        // The checksum is stored as "pcloud:<hash>"
                        string hash = JObjects.StringValue(joss, "hash");
                        // A file entry without a hash field keeps Checksum unset.
                        if (hash != null)
                        {
                            item.Checksum = "pcloud:" + hash;
                        }
                    }

                    ret[item.Name] = item;
                }

                return ret;
            }
        }

        /// <summary>
        /// Finds one entry by exact name by listing the whole folder, so its cost grows with the
        /// folder size. An absent name yields code -2 in this class's domain, the same number
        /// PCloudRequest uses for HTTP 404.
        /// </summary>
        public Item ItemInDirectoryItemId(string theItemId, string theFileName, OpDelegate theOD, ref FError error)
        {
            Dictionary<string, Item> itemsByName = GetItemsByName(theItemId, theOD, ref error);
            if (itemsByName == null)
            {
                return null;
            }

            if (!itemsByName.ContainsKey(theFileName))
            {
                error = new FError(GetErrorDomain(), -2, "pCloud file " + theFileName + " not found");
                return null;
            }

            return itemsByName[theFileName];
        }

        //MARK: - Create directory

        public Item CreateDirectory(string theName, string theDirectoryItemId, string theFullPath, OpDelegate theOD, ref FError error)
        {
            // The name is URL-encoded but the folder id is inserted as given, so it must be a
            // numeric id string from a listing or an earlier create.
            string uri = "/createfolder?folderid=" + theDirectoryItemId + "&name=" + HttpUtility.UrlEncode(theName);
            PCloudRequest request = new PCloudRequest("GET", _hostname, uri, _accessToken);
            using (MemoryStream response = new MemoryStream())
            {
                if (!request.Execute(null, 0, 0, response, null, theOD, ref error))
                {
                    return null;
                }

                // The JSON error goes to a local first, so the already-exists case can fall back
                // to a lookup without leaving that error in the caller's variable.
                FError jsonError = null;
                JObject jossResponse = PCloudJSONResponse(response, ref jsonError);
                if (jossResponse == null)
                {
                    // Result 2004 means the folder is already there; returning the existing entry
                    // makes a repeated create return the same folder instead of failing.
                    if (jsonError != null &&
                        jsonError.IsErrorWithDomainAndCode(GetErrorDomain(), PCloudErrors.PCLOUD_FILE_OR_FOLDER_ALREADY_EXISTS))
                    {
                        log.Debug("pCloud dir " + theFullPath + " already exists; not retrying");
                        return ItemInDirectoryItemId(theDirectoryItemId, theName, theOD, ref error);
                    }

                    error = jsonError;
                    return null;
                }

                // createfolder returns a single metadata object, unlike uploadfile's arrays, and
                // the new id comes from folderid.
                JObject meta = (jossResponse["metadata"] as JObject);
                Item item = new Item();
                item.Name = JObjects.StringValue(meta, "name");
                item.IsDirectory = JObjects.BoolValue(meta, "isfolder");
                DateTime? createdDate = DateTimeFromString(JObjects.StringValue(meta, "created"), ref error);
                if (createdDate == null)
                {
                    return null;
                }
                item.CreatedDateUtc = createdDate.Value;
                item.ItemId = JObjects.LongValue(meta, "folderid").ToString();

                return item;
            }
        }

        //MARK: - Create file

        const int MAX_FILE_OVERWRITE_TRIES = 8;
        /// <summary>
        /// Elapsed time is measured from the first attempt in CreateFile; past 600 seconds only a
        /// -138 network error keeps the loop going, and MAX_FILE_OVERWRITE_TRIES still bounds
        /// those.
        /// </summary>
        const double MAX_RETRY_DURATION_SECONDS = 600;

        /// <summary>
        /// Retries DoCreateFile until it yields an Item. Corruption (-141) and transient errors
        /// retry if theOD allows; any other error returns at once. Example: nine consecutive sha1
        /// mismatches raise the counter to 9, above 8, so the ninth failure ends the loop. No delay
        /// is added between attempts here; backoff happens inside PCloudRequest.Execute.
        /// </summary>
        public Item CreateFile(MemoryStream stream, string streamDescription, long offset, long length, string theName, string theDirectoryItemId, string theFullPath, MemoryStream theWorkBuffer, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error)
        {
            FError attemptError = null;
            Item item = null;
            int numExceptType1Tries = 0;
            DateTime startUTC = DateTime.UtcNow;
            bool bNetworkError;
            double elapsedSeconds;

            do
            {
                // Cleared so each attempt is judged only by its own error.
                attemptError = null;
                item = DoCreateFile(stream, streamDescription, offset, length, theName, theDirectoryItemId, theFullPath, theWorkBuffer, theDTD, theOD, ref attemptError);

                if (item != null)
                {
                    return item;
                }

                // Only the code is compared, not the domain, so a -141 from either the size check
                // or the sha1 check qualifies.
                if (attemptError.Code == -141)
                {
                    // Corruption during upload (sha1 / size mismatch).  Retry.
                    if (theOD != null && !theOD.OpShouldContinue(ref error))
                    {
                        // When theOD stops the operation, null is returned and the caller's error
                        // holds whatever OpShouldContinue left in it, not attemptError.
                        return item;
                    }

                    log.Debug("corruption happened during upload; try again");
                }
                else if (attemptError.IsTransientError())
                {
                    if (theOD != null && !theOD.OpShouldContinue(ref error))
                    {
                        return item;
                    }
                }
                else
                {
                    // A non-retryable failure passes the attempt's error straight to the caller.
                    error = attemptError;
                    return item;
                }

                // Non-transient retries, which here means corruption, and -138 retries count toward
                // MAX_FILE_OVERWRITE_TRIES. Other transient errors are bounded only by time.
                if (!attemptError.IsTransientError() || attemptError.IsErrorWithDomainAndCode(HTTPConnection.GetErrorDomain(), -138))
                {
                    ++numExceptType1Tries;
                }

                // Strictly greater, so eight counted retries are allowed and the ninth counted
                // failure ends the upload.
                if (numExceptType1Tries > MAX_FILE_OVERWRITE_TRIES)
                {
                    log.Error("tried " + numExceptType1Tries + " times to overwrite " + theFullPath);
                    error = attemptError;
                    return item;
                }

                // A -138 network error keeps the loop running even past the time limit; only the
                // counter above bounds it.
                bNetworkError = attemptError.IsErrorWithDomainAndCode(HTTPConnection.GetErrorDomain(), -138);
                elapsedSeconds = (DateTime.UtcNow - startUTC).TotalSeconds;
            }
            while (bNetworkError || elapsedSeconds <= MAX_RETRY_DURATION_SECONDS);

            // Reached only when the time limit passed on an error other than -138; the last
            // attempt's error is returned.
            log.Error("retried for " + elapsedSeconds + " seconds; giving up overwriting " + theFullPath + ": " + attemptError);
            error = attemptError;

            return item;
        }

        Item DoCreateFile(MemoryStream stream, string streamDescription, long offset, long length, string theName, string theDirectoryItemId, string theFullPath, MemoryStream theWorkBuffer, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error)
        {
            JObject response = null;

            // Zero-byte uploads are refused with code -1, which is not the -141 that CreateFile
            // treats as corruption.
            if (length == 0)
            {
                error = new FError(GetErrorDomain(), -1, "unable to upload 0-byte pCloud file at " + theFullPath);
                return null;
            }
            else
            {
                response = PutUploadFile(stream, streamDescription, offset, length, theName, theDirectoryItemId,
                                         theFullPath, theWorkBuffer, theDTD, theOD, ref error);
            }

            if (response == null)
            {
                return null;
            }

            // Any exception while reading the response, such as the Count access throwing when
            // fileids or metadata is not an array, becomes a code -1 error in the catch below.
            try
            {
                // The upload response carries fileids[] + metadata[].  The fileid is
                // needed for verification via checksumfile.
                JArray jaFileIds = response["fileids"] as JArray;
                if (jaFileIds.Count == 0)
                {
                    error = new FError(GetErrorDomain(), -1, "uploading " + theFullPath + ": missing fileid in pCloud upload-file response");
                    return null;
                }
                // Only the first fileid and the first metadata entry are read.
                long fileId = jaFileIds[0].ToObject<long>();

                JArray jaMetadata = response["metadata"] as JArray;
                if (jaMetadata.Count == 0)
                {
                    error = new FError(GetErrorDomain(), -1, "uploading " + theFullPath + ": missing metadata in pCloud upload-file response");
                    return null;
                }
                JObject fileMetadata = jaMetadata[0] as JObject;
                string itemId = fileId.ToString();

                // Verify size matches what we sent.
                Nullable<ulong> reportedSize = JObjects.ULongValueOrNull(fileMetadata, "size");
                if (reportedSize == null)
                {
                    error = new FError(GetErrorDomain(), -1, "uploading " + theFullPath + ": missing size in pCloud upload-file response metadata");
                    return null;
                }
                // On a size mismatch the uploaded file is deleted and -141 is returned even if the
                // delete fails, so CreateFile uploads again. Example: 1000 bytes sent and 998
                // reported leads to a delete, then a retry.
                if ((long)reportedSize.Value != length)
                {
                    log.Error("pCloud size mismatch for " + theFullPath + ": sent " + length + " bytes but pCloud has " + reportedSize.Value + "; deleting bad upload");
                    FError deleteError = null;
                    if (!DeleteFile(itemId, theOD, ref deleteError))
                    {
                        log.Error("failed to delete pCloud file " + theFullPath + " (fileid " + itemId + ") after size mismatch: " + deleteError);
                    }
                    error = new FError(GetErrorDomain(), -141,
                        "pCloud size mismatch uploading " + theFullPath + ": sent " + length + " bytes but pCloud has " + reportedSize.Value);
                    return null;
                }

                // Compute local sha1 over the range that we uploaded.
                long savedPosition = stream.Position;
                string localSha1 = Strings.HexStringWithBytes(SHA1Hash.ComputeHash(stream, offset, length));
                stream.Position = savedPosition;

                FError sha1Error = null;
                // The checksum fetch uses its own error variable so its failure reaches error only
                // through the message built below.
                string remoteSha1 = ChecksumFile(itemId, theOD, ref sha1Error);
                if (remoteSha1 == null)
                {
                    log.Error("failed to fetch pCloud sha1 for " + theFullPath + " (fileid " + itemId + "): " + sha1Error + "; deleting bad upload");
                    FError deleteError = null;
                    if (!DeleteFile(itemId, theOD, ref deleteError))
                    {
                        log.Error("failed to delete pCloud file " + theFullPath + " (fileid " + itemId + ") after checksum-fetch failure: " + deleteError);
                    }
                    // A failed checksum fetch is reported as -1, not -141, so CreateFile does not
                    // treat it as corruption.
                    error = new FError(GetErrorDomain(), -1,
                        "failed to verify pCloud upload of " + theFullPath + ": " + (sha1Error != null ? sha1Error.ToString() : ""));
                    return null;
                }
                // Compared case-insensitively, so hex digits that differ only in letter case still
                // match.
                if (!string.Equals(remoteSha1, localSha1, StringComparison.OrdinalIgnoreCase))
                {
                    log.Error("pCloud sha1 mismatch for " + theFullPath + ": sent sha1 " + localSha1 + " but pCloud has " + remoteSha1 + "; deleting bad upload");
                    FError deleteError = null;
                    if (!DeleteFile(itemId, theOD, ref deleteError))
                    {
                        log.Error("failed to delete pCloud file " + theFullPath + " (fileid " + itemId + ") after sha1 mismatch: " + deleteError);
                    }
                    // Same recovery as a size mismatch: the remote copy is deleted and -141
                    // triggers a fresh upload.
                    error = new FError(GetErrorDomain(), -141,
                        "pCloud sha1 mismatch uploading " + theFullPath + ": sent sha1 " + localSha1 + " but pCloud has " + remoteSha1);
                    return null;
                }

                // The item takes the requested name and the local length, already confirmed equal
                // to pCloud's size, while the dates come from the upload metadata.
                Item item = new Item();
                item.Name = theName;
                item.FileSize = (ulong)length;
                item.IsDirectory = false;
                DateTime? createdDate = DateTimeFromString(JObjects.StringValue(fileMetadata, "created"), ref error);
                if (createdDate == null)
                {
                    return null;
                }
                item.CreatedDateUtc = createdDate.Value;
                DateTime? modifiedDate = DateTimeFromString(JObjects.StringValue(fileMetadata, "modified"), ref error);
                if (modifiedDate == null)
                {
                    return null;
                }
                item.FileLastModifiedUtc = modifiedDate.Value;
                item.ItemId = itemId;

                return item;
            }
            catch (Exception exc)
            {
                error = new FError(GetErrorDomain(), -1, "Unexpected exception uploading file to pCloud: " + exc.Message);
                return null;
            }
        }

        // POST /uploadfile with folderid + filename in a multipart JSON part.
        JObject PostUploadEmptyFile(string theName, string theDirectoryItemId, string theFullPath, MemoryStream theWorkBuffer, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error)
        {
            // Sends a multipart/related body holding only a JSON part that names the target folder
            // and file, so the file gets no content. A given work buffer is reused; otherwise one
            // is allocated here and disposed in finally.
            PCloudRequest request = new PCloudRequest("POST", _hostname, "/uploadfile", _accessToken);

            Dictionary<string, object> jossRequest = new Dictionary<string, object>();
            MemoryStream buffer = theWorkBuffer;
            try
            {
                // long.Parse throws on a non-numeric folder id, and the catch turns that into a
                // code -1 error.
                jossRequest["folderid"] = long.Parse(theDirectoryItemId);
                jossRequest["nopartial"] = 1;
                jossRequest["filename"] = theName;
                string jsonRequestString = JsonConvert.SerializeObject(jossRequest);

                // A random UUID boundary makes a clash with the JSON text unlikely.
                string boundary = Strings.StringWithRandomUUID();
                request.SetRequestHeader("Content-Type", "multipart/related; boundary=\"" + boundary + "\"");

                if (theWorkBuffer == null)
                {
                    buffer = new MemoryStream(Streams.STANDARD_LOH_BUFFER_SIZE);
                }

                // Truncation matters for a reused buffer: Execute sends buffer.Length bytes, so
                // leftover bytes from an earlier use would follow the closing boundary.
                Streams.SetLengthAndPositionToZero(buffer);

                StringBuilder sb = new StringBuilder();
                sb.Append("--" + boundary + "\n");
                sb.Append("Content-Type: application/json; charset=UTF-8\n");
                sb.Append("\n");
                sb.Append(jsonRequestString);
                sb.Append("\n");
                byte[] jsonPart = Encoding.UTF8.GetBytes(sb.ToString());
                buffer.Write(jsonPart, 0, jsonPart.Length);

                StringBuilder sbClosing = new StringBuilder();
                sbClosing.Append("\n");
                sbClosing.Append("--" + boundary + "--\n");
                byte[] closing = Encoding.UTF8.GetBytes(sbClosing.ToString());
                buffer.Write(closing, 0, closing.Length);

                using (MemoryStream response = new MemoryStream())
                {
                    if (!request.Execute(buffer, 0, buffer.Length, response, theDTD, theOD, ref error))
                    {
                        return null;
                    }
                    return PCloudJSONResponse(response, ref error);
                }
            }
            catch (Exception exc)
            {
                error = new FError(GetErrorDomain(), -1, exc.Message);
                return null;
            }
            finally
            {
                // Only a buffer allocated here is disposed; a caller's work buffer stays open for
                // reuse.
                if (theWorkBuffer == null)
                {
                    buffer.Dispose();
                }
            }
        }

        // PUT /uploadfile with the file bytes as body; folderid and filename go in
        // the query.  The request is sent as HTTP/1.0.
        JObject PutUploadFile(MemoryStream stream, string streamDescription,
            long offset, long length, string theName, string theDirectoryItemId,
            string theFullPath, MemoryStream theWorkBuffer, DataTransferDelegate theDTD,
            OpDelegate theOD, ref FError error)
        {
            // Only the filename is URL-encoded. Execute sends length bytes of stream starting at
            // offset, with Content-Length taken from length, and the reply must be JSON with
            // result 0.
            string uri = "/uploadfile?folderid=" + theDirectoryItemId + "&nopartial=1&filename=" + HttpUtility.UrlEncode(theName);
            PCloudRequest request = new PCloudRequest("PUT", _hostname, uri, _accessToken);
            request.SetHTTPProtocol10();

            using (MemoryStream response = new MemoryStream())
            {
                if (!request.Execute(stream, offset, length, response, null, theOD, ref error))
                {
                    return null;
                }

                return PCloudJSONResponse(response, ref error);
            }
        }

        /// <summary>
        /// Returns pCloud's sha1 for a file id as a string; a reply without sha1 becomes a code -1
        /// error. DoCreateFile compares it with the local hash of the uploaded range.
        /// </summary>
        public string ChecksumFile(string theItemId, OpDelegate theOD, ref FError error)
        {
            string uri = "/checksumfile?fileid=" + theItemId;
            PCloudRequest request = new PCloudRequest("GET", _hostname, uri, _accessToken);
            using (MemoryStream response = new MemoryStream())
            {
                if (!request.Execute(null, 0, 0, response, null, theOD, ref error))
                {
                    return null;
                }

                JObject jossResponse = PCloudJSONResponse(response, ref error);
                if (jossResponse == null)
                {
                    return null;
                }

                string sha1 = JObjects.StringValue(jossResponse, "sha1");
                if (sha1 == null)
                {
                    error = new FError(GetErrorDomain(), -1, "missing sha1 in pCloud checksumfile response for fileid " + theItemId);
                    return null;
                }

                return sha1;
            }
        }

        /// <summary>
        /// True only when the request succeeds and pCloud's result is 0; otherwise error carries
        /// the failure. DoCreateFile calls it to remove a bad upload and only logs its failure.
        /// </summary>
        public bool DeleteFile(string theItemId, OpDelegate theOD, ref FError error)
        {
            string uri = "/deletefile?fileid=" + theItemId;
            PCloudRequest request = new PCloudRequest("GET", _hostname, uri, _accessToken);
            using (MemoryStream response = new MemoryStream())
            {
                if (!request.Execute(null, 0, 0, response, null, theOD, ref error))
                {
                    return false;
                }

                if (PCloudJSONResponse(response, ref error) == null)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Same contract as DeleteFile, for a folder id.
        /// </summary>
        public bool DeleteFolder(string theItemId, OpDelegate theOD, ref FError error)
        {
            string uri = "/deletefolder?folderid=" + theItemId;
            PCloudRequest request = new PCloudRequest("GET", _hostname, uri, _accessToken);
            using (MemoryStream response = new MemoryStream())
            {
                if (!request.Execute(null, 0, 0, response, null, theOD, ref error))
                {
                    return false;
                }

                if (PCloudJSONResponse(response, ref error) == null)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Downloads in two steps: /getfilelink on the API host yields a path and hosts, then a GET
        /// to the first host fetches the bytes into theOutBuffer. A negative offset or length asks
        /// for the whole file. Example: offset 100 and length 50 request bytes 100-149, and
        /// PCloudRequest fails the call unless exactly 50 bytes arrive.
        /// </summary>
        public bool GetContentsOfRangeOfFileItem(string theItemId, long offset, long length, string theFullPath,
                                                 MemoryStream theOutBuffer, DataTransferDelegate theDTD,
                                                 OpDelegate theOD, ref FError error)
        {
            // First get the content URL (HTTPS link from /getfilelink endpoint).
            PCloudRequest urlRequest = new PCloudRequest("GET", _hostname, "/getfilelink?fileid=" + theItemId, _accessToken);
            using (MemoryStream urlResponse = new MemoryStream())
            {
                if (!urlRequest.Execute(null, 0, 0, urlResponse, null, theOD, ref error))
                {
                    return false;
                }

                JObject jossResponse = PCloudJSONResponse(urlResponse, ref error);
                if (jossResponse == null)
                {
                    return false;
                }

                // pCloud returns the path and a list of hosts.
                // Joining host + path yields the full content URL.
                string path = JObjects.StringValue(jossResponse, "path");
                if (path == null)
                {
                    error = new FError(GetErrorDomain(), -1, "missing path in get-url response");
                    return false;
                }

                // Only the first listed host is used.
                JArray jaHosts = jossResponse["hosts"] as JArray;
                if (jaHosts.Count == 0)
                {
                    error = new FError(GetErrorDomain(), -1, "missing host in get-url response");
                    return false;
                }
                string host = jaHosts[0].ToObject<string>();

                // Then GET content from content server URL (with Range header if requested)
                PCloudRequest request = new PCloudRequest("GET", host, path, _accessToken);
                // The content reply is raw file bytes, not JSON, so the result-code check is
                // turned off.
                request.SetSkipJSONResultCheck();

                if (length >= 0 && offset >= 0)
                {
                    request.SetRangeHeader(offset, offset + length - 1);
                }

                // Any earlier content in the caller's buffer is discarded before the download.
                Streams.SetLengthAndPositionToZero(theOutBuffer);
                if (!request.Execute(null, 0, 0, theOutBuffer, theDTD, theOD, ref error))
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Free space is account-wide: quota minus usedquota from /userinfo. Example: quota 10000
        /// and usedquota 2500 give 7500.
        /// </summary>
        public Nullable<ulong> GetFreeBytes(string thePath, OpDelegate theOD, ref FError error)
        {
            JObject account = UserInfo(theOD, ref error);
            if (account == null)
            {
                return null;
            }

            long total = JObjects.LongValue(account, "quota");
            long used = JObjects.LongValue(account, "usedquota");
            return (ulong)(total - used);
        }

        //MARK: - Private

        // pCloud responses always carry a top-level `result` field: 0 on success,
        // non-zero with an `error` message on failure.
        JObject PCloudJSONResponse(MemoryStream theMemoryStream, ref FError error)
        {
            JObject joss = JSONSerialization.JObjectWithData(theMemoryStream.ToArray(), ref error);
            if (JObjects.IntValue(joss, "result") != 0)
            {
                // The pCloud result becomes the error code in this class's domain, which is how
                // CreateDirectory recognises 2004. With the JSON check on, PCloudRequest has
                // already failed results 4000-5999, so they don't reach here.
                error = new FError(GetErrorDomain(), JObjects.IntValue(joss, "result"), JObjects.StringValue(joss, "error"));
                return null;
            }
            return joss;
        }

        /// <summary>
        /// Returns null with a code -1 error on any parse failure; the callers here abort their
        /// whole operation on that null.
        /// </summary>
        DateTime? DateTimeFromString(string theString, ref FError error)
        {
            try
            {
                // Parsing uses the invariant culture, so the machine's locale does not change how
                // dates are read. The result is adjusted to UTC.
                return DateTime.Parse(theString, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal);
            }
            catch (Exception exc)
            {
                error = new FError(GetErrorDomain(), -1, "failed to parse date/time '" + theString + "': " + exc.Message);
                return null;
            }
        }
    }

    // Well known pCloud error codes
    public class PCloudErrors
    {
        /// <summary>
        /// Result code that CreateDirectory treats as an existing folder, falling back to a lookup.
        /// </summary>
        public static int PCLOUD_FILE_OR_FOLDER_ALREADY_EXISTS = 2004;
    }
}
