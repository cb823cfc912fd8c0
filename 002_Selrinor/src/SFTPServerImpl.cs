/*
 * Wraps one SSH.NET SftpClient connection behind the SFTPServer interface and turns library
 * exceptions into FError values passed back by reference. New builds connection settings from the
 * stored host, port and credentials, connects, and records the server's host key in a per-host
 * file; if anything fails it returns null. Most operations lock the instance and delegate to a
 * matching Locked method, so calls on one object run one at a time over the shared client.
 * Connection losses become ERROR_CONNECTION, missing paths mostly become not-found results or
 * successes, and other failures become ERROR. Dispose disconnects and releases the client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.Reflection;
using log4net;
using Newtonsoft.Json;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;
using System.Threading;

namespace Selrinor
{
    public class SFTPServerImpl : SFTPServer, IDisposable
    {
		/// <summary>
		/// Built once in Init by MakeConnectionInfo and kept so that log lines and error texts can
		/// name the host after connecting.
		/// </summary>
		private ConnectionInfo _connectionInfo = null;
		/// <summary>
		/// The single client used by every Locked method; it is null after a failed connect or
		/// after Dispose, so operations need an instance that connected successfully and has not
		/// been disposed.
		/// </summary>
		private SftpClient _sftpClient = null;
        private static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// Chunk size for reads in LockedGetContentsOfRangeOfFile: a 100,000-byte range takes three
		/// full reads and one of 1,696 bytes, then a zero-length request that ends the loop.
		/// </summary>
		static int BUFSIZE = 32768;

		/// <summary>
		/// Returns a connected instance, or null with error set when the settings can't be built or
		/// the connection fails; the private constructor forces every instance through this path.
		/// The caller owns the result and should Dispose it.
		/// </summary>
		public static SFTPServerImpl New(string theHostname, long? thePort, string theUsername, string thePassword, string thePrivateKeyPath, string thePassphrase, ref FError error)
		{
			return new SFTPServerImpl().Init(theHostname, thePort, theUsername, thePassword, thePrivateKeyPath, thePassphrase, ref error);
        }

        private SFTPServerImpl()
        {
        }

        /// <summary>
        /// The settings are stored first because MakeConnectionInfo and the host-key handler read
        /// them from fields.
        /// </summary>
        SFTPServerImpl Init(string theHostname, long? thePort, string theUsername, string thePassword, string thePrivateKeyPath, string thePassphrase, ref FError error)
        {
            _hostname = theHostname;
            _port = thePort;
            _username = theUsername;
            _password = thePassword;
            _privateKeyPath = thePrivateKeyPath;
            _passphrase = thePassphrase;

            // A null result means the private key could not be read or its path could not be
            // converted, and error has already been filled.
            _connectionInfo = MakeConnectionInfo(ref error);
            if (_connectionInfo == null)
                return null;

            _sftpClient = new SftpClient(_connectionInfo);
            // A one-minute limit applies while connecting; it is raised to five minutes only after
            // Connect succeeds.
            _sftpClient.OperationTimeout = new TimeSpan(0, 1, 0);
            // Runs during Connect with the server's host key and overwrites the stored key file
            // for this hostname; a failure to save is only logged and does not stop the
            // connection, and nothing in this handler rejects the key.
            _sftpClient.HostKeyReceived += (object sender, HostKeyEventArgs e) =>
            {
                if (e != null && e.HostKey != null)
                {
                    FError fingerprintError = null;
                    if (!UpdateFingerprint(e.HostKey, ref fingerprintError))
                    {
                        log.Error("error saving fingerprint: " + fingerprintError.Description);
                    }
                }
            };
			try
			{
				log.Debug("connecting to " + _connectionInfo.Host);
                // Any exception from Connect, including authentication failures, falls to the
                // catch below and is reported as ERROR_CONNECTION.
                _sftpClient.Connect();
				log.Debug("connected to " + _connectionInfo.Host);

                // Once connected, set timeout to 5 minutes.
                _sftpClient.OperationTimeout = new TimeSpan(0, 5, 0);
			}
			catch (Exception e)
			{
				log.Debug("SFTP connect exception: " + e.ToString());
                // The half-built client is released and Init returns null, so New hands back no
                // instance for a connection that never opened.
                _sftpClient.Dispose();
                _sftpClient = null;
				error = new FError(SFTPServerConstants.ErrorDomain, ArqError.ERROR_CONNECTION, "failed to connect to " + _connectionInfo.Host + ": " + e.Message);
				return null;
			}
			
			return this;
		}

        // Implement SFTPServer
        public string GetErrorDomain()
        {
            // This domain string differs from SFTPServerConstants.ErrorDomain; it is used for the
            // not-found errors of LockedItemAtPath and the short-read error of
            // LockedGetContentsOfRangeOfFile, while other errors use the shared constant.
            return "SFTPServerImplErrorDomain";
        }

        public string Hostname
        {
            get { return _hostname; }
        }
        public long? Port
        {
            get { return _port; }
        }
        public string Username
        {
            get { return _username; }
        }
        public string Password
        {
            get { return _password; }
        }
        public string PrivateKeyPath
        {
            get { return _privateKeyPath; }
        }
        public string Passphrase
        {
            get { return _passphrase; }
        }

        public string GetWorkingDirectory(ref FError error)
        {
            // Locking the instance serializes calls onto the one SftpClient; the lock is
            // reentrant, which LockedCreateDirectory relies on when it calls the public
            // FileExistsAtPath and CreateDirectory while already holding it.
            lock (this)
            {
                return LockedGetWorkingDirectory(ref error);
            }
        }

        private string LockedGetWorkingDirectory(ref FError error)
        {
            try
            {
                // Reading WorkingDirectory can throw once the connection is gone; both catch paths
                // return null with error set.
                return _sftpClient.WorkingDirectory;
            }
            catch (SshConnectionException sce)
            {
                log.Debug("WorkingDirectory: " + sce.ToString());
                error = new FError(SFTPServerConstants.ErrorDomain, ArqError.ERROR_CONNECTION, "Get working directory: " + sce.Message);
                return null;
            }
            catch (Exception e)
            {
                log.Debug("GetWorkingDirectory: " + e.ToString());
                error = new FError(SFTPServerConstants.ErrorDomain, ArqError.ERROR, "GetWorkingDirectory: " + e.Message);
                return null;
            }
        }

        public Item ItemAtPath(string thePath, ref FError error)
        {
            lock (this)
            {
                return LockedItemAtPath(thePath, ref error);
            }
        }

        private Item LockedItemAtPath(string thePath, ref FError error)
        {
            try
            {
                // One GetAttributes request both confirms the path exists and supplies the type,
                // size and time.
                SftpFileAttributes attrs = _sftpClient.GetAttributes(thePath);
                Item ret = new Item();
                ret.IsDirectory = attrs.IsDirectory;
                // Size is a long in SftpFileAttributes and is cast straight to ulong.
                ret.FileSize = (ulong)attrs.Size;
                // Converted to UTC to match the UTC times LockedItemsByName reads from
                // LastWriteTimeUtc.
                ret.FileLastModifiedUtc = attrs.LastWriteTime.ToUniversalTime();
                return ret;
            }
            catch (SshConnectionException sce)
            {
                log.Debug("GetAttributes: " + sce.ToString());
                error = new FError(SFTPServerConstants.ErrorDomain, ArqError.ERROR_CONNECTION, "Item at path " + thePath + ": " + sce.Message);
                return null;
            }
            catch (SftpPathNotFoundException)
            {
                error = new FError(GetErrorDomain(), ArqError.ERROR_NOT_FOUND, thePath + " does not exist");
                return null;
            }
            catch (Exception e)
            {
                if (e is SshException && e.Message.Equals("failure", StringComparison.InvariantCultureIgnoreCase))
                {
                    // It seems like some SFTP servers, when GetAttributes causes an io error due to an
                    // apparently non-existent path, return e.Message=="failure" instead of returning 
                    // ArqError.notFound.
                    log.Debug("ItemAtPath(" + thePath + ") exception (returning not-found error): " + e.ToString());
                    error = new FError(GetErrorDomain(), ArqError.ERROR_NOT_FOUND, thePath + " does not exist");
                    return null;
                }

                // Permission denied is also reported as not found, in this class's own error
                // domain, matching how LockedFileExistsAtPath treats it as absence.
                if (e is SftpPermissionDeniedException)
                {
                    log.Debug("ItemAtPath(" + thePath + ") exception (returning not-found error): " + e.ToString());
                    error = new FError(GetErrorDomain(), ArqError.ERROR_NOT_FOUND, thePath + " does not exist");
                    return null;
                }

                // Any other failure gets the generic ERROR code under the shared domain.
                error = new FError(SFTPServerConstants.ErrorDomain, ArqError.ERROR, "ItemAtPath(" + thePath + "): " + e.Message);
                return null;
            }
        }

        public Dictionary<string, Item> ItemsByName(string theDirectoryPath, ref FError error)
        {
            lock (this)
            {
                return LockedItemsByName(theDirectoryPath, ref error);
            }
        }

        /// <summary>
        /// Lists one directory into a map from entry name to Item. A missing or unreadable
        /// directory yields an empty map with error untouched, so callers can't tell it from an
        /// empty directory; connection and other failures return null with error set.
        /// </summary>
        private Dictionary<string, Item> LockedItemsByName(string theDirectoryPath, ref FError error)
        {
            try
            {
                Dictionary<string, Item> ret = new Dictionary<string, Item>();
                foreach (ISftpFile sftpFile in _sftpClient.ListDirectory(theDirectoryPath))
                {
                    // The self and parent entries are skipped so that only real children are
                    // returned.
                    if (sftpFile.Name.Equals(".") || sftpFile.Name.Equals(".."))
                        continue;
                    Item item = new Item();
                    item.Name = sftpFile.Name;
                    item.IsDirectory = sftpFile.IsDirectory;
                    // Only files get a size and a modification time; directories are left without
                    // them.
                    if (!item.IsDirectory)
                    {
                        item.FileSize = (ulong)sftpFile.Length;
                        item.FileLastModifiedUtc = sftpFile.LastWriteTimeUtc;
                    }
                    // Add throws on a repeated name, which would fall to the generic catch and
                    // fail the whole listing with ERROR.
                    ret.Add(item.Name, item);
                }
                return ret;
            }
            catch (SshConnectionException sce)
            {
                error = new FError(SFTPServerConstants.ErrorDomain, ArqError.ERROR_CONNECTION, "Items by name in " + theDirectoryPath + ": " + sce.Message);
                return null;
            }
            catch (SftpPermissionDeniedException) // Somehow if a directory doesn't exist we get this instead of notFoundError. Weird.
            {
                // No info available.
                return new Dictionary<string, Item>();
            }
            catch (SftpPathNotFoundException)
            {
                // No info available.
                return new Dictionary<string, Item>();
            }
            catch (Exception e)
            {
                log.Debug("GetItemsByName(" + theDirectoryPath + "): " + e.ToString());
                error = new FError(SFTPServerConstants.ErrorDomain, ArqError.ERROR, "GetItemsByName(" + theDirectoryPath + "): " + e.Message);
                return null;
            }
        }
        
        public bool CreateDirectory(string thePath, ref FError error)
        {
            lock (this)
            {
                return LockedCreateDirectory(thePath, ref error);
            }
        }

        /// <summary>
        /// Creates thePath and any missing ancestors, succeeding when the path already exists.
        /// Example: with only /backup present, "/backup/a/b/" is trimmed to "/backup/a/b" and found
        /// missing, its parent "/backup/a" is also missing and is created by recursion, and then
        /// "/backup/a/b" is made.
        /// </summary>
        private bool LockedCreateDirectory(string thePath, ref FError error)
        {
            thePath = Strings.GetStringByDeletingTrailingSlash(thePath);
            // Relative paths are rejected so that the walk up through parent paths has a root to
            // climb towards.
            if (!thePath.StartsWith("/"))
            {
                error = new FError(SFTPServerConstants.ErrorDomain, ArqError.ERROR, "can't create directory (doesn't begin with a slash): " + thePath);
                return false;
            }

            bool exists = false;
            bool isDir = false;
            ulong dataSize = 0;
            DateTime lastModifiedUtc = DateTime.UtcNow;
            // A false return means the existence query itself failed and error is set; a missing
            // path comes back as true with exists false.
            if (!FileExistsAtPath(ref exists, thePath, ref isDir, ref dataSize, ref lastModifiedUtc, ref error))
            {
                return false;
            }
            // Any existing entry, directory or not, counts as success here.
            if (exists)
            {
                return true;
            }

            // Make sure parent path exists:
            string parentPath = Strings.GetStringByDeletingLastPathComponent(thePath);
            bool parentPathExists = false;
            // isDir from the first query is reused; the second query overwrites it only when the
            // parent exists, which is the only case in which the check below reads it.
            if (!FileExistsAtPath(ref parentPathExists, parentPath, ref isDir, ref dataSize, ref lastModifiedUtc, ref error))
            {
                return false;
            }
            if (parentPathExists && !isDir)
            {
                error = new FError(SFTPServerConstants.ErrorDomain, ArqError.ERROR, "parent " + parentPath + " is not a directory");
                return false;
            }
            if (!parentPathExists)
            {
                // Recursing through the public method re-enters the lock this thread already
                // holds, which C# monitors allow.
                if (!CreateDirectory(parentPath, ref error))
                {
                    return false;
                }
            }

            log.Debug("sftp mkdir(" + thePath + ")");
            try
            {
                // The inner try forgives a failed mkdir when the directory turns out to exist, for
                // example when it appeared between the existence check and the mkdir; a successful
                // ListDirectory is taken as proof.
                try
                {
                    _sftpClient.CreateDirectory(thePath);
                }
                catch (Exception e2)
                {
                    // If we get an error and the folder actually does exist, then return no error.
                    try
                    {
                        _sftpClient.ListDirectory(thePath);
                    }
                    catch (Exception)
                    {
                        log.Debug("CreateDirectory(" + thePath + "): " + e2.ToString());
                        error = new FError(SFTPServerConstants.ErrorDomain, ArqError.ERROR, "CreateDirectory(" + thePath + "): " + e2.Message);
                        return false;
                    }
                }
            }
            catch (SshConnectionException sce)
            {
                error = new FError(SFTPServerConstants.ErrorDomain, ArqError.ERROR_CONNECTION, "Create directory " + thePath + ": " + sce.Message);
                return false;
            }
            catch (Exception e)
            {
                log.Debug("CreateDirectory(" + thePath + "): " + e.ToString());
                error = new FError(SFTPServerConstants.ErrorDomain, ArqError.ERROR, "CreateDirectory(" + thePath + "): " + e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true when the query got an answer and reports presence through exists; isDir,
        /// dataSize and lastModifiedUtc are written only when the path exists, so otherwise the
        /// caller's earlier values stay. False means error is set.
        /// </summary>
        public bool FileExistsAtPath(ref bool exists, string thePath, ref bool isDir, ref ulong dataSize, ref DateTime lastModifiedUtc, ref FError error)
        {
            lock (this)
            {
                return LockedFileExistsAtPath(ref exists, thePath, ref isDir, ref dataSize, ref lastModifiedUtc, ref error);
            }
        }

        private bool LockedFileExistsAtPath(ref bool exists, string thePath, ref bool isDir, ref ulong dataSize, ref DateTime lastModifiedUtc, ref FError error)
        {
            try
            {
				SftpFileAttributes attrs = _sftpClient.GetAttributes(thePath);
				isDir = attrs.IsDirectory;
				dataSize = (ulong)attrs.Size;
				lastModifiedUtc = attrs.LastWriteTime.ToUniversalTime();
                exists = true;
                return true;
            }
            catch (SshConnectionException sce)
            {
                error = new FError(SFTPServerConstants.ErrorDomain, ArqError.ERROR_CONNECTION, "File exists: " + thePath + ": " + sce.Message);
                return false;
            }
            catch (SftpPathNotFoundException)
            {
                // Not found is an answer rather than a failure, so the method returns true with
                // exists false.
                log.Debug(thePath + " does not exist");
                exists = false;
                return true;
            }
            catch (Exception e)
            {
                if (e is SshException && e.Message.Equals("failure", StringComparison.InvariantCultureIgnoreCase))
                {
                    // It seems like some SFTP servers, when GetAttributes causes an io error due to an
                    // apparently non-existent path, return e.Message=="failure" instead of returning 
                    // ArqError.notFound.
                    log.Debug("FileExistsAtPath(" + thePath + ") exception (returning exists == false): " + e.ToString());
                    exists = false;
                    return true;
                }

                // Permission denied is treated as absence too, consistent with LockedItemAtPath.
                if (e is SftpPermissionDeniedException)
                {
                    log.Debug("FileExistsAtPath(" + thePath + ") exception (returning exists == false): " + e.ToString());
                    exists = false;
                    return true;
                }

                log.Debug("FileExistsAtPath(" + thePath + "): " + e.ToString());
                error = new FError(SFTPServerConstants.ErrorDomain, ArqError.ERROR, "FileExistsAtPath(" + thePath + "): " + e.Message);
                return false;
            }
        }

        public bool GetContentsOfRangeOfFile(long theOffset, long theLength, string theFullPath, MemoryStream theOutBuffer, Selrinor.DataTransferDelegate theDTD, ref FError error)
        {
            lock (this)
            {
                return LockedGetContentsOfRangeOfFile(theOffset, theLength, theFullPath, theOutBuffer, theDTD, ref error);
            }
        }

        /// <summary>
        /// Reads theLength bytes starting at theOffset into theOutBuffer, or the rest of the file
        /// when theLength is zero or negative. A range that ends early fails, and the bytes
        /// received so far stay in the buffer.
        /// </summary>
        private bool LockedGetContentsOfRangeOfFile(long theOffset, long theLength, string theFullPath, MemoryStream theOutBuffer, Selrinor.DataTransferDelegate theDTD, ref FError error)
        {
            // The buffer is emptied first so that it holds only this range, even when an earlier
            // call left data in it.
            Streams.SetLengthAndPositionToZero(theOutBuffer);

            try
            {
                using (SftpFileStream sftpFileStream = _sftpClient.OpenRead(theFullPath))
                {
                    // An offset of zero or less reads from the start without seeking.
                    if (theOffset > 0)
                    {
                        sftpFileStream.Seek(theOffset, SeekOrigin.Begin);
                    }

                    byte[] buf = new byte[BUFSIZE];
                    long totalReceived = 0;
                    while (true)
                    {
                        long readLength = buf.Length;
                        // With a positive length each read asks only for what remains, capped at
                        // the buffer size; e.g. theLength 40,000 reads 32,768 and then 7,232,
                        // after which a zero-length request returns 0 and ends the loop.
                        if (theLength > 0)
                        {
                            readLength = theLength - totalReceived;
                            if (readLength > buf.Length)
                            {
                                readLength = buf.Length;
                            }
                        }

                        int bytesRead = sftpFileStream.Read(buf, 0, (int)readLength);
                        // A zero return marks either end of file or, for a fixed length, that the
                        // range is complete.
                        if (bytesRead == 0)
                        {
                            break;
                        }

                        theOutBuffer.Write(buf, 0, bytesRead);
                        totalReceived += bytesRead;
                    }

                    log.Debug("received " + totalReceived + " bytes from " + theFullPath + " at offset " + theOffset);

                    // Reaching end of file before theLength bytes is an error even though the
                    // buffer holds the partial data.
                    if (theLength > 0 && totalReceived < theLength)
                    {
                        error = new FError(GetErrorDomain(), ArqError.ERROR, "unexpected EOF reading " + theFullPath + " (" + totalReceived + " bytes received)");
                        return false;
                    }
                    return true;
                }
            }
            catch (SshConnectionException sce)
            {
                error = new FError(SFTPServerConstants.ErrorDomain, ArqError.ERROR_CONNECTION, "Read " + theFullPath + ": " + sce.Message);
                return false;
            }
            catch (SftpPathNotFoundException)
            {
                error = new FError(SFTPServerConstants.ErrorDomain, ArqError.ERROR_NOT_FOUND, "Read: " + theFullPath + " not found");
                return false;
            }
            catch (Exception e)
            {
                // Some failures carry the text "No such file" without the not-found exception
                // type; matching that exact message maps them to ERROR_NOT_FOUND as well.
                if (e.Message.Equals("No such file"))
                {
                    error = new FError(SFTPServerConstants.ErrorDomain, ArqError.ERROR_NOT_FOUND, "Read: " + theFullPath + " not found");
                }
                else
                {
                    log.Debug("GetContentsOfFileItem(" + theFullPath + "): " + e.ToString());
                    error = new FError(SFTPServerConstants.ErrorDomain, ArqError.ERROR, "GetContentsOfFileItem(" + theFullPath + "): " + e.Message);
                }
                return false;
            }
        }

        public bool CreateFile(MemoryStream stream, long offset, long length, string theFullPath, DataTransferDelegate theDTD, ref FError error)
        {
            lock (this)
            {
                return LockedCreateFile(stream, offset, length, theFullPath, theDTD, ref error);
            }
        }

        /// <summary>
        /// Writes the first length bytes of the stream's contents to a new or truncated remote
        /// file. It optionally paces the writes by a fixed throttle and reports progress to theDTD
        /// after each chunk. When DataTransferDidUploadBytes returns false, the upload stops at
        /// once with that error.
        /// </summary>
        private bool LockedCreateFile(MemoryStream stream, long offset, long length, string theFullPath, Selrinor.DataTransferDelegate theDTD, ref FError error)
        {
            try
            {
                HTTPThrottle throttle = null;
                if (theDTD != null)
                {
                    throttle = theDTD.DataTransferDelegateHTTPThrottle();
                }
                // ToArray copies the whole stream regardless of its Position, so writes index into
                // this copy starting from zero.
                byte[] data = stream.ToArray();
                using (SftpFileStream sftpFileStream = _sftpClient.Open(theFullPath, FileMode.Create, FileAccess.Write))
                {
                    long bytesWritten = 0;
                    double lastIterationTime = 0;
                    long lastIterationBytes = 0;
                    while (bytesWritten < length)
                    {
                        double now = Dates.TimeIntervalSince1970(DateTime.UtcNow);
                        long writeLength = length - bytesWritten;
                        // Only a Fixed throttle with a non-zero rate limits the chunk size;
                        // otherwise the remaining data goes out in a single Write.
                        if (throttle != null && throttle.Type == HTTPThrottleType.Fixed && throttle.KBPS != 0)
                        {
                            // Write only 100 ms at a time (separate the bandwidth throttling from the actual writing).
                            long limitedLength = (throttle.KBPS * 1000) / 10;
                            // Example: KBPS 500 gives 500,000 / 10 = 50,000 bytes per chunk, so a
                            // 120,000-byte upload goes out as 50,000, 50,000 and 20,000.
                            if (writeLength > limitedLength)
                            {
                                writeLength = limitedLength;
                            }

                            if (lastIterationTime != 0)
                            {
                                double interval = now - lastIterationTime;
                                // The pause is lastIterationBytes over the byte rate, scaled by
                                // factor; e.g. 100,000 bytes at KBPS 500 gives 0.2 s × 0.01 =
                                // 0.002 s, and if only 0.001 s has passed the thread sleeps 1 ms
                                // while still holding the instance lock.
                                double duration = (double)lastIterationBytes / ((double)throttle.KBPS * 1000);
                                double factor = 0.01;
                                duration *= factor;
                                if (duration > interval)
                                {
                                    double sleepTime = duration - interval;
                                    log.Debug("sleep " + sleepTime);
                                    Thread.Sleep((int)(sleepTime * 1000));
                                }
                            }
                        }

                        log.Debug("write bytes " + bytesWritten + " to " + (bytesWritten + writeLength) + " to " + _hostname + ":" + theFullPath);
                        // Writes data from index bytesWritten for writeLength bytes; the remote
                        // stream advances its own position, so chunks land back to back.
                        sftpFileStream.Write(data, (int)bytesWritten, (int)writeLength);

                        bytesWritten += writeLength;
                        lastIterationTime = now;
                        // lastIterationBytes takes the running total rather than this chunk's
                        // size, and that total feeds the next pause calculation.
                        lastIterationBytes = bytesWritten;

                        if (theDTD != null)
                        {
                            // A false return ends the upload with the error the delegate supplied;
                            // whatever was already written stays in the remote file.
                            if (!theDTD.DataTransferDidUploadBytes(writeLength, ref error))
                            {
                                return false;
                            }
                        }
                    }
                }
                return true;
            }
            catch (SshConnectionException sce)
            {
                error = new FError(SFTPServerConstants.ErrorDomain, ArqError.ERROR_CONNECTION, "Write " + theFullPath + ": " + sce.Message);
                return false;
            }
            catch (Exception e)
            {
                log.Debug("CreateFile(" + theFullPath + "): " + e.ToString());
                error = new FError(SFTPServerConstants.ErrorDomain, ArqError.ERROR, "CreateFile(" + theFullPath + "): " + e.Message);
                return false;
            }
        }

        public byte[] ComputeSHA1OfFile(string theFullPath, ref FError error)
        {
            lock (this)
            {
                return LockedComputeSHA1OfFile(theFullPath, ref error);
            }
        }

        /// <summary>
        /// Hashes the whole remote file by streaming it into SHA1Hash.ComputeHash, with the size
        /// read by GetAttributes just before opening as the byte count.
        /// </summary>
        private byte[] LockedComputeSHA1OfFile(string theFullPath, ref FError error)
        {
            try
            {
				SftpFileAttributes attrs = null;
				SftpFileStream sftpFileStream = null;
				attrs = _sftpClient.GetAttributes(theFullPath);
				sftpFileStream = _sftpClient.OpenRead(theFullPath);
				using (sftpFileStream)
				{
					return SHA1Hash.ComputeHash(sftpFileStream, 0, attrs.Size);
				}
            }
            catch (SshConnectionException sce)
            {
                error = new FError(SFTPServerConstants.ErrorDomain, ArqError.ERROR_CONNECTION, "SHA1 of " + theFullPath + ": " + sce.Message);
                return null;
            }
            catch (Exception e)
            {
                log.Debug("ComputeHashOfFile(" + theFullPath + "): " + e.ToString());
                error = new FError(SFTPServerConstants.ErrorDomain, ArqError.ERROR, "ComputeHashOfFile(" + theFullPath + "): " + e.Message);
                return null;
            }
        }

        public bool RenameItem(string theFromPath, string theToPath, ref FError error)
        {
            lock (this)
            {
                return LockedRenameItem(theFromPath, theToPath, ref error);
            }
        }

        /// <summary>
        /// Renames theFromPath to theToPath and replaces an existing destination: when the rename
        /// fails with an SshException and both paths exist, the destination is deleted and the loop
        /// retries the rename.
        /// </summary>
        private bool LockedRenameItem(string theFromPath, string theToPath, ref FError error)
        {
            for (int attempt = 0; ; attempt++)
            {
				try
				{
                    _sftpClient.RenameFile(theFromPath, theToPath);
				}
                catch (SshConnectionException sce)
				{
                    error = new FError(SFTPServerConstants.ErrorDomain, ArqError.ERROR_CONNECTION, "Rename " + theFromPath + " to " + theToPath + ": " + sce.Message);
                    return false;
                }
                catch (SshException sshe) // destination path already exists
                {
                    log.Debug("RenameFile: " + sshe.ToString());
                    try
                    {
                        // The destination is deleted only when the failure is not permission
                        // denied and both paths still exist; otherwise the original rename error
                        // is returned. An SshException from these calls lands in the inner catch.
                        if (sshe is SftpPermissionDeniedException || !_sftpClient.Exists(theFromPath) || !_sftpClient.Exists(theToPath))
                        {
                            error = new FError(SFTPServerConstants.ErrorDomain, ArqError.ERROR, "RenameFile(" + theFromPath + "," + theToPath + "): " + sshe.Message);
                            return false;
                        }
                        _sftpClient.DeleteFile(theToPath);
                    }
                    catch (SshException sshe2)
                    {
                        log.Debug("failed to delete existing file " + theToPath + ": " + sshe2.Message);
                        error = new FError(SFTPServerConstants.ErrorDomain, ArqError.ERROR, "RenameFile(" + theFromPath + "," + theToPath + "): " + sshe.Message);
                        return false;
                    }
                    // Goes back to retry the rename; a retry that succeeds reaches the break
                    // below.
                    continue;
                }
                catch (Exception e)
                {
                    log.Debug("RenameFile(" + theFromPath + "," + theToPath + "): " + e.ToString());
                    error = new FError(SFTPServerConstants.ErrorDomain, ArqError.ERROR, "RenameFile(" + theFromPath + "," + theToPath + "): " + e.Message);
                    return false;
                }
				// Reached only after a rename call returns without throwing.
				break;
			}
			return true;
        }

        public bool RemoveFileAtPath(string theFullPath, ref FError error)
        {
            lock (this)
            {
                return LockedRemoveFileAtPath(theFullPath, ref error);
            }
        }

        /// <summary>
        /// Deletes a remote path and treats a path that is already missing as success, recognised
        /// either by the not-found exception type or by one of several server-specific messages.
        /// </summary>
        private bool LockedRemoveFileAtPath(string theFullPath, ref FError error)
        {
            try
            {
                // RemoveDirectoryAtPath also routes here, so directories go through the same
                // Delete call.
                _sftpClient.Delete(theFullPath);
                return true;
            }
            catch (SftpPathNotFoundException)
            {
                return true;
            }
            catch (Exception e)
            {
                // some servers (Apache/mod_sftp) return 'SSH_FX_FAILURE' for 'object does not exist'
                log.Debug("SFTP delete exception: " + e.ToString());
                // Lowercasing the message first makes the check case-insensitive, so "does not
                // exist" in any casing anywhere in the message counts as success.
                if (e.Message.ToLower().Contains("does not exist"))
                {
                    // Success.
                    return true;
                }

                if (e.Message.Equals("No such file"))
                {
                    return true;
                }

                // Some servers return .Equals("file does not exist")
                // And some... return .EndsWith("is not a valid file path")
                if (e.Message.EndsWith("is not a valid file path"))
                {
                    log.Debug("remove " + theFullPath + " returning true (error was " + e.Message + ")");
                    return true;
                }
                
                error = new FError(SFTPServerConstants.ErrorDomain, ArqError.ERROR, "RemoveItem(" + theFullPath + "): " + e.Message);
                return false;
            }
        }

        public bool RemoveDirectoryAtPath(string theFullPath, ref FError error)
        {
            // Uses the same locked delete and the same missing-path rules as RemoveFileAtPath.
            return RemoveFileAtPath(theFullPath, ref error);
        }

        public ulong? GetFreeBytesAtPath(string thePath, ref FError error)
        {
            // Reports ulong.MaxValue for any path without contacting the server, and never sets
            // error.
            return ulong.MaxValue;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~SFTPServerImpl()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Only Dispose() closes the connection: SSH.NET throws when it disconnects on the
            // finalizer thread.
            if (disposing && _sftpClient != null)
            {
                // Disconnect is skipped when the connection is already gone; the client is
                // disposed either way.
                if (_sftpClient.IsConnected)
                {
					log.Debug("disconnecting from " + _connectionInfo.Host);
                    _sftpClient.Disconnect();
                }

                _sftpClient.Dispose();

                // Clearing the field makes a second Dispose do nothing.
                _sftpClient = null;
            }
        }

        // Private:
        ConnectionInfo MakeConnectionInfo(ref FError error)
        {
            // Methods are added in this order: none, then password and keyboard-interactive when a
            // password is set, then the private key when a key path is set; all of them are handed
            // to ConnectionInfo.
            List<AuthenticationMethod> authList = new List<AuthenticationMethod>();
            authList.Add(new NoneAuthenticationMethod(_username));

            // A null or empty password adds neither of the password-based methods.
            if ((_password != null) && (_password.Length > 0))
            {
                authList.Add(new PasswordAuthenticationMethod(_username, Encoding.UTF8.GetBytes(_password)));
                KeyboardInteractiveAuthenticationMethod keyboardMethod = new KeyboardInteractiveAuthenticationMethod(_username);
                // The keyboard-interactive handler answers each prompt whose text contains
                // "Password", in any case, with the stored password; other prompts get no
                // response.
                keyboardMethod.AuthenticationPrompt += delegate (object sender, AuthenticationPromptEventArgs e)
                {
                    foreach (AuthenticationPrompt authPrompt in e.Prompts)
                    {
                        if (authPrompt.Request.IndexOf("Password", StringComparison.InvariantCultureIgnoreCase) != -1)
                        {
                            authPrompt.Response = _password;
                        }
                    }
                };
                authList.Add(keyboardMethod);
            }

            if (_privateKeyPath != null)
            {
                // A null result from the path conversion returns null with error as the helper
                // left it.
                string path = Strings.GetWindowsPath(_privateKeyPath, ref error);
                if (path == null)
                {
                    return null;
                }

                try
                {
                    PrivateKeyFile pkf = null;
                    // A null passphrase picks the overload for unencrypted keys; any load failure,
                    // such as a wrong passphrase, becomes an ERROR that names the converted path.
                    if (_passphrase != null)
                    {
                        pkf = new PrivateKeyFile(path, _passphrase);
                    }
                    else
                    {
                        pkf = new PrivateKeyFile(path);
                    }
                    authList.Add(new PrivateKeyAuthenticationMethod(_username, new PrivateKeyFile[] { pkf }));
                }
                catch (Exception e)
                {
                    error = new FError(SFTPServerConstants.ErrorDomain, ArqError.ERROR, "Failed to read private key " + path + ": " + e.Message);
                    return null;
                }
            }

            // Port defaults to 22 when none is stored; a stored long is narrowed to int.
            int portNumber = 22;
            if (_port != null)
            {
                portNumber = (int)_port;
            }

            return new ConnectionInfo(_hostname, portNumber, _username, authList.ToArray());
        }

        string _hostname;
        long? _port;
        string _username;
        string _password;
        string _privateKeyPath;
        string _passphrase;

        /// <summary>
        /// Saves the raw host key bytes to a file named after the hostname, creating its folder
        /// first; returns false with error set if either step fails.
        /// </summary>
        bool UpdateFingerprint(byte[] theFingerprint, ref FError error)
        {
            string path = FingerprintPath();
            if (!FileManager.SharedFileManager.EnsureParentPathExistsForPath(path, ref error))
            {
                return false;
            }

            // SFTP server public key data are not sensitive, so write atomically, but don't sync.
            if (!FileManager.SharedFileManager.WriteDataAtomicallyToFile(Strings.GetStringByDeletingLastPathComponent(path), theFingerprint, "fingerprint data", path, ref error))
            {
                return false;
            }
            return true;
        }
        string FingerprintPath()
        {
            // There is one file per hostname under sftp_fingerprints, so the port is not part of
            // the name and each connection to that host overwrites it.
            return FenneDorConstants.Shared.ApplicationSupportDir + "/sftp_fingerprints/" + _hostname;
        }
    }
}
