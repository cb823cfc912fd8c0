/*
 * Collects LZ4-compressed blobs and trees into three in-memory pack builders: small blobs, large
 * blobs and trees. Each builder is written to storage as a pack file once its buffer passes a size
 * limit, or when the caller commits. The public methods take _lock and delegate to Locked*
 * methods, which assume the lock is held and call each other. Saving a pack means creating the
 * file through StorageLocationFS, committing the builder's record to the BackupSetDB with the
 * stored size and checksum, and then replacing the builder with an empty one.
 */
using log4net;
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Selrinor {
    public class PackSetWriter {
        static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static long PACK_SET_WRITER_MAX_PACKED_ITEM_SIZE = 256000;
        public static long PACK_SET_WRITER_MAX_LARGE_PACKED_ITEM_SIZE = 20000000;

        /// <summary>
        /// Limits are checked after an item has been added, so a pack can exceed its limit by up to
        /// one item. Example: a blobs buffer at 4,900,000 bytes plus a 250,000-byte item reaches
        /// 5,150,000, which is over 5,000,000, so that pack is written right after the add.
        /// </summary>
        private const ulong MAX_BLOBS_PACK_FILE_SIZE = 5000000;
        private const ulong MAX_LARGE_BLOBS_PACK_FILE_SIZE = 40000000;
        private const ulong MAX_TREES_PACK_SIZE = 4000000;

        private string _backupPlanUUID;
        private string _backupFolderUUID;
        private string _storageClass;
        private StorageLocationFS _slfs;
        private BackupSetDB _backupSetDB;

        private TreesPackBuilder _treesPackBuilder;
        private BlobsPackBuilder _blobsPackBuilder;
        private BlobsPackBuilder _largeBlobsPackBuilder;
        /// <summary>
        /// Guards all three builder fields, which are replaced after each save. Each public method
        /// holds it for its whole run.
        /// </summary>
        private object _lock = new object();

        public PackSetWriter(string theBackupPlanUUID, string theBackupFolderUUID, string theStorageClass, StorageLocationFS theSLFS, BackupSetDB theBackupSetDB) {
            _backupPlanUUID = theBackupPlanUUID;
            _backupFolderUUID = theBackupFolderUUID;
            _storageClass = theStorageClass;
            _slfs = theSLFS;
            _backupSetDB = theBackupSetDB;

            _treesPackBuilder = new TreesPackBuilder(theBackupPlanUUID, theBackupFolderUUID, theStorageClass, theBackupSetDB);
            _blobsPackBuilder = new BlobsPackBuilder(theBackupPlanUUID, theBackupFolderUUID, false, theStorageClass, theBackupSetDB);
            _largeBlobsPackBuilder = new BlobsPackBuilder(theBackupPlanUUID, theBackupFolderUUID, true, theStorageClass, theBackupSetDB);
        }

        public BlobLoc AddLZ4CompressedBlobWithBuffer(MemoryStream theBuffer, bool theIsLargePack, string theBlobIdentifier, DateTime? theLockUntilUtc, MemoryStream theWorkBuffer, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
            lock(_lock) {
                return LockedAddLZ4CompressedBlobWithBuffer(theBuffer, theIsLargePack, theBlobIdentifier, theLockUntilUtc, theWorkBuffer, theDTD, theOD, ref error);
            }
        }
        private BlobLoc LockedAddLZ4CompressedBlobWithBuffer(MemoryStream theBuffer, bool theIsLargePack, string theBlobIdentifier, DateTime? theLockUntilUtc, MemoryStream theWorkBuffer, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
            // The blob goes into the builder chosen by theIsLargePack, and then only that builder
            // is saved if it has passed its own limit.
            if(theIsLargePack) {
                BlobLoc ret = _largeBlobsPackBuilder.AddLZ4CompressedBlob(theBuffer, theBlobIdentifier, 0, theBuffer.Length, theBlobIdentifier, theOD, ref error);
                if(ret != null && (ulong)_largeBlobsPackBuilder.BufferLength > MAX_LARGE_BLOBS_PACK_FILE_SIZE) {
                    if(!LockedSaveLargeBlobsPackBuilderWithWorkBuffer(theWorkBuffer, theLockUntilUtc, theDTD, theOD, ref error)) {
                        // The blob is already in the builder, but a failed save returns null with
                        // the save's error, so the caller sees the add as failed.
                        ret = null;
                    }
                }
                return ret;
            }
            else {
                BlobLoc ret = _blobsPackBuilder.AddLZ4CompressedBlob(theBuffer, theBlobIdentifier, 0, theBuffer.Length, theBlobIdentifier, theOD, ref error);
                if(ret != null && (ulong)_blobsPackBuilder.BufferLength > MAX_BLOBS_PACK_FILE_SIZE) {
                    if(!LockedSaveBlobsPackBuilderWithWorkBuffer(theWorkBuffer, theLockUntilUtc, theDTD, theOD, ref error)) {
                        ret = null;
                    }
                }
                return ret;
            }
        }

        public BlobLoc AddLZ4CompressedTree(Tree theTree, string blobDescription, MemoryStream theBuffer, string theBlobIdentifier, DateTime? theLockUntilUtc, MemoryStream theWorkBuffer, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
            lock(_lock) {
                return LockedAddLZ4CompressedTree(theTree, blobDescription, theBuffer, theBlobIdentifier, theLockUntilUtc, theWorkBuffer, theDTD, theOD, ref error);
            }
        }
        private BlobLoc LockedAddLZ4CompressedTree(Tree theTree, string blobDescription, MemoryStream theBuffer, string theBlobIdentifier, DateTime? theLockUntilUtc, MemoryStream theWorkBuffer, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
            BlobLoc ret = _treesPackBuilder.AddLZ4CompressedTree(theTree, blobDescription, theBuffer, 0, theBuffer.Length, theBlobIdentifier, theOD, ref error);
            // The limit is tested on Buffer.Length, while the save below uses Buffer.Position. A
            // trees save triggered here also saves both blob builders, whatever their size.
            if(ret != null && (ulong)_treesPackBuilder.Buffer.Length > MAX_TREES_PACK_SIZE) {
                if(!LockedSaveTreesPackBuilderWithWorkBuffer(theWorkBuffer, theLockUntilUtc, theDTD, theOD, ref error)) {
                    ret = null;
                }
            }
            return ret;
        }

        /// <summary>
        /// Writes all three builders, saving non-empty blob builders before the trees builder.
        /// Empty builders are skipped, so calling this with nothing pending returns true.
        /// </summary>
        public bool CommitPackFiles(MemoryStream theWorkBuffer, DateTime? theLockUntilUtc, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
            lock(_lock) {
                return LockedSaveTreesPackBuilderWithWorkBuffer(theWorkBuffer, theLockUntilUtc, theDTD, theOD, ref error);
            }
        }
        private bool LockedSaveBlobsPackBuilderWithWorkBuffer(MemoryStream theWorkBuffer, DateTime? theLockUntilUtc, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
            // A builder is saved only when it holds data. If CreateFile or CommitPackFile fails,
            // the builder keeps its data. After a successful commit, the old builder is disposed
            // and a new one with the same plan, folder and size class takes its place.
            if(_blobsPackBuilder.BufferLength > 0) {
                log.Debug("saving blob pack " + _blobsPackBuilder.RelativePath);
                Item item = _slfs.CreateFile("blobs pack builder buffer", _blobsPackBuilder.Buffer.ToArray(), _blobsPackBuilder.RelativePath, _storageClass, theLockUntilUtc, theWorkBuffer, theDTD, theOD, ref error);
                if(item == null) {
                    return false;
                }
                if(!_blobsPackBuilder.CommitPackFile(item.FileSize, item.Checksum, theLockUntilUtc, ref error)) {
                    return false;
                }
                _blobsPackBuilder.Dispose();
                _blobsPackBuilder = new BlobsPackBuilder(_backupPlanUUID, _backupFolderUUID, false, _storageClass, _backupSetDB);
            }
            return true;
        }
        private bool LockedSaveLargeBlobsPackBuilderWithWorkBuffer(MemoryStream theWorkBuffer, DateTime? theLockUntilUtc, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
            if(_largeBlobsPackBuilder.BufferLength > 0) {
                log.Debug("saving blob pack " + _largeBlobsPackBuilder.RelativePath);
                Item item = _slfs.CreateFile("blobs pack builder buffer", _largeBlobsPackBuilder.Buffer.ToArray(), _largeBlobsPackBuilder.RelativePath, _storageClass, theLockUntilUtc, theWorkBuffer, theDTD, theOD, ref error);
                if(item == null) {
                    return false;
                }
                if(!_largeBlobsPackBuilder.CommitPackFile(item.FileSize, item.Checksum, theLockUntilUtc, ref error)) {
                    return false;
                }
                _largeBlobsPackBuilder.Dispose();
                _largeBlobsPackBuilder = new BlobsPackBuilder(_backupPlanUUID, _backupFolderUUID, true, _storageClass, _backupSetDB);
            }
            return true;
        }
        private bool LockedSaveTreesPackBuilderWithWorkBuffer(MemoryStream theWorkBuffer, DateTime? theLockUntilUtc, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
            // First flush blobs in case we need them:
            if(!LockedSaveBlobsPackBuilderWithWorkBuffer(theWorkBuffer, theLockUntilUtc, theDTD, theOD, ref error)) {
                return false;
            }
            if(!LockedSaveLargeBlobsPackBuilderWithWorkBuffer(theWorkBuffer, theLockUntilUtc, theDTD, theOD, ref error)) {
                return false;
            }

            // Trees:
            if(_treesPackBuilder.Buffer.Position > 0) {
                MemoryStream buf = _treesPackBuilder.Buffer;
                // SetLength(Position) trims anything past the write position, so only written tree
                // data is uploaded and cached.
                buf.SetLength(buf.Position);
                log.Debug("saving tree pack " + _treesPackBuilder.RelativePath);
                // Trees packs use the "STANDARD" storage class regardless of _storageClass, which
                // only the blob packs use.
                Item item = _slfs.CreateFile(buf, "trees pack", 0, buf.Length, _treesPackBuilder.RelativePath, "STANDARD", theLockUntilUtc, theWorkBuffer, theDTD, theOD, ref error);
                if(item == null) {
                    return false;
                }

                // Cache the pack file, since we will often restore files just backed up:
                string cachedPackFilePath = PathForCachedFileWithRelativePath(_treesPackBuilder.RelativePath);
                if(!FileManager.SharedFileManager.EnsureParentPathExistsForPath(cachedPackFilePath, ref error)) {
                    return false;
                }
                if(!FileManager.SharedFileManager.WriteDataAtomicallyToFile(Strings.GetStringByDeletingLastPathComponent(cachedPackFilePath), buf.ToArray(), "trees pack", cachedPackFilePath, ref error)) {
                    return false;
                }

                if(!_treesPackBuilder.CommitPackFile(item.FileSize, item.Checksum, theLockUntilUtc, ref error)) {
                    return false;
                }
                _treesPackBuilder.Dispose();
                _treesPackBuilder = new TreesPackBuilder(_backupPlanUUID, _backupFolderUUID, _storageClass, _backupSetDB);
            }
            return true;
        }

        private string PathForCachedFileWithRelativePath(string theRelativePath) {
            return CachedFile.PathForCachedFileWithRelativePath(theRelativePath, _slfs.StorageLocationDbId, _backupPlanUUID);
        }
    }
}
