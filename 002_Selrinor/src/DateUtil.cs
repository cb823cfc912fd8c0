using System;
using System.Globalization;

namespace Selrinor {
    public static class DateUtil {
        /// <summary>
        /// The date as the decimal text of its seconds since 1970 (invariant culture), so that a
        /// REAL database column stores it as the number Dates.UtcDateWithTimeIntervalSince1970
        /// reads back.
        /// </summary>
        public static string StringFromDate(DateTime theDate) {
            return Dates.TimeIntervalSince1970(theDate).ToString("R", CultureInfo.InvariantCulture);
        }
    }
}
