/*
 * Hands out one ItemDB per id, creating it on first request and reusing it later. A lock makes
 * concurrent callers share one instance and database queue; a failed creation is not stored.
 */
using System.Collections.Generic;

namespace Selrinor
{
	public class ItemDBFactory
	{
		private static ItemDBFactory _shared = new ItemDBFactory();
		
		private Dictionary<long, ItemDB> _itemDBsById = new Dictionary<long, ItemDB>();
		
		#region Singleton
		public static ItemDBFactory Shared {
			get {
				return _shared;
			}
		}

		private ItemDBFactory() {}
		#endregion

		public ItemDB ItemDBWithId(long theId, ref FError error) {
			lock(this) {
				if (!_itemDBsById.ContainsKey(theId)) {
					ItemDB itemDB = ItemDB.New(theId, ref error);
					if (itemDB == null) {
						return null;
					}
					_itemDBsById[theId] = itemDB;
				}
				return _itemDBsById[theId];
			}
		}
	}
}
