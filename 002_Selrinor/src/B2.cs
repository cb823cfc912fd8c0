/*
 * Gives callers a path-based view of B2 storage in which a path's first segment is a bucket name,
 * and carries out each operation through a request object built with the stored key id and
 * application key. Methods report failure by returning null or false and filling the ref FError,
 * using code -1 for a badly formed path and -2 for a bucket that cannot be resolved. Bucket names
 * become bucket ids through GetBucketIdForBucketName, which consults the shared B2BucketIdCache
 * first and, on a miss, fills it from either the key's allowed-bucket map or a full bucket
 * listing. Listing and upload depend on that id lookup; download and deletion pass path data
 * straight through.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Selrinor {
    public class B2 {
        public static int MinimumRetries => 2;
        public static string GetErrorDomain() {
            return B2Constants.ErrorDomain;
        }
        public static string GetArqUserAgent() {
            return "Arq";
        }
        
        /// <summary>
        /// Sent with every request this object creates; B2ConfigFactory also receives it, and that
        /// class calls it an account id.
        /// </summary>
        private string _keyId;
        private string _applicationKey;
        
        public B2(string theKeyId, string theApplicationKey) {
            _keyId = theKeyId;
            _applicationKey = theApplicationKey;
        }
        
        public bool CreateBucket(string theBucketName, OpDelegate theOD, ref FError error) {
            B2CreateBucketRequest req = new B2CreateBucketRequest(_keyId, _applicationKey, theBucketName);
            return req.CreateBucket(theOD, ref error);
        }
        
        public List<B2Bucket> GetBuckets(OpDelegate theOD, ref FError error) {
            B2ListBucketsRequest req = new B2ListBucketsRequest(_keyId, _applicationKey);
            return req.GetB2Buckets(theOD, ref error);
        }
        
        /// <summary>
        /// A cache hit returns without any request; otherwise one of the two branches below fills
        /// the cache and either returns the id or sets the error.
        /// </summary>
        public string GetBucketIdForBucketName(string theBucketName, OpDelegate theOD, ref FError error) {
            string bucketId = B2BucketIdCache.SharedB2BucketIdCache.GetBucketIdForBucketName(theBucketName);
            if(bucketId != null) {
                return bucketId;
            }
            
            // Backblaze has a concept of "restricted" app keys, whose access can be limited to specified bucket(s).
            // But using list-buckets won't work for restricted app keys - see https://help.backblaze.com/hc/en-us/articles/360052129534
            //
            // A better way that works for restricted app keys *and* unrestricted app keys is to call b2_get_account_info via B2Config,
            // and grab the "allowed" property, which contains buckets that the app key is allowed to access.
            B2Config config = B2ConfigFactory.SharedB2ConfigFactory.AcquireB2Config(_keyId, _applicationKey, theOD, ref error);
            if(config == null) {
                return null;
            }
            Dictionary<string, string> allowedBucketIdsByName = config.AllowedBucketIdsByName;
            // The config goes back to the factory's per-thread slot right after the map is read,
            // and the dictionary reference taken above stays usable. A release must follow a
            // successful acquire on the same thread, which is why the null return above skips it.
            B2ConfigFactory.SharedB2ConfigFactory.ReleaseB2Config(config, _keyId);
            if(allowedBucketIdsByName != null) {
                foreach(var kvp in allowedBucketIdsByName) {
                    // Every allowed bucket is cached, not only the requested one, so later lookups
                    // of the other buckets skip the config fetch; note the argument order, id
                    // first and then name.
                    B2BucketIdCache.SharedB2BucketIdCache.SetBucketIdForBucketName(kvp.Value, kvp.Key);
                }
                // If the bucket is allowed, return the bucket ID; otherwise return an error.
                if(allowedBucketIdsByName.TryGetValue(theBucketName, out bucketId)) {
                    return bucketId;
                } else {
                    // Example: a key restricted to buckets "a" and "b" and asked for "c" gets a
                    // message listing "a, b".
                    error = new FError(GetErrorDomain(), -2, "The B2 application key is restricted to bucket(s) " + string.Join(", ", allowedBucketIdsByName.Keys) + "; it does not have access to bucket '" + theBucketName + "'");
                    return null;
                }
            } else {
                // The application key has no restrictions; it's allowed to access any bucket.
                // So get the ID of theBucketName via b2_list_buckets.

                List<B2Bucket> buckets = this.GetBuckets(theOD, ref error);
                if (buckets == null) {
                    return null;
                }
                // The loop keeps going after a match so that every listed bucket is cached.
                foreach (B2Bucket bucket in buckets) {
                    B2BucketIdCache.SharedB2BucketIdCache.SetBucketIdForBucketName(bucket.BucketId, bucket.BucketName);
                    if (bucket.BucketName.Equals(theBucketName)) {
                        bucketId = bucket.BucketId;
                    }
                }
                // An empty listing or a missing name ends here with -2; a failed listing has
                // already returned above with the error set by GetBuckets.
                if (bucketId == null) {
                    error = new FError(GetErrorDomain(), -2, "bucket '" + theBucketName + "' not found");
                }
                return bucketId;
            }
        }

        /// <summary>
        /// Passes the full path and byte range straight to the download request without resolving a
        /// bucket id; the request writes into theOutBuffer and is given theDTD.
        /// </summary>
        public bool GetContentsOfRangeOfFile(string theFullPath, long offset, long length, System.IO.MemoryStream theOutBuffer, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
            B2DownloadFileRequest req = new B2DownloadFileRequest(_keyId, _applicationKey, theFullPath, offset, length, theOutBuffer, theDTD);
            return req.DownloadFile(theOD, ref error);
        }
        
        public Dictionary<string, Item> GetItemsByName(string theDirectoryPath, OpDelegate theOD, ref FError error) {
            // The root path lists the buckets, each as a directory Item keyed by bucket name.
            if (theDirectoryPath.Equals("/")) {
                List<B2Bucket> buckets = GetBuckets(theOD, ref error);
                if (buckets == null) {
                    return null;
                }
                Dictionary<string, Item> ret = new Dictionary<string, Item>();
                foreach (B2Bucket bucket in buckets) {
                    Item bucketItem = new Item();
                    bucketItem.Name = bucket.BucketName;
                    bucketItem.IsDirectory = true;
                    ret.Add(bucketItem.Name, bucketItem);
                }
                return ret;
            }

            // path is of the form /bucket/path/to/whatever, where "whatever" can be a file or just a path
            string bucketName = null;
            string path = null;
            // Examples: "/photos/2021/a" gives bucket "photos" and path "/2021/a" through match1;
            // "/photos" gives path "/" through match2; "" and "//x" match neither and return error
            // -1.
            System.Text.RegularExpressions.Match match1 = System.Text.RegularExpressions.Regex.Match(theDirectoryPath, "^/([^/]+)(/.*)$");
            System.Text.RegularExpressions.Match match2 = System.Text.RegularExpressions.Regex.Match(theDirectoryPath, "^/([^/]+)$");
            if (match1.Success) {
                bucketName = match1.Groups[1].Value;
                path = match1.Groups[2].Value;
            } else if (match2.Success) {
                // path is only the bucket
                bucketName = match2.Groups[1].Value;
                path = "/";
            } else {
                error = new FError(GetErrorDomain(), -1, "invalid path -- must be of the format /bucket or /bucket/path");
                return null;
            }
            
            string bucketId = GetBucketIdForBucketName(bucketName, theOD, ref error);
            if (bucketId == null) {
                return null;
            }
            // The lister is given the resolved bucket id and the slash-prefixed path from above.
            B2FolderLister folderLister = new B2FolderLister(_keyId, _applicationKey, bucketId, path, -1, null);
            return folderLister.GetItemsByName(theOD, ref error);
        }

        public Item CreateOrOverwriteFileItemAtomically(MemoryStream stream, long offset, long length, string theFullPath, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
            // Unlike GetItemsByName, the object path keeps no leading slash: "/backups/day1/file"
            // gives bucket "backups" and object "day1/file", while "/backups" and "/backups/" fail
            // because .+ needs at least one character after the second slash.
            System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(theFullPath, "^/([^/]+)/(.+)");
            if (!match.Success) {
                error = new FError(GetErrorDomain(), -1, "invalid file path: must begin with bucket name");
                return null;
            }
            string bucketName = match.Groups[1].Value;
            string objectPath = match.Groups[2].Value;
            
            string bucketId = GetBucketIdForBucketName(bucketName, theOD, ref error);
            if (bucketId == null) {
                return null;
            }
            
            B2UploadFileRequest req = new B2UploadFileRequest(_keyId, _applicationKey, bucketId, objectPath, stream, offset, length);
            return req.UploadFile(theDTD, theOD, ref error);
        }
        
        public bool RemoveFileAtPath(string theFullPath, string theFileId, OpDelegate theOD, ref FError error) {
            // Same path rule as upload, but the delete request takes only the object path and
            // theFileId, so no bucket id lookup happens.
            System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(theFullPath, "^/([^/]+)/(.+)");
            if (!match.Success) {
                error = new FError(GetErrorDomain(), -1, "invalid file path: must begin with bucket name");
                return false;
            }
            string objectPath = match.Groups[2].Value;

            B2DeleteFileVersionRequest req = new B2DeleteFileVersionRequest(_keyId, _applicationKey, objectPath, theFileId);
            return req.DeleteFileVersion(theOD, ref error);
        }
    }
}
