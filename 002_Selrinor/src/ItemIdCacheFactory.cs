/*
 * Process-wide registry that hands out one ItemIdCache per storage id and root folder id pair,
 * creating it on first request under a lock so concurrent callers share one instance.
 */
using System.Collections.Generic;

namespace Selrinor
{
	public class ItemIdCacheFactory
	{
		public static ItemIdCacheFactory Shared {
			get {
				return _shared;
			}
		}

		public ItemIdCache ItemIdCacheWithId(long theId, string theRootFolderId, ref FError error) {
			// Example: id 7 and root "abc" give key "7:abc".
			string key = theId + ":" + theRootFolderId;
			lock (this) {
				ItemIdCache ret = null;
                if (_itemIdCachesById.ContainsKey(key)) {
					ret = _itemIdCachesById[key];
				} else {
					ret = ItemIdCache.New(theId, theRootFolderId, ref error);
					// Failed creations are not stored, so the next request tries again.
					if (ret == null) {
						return null;
					}
					_itemIdCachesById[key] = ret;
				}
				return ret;
			}
		}
		
		
		#region internal
		private ItemIdCacheFactory() {
		}
		
		private Dictionary<string, ItemIdCache> _itemIdCachesById = new Dictionary<string, ItemIdCache>();
		private static ItemIdCacheFactory _shared = new ItemIdCacheFactory();
		#endregion
	}
}
