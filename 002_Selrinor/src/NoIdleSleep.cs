using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace Selrinor {
    /// <summary>
    /// Keeps the machine from idle sleep between Activate and Deactivate. Inside the service, the
    /// registration is handed to WindowsService. Otherwise the calling thread's execution state is
    /// set directly.
    /// </summary>
    public class NoIdleSleep {
        private static log4net.ILog log = log4net.LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        private uint _previousExecutionState;

        public void Activate() {
            if(WindowsService.Shared != null) {
                WindowsService.Shared.AddNoIdleSleep(this);
            }
            else {
                // Returns the prior state, or 0 on failure. The flags belong to the calling
                // thread, so Deactivate must run on the same thread to undo them.
                _previousExecutionState = NativeMethods.SetThreadExecutionState(NativeMethods.ES_CONTINUOUS | NativeMethods.ES_SYSTEM_REQUIRED);
                if(_previousExecutionState == 0) {
                    log.Error("failed to set thread execution state");
                }
            }
        }
        public void Deactivate() {
            if(WindowsService.Shared != null) {
                WindowsService.Shared.RemoveNoIdleSleep(this);
            }
            else {
                // 0 means Activate failed or never set the state, so there is nothing to restore.
                if(_previousExecutionState != 0) {
                    if(NativeMethods.SetThreadExecutionState(_previousExecutionState) == 0) {
                        log.Error("failed to restore thread execution state");
                    }
                }
            }
        }

        internal static class NativeMethods {
            [DllImport("kernel32.dll")]
            public static extern uint SetThreadExecutionState(uint esFlags);

            // Informs the system that the state being set should remain in effect until the next call that uses ES_CONTINUOUS and one of the other state flags is cleared.
            public const uint ES_CONTINUOUS = 0x80000000;

            // Forces the system to be in the working state by resetting the system idle timer.
            public const uint ES_SYSTEM_REQUIRED = 0x00000001;
        }
    }
}
