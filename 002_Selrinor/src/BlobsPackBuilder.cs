/*
 * Collects LZ4-compressed blobs into one in-memory pack and records each blob in a backup-set
 * database. The first successful AddLZ4CompressedBlob inserts an uncommitted pack-file row. Every
 * add appends the blob's bytes to the buffer, builds a BlobLoc at the old end offset, and inserts
 * that BlobLoc against the row. CommitPackFile then commits the row with the final size and
 * checksum, so it needs that first add to have happened. The database is reached only through a
 * weak reference, and adds are serialized by locking the builder.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using Selrinor;
using log4net;

namespace Selrinor
{
    public class BlobsPackBuilder : IDisposable
    {
        public BlobsPackBuilder(string thePlanUUID, string theBackupFolderUUID, bool theIsLargePack, string theStorageClass, BackupSetDB theBackupSetDB)
        {
            this._planUUID = thePlanUUID;
            this._backupFolderUUID = theBackupFolderUUID;
            this._isLargePack = theIsLargePack;
            this._storageClass = theStorageClass;

            // Example: plan "P" and random string "ab12..." give "/P/blobpacks/ab/12....pack", or
            // "largeblobpacks" for a large pack. The first two characters of the random string
            // become a subdirectory.
            string relPath = Strings.StringWithRandomUUID();
            this._relativePath = "/" + thePlanUUID + "/" + (theIsLargePack ? "largeblobpacks" : "blobpacks") + "/" + relPath.Substring(0, 2) + "/" + relPath.Substring(2) + ".pack";
            this._buffer = new MemoryStream(Streams.STANDARD_LOH_BUFFER_SIZE);
            this._blobBlobLocs = new List<BlobLoc>();
            this._backupSetDBRef = new WeakReference(theBackupSetDB);
        }
        public string GetErrorDomain()
        {
            return "BlobsPackBuilderErrorDomain";
        }

        public MemoryStream Buffer
        {
            get
            {
                return this._buffer;
            }
        }

        /// <summary>
        /// Returns Position rather than Length. Each add, and each rollback, leaves Position at the
        /// end, so the two agree.
        /// </summary>
        public long BufferLength
        {
            get
            {
                return this._buffer.Position;
            }
        }

        public string RelativePath
        {
            get
            {
                return this._relativePath;
            }
        }

        /// <summary>
        /// Copies length bytes, starting at offset in finalBuffer, to the end of the pack. Example:
        /// with the buffer at 1000 bytes, a 250-byte blob yields a BlobLoc with offset 1000 and
        /// length 250, and the buffer grows to 1250. Returns null with error set on failure.
        /// </summary>
        public BlobLoc AddLZ4CompressedBlob(MemoryStream finalBuffer, string blobDescription, long offset, long length, string theBlobIdentifier, OpDelegate opDelegate, ref FError error)
        {
            if (offset > long.MaxValue)
            {
                error = new FError(GetErrorDomain(), -1, "absurd offset parameter in BlobsPackBuilder.AddLZ4CompressedBlob: " + offset.ToString());
                return null;
            }
            if (length > long.MaxValue)
            {
                error = new FError(GetErrorDomain(), -1, "absurd length parameter in BlobsPackBuilder.AddLZ4CompressedBlob: " + offset.ToString());
                return null;
            }

            lock(this)
            {
                // The pack-file row is created lazily on the first add and reused for every later
                // blob.
                if (!this._packFileDbId.HasValue)
                {
                    this._packFileDbId = (this._backupSetDBRef.Target as BackupSetDB).InsertUncommittedPackFileWithRelativePath(this._relativePath, this._isLargePack, this._storageClass, ref error);
                    if (!this._packFileDbId.HasValue)
                    {
                        return null;
                    }
                }
                // Seeking to the end first keeps an append from overwriting earlier blobs, even if
                // Position was moved through the Buffer property.
                this._buffer.Position = this._buffer.Length;
                long currentBufferLength = this._buffer.Position;
                if (!Streams.CopyFromStreamToStream(finalBuffer, "lz4-compressed blob " + blobDescription, offset, length, this._buffer, "blobs pack builder memory stream", ref error))
                {
                    BlobsPackBuilder.log.Error("error copying lz4-compressed " + length.ToString() + " bytes at offset " + offset.ToString() + " from stream: " + error?.ToString());
                    // Truncating back to the old length drops any partly copied bytes, so the
                    // offsets of later blobs stay correct.
                    this._buffer.SetLength(currentBufferLength);
                    this._buffer.Position = this._buffer.Length;
                    return null;
                }

                // Catches a copy that reports success but did not add exactly length bytes. It is
                // rolled back the same way.
                if (this._buffer.Position != currentBufferLength + length)
                {
                    BlobsPackBuilder.log.Error("BlobsPackBuilder buffer didn't grow from " + currentBufferLength.ToString() + " to " + (currentBufferLength + length).ToString() + "; it's " + this._buffer.Position.ToString() + " bytes");
                    this._buffer.SetLength(currentBufferLength);
                    this._buffer.Position = this._buffer.Length;
                    error = new FError(GetErrorDomain(), -1, "BlobsPackBuilder buffer did not grow " + length.ToString() + " bytes");
                    return null;
                }

                // Every BlobLoc built here is marked packed, with key stretching on and LZ4
                // compression.
                BlobLoc ret = new BlobLoc(theBlobIdentifier, true, this._isLargePack, this._relativePath, (UInt64)currentBufferLength, (UInt64)length, true, CompressionType.kCompressionTypeLZ4);
                long? objId = (this._backupSetDBRef.Target as BackupSetDB).InsertPackedBlobLoc(ret, this._packFileDbId.Value, ref error);
                if (!objId.HasValue)
                {
                    return null;
                }

                return ret;
            }
        }

        /// <summary>
        /// Uses the pack-file row created by the first add. If no add got that far, _packFileDbId
        /// has no value and .Value throws InvalidOperationException.
        /// </summary>
        public bool CommitPackFile(UInt64 theSize, string theItemChecksum, DateTime? theLockedUntilUtc, ref FError error)
        {
            return (this._backupSetDBRef.Target as BackupSetDB).CommitPackFileWithDbId(this._packFileDbId.Value, (Int64)theSize, theItemChecksum, theLockedUntilUtc, ref error);
        }

        #region internal

        static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        string _planUUID;
        string _backupFolderUUID;
        bool _isLargePack;
        string _storageClass;
        string _relativePath;
        MemoryStream _buffer;
        List<BlobLoc> _blobBlobLocs;
        /// <summary>
        /// The database is read through Target at each use; the builder holds no strong reference
        /// to it.
        /// </summary>
        WeakReference _backupSetDBRef;
        Int64? _packFileDbId = null;
        Boolean _disposed;

        /// <summary>
        /// Releases the buffer once. Later calls return early because _disposed is set.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                lock (this)
                {
                    if (this._disposed)
                    {
                        return;
                    }
                    this._buffer.Dispose();
                }
                this._disposed = true;
            }
            GC.KeepAlive(this);
        }
        #endregion
    }
}
