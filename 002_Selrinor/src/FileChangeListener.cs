/*
 * Collects the directories reported as changed and turns them into per-backup-set checkpoints of
 * directories to scan. One process-wide instance holds a global set that starts with the root. For
 * each backup set id it also holds a checkpoint set, for directories still owed to the next
 * backup, and a post-checkpoint set, for changes seen since the last checkpoint. A backup calls
 * SaveCheckpointForId to get its set, then reports back through ChangedDirSetDidBackUpCompletely
 * or ChangedDirSetDidNotBackUpCompletely. Every method locks the instance.
 */
using System;
using System.Collections.Generic;
using log4net;
using System.Reflection;
using Newtonsoft.Json;

namespace Selrinor
{
    public class FileChangeListener
    {
        static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        static FileChangeListener _shared = new FileChangeListener();

        /// <summary>
        /// Slashed path prefixes whose changes PathDidChange drops; it holds the application
        /// support directory, so writes to the program's own data files are not recorded.
        /// </summary>
        HashSet<string> _slashedIgnoredPaths = null;
        /// <summary>
        /// Changes seen since startup; it begins with the root, so the first checkpoint of each id
        /// asks for a full scan.
        /// </summary>
        ChangedDirSet _changedDirSet = null;
        Dictionary<long, ChangedDirSet> _checkpointChangedDirSetsById = null;

        /// <summary>
        /// For each id, the changes since that id's last checkpoint; PathDidChange feeds only ids
        /// that already have an entry here.
        /// </summary>
        Dictionary<long, ChangedDirSet> _postCheckpointChangedDirSetsById = null;
        HashSet<string> _unwatchedPaths = null;

        public static FileChangeListener Shared
        {
            get
            {
                return _shared;
            }
        }

        FileChangeListener()
        {
            _slashedIgnoredPaths = new HashSet<string>();
            _slashedIgnoredPaths.Add(Strings.Slashed(FenneDorConstants.Shared.ApplicationSupportDir));
            _changedDirSet = new ChangedDirSet();
            _checkpointChangedDirSetsById = new Dictionary<long, ChangedDirSet>();
            _postCheckpointChangedDirSetsById = new Dictionary<long, ChangedDirSet>();
            _unwatchedPaths = new HashSet<string>();
            _changedDirSet.AddRealPath("/");
        }

        /// <summary>
        /// Records into the global set only, without the ignore-prefix check or depth trimming of
        /// PathDidChange, so it reaches an id only through that id's first SaveCheckpointForId.
        /// </summary>
        public void AddChangedPath(string thePath)
        {
            lock (this)
            {
                _changedDirSet.AddRealPath(thePath);
            }
        }

        /// <summary>
        /// Returns the directories to back up for theId and empties the id's pending sets.
        /// </summary>
        public ChangedDirSet SaveCheckpointForId(long theId)
        {
            lock (this)
            {
                // Check to see if too much time has elapsed since the last full backup.
                // Check on-disk file_change_lasts.dat, since it stores the last-fs-scan time.
                FError fileChangeLastsError = null;
                FileChangeLasts fileChangeLasts = FileChangeLasts.New(ref fileChangeLastsError);
                if(fileChangeLasts == null)
                {
                    log.Error("error reading file change lasts: " + fileChangeLastsError.Description);
                }
                else
                {
                    // No recorded scan, or one older than seven days, forces the root into the
                    // changes: a scan eight days old triggers it, one six days old does not. If
                    // the file cannot be read, the check is skipped and only logged.
                    DateTime? lastDate = fileChangeLasts.LastFullScanDateForId(theId);
                    bool fullScanNeeded = false;
                    if(!lastDate.HasValue)
                    {
                        fullScanNeeded = true;
                    }
                    else
                    {
                        DateTime weekAgo = DateTime.UtcNow.AddDays(-7);
                        if(lastDate.Value < weekAgo)
                        {
                            fullScanNeeded = true;
                        }
                    }
                    if(fullScanNeeded)
                    {
                        log.Info("full scan needed for " + theId.ToString());
                        // PathDidChange takes the same lock, which works because C# monitors are
                        // reentrant for the thread that holds them.
                        PathDidChange("/");
                    }
                }

                // Create the empty _checkpointChangedDirSetsById entry
                ChangedDirSet checkpointChangedDirSet = null;
                if (_checkpointChangedDirSetsById.ContainsKey(theId))
                {
                    checkpointChangedDirSet = _checkpointChangedDirSetsById[theId];
                }
                else
                {
                    checkpointChangedDirSet = new ChangedDirSet();
                    _checkpointChangedDirSetsById.Add(theId, checkpointChangedDirSet);
                }

                //  Create an empty _postCheckpointChangedDirSetsById entry
                // union checkpoint with _changedDirSet.
                ChangedDirSet postCheckpointChangedDirSet = null;
                // The first checkpoint for this id folds in everything in the global set since
                // startup; later ones fold in only the post-checkpoint changes.
                if (!_postCheckpointChangedDirSetsById.ContainsKey(theId))
                {
                    postCheckpointChangedDirSet = new ChangedDirSet();
                    _postCheckpointChangedDirSetsById.Add(theId, postCheckpointChangedDirSet);

                    checkpointChangedDirSet.UnionChangedDirSet(_changedDirSet);
                }
                else
                {
                    postCheckpointChangedDirSet = _postCheckpointChangedDirSetsById[theId];

                    checkpointChangedDirSet.UnionChangedDirSet(postCheckpointChangedDirSet);
                }

                // After this the id's checkpoint and post-checkpoint sets are empty, and the
                // returned copy is the only record of these directories until a failed backup puts
                // them back.
                postCheckpointChangedDirSet.RemoveAllChangedDirs();
                ChangedDirSet retval = checkpointChangedDirSet.Copy();
                checkpointChangedDirSet.RemoveAllChangedDirs();
                foreach (string p in _unwatchedPaths)
                {
                    retval.AddRealPath(p);
                }
                return retval;
            }
        }

        /// <summary>
        /// Requires an earlier SaveCheckpointForId for theId, or the dictionary lookup throws.
        /// Merges the set back so that the next checkpoint returns these directories again.
        /// </summary>
        public void ChangedDirSetDidNotBackUpCompletely(ChangedDirSet theCDS, long theId, string theDescription)
        {
            lock (this)
            {
                log.Info("ChangedDirSet " + theDescription + " (" + theId + "): backup did not complete; re-adding directories to checkpoint");
                ChangedDirSet checkpointChangedDirSet = _checkpointChangedDirSetsById[theId];
                checkpointChangedDirSet.UnionChangedDirSet(theCDS);
                _checkpointChangedDirSetsById[theId] = checkpointChangedDirSet;
            }
        }

        public void ChangedDirSetDidBackUpCompletely(ChangedDirSet theCDS, long theId, string theDescription)
        {
            lock (this)
            {
                log.Info("ChangedDirSet " + theDescription + " (" + theId + "): backup did complete");

                // Only a backup that included the root counts as a full scan and restarts the
                // seven-day clock for this id.
                if (theCDS.ContainsRootDirectory())
                {
                    FError error = null;
                    FileChangeLasts lasts = FileChangeLasts.New(ref error);
                    if(lasts == null)
                    {
                        log.Error("error reading file change lasts: " + error.Description);
                        return;
                    }
                    lasts.SetLastFullScanDateForId(theId, DateTime.UtcNow);
                    if(!lasts.Save(ref error))
                    {
                        log.Error("error saving file change lasts: " + error.Description);
                    }
                }
            }
        }

        public void PathDidChange(string theUnixPath)
        {
            lock (this)
            {
                string thePath = theUnixPath;
                // A path that splits into more than five parts loses its last component:
                // "/a/b/c/d/e" gives six parts and becomes "/a/b/c/d", while "/a/b/c/d" has five
                // and is kept.
                if (thePath.Split(new char[] { '/' }).Length > 5)
                {
                    thePath = Strings.GetStringByDeletingLastPathComponent(thePath);
                }
                string pathSlashed = Strings.Slashed(thePath);
                foreach (string p in _slashedIgnoredPaths)
                {
                    if (pathSlashed.StartsWith(p))
                    {
                        return;
                    }
                }

                _changedDirSet.AddRealPath(thePath);
                // Each id that has checkpointed gets the change in its post-checkpoint set.
                foreach (ChangedDirSet cds in _postCheckpointChangedDirSetsById.Values)
                {
                    cds.AddRealPath(thePath);
                }
                return;
            }
        }
    }
}
