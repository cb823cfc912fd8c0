/*
 * Connects to a network share through SMBLibrary's SMB2 client and offers file, folder, stat,
 * read, write, move, remove and free-space operations on paths relative to a base folder on that
 * share. Init parses the share path into host, share and base folder and then calls Connect, which
 * logs in and keeps one file store. Every operation that touches the share first takes the lock on
 * the instance, opens a handle through Open (which turns relative paths into share paths with
 * SMBPath), works on it and releases it in a finally block through Close. Failure statuses and
 * exceptions become FError values, with connection loss marked as a connection error so that
 * callers can call ReconnectIfNecessary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using log4net;
using SMBLibrary;
using SMBLibrary.Client;

namespace Selrinor
{
    /// <summary>
    /// A network share ("//host/share" or "\\host\share") reached through SMBLibrary's SMB2 client
    /// on port 445. A folder after the share name is a prefix of every relative path. One
    /// connection; calls take turns on it.
    /// </summary>
    public class UNCVolumeImpl : UNCVolume, IDisposable
    {
        /// <summary>
        /// One logger for the class, named after the declaring type; connection and failure details
        /// are written at Debug level and reconnects at Info.
        /// </summary>
        private static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Returns null, with error set by Init, when the path cannot be parsed or the first
        /// connection fails; the half-built object is then discarded.
        /// </summary>
        public static UNCVolumeImpl New(string theProtocol, string theUNCPath, string theUsername, string thePassword, ref FError error)
        {
            return new UNCVolumeImpl().Init(theProtocol, theUNCPath, theUsername, thePassword, ref error);
        }

        private UNCVolumeImpl()
        {
        }

        /// <summary>
        /// Parses theUNCPath and connects before returning this. Example: "\\host\share\a\b"
        /// becomes "//host/share/a/b", parts are [host, share, a, b], so the hostname is "host",
        /// the share is "share" and the base path is "a\b".
        /// </summary>
        private UNCVolumeImpl Init(string theProtocol, string theUNCPath, string theUsername, string thePassword, ref FError error)
        {
            string slashed = theUNCPath.Replace('\\', '/');
            // RemoveEmptyEntries drops the empty pieces produced by the leading "//" and by
            // doubled or trailing slashes, so parts[0] is always the host.
            string[] parts = slashed.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            // A path with a single leading slash, or one naming only a host such as "//host", has
            // no share to connect to and is refused before any network call.
            if (!slashed.StartsWith("//") || parts.Length < 2)
            {
                error = new FError(SMBVolumeConstants.ErrorDomain, ArqError.ERROR, "not a network share path: " + theUNCPath);
                return null;
            }
            _protocol = theProtocol;
            _uncPath = theUNCPath;
            _username = theUsername;
            _password = thePassword;
            _hostname = parts[0];
            _shareName = parts[1];
            // Folders after the share name are joined with backslashes, as SMB paths use; with no
            // folders this is an empty string, which SMBPath treats as "no prefix".
            _basePath = string.Join("\\", parts, 2, parts.Length - 2);
            // The fields are set before Connect because Connect reads the hostname, share,
            // username and password from them.
            if (!Connect(ref error))
            {
                return null;
            }
            return this;
        }

        // Implement UNCVolume
        public string Protocol()
        {
            return _protocol;
        }

        public string Path()
        {
            return _uncPath;
        }

        public string Username()
        {
            return _username;
        }

        public string Password()
        {
            return _password;
        }

        public string MountPoint()
        {
            return _uncPath;
        }

        /// <summary>
        /// Cheap when the connection is still up; otherwise Connect tears down whatever is left and
        /// logs in again. Also brings the volume back after Dispose, since Dispose leaves _client
        /// null.
        /// </summary>
        public bool ReconnectIfNecessary(ref FError error)
        {
            lock (this)
            {
                if (_client != null && _client.IsConnected)
                {
                    return true;
                }
                log.Info("reconnecting to " + _uncPath);
                return Connect(ref error);
            }
        }

        /// <summary>
        /// Builds one Item per folder entry, keyed by file name, so a repeated name would keep the
        /// last entry.
        /// </summary>
        public Dictionary<string, Item> ItemsByNameInDirectoryWithRelativePath(string theRelativePath, ref FError error)
        {
            FError listError = null;
            List<FileDirectoryInformation> entries = List(theRelativePath, ref listError);
            if (entries == null)
            {
                // A missing folder has no items, as for the other storage types.
                if (listError.Code == ArqError.ERROR_NOT_FOUND)
                {
                    return new Dictionary<string, Item>();
                }
                error = listError;
                return null;
            }
            Dictionary<string, Item> ret = new Dictionary<string, Item>();
            foreach (FileDirectoryInformation entry in entries)
            {
                Item item = new Item();
                item.Name = entry.FileName;
                item.IsDirectory = (entry.FileAttributes & SMBLibrary.FileAttributes.Directory) != 0;
                // Folders get no FileSize, leaving the Item's default, which matches SMBStat
                // reporting 0 for folders.
                if (!item.IsDirectory)
                {
                    item.FileSize = (ulong)entry.EndOfFile;
                }
                item.FileLastModifiedUtc = entry.LastWriteTime;
                item.CreatedDateUtc = entry.CreationTime;
                ret[item.Name] = item;
            }
            return ret;
        }

        /// <summary>
        /// Unlike ItemsByNameInDirectoryWithRelativePath, a missing folder is an error here and
        /// returns null.
        /// </summary>
        public List<string> ItemNamesInDirectoryAtRelativePath(string theRelativePath, ref FError error)
        {
            List<FileDirectoryInformation> entries = List(theRelativePath, ref error);
            if (entries == null)
            {
                return null;
            }
            List<string> ret = new List<string>();
            foreach (FileDirectoryInformation entry in entries)
            {
                ret.Add(entry.FileName);
            }
            return ret;
        }

        /// <summary>
        /// The fields come from one stat of the path; a missing path returns null with error set to
        /// a not-found FError.
        /// </summary>
        public Item ItemAtRelativePath(string theRelativePath, ref FError error)
        {
            SMBStat st = LstatRelativePath(theRelativePath, ref error) as SMBStat;
            if (st == null)
            {
                return null;
            }
            Item ret = new Item();
            ret.Name = st.Name();
            ret.IsDirectory = st.IsDirectory();
            ret.FileSize = st.Length();
            ret.FileLastModifiedUtc = st.LastWriteTimeUtc(ref error).Value;
            ret.CreatedDateUtc = st.CreationTimeUtc(ref error).Value;
            return ret;
        }

        /// <summary>
        /// Three outcomes: true with the out values filled, false when the path does not exist
        /// (error untouched), or null with error set for any other failure. Out values are only
        /// written on true.
        /// </summary>
        public bool? FileExistsAtRelativePath(string theRelativePath, ref bool outIsDirectory, ref long outDataSize, ref DateTime outLastModifiedUtc, ref FError error)
        {
            FError statError = null;
            SMBStat st = LstatRelativePath(theRelativePath, ref statError) as SMBStat;
            if (st == null)
            {
                if (statError.Code == ArqError.ERROR_NOT_FOUND)
                {
                    return false;
                }
                error = statError;
                return null;
            }
            outIsDirectory = st.IsDirectory();
            outDataSize = (long)st.Length();
            outLastModifiedUtc = st.LastWriteTimeUtc(ref error).Value;
            return true;
        }

        /// <summary>
        /// Opens the path with only FILE_READ_ATTRIBUTES and asks for FileNetworkOpenInformation,
        /// which carries sizes, times and attributes in one reply; the Name is the last component
        /// of the relative path, not anything the server returns.
        /// </summary>
        public Stat LstatRelativePath(string theRelativePath, ref FError error)
        {
            lock (this)
            {
                object handle = null;
                try
                {
                    // Disposition FILE_OPEN and no directory or file option, so both files and
                    // folders can be stat'ed and nothing is created.
                    NTStatus status = Open(out handle, theRelativePath, (AccessMask)FileAccessMask.FILE_READ_ATTRIBUTES, CreateDisposition.FILE_OPEN, 0);
                    FileInformation info = null;
                    if (status == NTStatus.STATUS_SUCCESS)
                    {
                        status = _fileStore.GetFileInformation(out info, handle, FileInformationClass.FileNetworkOpenInformation);
                    }
                    if (status != NTStatus.STATUS_SUCCESS)
                    {
                        error = ErrorForStatus("stat", theRelativePath, status);
                        return null;
                    }
                    return new SMBStat(Strings.GetLastPathComponent(theRelativePath), (FileNetworkOpenInformation)info);
                }
                catch (Exception e)
                {
                    error = ErrorForException("stat", theRelativePath, e);
                    return null;
                }
                finally
                {
                    Close(handle);
                }
            }
        }

        /// <summary>
        /// Creates one folder level; the parent must already exist. An existing entry at the path
        /// counts as success, so repeated calls are harmless.
        /// </summary>
        public bool CreateDirectoryWithRelativePath(string theRelativePath, ref FError error)
        {
            lock (this)
            {
                object handle = null;
                try
                {
                    // FILE_CREATE fails with STATUS_OBJECT_NAME_COLLISION when the name exists
                    // instead of opening it, which is why that status is accepted below.
                    NTStatus status = Open(out handle, theRelativePath, (AccessMask)DirectoryAccessMask.FILE_LIST_DIRECTORY, CreateDisposition.FILE_CREATE, CreateOptions.FILE_DIRECTORY_FILE);
                    if (status != NTStatus.STATUS_SUCCESS && status != NTStatus.STATUS_OBJECT_NAME_COLLISION)
                    {
                        error = ErrorForStatus("create directory", theRelativePath, status);
                        return false;
                    }
                    return true;
                }
                catch (Exception e)
                {
                    error = ErrorForException("create directory", theRelativePath, e);
                    return false;
                }
                finally
                {
                    Close(handle);
                }
            }
        }

        /// <summary>
        /// Collects the range in memory through ReadContentsOfRangeOfFileAtRelativePath; on failure
        /// the partial buffer is thrown away and null is returned.
        /// </summary>
        public byte[] ContentsOfRangeOfFileAtRelativePath(long offset, long length, string theRelativePath, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                if (!ReadContentsOfRangeOfFileAtRelativePath(offset, length, theRelativePath, ms, theDTD, theOD, ref error))
                {
                    return null;
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// An offset or length of -1 means from the start or to the end of the file.
        /// </summary>
        public bool ReadContentsOfRangeOfFileAtRelativePath(long offset, long length, string theRelativePath, MemoryStream theOutputStream, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error)
        {
            // The data-transfer delegate is not passed on; only the op delegate can stop the read
            // between chunks.
            return ReadRange(offset, length, theRelativePath, theOutputStream, theOD, ref error);
        }

        /// <summary>
        /// Writes bytes offset to offset+length of theStream over any file at the path. Uploaded
        /// bytes are not reported here: UNCItemFS reports them once the file is in place.
        /// </summary>
        public bool CreateFileAtRelativePath(MemoryStream theStream, string streamDescription, long offset, long length, string theRelativePath, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error)
        {
            // Writes in chunks no bigger than the server's MaxWriteSize, checking theOD before
            // each chunk. Example: length 200000 with a MaxWriteSize of 65536 gives chunks of
            // 65536, 65536, 65536 and 3392 bytes.
            lock (this)
            {
                object handle = null;
                try
                {
                    // FILE_OVERWRITE_IF creates the file or truncates an existing one, so no bytes
                    // of an older, longer file remain after the write.
                    NTStatus status = Open(out handle, theRelativePath, AccessMask.GENERIC_WRITE, CreateDisposition.FILE_OVERWRITE_IF, CreateOptions.FILE_NON_DIRECTORY_FILE);
                    // Source bytes are taken from the stream starting at offset, but file offsets
                    // start at 0 (the written counter), so the file holds exactly the length bytes
                    // of the range.
                    theStream.Position = offset;
                    long written = 0;
                    // When Open failed the loop never runs and the failure status is reported
                    // after it; a length of 0 leaves an empty file.
                    while (status == NTStatus.STATUS_SUCCESS && written < length)
                    {
                        if (theOD != null && !theOD.OpShouldContinue(ref error))
                        {
                            return false;
                        }
                        byte[] chunk = new byte[Math.Min(length - written, _fileStore.MaxWriteSize)];
                        // A stream that runs out before offset+length bytes stops the write with
                        // its own message rather than writing a short file silently.
                        if (theStream.Read(chunk, 0, chunk.Length) != chunk.Length)
                        {
                            error = new FError(SMBVolumeConstants.ErrorDomain, ArqError.ERROR, streamDescription + " is shorter than " + (offset + length) + " bytes");
                            return false;
                        }
                        int count = 0;
                        status = _fileStore.WriteFile(out count, handle, written, chunk);
                        // A success status with fewer bytes than sent is treated as a failure
                        // rather than resent.
                        if (status == NTStatus.STATUS_SUCCESS && count != chunk.Length)
                        {
                            error = new FError(SMBVolumeConstants.ErrorDomain, ArqError.ERROR, "wrote " + count + " of " + chunk.Length + " bytes to " + _uncPath + theRelativePath);
                            return false;
                        }
                        written += count;
                    }
                    if (status != NTStatus.STATUS_SUCCESS)
                    {
                        error = ErrorForStatus("write " + streamDescription + " to", theRelativePath, status);
                        return false;
                    }
                    return true;
                }
                catch (Exception e)
                {
                    error = ErrorForException("write " + streamDescription + " to", theRelativePath, e);
                    return false;
                }
                finally
                {
                    Close(handle);
                }
            }
        }

        /// <summary>
        /// A path that is already gone counts as removed.
        /// </summary>
        public bool RemoveFileAtRelativePath(string theRelativePath, ref FError error)
        {
            // FILE_NON_DIRECTORY_FILE makes the open fail if the path is a folder, so this never
            // removes a folder.
            return Remove(theRelativePath, CreateOptions.FILE_NON_DIRECTORY_FILE, ref error);
        }

        /// <summary>
        /// The directory must be empty.
        /// </summary>
        public bool RemoveDirectoryAtRelativePath(string theRelativePath, ref FError error)
        {
            // FILE_DIRECTORY_FILE makes the open fail on a file; a folder that still has entries
            // is refused by the server and that status is returned as an error.
            return Remove(theRelativePath, CreateOptions.FILE_DIRECTORY_FILE, ref error);
        }

        /// <summary>
        /// Replaces a file at the destination.
        /// </summary>
        public bool MoveItem(string theFromRelativePath, string theToRelativePath, ref FError error)
        {
            // Renames by opening the source with DELETE access and setting rename information on
            // that handle; the destination is a full share path, so moves across folders within
            // the share work.
            lock (this)
            {
                object handle = null;
                try
                {
                    NTStatus status = Open(out handle, theFromRelativePath, AccessMask.DELETE, CreateDisposition.FILE_OPEN, 0);
                    if (status == NTStatus.STATUS_SUCCESS)
                    {
                        FileRenameInformationType2 rename = new FileRenameInformationType2();
                        // The target goes through SMBPath so it gets the same base folder prefix
                        // as the source.
                        rename.FileName = SMBPath(theToRelativePath);
                        rename.ReplaceIfExists = true;
                        status = _fileStore.SetFileInformation(handle, rename);
                    }
                    if (status != NTStatus.STATUS_SUCCESS)
                    {
                        error = ErrorForStatus("move to " + theToRelativePath + ":", theFromRelativePath, status);
                        return false;
                    }
                    return true;
                }
                catch (Exception e)
                {
                    error = ErrorForException("move to " + theToRelativePath + ":", theFromRelativePath, e);
                    return false;
                }
                finally
                {
                    Close(handle);
                }
            }
        }

        /// <summary>
        /// The free space of the share, whatever path is given.
        /// </summary>
        public ulong? FreeBytes(string theRelativePath, ref FError error)
        {
            // Asks for the file system's full-size information on the connected share;
            // theRelativePath plays no part in the request and "/" is used in error messages.
            lock (this)
            {
                try
                {
                    FileSystemInformation info = null;
                    NTStatus status = _fileStore.GetFileSystemInformation(out info, FileSystemInformationClass.FileFsFullSizeInformation);
                    if (status != NTStatus.STATUS_SUCCESS)
                    {
                        error = ErrorForStatus("free space of", "/", status);
                        return null;
                    }
                    FileFsFullSizeInformation size = (FileFsFullSizeInformation)info;
                    // Bytes = units available to the caller × sectors per unit × bytes per sector,
                    // computed in ulong after the first cast. Example: 1000 units × 8 sectors ×
                    // 512 bytes = 4096000.
                    return (ulong)size.CallerAvailableAllocationUnits * size.SectorsPerAllocationUnit * size.BytesPerSector;
                }
                catch (Exception e)
                {
                    error = ErrorForException("free space of", "/", e);
                    return null;
                }
            }
        }

        /// <summary>
        /// A copy of the file in a local temp file, deleted when the stream is closed.
        /// </summary>
        public FileStream OpenRelativePathForReading(string theRelativePath, ref FError error)
        {
            // Copies the whole remote file into a temp file and hands that back, so the caller
            // reads locally without holding the share lock.
            FileStream fs = null;
            try
            {
                // DeleteOnClose removes the temp file when the returned stream is disposed,
                // including on the failure paths below; FileShare.Delete allows that while others
                // have it open.
                fs = new FileStream(System.IO.Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite, FileShare.Read | FileShare.Delete, 65536, FileOptions.DeleteOnClose);
                // Offset and length of -1 read the whole file; no op delegate, so the copy cannot
                // be cancelled.
                if (!ReadRange(-1, -1, theRelativePath, fs, null, ref error))
                {
                    fs.Dispose();
                    return null;
                }
                // Rewound because the copy left the position at the end of the data.
                fs.Position = 0;
                return fs;
            }
            catch (Exception e)
            {
                if (fs != null)
                {
                    fs.Dispose();
                }
                error = ErrorForException("copy to a temp file:", theRelativePath, e);
                return null;
            }
        }

        /// <summary>
        /// Takes the lock so a disconnect cannot happen in the middle of another call on this
        /// connection.
        /// </summary>
        public void Dispose()
        {
            lock (this)
            {
                Disconnect();
            }
        }

        // Private:
        private bool Connect(ref FError error)
        {
            // Drops any previous client first, so a reconnect always starts from a fresh client
            // and file store.
            Disconnect();
            string domain = "";
            // A username of the form "DOMAIN\name" is split at the first backslash; "WORK\backup"
            // logs in as user "backup" in domain "WORK", and a name without a backslash uses an
            // empty domain.
            string user = _username ?? "";
            int backslash = user.IndexOf('\\');
            if (backslash >= 0)
            {
                domain = user.Substring(0, backslash);
                user = user.Substring(backslash + 1);
            }
            try
            {
                log.Debug("connecting to " + _uncPath);
                // DirectTCPTransport is SMB over TCP port 445, which the error message below
                // names.
                _client = new SMB2Client();
                if (!_client.Connect(_hostname, SMBTransportType.DirectTCPTransport))
                {
                    error = new FError(SMBVolumeConstants.ErrorDomain, ArqError.ERROR_CONNECTION, "unable to connect to " + _uncPath + ": no answer from " + _hostname + " on port 445");
                    Disconnect();
                    return false;
                }
                // The tree connect to the share only happens after a successful login, and a
                // failure at either step is reported with the same message.
                NTStatus status = _client.Login(domain, user, _password ?? "");
                if (status == NTStatus.STATUS_SUCCESS)
                {
                    // Only a non-null _fileStore makes the connection usable; Open returns
                    // STATUS_INVALID_SMB while it is null.
                    _fileStore = _client.TreeConnect(_shareName, out status);
                }
                if (status != NTStatus.STATUS_SUCCESS)
                {
                    // Wrong credentials or share name: no retry will help.
                    error = new FError(SMBVolumeConstants.ErrorDomain, ArqError.ERROR, "cannot log in to " + _uncPath + " as " + user + ": " + status);
                    Disconnect();
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                log.Debug("SMB connect exception: " + e.ToString());
                // Exceptions during connect are reported as connection errors, unlike login and
                // share failures, so callers can tell a network problem from bad credentials.
                error = new FError(SMBVolumeConstants.ErrorDomain, ArqError.ERROR_CONNECTION, "unable to connect to " + _uncPath + ": " + e.Message);
                Disconnect();
                return false;
            }
        }

        /// <summary>
        /// Best-effort teardown: the tree and session are only closed while the client still
        /// reports a connection, exceptions are logged and swallowed, and both fields end up null
        /// in every case.
        /// </summary>
        private void Disconnect()
        {
            if (_client == null)
            {
                return;
            }
            try
            {
                if (_client.IsConnected)
                {
                    if (_fileStore != null)
                    {
                        _fileStore.Disconnect();
                    }
                    _client.Logoff();
                }
                _client.Disconnect();
            }
            catch (Exception e)
            {
                log.Debug("SMB disconnect exception: " + e.ToString());
            }
            _fileStore = null;
            _client = null;
        }

        /// <summary>
        /// Turns a relative path into a path within the share, adding the base folder. Example:
        /// base "a\b" and "/x/y/" give "a\b\x\y"; an empty relative path gives "a\b"; with an empty
        /// base "/x" gives "x".
        /// </summary>
        private string SMBPath(string theRelativePath)
        {
            // Leading and trailing separators are trimmed because SMB paths on the share are
            // written without a leading backslash.
            string path = theRelativePath.Replace('/', '\\').Trim('\\');
            if (_basePath.Length == 0)
            {
                return path;
            }
            return path.Length == 0 ? _basePath : _basePath + "\\" + path;
        }

        /// <summary>
        /// Every open adds SYNCHRONIZE and FILE_SYNCHRONOUS_IO_NONALERT, and shares read, write and
        /// delete access so other clients' opens are not blocked.
        /// </summary>
        private NTStatus Open(out object handle, string theRelativePath, AccessMask theAccess, CreateDisposition theDisposition, CreateOptions theOptions)
        {
            handle = null;
            if (_fileStore == null)
            {
                // With no file store (disconnected or disposed) no request is sent; ErrorForStatus
                // maps this status to a connection error.
                return NTStatus.STATUS_INVALID_SMB;
            }
            FileStatus fileStatus;
            return _fileStore.CreateFile(out handle, out fileStatus, SMBPath(theRelativePath), theAccess | AccessMask.SYNCHRONIZE, SMBLibrary.FileAttributes.Normal, ShareAccess.Read | ShareAccess.Write | ShareAccess.Delete, theDisposition, theOptions | CreateOptions.FILE_SYNCHRONOUS_IO_NONALERT, null);
        }

        /// <summary>
        /// Called from every finally block; it skips a null handle from a failed Open and a store
        /// that has gone away.
        /// </summary>
        private void Close(object handle)
        {
            if (handle != null && _fileStore != null)
            {
                _fileStore.CloseFile(handle);
            }
        }

        /// <summary>
        /// The folder's entries without "." and "..".
        /// </summary>
        private List<FileDirectoryInformation> List(string theRelativePath, ref FError error)
        {
            // Lists with the "*" pattern and FileDirectoryInformation, which gives names,
            // attributes, sizes and times for each entry.
            lock (this)
            {
                object handle = null;
                try
                {
                    NTStatus status = Open(out handle, theRelativePath, (AccessMask)DirectoryAccessMask.FILE_LIST_DIRECTORY, CreateDisposition.FILE_OPEN, CreateOptions.FILE_DIRECTORY_FILE);
                    List<QueryDirectoryFileInformation> entries = null;
                    if (status == NTStatus.STATUS_SUCCESS)
                    {
                        status = _fileStore.QueryDirectory(out entries, handle, "*", FileInformationClass.FileDirectoryInformation);
                    }
                    // STATUS_NO_MORE_FILES is accepted because the server may answer with it when
                    // a folder has nothing to list.
                    if (status != NTStatus.STATUS_SUCCESS && status != NTStatus.STATUS_NO_MORE_FILES)
                    {
                        error = ErrorForStatus("list", theRelativePath, status);
                        return null;
                    }
                    List<FileDirectoryInformation> ret = new List<FileDirectoryInformation>();
                    foreach (FileDirectoryInformation entry in entries)
                    {
                        // The "." and ".." entries that servers return are dropped so callers see
                        // only real children.
                        if (!entry.FileName.Equals(".") && !entry.FileName.Equals(".."))
                        {
                            ret.Add(entry);
                        }
                    }
                    return ret;
                }
                catch (Exception e)
                {
                    error = ErrorForException("list", theRelativePath, e);
                    return null;
                }
                finally
                {
                    Close(handle);
                }
            }
        }

        /// <summary>
        /// Reads chunks of at most MaxReadSize into theOutputStream. A negative offset means 0 and
        /// a negative length means "until end of file". Example: offset 100, length 10 asks for 10
        /// bytes at 100 and succeeds only if all 10 arrive.
        /// </summary>
        private bool ReadRange(long offset, long length, string theRelativePath, Stream theOutputStream, OpDelegate theOD, ref FError error)
        {
            lock (this)
            {
                object handle = null;
                try
                {
                    NTStatus status = Open(out handle, theRelativePath, AccessMask.GENERIC_READ, CreateDisposition.FILE_OPEN, CreateOptions.FILE_NON_DIRECTORY_FILE);
                    // Offsets of 0 and -1 both start at the beginning of the file.
                    long position = offset > 0 ? offset : 0;
                    long received = 0;
                    while (status == NTStatus.STATUS_SUCCESS && (length < 0 || received < length))
                    {
                        if (theOD != null && !theOD.OpShouldContinue(ref error))
                        {
                            return false;
                        }
                        byte[] data = null;
                        // The request is sized to the bytes still wanted, so the last chunk of a
                        // range never asks past its end.
                        long want = length < 0 ? _fileStore.MaxReadSize : Math.Min(length - received, _fileStore.MaxReadSize);
                        status = _fileStore.ReadFile(out data, handle, position, (int)want);
                        // An empty successful read is treated as end of file, so a whole-file read
                        // stops instead of looping.
                        if (status == NTStatus.STATUS_END_OF_FILE || (status == NTStatus.STATUS_SUCCESS && data.Length == 0))
                        {
                            // End of file is normalised to one status so the check after the loop
                            // accepts it in both forms.
                            status = NTStatus.STATUS_END_OF_FILE;
                            break;
                        }
                        if (status == NTStatus.STATUS_SUCCESS)
                        {
                            theOutputStream.Write(data, 0, data.Length);
                            position += data.Length;
                            received += data.Length;
                        }
                    }
                    if (status != NTStatus.STATUS_SUCCESS && status != NTStatus.STATUS_END_OF_FILE)
                    {
                        error = ErrorForStatus("read", theRelativePath, status);
                        return false;
                    }
                    // A fixed-length range that hit end of file early is an error, reported with
                    // the byte count received.
                    if (length >= 0 && received < length)
                    {
                        error = new FError(SMBVolumeConstants.ErrorDomain, ArqError.ERROR, "unexpected EOF reading " + _uncPath + theRelativePath + " (" + received + " bytes received)");
                        return false;
                    }
                    return true;
                }
                catch (Exception e)
                {
                    error = ErrorForException("read", theRelativePath, e);
                    return false;
                }
                finally
                {
                    Close(handle);
                }
            }
        }

        /// <summary>
        /// Deletes by opening with DELETE access and marking the handle delete-pending; the server
        /// removes the entry when the handle is closed in the finally block.
        /// </summary>
        private bool Remove(string theRelativePath, CreateOptions theOptions, ref FError error)
        {
            lock (this)
            {
                object handle = null;
                try
                {
                    NTStatus status = Open(out handle, theRelativePath, AccessMask.DELETE, CreateDisposition.FILE_OPEN, theOptions);
                    if (status == NTStatus.STATUS_SUCCESS)
                    {
                        FileDispositionInformation disposition = new FileDispositionInformation();
                        disposition.DeletePending = true;
                        status = _fileStore.SetFileInformation(handle, disposition);
                    }
                    // Not-found statuses from the open or the disposition count as success, so
                    // removing a path that is already gone returns true.
                    if (status != NTStatus.STATUS_SUCCESS && !IsNotFound(status))
                    {
                        error = ErrorForStatus("remove", theRelativePath, status);
                        return false;
                    }
                    return true;
                }
                catch (Exception e)
                {
                    error = ErrorForException("remove", theRelativePath, e);
                    return false;
                }
                finally
                {
                    Close(handle);
                }
            }
        }

        /// <summary>
        /// SMBLibrary answers STATUS_INVALID_SMB when the connection has ended and
        /// STATUS_IO_TIMEOUT when the server did not answer.
        /// </summary>
        private FError ErrorForStatus(string theOperation, string theRelativePath, NTStatus theStatus)
        {
            // Not-found statuses become ERROR_NOT_FOUND, session and timeout statuses become
            // ERROR_CONNECTION with a short description, and any other status keeps its name under
            // the general error code.
            int code = ArqError.ERROR;
            string description = theStatus.ToString();
            if (IsNotFound(theStatus))
            {
                code = ArqError.ERROR_NOT_FOUND;
            }
            else if (theStatus == NTStatus.STATUS_INVALID_SMB || theStatus == NTStatus.STATUS_IO_TIMEOUT || theStatus == NTStatus.STATUS_NETWORK_NAME_DELETED || theStatus == NTStatus.STATUS_USER_SESSION_DELETED)
            {
                code = ArqError.ERROR_CONNECTION;
                description = theStatus == NTStatus.STATUS_IO_TIMEOUT ? "timed out" : "connection was closed";
            }
            return new FError(SMBVolumeConstants.ErrorDomain, code, theOperation + " " + _uncPath + theRelativePath + ": " + description);
        }

        /// <summary>
        /// The four statuses that the server can use for a missing file or folder; ErrorForStatus
        /// and Remove both rely on this set.
        /// </summary>
        private static bool IsNotFound(NTStatus theStatus)
        {
            return theStatus == NTStatus.STATUS_OBJECT_NAME_NOT_FOUND || theStatus == NTStatus.STATUS_OBJECT_PATH_NOT_FOUND || theStatus == NTStatus.STATUS_NO_SUCH_FILE || theStatus == NTStatus.STATUS_NOT_FOUND;
        }

        /// <summary>
        /// The full exception is logged; the returned error is a connection error if the client is
        /// gone or no longer connected, so the cause of the exception decides the code.
        /// </summary>
        private FError ErrorForException(string theOperation, string theRelativePath, Exception e)
        {
            log.Debug(theOperation + " " + _uncPath + theRelativePath + ": " + e.ToString());
            if (_client == null || !_client.IsConnected)
            {
                return new FError(SMBVolumeConstants.ErrorDomain, ArqError.ERROR_CONNECTION, theOperation + " " + _uncPath + theRelativePath + ": connection was closed (" + e.Message + ")");
            }
            return new FError(SMBVolumeConstants.ErrorDomain, ArqError.ERROR, theOperation + " " + _uncPath + theRelativePath + ": " + e.Message);
        }

        private string _protocol;
        private string _uncPath;
        private string _username;
        private string _password;
        private string _hostname;
        private string _shareName;
        /// <summary>
        /// Base folder joined with backslashes, empty when the share path names no folder.
        /// </summary>
        private string _basePath;
        /// <summary>
        /// Null until Connect succeeds and after Disconnect; ReconnectIfNecessary uses this and
        /// IsConnected to decide whether to reconnect.
        /// </summary>
        private SMB2Client _client;
        /// <summary>
        /// The tree connection to the share that all file requests go through; null whenever no
        /// usable connection exists.
        /// </summary>
        private ISMBFileStore _fileStore;

        /// <summary>
        /// Stat of a file or folder on the share.
        /// </summary>
        private class SMBStat : Stat
        {
            private string _name;
            private FileNetworkOpenInformation _info;

            public SMBStat(string theName, FileNetworkOpenInformation theInfo)
            {
                _name = theName;
                _info = theInfo;
            }

            public string Name()
            {
                return _name;
            }

            /// <summary>
            /// Directories report 0, like the other Stat implementations.
            /// </summary>
            public ulong Length()
            {
                return IsDirectory() ? 0 : (ulong)_info.EndOfFile;
            }

            public bool IsDirectory()
            {
                return (_info.FileAttributes & SMBLibrary.FileAttributes.Directory) != 0;
            }

            public bool? IsReparsePoint(ref FError error)
            {
                // Reads the reparse-point attribute flag directly; error is never set.
                return (_info.FileAttributes & SMBLibrary.FileAttributes.ReparsePoint) != 0;
            }

            public bool? IsDataless(ref FError error)
            {
                // Tests the attribute bit defined in StatConstants against the raw attribute
                // value; error is never set.
                return ((uint)_info.FileAttributes & StatConstants.FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS) != 0;
            }

            public DateTime? LastWriteTimeUtc(ref FError error)
            {
                // A missing time from the server becomes DateTime.MinValue, so callers that read
                // .Value never see null.
                return _info.LastWriteTime ?? DateTime.MinValue;
            }

            public DateTime? CreationTimeUtc(ref FError error)
            {
                return _info.CreationTime ?? DateTime.MinValue;
            }
        }
    }
}
