/*
 * Adapts three sources of file-system information to the Stat interface: a System.IO.DriveInfo for
 * a drive root, and AlphaFS DirectoryInfo or FileInfo objects, each wrapped by two classes with
 * nearly identical bodies. Each adapter stores the object it is given and reads from it on every
 * call. Queries that take a ref FError share one contract: on any exception they set error to the
 * class's own domain with code -1 and the exception message and return null, so a null result
 * always comes with a set error. Directories and drives always report a length of 0.
 */
using System;
using System.IO;
using Microsoft.Win32.SafeHandles;
using Alphaleonis.Win32.Filesystem;
using Alphaleonis.Win32.Network;
using DriveInfo = System.IO.DriveInfo;
using DirectoryInfo = Alphaleonis.Win32.Filesystem.DirectoryInfo;

namespace Selrinor
{
    /// <summary>
    /// Treats a drive root as a directory that is neither a reparse point nor dataless, without
    /// checking attributes; only its times are read from disk.
    /// </summary>
    public class DriveInfoStat : Stat
    {
        private DriveInfo _driveInfo;
        
        public DriveInfoStat(DriveInfo theDriveInfo) {
            _driveInfo = theDriveInfo;
        }
        
        /// <summary>
        /// DriveInfo.Name is the root path, such as C:\, which the time methods reuse as a
        /// directory path.
        /// </summary>
        public string Name() {
            return _driveInfo.Name;
        }

        public UInt64 Length() {
            return 0;
        }

        public bool IsDirectory() {
            return true;
        }

        public bool? IsReparsePoint(ref FError error) {
            return false;
        }

        public bool? IsDataless(ref FError error)
        {
            return false;
        }

        public DateTime? LastWriteTimeUtc(ref FError error) {
            try {
                // A new AlphaFS DirectoryInfo is built on each call, so the value reflects the
                // drive root at call time; any failure to read it becomes an FError.
                return new DirectoryInfo(_driveInfo.Name).LastWriteTimeUtc;
            }
            catch (Exception e) {
                error = new FError(GetErrorDomain(), -1, e.Message);
                return null;
            }
        }

        public DateTime? CreationTimeUtc(ref FError error) {
            try {
                return new DirectoryInfo(_driveInfo.Name).CreationTimeUtc;
            }
            catch (Exception e) {
                error = new FError(GetErrorDomain(), -1, e.Message);
                return null;
            }
        }

        private string GetErrorDomain() {
            return "DriveInfoStatErrorDomain";
        }
    }
    
    /// <summary>
    /// Wraps an AlphaFS DirectoryInfo; reads go through the wrapped object, and any exception it
    /// raises is caught and reported rather than propagated.
    /// </summary>
    public class LongPathDirectoryStat : Stat
    {
        private Alphaleonis.Win32.Filesystem.DirectoryInfo _directoryInfo;
        
        public LongPathDirectoryStat(Alphaleonis.Win32.Filesystem.DirectoryInfo theDirectoryInfo) {
            _directoryInfo = theDirectoryInfo;
        }
        
        public string Name() {
            return _directoryInfo.Name;
        }

        public UInt64 Length() {
            return 0;
        }

        public bool IsDirectory() {
            return true;
        }

        public bool? IsReparsePoint(ref FError error) {
            try {
                // Tests the ReparsePoint attribute bit, which is set for symbolic links, junctions
                // and other tagged entries such as cloud placeholders.
                return (_directoryInfo.Attributes & FileAttributes.ReparsePoint) != 0;
            }
            catch (Exception e) {
                error = new FError(GetErrorDomain(), -1, e.Message);
                return null;
            }
        }

        public bool? IsDataless(ref FError error)
        {
            // The recall-on-data-access bit is cast into FileAttributes and masked against the
            // entry's attributes; a set bit is what this code calls dataless.
            const FileAttributes FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS = (FileAttributes)StatConstants.FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS;
            try
            {
                return (_directoryInfo.Attributes & FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS) != 0;
            }
            catch (Exception e)
            {
                error = new FError(GetErrorDomain(), -1, e.Message);
                return null;
            }
        }

        public DateTime? LastWriteTimeUtc(ref FError error) {
            try {
                return _directoryInfo.LastWriteTimeUtc;
            }
            catch (Exception e) {
                error = new FError(GetErrorDomain(), -1, e.Message);
                return null;
            }
        }

        public DateTime? CreationTimeUtc(ref FError error) {
            try {
                return _directoryInfo.CreationTimeUtc;
            }
            catch (Exception e) {
                error = new FError(GetErrorDomain(), -1, e.Message);
                return null;
            }
        }

        private string GetErrorDomain() {
            return "LongPathDirectoryStatErrorDomain";
        }
    }

    /// <summary>
    /// File counterpart of LongPathDirectoryStat: Length comes from the file's size, and
    /// IsDirectory is always false.
    /// </summary>
    public class LongPathFileStat : Stat
    {
        private Alphaleonis.Win32.Filesystem.FileInfo _fileInfo;
        
        public LongPathFileStat(Alphaleonis.Win32.Filesystem.FileInfo theFileInfo) {
            _fileInfo = theFileInfo;
        }
        
        public string Name() {
            return _fileInfo.Name;
        }

        public UInt64 Length() {
            // FileInfo.Length is a signed long; it is cast to the interface's unsigned 64-bit
            // length.
            return (UInt64) _fileInfo.Length;
        }

        public bool IsDirectory() {
            return false;
        }

        public bool? IsReparsePoint(ref FError error) {
            try {
                return (_fileInfo.Attributes & FileAttributes.ReparsePoint) != 0;
            }
            catch (Exception e) {
                error = new FError(GetErrorDomain(), -1, e.Message);
                return null;
            }
        }

        public bool? IsDataless(ref FError error)
        {
            const FileAttributes FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS = (FileAttributes)StatConstants.FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS;
            try
            {
                return (_fileInfo.Attributes & FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS) != 0;
            }
            catch (Exception e)
            {
                error = new FError(GetErrorDomain(), -1, e.Message);
                return null;
            }
        }

        public DateTime? LastWriteTimeUtc(ref FError error) {
            try {
                return _fileInfo.LastWriteTimeUtc;
            }
            catch (Exception e) {
                error = new FError(GetErrorDomain(), -1, e.Message);
                return null;
            }
        }

        public DateTime? CreationTimeUtc(ref FError error) {
            try {
                return _fileInfo.CreationTimeUtc;
            }
            catch (Exception e) {
                error = new FError(GetErrorDomain(), -1, e.Message);
                return null;
            }
        }

        private string GetErrorDomain() {
            return "LongPathFileStatErrorDomain";
        }
    }

    /// <summary>
    /// Same bodies as LongPathDirectoryStat; only the error domain differs.
    /// </summary>
    public class AlphaFSDirectoryStat : Stat
    {
        private Alphaleonis.Win32.Filesystem.DirectoryInfo _directoryInfo;
        
        public AlphaFSDirectoryStat(Alphaleonis.Win32.Filesystem.DirectoryInfo theDirectoryInfo) {
            _directoryInfo = theDirectoryInfo;
        }
        
        public string Name() {
            return _directoryInfo.Name;
        }

        public UInt64 Length() {
            return 0;
        }

        public bool IsDirectory() {
            return true;
        }

        public bool? IsReparsePoint(ref FError error) {
            try {
                return (_directoryInfo.Attributes & FileAttributes.ReparsePoint) != 0;
            }
            catch (Exception e) {
                error = new FError(GetErrorDomain(), -1, e.Message);
                return null;
            }
        }

        public bool? IsDataless(ref FError error)
        {
            const FileAttributes FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS = (FileAttributes)StatConstants.FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS;
            try
            {
                return (_directoryInfo.Attributes & FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS) != 0;
            }
            catch (Exception e)
            {
                error = new FError(GetErrorDomain(), -1, e.Message);
                return null;
            }
        }

        public DateTime? LastWriteTimeUtc(ref FError error) {
            try {
                return _directoryInfo.LastWriteTimeUtc;
            }
            catch (Exception e) {
                error = new FError(GetErrorDomain(), -1, e.Message);
                return null;
            }
        }

        public DateTime? CreationTimeUtc(ref FError error) {
            try {
                return _directoryInfo.CreationTimeUtc;
            }
            catch (Exception e) {
                error = new FError(GetErrorDomain(), -1, e.Message);
                return null;
            }
        }

        private string GetErrorDomain() {
            return "AlphaFSDirectoryStatErrorDomain";
        }
    }

    /// <summary>
    /// Same as LongPathFileStat except for CreationTimeUtc, which logs extra detail when the read
    /// fails.
    /// </summary>
    public class AlphaFSFileStat : Stat
    {
        private static log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        
        private Alphaleonis.Win32.Filesystem.FileInfo _fileInfo;
        
        public AlphaFSFileStat(Alphaleonis.Win32.Filesystem.FileInfo theFileInfo) {
            _fileInfo = theFileInfo;
        }

        public string Name() {
            return _fileInfo.Name;
        }

        public UInt64 Length() {
            return (UInt64) _fileInfo.Length;
        }

        public bool IsDirectory() {
            return false;
        }

        public bool? IsReparsePoint(ref FError error) {
            try {
                return (_fileInfo.Attributes & FileAttributes.ReparsePoint) != 0;
            }
            catch (Exception e) {
                error = new FError(GetErrorDomain(), -1, e.Message);
                return null;
            }
        }

        public bool? IsDataless(ref FError error)
        {
            const FileAttributes FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS = (FileAttributes)StatConstants.FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS;
            try
            {
                return (_fileInfo.Attributes & FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS) != 0;
            }
            catch (Exception e)
            {
                error = new FError(GetErrorDomain(), -1, e.Message);
                return null;
            }
        }

        public DateTime? LastWriteTimeUtc(ref FError error) {
            try {
                return _fileInfo.LastWriteTimeUtc;
            }
            catch (Exception e) {
                error = new FError(GetErrorDomain(), -1, e.Message);
                return null;
            }
        }

        public DateTime? CreationTimeUtc(ref FError error) {
            try {
                return _fileInfo.CreationTimeUtc;
            }
            catch (Exception e) {
                // The stack trace and path are logged before the error is built. The path lookup
                // has its own try because EntryInfo.FullPath may itself throw, and that second
                // failure must not replace the original error returned to the caller.
                log.Debug("error reading CreationTimeUtc; stack trace: " + e.StackTrace);
                try {
                    log.Debug("error reading CreationTimeUtc of " + _fileInfo.EntryInfo.FullPath + ": " + e.Message);
                }
                catch (Exception e2) {
                    log.Debug("exception while attempting to log error info in CreationTimeUtc: " + e2.ToString());
                }
                error = new FError(GetErrorDomain(), -1, e.Message);
                return null;
            }
        }

        private string GetErrorDomain() {
            return "AlphaFSFileStatErrorDomain";
        }
    }
}
