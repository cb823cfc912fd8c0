/*
 * Fetches the bytes a BlobLoc points to and turns them into plaintext. ReadBlob and
 * TreeWithBlobLoc both go through ReadDecryptAndUncompressDataAtBlobLocIntoBufferSet. That method
 * fills the buffer set's encrypted buffer, either from a local cached copy of the whole pack file
 * or straight from the storage location, then hands it to a BlobReader to decrypt and inflate. A
 * cached pack is downloaded on first use under a lock on the reader, and its size is added to
 * PackDownloadBytes. Each cache hit refreshes the file's access time at most once a day. The
 * static CachedTreeDataForTree reads a range from an already cached file without decrypting it.
 */
using log4net;
using System;
using System.IO;
using System.Reflection;
using System.Threading;

namespace Selrinor
{
    public class BlobLocReader
    {
        /// <summary>
        /// Hours that must pass since the last recorded access before TouchAccessTimeOfCachedPack
        /// writes a new access time.
        /// </summary>
        private const double CachedPackAccessTimeGranularityHours = 24;

        /// <summary>
        /// Returns the raw bytes at the BlobLoc's offset and length within the cached copy of its
        /// file, with no decryption or decompression. It never downloads the file, so it fails with
        /// code -2 if the file isn't cached.
        /// </summary>
        public static byte[] CachedTreeDataForTree(long theSLDbId, string theBackupSetUUID, BlobLoc theBlobLoc, ref FError error)
        {
            string localPath = CachedFile.PathForCachedFileWithRelativePath(theBlobLoc.RelativePath, theSLDbId, theBackupSetUUID);
            if (!FileManager.SharedFileManager.ItemExistsAtPath(localPath))
            {
                error = new FError(BlobLocReader.GetErrorDomain(), -2, "cached tree data not found");
                return null;
            }
            using (System.IO.MemoryStream ms = new MemoryStream(Streams.STANDARD_LOH_BUFFER_SIZE))
            {
                if (!FileManager.SharedFileManager.GetContentsOfRangeOfFile(localPath, (long)theBlobLoc.Offset, (long)theBlobLoc.Length, ms, ref error))
                {
                    return null;
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// The decryptor is shared with the BlobReader built here. BlobReader skips decryption when
        /// the decryptor is null.
        /// </summary>
        public BlobLocReader(StorageLocationFS theSLFS, string theBackupSetUUID, Decryptor theDecryptor)
        {
            this._slfs = theSLFS;
            this._backupSetUUID = theBackupSetUUID;
            this._decryptor = theDecryptor;
            this._blobReader = new BlobReader(this._decryptor);
        }

        public static string GetErrorDomain()
        {
            return "BlobLocReaderErrorDomain";
        }

        /// <summary>
        /// The plaintext ends up in theBufferSet.PlainTextBuffer; the return value only reports
        /// success.
        /// </summary>
        public bool ReadBlob(BlobLoc theBlobLoc, BufferSet theBufferSet, string blobDescription, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error)
        {
            return this.ReadDecryptAndUncompressDataAtBlobLocIntoBufferSet(theBlobLoc, theBufferSet, blobDescription, theDTD, theOD, ref error);
        }

        /// <summary>
        /// Returns Tree or null (sets error)
        /// </summary>
        public Tree TreeWithBlobLoc(BlobLoc theBlobLoc, BufferSet theBufferSet, OpDelegate theOD, ref FError error)
        {
            // Tree reads pass a null data-transfer delegate, so no transfer progress is reported
            // for them.
            try
            {
                if (!this.ReadDecryptAndUncompressDataAtBlobLocIntoBufferSet(theBlobLoc, theBufferSet, "tree " + theBlobLoc.BlobIdentifier, null, theOD, ref error))
                {
                    return null;
                }
                // Inflation leaves the position at the end of the plaintext, so it is rewound
                // before Tree.New parses from the start.
                theBufferSet.PlainTextBuffer.Position = 0;
                Tree t = Tree.New(theBufferSet.PlainTextBuffer, ref error);
                // Tree.New has already set error. The failure is only logged with the location
                // details, and null is returned.
                if (t == null)
                {
                    BlobLocReader.log.Debug("error loading tree " + theBlobLoc.BlobIdentifier + " (" + theBlobLoc.RelativePath + ",offset " + theBlobLoc.Offset.ToString() + " length " + theBlobLoc.Length.ToString() + " from plaintext buffer: " + error.Description);
                }
                return t;
            }
            catch (Exception e)
            {
                BlobLocReader.log.Debug(e.ToString());
                error = new FError(BlobLocReader.GetErrorDomain(), -1, "unexpected exception: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Builds the alternate cache location by plain concatenation: ApplicationSupportDir +
        /// "/cache.noindex/backups/" + set UUID + "/files" + relative path. There is no separator
        /// after "files", so the relative path must begin with "/". For example,
        /// "/x/blobpacks/ab/cd.pack" ends up under
        /// ".../backups/&lt;set&gt;/files/x/blobpacks/ab/cd.pack".
        /// </summary>
        private static String PathForArq6CacheFileWithRelativePath(string theRelativePath, String theBackupSetUUID)
        {
            return FenneDorConstants.Shared.ApplicationSupportDir + "/cache.noindex/backups/"
                + theBackupSetUUID + "/files" + theRelativePath;
        }
        #region internal

        /// <summary>
        /// Total bytes of pack files this reader has downloaded into the cache. Interlocked.Read
        /// keeps the 64-bit read atomic against concurrent Interlocked.Add calls.
        /// </summary>
        public long PackDownloadBytes => Interlocked.Read(ref _packDownloadBytes);

        static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private StorageLocationFS _slfs;
        private string _backupSetUUID;
        private Decryptor _decryptor;
        BlobReader _blobReader;

        private long _packDownloadBytes;
        
        /// <summary>
        /// Skips the write when the recorded access time is less than 24 hours old. A last access
        /// 30 hours ago is updated to now; one 5 hours ago is left alone. Any failure is only
        /// logged, so a blob read never fails because of it.
        /// </summary>
        static void TouchAccessTimeOfCachedPack(string theLocalPath)
        {
            try
            {
                // The long-path-prefixed form is used for both reading and writing the timestamp.
                var longPathPrefixed = Strings.GetLongPathPrefixed(theLocalPath);
                var now = DateTime.UtcNow;
                if ((now - System.IO.File.GetLastAccessTimeUtc(longPathPrefixed)).TotalHours < CachedPackAccessTimeGranularityHours)
                    return;
                System.IO.File.SetLastAccessTimeUtc(longPathPrefixed, now);
            }
            catch (Exception x)
            {
                log.Debug("failed to update access time of " + theLocalPath + ": " + x.Message);
            }
        }

        /// <summary>
        /// Returns the local path of a complete cached copy of the file, downloading it first if
        /// needed. Returns null with error set on failure.
        /// </summary>
        private string PathForCachedFileWithRelativePath(string theRelativePath, OpDelegate theOD, ref FError error)
        {
            string localPath = CachedFile.PathForCachedFileWithRelativePath(theRelativePath, this._slfs.StorageLocationDbId, this._backupSetUUID);
            // Unlocked fast path for files that are already cached.
            if(FileManager.SharedFileManager.ItemExistsAtPath(localPath))
            {
                TouchAccessTimeOfCachedPack(localPath);
                return localPath;
            }

            // Locking the reader serializes every download made through it. The repeated existence
            // checks inside the lock keep two threads that both missed the fast path from fetching
            // the same file twice.
            lock (this)
            {
                if (!FileManager.SharedFileManager.ItemExistsAtPath(localPath))
                {
                    // If the file sits at the alternate cache path, it is moved into place instead
                    // of downloaded. A failed move is only logged, and the download below runs
                    // instead.
                    string arq6CachePath = PathForArq6CacheFileWithRelativePath(theRelativePath, this._backupSetUUID);
                    if(FileManager.SharedFileManager.ItemExistsAtPath(arq6CachePath))
                    {
                        FError mvError = null;
                        log.Debug("moving Arq 6 cache file " + arq6CachePath + " to Arq 7 location");
                        if (!FileManager.SharedFileManager.MoveItem(arq6CachePath, localPath, ref mvError))
                        {
                            log.Error("failed to move Arq 6 cache file to Arq 7 location: " + mvError.Description);
                        }
                    }
                }
                // Checked again because the move above may have supplied the file.
                if (!FileManager.SharedFileManager.ItemExistsAtPath(localPath))
                {
                    if (!FileManager.SharedFileManager.EnsureParentPathExistsForPath(localPath, ref error))
                    {
                        log.Debug("failed to create dir for " + localPath + ": " + error.ToString());
                        return null;
                    }

                    // The whole file is downloaded into memory, not just the range this blob
                    // needs.
                    byte[] contents = this._slfs.ContentsOfFileAtRelativePath(theRelativePath, null, theOD, ref error);
                    if (contents == null)
                    {
                        log.Debug("failed to get contents of relative path " + theRelativePath + ": " + error.ToString());
                        return null;
                    }
                    log.Debug("caching contents of " + theRelativePath + " (" + contents.Length.ToString() + " bytes) to " + localPath);
                    // Counted before the save, so a download whose save fails still adds to
                    // PackDownloadBytes.
                    Interlocked.Add(ref _packDownloadBytes, contents.Length);

                    // The fast path trusts the mere existence of localPath, so whatever appears at
                    // that path must already be the complete file.
                    if (!FileManager.SharedFileManager.WriteDataAtomicallyToFile(Strings.GetStringByDeletingLastPathComponent(localPath), contents, theRelativePath, localPath, ref error))
                    {
                        log.Debug("failed to save cache file " + localPath + ": " + error.ToString());
                        return null;
                    }
                    // Each newly cached file schedules a cleanup job for this storage location and
                    // backup set.
                    CacheCleanupJob.ScheduleForStorageLocationDbId(this._slfs.StorageLocationDbId, this._backupSetUUID);
                }
            }
            return localPath;
        }

        /// <summary>
        /// Leaves the decrypted, inflated bytes in PlainTextBuffer. Exceptions become error code -1
        /// with a false return.
        /// </summary>
        private bool ReadDecryptAndUncompressDataAtBlobLocIntoBufferSet(BlobLoc theBlobLoc, BufferSet theBufferSet, String blobDescription, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error)
        {
            try
            {
                // Clears the encrypted buffer so the new read doesn't mix with bytes left from a
                // previous blob.
                Streams.SetLengthAndPositionToZero(theBufferSet.EncryptedCompressedBuffer);

                // Only blobs in regular (non-large) packs go through the local cache, and only
                // when the storage location enables caching. Large-pack and unpacked blobs are
                // read as a range straight from storage, with theDTD receiving transfer progress.
                if (theBlobLoc.IsPacked && !theBlobLoc.IsLargePack && this._slfs.CachesPacksLocally)
                {
                    string localPath = this.PathForCachedFileWithRelativePath(theBlobLoc.RelativePath, theOD, ref error);
                    if (localPath == null)
                    {
                        return false;
                    }
                    if (!FileManager.SharedFileManager.GetContentsOfRangeOfFile(localPath, (long)theBlobLoc.Offset, (long)theBlobLoc.Length, theBufferSet.EncryptedCompressedBuffer, ref error))
                    {
                        log.Debug("failed to read cached data " + localPath + " offset " + theBlobLoc.Offset.ToString() + " length " + theBlobLoc.Length.ToString() + ": " + error.ToString());
                        return false;
                    }
                }
                else
                {
                    if (!this._slfs.ReadContentsOfRange((long)theBlobLoc.Offset, (long)theBlobLoc.Length, theBlobLoc.RelativePath, theBufferSet.EncryptedCompressedBuffer, theDTD, theOD, ref error))
                    {
                        log.Debug("failed to read storage-location data " + theBlobLoc.RelativePath + " offset " + theBlobLoc.Offset.ToString() + " length " + theBlobLoc.Length.ToString() + ": " + error.ToString());
                        return false;
                    }
                }
                // Cancellation is checked between the fetch and the decryption.
                if (theOD != null && !theOD.OpShouldContinue(ref error))
                {
                    return false;
                }
                return this._blobReader.DecryptAndUncompress(theBufferSet, blobDescription, theBlobLoc.StretchEncryptionKey, ref error);
            }
            catch (Exception e)
            {
                log.Debug(e.ToString());
                error = new FError(BlobLocReader.GetErrorDomain(), -1, "unexpected exception: " + e.Message);
                return false;
            }
        }
        #endregion
    }
}
