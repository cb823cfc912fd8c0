/*
 * Nullable dates pass through BooleanIO and IntegerIO in a fixed order, so readers must consume
 * fields in the order writers emitted them; both methods return false on failure.
 */
using System;
using System.IO;

namespace Selrinor {
    /// <summary>
    /// A nullable date is a boolean for "not null", then a UInt64 of milliseconds since
    /// 1970-01-01 UTC. A null date is just the false boolean. Dates read back as UTC, to the
    /// millisecond.
    /// </summary>
    public static class DateIO {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static string GetErrorDomain() {
            return "DateIOErrorDomain";
        }

        public static bool Write(DateTime? date, Stream stream, ref FError error) {
            if (!BooleanIO.Write(date != null, stream, ref error)) {
                return false;
            }
            if (date == null) {
                return true;
            }
            // A Utc date is kept as is, while Local and Unspecified dates are converted from local
            // time.
            DateTime utc = date.Value.ToUniversalTime();
            // Integer division drops sub-millisecond ticks: 1.5 seconds after the epoch is
            // 15,000,000 ticks, giving 1500.
            UInt64 millis = (UInt64)((utc.Ticks - Epoch.Ticks) / TimeSpan.TicksPerMillisecond);
            return IntegerIO.WriteUInt64(millis, stream, ref error);
        }

        public static bool Read(ref DateTime? date, Stream stream, ref FError error) {
            bool isNotNull = false;
            if (!BooleanIO.Read(ref isNotNull, stream, ref error)) {
                return false;
            }
            if (!isNotNull) {
                date = null;
                return true;
            }
            UInt64 millis = 0;
            if (!IntegerIO.ReadUInt64(ref millis, stream, ref error)) {
                return false;
            }
            // This bound is the largest count Epoch.AddTicks can reach without passing
            // DateTime.MaxValue, so the long cast and AddTicks below cannot overflow or throw.
            if (millis > (UInt64)((DateTime.MaxValue.Ticks - Epoch.Ticks) / TimeSpan.TicksPerMillisecond)) {
                error = new FError(GetErrorDomain(), -1, "invalid date value " + millis + " in DateIO.Read");
                return false;
            }
            date = Epoch.AddTicks((long)millis * TimeSpan.TicksPerMillisecond);
            return true;
        }
    }
}
