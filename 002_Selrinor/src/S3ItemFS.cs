using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Selrinor {
    /// <summary>
    /// Item store over an S3 or S3-compatible service, signed with signature version 4. Paths
    /// are "/bucket/path/to/object". In a versioned bucket, listings merge an object's versions
    /// into one item whose VersionIds lists them oldest first, and a deleted object can be
    /// recovered by removing its newest delete marker.
    /// </summary>
    public class S3ItemFS : ItemFS {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private S3Service _s3;
        private bool _bucketIsVersioned;

        public S3ItemFS(string theHost, long? thePort, bool theUseSSL, string theAccessKey, string theSecretKey, string theRegionName, bool theUsePathStyle, bool theBucketIsVersioned) {
            _s3 = new S3Service(new SignatureV4AuthorizationProvider(theAccessKey, theSecretKey, theRegionName), theHost, thePort, theUseSSL, theUsePathStyle);
            _bucketIsVersioned = theBucketIsVersioned;
        }

        public string GetErrorDomain() {
            return "S3ItemFSErrorDomain";
        }

        public Dictionary<string, Item> ItemsByNameInDirectory(string thePath, OpDelegate theOD, ref FError error) {
            return _s3.GetItemsByName(thePath, _bucketIsVersioned, theOD, ref error);
        }

        public Dictionary<string, Item> ItemsByNameInDirectory(string thePath, bool theIncludeDeletedItems, OpDelegate theOD, ref FError error) {
            return _s3.GetItemsByName(thePath, _bucketIsVersioned, theIncludeDeletedItems, theOD, ref error);
        }

        public Item ItemAtPath(string thePath, OpDelegate theOD, ref FError error) {
            return _s3.ItemAtPath(thePath, theOD, ref error);
        }

        public byte[] ContentsOfFile(string thePath, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
            return _s3.ContentsOfFile(thePath, theDTD, theOD, ref error);
        }

        /// <summary>
        /// There is no item-id cache, so the refresh flag changes nothing.
        /// </summary>
        public byte[] ContentsOfFile(string thePath, bool theRefreshItemIdCacheIfNotFound, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
            return _s3.ContentsOfFile(thePath, theDTD, theOD, ref error);
        }

        public byte[] ContentsOfRange(long offset, long length, string thePath, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
            return _s3.ContentsOfRangeOfFile(offset, length, thePath, theDTD, theOD, ref error);
        }

        public bool ReadContentsOfRange(long offset, long length, string thePath, MemoryStream theOutputStream, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
            return _s3.ReadContentsOfRangeOfFile(offset, length, thePath, theOutputStream, theDTD, theOD, ref error);
        }

        public Item CreateFile(MemoryStream theStream, string theStreamDescription, long offset, long length, string thePath, string theStorageClass, DateTime? theLockUntilUtc, MemoryStream theWorkBuffer, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
            return _s3.CreateFile(theStream, offset, length, thePath, theStorageClass, theLockUntilUtc, theDTD, theOD, ref error);
        }

        /// <summary>
        /// With version ids, removes each of those versions; without, removes the object (and in
        /// a versioned bucket all its versions, as S3Service does).
        /// </summary>
        public bool RemoveFileAtPath(string thePath, string theVersionIds, OpDelegate theOD, ref FError error) {
            if (string.IsNullOrEmpty(theVersionIds)) {
                return _s3.RemoveFile(thePath, theOD, ref error);
            }
            foreach (string versionId in theVersionIds.Split(' ')) {
                if (versionId.Length > 0 && !_s3.RemoveFile(thePath, versionId, theOD, ref error)) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// S3 has no directories, only key prefixes, so there is nothing to remove.
        /// </summary>
        public bool RemoveDirectoryAtPath(string thePath, OpDelegate theOD, ref FError error) {
            return true;
        }

        public ulong? FreeBytesAtPath(string thePath, ref FError error) {
            return UInt64.MaxValue;
        }

        public bool ClearItemIdCache(ref FError error) {
            return true;
        }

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

        public byte[] ContentsOfFileWithGeneration(string thePath, string theGeneration, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
            error = new FError(GetErrorDomain(), -1, "ItemFS method not available");
            return null;
        }

        public bool RewriteFileAtPath(string thePath, string theGeneration, DateTime? theLockUntilUtc, OpDelegate theOD, ref FError error) {
            error = new FError(GetErrorDomain(), -1, "ItemFS method not available");
            return false;
        }

        /// <summary>
        /// theVersionIds lists the object's versions oldest first, so the last one is the delete
        /// marker that hides it; removing that version makes the previous one current again.
        /// </summary>
        public bool RecoverDeletedFileAtPath(string thePath, string theVersionIds, OpDelegate theOD, ref FError error) {
            string[] versionIds = (theVersionIds ?? "").Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (versionIds.Length == 0) {
                error = new FError(GetErrorDomain(), -1, "no version ids to recover " + thePath);
                return false;
            }
            string deleteMarker = versionIds[versionIds.Length - 1];
            log.Info("recovering " + thePath + " by removing delete marker " + deleteMarker);
            return _s3.RemoveFile(thePath, deleteMarker, theOD, ref error);
        }

        /// <summary>
        /// Asks about the bucket, the first component of thePath.
        /// </summary>
        public bool? IsObjectLockEnabledForPath(string thePath, ref FError error) {
            List<string> components = Strings.GetPathComponents(thePath);
            if (components.Count == 0) {
                error = new FError(GetErrorDomain(), -1, "path has no bucket name: " + thePath);
                return null;
            }
            return _s3.IsObjectLockEnabledForS3BucketName(components[0], null, ref error);
        }

        public bool LockFileAtPath(string thePath, DateTime theLockUntilUtc, OpDelegate theOD, ref FError error) {
            return _s3.LockFileAtPath(thePath, theLockUntilUtc, theOD, ref error);
        }

        /// <summary>
        /// S3 uses access keys, not OAuth tokens; there is no token to go stale.
        /// </summary>
        public bool? OAuthTokenIsvalidAtPath(string thePath, ref FError storageLocationError, ref FError error) {
            return true;
        }
    }
}
