/*
 * Maps slash-separated paths onto Google Drive item ids so that files can be read, written and
 * deleted by path. A path is resolved through a shared item-id cache: LockedItemIdForPath loads
 * the parent's listing with LockedItemsByNameInDirectory when needed, then reads the id from the
 * cache. Methods named Locked expect the caller to hold the lock on _itemIdCache, and the public
 * wrappers take that lock. Downloads and uploads run outside the lock, and cache updates happen in
 * separate locked sections around them. Error code -2 (not found) means an empty directory, a
 * removal that still succeeds, a cue to create parent directories, or a cue to retry a read once.
 */
using Alphaleonis.Win32.Filesystem;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Selrinor
{
    public class GoogleDriveItemFS : ItemFS
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private long _id;
        private string _rootPath;
        private GoogleDrive _googleDrive;
        /// <summary>
        /// Item-id cache from the shared factory, keyed by _id; it is also the object every Locked
        /// method's caller must lock.
        /// </summary>
        private ItemIdCache _itemIdCache;

        #region interface
        /// <summary>
        /// Factory entry point; it returns null with error set when Init cannot obtain the item-id
        /// cache.
        /// </summary>
        public static GoogleDriveItemFS New(long theId, string theRootPath, string theEmailAddress, string theRefreshToken,
            string theOauthClientName, ref FError error)
        {
            return new GoogleDriveItemFS().Init(theId, theRootPath, theEmailAddress, theRefreshToken, theOauthClientName, ref error);
        }

        public Nullable<bool> IsObjectLockEnabledForPath(string thePath, ref FError error)
        {
            // Google Drive has no Object Lock-equivalent.
            return false;
        }

        public bool LockFileAtPath(string thePath, DateTime theLockUntilUtc, OpDelegate theOD, ref FError error)
        {
            // Always fails with code -1, to match IsObjectLockEnabledForPath reporting false.
            error = new FError(GetErrorDomain(), -1, "object lock not available");
            return false;
        }

        /// <summary>
        /// Returns true when the directory listing succeeds, false when the listing fails with code
        /// -26 or 401 (copied into storageLocationError), and null with error set for any other
        /// failure; error is untouched on true or false.
        /// </summary>
        public Nullable<bool> OAuthTokenIsvalidAtPath(string thePath, ref FError storageLocationError, ref FError error)
        {
            FError itemsError = null;
            Dictionary<string, Item> itemsByName = ItemsByNameInDirectory(thePath, null, ref itemsError);
            if (itemsByName == null)
            {
                if (itemsError.Code == -26
                 || itemsError.Code == 401)
                {
                    // OAuth token is invalid.
                    storageLocationError = itemsError;
                    return false;
                }
                error = itemsError;
                return null;
            }
            return true;
        }

        public Dictionary<string, Item> ItemsByNameInDirectory(string thePath, OpDelegate theOD, ref FError error)
        {
            // The listing may fill or change the cache, so it runs under the cache lock.
            lock (_itemIdCache)
            {
                return LockedItemsByNameInDirectory(thePath, theOD, ref error);
            }
        }

        public Dictionary<string, Item> ItemsByNameInDirectory(string thePath, bool theIncludeDeletedItems, OpDelegate theOD, ref FError error)
        {
            // Deleted items cannot be listed here; asking for them fails with code -1 instead of
            // silently returning only live items.
            if (theIncludeDeletedItems)
            {
                error = new FError(GetErrorDomain(), -1, "includeDeletedItems not supported for this storage type");
                return null;
            }
            return ItemsByNameInDirectory(thePath, theOD, ref error);
        }

        public byte[] ContentsOfFileWithGeneration(string thePath, string theGeneration,
                                                   DataTransferDelegate theDTD, OpDelegate theOD,
                                                   ref FError error)
        {
            // Generation-aware reads, rewrite and recovery are unsupported here, and each fails
            // with code -1.
            error = new FError(GetErrorDomain(), -1, "generation-aware read not supported for this storage type");
            return null;
        }

        public bool RewriteFileAtPath(string thePath, string theGeneration, Nullable<DateTime> theLockUntilUtc, OpDelegate theOD, ref FError error)
        {
            error = new FError(GetErrorDomain(), -1, "rewrite not supported for this storage type");
            return false;
        }

        public bool RecoverDeletedFileAtPath(string thePath, string theVersionIds, OpDelegate theOD, ref FError error)
        {
            error = new FError(GetErrorDomain(), -1, "recover not supported for this storage type");
            return false;
        }

        /// <summary>
        /// Caller must hold the _itemIdCache lock. Steps: cancellation check, cached listing if
        /// present, otherwise resolve the directory's id, fetch its children from Drive, evict
        /// merged-away duplicates, and store the new listing.
        /// </summary>
        private Dictionary<string, Item> LockedItemsByNameInDirectory(string thePath, OpDelegate theOD, ref FError error)
        {
            if (theOD != null && !theOD.OpShouldContinue(ref error))
            {
                return null;
            }

            // A listing already loaded is served from the cache with no Drive request.
            if (_itemIdCache.DirIsLoaded(thePath))
            {
                return _itemIdCache.ItemsByNameInDirectory(thePath, ref error);
            }

            bool isDir = false;
            FError errorGettingItemId = null;
            // Resolving this directory's id may itself list its parent, recursing upward. For
            // "/me/a", the parent "/me" resolves directly to "root" without a listing.
            string itemId = LockedItemIdForPath(thePath, out isDir, theOD, ref errorGettingItemId);
            if (itemId == null)
            {
                // Only not-found is tolerated: a missing directory is reported as empty, and
                // nothing is cached for it.
                if (errorGettingItemId.Code != -2)
                {
                    error = errorGettingItemId;
                    return null;
                }
                // Directory item doesn't exist, so it has no items.
                return new Dictionary<string, Item>();
            }
            if (!isDir)
            {
                error = new FError(GoogleDriveConstants.ErrorDomain, -1, thePath + " is not a directory");
                return null;
            }

            HashSet<string> removedDeletedDirNames = new HashSet<string>();
            // GetItemsByName fills removedDeletedDirNames, an out-set of child names.
            Dictionary<string, Item> itemsByName = _googleDrive.GetItemsByName(itemId, thePath, _rootPath, removedDeletedDirNames, theOD, ref error);
            if (itemsByName == null)
            {
                return null;
            }

            // Clear cache entries for any duplicate-named, merged-away subdirectories so
            // that subsequent walks are based on the canonical (kept) directory.
            foreach (string removedName in removedDeletedDirNames)
            {
                string removedDirPath = Strings.GetStringByAppendingPathComponent(thePath, removedName);
                log.Info("clearing cached item ids for merged duplicate " + removedDirPath);
                // A failure to evict aborts the listing, so a stale merged-away directory is never
                // stored next to the new listing.
                if (!_itemIdCache.RemoveDir(removedDirPath, ref error))
                {
                    return null;
                }
            }

            // Storing the listing marks thePath as loaded, so later lookups under it skip Drive;
            // if storing fails, the fetched listing is discarded and null is returned.
            if (!_itemIdCache.SetItemsByName(itemsByName, itemId, thePath, ref error))
            {
                return null;
            }

            return itemsByName;
        }

        public Item ItemAtPath(string thePath, OpDelegate theOD, ref FError error)
        {
            lock (_itemIdCache)
            {
                return LockedItemAtPath(thePath, theOD, ref error);
            }
        }

        /// <summary>
        /// Caller must hold the lock. Only the parent's id comes from the cache; the item itself is
        /// looked up on Drive by name. For "/me/docs/a.txt", the parent is "/me/docs" and the name
        /// is "a.txt".
        /// </summary>
        private Item LockedItemAtPath(string thePath, OpDelegate theOD, ref FError error)
        {
            if (theOD != null && !theOD.OpShouldContinue(ref error))
            {
                return null;
            }

            // "/" has no parent and is no Drive item, so it is rejected before the parent path is
            // computed.
            if (thePath.Equals("/"))
            {
                error = new FError(GetErrorDomain(), -1, "invalid Google Drive path: " + thePath);
                return null;
            }

            bool isDir = false;
            string parentPath = Strings.GetStringByDeletingLastPathComponent(thePath);
            string parentItemId = LockedItemIdForPath(parentPath, out isDir, theOD, ref error);
            if (parentItemId == null)
            {
                return null;
            }
            if (!isDir)
            {
                error = new FError(GoogleDriveConstants.ErrorDomain, -1, parentPath + " is not a directory");
                return null;
            }

            return _googleDrive.ItemInDirectoryItemIdWithFileName(parentItemId,
                                                                  parentPath,
                                                                  Strings.GetLastPathComponent(thePath),
                                                                  theOD,
                                                                  ref error);
        }


        public byte[] ContentsOfFile(string thePath, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error)
        {
            // Public reads enable a single refresh-and-retry when the cached id turns out to be
            // stale.
            return ContentsOfFile(thePath, true, theDTD, theOD, ref error);
        }

        public byte[] ContentsOfFile(string thePath, bool theRefreshItemIdCacheIfNotFound, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error)
        {
            // Passes -1 for both offset and length instead of a concrete range.
            return ContentsOfRange(-1, -1, thePath, theRefreshItemIdCacheIfNotFound, theDTD, theOD, ref error);
        }

        public byte[] ContentsOfRange(long offset, long length, string thePath, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error)
        {
            return ContentsOfRange(offset, length, thePath, true, theDTD, theOD, ref error);
        }

        private byte[] ContentsOfRange(long offset, long length, string thePath, bool theRefreshItemIdCacheIfNotFound, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error)
        {
            // Buffers the download in memory and returns a copy of its bytes, or null on any
            // failure.
            using (MemoryStream outputStream = new MemoryStream())
            {
                if (!ReadContentsOfRange(offset, length, thePath, theRefreshItemIdCacheIfNotFound, outputStream, theDTD, theOD, ref error))
                {
                    return null;
                }
                return outputStream.ToArray();
            }
        }

        public bool ReadContentsOfRange(long offset, long length, string thePath, MemoryStream theOutputStream, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error)
        {
            return ReadContentsOfRange(offset, length, thePath, true, theOutputStream, theDTD, theOD, ref error);
        }

        /// <summary>
        /// Resolves the id under the lock, then downloads without it. If Drive reports code -2, it
        /// re-lists the parent and retries once with the new id.
        /// </summary>
        private bool ReadContentsOfRange(long offset, long length, string thePath, bool theRefreshItemIdCacheIfNotFound, MemoryStream theOutputStream, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error)
        {
            if (theOD != null && !theOD.OpShouldContinue(ref error))
            {
                return false;
            }

            // Clears the caller's stream so earlier contents can't precede the downloaded bytes.
            Streams.SetLengthAndPositionToZero(theOutputStream);

            bool isDir = false;
            string itemId = null;
            lock (_itemIdCache)
            {
                // The lock covers only the lookup; the transfer below runs unlocked so other
                // threads can use the cache meanwhile.
                itemId = LockedItemIdForPath(thePath, out isDir, theOD, ref error);
            }
            if (itemId == null)
            {
                return false;
            }

            if (isDir)
            {
                error = new FError(GoogleDriveConstants.ErrorDomain, -1, "cannot get contents of " + thePath + " because it's a directory");
                return false;
            }

            FError dlErr = null;
            if (_googleDrive.GetContentsOfRangeOfFileItem(itemId, offset, length, thePath, theOutputStream, theDTD, theOD, ref dlErr))
            {
                return true;
            }

            // The cached item id may be stale. On "not found", refresh the parent dir listing
            // and retry once. Other errors propagate unchanged.
            if (!theRefreshItemIdCacheIfNotFound || dlErr == null || !dlErr.IsErrorWithDomainAndCode(GoogleDriveConstants.ErrorDomain, -2))
            {
                error = dlErr;
                return false;
            }

            string parentPath = Strings.GetStringByDeletingLastPathComponent(thePath);
            log.Info("Google Drive item id " + itemId + " for " + thePath + " not found; refreshing cached listing of " + parentPath);
            string refreshedItemId = null;
            lock (_itemIdCache)
            {
                // Marking the parent unloaded makes LockedItemIdForPath fetch a fresh listing from
                // Drive rather than return the stale id.
                if (_itemIdCache.MarkDirNotLoaded(parentPath, ref dlErr))
                {
                    refreshedItemId = LockedItemIdForPath(thePath, out isDir, theOD, ref dlErr);
                }
            }
            if (refreshedItemId == null)
            {
                error = dlErr;
                return false;
            }
            if (isDir)
            {
                error = new FError(GoogleDriveConstants.ErrorDomain, -1, "cannot get contents of " + thePath + " because it's a directory");
                return false;
            }
            // An unchanged id after a fresh listing means a retry would fail the same way, so it
            // reports not found.
            if (refreshedItemId.Equals(itemId))
            {
                // Listing was refreshed and the file is genuinely missing.
                error = new FError(GoogleDriveConstants.ErrorDomain, -2, thePath + " not found");
                return false;
            }

            // Drops any bytes written by the failed first attempt; this second download has no
            // further retry.
            Streams.SetLengthAndPositionToZero(theOutputStream);
            return _googleDrive.GetContentsOfRangeOfFileItem(refreshedItemId, offset, length, thePath, theOutputStream, theDTD, theOD, ref error);
        }

        /// <summary>
        /// Resolves the parent's id, creating missing parent directories on not-found. It then
        /// lists the parent to decide between updating an existing same-named item and creating a
        /// new one. The upload runs outside the lock, and the cache is updated afterward.
        /// </summary>
        public Item CreateFile(MemoryStream theStream, string streamDescription, long offset, long length, string thePath, string theStorageClass, Nullable<DateTime> theLockUntilUtc, MemoryStream theWorkBuffer,
                               DataTransferDelegate theDTD, OpDelegate theOD,
                               ref FError error)
        {
            if (theOD != null && !theOD.OpShouldContinue(ref error))
            {
                return null;
            }

            string parentPath = Strings.GetStringByDeletingLastPathComponent(thePath);
            bool isDir = false;
            string parentItemId = null;
            FError err = null;
            lock (_itemIdCache)
            {
                parentItemId = LockedItemIdForPath(parentPath, out isDir, theOD, ref err);
            }
            if (parentItemId == null)
            {
                if (err.Code != -2)
                {
                    error = err;
                    return null;
                }

                // The lock was released after the lookup, so LockedCreateDirectory checks again
                // and reconciles with a directory another thread may have made.
                lock (_itemIdCache)
                {
                    parentItemId = LockedCreateDirectory(parentPath, theOD, ref error);
                }
                if (parentItemId == null)
                {
                    return null;
                }
            }

            Dictionary<string, Item> itemsByName = null;
            lock (_itemIdCache)
            {
                // Loads the parent's listing so that a same-named item can be found.
                itemsByName = LockedItemsByNameInDirectory(parentPath, theOD, ref error);
            }
            if (itemsByName == null)
            {
                return null;
            }

            string fname = Strings.GetLastPathComponent(thePath);
            string itemIdToUpdate = null;
            // An existing name is overwritten through its id, so Drive does not gain a second file
            // with the same name.
            if (itemsByName.ContainsKey(fname))
            {
                itemIdToUpdate = itemsByName[fname].ItemId;
            }

            log.Debug("creating GDrive file " + thePath);
            // The upload runs without holding the cache lock.
            Item item = _googleDrive.CreateFile(theStream, streamDescription, offset, length, fname, parentItemId, itemIdToUpdate, thePath, theWorkBuffer,
                                                theDTD, theOD, ref error);
            if (item == null)
            {
                return null;
            }

            lock (_itemIdCache)
            {
                if (itemIdToUpdate != null)
                {
                    // For an overwrite, the cache entry for thePath is pointed at the id Drive
                    // returned.
                    if (!_itemIdCache.UpdateItemIdForPath(item.ItemId, thePath, ref error))
                    {
                        return null;
                    }
                }
                else
                {
                    // For a new file, item.ItemId is replaced by the id InsertItem returns for
                    // thePath; a null return fails the call.
                    item.ItemId = _itemIdCache.InsertItem(item, parentItemId, thePath, ref error);
                    if (item.ItemId == null)
                    {
                        return null;
                    }
                }
            }

            return item;
        }

        public bool RemoveFileAtPath(string thePath, string theVersionIds, OpDelegate theOD, ref FError error)
        {
            lock (_itemIdCache)
            {
                return LockedRemoveFileAtPath(thePath, theVersionIds, theOD, ref error);
            }
        }

        /// <summary>
        /// Caller must hold the lock. A file that does not exist counts as removed and returns
        /// true; any other lookup error is returned.
        /// </summary>
        private bool LockedRemoveFileAtPath(string thePath, string theVersionIds, OpDelegate theOD, ref FError error)
        {
            if (theOD != null && !theOD.OpShouldContinue(ref error))
            {
                return false;
            }

            bool isDir = false;
            FError itemIdError = null;
            string itemId = null;
            itemId = LockedItemIdForPath(thePath, out isDir, theOD, ref itemIdError);
            if (itemId == null)
            {
                if (itemIdError.Code != -2)
                {
                    error = itemIdError;
                    return false;
                }
                log.Debug("Google Drive file not found: " + thePath);
            }
            else
            {
                // The Drive delete comes first; if it fails, the cache entry is kept and matches
                // Drive.
                if (!_googleDrive.DeleteItemById(itemId, theOD, ref error))
                {
                    return false;
                }
                // The cached entry for the path is dropped, so later lookups don't resolve to the
                // deleted id.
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
        /// Same pattern as file removal: a missing directory succeeds, and a deletion on Drive is
        /// followed by RemoveDir on the cache.
        /// </summary>
        private bool LockedRemoveDirectoryAtPath(string thePath, OpDelegate theOD, ref FError error)
        {
            if (theOD != null && !theOD.OpShouldContinue(ref error))
            {
                return false;
            }

            bool isDir = false;
            FError itemIdError = null;
            string itemId = LockedItemIdForPath(thePath, out isDir, theOD, ref itemIdError);
            if (itemId == null)
            {
                if (itemIdError.Code != -2)
                {
                    error = itemIdError;
                    return false;
                }
                log.Debug("Google Drive directory not found: " + thePath);
            }
            else
            {
                if (!_googleDrive.DeleteItemById(itemId, theOD, ref error))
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

        public Nullable<UInt64> FreeBytesAtPath(string thePath, ref FError error)
        {
            // No op delegate is passed, so this query cannot be cancelled through one.
            return _googleDrive.GetFreeBytes(thePath, null, ref error);
        }

        public bool ClearItemIdCache(ref FError error)
        {
            // Destroyed under the lock, so no path lookup runs against the cache while it is torn
            // down.
            lock (_itemIdCache)
            {
                return _itemIdCache.DestroySelf(ref error);
            }
        }

        #endregion interface

        #region ItemFS
        // Google Drive API is not POSIX, so most of these methods are not implemented.
        public string GetErrorDomain()
        {
            return "GoogleDriveItemFSErrorDomain";
        }

        /// <summary>
        /// The POSIX-style methods below each fail with code -1 and return null or false.
        /// </summary>
        public List<string> ItemNamesInDirectory(string thePath, OpDelegate theOD, ref FError error)
        {
            error = new FError(GetErrorDomain(), -1, "ItemFS method not available");
            return null;
        }

        public Stat LstatPath(string thePath, OpDelegate theOD, ref FError error)
        {
            error = new FError(GetErrorDomain(), -1, "ItemFS method not available");
            return null;
        }

        public string AclTextForPath(string thePath, OpDelegate theOD, ref FError error)
        {
            error = new FError(GetErrorDomain(), -1, "ItemFS method not available");
            return null;
        }

        public bool ReadReparseTagAtPath(string thePath, out uint outReparseTag, OpDelegate theOD, ref FError error)
        {
            // The out tag is zeroed because C# requires out parameters to be assigned before
            // returning.
            outReparseTag = 0;
            error = new FError(GetErrorDomain(), -1, "ItemFS method not available");
            return false;
        }

        public byte[] ReadReparsePointAtPath(string thePath, out uint outReparseTag, OpDelegate theOD, ref FError error)
        {
            outReparseTag = 0;
            error = new FError(GetErrorDomain(), -1, "ItemFS method not available");
            return null;
        }

        public System.IO.FileStream OpenPathForReading(string thePath, OpDelegate theOD, ref FError error)
        {
            error = new FError(GetErrorDomain(), -1, "ItemFS method not available");
            return null;
        }
        #endregion

        /// <summary>
        /// Private; instances are built only through New, which runs Init.
        /// </summary>
        private GoogleDriveItemFS()
        {
        }

        /// <summary>
        /// The Drive client is built from the account credentials first. The cache is then fetched
        /// by theId with "root" passed to the factory. A null return means the cache failed and
        /// error is set.
        /// </summary>
        private GoogleDriveItemFS Init(long theId, string theRootPath, string theEmailAddress, string theRefreshToken,
            string theOauthClientName, ref FError error)
        {
            _id = theId;
            _rootPath = theRootPath;

            _googleDrive = new GoogleDrive(theEmailAddress, theRefreshToken, theOauthClientName);
            _itemIdCache = ItemIdCacheFactory.Shared.ItemIdCacheWithId(theId, "root", ref error);
            if (_itemIdCache == null)
            {
                return null;
            }

            return this;
        }

        /// <summary>
        /// Caller must hold the lock. It creates missing ancestors top-down by recursion. For
        /// "/me/a/b" when neither "a" nor "b" exists, "/me/a/b" recurses to "/me/a", which recurses
        /// to "/me" ("root"). It then creates "a" under root and "b" under the new id of "a".
        /// </summary>
        private string LockedCreateDirectory(string thePath, OpDelegate theOD, ref FError error)
        {
            FError itemIdError = null;
            bool isDir = false;
            string itemId = LockedItemIdForPath(thePath, out isDir, theOD, ref itemIdError);
            if (itemId == null)
            {
                // Only not-found leads to creation; any other lookup error stops the whole chain.
                if (itemIdError.Code != -2)
                {
                    error = itemIdError;
                    return null;
                }

                // Directory does not exist. Create it, and create its parent directory if it does not exist.
                string parentDirPath = Strings.GetStringByDeletingLastPathComponent(thePath);
                // Recursion ends at "/me" or "/", which LockedItemIdForPath resolves without
                // Drive.
                string parentItemId = LockedCreateDirectory(parentDirPath, theOD, ref error);
                if (parentItemId == null)
                {
                    return null;
                }

                string dirName = Strings.GetLastPathComponent(thePath);
                log.Debug("creating GDrive dir " + thePath);
                Item item = _googleDrive.CreateDirectory(dirName, parentItemId, thePath, theOD, ref error);
                if (item == null)
                {
                    return null;
                }
                itemId = item.ItemId;

                log.Debug("wait a second");
                // Each directory created here blocks for one second while the cache lock is held.
                System.Threading.Thread.Sleep(1000);
                // InsertItem returns the id the cache keeps for thePath, which may not be the id
                // just created.
                string createdItemId = _itemIdCache.InsertItem(item, parentItemId, thePath, ref error);
                if (createdItemId == null)
                {
                    return null;
                }
                // A different id means thePath already had an entry, so the new Drive directory is
                // deleted and the existing id is returned.
                if (!createdItemId.Equals(itemId))
                {
                    log.Debug("deleting the directory we just created because another thread created one: " + thePath);
                    if (!_googleDrive.DeleteItemById(itemId, theOD, ref error))
                    {
                        return null;
                    }

                    itemId = createdItemId;
                }
            }
            else if (!isDir)
            {
                error = new FError(GoogleDriveConstants.ErrorDomain, -1, "cannot create directory: " + thePath + " already exists and is not a directory");
                return null;
            }

            return itemId;
        }

        /// <summary>
        /// Caller must hold the lock. "/" and "/me" are fixed. Any other path loads its parent's
        /// listing if needed, then reads the id and the directory flag from the cache.
        /// </summary>
        private string LockedItemIdForPath(string thePath, out bool outIsDirectory, OpDelegate theOD, ref FError error)
        {
            outIsDirectory = false;
            if (thePath.Equals("/"))
            {
                outIsDirectory = true;
                return "/";
            }
            if (thePath.Equals("/me"))
            {
                outIsDirectory = true;
                // "/me" resolves to "root", the Drive API alias for the account's root folder.
                return "root";
            }

            // For "/me/docs/a.txt", the parent is "/me/docs", and its listing must be in the cache
            // before the lookup.
            string parentPath = Strings.GetStringByDeletingLastPathComponent(thePath);
            if (!_itemIdCache.DirIsLoaded(parentPath))
            {
                log.Debug("itemidForPath(" + thePath + "): querying contents of " + thePath + " because cache not loaded");
                // The log text names thePath, but the listing fetched is that of parentPath.
                if (LockedItemsByNameInDirectory(parentPath, theOD, ref error) == null)
                {
                    return null;
                }
            }

            // The result comes only from the cache, whose listing was loaded just above or
            // earlier.
            return _itemIdCache.SelectItemIdForPath(thePath, ref outIsDirectory, ref error);
        }
    }
}
