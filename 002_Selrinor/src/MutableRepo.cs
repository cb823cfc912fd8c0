/*
 * Adds data to one plan's backup repository and removes it again. PutBlob, PutTree and PutSnapshot
 * LZ4-compress buffers, encrypt them when a key set is present, and deduplicate blobs and trees by
 * a SHA-1 or SHA-256 identifier looked up in MutableRepoDB. Small items are appended to in-memory
 * blob and tree pack builders, which are uploaded once they pass MAX_PACK_SIZE; large blobs are
 * uploaded as their own files. Each trees-pack flush first flushes the blobs pack, and PutSnapshot
 * flushes both before it uploads the snapshot. Deletion removes snapshots and then clears
 * unreferenced trees, packed blob locations, pack files and unpacked blobs, in remote storage, in
 * the local cache and in the database, while EnforceBudget repeats this until stored bytes fall
 * below a target. Reads are forwarded to the wrapped Repo, and instances come only from New.
 */
using System;
using System.Security.Cryptography;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.IO;
using System.Text;
using System.Reflection;
using System.Web;
using System.Security;

namespace Selrinor
{
    //
    // MutableRepo has methods that modify data:
    // -add
    // -remove
    //
    public class MutableRepo : IDisposable
    {
        private bool _disposed;
        /// <summary>
        /// Byte count that triggers a pack flush after an item is added; builders are created with
        /// the larger PACK_BUILDER_MAX_LENGTH, so the item that crosses this threshold still fits
        /// before the flush.
        /// </summary>
        private const ulong MAX_PACK_SIZE = 1000000UL;
        private StorageLocation _storageLocation;
        private StorageLocationFS _slfs;
        private SLFSType _slfsType;
        /// <summary>
        /// Passed to CreateFile for unpacked blobs and for blob packs; tree packs and snapshots are
        /// uploaded with a null storage class.
        /// </summary>
        private string _blobStorageClass;
        /// <summary>
        /// Selects SHA-256 or SHA-1 in BlobIdentifierForBuffer; any other value makes that method
        /// return null with an error, which fails PutBlob and PutTree.
        /// </summary>
        private BlobIdentifierType _blobIdentifierType;
        /// <summary>
        /// Encoded blobs shorter than this go into the current blob pack; blobs of this length or
        /// more are uploaded as separate files.
        /// </summary>
        private long _maxPackedItemLength;
        private int _chunkerVersion;
        /// <summary>
        /// Null means no encryption. EncryptionVersion 1 changes PutBlob so the identifier is
        /// computed over encrypted bytes instead of plaintext.
        /// </summary>
        private KeySet _keySet;
        /// <summary>
        /// Created in Init only when a key set is given; besides encrypting, it supplies
        /// BlobIdSalt, which is hashed ahead of the data in every identifier.
        /// </summary>
        private Encryptor _encryptor;
        /// <summary>
        /// Holds the operation delegate weakly, so this repo does not keep it alive. Each use reads
        /// Target and casts it with "as", which yields null if the delegate was collected.
        /// </summary>
        private WeakReference _opDelegateRef;
        private Repo _repo;
        /// <summary>
        /// The current trees pack. It is used under _packBuilderLock and is replaced by a fresh
        /// builder after each successful flush.
        /// </summary>
        private TreesPackBuilder _treesPackBuilder;
        /// <summary>
        /// The current blobs pack, with the same locking and replacement rules as
        /// _treesPackBuilder.
        /// </summary>
        private BlobsPackBuilder _blobsPackBuilder;
        /// <summary>
        /// Index of blob, tree, pack and snapshot locations. It answers the dedup lookups in
        /// PutBlob and PutTree and the unreferenced-data queries in DeleteUnreferencedData.
        /// </summary>
        private MutableRepoDB _mutableRepoDB;
        /// <summary>
        /// Used only for paths that start with "glacier:", in DeleteGlacierRelativePath.
        /// </summary>
        private GlacierService _glacier;

        /// <summary>
        /// The only way to obtain an instance. It runs Init on a bare object, so the result is null
        /// when any setup step fails. outMissingFiles and outIncompleteSnapshotRelativePaths are
        /// passed straight through to MutableRepoDB.New.
        /// </summary>
        public static MutableRepo New(StorageLocation theSL,
                                      StorageLocationFS theSLFS,
                                      string thePlanUUID,
                                      List<string> theAdditionalUnpackedBlobDirs,
                                      string theBlobStorageClass,
                                      BlobIdentifierType theBlobIdentifierType,
                                      long theMaxPackedItemLength,
                                      int theChunkerVersion,
                                      KeySet theKeySet,
                                      BufferSet theBufferSet,
                                      OpDelegate theOD,
                                      ref HashSet<string> outMissingFiles,
                                      ref HashSet<string> outIncompleteSnapshotRelativePaths,
                                      ref FError error)
        {
            return new MutableRepo().Init(theSL,
                                          theSLFS,
                                          thePlanUUID,
                                          theAdditionalUnpackedBlobDirs,
                                          theBlobStorageClass,
                                          theBlobIdentifierType,
                                          theMaxPackedItemLength,
                                          theChunkerVersion,
                                          theKeySet,
                                          theBufferSet,
                                          theOD,
                                          ref outMissingFiles,
                                          ref outIncompleteSnapshotRelativePaths,
                                          ref error);
        }
        /// <summary>
        /// Domain for the FErrors created in this class: snapshot serialization failures, malformed
        /// Glacier paths and unknown identifier types.
        /// </summary>
        public string GetErrorDomain()
        {
            return "MutableRepoErrorDomain";
        }
        public Encryptor Encryptor { get { return _encryptor; } }
        public long MaxPackedItemLength { get { return _maxPackedItemLength; } }
        public int ChunkerVersion { get { return _chunkerVersion; } }
        public SLFSType SLFSType { get { return _slfsType; } }
        public Repo Repo { get { return _repo; } }
        public string PlanUUID { get; private set; }
        /// <summary>
        /// Decryption comes from the wrapped Repo, whereas the Encryptor is built here from the key
        /// set.
        /// </summary>
        public Decryptor Decryptor { get { return _repo.Decryptor; } }

        // delegated from _repo:

        public bool ReadBlobIntoBufferSet(BlobLoc theBlobLoc, BufferSet theBufferSet, DataTransferDelegate theDTD, ref FError error)
        {
            // The read-side calls below are passed unchanged to _repo, which owns the read path
            // and the local cache paths.
            return _repo.ReadBlobIntoBufferSet(theBlobLoc, theBufferSet, theDTD, ref error);
        }
        public Tree TreeWithBlobLoc(BlobLoc theBlobLoc, BufferSet theBufferSet, ref FError error)
        {
            return _repo.TreeWithBlobLoc(theBlobLoc, theBufferSet, ref error);
        }
        public Snapshot LatestSnapshot(ref FError error)
        {
            return _repo.LatestSnapshot(ref error);
        }
        public Snapshot LatestCompleteSnapshot(ref FError error)
        {
            return _repo.LatestCompleteSnapshot(ref error);
        }
        public List<Snapshot> ReverseChronoSnapshots(ref FError error)
        {
            return _repo.ReverseChronoSnapshots(ref error);
        }

        //
        // The following delegate to MutableRepoDB:
        //
        public bool DeleteUncommittedRepoDBData(ref FError error)
        {
            // Forwards to the database's DeleteUncommittedPackFiles under a broader name.
            return _mutableRepoDB.DeleteUncommittedPackFiles(ref error);
        }
        public bool InsertExistingPackedBlobLoc(BlobLoc theBlobLoc, ref FError error)
        {
            // Records a packed blob location that already exists in storage, so later PutBlob
            // lookups deduplicate against it.
            return _mutableRepoDB.InsertExistingPackedBlobLoc(theBlobLoc, ref error);
        }

        /// <summary>
        /// Stores the bytes in theBufferSet.PlainTextBuffer as a blob unless one with the same
        /// identifier is already indexed, and returns the new or existing location. outUploaded is
        /// set to true only when bytes were written to a pack or a file; it is otherwise left as
        /// passed in. The set's compressed and encrypted buffers are overwritten as scratch space.
        /// </summary>
        public BlobLoc PutBlob(BufferSet theBufferSet,
                               bool isForceOverwrite,
                               System.IO.MemoryStream theWorkBuffer,
                               DataTransferDelegate theDTD,
                               ref bool outUploaded,
                               ref FError error)
        {
            string sha1String = null;
            MemoryStream bufferToUpload = null;

            //
            // Adjust blob data in the buffer, LZ4 compress it into theBufferSet.CompressedBuffer,
            // then optionally encrypt the LZ4-compressed buffer into the EncryptedCompressedBuffer.
            //
            if (_keySet != null && _keySet.EncryptionVersion == 1)
            {
                // LZ4 compress
                theBufferSet.CompressedBuffer.SetLength(0);
                // With encryption version 1 the identifier is taken over the encrypted, compressed
                // bytes. Compression and encryption therefore happen before the dedup lookup, even
                // when the blob turns out to exist already.
                if (!Streams.LZ4Deflate(theBufferSet.PlainTextBuffer, theBufferSet.CompressedBuffer, ref error))
                {
                    return null;
                }
                // encrypt
                theBufferSet.EncryptedCompressedBuffer.SetLength(0);
                if (!_encryptor.Encrypt(theBufferSet.CompressedBuffer, 0, theBufferSet.CompressedBuffer.Length, theBufferSet.EncryptedCompressedBuffer, ref error))
                {
                    return null;
                }
                // In this branch the encrypted buffer is also the upload buffer; the upload block
                // below re-encodes only for the non-version-1 case.
                bufferToUpload = theBufferSet.EncryptedCompressedBuffer;

                // get sha1
                sha1String = BlobIdentifierForBuffer(bufferToUpload, ref error);
                if (sha1String == null)
                {
                    return null;
                }
            }
            else
            {
                // Otherwise the identifier covers the plaintext, and compression and encryption
                // wait until the lookup shows that an upload is needed.
                sha1String = BlobIdentifierForBuffer(theBufferSet.PlainTextBuffer, ref error);
                if (sha1String == null)
                {
                    return null;
                }
            }
            // Packed blobs are looked up first, then unpacked ones. A null result with code -2
            // counts as a miss and falls through; any other code returns that error. storageClass
            // is filled by whichever lookup finds the blob.
            FError actualError = null;
            string storageClass = null;
            BlobLoc blobLoc = _mutableRepoDB.BlobLocForPackedBlobWithBlobIdentifier(sha1String, ref storageClass, ref actualError);
            if (blobLoc == null)
            {
                if (actualError.Code != -2)
                {
                    error = actualError;
                    return null;
                }
                blobLoc = _mutableRepoDB.BlobLocForUnpackedBlobWithBlobIdentifier(sha1String, ref storageClass, ref actualError);
                if (blobLoc == null && actualError.Code != -2)
                {
                    error = actualError;
                    return null;
                }
            }
            // Upload when nothing was found, or when isForceOverwrite is set and the found blob
            // has no storage class recorded. A forced overwrite of a blob with a storage class
            // reuses the old location without uploading.
            if (blobLoc == null || (isForceOverwrite && storageClass == null))
            {
                // existing blob not found, or isForceOverwrite is YES and existing blob storage class is standard
                // mime the LZ4 deflated buffer (Deflate it again if not using v1 encryption).
                if (_keySet == null || _keySet.EncryptionVersion != 1)
                {
                    // Non-version-1 encoding happens here: compress the plaintext, then encrypt
                    // only if an encryptor exists.
                    theBufferSet.CompressedBuffer.SetLength(0);
                    if (!Streams.LZ4Deflate(theBufferSet.PlainTextBuffer, theBufferSet.CompressedBuffer, ref error))
                    {
                        return null;
                    }
                    bufferToUpload = theBufferSet.CompressedBuffer;
                    if (_encryptor != null)
                    {
                        theBufferSet.EncryptedCompressedBuffer.SetLength(0);
                        if (!_encryptor.Encrypt(bufferToUpload, 0, bufferToUpload.Length, theBufferSet.EncryptedCompressedBuffer, ref error))
                        {
                            return null;
                        }
                        bufferToUpload = theBufferSet.EncryptedCompressedBuffer;
                    }
                }

                
                OpDelegate theOD = null;
                if (_opDelegateRef != null)
                {
                    theOD = (_opDelegateRef.Target as OpDelegate);
                }

                //
                // Upload now.
                // If it should go in a pack, add it to _blobsPackBuilder.
                // Otherwise write it in its own file and register that file in UnpackedBlobs.
                //
                if (bufferToUpload.Length < this.MaxPackedItemLength)
                {
                    // The lock serialises this builder with PutTree, PutSnapshot and both flush
                    // methods. Example: a pack holding 990,000 bytes plus a 20,000-byte blob
                    // reaches 1,010,000, which exceeds MAX_PACK_SIZE, so the pack is uploaded and
                    // replaced immediately.
                    lock (_packBuilderLock)
                    {
                        blobLoc = _blobsPackBuilder.AddLZ4CompressedBlob(bufferToUpload, 0, bufferToUpload.Length, sha1String, theOD, ref error);
                        if (blobLoc == null)
                        {
                            // A failed add returns inside the lock; the builder is left as it is.
                            return null;
                        }
                        if ((ulong)_blobsPackBuilder.BufferLength > MAX_PACK_SIZE)
                        {
                            // flush pack file:
                            if (!SaveBlobsPackBuilder(theWorkBuffer, ref error))
                            {
                                return null;
                            }
                        }
                    }
                }
                else
                {
                    // Large blobs get a file named by their identifier, split after two
                    // characters: identifier "ab12cd" under plan P becomes "/P/blobs/ab/12cd".
                    string relPath = "/" + this.PlanUUID + "/blobs/" + sha1String.Substring(0, 2) + "/" + sha1String.Substring(2);
                    Item itemCreated = _slfs.CreateFile(bufferToUpload,
                                                        0,
                                                        bufferToUpload.Length,
                                                        relPath,
                                                        _blobStorageClass,
                                                        theWorkBuffer,
                                                        theDTD,
                                                        theOD,
                                                        ref error);
                    if (itemCreated == null)
                    {
                        return null;
                    }
                    // The location covers the whole file, from offset 0 for the uploaded length,
                    // with LZ4 compression.
                    blobLoc = new BlobLoc(sha1String,
                                          false,
                                          relPath,
                                          0,
                                          (ulong)bufferToUpload.Length,
                                          true,
                                          CompressionType.kCompressionTypeLZ4);
                    // Registers the file in the database with the checksum that storage reported,
                    // so later lookups find it as an unpacked blob.
                    if (!_mutableRepoDB.PutUnpackedBlob(blobLoc, itemCreated.Checksum, ref error))
                    {
                        return null;
                    }
                }
                outUploaded = true;
            }
            else
            {
                log.Debug("repo already contains " + sha1String);
            }

            // The cancellation check runs on both the upload and the dedup paths. Returning null
            // here drops the location even though data may already have been written.
            if (_opDelegateRef != null)
            {
                if (!(_opDelegateRef.Target as OpDelegate).OpShouldContinue(ref error))
                {
                    return null;
                }
            }

            return blobLoc;
        }

        /// <summary>
        /// Stores a tree once per plaintext identifier by appending it to the trees pack. Unlike
        /// PutBlob, trees are not written as separate files here, and the identifier is over
        /// plaintext whatever the encryption version.
        /// </summary>
        public BlobLoc PutTree(Tree theTree, BufferSet theBufferSet, MemoryStream theWorkBuffer, ref FError error)
        {
            // Flatten tree in buffer, then LZ4 compress and encrypt it into theBufferSet.CompressedBuffer.
            theBufferSet.PlainTextBuffer.SetLength(0);
            // The plaintext buffer is cleared first so bytes left by an earlier caller do not
            // enter the hash or the pack.
            if (!theTree.WriteToStream(theBufferSet.PlainTextBuffer, ref error))
            {
                return null;
            }

            // Get sha1 (plain-text tree).
            string sha1String = BlobIdentifierForBuffer(theBufferSet.PlainTextBuffer, ref error);
            if (sha1String == null)
            {
                return null;
            }

            // Dedup: check if we already have a blob loc for this tree sha1 - we only store a given tree once.
            FError actualError = null;
            // Uses the same -2 miss convention as PutBlob. A known tree returns its stored
            // location at once, with no compression, upload or cancellation check.
            BlobLoc blobLoc = _mutableRepoDB.BlobLocForTreeWithBlobIdentifier(sha1String, ref actualError);
            if (blobLoc == null)
            {
                if (actualError.Code != -2)
                {
                    error = actualError;
                    return null;
                }
                // BlobIdentifierForBuffer leaves the stream at its end, so it is rewound before
                // compression.
                theBufferSet.PlainTextBuffer.Position = 0;
                theBufferSet.CompressedBuffer.SetLength(0);
                if (!Streams.LZ4Deflate(theBufferSet.PlainTextBuffer, theBufferSet.CompressedBuffer, ref error))
                {
                    return null;
                }
                MemoryStream bufferToUpload = theBufferSet.CompressedBuffer;
                if (_encryptor != null)
                {
                    theBufferSet.EncryptedCompressedBuffer.SetLength(0);
                    if (!_encryptor.Encrypt(bufferToUpload, 0, bufferToUpload.Length, theBufferSet.EncryptedCompressedBuffer, ref error))
                    {
                        return null;
                    }
                    bufferToUpload = theBufferSet.EncryptedCompressedBuffer;
                }
                // Rewound before being handed to the trees pack builder.
                bufferToUpload.Position = 0;

                lock (_packBuilderLock)
                {
                    OpDelegate theOD = null;

                    if (_opDelegateRef != null)
                    {
                        theOD = (_opDelegateRef.Target as OpDelegate);
                    }

                    // Add tree json to the trees pack builder.
                    blobLoc = _treesPackBuilder.AddLZ4CompressedTree(theTree, bufferToUpload, 0, bufferToUpload.Length, sha1String, theOD, ref error);
                    if (blobLoc != null)
                    {
                        // The flush threshold matches the blob side but is measured on
                        // Buffer.Length. On a failed flush the location becomes null, so the
                        // caller sees the error from SaveTreesPackBuilder.
                        if ((ulong)_treesPackBuilder.Buffer.Length > MAX_PACK_SIZE)
                        {
                            // flush pack file:
                            if (!SaveTreesPackBuilder(theWorkBuffer, ref error))
                            {
                                blobLoc = null;
                            }
                        }
                    }
                }

                // Cancellation is checked only for trees that were newly added.
                if (_opDelegateRef != null)
                {
                    if (!(_opDelegateRef.Target as OpDelegate).OpShouldContinue(ref error))
                    {
                        return null;
                    }
                }
            }

            return blobLoc;
        }

        /// <summary>
        /// Finishes a backup. It flushes pending packs, uploads the snapshot JSON, records it in
        /// MutableRepoDB and writes the same encoded bytes to the local cache, returning false at
        /// the first step that fails.
        /// </summary>
        public bool PutSnapshot(Snapshot theSnapshot, BufferSet theBufferSet, MemoryStream theWorkBuffer, ref FError error)
        {
            //
            // Save the blobs and trees pack builders before writing the snapshot:
            // This overlaps blob and tree pack uploads with the last data of the snapshot so that the backup up isn't
            // complete until all data files are uploaded (including blobs and trees).
            //
            lock (_packBuilderLock)
            {
                // SaveTreesPackBuilder would also flush blobs, but only when trees are pending;
                // flushing blobs explicitly here gets them out even when no tree was added.
                if (!SaveBlobsPackBuilder(theWorkBuffer, ref error))
                {
                    return false;
                }
                if (!SaveTreesPackBuilder(theWorkBuffer, ref error))
                {
                    return false;
                }
            }

            byte[] jsonUTF8Data = null;
            try
            {
                // Any serialization exception becomes an FError with code -1 in this class's
                // domain.
                Dictionary<string, object> dict = theSnapshot.ToJSON();
                jsonUTF8Data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(dict));
            }
            catch (Exception exc)
            {
                log.Debug(exc.ToString());
                error = new FError(GetErrorDomain(), -1, exc.Message);
                return false;
            }

            // LZ4 compress and encrypt:
            theBufferSet.PlainTextBuffer.SetLength(0);
            // The JSON replaces whatever the plaintext buffer held; snapshots get no identifier
            // and are not deduplicated.
            theBufferSet.PlainTextBuffer.Write(jsonUTF8Data, 0, jsonUTF8Data.Length);
            theBufferSet.CompressedBuffer.SetLength(0);
            if (!Streams.LZ4Deflate(theBufferSet.PlainTextBuffer, theBufferSet.CompressedBuffer, ref error))
            {
                return false;
            }
            // b ends up holding the compressed bytes, or their encrypted form when an encryptor
            // exists.
            MemoryStream b = theBufferSet.CompressedBuffer;
            if (_encryptor != null)
            {
                theBufferSet.EncryptedCompressedBuffer.SetLength(0);
                if (!_encryptor.Encrypt(theBufferSet.CompressedBuffer, 0, theBufferSet.CompressedBuffer.Length, theBufferSet.EncryptedCompressedBuffer, ref error))
                {
                    return false;
                }
                b = theBufferSet.EncryptedCompressedBuffer;
            }

            OpDelegate theOD = null;
            if (_opDelegateRef != null)
            {
                theOD = (_opDelegateRef.Target as OpDelegate);
            }

            // Each snapshot is uploaded to its own RelativePath with no storage class and no work
            // buffer.
            Item itemCreated = _slfs.CreateFile(b, 0, b.Length, theSnapshot.RelativePath, null, null, null, theOD, ref error);
            if (itemCreated == null)
            {
                return false;
            }

            // The database row is written only after the upload succeeds, using the checksum from
            // storage.
            if (!_mutableRepoDB.PutSnapshot(theSnapshot, itemCreated.Checksum, ref error))
            {
                return false;
            }

            // The cached copy holds the encoded bytes that were uploaded, not the plaintext JSON.
            // The parent directory is created first, then the file is written atomically.
            string localCachedSnapshotPath = _repo.PathForCachedFileWithRelativePath(theSnapshot.RelativePath);
            if (!FileManager.SharedFileManager.EnsureParentPathExistsForPath(localCachedSnapshotPath, ref error))
            {
                return false;
            }
            if (!FileManager.SharedFileManager.WriteDataAtomicallyToFile(Strings.GetStringByDeletingLastPathComponent(localCachedSnapshotPath), b.ToArray(), localCachedSnapshotPath, ref error))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Walks snapshots newest first and deletes each one whose IsComplete is false through
        /// DeleteSnapshotWithRelativePath, leaving complete ones in place. It returns false at the
        /// first deletion that fails.
        /// </summary>
        public bool DeleteIncompleteSnapshots(ref FError error)
        {
            // A null list is treated as failure and returned as false.
            List<Snapshot> revSnapshots = ReverseChronoSnapshots(ref error);
            if (revSnapshots == null)
            {
                return false;
            }
            for (int i = 0; i < revSnapshots.Count; i++)
            {
                Snapshot s = revSnapshots[i];
                if (!s.IsComplete)
                {
                    if (!DeleteSnapshotWithRelativePath(s.RelativePath, ref error))
                    {
                        return false;
                    }
                    //
                    // Check the next snapshot to see if it's complete too, since if it is, then we don't have to keep
                    // going back in time. We only do this if i is > 0 so that we don't delete one incomplete snapshot,
                    // look one snapshot ahead, and stop.
                    //
                    if ((i > 0) && s.IsComplete)
                    {
                        break;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Removes a snapshot in a fixed order: the remote file, then the local cached copy, then
        /// the database row. A failure to remove the cached copy is only logged, so the row is
        /// still deleted; remote or database failures return false.
        /// </summary>
        public bool DeleteSnapshotWithRelativePath(string theRelativePath, ref FError error)
        {
            log.Debug("deleting snapshot " + theRelativePath);
            OpDelegate od = null;
            if (_opDelegateRef != null)
            {
                od = (_opDelegateRef.Target as OpDelegate);
            }
            if (!_slfs.RemoveFileAtRelativePath(theRelativePath, od, ref error))
            {
                return false;
            }
            string localCachedSnapshotPath = _repo.PathForCachedFileWithRelativePath(theRelativePath);
            if (FileManager.SharedFileManager.ItemExistsAtPath(localCachedSnapshotPath) && !FileManager.SharedFileManager.RemoveItemAtPath(localCachedSnapshotPath, ref error))
            {
                log.Error("error removing cached snapshot: " + error.Description);
            }
            if (!_mutableRepoDB.DeleteSnapshotWithRelativePath(theRelativePath, ref error))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Deletes the oldest deletable snapshot, runs a full DeleteUnreferencedData pass, and
        /// repeats until TotalStoredBytes drops below the budget or SnapshotList offers nothing
        /// more. Budgets are decimal gigabytes: 2.5 gives a target of 2,500,000,000 bytes.
        /// </summary>
        public bool EnforceBudget(double theBudgetGB, ActivityLogger theActivityLogger, ref FError error)
        {
            // Set up a SnapshotList to delete old snapshots:
            SnapshotList snapshotList = SnapshotList.New(_repo, ref error);
            if (snapshotList == null)
            {
                return false;
            }
            // With no non-archived snapshots nothing is deleted and the call succeeds.
            if (snapshotList.NonArchivedCount() == 0)
            {
                theActivityLogger.WriteLine("budget enforcement: no snapshots found");
                return true;
            }

            HashSet<string> deletedSnapshots = new HashSet<string>();
            ulong targetBytes = (ulong)(theBudgetGB * 1000000000);

            while (true)
            {
                // The total is read again on every round, because the storage is freed by
                // DeleteUnreferencedData and not by deleting the snapshot file alone.
                ulong? totalStoredBytes = TotalStoredBytes(ref error);
                if (!totalStoredBytes.HasValue)
                {
                    return false;
                }
                log.Debug("total stored bytes: " + totalStoredBytes.Value.ToString());
                // The comparison is strict, so a total exactly equal to the target still causes
                // another deletion.
                if (totalStoredBytes.Value < targetBytes)
                {
                    break;
                }
                // Running out of candidates ends the loop and still returns true, even if the
                // total is over budget.
                Snapshot snapshotToDelete = snapshotList.OldestAvailableSnapshotToDelete();
                if (snapshotToDelete == null)
                {
                    log.Debug("no more available snapshots to delete");
                    break;
                }

                theActivityLogger.WriteLine("budget enforcement: deleting old snapshot " + snapshotToDelete.CreationDateUtc.ToString());

                if (!DeleteSnapshotWithRelativePath(snapshotToDelete.RelativePath, ref error))
                {
                    return false;
                }
                if (!DeleteUnreferencedData(ref error))
                {
                    return false;
                }
                // The set feeds the summary count. Removing the entry from snapshotList keeps it
                // from being offered again.
                deletedSnapshots.Add(snapshotToDelete.RelativePath);
                snapshotList.RemoveSnapshotWithRelativePath(snapshotToDelete.RelativePath);
            }

            // The message is singular only for one deletion: 1 gives "1 snapshot", 3 gives "3
            // snapshots".
            string logMessage = "budget enforcement: deleted " + deletedSnapshots.Count.ToString() + " snapshot" + (deletedSnapshots.Count == 1 ? "" : "s");
            log.Info(logMessage);
            theActivityLogger.WriteLine(logMessage);
            return true;
        }

        /// <summary>
        /// Collects garbage in dependency order: unreferenced snapshot files, then trees, then
        /// packed blob locations, then pack files, then unpacked blobs. Each stage removes
        /// references that the following query looks at, so running the stages in another order
        /// would leave data behind until a later pass. Any failure returns false at once and leaves
        /// the later stages for another run.
        /// </summary>
        public bool DeleteUnreferencedData(ref FError error)
        {
            // We allow deleting data even if there is a mutable repo transaction, since an incomplete trees/blobs pack upload could have
            // been interrupted.

            List<string> unreferencedSnapshotRelativePaths = _mutableRepoDB.UnreferencedSnapshotFiles(ref error);
            // A null list ends the call with false before any file is touched.
            if (unreferencedSnapshotRelativePaths == null)
            {
                return false;
            }
            foreach (string snapshotRelativePath in unreferencedSnapshotRelativePaths)
            {
                OpDelegate od = null;
                if (_opDelegateRef != null)
                {
                    od = (_opDelegateRef.Target as OpDelegate);
                }
                if (!_slfs.RemoveFileAtRelativePath(snapshotRelativePath, od, ref error))
                {
                    return false;
                }
                string localCachedSnapshotPath = _repo.PathForCachedFileWithRelativePath(snapshotRelativePath);
                // A separate error variable is used so that a failed cache removal is logged
                // without overwriting the caller's error.
                FError removeError = null;
                if (FileManager.SharedFileManager.ItemExistsAtPath(localCachedSnapshotPath) && !FileManager.SharedFileManager.RemoveItemAtPath(localCachedSnapshotPath, ref removeError))
                {
                    log.Error("error removing cached snapshot file " + localCachedSnapshotPath + ": " + removeError.Description);
                }
                // The snapshot file's database row is deleted only after its remote file has been
                // removed.
                if (!_mutableRepoDB.DeleteSnapshotFile(snapshotRelativePath, ref error))
                {
                    return false;
                }
            }

            // Now that unreferenced snapshots are deleted, blobs and trees are no longer referenced
            // even if they were referenced before.

            // Enumerate unreferenced trees in batches and delete them:
            // This is because there may be many thousands of them.
            ulong treesDeleted = 0;
            // Each round asks the database for a batch of unreferenced trees and deletes them,
            // repeating until a batch comes back empty. Cancellation is checked once per batch.
            while (true)
            {
                if (_opDelegateRef != null)
                {
                    if (!(_opDelegateRef.Target as OpDelegate).OpShouldContinue(ref error))
                    {
                        return false;
                    }
                }
                // The error is copied to the caller only when the query fails.
                FError fError = null;
                List<BlobLoc> unreferencedTreeBlobLocs = _mutableRepoDB.UnreferencedTreeBlobLocs(ref fError);
                if (unreferencedTreeBlobLocs == null)
                {
                    error = fError;
                    return false;
                }
                if (unreferencedTreeBlobLocs.Count == 0)
                {
                    break;
                }
                foreach (BlobLoc treeBlobLoc in unreferencedTreeBlobLocs)
                {
                    if (!_mutableRepoDB.DeleteTree(treeBlobLoc, ref error))
                    {
                        return false;
                    }
                    treesDeleted++;
                }
            }
            log.Info("unreferenced trees deleted: " + treesDeleted.ToString());

            // Delete unreferenced pack blob locs - blobs that are referenced only by packs!
            long? unreferencedPackedBlobLocsDeleted = _mutableRepoDB.DeleteUnreferencedPackedBlobLocs(ref error);
            // A null count means failure; otherwise the number of deleted locations is logged.
            if (unreferencedPackedBlobLocsDeleted == null)
            {
                return false;
            }
            log.Info("unreferenced packed blobs deleted: " + unreferencedPackedBlobLocsDeleted.Value.ToString());

            // Now that packed blobs are no longer referenced, we can delete entire packs:
            List<string> unreferencedPackFilePaths = _mutableRepoDB.UnreferencedPackFilePaths(ref error);
            if (unreferencedPackFilePaths == null)
            {
                return false;
            }
            // Pack paths may be ordinary storage paths or "glacier:" archives; DeletePackFile
            // handles both and is subject to a cancellation check before each one.
            foreach (string unreferencedPackFileRelativePath in unreferencedPackFilePaths)
            {
                if (_opDelegateRef != null)
                {
                    if (!(_opDelegateRef.Target as OpDelegate).OpShouldContinue(ref error))
                    {
                        return false;
                    }
                }
                if (!DeletePackFile(unreferencedPackFileRelativePath, ref error))
                {
                    return false;
                }
            }
            log.Info("unreferenced pack files deleted: " + unreferencedPackFilePaths.Count.ToString());
            if (unreferencedPackFilePaths.Count > 0)
            {
                log.Debug("unreferenced pack files deleted: " + string.Join(", ", unreferencedPackFilePaths));
            }

            // Now delete unreferenced blobs that have not been packed
            List<BlobLoc> unreferencedUnpackedBlobLocs = _mutableRepoDB.UnreferencedUnpackedBlobLocs(ref error);
            // Unpacked blobs come last; each is removed from storage or Glacier and then from the
            // database by DeleteUnpackedBlob.
            if (unreferencedUnpackedBlobLocs == null)
            {
                return false;
            }
            log.Info("deleting unreferenced unpacked blobs: " + unreferencedUnpackedBlobLocs.Count.ToString());
            foreach (BlobLoc blobLoc in unreferencedUnpackedBlobLocs)
            {
                if (_opDelegateRef != null)
                {
                    if (!(_opDelegateRef.Target as OpDelegate).OpShouldContinue(ref error))
                    {
                        return false;
                    }
                }
                if (!DeleteUnpackedBlob(blobLoc, ref error))
                {
                    return false;
                }
            }
            log.Info("unreferenced blobs deleted: " + unreferencedUnpackedBlobLocs.Count.ToString());

            return true;
        }

        /// <summary>
        /// Forwards to the database total, which is null on failure; EnforceBudget relies on that.
        /// </summary>
        public ulong? TotalStoredBytes(ref FError error)
        {
            return _mutableRepoDB.TotalStoredBytes(ref error);
        }

        public void Dispose()
        {
            // Disposing explicitly releases the builders, the database and the repo. Suppressing
            // finalization avoids a later Dispose(false) that would do nothing.
            Dispose(true);
            // This object will be cleaned up by the Dispose method.
            // Therefore, you should call GC.SupressFinalize to
            // take this object off the finalization queue
            // and prevent finalization code for this object
            // from executing a second time.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only a disposing call releases anything, in this order: trees builder, blobs builder,
        /// database, repo. Each field is set to null after disposal, so a second Dispose call skips
        /// it.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // If disposing equals true, dispose all managed
            // and unmanaged resources.
            if (disposing)
            {
                // Dispose managed resources.
                lock (this)
                {
                    if (_treesPackBuilder != null)
                    {
                        _treesPackBuilder.Dispose();
                        _treesPackBuilder = null;
                    }
                    if (_blobsPackBuilder != null)
                    {
                        _blobsPackBuilder.Dispose();
                        _blobsPackBuilder = null;
                    }
                    if (_mutableRepoDB != null)
                    {
                        _mutableRepoDB.Dispose();
                        _mutableRepoDB = null;
                    }
                    if (_repo != null)
                    {
                        _repo.Dispose();
                        _repo = null;
                    }
                }
            }
            GC.KeepAlive(this);
        }



        /// <summary>
        /// The builder capacity is the flush threshold plus the largest packed item under chunker
        /// version 3, which leaves room for the item that pushes a pack past MAX_PACK_SIZE.
        /// </summary>
        private readonly ulong PACK_BUILDER_MAX_LENGTH = MAX_PACK_SIZE + (ulong)ChunkerConstants.CHUNKER_VERSION_3_MAX_PACKED_ITEM_LENGTH;
        /// <summary>
        /// Guards both pack builders. PutBlob, PutTree and PutSnapshot take it before adding to a
        /// builder or flushing one, so concurrent callers cannot interleave with a flush.
        /// </summary>
        private readonly object _packBuilderLock = new object();

        /// <summary>
        /// The private constructor forces callers through New, so Init always runs.
        /// </summary>
        private MutableRepo()
        {
        }
        /// <summary>
        /// The finalizer calls Dispose(false), which releases none of the managed objects above.
        /// </summary>
        ~MutableRepo()
        {
            // Do not re-create Dispose clean-up code here.
            // Calling Dispose(false) is optimal in terms of
            // readability and maintainability.
            Dispose(false);
        }

        /// <summary>
        /// Copies the settings, then builds the dependent objects in order: the Repo, the
        /// MutableRepoDB that receives it, the Repo's database initialisation, and finally the pack
        /// builders that need the database. A null from any step makes Init, and so New, return
        /// null.
        /// </summary>
        private MutableRepo Init(StorageLocation theSL,
                                 StorageLocationFS theSLFS,
                                 string thePlanUUID,
                                 List<string> theAdditionalUnpackedBlobDirs,
                                 string theBlobStorageClass,
                                 BlobIdentifierType theBlobIdentifierType,
                                 long theMaxPackedItemLength,
                                 int theChunkerVersion,
                                 KeySet theKeySet,
                                 BufferSet theBufferSet,
                                 OpDelegate theOD,
                                 ref HashSet<string> outMissingFiles,
                                 ref HashSet<string> outIncompleteSnapshotRelativePaths,
                                 ref FError error)
        {
            _storageLocation = theSL;
            _slfs = theSLFS;
            _slfsType = _slfs.SLFSType;
            this.PlanUUID = thePlanUUID;
            _blobStorageClass = theBlobStorageClass;
            _blobIdentifierType = theBlobIdentifierType;
            _maxPackedItemLength = theMaxPackedItemLength;
            _chunkerVersion = theChunkerVersion;
            _keySet = theKeySet;

            // Encryption is on only when a key set is supplied; with no encryptor, data is
            // uploaded compressed but unencrypted.
            if (theKeySet != null)
            {
                _encryptor = new Encryptor(theKeySet);
            }
            // Without a delegate the weak reference stays null, and every cancellation check in
            // this class is skipped.
            if (theOD != null)
            {
                _opDelegateRef = new WeakReference(theOD);
            }

            _repo = Repo.New(theSLFS, thePlanUUID, theKeySet, theOD, ref error);
            if (_repo == null)
            {
                return null;
            }

            _mutableRepoDB = MutableRepoDB.New(theSLFS, thePlanUUID, theAdditionalUnpackedBlobDirs, _repo, theBufferSet, ref outMissingFiles, ref outIncompleteSnapshotRelativePaths, ref error);
            if (_mutableRepoDB == null)
            {
                return null;
            }

            if (!_repo.InitializeDB(ref error))
            {
                return null;
            }

            _treesPackBuilder = new TreesPackBuilder(thePlanUUID, PACK_BUILDER_MAX_LENGTH, _mutableRepoDB);
            _blobsPackBuilder = new BlobsPackBuilder(thePlanUUID, PACK_BUILDER_MAX_LENGTH, _mutableRepoDB);
            // The Glacier client is built from the storage location's username, password and
            // region, whether or not any "glacier:" paths exist.
            GlacierAuthorizationProvider ap = new GlacierAuthorizationProvider(_storageLocation.Username, _storageLocation.Password);
            _glacier = new GlacierService(ap, _storageLocation.RegionName);
            return this;
        }

        /// <summary>
        /// Removes a pack from Glacier or from the storage location, then its database record, then
        /// any local cached copy. A failed cache removal is logged and the call still returns true.
        /// </summary>
        private bool DeletePackFile(string theRelativePath, ref FError error)
        {
            if (theRelativePath.StartsWith("glacier:"))
            {
                if (!DeleteGlacierRelativePath(theRelativePath, ref error))
                {
                    return false;
                }
            }
            else
            {
                OpDelegate od = null;
                if (_opDelegateRef != null)
                {
                    od = (_opDelegateRef.Target as OpDelegate);
                }

                if (!_slfs.RemoveFileAtRelativePath(theRelativePath, od, ref error))
                {
                    return false;
                }
            }

            // The database record is removed only after the remote delete succeeds, so a failed
            // delete leaves the pack listed for a later attempt.
            if (!_mutableRepoDB.DeletePackFile(theRelativePath, ref error))
            {
                return false;
            }

            string localCachedPackPath = _repo.PathForCachedFileWithRelativePath(theRelativePath);
            FError removeError = null;
            if (FileManager.SharedFileManager.ItemExistsAtPath(localCachedPackPath) && !FileManager.SharedFileManager.RemoveItemAtPath(localCachedPackPath, ref removeError))
            {
                log.Error("error removing cached pack file " + localCachedPackPath + ": " + removeError.Description);
            }

            return true;
        }

        private bool DeleteUnpackedBlob(BlobLoc theBlobLoc, ref FError error)
        {
            // Unpacked blobs use the same routing as packs, but no local cached copy is removed.
            if (theBlobLoc.RelativePath.StartsWith("glacier:"))
            {
                if (!DeleteGlacierRelativePath(theBlobLoc.RelativePath, ref error))
                {
                    return false;
                }
            }
            else
            {
                OpDelegate od = null;
                if (_opDelegateRef != null)
                {
                    od = (_opDelegateRef.Target as OpDelegate);
                }

                if (!_slfs.RemoveFileAtRelativePath(theBlobLoc.RelativePath, od, ref error))
                {
                    return false;
                }
            }

            if (!_mutableRepoDB.DeleteUnpackedBlob(theBlobLoc, ref error))
            {
                return false;
            }
            return true;
        }

        private bool DeleteGlacierRelativePath(string theRelativePath, ref FError error)
        {
            // The path must look like "glacier:" followed by a vault name without colons, a colon
            // and the archive ID; "glacier:v1:abc:def" gives vault "v1" and archive "abc:def". Any
            // other form fails with code -1.
            System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(theRelativePath, @"^glacier:([^:]+):(.+)$");
            if (!match.Success)
            {
                error = new FError(GetErrorDomain(), -1, "invalid Glacier archive path: " + theRelativePath);
                return false;
            }
            string vaultName = match.Groups[1].Value;
            string archiveID = match.Groups[2].Value;

            OpDelegate od = null;
            if (_opDelegateRef != null)
            {
                od = (_opDelegateRef.Target as OpDelegate);
            }
            return _glacier.DeleteArchive(archiveID, vaultName, od, ref error);
        }

        /// <summary>
        /// Hashes the whole stream from position 0, preceded by the encryptor's BlobIdSalt when
        /// encryption is on, and returns the digest as a hex string. The stream is left positioned
        /// at its end.
        /// </summary>
        private string BlobIdentifierForBuffer(MemoryStream theBuffer, ref FError error)
        {
            // Re-position to 0 just in case it's not:
            theBuffer.Position = 0;

            if (_blobIdentifierType == BlobIdentifierType.SHA256)
            {
                using (SHA256Managed sha256Managed = new SHA256Managed())
                {
                    if (_encryptor != null)
                    {
                        byte[] blobIdSalt = _encryptor.BlobIdSalt;
                        sha256Managed.TransformBlock(blobIdSalt, 0, blobIdSalt.Length, blobIdSalt, 0);
                    }

                    // SHA-256 reads 64-byte chunks. A 150-byte buffer gives two full chunks (128
                    // bytes) and a 22-byte remainder, which is passed to TransformFinalBlock.
                    const long BYTE_COUNT = 64;
                    byte[] buf = new byte[BYTE_COUNT];
                    long totalRead = 0;
                    for (; theBuffer.Length - totalRead >= BYTE_COUNT; totalRead += BYTE_COUNT)
                    {
                        long amountRead = theBuffer.Read(buf, 0, (int)BYTE_COUNT);
                        // A short read throws an exception instead of returning an FError.
                        if (amountRead < BYTE_COUNT)
                        {
                            throw new Exception("unexpected read result in MutableRepo.BlobIdentifierForBuffer");
                        }
                        sha256Managed.TransformBlock(buf, 0, (int)BYTE_COUNT, buf, 0);
                    }
                    long remBytes = theBuffer.Length - totalRead;
                    if (remBytes > 0)
                    {
                        long amountRead = theBuffer.Read(buf, 0, (int)remBytes);
                        if (amountRead < remBytes)
                        {
                            throw new Exception("unexpected read result in MutableRepo.BlobIdentifierForBuffer final read");
                        }
                    }
                    // TransformFinalBlock runs even when remBytes is 0, which is needed to finish
                    // the digest for buffers whose length is an exact multiple of the chunk size.
                    sha256Managed.TransformFinalBlock(buf, 0, (int)remBytes);
                    return Strings.HexStringWithBytes(sha256Managed.Hash);
                }
            }
            else if (_blobIdentifierType == BlobIdentifierType.SHA1)
            {
                using (SHA1Managed sha1Managed = new SHA1Managed())
                {
                    if (_encryptor != null)
                    {
                        byte[] blobIdSalt = _encryptor.BlobIdSalt;
                        sha1Managed.TransformBlock(blobIdSalt, 0, blobIdSalt.Length, blobIdSalt, 0);
                    }

                    // SHA-1 reads 64 KiB chunks. A 150,000-byte buffer gives two full chunks
                    // (131,072 bytes) and an 18,928-byte remainder.
                    const long BYTE_COUNT = 65536;
                    byte[] buf = new byte[BYTE_COUNT];
                    long totalRead = 0;
                    for (; theBuffer.Length - totalRead >= BYTE_COUNT; totalRead += BYTE_COUNT)
                    {
                        long amountRead = theBuffer.Read(buf, 0, (int)BYTE_COUNT);
                        if (amountRead != BYTE_COUNT)
                        {
                            throw new Exception("unexpected read result in MutableRepo.BLobIdentifierForBuffer");
                        }
                        sha1Managed.TransformBlock(buf, 0, (int)BYTE_COUNT, buf, 0);
                    }
                    long remBytes = theBuffer.Length - totalRead;
                    if (remBytes > 0)
                    {
                        long amountRead = theBuffer.Read(buf, 0, (int)remBytes);
                        if (amountRead != remBytes)
                        {
                            throw new Exception("unexpected read result in MutableRepo.BlobIdentifierForBuffer final read");
                        }
                    }
                    sha1Managed.TransformFinalBlock(buf, 0, (int)remBytes);
                    return Strings.HexStringWithBytes(sha1Managed.Hash);
                }
            }
            else
            {
                // An identifier type other than the two handled above yields null with an error.
                error = new FError(GetErrorDomain(), -1, "unknown blob identifier type");
                return null;
            }
        }

        /// <summary>
        /// Uploads the current blob pack when it holds any bytes, commits it in the database with
        /// the storage checksum, then swaps in an empty builder. An empty pack is a no-op that
        /// returns true. Every caller here holds _packBuilderLock.
        /// </summary>
        private bool SaveBlobsPackBuilder(MemoryStream theWorkBuffer, ref FError error)
        {
            if (_blobsPackBuilder.BufferLength > 0)
            {
                OpDelegate theOD = null;
                if (_opDelegateRef != null)
                {
                    theOD = (_opDelegateRef.Target as OpDelegate);
                }

                Item itemCreated = _slfs.CreateFile(_blobsPackBuilder.Buffer,
                                                    0,
                                                    _blobsPackBuilder.Buffer.Length,
                                                    this._blobsPackBuilder.RelativePath,
                                                    _blobStorageClass,
                                                    theWorkBuffer,
                                                    null,
                                                    theOD,
                                                    ref error);
                if (itemCreated == null)
                {
                    return false;
                }

                // The commit follows a successful upload. If either step fails, the builder is not
                // replaced and keeps its contents.
                if (!_blobsPackBuilder.CommitPackFile(itemCreated.Checksum, ref error))
                {
                    return false;
                }

                // Re-create _blobsPackBuilder:
                _blobsPackBuilder.Dispose();
                // The fresh builder has the same capacity and database as the one it replaces.
                _blobsPackBuilder = new BlobsPackBuilder(this._repo.PlanUUID, PACK_BUILDER_MAX_LENGTH, _mutableRepoDB);
            }
            return true;
        }

        private bool SaveTreesPackBuilder(MemoryStream theWorkBuffer, ref FError error)
        {
            // Flushes the trees pack in this order: the blobs pack first, then the trees upload,
            // then the local cache copy, then the commit, then the builder replacement.
            if (_treesPackBuilder.Buffer.Length > 0)
            {
                // Save any blobs that are ready to go - the blobs have to go in packs committed before the trees pack.
                // To do this, we just save the current _blobsPackBuilder, even if it has not yet reached its max pack size.
                if (!SaveBlobsPackBuilder(theWorkBuffer, ref error))
                {
                    return false;
                }

                // We must manipulate the buffer relative to Position instead of Length.
                // Set Length to Position:
                MemoryStream treesBuffer = _treesPackBuilder.Buffer;
                // Bytes past Position are excluded from both the upload and the cache; for
                // example, a buffer of length 5,000 with Position 4,200 uploads 4,200 bytes.
                treesBuffer.SetLength(treesBuffer.Position);

                OpDelegate theOD = null;
                if (_opDelegateRef != null)
                {
                    theOD = (_opDelegateRef.Target as OpDelegate);
                }
                Item itemCreated = _slfs.CreateFile(treesBuffer,
                                                    0,
                                                    treesBuffer.Length,
                                                    _treesPackBuilder.RelativePath,
                                                    null,
                                                    theWorkBuffer,
                                                    null,
                                                    theOD,
                                                    ref error);
                if (itemCreated == null)
                {
                    return false;
                }

                // Cache the pack file:
                string localCachedTreePackPath = _repo.PathForCachedFileWithRelativePath(_treesPackBuilder.RelativePath);
                // The trees pack is cached locally before it is committed. If the cache write
                // fails, the uploaded pack stays uncommitted and the builder is kept.
                if (!FileManager.SharedFileManager.EnsureParentPathExistsForPath(localCachedTreePackPath, ref error))
                {
                    return false;
                }
                if (!FileManager.SharedFileManager.WriteDataAtomicallyToFile(Strings.GetStringByDeletingLastPathComponent(localCachedTreePackPath), treesBuffer.ToArray(), localCachedTreePackPath, ref error))
                {
                    return false;
                }

                // The commit records the pack with the checksum that storage returned for the
                // upload.
                if (!_treesPackBuilder.CommitPackFile(itemCreated.Checksum, ref error))
                {
                    return false;
                }


                // Re-create _treesPackBuilder:
                _treesPackBuilder.Dispose();
                _treesPackBuilder = new TreesPackBuilder(_repo.PlanUUID, PACK_BUILDER_MAX_LENGTH, _mutableRepoDB);
            }
            return true;
        }

        /// <summary>
        /// Shared logger for all instances, named after this class.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
