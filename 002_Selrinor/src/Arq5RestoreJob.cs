/*
 * Opens the backup's storage, bucket, encryptor and repo in sequence, then writes one selected
 * path to local disk. Start launches RunJob on a background thread, and RunJob calls Run. Run
 * resolves the selected path to a node and passes it to RestoreTree, which recurses, or to
 * RestoreFile, which pulls each data blob through BlobData. Progress counters, the error list, the
 * stop flag and the completion date are shared between the worker thread and outside callers, and
 * all of them are guarded by _lock. Activity snapshots that state for the RestoreJobManager, and
 * the snapshot is posted to the main queue after each file and at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;

namespace Selrinor {
    /// <summary>
    /// Restores one path of a format-5 commit tree to local disk, on its own thread: folders are
    /// created, each file is written from its data blobs in order (packed in the bucket's blobs
    /// pack set or stored loose), and modification times are set. Objects in Glacier vaults are
    /// not downloadable this way and are reported as errors. Progress is reported to the
    /// RestoreJobManager as RestoreJob does.
    /// </summary>
    public class Arq5RestoreJob : IRestoreJob, OpDelegate {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Bytes skipped at each pack index entry's offset before the encrypted object data begins;
        /// BlobData reads from Offset + 10.
        /// </summary>
        private const long PACKED_OBJECT_HEADER_LENGTH = 10;
        /// <summary>
        /// Unix epoch in UTC; tree and node modification times are stored as seconds plus
        /// nanoseconds after it.
        /// </summary>
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Only stores its arguments; nothing runs until Start. A null selected path becomes empty,
        /// which Run treats as the whole root tree.
        /// </summary>
        public Arq5RestoreJob(Activity theActivity, ActivityLogger theActivityLogger, StorageLocation theStorageLocation, string theComputerUUID, string theBucketUUID,
            BlobKey theRootTreeBlobKey, string theEncryptionPassword, string theSelectedRelativePath, Dictionary<string, object> theDestinationParams,
            bool theOverwriteExistingFiles, RestoreJobManager theRJM) {
            _activity = theActivity;
            _activityLogger = theActivityLogger;
            _storageLocation = theStorageLocation;
            _computerUUID = theComputerUUID;
            _bucketUUID = theBucketUUID;
            _rootTreeBlobKey = theRootTreeBlobKey;
            _encryptionPassword = theEncryptionPassword;
            _selectedRelativePath = theSelectedRelativePath ?? "";
            _destinationParams = theDestinationParams;
            _overwriteExistingFiles = theOverwriteExistingFiles;
            _restoreJobManager = theRJM;
        }

        public string GetErrorDomain() {
            return "Arq5RestoreJobErrorDomain";
        }

        public void Start() {
            // Each call starts a new background thread running RunJob and returns at once, so a
            // running restore does not keep the process alive.
            Thread thread = new Thread(new ThreadStart(RunJob));
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// The flag only takes effect at the next OpShouldContinue check, which happens before each
        /// tree and file and inside storage operations given this object as delegate. The reason is
        /// surfaced through Activity.
        /// </summary>
        public void RequestStop() {
            lock (_lock) {
                _stopRequested = true;
                _abortReason = "User requested abort";
            }
        }

        /// <summary>
        /// Returns a copy, so callers can iterate it while the worker thread keeps adding errors.
        /// </summary>
        public List<FError> Errors() {
            lock (_lock) {
                return new List<FError>(_errors);
            }
        }

        /// <summary>
        /// Also serves as the delegate passed to storage, bucket and repo operations, so they stop
        /// with an AbortRequested error once RequestStop has run.
        /// </summary>
        public bool OpShouldContinue(ref FError error) {
            lock (_lock) {
                if (_stopRequested) {
                    error = new FError(GetErrorDomain(), FErrorCode.AbortRequested, "abort requested");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Status messages from operations are ignored.
        /// </summary>
        public void OpStatusMessageDidChange(object theObject, string theStatusMessage, long theObjectCount) {
        }

        private readonly object _lock = new object();
        private readonly Activity _activity;
        private readonly ActivityLogger _activityLogger;
        private readonly StorageLocation _storageLocation;
        private readonly string _computerUUID;
        private readonly string _bucketUUID;
        private readonly BlobKey _rootTreeBlobKey;
        private readonly string _encryptionPassword;
        private readonly string _selectedRelativePath;
        private readonly Dictionary<string, object> _destinationParams;
        private readonly bool _overwriteExistingFiles;
        private readonly RestoreJobManager _restoreJobManager;
        private readonly List<FError> _errors = new List<FError>();
        /// <summary>
        /// Fields from here to _dateCompletedUtc are written by the worker thread and read by other
        /// threads, and are only touched under _lock.
        /// </summary>
        private bool _stopRequested;
        private string _abortReason;
        private long _bytesProcessed;
        private long _filesProcessed;
        private long _totalBytes;
        private long _totalFiles;
        private DateTime? _dateCompletedUtc;
        /// <summary>
        /// Set by Run in this order and used afterwards by BlobData and RestoreTree; they are null
        /// until Run reaches them.
        /// </summary>
        private StorageLocationFS _slfs;
        private Arq5ObjectEncryptor _objectEncryptor;
        private Arq5Repo _repo;

        /// <summary>
        /// A failure returned by Run is recorded exactly once here with no path. The completion
        /// date is set before the finish is posted, so the final Activity includes it.
        /// </summary>
        private void RunJob() {
            _activityLogger.WriteLine("Restore activity started");
            _activityLogger.WriteLine("Restoring " + _selectedRelativePath + " from " + _storageLocation.Name);
            FError error = null;
            try {
                if (!Run(ref error)) {
                    ErrorOccurred(error, null);
                }
            } catch (Exception e) {
                log.Error("Arq 5 restore threw: " + e);
                ErrorOccurred(new FError(GetErrorDomain(), -1, "unexpected error in restore job: " + e.Message), null);
            }
            _activityLogger.WriteLine("Restore activity ended");
            lock (_lock) {
                _dateCompletedUtc = DateTime.UtcNow;
            }
            // Activity() runs inside the posted action, so the snapshot reflects the state when
            // the main queue executes it, not when it was queued.
            DispatchQueue.GetMainQueue().ProcessAsync(() => {
                _restoreJobManager.RestoreActivityDidFinish(Activity());
            });
        }

        /// <summary>
        /// Each object is built from the ones before it. A null from any constructor stops the
        /// restore with the error that constructor set.
        /// </summary>
        private bool Run(ref FError error) {
            _slfs = StorageLocationFS.New(_storageLocation, this, ref error);
            if (_slfs == null) {
                return false;
            }
            Arq5Bucket bucket = Arq5Bucket.New(_slfs, _computerUUID, _bucketUUID, _encryptionPassword, this, ref error);
            if (bucket == null) {
                return false;
            }
            _objectEncryptor = Arq5ObjectEncryptor.New(_slfs, _computerUUID, _encryptionPassword, this, ref error);
            if (_objectEncryptor == null) {
                return false;
            }
            _repo = Arq5Repo.New(_storageLocation, _slfs, _objectEncryptor, bucket, this, ref error);
            if (_repo == null) {
                return false;
            }

            Arq5Tree tree = _repo.Tree(_rootTreeBlobKey, this, ref error);
            if (tree == null) {
                return false;
            }
            // Walks the selected path from the root; the last component may be a file.
            Arq5Node node = null;
            string name = null;
            // Example: with "a/b.txt", the first pass finds "a" in the root tree. The second pass
            // requires "a" to be a folder, loads its tree and finds "b.txt". Afterwards node is
            // the last component and tree is its parent. An empty path skips the loop, leaving
            // node null and tree as the root.
            foreach (string pathComponent in Strings.GetPathComponents(_selectedRelativePath)) {
                if (node != null) {
                    if (!node.IsTree) {
                        error = new FError(GetErrorDomain(), -1, name + " is not a folder");
                        return false;
                    }
                    tree = _repo.Tree(node.TreeBlobKey, this, ref error);
                    if (tree == null) {
                        return false;
                    }
                }
                node = tree.GetChildNodeWithName(pathComponent);
                if (node == null) {
                    error = new FError(GetErrorDomain(), -1, pathComponent + " not found in the backup");
                    return false;
                }
                name = pathComponent;
            }

            string destinationPath = _destinationParams["path"] as string;
            // Unless restoreOption is "original", the selected path is nested under the
            // destination. For example, path "/restore" with selection "a/b.txt" gives
            // "/restore/a/b.txt". With "original", the path parameter is used as given.
            if (!(_destinationParams.ContainsKey("restoreOption") && "original".Equals(_destinationParams["restoreOption"])) && _selectedRelativePath.Length > 0) {
                destinationPath = Strings.GetStringByAppendingPathComponent(destinationPath, _selectedRelativePath);
            }
            // Only the parent is created here; the target itself is made by RestoreTree or by
            // opening the file.
            if (!FileManager.SharedFileManager.EnsureParentPathExistsForPath(destinationPath, ref error)) {
                return false;
            }
            if (node == null) {
                // The whole tree.
                return RestoreTree(tree, destinationPath, ref error);
            }
            if (node.IsTree) {
                Arq5Tree subtree = _repo.Tree(node.TreeBlobKey, this, ref error);
                if (subtree == null) {
                    return false;
                }
                return RestoreTree(subtree, destinationPath, ref error);
            }
            // A single file sets the totals directly. Its failure is recorded here and Run still
            // returns true, so RunJob does not record it a second time.
            lock (_lock) {
                _totalBytes = (long)node.UncompressedDataSize;
                _totalFiles = 1;
            }
            if (!RestoreFile(node, destinationPath, ref error)) {
                ErrorOccurred(error, destinationPath);
            }
            return true;
        }

        /// <summary>
        /// A failing item is recorded and the rest goes on; only an abort ends the walk.
        /// </summary>
        private bool RestoreTree(Arq5Tree theTree, string thePath, ref FError error) {
            // Returns false only for an abort, which unwinds every level of the recursion. A
            // folder that cannot be created is recorded and its whole subtree skipped, and true is
            // returned so siblings continue.
            if (!OpShouldContinue(ref error)) {
                return false;
            }
            FError myError = null;
            if (!FileManager.SharedFileManager.ItemExistsAtPath(thePath) && !FileManager.SharedFileManager.CreateDirectory(thePath, false, ref myError)) {
                ErrorOccurred(myError, thePath);
                return true;
            }
            // Totals grow as files are reached, so _totalBytes and _totalFiles are partial until
            // the walk ends.
            foreach (string childName in theTree.ChildNodeNames) {
                Arq5Node child = theTree.GetChildNodeWithName(childName);
                string childPath = Strings.GetStringByAppendingPathComponent(thePath, childName);
                if (child.IsTree) {
                    Arq5Tree childTree = _repo.Tree(child.TreeBlobKey, this, ref myError);
                    if (childTree == null) {
                        // ErrorOccurred returns false only when a stop was requested; that is the
                        // one case where the walk ends here.
                        if (!ErrorOccurred(myError, childPath)) {
                            error = myError;
                            return false;
                        }
                        continue;
                    }
                    if (!RestoreTree(childTree, childPath, ref error)) {
                        return false;
                    }
                }
                else {
                    lock (_lock) {
                        _totalBytes += (long)child.UncompressedDataSize;
                        _totalFiles++;
                    }
                    if (!RestoreFile(child, childPath, ref myError) && !ErrorOccurred(myError, childPath)) {
                        error = myError;
                        return false;
                    }
                }
            }
            // Set after all children are written, since creating entries inside a folder updates
            // its modification time.
            SetModificationTime(thePath, theTree.Mtime_sec, theTree.Mtime_nsec);
            return true;
        }

        private bool RestoreFile(Arq5Node theNode, string thePath, ref FError error) {
            if (!OpShouldContinue(ref error)) {
                return false;
            }
            // A skipped existing item counts as success but is not added to _filesProcessed, and
            // no progress is reported for it.
            if (FileManager.SharedFileManager.ItemExistsAtPath(thePath) && !_overwriteExistingFiles) {
                _activityLogger.WriteLine("Skipping existing item " + thePath);
                return true;
            }
            // FileMode.Create truncates any existing file. The blobs are then appended in
            // DataBlobKeys order.
            using (FileStream stream = new LocalFileManagerImpl().OpenFile(thePath, FileMode.Create, FileAccess.Write, FileShare.None, ref error)) {
                if (stream == null) {
                    return false;
                }
                foreach (BlobKey dataBlobKey in theNode.DataBlobKeys) {
                    byte[] data = BlobData(dataBlobKey, ref error);
                    if (data == null) {
                        return false;
                    }
                    stream.Write(data, 0, data.Length);
                    lock (_lock) {
                        // Counts inflated bytes, which match the UncompressedDataSize added to
                        // _totalBytes.
                        _bytesProcessed += data.Length;
                    }
                }
            }
            lock (_lock) {
                _filesProcessed++;
            }
            // Runs after the using block has closed the stream, so no later write to the file can
            // change the timestamp.
            SetModificationTime(thePath, theNode.Mtime_sec, theNode.Mtime_nsec);
            ReportProgress();
            return true;
        }

        private void SetModificationTime(string thePath, long theSec, long theNsec) {
            FError error = null;
            // Nanoseconds become 100 ns ticks with truncation. For example, sec 1 and nsec 550
            // give 10,000,000 + 5 = 10,000,005 ticks. A failure is only logged, and the restore
            // goes on.
            if (!new LocalFileManagerImpl().SetLastWriteTimeUtc(thePath, Epoch.AddTicks(theSec * TimeSpan.TicksPerSecond + theNsec / 100), ref error)) {
                log.Debug("modification time not set on " + thePath + ": " + error.Description);
            }
        }

        /// <summary>
        /// A data blob: packed in the blobs pack set, otherwise a loose object; decrypted and
        /// inflated as its key says.
        /// </summary>
        private byte[] BlobData(BlobKey theBlobKey, ref FError error) {
            if (theBlobKey.StorageType == Arq5StorageType.Glacier) {
                error = new FError(GetErrorDomain(), -1, "object " + theBlobKey.SHA1 + " is in Glacier vault storage, which this restore can't download");
                return null;
            }
            // S3Glacier objects live under a "/glacier" prefix; other storage types use the plain
            // paths.
            string prefix = theBlobKey.StorageType == Arq5StorageType.S3Glacier ? "/glacier" : "";
            FError myError = null;
            byte[] encrypted = null;
            // The pack index is tried first. An ObjectNotFound result means the blob is stored
            // loose; any other error ends this blob.
            PackIndexEntry pie = _repo.PackIndexEntryForPackedBlobWithSHA1(theBlobKey.SHA1, ref myError);
            if (pie != null) {
                // With computer C, bucket B and pack P this is "/C/packsets/B-blobs/P.pack", read
                // for DataLength bytes after the header.
                string packPath = prefix + "/" + _computerUUID + "/packsets/" + _bucketUUID + "-blobs/" + pie.PackId.PackSHA1 + ".pack";
                encrypted = _slfs.ContentsOfRange(pie.Offset + PACKED_OBJECT_HEADER_LENGTH, pie.DataLength, packPath, null, this, ref error);
            }
            else {
                if (myError.Code != FErrorCode.ObjectNotFound) {
                    error = myError;
                    return null;
                }
                // A loose object is addressed by its SHA1 under the computer's objects folder.
                encrypted = _slfs.ContentsOfFileAtRelativePath(prefix + "/" + _computerUUID + "/objects/" + theBlobKey.SHA1, null, this, ref error);
            }
            if (encrypted == null) {
                return null;
            }
            string description = "blob " + theBlobKey.SHA1;
            using (MemoryStream inStream = new MemoryStream(encrypted))
            using (MemoryStream decrypted = new MemoryStream()) {
                // The whole buffer is decrypted; the key's StretchEncryptionKey flag is passed
                // through to the encryptor.
                if (!_objectEncryptor.DecryptObjectIntoBuffer(inStream, description, 0, encrypted.Length, theBlobKey.StretchEncryptionKey, decrypted, ref error)) {
                    return null;
                }
                if (theBlobKey.CompressionType == BlobKeyCompressionType.BlobKeyCompressionNone) {
                    return decrypted.ToArray();
                }
                // Rewound because decryption leaves the position at the end of the written data.
                decrypted.Position = 0;
                using (MemoryStream inflated = new MemoryStream()) {
                    // LZ4 uses its own inflater; every other non-None compression type is inflated
                    // as gzip.
                    bool ok = theBlobKey.CompressionType == BlobKeyCompressionType.BlobKeyCompressionLZ4
                        ? Streams.LZ4Inflate(decrypted, inflated, ref error)
                        : Streams.GzipInflate(decrypted, description, inflated, "inflated " + description, ref error);
                    return ok ? inflated.ToArray() : null;
                }
            }
        }

        /// <summary>
        /// An abort (-7) is neither recorded nor counted. Returns false once a stop was requested.
        /// </summary>
        private bool ErrorOccurred(FError theError, string thePath) {
            // Returns true when the caller may go on. A null error still gets recorded, in a
            // generic form, so the failure is counted.
            if (theError == null) {
                theError = new FError(GetErrorDomain(), -1, "Restore job error (error information is missing)");
            }
            if (theError.Code != FErrorCode.AbortRequested) {
                lock (_lock) {
                    _errors.Add(theError);
                }
                _activityLogger.WriteLine("Error: " + (thePath != null ? thePath + ": " : "") + theError.Description);
            }
            lock (_lock) {
                return !_stopRequested;
            }
        }

        private void ReportProgress() {
            // Like RunJob's finish, the snapshot is taken when the main queue runs the action.
            DispatchQueue.GetMainQueue().ProcessAsync(() => {
                _restoreJobManager.RestoreActivityDidChange(Activity());
            });
        }

        /// <summary>
        /// Copies the identity fields from the activity given to the constructor and fills in the
        /// current counters, stop state, abort reason and error count under one lock, so they are
        /// mutually consistent.
        /// </summary>
        private Activity Activity() {
            lock (_lock) {
                return new Activity(
                    _activity.CreatedDateUTC,
                    DateTime.UtcNow,
                    _activity.DataVersion,
                    _activity.UUID,
                    _activity.Type,
                    _activity.SubType,
                    "Restoring",
                    _bytesProcessed,
                    _filesProcessed,
                    _totalBytes,
                    _totalFiles,
                    0,
                    0,
                    null,
                    _dateCompletedUtc,
                    _activity.SnapshotPath,
                    _stopRequested,
                    _abortReason,
                    _activity.BackupSetUUID,
                    _activity.BackupPlanDbId,
                    _activity.StorageLocationDbId,
                    _activity.ActivityLogPath,
                    _activity.RemoteActivityLogDir,
                    _errors.Count,
                    _activity.RestoreFromDate,
                    _activity.SelectedKeys,
                    _activity.RestoreOption,
                    _activity.RestoreDestination,
                    _activity.PauseReason);
            }
        }
    }
}
