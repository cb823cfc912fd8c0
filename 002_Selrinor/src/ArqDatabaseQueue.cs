/*
 * Serializes access to one ArqDatabase by locking on it around each caller-supplied action, run
 * either plainly or inside a transaction. Each call adds its lock wait time and hold time to one
 * of two counters. A summary is logged when the combined call count reaches a multiple of 10000,
 * and again on Dispose. The queue owns the database: Init creates it from the path and Dispose
 * disposes it.
 */
using System;
using System.Reflection;

namespace Selrinor
{
    public class ArqDatabaseQueue : IDisposable
    {
        /// <summary>
        /// Body run inside a transaction; setting rollback to true makes the caller roll back
        /// instead of committing.
        /// </summary>
        public delegate void TransactionAction(ArqDatabase db, ref bool rollback);

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private String _path;
        /// <summary>
        /// Also the lock object for every call, so all callers of this queue take turns on the one
        /// connection.
        /// </summary>
        private ArqDatabase _db;

        // Timing instrumentation: tracks time spent waiting to acquire the lock vs.
        // time spent inside the critical section. Stats accumulate across calls
        // and are emitted either every LOG_EVERY_N_CALLS or on Dispose so we can
        // see hold times and contention without one log line per query.
        // Reads/writes happen inside the lock, so no extra synchronization needed.
        private const long LOG_EVERY_N_CALLS = 10000;
        private readonly Stats _dbStats = new Stats();
        private readonly Stats _txnStats = new Stats();

        /// <summary>
        /// Returns null when the database cannot be opened, with error as NewArqDatabase filled it.
        /// </summary>
        public static ArqDatabaseQueue NewArqDatabaseQueue(string thePath, ref FError error)
        {
            ArqDatabaseQueue adbq = new ArqDatabaseQueue();
            if (!adbq.Init(thePath, ref error))
            {
                return null;
            }
            return adbq;
        }

        ~ArqDatabaseQueue()
        {
            Dispose(false);
        }
        
        public void InDatabase(Action<ArqDatabase> theAction)
        {
            long tBefore = System.Diagnostics.Stopwatch.GetTimestamp();
            // Wait time runs from tBefore until the lock is acquired; hold time runs from there to
            // the finally block, so failed actions are counted too.
            lock (_db)
            {
                long tAcquired = System.Diagnostics.Stopwatch.GetTimestamp();
                try
                {
                    theAction(_db);
                }
                catch (Exception exc)
                {
                    log.Debug(@"InDatabase: " + exc.ToString());
                    log.Error(@"InDatabase: " + exc.Message);
                    log.Error(@"InDatabase stacktrace: " + exc.StackTrace);
                    // The exception is logged and rethrown unchanged; timing is still recorded in
                    // finally.
                    throw;
                }
                finally
                {
                    long tReleased = System.Diagnostics.Stopwatch.GetTimestamp();
                    RecordTimingLocked(_dbStats, tAcquired - tBefore, tReleased - tAcquired);
                }
            }
        }

        /// <summary>
        /// Unlike ArqDatabase.DoInTransaction, nothing is caught here. Failures to begin, commit or
        /// roll back propagate to the caller, and so do exceptions from theAction; in that last
        /// case, the using block disposes the uncommitted transaction.
        /// </summary>
        public void InTransaction(TransactionAction theAction)
        {
            long tBefore = System.Diagnostics.Stopwatch.GetTimestamp();
            lock (_db)
            {
                long tAcquired = System.Diagnostics.Stopwatch.GetTimestamp();
                try
                {
                    bool rollback = false;
                    using (var transaction = _db.BeginTransaction())
                    {
                        theAction(_db, ref rollback);
                        if (rollback)
                        {
                            transaction.Rollback();
                        }
                        else
                        {
                            transaction.Commit();
                        }
                    }
                }
                finally
                {
                    long tReleased = System.Diagnostics.Stopwatch.GetTimestamp();
                    RecordTimingLocked(_txnStats, tAcquired - tBefore, tReleased - tAcquired);
                }
            }
        }

        // Assumes the lock is held by the caller.
        private void RecordTimingLocked(Stats stats, long waitTicks, long critTicks)
        {
            stats.CallCount++;
            stats.TotalWaitTicks += waitTicks;
            stats.TotalCritTicks += critTicks;
            if (waitTicks > stats.MaxWaitTicks)
            {
                stats.MaxWaitTicks = waitTicks;
            }

            // The test uses the combined count of both kinds, so 6000 InDatabase calls plus 4000
            // InTransaction calls trigger one periodic summary that prints both lines.
            if ((_dbStats.CallCount + _txnStats.CallCount) % LOG_EVERY_N_CALLS == 0)
            {
                LogTimingSummary(@"periodic");
            }
        }

        private void LogTimingSummary(String reason)
        {
            if (_dbStats.CallCount + _txnStats.CallCount == 0)
            {
                return;
            }
            LogStatsLine(reason, @"InDatabase ", _dbStats);
            LogStatsLine(reason, @"InTransaction", _txnStats);
        }

        private void LogStatsLine(String reason, String label, Stats stats)
        {
            if (stats.CallCount == 0)
            {
                return;
            }
            // Ticks become milliseconds through the timer frequency: at 10,000,000 ticks per
            // second, 25,000,000 wait ticks are 2500 ms. waitPct is waiting time as a share of
            // wait plus hold time, so 2500 ms waiting against 7500 ms held prints 25 %.
            double freq = System.Diagnostics.Stopwatch.Frequency;
            double totalWaitMs = stats.TotalWaitTicks * 1000.0 / freq;
            double totalCritMs = stats.TotalCritTicks * 1000.0 / freq;
            double maxWaitMs = stats.MaxWaitTicks * 1000.0 / freq;
            double denom = totalWaitMs + totalCritMs;
            double waitPct = denom > 0 ? totalWaitMs / denom : 0.0;
            log.Info(String.Format(
                @"ArqDatabaseQueue[{0}] {1} {2}: calls={3} wait={4:F0}ms ({5:P0} of total) crit={6:F0}ms maxWait={7:F1}ms avgWait={8:F2}ms",
                _path, reason, label, stats.CallCount, totalWaitMs, waitPct, totalCritMs, maxWaitMs,
                totalWaitMs / (double)stats.CallCount));
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only explicit disposal logs and closes the database; setting _db to null makes a second
        /// call do nothing, and the finalizer path touches neither.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_db != null)
                {
                    LogTimingSummary(@"dispose");
                    _db.Dispose();
                    _db = null;
                }
            }
        }

        private ArqDatabaseQueue()
        {
        }

        private bool Init(string thePath, ref FError error)
        {
            _path = thePath;
            _db = ArqDatabase.NewArqDatabase(thePath, ref error);
            if (_db == null)
            {
                return false;
            }
            return true;
        }


        /// <summary>
        /// Plain mutable counters; MaxWaitTicks keeps the single longest wait, while the totals
        /// feed the averages.
        /// </summary>
        private class Stats
        {
            public long CallCount;
            public long TotalWaitTicks;
            public long TotalCritTicks;
            public long MaxWaitTicks;
        }
    }
}
