/*
 * Implements ItemFS on top of a PCloud client by translating slash paths into service item ids
 * held in an ItemIdCache. The cache object doubles as the lock: public entry points take it and
 * call Locked* helpers that expect it to be held already. Path resolution loads a parent
 * directory's listing from the service when the cache lacks it. Resolving a deep path therefore
 * recurses upward until it reaches a loaded directory or one of the two fixed ids. Writes create
 * missing parent folders, and uploads, folder creation and deletions are mirrored into the cache;
 * most optional features report EIO.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using log4net;

namespace Selrinor
{
    public class PCloudItemFS : ItemFS
    {
        /// <summary>
        /// Maps paths to item ids and caches listings. It is also the monitor for the Locked*
        /// methods, which must only run while it is held.
        /// </summary>
        private ItemIdCache _itemIdCache;
        /// <summary>
        /// Uploads and downloads call this client outside the cache lock; listings, folder creation
        /// and deletions call it while the lock is held.
        /// </summary>
        private PCloud _pCloud;
        /// <summary>
        /// Builds the client and fetches the cache for theId from the shared ItemIdCacheFactory,
        /// passing "root". If the cache lookup fails, null is returned with error set.
        /// </summary>
        public static PCloudItemFS New(long theId, string theAccessToken, string theHostname, ref FError error)
        {
            PCloud pCloud = new PCloud(theAccessToken, theHostname);
            ItemIdCache itemIdCache = ItemIdCacheFactory.Shared.ItemIdCacheWithId(theId, "root", ref error);
            if (itemIdCache == null)
            {
                return null;
            }
            return new PCloudItemFS(pCloud, itemIdCache);
        }


        public bool? IsObjectLockEnabledForPath(string thePath, ref FError error)
        {
            return false;
        }

        public bool LockFileAtPath(string thePath, DateTime theLockUntilUtc, OpDelegate theOD, ref FError error)
        {
            error = new FError(GetErrorDomain(), POSIXErrorCode.EIO, "object lock not available");
            return false;
        }

        public bool? OAuthTokenIsvalidAtPath(string thePath, ref FError storageLocationError, ref FError error)
        {
            // Probes the token by listing thePath. A failure coded EAUTH or 401 goes to
            // storageLocationError and the answer is false. Any other failure goes to error and
            // the answer is null (unknown). A successful listing means true.
            FError ignore = null;
            if (ItemsByNameInDirectory(thePath, null, ref ignore) == null)
            {
                if (ignore.Code == POSIXErrorCode.EAUTH || ignore.Code == 401)
                {
                    storageLocationError = ignore;
                    return false;
                }
                error = ignore;
                return null;
            }
            return true;
        }

        #region ItemFS

        public Dictionary<string, Item> ItemsByNameInDirectory(string thePath, OpDelegate theOD, ref FError error)
        {
            lock (_itemIdCache)
            {
                return LockedItemsByNameInDirectory(thePath, theOD, ref error);
            }
        }

        public Dictionary<string, Item> ItemsByNameInDirectory(string thePath, bool theIncludeDeletedItems, OpDelegate theOD, ref FError error)
        {
            // Deleted items cannot be listed. Passing true fails with EIO; passing false uses the
            // plain listing.
            if (theIncludeDeletedItems)
            {
                error = new FError(GetErrorDomain(), POSIXErrorCode.EIO, "includeDeletedItems not supported for this storage type");
                return null;
            }
            return ItemsByNameInDirectory(thePath, theOD, ref error);
        }
 
        public byte[] ContentsOfFileWithGeneration(string thePath, string theGeneration, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error)
        {
            error = new FError(GetErrorDomain(), POSIXErrorCode.EIO, "generation-aware read not supported for this storage type");
            return null;
        }

        public bool RewriteFileAtPath(string thePath, string theGeneration, DateTime? theLockUntilUtc, OpDelegate theOD, ref FError error)
        {
            error = new FError(GetErrorDomain(), POSIXErrorCode.EIO, "rewrite not supported for this storage type");
            return false;
        }

        public bool RecoverDeletedFileAtPath(string thePath, string theVersionIds, OpDelegate theOD, ref FError error)
        {
            error = new FError(GetErrorDomain(), POSIXErrorCode.EIO, "recover not supported for this storage type");
            return false;
        }
        #endregion

        #region I/O
        /// <summary>
        /// Returns the cached listing when the directory is loaded. Otherwise it resolves the
        /// directory's id, fetches the listing from the service and stores it under both dirId and
        /// thePath. A missing directory (ENOENT) yields an empty map rather than an error, and
        /// nothing is cached for it.
        /// </summary>
        private Dictionary<string, Item> LockedItemsByNameInDirectory(string thePath, OpDelegate theOD, ref FError error)
        {
            if (theOD != null && !theOD.OpShouldContinue(ref error))
            {
                return null;
            }
            if (_itemIdCache.DirIsLoaded(thePath))
            {
                return _itemIdCache.ItemsByNameInDirectory(thePath, ref error);
            }

            bool outIsDirectory = false;
            // A separate error holder lets ENOENT be absorbed without writing to the caller's
            // error.
            FError itemIdForPathError = null;
            string dirId = LockedItemIdForPath(thePath, out outIsDirectory, theOD, ref itemIdForPathError);
            if (dirId == null)
            {
                if (itemIdForPathError.Code != POSIXErrorCode.ENOENT)
                {
                    error = itemIdForPathError;
                    return null;
                }
                // Directory doesn't exist, just return empty dictionary.
                return new Dictionary<string, Item>();
            }
            if (!outIsDirectory)
            {
                error = new FError(GoogleDriveConstants.ErrorDomain, POSIXErrorCode.EIO, thePath + " is not a directory");
                return null;
            }
            Dictionary<string, Item> ret = _pCloud.GetItemsByName(dirId, theOD, ref error);
            if (ret == null)
            {
                return null;
            }

            // The listing is returned only if it could also be stored in the cache; a cache
            // failure discards it.
            if (!_itemIdCache.SetItemsByName(ret, dirId, thePath, ref error))
            {
                return null;
            }
            return ret;
        }
        #endregion

        #region reading
        public Item ItemAtPath(string thePath, OpDelegate theOD, ref FError error)
        {
            lock (_itemIdCache)
            {
                return LockedItemAtPath(thePath, theOD, ref error);
            }
        }
        /// <summary>
        /// Rejects "/" because it has no parent to search in. Otherwise it resolves the parent's
        /// id, which may load the parent listing into the cache. It then asks the service for the
        /// named entry inside that parent instead of reading the entry from the cache.
        /// </summary>
        private Item LockedItemAtPath(string thePath, OpDelegate theOD, ref FError error)
        {
            if (theOD != null && !theOD.OpShouldContinue(ref error))
            {
                return null;
            }
            if (thePath.Equals("/"))
            {
                error = new FError(GetErrorDomain(), POSIXErrorCode.EIO, "invalid Google Drive path: " + thePath);
                return null;
            }

            bool outIsDirectory = false;
            string parentPath = Strings.GetStringByDeletingLastPathComponent(thePath);
            string parentItemId = LockedItemIdForPath(parentPath, out outIsDirectory, theOD, ref error);
            if (parentItemId == null)
            {
                return null;
            }
            if (!outIsDirectory)
            {
                error = new FError(GoogleDriveConstants.ErrorDomain, POSIXErrorCode.EIO, parentPath + " is not a directory");
                return null;
            }
            return _pCloud.ItemInDirectoryItemId(parentItemId, Strings.GetLastPathComponent(thePath), theOD, ref error);
        }

        public byte[] ContentsOfFile(string thePath, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error)
        {
            // Both overloads read the whole file by passing -1 for both offset and length.
            return ContentsOfFile(thePath, true, theDTD, theOD, ref error);
        }
        public byte[] ContentsOfFile(string thePath, bool theRefreshItemIdCacheIfNotFound, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error)
        {
            return ContentsOfRange(-1, -1, thePath, theDTD, theOD, ref error);
        }
        public byte[] ContentsOfRange(long offset, long length, string thePath, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error)
        {
            using (MemoryStream baos = new MemoryStream())
            {
                if (!ReadContentsOfRange(offset, length, thePath, baos, theDTD, theOD, ref error))
                {
                    return null;
                }
                return baos.ToArray();
            }
        }

        #region nonthreadsafe
        /// <summary>
        /// Only the path-to-id lookup holds the cache lock. The transfer itself runs after the lock
        /// is released, using the id obtained under it.
        /// </summary>
        public bool ReadContentsOfRange(long offset, long length, string thePath, MemoryStream theOutputStream, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error)
        {
            if (theOD != null && !theOD.OpShouldContinue(ref error))
            {
                return false;
            }

            Streams.SetLengthAndPositionToZero(theOutputStream);

            bool outIsDirectory = false;
            string itemId = null;
            lock (_itemIdCache)
            {
                itemId = LockedItemIdForPath(thePath, out outIsDirectory, theOD, ref error);
            }
            if (itemId == null)
            {
                return false;
            }
            // Directories also resolve to ids, so a successful lookup is not enough; directories
            // are refused here.
            if (outIsDirectory)
            {
                error = new FError(GoogleDriveConstants.ErrorDomain, POSIXErrorCode.EIO, "cannot get contents of " + thePath + " because it's a directory");
                return false;
            }

            if (!_pCloud.GetContentsOfRangeOfFileItem(itemId, offset, length, thePath, theOutputStream, theDTD, theOD, ref error))
            {
                return false;
            }
            return true;
        }
        #endregion
        #endregion

        #region helpers
        /// <summary>
        /// The caller must hold the cache lock. "/" and "/me" map to the fixed ids "0" and "root"
        /// and are reported as directories without consulting the cache. Any other path is looked
        /// up in the cache after its parent listing has been loaded. Example: for /a/b.txt with /a
        /// not loaded, /a is listed first, and that in turn resolves /a through the listing of "/".
        /// </summary>
        private string LockedItemIdForPath(string thePath, out bool outIsDirectory, OpDelegate theOD, ref FError error)
        {
            outIsDirectory = false;
            if (thePath.Equals("/"))
            {
                outIsDirectory = true;
                return "0";
            }
            if (thePath.Equals("/me"))
            {
                outIsDirectory = true;
                return "root";
            }

            // Query dir if path not known.
            string dirPath = Strings.GetStringByDeletingLastPathComponent(thePath);
            if (!_itemIdCache.DirIsLoaded(dirPath))
            {
                log.Debug("itemidForPath(" + thePath + "): querying contents of " + thePath + " because cache not loaded");
                // Only success matters here. The returned map is not used; the lookup below goes
                // through the cache.
                Dictionary<string, Item> items = LockedItemsByNameInDirectory(dirPath, theOD, ref error);
                if (items == null)
                {
                    return null;
                }
            }
            return _itemIdCache.SelectItemIdForPath(thePath, ref outIsDirectory, ref error);
        }
        #endregion

        #region writing

        /// <summary>
        /// Resolves or creates the parent folder, then lists it to learn whether thePath already
        /// has an item, then uploads without the lock held. Finally it records the result in the
        /// cache: an existing path gets its id updated, and a new one is inserted. The lock is
        /// taken separately for each step, so other threads can run between them.
        /// </summary>
        public Item CreateFile(MemoryStream theStream, string streamDescription, long offset, long length, string thePath, string theStorageClass, DateTime? theLockUntilUtc, MemoryStream theWorkBuffer, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error)
        {
            if (theOD != null && !theOD.OpShouldContinue(ref error))
            {
                return null;
            }
            string dirPath = Strings.GetStringByDeletingLastPathComponent(thePath);

            bool isDir = false;
            string parentItemId = null;
            FError parentItemIdError = null;
            lock (_itemIdCache)
            {
                parentItemId = LockedItemIdForPath(dirPath, out isDir, theOD, ref parentItemIdError);
            }
            if (parentItemId == null)
            {
                // Only a missing parent triggers folder creation; other lookup errors are returned
                // unchanged.
                if (parentItemIdError.Code != POSIXErrorCode.ENOENT)
                {
                    error = parentItemIdError;
                    return null;
                }
                lock (_itemIdCache)
                {
                    parentItemId = LockedCreateDirectory(dirPath, theOD, ref error);
                }
                if (parentItemId == null)
                {
                    return null;
                }
            }
            
            // Listing after the parent is known reveals whether an entry with the same name
            // already exists, which decides between update and insert below.
            Dictionary<string, Item> curItemsByName = null;
            lock (_itemIdCache)
            {
                curItemsByName = LockedItemsByNameInDirectory(dirPath, theOD, ref error);
            }
            if (curItemsByName == null)
            {
                return null;
            }
            string itemName = Strings.GetLastPathComponent(thePath);
            string curItemId = null;
            if (curItemsByName.ContainsKey(itemName))
            {
                curItemId = curItemsByName[itemName].ItemId;
            }

            log.Debug("creating GDrive file " + thePath);
            Item item = _pCloud.CreateFile(theStream, streamDescription, offset, length, itemName, parentItemId, thePath, theWorkBuffer, theDTD, theOD, ref error);
            if (item == null)
            {
                return null;
            }
            // Update the cache
            lock (_itemIdCache)
            {
                if (curItemId != null)
                {
                    if (!_itemIdCache.UpdateItemIdForPath(item.ItemId, thePath, ref error))
                    {
                        return null;
                    }
                }
                else
                {
                    // The Item's id is replaced with the one InsertItem returns, and a null result
                    // fails the whole call.
                    item.ItemId = _itemIdCache.InsertItem(item, parentItemId, thePath, ref error);
                    if (item.ItemId == null)
                    {
                        return null;
                    }
                }
            }
            return item;
        }
        #endregion

        #region removal
        public bool RemoveFileAtPath(string thePath, string theVersionIds, OpDelegate theOD, ref FError error)
        {
            lock (_itemIdCache)
            {
                return LockedRemoveFileAtPath(thePath, theVersionIds, theOD, ref error);
            }
        }
        /// <summary>
        /// The caller holds the lock. A path that does not resolve (ENOENT) counts as already
        /// removed and returns true. Otherwise the service delete runs before the cache entry is
        /// dropped, so a failed delete leaves the cache still describing the existing item.
        /// </summary>
        private bool LockedRemoveFileAtPath(string thePath, string theVersionIds, OpDelegate theOD, ref FError error)
        {
            if (theOD != null && !theOD.OpShouldContinue(ref error))
            {
                return false;
            }

            bool isDirectory = false;
            FError itemIdForPathError = null;
            string fileItemId = LockedItemIdForPath(thePath, out isDirectory, theOD, ref itemIdForPathError);
            if (fileItemId == null)
            {
                if (itemIdForPathError.Code != POSIXErrorCode.ENOENT)
                {
                    error = itemIdForPathError;
                    return false;
                }
                log.Debug("Google Drive file not found: " + thePath);
            }
            else
            {
                if (!_pCloud.DeleteFile(fileItemId, theOD, ref error))
                {
                    return false;
                }
                if (!_itemIdCache.RemoveFile(thePath, ref error))
                {
                    return false;
                }
            }
            return true;
        }

    
        public bool RemoveDirectoryAtPath(string thePath, OpDelegate theOD, ref FError error)
        {
            lock (_itemIdCache)
            {
                return LockedRemoveDirectoryAtPath(thePath, theOD, ref error);
            }
        }
        /// <summary>
        /// Same flow as LockedRemoveFileAtPath, applied to folders through DeleteFolder and
        /// RemoveDir.
        /// </summary>
        private bool LockedRemoveDirectoryAtPath(string thePath, OpDelegate theOD, ref FError error)
        {
            if (theOD != null && !theOD.OpShouldContinue(ref error))
            {
                return false;
            }
            bool isDirectory = false;
            FError itemIdForPathError = null;
            string dirItemId = LockedItemIdForPath(thePath, out isDirectory, theOD, ref itemIdForPathError);
            if (dirItemId == null)
            {
                if (itemIdForPathError.Code != POSIXErrorCode.ENOENT)
                {
                    error = itemIdForPathError;
                    return false;
                }
                log.Debug("Google Drive directory not found: " + thePath);
            }
            else
            {
                if (!_pCloud.DeleteFolder(dirItemId, theOD, ref error))
                {
                    return false;
                }
                if (!_itemIdCache.RemoveDir(thePath, ref error))
                {
                    return false;
                }
            }
            return true;
        }
        #endregion

        #region other
        public ulong? FreeBytesAtPath(string thePath, ref FError error)
        {
            // No OpDelegate is passed, so this query cannot be cancelled through one.
            return _pCloud.GetFreeBytes(thePath, null, ref error);
        }

        public bool ClearItemIdCache(ref FError error)
        {
            // Taken under the lock so that no Locked* operation runs while the cache is being
            // destroyed.
            lock (_itemIdCache)
            {
                return _itemIdCache.DestroySelf(ref error);
            }
        }

        public string GetErrorDomain()
        {
            return "GoogleDriveItemFSErrorDomain";
        }        

        public List<string> ItemNamesInDirectory(string thePath, OpDelegate theOD, ref FError error)
        {
            // This and the next five methods are not supported for this storage and fail with EIO.
            error = new FError(GetErrorDomain(), POSIXErrorCode.EIO, "ItemFS method not available");
            return null;
        }
        public Stat LstatPath(string thePath, OpDelegate theOD, ref FError error)
        {
            error = new FError(GetErrorDomain(), POSIXErrorCode.EIO, "ItemFS method not available");
            return null;
        }

        public string AclTextForPath(string thePath, OpDelegate theOD, ref FError error)
        {
            error = new FError(GetErrorDomain(), POSIXErrorCode.EIO, "ItemFS method not available");
            return null;
        }

        public bool ReadReparseTagAtPath(string thePath, out UInt32 outReparseTag, OpDelegate theOD, ref FError error)
        {
            // An out parameter must be assigned on every path, so zero is set before the error is
            // returned.
            outReparseTag = 0;
            error = new FError(GetErrorDomain(), POSIXErrorCode.EIO, "ItemFS method not available");
            return false;
        }

        public byte[] ReadReparsePointAtPath(string thePath, out UInt32 outReparseTag, OpDelegate theOD, ref FError error)
        {
            outReparseTag = 0;
            error = new FError(GetErrorDomain(), POSIXErrorCode.EIO, "ItemFS method not available");
            return null;
        }

        public FileStream OpenPathForReading(string thePath, OpDelegate theOD, ref FError error)
        {
            error = new FError(GetErrorDomain(), POSIXErrorCode.EIO, "ItemFS method not available");
            return null;
        }

        
        #endregion

        #region internal
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Called by New with a ready client and cache.
        /// </summary>
        private PCloudItemFS(PCloud thePCloud, ItemIdCache theItemIdCache)
        {
            _pCloud = thePCloud;
            _itemIdCache = theItemIdCache;
        }

        private PCloudItemFS()
        {
        }

        
        /// <summary>
        /// The caller holds the lock. Returns the id of an existing directory, or creates the
        /// folder after recursively ensuring its parent. An existing non-directory at thePath is an
        /// error. Example: creating /a/b when neither exists recurses to /a, whose parent "/"
        /// resolves to "0"; a is created under "0", then b under a's id.
        /// </summary>
        private string LockedCreateDirectory(string thePath, OpDelegate theOD, ref FError error)
        {
            FError itemIdForPathError = null;
            bool isDirectory = false;
            string itemId = LockedItemIdForPath(thePath, out isDirectory, theOD, ref itemIdForPathError);
            if (itemId == null)
            {
                if (itemIdForPathError.Code != POSIXErrorCode.ENOENT)
                {
                    error = itemIdForPathError;
                    return null;
                }
                string dirname = Strings.GetStringByDeletingLastPathComponent(thePath);
                string parentItemId = LockedCreateDirectory(dirname, theOD, ref error);
                if (parentItemId == null)
                {
                    return null;
                }

                string basename = Strings.GetLastPathComponent(thePath);
                log.Debug("creating GDrive dir " + thePath);
                Item item = _pCloud.CreateDirectory(basename, parentItemId, thePath, theOD, ref error);
                if (item == null)
                {
                    return null;
                }
                itemId = item.ItemId;
                log.Debug("wait a second");
                // Waits one second while still holding the cache lock, before recording the new
                // folder in the cache.
                Thread.Sleep(1000);

                // The id returned by InsertItem is compared with the created one; a different id
                // means the cache already held an entry for this path.
                string cachedItemId = _itemIdCache.InsertItem(item, parentItemId, thePath, ref error);
                if (cachedItemId == null)
                {
                    return null;
                }

                if (!cachedItemId.Equals(itemId))
                {
                    log.Debug("deleting the directory we just created because another thread created one: " + thePath);
                    // The folder just created is deleted and the cached id is returned instead, so
                    // callers keep using the folder the cache already knew.
                    if (!_pCloud.DeleteFolder(itemId, theOD, ref error))
                    {
                        return null;
                    }
                    itemId = cachedItemId;
                }
            }
            else if (!isDirectory)
            {
                error = new FError(GoogleDriveConstants.ErrorDomain, POSIXErrorCode.EIO, "cannot create directory: " + thePath + " already exists and is not a directory");
                return null;
            }
            return itemId;
        }


        #endregion

    }        
}
