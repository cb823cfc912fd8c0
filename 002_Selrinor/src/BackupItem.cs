using System.IO;

namespace Selrinor
{
    /// <summary>
    /// One unit of work on a backup worker's queue: a directory (TreeBackupItem), a file or other
    /// leaf item (NodeBackupItem), or the SentinelBackupItem that stops a worker.
    /// </summary>
    public interface BackupItem
    {
        string BackupItemName();
        ulong BackupItemFileSize();
        bool BackupItemIsFile();
        /// <summary>
        /// In calculate-only mode the item is only measured. outFileWasUploaded tells whether file
        /// data was sent to the storage location.
        /// </summary>
        void Process(BufferSet theBufferSet, MemoryStream theWorkBuffer, DataTransferDelegate theDTD, bool theCalculateOnly, out bool outFileWasUploaded);
        /// <summary>
        /// The node as far as it is known now, for an in-progress backup record. Error code -51
        /// means the item has not been processed yet.
        /// </summary>
        Node MakeInProgressNode(BufferSet theBufferSet, MemoryStream theWorkBuffer, DataTransferDelegate theDTD, ref FError error);
    }
}
