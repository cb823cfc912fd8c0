using System;
using System.IO;
using System.Text;

namespace Selrinor {
    /// <summary>
    /// A string kept in a temporary file instead of memory until it is read. Dispose deletes the
    /// file.
    /// </summary>
    public class TempString : IDisposable {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private readonly string _path;

        /// <summary>
        /// Takes over thePath, a UTF-8 file holding the string.
        /// </summary>
        public TempString(string thePath) {
            _path = thePath;
        }

        public static explicit operator string(TempString theTempString) {
            return theTempString == null ? null : theTempString.ToString();
        }

        /// <summary>
        /// The string, read from the file.
        /// </summary>
        public override string ToString() {
            return File.ReadAllText(_path, Encoding.UTF8);
        }

        public void Dispose() {
            try {
                File.Delete(_path);
            } catch (Exception e) {
                log.Warn("failed to delete temp file " + _path + ": " + e.Message);
            }
        }
    }
}
