/*
 * Maps a path-based storage interface onto the Google Cloud Storage JSON API. Most object
 * operations first split the path into bucket and object name with SplitObjectPath. They then
 * build a GCSRequest against the encoded object path, and most run it through ExecuteForJSON,
 * which buffers the reply and parses it as JSON. Object resources become Items through
 * ItemWithObjectJSON, with the generation kept as ItemId so that reads, deletes and rewrites can
 * target one version. Upload, rewrite and lock share the Retention dictionary. Every request and
 * lister uses the one access-token generator chosen by the constructor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Selrinor {
    /// <summary>
    /// Google Cloud Storage through its JSON API (GCSRequest), with OAuth tokens from a refresh
    /// token or a service-account key. Paths are "/&lt;project&gt;/&lt;bucket&gt;/&lt;object
    /// path&gt;"; a path of the project alone lists its buckets. Object versions are GCS
    /// generations; object lock is GCS object retention in Locked mode.
    /// </summary>
    public class GoogleCloudStorage {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Passed to every GCSRequest and lister; it supplies the OAuth tokens those requests send.
        /// </summary>
        private GoogleAccessTokenGenerator _accessTokenGenerator;

        /// <summary>
        /// Uses a user's refresh token together with the app client id and secret.
        /// </summary>
        public GoogleCloudStorage(string theRefreshToken) {
            _accessTokenGenerator = new GoogleRefreshTokenAccessTokenGenerator(theRefreshToken,
                Strings.ArqDecodedString(GoogleConstants.GoogleCloudStorageClientId),
                Strings.ArqDecodedString(EncodedSecrets.GoogleCloudStorageClientSecret));
        }

        /// <summary>
        /// Uses a service-account key in JSON form instead of a refresh token.
        /// </summary>
        public GoogleCloudStorage(JToken theServiceAccountCredentials) {
            _accessTokenGenerator = new GoogleServiceAccountAccessTokenGenerator(theServiceAccountCredentials);
        }

        public static string GetErrorDomain() {
            return GoogleCloudStorageConstants.ErrorDomain;
        }

        /// <summary>
        /// Splits "/project/bucket/a/b" into "project", "bucket" and "/a/b"; the prefix is "/"
        /// when the path ends at the bucket.
        /// </summary>
        public static bool SplitPath(string thePath, ref string outProjectNumber, ref string outBucketName, ref string outPathPrefix, ref FError error) {
            // The limit of 3 keeps any further slashes inside the third part. Examples:
            // "/123/bkt/a/b" gives "123", "bkt", "/a/b"; "/123/bkt" and "/123/bkt/" both give
            // prefix "/". "/123" or a path without a leading slash is an error.
            string[] parts = thePath.StartsWith("/") ? thePath.Substring(1).Split(new char[] { '/' }, 3) : new string[0];
            if (parts.Length < 2 || parts[0].Length == 0 || parts[1].Length == 0) {
                error = new FError(GetErrorDomain(), -1, "invalid Google Cloud Storage path (expected /project/bucket/path): " + thePath);
                return false;
            }
            outProjectNumber = parts[0];
            outBucketName = parts[1];
            outPathPrefix = "/" + (parts.Length == 3 ? parts[2] : "");
            return true;
        }

        public Dictionary<string, Item> GetItemsByName(string thePath, bool theBucketIsVersioned, OpDelegate theOD, ref FError error) {
            return GetItemsByName(thePath, theBucketIsVersioned, false, theOD, ref error);
        }

        /// <summary>
        /// Deleted (noncurrent) objects can only be listed in a versioned bucket.
        /// </summary>
        public Dictionary<string, Item> GetItemsByName(string thePath, bool theBucketIsVersioned, bool theIncludeDeletedItems, OpDelegate theOD, ref FError error) {
            // A path with a single component is taken to be a project, so its buckets are listed
            // instead of objects.
            List<string> components = Strings.GetPathComponents(thePath);
            if (components.Count == 1) {
                return BucketsByName(components[0], theOD, ref error);
            }
            // The listers list the children of a prefix ending with "/".
            if (!thePath.EndsWith("/")) {
                thePath += "/";
            }
            // Only the version lister receives theIncludeDeletedItems; the plain lister never
            // returns deleted items.
            if (theBucketIsVersioned) {
                return new GCSVersionLister(_accessTokenGenerator, thePath).GetItemsByName(theIncludeDeletedItems, theOD, ref error);
            }
            return new GCSLister(_accessTokenGenerator, thePath).GetItemsByName(theOD, ref error);
        }

        public Item ItemAtPath(string thePath, OpDelegate theOD, ref FError error) {
            string bucketName = null;
            string objectName = null;
            if (!SplitObjectPath(thePath, ref bucketName, ref objectName, ref error)) {
                return null;
            }
            // A GET without alt=media returns the object's metadata JSON, not its bytes.
            GCSRequest req = new GCSRequest("GET", ObjectRequestPath(bucketName, objectName), null, _accessTokenGenerator);
            JObject json = ExecuteForJSON(req, null, theOD, ref error);
            if (json == null) {
                return null;
            }
            return ItemWithObjectJSON(json);
        }

        public bool GetContentsOfRangeOfFileAtPath(long offset, long length, string thePath, MemoryStream theOutBuffer, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
            return GetContentsOfRangeOfFileAtPathWithGeneration(offset, length, thePath, null, theOutBuffer, theDTD, theOD, ref error);
        }

        /// <summary>
        /// A negative offset or a length of zero or less reads the whole object. A null
        /// generation reads the current one.
        /// </summary>
        public bool GetContentsOfRangeOfFileAtPathWithGeneration(long offset, long length, string thePath, string theGeneration, MemoryStream theOutBuffer, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
            string bucketName = null;
            string objectName = null;
            if (!SplitObjectPath(thePath, ref bucketName, ref objectName, ref error)) {
                return false;
            }
            // alt=media makes the GET return the object's bytes instead of its metadata.
            string query = "alt=media";
            if (theGeneration != null) {
                query += "&generation=" + Uri.EscapeDataString(theGeneration);
            }
            GCSRequest req = new GCSRequest("GET", ObjectRequestPath(bucketName, objectName), query, _accessTokenGenerator);
            // The range end is inclusive: offset 100 and length 50 request bytes 100 to 149.
            if (offset >= 0 && length > 0) {
                req.AddRange(offset, offset + length - 1);
            }
            // The object's bytes go straight to theOutBuffer; nothing is parsed.
            return req.Execute(null, 0, 0, theOutBuffer, theDTD, theOD, ref error);
        }

        /// <summary>
        /// Uploads length bytes from offset in one multipart request whose metadata carries the
        /// bytes' MD5, which GCS checks, and the retention date when theLockUntilUtc is set.
        /// theWorkBuffer, when given, holds the request body.
        /// </summary>
        public Item CreateOrOverwriteFileAtPath(MemoryStream theStream, long offset, long length, string thePath, DateTime? theLockUntilUtc, MemoryStream theWorkBuffer, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
            string bucketName = null;
            string objectName = null;
            if (!SplitObjectPath(thePath, ref bucketName, ref objectName, ref error)) {
                return null;
            }
            Dictionary<string, object> metadata = new Dictionary<string, object>();
            metadata["name"] = objectName;
            // Base64 of the raw digest of the same slice that is copied into the body below.
            metadata["md5Hash"] = Convert.ToBase64String(MD5Hash.ComputeHash(theStream, offset, length));
            if (theLockUntilUtc != null) {
                metadata["retention"] = Retention(theLockUntilUtc.Value);
            }
            byte[] metadataBytes = JSONSerialization.DataWithObject(metadata, ref error);
            if (metadataBytes == null) {
                return null;
            }
            // Random 32 hex digits ("N" format) after a fixed prefix, so the boundary is unlikely
            // to occur inside the data.
            string boundary = "selrinor_" + Guid.NewGuid().ToString("N");
            // A caller's work buffer is cleared and reused; a buffer made here is disposed in the
            // finally block.
            MemoryStream body = theWorkBuffer ?? new MemoryStream();
            try {
                body.SetLength(0);
                // Body layout: a JSON metadata part, an octet-stream part with the data, then the
                // closing boundary ending in "--".
                WriteString(body, "--" + boundary + "\r\nContent-Type: application/json; charset=UTF-8\r\n\r\n");
                body.Write(metadataBytes, 0, metadataBytes.Length);
                WriteString(body, "\r\n--" + boundary + "\r\nContent-Type: application/octet-stream\r\n\r\n");
                if (!Streams.CopyFromStreamToStream(theStream, "upload data", offset, length, body, "multipart body", ref error)) {
                    return null;
                }
                WriteString(body, "\r\n--" + boundary + "--\r\n");

                // The upload endpoint with uploadType=multipart takes metadata and data in one
                // request; the object name comes from the metadata, not from the URL.
                GCSRequest req = new GCSRequest("POST", "/upload/storage/v1/b/" + Uri.EscapeDataString(bucketName) + "/o", "uploadType=multipart", _accessTokenGenerator);
                req.SetRequestHeader("Content-Type", "multipart/related; boundary=" + boundary);
                // The whole multipart body is sent from position 0, and the reply is the new
                // object's resource.
                JObject json = ExecuteForJSON(req, body, theOD, ref error, theDTD);
                if (json == null) {
                    return null;
                }
                return ItemWithObjectJSON(json);
            } finally {
                if (theWorkBuffer == null) {
                    body.Dispose();
                }
            }
        }

        /// <summary>
        /// Deletes without a generation parameter.
        /// </summary>
        public bool RemoveFileAtPath(string thePath, OpDelegate theOD, ref FError error) {
            return RemoveFileAtPath(thePath, null, theOD, ref error);
        }

        /// <summary>
        /// With a generation, deletes only that generation of the object.
        /// </summary>
        public bool RemoveFileAtPath(string thePath, string theGeneration, OpDelegate theOD, ref FError error) {
            string bucketName = null;
            string objectName = null;
            if (!SplitObjectPath(thePath, ref bucketName, ref objectName, ref error)) {
                return false;
            }
            // A null query means no generation parameter is sent.
            string query = theGeneration != null ? "generation=" + Uri.EscapeDataString(theGeneration) : null;
            GCSRequest req = new GCSRequest("DELETE", ObjectRequestPath(bucketName, objectName), query, _accessTokenGenerator);
            // The reply body is not used; the stream exists only because Execute writes into one.
            using (MemoryStream response = new MemoryStream()) {
                return req.Execute(null, 0, 0, response, null, theOD, ref error);
            }
        }

        /// <summary>
        /// Copies generation theGeneration of the object onto itself, which makes the copy the
        /// current generation, optionally with a retention date. Large objects take several
        /// rewrite calls, chained by the rewrite token.
        /// </summary>
        public bool RewriteFileAtPath(string thePath, string theGeneration, DateTime? theLockUntilUtc, OpDelegate theOD, ref FError error) {
            string bucketName = null;
            string objectName = null;
            if (!SplitObjectPath(thePath, ref bucketName, ref objectName, ref error)) {
                return false;
            }
            // With no lock date this serializes to an empty JSON object, so the rewrite copies the
            // generation without setting retention.
            Dictionary<string, object> metadata = new Dictionary<string, object>();
            if (theLockUntilUtc != null) {
                metadata["retention"] = Retention(theLockUntilUtc.Value);
            }
            byte[] metadataBytes = JSONSerialization.DataWithObject(metadata, ref error);
            if (metadataBytes == null) {
                return false;
            }
            // Source and destination are the same bucket and object.
            string path = ObjectRequestPath(bucketName, objectName) + "/rewriteTo/b/" + Uri.EscapeDataString(bucketName) + "/o/" + Uri.EscapeDataString(objectName);
            string rewriteToken = null;
            // Every call sends the same metadata and sourceGeneration. After the first call, the
            // token from the previous reply continues the copy, and the loop ends when a reply
            // says done.
            while (true) {
                string query = "sourceGeneration=" + Uri.EscapeDataString(theGeneration);
                if (rewriteToken != null) {
                    query += "&rewriteToken=" + Uri.EscapeDataString(rewriteToken);
                }
                GCSRequest req = new GCSRequest("POST", path, query, _accessTokenGenerator);
                req.SetRequestHeader("Content-Type", "application/json; charset=UTF-8");
                JObject json;
                using (MemoryStream body = new MemoryStream(metadataBytes)) {
                    json = ExecuteForJSON(req, body, theOD, ref error);
                }
                if (json == null) {
                    return false;
                }
                // A reply without a "done" field counts as not done and must then carry a token.
                if (json["done"] != null && (bool)json["done"]) {
                    return true;
                }
                // The next call fails with an error if the reply is neither done nor carries a
                // token.
                rewriteToken = (string)json["rewriteToken"];
                if (rewriteToken == null) {
                    error = new FError(GetErrorDomain(), -1, "rewrite of " + thePath + " is not done and has no rewrite token");
                    return false;
                }
            }
        }

        /// <summary>
        /// Sets the object's retention to Locked until theLockUntilUtc.
        /// </summary>
        public bool LockFileAtPath(string thePath, DateTime theLockUntilUtc, OpDelegate theOD, ref FError error) {
            string bucketName = null;
            string objectName = null;
            if (!SplitObjectPath(thePath, ref bucketName, ref objectName, ref error)) {
                return false;
            }
            Dictionary<string, object> metadata = new Dictionary<string, object>();
            metadata["retention"] = Retention(theLockUntilUtc);
            byte[] metadataBytes = JSONSerialization.DataWithObject(metadata, ref error);
            if (metadataBytes == null) {
                return false;
            }
            // PATCH changes only the fields in the body, here the retention.
            GCSRequest req = new GCSRequest("PATCH", ObjectRequestPath(bucketName, objectName), null, _accessTokenGenerator);
            req.SetRequestHeader("Content-Type", "application/json; charset=UTF-8");
            using (MemoryStream body = new MemoryStream(metadataBytes)) {
                return ExecuteForJSON(req, body, theOD, ref error) != null;
            }
        }

        /// <summary>
        /// True when the bucket has object retention enabled. A bucket that does not exist or
        /// may not be read counts as not enabled; other failures give null with error set.
        /// </summary>
        public bool? IsObjectRetentionEnabledForBucket(string theBucketName, OpDelegate theOD, ref FError error) {
            // fields=objectRetention asks for that field alone, so the reply holds nothing else.
            GCSRequest req = new GCSRequest("GET", "/storage/v1/b/" + Uri.EscapeDataString(theBucketName), "fields=objectRetention", _accessTokenGenerator);
            FError requestError = null;
            JObject json = ExecuteForJSON(req, null, theOD, ref requestError);
            if (json == null) {
                // A -2 code or a 403 in this domain means the bucket is missing or may not be
                // read, which counts as not enabled. Any other failure is passed to the caller.
                if (requestError.IsErrorWithDomainAndCode(GetErrorDomain(), -2) || requestError.IsErrorWithDomainAndCode(GetErrorDomain(), 403)) {
                    return false;
                }
                error = requestError;
                return null;
            }
            // A missing objectRetention or mode gives null, which compares unequal to "Enabled",
            // so the result is false.
            return "Enabled".Equals((string)json.SelectToken("objectRetention.mode"));
        }

        /// <summary>
        /// Repeats the request with each nextPageToken until the reply has none or an empty one.
        /// Buckets are keyed by name, and each becomes a directory item.
        /// </summary>
        private Dictionary<string, Item> BucketsByName(string theProject, OpDelegate theOD, ref FError error) {
            Dictionary<string, Item> ret = new Dictionary<string, Item>();
            string pageToken = null;
            do {
                string query = "project=" + Uri.EscapeDataString(theProject);
                if (pageToken != null) {
                    query += "&pageToken=" + Uri.EscapeDataString(pageToken);
                }
                GCSRequest req = new GCSRequest("GET", "/storage/v1/b", query, _accessTokenGenerator);
                JObject json = ExecuteForJSON(req, null, theOD, ref error);
                if (json == null) {
                    return null;
                }
                if (json["items"] != null) {
                    foreach (JToken bucketJSON in json["items"]) {
                        GCSBucket bucket = new GCSBucket(bucketJSON);
                        Item item = new Item();
                        item.Name = bucket.Name;
                        item.IsDirectory = true;
                        ret[item.Name] = item;
                    }
                }
                // A page without "items" still supplies the token for the next page.
                pageToken = (string)json["nextPageToken"];
            } while (!string.IsNullOrEmpty(pageToken));
            return ret;
        }

        /// <summary>
        /// SplitPath's prefix always begins with "/", which Substring(1) drops; "/p/b" and "/p/b/"
        /// both leave an empty name and fail.
        /// </summary>
        private static bool SplitObjectPath(string thePath, ref string outBucketName, ref string outObjectName, ref FError error) {
            string projectNumber = null;
            string pathPrefix = null;
            if (!SplitPath(thePath, ref projectNumber, ref outBucketName, ref pathPrefix, ref error)) {
                return false;
            }
            outObjectName = pathPrefix.Substring(1);
            if (outObjectName.Length == 0) {
                error = new FError(GetErrorDomain(), -1, "path names no object: " + thePath);
                return false;
            }
            return true;
        }

        private static string ObjectRequestPath(string theBucketName, string theObjectName) {
            // EscapeDataString turns "/" in an object name into %2F, so "a/b" becomes one path
            // segment as the JSON API expects.
            return "/storage/v1/b/" + Uri.EscapeDataString(theBucketName) + "/o/" + Uri.EscapeDataString(theObjectName);
        }

        /// <summary>
        /// ToUniversalTime converts a Local date and leaves a Utc one as is; an Unspecified date is
        /// treated as local. The time is written with seconds and a "Z".
        /// </summary>
        private static Dictionary<string, object> Retention(DateTime theLockUntilUtc) {
            return new Dictionary<string, object> {
                { "mode", "Locked" },
                { "retainUntilTime", theLockUntilUtc.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) }
            };
        }

        private JObject ExecuteForJSON(GCSRequest theRequest, MemoryStream theBody, OpDelegate theOD, ref FError error, DataTransferDelegate theDTD = null) {
            using (MemoryStream response = new MemoryStream()) {
                // The whole body from position 0 is sent; with no body, the length is 0.
                if (!theRequest.Execute(theBody, 0, theBody != null ? theBody.Length : 0, response, theDTD, theOD, ref error)) {
                    return null;
                }
                try {
                    // A reply that is empty or not valid JSON becomes an error with code -1 here,
                    // even though the request itself succeeded.
                    return JObject.Parse(Encoding.UTF8.GetString(response.ToArray()));
                } catch (Exception e) {
                    error = new FError(GetErrorDomain(), -1, "error parsing Google Cloud Storage response: " + e.Message);
                    return null;
                }
            }
        }

        private static void WriteString(MemoryStream theStream, string theString) {
            byte[] bytes = Encoding.UTF8.GetBytes(theString);
            theStream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// An item for an object resource: its name's last component, size, update time, MD5 as
        /// "md5:" hex, storage class and generation.
        /// </summary>
        private static Item ItemWithObjectJSON(JObject theJSON) {
            Item item = new Item();
            // Only the last component of the object's name is kept, so "a/b/c" becomes "c".
            item.Name = Strings.GetLastPathComponent((string)theJSON["name"]);
            item.IsDirectory = false;
            if (theJSON["size"] != null) {
                // The JSON API sends the size as a string, so it is parsed here rather than cast.
                item.FileSize = ulong.Parse((string)theJSON["size"], CultureInfo.InvariantCulture);
            }
            if (theJSON["updated"] != null) {
                // Converted to UTC, because the parsed date may arrive as local time.
                item.FileLastModifiedUtc = ((DateTime)theJSON["updated"]).ToUniversalTime();
            }
            if (theJSON["timeCreated"] != null) {
                item.CreatedDateUtc = ((DateTime)theJSON["timeCreated"]).ToUniversalTime();
            }
            string md5 = (string)theJSON["md5Hash"];
            if (md5 != null) {
                // The API gives the MD5 in base64; its 16 bytes become 32 hex digits after "md5:".
                item.Checksum = "md5:" + Strings.HexStringWithBytes(Convert.FromBase64String(md5));
            }
            item.StorageClass = (string)theJSON["storageClass"];
            // The generation number, which callers pass back as theGeneration to read, delete or
            // rewrite exactly this version.
            item.ItemId = (string)theJSON["generation"];
            return item;
        }
    }
}
