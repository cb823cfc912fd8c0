using System;
using System.IO;
using System.Reflection;
using System.Threading;
using log4net;

namespace Selrinor
{
    /// <summary>
    /// Restore item for one node at a destination path. A directory node hands over to a
    /// TreeRestoreItem and counts as finished when that directory's TreeApplyRestoreItem has run.
    /// A file node is written from its data blobs in order (a reparse point is recreated from its
    /// reparse data) and gets its modification and creation times back. When it is finished it
    /// tells its parent TreeApplyRestoreItem; the item at the top of the restore, which has no
    /// parent, tells the RestoreJob that the tree was processed.
    /// In the Glacier request pass (theRequestGlacierObjectsOnly) nothing is written: each data
    /// blob's object is only asked to be made downloadable.
    /// </summary>
    public class NodeRestoreItem : RestoreItem
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// How long to wait before reading an object that is not downloadable yet again.
        /// </summary>
        private const int NOT_DOWNLOADABLE_RETRY_SECONDS = 60;

        public NodeRestoreItem(Node theNode, string thePath, bool theRequestGlacierObjectsOnly)
            : this(null, theNode, thePath, theRequestGlacierObjectsOnly)
        {
        }

        public NodeRestoreItem(TreeApplyRestoreItem theParentTreeApplyRestoreItem, Node theNode, string thePath, bool theRequestGlacierObjectsOnly)
        {
            _parent = theParentTreeApplyRestoreItem;
            _node = theNode;
            _path = thePath;
            _requestGlacierObjectsOnly = theRequestGlacierObjectsOnly;
            if (_parent != null)
            {
                _parent.AddChild();
            }
        }

        public static string GetErrorDomain()
        {
            return "NodeRestoreItemErrorDomain";
        }

        // RestoreItem methods
        public void Process(RestoreJob theRestoreJob, BufferSet theBufferSet, DataTransferDelegate theDTD)
        {
            if (_node.IsTree)
            {
                theRestoreJob.PushRestoreItem(new TreeRestoreItem(this, _node, _path, _requestGlacierObjectsOnly));
                return;
            }
            FError error = null;
            if (!RestoreFile(theRestoreJob, theBufferSet, theDTD, ref error))
            {
                theRestoreJob.ErrorOccurred(error, _path);
            }
            DidFinish(theRestoreJob);
        }

        public long BytesProcessed()
        {
            return _bytesProcessed;
        }

        public long FilesProcessed()
        {
            return _filesProcessed;
        }

        /// <summary>
        /// Called when this item and everything under it is done.
        /// </summary>
        public void DidFinish(RestoreJob theRestoreJob)
        {
            if (_parent != null)
            {
                _parent.ChildDidFinish(theRestoreJob);
            }
            else
            {
                theRestoreJob.TreeWasProcessed();
            }
        }

        /// <summary>
        /// The inverse of the split NodeBackupItem stores: seconds and nanoseconds since 1970.
        /// </summary>
        public static DateTime UtcDateForTime(long theSec, long theNsec)
        {
            return Epoch.AddTicks(theSec * TimeSpan.TicksPerSecond + theNsec / 100);
        }

        /// <summary>
        /// Sets the item's modification and creation times from its node.
        /// </summary>
        public static bool ApplyTimes(Node theNode, string thePath, ref FError error)
        {
            LocalFileManagerImpl fm = new LocalFileManagerImpl();
            if (!fm.SetLastWriteTimeUtc(thePath, UtcDateForTime(theNode.ModificationTime_sec, theNode.ModificationTime_nsec), ref error))
            {
                return false;
            }
            // Not every file system keeps a creation time; failing to set one is not an error.
            FError creationError = null;
            if (!fm.SetCreationTimeUtc(thePath, UtcDateForTime(theNode.CreationTime_sec, theNode.CreationTime_nsec), ref creationError))
            {
                log.Debug("creation time not set: " + creationError.Description);
            }
            return true;
        }

        #region internal
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private TreeApplyRestoreItem _parent;
        private Node _node;
        private string _path;
        private bool _requestGlacierObjectsOnly;
        private long _bytesProcessed;
        private long _filesProcessed;

        private bool RestoreFile(RestoreJob theRestoreJob, BufferSet theBufferSet, DataTransferDelegate theDTD, ref FError error)
        {
            if (_requestGlacierObjectsOnly)
            {
                foreach (BlobLoc blobLoc in _node.DataBlobLocs)
                {
                    if (blobLoc.RelativePath.StartsWith("glacier:"))
                    {
                        theRestoreJob.RequestGlacierArchive(blobLoc, _path);
                    }
                    else
                    {
                        theRestoreJob.RequestS3GlacierObjectWithRelativePath(blobLoc.RelativePath);
                    }
                }
                return true;
            }

            if (FileManager.SharedFileManager.ItemExistsAtPath(_path))
            {
                if (!theRestoreJob.OverwriteExistingFiles)
                {
                    theRestoreJob.WriteLineToLog("Skipping existing item " + Strings.TryGetWindowsPath(_path));
                    return true;
                }
                // A reparse point is created anew, so whatever is there goes first.
                if (_node.WinReparseTag != 0 && !FileManager.SharedFileManager.RemoveItemAtPath(_path, ref error))
                {
                    return false;
                }
            }

            if (_node.WinReparseTag != 0)
            {
                if (!RestoreReparsePoint(theRestoreJob, theBufferSet, theDTD, ref error))
                {
                    return false;
                }
            }
            else
            {
                using (FileStream stream = new LocalFileManagerImpl().OpenFile(_path, FileMode.Create, FileAccess.Write, FileShare.None, ref error))
                {
                    if (stream == null)
                    {
                        return false;
                    }
                    for (int i = 0; i < _node.DataBlobLocs.Count; i++)
                    {
                        if (!ReadBlob(theRestoreJob, _node.DataBlobLocs[i], theBufferSet, "data blob " + i.ToString() + " of " + _path, theDTD, ref error))
                        {
                            return false;
                        }
                        try
                        {
                            theBufferSet.PlainTextBuffer.Position = 0;
                            theBufferSet.PlainTextBuffer.CopyTo(stream);
                        }
                        catch (Exception e)
                        {
                            error = new FError(GetErrorDomain(), -1, "error writing " + _path + ": " + e.Message);
                            return false;
                        }
                        _bytesProcessed += theBufferSet.PlainTextBuffer.Length;
                    }
                }
                if (!ApplyTimes(_node, _path, ref error))
                {
                    return false;
                }
            }
            _filesProcessed++;
            return true;
        }

        private bool RestoreReparsePoint(RestoreJob theRestoreJob, BufferSet theBufferSet, DataTransferDelegate theDTD, ref FError error)
        {
            using (MemoryStream data = new MemoryStream())
            {
                foreach (BlobLoc blobLoc in _node.DataBlobLocs)
                {
                    if (!ReadBlob(theRestoreJob, blobLoc, theBufferSet, "reparse data of " + _path, theDTD, ref error))
                    {
                        return false;
                    }
                    theBufferSet.PlainTextBuffer.Position = 0;
                    theBufferSet.PlainTextBuffer.CopyTo(data);
                }
                _bytesProcessed += data.Length;
                return ReparsePoint.Create(_path, _node.WinReparseTag, _node.WinReparsePointIsDirectory, data.ToArray(), ref error);
            }
        }

        /// <summary>
        /// Leaves the blob's plain text in theBufferSet.PlainTextBuffer. An object that is not
        /// downloadable yet (code -45) is tried again until it is or the job stops; the job is told
        /// meanwhile, so it can first ask for such objects to be made downloadable.
        /// </summary>
        private bool ReadBlob(RestoreJob theRestoreJob, BlobLoc theBlobLoc, BufferSet theBufferSet, string theDescription, DataTransferDelegate theDTD, ref FError error)
        {
            bool waited = false;
            for (;;)
            {
                FError readError = null;
                bool ok;
                if (theBlobLoc.RelativePath.StartsWith("glacier:"))
                {
                    Streams.SetLengthAndPositionToZero(theBufferSet.EncryptedCompressedBuffer);
                    ok = theRestoreJob.ReadGlacierArchive(theBlobLoc, theBufferSet.EncryptedCompressedBuffer, theDTD, ref readError)
                        && theRestoreJob.DecryptAndUncompress(theBufferSet, theDescription, theBlobLoc.StretchEncryptionKey, ref readError);
                }
                else
                {
                    ok = theRestoreJob.ReadBlob(theBlobLoc, theBufferSet, theDescription, theDTD, ref readError);
                }
                if (ok)
                {
                    if (waited)
                    {
                        theRestoreJob.GlacierObjectFinishedRestoring();
                    }
                    return true;
                }
                if (readError == null || readError.Code != -45)
                {
                    error = readError;
                    return false;
                }
                theRestoreJob.EncounteredGlacierObjectInOngoingRestore();
                waited = true;
                for (int i = 0; i < NOT_DOWNLOADABLE_RETRY_SECONDS; i++)
                {
                    if (!theRestoreJob.OpShouldContinue(ref error))
                    {
                        return false;
                    }
                    Thread.Sleep(1000);
                }
            }
        }
        #endregion
    }
}
