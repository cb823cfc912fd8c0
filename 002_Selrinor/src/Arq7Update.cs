/*
 * Checks the update feed for the newest agent release and, when asked, downloads and starts its
 * installer. New sends the running version to the feed's latest-updates endpoint, reads version,
 * release date, installer URL and hash from the JSON reply, and compares the feed's version with
 * the running one. It then decides from the local licence whether the release is covered. ToJSON
 * hands the result to clients. Install uses only the URL and hash that New stored, so it works
 * only on an instance built by New.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Web;
using Newtonsoft.Json.Linq;

namespace Selrinor {
    /// <summary>
    /// The newest agent release, as the vendor's update feed (ArqServiceURLString) announces it:
    /// version, release date, installer URL and the installer's SHA-256. An update is included in
    /// the licence when it was released before the licence's updates end date (2 days' grace, as
    /// ArqLicense.IsCompatibleWithProductVersion allows).
    /// </summary>
    public class Arq7Update {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public string UpdateVersion { get; private set; }
        public DateTime? ReleaseDateUtc { get; private set; }
        /// <summary>
        /// True only when the feed's version is strictly greater than the running version, as
        /// System.Version orders them.
        /// </summary>
        public bool UpdateAvailable { get; private set; }
        public bool UpdateIncludedInLicense { get; private set; }
        /// <summary>
        /// Both come straight from the feed and may be null; Install refuses to run without both.
        /// </summary>
        private string _installerURL;
        private string _installerSHA256;

        private Arq7Update() {
        }

        public static string GetErrorDomain() {
            return "Arq7UpdateErrorDomain";
        }

        /// <summary>
        /// Returns null with error set when the request fails, the status is not 200, the body is
        /// not JSON, or either version fails to parse.
        /// </summary>
        public static Arq7Update New(ref FError error) {
            string currentVersion = Agent.GetAppVersion();
            Uri uri = new Uri(FenneDorConstants.Shared.ArqServiceURLString + "/api/v1/updates/latest?currentVersion=" + HttpUtility.UrlEncode(currentVersion));
            HTTPConnection conn = new HTTPConnection(uri, "GET");
            conn.SetRequestHostHeader();
            JObject json;
            using (MemoryStream response = new MemoryStream()) {
                if (!conn.ExecuteRequest((Stream)null, 0L, 0L, response, (Action<long>)null, ref error)) {
                    return null;
                }
                // The HTTP status becomes the error code, so a 503 reply gives an error with code
                // 503.
                if (conn.ResponseCode != 200) {
                    error = new FError(GetErrorDomain(), conn.ResponseCode, "update check failed with HTTP status " + conn.ResponseCode);
                    return null;
                }
                json = JSONSerialization.JObjectWithData(response.ToArray(), ref error);
                if (json == null) {
                    return null;
                }
            }
            Arq7Update ret = new Arq7Update();
            ret.UpdateVersion = JObjects.StringValue(json, "version");
            ret.ReleaseDateUtc = JObjects.DateValue(json, "releaseDate");
            ret._installerURL = JObjects.StringValue(json, "url");
            ret._installerSHA256 = JObjects.StringValue(json, "sha256");
            Version available;
            Version current;
            // A missing or unparseable version on either side is an error, not "no update", so
            // callers never compare against a bad version.
            if (ret.UpdateVersion == null || !Version.TryParse(ret.UpdateVersion, out available) || !Version.TryParse(currentVersion, out current)) {
                error = new FError(GetErrorDomain(), -1, "invalid version in update feed: " + ret.UpdateVersion);
                return null;
            }
            ret.UpdateAvailable = available > current;

            // The licence error is thrown away. A missing or unreadable licence only marks the
            // update as not included and does not fail the check.
            FError licenseError = null;
            ArqLicense license = ArqLicense.NewFromLocalFile(ref licenseError);
            if (license == null) {
                ret.UpdateIncludedInLicense = false;
            } else if (license.Arq7UpdatesEndDateUtc == null) {
                ret.UpdateIncludedInLicense = true;
            } else {
                // Allows 48 hours of grace: a release 47 hours after the updates end date counts,
                // one 49 hours after does not. A missing release date never counts.
                ret.UpdateIncludedInLicense = ret.ReleaseDateUtc.HasValue && ret.ReleaseDateUtc.Value <= license.Arq7UpdatesEndDateUtc.Value.AddDays(2);
            }
            return ret;
        }

        /// <summary>
        /// Sends only version, release date and licence coverage; the installer URL, hash and
        /// UpdateAvailable stay private.
        /// </summary>
        public Dictionary<string, object> ToJSON() {
            Dictionary<string, object> ret = new Dictionary<string, object>();
            ret["version"] = this.UpdateVersion;
            Dictionaries.SetDate(ret, "releaseDate", this.ReleaseDateUtc);
            ret["updateIncludedInLicense"] = this.UpdateIncludedInLicense;
            return ret;
        }

        /// <summary>
        /// Downloads the installer, checks its SHA-256 against the feed's and starts it.
        /// </summary>
        public bool Install(ref FError error) {
            if (_installerURL == null || _installerSHA256 == null) {
                error = new FError(GetErrorDomain(), -1, "update feed has no installer for " + this.UpdateVersion);
                return false;
            }
            HTTPConnection conn = new HTTPConnection(new Uri(_installerURL), "GET");
            conn.SetRequestHostHeader();
            byte[] installer;
            using (MemoryStream response = new MemoryStream()) {
                if (!conn.ExecuteRequest((Stream)null, 0L, 0L, response, (Action<long>)null, ref error)) {
                    return false;
                }
                if (conn.ResponseCode != 200) {
                    error = new FError(GetErrorDomain(), conn.ResponseCode, "installer download failed with HTTP status " + conn.ResponseCode);
                    return false;
                }
                installer = response.ToArray();
            }
            // The hex digest is compared ignoring case. On a mismatch nothing is written to disk.
            if (!SHA256Hash.HashData(installer).Equals(_installerSHA256, StringComparison.OrdinalIgnoreCase)) {
                error = new FError(GetErrorDomain(), -1, "installer for " + this.UpdateVersion + " does not match its SHA-256");
                return false;
            }
            // The file name is the last segment of the URL's path, so any query string is left out
            // of the saved name.
            string path = FenneDorConstants.Shared.ApplicationSupportDir + "/updates/" + Strings.GetLastPathComponent(new Uri(_installerURL).AbsolutePath);
            if (!FileManager.SharedFileManager.EnsureParentPathExistsForPath(path, ref error)) {
                return false;
            }
            if (!FileManager.SharedFileManager.WriteDataAtomicallyToFile(Strings.GetStringByDeletingLastPathComponent(path), installer, "update installer", path, ref error)) {
                return false;
            }
            try {
                log.Info("starting installer for " + this.UpdateVersion + ": " + path);
                // Returns once the installer process has started, not when it finishes.
                Process.Start(Strings.TryGetWindowsPath(path));
            } catch (Exception e) {
                error = new FError(GetErrorDomain(), -1, "failed to start installer " + path + ": " + e.Message);
                return false;
            }
            return true;
        }
    }
}
