using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Selrinor {
    /// <summary>
    /// An error: a domain, a code within that domain, a description and optional extra values.
    /// Methods that can fail take "ref FError error" and set it before returning false or null.
    /// </summary>
    public class FError {
        public string Domain { get; private set; }
        public int Code { get; private set; }
        public string Description { get; private set; }
        public UserInfo UserInfo { get; private set; }
        public string StackTrace { get; private set; }

        public FError(string domain, int code, string description) : this(domain, code, description, null) {
        }

        public FError(string domain, long code, string description) : this(domain, (int)code, description, null) {
        }

        public FError(string domain, int code, string description, UserInfo userInfo) {
            Domain = domain;
            Code = code;
            Description = description;
            UserInfo = userInfo ?? new UserInfo();
        }

        public bool IsErrorWithDomainAndCode(string domain, int code) {
            return Code == code && string.Equals(Domain, domain);
        }

        public FError ErrorWithModifiedDescription(string description) {
            FError ret = new FError(Domain, Code, description, UserInfo);
            ret.StackTrace = StackTrace;
            return ret;
        }

        public FError CopyWithStackTrace() {
            FError ret = new FError(Domain, Code, Description, UserInfo);
            ret.StackTrace = new StackTrace(1, false).ToString();
            return ret;
        }

        /// <summary>
        /// True for errors that may go away when the request is tried again: server-side HTTP
        /// statuses, throttling, timeouts and dropped connections.
        /// </summary>
        public bool IsTransientError() {
            int httpStatus = UserInfo.GetInt("HTTPStatusCode");
            int status = httpStatus != 0 ? httpStatus : Code;
            if (status == 408 || status == 429 || (status >= 500 && status <= 599)) {
                return true;
            }
            return IsConnectionResetError() || ContainsAny("timed out", "timeout", "temporarily unavailable", "unable to connect", "name resolution", "could not be resolved");
        }

        public bool IsConnectionResetError() {
            return ContainsAny("connection was closed", "connection reset", "reset by peer", "forcibly closed", "unexpected eof");
        }

        private bool ContainsAny(params string[] fragments) {
            string description = (Description ?? "").ToLowerInvariant();
            foreach (string fragment in fragments) {
                if (description.Contains(fragment)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The API's error shape: code, domain and userInfo with NSLocalizedDescription.
        /// </summary>
        public Dictionary<string, object> ToJSON() {
            Dictionary<string, object> userInfo = new Dictionary<string, object>(UserInfo.Values);
            userInfo["NSLocalizedDescription"] = Description;
            return new Dictionary<string, object> {
                { "code", Code },
                { "domain", Domain },
                { "userInfo", userInfo }
            };
        }

        public override string ToString() {
            return Description + " (" + Domain + " code " + Code + ")";
        }
    }

    /// <summary>
    /// Extra values carried by an FError.
    /// </summary>
    public class UserInfo {
        public Dictionary<string, object> Values { get; } = new Dictionary<string, object>();

        public void Put(string key, string value) {
            Values[key] = value;
        }

        public void Put(string key, int value) {
            Values[key] = value;
        }

        public bool ContainsKey(string key) {
            return Values.ContainsKey(key);
        }

        public string GetString(string key) {
            return Values.TryGetValue(key, out object value) && value != null ? value.ToString() : null;
        }

        public int GetInt(string key) {
            return Values.TryGetValue(key, out object value) && value is int i ? i : 0;
        }
    }
}
