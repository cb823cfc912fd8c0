namespace Selrinor
{
    /// <summary>
    /// The last step of restoring a directory. Each child NodeRestoreItem registers with it when
    /// made and reports when finished; after the last one it is queued, gives the directory its
    /// times back (children written later would change the modification time), and then reports
    /// the directory finished to the directory's own NodeRestoreItem, or to the RestoreJob when the
    /// directory is the top of the restore.
    /// </summary>
    public class TreeApplyRestoreItem : RestoreItem
    {
        public TreeApplyRestoreItem(NodeRestoreItem theParentNodeRestoreItem, Node theNode, string thePath, bool theRequestGlacierObjectsOnly)
        {
            _parentNodeRestoreItem = theParentNodeRestoreItem;
            _node = theNode;
            _path = thePath;
            _requestGlacierObjectsOnly = theRequestGlacierObjectsOnly;
        }

        public void AddChild()
        {
            lock (this)
            {
                _remainingChildCount++;
            }
        }

        public void ChildDidFinish(RestoreJob theRestoreJob)
        {
            bool last;
            lock (this)
            {
                _remainingChildCount--;
                last = (_remainingChildCount == 0);
            }
            if (last)
            {
                theRestoreJob.PushRestoreItem(this);
            }
        }

        // RestoreItem methods
        public void Process(RestoreJob theRestoreJob, BufferSet theBufferSet, DataTransferDelegate theDTD)
        {
            // A directory that could not be created has been reported already.
            if (!_requestGlacierObjectsOnly && FileManager.SharedFileManager.ItemExistsAtPath(_path))
            {
                FError error = null;
                if (!NodeRestoreItem.ApplyTimes(_node, _path, ref error))
                {
                    theRestoreJob.ErrorOccurred(error, _path);
                }
            }
            if (_parentNodeRestoreItem != null)
            {
                _parentNodeRestoreItem.DidFinish(theRestoreJob);
            }
            else
            {
                theRestoreJob.TreeWasProcessed();
            }
        }

        public long BytesProcessed()
        {
            return 0;
        }

        public long FilesProcessed()
        {
            return 0;
        }

        #region internal
        private NodeRestoreItem _parentNodeRestoreItem;
        private Node _node;
        private string _path;
        private bool _requestGlacierObjectsOnly;
        private int _remainingChildCount;
        #endregion
    }
}
