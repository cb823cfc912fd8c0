/*
 * Contract for a storage back end treated as a file system of Items. It covers listing
 * directories, reading whole files or byte ranges, creating and removing files, and querying free
 * space, ACLs, reparse points, object locks and OAuth token validity. Calls that move data take a
 * DataTransferDelegate, and longer operations take an OpDelegate for continuation checks and
 * status. A failure is described in the ref FError argument.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Selrinor
{
    public interface ItemFS
    {
        Dictionary<string, Item> ItemsByNameInDirectory(string thePath, OpDelegate theOD, ref FError error);
        /// <summary>
        /// This overload also chooses whether deleted items are included in the returned
        /// dictionary.
        /// </summary>
        Dictionary<string, Item> ItemsByNameInDirectory(string thePath, bool theIncludeDeletedItems, OpDelegate theOD, ref FError error);
        Item ItemAtPath(string thePath, OpDelegate theOD, ref FError error);
        byte[] ContentsOfFile(string thePath, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error);
        /// <summary>
        /// The extra flag chooses whether the item-id cache is refreshed when the path is not
        /// found.
        /// </summary>
        byte[] ContentsOfFile(string thePath, bool theRefreshItemIdCacheIfNotFound, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error);
        byte[] ContentsOfRange(long offset, long length, string thePath, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error);
        /// <summary>
        /// Unlike ContentsOfRange, it writes the bytes into the caller's stream and returns only
        /// success.
        /// </summary>
        bool ReadContentsOfRange(long offset, long length, string thePath, MemoryStream theOutputStream, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error);
        /// <summary>
        /// Uploads length bytes of theStream, starting at offset. The caller supplies
        /// theWorkBuffer, and theLockUntilUtc is optional.
        /// </summary>
        Item CreateFile(MemoryStream theStream, string theStreamDescription, long offset, long length, string thePath, string theStorageClass, DateTime? theLockUntilUtc, MemoryStream theWorkBuffer, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error);
        bool RemoveFileAtPath(string thePath, string theVersionIds, OpDelegate theOD, ref FError error);
        bool RemoveDirectoryAtPath(string thePath, OpDelegate theOD, ref FError error);
        ulong? FreeBytesAtPath(string thePath, ref FError error);
        bool ClearItemIdCache(ref FError error);
        List<string> ItemNamesInDirectory(string thePath, OpDelegate theOD, ref FError error);
        Stat LstatPath(string thePath, OpDelegate theOD, ref FError error);
        string AclTextForPath(string thePath, OpDelegate theOD, ref FError error);
        bool ReadReparseTagAtPath(string thePath, out uint outReparseTag, OpDelegate theOD, ref FError error);
        /// <summary>
        /// Like ReadReparseTagAtPath, but it also returns the bytes of the reparse point.
        /// </summary>
        byte[] ReadReparsePointAtPath(string thePath, out uint outReparseTag, OpDelegate theOD, ref FError error);
        FileStream OpenPathForReading(string thePath, OpDelegate theOD, ref FError error);
        byte[] ContentsOfFileWithGeneration(string thePath, string theGeneration, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error);
        bool RewriteFileAtPath(string thePath, string theGeneration, DateTime? theLockUntilUtc, OpDelegate theOD, ref FError error);
        bool RecoverDeletedFileAtPath(string thePath, string theVersionIds, OpDelegate theOD, ref FError error);
        bool? IsObjectLockEnabledForPath(string thePath, ref FError error);
        bool LockFileAtPath(string thePath, DateTime theLockUntilUtc, OpDelegate theOD, ref FError error);
        /// <summary>
        /// Takes two separate error references: one for the storage location and one for the call
        /// itself.
        /// </summary>
        bool? OAuthTokenIsvalidAtPath(string thePath, ref FError storageLocationError, ref FError error);
    }
}
