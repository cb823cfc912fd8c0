/*
 * Loads and saves the clients' settings as one indented JSON file. NewWithDefaults gives an
 * unaccepted licence and the default websocket port. NewFromFile starts from those defaults and
 * overrides them from the file. Save writes both settings back to the same path, creating the
 * folder first if needed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Selrinor {
    /// <summary>
    /// The clients' config (talvinex and the monitor's agent socket), kept as JSON in
    /// SelrinorConstants.ApplicationSupportDir: whether the licence agreement was accepted and
    /// which port the agent's websocket listens on.
    /// </summary>
    public class ArqConfig {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Comes from AgentAPIConstants, so changing the agent's default port changes this one too.
        /// </summary>
        public static int DefaultWebSocketPort {
            get {
                return AgentAPIConstants.Shared.WebSocketPort;
            }
        }

        public bool AcceptedLicenseAgreementV5 { get; set; }
        public int WebSocketPort { get; set; }

        private ArqConfig() {
        }

        public static string GetErrorDomain() {
            return "ArqConfigErrorDomain";
        }

        public static string ConfigFilePath() {
            return SelrinorConstants.Shared.ApplicationSupportDir + "/config.json";
        }

        public static ArqConfig NewWithDefaults() {
            ArqConfig ret = new ArqConfig();
            ret.AcceptedLicenseAgreementV5 = false;
            ret.WebSocketPort = DefaultWebSocketPort;
            return ret;
        }

        /// <summary>
        /// Returns null with code -2 when there is no config file yet. Keys missing from the file
        /// keep their default values.
        /// </summary>
        public static ArqConfig NewFromFile(ref FError error) {
            string path = ConfigFilePath();
            // A missing file gets its own code, -2, kept apart from the -1 of an unreadable file,
            // so callers can fall back to NewWithDefaults.
            if (!File.Exists(path)) {
                error = new FError(GetErrorDomain(), -2, "config file " + path + " not found");
                return null;
            }
            try {
                JObject json = JObject.Parse(File.ReadAllText(path, Encoding.UTF8));
                ArqConfig ret = NewWithDefaults();
                ret.AcceptedLicenseAgreementV5 = JObjects.BoolValue(json, "acceptedLicenseAgreementV5");
                int? webSocketPort = JObjects.IntValueOrNull(json, "webSocketPort");
                // The port is replaced only when the key is present. Without the key, the default
                // port stays.
                if (webSocketPort.HasValue) {
                    ret.WebSocketPort = webSocketPort.Value;
                }
                return ret;
            } catch (Exception e) {
                error = new FError(GetErrorDomain(), -1, "failed to read config file " + path + ": " + e.Message);
                return null;
            }
        }

        public bool Save(ref FError error) {
            string path = ConfigFilePath();
            Dictionary<string, object> json = new Dictionary<string, object>();
            json["acceptedLicenseAgreementV5"] = this.AcceptedLicenseAgreementV5;
            json["webSocketPort"] = this.WebSocketPort;
            try {
                Directory.CreateDirectory(SelrinorConstants.Shared.ApplicationSupportDir);
                // UTF8Encoding(false) writes the file without a byte-order mark. The whole file is
                // rewritten each time.
                File.WriteAllText(path, JsonConvert.SerializeObject(json, Formatting.Indented), new UTF8Encoding(false));
            } catch (Exception e) {
                error = new FError(GetErrorDomain(), -1, "failed to save config file " + path + ": " + e.Message);
                return false;
            }
            log.Debug("saved config to " + path);
            return true;
        }
    }
}
