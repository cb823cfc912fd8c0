using System;
using System.IO;

namespace Selrinor {
    public static class BuildDate {
        private static readonly Lazy<DateTime> _fenneDorBuildDate = new Lazy<DateTime>(() => File.GetLastWriteTimeUtc(typeof(BuildDate).Assembly.Location));

        /// <summary>
        /// When the agent's assembly was built: the UTC time its file was written by the build.
        /// </summary>
        public static DateTime FenneDorBuildDate {
            get {
                return _fenneDorBuildDate.Value;
            }
        }
    }
}
