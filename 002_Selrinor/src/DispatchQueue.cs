using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace Selrinor {
    /// <summary>
    /// A serial queue of actions, run in order by the thread that calls ProcessEvents. That thread
    /// becomes the queue's Thread and keeps running actions until Stop. The main queue is the one
    /// pumped by the agent's main thread.
    /// </summary>
    public class DispatchQueue : IDisposable {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static readonly DispatchQueue _mainQueue = new DispatchQueue();

        private class WorkItem {
            public Action Action;
            public bool IsSync;
            public bool Done;
            public Exception Exception;
        }

        private readonly object _lock = new object();
        private readonly Queue<WorkItem> _items = new Queue<WorkItem>();
        private bool _stopped;

        public static DispatchQueue GetMainQueue() {
            return _mainQueue;
        }

        /// <summary>
        /// Throws when called from any thread other than the one pumping the main queue.
        /// </summary>
        public static void AssertOnMainThread() {
            if (Thread.CurrentThread != _mainQueue.Thread) {
                throw new InvalidOperationException("not on the main thread");
            }
        }

        /// <summary>
        /// The thread running this queue's actions; null until a thread calls ProcessEvents.
        /// </summary>
        public Thread Thread { get; private set; }

        /// <summary>
        /// Runs queued actions on the calling thread until Stop. An exception from an async action
        /// is logged and the queue goes on; one from a sync action goes back to its caller.
        /// </summary>
        public void ProcessEvents() {
            Thread = Thread.CurrentThread;
            while (true) {
                WorkItem item;
                lock (_lock) {
                    while (_items.Count == 0 && !_stopped) {
                        Monitor.Wait(_lock);
                    }
                    if (_stopped) {
                        return;
                    }
                    item = _items.Dequeue();
                }
                try {
                    item.Action();
                } catch (Exception e) {
                    if (item.IsSync) {
                        item.Exception = e;
                    } else {
                        log.Error("exception in async action on dispatch queue: " + e);
                    }
                }
                if (item.IsSync) {
                    lock (_lock) {
                        item.Done = true;
                        Monitor.PulseAll(_lock);
                    }
                }
            }
        }

        public void ProcessAsync(Action theAction) {
            lock (_lock) {
                _items.Enqueue(new WorkItem { Action = theAction });
                Monitor.PulseAll(_lock);
            }
        }

        /// <summary>
        /// Runs the action on the queue's thread and waits for it. Called on that thread, it runs
        /// inline, so a sync call from inside a queued action does not deadlock. If the queue is
        /// stopped before the action runs, it returns without running it.
        /// </summary>
        public void ProcessSync(Action theAction) {
            if (Thread.CurrentThread == Thread) {
                theAction();
                return;
            }
            WorkItem item = new WorkItem { Action = theAction, IsSync = true };
            lock (_lock) {
                _items.Enqueue(item);
                Monitor.PulseAll(_lock);
                while (!item.Done && !_stopped) {
                    Monitor.Wait(_lock);
                }
            }
            if (!item.Done) {
                log.Warn("dispatch queue stopped before a sync action ran");
            }
            if (item.Exception != null) {
                ExceptionDispatchInfo.Capture(item.Exception).Throw();
            }
        }

        /// <summary>
        /// Ends ProcessEvents after the action in progress; actions still queued are dropped.
        /// </summary>
        public void Stop() {
            lock (_lock) {
                _stopped = true;
                _items.Clear();
                Monitor.PulseAll(_lock);
            }
        }

        public void Dispose() {
            Stop();
        }
    }
}
