/*
 * Loads one Arq 5 tree into the backup-set database as a queued work item. Process first finds
 * where the tree blob sits in a pack file. If a tree row for that location already exists, it
 * reuses the row. Otherwise it reads the tree from the repo and records blob references for the
 * tree's ACL and xattrs and for every file or symlink child on a new TreeDBLSaver, then returns
 * one new loader for each subtree child. Each new TreeDBLSaver is chained to the saver this loader
 * was given, and the root loader's saver is a BackupRecordSaver. Error code -2 means "not found"
 * throughout and leads to a fallback, while any other code aborts with the error passed out.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Selrinor {
    // handles records of type "tree"
    public class Arq5TreeLoader : DBLWorkItem {
        /// <summary>
        /// Passed unchanged to every child loader; Process reads it for nothing else.
        /// </summary>
        private BackupRecord _backupRecord;
        /// <summary>
        /// Path of this tree inside the backup record. Children append "/" plus their name, e.g.
        /// "/docs" and "a.txt" give "/docs/a.txt". It also appears in "object not found" error
        /// texts.
        /// </summary>
        private string _relativePath;
        /// <summary>
        /// Name of this tree inside its parent; the root constructor sets it to the empty string.
        /// </summary>
        private string _name;
        /// <summary>
        /// Both UUIDs form part of the pack file paths built below, and the folder UUID is also
        /// handed to each new TreeDBLSaver.
        /// </summary>
        private string _backupPlanUUID;
        private string _backupFolderUUID;
        /// <summary>
        /// Used to build Glacier locations of the form "glacier:&lt;vault&gt;:&lt;archiveId&gt;".
        /// </summary>
        private string _vaultName;
        /// <summary>
        /// For a child loader this is the first data blob key of the tree node that created it.
        /// </summary>
        private BlobKey _treeBlobKey;
        
        /// <summary>
        /// Each constructor sets only one of these two savers. Process branches on whether
        /// _backupRecordSaver is null to decide whether results go to the backup record or to the
        /// parent tree's saver.
        /// </summary>
        private BackupRecordSaver _backupRecordSaver;
        private TreeDBLSaver _treeDBLSaver;

        /// <summary>
        /// Source of pack index entries, tree contents and Glacier pack sizes.
        /// </summary>
        private Arq5Repo _repo;

        /// <summary>
        /// Root constructor: the finished tree is stored through the BackupRecordSaver, and
        /// _treeDBLSaver stays null.
        /// </summary>
        public Arq5TreeLoader(BackupRecord theBackupRecord, string theRelativePath, string theBackupPlanUUID, string theBackupFolderUUID, string theVaultName, Arq5Repo theRepo, BlobKey theTreeBlobKey, BackupRecordSaver theBackupRecordSaver) {
            _backupRecord = theBackupRecord;
            _relativePath = theRelativePath;
            _name = "";
            _backupPlanUUID = theBackupPlanUUID;
            _backupFolderUUID = theBackupFolderUUID;
            _vaultName = theVaultName;
            _repo = theRepo;
            _treeBlobKey = theTreeBlobKey;
            _backupRecordSaver = theBackupRecordSaver;
        }

        /// <summary>
        /// Child constructor, used by Process for each subtree child; _backupRecordSaver stays null
        /// so the result reaches the parent's TreeDBLSaver.
        /// </summary>
        public Arq5TreeLoader(BackupRecord theBackupRecord, string theRelativePath, string theName, string theBackupPlanUUID, string theBackupFolderUUID, string theVaultName, Arq5Repo theRepo, BlobKey theTreeBlobKey, TreeDBLSaver theTreeDBLSaver) {
            _backupRecord = theBackupRecord;
            _relativePath = theRelativePath;
            _name = theName;
            _backupPlanUUID = theBackupPlanUUID;
            _backupFolderUUID = theBackupFolderUUID;
            _vaultName = theVaultName;
            _repo = theRepo;
            _treeBlobKey = theTreeBlobKey;

            _treeDBLSaver = theTreeDBLSaver;
        }

        /// <summary>
        /// Domain of every FError this class creates itself, all with code -1.
        /// </summary>
        public string GetErrorDomain() {
            return "Arq5TreeLoaderErrorDomain";
        }

        /// <summary>
        /// Returns the loaders of subtree children still to run, an empty list when nothing more is
        /// needed, or null with error set on failure. When the tree was missing or already known,
        /// the work for this node ends here; otherwise subtrees finish later, when the returned
        /// loaders are processed.
        /// </summary>
        public List<DBLWorkItem> Process(BufferSet theBufferSet, BackupSetDBLoader theLoader, BackupSetDBLoaderDelegate theDelegate, BlobLocReader theBlobLocReader, ArqDatabase db, OpDelegate theOD, ref FError error) {
            List<DBLWorkItem> finalResult = new List<DBLWorkItem>();
            FError myError = null;
            // A null result with code -2 means the tree's pack entry or pack file was not found.
            BlobLoc treeBlobLoc = BlobLocForArq5TreeWithBlobKey(_treeBlobKey, _relativePath, theLoader, db, ref myError);
            if(treeBlobLoc == null) {
                if(myError.Code != -2) {
                    error = myError;
                    return null;
                }
                // A missing tree is not fatal: the record or child node is still finished, but
                // without a tree reference and without loading any children.
                if(_backupRecordSaver != null) {
                    if(!_backupRecordSaver.Save(db, ref error)) {
                        return null;
                    }
                }
                else {
                    if(!_treeDBLSaver.DidFinishChildNodeWithName(_name, theLoader, db, ref error)) {
                        return null;
                    }
                }
            }
            else {
                // Trees are deduplicated by blob location: an existing row is reused and its
                // subtree is not read again.
                long? treeDbId = theLoader.BackupSetDB.SelectDbIdForTreeWithBlobLoc(treeBlobLoc, db, ref myError);
                if(treeDbId != null) {
                    if(_backupRecordSaver != null) {
                        _backupRecordSaver.SetTreeDbId(treeDbId.Value);
                        if(!_backupRecordSaver.Save(db, ref error)) {
                            return null;
                        }
                    }
                    else {
                        // The parent saver keys the tree reference by this name row.
                        long? nameDbId = theLoader.BackupSetDB.SelectOrInsertDbIdForName(_name, db, ref error);
                        if(nameDbId == null) {
                            return null;
                        }
                        _treeDBLSaver.AddTreeDbId(treeDbId.Value, nameDbId.Value);
                        if(!_treeDBLSaver.DidFinishChildNodeWithName(_name, theLoader, db, ref error)) {
                            return null;
                        }
                    }
                }
                else {
                    // Code -2 here means no tree row exists yet, so the tree is read and stored
                    // below.
                    if(myError.Code != -2) {
                        error = myError;
                        return null;
                    }
                    // A -2 from the repo means the tree object itself is gone, which is handled
                    // like the missing pack entry above.
                    Arq5Tree tree = _repo.Tree(_treeBlobKey, theOD, ref myError);
                    if(tree == null) {
                        if(myError.Code != -2) {
                            error = myError;
                            return null;
                        }
                        if(_backupRecordSaver != null) {
                            if(!_backupRecordSaver.Save(db, ref error)) {
                                return null;
                            }
                        }
                        else {
                            if(!_treeDBLSaver.DidFinishChildNodeWithName(_name, theLoader, db, ref error)) {
                                return null;
                            }
                        }
                    }
                    else {
                        // Create a TreeDBLSaver to store trees and blobs

                        TreeDBLSaver completeBlobLocTreeDBLSaver = null;
                        // The new saver gets this tree's location and child names and is chained
                        // to whichever saver this loader was given.
                        if(_backupRecordSaver != null) {
                            completeBlobLocTreeDBLSaver = new TreeDBLSaver(_name, treeBlobLoc, tree.ChildNodeNames, _backupFolderUUID, _backupRecordSaver);
                        }
                        else {
                            completeBlobLocTreeDBLSaver = new TreeDBLSaver(_name, treeBlobLoc, tree.ChildNodeNames, _backupFolderUUID, _treeDBLSaver);
                        }
                        // The tree's own ACL and xattrs are stored under its name plus a suffix at
                        // blob index 0, e.g. name "docs" becomes "docs" + ACL_BLOB_SUFFIX.
                        if(tree.AclBlobKey != null) {
                            if(!InsertDataBlobKey(tree.AclBlobKey, _relativePath + BackupSetDB.ACL_BLOB_SUFFIX, _name + BackupSetDB.ACL_BLOB_SUFFIX, 0, theLoader, theDelegate, db, completeBlobLocTreeDBLSaver, ref error)) {
                                return null;
                            }
                        }
                        if(tree.XattrsBlobKey != null) {
                            if(!InsertDataBlobKey(tree.XattrsBlobKey, _relativePath + BackupSetDB.XATTRS_BLOB_SUFFIX, _name + BackupSetDB.XATTRS_BLOB_SUFFIX, 0, theLoader, theDelegate, db, completeBlobLocTreeDBLSaver, ref error)) {
                                return null;
                            }
                        }
                        List<string> childNodeNames = new List<string>(tree.ChildNodeNames);
                        for(int i = 0; i < childNodeNames.Count; i++) {
                            string childNodeName = childNodeNames[i];
                            Arq5Node childNode = tree.GetChildNodeWithName(childNodeName);
                            string relativePath = _relativePath + "/" + childNodeName;

                            // A name row is ensured for every child before its blobs or subtree
                            // are handled; a failure aborts the whole tree.
                            long? nameDbId = theLoader.BackupSetDB.SelectOrInsertDbIdForName(childNodeName, db, ref error);
                            if(nameDbId == null) {
                                return null;
                            }

                            // Subtrees are not descended here. A new loader is returned in
                            // finalResult, with the new saver as its parent, and that subtree
                            // completes only when the loader runs.
                            if(childNode.IsTree) {
                                Arq5TreeLoader childLoader = new Arq5TreeLoader(_backupRecord, relativePath, childNodeName, _backupPlanUUID, _backupFolderUUID, _vaultName, _repo, childNode.DataBlobKeys[0], completeBlobLocTreeDBLSaver);

                                finalResult.Add(childLoader);
                            }
                            else {
                                // Node is not a tree. It's either a file or symlink.

                                // Load ACL and xattrs (if any).
                                if(childNode.AclBlobKey != null) {
                                    if(!InsertDataBlobKey(childNode.AclBlobKey, relativePath + BackupSetDB.ACL_BLOB_SUFFIX, childNodeName + BackupSetDB.ACL_BLOB_SUFFIX, 0, theLoader, theDelegate, db, completeBlobLocTreeDBLSaver, ref error)) {
                                        return null;
                                    }
                                }

                                if(childNode.XAttrsBlobKey != null) {
                                    if(!InsertDataBlobKey(childNode.XAttrsBlobKey, relativePath + BackupSetDB.XATTRS_BLOB_SUFFIX, childNodeName + BackupSetDB.XATTRS_BLOB_SUFFIX, 0, theLoader, theDelegate, db, completeBlobLocTreeDBLSaver, ref error)) {
                                        return null;
                                    }
                                }

                                // Blob index j keeps chunk order, so a file with three data blobs
                                // is recorded with indexes 0, 1 and 2.
                                for(int j = 0; j < childNode.DataBlobKeys.Count; j++) {
                                    // Cancellation is checked before each data blob; on stop, null
                                    // is returned with whatever error OpShouldContinue set.
                                    if(theOD != null) {
                                        if(!theOD.OpShouldContinue(ref error)) {
                                            return null;
                                        }
                                    }

                                    BlobKey blobKey = childNode.DataBlobKeys[j];
                                    if(!InsertDataBlobKey(blobKey, relativePath, childNodeName, j, theLoader, theDelegate, db, completeBlobLocTreeDBLSaver, ref error)) {
                                        return null;
                                    }
                                }
                                // A file or symlink child is complete once all its ACL, xattr and
                                // data blobs are added.
                                if(!completeBlobLocTreeDBLSaver.DidFinishChildNodeWithName(childNodeName, theLoader, db, ref error)) {
                                    return null;
                                }
                            }
                        }
                        // Write tree if no child nodes at all.
                        if(tree.ChildNodeNames.Count == 0 && !completeBlobLocTreeDBLSaver.SaveWithLoader(theLoader, db, ref error)) {
                            return null;
                        }
                    }
                }
            }

            // Empty when the tree was missing, reused, or had no subtree children.
            return finalResult;
        }

        /// <summary>
        /// Glacier vault keys take the Glacier route; every other storage type, including
        /// S3Glacier, takes the S3 route.
        /// </summary>
        private bool InsertDataBlobKey(BlobKey theBlobKey, string theRelativePathWithinBackupRecord, string theName, int theIndex, BackupSetDBLoader theLoader, BackupSetDBLoaderDelegate theDelegate, ArqDatabase db, TreeDBLSaver theTreeDBLSaver, ref FError error) {
            if(theBlobKey.StorageType == Arq5StorageType.Glacier) {
                if(!InsertGlacierDataBlobKey(theBlobKey, theRelativePathWithinBackupRecord, theName, theIndex, theLoader, db, theTreeDBLSaver, ref error)) {
                    return false;
                }
            }
            else if(!InsertS3DataBlobKey(theBlobKey, theRelativePathWithinBackupRecord, theName, theIndex, theLoader, theDelegate, db, theTreeDBLSaver, ref error)) {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Records a blob kept in a Glacier vault, either inside a Glacier pack archive or as its
        /// own archive, and adds its id to the saver under theName and theIndex.
        /// </summary>
        private bool InsertGlacierDataBlobKey(BlobKey theBlobKey, string theRelativePathWithinBackupRecord, string theName, int theIndex, BackupSetDBLoader theLoader, ArqDatabase db, TreeDBLSaver theTreeDBLSaver, ref FError error) {
            long? nameId = theLoader.BackupSetDB.SelectOrInsertDbIdForName(theName, db, ref error);
            if(nameId == null) {
                return false;
            }

            FError myError = null;
            // A found entry means the blob is inside a Glacier pack; -2 means it was stored as its
            // own archive.
            GlacierPackIndexEntry gpie = _repo.GlacierPackIndexEntryForPackedSHA1(theBlobKey.SHA1, ref myError);
            if(gpie != null) {
                if(gpie.ArchiveId == null) {
                    error = new FError(GetErrorDomain(), -1, "missing archiveId in Glacier pack index entry for sha1 " + theBlobKey.SHA1);
                    return false;
                }
                // For example, vault "V" and archive "X" give "glacier:V:X".
                string relativePath = "glacier:" + _vaultName + ":" + gpie.ArchiveId;
                // On first use, the pack file row is created with the archive size from the repo
                // and storage type GLACIER_VAULT.
                long? packFileId = theLoader.DbIdForPackFileWithRelativePath(relativePath, db, ref myError);
                if(packFileId == null) {
                    if(myError.Code != -2) {
                        error = myError;
                        return false;
                    }

                    long? packSize = _repo.SizeOfGlacierPackWithArchiveId(gpie.ArchiveId, ref error);
                    if(packSize == null) {
                        return false;
                    }
                    packFileId = theLoader.BackupSetDB.InsertCommitedPackFileWithRelativePath(relativePath, false, "GLACIER_VAULT", (ulong)packSize.Value, null, null, null, db, ref error);
                    if(packFileId == null) {
                        return false;
                    }
                }

                // Any compression value not listed leaves kCompressionTypeNone.
                CompressionType compressionType = CompressionType.kCompressionTypeNone;
                switch(theBlobKey.CompressionType) {
                    case BlobKeyCompressionType.BlobKeyCompressionLZ4:
                        compressionType = CompressionType.kCompressionTypeLZ4;
                        break;
                    case BlobKeyCompressionType.BlobKeyCompressionGzip:
                        compressionType = CompressionType.kCompressionTypeGzip;
                        break;
                    case BlobKeyCompressionType.BlobKeyCompressionNone:
                        compressionType = CompressionType.kCompressionTypeNone;
                        break;
                }

                // Unlike the S3 pack paths below, the Glacier offset is used as-is, without adding
                // 10.
                BlobLoc blobLoc = new BlobLoc(theBlobKey.SHA1, true, false, relativePath, (ulong)gpie.Offset, (ulong)gpie.DataLength, theBlobKey.StretchEncryptionKey, compressionType);
                // An existing valid row for this location is reused; a new one is inserted only on
                // -2.
                long? dbId = theLoader.BackupSetDB.SelectDbIdForNewestValidBlobLoc(blobLoc, "GLACIER_VAULT", db, ref myError);
                if(dbId == null) {
                    if(myError.Code != -2) {
                        error = myError;
                        return false;
                    }
                    dbId = theLoader.BackupSetDB.InsertPackedBlobLoc(blobLoc, packFileId.Value, db, ref error);
                    if(dbId == null) {
                        return false;
                    }
                }

                if(dbId != null) {
                    // In this branch the blob id is always known, because each failure above
                    // returned early.
                    theTreeDBLSaver.AddPackedBlobDbId(dbId.Value, nameId.Value, theIndex);
                }
            }
            else {
                if(myError.Code != -2) {
                    error = myError;
                    return false;
                }
                BlobLoc blobLoc = null;
                // With no pack entry, the blob is an unpacked archive; the newest valid row for
                // its SHA1 is reused when present.
                long? dbId = theLoader.BackupSetDB.SelectDbIdForNewestValidUnpackedBlobWithBlobIdentifier(theBlobKey.SHA1, "GLACIER_VAULT", out blobLoc, db, ref myError);
                if(dbId == null) {
                    if(myError.Code != -2) {
                        error = myError;
                        return false;
                    }
                    // The archive id is needed to build the location, so a missing one fails
                    // instead of inserting a row.
                    if(theBlobKey.ArchiveId == null) {
                        error = new FError(GetErrorDomain(), -1, "missing Glacier archive ID for object " + theBlobKey.SHA1);
                        return false;
                    }

                    CompressionType compressionType = CompressionType.kCompressionTypeNone;
                    switch(theBlobKey.CompressionType) {
                        case BlobKeyCompressionType.BlobKeyCompressionLZ4:
                            compressionType = CompressionType.kCompressionTypeLZ4;
                            break;
                        case BlobKeyCompressionType.BlobKeyCompressionGzip:
                            compressionType = CompressionType.kCompressionTypeGzip;
                            break;
                        case BlobKeyCompressionType.BlobKeyCompressionNone:
                            compressionType = CompressionType.kCompressionTypeNone;
                            break;
                    }

                    // The location covers the whole archive: offset 0 and length ArchiveSize.
                    BlobLoc glacierBlobLoc = new BlobLoc(theBlobKey.SHA1, false, false, "glacier:" + _vaultName + ":" + theBlobKey.ArchiveId, 0, theBlobKey.ArchiveSize, theBlobKey.StretchEncryptionKey, compressionType);
                    dbId = theLoader.BackupSetDB.InsertValidUnpackedBlobLoc(glacierBlobLoc, "GLACIER_VAULT", null, null, null, db, ref error);
                    if(dbId == null) {
                        return false;
                    }
                }
                // The same reference call is made whether the row was found or just inserted.
                theTreeDBLSaver.AddUnpackedBlobDbId(dbId.Value, nameId.Value, theIndex);
            }

            return true;
        }

        /// <summary>
        /// Records a blob kept in S3 storage, packed or unpacked. Packed blob rows are found or
        /// created, but the pack file row and any unpacked blob row must already exist.
        /// </summary>
        private bool InsertS3DataBlobKey(BlobKey theBlobKey, string theRelativePathWithinBackupRecord, string theName, int theIndex, BackupSetDBLoader theLoader, BackupSetDBLoaderDelegate theDelegate, ArqDatabase db, TreeDBLSaver theTreeDBLSaver, ref FError error) {
            if(theBlobKey == null) {
                error = new FError(GetErrorDomain(), -1, "InsertS3DataBlobKey unexpected error: the BlobKey is null");
                return false;
            }
            if(theLoader == null) {
                error = new FError(GetErrorDomain(), -1, "InsertS3DataBlobKey unexpected error: the theLoader is null");
                return false;
            }

            long? nameDbId = theLoader.BackupSetDB.SelectOrInsertDbIdForName(theName, db, ref error);
            if(nameDbId == null) {
                return false;
            }

            FError myError = null;
            // A found entry means the blob is packed; otherwise -2 is required to fall back to the
            // unpacked lookup.
            PackIndexEntry pie = _repo.PackIndexEntryForPackedBlobWithSHA1(theBlobKey.SHA1, ref myError);
            if(pie != null) {
                log.Debug("found packed blob with SHA1 " + theBlobKey.SHA1);
                if(pie.PackId == null) {
                    error = new FError(GetErrorDomain(), -1, "InsertS3DataBlobKey unexpected error: pie.PackId is null");
                    return false;
                }
                // S3Glacier packs get a "/glacier" prefix, e.g. plan "P", folder "F" and pack
                // "abc" give "/glacier/P/packsets/F-blobs/abc.pack".
                string glacierPath = (theBlobKey.StorageType == Arq5StorageType.S3Glacier ? "/glacier" : "");
                string packFileRelativePath = glacierPath + "/" + _backupPlanUUID + "/packsets/" + _backupFolderUUID + "-blobs/" + pie.PackId.PackSHA1 + ".pack";
                // The pack file row is not created here, so any failure, including not found,
                // aborts.
                long? packFileDbId = theLoader.BackupSetDB.DbIdForPackFileWithRelativePath(packFileRelativePath, ref myError);
                if(packFileDbId == null) {
                    error = myError;
                    return false;
                }

                CompressionType compressionType = CompressionType.kCompressionTypeNone;
                switch(theBlobKey.CompressionType) {
                    case BlobKeyCompressionType.BlobKeyCompressionLZ4:
                        compressionType = CompressionType.kCompressionTypeLZ4;
                        break;
                    case BlobKeyCompressionType.BlobKeyCompressionGzip:
                        compressionType = CompressionType.kCompressionTypeGzip;
                        break;
                    case BlobKeyCompressionType.BlobKeyCompressionNone:
                        compressionType = CompressionType.kCompressionTypeNone;
                        break;
                }

                // +10 because pie.DataOffset starts with the Blob itself, but is relative to the Pack file. In Arq's BackupSetDB is data offset starts after the Blob header (which is 10 bytes).
                long dataOffset = pie.Offset + 10;

                // With the +10 above, a pie.Offset of 1000 gives 1010, and the length stays
                // pie.DataLength.
                BlobLoc blobLoc = new BlobLoc(theBlobKey.SHA1, true, false, packFileRelativePath, (ulong)dataOffset, (ulong)pie.DataLength, theBlobKey.StretchEncryptionKey, compressionType);
                // Returns the existing packed row for this location or inserts one.
                long? blobLocDbId = InsertPackedBlobLoc(blobLoc, theRelativePathWithinBackupRecord, theLoader, db, ref error);
                if(blobLocDbId == null) {
                    return false;
                }
                theTreeDBLSaver.AddPackedBlobDbId(blobLocDbId.Value, nameDbId.Value, theIndex);
            }
            else {
                // A null entry with no error is treated as a failure, not as "not found".
                if(myError == null) {
                    myError = new FError(GetErrorDomain(), -1, "PackIndexEntryForPackedBlobWithSHA1 failed with no error information given");
                    error = myError;
                    return false;
                }
                if(myError.Code != -2) {
                    error = myError;
                    return false;
                }
                BlobLoc blobLoc = null;
                // The display type selects which unpacked rows match: STANDARD for S3, GLACIER for
                // S3Glacier.
                string backupRecordDisplayType = "STANDARD";
                if(theBlobKey.StorageType == Arq5StorageType.S3Glacier) {
                    backupRecordDisplayType = "GLACIER";
                }
                else if(theBlobKey.StorageType == Arq5StorageType.Glacier) {
                    // I don't think this can happen since I handle Glacier and S3Glacier separately.
                    backupRecordDisplayType = "GLACIER_VAULT";
                }
                long? dbId = theLoader.BackupSetDB.SelectDbIdForNewestValidUnpackedBlobWithBlobIdentifier(theBlobKey.SHA1, backupRecordDisplayType, out blobLoc, db, ref myError);
                // On this route an unpacked blob is never inserted, so not finding one is an
                // error.
                if(dbId == null) {
                    if(myError == null) {
                        myError = new FError(GetErrorDomain(), -1, "SelectDbIdForUnpackedBlobWithBlobIdentifier failed with no error information given");
                    }
                    error = myError;
                    return false;
                }
                
                // A null blobLoc from the lookup triggers writing this key's stretch encryption
                // key and compression type onto the existing row.
                if(blobLoc == null && theBlobKey.StorageType != Arq5StorageType.Glacier) {
                    // Update the blob if this backup has its stretch encryption key or compression type.
                    CompressionType compressionType = CompressionType.kCompressionTypeNone;
                    switch (theBlobKey.CompressionType) {
                        case BlobKeyCompressionType.BlobKeyCompressionLZ4:
                            compressionType = CompressionType.kCompressionTypeLZ4;
                            break;
                        case BlobKeyCompressionType.BlobKeyCompressionGzip:
                            compressionType = CompressionType.kCompressionTypeGzip;
                            break;
                        case BlobKeyCompressionType.BlobKeyCompressionNone:
                            compressionType = CompressionType.kCompressionTypeNone;
                            break;
                    }

                    if(!theLoader.BackupSetDB.UpdateUnpackedBlobWithDbId(dbId.Value, theBlobKey.StretchEncryptionKey, compressionType, false, db, ref error)) {
                        return false;
                    }
                }

                // The found row id is referenced whether or not it was updated.
                theTreeDBLSaver.AddUnpackedBlobDbId(dbId.Value, nameDbId.Value, theIndex);
            }

            return true;
        }

        /// <summary>
        /// Returns the id of a packed blob row for theBlobLoc, inserting both pack file and blob
        /// rows when needed, or null with error set.
        /// </summary>
        private long? InsertPackedBlobLoc(BlobLoc theBlobLoc, string theRelativePathWithinBackupRecord, BackupSetDBLoader theLoader, ArqDatabase db, ref FError error) {
            FError myError = null;
            long? blobLocDbId = theLoader.BackupSetDB.SelectDbIdForPackedBlobLoc(theBlobLoc, db, ref myError);
            if(blobLocDbId == null) {
                if(myError.Code != -2) {
                    error = myError;
                    return null;
                }

                long? packFileDbId = theLoader.DbIdForPackFileWithRelativePath(theBlobLoc.RelativePath, db, ref myError);
                // Only "glacier:" locations may create a missing pack file row here, with size 0;
                // other missing pack files are errors.
                if(packFileDbId == null && myError.Code == -2 && theBlobLoc.RelativePath.StartsWith("glacier:")) {
                    packFileDbId = theLoader.BackupSetDB.InsertCommitedPackFileWithRelativePath(theBlobLoc.RelativePath, false, "GLACIER_VAULT", 0, null, null, null, db, ref myError);
                }
                if(packFileDbId == null) {
                    // A not-found error is reworded to name the object and its path in the backup
                    // record.
                    myError = ErrorWithBetterDescriptionForError(myError, theBlobLoc.BlobIdentifier, theRelativePathWithinBackupRecord);
                    error = myError;
                    return null;
                }
                blobLocDbId = theLoader.BackupSetDB.InsertPackedBlobLoc(theBlobLoc, packFileDbId.Value, db, ref error);
                if(blobLocDbId == null) {
                    return null;
                }
            }
            return blobLocDbId;
        }

        /// <summary>
        /// Builds the pack location of a tree blob, or returns null with error set. Only the pack
        /// index lookup and the pack file row lookup can fail; nothing is inserted.
        /// </summary>
        private BlobLoc BlobLocForArq5TreeWithBlobKey(BlobKey theTreeBlobKey, string theRelativePathWithinBackupRecord, BackupSetDBLoader theLoader, ArqDatabase db, ref FError error) {
            if(theTreeBlobKey.SHA1 == null) {
                error = new FError(GetErrorDomain(), -1, "missing sha1 in Arq 5 tree blob key " + theTreeBlobKey);
                return null;
            }

            PackIndexEntry pie = _repo.PackIndexEntryForPackedTreeWithSHA1(theTreeBlobKey.SHA1, ref error);
            if(pie == null) {
                return null;
            }

            // Tree packs use the "-trees" pack set, e.g. "/P/packsets/F-trees/abc.pack".
            string packFileRelativePath = "/" + _backupPlanUUID + "/packsets/" + _backupFolderUUID + "-trees/" + pie.PackId.PackSHA1 + ".pack";
            FError myError = null;
            long? packFileDbId = theLoader.DbIdForPackFileWithRelativePath(packFileRelativePath, db, ref myError);
            if(packFileDbId == null) {
                myError = ErrorWithBetterDescriptionForError(myError, theTreeBlobKey.SHA1, theRelativePathWithinBackupRecord);
                error = myError;
                return null;
            }

            CompressionType compressionType = CompressionType.kCompressionTypeNone;
            switch(theTreeBlobKey.CompressionType) {
                case BlobKeyCompressionType.BlobKeyCompressionLZ4:
                    compressionType = CompressionType.kCompressionTypeLZ4;
                    break;
                case BlobKeyCompressionType.BlobKeyCompressionGzip:
                    compressionType = CompressionType.kCompressionTypeGzip;
                    break;
                case BlobKeyCompressionType.BlobKeyCompressionNone:
                    compressionType = CompressionType.kCompressionTypeNone;
                    break;
            }

            // +10 because pie.DataOffset starts with the Blob itself, but is relative to the Pack file. In Arq's BackupSetDB is data offset starts after the Blob header (which is 10 bytes).
            long dataOffset = pie.Offset + 10;

            // With the +10 above, a pie.Offset of 4096 gives a stored offset of 4106.
            return new BlobLoc(theTreeBlobKey.SHA1, true, false, packFileRelativePath, (ulong)dataOffset, (ulong)pie.DataLength, theTreeBlobKey.StretchEncryptionKey, compressionType);
        }

        /// <summary>
        /// Only -2 errors are reworded, e.g. "/docs/a.txt: object not found: " followed by the
        /// identifier; other errors are returned unchanged.
        /// </summary>
        private FError ErrorWithBetterDescriptionForError(FError myError, string theBlobIdentifier, string theRelativePathWithinBackupRecord) {
            if(myError.Code == -2) {
                myError = myError.ErrorWithModifiedDescription(theRelativePathWithinBackupRecord + ": object not found: " + theBlobIdentifier);
            }
            return myError;
        }

        /// <summary>
        /// Logger named after this class.
        /// </summary>
        static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
    }
}
