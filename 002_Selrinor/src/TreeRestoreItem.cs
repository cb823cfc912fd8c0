/*
 * Restores one directory. It makes sure the destination folder exists, loads the stored Tree, and
 * queues a NodeRestoreItem for each child not flagged deleted. All children share one
 * TreeApplyRestoreItem as their parent. When there are no children, including after a failure to
 * create the folder or load the tree, that apply item is queued directly instead.
 */
using log4net;
using System.Collections.Generic;

namespace Selrinor
{
    public class TreeRestoreItem : RestoreItem
    {
        public TreeRestoreItem(NodeRestoreItem theParentNodeRestoreItem, Node theNode, string thePath, bool theRequestGlacierObjectsOnly)
            : base()
        {
            _parentNodeRestoreItem = theParentNodeRestoreItem;
            _node = theNode;
            _destinationPath = thePath;
            _requestGlacierObjectsOnly = theRequestGlacierObjectsOnly;
        }

        // RestoreItem methods
        ///
        /// Restores the items within a directory.
        ///
        public void Process(RestoreJob theRestoreJob, BufferSet theBufferSet, DataTransferDelegate theDTD)
        {
            // Created first so that every child can reference it as its parent item.
            TreeApplyRestoreItem applyRestoreItem = new TreeApplyRestoreItem(_parentNodeRestoreItem, _node, _destinationPath, _requestGlacierObjectsOnly);
            List<RestoreItem> children = new List<RestoreItem>();

            // Make sure my directory exists.
            FError error = null;
            bool dirExists = FileManager.SharedFileManager.ItemExistsAtPath(_destinationPath);
            // The directory is created only when missing. If creation fails the tree isn't loaded,
            // and the apply item is queued with no children.
            if (!dirExists && !FileManager.SharedFileManager.CreateDirectory(_destinationPath, false, ref error))
            {
                theRestoreJob.ErrorOccurred(error, _destinationPath);
            }
            else
            {
                // Get my tree...
                Tree tree = theRestoreJob.TreeWithBlobLoc(_node.TreeBlobLoc, theBufferSet, ref error);
                if (tree == null)
                {
                    theRestoreJob.ErrorOccurred(error, _destinationPath);
                }
                else
                {
                    // For each child, make a NodeRestoreItem. Skip deleted items.
                    foreach (string childName in tree.ChildNodeNames)
                    {
                        string childPath = Strings.GetStringByAppendingPathComponent(_destinationPath, childName);
                        Node childNode = tree.ChildNodeWithName(childName);
                        // Deleted entries are kept in a tree when the backup plan keeps deleted
                        // files; they are logged and skipped here.
                        if (childNode.Deleted)
                        {
                            log.Debug("not restoring deleted node " + childPath);
                            theRestoreJob.WriteLineToLog("Skipping deleted item " + childPath);
                            continue;
                        }
                        NodeRestoreItem childRestoreItem = new NodeRestoreItem(applyRestoreItem, childNode, childPath, _requestGlacierObjectsOnly);
                        children.Add(childRestoreItem);
                    }
                }
            }

            // With children, the apply item isn't pushed here; it only reaches the job as each
            // child's parent.
            if (children.Count > 0)
            {
                theRestoreJob.PushRestoreItems(children);
            }
            else
            {
                theRestoreJob.PushRestoreItem(applyRestoreItem);
            }
        }

        /// <summary>
        /// Always reports zero bytes and files for this item.
        /// </summary>
        public long BytesProcessed()
        {
            return 0;
        }

        public long FilesProcessed()
        {
            return 0;
        }

        // private
        private static ILog log = LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);
        private NodeRestoreItem _parentNodeRestoreItem;
        private Node _node;
        private string _destinationPath;
        private bool _requestGlacierObjectsOnly;
    }
}
