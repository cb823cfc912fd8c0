using System;
using System.Reflection;
using System.Threading;

namespace Selrinor {
    /// <summary>
    /// A timer that raises Awakened at the wake time, on a thread-pool thread. Setting a new time
    /// replaces the previous one; Cancel stops it.
    /// </summary>
    public class Wake {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The longest delay a Timer accepts; a later wake time is reached in several steps.
        /// </summary>
        private const long MAX_TIMER_DUE_MILLIS = 4294967294L;

        private Timer _timer;
        private DateTime _wakeTimeUtc;
        private bool _armed;

        public event EventHandler Awakened;

        public Wake() {
            _timer = new Timer(TimerFired, null, Timeout.Infinite, Timeout.Infinite);
        }

        public void SetWakeTime(DateTime theWakeTime) {
            lock (this) {
                _wakeTimeUtc = theWakeTime.ToUniversalTime();
                _armed = true;
                Arm();
            }
        }

        public void Cancel() {
            lock (this) {
                _armed = false;
                _timer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        private void Arm() {
            long dueMillis = (long)(_wakeTimeUtc - DateTime.UtcNow).TotalMilliseconds;
            if (dueMillis < 0) {
                dueMillis = 0;
            }
            if (dueMillis > MAX_TIMER_DUE_MILLIS) {
                dueMillis = MAX_TIMER_DUE_MILLIS;
            }
            _timer.Change(dueMillis, Timeout.Infinite);
        }

        private void TimerFired(object state) {
            lock (this) {
                if (!_armed) {
                    return;
                }
                // A wake time beyond the Timer's limit was armed at the limit; wait the rest.
                if (DateTime.UtcNow < _wakeTimeUtc.AddMilliseconds(-1)) {
                    Arm();
                    return;
                }
                _armed = false;
            }
            log.Debug("wake time reached");
            EventHandler handler = Awakened;
            if (handler != null) {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
