/*
 * Collects LZ4-compressed trees into one in-memory pack buffer under a random relative path,
 * deduplicating them by blob identifier. Each tree is recorded in the backup set database. The
 * first successful add creates an uncommitted pack-file row, and that row's id is reused by every
 * later insert and by CommitPackFile. CommitPackFile therefore needs at least one add to have
 * created the row first. The database is reached through a WeakReference that is read on each use.
 */
using Selrinor;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;

namespace Selrinor
{
    public class TreesPackBuilder : IDisposable
    {
        public TreesPackBuilder(string thePlanUUID, string theBackupFolderUUID, string theStorageClass, BackupSetDB theBackupSetDB)
        : base()
        {
            _planUUID = thePlanUUID;
            _backupFolderUUID = theBackupFolderUUID;
            _storageClass = theStorageClass;
            string randomString = Strings.StringWithRandomUUID();
            // The first two characters of the random string become a subdirectory and the rest the
            // file name: "/<plan>/treepacks/<2 chars>/<rest>.pack".
            this._relativePath = "/" + thePlanUUID + "/treepacks/" + randomString.Substring(0, 2) + "/" + randomString.Substring(2) + ".pack";
            _buffer = new MemoryStream(Streams.STANDARD_LOH_BUFFER_SIZE);
            _treeBlobLocsByBlobIdentifier = new Dictionary<string, BlobLoc>();
            // The builder doesn't keep the database alive; Target is looked up each time it is
            // needed.
            _backupSetDBRef = new WeakReference(theBackupSetDB);
        }

        public string GetErrorDomain()
        {
            return "TreesPackBuilderErrorDomain";
        }

        public MemoryStream Buffer
        {
            get { return _buffer; }
        }

        public string RelativePath
        {
            get { return _relativePath; }
        }

        /// <summary>
        /// Appends the bytes in finalBuffer from offset to offset+length onto the pack buffer. It
        /// returns a BlobLoc pointing at where they land in the pack. A repeated identifier returns
        /// the earlier BlobLoc without copying anything.
        /// </summary>
        public BlobLoc AddLZ4CompressedTree(Tree theTree, string treeDescription, MemoryStream finalBuffer, long offset, long length, string theBlobIdentifier, OpDelegate opDelegate, ref FError error)
        {
            if (offset > long.MaxValue)
            {
                error = new FError(GetErrorDomain(), -1, "absurd offset parameter in TreesPackBuilder.AddLZ4CompressedBlob: " + offset.ToString());
                return null;
            }
            if (length > long.MaxValue)
            {
                error = new FError(GetErrorDomain(), -1, "absurd length parameter in TreesPackBuilder.AddLZ4CompressedBlob: " + offset.ToString());
                return null;
            }
            lock (this)
            {
                // Create the BackupSetDB row for the current pack set if not already created.
                if (!_packFileDbId.HasValue)
                {
                    // Created lazily on the first add. On failure the id stays null, so the next
                    // call tries again.
                    _packFileDbId = (_backupSetDBRef.Target as BackupSetDB).InsertUncommittedPackFileWithRelativePath(_relativePath, false, "STANDARD", ref error);
                    if (_packFileDbId == null)
                    {
                        return null;
                    }
                }

                #region check if tree already exists

                /// When there are multiple threads that are backing up
                /// multiple directories with identical trees, we need to check
                /// here for those, otherwise a single tree pack file will
                /// end up containing multiple copies of each identical tree.

                BlobLoc existingTreeBlobLoc = null;
                // Dedup only covers trees added to this builder, not trees stored in other packs.
                if (_treeBlobLocsByBlobIdentifier.ContainsKey(theBlobIdentifier))
                {
                    log.Debug("trees pack builder already contains " + theBlobIdentifier);
                    existingTreeBlobLoc = _treeBlobLocsByBlobIdentifier[theBlobIdentifier];
                }

                #endregion

                // If the tree already exists in this builder, then there's
                // nothing to do here.

                #region add tree locally

                if (existingTreeBlobLoc == null)
                {
                    // Add the tree to the current pack buffer
                    _buffer.Position = _buffer.Length;
                    // This start becomes the tree's offset in the pack. Example: a 1000-byte
                    // buffer and length 200 give offset 1000, and the buffer grows to 1200.
                    long dataAndOverheadStart = _buffer.Position;
                    bool copyOK = Streams.CopyFromStreamToStream(finalBuffer, "lz4-compressed tree " + treeDescription, offset, length, _buffer, "trees pack builder memory stream", ref error);
                    if (!copyOK)
                    {
                        // A failed copy truncates the buffer back to its old length, so no partial
                        // tree is left in the pack.
                        _buffer.SetLength(dataAndOverheadStart);
                        _buffer.Position = _buffer.Length;
                        return null;
                    }
                    // Checks that exactly length bytes arrived. Otherwise it truncates the same
                    // way and reports an error.
                    if (_buffer.Position != (dataAndOverheadStart + length))
                    {
                        log.Error("TreesPackBuilder buffer didn't grow from " + dataAndOverheadStart.ToString() + " to " + (dataAndOverheadStart + length).ToString() + "; it's " + _buffer.Position.ToString() + " bytes");
                        _buffer.SetLength(dataAndOverheadStart);
                        _buffer.Position = _buffer.Length;
                        error = new FError(GetErrorDomain(), -1, "TreesPackBuilder buffer did not grow " + length.ToString() + " bytes");
                        return null;
                    }

                    // Save the blob loc and indexes to the builder
                    existingTreeBlobLoc = new BlobLoc(theBlobIdentifier, true, false, _relativePath, (ulong)dataAndOverheadStart, (ulong)length, true, CompressionType.kCompressionTypeLZ4);

                    // Save to BackupsDB trees table
                    if ((_backupSetDBRef.Target as BackupSetDB).InsertTree(theTree, existingTreeBlobLoc, _packFileDbId.Value, _storageClass, ref error) == null)
                    {
                        log.Error("insert of tree " + existingTreeBlobLoc + " failed: " + error.Description);
                        return null;
                    }
                    _treeBlobLocsByBlobIdentifier[theBlobIdentifier] = existingTreeBlobLoc;
                }

                #endregion

                return existingTreeBlobLoc;
            }
        }

        public bool CommitPackFile(ulong theSize, string theItemChecksum, DateTime? theLockedUntilUtc, ref FError error)
        {
            // Reads _packFileDbId.Value, which exists only after an add has created the row.
            return (_backupSetDBRef.Target as BackupSetDB).CommitPackFileWithDbId(_packFileDbId.Value, (long)theSize, theItemChecksum, theLockedUntilUtc, ref error);
        }

        // IDisposable Impl

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the pack buffer once; later calls return early because _disposed is set.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                lock (this)
                {
                    if (_disposed)
                    {
                        return;
                    }
                    this._buffer.Dispose();
                    this._buffer = null;
                }
                _disposed = true;
            }
            GC.KeepAlive(this);
        }

        // private
        private static ILog log = LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);
        private string _planUUID;
        private string _backupFolderUUID;
        private string _storageClass;
        private string _relativePath;
        private MemoryStream _buffer;
        private Dictionary<string, BlobLoc> _treeBlobLocsByBlobIdentifier;
        private WeakReference _backupSetDBRef;
        private long? _packFileDbId;
        private bool _disposed = false;
    }
}
