/*
 * Wraps S3 bucket and object operations over HTTP. Most public methods build an S3Request, run it
 * into a MemoryStream, and turn the reply body or headers into a result; bucket location instead
 * uses an HTTPConnection that the authorization provider signs. The provider, host, port, SSL flag
 * and path-style flag are set once in the constructor and shared by every call. Failures return
 * null or false and set the ref FError, and each later step runs only after the earlier one
 * succeeds. For virtual-hosted addressing, SplitPath turns a /bucket/key path into a
 * bucket-prefixed host and a key path, while listing and version purging are passed to S3Lister
 * and S3VersionLister.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web;

namespace Selrinor
{
	/// <summary>
	/// S3 API levitated above S3Request.
	/// </summary>
	public class S3Service
	{
		/// <summary>
		/// Every FError built by this class uses this domain, taken from S3ServiceConstants, so
		/// callers can tell these errors apart from ones raised inside S3Request.
		/// </summary>
		public static string GetErrorDomain()
		{
			return S3ServiceConstants.ErrorDomain;
		}

		/// <summary>
		/// Signs requests; its signature version also decides which date headers LocationOfS3Bucket
		/// sets before signing.
		/// </summary>
		private S3AuthorizationProvider _sap;
		private string _host;
		private long? _port;
		private bool _useSSL;
		/// <summary>
		/// When true the bucket stays in the path (/bucket/key on _host); when false it moves into
		/// the host name (bucket.host) and the path keeps only the key.
		/// </summary>
		private bool _usePathStyle;

		public S3Service(S3AuthorizationProvider theSAP, string theHost, long? thePort, bool theUseSSL, bool theUsePathStyle)
		{
			_sap = theSAP;
			_host = theHost;
			_port = thePort;
			_useSSL = theUseSSL;
			_usePathStyle = theUsePathStyle;
		}

		/// <summary>
		/// Sends GET / to the bare service host and collects the text of each Buckets/Bucket/Name
		/// element under the XML root; returns null with error if the request can't be built or
		/// fails.
		/// </summary>
		public List<string> S3BucketNames(OpDelegate theOD, ref FError error)
		{
			// The host never gets a bucket prefix here, whatever _usePathStyle is, since the
			// listing belongs to the account rather than to a bucket.
			S3Request request = S3Request.New("GET", _host, _port, _useSSL, "/", null, _sap, null, ref error);
			if (request == null) {
				return null;
			}
			using (MemoryStream mStream = new MemoryStream()) {
				if (!request.Execute(null, 0, 0, mStream, null, theOD, ref error)) {
					return null;
				}
				string responseText = System.Text.Encoding.UTF8.GetString(mStream.ToArray());

				XmlDocument document = new XmlDocument();
				document.LoadXml(responseText);
				List<string> bucketNames = new List<string>();
				// Each level checks only direct children, so a Name outside the Buckets/Bucket
				// nesting is ignored, and a reply with no Buckets element gives an empty list
				// rather than null.
				foreach (XmlNode node in document.DocumentElement.ChildNodes) {
					if (node.Name.Equals("Buckets")) {
						foreach (XmlNode childNode in node.ChildNodes) {
							if (childNode.Name.Equals("Bucket")) {
								foreach (XmlNode inChildNode in childNode.ChildNodes) {
									if (inChildNode.Name.Equals("Name")) {
										bucketNames.Add(inChildNode.InnerText);
									}
								}
							}
						}
					}
				}
				return bucketNames;
			}
		}

		/// <summary>
		/// Three states: null when the listing failed and error is set, otherwise whether the exact
		/// name is listed, compared case-sensitively.
		/// </summary>
		public bool? S3BucketExists(string theS3BucketName, OpDelegate theOD, ref FError error)
		{
			List<string> bucketNames = S3BucketNames(theOD, ref error);
			if (bucketNames == null) {
				return null;
			}
			return bucketNames.Contains(theS3BucketName);
		}

		/// <summary returns="The bucket's location constraint (us-east-1, eu-west-1, etc.), or null with error if the bucket doesn't exist or the request fails">
		/// </summary>
		public string LocationOfS3Bucket(string theS3BucketName, OpDelegate theOD, ref FError error)
		{
			Uri locQueryURL = null;
			if (_usePathStyle) {
				locQueryURL = new Uri("https://" + _host + "/" + theS3BucketName + "/?location");
			} else {
				locQueryURL = new Uri("https://" + theS3BucketName + "." + _host + "/?location");
			}
			HTTPConnection conn = new HTTPConnection(locQueryURL, "GET");
			conn.SetRequestHostHeader();
			DateTime now = DateTime.UtcNow;
			// Hex SHA-256 of an empty body, because a GET sends no payload; it is used both as a
			// header and as input to the signer.
			string bodyHash = SHA256Hash.HashData(System.Text.Encoding.UTF8.GetBytes(""));
			// Signature version 4 takes x-amz-date in basic ISO 8601 form plus the payload-hash
			// header, while other versions take a Date header; both are set from the same now
			// value that is later passed to the signer.
			if (_sap.GetSignatureVersion() == 4) {
				conn.SetRequestHeader("x-amz-date", ISO8601Date.BasicDateTimeStringFromDate(now));
				conn.SetRequestHeader("x-amz-content-sha256", bodyHash);
			} else {
				conn.SetRequestDateUtc(now);
			}
			string stringToSign = null;
			string canonicalRequest = null;
			// stringToSign and canonicalRequest only receive values from the signer and are not
			// used afterwards here.
			if (!_sap.SetAuthorizationOnHTTPConnection(conn, bodyHash, now, ref stringToSign, ref canonicalRequest, ref error)) {
				return null;
			}
			Log.Debug("GET " + locQueryURL);
			using (MemoryStream mstream = new MemoryStream()) {
				if (!conn.ExecuteRequest(null, 0, 0, mstream, null, ref error)) {
					return null;
				}
				int resultCode = conn.ResponseCode;
				// A 404 becomes code -2 in this class's domain; any other non-200 status has its
				// body parsed into an error by S3ErrorResult.
				if (resultCode == 404) {
					error = new FError(GetErrorDomain(), -2, "bucket " + theS3BucketName + " not found");
					return null;
				}
				if (resultCode != 200) {
					S3ErrorResult s3error = new S3ErrorResult("GET " + locQueryURL, mstream.ToArray(), resultCode);
					error = s3error.Error;
					Log.Debug("GET " + conn + " error: " + error);
					return null;
				}
				string responseText = System.Text.Encoding.UTF8.GetString(mstream.ToArray());
				XmlDocument document = new XmlDocument();
				document.LoadXml(responseText);
				// The first LocationConstraint found anywhere below the root is returned, and its
				// text may be empty.
				XmlNodeList nodes = document.DocumentElement.SelectNodes(S3XPath.Descendant("LocationConstraint"));
				if (nodes.Count == 0) {
					error = new FError(GetErrorDomain(), -1, "missing LocationConstraint in response data");
					return null;
				}
				return nodes[0].InnerText;
			}
		}

		/// <summary arqusage="storage-driver-aws-s3">
		/// For non-us-east-1, you must provide the location constraint.
		/// </summary>
		public bool CreateS3Bucket(string theS3BucketName, string theLocationConstraint, OpDelegate theOD, ref FError error)
		{
			// Path style puts the bucket in the path (/bucket/); otherwise the bucket goes into
			// the host and the path is just /.
			string reqHost = null;
			string path = null;
			if (_usePathStyle) {
				reqHost = _host;
				path = "/" + theS3BucketName + "/";
			} else {
				reqHost = theS3BucketName + "." + _host;
				path = "/";
			}
			S3Request request = S3Request.New("PUT", reqHost, _port, _useSSL, path, null, _sap, null, ref error);
			if (request == null) {
				return false;
			}
			byte[] bodyBytes = null;
			// With a constraint, the body is a CreateBucketConfiguration document with the
			// constraint inserted verbatim; with null, a zero-length body is sent.
			if (theLocationConstraint != null) {
				string bodyString = "<CreateBucketConfiguration xmlns=\"http://s3.amazonaws.com/doc/2006-03-01/\"><LocationConstraint>" + theLocationConstraint + "</LocationConstraint></CreateBucketConfiguration>";
				bodyBytes = System.Text.Encoding.UTF8.GetBytes(bodyString);
			} else {
				bodyBytes = new byte[0];
			}
			using (MemoryStream inStream = new MemoryStream(bodyBytes)) {
				using (MemoryStream outStream = new MemoryStream()) {
					// Execute's result is returned directly, and the response body is discarded
					// when the streams are disposed.
					return request.Execute(inStream, 0, inStream.Length, outStream, null, theOD, ref error);
				}
			}
		}

		/// <summary>
		/// Returns null with error if the bucket doesn't have a lifecycle configuration.
		/// </summary>
		public LifecycleConfiguration GetLifecycleConfiguration(string theS3BucketName, OpDelegate theOD, ref FError error)
		{
			// The lifecycle methods always address /bucket/ on _host with the lifecycle
			// subresource, whatever _usePathStyle is.
			string path = "/" + theS3BucketName + "/";
			S3Request request = S3Request.New("GET", _host, _port, _useSSL, path, "lifecycle", _sap, ref error);
			if (request == null) {
				return null;
			}
			using (MemoryStream mStream = new MemoryStream()) {
				if (!request.Execute(null, 0, 0, mStream, null, theOD, ref error)) {
					return null;
				}
				// Parsing of the raw reply bytes is left to LifecycleConfiguration, and its
				// result, possibly null with error, is passed on unchanged.
				return LifecycleConfiguration.NewLifecycleConfiguration(mStream.ToArray(), ref error);
			}
		}

		/// <summary returns="True if success, false with error otherwise">
		/// Unfortunately S3 doesn't return errors immediately if you pass a bad lifecyle 
		/// configuration.
		/// </summary>
		public bool PutLifecycleConfiguration(LifecycleConfiguration theLC, string theS3BucketName, OpDelegate theOD, ref FError error)
		{
			string path = "/" + theS3BucketName + "/";
			S3Request request = S3Request.New("PUT", _host, _port, _useSSL, path, "lifecycle", _sap, ref error);
			if (request == null) {
				return false;
			}
			byte[] bodyBytes = System.Text.Encoding.UTF8.GetBytes(theLC.ToXML());
			// Content-MD5 is the base64 MD5 of exactly the bytes sent, and it must be set on the
			// request before Execute.
			string contentMD5 = MD5Hash.HashDataBase64Encode(bodyBytes);
			using (MemoryStream mStream = new MemoryStream(bodyBytes)) {
				using (MemoryStream outputStream = new MemoryStream()) {
					request.SetRequestHeader("Content-MD5", contentMD5);
					if (!request.Execute(mStream, 0, mStream.Length, outputStream, null, theOD, ref error)) {
						return false;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Sends DELETE on the lifecycle subresource and returns true only when Execute succeeds;
		/// the reply body is not read.
		/// </summary>
		public bool DeleteLifecycleConfiguration(string theS3BucketName, OpDelegate theOD, ref FError error)
		{
			string path = "/" + theS3BucketName + "/";
			S3Request request = S3Request.New("DELETE", _host, _port, _useSSL, path, "lifecycle", _sap, ref error);
			if (request == null) {
				return false;
			}
			using (MemoryStream mStream = new MemoryStream()) {
				if (!request.Execute(null, 0, 0, mStream, null, theOD, ref error)) {
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Issues HEAD for the object and builds an Item from the reply headers alone; returns null
		/// with error if the path can't be split, the request fails, or Last-Modified doesn't
		/// parse.
		/// </summary>
		public Item ItemAtPath(string thePath, OpDelegate theOD, ref FError error)
		{
			string reqHost = _host;
			string reqPath = thePath;
			if (!_usePathStyle && !this.SplitPath(thePath, ref reqHost, ref reqPath, ref error)) {
				return null;
			}
			S3Request request = S3Request.New("HEAD", reqHost, _port, _useSSL, reqPath, null, _sap, null, ref error);
			if (request == null) {
				return null;
			}
			using (MemoryStream mStream = new MemoryStream()) {
				if (!request.Execute(null, 0, 0, mStream, null, theOD, ref error)) {
					return null;
				}
				Item item = new Item();
				// The name comes from the caller's full path, not from the split key path, so
				// /b/dir/f.txt gives f.txt either way.
				item.Name = Strings.GetLastPathComponent(thePath);
				DateTime date = DateTime.UtcNow;
				// The UtcNow value only initializes the ref argument; a Last-Modified header that
				// is not valid RFC 822 fails the whole call.
				if (!RFC822.DateFromString(request.GetResponseHeader("Last-Modified"), ref date, ref error)) {
					return null;
				}
				item.FileLastModifiedUtc = date;
				// The object's size comes from the Content-Length of the HEAD reply.
				item.FileSize = ulong.Parse(request.GetResponseHeader("Content-Length"));
				item.StorageClass = request.GetResponseHeader("x-amz-storage-class");
				// Both header spellings are tried. An ETag that is quoted on both ends loses the
				// quotes, so "abc" with quotes becomes md5:abc, and Checksum stays unset when
				// neither header is present.
				string etag = request.GetResponseHeader("ETag");
                if (etag == null) {
                    etag = request.GetResponseHeader("Etag");
                }
				if (etag != null) {
					if (etag.StartsWith("\"") && etag.EndsWith("\"")) {
						etag = etag.Substring(1, etag.Length - 2);
					}
					item.Checksum = "md5:" + etag;
				}
				return item;
			}
		}

		/// <summary returns="The items by name when successful, null with error if error">
		/// </summary>
		public Dictionary<string, Item> GetItemsByName(string theDirectoryPath, bool theBucketIsVersioned, OpDelegate theOD, ref FError error)
		{
			// Same as the full overload, but delete markers are never included.
			return this.GetItemsByName(theDirectoryPath, theBucketIsVersioned, false, theOD, ref error);
		}

		/// <param name="theIncludeDeletedItems">If true, returns files in status DeleteMarker (only if theBucketIsVersioned is also true).</param>
		/// <summary arqusage="storage-driver-aws-s3">
		/// </summary>
		/// <param name="theOD">The operation delegate used to report progress, cancel, and checkin operations.</param>
		public Dictionary<string, Item> GetItemsByName(string theDirectoryPath, bool theBucketIsVersioned, bool theIncludeDeletedItems, OpDelegate theOD, ref FError error)
		{
			// The root path lists buckets as directory items keyed by name; Dictionary.Add would
			// throw if the same name appeared twice.
			if ((theDirectoryPath.Equals("/"))) {
				List<string> bucketNames = S3BucketNames(theOD, ref error);
				if (bucketNames == null) {
					return null;
				}
				Dictionary<string, Item> byName = new Dictionary<string, Item>();
				foreach (string theName in bucketNames) {
					Item item = new Item();
					item.Name = theName;
					item.IsDirectory = true;
					byName.Add(theName, item);
				}
				return byName;
			} else {
				// A trailing slash is added so the prefix covers only that directory's contents:
				// /b/dir becomes /b/dir/, and "/" is passed to the lister as the delimiter.
				if (!theDirectoryPath.EndsWith("/")) {
					theDirectoryPath = theDirectoryPath + "/";
				}
				Dictionary<string, Item> byName = null;
				// Only the versioned lister receives theIncludeDeletedItems; for unversioned
				// buckets the flag has no effect.
				if (theBucketIsVersioned) {
					S3VersionLister lister = new S3VersionLister(_sap, _host, _port, _useSSL, theDirectoryPath, "/", _usePathStyle);
					byName = lister.GetItemsByName(theIncludeDeletedItems, theOD, ref error);
				} else {
					S3Lister lister = new S3Lister(_sap, _host, _port, _useSSL, theDirectoryPath, "/", _usePathStyle);
					byName = lister.GetItemsByName(theOD, ref error);
				}
				return byName;
			}
		}

		/// <summary>
		/// Returns the contents of the given object.
		/// </summary>
		public byte[] ContentsOfFile(string thePath, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error)
		{
			// An offset of -1 makes the range check in ReadContentsOfRangeOfFile fail, so no Range
			// header is sent and the whole object is read; the initial capacity comes from
			// Streams.
			using (MemoryStream mStream = new MemoryStream(Streams.STANDARD_LOH_BUFFER_SIZE)) {
				if (!this.ReadContentsOfRangeOfFile(-1, 0, thePath, mStream, theDTD, theOD, ref error)) {
					return null;
				}
				return mStream.ToArray();
			}
		}

		/// <summary>
		/// Appends the object's body, or the requested byte range, to the caller's buffer; returns
		/// false with error on failure.
		/// </summary>
		public bool ReadContentsOfRangeOfFile(long offset, long length, string thePath, MemoryStream theOutBuffer, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error)
		{
			string reqHost = _host;
			string reqPath = thePath;
			if (!_usePathStyle && !this.SplitPath(thePath, ref reqHost, ref reqPath, ref error)) {
				return false;
			}
			S3Request request = S3Request.New("GET", reqHost, _port, _useSSL, reqPath, null, _sap, theDTD, ref error);
			if (request == null) {
				return false;
			}
			// The Range end is inclusive, so offset 100 with length 50 sends SetRangeHeader(100,
			// 149), which covers exactly 50 bytes.
			if (length >= 0 && offset >= 0) {
				request.SetRangeHeader(offset, offset + length - 1);
			}
			// A separate local error lets an invalid-object-state failure be replaced by code -45,
			// "not downloadable", while every other error is passed through unchanged.
			FError err = null;
			if (!request.Execute(null, 0, 0, theOutBuffer, theDTD, theOD, ref err)) {
				error = err;
				if (FErrorS3.IsS3InvalidObjectStateError(err)) {
					error = new FError(S3ServiceConstants.ErrorDomain, -45, thePath + " not downloadable");
				}
				return false;
			}
			return true;
		}

		/// <summary>
		/// Same as ContentsOfFile but for one byte range; returns null with error on failure.
		/// </summary>
		public byte[] ContentsOfRangeOfFile(long offset, long length, string thePath, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error)
		{
			using (MemoryStream mStream = new MemoryStream(Streams.STANDARD_LOH_BUFFER_SIZE)) {
				if (!ReadContentsOfRangeOfFile(offset, length, thePath, mStream, theDTD, theOD, ref error)) {
					return null;
				}
				return mStream.ToArray();
			}
		}

		/// <param name="theStorageClass">Can be null for default (STANDARD). Other values: REDUCED_REDUNDANCY, STANDARD_IA, GLACIER, DEEP_ARCHIVE (see http://boto.cloudhackers.com/ref/s3.html#boto.s3.key.Key.storage_class). DEEP_ARCHIVE is only valid when uploading to GLACIER.</param>
		/// <param name="theLockUntilUtc">If non-null, locks the file with Amazon S3 Object Lock (bucket must have Object Lock configuration set and allow insert operations). Null means don't use Object Lock.</param>
		public Item CreateFile(MemoryStream stream, long offset, long length, string thePath, string theStorageClass, DateTime? theLockUntilUtc, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error)
		{
			// Paths must be absolute (/bucket/key) for both addressing styles, because SplitPath
			// and path-style requests both expect the leading slash.
			if (!thePath.StartsWith("/")) {
				error = new FError(GetErrorDomain(), -1, "path must start with '/'");
				return null;
			}
			string reqHost = _host;
			string reqPath = thePath;
			if (!_usePathStyle && !this.SplitPath(thePath, ref reqHost, ref reqPath, ref error)) {
				return null;
			}
			S3Request request = S3Request.New("PUT", reqHost, _port, _useSSL, reqPath, null, _sap, ref error);
			if (request == null) {
				return null;
			}
			if (theStorageClass != null) {
				request.SetRequestHeader("x-amz-storage-class", theStorageClass);
			}
            // Object Lock is applied in COMPLIANCE mode. The value is formatted with the invariant
            // culture and a literal Z appended, without any time zone conversion, so it must
            // already be UTC.
            if(theLockUntilUtc != null) {
                request.SetRequestHeader("x-amz-object-lock-mode", "COMPLIANCE");
                string theDateString = theLockUntilUtc.Value.ToString("yyyy-MM-dd'T'HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + "Z";
                request.SetRequestHeader("x-amz-object-lock-retain-until-date", theDateString);
            }
			// The MD5 covers bytes offset through offset+length of the stream's buffer, the same
			// range Execute sends; the int casts mean that range must fit in an int.
			string contentMD5 = MD5Hash.HashDataBase64Encode(stream.ToArray(), (int)offset, (int)length);
			request.SetRequestHeader("Content-MD5", contentMD5);
			using (MemoryStream outputStream = new MemoryStream()) {
				if (!request.Execute(stream, offset, length, outputStream, theDTD, theOD, ref error)) {
					return null;
				}
				// The Item is built locally. Its checksum is the base64 Content-MD5 computed
				// above, and VersionIds is whatever the x-amz-version-id reply header holds, which
				// may be null.
				return new Item() {
                    Name = Strings.GetLastPathComponent(thePath),
                    IsDirectory = false,
                    FileSize = (ulong)stream.Length,
                    FileLastModifiedUtc = DateTime.UtcNow, // S3 doesn't return the create date.
                    Checksum = "md5:" + contentMD5,
                    VersionIds = request.GetResponseHeader("x-amz-version-id")
				};
			}
		}

		/// <summary>
		/// Removes an object and, if the delete created a delete marker, all of its versions.
		/// </summary>
		/// <param name="thePath">S3 path to object.</param>
		public bool RemoveFile(string thePath, OpDelegate theOD, ref FError error)
		{
			// Passes a null version id, so a delete that leaves a delete marker also purges every
			// version.
			return this.RemoveFile(thePath, null, theOD, ref error);
		}

		/// <summary>
		/// Removes the given version of an object or, when no version id is given, the object and, if the delete created a delete marker, all of its versions.
		/// </summary>
		public bool RemoveFile(string thePath, string theVersionId, OpDelegate theOD, ref FError error)
		{
			// Any exception thrown while deleting or listing is caught and returned as a code -1
			// FError instead.
			try {
				string deleteMarkerVersionId = null;
				if (!this.DoRemoveFile(thePath, theVersionId, theOD, out deleteMarkerVersionId, ref error)) {
					return false;
				}
				// A purge runs only after an unversioned delete that returned a version id,
				// meaning a delete marker was created; versions are then listed using the full
				// object path as the prefix, with no delimiter and deleted items included.
				if (theVersionId == null && deleteMarkerVersionId != null) {
					Log.Debug("Delete created a delete marker; querying for versions of " + thePath);
					S3VersionLister lister = new S3VersionLister(this._sap, _host, _port, _useSSL, thePath, null, _usePathStyle);
					Dictionary<string, Item> itemsByName = lister.GetItemsByName(true, theOD, ref error);
					if (itemsByName == null) {
						return false;
					}
					string itemName = Strings.GetLastPathComponent(thePath);
					// A missing listing entry is only logged, and the method still returns true.
					if (!itemsByName.ContainsKey(itemName)) {
						Log.Error("no matching versioned deleted item found in S3 for just-deleted item " + thePath);
						// not returning error because that can screw up deleting Glacier items...
					} else {
						Item itemWithVersionIds = itemsByName[itemName];
						if (itemWithVersionIds.VersionIds == null) {
							Log.Error("no versionIds for versioned deleted item found in S3 for just-deleted item " + thePath);
							error = new FError(GetErrorDomain(), -1, "Failed to remove versioned file (no version IDs found): " + thePath);
							return false;
						}
						Log.Debug("RemoveFile: versionIds=" + itemWithVersionIds.VersionIds);
						// VersionIds is a space-separated string that is walked from last to
						// first, skipping empty pieces such as those from double spaces; the first
						// failed delete stops the loop and returns false, leaving the remaining
						// versions.
						string[] versionIdStrings = itemWithVersionIds.VersionIds.Split(new char[] { ' ' });
						for (int i = versionIdStrings.Length - 1; i >= 0; i--) {
							string versionId = versionIdStrings[i];
							if (versionId.Length > 0) {
								string unusedDeleteMarkerVersionId = null;
								Log.Debug("RemoveFile: deleting version " + versionId);
								if (!this.DoRemoveFile(thePath, versionId, theOD, out unusedDeleteMarkerVersionId, ref error)) {
									return false;
								}
							}
						}
					}
				}
				return true;
			} catch (Exception ex) {
				Log.Debug(ex);
				error = new FError(GetErrorDomain(), -1, "Unexpected error removing file " + thePath + ": " + ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Sends one DELETE, with versionId set when given, and returns the reply's
		/// x-amz-version-id through outVersionId; that value is null on failure or when the header
		/// is absent.
		/// </summary>
		private bool DoRemoveFile(string thePath, string theVersionId, OpDelegate theOD, out string outVersionId, ref FError error)
		{
			outVersionId = null;
			if (!thePath.StartsWith("/")) {
				error = new FError(GetErrorDomain(), -1, "path must start with '/'");
				return false;
			}
			string reqHost = _host;
			string reqPath = thePath;
			if (!_usePathStyle && !this.SplitPath(thePath, ref reqHost, ref reqPath, ref error)) {
				return false;
			}
			string reqQueryParam = null;
			if (theVersionId != null) {
				// The version id is URL-encoded because it is placed in the query string as
				// versionId=....
				reqQueryParam = "versionId=" + HttpUtility.UrlEncode(theVersionId);
			}
			S3Request request = S3Request.New("DELETE", reqHost, _port, _useSSL, reqPath, reqQueryParam, _sap, null, ref error);
			if (request == null) {
				return false;
			}
			using (MemoryStream mStream = new MemoryStream()) {
				if (!request.Execute(null, 0, 0, mStream, null, theOD, ref error)) {
					// If a versioned DELETE gets HTTP 501, the delete is retried once without a
					// version id; the retry passes null, so it can't retry again, and it fills
					// outVersionId itself.
					if (theVersionId != null && error.Code == SelrinorErrorCode.HTTPErrorResult && error.UserInfo.GetInt("HTTPStatusCode") == 501) {
						Log.Warn(thePath + ": versioned DELETE not implemented by the storage; retrying without versionId");
						return this.DoRemoveFile(thePath, null, theOD, out outVersionId, ref error);
					}
					return false;
				}
				outVersionId = request.GetResponseHeader("x-amz-version-id");
			}
			return true;
		}

		/// <param name="thePath">Full path to object.</param>
		public bool IsObjectRestored(ref bool outRestored, string thePath, OpDelegate theOD, ref FError error)
		{
			// Sends HEAD and reads x-amz-restore to set outRestored; the return value only reports
			// whether the request succeeded.
			string reqHost = _host;
			string reqPath = thePath;
			if (!_usePathStyle && !this.SplitPath(thePath, ref reqHost, ref reqPath, ref error)) {
				return false;
			}
			S3Request request = S3Request.New("HEAD", reqHost, _port, _useSSL, reqPath, null, _sap, ref error);
			if (request == null) {
				return false;
			}
			using (MemoryStream mStream = new MemoryStream()) {
				if (!request.Execute(null, 0, 0, mStream, null, theOD, ref error)) {
					return false;
				}
			}
			// No x-amz-restore header counts as restored, for example an object that was never
			// archived; otherwise the object is restored only when the header contains
			// ongoing-request="false", so "true" there gives false.
			string restore = request.GetResponseHeader("x-amz-restore");
			if (restore == null) {
				outRestored = true;
				return true;
			}
			Log.Debug("S3 path " + thePath + ": x-amz-restore=" + restore);
			outRestored = (restore.IndexOf("ongoing-request=\"false\"") >= 0);
			return true;
		}

		/// <param name="theDays">The 'Days' value to pass to the S3 'restore' operation.</param>
		/// <param name="theOD">The operation delegate used to report progress, cancel, and checkin operations.</param>
		public bool RequestObject(string thePath, uint theDays, OpDelegate theOD, ref FError error)
		{
			// POSTs a restore request for an archived object, asking that it be kept for theDays
			// days, and treats "already in progress" and invalid-object-state replies as success.
			string reqHost = _host;
			string reqPath = thePath;
			if (!_usePathStyle && !this.SplitPath(thePath, ref reqHost, ref reqPath, ref error)) {
				return false;
			}
			S3Request request = S3Request.New("POST", reqHost, _port, _useSSL, reqPath, "restore", _sap, ref error);
			if (request == null) {
				return false;
			}
			// The tier is always Standard; the XML body holds Days and the tier, and Content-MD5
			// is computed over exactly those bytes.
			string tier = "Standard";
			string body = "<RestoreRequest><Days>" + theDays.ToString() + "</Days><GlacierJobParameters><Tier>" + tier + "</Tier></GlacierJobParameters></RestoreRequest>";
			byte[] bodyBytes = System.Text.Encoding.UTF8.GetBytes(body);
			string contentMD5 = MD5Hash.HashDataBase64Encode(bodyBytes);
			request.SetRequestHeader("Content-MD5", contentMD5);
			request.SetRequestHeader("Content-Type", "application/xml");
			Log.Info("requesting restore of " + thePath + " (tier=" + tier + ")");
			using (MemoryStream bodyStream = new MemoryStream(bodyBytes)) {
				using (MemoryStream responseStream = new MemoryStream()) {
					if (!request.Execute(bodyStream, 0, bodyStream.Length, responseStream, null, theOD, ref error)) {
						// A 409 means a restore is already running, and a 403 with
						// InvalidObjectState is also accepted; in both cases true is returned but
						// error still holds the HTTP error.
						if (error.Code == SelrinorErrorCode.HTTPErrorResult && error.UserInfo.GetInt("HTTPStatusCode") == 409) {
							Log.Debug("restore already in process: " + thePath);
							return true;
						}
						if (error.Code == SelrinorErrorCode.HTTPErrorResult && error.UserInfo.GetInt("HTTPStatusCode") == 403 && error.UserInfo.GetString("AmazonCode") == "InvalidObjectState") {
							return true;
						}
						return false;
					}
				}
			}
			return true;
		}

		public bool? IsVersioningEnabledForS3BucketName(string theBucketName, OpDelegate theOD, ref FError error)
		{
			// Three states: true or false from the versioning status, null with error for
			// unexpected failures. The bucket /b/ is split into host b.host and path /.
			string reqHost = _host;
			string path = "/" + theBucketName + "/";
			if (!_usePathStyle && !this.SplitPath(path, ref reqHost, ref path, ref error)) {
				return false;
			}
			S3Request bucketRequest = S3Request.New("GET", reqHost, _port, _useSSL, path, "versioning", _sap, null, ref error);
			if (bucketRequest == null) {
				return null;
			}
			using (MemoryStream mStream = new MemoryStream()) {
				FError requestError = null;
				if (!bucketRequest.Execute(null, 0, 0, mStream, null, theOD, ref requestError)) {
					// A -2 code or HTTP 403 gives false and leaves the caller's error untouched,
					// because the failure went into the local requestError.
					if (requestError.Code != -2 && requestError.UserInfo.GetInt("HTTPStatusCode") != 403) {
						error = requestError;
						return null;
					}
					// S3Request returned "no such bucket" error or HTTP 403 (not allowed). 
					// Either way, return false.
					return false;
				}
				string responseString = System.Text.Encoding.UTF8.GetString(mStream.ToArray());
				// A plain substring test on the reply: only Enabled counts, so Suspended or a
				// missing Status gives false.
				return (responseString.Contains("<Status>Enabled</Status>"));
			}
		}

		public bool? IsObjectLockEnabledForS3BucketName(string theBucketName, OpDelegate theOD, ref FError error)
		{
			// Same pattern as IsVersioningEnabledForS3BucketName, but for the object-lock
			// subresource.
			string reqHost = _host;
			string path = "/" + theBucketName + "/";
			if (!_usePathStyle && !SplitPath(path, ref reqHost, ref path, ref error)) {
				return false;
			}
			S3Request bucketRequest = S3Request.New("GET", reqHost, _port, _useSSL, path, "object-lock", _sap, null, ref error);
			if (bucketRequest == null) {
				return null;
			}
			using (MemoryStream mStream = new MemoryStream()) {
				FError requestError = null;
				if (!bucketRequest.Execute(null, 0, 0, mStream, null, theOD, ref requestError)) {
					if (requestError.Code != -2 && requestError.UserInfo.GetInt("HTTPStatusCode") != 403) {
						error = requestError;
						return null;
					}
					// S3Request returned "no such bucket" error or HTTP 403 (not allowed). 
					// Either way, return false.
					return false;
				}
				string responseString = System.Text.Encoding.UTF8.GetString(mStream.ToArray());
				// True only when the configuration reply contains ObjectLockEnabled set to
				// Enabled.
				return (responseString.Contains("<ObjectLockEnabled>Enabled</ObjectLockEnabled>"));
			}
		}

		public bool LockFileAtPath(string thePath, DateTime theLockUntilUtc, OpDelegate theOD, ref FError error)
		{
			// Sets a COMPLIANCE retention date on an existing object. A 403 is accepted only when
			// the object is already locked past the requested date.
			string reqHost = _host;
			string reqPath = thePath;
			if (!_usePathStyle && !SplitPath(reqPath, ref reqHost, ref reqPath, ref error)) {
				return false;
			}
			S3Request request = S3Request.New("PUT", reqHost, _port, _useSSL, reqPath, "retention", _sap, null, ref error);
			if (request == null) {
				return false;
			}
			// The format has no zone suffix; the Z is added in the body, so the value must already
			// be UTC.
			string theDateString = theLockUntilUtc.ToString("yyyy-MM-dd'T'HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
			string bodyString = "<Retention xmlns=\"http://s3.amazonaws.com/doc/2006-03-01/\"><Mode>COMPLIANCE</Mode><RetainUntilDate>" + theDateString + "Z</RetainUntilDate></Retention>";
			byte[] bodyBytes = System.Text.Encoding.UTF8.GetBytes(bodyString);
			string contentMD5 = MD5Hash.HashDataBase64Encode(bodyBytes);
			request.SetRequestHeader("Content-MD5", contentMD5);
			using(MemoryStream mStreamIn = new MemoryStream(bodyBytes)) {
				using(MemoryStream mStreamOut = new MemoryStream()) {
					if (!request.Execute(mStreamIn, 0, bodyBytes.Length, mStreamOut, null, theOD, ref error)) {
						// The description is rewritten to name the path before the code is
						// checked, and the rewritten error is what callers see.
						error = error.ErrorWithModifiedDescription("Set retain-until error for " + thePath + ": " + error.Description);
						// A 403 may come from trying to shorten an existing COMPLIANCE retention,
						// so the current retain-until date is read with HEAD. If the requested
						// date is earlier, true is returned with error still set; otherwise false.
						if(error.Code == SelrinorErrorCode.HTTPErrorResult && error.UserInfo.GetInt("HTTPStatusCode") == 403) {
							// Get the object's current retain-until date.
							FError retainUntilDateError = null;
							DateTime? retainUntilDate = RetainUntilDateForPath(thePath, theOD, ref retainUntilDateError);
							if (retainUntilDate == null) {
								Log.Error("error getting retain-until for " + thePath + ": " + retainUntilDateError.Description);
								return false;
							} else {
								if(theLockUntilUtc < retainUntilDate.Value) {
									Log.Warn("can't reset file's lock to an earlier date: " + thePath + "; ignoring access-denied error");
								} else {
									Log.Error("unexpected access-denied error when setting retain-until on " + thePath);
									return false;
								}
							}
						} else {
							return false;
						}
					} else {
						Log.Debug("locked " + thePath + " until " + theLockUntilUtc.ToString() + " UTC");
					}
				}
			}
			return true;
		}

		// MARK: privates...

		private bool SplitPath(string thePathStylePath, ref string outHost, ref string outPath, ref FError error)
		{
			// The first segment is the bucket and the rest, including its leading slash, is the
			// key path: /b/x/y.txt on host h gives host b.h and path /x/y.txt. A path with no
			// second slash, such as /b, fails with code -1.
			Regex regex = new Regex("^/([^/]+)(/.*)$");
			Match match = regex.Match(thePathStylePath);
			if (!match.Success) {
				error = new FError(GetErrorDomain(), -1, "invalid path-style path: " + thePathStylePath);
				return false;
			}
			string reqBucketName = match.Groups[1].Value;
			outHost = reqBucketName + "." + _host;
			outPath = match.Groups[2].Value;
			return true;
		}

		/// <summary>
		/// Sends HEAD and parses x-amz-object-lock-retain-until-date with the invariant culture; a
		/// missing or malformed header makes DateTime.Parse throw, and that is caught and turned
		/// into a code -1 error.
		/// </summary>
		private DateTime? RetainUntilDateForPath(string thePath, OpDelegate theOD, ref FError error)
		{
			string reqHost = _host;
			string reqPath = thePath;
			if (!_usePathStyle && !SplitPath(reqPath, ref reqHost, ref reqPath, ref error)) {
				return null;
			}
			S3Request request = S3Request.New("HEAD", reqHost, _port, _useSSL, reqPath, null, _sap, null, ref error);
			if (request == null) {
				return null;
			}
			using (MemoryStream mStream = new MemoryStream()) {
				if (!request.Execute(null, 0, 0, mStream, null, theOD, ref error)) {
					return null;
				}
				string dateString = request.GetResponseHeader("x-amz-object-lock-retain-until-date");
				try {
					return DateTime.Parse(dateString, CultureInfo.InvariantCulture);
				} catch (Exception ex) {
					error = new FError(GetErrorDomain(), -1, "failed to parse date/time '" + dateString + "': " + ex.Message);
					return null;
				}
			}
		}

		#region IDisposable interface

		/// <summary>
		/// Holds nothing that needs releasing. Dispose(bool) is an empty hook that derived classes
		/// can override.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
		}

		#endregion

        /// <summary>
        /// One log4net logger named after the declaring type, shared by every instance.
        /// </summary>
        static readonly log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    }
	
    /// <summary>
    /// Holds the error-domain string that GetErrorDomain returns and that ReadContentsOfRangeOfFile
    /// uses directly.
    /// </summary>
    public class S3ServiceConstants
	{
		public static string ErrorDomain
		{
			get { return "S3ServiceErrorDomain"; }
		}
    }
}
