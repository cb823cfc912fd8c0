/*
 * Loads a chain of commits from an Arq5Repo, starting at the head blob key and following each
 * commit's parent key, and hands them out head-first. Call Load first. Then callers check
 * CommitAvailable, read NewestCommit and NewestCommitBlobKey, and call RemoveNewestItem to step
 * back through the chain. Two parallel lists hold the keys and the commits at matching indexes.
 */
using System.Collections.Generic;
using System.Linq;

namespace Selrinor
{
    public class Arq5CommitList
    {
        private BackupPlan _backupPlan;
        private MutableRepo _mutableRepo;
        private Arq5Repo _arq5Repo;
        private Arq5Bucket _arq5Bucket;


        /// <summary>
        /// Kept index-aligned with _commits: entry i is the key that _commits[i] was read from, and
        /// index 0 is the head.
        /// </summary>
        private List<BlobKey> _blobKeys;
        private List<Arq5Commit> _commits;

            
        public Arq5CommitList(BackupPlan theBackupPlan, MutableRepo theMutableRepo,Arq5Repo theArq5Repo,Arq5Bucket theArq5Bucket)
        {
            _backupPlan = theBackupPlan;
            _mutableRepo = theMutableRepo;
            _arq5Repo = theArq5Repo;
            _arq5Bucket = theArq5Bucket;

            _blobKeys = new List<BlobKey>();
            _commits = new List<Arq5Commit>();

        }

        public BackupPlan BackupPlan => _backupPlan;

        public MutableRepo MutableRepo => _mutableRepo;

        public Arq5Repo Arq5Repo => _arq5Repo;

        public Arq5Bucket Arq5Bucket => _arq5Bucket;


        public bool CommitAvailable()
        {
            return _commits.Count > 0;
        }

        /// <summary>
        /// First throws InvalidOperationException on an empty list, so check CommitAvailable
        /// beforehand.
        /// </summary>
        public BlobKey NewestCommitBlobKey()
        {
            return _blobKeys.First();
        }

        public Arq5Commit NewestCommit()
        {
            return _commits.First();
        }

        public void RemoveNewestItem()
        {
            // Both lists drop index 0 together to stay aligned, and RemoveAt throws when they are
            // empty.
            _blobKeys.RemoveAt(0);
            _commits.RemoveAt(0);
        }


        public bool Load(OpDelegate theOD,ref FError error)
        {
            FError headError = null;
            BlobKey headBlobKey = _arq5Repo.HeadBlobKey(theOD, ref headError);
            if(headBlobKey == null)
            {
                // Code -2 counts as having no head, so the loop is skipped and Load succeeds with
                // empty lists.
                if (headError.Code != -2)
                {
                    error = headError;
                    return false;
                }
            }


            while (headBlobKey != null)
            {
                Arq5Commit a5commit = _arq5Repo.Commit(headBlobKey, theOD, ref error);
                if (a5commit == null)
                {
                    // Commits added before the failed read stay in the lists.
                    return false;
                }
                _blobKeys.Add(headBlobKey);
                _commits.Add(a5commit);
                // The walk ends at the first commit whose parent key is null.
                headBlobKey = a5commit.ParentCommitBlobKey;
            }

            return true;
        }
    }
}
