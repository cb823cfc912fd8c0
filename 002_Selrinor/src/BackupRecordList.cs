/*
 * Keeps a newest-first list of backup records, dropping archived ones when it is built, and
 * answers newest, oldest, date-range and path lookups over that list. Every method relies on the
 * order the constructor was given: First is treated as newest and Last as oldest, and the range
 * scans stop at the first record older than the range.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Selrinor
{
    public class BackupRecordList
    {
        private List<BackupRecord> _reverseChronoBackupRecords;

        /// <summary>
        /// The input order is kept as given and is not sorted here.
        /// </summary>
        public BackupRecordList(List<BackupRecord> theReverseChronoBackupRecords)
        {
            _reverseChronoBackupRecords = new List<BackupRecord>();
            foreach (BackupRecord backupRecord in theReverseChronoBackupRecords)
            {
                if (!backupRecord.Archived)
                {
                    _reverseChronoBackupRecords.Add(backupRecord);
                }
            }
        }

        public int Count()
        {
            return _reverseChronoBackupRecords.Count;
        }

        public BackupRecord OldestBackupRecord()
        {
            return _reverseChronoBackupRecords.Count == 0 ? null : _reverseChronoBackupRecords.Last();
        }

        /// <summary>
        /// Returns the internal list itself, so changes a caller makes to it are seen by the other
        /// methods.
        /// </summary>
        public List<BackupRecord> ReverseChronoBackupRecords()
        {
            return _reverseChronoBackupRecords;
        }
        public List<string> ReverseChronoBackupRecordRelativePaths()
        {
            List<string> backupRecordRelativePaths = new List<string>();
            foreach (BackupRecord backupRecord in _reverseChronoBackupRecords)
            {
                backupRecordRelativePaths.Add(backupRecord.RelativePath());
            }
            return backupRecordRelativePaths;
        }
        /// <summary>
        /// The range includes the from date and excludes the to date. With records dated days 5, 4,
        /// 3, 2 and a range from day 3 to day 5, it returns days 4 and 3, then stops at day 2
        /// without reading further.
        /// </summary>
        public List<BackupRecord> ReverseChronoBackupRecordsBetween(DateTime theFromDateUtc, DateTime theToDateUtc)
        {
            List<BackupRecord> ret = new List<BackupRecord>();
            foreach (BackupRecord backupRecord in _reverseChronoBackupRecords)
            {
                if (backupRecord.CreationDateUtc < theFromDateUtc)
                {
                    break;
                }
                if (backupRecord.CreationDateUtc < theToDateUtc)
                {
                    ret.Add(backupRecord);
                }
            }
            return ret;
        }
        public List<string> ReverseChronoBackupRecordRelativePathsBetween(DateTime theFromDateUtc, DateTime theToDateUtc)
        {
            List<string> backupRecordRelativePaths = new List<string>();
            List<BackupRecord> backupRecords = ReverseChronoBackupRecordsBetween(theFromDateUtc, theToDateUtc);
            foreach (BackupRecord backupRecord in backupRecords)
            {
                backupRecordRelativePaths.Add(backupRecord.RelativePath());
            }
            return backupRecordRelativePaths;
        }
        public BackupRecord NewestBackupRecord()
        {
            return _reverseChronoBackupRecords.Count == 0 ? null : _reverseChronoBackupRecords.First();
        }
        /// <summary>
        /// Returns the first, and so newest, record in the same from-inclusive, to-exclusive range,
        /// or null if there is none; with the records and range above it returns day 4.
        /// </summary>
        public BackupRecord NewestBackupRecordBetween(DateTime theFromDateUtc, DateTime theToDateUtc)
        {
            BackupRecord ret = null;
            foreach (BackupRecord backupRecord in _reverseChronoBackupRecords)
            {
                if (backupRecord.CreationDateUtc < theFromDateUtc && !backupRecord.CreationDateUtc.Equals(theFromDateUtc))
                {
                    break;
                }
                if (backupRecord.CreationDateUtc < theToDateUtc)
                {
                    ret = backupRecord;
                    break;
                }
            }
            return ret;
        }
        /// <summary>
        /// Linear scan in newest-first order, so when two records share a relative path the newer
        /// one is returned.
        /// </summary>
        public BackupRecord BackupRecordWithRelativePath(string theRelativePath)
        {
            foreach (BackupRecord backupRecord in _reverseChronoBackupRecords)
            {
                if (backupRecord.RelativePath().Equals(theRelativePath))
                {
                    return backupRecord;
                }
            }
            return null;
        }
    }
}
