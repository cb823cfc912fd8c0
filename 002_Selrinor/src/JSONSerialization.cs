/*
 * Converts between .NET objects and JSON text, UTF-8 bytes and Json.NET tokens. Writing sends
 * every object through TokenWithObject, which maps values to JToken recursively. The result is
 * then rendered as compact text, and DataWithObject encodes it as UTF-8. Reading goes from bytes
 * to string to JToken, and the typed readers then check whether the root is an object or an array.
 * A failure at any stage gives null and an FError in JSONSerializationErrorDomain instead of an
 * exception.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Selrinor {
    /// <summary>
    /// JSON to and from UTF-8 bytes, strings, JObject and JArray.
    ///
    /// Writing: dictionaries become objects, other collections arrays; an object with a public
    /// ToJSON() method is written as what ToJSON() returns; a DateTime is written as seconds since
    /// 1970, as Dictionaries.SetDate does. Reading keeps date-like strings as strings.
    /// </summary>
    public static class JSONSerialization {
        /// <summary>
        /// With false, GetBytes writes no byte order mark, so the output starts directly with the
        /// JSON text.
        /// </summary>
        private static readonly UTF8Encoding UTF8NoBOM = new UTF8Encoding(false);

        public static string GetErrorDomain() {
            return "JSONSerializationErrorDomain";
        }

        public static byte[] DataWithObject(object theObject, ref FError error) {
            string json = StringWithObject(theObject, ref error);
            return json == null ? null : UTF8NoBOM.GetBytes(json);
        }

        public static string StringWithObject(object theObject, ref FError error) {
            try {
                return TokenWithObject(theObject).ToString(Formatting.None);
            } catch (Exception e) {
                error = new FError(GetErrorDomain(), -1, "failed to serialize JSON: " + e.Message);
                return null;
            }
        }

        public static JObject JObjectWithDictionary(Dictionary<string, object> theDictionary) {
            // The cast holds because TokenWithObject always turns an IDictionary into a JObject.
            return theDictionary == null ? null : (JObject)TokenWithObject(theDictionary);
        }

        public static JToken JTokenWithData(byte[] theData, ref FError error) {
            if (theData == null) {
                error = new FError(GetErrorDomain(), -1, "no JSON data");
                return null;
            }
            return JTokenWithString(UTF8NoBOM.GetString(theData), ref error);
        }

        public static JObject JObjectWithData(byte[] theData, ref FError error) {
            // If parsing failed, JTokenWithData has already set error. AsType returns null for a
            // null token without replacing that error.
            return AsType<JObject>(JTokenWithData(theData, ref error), "an object", ref error);
        }

        public static JArray JArrayWithData(byte[] theData, ref FError error) {
            return AsType<JArray>(JTokenWithData(theData, ref error), "an array", ref error);
        }

        public static JObject JObjectWithString(string theString, ref FError error) {
            if (theString == null) {
                error = new FError(GetErrorDomain(), -1, "no JSON string");
                return null;
            }
            return AsType<JObject>(JTokenWithString(theString, ref error), "an object", ref error);
        }

        private static T AsType<T>(JToken theToken, string theDescription, ref FError error) where T : JToken {
            if (theToken == null) {
                return null;
            }
            // A parsed token of the other kind, such as an array where an object was expected,
            // gives null with an error that names the actual token type.
            T ret = theToken as T;
            if (ret == null) {
                error = new FError(GetErrorDomain(), -1, "JSON is not " + theDescription + " but " + theToken.Type);
            }
            return ret;
        }

        private static JToken JTokenWithString(string theString, ref FError error) {
            try {
                using (JsonTextReader reader = new JsonTextReader(new StringReader(theString))) {
                    // By default Json.NET turns strings that look like dates into Date tokens.
                    // That would change both their type and their text when they are written
                    // again.
                    reader.DateParseHandling = DateParseHandling.None;
                    return JToken.ReadFrom(reader);
                }
            } catch (Exception e) {
                error = new FError(GetErrorDomain(), -1, "invalid JSON: " + e.Message);
                return null;
            }
        }

        private static JToken TokenWithObject(object theObject) {
            if (theObject == null) {
                return JValue.CreateNull();
            }
            // A token that is passed in is returned as it is, so callers can mix ready-made
            // JTokens into dictionaries and lists.
            if (theObject is JToken token) {
                return token;
            }
            // byte[] is tested before IEnumerable, so it stays a single JValue instead of becoming
            // an array of numbers.
            if (theObject is string || theObject is byte[] || theObject.GetType().IsPrimitive || theObject is decimal) {
                return new JValue(theObject);
            }
            if (theObject is DateTime date) {
                return new JValue(Dates.TimeIntervalSince1970(date));
            }
            // Enums are written as their underlying number, not as their name.
            if (theObject is Enum) {
                return new JValue(Convert.ToInt64(theObject));
            }
            // This must come before the IEnumerable test, because dictionaries are enumerable too.
            // Keys become property names through ToString, and when two keys give the same text,
            // the later one overwrites the earlier.
            if (theObject is IDictionary dictionary) {
                JObject ret = new JObject();
                foreach (DictionaryEntry entry in dictionary) {
                    ret[entry.Key.ToString()] = TokenWithObject(entry.Value);
                }
                return ret;
            }
            if (theObject is IEnumerable enumerable) {
                JArray ret = new JArray();
                foreach (object item in enumerable) {
                    ret.Add(TokenWithObject(item));
                }
                return ret;
            }
            // Only a public, parameterless instance method named ToJSON is used. Its result is
            // converted again, so it may return a dictionary, a list or a token.
            MethodInfo toJSON = theObject.GetType().GetMethod("ToJSON", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
            if (toJSON != null) {
                return TokenWithObject(toJSON.Invoke(theObject, null));
            }
            // Any other object goes to Json.NET's default serializer.
            return JToken.FromObject(theObject);
        }
    }
}
