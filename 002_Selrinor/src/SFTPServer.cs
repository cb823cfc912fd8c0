/*
 * Disposable contract for an SFTP connection. It offers the working directory, item lookup and
 * directory listing, directory creation, range reads, uploads, SHA-1 hashing, renames, removals
 * and free-space queries. Each method takes a ref FError argument for describing a failure.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Selrinor
{
    public interface SFTPServer : IDisposable
    {
        string GetWorkingDirectory(ref FError error);
        Item ItemAtPath(string thePath, ref FError error);
        Dictionary<string, Item> ItemsByName(string theDirectoryPath, ref FError error);
        bool CreateDirectory(string thePath, ref FError error);
        /// <summary>
        /// The bool result is kept apart from the answer, which comes back through the ref exists
        /// flag along with isDir, dataSize and lastModifiedUtc.
        /// </summary>
        bool FileExistsAtPath(ref bool exists, string thePath, ref bool isDir, ref ulong dataSize, ref DateTime lastModifiedUtc, ref FError error);
        bool GetContentsOfRangeOfFile(long theOffset, long theLength, string theFullPath, MemoryStream theOutBuffer, DataTransferDelegate theDTD, ref FError error);
        bool CreateFile(MemoryStream stream, long offset, long length, string theFullPath, DataTransferDelegate theDTD, ref FError error);
        byte[] ComputeSHA1OfFile(string theFullPath, ref FError error);
        bool RenameItem(string theFromPath, string theToPath, ref FError error);
        bool RemoveFileAtPath(string theFullPath, ref FError error);
        bool RemoveDirectoryAtPath(string theFullPath, ref FError error);
        ulong? GetFreeBytesAtPath(string thePath, ref FError error);
    }
}
