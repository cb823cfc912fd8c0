/*
 * Adapts a UNC share, reached through a shared UNCVolume obtained from UNCVolumeFactory, to the
 * ItemFS contract by turning absolute paths into share-relative paths and delegating each
 * operation to the volume. Most operations run the same retry loop: check the OpDelegate for
 * cancellation, call the volume, stop on success, otherwise log, sleep and let
 * ReconnectIfNecessary decide whether another pass happens, giving up after MAX_ATTEMPTS. File
 * creation first writes to a uniquely named file in a temp directory on the share, verifies its
 * size, then moves it into place and verifies again. Features the share cannot offer, such as
 * object locks, generations, rewrites, recovery and ACL text, return a fixed error or constant.
 * New must be used to construct instances, because Init is what acquires the volume.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceProcess;

namespace Selrinor
{
    public class UNCItemFS : ItemFS
    {
		/// <summary>
		/// Returns null, with error set by the factory, when no volume could be acquired, so
		/// callers must check for null before using the instance.
		/// </summary>
		public static UNCItemFS New(string theProtocol, string theUNCPath, string theTempRelativePath, string theUsername, string thePassword, ref FError error)
		{
			return new UNCItemFS().Init(theProtocol, theUNCPath, theTempRelativePath, theUsername, thePassword, ref error);
		}
		/// <summary>
		/// Stores the path and credentials first, then acquires the volume; the slashed form of the
		/// UNC path is cached here because RelativePathForPath compares against it on every call.
		/// </summary>
		private UNCItemFS Init(string theProtocol, string theUNCPath, string theTempDirRelativePath, string theUsername, string thePassword, ref FError error)
		{
			this._uncPath = theUNCPath;
			this._uncPathSlashed = Strings.Slashed(theUNCPath);
			this._tempDirRelativePath = theTempDirRelativePath;
			this._username = theUsername;
			this._password = thePassword;

			this._uncVolume = UNCVolumeFactory.Shared.AcquireUNCVolume(theProtocol, theUNCPath, theUsername, thePassword, ref error);
			if (this._uncVolume == null)
			{
				return null;
			}

			return this;
		}

        /// <summary>
        /// Object lock is never available on a UNC share, so this reports false without touching
        /// the volume.
        /// </summary>
        public bool?IsObjectLockEnabledForPath(string thePath, ref FError error)
        {
            return false;
        }

        /// <summary>
        /// Always fails with an error, consistent with IsObjectLockEnabledForPath reporting false.
        /// </summary>
        public bool LockFileAtPath(string thePath, DateTime theLockUntilUtc, OpDelegate theOD, ref FError error)
        {
            error = new FError(this.GetErrorDomain(), -1, "object lock not available");
            return false;
        }

        /// <summary>
        /// Reports true unconditionally, leaving both error arguments untouched.
        /// </summary>
        public bool?OAuthTokenIsvalidAtPath(string thePath, ref FError storageLocationError, ref FError error)
        {
            return true;
        }

        /// <summary>
        /// Lists a directory with retries; any exception thrown along the way is caught and turned
        /// into an error with a null result.
        /// </summary>
        public Dictionary<string, Item> ItemsByNameInDirectory(string thePath, OpDelegate theOD, ref FError error)
		{
			try
			{
				string relativePath = this.RelativePathForPath(thePath, ref error);
				if(relativePath == null)
				{
					return null;
				}

				Dictionary<string, Item> theDict = null;
				int attemptCount = 0;
				do
				{
					++attemptCount;
					// Call OpShouldContinue() and return false if the operation was cancelled.
					// Be sure to pass ref error.
					if (theOD != null && !theOD.OpShouldContinue(ref error))
					{
						break;
					}

					FError theError = null;
					theDict = this._uncVolume.ItemsByNameInDirectoryWithRelativePath(relativePath, ref theError);
					// An empty listing is trusted only on the last read attempt: with
					// MAX_READ_ATTEMPTS 2, attempt 1 returning zero items falls through, logs "0
					// items" and retries, and an empty result on attempt 2 is returned as is.
					if (theDict != null && (theDict.Count > 0 || (theDict.Count == 0 && attemptCount >= this.MAX_READ_ATTEMPTS)))
					{
						break;
					}
					// A null error from the volume, including after an empty listing, is replaced
					// by a generic one so the log lines and the error handed to the caller always
					// have a description.
					if (theError == null)
					{
						theError = new FError(this.GetErrorDomain(), -1, "unknown error getting UNC volume items by name in directory " + relativePath);
					}

					// Checked after the success test, so a good result on the final attempt is
					// still returned; only a failure on attempt MAX_ATTEMPTS ends the loop with
					// error set.
					if (attemptCount >= this.MAX_ATTEMPTS)
					{
						log.Error("UNC: contents of directory " + thePath + " at " + this._uncPath + " error: " + theError.Description);
						error = theError;
						break;
					}
					if (theDict == null)
					{
						log.Info("UNC: contents of directory " + thePath + " at " + this._uncPath + " (retry attempt " + attemptCount.ToString() + "): " + theError.Description);
					}
					else
					{
						log.Info("UNC: contents of directory " + thePath + " at " + this._uncPath + " (retry attempt " + attemptCount.ToString() + "): 0 items");
					}
					// RETRY_SLEEP is in milliseconds, so the pause between passes is 1 ms; the
					// loop then continues only if ReconnectIfNecessary returns true, and if it
					// returns false the last result is returned with error as the reconnect left
					// it.
					System.Threading.Thread.Sleep(this.RETRY_SLEEP);
				}
				while (this._uncVolume.ReconnectIfNecessary(ref error));

				return theDict;
			}
			catch (Exception ex)
			{
				log.Debug(ex.ToString());
				error = new FError(this.GetErrorDomain(), -1, "items by name in directory(" + thePath + ") exception: " + ex.Message);
				return null;
			}
		}

        /// <summary>
        /// Deleted items cannot be listed on a share, so asking for them fails immediately;
        /// otherwise this is the plain listing.
        /// </summary>
        public Dictionary<string, Item> ItemsByNameInDirectory(string thePath, bool theIncludeDeletedItems, OpDelegate theOD, ref FError error)
        {
            if (theIncludeDeletedItems)
            {
                error = new FError(this.GetErrorDomain(), -1, "includeDeletedItems not supported for this storage type");
                return null;
            }
            return this.ItemsByNameInDirectory(thePath, theOD, ref error);
        }

        /// <summary>
        /// Generation-aware reads, rewrites and recovery below all fail immediately with an error
        /// and never reach the volume.
        /// </summary>
        public byte[] ContentsOfFileWithGeneration(string thePath, string theGeneration, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error)
        {
            error = new FError(this.GetErrorDomain(), -1, "generation-aware read not supported for this storage type");
            return null;
        }
        public bool RewriteFileAtPath(string thePath, string theGeneration, DateTime?theLockUntilUtc, OpDelegate theOD, ref FError error)
        {
            error = new FError(this.GetErrorDomain(), -1, "rewrite not supported for this storage type");
            return false;
        }

        public bool RecoverDeletedFileAtPath(string thePath, string theVersionIds, OpDelegate theOD, ref FError error)
        {
            error = new FError(this.GetErrorDomain(), -1, "recover not supported for this storage type");
            return false;
        }

        /// <summary>
        /// Looks up one item with the shared retry loop; a null result with error set means every
        /// attempt failed or reconnection stopped the loop.
        /// </summary>
        public Item ItemAtPath(string thePath, OpDelegate theOD, ref FError error)
		{
			string relativePath = this.RelativePathForPath(thePath, ref error);
			if (relativePath == null)
			{
				return null;
			}

			Item theItem = null;
			int attemptCount = 0;
			do
			{
				++attemptCount;

				// Call OpShouldContinue() and return false if the operation was cancelled.
				// Be sure to pass ref error.
				if (theOD != null && !theOD.OpShouldContinue(ref error))
				{
					break;
				}

				FError theError = null;
				theItem = this._uncVolume.ItemAtRelativePath(relativePath, ref theError);
				if (theItem != null)
				{
					break;
				}

				if (theError == null)
				{
					log.Debug("UNCItemFS.ItemAtPath: no error information given");
					theError = new FError(this.GetErrorDomain(), -1, "unknown error getting item at " + thePath);
				}

				if (attemptCount >= this.MAX_ATTEMPTS)
				{
					log.Error("UNC: item " + thePath + " at " + this._uncPath + " error: " + theError.Description);
					error = theError;
					break;
				}
				log.Info("UNC: item " + thePath + " at " + this._uncPath + " (retry attempt " + attemptCount.ToString() + "): " + theError.Description);
				System.Threading.Thread.Sleep(this.RETRY_SLEEP);
			}
			while (this._uncVolume.ReconnectIfNecessary(ref error));

			return theItem;
		}

		/// <summary>
		/// Reads the whole file by delegating to the overload below, passing true for the refresh
		/// flag.
		/// </summary>
		public byte[] ContentsOfFile(string thePath, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error)
		{
			return this.ContentsOfFile(thePath, true, theDTD, theOD, ref error);
		}

		/// <summary>
		/// The refresh flag is not passed on; the read goes to ContentsOfRange with -1 for both
		/// offset and length, values the volume receives unchanged.
		/// </summary>
		public byte[] ContentsOfFile(string thePath, bool theRefreshItemIdCacheIfNotFound, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error)
		{
			return this.ContentsOfRange(-1L, -1L, thePath, theDTD, theOD, ref error);
		}

		/// <summary>
		/// Collects the range into a memory stream and copies it out with ToArray; null is returned
		/// whenever ReadContentsOfRange reports failure.
		/// </summary>
		public byte[] ContentsOfRange(long offset, long length, string thePath, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error)
		{
            using(MemoryStream outStream = new MemoryStream(Selrinor.Streams.STANDARD_LOH_BUFFER_SIZE))
            {
                if(!this.ReadContentsOfRange(offset, length, thePath, outStream, theDTD, theOD, ref error))
                {
                    return null;
                }
                return outStream.ToArray();
            }
		}
        /// <summary>
        /// Reads into the caller's stream with retries; the stream's contents are only meaningful
        /// when this returns true.
        /// </summary>
        public bool ReadContentsOfRange(long offset, long length, string thePath, MemoryStream theOutputStream, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error)
        {
			string relativePath = this.RelativePathForPath(thePath, ref error);
            if (relativePath == null)
			{
				return false;
			}

            bool success = false;
			int attemptCount = 0;
			do
			{
				++attemptCount;

				// Call OpShouldContinue() and return false if the operation was cancelled.
				// Be sure to pass ref error.
				if (theOD != null && !theOD.OpShouldContinue(ref error))
				{
					break;
				}

				FError theError = null;

                // Cleared before every attempt so bytes written by a failed partial read are not
                // left in front of the retried data.
                Streams.SetLengthAndPositionToZero(theOutputStream);

				success = this._uncVolume.ReadContentsOfRangeOfFileAtRelativePath(offset, length, relativePath, theOutputStream, theDTD, theOD, ref theError);
                if (success)
				{
					break;
				}

				if (theError == null)
				{
					log.Debug("UNCItemFS.ReadContentsOfRange: no error information given");
					theError = new FError(this.GetErrorDomain(), -1, "unknown error");
				}

				if (attemptCount >= this.MAX_ATTEMPTS)
				{
					log.Error("UNC: contents of " + thePath + " at " + this._uncPath + " error: " + theError.Description);
					error = theError;
					break;
				}
				log.Info("UNC: contents of " + thePath + " at " + this._uncPath + " (retry attempt " + attemptCount.ToString() + "): " + theError.Description);
				System.Threading.Thread.Sleep(this.RETRY_SLEEP);
			}
			while (this._uncVolume.ReconnectIfNecessary(ref error));

			return success;
        }

        /// <summary>
        /// Creates a file with retries around DoCreateFile and returns an Item built locally from
        /// the arguments rather than read back from the share.
        /// </summary>
        public Item CreateFile(MemoryStream theStream, string streamDescription, long offset, long length, string thePath, string theStorageClass, DateTime?theLockUntilUtc, MemoryStream theWorkBuffer, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error)
		{
			Item theItem = null;
			int attemptCount = 0;
			do
			{
				++attemptCount;

				// Call OpShouldContinue() and return false if the operation was cancelled.
				// Be sure to pass ref error.
				if (theOD != null && !theOD.OpShouldContinue(ref error))
				{
					return null;
				}

				FError theError = null;
				if (this.DoCreateFile(theStream, streamDescription, offset, length, thePath, theDTD, theOD, ref theError))
				{
					theItem = new Item();
					theItem.Name = Strings.GetLastPathComponent(thePath);
					theItem.IsDirectory = false;
					// FileSize comes from the requested length, which DoCreateFile has already
					// checked against the size on the share, and the modification time is the
					// current UTC time, not the share's timestamp.
					theItem.FileSize = (ulong)length;
					theItem.FileLastModifiedUtc = DateTime.UtcNow;
					break;
				}

				if (theError == null)
				{
					log.Debug("UNCItemFS.CreateFile: no error information given");
					theError = new FError(this.GetErrorDomain(), -1, "unknown error creating file at " + thePath);
				}

				if (attemptCount >= this.MAX_ATTEMPTS)
				{
					log.Error("UNC: create file " + thePath + " at " + this._uncPath + " error: " + theError.Description);
					error = theError;
					break;
				}
				log.Info("UNC: create file " + thePath + " at " + this._uncPath + " (retry attempt " + attemptCount.ToString() + "): " + theError.Description);
				System.Threading.Thread.Sleep(this.RETRY_SLEEP);
			}
			while (this._uncVolume.ReconnectIfNecessary(ref error));

			return theItem;
		}

		/// <summary>
		/// Writes through a temp file so the destination path only appears once its full contents
		/// are on the share; every step reports failure through error and returns false, letting
		/// CreateFile retry the whole sequence.
		/// </summary>
		private bool DoCreateFile(MemoryStream theStream, string streamDescription, long offset, long length, string thePath, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error)
		{
			// Ensure temp dir exists...
			if (!_tempDirExists)
			{
				if (!this.EnsureDirectoryExistsAtRelativePath(this._tempDirRelativePath, theOD, ref error))
				{
					return false;
				}
				_tempDirExists = true;
			}

			// Write the file to the temp dir...
			string tempPath = Strings.GetStringByAppendingPathComponent(this._tempDirRelativePath, Strings.StringWithRandomUUID());
			if (!_uncVolume.CreateFileAtRelativePath(theStream, streamDescription, offset, length, tempPath, theDTD, theOD, ref error))
			{
				return false;
			}

			// Check file size
			bool isDirectory = false;
			long theSize = 0;
			DateTime lastMod = DateTime.UtcNow;
			FError fileExistsError = null;
			// A null result means the existence query itself failed, which is distinct from false
			// meaning the file is absent.
			bool? fileExists = this._uncVolume.FileExistsAtRelativePath(tempPath, ref isDirectory, ref theSize, ref lastMod, ref fileExistsError);
			if (fileExists == null)
			{
				error = fileExistsError;
				// Attempt to remove it
				FError cleanupError = null;
				this._uncVolume.RemoveFileAtRelativePath(tempPath, ref cleanupError);
				return false;
			}
			if (!fileExists.Value || isDirectory)
			{
				error = new FError(this.GetErrorDomain(), -1, tempPath + " missing or not a file after creation");
				// Attempt to remove it
				FError cleanupError = null;
				this._uncVolume.RemoveFileAtRelativePath(tempPath, ref cleanupError);
				return false;
			}
			// Catches short writes: for example, a length of 1000 with 996 bytes on the share
			// fails here and the temp file is removed before the move.
			if (theSize != length)
			{
				error = new FError(this.GetErrorDomain(), -1, "wrote " + length.ToString() + " bytes to " + tempPath + " but on-share size is " + theSize.ToString());
				// Attempt to remove it
				FError cleanupError = null;
				this._uncVolume.RemoveFileAtRelativePath(tempPath, ref cleanupError);
				return false;
			}

			// Ensure full path exists...
			string newItemRelativePath = this.RelativePathForPath(thePath, ref error);
			if (newItemRelativePath == null)
			{
				return false;
			}
			string newItemRelativePathDirName = Strings.GetStringByDeletingLastPathComponent(newItemRelativePath);
			// Creates any missing parent directories of the destination before the move, since the
			// move needs an existing target directory.
			if (!this.EnsureDirectoryExistsAtRelativePath(newItemRelativePathDirName, theOD, ref error))
			{
				return false;
			}

			// Move from temp dir to full path...
			if (!this._uncVolume.MoveItem(tempPath, newItemRelativePath, ref error))
			{
				return false;
			}

			{
				// Check size again to ensure success
				bool destIsDir = false;
				long destSizeOnShare = 0;
				DateTime destMTimeUtc = DateTime.UtcNow;
				FError destFileExistsError = null;
				bool? destExists = this._uncVolume.FileExistsAtRelativePath(newItemRelativePath, ref destIsDir, ref destSizeOnShare, ref destMTimeUtc, ref destFileExistsError);
				if (destExists == null)
				{
					error = destFileExistsError;
					return false;
				}
				// When the destination is missing or is a directory nothing is removed, since
				// there is no file of this write to clean up.
				if (!destExists.Value || destIsDir)
				{
					error = new FError(this.GetErrorDomain(), -1, "rename to " + newItemRelativePath + " reported success but destination is missing or not a file");
					return false;
				}
				// A wrong size at the destination removes the destination file so a truncated file
				// does not remain under the final name.
				if (destSizeOnShare != length)
				{
					FError removeError = null;
					this._uncVolume.RemoveFileAtRelativePath(newItemRelativePath, ref removeError);
					error = new FError(this.GetErrorDomain(), -1, "rename to " + newItemRelativePath + " reported success but on-share size is " + destSizeOnShare.ToString() + " (expected " + length.ToString() + ")");
					return false;
				}
			}

			// Bytes are reported to the transfer delegate only after both verifications pass, and
			// the delegate can still turn the whole create into a failure.
			if (theDTD != null && !theDTD.DataTransferDidUploadBytes(length, ref error))
			{
				return false;
			}

			return true;
		}
		/// <summary>
		/// Creates a directory and any missing ancestors by recursing on the parent first, so
		/// directories are created from the top down; recursion stops at the first ancestor that
		/// already exists, and a file standing where a directory should be is an error.
		/// </summary>
		private bool EnsureDirectoryExistsAtRelativePath(string theRelativePath, OpDelegate theOD, ref FError error)
		{
			bool isDirectory = false;
			long theSize = 0;
			DateTime lastMod = DateTime.UtcNow;
			bool? fileExists = this._uncVolume.FileExistsAtRelativePath(theRelativePath, ref isDirectory, ref theSize, ref lastMod, ref error);
			if (fileExists == null)
			{
				return false;
			}
			if (fileExists.Value)
			{
				if (!isDirectory)
				{
					error = new FError(this.GetErrorDomain(), -1, theRelativePath + " exists and is not a directory");
					return false;
				}
			}
			else
			{
				// Ensure parent directory exists first.
				string parentRel = Strings.GetStringByDeletingLastPathComponent(theRelativePath);
				if (!EnsureDirectoryExistsAtRelativePath(parentRel, theOD, ref error))
				{
					return false;
				}

                if(!_uncVolume.CreateDirectoryWithRelativePath(theRelativePath, ref error))
                {
					return false;
                }
			}
			return true;
		}

        /// <summary>
        /// Removes a file with retries, but only transient errors are retried; others end the loop
        /// at once with error set.
        /// </summary>
        public bool RemoveFileAtPath(string thePath, string theVersionIds, OpDelegate theOD, ref FError error)
		{
			string relativePath = this.RelativePathForPath(thePath, ref error);
			if (relativePath == null)
			{
				return false;
			}
			bool success = false;
			int attemptCount = 0;
			do
			{
				++attemptCount;
				// Call OpShouldContinue() and return false if the operation was cancelled.
				// Be sure to pass ref error.
				if (theOD != null && !theOD.OpShouldContinue(ref error))
				{
					break;
				}

				FError theError = null;
				success = this._uncVolume.RemoveFileAtRelativePath(relativePath, ref theError);
				if (success == true)
				{
					break;
				}

				if (theError == null)
				{
					log.Debug("UNCItemFS.RemoveFileAtPath: no error information given");
					theError = new FError(this.GetErrorDomain(), -1, "unknown error removing file at " + thePath);
				}

                // Checked before the attempt count, so a non-transient error on the first attempt
                // is returned without sleeping or reconnecting.
                if (!theError.IsTransientError())
				{
					error = theError;
					break;
				}

				if (attemptCount >= this.MAX_ATTEMPTS)
				{
					log.Error("UNC: remove file " + thePath + " at " + this._uncPath + " error: " + theError.Description);
					error = theError;
					break;
				}
				log.Info("UNC: remove file " + thePath + " at " + this._uncPath + " (retry attempt " + attemptCount.ToString() + "): " + theError.Description);
				System.Threading.Thread.Sleep(this.RETRY_SLEEP);
			}
			while (this._uncVolume.ReconnectIfNecessary(ref error));

			return success;
		}

		/// <summary>
		/// Same retry policy as RemoveFileAtPath: only transient errors are retried, up to
		/// MAX_ATTEMPTS.
		/// </summary>
		public bool RemoveDirectoryAtPath(string thePath, OpDelegate theOD, ref FError error)
		{
			string relativePath = this.RelativePathForPath(thePath, ref error);
			if(relativePath == null)
			{
				return false;
			}
			bool success = false;
			int attemptCount = 0;
			do
			{
				++attemptCount;
				// Call OpShouldContinue() and return false if the operation was cancelled.
				// Be sure to pass ref error.
				if (theOD != null && !theOD.OpShouldContinue(ref error))
				{
					break;
				}

				FError theError = null;
				success = this._uncVolume.RemoveDirectoryAtRelativePath(relativePath, ref theError);
				if (success == true)
				{
					break;
				}

				if (theError == null)
				{
					log.Debug("UNCItemFS.RemoveDirectoryAtPath: no error information given");
					theError = new FError(this.GetErrorDomain(), -1, "unknown error removing directory at " + thePath);
				}

				if (!theError.IsTransientError())
				{
					error = theError;
					break;
				}

				if (attemptCount >= this.MAX_ATTEMPTS)
				{
					log.Error("UNC: remove directory " + thePath + " at " + this._uncPath + " error: " + theError.Description);
					error = theError;
					break;
				}
				log.Info("UNC: remove directory " + thePath + " at " + this._uncPath + " (retry attempt " + attemptCount.ToString() + "): " + theError.Description);
				System.Threading.Thread.Sleep(this.RETRY_SLEEP);
			}
			while (this._uncVolume.ReconnectIfNecessary(ref error));

			return success;
		}

		/// <summary>
		/// Ensures the connection first and returns null with error set if that fails; thePath is
		/// passed to FreeBytes as given, not converted to a relative path.
		/// </summary>
		public ulong?FreeBytesAtPath(string thePath, ref FError error)
		{
			bool success = this._uncVolume.ReconnectIfNecessary(ref error);
			if (!success)
			{
				return null;
			}

			return this._uncVolume.FreeBytes(thePath, ref error);
		}

		/// <summary>
		/// No item-id cache is kept for UNC shares, so there is nothing to clear.
		/// </summary>
		public bool ClearItemIdCache(ref FError error)
		{
			// no-op
			return true;
		}

		/// <summary>
		/// Lists names only, with the same empty-result rule as ItemsByNameInDirectory: an empty
		/// list is accepted only once attemptCount reaches MAX_READ_ATTEMPTS.
		/// </summary>
		public List<string> ItemNamesInDirectory(string thePath, OpDelegate theOD, ref FError error)
		{
			try
			{
				string relativePath = this.RelativePathForPath(thePath, ref error);
				if(relativePath == null)
				{
					return null;
				}

				List<string> result = null;
				int attemptCount = 0;
				do
				{
					++attemptCount;

					// Call OpShouldContinue() and return false if the operation was cancelled.
					// Be sure to pass ref error.
					if (theOD != null && !theOD.OpShouldContinue(ref error))
					{
						break;
					}
					FError theError = null;
					result = this._uncVolume.ItemNamesInDirectoryAtRelativePath(relativePath, ref theError);
					if (result != null)
					{
						if (result.Count > 0)
						{
							// On success error is set to whatever the volume reported, which may
							// be null, so a previous value in error is overwritten.
							error = theError;
							break;
						}
						else if (result.Count == 0 && attemptCount >= this.MAX_READ_ATTEMPTS)
						{
							error = theError;
							break;
						}
					}
					if (attemptCount >= this.MAX_ATTEMPTS)
					{
						log.Error("UNC: item names in " + thePath + " error: " + theError.Description);
						error = theError;
						break;
					}
					// The retry log distinguishes a failed call from an empty listing by logging
					// the item count instead of an error.
					if (result == null)
					{
						if (theError == null)
						{
							theError = new FError(this.GetErrorDomain(), -1, "(unknown UNCVolume error)");
						}
						log.Info("UNC: item names in " + thePath + " at " + this._uncPath + " (attempt " + attemptCount.ToString() + "): " + theError.Description);
					}
					else
					{
						log.Info("UNC: item names in " + thePath + " at " + this._uncPath + " (attempt " + attemptCount.ToString() + "): " + result.Count.ToString() + " items");
					}
					System.Threading.Thread.Sleep(this.RETRY_SLEEP);
				}
				while (this._uncVolume.ReconnectIfNecessary(ref error));

				return result;
			}
			catch (Exception ex)
			{
				log.Debug(ex.ToString());
				error = new FError(this.GetErrorDomain(), -1, "ItemNamesInDirectory: " + ex.Message);
				return null;
			}
		}

		/// <summary>
		/// Fetches lstat information with the shared retry loop; null with error set means all
		/// attempts failed.
		/// </summary>
		public Stat LstatPath(string thePath, OpDelegate theOD, ref FError error)
		{
			string relativePath = this.RelativePathForPath(thePath, ref error);
			if(relativePath == null)
			{
				return null;
			}

			Stat theStat = null;
			int attemptCount = 0;
			do
			{
				++attemptCount;

				// Call OpShouldContinue() and return false if the operation was cancelled.
				// Be sure to pass ref error.
				if (theOD != null && !theOD.OpShouldContinue(ref error))
				{
					break;
				}
				FError theError = null;
				theStat = this._uncVolume.LstatRelativePath(relativePath, ref theError);
				if (theStat != null)
				{
					break;
				}

				if (theError == null)
				{
					log.Debug("UNCItemFS.LstatPath: no error information given");
					theError = new FError(this.GetErrorDomain(), -1, "unknown error doing lstat at " + thePath);
				}
	
				if (attemptCount >= this.MAX_ATTEMPTS)
				{
					log.Error("UNC: lstat " + thePath + " at " + this._uncPath + " error: " + theError.Description);
					error = theError;
					break;
				}
				log.Info("UNC: lstat " + thePath + " at " + this._uncPath + " (retry attempt " + attemptCount.ToString() + "): " + theError.Description);
				System.Threading.Thread.Sleep(this.RETRY_SLEEP);
			}
			while (this._uncVolume.ReconnectIfNecessary(ref error));

			return theStat;
		}

		public string AclTextForPath(string thePath, OpDelegate theOD, ref FError error)
		{
			error = new FError(this.GetErrorDomain(), -1, "ACL text not available");
			return null;
		}

		/// <summary>
		/// Works on thePath as given through ReparsePoint, not through the volume, so the path is
		/// not checked against the share; the volume is only used to reconnect between attempts.
		/// </summary>
		public bool ReadReparseTagAtPath(string thePath, out uint outReparseTag, OpDelegate theOD, ref FError error)
		{
			// outReparseTag is an out parameter and must be assigned before any early break, so it
			// starts at zero.
			outReparseTag = 0;
			bool success = false;
			int attemptCount = 0;
			do
			{
				++attemptCount;

				// Call OpShouldContinue() and return false if the operation was cancelled.
				// Be sure to pass ref error.
				if (theOD != null && !theOD.OpShouldContinue(ref error))
				{
					break;
				}
				FError theError = null;
				success = ReparsePoint.ReadReparseTag(thePath, out outReparseTag, ref theError);
				if (success)
				{
					break;
				}

				if (theError == null)
				{
					log.Debug("UNCItemFS.ReadReparseTagAtPath: no error information given");
					theError = new FError(this.GetErrorDomain(), -1, "unknown error reading reparse tag at " + thePath);
				}

				if (attemptCount >= this.MAX_ATTEMPTS)
				{
					log.Error("UNC: read link " + thePath + " at " + this._uncPath + " error: " + theError.Description);
					error = theError;
					break;
				}
				log.Info("UNC: read link " + thePath + " at " + this._uncPath + " (retry attempt " + attemptCount.ToString() + "): " + theError.Description);
				System.Threading.Thread.Sleep(this.RETRY_SLEEP);
			}
			while (this._uncVolume.ReconnectIfNecessary(ref error));

			return success;
		}

		/// <summary>
		/// Reads the raw reparse data with the same retry loop as ReadReparseTagAtPath; null with
		/// error set means every attempt failed.
		/// </summary>
		public byte[] ReadReparsePointAtPath(string thePath, out uint outReparseTag, OpDelegate theOD, ref FError error)
		{
			outReparseTag = 0;
			byte[] reparsePoint = null;
			int attemptCount = 0;
			do
			{
				++attemptCount;

				// Call OpShouldContinue() and return false if the operation was cancelled.
				// Be sure to pass ref error.
				if (theOD != null && !theOD.OpShouldContinue(ref error))
				{
					break;
				}
				FError theError = null;
				reparsePoint = ReparsePoint.Read(thePath, out outReparseTag, ref theError);
				if (reparsePoint != null)
				{
					break;
				}
				if (theError == null)
				{
					log.Debug("UNCItemFS.ReadReparsePointAtPath: no error information given");
					theError = new FError(this.GetErrorDomain(), -1, "unknown error reading reparse point at " + thePath);
				}

				if (attemptCount >= this.MAX_ATTEMPTS)
				{
					log.Error("UNC: read link " + thePath + " at " + this._uncPath + " error: " + theError.Description);
					error = theError;
					break;
				}
				log.Info("UNC: read link " + thePath + " at " + this._uncPath + " (retry attempt " + attemptCount.ToString() + "): " + theError.Description);
				System.Threading.Thread.Sleep(this.RETRY_SLEEP);
			}
			while (this._uncVolume.ReconnectIfNecessary(ref error));

			return reparsePoint;
		}

        /// <summary>
        /// Opens a stream through the volume with retries; the caller owns the returned FileStream
        /// and is responsible for disposing it.
        /// </summary>
        public FileStream OpenPathForReading(string thePath, OpDelegate theOD, ref FError error)
        {
			string relativePath = this.RelativePathForPath(thePath, ref error);
			if (relativePath == null)
			{
				return null;
			}

			FileStream fs = null;
			int attemptCount = 0;
			do
			{
				++attemptCount;

				// Call OpShouldContinue() and return false if the operation was cancelled.
				// Be sure to pass ref error.
				if (theOD != null && !theOD.OpShouldContinue(ref error))
				{
					break;
				}

				FError theError = null;
				fs = this._uncVolume.OpenRelativePathForReading(relativePath, ref theError);
				if (fs != null)
				{
					break;
				}

				if (theError == null)
				{
					log.Debug("UNCItemFS.OpenPathForReading: no error information given");
					theError = new FError(this.GetErrorDomain(), -1, "unknown error opening " + thePath + " for reading");
				}

				if (attemptCount >= this.MAX_ATTEMPTS)
				{
					log.Error("UNC: open path " + thePath + " error: " + theError.Description);
					error = theError;
					break;
				}
				log.Info("UNC: open path " + thePath + " (retry attempt " + attemptCount.ToString() + "): " + theError.Description);
				System.Threading.Thread.Sleep(this.RETRY_SLEEP);
			}
			while (this._uncVolume.ReconnectIfNecessary(ref error));

			return fs;
		}

		private string GetErrorDomain()
		{
			return "UNCItemFSErrorDomain";
		}

		/// <summary>
		/// Rejects paths outside the share by comparing slashed forms, then strips the unslashed
		/// UNC prefix by length; for example, the share path followed by "\a\b.txt" yields
		/// "\a\b.txt", and the share path itself yields an empty string, which becomes "/".
		/// </summary>
		private string RelativePathForPath(string thePath, ref FError error)
		{
			if (!Strings.Slashed(thePath).StartsWith(this._uncPathSlashed))
			{
				error = new FError(this.GetErrorDomain(), -1, "unexpected path for UNC volume " + this._uncPath + ": " + thePath);
				return null;
			}

			string relative = thePath.Substring(this._uncPath.Length);
			if (relative.Length == 0)
			{
				relative = "/";
			}
			return relative;
		}

		/// <summary>
		/// An empty listing is retried until this many attempts have been made, at most
		/// MAX_ATTEMPTS.
		/// </summary>
		private readonly int MAX_READ_ATTEMPTS = 2;
		/// <summary>
		/// Upper bound on attempts per operation; with 2, a failed call is retried once, provided
		/// ReconnectIfNecessary allows it.
		/// </summary>
		private readonly int MAX_ATTEMPTS = 2;
		/// <summary>
		/// Pause between attempts, passed to Thread.Sleep, so it is in milliseconds.
		/// </summary>
		private readonly int RETRY_SLEEP = 1;
		private string _uncPath;
		private string _uncPathSlashed;
		private string _username;
		private string _password;
		/// <summary>
		/// Relative to the share root; DoCreateFile writes temp files here before moving them to
		/// their final path.
		/// </summary>
		private string _tempDirRelativePath;
		private bool _tempDirExists;

		/// <summary>
		/// Shared with UNCVolumeFactory and used for every operation; ReconnectIfNecessary on it
		/// gates each retry.
		/// </summary>
		private UNCVolume _uncVolume;
		
		private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    }
}
