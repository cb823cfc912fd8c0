using System;
using System.Collections.Generic;

namespace Selrinor {
    /// <summary>
    /// Helpers for the dictionaries that become JSON.
    /// </summary>
    public static class Dictionaries {
        /// <summary>
        /// Sets the value unless it is null, so null fields are left out of the JSON.
        /// </summary>
        public static void SetIfNotNil<TKey, TValue>(this Dictionary<TKey, TValue> theDictionary, TKey theKey, TValue theValue) {
            if (theValue != null) {
                theDictionary[theKey] = theValue;
            }
        }

        /// <summary>
        /// Stores the date as seconds since 1970, the form JObjects.DateValue reads; a null date
        /// is left out.
        /// </summary>
        public static void SetDate(Dictionary<string, object> theDictionary, string theKey, DateTime? theDate) {
            if (theDate != null) {
                theDictionary[theKey] = Dates.TimeIntervalSince1970(theDate.Value);
            }
        }

        public static bool GetBoolValue<TKey, TValue>(Dictionary<TKey, TValue> theDictionary, TKey theKey, bool theDefault) {
            if (theDictionary == null || !theDictionary.TryGetValue(theKey, out TValue value) || value == null) {
                return theDefault;
            }
            return Convert.ToBoolean(value);
        }

        public static int GetIntValue<TKey, TValue>(Dictionary<TKey, TValue> theDictionary, TKey theKey, int theDefault) {
            if (theDictionary == null || !theDictionary.TryGetValue(theKey, out TValue value) || value == null) {
                return theDefault;
            }
            return Convert.ToInt32(value);
        }
    }
}
