/*
 * Presents an Amazon Drive account as a path-based item store. Callers pass slash paths, and each
 * operation turns the path into a drive item id before calling the AmazonDrive client with that
 * id. The path-to-id mapping lives in an ItemIdCache, obtained from a shared factory by account id
 * and root folder id. Every read or change of that cache happens inside lock (_itemIdCache), and
 * the Locked* helpers expect the caller to hold that lock already. Resolving a path first lists
 * any unloaded ancestor directories, so the cache fills in from the root downward. Features the
 * service lacks, such as object lock, versions, generations, stat and reparse data, mostly return
 * false or null with an error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;

namespace Selrinor {
    public class AmazonDriveItemFS : ItemFS {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private long _id;
        private AmazonDrive _amazonDrive;
        /// <summary>
        /// Holds the path-to-id mappings and is also the monitor that every cache access on this
        /// instance locks.
        /// </summary>
        private ItemIdCache _itemIdCache;
        /// <summary>
        /// Root folder id from the endpoint; the path "/" resolves to it with no lookup.
        /// </summary>
        private string _rootFolderId;

        /// <summary>
        /// Returns null with error set when Init fails to build the endpoint or obtain the cache,
        /// so callers must check for null rather than expect an exception.
        /// </summary>
        public static AmazonDriveItemFS New(long theId, string theRefreshToken, OpDelegate theOD, ref FError error) {
            return new AmazonDriveItemFS().Init(theId, theRefreshToken, theOD, ref error);
        }

		/// <summary>
		/// Returns false rather than null, so callers get a definite "no lock" answer with no error
		/// set.
		/// </summary>
		public bool? IsObjectLockEnabledForPath(string thePath, ref FError error) {
			return false;
		}
		
		public bool LockFileAtPath(string thePath, DateTime theLockUntilUtc, OpDelegate theOD, ref FError error) {
			error = new FError(GetErrorDomain(), -1, "object lock not available");
			return false;
		}

        /// <summary>
        /// Answers true for any path without contacting the service, and leaves both error
        /// references untouched.
        /// </summary>
        public bool? OAuthTokenIsvalidAtPath(string thePath, ref FError storageLocationError, ref FError error) {
            return true;
        }
        
        public Dictionary<string, Item> ItemsByNameInDirectory(string thePath, OpDelegate theOD, ref FError error) {
            lock (_itemIdCache) {
                return LockedItemsByNameInDirectory(thePath, theOD, ref error);
            }
        }

        /// <summary>
        /// Only the normal listing is possible here, so a request that includes deleted items fails
        /// before any lookup is made.
        /// </summary>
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
		/// Serves the listing from the cache when the directory is already loaded. Otherwise it
		/// resolves the directory's id, fetches the children from the service and stores them, so
		/// later lookups under this path skip the network. Must run under the cache lock.
		/// </summary>
		private Dictionary<string, Item> LockedItemsByNameInDirectory(string thePath, OpDelegate theOD, ref FError error) {
            if (theOD != null && !theOD.OpShouldContinue(ref error)) {
                return null;
            }

            if (_itemIdCache.DirIsLoaded(thePath)) {
                return _itemIdCache.ItemsByNameInDirectory(thePath, ref error);
            }

            // Resolution errors go into a separate variable. That way a -2 code, which this class
            // treats as an absent path, can yield an empty listing without passing the error on to
            // the caller.
            bool parentIsDir = false;
            FError queryError = null;
            string directoryItemId = LockedItemIdForPath(thePath, out parentIsDir, theOD, ref queryError);
            if (directoryItemId == null) {
                if (queryError.Code != -2) {
                    error = queryError;
                    return null;
                }
                return new Dictionary<string, Item>();
            }
            // Here parentIsDir describes thePath itself, because thePath was resolved directly
            // rather than through its parent.
            if (!parentIsDir) {
                error = new FError(AmazonDriveConstants.ErrorDomain, -1, thePath + " is not a directory");
                return null;
            }

            Dictionary<string, Item> itemsByName = _amazonDrive.ItemsByNameForItemId(directoryItemId, theOD, ref error);
            if (itemsByName == null) {
                return null;
            }

            // If the listing cannot be recorded in the cache, the whole call fails even though the
            // service answered.
            if (!_itemIdCache.SetItemsByName(itemsByName, directoryItemId, thePath, ref error)) {
                return null;
            }

            return itemsByName;
        }

        public Item ItemAtPath(string thePath, OpDelegate theOD, ref FError error) {
            lock (_itemIdCache) {
                return LockedItemAtPath(thePath, theOD, ref error);
            }
        }

        /// <summary>
        /// Root is rejected because it has no parent directory to search in. Only the parent's id
        /// comes from cached listings; the item itself is fetched from the service by name within
        /// that parent.
        /// </summary>
        private Item LockedItemAtPath(string thePath, OpDelegate theOD, ref FError error) {
            if (theOD != null && !theOD.OpShouldContinue(ref error)) {
                return null;
            }

            if (thePath.Equals("/")) {
                error = new FError(GetErrorDomain(), -1, "invalid Amazon Drive path: " + thePath);
                return null;
            }

            string parentPath = Strings.GetStringByDeletingLastPathComponent(thePath);

            bool parentIsDir = false;
            string parentItemId = null;
            parentItemId = LockedItemIdForPath(parentPath, out parentIsDir, theOD, ref error);
            if (parentItemId == null) {
                return null;
            }
            if (!parentIsDir) {
                error = new FError(GetErrorDomain(), -1, "parent of " + thePath + " is not a directory");
                return null;
            }

            return _amazonDrive.ItemInDirectoryItemIdWithName(parentItemId, parentPath, Strings.GetLastPathComponent(thePath), theOD, ref error);
        }

        public byte[] ContentsOfFile(string thePath, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
            return ContentsOfFile(thePath, true, theDTD, theOD, ref error);
        }

        /// <summary>
        /// Resolves the id while holding the lock, then downloads without it, so a long transfer
        /// does not block other path operations on this instance.
        /// </summary>
        public byte[] ContentsOfFile(string thePath, bool theRefreshItemIdCacheIfNotFound, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
            if (theOD != null && !theOD.OpShouldContinue(ref error)) {
                return null;
            }

            bool isDirectory = false;
            string itemId = null;
            lock (_itemIdCache) {
                itemId = LockedItemIdForPath(thePath, out isDirectory, theOD, ref error);
            }

            if (itemId == null) {
                return null;
            }
            if (isDirectory) {
                error = new FError(AmazonDriveConstants.ErrorDomain, -1, "cannot get contents of " + thePath + " because it's a directory");
                return null;
            }

            // The buffer starts with 50,200,000 bytes of capacity. The call passes -1 for both
            // offset and length, where ContentsOfRange passes the caller's values.
            using (MemoryStream os = new MemoryStream(Streams.STANDARD_LOH_BUFFER_SIZE)) {
                if (!_amazonDrive.ReadContentsOfRange(-1, -1, itemId, os, theDTD, theOD, ref error)) {
                    return null;
                }
                return os.ToArray();
            }
        }

        public byte[] ContentsOfRange(long offset, long length, string thePath, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
            using (MemoryStream mos = new MemoryStream(Streams.STANDARD_LOH_BUFFER_SIZE)) {
                if (!ReadContentsOfRange(offset, length, thePath, mos, theDTD, theOD, ref error)) {
                    return null;
                }
                return mos.ToArray();
            }
        }

        public bool ReadContentsOfRange(long offset, long length, string thePath, MemoryStream theOutputStream, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
            if (theOD != null && !theOD.OpShouldContinue(ref error)) {
                return false;
            }
            
            // Emptied first so that a reused output stream ends up holding only the bytes from
            // this read.
            theOutputStream.SetLengthAndPositionToZero();

            bool isDirectory = false;
            string itemId = null;
            lock (_itemIdCache) {
                itemId = LockedItemIdForPath(thePath, out isDirectory, theOD, ref error);
            }

            if (itemId == null) {
                return false;
            }
            if (isDirectory) {
                error = new FError(AmazonDriveConstants.ErrorDomain, -1, "cannot get contents of " + thePath + " because it's a directory");
                return false;
            }

            if (!_amazonDrive.ReadContentsOfRange(offset, length, itemId, theOutputStream, theDTD, theOD, ref error)) {
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// Works in four steps. It resolves the parent, creating missing directories when
        /// resolution reports -2. It then makes sure the parent's listing is cached, uploads
        /// without holding the lock, and finally records the id in the cache. For a new file,
        /// ItemId is replaced with the value InsertItem returns.
        /// </summary>
        public Item CreateFile(MemoryStream theStream, string streamDescription, Int64 offset, Int64 length, string thePath, string theStorageClass, DateTime? theLockUntilUtc, MemoryStream theWorkBuffer, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
            if (theOD != null && !theOD.OpShouldContinue(ref error)) {
                return null;
            }

            string parentPath = Strings.GetStringByDeletingLastPathComponent(thePath);

            bool parentIsDir = false;
            FError parentPathExistsError = null;
            string parentItemId = null;
            lock (_itemIdCache) {
                parentItemId = LockedItemIdForPath(parentPath, out parentIsDir, theOD, ref parentPathExistsError);
            }
            if (parentItemId == null) {
                // Any code other than -2 means the parent could not be checked at all, so the
                // upload is abandoned with that error.
                if (parentPathExistsError.Code != -2) {
                    error = parentPathExistsError;
                    return null;
                } else {
                    // They don't yet exist? Create them.
                    lock (_itemIdCache) {
                        parentItemId = LockedCreateDirectory(parentPath, theOD, ref error);
                    }
                    if (parentItemId == null) {
                        return null;
                    }
                }
            }

            lock (_itemIdCache) {
                // Loads the parent's listing into the cache, or finds it already there, so the
                // parent is a loaded directory by the time the cache is updated below.
                if (LockedItemsByNameInDirectory(parentPath, theOD, ref error) == null) {
                    return null;
                }
            }

            string lastPathComponent = Strings.GetLastPathComponent(thePath);
            bool didReplaceExisting = false;
            // The upload itself runs outside the lock. The cache updates that follow take the
            // lock again.
            Item item = _amazonDrive.CreateFile(theStream, streamDescription, offset, length, lastPathComponent, parentItemId, theWorkBuffer, ref didReplaceExisting, theDTD, theOD, ref error);
            if (item == null) {
                return null;
            }
            
            lock (_itemIdCache) {
                // If the service reports that it overwrote an existing file with that name, only
                // the cached id for thePath is updated. Otherwise a new entry is inserted under
                // parentItemId.
                if (didReplaceExisting) {
                    if (!_itemIdCache.UpdateItemIdForPath(item.ItemId, thePath, ref error)) {
                        return null;
                    }
                } else {
                    item.ItemId = _itemIdCache.InsertItem(item, parentItemId, thePath, ref error);
                    if (item.ItemId == null) {
                        return null;
                    }
                }
            }

            return item;
        }

        public bool RemoveFileAtPath(string thePath, string theVersionIds, OpDelegate theOD, ref FError error) {
            lock (_itemIdCache) {
                return LockedRemoveFileAtPath(thePath, theVersionIds, theOD, ref error);
            }
        }

        /// <summary>
        /// A path that resolves with -2 counts as already removed and returns true. Otherwise the
        /// item is deleted on the service first and only then dropped from the cache, so a failed
        /// service call leaves the cache entry in place.
        /// </summary>
        private bool LockedRemoveFileAtPath(string thePath, string theVersionIds, OpDelegate theOD, ref FError error) {
            if (theOD != null && !theOD.OpShouldContinue(ref error)) {
                return false;
            }
            bool isDirectory;
            FError pathExistsError = null;
            string itemId = LockedItemIdForPath(thePath, out isDirectory, theOD, ref pathExistsError);
            if (itemId == null) {
                if (pathExistsError.Code != -2) {
                    error = pathExistsError;
                    return false;
                }
            } else {
                if (!_amazonDrive.RemoveItemId(itemId, theOD, ref error)) {
                    return false;
                }
                if (!_itemIdCache.RemoveFile(thePath, ref error)) {
                    return false;
                }
            }
            return true;
        }

        public bool RemoveDirectoryAtPath(string thePath, OpDelegate theOD, ref FError error) {
            lock (_itemIdCache) {
                return LockedRemoveDirectoryAtPath(thePath, theOD, ref error);
            }
        }

        /// <summary>
        /// Follows the same flow as LockedRemoveFileAtPath, but drops the cache entry through
        /// RemoveDir instead of RemoveFile.
        /// </summary>
        private bool LockedRemoveDirectoryAtPath(string thePath, OpDelegate theOD, ref FError error) {
            if (theOD != null && !theOD.OpShouldContinue(ref error)) {
                return false;
            }

            log.Debug("deleting Amazon Drive directory " + thePath);
            bool isDirectory = false;
            FError pathExistsError = null;
            string itemId = LockedItemIdForPath(thePath, out isDirectory, theOD, ref pathExistsError);
            if (itemId == null) {
                if (pathExistsError.Code != -2) {
                    error = pathExistsError;
                    return false;
                }
            } else {
                if (!_amazonDrive.RemoveItemId(itemId, theOD, ref error)) {
                    return false;
                }
                if (!_itemIdCache.RemoveDir(thePath, ref error)) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// thePath is not used. The result is the account's free space as reported by the service,
        /// converted to unsigned.
        /// </summary>
        public UInt64? FreeBytesAtPath(string thePath, ref FError error) {
            Int64? available = _amazonDrive.FreeBytes(ref error);
            if (available == null) {
                return null;
            }
            return (UInt64?)available;
        }

        /// <summary>
        /// Runs under the lock so that no path lookup can use the cache while it is being
        /// destroyed.
        /// </summary>
        public bool ClearItemIdCache(ref FError error) {
            lock (_itemIdCache) {
                return _itemIdCache.DestroySelf(ref error);
            }
        }

        /// <summary>
        /// This method and the five after it fail for every input with code -1 in this class's
        /// error domain. The reparse methods set their out tag to 0 first because C# requires out
        /// parameters to be assigned.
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

        /// <summary>
        /// Private, so instances come only from New, which runs Init.
        /// </summary>
        private AmazonDriveItemFS() : base() {
        }

        private string GetErrorDomain() {
            return "AmazonDriveItemFSErrorDomain";
        }

        /// <summary>
        /// Builds the endpoint from the refresh token, then builds the client from the token and
        /// endpoint. It then takes the cache keyed by theId and the endpoint's root folder id.
        /// Returns null on any failure, and New passes that null on.
        /// </summary>
        private AmazonDriveItemFS Init(long theId, string theRefreshToken, OpDelegate theOD, ref FError error) {
            _id = theId;
            AmazonDriveEndpoint endpoint = AmazonDriveEndpoint.New(theId, theRefreshToken, theOD, ref error);
            if (endpoint == null) {
                return null;
            }
            _amazonDrive = new AmazonDrive(theRefreshToken, endpoint);
            _rootFolderId = endpoint.RootFolderId;
            _itemIdCache = ItemIdCacheFactory.Shared.ItemIdCacheWithId(theId, _rootFolderId, ref error);
            if (_itemIdCache == null) {
                return null;
            }

            return this;
        }

        /// <summary>
        /// Returns the id of the directory at thePath, creating it and any missing ancestors.
        /// Recursion climbs to the nearest existing ancestor and creates directories on the way
        /// back down. For /a/b/c with only /a present, it creates b inside /a, then c inside /a/b.
        /// A path that exists but is not a directory gives an error. Must run under the cache lock.
        /// </summary>
        private string LockedCreateDirectory(string thePath, OpDelegate theOD, ref FError error) {
            FError pathError = null;

            bool isDir = false;
            string itemId = LockedItemIdForPath(thePath, out isDir, theOD, ref pathError);
            if (itemId == null) {
                if (pathError.Code != -2) {
                    error = pathError;
                    return null;
                }

                string parentPath = Strings.GetStringByDeletingLastPathComponent(thePath);
                string parentItemId = LockedCreateDirectory(parentPath, theOD, ref error);
                if (parentItemId == null) {
                    return null;
                }
                string directoryName = Strings.GetLastPathComponent(thePath);

                itemId = _amazonDrive.CreateDirectory(directoryName, parentItemId, theOD, ref error);
                if (itemId == null) {
                    return null;
                }
                
                // Amazon Drive needs a moment before the new directory can be relied upon.
                DateTime startTime = DateTime.UtcNow;

                log.Debug("wait a second");
                // The one-second pause happens while the cache lock is held, so other path
                // operations on this instance wait for it too.
                Thread.Sleep(1000);

                // will not already have directory amongst parentItemIdsByName! so add it manually:
                Item item = new Item();
                item.ItemId = itemId;
                item.Name = Strings.GetLastPathComponent(thePath);
                item.IsDirectory = true;
                item.CreatedDateUtc = startTime;

                // The id that InsertItem returns becomes the result of this method.
                itemId = _itemIdCache.InsertItem(item, parentItemId, thePath, ref error);
                if (itemId == null) {
                    return null;
                }
            } else if (!isDir) {
                error = new FError(GetErrorDomain(), -1, "cannot create directory: " + thePath + " already exists and is not a directory");
                return null;
            }

            return itemId;
        }

        /// <summary>
        /// Maps a path to an item id and sets outIsDirectory. For any path other than root, the
        /// parent's listing is loaded first, and that recurses. For /a/b/c with nothing cached, it
        /// lists the root, then /a, then /a/b, each time through LockedItemsByNameInDirectory
        /// calling back here for that directory's own id. The answer then comes from
        /// SelectItemIdForPath, and callers read a -2 code from it as a missing path.
        /// </summary>
        private string LockedItemIdForPath(string thePath, out bool outIsDirectory, OpDelegate theOD, ref FError error) {
            outIsDirectory = false;

            if (thePath.Equals("/")) {
                // special 'root' path
                outIsDirectory = true;
                return _rootFolderId;
            }

            string parentPath = Strings.GetStringByDeletingLastPathComponent(thePath);

            if (!_itemIdCache.DirIsLoaded(parentPath)) {
                log.Debug("itemidForPath(" + thePath + "): querying contents of " + thePath + " because cache not loaded");
                if (LockedItemsByNameInDirectory(parentPath, theOD, ref error) == null) {
                    return null;
                }
            }
            return _itemIdCache.SelectItemIdForPath(thePath, ref outIsDirectory, ref error);
        }
    }
}
