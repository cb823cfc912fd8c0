/*
 * Wraps one SFTP connection made by SFTPServerImpl.New so that it can sit in a pool. Every
 * SFTPServer call is passed unchanged to that connection. The connection parameters are kept so
 * that a pool can match a request to an idle wrapper. InUse and ReleasedDateUtc are never changed
 * here; the pool sets them when a caller acquires or releases the wrapper. Because the constructor
 * is private and New goes through Init, a caller gets back either a wrapper with a live connection
 * or null with error set.
 */
using System;
using System.IO;

namespace Selrinor
{
	public class PooledSFTPServerImpl : SFTPServer, IDisposable
	{
		/// <summary>
		/// Returns null, with error as SFTPServerImpl.New left it, when the inner connection cannot
		/// be made, so a caller must check for null before adding the result to a pool.
		/// </summary>
		public static PooledSFTPServerImpl New(string theHostname, long? thePort, string theUsername, string thePassword, string thePrivateKeyPath, string thePassphrase, ref FError error)
		{
			return new PooledSFTPServerImpl().Init(theHostname, thePort, theUsername, thePassword, thePrivateKeyPath, thePassphrase, ref error);
		}
		~PooledSFTPServerImpl()
		{
			// Reached for connections still pooled when the process ends; Dispose(false) leaves
			// the connection alone, as SSH.NET throws when it disconnects on the finalizer thread.
			Dispose(false);
		}

		public string Hostname { get; private set; }
		public long? Port { get; private set; }
		public string Username { get; private set; }
		public string Password { get; private set; }
		public string PrivateKeyPath { get; private set; }
		public string Passphrase { get; private set; }

		/// <summary>
		/// True while a caller holds this wrapper; the pool hands out only wrappers for which this
		/// is false.
		/// </summary>
		public bool InUse { get; set; }
		/// <summary>
		/// UTC time of the most recent release. While InUse is false, this decides when the idle
		/// wrapper is old enough to be closed.
		/// </summary>
		public DateTime ReleasedDateUtc { get; set; }

		// SFTPServer overrides:
		public string GetWorkingDirectory(ref FError error)
		{
			return _server.GetWorkingDirectory(ref error);
		}
		public Item ItemAtPath(string thePath, ref FError error)
		{
			return _server.ItemAtPath(thePath, ref error);
		}
		public System.Collections.Generic.Dictionary<string, Item> ItemsByName(string theDirectoryPath, ref FError error)
		{
			return _server.ItemsByName(theDirectoryPath, ref error);
		}
		public bool CreateDirectory(string thePath, ref FError error)
		{
			return _server.CreateDirectory(thePath, ref error);
		}
		public bool FileExistsAtPath(ref bool exists, string thePath, ref bool isDir, ref ulong dataSize, ref DateTime lastModifiedUtc, ref FError error)
		{
			return _server.FileExistsAtPath(ref exists, thePath, ref isDir, ref dataSize, ref lastModifiedUtc, ref error);
		}
		public bool GetContentsOfRangeOfFile(long theOffset, long theLength, string theFullPath, MemoryStream theOutBuffer, DataTransferDelegate theDTD, ref FError error)
		{
			return _server.GetContentsOfRangeOfFile(theOffset, theLength, theFullPath, theOutBuffer, theDTD, ref error);
		}
		public bool CreateFile(MemoryStream stream, long offset, long length, string theFullPath, DataTransferDelegate theDTD, ref FError error)
		{
			return _server.CreateFile(stream, offset, length, theFullPath, theDTD, ref error);
		}
		public byte[] ComputeSHA1OfFile(string theFullPath, ref FError error)
		{
			return _server.ComputeSHA1OfFile(theFullPath, ref error);
		}
		public bool RenameItem(string theFromPath, string theToPath, ref FError error)
		{
			return _server.RenameItem(theFromPath, theToPath, ref error);
		}
		public bool RemoveFileAtPath(string theFullPath, ref FError error)
		{
			return _server.RemoveFileAtPath(theFullPath, ref error);
		}
		public bool RemoveDirectoryAtPath(string theFullPath, ref FError error)
		{
			return _server.RemoveDirectoryAtPath(theFullPath, ref error);
		}
		public ulong? GetFreeBytesAtPath(string thePath, ref FError error)
		{
			return _server.GetFreeBytesAtPath(thePath, ref error);
		}

		// IDisposable:
		public void Dispose()
		{
			Dispose(true);
			// The finalizer would only call Dispose(false), which closes nothing, so it is skipped
			// once the connection has been closed here.
			GC.SuppressFinalize(this);
		}
		protected virtual void Dispose(bool disposing)
		{
			// Clearing _server makes repeated Dispose calls harmless; any forwarded call after
			// disposal would hit a null reference. Only Dispose() closes the connection.
			if (disposing && _server != null)
			{
				_server.Dispose();
				_server = null;
			}
		}

		private PooledSFTPServerImpl()
		{
		}

		/// <summary>
		/// The properties are set only after the connection exists, so a failed Init leaves them
		/// unset and returns null, and the half-built object is dropped.
		/// </summary>
		private PooledSFTPServerImpl Init(string theHostname, long? thePort, string theUsername, string thePassword, string thePrivateKeyPath, string thePassphrase, ref FError error)
		{
			_server = SFTPServerImpl.New(theHostname, thePort, theUsername, thePassword, thePrivateKeyPath, thePassphrase, ref error);
			if (_server == null)
			{
				return null;
			}
			Hostname = theHostname;
			Port = thePort;
			Username = theUsername;
			Password = thePassword;
			PrivateKeyPath = thePrivateKeyPath;
			Passphrase = thePassphrase;
			return this;
		}

		/// <summary>
		/// The wrapped connection; it becomes null after Dispose(true).
		/// </summary>
		private SFTPServer _server;
	}
}
