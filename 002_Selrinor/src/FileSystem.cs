using System;
using System.Threading;

namespace Selrinor {
    public static class FileSystem {
        /// <summary>
        /// Throws OperationCanceledException when the current thread has been asked to stop or
        /// abort, so a long loop can end at a point of its choosing.
        /// </summary>
        public static void CheckCancelThreadAndThrowAIfCancelled() {
            ThreadState state = Thread.CurrentThread.ThreadState;
            if ((state & (ThreadState.StopRequested | ThreadState.AbortRequested)) != 0) {
                throw new OperationCanceledException("thread " + Thread.CurrentThread.ManagedThreadId + " was asked to stop");
            }
        }
    }
}
