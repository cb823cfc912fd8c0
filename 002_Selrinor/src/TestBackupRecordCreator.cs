/*
 * CreateTestBackupRecords opens the storage location and loads the plan's keys when the plan is
 * encrypted. It then lists the backup folders and, for each one, reads its newest record and
 * stores hour-shifted copies through PutBackupRecord. One Encryptor, one Decryptor, one reader and
 * one database are shared across all folders. The first failure returns false and ends the run,
 * and any copies stored before it stay in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Selrinor {
    /// <summary>
    /// For testing thinning only: for each backup folder of a plan, stores copies of its latest
    /// backup record dated one hour apart going back TEST_RECORD_HOURS hours, written the way
    /// BackupSetWriter.PutBackupRecord writes records (LZ4, then encrypted when the plan is), and
    /// added to the plan's database as it adds them, so thinning sees them.
    /// </summary>
    public class TestBackupRecordCreator {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// 24 * 7 = 168 copies for each backup folder, one for every hour of a week.
        /// </summary>
        private const int TEST_RECORD_HOURS = 24 * 7;

        private readonly BackupPlan _plan;
        private readonly StorageLocation _storageLocation;

        public TestBackupRecordCreator(BackupPlan thePlan, StorageLocation theStorageLocation) {
            _plan = thePlan;
            _storageLocation = theStorageLocation;
        }

        public bool CreateTestBackupRecords(ref FError error) {
            StorageLocationFS slFS = StorageLocationFS.New(_storageLocation, (OpDelegate)null, ref error);
            if (slFS == null) {
                return false;
            }
            Encryptor encryptor = null;
            Decryptor decryptor = null;
            // The key set serves two purposes: the Decryptor reads the existing records and the
            // Encryptor encrypts the copies. The key set is decrypted from the plan's
            // encryptedkeyset.dat with the key that Secret gives for the plan's database id.
            if (_plan.IsEncrypted) {
                byte[] encryptedKeySetData = slFS.ContentsOfFileAtRelativePath("/" + _plan.PlanUUID + "/encryptedkeyset.dat", (DataTransferDelegate)null, (OpDelegate)null, ref error);
                if (encryptedKeySetData == null) {
                    return false;
                }
                byte[] derivedEncryptionKey = Secret.DerivedEncryptionKeyForBackupPlanDbId(_plan.PlanDbId.Value, ref error);
                if (derivedEncryptionKey == null) {
                    return false;
                }
                KeySet keySet = KeySet.NewWithEncryptedRepresentationAndDerivedEncryptionKey(encryptedKeySetData, derivedEncryptionKey, ref error);
                if (keySet == null) {
                    return false;
                }
                encryptor = Encryptor.New(keySet, ref error);
                if (encryptor == null) {
                    return false;
                }
                decryptor = Decryptor.NewWithKeySet(keySet, ref error);
                if (decryptor == null) {
                    return false;
                }
            }
            // Each item name under backupfolders is used as a backup folder UUID.
            Dictionary<string, Item> itemsByName = slFS.ItemsByName("/" + _plan.PlanUUID + "/backupfolders", null, ref error);
            if (itemsByName == null) {
                return false;
            }
            BackupRecordReader reader = new BackupRecordReader(slFS, _plan.PlanUUID, decryptor);
            BackupSetDB backupSetDB = BackupSetDB.New(_storageLocation.DbId.Value, _plan.PlanUUID, _storageLocation.ProviderType, ref error);
            if (backupSetDB == null) {
                return false;
            }
            // The using block disposes the database on every return, including the early returns
            // inside the loop.
            using (backupSetDB) {
                int created = 0;
                foreach (string backupFolderUUID in itemsByName.Keys) {
                    BackupRecord latest = reader.LatestBackupRecordForBackupFolderUUID(backupFolderUUID, null, ref error);
                    // A null record with no error is treated as a folder that has no record yet,
                    // so the folder is skipped. A null record with an error set ends the run.
                    if (latest == null) {
                        if (error != null) {
                            return false;
                        }
                        continue;
                    }
                    // Each offset is counted from the newest record's date, not from the previous
                    // copy. For example, a record made at 12:00 gives copies at 11:00, 10:00 and
                    // so on, back to 12:00 seven days earlier; two folders add 336 to created.
                    for (int hours = 1; hours <= TEST_RECORD_HOURS; hours++) {
                        // Each hour gets its own copy, so the newest record keeps its own date.
                        BackupRecord copy = latest.Copy();
                        copy.CreationDateUtc = latest.CreationDateUtc.AddHours(-hours);
                        if (!PutBackupRecord(copy, slFS, encryptor, backupSetDB, ref error)) {
                            return false;
                        }
                        created++;
                    }
                }
                log.Info("created " + created + " test backup records for plan " + _plan.PlanUUID);
                return true;
            }
        }

        private static bool PutBackupRecord(BackupRecord theRecord, StorageLocationFS theSLFS, Encryptor theEncryptor, BackupSetDB theBackupSetDB, ref FError error) {
            // The JSON bytes are LZ4-compressed into CompressedBuffer and, when there is an
            // encryptor, encrypted on into EncryptedCompressedBuffer. stored refers to whichever
            // buffer holds the final bytes.
            byte[] data = JSONSerialization.DataWithObject(theRecord.ToJSON(), ref error);
            if (data == null) {
                return false;
            }
            using (BufferSet bufferSet = new BufferSet()) {
                bufferSet.PlainTextBuffer.Write(data, 0, data.Length);
                if (!Streams.LZ4Deflate(bufferSet.PlainTextBuffer, bufferSet.CompressedBuffer, ref error)) {
                    return false;
                }
                MemoryStream stored = bufferSet.CompressedBuffer;
                if (theEncryptor != null) {
                    if (!theEncryptor.Encrypt(stored, "backup record", 0, stored.Length, true, bufferSet.EncryptedCompressedBuffer, ref error)) {
                        return false;
                    }
                    stored = bufferSet.EncryptedCompressedBuffer;
                }
                // The file is written at the record's RelativePath. The database row is inserted
                // only after the file exists, with the checksum of the stored file.
                Item item = theSLFS.CreateFile("test backup record", stored.ToArray(), theRecord.RelativePath(), null, null, null, null, null, ref error);
                return item != null && theBackupSetDB.InsertBackupRecord(theRecord, item.Checksum, ref error) != null;
            }
        }
    }
}
