/*
 * Parses the leading major and minor numbers of a version string into an immutable pair, reporting
 * failures as FError values in its own error domain.
 */
using System;
using System.Text.RegularExpressions;

namespace Selrinor {
    public class AppVersion {
        public static AppVersion New(string theVersionString, ref FError error) {
            var re = new Regex("^(\\d+)\\.(\\d+)");
            var match = re.Match(theVersionString);
            if (!match.Success) {
                error = new FError(GetErrorDomain(), -1, "invalid app version");
                return null;
            }

            // Digit runs too long for a long make Parse throw, and that exception becomes an error
            // result.
            try {
                long major = Int64.Parse(match.Groups[1].Value);
                long minor = Int64.Parse(match.Groups[2].Value);
                return new AppVersion(major, minor);
            }
            catch (Exception ex) {
                error = new FError(GetErrorDomain(), -1, ex.Message);
                return null;
            }
        }

        private long _majorVersion;
        private long _minorVersion;

        private AppVersion(long theMajorVersion, long theMinorVersion) {
            _majorVersion = theMajorVersion;
            _minorVersion = theMinorVersion;
        }

        public long MajorVersion {
            get {
                return _majorVersion;
            }
        }

        public long MinorVersion {
            get {
                return _minorVersion;
            }
        }

        private static string GetErrorDomain() {
            return "AppVersionErrorDomain";
        }
    }
}
