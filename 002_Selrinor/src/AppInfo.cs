/*
 * Keeps a JSON record, in app_info.json under the application support directory, of the installed
 * app version and a history of each version seen. New loads the file, or starts from an empty
 * object when the load fails with code -2. UpdateAppVersion appends to the history and rewrites
 * the file only when the version changes. AllVersions parses the history entries into AppVersion
 * values.
 */
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace Selrinor {
    public class AppInfo {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static AppInfo New(ref FError error) {
            return new AppInfo().init(ref error);
        }

        private JObject _json;

        private AppInfo() {
        }

        /// <summary>
        /// Only error code -2 from the load is tolerated and yields an empty record; any other
        /// failure, including a JSON parse error with code -1, makes New return null.
        /// </summary>
        private AppInfo init(ref FError error) {
            FError fError = null;
            _json = load(ref fError);
            if (_json == null) {
                if (fError.Code != -2) {
                    error = fError;
                    return null;
                }
                _json = new JObject();
            }
            return this;
        }

        private static string FilePath() {
            return FenneDorConstants.Shared.ApplicationSupportDir + "/app_info.json";
        }

        private string GetErrorDomain() {
            return "AppInfoErrorDomain";
        }

        public List<AppVersion> AllVersions(ref FError error) {
            // A missing or non-array history yields an empty list.
            JArray ret = _json["app_version_history"] as JArray;
            if (ret == null) {
                ret = new JArray();
            }
            List<AppVersion> retAppVersions = new List<AppVersion>();
            // A single unparsable entry makes the whole call return null, with error set by
            // AppVersion.New.
            foreach (JToken t in ret) {
                AppVersion version = AppVersion.New(t["version"].Value<string>(), ref error);
                if (version == null) {
                    return null;
                }
                retAppVersions.Add(version);
            }
            return retAppVersions;
        }

        public bool UpdateAppVersion(ref FError error) {
            var appVersion = Agent.GetAppVersion();
            // If the stored version equals the running one, nothing is written and true is
            // returned. Otherwise, with "7.1" stored and "7.2" running, app_version becomes "7.2"
            // and a history entry is added with version "7.2" and the current UTC time.
            if (_json["app_version"] == null || !_json["app_version"].Value<string>().Equals(appVersion)) {
                _json["app_version"] = appVersion;
                JObject appVersionObj = new JObject();
                appVersionObj["version"] = appVersion;
                // DateTime.ToString formats with the current culture, so the stored text depends
                // on machine settings.
                appVersionObj["install_date"] = DateTime.UtcNow.ToString();

                JArray appVersionHistory = _json["app_version_history"] as JArray;
                if (appVersionHistory == null) {
                    appVersionHistory = new JArray();
                    _json["app_version_history"] = appVersionHistory;
                }
                appVersionHistory.Add(appVersionObj);

                if (!save(ref error)) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Reads the whole file into memory, decodes it as UTF-8 and parses it; read failures pass
        /// on the file manager's error unchanged.
        /// </summary>
        private JObject load(ref FError error) {
            using (MemoryStream appInfoData = new MemoryStream()) {
                if (!FileManager.SharedFileManager.GetContentsOfFile(FilePath(), appInfoData, ref error)) {
                    return null;
                }
                try {
                    return JObject.Parse(Encoding.UTF8.GetString(appInfoData.ToArray()));
                }
                catch (Exception ex) {
                    log.Debug(ex);
                    error = new FError(GetErrorDomain(), -1, ex.Message);
                    return null;
                }
            }
        }

        private bool save(ref FError error) {
            try {
                byte[] data = Encoding.UTF8.GetBytes(_json.ToString());
                // The parent directory is created before the atomic write, which is given the
                // file's own directory and the "AppInfo" label.
                if (!FileManager.SharedFileManager.EnsureParentPathExistsForPath(FilePath(), ref error)
                    || !FileManager.SharedFileManager.WriteDataAtomicallyToFile(Strings.GetStringByDeletingLastPathComponent(FilePath()), data, "AppInfo", FilePath(), ref error)) {
                    return false;
                }
            }
            catch (Exception ex) {
                log.Debug(ex);
                error = new FError(GetErrorDomain(), -1, ex.Message);
                return false;
            }

            return true;
        }

        public Dictionary<string, object> ToJSON() {
            return _json.ToObject<Dictionary<string, object>>();
        }
    }
}
