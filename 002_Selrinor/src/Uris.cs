using System;

namespace Selrinor {
    public static class Uris {
        /// <summary>
        /// The unescaped path of the URI. A UNC file URI ("file://srv/share/dir") gives
        /// "//srv/share/dir", the agent's form of a UNC path.
        /// </summary>
        public static string GetPath(Uri theUri) {
            string path = Uri.UnescapeDataString(theUri.AbsolutePath);
            if (theUri.IsFile && theUri.Host.Length > 0) {
                return "//" + theUri.Host + path;
            }
            return path;
        }
    }
}
