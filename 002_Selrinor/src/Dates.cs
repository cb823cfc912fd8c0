using System;
using System.IO.Compression;
using log4net;
using System.Security.Cryptography;

namespace Selrinor
{
    /// <summary>Provides thread-safe methods to convert a DateTime into seconds since different dates, or from seconds since different dates into a DateTime.</summary>
    public static class Dates
    {
		/// <summary>Returns a double-precision value representing the difference in seconds between the current DateTime and the reference date.</summary>
		/// <param name="theDateTime">theDateTime - the DateTime supplied</param>
		/// <returns></returns>
		public static double TimeIntervalSinceReferenceDate(this DateTime theDateTime)
		{
			var referenceDate = GetReferenceDateUtc();
			long referenceDateTicks = referenceDate.Ticks;
			// The tick difference is divided by ticks per millisecond in integer arithmetic before
			// the conversion to double, so the result is truncated to whole milliseconds.
			return (theDateTime.Ticks - referenceDateTicks) / TimeSpan.TicksPerMillisecond / 1000d;
		}

		/// <summary>Returns a double-precision value representing the difference in seconds between the current DateTime and January 1, 1970 00:00:00 UTC.</summary>
		/// <param name="theDateTime">theDateTime - the DateTime supplied</param>
		/// <returns></returns>
		public static double TimeIntervalSince1970(this DateTime theDateTime)
		{
			var referenceDate = Get1970DateUtc();
			long referenceDateTicks = referenceDate.Ticks;
			return (theDateTime.Ticks - referenceDateTicks) / TimeSpan.TicksPerMillisecond / 1000d;
		}

		/// <summary>Returns a UTC DateTime time representing the date by adding the specified number of seconds to the reference date.</summary>
		/// <param name="theSeconds">The number of seconds to add to January 1, 2001 00:00:00 UTC.</param>
		/// <returns></returns>
		public static DateTime UtcDateWithTimeIntervalSinceReferenceDate(double theSeconds)
		{
			// The value is floored to milliseconds, so 1.2345 seconds becomes 1234 ms, which is
			// 12,340,000 ticks.
			long milliseconds = (long)Math.Floor(theSeconds * 1000);
			long ticks = TimeSpan.TicksPerMillisecond * milliseconds;
			TimeSpan timeSpan = new TimeSpan(ticks);
			return GetReferenceDateUtc() + timeSpan;
		}

		/// <summary>Returns a UTC DateTime time representing the date by adding the specified number of seconds to January 1, 1970 00:00:00 UTC.</summary>
		/// <param name="theSeconds">Seconds.</param>
		public static DateTime UtcDateWithTimeIntervalSince1970(double theSeconds)
		{
			// Inputs at or beyond this number of seconds return the maximum date instead of
			// overflowing the addition below.
			if (theSeconds >= (double)253402300800) {
				return DateTime.MaxValue.ToUniversalTime();
			}

			long milliseconds = (long)Math.Floor(theSeconds * 1000);
			long ticks = TimeSpan.TicksPerMillisecond * milliseconds;
			TimeSpan timeSpan = new TimeSpan(ticks);
			var date = Get1970DateUtc() + timeSpan;

			// Workaround for mono bug. When year < 1981, correct dates are: 1960, 1969
			// See https://bugzilla.xamarin.com/show_bug.cgi?id=798
			if (date.Year < 1981) {
				// This is seconds times 10^7, the number of ticks per second, so the resulting
				// offset matches the first computation without the millisecond flooring.
				ticks = (long)(theSeconds * 10000 * 1000);
				timeSpan = new TimeSpan(ticks);
				try {
					date = Get1970DateUtc() + timeSpan;
				} catch (ArgumentOutOfRangeException) {
					// If the recomputed date falls outside the DateTime range, it is clamped to
					// the minimum or maximum depending on the sign of the input.
					if (theSeconds < 0)
						date = DateTime.MinValue;
					else
						date = DateTime.MaxValue;
				}
			}
			return date;
		}

		static DateTime GetReferenceDateUtc()
		{
			return new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);
		}

		static DateTime Get1970DateUtc()
		{
			return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
		}
    }
}
