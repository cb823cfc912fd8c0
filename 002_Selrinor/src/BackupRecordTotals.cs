/*
 * Plain holder for backup record count, optional contained-file count and optional total size.
 */
namespace Selrinor {

    public class BackupRecordTotals {
        public long BackupRecordCount { get; set; }
        public long? ContainedFilesCount { get; set; }
        public long? TotalSize { get; set; }

        public BackupRecordTotals() { }
    }

}
