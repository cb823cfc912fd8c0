/*
 * Puts local file-system work behind one interface: creating, checking, removing, moving and
 * copying items, listing directories, opening streams, reading stat data and setting timestamps.
 * Most methods return success as a bool or a result object and describe a failure in the ref
 * FError argument.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Selrinor
{
    public interface FileManagerImpl
    {
        bool CreateDirectory(string thePath, ref FError error);
        bool ItemExistsAtPath(string thePath, ref bool isDirectory);
        /// <summary>
        /// The nullable result allows an outcome besides true or false. Unlike the overload above,
        /// this one also returns size and last-modified time through ref arguments and takes an
        /// FError.
        /// </summary>
        bool? ItemExistsAtPath(string thePath, ref bool isDirectory, ref long outDataSize, ref DateTime outLastModifiedUtc, ref FError error);
        bool RemoveItemAtPath(string thePath, ref FError error);
        bool MoveItem(string theFromPath, string theToPath, ref FError error);
        bool CopyDirectory(string theFromDir, string theToDir, ref FError error);
        List<Stat> ListDirectory(string thePath, ref FError error);
        List<string> GetContentsOfDirectory(string thePath, ref FError error);
        FileStream OpenFile(string thePath, FileMode theMode, FileAccess theAccess, FileShare theSharing, ref FError error);
        FileStream CreateFileInputStream(string thePath, ref FError error);
        bool TouchFile(string thePath, ref FError error);
        Stat GetStat(string thePath, ref FError error);
        bool SetLastWriteTimeUtc(string thePath, DateTime theLastWriteTimeUTC, ref FError error);
        bool SetCreationTimeUtc(string thePath, DateTime theCreationTimeUTC, ref FError error);
    }
}
