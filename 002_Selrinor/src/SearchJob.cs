/*
 * Searches the backup set databases of several backup plans for a text in the background and hands
 * the results to a poller in batches. The constructor starts a thread that dispatches one
 * SearchBackupPlan per plan through a DispatchGroup, waits for all of them and then marks the
 * search complete. Each plan's BackupSetDB.SearchFor calls back into this object, which checks for
 * a stop request and collects the results, and a plan that fails adds an error result instead. One
 * lock guards the result list and both flags, because the callbacks run inside the dispatched work
 * while PopResults, SearchIsComplete and Cancel are called from the caller's side.
 */
using System.Collections.Generic;
using System.Reflection;
using log4net;

namespace Selrinor
{
    public class SearchJob : BackupSetDBSearchDelegate
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);


        public SearchJob(List<BackupPlan> theActiveBackupPlans, string theSearchText, ArqServer theArqServer)
        {
            _activeBackupPlans = theActiveBackupPlans;
            _searchText = theSearchText;
            _arqServer = theArqServer;

            _lock = new object();
            _results = new List<SearchResult>();

            // A background thread does not keep the process running on exit. It dispatches every
            // plan's search and then blocks until the whole group is done.
            System.Threading.Thread anExecutionThread =
                new System.Threading.Thread(delegate ()
                {
                    DispatchGroup aDispatchGroup = new DispatchGroup();
                    foreach (BackupPlan aBackupPlan in theActiveBackupPlans)
                    {
                        aDispatchGroup.DispatchAsync(delegate { SearchBackupPlan(aBackupPlan); });
                    }
                    aDispatchGroup.Wait();

                    // This is set only after every dispatched search has returned, and each one
                    // adds its results or its error before returning. A caller that sees true and
                    // then pops once more therefore gets everything.
                    lock (_lock) { _searchIsComplete = true; }
                });
            anExecutionThread.IsBackground = true;
            anExecutionThread.Start();
        }

        public string GetErrorDomain()
        {
            return "SearchJobErrorDomain";
        }

        /// <summary>
        /// Swaps in a fresh list under the lock, so callbacks add to the new one. The caller owns
        /// the returned list, which is empty rather than null when nothing arrived since the last
        /// pop.
        /// </summary>
        public List<SearchResult> PopResults(ref FError error)
        {
            List<SearchResult> aList = null;
            lock (_lock)
            {
                aList = _results;
                _results = new List<SearchResult>();
            }

            return aList;
        }

        public bool SearchIsComplete()
        {
            lock (_lock) { return _searchIsComplete; }
        }

        /// <summary>
        /// Only sets the flag. Running searches stop when they next call
        /// BackupSetDBSearchShouldContinue or BackupSetDBSearchResultFound, and SearchIsComplete
        /// turns true later.
        /// </summary>
        public void Cancel()
        {
            lock (_lock)
            {
                _stopRequested = true;
            }
        }

        public bool BackupSetDBSearchShouldContinue(ref FError error)
        {
            lock (_lock)
            {
                if (_stopRequested)
                {
                    // Returning false together with this error is how the callback tells the
                    // search to stop.
                    error = new FError(GetErrorDomain(), FErrorCode.AbortRequested, "stop was requested");
                    return false;
                }
            }
            return true;
        }

        public bool BackupSetDBSearchResultFound(SearchResult theSearchResult, ref FError error)
        {
            bool aRet = true;
            lock (_lock)
            {
                // A result reported after Cancel is discarded rather than added.
                if (_stopRequested)
                {
                    aRet = false;
                    error = new FError(GetErrorDomain(), FErrorCode.AbortRequested, "abort requested");
                }
                else
                {
                    _results.Add(theSearchResult);
                }
            }
            return aRet;
        }

        #region Private
        /// <summary>
        /// Errors are delivered through the same result list, as SearchResult objects that carry
        /// only an error.
        /// </summary>
        private void ErrorOccurred(FError theError)
        {
            log.Error("search error: " + theError.Description);
            lock (_lock)
            {
                _results.Add(new SearchResult(theError));
            }
        }

        private void SearchBackupPlan(BackupPlan theBackupPlan)
        {
            FError anError = null;
            if (!SearchBackupPlan(theBackupPlan, ref anError))
            {
                ErrorOccurred(anError);
            }
        }

        private bool SearchBackupPlan(BackupPlan theBackupPlan, ref FError error)
        {
            log.Debug("searching backup plan " + theBackupPlan.PlanUUID + " for search text: " + _searchText);

            // Every failure in this method leaves its description in error and returns false, and
            // the wrapper above turns that into an error result.
            StorageLocation aStorageLocation = _arqServer.StorageLocationWithDbId((long)theBackupPlan.StorageLocationDbId, ref error);
            if (aStorageLocation == null)
            {
                return false;
            }

            using (BackupSetDB aBackupSetDB = BackupSetDB.New((long)theBackupPlan.StorageLocationDbId, theBackupPlan.PlanUUID, aStorageLocation.ProviderType, ref error))
            {
                if (aBackupSetDB == null)
                {
                    return false;
                }
                // Null means the check itself failed. False means the database isn't set up, and
                // the plan is then skipped with no results and no error.
                bool? isInitialized = aBackupSetDB.IsInitialized(ref error);
                if (isInitialized == null)
                {
                    return false;
                }
                if ((bool)isInitialized)
                {
                    StorageLocationFS aStorageLocationFS = StorageLocationFS.New(aStorageLocation, null, ref error);
                    if (aStorageLocationFS == null)
                    {
                        return false;
                    }

                    // Stays null for unencrypted plans, in which case BackupRecordReader is given
                    // null.
                    Decryptor aDecryptor = null;
                    if (theBackupPlan.IsEncrypted)
                    {
                        string anEncryptedKeySetRelativePath = "/" + theBackupPlan.PlanUUID + "/encryptedkeyset.dat";
                        byte[] anEncryptedKeySetBytes = aStorageLocationFS.ContentsOfFileAtRelativePath(anEncryptedKeySetRelativePath, null, null, ref error);
                        if (anEncryptedKeySetBytes == null)
                        {
                            return false;
                        }

                        KeySet aKeySet = null;
                        {
                            // A separate error variable keeps the expected ItemNotFound from the
                            // key lookup out of error when the fallback succeeds.
                            FError keyError = null;
                            byte[] aDerivedEncryptionKey = Secret.DerivedEncryptionKeyForBackupPlanDbId((long)theBackupPlan.PlanDbId, ref keyError);
                            if (aDerivedEncryptionKey == null)
                            {
                                // Only a missing stored key falls back to the deprecated password.
                                // Any other lookup failure ends the search of this plan.
                                if (keyError.Code != FErrorCode.ItemNotFound)
                                {
                                    error = keyError;
                                    return false;
                                }
                                /* else not stored in keychain */
                                else
                                {
                                    Secret oldSecret = Secret.ExistingDeprecatedEncryptionPasswordForBackupPlanDbId((long)theBackupPlan.PlanDbId, ref error);
                                    if (oldSecret == null)
                                    {
                                        return false;
                                    }
                                    aKeySet = KeySet.NewWithEncryptedRepresentationAndPassword(anEncryptedKeySetBytes, oldSecret.StringValue, ref error);
                                    if (aKeySet == null)
                                    {
                                        return false;
                                    }
                                }
                            }
                            else
                            {
                                aKeySet = KeySet.NewWithEncryptedRepresentationAndDerivedEncryptionKey(anEncryptedKeySetBytes, aDerivedEncryptionKey, ref error);
                                if (aKeySet == null)
                                {
                                    return false;
                                }
                            }
                        }

                        aDecryptor = Decryptor.NewWithKeySet(aKeySet, ref error);
                        if (aDecryptor == null)
                        {
                            return false;
                        }
                    }

                    BackupRecordReader aBackupRecordReader = new BackupRecordReader(aStorageLocationFS, theBackupPlan.PlanUUID, aDecryptor);
                    // SearchFor gets this object as its delegate, so its callbacks check
                    // _stopRequested and fill _results.
                    if (!aBackupSetDB.SearchFor(_searchText, aBackupRecordReader, (long)theBackupPlan.StorageLocationDbId, this, ref error))
                    {
                        return false;
                    }
                }
            }

            return true;
        }
        #endregion

        private List<BackupPlan> _activeBackupPlans;
        private string _searchText;
        private ArqServer _arqServer;
        private bool _stopRequested;
        /// <summary>
        /// Guards _results, _stopRequested and _searchIsComplete.
        /// </summary>
        private readonly object _lock;
        private List<SearchResult> _results;
        private bool _searchIsComplete;
    }
}
