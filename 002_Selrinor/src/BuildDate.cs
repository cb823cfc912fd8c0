using System;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Selrinor {
    public static class BuildDate {
        private static readonly Lazy<DateTime> _fenneDorBuildDate = new Lazy<DateTime>(() => DateTime.Parse(typeof(BuildDate).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(a => a.Key == "BuildDate").Value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind));

        /// <summary>
        /// When the agent's assembly was compiled (UTC), as FenneDor.csproj writes it into the assembly.
        /// </summary>
        public static DateTime FenneDorBuildDate {
            get {
                return _fenneDorBuildDate.Value;
            }
        }
    }
}
