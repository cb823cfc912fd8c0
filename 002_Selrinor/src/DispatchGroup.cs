using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using log4net;

namespace Selrinor
{
	/// <summary>Provides functionality similar to iOS's DispatchGroup.</summary>
	public class DispatchGroup
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Every list access is guarded by a lock on the list itself.
		/// </summary>
		private List<Thread> _threads = new List<Thread>();

		/// <summary>Launches the function asynchronously on a new thread.</summary>
		/// <param name="theAction">The action to invoke on the new thread.</param>
		public void DispatchAsync(Action theAction)
		{
			DispatchAsync(null, theAction);
		}

		/// <summary>Launches the function asynchronously on a new thread.</summary>
		/// <param name="theThreadName">The name of the new thread, or <c>null</c>.</param>
		/// <param name="theAction">The action to invoke on the new thread.</param>
		public void DispatchAsync(string theThreadName, Action theAction)
		{
			Thread thread = new Thread(new ThreadStart(() =>
			{
				// An exception thrown by the action is not caught here, so it ends the thread
				// unhandled.
				theAction();
				log.Debug("thread exiting");
			}));
			if (theThreadName != null) {
				thread.Name = theThreadName;
			}
			// Background threads do not keep the process alive at exit.
			thread.IsBackground = true;
			thread.Start();
			// The thread is added only after it has started, so a Wait that runs at the same
			// moment may not see it.
			lock (_threads) {
				_threads.Add(thread);
			}
		}

		/// <summary>Waits the specified number of seconds for all pending operations to complete.
		/// If any operations haven't completed at the end of the specified time, this function
		/// returns, leaving threads to complete in the background.</summary>
		/// <param name="theSeconds">The maximum number of seconds to wait.</param>
		public void Wait(long theSeconds)
		{
			// A zero or negative limit means waiting with no time limit.
			if (theSeconds <= 0) {
				Wait();
				return;
			}
			double end = (DateTime.UtcNow).TimeIntervalSince1970() + theSeconds;
			List<Thread> pending;
			lock (_threads) {
				pending = new List<Thread>(_threads);
			}
			foreach (Thread thread in pending) {
				double now = DateTime.UtcNow.TimeIntervalSince1970();
				double delta = end - now;
				if (delta <= 0) {
					log.Debug("Wait: time elapsed");
					return;
				}
				// The remaining time is truncated to whole seconds, so a remainder under one
				// second produces a zero-length join.
				thread.Join(((int)delta) * 1000);
			}
		}

		/// <summary>Waits all pending operations to complete.</summary>
		public void Wait()
		{
			List<Thread> pending;
			lock (_threads) {
				pending = new List<Thread>(_threads);
			}
			foreach (Thread thread in pending) {
				thread.Join();
			}
			lock (_threads) {
				foreach (Thread thread in pending) {
					_threads.Remove(thread);
				}
			}
		}
	}
}
