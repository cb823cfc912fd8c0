using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Selrinor {
    /// <summary>
    /// File operations on the local disk for the whole agent, through FileManager.SharedFileManager.
    /// The single-item operations go to a FileManagerImpl; the rest (creating directory trees,
    /// reading whole files or ranges, atomic writes) are built here on top of them.
    /// </summary>
    public class FileManager {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static readonly FileManager _shared = new FileManager(new LocalFileManagerImpl());

        private FileManagerImpl _impl;

        public static string GetErrorDomain() {
            return "FileManagerErrorDomain";
        }

        public static FileManager SharedFileManager {
            get { return _shared; }
        }

        private FileManager(FileManagerImpl theImpl) {
            _impl = theImpl;
        }

        public bool ItemExistsAtPath(string thePath) {
            bool isDirectory = false;
            return _impl.ItemExistsAtPath(thePath, ref isDirectory);
        }

        public bool ItemExistsAtPath(string thePath, ref bool isDirectory) {
            return _impl.ItemExistsAtPath(thePath, ref isDirectory);
        }

        /// <summary>
        /// Removes a file, or a directory with everything in it. A missing item is an error (-2).
        /// </summary>
        public bool RemoveItemAtPath(string thePath, ref FError error) {
            return _impl.RemoveItemAtPath(thePath, ref error);
        }

        /// <summary>
        /// A file replaces an existing file at the destination.
        /// </summary>
        public bool MoveItem(string theFromPath, string theToPath, ref FError error) {
            return _impl.MoveItem(theFromPath, theToPath, ref error);
        }

        public bool CopyDirectory(string theFromDir, string theToDir, ref FError error) {
            return _impl.CopyDirectory(theFromDir, theToDir, ref error);
        }

        /// <summary>
        /// Without intermediate directories the parent must exist; with them, missing parents are
        /// created and an existing directory counts as success.
        /// </summary>
        public bool CreateDirectory(string thePath, bool theWithIntermediateDirectories, ref FError error) {
            if (theWithIntermediateDirectories) {
                return EnsureDirectoryExists(thePath, ref error);
            }
            return _impl.CreateDirectory(thePath, ref error);
        }

        /// <summary>
        /// Creates theDir and any missing parents. A file in the way is an error.
        /// </summary>
        public bool EnsureDirectoryExists(string theDir, ref FError error) {
            bool isDirectory = false;
            if (_impl.ItemExistsAtPath(theDir, ref isDirectory)) {
                if (!isDirectory) {
                    error = new FError(GetErrorDomain(), -1, "cannot create directory " + theDir + ": a file is in the way");
                    return false;
                }
                return true;
            }
            string parent = Strings.GetStringByDeletingLastPathComponent(theDir);
            if (parent.Length > 0 && !parent.Equals(theDir) && !EnsureDirectoryExists(parent, ref error)) {
                return false;
            }
            FError createError = null;
            if (!_impl.CreateDirectory(theDir, ref createError)) {
                // Another thread may have created it meanwhile.
                if (!_impl.ItemExistsAtPath(theDir, ref isDirectory) || !isDirectory) {
                    error = createError;
                    return false;
                }
            }
            return true;
        }

        public bool EnsureParentPathExistsForPath(string thePath, ref FError error) {
            return EnsureDirectoryExists(Strings.GetStringByDeletingLastPathComponent(thePath), ref error);
        }

        /// <summary>
        /// Names of the directory's entries, without the directory path.
        /// </summary>
        public List<string> GetContentsOfDirectory(string thePath, ref FError error) {
            return _impl.GetContentsOfDirectory(thePath, ref error);
        }

        public FileStream CreateFileInputStream(string thePath, ref FError error) {
            return _impl.CreateFileInputStream(thePath, ref error);
        }

        public Stat GetStat(string thePath, ref FError error) {
            return _impl.GetStat(thePath, ref error);
        }

        public bool TouchFile(string thePath, ref FError error) {
            return _impl.TouchFile(thePath, ref error);
        }

        /// <summary>
        /// Appends the whole file to theOutputStream. A missing file is an error with code -2.
        /// </summary>
        public bool GetContentsOfFile(string thePath, MemoryStream theOutputStream, ref FError error) {
            using (FileStream fis = _impl.CreateFileInputStream(thePath, ref error)) {
                if (fis == null) {
                    return false;
                }
                return Streams.CopyFromStreamToStream(fis, thePath, theOutputStream, "memory stream", ref error);
            }
        }

        /// <summary>
        /// Appends exactly theLength bytes from theOffset; a file too short for that is an error.
        /// </summary>
        public bool GetContentsOfRangeOfFile(string thePath, long theOffset, long theLength, MemoryStream theOutputStream, ref FError error) {
            using (FileStream fis = _impl.CreateFileInputStream(thePath, ref error)) {
                if (fis == null) {
                    return false;
                }
                try {
                    fis.Position = theOffset;
                } catch (Exception e) {
                    error = new FError(GetErrorDomain(), -1, "seek to " + theOffset + " in " + thePath + ": " + e.Message);
                    return false;
                }
                return Streams.CopyFromStreamToStream(fis, thePath, theLength, theOutputStream, "memory stream", ref error);
            }
        }

        /// <summary>
        /// Writes the data to a new temporary file in theTempDir, then moves it over thePath, so
        /// readers see either the old file or the whole new one. theTempDir should be on the same
        /// volume as thePath (callers pass its directory). theDescription names the data in errors.
        /// </summary>
        public bool WriteDataAtomicallyToFile(string theTempDir, byte[] theData, string theDescription, string thePath, ref FError error) {
            if (!EnsureDirectoryExists(theTempDir, ref error)) {
                return false;
            }
            string tempPath = theTempDir + "/." + Guid.NewGuid().ToString() + ".tmp";
            using (FileStream fos = _impl.OpenFile(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, ref error)) {
                if (fos == null) {
                    return false;
                }
                try {
                    fos.Write(theData, 0, theData.Length);
                    fos.Flush(true);
                } catch (Exception e) {
                    log.Debug(e);
                    error = new FError(GetErrorDomain(), -1, "write " + theDescription + " to " + tempPath + ": " + e.Message);
                    fos.Dispose();
                    RemoveTempFile(tempPath);
                    return false;
                }
            }
            if (!EnsureParentPathExistsForPath(thePath, ref error) || !_impl.MoveItem(tempPath, thePath, ref error)) {
                RemoveTempFile(tempPath);
                error = error.ErrorWithModifiedDescription("save " + theDescription + ": " + error.Description);
                return false;
            }
            return true;
        }

        private void RemoveTempFile(string theTempPath) {
            FError removeError = null;
            if (!_impl.RemoveItemAtPath(theTempPath, ref removeError)) {
                log.Error("error removing temp file " + theTempPath + ": " + removeError.Description);
            }
        }
    }
}
