/*
 * Implements the ItemFS operations over a local directory tree, with disk access going through a
 * LocalFileManagerImpl. Reads and listings turn Stat results into Item objects, and give up as
 * soon as a Stat's timestamps cannot be read. Writes are staged: the data is copied into a
 * uniquely named file under the temp directory, flushed, size-checked, then moved onto the
 * destination and checked again. Parent directories are made on demand by a recursive walk that
 * stops with ENOENT at the mount point. Object lock, ACLs, generations, rewrite and recovery
 * report EIO, and the OAuth check always answers true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using log4net;

namespace Selrinor
{
    public class LocalItemFS : ItemFS
    {
        /// <summary>
        /// Upper bound for the parent-creating recursion in EnsureDirectoryExists: reaching this
        /// path while it is missing fails with ENOENT instead of climbing further.
        /// </summary>
        private string _mountPoint;
        /// <summary>
        /// Staging directory for CreateFile. It is ensured on each write, and every upload gets its
        /// own random file name inside it.
        /// </summary>
        private string _tempDir;
        /// <summary>
        /// Handles the stat, listing, open, move, create and remove calls. The free-space query and
        /// the reparse reads go through static helpers instead.
        /// </summary>
        private LocalFileManagerImpl _fm;

        public LocalItemFS(string theMountPoint, string theTempDir)
        {
            _mountPoint = theMountPoint;
            _tempDir = theTempDir;
            _fm = new LocalFileManagerImpl();
        }


        /// <summary>
        /// Builds the Item from one Stat of the path. Any failure returns null with error set by
        /// the failing call: cancellation, a missing path, or an unreadable write or creation time.
        /// </summary>
        public Item ItemAtPath(string thePath, OpDelegate theOD, ref FError error)
        {
            // Asked before any disk access, so a cancelled operation touches nothing.
            if (theOD != null && !theOD.OpShouldContinue(ref error))
            {
                return null;
            }
            Stat st = _fm.GetStat(thePath, ref error);
            if (st == null)
            {
                return null;
            }

            Item ret = new Item();
            ret.Name = st.Name();
            ret.IsDirectory = st.IsDirectory();
            ret.FileSize = st.Length();

            // Times are read through their own ref error and can fail after the stat itself
            // succeeded. Either failure discards the half-filled Item.
            DateTime? lastMod = st.LastWriteTimeUtc(ref error);
            if (lastMod == null)
            {
                return null;
            }
            ret.FileLastModifiedUtc = lastMod.Value;

            DateTime? created = st.CreationTimeUtc(ref error);
            if (created == null)
            {
                return null;
            }
            ret.CreatedDateUtc = created.Value;

            return ret;
        }

        public bool? IsObjectLockEnabledForPath(string thePath, ref FError error)
        {
            // Local storage has no object lock, so the answer is a definite false rather than null
            // (unknown).
            return false;
        }

        public bool LockFileAtPath(string thePath, DateTime theLockUntilUtc, OpDelegate theOD, ref FError error)
        {
            error = new FError(GetErrorDomain(), POSIXErrorCode.EIO, "object lock not available");
            return false;
        }

        public bool? OAuthTokenIsvalidAtPath(string thePath, ref FError storageLocationError, ref FError error)
        {
            // No token applies to local paths, so neither error is touched and the result is true.
            return true;
        }

        /// <summary>
        /// Lists the directory into a name-keyed map. A missing directory is not an error and
        /// yields an empty map. A path that exists as a file yields EIO.
        /// </summary>
        public Dictionary<string, Item> ItemsByNameInDirectory(string thePath, OpDelegate theOD, ref FError error)
        {
            if (theOD != null && !theOD.OpShouldContinue(ref error))
            {
                return null;
            }
            Dictionary<string, Item> ret = new Dictionary<string, Item>();
            bool isDir = true;
            // null means the existence check itself failed, which is distinct from false (absent).
            bool? exists = _fm.ItemExistsAtPath(thePath, ref isDir, ref error);
            if (exists == null)
            {
                return null;
            }
            if (exists.Value)
            {
                if (!isDir)
                {
                    error = new FError(GetErrorDomain(), POSIXErrorCode.EIO, thePath + " exists and is not a directory");
                    return null;
                }
                List<Stat> stats = _fm.ListDirectory(thePath, ref error);
                if (stats == null)
                {
                    return null;
                }
                foreach (Stat st in stats)
                {
                    Item item = new Item();
                    item.Name = st.Name();
                    item.IsDirectory = st.IsDirectory();
                    item.FileSize = st.Length();

                    // A single entry whose times cannot be read aborts the whole listing,
                    // returning null rather than a partial map.
                    DateTime? lastMod = st.LastWriteTimeUtc(ref error);
                    if (lastMod == null)
                    {
                        return null;
                    }
                    item.FileLastModifiedUtc = lastMod.Value;

                    DateTime? created = st.CreationTimeUtc(ref error);
                    if (created == null)
                    {
                        return null;
                    }
                    item.CreatedDateUtc = created.Value;

                    // Keeps the first entry for a repeated name and only logs later ones, so Add
                    // never throws on a duplicate key.
                    if (ret.ContainsKey(item.Name))
                    {
                        log.Warn("found duplicate name in " + thePath + ": " + item.Name);
                    }
                    else
                    {
                        ret.Add(item.Name, item);
                    }
                }
            }

            return ret;
        }

        public Dictionary<string, Item> ItemsByNameInDirectory(string thePath, bool theIncludeDeletedItems, OpDelegate theOD, ref FError error)
        {
            // Local files have no deleted versions. Passing true fails with EIO; passing false
            // falls through to the plain listing.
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


        public byte[] ContentsOfFile(string thePath, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error)
        {
            // Both overloads read the whole file. An offset of -1 selects the full-copy branch in
            // ReadContentsOfRange, where the length argument is not consulted.
            return ContentsOfFile(thePath, true, theDTD, theOD, ref error);
        }
        public byte[] ContentsOfFile(string thePath, bool theRefreshItemIdCacheIfNotFound, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error)
        {
            return ContentsOfRange(-1, 0, thePath, theDTD, theOD, ref error);
        }
        /// <summary>
        /// Buffers into a MemoryStream pre-sized with Streams.STANDARD_LOH_BUFFER_SIZE and returns
        /// a copy of its bytes, or null if the read fails.
        /// </summary>
        public byte[] ContentsOfRange(long offset, long length, string thePath, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error)
        {
            using (MemoryStream baos = new MemoryStream(Streams.STANDARD_LOH_BUFFER_SIZE))
            {
                if (!ReadContentsOfRange(offset, length, thePath, baos, theDTD, theOD, ref error))
                {
                    return null;
                }
                return baos.ToArray();
            }
        }
        /// <summary>
        /// A negative offset copies the whole file. Otherwise length bytes starting at offset are
        /// copied into theOutputStream.
        /// </summary>
        public bool ReadContentsOfRange(long offset, long length, string thePath, MemoryStream theOutputStream, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error)
        {
            if (theOD != null && !theOD.OpShouldContinue(ref error))
            {
                return false;
            }
            Streams.SetLengthAndPositionToZero(theOutputStream);
            // The using block disposes the stream on every return path. The null check can sit
            // inside it because a using block over a null reference simply skips disposal.
            using (FileStream fis = _fm.CreateFileInputStream(thePath, ref error))
            {
                if (fis == null)
                {
                    return false;
                }
                if (offset < 0)
                {
                    // Strings.TryGetWindowsPath only supplies the source description used in copy
                    // error messages.
                    if (!Streams.CopyFromStreamToStream(fis, Strings.TryGetWindowsPath(thePath), theOutputStream, "memory stream", ref error))
                    {
                        return false;

                    }
                }
                else if (!Streams.CopyFromStreamToStream(fis, Strings.TryGetWindowsPath(thePath), offset, length, theOutputStream, "memory stream", ref error))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Stages the upload so that the destination only keeps a file whose size was verified. The
        /// steps are: copy to a temp file, flush it to disk, stat and size-check it, ensure the
        /// parent directory, move, then stat the destination again.
        /// </summary>
        public Item CreateFile(MemoryStream theStream, string streamDescription, long offset, long length, string thePath, string theStorageClass, DateTime? theLockUntilUtc, MemoryStream theWorkBuffer, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error)
        {
            if (theOD != null && !theOD.OpShouldContinue(ref error))
            {
                return null;
            }

            // A random UUID name combined with FileMode.CreateNew means a temp file is never
            // overwritten; the open fails instead if the name is already taken.
            string tempPath = Strings.GetStringByAppendingPathComponent(_tempDir, Strings.StringWithRandomUUID());
            // The temp directory is ensured on every call, so it is recreated if it disappears
            // between uploads.
            if (!EnsureDirectoryExists(_tempDir, ref error))
            {
                return null;
            }

            // Write upload to temp file.
            Stat tempStat;
            using (FileStream fos = _fm.OpenFile(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, ref error))
            {
                if (fos == null)
                {
                    return null;
                }
                if (!Streams.CopyFromStreamToStream(theStream, streamDescription, offset, length, fos, "temp file " + Strings.TryGetWindowsPath(tempPath), ref error))
                {
                    return null;
                }
                try
                {
                    // Flush(true) also flushes operating-system buffers to disk, so the stat and
                    // move that follow see the stored data and not just buffered writes.
                    fos.Flush(true);
                }
                catch (Exception fe)
                {
                    log.Debug(fe);
                    FError pathError = null;
                    // Prefers the Windows form of the temp path in the message, but falls back to
                    // the raw path when conversion fails. The conversion's own error is discarded.
                    string errorPath = Strings.GetWindowsPath(tempPath, ref pathError);
                    if (errorPath == null)
                    {
                        errorPath = tempPath;
                    }
                    error = new FError(GetErrorDomain(), POSIXErrorCode.EIO, errorPath + ": " + fe.Message);
                    return null;
                }
            }

            // Check temp file accessibility.
            tempStat = _fm.GetStat(tempPath, ref error);
            if (tempStat == null)
            {
                // Ignore return value but log if error.
                FError fileRemovalError = null;
                // A removal failure is only logged, and error keeps the value set by GetStat.
                if (!_fm.RemoveItemAtPath(tempPath, ref fileRemovalError))
                {
                    log.Error("error removing temp file " + tempPath + ": " + fileRemovalError.Description);
                }
                return null;
            }

            // Check temp file length
            if (tempStat.Length() != (UInt64)length)
            {
                // Compares against the requested length before the destination is touched. For
                // example, a 1000-byte request that left 998 bytes on disk fails here with EIO,
                // and the temp file is removed.
                error = new FError(GetErrorDomain(), POSIXErrorCode.EIO, "wrote " + length + " bytes to " + tempPath + " but on-disk size is " + tempStat.Length());
                FError fileRemovalError = null;
                if (!_fm.RemoveItemAtPath(tempPath, ref fileRemovalError))
                {
                    log.Error("error removing temp file " + tempPath + ": " + fileRemovalError.Description);
                }
                return null;
            }

            // Ensure parent directory exists at proper location.
            if (!EnsureDirectoryExists(Strings.GetStringByDeletingLastPathComponent(thePath), ref error))
            {
                return null;
            }

            // Perform move.
            if (!_fm.MoveItem(tempPath, thePath, ref error))
            {
                // Try to remove tempfile, but ignore result because error should be returned from trying to move.
                FError opError = null;
                // A cleanup failure is only logged, and error keeps the MoveItem failure.
                if (!_fm.RemoveItemAtPath(tempPath, ref opError))
                {
                    log.Error("error removing temp file " + tempPath + ": " + opError.Description);
                }
                return null;
            }

            // Shared prefix for the post-move consistency errors below.
            string msgPrefix = "rename to " + thePath + " ";

            // Check file at dest after move:
            Stat stat = _fm.GetStat(thePath, ref error);
            if (stat == null)
            {
                return null;
            }
            // A move that reports success is still checked: the destination must not be a
            // directory and must have the expected size.
            if (stat.IsDirectory())
            {
                error = new FError(GetErrorDomain(), POSIXErrorCode.EIO, msgPrefix + "reported success but destination is a directory");
                return null;
            }
            if (stat.Length() != (UInt64)length)
            {
                // Try to remove the bad file, but ignore result.
                FError removeError = null;
                // Only a wrong-size destination is removed; a directory found there is left in
                // place.
                if (!_fm.RemoveItemAtPath(thePath, ref removeError))
                {
                    log.Error("error removing bad-sized destination " + thePath + ": " + removeError.Description);
                }

                error = new FError(GetErrorDomain(), POSIXErrorCode.EIO, msgPrefix + "reported success but on-disk size is " + stat.Length() + " (expected " + length + ")");
                return null;
            }

            log.Debug("wrote " + thePath);

            // The returned Item is built from the temp file's stat and the current time rather
            // than from a new stat of the destination. Both timestamps hold the same UtcNow value.
            Item ret = new Item();
            ret.Name = Strings.GetLastPathComponent(thePath);
            ret.FileSize = tempStat.Length();
            ret.FileLastModifiedUtc = DateTime.UtcNow;
            ret.CreatedDateUtc = ret.FileLastModifiedUtc;
            ret.IsDirectory = false;
            // Upload progress is reported only after the file is in place. If the delegate
            // refuses, null is returned even though the destination file now exists.
            if (theDTD != null && !theDTD.DataTransferDidUploadBytes(length, ref error))
            {
                return null;
            }
            return ret;
        }

        public bool RemoveFileAtPath(string thePath, string theVersionIds, OpDelegate theOD, ref FError error)
        {
            if (theOD != null && !theOD.OpShouldContinue(ref error))
            {
                return false;
            }
            return _fm.RemoveItemAtPath(thePath, ref error);
        }

        /// <summary>
        /// Directories are removed through the same file-manager call as files, with no version
        /// ids.
        /// </summary>
        public bool RemoveDirectoryAtPath(string thePath, OpDelegate theOD, ref FError error)
        {
            return RemoveFileAtPath(thePath, null, theOD, ref error);
        }

        public ulong? FreeBytesAtPath(string thePath, ref FError error)
        {
            return LocalFileManagerImpl.FreeBytesAtPath(thePath, ref error);
        }

        public bool ClearItemIdCache(ref FError error)
        {
            // There is no local id cache, so clearing always succeeds.
            return true;
        }
        /// <summary>
        /// Returns only names, straight from the file manager, without the cancellation check done
        /// by ItemsByNameInDirectory.
        /// </summary>
        public List<string> ItemNamesInDirectory(string thePath, OpDelegate theOD, ref FError error)
        {
            return _fm.GetContentsOfDirectory(thePath, ref error);
        }
        /// <summary>
        /// Returns the raw Stat rather than an Item, so no timestamp conversion can fail here.
        /// </summary>
        public Stat LstatPath(string thePath, OpDelegate theOD, ref FError error)
        {
            return _fm.GetStat(thePath, ref error);
        }

        public string AclTextForPath(string thePath, OpDelegate theOD, ref FError error)
        {
            error = new FError(GetErrorDomain(), POSIXErrorCode.EIO, "ACL not available");
            return null;
        }

        public bool ReadReparseTagAtPath(string thePath, out uint outReparseTag, OpDelegate theOD, ref FError error)
        {
            // Reparse data is read by the static ReparsePoint helper, not through _fm.
            return ReparsePoint.ReadReparseTag(thePath, out outReparseTag, ref error);
        }

        public byte[] ReadReparsePointAtPath(string thePath, out uint outReparseTag, OpDelegate theOD, ref FError error)
        {
            return ReparsePoint.Read(thePath, out outReparseTag, ref error);
        }

        public FileStream OpenPathForReading(string thePath, OpDelegate theOD, ref FError error)
        {
            // The caller owns the returned FileStream and must dispose it. null signals failure
            // with error set.
            return _fm.CreateFileInputStream(thePath, ref error);
        }

        #region internal
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);


        private string GetErrorDomain()
        {
            // Errors raised by this class itself use this domain; errors passed up from _fm keep
            // their own.
            return "LocalItemFSErrorDomain";
        }

        /// <summary>
        /// Ensures theDir is a directory, creating missing ancestors first by recursing on the
        /// parent. For example, with mount point /m and only /m present, /m/a/b recurses to /m/a,
        /// which recurses to /m (exists, so true). It then creates /m/a, returns, and creates
        /// /m/a/b.
        /// </summary>
        private bool EnsureDirectoryExists(string theDir, ref FError error)
        {
            bool isDir = false;
            bool? exists = _fm.ItemExistsAtPath(theDir, ref isDir, ref error);
            if (exists == null)
            {
                return false;
            }
            if (exists.Value)
            {
                if (!isDir)
                {
                    error = new FError(GetErrorDomain(), POSIXErrorCode.EIO, "Failed to create directory " + theDir + ": it exists and is not a directory");
                    return false;
                }
            }
            else
            {
                // The mount point itself is never created. Its absence stops the recursion with
                // ENOENT instead.
                if (theDir.Equals(_mountPoint))
                {
                    error = new FError(GetErrorDomain(), POSIXErrorCode.ENOENT, "mount point " + _mountPoint + " does not exist");
                    return false;
                }

                if (!EnsureDirectoryExists(Strings.GetStringByDeletingLastPathComponent(theDir), ref error))
                {
                    return false;
                }
                // Kept separate so that finding the directory afterwards can override this
                // failure.
                FError createError = null;
                if (!_fm.CreateDirectory(theDir, ref createError))
                {
                    // Check if failure is transient, maybe because another thread created it.
                    exists = _fm.ItemExistsAtPath(theDir, ref isDir, ref error);
                    if (exists == null)
                    {
                        return false;
                    }
                    if (!exists.Value || !isDir)
                    {
                        error = createError;
                        return false;
                    }
                }
                else
                {
                    log.Debug("created dir " + theDir);
                }
            }
            return true;
        }

        #endregion
    }
}
