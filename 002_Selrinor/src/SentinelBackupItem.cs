using System.IO;

namespace Selrinor { 
    public class SentinelBackupItem : BackupItem { 
        #region ICopying
        public BackupItem Copy() {
            return new SentinelBackupItem();
        }
        #endregion ICopying

        #region BackupItem
        public bool BackupItemIsFile() {
            return false;
        }

        public ulong BackupItemFileSize() {
            return 0;
        }

        public string BackupItemName() {
            return null;
        }

        public void Process(BufferSet theBufferSet, MemoryStream theWorkBuffer, DataTransferDelegate theDTD, bool theCalculateOnly, out bool outFileWasUploaded) {
            outFileWasUploaded = false;
        }

        public Node MakeInProgressNode(BufferSet theBufferSet, MemoryStream theWorkBuffer, DataTransferDelegate theDTD, ref FError error) {
            error = new FError("SentinelBackupItemErrorDomain", -1, "internal error: invalid method call on SentinelBackupItem");
            return null;
        }
        #endregion
    }
}
