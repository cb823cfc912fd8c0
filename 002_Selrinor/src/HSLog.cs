using System;
using System.IO;
using System.Reflection;
using System.Text;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace Selrinor {
    /// <summary>
    /// Sets up log4net for the program: a size-rolled log file "log/&lt;program&gt;.log" under a
    /// given folder, and the level of the root logger.
    /// </summary>
    public static class HSLog {
        private const string AppenderName = "HSLogFile";

        public static string GetErrorDomain() {
            return "HSLogErrorDomain";
        }

        private static Hierarchy GetHierarchy() {
            return (Hierarchy)LogManager.GetRepository(typeof(HSLog).Assembly);
        }

        /// <summary>
        /// Creates theDir/log and logs there to a file named after the running program
        /// (FenneDor.log, talvinex.log, ...). Returns false with error set if the folder or the
        /// file cannot be created.
        /// </summary>
        public static bool Init(string theDir, ref FError error) {
            string dir = Strings.GetWindowsPath(theDir, ref error);
            if (dir == null) {
                return false;
            }
            string logDir = Path.Combine(dir, "log");
            Assembly entryAssembly = Assembly.GetEntryAssembly();
            string programName = entryAssembly != null ? entryAssembly.GetName().Name : Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.FriendlyName);
            string logPath = Path.Combine(logDir, programName + ".log");

            // A second Init replaces the file of the first.
            Hierarchy hierarchy = GetHierarchy();
            IAppender previous = hierarchy.Root.GetAppender(AppenderName);
            if (previous != null) {
                hierarchy.Root.RemoveAppender(previous);
                previous.Close();
            }
            try {
                Directory.CreateDirectory(logDir);
                // Opened once here so that a file we may not write is reported to the caller.
                using (new FileStream(logPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) {
                }
            } catch (Exception e) {
                error = new FError(GetErrorDomain(), -1, "failed to open log file " + logPath + ": " + e.Message);
                return false;
            }

            PatternLayout layout = new PatternLayout("%date{yyyy-MM-dd HH:mm:ss.fff} [%thread] %-5level %logger - %message%newline");
            layout.ActivateOptions();
            RollingFileAppender appender = new RollingFileAppender {
                Name = AppenderName,
                File = logPath,
                AppendToFile = true,
                Encoding = new UTF8Encoding(false),
                RollingStyle = RollingFileAppender.RollingMode.Size,
                MaximumFileSize = "10MB",
                MaxSizeRollBackups = 5,
                StaticLogFileName = true,
                Layout = layout
            };
            appender.ActivateOptions();

            hierarchy.Root.AddAppender(appender);
            hierarchy.Configured = true;
            hierarchy.RaiseConfigurationChanged(EventArgs.Empty);
            return true;
        }

        /// <summary>
        /// Sets the level of every logger: NONE logs nothing, DEBUG everything.
        /// </summary>
        public static bool SetLogLevel(HSLogLevel theLevel, ref FError error) {
            Level level;
            switch (theLevel) {
                case HSLogLevel.NONE:
                    level = Level.Off;
                    break;
                case HSLogLevel.ERROR:
                    level = Level.Error;
                    break;
                case HSLogLevel.WARN:
                    level = Level.Warn;
                    break;
                case HSLogLevel.INFO:
                    level = Level.Info;
                    break;
                case HSLogLevel.DEBUG:
                    level = Level.Debug;
                    break;
                default:
                    error = new FError(GetErrorDomain(), -1, "invalid log level " + (int)theLevel);
                    return false;
            }
            Hierarchy hierarchy = GetHierarchy();
            hierarchy.Root.Level = level;
            hierarchy.RaiseConfigurationChanged(EventArgs.Empty);
            return true;
        }
    }
}
