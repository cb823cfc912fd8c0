using System;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;

namespace Selrinor {
    /// <summary>
    /// The agent's start. Started by the service control manager it runs as the Windows service
    /// (WindowsService); started any other way, and always outside Windows, it runs in the console
    /// until Ctrl-C.
    /// </summary>
    public class Program {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The agent's name as users see it in messages.
        /// </summary>
        public static readonly string Name = "FenneDor";

        private static Thread _mainQueueThread;

        public static int Main(string[] args) {
            // A service has no interactive session. Mono reports UserInteractive as false in every
            // case, so outside Windows the agent always runs in the console.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT && !Environment.UserInteractive) {
                ServiceBase.Run(new WindowsService());
                return 0;
            }
            return RunInConsole();
        }

        private static int RunInConsole() {
            FError error = null;
            ArqServer server = StartServer(false, ref error);
            if (server == null) {
                Console.Error.WriteLine(Name + " failed to start: " + error.Description);
                return 1;
            }
            foreach (FError initError in server.InitializationErrors.ToArray()) {
                Console.Error.WriteLine(initError.Description);
            }
            ManualResetEvent stopRequested = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => {
                // The process stays alive so the servers are shut down in order below.
                e.Cancel = true;
                stopRequested.Set();
            };
            Console.WriteLine(Name + " is running (log: " + FenneDorConstants.Shared.AgentLogsDir + "). Press Ctrl-C to stop.");
            stopRequested.WaitOne();

            Console.WriteLine(Name + " is stopping");
            StopServer(server);
            return 0;
        }

        /// <summary>
        /// Logging, then the thread that pumps the main dispatch queue, then the server, which
        /// opens its database on a thread of its own and finishes its start on the main queue.
        /// Returns null with error set if the log cannot be opened.
        /// </summary>
        public static ArqServer StartServer(bool theIsWindowsService, ref FError error) {
            if (!HSLog.Init(FenneDorConstants.Shared.ApplicationSupportDir, ref error)) {
                return null;
            }
            _mainQueueThread = new Thread(() => {
                DispatchQueue.GetMainQueue().ProcessEvents();
            });
            _mainQueueThread.Name = "Main";
            _mainQueueThread.IsBackground = true;
            _mainQueueThread.Start();

            ArqServer server = new ArqServer();
            server.IsWindowsService = theIsWindowsService;
            return server;
        }

        /// <summary>
        /// Shuts the servers down on the main queue, after the start's last step (which also runs
        /// there), then stops the main queue.
        /// </summary>
        public static void StopServer(ArqServer theServer) {
            log.Info(Name + " stopping");
            DispatchQueue.GetMainQueue().ProcessSync(() => {
                try {
                    theServer.WindowsServiceWillShutDown();
                } catch (Exception e) {
                    // The request and websocket servers exist only once the start has finished.
                    log.Error("failed to shut down servers: " + e.Message);
                }
            });
            DispatchQueue.GetMainQueue().Stop();
            _mainQueueThread.Join();
            log.Info(Name + " stopped");
        }
    }
}
