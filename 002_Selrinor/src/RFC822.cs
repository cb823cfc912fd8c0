using System;
using System.Globalization;

namespace Selrinor {
    /// <summary>
    /// Parses the dates S3 sends: RFC 822/1123 dates in headers ("Wed, 12 Oct 2009 17:50:00 GMT")
    /// and the ISO 8601 form of LastModified in listings ("2009-10-12T17:50:30.000Z"). Dates
    /// without a zone are taken as UTC; the result is UTC.
    /// </summary>
    public static class RFC822 {
        public static string GetErrorDomain() {
            return "RFC822ErrorDomain";
        }

        public static bool DateFromString(string theString, ref DateTime outDate, ref FError error) {
            DateTime date;
            if (theString == null
                || !DateTime.TryParse(theString, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out date)) {
                error = new FError(GetErrorDomain(), -1, "invalid date string: " + (theString ?? "(null)"));
                return false;
            }
            outDate = date;
            return true;
        }
    }
}
