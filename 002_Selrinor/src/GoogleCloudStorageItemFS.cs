/*
 * Serves ItemFS calls by passing them to a GoogleCloudStorage client built from either a refresh
 * token or a JSON credential token. The versioning flag fixed at construction goes with every
 * listing request. Whole-file, range and generation reads gather data in a MemoryStream pre-sized
 * with Streams.STANDARD_LOH_BUFFER_SIZE and return it as an array, while ReadContentsOfRange
 * writes into the caller's stream. Version-aware members take space-separated version ids. Object
 * locking, rewriting and recovery are forwarded to the client.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using log4net;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Selrinor {
	public class GoogleCloudStorageItemFS : ItemFS {
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger (MethodBase.GetCurrentMethod ().DeclaringType);

		private GoogleCloudStorage _gcs;
		private bool _bucketIsVersioned;

		public GoogleCloudStorageItemFS(string theRefreshToken, bool theBucketIsVersioned) {
			_gcs = new GoogleCloudStorage (theRefreshToken);
			_bucketIsVersioned = theBucketIsVersioned;
		}

		public GoogleCloudStorageItemFS (JToken theCreds, bool theBucketIsVersioned) {
			_gcs = new GoogleCloudStorage (theCreds);
			_bucketIsVersioned = theBucketIsVersioned;
		}

		/// <summary>
		/// The last path component is taken as the bucket name, so thePath must end with the
		/// bucket. No OpDelegate is passed to the check.
		/// </summary>
		public bool? IsObjectLockEnabledForPath (String thePath, ref FError error) {
			String bucketName = Strings.GetLastPathComponent (thePath);
			return _gcs.IsObjectRetentionEnabledForBucket (bucketName, null, ref error);
		}

		public bool LockFileAtPath (String thePath, DateTime theLockUntilUtc, OpDelegate theOD, ref FError error) {
			return _gcs.LockFileAtPath (thePath, theLockUntilUtc, theOD, ref error);
		}
		/// <summary>
		/// Access is probed by listing thePath with no OpDelegate. Failures with code -26, -12 or
		/// HTTP 401 are returned in storageLocationError with false. Any other failure goes to
		/// error with null, which leaves the answer open. A successful listing returns true.
		/// </summary>
		public bool? OAuthTokenIsvalidAtPath(String thePath, ref FError storageLocationError, ref FError error) {
			FError ae = null;
			Dictionary<string, Item> items = ItemsByNameInDirectory (thePath, null, ref ae);
			if (items == null) {
				if (ae.Code == -26 || ae.Code == -12 || ae.Code == (int)HttpStatusCode.Unauthorized) {
					storageLocationError = ae;
					return false;
				}
				error = ae;
				return null;
			}
			return true;
		}
		public Dictionary<string, Item>  ItemsByNameInDirectory (String thePath, OpDelegate theOD, ref FError error) {
			return _gcs.GetItemsByName (thePath, _bucketIsVersioned, theOD, ref error);
		}

		public Item ItemAtPath(String thePath, OpDelegate theOD, ref FError error)  {
			return _gcs.ItemAtPath(thePath, theOD, ref error);
		}

		public byte[]  ContentsOfFile (String thePath, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
			return ContentsOfFile (thePath, true, theDTD, theOD, ref error);
		}
		/// <summary>
		/// Whole-file read: -1 offset and length go to the client unchanged.
		/// </summary>
		public byte[]  ContentsOfFile (String thePath, bool theRefreshItemIdCacheIfNotFound, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
			return ContentsOfRange (-1, -1, thePath, theDTD, theOD, ref error);
		}

		/// <summary>
		/// ToArray copies out just the bytes written before the stream is disposed; null means the
		/// client reported a failure in error.
		/// </summary>
		public byte[] ContentsOfRange (long offset, long length, String thePath, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
			using (MemoryStream stream = new MemoryStream(Streams.STANDARD_LOH_BUFFER_SIZE)) {
				if (!_gcs.GetContentsOfRangeOfFileAtPath (offset, length, thePath, stream, theDTD, theOD, ref error)) {
					return null;
				}
				return stream.ToArray ();
			}
		}

		/// <summary>
		/// Unlike ContentsOfRange, data goes straight into the caller's stream, and this class does
		/// not clear it first.
		/// </summary>
		public bool ReadContentsOfRange(long offset, long length, String thePath, MemoryStream theOutputStream, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
			return _gcs.GetContentsOfRangeOfFileAtPath (offset, length, thePath, theOutputStream, theDTD, theOD, ref error);
		}

		public Item CreateFile(MemoryStream theStream, string streamDescription, long offset, long length, string thePath, string theStorageClass, DateTime? theLockUntilUtc, MemoryStream theWorkBuffer, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
			return _gcs.CreateOrOverwriteFileAtPath (theStream, offset, length, thePath, theLockUntilUtc, theWorkBuffer, theDTD, theOD, ref error);
		}

		/// <summary>
		/// theVersionIds is a space-separated list, and each non-empty id is removed in turn; the
		/// first failure stops the loop and leaves earlier versions already removed. For example "7
		/// 9" splits into "7", "" and "9", so two removals run. With null or empty ids the file is
		/// removed by path alone.
		/// </summary>
		public bool RemoveFileAtPath(string thePath, string theVersionIds, OpDelegate theOD, ref FError error) {
			if (theVersionIds != null && theVersionIds.Length > 0) {
				foreach (string versionId in theVersionIds.Split(new char[] { ' ' })) {
					if (versionId.Length > 0 && !_gcs.RemoveFileAtPath(thePath, versionId, theOD, ref error)) {
						return false;
					}
				}
			}
			else if (!_gcs.RemoveFileAtPath (thePath, theOD, ref error)) {
				return false;
			}
			return true;
		}

		/// <summary>
		/// This and the next two members answer without contacting storage.
		/// </summary>
		public bool RemoveDirectoryAtPath(string thePath, OpDelegate theOD, ref FError error) {
			return true;
		}

		public ulong? FreeBytesAtPath(String thePath, ref FError error) {
			return UInt64.MaxValue;
		}

		public bool ClearItemIdCache(ref FError error) {
			return true;
		}

		public string GetErrorDomain() {
			return "GoogleCloudStorageItemFSErrorDomain";
		}

		/// <summary>
		/// This and the five members after it are unavailable, each setting a -1 error and
		/// returning null or false.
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

		public bool ReadReparseTagAtPath(String thePath, out uint outReparseTag, OpDelegate theOD, ref FError error) {
			outReparseTag = 0;
			error = new FError(GetErrorDomain(), -1, "ItemFS method not available");
			return false;
		}

		public byte[] ReadReparsePointAtPath(String thePath, out uint outReparseTag, OpDelegate theOD, ref FError error) {
			outReparseTag = 0;
			error = new FError(GetErrorDomain(), -1, "ItemFS method not available");
			return null;
		}

		public FileStream OpenPathForReading(String thePath, OpDelegate theOD, ref FError error) {
			error = new FError(GetErrorDomain(), -1, "ItemFS method not available");
			return null;
		}

		/// <summary>
		/// Unlike the other ItemFS classes here, this one can list deleted items; the flag goes to
		/// the client along with the versioning setting.
		/// </summary>
		public Dictionary<string, Item> ItemsByNameInDirectory(string thePath, bool theIncludeDeletedItems, OpDelegate theOD, ref FError error) {
			return _gcs.GetItemsByName(thePath, _bucketIsVersioned, theIncludeDeletedItems, theOD, ref error);
		}

		/// <summary>
		/// theGeneration selects the stored version, and -1 offset and length request all of it.
		/// </summary>
		public byte[] ContentsOfFileWithGeneration(string thePath, string theGeneration, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
			using (MemoryStream stream = new MemoryStream(Streams.STANDARD_LOH_BUFFER_SIZE)) {
				if (!_gcs.GetContentsOfRangeOfFileAtPathWithGeneration(-1, -1, thePath, theGeneration, stream, theDTD, theOD, ref error)) {
					return null;
				}
				return stream.ToArray();
			}
		}

		public bool RewriteFileAtPath(string thePath, string theGeneration, DateTime? theLockUntilUtc, OpDelegate theOD, ref FError error) {
			return _gcs.RewriteFileAtPath(thePath, theGeneration, theLockUntilUtc, theOD, ref error);
		}

		/// <summary>
		/// Recovery rewrites only the last id of the space-separated list, with no lock date: "101
		/// 205 318" rewrites generation "318".
		/// </summary>
		public bool RecoverDeletedFileAtPath(string thePath, string theVersionIds, OpDelegate theOD, ref FError error) {
			string[] versionIds = theVersionIds.Split(new char[] { ' ' });
			string latestId = versionIds[versionIds.Length - 1];
			return RewriteFileAtPath(thePath, latestId, null, theOD, ref error);
		}
	}
}
