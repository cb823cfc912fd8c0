/*
 * Contract for a mounted network volume described by its protocol, path, credentials and mount
 * point. It offers file operations addressed by paths relative to the volume. ReconnectIfNecessary
 * is provided to re-establish the connection. Failures are described in the ref FError argument.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Selrinor
{
    public interface UNCVolume
    {
        string Protocol();
        string Path();
        string Username();
        string Password();
        string MountPoint();
        bool ReconnectIfNecessary(ref FError error);
        Dictionary<string, Item> ItemsByNameInDirectoryWithRelativePath(string theRelativePath, ref FError error);
        Item ItemAtRelativePath(string theRelativePath, ref FError error);
        bool CreateDirectoryWithRelativePath(string theRelativePath, ref FError error);
        byte[] ContentsOfRangeOfFileAtRelativePath(long offset, long length, string theRelativePath, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error);
        /// <summary>
        /// Writes the range into the caller's stream instead of returning a new array as the method
        /// above does.
        /// </summary>
        bool ReadContentsOfRangeOfFileAtRelativePath(long offset, long length, string theRelativePath, MemoryStream theOutputStream, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error);
        bool CreateFileAtRelativePath(MemoryStream theStream, string streamDescription, long offset, long length, string theRelativePath, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error);
        bool RemoveFileAtRelativePath(string theRelativePath, ref FError error);
        bool RemoveDirectoryAtRelativePath(string theRelativePath, ref FError error);
        bool MoveItem(string theFromRelativePath, string theToRelativePath, ref FError error);
        /// <summary>
        /// Free space is returned as a nullable count of bytes.
        /// </summary>
        ulong? FreeBytes(string theRelativePath, ref FError error);
        /// <summary>
        /// Returns a nullable existence result; directory flag, size and modification time come
        /// back through the ref arguments.
        /// </summary>
        bool? FileExistsAtRelativePath(string theRelativePath, ref bool outIsDirectory, ref long outDataSize, ref DateTime outLastModifiedUtc, ref FError error);
        List<string> ItemNamesInDirectoryAtRelativePath(string theRelativePath, ref FError error);
        Stat LstatRelativePath(string theRelativePath, ref FError error);
        FileStream OpenRelativePathForReading(string theRelativePath, ref FError error);
    }
}
