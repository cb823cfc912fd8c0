/*
 * First every pack file and unpacked object found in the listings is gathered into one flat list
 * of work items, with no database writes yet. That list is then committed in fixed-size
 * transactions. After that, each backup record is loaded in a transaction of its own, starting
 * from its root node. In every transaction, items yield child items that are run depth first from
 * a stack, and the loader passes itself to each item's Process call. BackupRecordRelativePaths
 * must run before any record is loaded, because it fills the map from which each record's stored
 * checksum is read. The pack-id cache and the item counters are shared across all transactions of
 * a load.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using log4net;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
    /// <summary>
    /// Rebuilds a backup set's BackupSetDB from what is stored at the storage location: first the
    /// pack files, then the unpacked objects, then every backup record with the trees and blobs it
    /// refers to. A backup record that can't be read, or that refers to an object that isn't
    /// there, is recorded as unreadable and the load goes on. The database is marked initialized
    /// only when the whole load succeeds.
    /// </summary>
    public class BackupSetDBLoader
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        // Listed catalogue rows (packs, unpacked objects) are committed in transactions this big.
        private const int ITEMS_PER_TRANSACTION = 1000;

        /// <summary>
        /// Pairs each backupfolders.json key that lists object dirs with the storage class given to
        /// every object found under those dirs.
        /// </summary>
        private static readonly string[][] OBJECT_DIR_KEYS_AND_STORAGE_CLASSES = new string[][] {
            new string[] { "standardObjectDirs", "STANDARD" },
            new string[] { "standardIAObjectDirs", "STANDARD_IA" },
            new string[] { "onezoneIAObjectDirs", "ONEZONE_IA" },
            new string[] { "s3GlacierObjectDirs", "GLACIER" },
            new string[] { "s3DeepArchiveObjectDirs", "DEEP_ARCHIVE" },
        };

        private readonly StorageLocationFS _slfs;
        private readonly long _planDbId;
        private readonly string _planUUID;
        private readonly BackupRecordReader _backupRecordReader;
        private readonly BlobLocReader _blobLocReader;
        /// <summary>
        /// A value of 0 turns pacing off. Otherwise the thread sleeps 100 ms after every Nth
        /// processed item, counted over the whole load: with 500, it sleeps after items 500, 1000,
        /// and so on.
        /// </summary>
        private readonly long _iterationsBetweenSleeps;
        /// <summary>
        /// Filled only by DbIdForPackFileWithRelativePath. It is cleared after a backup record's
        /// transaction is rolled back, because ids looked up inside that transaction may name rows
        /// that were undone.
        /// </summary>
        private readonly Dictionary<string, long> _packFileDbIdsByRelativePath = new Dictionary<string, long>();
        /// <summary>
        /// Counts work items over all transactions, including items whose transaction was later
        /// rolled back. It drives both progress reports and sleep pacing.
        /// </summary>
        private long _countOfProcessedItems;
        /// <summary>
        /// The number of backup records listed. It is set in Load before any record is loaded and
        /// is used as the progress total.
        /// </summary>
        private long _countOfBackupRecords;

        public BackupSetDBLoader(StorageLocation theStorageLocation, StorageLocationFS theSLFS, long thePlanDbId, string thePlanUUID, BackupSetDB theBackupSetDB, BackupRecordReader theBackupRecordReader, BlobLocReader theBlobLocReader, long theIterationsBetweenSleeps)
        {
            _slfs = theSLFS;
            _planDbId = thePlanDbId;
            _planUUID = thePlanUUID;
            BackupSetDB = theBackupSetDB;
            _backupRecordReader = theBackupRecordReader;
            _blobLocReader = theBlobLocReader;
            _iterationsBetweenSleeps = theIterationsBetweenSleeps;
        }

        public string GetErrorDomain()
        {
            return "BackupSetDBLoaderErrorDomain";
        }

        public BackupSetDB BackupSetDB { get; private set; }
        /// <summary>
        /// These counts are complete only once Load has returned true; the two unknown-blob values
        /// are set only near its end.
        /// </summary>
        public long CountOfLoadedBackupRecords { get; private set; }
        public long CountOfUnreadableBackupRecords { get; private set; }
        public long CountOfUnknownUnpackedBlobs { get; private set; }
        public long TotalSizeOfUnknownUnpackedBlobs { get; private set; }

        /// <summary>
        /// Returns false with error set when the load failed or theOD stopped it.
        /// </summary>
        public bool Load(BackupSetDBLoaderDelegate theDelegate, OpDelegate theOD, ref FError error)
        {
            log.Info("loading backup set DB for plan " + _planUUID + " (plan id " + _planDbId + ")");

            // Catalogue items from all pack dirs and object dirs are collected here in listing
            // order before anything is written.
            List<DBLWorkItem> catalogueItems = new List<DBLWorkItem>();
            // Only largeblobpacks items are flagged as large packs. A pack with no storage class
            // in its listing gets STANDARD. Any listing failure stops the load before any database
            // write.
            if (!AddPackFileItems("/" + _planUUID + "/treepacks", false, "STANDARD", catalogueItems, theOD, ref error)
                || !AddPackFileItems("/" + _planUUID + "/blobpacks", false, "STANDARD", catalogueItems, theOD, ref error)
                || !AddPackFileItems("/" + _planUUID + "/largeblobpacks", true, "STANDARD", catalogueItems, theOD, ref error)
                || !AddUnpackedBlobItems(catalogueItems, theOD, ref error))
            {
                return false;
            }
            // This listing also fills _backupRecordItemsByRelativePath, which LoadBackupRecord
            // reads for each record's checksum, so it must come before the record loop.
            List<string> backupRecordRelativePaths = BackupRecordRelativePaths(theOD, ref error);
            if (backupRecordRelativePaths == null)
            {
                return false;
            }
            _countOfBackupRecords = backupRecordRelativePaths.Count;

            // One BufferSet is shared by every work item of the load and disposed once at the end.
            using (BufferSet bufferSet = new BufferSet())
            {
                for (int start = 0; start < catalogueItems.Count; start += ITEMS_PER_TRANSACTION)
                {
                    // GetRange takes whatever remains when less than a full batch is left: 2500
                    // items make transactions of 1000, 1000 and 500. A failed batch ends the load.
                    List<DBLWorkItem> batch = catalogueItems.GetRange(start, Math.Min(ITEMS_PER_TRANSACTION, catalogueItems.Count - start));
                    if (!ProcessInTransaction(batch, bufferSet, theDelegate, theOD, ref error))
                    {
                        return false;
                    }
                }

                // Records load one at a time in listing order. A record that can't be read is
                // recorded and still returns true, so only database errors or a stop end this
                // loop.
                foreach (string relativePath in backupRecordRelativePaths)
                {
                    if (!LoadBackupRecord(relativePath, bufferSet, theDelegate, theOD, ref error))
                    {
                        return false;
                    }
                }
            }

            // Unpacked objects that no loaded backup record refers to still lack key and
            // compression information; they and the packs nothing refers to are unknown objects.
            long totalSize;
            // The count and total size are taken before the Mark calls below change those rows.
            long? countOfUnknown = BackupSetDB.CountOfUnpackedBlobsWithNullColumnsWithTotalSize(out totalSize, ref error);
            if (countOfUnknown == null)
            {
                return false;
            }
            CountOfUnknownUnpackedBlobs = countOfUnknown.Value;
            TotalSizeOfUnknownUnpackedBlobs = totalSize;
            // SetInitialized runs last, so a failure in either Mark call leaves the database not
            // initialized.
            if (!BackupSetDB.MarkUnreferencedUnpackedBlobsAsUnknown(ref error)
                || !BackupSetDB.MarkUnreferencedPackFilesAsUnknown(ref error)
                || !BackupSetDB.SetInitialized(ref error))
            {
                return false;
            }
            log.Info("loaded backup set DB for plan " + _planUUID + ": " + CountOfLoadedBackupRecords + " backup records loaded, "
                + CountOfUnreadableBackupRecords + " unreadable, " + CountOfUnknownUnpackedBlobs + " unknown unpacked objects");
            return true;
        }

        /// <summary>
        /// The pack file's row id, from a cache filled as packs are looked up. Error code -2 means
        /// the pack file is not in the database.
        /// </summary>
        public long? DbIdForPackFileWithRelativePath(string theRelativePath, ArqDatabase db, ref FError error)
        {
            long dbId;
            if (_packFileDbIdsByRelativePath.TryGetValue(theRelativePath, out dbId))
            {
                return dbId;
            }
            // Only hits are cached. A miss is asked of the database again next time, so a pack
            // inserted later is still found.
            long? ret = BackupSetDB.SelectDbIdForPackFileWithRelativePath(theRelativePath, db, ref error);
            if (ret != null)
            {
                _packFileDbIdsByRelativePath[theRelativePath] = ret.Value;
            }
            return ret;
        }

        /// <summary>
        /// Loads one backup record and everything under it in one transaction. Any "not found"
        /// (-2) on the way rolls the record back and records it as unreadable instead.
        /// </summary>
        private bool LoadBackupRecord(string theRelativePath, BufferSet theBufferSet, BackupSetDBLoaderDelegate theDelegate, OpDelegate theOD, ref FError error)
        {
            FError myError = null;
            // A record that is already in the database counts as loaded and is not read again.
            if (BackupSetDB.DbIdForBackupRecordWithRelativePath(theRelativePath, ref myError) != null)
            {
                CountOfLoadedBackupRecords++;
                return true;
            }
            // Only -2, not found, goes on to read the record; any other lookup error ends the
            // load.
            if (myError.Code != -2)
            {
                error = myError;
                return false;
            }

            myError = null;
            BackupRecord backupRecord = _backupRecordReader.BackupRecordWithRelativePath(theRelativePath, theOD, ref myError);
            if (backupRecord == null)
            {
                // Checked first so that a read ended by stopping the operation returns false
                // instead of being recorded as unreadable.
                if (theOD != null && !theOD.OpShouldContinue(ref error))
                {
                    return false;
                }
                log.Warn("unreadable backup record " + theRelativePath + ": " + (myError != null ? myError.Description : "unknown error"));
                return InsertUnreadableBackupRecord(theRelativePath, ref error);
            }
            if (backupRecord.Node == null)
            {
                log.Warn("backup record " + theRelativePath + " has no node; recording it as unreadable");
                return InsertUnreadableBackupRecord(theRelativePath, ref error);
            }

            // Trees and blobs of a record with no storage class are loaded as STANDARD.
            string storageClass = backupRecord.StorageClass ?? "STANDARD";
            // The saver gets the checksum from the record's listed item, or null when the listing
            // had none for this path.
            BackupRecordSaver saver = new BackupRecordSaver(backupRecord, ItemChecksumForBackupRecord(theRelativePath));
            // The root node is the only starting item. Everything it yields is pushed and run, so
            // the whole tree loads in this single transaction.
            List<DBLWorkItem> workItems = new List<DBLWorkItem>() {
                new NodeLoader(backupRecord, "", backupRecord.BackupFolderUUID, storageClass, ".", backupRecord.Node, saver)
            };
            myError = null;
            if (!ProcessInTransaction(workItems, theBufferSet, theDelegate, theOD, ref myError))
            {
                // Only a -2 error turns into an unreadable record; any other failure ends the
                // load.
                if (myError == null || myError.Code != -2)
                {
                    error = myError;
                    return false;
                }
                log.Warn("backup record " + theRelativePath + " refers to a missing object: " + myError.Description);
                // Rows looked up during the rolled-back transaction may be gone.
                _packFileDbIdsByRelativePath.Clear();
                return InsertUnreadableBackupRecord(theRelativePath, ref error);
            }
            CountOfLoadedBackupRecords++;
            theDelegate.BackupSetDBLoaderDidProcessItems(_countOfProcessedItems, CountOfLoadedBackupRecords, _countOfBackupRecords);
            return true;
        }

        /// <summary>
        /// Processes the items and the items they yield, depth first, in one transaction, which is
        /// rolled back when any of them fails.
        /// </summary>
        private bool ProcessInTransaction(List<DBLWorkItem> theWorkItems, BufferSet theBufferSet, BackupSetDBLoaderDelegate theDelegate, OpDelegate theOD, ref FError error)
        {
            // Items are pushed in reverse so the first is popped first, and children are pushed
            // the same way. For example, A and B, with A yielding A1 and A2, run as A, A1, A2, B.
            Stack<DBLWorkItem> stack = new Stack<DBLWorkItem>();
            for (int i = theWorkItems.Count - 1; i >= 0; i--)
            {
                stack.Push(theWorkItems[i]);
            }
            bool ret = false;
            FError myError = null;
            // Failures go into myError and are copied out only after InTransaction returns, so the
            // caller's error is untouched on success.
            BackupSetDB.InTransaction((ArqDatabase db, ref bool rollback) => {
                while (stack.Count > 0)
                {
                    // Checked before each item, so a stop rolls back all work done so far in this
                    // transaction.
                    if (theOD != null && !theOD.OpShouldContinue(ref myError))
                    {
                        rollback = true;
                        return;
                    }
                    // A null list means the item failed; an empty list means it yielded nothing.
                    List<DBLWorkItem> children = stack.Pop().Process(theBufferSet, this, theDelegate, _blobLocReader, db, theOD, ref myError);
                    if (children == null)
                    {
                        rollback = true;
                        return;
                    }
                    for (int i = children.Count - 1; i >= 0; i--)
                    {
                        stack.Push(children[i]);
                    }
                    _countOfProcessedItems++;
                    theDelegate.BackupSetDBLoaderDidProcessItems(_countOfProcessedItems, CountOfLoadedBackupRecords, _countOfBackupRecords);
                    if (_iterationsBetweenSleeps != 0 && _countOfProcessedItems % _iterationsBetweenSleeps == 0)
                    {
                        Thread.Sleep(100);
                    }
                }
                // ret becomes true only when the stack empties without a rollback.
                ret = true;
            });
            if (!ret)
            {
                error = myError;
            }
            return ret;
        }

        private bool InsertUnreadableBackupRecord(string theRelativePath, ref FError error)
        {
            // .../backupfolders/<folder UUID>/backuprecords/<first 5 digits>/<other 7 digits>.backuprecord
            string[] components = theRelativePath.Split('/');
            string fileName = components[components.Length - 1];
            BackupRecord backupRecord = new BackupRecord();
            backupRecord.BackupPlanUUID = _planUUID;
            // Counting from the end: the file name, then the year directory, then backuprecords,
            // then the folder UUID fourth from last.
            backupRecord.BackupFolderUUID = components[components.Length - 4];
            // The seconds value is the year-directory name joined to the file name before its
            // first dot: 12345/6789012.backuprecord gives 123456789012.
            backupRecord.CreationDateUtc = Dates.UtcDateWithTimeIntervalSince1970(Int64.Parse(components[components.Length - 2] + fileName.Substring(0, fileName.IndexOf('.'))));
            if (!BackupSetDB.InsertUnreadableBackupRecord(backupRecord, ref error))
            {
                return false;
            }
            CountOfUnreadableBackupRecords++;
            return true;
        }

        private string ItemChecksumForBackupRecord(string theRelativePath)
        {
            Item item;
            return _backupRecordItemsByRelativePath.TryGetValue(theRelativePath, out item) ? item.Checksum : null;
        }

        /// <summary>
        /// Filled by BackupRecordRelativePaths with the listed item of every path it returns; read
        /// by ItemChecksumForBackupRecord.
        /// </summary>
        private readonly Dictionary<string, Item> _backupRecordItemsByRelativePath = new Dictionary<string, Item>();

        /// <summary>
        /// Relative paths of all backup records of all backup folders, oldest first per folder.
        /// File names that don't have the backup record form are left out.
        /// </summary>
        private List<string> BackupRecordRelativePaths(OpDelegate theOD, ref FError error)
        {
            List<string> ret = new List<string>();
            string backupFoldersPath = "/" + _planUUID + "/backupfolders";
            Dictionary<string, Item> folderItems = ItemsByNameOrEmpty(backupFoldersPath, theOD, ref error);
            if (folderItems == null)
            {
                return null;
            }
            List<string> folderNames = new List<string>(folderItems.Keys);
            // Ordinal sorting at each level, folders, year dirs and file names, gives a load order
            // that does not depend on the order the listing returns.
            folderNames.Sort(StringComparer.Ordinal);
            foreach (string folderName in folderNames)
            {
                // Non-directory entries at folder level and year level are skipped without a
                // warning.
                if (!folderItems[folderName].IsDirectory)
                {
                    continue;
                }
                string recordsPath = backupFoldersPath + "/" + folderName + "/backuprecords";
                Dictionary<string, Item> yearItems = ItemsByNameOrEmpty(recordsPath, theOD, ref error);
                if (yearItems == null)
                {
                    return null;
                }
                List<string> years = new List<string>(yearItems.Keys);
                years.Sort(StringComparer.Ordinal);
                foreach (string year in years)
                {
                    if (!yearItems[year].IsDirectory)
                    {
                        continue;
                    }
                    string yearPath = recordsPath + "/" + year;
                    Dictionary<string, Item> recordItems = ItemsByNameOrEmpty(yearPath, theOD, ref error);
                    if (recordItems == null)
                    {
                        return null;
                    }
                    List<string> names = new List<string>(recordItems.Keys);
                    names.Sort(StringComparer.Ordinal);
                    foreach (string name in names)
                    {
                        long seconds;
                        int dot = name.IndexOf('.');
                        // A file is kept only if it has a dot after at least one character and the
                        // year name plus the part before the dot parses as a 64-bit integer. That
                        // is the same number InsertUnreadableBackupRecord later turns into a date.
                        if (recordItems[name].IsDirectory || dot <= 0 || !Int64.TryParse(year + name.Substring(0, dot), out seconds))
                        {
                            log.Warn("skipping unexpected item " + yearPath + "/" + name);
                            continue;
                        }
                        string relativePath = yearPath + "/" + name;
                        _backupRecordItemsByRelativePath[relativePath] = recordItems[name];
                        ret.Add(relativePath);
                    }
                }
            }
            return ret;
        }

        private bool AddPackFileItems(string thePacksDir, bool theIsLargePack, string theDefaultStorageClass, List<DBLWorkItem> theItems, OpDelegate theOD, ref FError error)
        {
            if (theOD != null)
            {
                theOD.OpStatusMessageDidChange(this, "Listing objects in " + thePacksDir, 0);
            }
            Dictionary<string, Item> itemsByName = ItemsByNameOrEmpty(thePacksDir, theOD, ref error);
            if (itemsByName == null)
            {
                return false;
            }
            // Recurses into subdirectories at any depth; files not ending in .pack are ignored.
            foreach (KeyValuePair<string, Item> pair in itemsByName)
            {
                string path = thePacksDir + "/" + pair.Key;
                if (pair.Value.IsDirectory)
                {
                    if (!AddPackFileItems(path, theIsLargePack, theDefaultStorageClass, theItems, theOD, ref error))
                    {
                        return false;
                    }
                }
                else if (pair.Key.EndsWith(".pack"))
                {
                    // The storage class from the pack's own listing wins over the default.
                    theItems.Add(new PackFileDBLWorkItem(path, theIsLargePack, pair.Value.StorageClass ?? theDefaultStorageClass, pair.Value.FileSize, pair.Value.Checksum));
                }
            }
            return true;
        }

        /// <summary>
        /// The object dirs of each storage class are named in the backup set's backupfolders.json.
        /// </summary>
        private bool AddUnpackedBlobItems(List<DBLWorkItem> theItems, OpDelegate theOD, ref FError error)
        {
            // Any failure reading or parsing backupfolders.json fails the load, whereas a missing
            // object dir lists as empty.
            byte[] data = _slfs.ContentsOfFileAtRelativePath("/" + _planUUID + "/backupfolders.json", null, theOD, ref error);
            if (data == null)
            {
                return false;
            }
            JObject json = JSONSerialization.JObjectWithData(data, ref error);
            if (json == null)
            {
                return false;
            }
            foreach (string[] keyAndStorageClass in OBJECT_DIR_KEYS_AND_STORAGE_CLASSES)
            {
                // A key with a null list is skipped, and the remaining keys are still read.
                List<string> dirs = JObjects.StringListValue(json, keyAndStorageClass[0]);
                if (dirs == null)
                {
                    continue;
                }
                foreach (string dir in dirs)
                {
                    if (theOD != null)
                    {
                        theOD.OpStatusMessageDidChange(this, "Listing objects in " + dir, 0);
                    }
                    if (!AddUnpackedBlobItemsInDir(dir, "", keyAndStorageClass[1], theItems, theOD, ref error))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// An object's identifier is the names of the subdirectories it's in, then its own name:
        /// "ab/cdef" is object "abcdef".
        /// </summary>
        private bool AddUnpackedBlobItemsInDir(string theDir, string theIdentifierPrefix, string theStorageClass, List<DBLWorkItem> theItems, OpDelegate theOD, ref FError error)
        {
            Dictionary<string, Item> itemsByName = ItemsByNameOrEmpty(theDir, theOD, ref error);
            if (itemsByName == null)
            {
                return false;
            }
            foreach (KeyValuePair<string, Item> pair in itemsByName)
            {
                string path = theDir + "/" + pair.Key;
                if (pair.Value.IsDirectory)
                {
                    if (!AddUnpackedBlobItemsInDir(path, theIdentifierPrefix + pair.Key, theStorageClass, theItems, theOD, ref error))
                    {
                        return false;
                    }
                }
                else
                {
                    // The whole listed Item goes with the work item, not only its identifier and
                    // path.
                    theItems.Add(new UnpackedBlobWorkItem(theIdentifierPrefix + pair.Key, pair.Value, path, theStorageClass));
                }
            }
            return true;
        }

        /// <summary>
        /// A directory that isn't there lists as empty.
        /// </summary>
        private Dictionary<string, Item> ItemsByNameOrEmpty(string theRelativePath, OpDelegate theOD, ref FError error)
        {
            FError myError = null;
            Dictionary<string, Item> ret = _slfs.ItemsByName(theRelativePath, theOD, ref myError);
            if (ret == null)
            {
                // Only ObjectNotFound becomes an empty listing; any other failure returns null
                // with error set.
                if (myError != null && myError.Code == FErrorCode.ObjectNotFound)
                {
                    return new Dictionary<string, Item>();
                }
                error = myError;
            }
            return ret;
        }
    }
}
