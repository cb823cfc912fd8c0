using System;
using System.IO;
using System.Security.Cryptography;

namespace Selrinor {
    public static class Base64String {
        public static string GetErrorDomain() {
            return "Base64StringErrorDomain";
        }

        /// <summary>
        /// Writes the Base64 text of theData to a temporary file, without building the whole
        /// string in memory. No data gives an empty string.
        /// </summary>
        public static TempString EncodeToTempFile(byte[] theData, ref FError error) {
            string path = null;
            try {
                path = Path.GetTempFileName();
                using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write))
                using (CryptoStream cs = new CryptoStream(fs, new ToBase64Transform(), CryptoStreamMode.Write)) {
                    if (theData != null) {
                        cs.Write(theData, 0, theData.Length);
                    }
                }
                return new TempString(path);
            } catch (Exception e) {
                if (path != null) {
                    try {
                        File.Delete(path);
                    } catch (Exception) {
                    }
                }
                error = new FError(GetErrorDomain(), -1, "failed to write Base64 temp file: " + e.Message);
                return null;
            }
        }
    }
}
