/*
 * Keeps local copies of storage-location files under the application support directory, at
 * cache.noindex/backups/<storage location id>/<backup set UUID>/files followed by the relative
 * path. Reads download a file only when no local copy exists or a refresh is requested, and return
 * bytes read back from the local copy. Writes upload first and update the local copy only after
 * the upload succeeds. Local writes create parent folders and then go through
 * WriteDataAtomicallyToFile, and whole cache folders are removed by renaming before deleting.
 */
using log4net;
using System;
using System.IO;
using System.Reflection;

namespace Selrinor {
    /// <summary>
    /// Used for object db files like ".backupconfig/<computer UUID>" and ".backupfolderconfig/<backup folder UUID>"
    /// </summary>
    public class CachedFile {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Any failure in download, folder creation, local write or read returns null with error
        /// set; a failed download leaves an existing local copy untouched.
        /// </summary>
        public static byte[] ContentsOfFileAtRelativePath(string theRelativePath, StorageLocationFS theSLFS, string theBackupSetUUID, bool theRefresh, OpDelegate theOD, ref FError error) {
            string localPath = PathForCachedFileWithRelativePath(theRelativePath, theSLFS.StorageLocationDbId, theBackupSetUUID);

            bool exists = FileManager.SharedFileManager.ItemExistsAtPath(localPath);
            if (!exists) {
                log.Debug("cached file does not exist: " + localPath);
            }

            if (!exists || theRefresh) {
                byte[] data = theSLFS.ContentsOfFileAtRelativePath(theRelativePath, null, theOD, ref error);
                if (data == null) {
                    return null;
                }

                if (!FileManager.SharedFileManager.EnsureParentPathExistsForPath(localPath, ref error)) {
                    return null;
                }

                if (!FileManager.SharedFileManager.WriteDataAtomicallyToFile(Strings.GetStringByDeletingLastPathComponent(localPath), data, theRelativePath, localPath, ref error)) {
                    return null;
                }

                log.Debug("downloaded and saved cached file: " + localPath);
            }

            // Reading back from disk even right after a download means the caller always gets what
            // the cache holds.
            using (MemoryStream ms = new MemoryStream()) {
                if (!FileManager.SharedFileManager.GetContentsOfFile(localPath, ms, ref error)) {
                    return null;
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Because the upload comes first, a failed upload returns false with no change to the
        /// local copy. A failed local write after a successful upload leaves the remote file
        /// written but the cache stale or missing.
        /// </summary>
        public static bool WriteFileData(byte[] theData, string theRelativePath, DateTime? theRetainUntilUtc, StorageLocationFS theSLFS, string theBackupSetUUID, OpDelegate theOD, ref FError error) {
            if (theSLFS.CreateFile(theRelativePath, theData, theRelativePath, null, theRetainUntilUtc, null, null, theOD, ref error) == null) {
                return false;
            }

            string localPath = PathForCachedFileWithRelativePath(theRelativePath, theSLFS.StorageLocationDbId, theBackupSetUUID);

            if (!FileManager.SharedFileManager.EnsureParentPathExistsForPath(localPath, ref error)) {
                return false;
            }

            if (!FileManager.SharedFileManager.WriteDataAtomicallyToFile(Strings.GetStringByDeletingLastPathComponent(localPath), theData, theRelativePath, localPath, ref error)) {
                return false;
            }

            log.Debug("uploaded and saved cached file: " + localPath);
            return true;
        }

        public static string BackupsCacheDirForStorageLocationDbId(long theStorageLocationDbId) {
            return FenneDorConstants.Shared.ApplicationSupportDir + "/cache.noindex/backups/" + theStorageLocationDbId.ToString();
        }

        public static string CacheDirForStorageLocationDbId(long theStorageLocationDbId, string theBackupSetUUID) {
            return BackupsCacheDirForStorageLocationDbId(theStorageLocationDbId) + "/" + theBackupSetUUID;
        }

        /// <summary>
        /// The relative path is appended directly after files, so it is expected to begin with a
        /// slash: relative path /a/b with id 7 and set S gives &lt;app
        /// support&gt;/cache.noindex/backups/7/S/files/a/b.
        /// </summary>
        public static string PathForCachedFileWithRelativePath(string theRelativePath, long theStorageLocationDbId, string theBackupSetUUID) {
            return CachedFile.CacheDirForStorageLocationDbId(theStorageLocationDbId, theBackupSetUUID) + "/files" + theRelativePath;
        }

        public static bool RemoveCacheDirForStorageLocationDbId(long theStorageLocationDbId, string theBackupSetUUID, ref FError error) {
            return CachedFile.RemoveCacheDirAtPath(CachedFile.CacheDirForStorageLocationDbId(theStorageLocationDbId, theBackupSetUUID), ref error);
        }

        /// <summary>
        /// Removes the caches of every backup set for this storage location at once.
        /// </summary>
        public static bool RemoveBackupsCacheDirForStorageLocationDbId(long theStorageLocationDbId, ref FError error) {
            return RemoveCacheDirAtPath(BackupsCacheDirForStorageLocationDbId(theStorageLocationDbId), ref error);
        }

        /// <summary>
        /// A missing directory counts as success. Renaming to the path plus a random UUID first
        /// frees the original path at once, so if the delete then fails, the leftover sits under
        /// the renamed name.
        /// </summary>
        public static bool RemoveCacheDirAtPath(string cachePath, ref FError error) {
            log.Debug("clearing cache directory " + cachePath);
            if (!FileManager.SharedFileManager.ItemExistsAtPath(cachePath)) {
                return true;
            }

            string renamedDirPath = cachePath + Strings.StringWithRandomUUID();
            if (!FileManager.SharedFileManager.MoveItem(cachePath, renamedDirPath, ref error)) {
                log.Error("error renaming " + cachePath + " to " + renamedDirPath + ": " + error.Description);
                return false;
            }

            if (!FileManager.SharedFileManager.RemoveItemAtPath(renamedDirPath, ref error)) {
                log.Error("error deleting cache data " + renamedDirPath + ": " + error.Description);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Errors are logged and not returned, and a missing file is a no-op.
        /// </summary>
        public static void RemoveCachedFileWithRelativePath(string theRelativePath, long theStorageLocationDbId, string theBackupSetUUID) {
            string localPath = PathForCachedFileWithRelativePath(theRelativePath, theStorageLocationDbId, theBackupSetUUID);
            if (!FileManager.SharedFileManager.ItemExistsAtPath(localPath)) {
                return;
            }

            FError error = null;
            if (!FileManager.SharedFileManager.RemoveItemAtPath(localPath, ref error)) {
                log.Error("failed to delete cached file " + localPath + ": " + error.Description);
                return;
            }
            log.Debug("deleted cached file " + localPath);
        }
    }
}
