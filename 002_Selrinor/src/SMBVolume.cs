/*
 * Declares the contract for an SMB volume: connection details, directory listing, reading,
 * writing, removal, moving, free-space and existence queries, each reporting failure through a ref
 * FError alongside its return value.
 */
namespace Selrinor
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    public interface SMBVolume
    {
        string Path();
        string Username();
        string Password();
        string MountPoint();
        /// <summary>
        /// Keyed by item name, so a listing holds at most one entry per name.
        /// </summary>
        Dictionary<string, Item> ItemsByName(string theDirectoryPath, ref FError error);
        bool CreateDirectory(string thePath, ref FError error);
        byte[] ContentsOfFile(string thePath, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error);
        byte[] ContentsOfRange(long offset, long length, string thePath, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error);
        /// <summary>
        /// Fills the caller's stream rather than returning a new array as ContentsOfRange does.
        /// </summary>
        bool ReadContentsOfRange(long offset, long length, string thePath, MemoryStream theOutputStream, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error);
        bool CreateFile(MemoryStream theStream, long offset, long length, string thePath, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error);
        bool RemoveFile(string thePath, ref FError error);
        bool RemoveDirectory(string thePath, ref FError error);
        bool MoveItem(string theFromPath, string theToPath, ref FError error);
        ulong? FreeBytes(string thePath, ref FError error);
        /// <summary>
        /// The nullable result allows an answer that is neither true nor false, and the ref
        /// parameters return directory flag, size and UTC modification time.
        /// </summary>
        bool? FileExistsAtPath(string thePath, ref bool outIsDirectory, ref long outDataSize, ref DateTime outLastModifiedUtc, ref FError error);
    }
}
