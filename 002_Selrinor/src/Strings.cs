using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Selrinor {
    /// <summary>
    /// String and path helpers.
    ///
    /// The agent keeps paths in Unix form: "C:\Users\me" is "/C/Users/me" and the UNC path
    /// "\\srv\share\dir" is "//srv/share/dir". GetWindowsPath and GetUnixPathForWindowsPath convert
    /// between the two forms. On an OS other than Windows a local path is already in Unix form, so
    /// GetWindowsPath hands it back as it is.
    ///
    /// The path component helpers take a path as Windows-style when it has backslashes and no
    /// forward slash; otherwise the separator is "/".
    /// </summary>
    public static class Strings {
        private static readonly Regex UnixDrivePathRegex = new Regex("^/([A-Za-z])(/.*)?$");
        private static readonly Regex WindowsDrivePathRegex = new Regex(@"^([A-Za-z]):(?:[\\/](.*))?$");

        public static string GetErrorDomain() {
            return "StringsErrorDomain";
        }

        /// <summary>
        /// Hands back its argument unchanged: no encoded string is decoded here.
        /// </summary>
        public static string ArqDecodedString(string theString) {
            return theString;
        }

        private static bool IsWindowsOS() {
            return Path.DirectorySeparatorChar == '\\';
        }

        private static char SeparatorForPath(string thePath) {
            return (thePath.IndexOf('/') < 0 && thePath.IndexOf('\\') >= 0) ? '\\' : '/';
        }

        /// <summary>
        /// "/C/Users/me" gives "C:\Users\me", "/C" gives "C:\" and "//srv/share/dir" gives
        /// "\\srv\share\dir" on Windows; a path already in Windows form is returned as is. On other
        /// systems the path is returned unchanged.
        /// </summary>
        public static string GetWindowsPath(string thePath, ref FError error) {
            if (thePath == null) {
                error = new FError(GetErrorDomain(), -1, "no path given");
                return null;
            }
            if (!IsWindowsOS()) {
                return thePath;
            }
            if (thePath.StartsWith("//")) {
                return thePath.Replace('/', '\\');
            }
            Match match = UnixDrivePathRegex.Match(thePath);
            if (match.Success) {
                string rest = match.Groups[2].Value.TrimStart('/');
                return match.Groups[1].Value.ToUpperInvariant() + ":\\" + rest.Replace('/', '\\');
            }
            if (WindowsDrivePathRegex.IsMatch(thePath) || thePath.StartsWith("\\\\")) {
                return thePath;
            }
            error = new FError(GetErrorDomain(), -1, "cannot convert " + thePath + " to a Windows path");
            return null;
        }

        /// <summary>
        /// Like GetWindowsPath, but gives back the path as it was when it cannot be converted.
        /// </summary>
        public static string TryGetWindowsPath(string thePath) {
            FError ignore = null;
            string ret = GetWindowsPath(thePath, ref ignore);
            return ret ?? thePath;
        }

        /// <summary>
        /// "C:\Users\me" gives "/C/Users/me", "C:\" gives "/C" and "\\srv\share\dir" gives
        /// "//srv/share/dir". A path that already starts with "/" is returned as is.
        /// </summary>
        public static string GetUnixPathForWindowsPath(string thePath, ref FError error) {
            if (thePath == null) {
                error = new FError(GetErrorDomain(), -1, "no path given");
                return null;
            }
            Match match = WindowsDrivePathRegex.Match(thePath);
            if (match.Success) {
                string ret = "/" + match.Groups[1].Value.ToUpperInvariant();
                string rest = match.Groups[2].Value.Replace('\\', '/').Trim('/');
                if (rest.Length > 0) {
                    ret += "/" + rest;
                }
                return ret;
            }
            if (thePath.StartsWith("\\\\")) {
                return "//" + thePath.Substring(2).Replace('\\', '/').TrimEnd('/');
            }
            if (thePath.StartsWith("/")) {
                return thePath;
            }
            error = new FError(GetErrorDomain(), -1, thePath + " is not an absolute path");
            return null;
        }

        /// <summary>
        /// The Windows long-path form ("\\?\C:\..." or "\\?\UNC\srv\share\...") of a path in Unix
        /// or Windows form. Other systems have no such prefix, so the path is returned unchanged.
        /// </summary>
        public static string GetLongPathPrefixed(string thePath) {
            if (thePath == null || !IsWindowsOS()) {
                return thePath;
            }
            string winPath = TryGetWindowsPath(thePath);
            if (winPath.StartsWith(@"\\?\")) {
                return winPath;
            }
            if (winPath.StartsWith(@"\\")) {
                return @"\\?\UNC\" + winPath.Substring(2);
            }
            return @"\\?\" + winPath;
        }

        /// <summary>
        /// The path with one trailing separator, so that a prefix test cannot match "/a/bc" for
        /// "/a/b".
        /// </summary>
        public static string Slashed(string thePath) {
            if (thePath == null) {
                return null;
            }
            char sep = SeparatorForPath(thePath);
            if (thePath.Length > 0 && thePath[thePath.Length - 1] == sep) {
                return thePath;
            }
            return thePath + sep;
        }

        /// <summary>
        /// "/a/b" and "/a/b/" give "b"; "/" gives "/".
        /// </summary>
        public static string GetLastPathComponent(string thePath) {
            if (thePath == null) {
                return null;
            }
            char sep = SeparatorForPath(thePath);
            string trimmed = thePath.TrimEnd(sep);
            if (trimmed.Length == 0) {
                return thePath.Length > 0 ? sep.ToString() : "";
            }
            int index = trimmed.LastIndexOf(sep);
            return index < 0 ? trimmed : trimmed.Substring(index + 1);
        }

        /// <summary>
        /// "/a/b" gives "/a", "/a" gives "/", "/" gives "/" and "a" gives "". A Windows drive path
        /// keeps its root: "C:\a" gives "C:\".
        /// </summary>
        public static string GetStringByDeletingLastPathComponent(string thePath) {
            if (thePath == null) {
                return null;
            }
            char sep = SeparatorForPath(thePath);
            string trimmed = thePath.TrimEnd(sep);
            if (trimmed.Length == 0) {
                return thePath.Length > 0 ? sep.ToString() : "";
            }
            int index = trimmed.LastIndexOf(sep);
            if (index < 0) {
                return "";
            }
            if (index == 0) {
                return sep.ToString();
            }
            string ret = trimmed.Substring(0, index).TrimEnd(sep);
            if (ret.Length == 0) {
                return sep.ToString();
            }
            if (sep == '\\' && ret.EndsWith(":")) {
                ret += "\\";
            }
            return ret;
        }

        /// <summary>
        /// Joins a path and a component with one separator: "/a" or "/a/" with "b" or "/b" gives
        /// "/a/b". An empty path gives the component, an empty component the path.
        /// </summary>
        public static string GetStringByAppendingPathComponent(string thePath, string theComponent) {
            if (string.IsNullOrEmpty(thePath)) {
                return theComponent;
            }
            if (string.IsNullOrEmpty(theComponent)) {
                return thePath;
            }
            char sep = SeparatorForPath(thePath);
            string component = theComponent.TrimStart('/', '\\');
            string ret = thePath.TrimEnd(sep) + sep + component;
            if (ret.Length > 1) {
                string trimmed = ret.TrimEnd(sep);
                if (trimmed.Length > 0) {
                    ret = trimmed;
                }
            }
            return ret;
        }

        /// <summary>
        /// Removes trailing slashes; "/" stays "/".
        /// </summary>
        public static string GetStringByDeletingTrailingSlash(string thePath) {
            if (thePath == null) {
                return null;
            }
            string ret = thePath.TrimEnd('/');
            if (ret.Length == 0 && thePath.Length > 0) {
                return "/";
            }
            return ret;
        }

        /// <summary>
        /// The names in the path, without separators or empty parts: "/a/b/" gives "a", "b".
        /// </summary>
        public static List<string> GetPathComponents(string thePath) {
            List<string> ret = new List<string>();
            if (thePath == null) {
                return ret;
            }
            char sep = SeparatorForPath(thePath);
            foreach (string component in thePath.Split(sep)) {
                if (component.Length > 0) {
                    ret.Add(component);
                }
            }
            return ret;
        }

        public static string Join(string theSeparator, List<string> theStrings) {
            return string.Join(theSeparator, theStrings);
        }

        /// <summary>
        /// Lowercase hex of the bytes.
        /// </summary>
        public static string HexStringWithBytes(byte[] theBytes) {
            StringBuilder sb = new StringBuilder(theBytes.Length * 2);
            foreach (byte b in theBytes) {
                sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Parses hex of either case. An odd length or a character that is not hex is an error.
        /// </summary>
        public static byte[] HexStringToByteArray(string theHex, ref FError error) {
            if (theHex == null || theHex.Length % 2 != 0) {
                error = new FError(GetErrorDomain(), -1, "invalid hex string length");
                return null;
            }
            byte[] ret = new byte[theHex.Length / 2];
            for (int i = 0; i < ret.Length; i++) {
                int high = HexDigitValue(theHex[2 * i]);
                int low = HexDigitValue(theHex[2 * i + 1]);
                if (high < 0 || low < 0) {
                    error = new FError(GetErrorDomain(), -1, "invalid hex string: " + theHex);
                    return null;
                }
                ret[i] = (byte)((high << 4) | low);
            }
            return ret;
        }

        private static int HexDigitValue(char c) {
            if (c >= '0' && c <= '9') {
                return c - '0';
            }
            if (c >= 'a' && c <= 'f') {
                return c - 'a' + 10;
            }
            if (c >= 'A' && c <= 'F') {
                return c - 'A' + 10;
            }
            return -1;
        }

        /// <summary>
        /// A new random UUID in upper case.
        /// </summary>
        public static string StringWithRandomUUID() {
            return Guid.NewGuid().ToString().ToUpperInvariant();
        }

        /// <summary>
        /// The pairs as an application/x-www-form-urlencoded body: "k1=v1&amp;k2=v2", each key and
        /// value percent-encoded.
        /// </summary>
        public static string WWWFormURLEncodedString(Dictionary<string, string> theValues) {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, string> pair in theValues) {
                if (sb.Length > 0) {
                    sb.Append('&');
                }
                sb.Append(Uri.EscapeDataString(pair.Key));
                sb.Append('=');
                sb.Append(Uri.EscapeDataString(pair.Value ?? ""));
            }
            return sb.ToString();
        }
    }
}
