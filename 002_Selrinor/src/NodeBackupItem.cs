/*
 * Backs up one non-directory item and hands the resulting node to its sink. Process runs MakeNode
 * unless only counting, stores the result under a lock, and then calls the sink;
 * MakeInProgressNode reads that same locked state. MakeNode falls back to the previous node when
 * there is no free space, when the cloud-placeholder policy refuses the file, or when the file is
 * unchanged. Otherwise it stores the content as blobs between begin and finish notifications,
 * which run synchronously on the main queue. Times are split into seconds and nanoseconds at
 * construction, so they compare directly with the previous node's fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using log4net;

namespace Selrinor
{
    /// <summary>
    /// Backup item for one file, or one reparse point (link, junction, ...) stored with its reparse
    /// data instead of its target. An unchanged file (same modification time, creation time and
    /// size as in the previous backup) keeps its previous node; otherwise its content is chunked
    /// and each chunk stored with PutBlob, which skips chunks the backup set already holds. The
    /// resulting node goes to the NodeSink (the parent directory's TreeBackupItem, or the
    /// BackupRunner for a backup folder that is a single file).
    /// </summary>
    public class NodeBackupItem : BackupItem
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The three times are converted once here, so the unchanged check and the new node use
        /// identical values; the change time is stored in the node but never compared.
        /// </summary>
        public NodeBackupItem(NodeSink theNodeSink, BackupRunner theBackupRunner, BackupRunnerFolder theBackupRunnerFolder, Node theLatestNode, string theRelativePath,
            bool theUseVSSVolumeIfAvailable, bool theReuseUnchangedNode,
            DateTime theModificationTimeUtc, DateTime theChangeTimeUtc, DateTime theCreationTimeUtc,
            bool theIsReparsePoint, bool theIsDirectory, bool theIsDataless, ulong theFileSize, bool theValidate)
        {
            _nodeSink = theNodeSink;
            _backupRunner = theBackupRunner;
            _backupRunnerFolder = theBackupRunnerFolder;
            _latestNode = theLatestNode;
            _relativePath = theRelativePath;
            _name = Strings.GetLastPathComponent(theRelativePath);
            _useVSSVolumeIfAvailable = theUseVSSVolumeIfAvailable;
            _reuseUnchangedNode = theReuseUnchangedNode;
            SplitTime(theModificationTimeUtc, out _mtime_sec, out _mtime_nsec);
            SplitTime(theChangeTimeUtc, out _ctime_sec, out _ctime_nsec);
            SplitTime(theCreationTimeUtc, out _creationTime_sec, out _creationTime_nsec);
            _isReparsePoint = theIsReparsePoint;
            _isDirectory = theIsDirectory;
            _isDataless = theIsDataless;
            _fileSize = theFileSize;
            _validate = theValidate;
        }

        /// <summary>
        /// Domain of the -51 and -1 errors this class creates.
        /// </summary>
        public static string GetErrorDomain()
        {
            return "NodeBackupItemErrorDomain";
        }

        // BackupItem methods
        public string BackupItemName()
        {
            return _name;
        }

        public ulong BackupItemFileSize()
        {
            return _fileSize;
        }

        /// <summary>
        /// Always true, even for a directory reparse point, because its reparse data is stored as
        /// content and it is not walked as a tree.
        /// </summary>
        public bool BackupItemIsFile()
        {
            return true;
        }

        public void Process(BufferSet theBufferSet, MemoryStream theWorkBuffer, DataTransferDelegate theDTD, bool theCalculateOnly, out bool outFileWasUploaded)
        {
            // Stays false in calculate-only mode, so counting never reports an upload.
            outFileWasUploaded = false;
            Node node = null;
            // In calculate-only mode the item is only counted, and no node is handed up.
            if (!theCalculateOnly)
            {
                node = MakeNode(theBufferSet, theWorkBuffer, theDTD, out outFileWasUploaded);
            }
            // Pairs with the lock in MakeInProgressNode, so both fields are seen together.
            lock (this)
            {
                _updatedNode = node;
                _processed = true;
            }
            // Called after the state is set, so a MakeInProgressNode call made from the sink
            // already sees the node; in calculate-only mode the node is null.
            _nodeSink.DidFinishProcessingBackupItem(this, node, _backupRunnerFolder, theBufferSet, theWorkBuffer, theDTD, theCalculateOnly);
        }

        /// <summary>
        /// The final node once processed. Before that, or when processing gave no node, error code
        /// -51 tells the parent to leave this item out of the in-progress tree.
        /// </summary>
        public Node MakeInProgressNode(BufferSet theBufferSet, MemoryStream theWorkBuffer, DataTransferDelegate theDTD, ref FError error)
        {
            lock (this)
            {
                if (_updatedNode == null)
                {
                    // The message tells "not processed yet" apart from a processed item that gave
                    // no node; the code is -51 either way.
                    error = new FError(GetErrorDomain(), -51, _processed ? "no node for " + _relativePath : "not processed yet");
                }
                return _updatedNode;
            }
        }

        public override string ToString()
        {
            return "<NodeBackupItem " + _relativePath + ">";
        }

        #region internal
        /// <summary>
        /// Unix epoch that SplitTime measures from.
        /// </summary>
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private NodeSink _nodeSink;
        private BackupRunner _backupRunner;
        private BackupRunnerFolder _backupRunnerFolder;
        private Node _latestNode;
        private string _relativePath;
        private string _name;
        private bool _useVSSVolumeIfAvailable;
        private bool _reuseUnchangedNode;
        private long _mtime_sec;
        private long _mtime_nsec;
        private long _ctime_sec;
        private long _ctime_nsec;
        private long _creationTime_sec;
        private long _creationTime_nsec;
        private bool _isReparsePoint;
        private bool _isDirectory;
        private bool _isDataless;
        private ulong _fileSize;
        private bool _validate;
        /// <summary>
        /// Together with _processed, only touched under lock(this).
        /// </summary>
        private Node _updatedNode;
        private bool _processed;

        /// <summary>
        /// Seconds and nanoseconds since 1970, exact to the 100 ns of a DateTime.
        /// </summary>
        private static void SplitTime(DateTime theDateUtc, out long outSec, out long outNsec)
        {
            // A tick is 100 ns, so 1.5 s after the epoch gives 15,000,000 ticks, which splits into
            // sec 1 and remainder 5,000,000.
            long ticks = theDateUtc.ToUniversalTime().Ticks - Epoch.Ticks;
            outSec = ticks / TimeSpan.TicksPerSecond;
            long remainder = ticks % TimeSpan.TicksPerSecond;
            // Division truncates toward zero, so a time before 1970 gives a negative remainder;
            // for -0.5 s, ticks -5,000,000 give sec 0 and remainder -5,000,000, which becomes sec
            // -1 and remainder 5,000,000, keeping nsec in 0..999,999,900.
            if (remainder < 0)
            {
                outSec -= 1;
                remainder += TimeSpan.TicksPerSecond;
            }
            // Ticks to nanoseconds; 5,000,000 ticks become 500,000,000 ns.
            outNsec = remainder * 100;
        }

        /// <summary>
        /// The node to hand up, or null. On failure the error is reported and the previous node,
        /// if any, is handed up, so the item keeps its last backed-up version.
        /// </summary>
        private Node MakeNode(BufferSet theBufferSet, MemoryStream theWorkBuffer, DataTransferDelegate theDTD, out bool outFileWasUploaded)
        {
            outFileWasUploaded = false;
            // Without free space no error is reported here; the previous node, or null for a new
            // file, is handed up unchanged.
            if (!_backupRunner.CheckFreeSpace(_backupRunnerFolder))
            {
                log.Debug("no free space");
                return _latestNode;
            }

            // A placeholder file is read only if the plan's dataless policy allows it; any refusal
            // keeps the previous node.
            if (_isDataless && !DatalessFileMayBeRead())
            {
                return _latestNode;
            }

            // Validation forces a full read and re-store even when the metadata matches.
            if (_reuseUnchangedNode && !_validate && LatestNodeIsUnchanged())
            {
                return _latestNode;
            }

            // ProcessSync waits for the main queue, so the begin notification is done before
            // reading starts, and it is always paired with the finish notification below.
            DispatchQueue.GetMainQueue().ProcessSync(() => {
                _backupRunner.BackupItemWillBeginUploadingFile(_relativePath, _backupRunnerFolder, _fileSize);
            });
            FError error = null;
            List<BlobLoc> dataBlobLocs = new List<BlobLoc>();
            ulong itemSize = 0;
            bool uploaded = false;
            uint reparseTag = 0;
            bool ok;
            if (_isReparsePoint)
            {
                ok = PutReparsePoint(theBufferSet, theWorkBuffer, theDTD, dataBlobLocs, ref itemSize, ref reparseTag, ref uploaded, ref error);
            }
            else
            {
                ok = PutFileContents(theBufferSet, theWorkBuffer, theDTD, dataBlobLocs, ref itemSize, ref uploaded, ref error);
            }
            bool wasUploaded = uploaded;
            DispatchQueue.GetMainQueue().ProcessSync(() => {
                _backupRunner.BackupItemDidFinishUploadingFile(_relativePath, _backupRunnerFolder, _fileSize, wasUploaded);
            });
            // Reported even on failure, because some chunks may already have been uploaded.
            outFileWasUploaded = uploaded;
            if (!ok)
            {
                // On failure the error is logged against the path, and the previous node keeps the
                // item's last backed-up version.
                _backupRunner.ErrorOccurred(error, _relativePath, _backupRunnerFolder);
                return _latestNode;
            }
            // itemSize is the sum of the bytes actually stored, not _fileSize; the reparse tag
            // stays 0 for ordinary files, and the directory flag is set only for a directory
            // reparse point.
            return new Node(dataBlobLocs, ComputerOSType.kComputerOSTypeWindows, null, new List<BlobLoc>(), itemSize, 1,
                _mtime_sec, _mtime_nsec, _ctime_sec, _ctime_nsec, _creationTime_sec, _creationTime_nsec,
                null, null, false, 0, 0, 0, 0, 0, 0, 0, 0, 0, reparseTag, _isReparsePoint && _isDirectory);
        }

        /// <summary>
        /// Applies the plan's policy for a cloud placeholder file: skip it, report it, or read it
        /// (which makes the cloud provider download it) when the local volume keeps the plan's
        /// minimum free space.
        /// </summary>
        private bool DatalessFileMayBeRead()
        {
            // The checks run in order: Ignore skips silently and counts the skip, Error reports
            // it, and otherwise the free-space limit is checked.
            BackupPlan plan = _backupRunner.OriginalBackupPlan;
            if (plan.DatalessFilesOption == BackupPlan.DatalessFilesPolicy.kDatalessFilesOptionIgnore)
            {
                log.Info("skipping dataless file (Ignore mode): " + _relativePath);
                _backupRunner.DidSkipDatalessFile();
                return false;
            }
            if (plan.DatalessFilesOption == BackupPlan.DatalessFilesPolicy.kDatalessFilesOptionError)
            {
                FError datalessError = new FError(GetErrorDomain(), -1, "File is dataless and backup plan is set to report dataless items as errors");
                _backupRunner.ErrorOccurred(datalessError, _relativePath, _backupRunnerFolder);
                return false;
            }
            // A null limit means no free-space check; the file is simply read.
            if (plan.MinFreeSpaceForMaterializeGB != null)
            {
                FError freeError = null;
                string winPath = Strings.GetWindowsPath(_backupRunnerFolder.RealLocalPathForRelativePath(_relativePath), ref freeError);
                long? freeBytes = (winPath != null) ? _backupRunner.FreeBytesForVolumeContaining(winPath, ref freeError) : null;
                // Unknown free space lets the read go ahead. With a 5 GB limit, 6,000,000,000 free
                // bytes and a 2,000,000,000-byte file, 4,000,000,000 would remain, which is below
                // 5,000,000,000, so the file is refused.
                if (freeBytes == null)
                {
                    log.Debug("free space for " + _relativePath + " unknown: " + (freeError != null ? freeError.Description : null));
                }
                else if (freeBytes.Value - (long)_fileSize < plan.MinFreeSpaceForMaterializeGB.Value * 1000000000L)
                {
                    FError spaceError = new FError(GetErrorDomain(), -1, "file could not be materialized: less than " + plan.MinFreeSpaceForMaterializeGB.Value.ToString() + " GB would stay free");
                    _backupRunner.ErrorOccurred(spaceError, _relativePath, _backupRunnerFolder);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A missing, tree or deleted previous node never counts as unchanged; size, modification
        /// time, creation time and whether it was a reparse point must all match, while change time
        /// is ignored.
        /// </summary>
        private bool LatestNodeIsUnchanged()
        {
            return _latestNode != null
                && !_latestNode.IsTree
                && !_latestNode.Deleted
                && _latestNode.ItemSize == _fileSize
                && _latestNode.ModificationTime_sec == _mtime_sec
                && _latestNode.ModificationTime_nsec == _mtime_nsec
                && _latestNode.CreationTime_sec == _creationTime_sec
                && _latestNode.CreationTime_nsec == _creationTime_nsec
                && (_latestNode.WinReparseTag != 0) == _isReparsePoint;
        }

        /// <summary>
        /// Appends one blob location per non-empty chunk, in file order, which is the order restore
        /// writes them back.
        /// </summary>
        private bool PutFileContents(BufferSet theBufferSet, MemoryStream theWorkBuffer, DataTransferDelegate theDTD, List<BlobLoc> theDataBlobLocs, ref ulong ioItemSize, ref bool ioUploaded, ref FError error)
        {
            // An empty file has no content to store.
            if (_fileSize == 0)
            {
                // An empty file is never opened; its node has no blobs and size 0.
                return true;
            }
            // A null stream means the opener has already filled in error.
            using (FileStream stream = _backupRunnerFolder.OpenRelativePathForReading(_relativePath, _useVSSVolumeIfAvailable, _backupRunner, ref error))
            {
                if (stream == null)
                {
                    return false;
                }
                using (Chunker chunker = ChunkerFactory.Shared.ChunkerForStream(stream, _relativePath, _backupRunner.ChunkerVersion, _backupRunner.SLFSType, _fileSize))
                {
                    for (;;)
                    {
                        // Null signals a chunker error and false signals the end of the file.
                        bool? hasMore = chunker.HasMoreChunks(ref error);
                        if (hasMore == null)
                        {
                            return false;
                        }
                        if (!hasMore.Value)
                        {
                            break;
                        }
                        if (!chunker.ReadChunkIntoBuffer(theBufferSet.PlainTextBuffer, ref error))
                        {
                            return false;
                        }
                        long length = theBufferSet.PlainTextBuffer.Length;
                        // Empty chunks are skipped, so no zero-length blob is stored.
                        if (length == 0)
                        {
                            continue;
                        }
                        // The chunk index in the description is the number of blobs stored so far.
                        if (!PutBuffer(theBufferSet, "file " + _relativePath + " chunk " + theDataBlobLocs.Count.ToString(), length, theWorkBuffer, theDTD, theDataBlobLocs, ref ioUploaded, ref error))
                        {
                            return false;
                        }
                        // Grows by the bytes actually read, so a file that changed size while
                        // being read gives a node of its real stored size.
                        ioItemSize += (ulong)length;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// The reparse data itself is the content; the tag goes into the node.
        /// </summary>
        private bool PutReparsePoint(BufferSet theBufferSet, MemoryStream theWorkBuffer, DataTransferDelegate theDTD, List<BlobLoc> theDataBlobLocs, ref ulong ioItemSize, ref uint outReparseTag, ref bool ioUploaded, ref FError error)
        {
            uint tag;
            byte[] data = _backupRunnerFolder.ReadReparsePointAtRelativePath(_relativePath, _useVSSVolumeIfAvailable, out tag, _backupRunner, ref error);
            if (data == null)
            {
                return false;
            }
            outReparseTag = tag;
            // Clears the shared buffer so that earlier content cannot trail after the reparse
            // data.
            Streams.SetLengthAndPositionToZero(theBufferSet.PlainTextBuffer);
            theBufferSet.PlainTextBuffer.Write(data, 0, data.Length);
            if (!PutBuffer(theBufferSet, "reparse point " + _relativePath, data.Length, theWorkBuffer, theDTD, theDataBlobLocs, ref ioUploaded, ref error))
            {
                return false;
            }
            // Assigned rather than added, because the reparse data is always one blob.
            ioItemSize = (ulong)data.Length;
            return true;
        }

        private bool PutBuffer(BufferSet theBufferSet, string theDescription, long theLength, MemoryStream theWorkBuffer, DataTransferDelegate theDTD, List<BlobLoc> theDataBlobLocs, ref bool ioUploaded, ref FError error)
        {
            // Rewinds so that the whole buffer is read from the start, wherever the chunker or
            // Write left the position.
            theBufferSet.PlainTextBuffer.Position = 0;
            bool uploaded;
            BlobLoc blobLoc = _backupRunner.PutBlob(theBufferSet, theDescription, theLength, _backupRunnerFolder.BlobStorageClass, _backupRunnerFolder.BackupFolderUUID, theWorkBuffer, theDTD, out uploaded, ref error);
            if (blobLoc == null)
            {
                return false;
            }
            // The file counts as uploaded if any one chunk was actually sent; chunks the set
            // already held leave this flag as it was.
            ioUploaded = ioUploaded || uploaded;
            theDataBlobLocs.Add(blobLoc);
            return true;
        }
        #endregion
    }
}
