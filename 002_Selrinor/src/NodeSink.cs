/*
 * Receives a processed backup item together with its updated node, buffers, transfer delegate and
 * calculate-only flag.
 */
using System.IO;

namespace Selrinor
{
    public interface NodeSink
    {
        void DidFinishProcessingBackupItem(BackupItem theBackupItem, Node theUpdatedNode, BackupRunnerFolder theBRF, BufferSet theBufferSet, MemoryStream theWorkBuffer, DataTransferDelegate theDTD, bool theCalculateOnly);
    }
}
