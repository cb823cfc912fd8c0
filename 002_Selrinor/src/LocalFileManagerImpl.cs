/*
 * Performs file-system operations for the agent on local disks through System.IO. Each public
 * method first converts the agent-form path with Strings.GetWindowsPath. If that fails, the method
 * returns null or false at once and leaves that call's error in place. Exceptions from System.IO
 * are caught and turned into FErrors by ErrorForException, which also logs them at debug level.
 * Listings and GetStat return FileSystemInfoStat wrappers, which read names, sizes, attributes and
 * times from the wrapped FileSystemInfo when asked. Their failures are reported in the same way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Selrinor {
    /// <summary>
    /// FileManagerImpl for local disks, on System.IO. Paths come in the agent's form and are
    /// turned into the OS's form with Strings.GetWindowsPath. A missing item is reported as code -2.
    /// </summary>
    public class LocalFileManagerImpl : FileManagerImpl {
        /// <summary>
        /// The logger is named after this class and is used here only for the debug output in
        /// ErrorForException.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Callers can test for this code to tell a missing item apart from any other failure,
        /// which gets -1.
        /// </summary>
        private const int ERROR_NOT_FOUND = -2;

        /// <summary>
        /// FileAttributes has no named member for this Windows attribute bit, so the cast gives it
        /// a name here. IsDataless tests for it.
        /// </summary>
        private const FileAttributes FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS = (FileAttributes)0x00400000;

        private static string GetErrorDomain() {
            return FileManager.GetErrorDomain();
        }

        /// <summary>
        /// Free bytes available to this process on the volume holding thePath.
        /// </summary>
        public static ulong? FreeBytesAtPath(string thePath, ref FError error) {
            string osPath = Strings.GetWindowsPath(thePath, ref error);
            if (osPath == null) {
                return null;
            }
            try {
                // GetFullPath resolves a relative path against the current directory, so that
                // GetPathRoot yields a root such as C:\ for DriveInfo. AvailableFreeSpace takes
                // per-user disk quotas into account, while TotalFreeSpace does not.
                DriveInfo drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(osPath)));
                return (ulong)drive.AvailableFreeSpace;
            } catch (Exception e) {
                error = ErrorForException("free space of", thePath, e);
                return null;
            }
        }

        /// <summary>
        /// Creates one directory; its parent must already exist.
        /// </summary>
        public bool CreateDirectory(string thePath, ref FError error) {
            string osPath = Strings.GetWindowsPath(thePath, ref error);
            if (osPath == null) {
                return false;
            }
            try {
                // The parent is checked first because Directory.CreateDirectory would otherwise
                // create every missing ancestor. For a root path GetDirectoryName returns null,
                // and the check is skipped.
                string parent = Path.GetDirectoryName(Path.GetFullPath(osPath));
                if (parent != null && !Directory.Exists(parent)) {
                    error = new FError(GetErrorDomain(), ERROR_NOT_FOUND, "create directory " + thePath + ": parent directory does not exist");
                    return false;
                }
                // A directory that already exists is not treated as an error here.
                Directory.CreateDirectory(osPath);
            } catch (Exception e) {
                error = ErrorForException("create directory", thePath, e);
                return false;
            }
            return true;
        }

        public bool ItemExistsAtPath(string thePath, ref bool isDirectory) {
            FError error = null;
            // This overload turns both "missing" and "could not check" into false and drops the
            // error.
            bool? exists = ItemExistsAtPath(thePath, ref isDirectory, ref error);
            return exists == true;
        }

        /// <summary>
        /// Returns null with error set when the path can't be checked, else whether it exists.
        /// </summary>
        public bool? ItemExistsAtPath(string thePath, ref bool isDirectory, ref FError error) {
            string osPath = Strings.GetWindowsPath(thePath, ref error);
            if (osPath == null) {
                return null;
            }
            // isDirectory is written only when the item exists. For a missing item the caller's
            // value stays as it was.
            if (Directory.Exists(osPath)) {
                isDirectory = true;
                return true;
            }
            if (File.Exists(osPath)) {
                isDirectory = false;
                return true;
            }
            return false;
        }

        public bool? ItemExistsAtPath(string thePath, ref bool isDirectory, ref long outDataSize, ref DateTime outLastModifiedUtc, ref FError error) {
            string osPath = Strings.GetWindowsPath(thePath, ref error);
            if (osPath == null) {
                return null;
            }
            try {
                // Directories report size 0 and their own last write time. When the item is
                // missing, all out parameters keep the caller's values and the result is false.
                if (Directory.Exists(osPath)) {
                    isDirectory = true;
                    outDataSize = 0;
                    outLastModifiedUtc = Directory.GetLastWriteTimeUtc(osPath);
                    return true;
                }
                if (File.Exists(osPath)) {
                    FileInfo fi = new FileInfo(osPath);
                    isDirectory = false;
                    outDataSize = fi.Length;
                    outLastModifiedUtc = fi.LastWriteTimeUtc;
                    return true;
                }
            } catch (Exception e) {
                error = ErrorForException("stat", thePath, e);
                return null;
            }
            return false;
        }

        /// <summary>
        /// Removes a file, or a directory with everything in it.
        /// </summary>
        public bool RemoveItemAtPath(string thePath, ref FError error) {
            string osPath = Strings.GetWindowsPath(thePath, ref error);
            if (osPath == null) {
                return false;
            }
            try {
                if (Directory.Exists(osPath)) {
                    Directory.Delete(osPath, true);
                } else if (File.Exists(osPath)) {
                    File.Delete(osPath);
                } else {
                    // A path that is neither a directory nor a file gets code -2 here, without any
                    // exception being raised.
                    error = new FError(GetErrorDomain(), ERROR_NOT_FOUND, "remove " + thePath + ": no such file or directory");
                    return false;
                }
            } catch (Exception e) {
                error = ErrorForException("remove", thePath, e);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Moves a file or directory. A file replaces an existing file at the destination.
        /// </summary>
        public bool MoveItem(string theFromPath, string theToPath, ref FError error) {
            string osFrom = Strings.GetWindowsPath(theFromPath, ref error);
            if (osFrom == null) {
                return false;
            }
            string osTo = Strings.GetWindowsPath(theToPath, ref error);
            if (osTo == null) {
                return false;
            }
            try {
                if (Directory.Exists(osFrom)) {
                    // Directory.Move cannot cross volumes and fails if the destination exists.
                    // Either case becomes a -1 error.
                    Directory.Move(osFrom, osTo);
                } else if (File.Exists(osTo)) {
                    // File.Replace is used because File.Move fails when the destination exists.
                    // The null argument means no backup of the replaced file is kept.
                    File.Replace(osFrom, osTo, null);
                } else {
                    File.Move(osFrom, osTo);
                }
            } catch (Exception e) {
                error = ErrorForException("move " + theFromPath + " to", theToPath, e);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Copies the directory's contents, recursively, into theToDir, creating it if needed.
        /// Existing files there are overwritten.
        /// </summary>
        public bool CopyDirectory(string theFromDir, string theToDir, ref FError error) {
            string osFrom = Strings.GetWindowsPath(theFromDir, ref error);
            if (osFrom == null) {
                return false;
            }
            string osTo = Strings.GetWindowsPath(theToDir, ref error);
            if (osTo == null) {
                return false;
            }
            try {
                // When the source is missing, GetFiles raises DirectoryNotFoundException, which
                // gives code -2. This happens after theToDir has already been created.
                CopyDirectoryContents(new DirectoryInfo(osFrom), osTo);
            } catch (Exception e) {
                error = ErrorForException("copy " + theFromDir + " to", theToDir, e);
                return false;
            }
            return true;
        }

        /// <summary>
        /// The copy is depth-first: each level's files are copied before its subdirectories. The
        /// first exception stops the walk, and whatever was already copied stays in place.
        /// </summary>
        private static void CopyDirectoryContents(DirectoryInfo theFrom, string theOSToDir) {
            Directory.CreateDirectory(theOSToDir);
            foreach (FileInfo fi in theFrom.GetFiles()) {
                fi.CopyTo(Path.Combine(theOSToDir, fi.Name), true);
            }
            foreach (DirectoryInfo di in theFrom.GetDirectories()) {
                CopyDirectoryContents(di, Path.Combine(theOSToDir, di.Name));
            }
        }

        public List<Stat> ListDirectory(string thePath, ref FError error) {
            string osPath = Strings.GetWindowsPath(thePath, ref error);
            if (osPath == null) {
                return null;
            }
            try {
                List<Stat> ret = new List<Stat>();
                // Entries come in the order the file system enumerates them and are not sorted.
                // "." and ".." are not included.
                foreach (FileSystemInfo fsi in new DirectoryInfo(osPath).EnumerateFileSystemInfos()) {
                    ret.Add(new FileSystemInfoStat(fsi));
                }
                return ret;
            } catch (Exception e) {
                error = ErrorForException("list directory", thePath, e);
                return null;
            }
        }

        /// <summary>
        /// Names of the directory's entries, without the directory path.
        /// </summary>
        public List<string> GetContentsOfDirectory(string thePath, ref FError error) {
            string osPath = Strings.GetWindowsPath(thePath, ref error);
            if (osPath == null) {
                return null;
            }
            try {
                List<string> ret = new List<string>();
                foreach (string entry in Directory.EnumerateFileSystemEntries(osPath)) {
                    // GetFileName strips the directory part that EnumerateFileSystemEntries puts
                    // on each entry.
                    ret.Add(Path.GetFileName(entry));
                }
                return ret;
            } catch (Exception e) {
                error = ErrorForException("list directory", thePath, e);
                return null;
            }
        }

        public FileStream OpenFile(string thePath, FileMode theMode, FileAccess theAccess, FileShare theSharing, ref FError error) {
            string osPath = Strings.GetWindowsPath(thePath, ref error);
            if (osPath == null) {
                return null;
            }
            try {
                // The caller owns the returned stream and must dispose it.
                return new FileStream(osPath, theMode, theAccess, theSharing);
            } catch (Exception e) {
                error = ErrorForException("open", thePath, e);
                return null;
            }
        }

        /// <summary>
        /// Opens for reading while letting others keep the file open for writing, as an activity
        /// log is while it is read.
        /// </summary>
        public FileStream CreateFileInputStream(string thePath, ref FError error) {
            // FileMode.Open makes a missing file fail with FileNotFoundException, which gives code
            // -2.
            return OpenFile(thePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, ref error);
        }

        /// <summary>
        /// Creates an empty file, or sets an existing file's modification time to now.
        /// </summary>
        public bool TouchFile(string thePath, ref FError error) {
            string osPath = Strings.GetWindowsPath(thePath, ref error);
            if (osPath == null) {
                return false;
            }
            try {
                if (File.Exists(osPath)) {
                    File.SetLastWriteTimeUtc(osPath, DateTime.UtcNow);
                } else {
                    // Disposing at once releases the handle, so the new file stays empty and is
                    // not left locked.
                    new FileStream(osPath, FileMode.CreateNew, FileAccess.Write).Dispose();
                }
            } catch (Exception e) {
                error = ErrorForException("touch", thePath, e);
                return false;
            }
            return true;
        }

        public Stat GetStat(string thePath, ref FError error) {
            string osPath = Strings.GetWindowsPath(thePath, ref error);
            if (osPath == null) {
                return null;
            }
            // There is no try block here: Exists returns false instead of throwing. Later read
            // failures surface from the Stat methods, which report them through their own error
            // parameter.
            if (Directory.Exists(osPath)) {
                return new FileSystemInfoStat(new DirectoryInfo(osPath));
            }
            if (File.Exists(osPath)) {
                return new FileSystemInfoStat(new FileInfo(osPath));
            }
            error = new FError(GetErrorDomain(), ERROR_NOT_FOUND, thePath + ": no such file or directory");
            return null;
        }

        public bool SetLastWriteTimeUtc(string thePath, DateTime theLastWriteTimeUTC, ref FError error) {
            string osPath = Strings.GetWindowsPath(thePath, ref error);
            if (osPath == null) {
                return false;
            }
            try {
                // Directories need the Directory setter. Every other path goes to the File setter,
                // and any exception it raises becomes the error.
                if (Directory.Exists(osPath)) {
                    Directory.SetLastWriteTimeUtc(osPath, theLastWriteTimeUTC);
                } else {
                    File.SetLastWriteTimeUtc(osPath, theLastWriteTimeUTC);
                }
            } catch (Exception e) {
                error = ErrorForException("set modification time of", thePath, e);
                return false;
            }
            return true;
        }

        public bool SetCreationTimeUtc(string thePath, DateTime theCreationTimeUTC, ref FError error) {
            string osPath = Strings.GetWindowsPath(thePath, ref error);
            if (osPath == null) {
                return false;
            }
            try {
                if (Directory.Exists(osPath)) {
                    Directory.SetCreationTimeUtc(osPath, theCreationTimeUTC);
                } else {
                    File.SetCreationTimeUtc(osPath, theCreationTimeUTC);
                }
            } catch (Exception e) {
                error = ErrorForException("set creation time of", thePath, e);
                return false;
            }
            return true;
        }

        /// <summary>
        /// A missing file or directory becomes code -2, anything else -1.
        /// </summary>
        private static FError ErrorForException(string theOperation, string thePath, Exception e) {
            log.Debug(theOperation + " " + thePath + ": " + e);
            // For example, FileNotFoundException gives -2 and UnauthorizedAccessException gives
            // -1. The full exception goes to the debug log, while the FError carries only its
            // message.
            int code = (e is FileNotFoundException || e is DirectoryNotFoundException) ? ERROR_NOT_FOUND : -1;
            return new FError(GetErrorDomain(), code, theOperation + " " + thePath + ": " + e.Message);
        }

        /// <summary>
        /// Stat of a file or directory read through System.IO.
        /// </summary>
        private class FileSystemInfoStat : Stat {
            /// <summary>
            /// This holds the FileSystemInfo that was captured at listing or stat time. Each method
            /// reads from it when called.
            /// </summary>
            private FileSystemInfo _info;

            public FileSystemInfoStat(FileSystemInfo theInfo) {
                _info = theInfo;
            }

            public string Name() {
                return _info.Name;
            }

            /// <summary>
            /// Directories report 0, like the other Stat implementations.
            /// </summary>
            public ulong Length() {
                FileInfo fi = _info as FileInfo;
                // Length exists only on FileInfo, so a directory fails the cast and gives 0.
                return fi == null ? 0 : (ulong)fi.Length;
            }

            public bool IsDirectory() {
                return _info is DirectoryInfo;
            }

            public bool? IsReparsePoint(ref FError error) {
                try {
                    // A reparse point includes symbolic links and junctions. Any exception from
                    // reading the attributes gives null with error set.
                    return (_info.Attributes & FileAttributes.ReparsePoint) != 0;
                } catch (Exception e) {
                    error = ErrorForException("read attributes of", _info.FullName, e);
                    return null;
                }
            }

            public bool? IsDataless(ref FError error) {
                try {
                    // The OS sets this bit on files whose content has to be recalled from
                    // elsewhere when it is read.
                    return (_info.Attributes & FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS) != 0;
                } catch (Exception e) {
                    error = ErrorForException("read attributes of", _info.FullName, e);
                    return null;
                }
            }

            public DateTime? LastWriteTimeUtc(ref FError error) {
                try {
                    // Failures come back as null with error set, so a caller can skip one entry
                    // without giving up the whole listing.
                    return _info.LastWriteTimeUtc;
                } catch (Exception e) {
                    error = ErrorForException("read modification time of", _info.FullName, e);
                    return null;
                }
            }

            public DateTime? CreationTimeUtc(ref FError error) {
                try {
                    return _info.CreationTimeUtc;
                } catch (Exception e) {
                    error = ErrorForException("read creation time of", _info.FullName, e);
                    return null;
                }
            }
        }
    }
}
