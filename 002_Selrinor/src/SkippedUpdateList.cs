using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Selrinor {
    public class SkippedUpdateList {
        public static SkippedUpdateList NewFromFile(ref FError error) {
            return new SkippedUpdateList().InitFromFile(ref error);
        }

        #region instance variables

        private List<string> _updateVersions = new List<string>();

        private SkippedUpdateList() {

        }

        #endregion instance variables

        public void AddUpdateVersion(string theUpdateVersion) {
            _updateVersions.Add(theUpdateVersion);
        }

        public bool ContainsUpdateVersion(string theUpdateVersion) {
            return _updateVersions.Contains(theUpdateVersion);
        }

        public bool Save(ref FError error) {
            try {
                byte[] skippedUpdatesData = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(_updateVersions));
                string skippedUpdatesPath = Path();
                string skippedUpdatesDir = Strings.GetStringByDeletingLastPathComponent(skippedUpdatesPath);
                if (!FileManager.SharedFileManager.WriteDataAtomicallyToFile(skippedUpdatesDir, skippedUpdatesData, "SkippedUpdateList", skippedUpdatesPath, ref error)) {
                    return false;
                }
            }
            catch (Exception e) {
                error = new FError(GetErrorDomain(), -1, e.Message);
                return false;
            }
            return true;
        }

        #region private

        private string GetErrorDomain() {
            return "SkippedUpdateListErrorDomain";
        }

        private SkippedUpdateList InitFromFile(ref FError error) {
            var path = Path();
            if (FileManager.SharedFileManager.ItemExistsAtPath(path)) {
                using (MemoryStream mem = new MemoryStream()) {
                    if (!FileManager.SharedFileManager.GetContentsOfFile(path, mem, ref error)) {
                        return null;
                    }
                    try {
                        var arrayStr = Encoding.UTF8.GetString(mem.ToArray());
                        var jArray = JArray.Parse(arrayStr);
                        _updateVersions = jArray.ToObject<List<string>>();
                    }
                    catch (Exception e) {
                        error = new FError(GetErrorDomain(), -1, e.Message);
                        return null;
                    }
                }
            }
            return this;
        }

        private string Path() {
            return FenneDorConstants.Shared.ApplicationSupportDir + "/skipped_updates.json";
        }
        #endregion private
    }
}
