/*
 * Serves ItemFS calls through a _b2 client and caches directory listings in an ItemDB opened for
 * the constructor id, so _b2 is asked for a listing only when the cache lookup fails with code
 * -31. Instances come only from New, which yields null when the ItemDB cannot be opened. Listing,
 * lookup, upload and removal hold _lock around their ItemDB work, and listing and upload first
 * make sure the parent directory and its ancestors are cached. Uploads and removals change the
 * cached listing only after the remote call succeeds. Listing, lookup, read, upload and removal
 * first ask the OpDelegate, when given, whether to continue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using log4net;
using System.Reflection;

namespace Selrinor {
	public class B2ItemFS : ItemFS {
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger (MethodBase.GetCurrentMethod ().DeclaringType);

		/// <summary>
		/// A null result, with error set by ItemDB.New, means the item database could not be
		/// opened.
		/// </summary>
		public static B2ItemFS New(long theId, string theKeyId, string theKey, ref FError error) {
			return new B2ItemFS().Init(theId, theKeyId, theKey, ref error);
		}

		public bool? IsObjectLockEnabledForPath (String thePath, ref FError error) {
			return false;
		}

		public bool LockFileAtPath (String thePath, DateTime theLockUntilUtc, OpDelegate theOD, ref FError error) {
			error = new FError(GetErrorDomain(), -1, "object lock not available");
			return false;
		}

		public bool? OAuthTokenIsvalidAtPath(String thePath, ref FError storageLocationError, ref FError error) {
			return true;
		}

		/// <summary>
		/// The parent's listing and those of its ancestors are ensured first. Only then is
		/// theDirectoryPath itself read from the cache or fetched and stored. If the ensure step
		/// fails, items stays null and null is returned.
		/// </summary>
		public Dictionary<string, Item> ItemsByNameInDirectory(string theDirectoryPath, OpDelegate theOD, ref FError error) {
			if (theOD != null && !theOD.OpShouldContinue(ref error)) {
				return null;
			}
			string parentDirPath = Strings.GetStringByDeletingLastPathComponent(theDirectoryPath);
			Dictionary<string, Item> items = null;
			lock (_lock) {
				if (LockedEnsureItemDBIsLoadedFor(parentDirPath, theOD, ref error)) {
					items = LockedItemsByNameInDirectory(theDirectoryPath, theOD, ref error);
				}
			}
			return items;
		}

		public Dictionary<string, Item> ItemsByNameInDirectory(string thePath, bool theIncludeDeletedItems, OpDelegate theOD, ref FError error) {
			if (theIncludeDeletedItems) {
				error = new FError(GetErrorDomain(), -1, "includeDeletedItems not supported for this storage type");
				return null;
			}
			return ItemsByNameInDirectory(thePath, theOD, ref error);
		}

		public byte[] ContentsOfFileWithGeneration(string thePath, string theGeneration, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
			error = new FError(GetErrorDomain(), -1, "generation-aware read not supported for this storage type");
			return null;
		}

		public bool RewriteFileAtPath(string thePath, string theGeneration, DateTime? theLockUntilUtc, OpDelegate theOD, ref FError error) {
			error = new FError(GetErrorDomain(), -1, "rewrite not supported for this storage type");
			return false;
		}

		public bool RecoverDeletedFileAtPath(string thePath, string theVersionIds, OpDelegate theOD, ref FError error) {
			error = new FError(GetErrorDomain(), -1, "recover not supported for this storage type");
			return false;
		}

		/// <summary>
		/// The root path is refused with a -1 error. Otherwise the parent's listing is taken from
		/// the cache or fetched under the lock, and the last component is looked up in it.
		/// </summary>
		public Item ItemAtPath(string thePath, OpDelegate theOD, ref FError error) {
			if (theOD != null && !theOD.OpShouldContinue(ref error)) {
				return null;
			}
			if (thePath.Equals("/")) {
				error = new FError(GetErrorDomain(), -1, "invalid path: " + thePath);
				return null;
			}
			Dictionary<string, Item> items = null;
			string parentDirPath = Strings.GetStringByDeletingLastPathComponent(thePath);
			lock (_lock) {
				items = LockedItemsByNameInDirectory(parentDirPath, theOD, ref error);
			}
			if (items == null) {
				return null;
			}
			string lastPathComponent = Strings.GetLastPathComponent(thePath);
			// A missing name gives code -2 with the path as the message; RemoveFileAtPath relies
			// on this code to treat the file as already gone.
			if (!items.ContainsKey(lastPathComponent)) {
				error = new FError(GetErrorDomain(), -2, thePath);
				return null;
			}
			return items[lastPathComponent];
		}

		public byte[] ContentsOfFile(string thePath, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
			return ContentsOfFile(thePath, true, theDTD, theOD, ref error);
		}
		public byte[] ContentsOfFile(string thePath, bool theRefreshItemIdCacheIfNotFound, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
			// The stream is pre-sized with Streams.STANDARD_LOH_BUFFER_SIZE, but ToArray copies
			// only the bytes written. Offset and length of -1 ask for the whole file.
			using (MemoryStream stream = new MemoryStream(Streams.STANDARD_LOH_BUFFER_SIZE)) {
				if (!ReadContentsOfRange(-1, -1, thePath, stream, theDTD, theOD, ref error)) {
					return null;
				}
				return stream.ToArray();
			}
		}

		public byte[] ContentsOfRange(long offset, long length, String thePath, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
			using (MemoryStream stream = new MemoryStream(Streams.STANDARD_LOH_BUFFER_SIZE)) {
				if (!ReadContentsOfRange(offset, length, thePath, stream, theDTD, theOD, ref error)) {
					return null;
				}
				return stream.ToArray();
			}
		}

		/// <summary>
		/// The caller's stream is emptied and rewound before the download starts, so after a
		/// failure its earlier contents are already gone.
		/// </summary>
		public bool ReadContentsOfRange (long offset, long length, String thePath, MemoryStream theOutputStream, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
			if (theOD != null && !theOD.OpShouldContinue(ref error)) {
				return false;
			}
			Streams.SetLengthAndPositionToZero(theOutputStream);
			if (!_b2.GetContentsOfRangeOfFile(thePath, offset, length, theOutputStream, theDTD, theOD, ref error)) {
				return false;
			}
			return true;
		}

		/// <summary>
		/// The upload comes first, and the returned item is then recorded in the parent directory's
		/// cached listing, loading that listing and its ancestors if needed. If that cache step
		/// fails, null is returned even though the upload has completed.
		/// </summary>
		public Item CreateFile(MemoryStream theStream, string streamDescription, long offset, long length, string thePath, string theStorageClass, DateTime? theLockUntilUtc, MemoryStream theWorkBuffer, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
			if (theOD != null && !theOD.OpShouldContinue(ref error)) {
				return null;
			}
			Item item = _b2.CreateOrOverwriteFileItemAtomically(theStream, offset, length, thePath, theDTD, theOD, ref error);
			if (item == null) {
				return null;
			}

			string parentPath = Strings.GetStringByDeletingLastPathComponent(thePath);
			lock (_lock) {
				if (!LockedEnsureItemDBIsLoadedFor(parentPath, theOD, ref error) || !_itemDB.SetItem(item, thePath, ref error)) {
					return null;
				}
			}

			return item;
		}

		/// <summary>
		/// A file that is not found counts as removed: a lookup error with code -2 is swallowed and
		/// true is returned without calling _b2. Otherwise the remote delete and the cache update
		/// run under the lock, and &amp;&amp; skips the cache update when the delete fails. The
		/// item's ItemId, not theVersionIds, goes to _b2.
		/// </summary>
		public bool RemoveFileAtPath(string thePath, string theVersionIds, OpDelegate theOD, ref FError error) {
			if (theOD != null && !theOD.OpShouldContinue(ref error)) {
				return false;
			}
			FError myErr = null;
			bool ret = true;
			Item item = ItemAtPath(thePath, theOD, ref myErr);
			if (item == null) {
				if (myErr.Code != -2) {
					error = myErr;
					return false;
				}
			} else {
				lock (_lock) {
					ret = _b2.RemoveFileAtPath(thePath, item.ItemId, theOD, ref error) && _itemDB.RemoveItemIfDirectoryIsLoaded(item, thePath, ref error);
				}
			}
			return ret;
		}

		public bool RemoveDirectoryAtPath(string thePath, OpDelegate theOD, ref FError error) {
			return true;
		}

		public ulong? FreeBytesAtPath(String thePath, ref FError error) {
			return UInt64.MaxValue;
		}

		public bool ClearItemIdCache(ref FError error) {
			return _itemDB.RemoveAllRows(ref error);
		}

		public string GetErrorDomain() {
			return "B2ItemFSErrorDomain";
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
		/// Held around ItemDB access in listing, lookup, upload and removal; methods whose names
		/// begin with Locked must be called with it held.
		/// </summary>
		private readonly object _lock = new object();
		private B2 _b2;
		private ItemDB _itemDB;

		private B2ItemFS() {
		}
		/// <summary>
		/// _b2 is created before ItemDB.New. If the database cannot be opened, null is returned and
		/// the instance is dropped, so New does not hand out an object without a cache.
		/// </summary>
		private B2ItemFS Init(long theId, string theKeyId, string theKey, ref FError error) {
			_b2 = new B2(theKeyId, theKey);
			_itemDB = ItemDB.New(theId, ref error);
			if (_itemDB == null) {
				return null;
			}
			return this;
		}

		/// <summary>
		/// Returns true at once when theDirPath's listing is already cached. A miss with any code
		/// other than -31 fails. A -31 miss first ensures the parent, unless theDirPath is "/", and
		/// then loads theDirPath itself. With three uncached levels below a cached root, that means
		/// three remote listings, outermost first.
		/// </summary>
		private bool LockedEnsureItemDBIsLoadedFor(string theDirPath, OpDelegate theOD, ref FError error) {
			FError myErr = null;
			if (_itemDB.ItemsByNameInDirectory(theDirPath, ref myErr) == null) {
				if (myErr.Code != -31) {
					error = myErr;
					return false;
				}

				if (!theDirPath.Equals("/")) {
					string parentPath = Strings.GetStringByDeletingLastPathComponent(theDirPath);
					if(!LockedEnsureItemDBIsLoadedFor(parentPath, theOD, ref error)) {
						return false;
					}
				}

				// The listing itself is discarded; only storing it in the cache matters here.
				if (LockedItemsByNameInDirectory(theDirPath, theOD, ref error) == null) {
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// The cache is tried first. On a -31 miss the listing is fetched through _b2 and stored
		/// with SetItemsByName before it is returned, so a failed store returns null even though
		/// the fetch worked. Other cache errors are passed to error unchanged.
		/// </summary>
		private Dictionary<string, Item> LockedItemsByNameInDirectory(string theDirectoryPath, OpDelegate theOD, ref FError error) {
			FError myErr = null;
			Dictionary<string, Item> items = _itemDB.ItemsByNameInDirectory(theDirectoryPath, ref myErr);
			if (items == null) {
				if (myErr.Code != -31) {
					error = myErr;
					return null;
				}
				items = _b2.GetItemsByName(theDirectoryPath, theOD, ref error);
				if (items == null) {
					return null;
				}
				if (!_itemDB.SetItemsByName(items, theDirectoryPath, ref error)) {
					return null;
				}
			}
			return items;
		}
	}
}
