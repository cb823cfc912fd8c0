/*
 * Adapts an SFTP server to the ItemFS interface. Each operation borrows a connection from the
 * shared SFTPServerFactory and hands it back afterward. Most server-backed public methods share
 * one retry loop: acquire a server and try the call. On failure, if the error is transient and the
 * OpDelegate agrees, the loop disconnects, sleeps and repeats; otherwise it releases the server
 * and reports the error. Uploads are written to a randomly named file in a temp directory under
 * the root, size-checked, then renamed over the target and checked again. Features the backend
 * lacks set an error and return null or false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace Selrinor
{
	/// <summary>
	/// Holds only connection settings and the temp-directory flag; no connection is kept between
	/// calls, since each operation acquires one from SFTPServerFactory.Shared.
	/// </summary>
	public class SFTPItemFS : ItemFS
	{
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger (System.Reflection.MethodBase.GetCurrentMethod ().DeclaringType);

		private string _hostname;
		private long? _port;
		private string _username;
		private string _password;
		private string _privateKeyPath;
		private string _privateKeyPassphrase;
		private bool _updateFingerprint;
		private string _rootDirectory;
		/// <summary>
		/// Built once in the constructor by joining the root with the relative temp path; every
		/// upload lands here before being renamed into place.
		/// </summary>
		private string _tempDirectory;
		/// <summary>
		/// Set only after EnsureDirectoryExists succeeds in CreateFileWithServer and never cleared
		/// here, so the temp directory check runs until the first success and then is skipped for
		/// the life of the instance.
		/// </summary>
		private bool _tempDirExists;
		
		// 1 second. sleep 3 => 3 times 1 second.
		private readonly int RETRY_SLEEP = 1;

		/// <summary>
		/// Only stores settings; no connection is opened and nothing is validated until the first
		/// operation.
		/// </summary>
		public SFTPItemFS (string theHostname, long? thePort, string theUsername, string thePassword, string thePrivateKeyPath, string thePrivateKeyPassphrase, bool theUpdateFingerprint, string theRootDirectory, string theTempRelativePath)
		{
			_hostname = theHostname;
			_port = thePort;
			_username = theUsername;
			_password = thePassword;
			_privateKeyPath = thePrivateKeyPath;
			_privateKeyPassphrase = thePrivateKeyPassphrase;
			_updateFingerprint = theUpdateFingerprint;
			_rootDirectory = theRootDirectory;
			_tempDirectory = Strings.GetStringByAppendingPathComponent(theRootDirectory, theTempRelativePath);
		}

		#region Query Methods

		/// <summary>
		/// gets metadata for an item in the list-of-items and blob-data areas
		/// </summary>
		/// <param name='thePath'>the path to the item</param>
		/// <returns>returns null if the item doesn't exist</returns>
		/// <exception cref="Exception">can throw an Exception (for whatever reason)</exception>
		public Item ItemAtPath (string thePath, OpDelegate theOD, ref FError error)
		{
			Item item = null;
			int attempt = 1;
			// Each pass starts with a fresh error and a freshly acquired server; a null item sends
			// the pass to error handling, whether acquiring or the lookup produced it, so the
			// outcome then rests on myError.
			while (true) {
				FError myError = null;
				SFTPServer sftp = AcquireServer (ref myError);
				if (sftp != null) {
					item = sftp.ItemAtPath (thePath, ref myError);
				}
				if (item != null) {
					ReleaseServer (sftp);
					break;
				}
				log.Debug ("ItemAtPath(" + thePath + ") error: " + myError?.ToString());
				// Retries only when the error is transient, a delegate was given, and
				// OpShouldContinue, which may change the error by ref, agrees; otherwise the loop
				// ends.
				if (myError.IsTransientError () && theOD != null && theOD.OpShouldContinue (ref myError)) {
					log.Debug ("ItemAtPath(" + thePath + ") retrying: " + myError?.ToString ());
					// error is filled on each retry and the success path does not reset it, so a
					// call that succeeds after retrying still leaves the last transient error in
					// error.
					error = myError;
					// The connection that just failed is disconnected before being handed back,
					// rather than returned live as on the success path.
					DisconnectAndReleaseServer (sftp);
					System.Threading.Thread.Sleep (RETRY_SLEEP * 1000);
					++attempt;
					continue;
				} else {
					error = myError;
					// ReleaseServer ignores null, so this is reached safely when AcquireServer
					// itself failed.
					ReleaseServer (sftp);
					break;
				}
			}
			return item;
		}

		public bool? IsObjectLockEnabledForPath (string thePath, ref FError error)
		{
			// Always reports that object lock is off, matching LockFileAtPath which always fails.
			return false;
		}

		public bool LockFileAtPath (string thePath, DateTime theLockUntilUtc, OpDelegate theOD, ref FError error)
		{
			error = new FError (GetErrorDomain (), -1, "object lock not available");
			return false;
		}

		/// <returns>null if don't know</returns>
		public bool? OAuthTokenIsvalidAtPath (string thePath, ref FError storageLocationError, ref FError error)
		{
			// Always reports the token as valid without contacting the server.
			return true;
		}

		/// <returns>items keyed by name of item</returns>
		public Dictionary<string, Item> ItemsByNameInDirectory (string thePath, OpDelegate theOD, ref FError error)
		{
			// Same retry loop as ItemAtPath; an empty dictionary counts as success and only null
			// triggers error handling.
			Dictionary<string, Item> itemsByName = null;
			int attempt = 1;
			while (true) {
				FError myError = null;
				SFTPServer sftp = AcquireServer (ref myError);
				if (sftp != null) {
					itemsByName = sftp.ItemsByName (thePath, ref myError);
				}
				if (itemsByName != null) {
					ReleaseServer (sftp);
					break;
				}
				log.Debug ("ItemsByNameInDirectory(" + thePath + ") error: " + myError?.ToString());
				if (myError.IsTransientError () && theOD != null && theOD.OpShouldContinue (ref myError)) {
					log.Debug ("ItemsByNameInDirectory(" + thePath + ") retrying: " + myError?.ToString ());
					error = myError;
					DisconnectAndReleaseServer (sftp);
					System.Threading.Thread.Sleep (RETRY_SLEEP * 1000);
					++attempt;
					continue;
				} else {
					error = myError;
					ReleaseServer (sftp);
					break;
				}
			}
			return itemsByName;
		}

		public Dictionary<string, Item> ItemsByNameInDirectory (string thePath, bool theIncludeDeletedItems, OpDelegate theOD, ref FError error)
		{
			// Deleted items cannot be listed on this backend; otherwise the call goes to the
			// three-argument overload.
			if (theIncludeDeletedItems) {
				error = new FError (GetErrorDomain (), -1, "includeDeletedItems not supported for this storage type");
				return null;
			}
			return ItemsByNameInDirectory (thePath, theOD, ref error);
		}

		#endregion

		#region Reading/Writing Methods

		public byte[] ContentsOfFileWithGeneration(string thePath, string theGeneration, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error)
		{
			// Generation, rewrite and recovery operations all fail at once with an error in this
			// class's domain.
			error = new FError(GetErrorDomain(), -1, "generation-aware read not supported for this storage type");
			return null;
		}

		public bool RewriteFileAtPath(string thePath, string theGeneration, DateTime? theLockUntilUtc, OpDelegate theOD, ref FError error)
		{
			error = new FError(GetErrorDomain(), -1, "rewrite not supported for this storage type");
			return false;
		}

		public bool RecoverDeletedFileAtPath(string thePath, string theVersionIds, OpDelegate theOD, ref FError error)
		{
			error = new FError(GetErrorDomain(), -1, "recover not supported for this storage type");
			return false;
		}

		public byte[] ContentsOfFile (string thePath, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error)
		{
			// Passes true for the refresh flag, which the five-argument overload does not consult.
			return ContentsOfFile (thePath, true, theDTD, theOD, ref error);
		}

		/// <summary>
		/// Reads the contents of the file.
		/// </summary>
		/// <returns><c>null</c>, if error is non-transient.</returns>
		/// <param name="thePath">The absolute path of the file on the storage location.</param>
		/// <param name="theDTD">Data transfer delegate.</param>
		/// <param name="theOD">Op delegate.</param>
		/// <param name="error">Error.</param>
		public byte[] ContentsOfFile (string thePath, bool theRefreshItemIdCacheIfNotFound, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error)
		{
			// Reads the whole file by giving the range reader -1 for both offset and length.
			return ContentsOfRange (-1, -1, thePath, theDTD, theOD, ref error);
		}

		public byte[] ContentsOfRange (long offset, long length, string thePath, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error)
		{
			// The stream is only a staging buffer: its bytes are copied out by ToArray, and null
			// is returned if the read fails, with error set by ReadContentsOfRange.
			using (MemoryStream outputStream = new MemoryStream (Streams.STANDARD_LOH_BUFFER_SIZE)) {
				if (!ReadContentsOfRange (offset, length, thePath, outputStream, theDTD, theOD, ref error)) {
					return null;
				}
				return outputStream.ToArray ();
			}
		}

		public bool ReadContentsOfRange (long offset, long length, string thePath, MemoryStream theOutputStream, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error)
		{
			bool ret = false;
			int attempt = 1;
			while (true) {
				FError myError = null;
				SFTPServer sftp = AcquireServer (ref myError);
				if (sftp != null) {
					// Clears the caller's stream before every attempt so bytes from a failed
					// partial read never mix with the retried read.
					Streams.SetLengthAndPositionToZero (theOutputStream);
					if (sftp.GetContentsOfRangeOfFile (offset, length, thePath, theOutputStream, theDTD, ref myError)) {
						ret = true;
						ReleaseServer (sftp);
						break;
					}
				}
				log.Debug ("ReadContentsOfRange(" + thePath + ") error: " + myError?.ToString());
				if (myError.IsTransientError () && theOD != null && theOD.OpShouldContinue (ref myError)) {
					log.Debug ("ReadContentsOfRange(" + thePath + ") retrying: " + myError?.ToString ());
					error = myError;
					DisconnectAndReleaseServer (sftp);
					System.Threading.Thread.Sleep (RETRY_SLEEP * 1000);
					++attempt;
					continue;
				} else {
					error = myError;
					ReleaseServer (sftp);
					break;
				}
			}
			return ret;
		}

		public Item CreateFile (MemoryStream theStream, string streamDescription, long offset, long length, string thePath, string theStorageClass, DateTime? theLockUntilUtc, MemoryStream theWorkBuffer, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error)
		{
			// On success the item is built locally rather than read back from the server: name
			// from the last path component, size from length, time from the local clock. For
			// example, writing 1024 bytes to a/b.dat gives Name b.dat and FileSize 1024.
			Item item = null;
			int attempt = 1;
			while (true) {
				FError myError = null;
				SFTPServer sftp = AcquireServer (ref myError);
				// All writing, checking and renaming happens in CreateFileWithServer; this loop
				// only adds retries and builds the result.
				if (sftp != null && CreateFileWithServer (sftp, theStream, offset, length, thePath, theDTD, theOD, ref myError)) {
					ReleaseServer (sftp);
					item = new Item ();
					item.Name = Strings.GetLastPathComponent (thePath);
					item.IsDirectory = false;
					item.FileSize = (ulong)length;
					item.FileLastModifiedUtc = DateTime.UtcNow;
					break;
				}
				log.Debug ("CreateFile(" + thePath + ") error: " + myError?.ToString());
				if (myError.IsTransientError () && theOD != null && theOD.OpShouldContinue (ref myError)) {
					log.Debug ("CreateFile(" + thePath + ") retrying: " + myError?.ToString ());
					error = myError;
					DisconnectAndReleaseServer (sftp);
					System.Threading.Thread.Sleep (RETRY_SLEEP * 1000);
					++attempt;
					continue;
				} else {
					error = myError;
					ReleaseServer (sftp);
					break;
				}
			}
			return item;
		}

		/// <summary>
		/// Order matters: ensure the temp directory exists, stat the target, ensure its parent
		/// exists, write to a temp file, verify it, remove the old target, rename, and verify
		/// again. The target is untouched until the temp copy has been checked.
		/// </summary>
		private bool CreateFileWithServer (SFTPServer theServer, MemoryStream theStream, long offset, long length, string thePath, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error)
		{
			if (!_tempDirExists) {
				if (!EnsureDirectoryExists (_tempDirectory, theServer, theOD, ref error)) {
					return false;
				}
				_tempDirExists = true;
			}

			bool isDirectory = false;
			FError myError = null;
			bool targetExists = false;
			ulong targetSize = 0;
			DateTime targetDate = DateTime.UtcNow;
			// A failing stat aborts the upload; a missing target is not a failure and just leaves
			// targetExists false.
			if (!theServer.FileExistsAtPath (ref targetExists, thePath, ref isDirectory, ref targetSize, ref targetDate, ref myError)) {
				error = myError;
				log.Error ("error checking whether " + thePath + " exists: " + myError.Description);
				return false;
			}
			// Refuses to overwrite a directory with a file.
			if (targetExists && isDirectory) {
				error = new FError (GetErrorDomain (), -1, thePath + " exists and is a directory");
				return false;
			}

			string containingDir = Strings.GetStringByDeletingLastPathComponent (thePath);
			if (!EnsureDirectoryExists (containingDir, theServer, theOD, ref error)) {
				return false;
			}

			// A random UUID name keeps concurrent uploads from colliding in the shared temp
			// directory.
			string tempPath = Strings.GetStringByAppendingPathComponent (_tempDirectory, Strings.StringWithRandomUUID ());

			if (!theServer.CreateFile (theStream, offset, length, tempPath, theDTD, ref error)) {
				return false;
			}

			isDirectory = false;
			bool tempItemExists = false;
			ulong size = 0;
			DateTime date = DateTime.UtcNow;
			FError tempCheckError = null;
			// Each failure path from here until the rename deletes the temp file. The removal
			// error goes into rmErr and is discarded, so the caller sees the original error.
			if (!theServer.FileExistsAtPath (ref tempItemExists, tempPath, ref isDirectory, ref size, ref date, ref tempCheckError)) {
				error = tempCheckError;
				FError rmErr = null;
				theServer.RemoveFileAtPath (tempPath, ref rmErr);
				return false;
			}
			if (!tempItemExists || isDirectory) {
				error = new FError (GetErrorDomain (), -1, tempPath + " missing or not a file after creation");
				FError rmErr = null;
				theServer.RemoveFileAtPath (tempPath, ref rmErr);
				return false;
			}
			// Example: length 500 but the server reports 498, so the temp file is deleted and an
			// error returned while any existing target is still intact.
			if ((long)size != length) {
				error = new FError (GetErrorDomain (), -1, "wrote " + length.ToString () + " bytes to " + tempPath + " but size on server is " + size.ToString ());
				FError rmErr = null;
				theServer.RemoveFileAtPath (tempPath, ref rmErr);
				return false;
			}

			// The old target is deleted before the rename, so from here until the rename succeeds
			// the target path has no file.
			if (targetExists && !theServer.RemoveFileAtPath (thePath, ref error)) {
				return false;
			}
			// If the rename fails, whatever now sits at the target is removed and the rename is
			// tried once more. Only if that also fails is the temp file deleted. error keeps the
			// first rename error, while myError is reused by the cleanup calls.
			if (!theServer.RenameItem (tempPath, thePath, ref myError)) {
				error = myError;
				log.Debug ("error renaming item: " + myError.Description);
				theServer.RemoveFileAtPath (thePath, ref myError);
				if (!theServer.RenameItem (tempPath, thePath, ref myError)) {
					theServer.RemoveFileAtPath (tempPath, ref myError);
					return false;
				}
			}

			isDirectory = false;
			bool pathExists = false;
			size = 0;
			date = DateTime.UtcNow;
			FError finalCheckError = null;
			// Verifies the renamed file as the server now sees it.
			if (!theServer.FileExistsAtPath (ref pathExists, thePath, ref isDirectory, ref size, ref date, ref finalCheckError)) {
				error = finalCheckError;
				return false;
			}
			if (!pathExists || isDirectory) {
				error = new FError (GetErrorDomain (), -1, thePath + " missing or not a file after rename");
				return false;
			}
			// On a size mismatch the renamed file itself is deleted. Because the old target was
			// already removed, the path is then left empty.
			if ((long)size != length) {
				FError rmErr = null;
				theServer.RemoveFileAtPath (thePath, ref rmErr);
				error = new FError (GetErrorDomain (), -1, "renamed to " + thePath + " but size on server is " + size.ToString () + " (expected " + length.ToString () + ")");
				return false;
			}

			return true;
		}

		/// <summary>
		/// Recursion walks up until it finds a path that exists, then creates the missing levels on
		/// the way back down. Example: for /r/a/b when only /r exists, it checks b, a and /r, then
		/// creates a and then b.
		/// </summary>
		private bool EnsureDirectoryExists (string theDir, SFTPServer theServer, OpDelegate theOD, ref FError error)
		{
			bool isDirectory = false;
			bool dirExists = false;
			ulong size = 0;
			DateTime date = DateTime.UtcNow;
			if (!theServer.FileExistsAtPath (ref dirExists, theDir, ref isDirectory, ref size, ref date, ref error)) {
				return false;
			}
			if (!dirExists) {
				string parentDir = Strings.GetStringByDeletingLastPathComponent (theDir);
				if (!EnsureDirectoryExists (parentDir, theServer, theOD, ref error)) {
					return false;
				}
				if (!theServer.CreateDirectory (theDir, ref error)) {
					return false;
				}
			}
			return true;
		}

		/// <returns>returns true if file doesn't exist</returns>
		public bool RemoveFileAtPath (string thePath, string theVersionIds, OpDelegate theOD, ref FError error)
		{
			// Same retry loop as the other methods, with one difference: error is set only on the
			// non-retry branch, not before a retry.
			bool ok = false;
			int attempt = 1;
			while (true) {
				FError myError = null;
				SFTPServer sftp = AcquireServer (ref myError);
				if (sftp != null) {
					ok = sftp.RemoveFileAtPath (thePath, ref myError);
					if (ok) {
						ReleaseServer (sftp);
						break;
					}
				}
				log.Debug ("RemoveFileAtPath(" + thePath + ") error: " + myError?.ToString());
				if (myError.IsTransientError () && theOD != null && theOD.OpShouldContinue (ref myError)) {
					log.Debug ("RemoveFileAtPath(" + thePath + ") retrying: " + myError?.ToString ());
					DisconnectAndReleaseServer (sftp);
					System.Threading.Thread.Sleep (RETRY_SLEEP * 1000);
					++attempt;
					continue;
				} else {
					error = myError;
					ReleaseServer (sftp);
					break;
				}
			}
			return ok;
		}

		public bool RemoveDirectoryAtPath (string thePath, OpDelegate theOD, ref FError error)
		{
			// Same loop as RemoveFileAtPath, calling the server's directory removal instead.
			bool ok = false;
			int attempt = 1;
			while (true) {
				FError myError = null;
				SFTPServer sftp = AcquireServer (ref myError);
				if (sftp != null) {
					ok = sftp.RemoveDirectoryAtPath (thePath, ref myError);
					if (ok) {
						ReleaseServer (sftp);
						break;
					}
				}
				log.Debug ("RemoveDirectoryAtPath(" + thePath + ") error: " + myError?.ToString());
				if (myError.IsTransientError () && theOD != null && theOD.OpShouldContinue (ref myError)) {
					log.Debug ("RemoveDirectoryAtPath(" + thePath + ") retrying: " + myError?.ToString ());
					DisconnectAndReleaseServer (sftp);
					System.Threading.Thread.Sleep (RETRY_SLEEP * 1000);
					++attempt;
					continue;
				} else {
					error = myError;
					ReleaseServer (sftp);
					break;
				}
			}
			return ok;
		}

		public ulong? FreeBytesAtPath (string thePath, ref FError error)
		{
			// Runs once with no retry; the connection is disconnected after use on success as
			// well, and null is returned if none could be acquired.
			SFTPServer sftp = AcquireServer (ref error);
			if (sftp == null) {
				return null;
			}
			ulong? free = sftp.GetFreeBytesAtPath (thePath, ref error);
			DisconnectAndReleaseServer (sftp);
			return free;
		}

		public bool ClearItemIdCache (ref FError error)
		{
			// Nothing is cached here, so clearing always succeeds.
			return true;
		}

		public List<string> ItemNamesInDirectory (string thePath, OpDelegate theOD, ref FError error)
		{
			// These remaining ItemFS methods fail at once, returning null or false with a generic
			// error; the reparse variants also set the out tag to 0.
			error = new FError (GetErrorDomain (), -1, "ItemFS method not available");
			return null;
		}

		public Stat LstatPath (string thePath, OpDelegate theOD, ref FError error)
		{
			error = new FError (GetErrorDomain (), -1, "ItemFS method not available");
			return null;
		}

		public string AclTextForPath(string thePath, OpDelegate theOD, ref FError error)
		{
			error = new FError(GetErrorDomain (), -1, "ItemFS method not available");
			return null;
		}

		public bool ReadReparseTagAtPath (string thePath, out uint outReparseTag, OpDelegate theOD, ref FError error)
		{
			outReparseTag = 0;
			error = new FError (GetErrorDomain (), -1, "ItemFS method not available");
			return false;
		}

		public byte[] ReadReparsePointAtPath (string thePath, out uint outReparseTag, OpDelegate theOD, ref FError error)
		{
			outReparseTag = 0;
			error = new FError (GetErrorDomain (), -1, "ItemFS method not available");
			return null;
		}

		public FileStream OpenPathForReading(string thePath, OpDelegate theOD, ref FError error)
		{
			error = new FError (GetErrorDomain (), -1, "ItemFS method not available");
			return null;
		}

		#endregion

		#region Error handling

		private string GetErrorDomain ()
		{
			// Domain string used for every FError created in this class.
			return "SFTPItemFSErrorDomain";
		}

		#endregion

		#region Server Pool

		private SFTPServer AcquireServer (ref FError error)
		{
			// All stored credentials go to the factory on every acquire; pooling and reuse are
			// left to the factory.
			return SFTPServerFactory.Shared.AcquireSFTPServer (_hostname, _port, _username, _password, _privateKeyPath, _privateKeyPassphrase, ref error);
		}

		private void ReleaseServer (SFTPServer theServer)
		{
			// The null check lets failure paths call this even when AcquireServer returned null.
			if (theServer != null) {
				SFTPServerFactory.Shared.ReleaseSFTPServer (theServer);
			}
		}

		private void DisconnectAndReleaseServer (SFTPServer theServer)
		{
			// Used by the retry branches and FreeBytesAtPath instead of a plain release; unlike
			// ReleaseServer it passes the server to the factory without a null check.
			SFTPServerFactory.Shared.DisconnectAndReleaseSFTPServer (theServer);
		}

		#endregion
	}
}
