/*
 * Drains a copy of a backup item stack, last item first, and asks each item to save its progress
 * through this object. The same object serves as the data transfer delegate for that work. Items
 * report in-progress nodes per volume through SetInProgressNode, and the collected map is exposed
 * by NodesByBackupRunnerVolume. Upload callbacks and continue checks read the backup runner's stop
 * flag on the main dispatch queue, and return an abort error when a stop has been requested. The
 * runner and repository are held only through weak references.
 */
using System;
using System.Collections.Generic;

namespace Selrinor
{
    /// <summary>
    /// Saves the state of a backup as the backup works so it can be restarted if it fails.
    /// </summary>
    public class InProgressSaver : DataTransferDelegate
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private List<BackupItem> _backupItemStack;
        // we hold week references just so we don't have prevent the run loop from being released.
        private WeakReference _backupRunnerRef;
        private WeakReference _mutableRepoRef;

        private Dictionary<BackupRunnerVolume, Node> _nodesByBackupRunnerVolume;

        public InProgressSaver(List<BackupItem> theBackupItemStack, BackupRunner theBackupRunner, MutableRepo theMutableRepo)
        {
            // Copies the list so that popping items in Save leaves the caller's list unchanged.
            _backupItemStack = new List<BackupItem>(theBackupItemStack);
            _backupRunnerRef = new WeakReference(theBackupRunner);
            _mutableRepoRef = new WeakReference(theMutableRepo);

            if (ChunkerConstants.MAX_CHUNKER_BUFFER_SIZE > Int32.MaxValue)
            {
                // Just a sanity check so TargetConnection is free to use ints instead of longs for buffer sizes.
                throw new Exception("MAX_CHUNKER_BUFFER_SIZE > max int");
            }

            _nodesByBackupRunnerVolume = new Dictionary<BackupRunnerVolume, Node>();
        }

        public void Save(BufferSet theBufferSet)
        {
            while (_backupItemStack.Count > 0)
            {
                // Takes the last element, so items are processed in reverse of the given order;
                // each item is removed before its SaveProgress call, so a later Save will not
                // retry an item that throws.
                BackupItem backupItem = _backupItemStack[_backupItemStack.Count - 1];
                _backupItemStack.RemoveAt(_backupItemStack.Count - 1);
                backupItem.SaveProgress(this, _backupRunnerRef.Target as BackupRunner, _mutableRepoRef.Target as MutableRepo, theBufferSet, null, this);
            }
        }

        public Dictionary<BackupRunnerVolume, Node> NodesByBackupRunnerVolume
        {
            get { return _nodesByBackupRunnerVolume; }
        }
        public void SetInProgressNode(Node theNode, BackupRunnerVolume theBackupRunnerVolume)
        {
            if (theNode != null)
            {
                // Removing before adding lets a newer node replace the old one for the same volume
                // instead of Add throwing on a duplicate key; a null node leaves any existing
                // entry in place.
                _nodesByBackupRunnerVolume.Remove(theBackupRunnerVolume);
                _nodesByBackupRunnerVolume.Add(theBackupRunnerVolume, theNode);
            }
        }

        public HTTPThrottle DataTransferDelegateHTTPThrottle()
        {
            return null;
        }

        public bool DataTransferShouldContinue(ref FError error)
        {
            bool stopRequested = false;
            // The flag is read on the main queue, and the local variable is tested only after
            // ProcessSync returns.
            DispatchQueue.GetMainQueue().ProcessSync(delegate 
            {
                stopRequested = (_backupRunnerRef.Target as BackupRunner).StopRequested();
            });

            if (stopRequested)
            {
                log.Debug("abort requested; stopping work");
                // The error is handed back through the ref parameter, and returning false tells
                // the transfer to stop.
                error = new FError(GetErrorDomain(), FErrorCode.AbortRequested, "abort requested");
                return false;
            }
            return true;
        }
        public bool DataTransferDidUploadBytes(long theCount, ref FError error)
        {
            // Each reported upload checks for a stop request, while downloads below always
            // continue without checking.
            return DataTransferShouldContinue(ref error);
        }
        public bool DataTransferDidDownloadBytes(long theCount, ref FError error)
        {
            return true;
        }
        public void DataTransferDidFail(long theBytesAttempted)
        {
        }

        private string GetErrorDomain()
        {
            return "InProgressSaverErrorDomain";
        }
    }
}
