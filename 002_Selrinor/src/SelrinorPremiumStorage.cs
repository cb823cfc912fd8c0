/*
 * Client for a regional premium storage service that fronts cloud buckets. Each public call splits
 * a "/bucket/relative/path" into bucket and object path. It then sends one APSRequest that names
 * the operation in the X-Selrinor-Command header and reads a JSON reply where one is expected.
 * Listing goes to SelrinorPremiumLister; ItemAtPath builds an Item from object metadata;
 * ContentsOfRangeOfFileAtPath writes a whole file or a byte range into a caller buffer. CreateFile
 * uploads through DoCreateFile2 and checks the returned MD5 against one computed locally.
 * Credentials and the serial travel in the JSON body for most commands and in headers for uploads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
    public class SelrinorPremiumStorage
    {
        static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

        string _password;
        string _computerSerial;
        string _regionName;
        /// <summary>
        /// Fixed in the constructor from the region name. All requests from this instance go to
        /// this one endpoint.
        /// </summary>
        Uri _uri;

        public SelrinorPremiumStorage(string thePassword, string theComputerSerial, string theRegionName)
        {
            _password = thePassword;
            _computerSerial = theComputerSerial;
            _regionName = theRegionName;
            _uri = UriForRegionName(theRegionName);
        }

        // returns items keyed by name
        public Dictionary<string, Item> ItemsByName(string theDirectoryPath, OpDelegate theOD, ref FError error)
        {
            string bucketName = null;
            string relativePath = null;
            // Path errors are reported before any network call is made.
            if (!SplitFullPath(theDirectoryPath, out bucketName, out relativePath, ref error))
            {
                return null;
            }

            // A new lister per call, so paging state never carries over between listings.
            SelrinorPremiumLister lister = new SelrinorPremiumLister(_password, _computerSerial, _uri, bucketName, relativePath);
            return lister.ItemsByName(theOD, ref error);
        }

        /// <summary>
        /// Fetches metadata for one object. The Item is always marked as a file.
        /// </summary>
        public Item ItemAtPath(string thePath, OpDelegate theOD, ref FError error)
        {
            string bucketName = null;
            string relativePath = null;
            if (!SplitFullPath(thePath, out bucketName, out relativePath, ref error))
            {
                return null;
            }

            log.Debug("itemAtPath: bucket=" + bucketName + " path=" + relativePath);
            APSRequest httpReq = new APSRequest(_uri);
            httpReq.SetRequestHeader("Content-Type", "application/json");
            httpReq.SetRequestHeader("X-Selrinor-Command", "itemAtPath");

            var jsonObj = new Dictionary<string, object>
            {
                ["gcsCreds"] = _password,
                ["computerSerial"] = _computerSerial,
                ["bucketName"] = bucketName,
                ["relativePath"] = relativePath,
            };

            byte[] requestBodyBytes = JSONSerialization.DataWithObject(jsonObj, ref error);
            if (requestBodyBytes == null)
            {
                return null;
            }

            using (MemoryStream body = new MemoryStream(requestBodyBytes))
            using (MemoryStream response = new MemoryStream())
            {
                if (!httpReq.Execute(body, 0, body.Length, response, null, theOD, ref error))
                {
                    return null;
                }
                JObject obj = JSONSerialization.JObjectWithData(response.ToArray(), ref error);
                if (obj == null)
                {
                    return null;
                }

                Item item = new Item();
                // The name is read outside any try. A reply without "name" throws out of this
                // method instead of setting error.
                item.Name = Strings.GetLastPathComponent(obj["name"].Value<string>());
                item.IsDirectory = false;
                // Same fallback as in the lister: missing or unparsable "updated" leaves the
                // minimum date.
                DateTime fileLastModifiedUtc = DateTime.MinValue.ToUniversalTime();
                try
                {
                    fileLastModifiedUtc = obj["updated"].Value<DateTime>();
                }
                catch (Exception updateParseEx)
                {
                    log.Debug("exception in SelrinorPremiumLister.GetNextPage: " + updateParseEx.Message + "; " + updateParseEx.StackTrace);
                    try
                    {
                        log.Error("failed to parse Google updated time '" + obj["updated"].Value<string>() + "': " + updateParseEx);
                    }
                    catch (Exception ex)
                    {
                        log.Error("failed to read 'updated' value: " + ex);
                    }
                }
                item.FileLastModifiedUtc = fileLastModifiedUtc;

                try
                {
                    // A size that fails to parse leaves FileSize at its default.
                    item.FileSize = obj.Value<UInt64>("size");
                }
                catch (Exception psEx)
                {
                    log.Error("failed to parse Google item's size: " + psEx.Message);
                }

                try
                {
                    // Base64 digest is converted to hex with an "md5:" prefix; on failure Checksum
                    // stays unset.
                    string md5Hash = Strings.HexStringWithBytes(Convert.FromBase64String(obj.Value<string>("md5Hash")));
                    item.Checksum = "md5:" + md5Hash;
                }
                catch (Exception md5HashEx)
                {
                    log.Error("failed to parse Google item's md5Hash: " + md5HashEx.Message);
                }
                return item;
            }
        }

        /// <summary>
        /// A negative offset or length asks for the whole file. For example, offset 100 and length
        /// 50 send contentsOfRangeOfFile with both values, while offset -1 sends contentsOfFile.
        /// Offset 0 with length -1 logs as a range but still fetches the whole file. The reply
        /// bytes go straight into theOutBuffer.
        /// </summary>
        public bool ContentsOfRangeOfFileAtPath(long offset, long length, string theFullPath, MemoryStream theOutBuffer, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error)
        {
            string bucketName = null;
            string relativePath = null;
            if (!SplitFullPath(theFullPath, out bucketName, out relativePath, ref error))
            {
                return false;
            }

            if (offset >= 0)
            {
                log.Debug("contentsOfRange: bucket=" + bucketName + " path=" + relativePath + " offset=" + offset + " length=" + length);
            }
            else
            {
                log.Debug("contentsOfRange: bucket=" + bucketName + " path=" + relativePath + " (entire file)");
            }

            APSRequest httpReq = new APSRequest(_uri);
            httpReq.SetRequestHeader("Content-Type", "application/json");
            string selrinorCommand = "contentsOfFile";
            // Both bounds must be non-negative for a range request. The same test decides whether
            // offset and length go into the JSON.
            if (offset >= 0 && length >= 0)
            {
                selrinorCommand = "contentsOfRangeOfFile";
            }
            httpReq.SetRequestHeader("X-Selrinor-Command", selrinorCommand);

            var jsonObj = new Dictionary<string, object>
            {
                ["gcsCreds"] = _password,
                ["computerSerial"] = _computerSerial,
                ["bucketName"] = bucketName,
                ["relativePath"] = relativePath,
            };
            if (offset >= 0 && length >= 0)
            {
                jsonObj["offset"] = offset;
                jsonObj["length"] = length;
            }

            byte[] requestBodyBytes = JSONSerialization.DataWithObject(jsonObj, ref error);
            if (requestBodyBytes == null)
            {
                return false;
            }

            using (MemoryStream body = new MemoryStream(requestBodyBytes))
            {
                // theDTD is passed here, unlike the metadata calls, since this request carries
                // file data.
                if (!httpReq.Execute(body, 0, body.Length, theOutBuffer, theDTD, theOD, ref error))
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Uploads always take the multipart path in DoCreateFile2.
        /// </summary>
        public Item CreateFile(MemoryStream stream, long offset, long length, string theFullPath, MemoryStream theWorkBuffer, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error)
        {
            return DoCreateFile2(stream, offset, length, theFullPath, theWorkBuffer, theDTD, theOD, ref error);
        }
        /// <summary>
        /// Sends the raw byte range as the request body with bucket, path, credentials and base64
        /// MD5 in custom headers. It then checks the MD5 in the reply against the local one.
        /// </summary>
        public Item DoCreateFile(MemoryStream stream, long offset, long length, string theFullPath, MemoryStream theWorkBuffer, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error)
        {
            string bucketName = null;
            string relativePath = null;
            if (!SplitFullPath(theFullPath, out bucketName, out relativePath, ref error))
            {
                return null;
            }

            log.Debug("createFile: bucket=" + bucketName + " path=" + relativePath);

            // The digest covers exactly the bytes Execute sends: length bytes starting at offset.
            byte[] computedMD5Hash = MD5Hash.ComputeHash(stream, offset, length);
            log.Debug("computedMD5Hash=" + Strings.HexStringWithBytes(computedMD5Hash));
            string computedMD5HashBase64 = Bytes.EncodeBase64(computedMD5Hash);
            log.Debug("computedMD5HashBase64=" + computedMD5HashBase64);

            APSRequest httpReq = new APSRequest(_uri);
            httpReq.SetRequestHeader("Content-Type", "binary/octet-stream");
            httpReq.SetRequestHeader("X-Selrinor-Command", "createFile");
            httpReq.SetRequestHeader("X-Selrinor-GCSCreds", _password);
            httpReq.SetRequestHeader("X-Selrinor-ComputerSerial", _computerSerial);
            httpReq.SetRequestHeader("x-selrinor-bucket-name", bucketName);
            httpReq.SetRequestHeader("x-selrinor-relative-path", relativePath);
            httpReq.SetRequestHeader("x-selrinor-md5-base64", computedMD5HashBase64);

            using (MemoryStream response = new MemoryStream())
            {
                if (!httpReq.Execute(stream, offset, length, response, theDTD, theOD, ref error))
                {
                    return null;
                }
                JObject obj = JSONSerialization.JObjectWithData(response.ToArray(), ref error);
                if (obj == null)
                {
                    return null;
                }
                Item item = new Item();
                try
                {
                    item.Name = Strings.GetLastPathComponent(JObjects.StringValue(obj, "name"));
                    item.IsDirectory = false;
                    // Size and modification time come from the local call, not from the reply.
                    item.FileSize = (ulong)length;
                    item.FileLastModifiedUtc = DateTime.UtcNow;
                    string remoteMD5Hash64 = JObjects.StringValue(obj, "md5Hash");
                    // If the reply has no md5Hash, nothing is verified and Checksum stays unset.
                    if (remoteMD5Hash64 != null)
                    {
                        string remoteMD5Hash = Strings.HexStringWithBytes(Convert.FromBase64String(remoteMD5Hash64));
                        item.Checksum = "md5:" + remoteMD5Hash;
                        log.Debug("received md5HashBase64=" + remoteMD5Hash64);
                        log.Debug("received MD5=" + remoteMD5Hash);
                        // The two digests are compared as base64 strings, so both sides must
                        // encode the same way.
                        if (!remoteMD5Hash64.Equals(computedMD5HashBase64))
                        {
                            error = new FError(GoogleCloudStorage.GetErrorDomain(), -1, "md5 of uploaded file does not match");
                            return null;
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.Debug(ex.ToString());
                    error = new FError(SelrinorPremiumStorageConstants.ErrorDomain, -1, ex.Message);
                    return null;
                }
                return item;
            }
        }

        /// <summary>
        /// Builds a multipart/related body in memory: a JSON part naming the object, then a binary
        /// part with the file bytes, then the closing boundary. The body is sent in one request and
        /// the returned MD5 is checked against the local digest.
        /// </summary>
        public Item DoCreateFile2(MemoryStream stream, long offset, long length, string theFullPath, MemoryStream theWorkBuffer, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error)
        {
            string bucketName = null;
            string relativePath = null;
            if (!SplitFullPath(theFullPath, out bucketName, out relativePath, ref error))
            {
                return null;
            }

            log.Debug("createFile2: bucket=" + bucketName + " path=" + relativePath);

            byte[] computedMD5Hash = MD5Hash.ComputeHash(stream, offset, length);
            log.Debug("computedMD5Hash=" + Strings.HexStringWithBytes(computedMD5Hash));
            string computedMD5HashBase64 = Bytes.EncodeBase64(computedMD5Hash);
            log.Debug("computedMD5HashBase64=" + computedMD5HashBase64);

            // A random UUID boundary makes it very unlikely that the file data contains the
            // delimiter.
            string boundary = Strings.StringWithRandomUUID();
            // The metadata part holds only the object name, for example {"name":"a/b.txt"}.
            string requestBodyJSON = JsonConvert.SerializeObject(new Dictionary<string, string>() { { "name", relativePath } });

            APSRequest httpReq = new APSRequest(_uri);
            httpReq.SetRequestHeader("Content-Type", "binary/octet-stream");
            httpReq.SetRequestHeader("X-Selrinor-Command", "createFile2");
            httpReq.SetRequestHeader("X-Selrinor-GCSCreds", _password);
            httpReq.SetRequestHeader("X-Selrinor-ComputerSerial", _computerSerial);
            httpReq.SetRequestHeader("x-selrinor-bucket-name", bucketName);
            httpReq.SetRequestHeader("x-selrinor-relative-path", relativePath);
            // The multipart content type, with its boundary, travels in this custom header while
            // the request's own Content-Type stays binary/octet-stream.
            httpReq.SetRequestHeader("x-selrinor-content-type", "multipart/related; boundary=\"" + boundary + "\"");
            httpReq.SetRequestHeader("x-selrinor-md5-base64", computedMD5HashBase64);

            // A caller-supplied buffer is reused and stays owned by the caller. Otherwise one is
            // allocated here and disposed in finally.
            MemoryStream requestBody = theWorkBuffer;
            if (theWorkBuffer == null)
            {
                requestBody = new MemoryStream(Streams.STANDARD_LOH_BUFFER_SIZE);
            }
            // Clears any earlier contents so that only this upload's body is sent.
            Streams.SetLengthAndPositionToZero(requestBody);
            try
            {
                StringBuilder b = new StringBuilder();
                // Lines end in "\n" rather than "\r\n" throughout this body.
                b.Append("--" + boundary + "\n");
                b.Append("Content-Type: application/json; charset=UTF-8\n");
                b.Append("\n");
                b.Append(requestBodyJSON);
                b.Append("\n");
                byte[] h1Bytes = System.Text.Encoding.UTF8.GetBytes(b.ToString());
                requestBody.Write(h1Bytes, 0, h1Bytes.Length);

                b = new StringBuilder();
                b.Append("--" + boundary + "\n");
                b.Append("Content-Type: binary/octet-stream\n");
                b.Append("\n"); // and no Content-Transfer-Encoding header
                byte[] h2Bytes = System.Text.Encoding.UTF8.GetBytes(b.ToString());
                requestBody.Write(h2Bytes, 0, h2Bytes.Length);

                // Copies length bytes from offset into the body after the part headers.
                if (!Streams.CopyFromStreamToStream(stream, theFullPath, offset, length, requestBody, "GCS request body stream", ref error))
                {
                    log.Error("GoogleCloudStorage.CreateOrOverwriteFileAtPath error copying " + length + " bytes at offset " + offset + " from stream: " + error);
                    return null;
                }

                b = new StringBuilder();
                b.Append("\n");
                // The closing delimiter is the boundary followed by "--", after a newline that
                // ends the data part.
                b.Append("--" + boundary + "--\n");
                byte[] footerBytes = System.Text.Encoding.UTF8.GetBytes(b.ToString());
                requestBody.Write(footerBytes, 0, footerBytes.Length);

                using (MemoryStream response = new MemoryStream())
                {
                    // The body is sent from position 0 in full. Its length is both part headers
                    // plus length data bytes plus the footer.
                    if (!httpReq.Execute(requestBody, 0, requestBody.Length, response, theDTD, theOD, ref error))
                    {
                        return null;
                    }
                    JObject obj = JSONSerialization.JObjectWithData(response.ToArray(), ref error);
                    if (obj == null)
                    {
                        return null;
                    }
                    Item item = new Item();
                    try
                    {
                        item.Name = Strings.GetLastPathComponent(JObjects.StringValue(obj, "name"));
                        item.IsDirectory = false;
                        // The size recorded is the data length only, not the multipart body
                        // length.
                        item.FileSize = (ulong)length;
                        item.FileLastModifiedUtc = DateTime.UtcNow;
                        string remoteMD5Hash64 = JObjects.StringValue(obj, "md5Hash");
                        if (remoteMD5Hash64 != null)
                        {
                            string remoteMD5Hash = Strings.HexStringWithBytes(Convert.FromBase64String(remoteMD5Hash64));
                            item.Checksum = "md5:" + remoteMD5Hash;
                            log.Debug("received md5HashBase64=" + remoteMD5Hash64);
                            log.Debug("received MD5=" + remoteMD5Hash);
                            // A mismatch fails the upload even though the server accepted the
                            // bytes.
                            if (!remoteMD5Hash64.Equals(computedMD5HashBase64))
                            {
                                error = new FError(GoogleCloudStorage.GetErrorDomain(), -1, "md5 of uploaded file does not match");
                                return null;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Debug(ex.ToString());
                        // Reply parsing errors map to the premium storage domain; failures while
                        // building or sending fall to the outer catch.
                        error = new FError(SelrinorPremiumStorageConstants.ErrorDomain, -1, ex.Message);
                        return null;
                    }
                    return item;
                }
            }
            catch (Exception exc)
            {
                // Exceptions from building the body or sending it are reported as code -1 in the
                // GoogleCloudStorageConstants domain.
                error = new FError(GoogleCloudStorageConstants.ErrorDomain, -1, exc.Message);
                return null;
            }
            finally
            {
                // Only a buffer this method created is disposed; a caller's buffer is left open
                // for reuse.
                if (theWorkBuffer == null)
                {
                    requestBody.Dispose();
                }
            }
        }

        /// <summary>
        /// Deletes one object. Success means Execute returned true; the reply body is read into a
        /// buffer but not examined.
        /// </summary>
        public bool RemoveFileAtPath(string theFullPath, OpDelegate theOD, ref FError error)
        {
            string bucketName = null;
            string relativePath = null;
            if (!SplitFullPath(theFullPath, out bucketName, out relativePath, ref error))
            {
                return false;
            }

            log.Debug("removeFile: bucket=" + bucketName + " path=" + relativePath);
            APSRequest httpReq = new APSRequest(_uri);
            httpReq.SetRequestHeader("Content-Type", "application/json");
            httpReq.SetRequestHeader("X-Selrinor-Command", "removeFile");

            var jsonObj = new Dictionary<string, object>
            {
                ["gcsCreds"] = _password,
                ["computerSerial"] = _computerSerial,
                ["bucketName"] = bucketName,
                ["relativePath"] = relativePath,
            };

            byte[] requestBodyBytes = JSONSerialization.DataWithObject(jsonObj, ref error);
            if (requestBodyBytes == null)
            {
                return false;
            }
            using (MemoryStream body = new MemoryStream(requestBodyBytes))
            using (MemoryStream response = new MemoryStream())
            {
                if (!httpReq.Execute(body, 0, body.Length, response, null, theOD, ref error))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Splits a path at its second slash. "/bkt/a/b.txt" gives bucket "bkt" and relative path
        /// "a/b.txt". "/bkt/" gives relative path "". "/bkt" and paths without a leading slash fail
        /// with code -1. A null path throws.
        /// </summary>
        bool SplitFullPath(string theFullPath, out string outBucketName, out string outRelativePath, ref FError error)
        {
            outBucketName = null;
            outRelativePath = null;
            if (!theFullPath.StartsWith("/"))
            {
                error = new FError(SelrinorPremiumStorageConstants.ErrorDomain, -1, "invalid path: " + theFullPath);
                return false;
            }
            string slashlessPath = theFullPath.Substring(1);
            int slashIdx = slashlessPath.IndexOf('/');
            if (slashIdx < 0)
            {
                error = new FError(SelrinorPremiumStorageConstants.ErrorDomain, -1, "invalid path: " + theFullPath);
                return false;
            }
            outBucketName = slashlessPath.Substring(0, slashIdx);
            if (slashlessPath.Length < slashIdx + 1)
            {
                error = new FError(SelrinorPremiumStorageConstants.ErrorDomain, -1, "invalid path: " + theFullPath);
                return false;
            }
            outRelativePath = slashlessPath.Substring(slashIdx + 1);

            return true;
        }

        Uri UriForRegionName(string theRegionName)
        {
            Uri ret = new Uri("https://" + theRegionName + "-cloud.premiumstore.example");

            log.Debug("Selrinor Premium URL: " + ret);
            return ret;
        }
    }
}
