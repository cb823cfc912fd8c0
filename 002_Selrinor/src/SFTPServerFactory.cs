/*
 * Keeps one pool of SFTP connections for the whole process, matched by host, port and credentials.
 * AcquireSFTPServer reuses an idle connection whose parameters all match, or else opens a new one.
 * ReleaseSFTPServer hands a connection back for reuse, and DisconnectAndReleaseSFTPServer closes
 * it at once. A background thread started by the singleton's constructor wakes every two seconds
 * and closes connections that have been idle for over ten seconds. Every access to the pool list,
 * including from that thread, happens under a lock on the list.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Threading;
using log4net;

namespace Selrinor
{
	public class SFTPServerFactory
	{
		public static SFTPServerFactory Shared { get { return _shared; } }
		/// <summary>
		/// The search and any new connection both happen inside the lock, so a slow connect holds
		/// up other acquires and releases. A failed connect adds nothing to the pool and returns
		/// null.
		/// </summary>
		public SFTPServer AcquireSFTPServer(string theHostname, long? thePort, string theUsername, string thePassword, string thePrivateKeyPath, string thePassphrase, ref FError error)
		{
			PooledSFTPServerImpl server = null;
			lock (_pool)
			{
				foreach (PooledSFTPServerImpl iserver in _pool)
				{
					if (!iserver.InUse
						&& Objects.AreEqual(theHostname, iserver.Hostname)
						&& thePort == iserver.Port
						&& Objects.AreEqual(theUsername, iserver.Username)
						&& Objects.AreEqual(thePassword, iserver.Password)
						&& Objects.AreEqual(thePrivateKeyPath, iserver.PrivateKeyPath)
						&& Objects.AreEqual(thePassphrase, iserver.Passphrase))
					{
						// Marked in use while the lock is held, so two callers cannot both take
						// the same idle connection.
						iserver.InUse = true;
						server = iserver;
						break;
					}
				}

				if (server == null)
				{
					// none found in the pool -- create one.
					server = PooledSFTPServerImpl.New(theHostname, thePort, theUsername, thePassword, thePrivateKeyPath, thePassphrase, ref error);
					if (server == null)
					{
						return null;
					}
					server.InUse = true;
					_pool.Add(server);
					log.Debug("total pooled sftp connectors: " + _pool.Count);
				}
			}
			return server;
		}
		/// <summary>
		/// Objects that are not PooledSFTPServerImpl are ignored. The connection stays open so that
		/// a later matching acquire can reuse it.
		/// </summary>
		public void ReleaseSFTPServer(SFTPServer svr)
		{
			lock (_pool)
			{
				PooledSFTPServerImpl server = svr as PooledSFTPServerImpl;
				if (server != null)
				{
					server.InUse = false;
					server.ReleasedDateUtc = DateTime.UtcNow;
				}
			}
		}
		public void DisconnectAndReleaseSFTPServer(SFTPServer theServer)
		{
			lock (_pool)
			{
				PooledSFTPServerImpl server = theServer as PooledSFTPServerImpl;
				if (server != null)
				{
					server.InUse = false;
					// Removed from the pool and closed here, by its owner, as the cleanup thread
					// closes idle ones: SSH.NET cannot disconnect on the finalizer thread.
					_pool.Remove(server);
					server.Dispose();
					log.Debug("total pooled sftp connectors now: " + _pool.Count);
				}
			}
		}
		private List<PooledSFTPServerImpl> _pool = new List<PooledSFTPServerImpl>();

		// singleton
		private SFTPServerFactory()
		{
			_cleanupThread = new Thread(new ThreadStart(CleanUpMain));
			// A background thread, so its endless loop does not keep the process alive.
			_cleanupThread.IsBackground = true;
			_cleanupThread.Start();
		}
		private Thread _cleanupThread;
		/// <summary>
		/// The static initializer creates the single instance and starts the cleanup thread the
		/// first time the class is used.
		/// </summary>
		static SFTPServerFactory _shared = new SFTPServerFactory();

		// cleanup thread
		static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		private void CleanUpMain()
		{
			log.Debug("SFTPServerFactory cleanup thread started");
			while (true)
			{
				try
				{
					lock (_pool)
					{
						List<PooledSFTPServerImpl> removedServers = new List<PooledSFTPServerImpl>();
						foreach (PooledSFTPServerImpl server in _pool)
						{
							if (!server.InUse)
							{
								// A connection released at time t is closed on the first pass
								// after t plus 10 seconds, which with 2-second sleeps comes within
								// about 12 seconds.
								if (server.ReleasedDateUtc.AddSeconds(10.0) < DateTime.UtcNow)
								{
									server.Dispose();
									removedServers.Add(server);
								}
							}
						}
						// Removal waits until the loop ends, because changing a List during
						// foreach over it throws.
						foreach (PooledSFTPServerImpl server in removedServers)
						{
							_pool.Remove(server);
						}
						if (removedServers.Count > 0)
						{
							log.Debug("total pooled sftp connectors now: " + _pool.Count);
						}
					}
				}
				catch (Exception ex)
				{
					// Each pass catches its own exceptions, so one failure does not stop the
					// cleanup thread.
					log.Error("unexpected exception in SFTPServerFactory cleanup thread: " + ex.Message);
					log.Debug(ex.ToString());
				}
				Thread.Sleep(2000);
			}
		}
	}
}
