/*
 * Rewrites one backup record whose contents are held as an Arq5Tree into a record that carries a
 * converted Node, and saves it through the BackupSetWriter. Convert puts a buffer set and a work
 * stream in fields for the length of the call, then runs DoConvert. DoConvert opens the old
 * bucket, object encryptor and repo with the plan's stored encryption password and reads the root
 * tree. NodeForArq5Tree and NodeForArq5Node then recurse over that tree depth-first: file nodes
 * become Nodes pointing at blob locations that BlobLocForBlobKey finds in the BackupSetDB, and
 * each directory is written as a new Tree before its own Node is built. Every step reports failure
 * by returning null with error set, and the first failure stops the conversion before any record
 * is saved.
 */
using System;
using System.IO;
using System.Collections.Generic;
using log4net;
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Reflection;

namespace Selrinor
{
    public class BackupRecordConverter
    {
        /// <summary>
        /// Only stores its arguments; the work buffers that DoConvert needs are created later, once
        /// per Convert call.
        /// </summary>
        public BackupRecordConverter(StorageLocation theSL, StorageLocationFS theSLFS, KeySet theKeySet, long theBackupPlanDbId, BackupSetWriter theBackupSetWriter, ActivityLogger theActivityLogger)
        {
            _sl = theSL;
            _slfs = theSLFS;
            _keySet = theKeySet;
            _backupPlanDbId = theBackupPlanDbId;
            _backupSetWriter = theBackupSetWriter;
            _activityLogger = theActivityLogger;
        }
        /// <summary>
        /// Domain for the FErrors this class creates itself, such as the missing-BlobLoc case in
        /// BlobLocForBlobKey.
        /// </summary>
        public string GetErrorDomain()
        {
            return "BackupRecordConverterErrorDomain";
        }
        /// <summary>
        /// Assigns the using-scoped BufferSet and MemoryStream to _bufferSet and _workBuffer so the
        /// recursive helpers and PutBackupRecord can reach them without passing them down. Both are
        /// disposed when the using blocks end, and the fields are then set to null so no disposed
        /// object stays reachable after a normal return.
        /// </summary>
        public BackupRecord Convert(BackupRecord theBackupRecord, BackupSetDB theBackupSetDB, OpDelegate theOD, ref FError error)
        {
            BackupRecord ret = null;
            using (BufferSet bufferSet = _bufferSet = new BufferSet())
            using (MemoryStream workBuffer = _workBuffer = new MemoryStream(Streams.STANDARD_LOH_BUFFER_SIZE))
            {
                ret = DoConvert(theBackupRecord, theBackupSetDB, theOD, ref error);
            }
            _bufferSet = null;
            _workBuffer = null;
            return ret;
        }

        /// <summary>
        /// Needs Convert to have set _bufferSet and _workBuffer, because PutTree and
        /// PutBackupRecord read them; called directly, it passes whatever those fields hold. Setup
        /// runs in order: the encryptor from the key set, then the plan's stored password, then the
        /// bucket, object encryptor and repo, which all take that password string. A null from any
        /// of these is returned with error as that call set it.
        /// </summary>
        public BackupRecord DoConvert(BackupRecord theBackupRecord, BackupSetDB theBackupSetDB, OpDelegate theOD, ref FError error)
        {
            _encryptor = Encryptor.New(_keySet, ref error);
            if (_encryptor == null)
            {
                return null;
            }
            Secret encryptionPassword = Secret.ExistingDeprecatedEncryptionPasswordForBackupPlanDbId(_backupPlanDbId, ref error);
            if (encryptionPassword == null)
            {
                return null;
            }
            string encryptionPasswordString = encryptionPassword.StringValue;
            Arq5Bucket bucket = Arq5Bucket.New(_slfs, theBackupRecord.BackupPlanUUID, theBackupRecord.BackupFolderUUID, encryptionPasswordString, theOD, ref error);
            if (bucket == null)
            {
                return null;
            }
            Arq5ObjectEncryptor objectEncryptor = Arq5ObjectEncryptor.New(_slfs, theBackupRecord.BackupPlanUUID, encryptionPasswordString, null, ref error);
            if (objectEncryptor == null)
            {
                return null;
            }
            Arq5Repo repo = Arq5Repo.New(_sl, _slfs, objectEncryptor, bucket, null, ref error);
            if (repo == null)
            {
                return null;
            }
            // The converted record is dated one minute after its source, e.g. a record created at
            // 12:00:00 UTC is saved as 12:01:00 UTC, so the two carry distinct, ordered creation
            // dates.
            DateTime convertDate = theBackupRecord.CreationDateUtc.AddMinutes(1.0);
            Arq5Tree tree = repo.Tree(theBackupRecord.Selrinor5TreeBlobKey, theOD, ref error);
            if (tree == null)
            {
                return null;
            }
            Node node = null;
            // When the root's only child is named ".", that child is converted directly. The
            // result is the child's own Node (a file Node if it is not a tree) rather than a new
            // directory Tree holding a single "." entry.
            if (tree.ChildNodeNames.Count == 1 && tree.ChildNodeNames[0].Equals("."))
            {
                node = NodeForArq5Node(tree.GetChildNodeWithName("."), theBackupRecord.StorageClass, theBackupSetDB, repo, null, theOD, ref error);
                if (node == null)
                {
                    return null;
                }
            }
            else
            {
                node = NodeForArq5Tree(tree, theBackupRecord.StorageClass, theBackupSetDB, repo, null, theOD, ref error);
                if (node == null)
                {
                    return null;
                }
            }
            // Starting from a copy of the source record, only the date, the old tree key and Node
            // are changed here; clearing the key leaves Node as the record's only reference to its
            // contents.
            BackupRecord converted = theBackupRecord.Copy();
            converted.CreationDateUtc = convertDate;
            converted.Selrinor5TreeBlobKey = null;
            converted.Node = node;
            log.Info("saving conversion BackupRecord " + convertDate.ToString());
            // The record is written last, after every tree below it has been stored, so a failure
            // anywhere earlier leaves no converted record saved.
            if (!_backupSetWriter.PutBackupRecord(converted, null, 0L, _workBuffer, null, theOD, ref error))
            {
                return null;
            }
            return converted;
        }

        #region internal

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// A tree entry is loaded from the repo and converted by NodeForArq5Tree, which calls back
        /// here for its children. Anything else is treated as a file, whose blob keys are looked up
        /// in the BackupSetDB rather than rewritten.
        /// </summary>
        private Node NodeForArq5Node(Arq5Node theArq5Node, string theStorageClass, BackupSetDB theBackupSetDB, Arq5Repo theRepo, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error)
        {
            Node ret = null;
            if (theArq5Node.IsTree)
            {
                Arq5Tree tree = theRepo.Tree(theArq5Node.TreeBlobKey, theOD, ref error);
                if (tree == null)
                {
                    return null;
                }
                ret = NodeForArq5Tree(tree, theStorageClass, theBackupSetDB, theRepo, theDTD, theOD, ref error);
            }
            else
            {
                // Data blob locations keep the order of DataBlobKeys, and a missing location for
                // any one of them fails the whole node.
                List<BlobLoc> treeBlobLocs = new List<BlobLoc>();
                for (int i = 0; i < theArq5Node.DataBlobKeys.Count; i++)
                {
                    BlobKey dataBlobKey = theArq5Node.DataBlobKeys[i];
                    BlobLoc dataBlobLoc = BlobLocForBlobKey(dataBlobKey, theStorageClass, theBackupSetDB, theRepo.Bucket, ref error);
                    if (dataBlobLoc == null)
                    {
                        return null;
                    }
                    treeBlobLocs.Add(dataBlobLoc);
                }
                BlobLoc aclBlobLoc = null;
                if (theArq5Node.AclBlobKey != null)
                {
                    aclBlobLoc = BlobLocForBlobKey(theArq5Node.AclBlobKey, theStorageClass, theBackupSetDB, theRepo.Bucket, ref error);
                }
                ulong totalDataSize = theArq5Node.UncompressedDataSize;
                List<BlobLoc> extAttrsBlobLocs = new List<BlobLoc>();
                // Extended attributes are optional: no key gives an empty list, while a key whose
                // blob cannot be found fails the node.
                if (theArq5Node.XAttrsBlobKey != null)
                {
                    BlobLoc xAttrsBlobLoc = BlobLocForBlobKey(theArq5Node.XAttrsBlobKey, theStorageClass, theBackupSetDB, theRepo.Bucket, ref error);
                    if (xAttrsBlobLoc == null)
                    {
                        return null;
                    }
                    extAttrsBlobLocs.Add(xAttrsBlobLoc);
                }
                // A file Node counts as one contained file and takes the Arq5Node's uncompressed
                // size as its item size; NodeForArq5Tree sums both upward. An inode number of 0
                // marks the node as Windows and any other as Mac. In an unchecked context the
                // narrowing casts keep only the low bits, e.g. a uid of 70000 becomes 4464 as a
                // ushort.
                ret = new Node(
                    treeBlobLocs,
                    theArq5Node.St_ino == 0 ? ComputerOSType.kComputerOSTypeWindows : ComputerOSType.kComputerOSTypeMac,
                    aclBlobLoc,
                    extAttrsBlobLocs,
                    totalDataSize,
                    1UL,
                    theArq5Node.Mtime_sec,
                    theArq5Node.Mtime_nsec,
                    theArq5Node.Ctime_sec,
                    theArq5Node.Ctime_nsec,
                    theArq5Node.CreateTime_sec,
                    theArq5Node.CreateTime_nsec,
                    null, // theFinderFileType
                    null, // theFinderFileCreator
                    false, // theIsDirectory
                    theArq5Node.St_dev,
                    (ulong)theArq5Node.St_ino,
                    (ushort)theArq5Node.Mode,
                    (ushort)theArq5Node.St_nlink,
                    (ushort)theArq5Node.Uid,
                    (ushort)theArq5Node.Gid,
                    theArq5Node.St_rdev,
                    (uint)theArq5Node.Flags,
                    0u, // theFinderFlags
                    0u, // theFinderExtendedFlags
                    false // theFinderFlagsAreSet
                    );
            }
            return ret;
        }
        /// <summary>
        /// Children are converted before the tree is written, because the new Tree needs each
        /// child's Node. Totals are summed from the children: two files of 100 and 50 bytes plus a
        /// subfolder holding 3 files of 10 bytes each give an ItemSize of 180 and a file count of
        /// 5.
        /// </summary>
        private Node NodeForArq5Tree(Arq5Tree theArq5Tree, string theStorageClass, BackupSetDB theBackupSetDB, Arq5Repo theRepo, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error)
        {
            Dictionary<string, Node> childNodesByName = new Dictionary<string, Node>();
            ulong totalDataSize = 0UL;
            ulong totalFileCount = 0UL;
            foreach (string name in theArq5Tree.ChildNodeNames)
            {
                Arq5Node node = theArq5Tree.GetChildNodeWithName(name);
                Node convertedNode = NodeForArq5Node(node, theStorageClass, theBackupSetDB, theRepo, theDTD, theOD, ref error);
                if (convertedNode == null)
                {
                    return null;
                }
                childNodesByName[name] = convertedNode;
                totalDataSize += convertedNode.ItemSize;
                totalFileCount += convertedNode.ContainedFilesCount;
            }
            Tree tree = new Tree(4u, childNodesByName);
            // The new Tree is stored in the source repo's bucket using the shared buffers from
            // Convert, and its BlobLoc becomes the directory Node's content reference.
            BlobLoc treeBlobLoc = _backupSetWriter.PutTree(tree, "tree from Arq 5 tree", theRepo.Bucket.BucketUUID, null, 0L, _bufferSet, _workBuffer, theDTD, theOD, ref error);
            if (treeBlobLoc == null)
            {
                return null;
            }
            BlobLoc aclBlobLoc = null;
            // ACL and xattrs blobs are reused from the existing database, and either one that has
            // a key but cannot be found fails the tree.
            if (theArq5Tree.AclBlobKey != null)
            {
                aclBlobLoc = BlobLocForBlobKey(theArq5Tree.AclBlobKey, theStorageClass, theBackupSetDB, theRepo.Bucket, ref error);
                if (aclBlobLoc == null)
                {
                    return null;
                }
            }
            List<BlobLoc> extAttrsBlobLocs = new List<BlobLoc>();
            if (theArq5Tree.XattrsBlobKey != null)
            {
                BlobLoc xAttrsBlobLoc = BlobLocForBlobKey(theArq5Tree.XattrsBlobKey, theStorageClass, theBackupSetDB, theRepo.Bucket, ref error);
                if (xAttrsBlobLoc == null)
                {
                    return null;
                }
                extAttrsBlobLocs.Add(xAttrsBlobLoc);
            }
            // Directory Nodes follow the same Windows/Mac rule on St_ino as file Nodes, and their
            // size and file count are the sums gathered above.
            return new Node(treeBlobLoc, theArq5Tree.St_ino == 0 ? ComputerOSType.kComputerOSTypeWindows : ComputerOSType.kComputerOSTypeMac, aclBlobLoc, extAttrsBlobLocs, totalDataSize, totalFileCount,
                theArq5Tree.Mtime_sec, theArq5Tree.Mtime_nsec, theArq5Tree.Ctime_sec, theArq5Tree.Ctime_nsec,
                theArq5Tree.CreateTime_sec, theArq5Tree.CreateTime_nsec, null, null, false, theArq5Tree.St_dev, (ulong)theArq5Tree.St_ino,
                (ushort)theArq5Tree.Mode, (ushort)theArq5Tree.St_nlink, (ushort)theArq5Tree.Uid, (ushort)theArq5Tree.Gid, theArq5Tree.St_rdev, (uint)theArq5Tree.Flags, 0u);
        }
        /// <summary>
        /// Finds where a blob already lives by its SHA1 and storage class, preferring the newest
        /// valid packed copy and then the newest valid unpacked copy. Only ObjectNotFound from the
        /// packed lookup leads on to the unpacked lookup; any other error is returned at once.
        /// Lookups write to myError, so the caller's error changes only on failure.
        /// </summary>
        private BlobLoc BlobLocForBlobKey(BlobKey theBlobKey, string theStorageClass, BackupSetDB theBackupSetDB, Arq5Bucket theArq5Bucket, ref FError error)
        {
            FError myError = null;
            long packID = 0L;
            bool blobsAreCompressed;
            DateTime? compressedDataSHA1ComputedDate;
            BlobLoc ret = theBackupSetDB.BlobLocForNewestValidPackedBlobWithBlobIdentifier(theBlobKey.SHA1, theStorageClass,
                out packID, out blobsAreCompressed, out compressedDataSHA1ComputedDate,
                ref myError);
            if (ret == null)
            {
                if (myError.Code != FErrorCode.ObjectNotFound)
                {
                    error = myError;
                    return null;
                }
                BlobLoc unpackedBlobLoc;
                long? unpackedBlobDbId = theBackupSetDB.DbIdForNewestValidUnpackedBlobWithBlobIdentifier(theBlobKey.SHA1, theStorageClass, out unpackedBlobLoc, ref myError);
                // For the "GLACIER_VAULT" class, an unpacked blob not found under that class is
                // looked up again under "GLACIER"; other classes get no second try.
                if (unpackedBlobDbId == null && myError.Code == FErrorCode.ObjectNotFound && theStorageClass.Equals("GLACIER_VAULT"))
                {
                    unpackedBlobDbId = theBackupSetDB.DbIdForNewestValidUnpackedBlobWithBlobIdentifier(theBlobKey.SHA1, "GLACIER", out unpackedBlobLoc, ref myError);
                }
                if (unpackedBlobDbId == null)
                {
                    error = myError;
                    return null;
                }
                // A database row with no BlobLoc gives nothing to point at, so it is reported as
                // ObjectNotFound in this class's domain.
                if (unpackedBlobLoc == null)
                {
                    error = new FError(GetErrorDomain(), FErrorCode.ObjectNotFound, "unpacked blob in DB has no BlobLoc");
                    return null;
                }
                ret = unpackedBlobLoc;
            }
            return ret;

        }

        /// <summary>
        /// Set once in the constructor and read by the conversion methods.
        /// </summary>
        private StorageLocation _sl;
        private StorageLocationFS _slfs;
        private KeySet _keySet;
        private Encryptor _encryptor;
        private long _backupPlanDbId;
        private BackupSetWriter _backupSetWriter;
        private ActivityLogger _activityLogger;
        /// <summary>
        /// _bufferSet and _workBuffer are live only during Convert and are null outside it; PutTree
        /// and PutBackupRecord receive them from these fields.
        /// </summary>
        private BufferSet _bufferSet;
        private MemoryStream _workBuffer;

        #endregion
    }
}
