/*
 * Backs up one directory as a tree node. It lists the directory's children, makes a NodeBackupItem
 * for each file or non-cloud reparse point and a nested TreeBackupItem for each other directory,
 * then pushes them to the runner to be processed. Each child reports back through
 * DidFinishProcessingBackupItem, because this item is the children's NodeSink. When the last
 * pending child has reported, the directory's Tree is stored with PutTree and the new Node is
 * passed up to the parent sink. The child-node and pending-child dictionaries are shared by
 * Process, the child callbacks and MakeInProgressNode, and all of them take lock(this) before
 * touching them.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.IO;

namespace Selrinor
{
    public class TreeBackupItem : BackupItem, NodeSink
    {
        /// <summary>
        /// Fills _nodesByName from the previous backup's tree so that children missing from the new
        /// listing can later be found as deleted. It copies the previous node's metadata so that a
        /// calculate-only run, or a failed stat, still carries timestamps and owner names.
        /// </summary>
        public TreeBackupItem(NodeSink theNodeSink, BackupRunner theBackupRunner, BackupRunnerFolder theBackupRunnerFolder, string theRelativePath, bool theUseVSSVolumeIfAvailable, Node theLatestNode, Tree theLatestTree, Node theLatestCompleteNode, bool theValidate)
        : base()
        {
            _nodeSink = theNodeSink;
            _backupRunner = theBackupRunner;
            _backupRunnerFolder = theBackupRunnerFolder;
            _relativePath = theRelativePath;
            _name = Strings.GetLastPathComponent(theRelativePath);
            _useVSSVolumeIfAvailable = theUseVSSVolumeIfAvailable;
            _latestNode = theLatestNode;
            _latestTree = theLatestTree;
            _latestCompleteNode = theLatestCompleteNode;
            _validate = theValidate;
            _unprocessedChildBackupItemsByName = new Dictionary<string, BackupItem>();
            _nodesByName = new Dictionary<string, Node>();
            if (theLatestTree != null)
            {
                foreach (string name in theLatestTree.ChildNodeNames)
                {
                    _nodesByName[name] = theLatestTree.ChildNodeWithName(name);
                }
            }
            if (theLatestNode != null)
            {
                _aclBlobLoc = theLatestNode.AclBlobLoc;
                _xattrsBlobLocs = theLatestNode.XAttrsBlobLocs;
                _mtime_sec = theLatestNode.ModificationTime_sec;
                _mtime_nsec = theLatestNode.ModificationTime_nsec;
                _ctime_sec = theLatestNode.ChangeTime_sec;
                _ctime_nsec = theLatestNode.ChangeTime_nsec;
                _creationTime_sec = theLatestNode.CreationTime_sec;
                _creationTime_nsec = theLatestNode.CreationTime_nsec;
                _userName = theLatestNode.UserName;
                _groupName = theLatestNode.GroupName;
            }
            // Makes sure the list exists even when there is no previous node, or when that node
            // had no xattr list.
            if (_xattrsBlobLocs == null)
            {
                _xattrsBlobLocs = new List<BlobLoc>();
            }
        }

        // BackupItem methods
        public bool BackupItemIsFile()
        {
            // Directories report themselves as non-files of size zero; the directory's content
            // size is set from tree.ItemSize in MakeTreeNode.
            return false;
        }

        public ulong BackupItemFileSize()
        {
            return 0;
        }

        public string BackupItemName()
        {
            return _name;
        }

        /// <summary>
        /// Control flow: check free space, load the previous and previous-complete trees, reuse the
        /// old node if nothing changed, otherwise refresh metadata, list and classify children,
        /// record deletions, and either push the children or, when none are pending, save the tree
        /// at once.
        /// </summary>
        public void Process(BufferSet theBufferSet, MemoryStream theWorkBuffer, DataTransferDelegate theDTD, bool theCalculateOnly, out bool outFileWasUploaded)
        {
            outFileWasUploaded = false;
            // With no free space the directory is not scanned, and the previous node, which may be
            // null, is passed up unchanged.
            if (!_backupRunner.CheckFreeSpace(_backupRunnerFolder))
            {
                log.Debug("no free space");
                // LockedSaveToParent expects the caller to hold this lock.
                lock(this)
                {
                    LockedSaveToParent(_latestNode, theBufferSet, theWorkBuffer, theDTD, theCalculateOnly);
                }
                return;
            }
            string actualPath = _backupRunnerFolder.RealLocalPathForRelativePath(_relativePath);

            FError listError = null;

            Tree latestTree = null;
            // If the previous tree can't be loaded, _latestNode is cleared and latestTree stays
            // null, so every child is handled with no previous node.
            if (_latestNode != null && _latestNode.IsTree)
            {
                latestTree = _backupRunner.TreeWithBlobLoc(_latestNode.TreeBlobLoc, theBufferSet, ref listError);
                if (latestTree == null)
                {
                    log.Error("error loading latest tree: " + ((listError != null) ? listError.Description : "unknown error"));
                    if (listError == null)
                    {
                        listError = new FError(GetErrorDomain(), -1, "Unable to load latest backup's directory data for " + _relativePath);
                    }
                    else
                    {
                        listError = listError.ErrorWithModifiedDescription("Unable to load latest backup's directory data for " + _relativePath + ": " + listError.Description);
                    }
                    _latestNode = null;
                }
            }

            Tree latestCompleteTree = null;
            if (_latestCompleteNode != null && _latestCompleteNode.IsTree)
            {
                BlobLoc latestCompleteTreeBlobLoc = _latestCompleteNode.TreeBlobLoc;
                // When the latest and latest-complete nodes point at the same tree blob, the tree
                // loaded above is reused instead of being fetched a second time.
                if (Objects.AreEqual((_latestNode != null) ? _latestNode.TreeBlobLoc : null, latestCompleteTreeBlobLoc))
                {
                    latestCompleteTree = latestTree;
                }
                else if (latestCompleteTreeBlobLoc == null)
                {
                    log.Debug("latest complete node's TreeBlobLoc is null!");
                }
                else
                {
                    // A load failure here clears _latestCompleteNode, and latestCompleteTree stays
                    // null, which rules out the reuse shortcut below.
                    latestCompleteTree = _backupRunner.TreeWithBlobLoc(latestCompleteTreeBlobLoc, theBufferSet, ref listError);
                    if (latestCompleteTree == null)
                    {
                        log.Error("error loading latest complete tree: " + ((listError != null) ? listError.Description : "unknown error"));
                        if (listError == null)
                        {
                            listError = new FError(GetErrorDomain(), -1, "Unable to load latest complete backup's directory data for " + _relativePath);
                        }
                        else
                        {
                            listError = listError.ErrorWithModifiedDescription("Unable to load latest complete backup's directory data for " + _relativePath + ": " + listError.Description);
                        }
                        _latestCompleteNode = null;
                    }
                }
            }

            bool pathIsChanged = _backupRunner.RealPathIsChanged(actualPath);
            // The shortcut needs three things: a loaded complete tree, the runner reporting the
            // path unchanged, and validation off. The complete node is then handed up as is, and
            // no children are listed.
            if (latestCompleteTree != null && !pathIsChanged && !_validate)
            {
                log.Debug(_relativePath + " is not changed; reusing previous backup data");
                lock (this)
                {
                    LockedSaveToParent(_latestCompleteNode, theBufferSet, theWorkBuffer, theDTD, theCalculateOnly);
                }
                return;
            }

            // Calculate-only runs keep the metadata copied from the previous node in the
            // constructor.
            if (!theCalculateOnly)
            {
                UpdateMetadata(theBufferSet, theWorkBuffer, theDTD);
            }

            Dictionary<string, BackupItem> newUnprocessedChildBackupItemsByName = new Dictionary<string, BackupItem>();

            // A null result means the listing failed, and listError describes why.
            List<string> childNames = _backupRunnerFolder.ItemNamesInDirectoryWithRelativePath(_relativePath, _useVSSVolumeIfAvailable, _backupRunner, ref listError);
            if (childNames == null)
            {
                // Check if this is a cloud reparse point directory (Google Drive, Dropbox, OneDrive).
                // Cloud providers create reparse-point directories that may be empty (dataless) until
                // their filter driver populates them on access. Handle dataless policy specially.
                uint cloudReparsePointTag;
                FError reparsePointReadError = null;
                bool isCloudReparsePointDir = false;
                // The directory's own reparse tag is read to tell a cloud placeholder apart from
                // an ordinary listing failure. If the tag can't be read, the directory is treated
                // as not a cloud directory.
                if (_backupRunnerFolder.ReadReparseTagAtRelativePath(_relativePath, _useVSSVolumeIfAvailable, out cloudReparsePointTag, _backupRunner, ref reparsePointReadError))
                {
                    isCloudReparsePointDir = ReparsePoint.IsCloudReparseTag(cloudReparsePointTag);
                }
                else if (reparsePointReadError != null)
                {
                    log.Debug("could not read reparse tag for " + _relativePath + ": " + reparsePointReadError.Description);
                }

                if (isCloudReparsePointDir)
                {
                    // Ignore counts a skip; Materialize and every other policy report an error. In
                    // all of these cases no children are queued, so the block below finds the
                    // directory empty.
                    BackupPlan.DatalessFilesPolicy policy = _backupRunner.OriginalBackupPlan.DatalessFilesOption;
                    if (policy == BackupPlan.DatalessFilesPolicy.kDatalessFilesOptionIgnore)
                    {
                        log.Info("skipping dataless directory (Ignore mode): " + _relativePath + " (" + listError.Description + ")");
                        _backupRunner.DidSkipDatalessFile();
                    }
                    else if (policy == BackupPlan.DatalessFilesPolicy.kDatalessFilesOptionMaterialize)
                    {
                        FError materError = new FError("NodeBackupItemErrorDomain", -1, "directory could not be materialized: " + listError.Description);
                        log.Info(materError.Description + ": " + _relativePath);
                        _backupRunner.ErrorOccurred(materError, _relativePath, _backupRunnerFolder);
                    }
                    else
                    {
                        FError datalessError = new FError("NodeBackupItemErrorDomain", -1, "Directory is dataless and backup plan is set to report dataless items as errors");
                        log.Info(datalessError.Description + ": " + _relativePath);
                        _backupRunner.ErrorOccurred(datalessError, _relativePath, _backupRunnerFolder);
                    }
                }
                else
                {
                    _backupRunner.ErrorOccurred(listError, _relativePath, _backupRunnerFolder);
                }
            }
            else
            {
                // First pass: drop the names the folder's exclusion rules match, before any stat
                // is done.
                List<string> filteredChildNames = new List<string>();
                foreach (string childName in childNames)
                {
                    string itemRelativePath = Strings.GetStringByAppendingPathComponent(_relativePath, childName);
                    string itemActualPath = _backupRunnerFolder.RealLocalPathForRelativePath(itemRelativePath);

                    bool itemIsExcluded = false;
                    if (_backupRunnerFolder.ItemIsExcludedWithRelativePath(itemRelativePath, itemActualPath, childName))
                    {
                        itemIsExcluded = true;
                    }
                    if (!itemIsExcluded)
                    {
                        filteredChildNames.Add(childName);
                    }
                }
                foreach (string childName in filteredChildNames)
                {
                    string itemRelativePath = Strings.GetStringByAppendingPathComponent(_relativePath, childName);
                    // A child that can't be stat'ed is reported and skipped. If it existed in the
                    // previous tree, it is therefore treated as deleted below.
                    Stat itemStat = _backupRunnerFolder.LstatRelativePath(itemRelativePath, _useVSSVolumeIfAvailable, _backupRunner, ref listError);
                    if (itemStat == null)
                    {
                        _backupRunner.ErrorOccurred(listError, itemRelativePath, _backupRunnerFolder);
                        continue;
                    }
                    // Each failed time or attribute read is reported but doesn't stop the child.
                    // The null result then decides the branch taken below.
                    DateTime? itemBirthtime = itemStat.CreationTimeUtc(ref listError);
                    if (itemBirthtime == null)
                    {
                        _backupRunner.ErrorOccurred(listError, "/", _backupRunnerFolder);
                    }
                    DateTime? itemMtime = itemStat.LastWriteTimeUtc(ref listError);
                    if (itemMtime == null)
                    {
                        _backupRunner.ErrorOccurred(listError, "/", _backupRunnerFolder);
                    }
                    bool? isReparsePoint = itemStat.IsReparsePoint(ref listError);
                    if (isReparsePoint == null)
                    {
                        _backupRunner.ErrorOccurred(listError, "/", _backupRunnerFolder);
                    }
                    else if (isReparsePoint.Value)
                    {
                        log.Debug(_relativePath + " is a reparse point");
                    }
                    bool? itemIsDataless = itemStat.IsDataless(ref listError);
                    if (itemIsDataless == null)
                    {
                        _backupRunner.ErrorOccurred(listError, "/", _backupRunnerFolder);
                    }

                    // The previous nodes are looked up by the same child name in both earlier
                    // trees. They stay null when a tree is missing or the name is new.
                    Node latestChildNode = null;
                    if (latestTree != null)
                    {
                        latestChildNode = latestTree.ChildNodeWithName(childName);
                    }
                    Node latestCompleteChildNode = null;
                    if (latestCompleteTree != null)
                    {
                        latestCompleteChildNode = latestCompleteTree.ChildNodeWithName(childName);
                    }

                    // Check if this is a cloud reparse point directory (Google Drive, Dropbox, OneDrive).
                    // Cloud providers create reparse-point directories that may be empty (dataless)
                    // until their filter driver populates them on access. We need to recurse into these
                    // to discover their contents on Windows.
                    bool isCloudReparsePointDirectory = false;
                    // Only reparse points that are directories are checked for a cloud tag. Such a
                    // directory is then recursed into as a tree rather than stored as a single
                    // node.
                    if (isReparsePoint != null && isReparsePoint.Value && itemStat.IsDirectory())
                    {
                        FError reparsePointError = null;
                        uint cloudReparsePointTag;
                        if (_backupRunnerFolder.ReadReparseTagAtRelativePath(itemRelativePath, _useVSSVolumeIfAvailable, out cloudReparsePointTag, _backupRunner, ref reparsePointError))
                        {
                            if (ReparsePoint.IsCloudReparseTag(cloudReparsePointTag))
                            {
                                log.Debug("cloud reparse-point directory (tag 0x" + cloudReparsePointTag.ToString("X8") + "), will recurse: " + itemRelativePath);
                                isCloudReparsePointDirectory = true;
                            }
                        }
                        else if (reparsePointError != null)
                        {
                            log.Debug("could not read reparse tag for " + itemRelativePath + ": " + reparsePointError.Description);
                        }
                    }

                    BackupItem childBackupItem = null;
                    // Files and non-cloud reparse points become NodeBackupItems, and plain
                    // directories become TreeBackupItems. Because the birth time and mtime checks
                    // come first, a directory with a failed time read falls to the tree branch.
                    // A failed reparse check counts as not a reparse point.
                    if (itemBirthtime != null && itemMtime != null && !isCloudReparsePointDirectory && (isReparsePoint == true || !itemStat.IsDirectory()))
                    {
                        // The file may vanish between the stat and this call. Such a child is
                        // skipped entirely, with no entry in the new pending set.
                        ulong? itemSize = null;
                        try
                        {
                            itemSize = itemStat.Length();
                        }
                        catch (FileNotFoundException)
                        {
                            log.Debug("can't get file length -- file not found: " + actualPath + "/" + childName);
                        }
                        if (itemSize == null)
                        {
                            continue;
                        }
                        // If reading the dataless flag failed, the child is passed as not
                        // dataless.
                        childBackupItem = new NodeBackupItem(this, _backupRunner, _backupRunnerFolder, latestChildNode, itemRelativePath, _useVSSVolumeIfAvailable, true, itemMtime.Value, itemMtime.Value, itemBirthtime.Value, isReparsePoint == true, itemStat.IsDirectory(), itemIsDataless != null && itemIsDataless.Value, itemSize.Value, _validate);
                    }
                    else
                    {
                        Tree latestChildTree = null;
                        // If the child's previous tree can't be loaded, the child is backed up as
                        // new by dropping latestChildNode. During a real backup this is also
                        // written to the activity log.
                        if (latestChildNode != null && latestChildNode.TreeBlobLoc != null)
                        {
                            latestChildTree = _backupRunner.TreeWithBlobLoc(latestChildNode.TreeBlobLoc, theBufferSet, ref listError);
                            if (latestChildTree == null)
                            {
                                string desc = (listError != null) ? listError.Description : "unknown error";
                                log.Debug("failed to load latest child tree " + itemRelativePath + ": " + desc);
                                if (!theCalculateOnly)
                                {
                                    _backupRunner.WriteActivityLogLine("Unable to read previous backup's directory data; backing up as new: " + _backupRunnerFolder.RealLocalPathForRelativePath(itemRelativePath) + " (" + desc + ")");
                                }
                                latestChildNode = null;
                            }
                        }
                        childBackupItem = new TreeBackupItem(this, _backupRunner, _backupRunnerFolder, itemRelativePath, _useVSSVolumeIfAvailable, latestChildNode, latestChildTree, latestCompleteChildNode, _validate);
                    }
                    if (childBackupItem != null)
                    {
                        newUnprocessedChildBackupItemsByName[childName] = childBackupItem;
                    }
                }
            }

            // The child callbacks take this same lock, so none of them can change the dictionaries
            // until the new pending set and the deletions are in place.
            lock (this)
            {
                // Setting this flag lets MakeInProgressNode build snapshots from now on.
                _processingStarted = true;
                _unprocessedChildBackupItemsByName = newUnprocessedChildBackupItemsByName;

                // Worked example: a previous tree {a,b,c} and a new listing {b,d} give deleted
                // {a,c}. With KeepDeletedFiles set, a and c stay as copies flagged deleted;
                // otherwise they are removed. Excluded children and children that failed stat also
                // end up here.
                HashSet<string> deletedNames = new HashSet<string>(_nodesByName.Keys);
                deletedNames.ExceptWith(newUnprocessedChildBackupItemsByName.Keys);
                bool keepDeletedFiles = _backupRunner.OriginalBackupPlan.KeepDeletedFiles;
                foreach (string deletedName in deletedNames)
                {
                    if (keepDeletedFiles)
                    {
                        Node deletedNode = _nodesByName[deletedName].CopyWithDeleted(true);
                        _nodesByName[deletedName] = deletedNode;
                    }
                    else
                    {
                        _nodesByName.Remove(deletedName);
                    }
                }

                // With children pending, the tree is saved later by the last child callback. With
                // none pending, no callback will arrive, so the tree is built and saved right
                // here.
                if (_unprocessedChildBackupItemsByName.Count > 0)
                {
                    List<BackupItem> unprocessedChildBackupItems = new List<BackupItem>(_unprocessedChildBackupItemsByName.Values);
                    if (theCalculateOnly)
                    {
                        _backupRunner.PushCalculateBackupItems(unprocessedChildBackupItems);
                    }
                    else
                    {
                        _backupRunner.PushBackupBackupItems(unprocessedChildBackupItems);
                    }
                }
                else
                {
                    // On failure the error is reported and a null node is still passed up, so the
                    // parent removes this entry.
                    Node updatedNode = MakeTreeNode(_nodesByName, theBufferSet, theWorkBuffer, ref listError);
                    if (updatedNode == null)
                    {
                        _backupRunner.ErrorOccurred(listError, _relativePath, _backupRunnerFolder);
                    }
                    LockedSaveToParent(updatedNode, theBufferSet, theWorkBuffer, theDTD, theCalculateOnly);
                }
            }
        }

        /// <summary>
        /// Returns the final node once one has been saved. Otherwise it builds a snapshot of the
        /// partial tree. Before Process has set up children, it sets error code -51, which a
        /// parent's LockedMakeInProgressNode skips over.
        /// </summary>
        public Node MakeInProgressNode(BufferSet theBufferSet, MemoryStream theWorkBuffer, DataTransferDelegate theDTD, ref FError error)
        {
            log.Debug("entered TreeBackupItem.MakeInProgressNode: relativePath=" + _relativePath);
            lock (this)
            {
                Node ret = _updatedNode;
                if (ret == null)
                {
                    if (_processingStarted)
                    {
                        ret = LockedMakeInProgressNode(theBufferSet, theWorkBuffer, theDTD, ref error);
                    }
                    else
                    {
                        error = new FError(GetErrorDomain(), -51, "not processed yet");
                    }
                }
                log.Debug("leaving TreeBackupItem.MakeInProgressNode: relativePath=" + _relativePath + "; return value=" + (ret != null ? ret.ToString() : null));
                return ret;
            }
        }

        // NodeSink methods
        public void DidFinishProcessingBackupItem(BackupItem theBackupItem, Node theUpdatedNode, BackupRunnerFolder theBRF, BufferSet theBufferSet, MemoryStream theWorkBuffer, DataTransferDelegate theDTD, bool theCalculateOnly)
        {
            // Called by each child when it finishes. A null node removes the child's entry, so a
            // failed child leaves the tree instead of keeping its old node.
            lock (this)
            {
                if (theUpdatedNode != null)
                {
                    _nodesByName[theBackupItem.BackupItemName()] = theUpdatedNode;
                }
                else
                {
                    _nodesByName.Remove(theBackupItem.BackupItemName());
                }
                _unprocessedChildBackupItemsByName.Remove(theBackupItem.BackupItemName());
                // Only the call that empties the pending set saves the tree. Example: with 3
                // children queued, the third callback triggers MakeTreeNode. In calculate-only
                // mode no tree is stored, and null is passed up.
                if (_unprocessedChildBackupItemsByName.Count == 0)
                {
                    FError listError = null;
                    Node updatedNode = null;
                    if (!theCalculateOnly)
                    {
                        updatedNode = MakeTreeNode(_nodesByName, theBufferSet, theWorkBuffer, ref listError);
                        if (updatedNode == null)
                        {
                            _backupRunner.ErrorOccurred(listError, _relativePath, _backupRunnerFolder);
                        }
                    }
                    LockedSaveToParent(updatedNode, theBufferSet, theWorkBuffer, theDTD, theCalculateOnly);
                }
            }
        }

        // private
        private NodeSink _nodeSink;
        private BackupRunner _backupRunner;
        private BackupRunnerFolder _backupRunnerFolder;
        private string _relativePath;
        /// <summary>
        /// The last path component; the parent uses it as this item's key in its own dictionaries.
        /// </summary>
        private string _name;
        private bool _useVSSVolumeIfAvailable;
        private Node _latestNode;
        private Tree _latestTree;
        private Node _latestCompleteNode;
        private bool _validate;
        /// <summary>
        /// Children pushed to the runner that have not yet reported back. Process replaces it
        /// wholesale, and callbacks remove from it.
        /// </summary>
        private Dictionary<string, BackupItem> _unprocessedChildBackupItemsByName;
        private BlobLoc _aclBlobLoc;
        private List<BlobLoc> _xattrsBlobLocs;
        /// <summary>
        /// The current child nodes by name. It starts as the previous tree's children and changes
        /// through deletions and child callbacks.
        /// </summary>
        private Dictionary<string, Node> _nodesByName;
        /// <summary>
        /// Times are kept as whole seconds since 1970 plus a nanosecond remainder, and are written
        /// into the Node that MakeTreeNode builds.
        /// </summary>
        private long _mtime_sec;
        private long _mtime_nsec;
        private long _ctime_sec;
        private long _ctime_nsec;
        private long _creationTime_sec;
        private long _creationTime_nsec;
        private string _userName;
        private string _groupName;
        /// <summary>
        /// The node last handed to the parent. Once it is set, MakeInProgressNode returns it
        /// directly.
        /// </summary>
        private Node _updatedNode;
        private bool _processingStarted;
        private static ILog log = LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);
        private string GetErrorDomain()
        {
            return "TreeBackupItemErrorDomain";
        }

        /// <summary>
        /// The caller must hold the lock. The result is a tree of the finished children plus each
        /// pending child's own in-progress node. A child that returns error -51 keeps its previous
        /// entry, if it had one, while any other child error aborts the snapshot. Exceptions become
        /// an FError and a null result.
        /// </summary>
        private Node LockedMakeInProgressNode(BufferSet theBufferSet, MemoryStream theWorkBuffer, DataTransferDelegate theDTD, ref FError error)
        {
            FError inProgressError = null;

            log.Debug("entered TreeBackupItem.LockedMakeInProgressNode");
            try
            {
                if (_nodesByName == null)
                {
                    log.Error("_nodesByName is null");
                }
                if (_unprocessedChildBackupItemsByName == null)
                {
                    log.Error("_unprocessedChildBackupItemsByName is null");
                }
                // The snapshot works on a copy, so adding the pending children's nodes leaves the
                // live dictionary untouched.
                Dictionary<string, Node> nodesByName = new Dictionary<string, Node>(_nodesByName);
                foreach (string name in _unprocessedChildBackupItemsByName.Keys)
                {
                    log.Debug("name: " + name);
                    BackupItem unprocessedBackupItem = _unprocessedChildBackupItemsByName[name];
                    if (unprocessedBackupItem == null)
                    {
                        log.Debug("null unprocessedBackupItem for name '" + name + "'!");
                    }
                    log.Debug("calling MakeInProgressNode on unprocessed child backup item " + name + ": " + unprocessedBackupItem.ToString());
                    Node itemNode = null;
                    try
                    {
                        itemNode = unprocessedBackupItem.MakeInProgressNode(theBufferSet, theWorkBuffer, theDTD, ref inProgressError);
                    }
                    catch (Exception x)
                    {
                        log.Debug("exception calling unprocessedBackupItem.MakeInProgressNode: " + x.ToString());
                        throw x;
                    }
                    if (itemNode == null)
                    {
                        log.Debug("MakeInProgressNode on unprocessed child backup item returned null; error=" + (inProgressError != null ? inProgressError.ToString() : null));
                        if (inProgressError == null)
                        {
                            log.Error("MakeInProgressNode: error but missing error information");
                            inProgressError = new FError(GetErrorDomain(), -1, "unknown error");
                        }
                        // Code -51 means that child has not been set up yet. It is skipped rather
                        // than failing the whole snapshot.
                        if (inProgressError.Code == -51)
                        {
                            continue;
                        }
                        error = inProgressError;
                        return null;
                    }
                    nodesByName[name] = itemNode;
                }
                log.Debug("TreeBackupItem: calling MakeTreeNode");
                Node ret = MakeTreeNode(nodesByName, theBufferSet, theWorkBuffer, ref error);
                if (ret == null)
                {
                    log.Debug("TreeBackupItem: MakeTreeNode failed: error=" + (error != null ? error.ToString() : null));
                }
                else
                {
                    log.Debug("TreeBackupItem: MakeTreeNode returned " + ((ret != null) ? ret.ToString() : null));
                }
                return ret;
            }
            catch (Exception x)
            {
                log.Debug("unexpected exception in LockedMakeInProgressNode: " + x.Message + "; stack tracek: " + x.StackTrace);
                error = new FError(GetErrorDomain(), -1, "unexpected exception: " + x.Message);
                return null;
            }
        }

        /// <summary>
        /// The caller must hold this item's lock. The parent's callback takes the parent's lock, so
        /// locks are acquired from child to parent.
        /// </summary>
        private void LockedSaveToParent(Node theUpdatedNode, BufferSet theBufferSet, MemoryStream theWorkBuffer, DataTransferDelegate theDTD, bool theCalculateOnly)
        {
            _updatedNode = theUpdatedNode;
            _nodeSink.DidFinishProcessingBackupItem(this, _updatedNode, _backupRunnerFolder, theBufferSet, theWorkBuffer, theDTD, theCalculateOnly);
        }

        /// <summary>
        /// Refreshes the modification and creation times from disk; the change time keeps its value
        /// from the previous node. A failed stat or time read is reported and leaves the earlier
        /// values in place.
        /// </summary>
        private void UpdateMetadata(BufferSet theBufferSet, MemoryStream theWorkBuffer, DataTransferDelegate theDTD)
        {
            FError statError = null;
            Stat stat = _backupRunnerFolder.LstatRelativePath(_relativePath, _useVSSVolumeIfAvailable, _backupRunner, ref statError);
            if (stat == null)
            {
                _backupRunner.ErrorOccurred(statError, _relativePath, _backupRunnerFolder);
                return;
            }
            DateTime? modificationTime = stat.LastWriteTimeUtc(ref statError);
            if (modificationTime == null)
            {
                _backupRunner.ErrorOccurred(statError, _relativePath, _backupRunnerFolder);
            }
            else
            {
                double mTime = Dates.TimeIntervalSince1970(modificationTime.Value);
                _mtime_sec = (long)mTime;
                // Example: 1.25 seconds since 1970 gives _mtime_sec 1 and _mtime_nsec 250000000.
                _mtime_nsec = (long)((mTime - _mtime_sec) * 1.0E+09);
            }
            DateTime? creationTime = stat.CreationTimeUtc(ref statError);
            if (creationTime == null)
            {
                _backupRunner.ErrorOccurred(statError, _relativePath, _backupRunnerFolder);
            }
            else
            {
                double cTime = Dates.TimeIntervalSince1970(creationTime.Value);
                _creationTime_sec = (long)cTime;
                _creationTime_nsec = (long)((cTime - _creationTime_sec) * 1.0E+09);
            }
        }

        /// <summary>
        /// Stores a Tree of the given children under the folder's UUID and wraps it in a Node. On
        /// failure it returns null with the error set, using code -50 when PutTree gave no error.
        /// </summary>
        private Node MakeTreeNode(Dictionary<string, Node> theChildNodesByName, BufferSet theBufferSet, MemoryStream theWorkBuffer, ref FError error)
        {
            Tree tree = new Tree(theChildNodesByName);

            FError putError = null;
            BlobLoc treeBlobLoc = _backupRunner.PutTree(tree, "tree: " + _relativePath, _backupRunnerFolder.BackupFolderUUID, theBufferSet, theWorkBuffer, null, ref putError);
            if (treeBlobLoc == null)
            {
                log.Error("PutTree(" + _relativePath + ") failed: " + ((putError != null) ? putError.ToString() : null));
                if (putError == null)
                {
                    putError = new FError(GetErrorDomain(), -50, "Error saving directory metadata for " + _relativePath + " (unknown or missing error information)");
                }
                else
                {
                    putError = putError.ErrorWithModifiedDescription("Error saving directory metadata: " + putError.Description);
                }
                error = putError;
                return null;
            }

            // Size and file count come from the tree. The node is built with an empty xattr list
            // and Windows as the OS type.
            return new Node(treeBlobLoc, ComputerOSType.kComputerOSTypeWindows, null, new List<BlobLoc>(), tree.ItemSize, tree.ContainedFilesCount, _mtime_sec, _mtime_nsec, _ctime_sec, _ctime_nsec, _creationTime_sec, _creationTime_nsec, /* userName */ _userName, /* groupName */ _groupName, false, 0, 0, 0, 0, 0, 0, 0, 0, 0);
        }
    }
}
