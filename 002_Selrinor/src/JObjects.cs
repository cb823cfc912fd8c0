using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Selrinor {
    /// <summary>
    /// Typed getters for the values of a JObject. A missing key, a JSON null or a null object
    /// gives the type's default (null, 0, false); the ...OrNull getters give null instead.
    /// </summary>
    public static class JObjects {
        private static JToken ValueToken(JObject theJSON, string theKey) {
            if (theJSON == null) {
                return null;
            }
            JToken token = theJSON[theKey];
            if (token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Undefined) {
                return null;
            }
            return token;
        }

        public static string StringValue(JObject theJSON, string theKey) {
            JToken token = ValueToken(theJSON, theKey);
            if (token == null) {
                return null;
            }
            if (token is JValue) {
                return token.Value<string>();
            }
            return token.ToString(Formatting.None);
        }

        public static bool BoolValue(JObject theJSON, string theKey) {
            JToken token = ValueToken(theJSON, theKey);
            return token != null && token.Value<bool>();
        }

        public static int IntValue(JObject theJSON, string theKey) {
            JToken token = ValueToken(theJSON, theKey);
            return token == null ? 0 : token.Value<int>();
        }

        public static int? IntValueOrNull(JObject theJSON, string theKey) {
            JToken token = ValueToken(theJSON, theKey);
            return token == null ? (int?)null : token.Value<int>();
        }

        public static long LongValue(JObject theJSON, string theKey) {
            JToken token = ValueToken(theJSON, theKey);
            return token == null ? 0 : token.Value<long>();
        }

        public static long? LongValueOrNull(JObject theJSON, string theKey) {
            JToken token = ValueToken(theJSON, theKey);
            return token == null ? (long?)null : token.Value<long>();
        }

        public static ulong ULongValue(JObject theJSON, string theKey) {
            JToken token = ValueToken(theJSON, theKey);
            return token == null ? 0 : token.Value<ulong>();
        }

        public static ulong? ULongValueOrNull(JObject theJSON, string theKey) {
            JToken token = ValueToken(theJSON, theKey);
            return token == null ? (ulong?)null : token.Value<ulong>();
        }

        public static double DoubleValue(JObject theJSON, string theKey) {
            JToken token = ValueToken(theJSON, theKey);
            return token == null ? 0 : token.Value<double>();
        }

        public static double? DoubleValueOrNull(JObject theJSON, string theKey) {
            JToken token = ValueToken(theJSON, theKey);
            return token == null ? (double?)null : token.Value<double>();
        }

        /// <summary>
        /// Dates are written by Dictionaries.SetDate as seconds since 1970. A date token or an
        /// ISO 8601 string is read too, as UTC.
        /// </summary>
        public static DateTime? DateValue(JObject theJSON, string theKey) {
            JToken token = ValueToken(theJSON, theKey);
            if (token == null) {
                return null;
            }
            switch (token.Type) {
                case JTokenType.Integer:
                case JTokenType.Float:
                    return Dates.UtcDateWithTimeIntervalSince1970(token.Value<double>());
                case JTokenType.Date:
                    return token.Value<DateTime>().ToUniversalTime();
                default:
                    return DateTime.Parse(token.Value<string>(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
            }
        }

        /// <summary>
        /// A nested object as a Dictionary as Json.NET converts it: integers as long, floats as
        /// double, strings, bools, and nested arrays and objects as JArray and JObject, which is
        /// what the plan's readers and BackupPlan.Equals take.
        /// </summary>
        public static Dictionary<string, object> DictionaryValue(JObject theJSON, string theKey) {
            JObject obj = ValueToken(theJSON, theKey) as JObject;
            return obj == null ? null : obj.ToObject<Dictionary<string, object>>();
        }

        public static List<string> StringListValue(JObject theJSON, string theKey) {
            JArray array = ValueToken(theJSON, theKey) as JArray;
            if (array == null) {
                return null;
            }
            List<string> ret = new List<string>();
            foreach (JToken item in array) {
                ret.Add(item.Type == JTokenType.Null ? null : item.Value<string>());
            }
            return ret;
        }
    }
}
