/*
 * Parses ISO 8601 UTC timestamps in the extended or the basic form, and formats dates in the basic
 * form. A string that fails to parse is reported through an FError in the ISO8601DateErrorDomain
 * instead of an exception.
 */
using System;
using System.Globalization;

namespace Selrinor {
    /// <summary>
    /// ISO 8601 dates in UTC: the extended form services send ("2020-01-02T03:04:05.678Z") and
    /// the basic form AWS Signature V4 uses in x-amz-date ("20200102T030405Z").
    /// </summary>
    public static class ISO8601Date {
        /// <summary>
        /// These are tried by TryParseExact. K accepts a trailing Z or a numeric offset, and the
        /// fraction format takes up to seven digits.
        /// </summary>
        private static readonly string[] Formats = new string[] {
            "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK",
            "yyyy-MM-dd'T'HH:mm:ssK",
            "yyyyMMdd'T'HHmmss'Z'"
        };

        public static string GetErrorDomain() {
            return "ISO8601DateErrorDomain";
        }

        public static string BasicDateTimeStringFromDate(DateTime theDate) {
            return theDate.ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        }

        public static bool DateFromString(string theString, ref DateTime outDate, ref FError error) {
            DateTime date;
            if (theString == null
                || !DateTime.TryParseExact(theString, Formats, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out date)) {
                error = new FError(GetErrorDomain(), -1, "invalid ISO 8601 date: " + (theString ?? "(null)"));
                return false;
            }
            outDate = date;
            return true;
        }
    }
}
