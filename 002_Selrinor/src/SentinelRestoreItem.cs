namespace Selrinor { 
    public class SentinelRestoreItem : RestoreItem {
        #region RestoreItem
        public long BytesProcessed() {
            return 0;
        }

        public long FilesProcessed() {
            return 0;
        }
        public void Process(RestoreJob theRestoreJob, BufferSet theBufferSet, DataTransferDelegate theDTD) {
        }
        #endregion
    }
}
