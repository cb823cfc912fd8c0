/*
 * Keeps one process-wide map from bucket name to bucket id, reached through SharedB2BucketIdCache,
 * with each read and write done under a lock on the instance.
 */
using System.Collections.Generic;

namespace Selrinor {
    public class B2BucketIdCache {
        public static B2BucketIdCache SharedB2BucketIdCache {
            get {
                return g_cache;
            }
        }
        
        private Dictionary<string, string> bucketIds = new Dictionary<string, string>();
        
        private B2BucketIdCache() {
        }
        
        public string GetBucketIdForBucketName(string theBucketName) {
            lock(this) {
                if(bucketIds.ContainsKey(theBucketName)) {
                    return bucketIds[theBucketName];
                }
                return null;
            }
        }
        /// <summary>
        /// The parameter order is id before name; a second call for the same name replaces the id,
        /// and entries are never removed.
        /// </summary>
        public void SetBucketIdForBucketName(string theBucketId, string theBucketName) {
            lock(this) {
                bucketIds[theBucketName] = theBucketId;
            }
        }

        private static B2BucketIdCache g_cache = new B2BucketIdCache();
    }
}
