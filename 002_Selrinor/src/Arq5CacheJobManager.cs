/*
 * Runs background jobs that copy the pack index files of one pack set into the local index cache,
 * kept in one process-wide registry keyed by a string. StartJob builds the key, returns early
 * while a job with that key is still running, opens the storage location, builds the pack set
 * folder path, registers a new Job and starts it on a background thread. Each Job is its own
 * OpDelegate, so storage calls and its per-index loop both poll the job's cancel flag. Run records
 * the final state under the job's own lock. Status and CancelJob find the job by the same key, so
 * they must be given the same five parts StartJob used.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace Selrinor {
    /// <summary>
    /// Background jobs that download the pack indexes of one format-5 pack set
    /// ("&lt;bucket&gt;-&lt;kind&gt;", e.g. "trees") into the local cache Arq5Repo reads them from, so
    /// browsing an old bucket doesn't fetch them one by one. One job per computer, storage
    /// location, bucket, kind and storage type.
    /// </summary>
    public class Arq5CacheJobManager {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// One instance for the whole process, created when the class is first used.
        /// </summary>
        private static readonly Arq5CacheJobManager _shared = new Arq5CacheJobManager();

        public static Arq5CacheJobManager Shared {
            get {
                return _shared;
            }
        }

        private readonly object _lock = new object();
        /// <summary>
        /// Finished jobs stay in the dictionary, so Status can still report done, cancelled or
        /// failed. A later StartJob for the same key replaces the entry.
        /// </summary>
        private readonly Dictionary<string, Job> _jobsByKey = new Dictionary<string, Job>();

        /// <summary>
        /// Starts a job unless one for the same key is running. Returns false with error set when
        /// the storage location can't be opened.
        /// </summary>
        public bool StartJob(string theComputerUUID, StorageLocation theStorageLocation, string theBucketUUID, string theEncryptionPassword, string theKind, Arq5StorageType theStorageType, ref FError error) {
            // The storage location must have a DbId; reading Value on an empty nullable throws
            // InvalidOperationException.
            string key = Key(theComputerUUID, theStorageLocation.DbId.Value, theBucketUUID, theKind, theStorageType);
            lock (_lock) {
                Job existing = null;
                // Only a running job blocks a restart. A done, cancelled or failed job is replaced
                // by a new one.
                if (_jobsByKey.TryGetValue(key, out existing) && existing.IsRunning) {
                    return true;
                }
            }
            // The storage location is opened outside the lock, so a slow open does not hold up
            // other callers of the manager.
            StorageLocationFS slfs = StorageLocationFS.New(theStorageLocation, null, ref error);
            if (slfs == null) {
                return false;
            }
            // For Glacier storage, computer "C", bucket "B" and kind "blobs", the folder is
            // "/glacier/C/packsets/B-blobs" and the pack set name is "B-blobs".
            string prefix = theStorageType == Arq5StorageType.S3Glacier ? "/glacier" : "";
            Job job = new Job(slfs, prefix + "/" + theComputerUUID + "/packsets/" + theBucketUUID + "-" + theKind, theBucketUUID + "-" + theKind);
            lock (_lock) {
                _jobsByKey[key] = job;
            }
            Thread thread = new Thread(new ThreadStart(job.Run));
            // A background thread does not keep the process alive when it exits.
            thread.IsBackground = true;
            thread.Start();
            return true;
        }

        /// <summary>
        /// "state" is "none" (no job), "running", "done", "cancelled" or "failed"; with counts of
        /// indexes cached and found, and the error of a failed job.
        /// </summary>
        public Dictionary<string, object> Status(string theComputerUUID, StorageLocation theStorageLocation, string theBucketUUID, string theKind, Arq5StorageType theStorageType, ref FError error) {
            // Status never fails and leaves error untouched. An unknown key yields a dictionary
            // holding only "state" set to "none".
            string key = Key(theComputerUUID, theStorageLocation.DbId.Value, theBucketUUID, theKind, theStorageType);
            Job job = null;
            lock (_lock) {
                _jobsByKey.TryGetValue(key, out job);
            }
            if (job == null) {
                return new Dictionary<string, object> { { "state", "none" } };
            }
            return job.StatusJSON();
        }

        public void CancelJob(string theComputerUUID, long theStorageLocationDbId, string theBucketUUID, string theKind, Arq5StorageType theStorageType) {
            string key = Key(theComputerUUID, theStorageLocationDbId, theBucketUUID, theKind, theStorageType);
            Job job = null;
            lock (_lock) {
                _jobsByKey.TryGetValue(key, out job);
            }
            // Only sets the flag. The job stops at its next OpShouldContinue check, and an unknown
            // key is ignored.
            if (job != null) {
                job.Cancel();
            }
        }

        /// <summary>
        /// Joins the five parts with colons, with the storage type written as its integer.
        /// </summary>
        private static string Key(string theComputerUUID, long theStorageLocationDbId, string theBucketUUID, string theKind, Arq5StorageType theStorageType) {
            return theComputerUUID + ":" + theStorageLocationDbId + ":" + theBucketUUID + ":" + theKind + ":" + (int)theStorageType;
        }

        private class Job : OpDelegate {
            private readonly object _lock = new object();
            private readonly StorageLocationFS _slfs;
            private readonly string _packSetDir;
            private readonly string _packSetName;
            /// <summary>
            /// A job starts as "running", so IsRunning is true as soon as it is registered. Run
            /// later moves it to "done", "cancelled" or "failed".
            /// </summary>
            private string _state = "running";
            private bool _cancelRequested;
            /// <summary>
            /// Progress counters written by the worker thread and read by StatusJSON; every access
            /// goes through _lock.
            /// </summary>
            private long _cached;
            private long _total;
            private FError _error;

            public Job(StorageLocationFS theSLFS, string thePackSetDir, string thePackSetName) {
                _slfs = theSLFS;
                _packSetDir = thePackSetDir;
                _packSetName = thePackSetName;
            }

            public bool IsRunning {
                get {
                    lock (_lock) {
                        return _state == "running";
                    }
                }
            }

            public void Cancel() {
                lock (_lock) {
                    _cancelRequested = true;
                }
            }

            public Dictionary<string, object> StatusJSON() {
                lock (_lock) {
                    Dictionary<string, object> ret = new Dictionary<string, object>();
                    ret["state"] = _state;
                    ret["cachedIndexes"] = _cached;
                    ret["totalIndexes"] = _total;
                    if (_error != null) {
                        ret["error"] = _error.ToJSON();
                    }
                    return ret;
                }
            }

            /// <summary>
            /// Called by the storage layer during listing and downloads, and by DoRun before each
            /// index. A cancel surfaces as a CANCELED error in Arq5Repo's error domain.
            /// </summary>
            public bool OpShouldContinue(ref FError error) {
                lock (_lock) {
                    if (_cancelRequested) {
                        error = new FError(Arq5Repo.GetErrorDomain(), FErrorCode.CANCELED, "cancelled");
                        return false;
                    }
                }
                return true;
            }

            /// <summary>
            /// Progress messages are ignored; progress is tracked through the counters instead.
            /// </summary>
            public void OpStatusMessageDidChange(object theObject, string theStatusMessage, long theObjectCount) {
            }

            /// <summary>
            /// A failed run with the cancel flag set is reported as "cancelled" with no stored
            /// error, even when the failure came from a download rather than from the check itself.
            /// </summary>
            public void Run() {
                FError error = null;
                bool ok = DoRun(ref error);
                lock (_lock) {
                    if (ok) {
                        _state = "done";
                    }
                    else if (_cancelRequested) {
                        _state = "cancelled";
                    }
                    else {
                        _state = "failed";
                        _error = error;
                        log.Error("caching " + _packSetName + " indexes failed: " + (error != null ? error.Description : "unknown error"));
                    }
                }
            }

            /// <summary>
            /// A missing pack set folder counts as success with zero indexes, so the job ends as
            /// "done" with a total of 0.
            /// </summary>
            private bool DoRun(ref FError error) {
                FError myError = null;
                Dictionary<string, Item> itemsByName = _slfs.ItemsByName(_packSetDir, this, ref myError);
                if (itemsByName == null) {
                    if (myError.Code == FErrorCode.ObjectNotFound) {
                        return true;
                    }
                    error = myError;
                    return false;
                }
                List<string> indexNames = new List<string>();
                foreach (string name in itemsByName.Keys) {
                    // Only names ending in ".index" count toward the total; pack files and any
                    // other names are ignored.
                    if (name.EndsWith(".index")) {
                        indexNames.Add(name);
                    }
                }
                lock (_lock) {
                    _total = indexNames.Count;
                }
                foreach (string name in indexNames) {
                    if (!OpShouldContinue(ref error)) {
                        return false;
                    }
                    // The returned bytes are not kept here. The call is made for its effect of
                    // writing the index into the local cache, where Arq5Repo later finds it.
                    if (Arq5Repo.CachedIndexData(_slfs, _packSetDir + "/" + name, _packSetName, name, this, ref error) == null) {
                        return false;
                    }
                    lock (_lock) {
                        // Counts indexes now present in the cache, including ones that were
                        // already there before the job started.
                        _cached++;
                    }
                }
                return true;
            }
        }
    }
}
