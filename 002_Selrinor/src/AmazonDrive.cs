/*
 * Wraps the Amazon Drive REST calls that a single refresh token can make. It builds URLs from an
 * AmazonDriveEndpoint, sends them through AmazonDriveRequest and turns the JSON replies into
 * Items, ids or dictionaries. Failures are reported the same way throughout: the method returns
 * null or false and sets the ref FError. CreateFile uploads a byte range as multipart form data.
 * When the name already exists, it falls back to OverwriteNodeId on the existing node, and after a
 * fresh upload it checks the server's MD5 against a local hash. RemoveItemId moves nodes to trash,
 * and CreateDirectory, FreeBytes and the lookup methods are single requests.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace Selrinor
{
    public class AmazonDrive
    {
        /// <summary>
        /// Holds only the token and endpoint; no network call is made until a method runs.
        /// </summary>
        public AmazonDrive(string theRefreshToken, AmazonDriveEndpoint theEndpoint)
        {
            _refreshToken = theRefreshToken;
            _endpoint = theEndpoint;
        }

        public Dictionary<string, string> About(OpDelegate theOD, ref FError error)
        {
            // The profile URL is fixed and does not come from the endpoint, unlike every other
            // call in this class.
            AmazonDriveRequest theDriveRequest = new AmazonDriveRequest("GET", new Uri("https://api.amazon.com/user/profile"), _refreshToken);
            using (MemoryStream retStream = new MemoryStream())
            {
                if (!theDriveRequest.Execute(null, 0, 0, retStream, null, theOD, ref error))
                {
                    return null;
                }
                try
                {
                    // Throws if any value in the reply is not a string, and the catch below turns
                    // that into an error with code -1.
                    Dictionary<string, string> dict = JsonConvert.DeserializeObject<Dictionary<string, string>>(Encoding.UTF8.GetString(retStream.ToArray()));
                    return dict;
                }
                catch (Exception e)
                {
                    error = new FError(AmazonDriveConstants.ErrorDomain, -1, e.Message);
                    return null;
                }
            }
        }

        /// <summary>
        /// Lists the folder and picks out the entry with the given name. A missing name gives code
        /// -2, which is the same code RemoveItemId treats as "not found". The directory path is
        /// used only in the error text.
        /// </summary>
        public Item ItemInDirectoryItemIdWithName(string theItemId, string theDirectoryPath, string theFileName, OpDelegate theOD, ref FError error)
        {
            // Passes the wanted name to the lister, whereas ItemsByNameForItemId passes null to
            // get every child.
            AmazonDriveFolderLister folderLister = new AmazonDriveFolderLister(_endpoint, theItemId, _refreshToken, theFileName);
            Dictionary<string, Item> itemsByName = folderLister.ItemsByName(theOD, ref error);
            if (itemsByName == null)
            {
                return null;
            }
            if (!itemsByName.ContainsKey(theFileName))
            {
                error = new FError(AmazonDriveConstants.ErrorDomain, -2, theDirectoryPath + "/" + theFileName + " not found");
                return null;
            }
            return itemsByName[theFileName];
        }
        public Dictionary<string, Item> ItemsByNameForItemId(string theItemId, OpDelegate theOD, ref FError error)
        {
            AmazonDriveFolderLister folderLister = new AmazonDriveFolderLister(_endpoint, theItemId, _refreshToken, null);
            return folderLister.ItemsByName(theOD, ref error);
        }
        /// <summary>
        /// Downloads into theOutBuffer. A positive length becomes an inclusive HTTP Range: offset
        /// 100 with length 50 asks for bytes 100-149. A length of zero or less sends no Range
        /// header and fetches the whole content.
        /// </summary>
        public bool ReadContentsOfRange(long offset, long length, string theItemId, MemoryStream theOutBuffer, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error)
        {
            // Escaped because the id is put into the URL path.
            string itemIdEscaped = Uri.EscapeDataString(theItemId);
            Uri requestURL = new Uri(_endpoint.ContentURL + "nodes/" + itemIdEscaped + "/content");
            AmazonDriveRequest theDriveRequest = new AmazonDriveRequest("GET", requestURL, _refreshToken);
            if (length > 0)
            {
                theDriveRequest.AddRange(offset, offset + length - 1);
            }
            if (!theDriveRequest.Execute(null, 0, 0, theOutBuffer, theDTD, theOD, ref error))
            {
                return false;
            }
            return true;
        }


        /// <summary>
        /// Uploads length bytes starting at offset from stream as a new file under theParentItemId
        /// and returns an Item describing it, or null with error set. theWorkBuffer is reused for
        /// the request body if given. Otherwise a buffer is created here and disposed in the
        /// finally block, so a caller's buffer is never disposed. The content is copied into that
        /// buffer between the multipart headers, because the whole body has to be one contiguous
        /// stream for Execute.
        /// </summary>
        public Item CreateFile(MemoryStream stream, string fileDescription, long offset, long length, string theName, string theParentItemId, MemoryStream theWorkBuffer, ref bool outDidOverwrite, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error)
        {
            string itemId = null;
            string md5 = null;

            // The query parameter asks the service not to dedupe by content, so an upload whose
            // bytes match an existing file still produces a node.
            Uri requestURL = new Uri(_endpoint.ContentURL + "nodes?suppress=deduplication");
            AmazonDriveRequest theDriveRequest = new AmazonDriveRequest("POST", requestURL, _refreshToken);

            // Metadata part: the single parent id, the name, and kind FILE.
            List<Object> parents = new List<Object>() { theParentItemId };
            Dictionary<string, object> dict = new Dictionary<string, object>();
            dict["parents"] = parents;
            dict["name"] = theName;
            dict["kind"] = "FILE";
            string metaData = JsonConvert.SerializeObject(dict);
            metaData.Replace("\n", "");

            // A fresh UUID is used as the multipart boundary, so it is unlikely to appear inside
            // the file bytes.
            string boundary = Strings.StringWithRandomUUID();
            // Everything that goes before the file bytes: the metadata part in full, then the
            // headers of the content part, ending with the blank line that starts the payload.
            StringBuilder requestMetaStringBuffer = new StringBuilder();
            requestMetaStringBuffer.Append("--");
            requestMetaStringBuffer.Append(boundary);
            requestMetaStringBuffer.Append("\r\n");
            requestMetaStringBuffer.Append("Content-Disposition: form-data; name=\"metadata\"\r\n");
            requestMetaStringBuffer.Append("\r\n");
            requestMetaStringBuffer.Append(metaData);
            requestMetaStringBuffer.Append("\r\n");
            requestMetaStringBuffer.Append("--");
            requestMetaStringBuffer.Append(boundary);
            requestMetaStringBuffer.Append("\r\n");
            requestMetaStringBuffer.Append("Content-Disposition: form-data; name=\"content\"; filename=\"" + theName + "\"\r\n");
            requestMetaStringBuffer.Append("Content-Type: application/octet-stream\r\n");
            requestMetaStringBuffer.Append("\r\n");

            byte[] metaData1 = System.Text.Encoding.UTF8.GetBytes(requestMetaStringBuffer.ToString());

            // Trailer after the file bytes: a CRLF, then the closing boundary with its trailing
            // dashes.
            StringBuilder requestMetaStringBuffer2 = new StringBuilder();
            requestMetaStringBuffer2.Append("\r\n");
            requestMetaStringBuffer2.Append("--" + boundary + "--\r\n");

            byte[] metaData2 = System.Text.Encoding.UTF8.GetBytes(requestMetaStringBuffer2.ToString());

            MemoryStream requestBodyStream = theWorkBuffer;
            if (theWorkBuffer == null)
            {
                requestBodyStream = new MemoryStream(Streams.STANDARD_LOH_BUFFER_SIZE);
            }

            Streams.SetLengthAndPositionToZero(requestBodyStream);
            try
            {
                Streams.SetLengthAndPositionToZero(requestBodyStream);
                requestBodyStream.Write(metaData1, 0, metaData1.Length);
                // Appends exactly the requested range, so the body is the metadata part, then the
                // file bytes, then the trailer.
                if (!Streams.CopyFromStreamToStream(stream, fileDescription, offset, length, requestBodyStream, "AmazonDrive request body stream", ref error))
                {
                    log.Error("error copying " + length.ToString() + " bytes at offset " + offset.ToString() + " from stream to AmazonDrive request body: " + (error == null ? null : error.ToString()));
                    return null;
                }
                requestBodyStream.Write(metaData2, 0, metaData2.Length);

                theDriveRequest.SetRequestHeader("Content-Type", "multipart/form-data; boundary=" + boundary);
                FError e = null;
                using (MemoryStream jsonRetStream = new MemoryStream())
                {
                    // The failure goes into a local e rather than error, so that a name conflict
                    // can be recovered from without reporting it.
                    if (!theDriveRequest.Execute(requestBodyStream, 0, requestBodyStream.Length, jsonRetStream, theDTD, theOD, ref e))
                    {
                        // Two replies count as "already there": a 409 whose user info code is
                        // NAME_ALREADY_EXISTS, or a message about concurrent modification. Either
                        // one leads to an overwrite of the existing node instead of a failure.
                        if ((e.Code == 409 && e.UserInfo.GetString("code") != null && e.UserInfo.GetString("code").Equals("NAME_ALREADY_EXISTS")) || e.Description.Contains("The node has been concurrently modified"))
                        {
                            // The existing node's id comes from the error's user info; without it
                            // there is nothing to overwrite.
                            string nodeId = e.UserInfo.GetString("nodeId");
                            if (nodeId == null)
                            {
                                error = new FError(AmazonDriveConstants.ErrorDomain, -1, "missing nodeId; can't overwrite");
                                return null;
                            }
                            log.Debug("sleeping 10 seconds before attempting to overwrite node " + nodeId);
                            // Blocks the calling thread for 10 seconds before the PUT.
                            System.Threading.Thread.Sleep(10000);

                            // OverwriteNodeId rebuilds requestBodyStream itself, so the buffer can
                            // be reused here. md5 stays null on this path, so the returned Item
                            // carries no checksum.
                            itemId = OverwriteNodeId(nodeId, fileDescription, theName, stream, offset, length, requestBodyStream, theDTD, theOD, ref error);
                            if (itemId == null)
                            {
                                return null;
                            }
                        }
                        else
                        {
                            error = e;
                            return null;
                        }
                    }
                    else
                    {
                        JToken jsonObject = JToken.Parse(Encoding.UTF8.GetString(jsonRetStream.ToArray()));
                        // Rejects the upload if the first parent in the reply is not the folder
                        // that was asked for.
                        if (!jsonObject["parents"][0].Value<string>().Equals(theParentItemId))
                        {
                            error = new FError(AmazonDriveConstants.ErrorDomain, -1, "parent id of newly-created item doesn't match!");
                            return null;
                        }
                        itemId = jsonObject["id"].Value<string>();

                        md5 = jsonObject["contentProperties"]["md5"].Value<string>();
                        // Hashes the same offset/length range locally and compares it, as hex,
                        // with the md5 the server returned. On a mismatch the new node is sent to
                        // trash and error 500 is returned. If trashing fails too, that is only
                        // logged and error still holds the MD5 error.
                        if (!Strings.HexStringWithBytes(MD5Hash.ComputeHash(stream, offset, length)).Equals(md5))
                        {
                            error = new FError(AmazonDriveConstants.ErrorDomain, 500, "incorrect received MD5 for just-uploaded file " + theName);
                            log.Error("incorrect received MD5 for just-uploaded file " + theName);
                            Item mdItem = new Item();
                            mdItem.ItemId = itemId;
                            FError trashError = null;
                            if (!RemoveItemId(itemId, theOD, ref trashError))
                            {
                                log.Error("failed to remove just-uploaded file with incorrect MD5 " + theName + ": " + (trashError == null ? null : trashError.ToString()));
                            }
                            return null;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                error = new FError(AmazonDriveConstants.ErrorDomain, -1, e.Message);
                return null;
            }
            finally
            {
                // Disposes only a buffer this method created; a caller's buffer is left open.
                if (theWorkBuffer == null)
                {
                    requestBodyStream.Dispose();
                }
            }
            // MUST catch case where error != nil but itemId == nil because overwrite fails to resolve itemId:
            if (itemId == null)
            {
                log.Error("failed to find itemId for file we just created: " + theName);
                error = new FError(AmazonDriveConstants.ErrorDomain, -1, "Missing item ID for just-created file " + theName);
                return null;
            }

            // Describes the uploaded file from local values: the modification time is now, not a
            // time read from the server.
            Item closedItem = new Item();
            closedItem.ItemId = itemId;
            closedItem.Name = theName;
            closedItem.IsDirectory = false;
            closedItem.FileSize = (ulong)stream.Length;
            closedItem.FileLastModifiedUtc = DateTime.UtcNow;
            // Prefixed as "md5:<hex>" when the server's hash is known, which is only on the
            // fresh-upload path.
            if (md5 != null)
            {
                closedItem.Checksum = "md5:" + md5;
            }
            return closedItem;

        }


        // note: actually moves the file(s) to "Trash on Amazon."
        public bool RemoveItemId(string theItemId, OpDelegate theOD, ref FError error)
        {
            // Kept apart from error so that the tolerated outcomes below leave the caller's error
            // untouched.
            FError internalError = null;   // OSX: "nodeError"
            string itemIdEscaped = Uri.EscapeDataString(theItemId);
            // PUT on trash/<id> under the metadata URL moves the node to trash.
            Uri requestURL = new Uri(_endpoint.MetadataURL + "trash/" + itemIdEscaped);
            AmazonDriveRequest theDriveRequest = new AmazonDriveRequest("PUT", requestURL, _refreshToken);
            using (MemoryStream theRetStream = new MemoryStream())
            {
                // A -2 (not found) or 409 (already trashed) failure is treated as success and only
                // logged. Any other failure is handed to the caller.
                if (!theDriveRequest.Execute(null, 0, 0, theRetStream, null, theOD, ref internalError))
                {

                    // Already trashed. Note: AmazonDrive now returns a 200 for PUT trash/<alreadyTrashedId>.
                    if (internalError.IsErrorWithDomainAndCode(AmazonDriveConstants.ErrorDomain, -2))
                    {
                        log.Debug("can't trash " + theItemId + " because it wasn't found");
                    }
                    else if (internalError.IsErrorWithDomainAndCode(AmazonDriveConstants.ErrorDomain, 409))
                    {
                        log.Debug("file was already trashed");
                    }
                    else
                    {
                        error = internalError;
                        return false;
                    }
                }
                else
                {
                    log.Debug("trashed " + theItemId);
                }
            }
            return true;
        }

        // return itemId
        public string CreateDirectory(string theName, string theParentItemId, OpDelegate theOD, ref FError error)
        {
            // Builds the JSON body for a FOLDER node under the given parent.
            List<Object> parents = new List<Object>() { theParentItemId };
            Dictionary<string, object> dict = new Dictionary<string, object>();
            dict["parents"] = parents;
            dict["name"] = theName;
            dict["kind"] = "FOLDER";
            log.Debug("AmazonDrive: creating directory " + theName + " in " + theParentItemId);

            using (MemoryStream body = new MemoryStream(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(dict))))
            {
                Uri requestURL = new Uri(_endpoint.MetadataURL + "nodes");
                AmazonDriveRequest theDriveRequest = new AmazonDriveRequest("POST", requestURL, _refreshToken);

                theDriveRequest.SetRequestHeader("Content-Type", "application/json");

                FError e = null;
                string folderId = null;
                using (MemoryStream jsonRetStream = new MemoryStream())
                {
                    if (!theDriveRequest.Execute(body, 0, body.Length, jsonRetStream, null, theOD, ref e))
                    {
                        // A 409 whose user info code is missing or NAME_ALREADY_EXISTS means the
                        // folder exists, so its nodeId from the error is returned as though it had
                        // been created. That id can be null if the error carries none.
                        if (e.IsErrorWithDomainAndCode(AmazonDriveConstants.ErrorDomain, 409) && (e.UserInfo.GetString("code") == null || e.UserInfo.GetString("code").Equals("NAME_ALREADY_EXISTS")))
                        {
                            folderId = e.UserInfo.GetString("nodeId");
                            log.Debug("CreateDirectory(" + theName + "): folderId already exists: " + folderId);
                        }
                        else
                        {
                            error = e;
                            return null;
                        }
                    }
                    else
                    {
                        // On success the new folder's id is read from the reply.
                        folderId = JToken.Parse(Encoding.UTF8.GetString(jsonRetStream.ToArray()))["id"].Value<string>();
                        log.Debug("CreateDirectory(" + theName + "): folderId = " + folderId);
                    }
                }

                return folderId;
            }
        }

        /// <summary>
        /// Returns the account's available bytes, with negative values clamped to 0, or null with
        /// error set. The request passes no OpDelegate.
        /// </summary>
        public long? FreeBytes(ref FError error)
        {
            Uri requestURL = new Uri(_endpoint.MetadataURL + "account/quota");
            AmazonDriveRequest theDriveRequest = new AmazonDriveRequest("GET", requestURL, _refreshToken);
            using (MemoryStream theRetStream = new MemoryStream())
            {
                if (!theDriveRequest.Execute(null, 0, 0, theRetStream, null, null, ref error))
                {
                    return null;
                }
                // A reply that is not valid JSON throws here, outside the try block, so it is not
                // turned into an FError.
                JToken jsonObject = JToken.Parse(Encoding.UTF8.GetString(theRetStream.ToArray()));
                long freeBytes = 0;
                try
                {
                    // A missing or non-numeric "available" field throws and is reported as error
                    // -1.
                    long aFreeBytes = jsonObject["available"].Value<long>();
                    log.Debug("available at Amazon Drive: " + aFreeBytes);
                    if (aFreeBytes < 0)
                    {
                        aFreeBytes = 0;
                    }
                    freeBytes = aFreeBytes;
                }
                catch (Exception e)
                {
                    log.Debug("exception in GetFreeBytes parsing " + (jsonObject == null ? null : jsonObject.ToString()) + ": " + e.Message + "; " + e.StackTrace);
                    // Amazon sometimes returns no pertinent information here, seemingly mid-backup.
                    error = new FError(AmazonDriveConstants.ErrorDomain, -1, e.Message);
                    return null;
                }
                return freeBytes;
            }
        }


        #region internal
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Replaces the content of an existing node with a PUT to nodes/&lt;id&gt;/content and
        /// returns the item id from the reply. Unlike CreateFile, the multipart body has only the
        /// content part, with no metadata part. If the reply has no id, error is set and null is
        /// returned, and CreateFile's check after its try block then reports the missing id.
        /// </summary>
        private string OverwriteNodeId(string theNodeId, string fileDescription, string theName, MemoryStream stream, long offset, long length, MemoryStream requestBodyStream, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error)
        {
            log.Debug("overwriting node ID " + theNodeId + " " + theName);

            Uri requestURL = new Uri(_endpoint.ContentURL + "nodes/" + theNodeId + "/content");
            AmazonDriveRequest theDriveRequest = new AmazonDriveRequest("PUT", requestURL, _refreshToken);

            string boundary = Strings.StringWithRandomUUID();
            StringBuilder requestMetaStringBuffer = new StringBuilder();
            requestMetaStringBuffer.Append("--");
            requestMetaStringBuffer.Append(boundary);
            requestMetaStringBuffer.Append("\r\n");
            requestMetaStringBuffer.Append("Content-Disposition: form-data; name=\"content\"; filename=\"" + theName + "\"\r\n");
            requestMetaStringBuffer.Append("Content-Type: application/octet-stream\r\n");
            requestMetaStringBuffer.Append("\r\n");

            byte[] metaData1 = System.Text.Encoding.UTF8.GetBytes(requestMetaStringBuffer.ToString());

            StringBuilder requestMetaStringBuffer2 = new StringBuilder();
            requestMetaStringBuffer2.Append("\r\n");
            requestMetaStringBuffer2.Append("--" + boundary + "--\r\n");

            byte[] metaData2 = System.Text.Encoding.UTF8.GetBytes(requestMetaStringBuffer2.ToString());

            /*
             * Hoo boy, the multipart/form-data thing required by AmazonDrive putting bytes in the way of
             * theDriveRequest's ability to send p_offset, p_length bytes from p_stream.
             *
             * Copying the bytes is (marginally) faster and way easier to make sure it works,
             * so I'll do that.
             */
            Streams.SetLengthAndPositionToZero(requestBodyStream);

            // Rebuilt in the caller's buffer: the part header, then the file range, then the
            // closing boundary.
            requestBodyStream.Write(metaData1, 0, metaData1.Length);

            if (!Streams.CopyFromStreamToStream(stream, fileDescription, offset, length, requestBodyStream, "AmazonDrive request body stream", ref error))
            {
                log.Error("error copying " + length.ToString() + " bytes at offset " + offset.ToString() + " from stream to AmazonDrive overwrite-request body: " + error.Description);
                return null;
            }

            requestBodyStream.Write(metaData2, 0, metaData2.Length);

            theDriveRequest.SetRequestHeader("Content-Type", "multipart/form-data; boundary=" + boundary);

            using (MemoryStream jsonRetStream = new MemoryStream())
            {
                // Progress is not reported for the overwrite, because null is passed as the
                // DataTransferDelegate.
                if (!theDriveRequest.Execute(requestBodyStream, 0, requestBodyStream.Length, jsonRetStream, null, theOD, ref error))
                {
                    return null;
                }

                JToken jsonObject = JToken.Parse(Encoding.UTF8.GetString(jsonRetStream.ToArray()));
                string itemId = jsonObject["id"].Value<string>();
                if (itemId == null)
                {
                    error = new FError(AmazonDriveConstants.ErrorDomain, -1, "missing item ID in overwrite-file output");
                }
                log.Debug("overwrote node ID " + theNodeId + " " + theName + "; new item ID is " + itemId);

                return itemId;
            }
        }
        #endregion

        #region instance variables
        /// <summary>
        /// Sent with every request; AmazonDriveRequest uses it to authorize.
        /// </summary>
        private string _refreshToken;
        /// <summary>
        /// Supplies the content and metadata base URLs that each request URL is built on.
        /// </summary>
        private AmazonDriveEndpoint _endpoint;
        #endregion
    }
}
