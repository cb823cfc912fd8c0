/*
 * Unit tests of the rules computed from plan dictionaries: the next scheduled backup date,
 * wildcard exclude matching, and the throttle in force together with its next change. Each test
 * builds the JSON-shaped dictionary by hand. Because results depend on DateTime.UtcNow or
 * DateTime.Now, the tests check bounds and fields that hold at any current time rather than fixed
 * dates.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Selrinor;
using Xunit;

namespace FenneDor.Tests {
    public class BackupPlanScheduleTests {
        /// <summary>
        /// Three-letter day names, the form the schedule dictionaries use. The other tests build
        /// single days by cutting a DayOfWeek name to three letters.
        /// </summary>
        private static readonly JArray AllDays = new JArray("Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat");

        [Fact]
        public void HourlyScheduleTakesTheFirstAlignedSlotAfterTheLastSession() {
            // The last session ends in the future, so the result must come after it and cannot
            // land on a slot that has already passed.
            DateTime lastEnd = DateTime.UtcNow.AddHours(3);
            var schedule = new Dictionary<string, object> { { "type", "Hourly" }, { "everyHours", 2 }, { "minutesAfterHour", 15 }, { "daysOfWeek", AllDays } };
            DateTime next = BackupPlanSchedule.NextScheduledBackupDateUtcForScheduleJSON(schedule, lastEnd).Value;
            Assert.True(next >= lastEnd && next < lastEnd.AddHours(2));
            Assert.Equal(15, next.Minute);
            // With every 2 hours at 15 past, slots lie 900 seconds after a multiple of 7200
            // seconds since 1970. Subtracting 900 seconds must therefore leave an exact multiple
            // of 7200; for example, 02:15 UTC gives 8100 - 900 = 7200.
            Assert.Equal(0, (long)Math.Round(next.TimeIntervalSince1970() - 15 * 60) % 7200);
        }

        [Fact]
        public void HourlyScheduleWithNoDaysNeverRuns() {
            // An empty daysOfWeek array leaves no day to run on, which gives null.
            var schedule = new Dictionary<string, object> { { "type", "Hourly" }, { "daysOfWeek", new JArray() } };
            Assert.Null(BackupPlanSchedule.NextScheduledBackupDateUtcForScheduleJSON(schedule, DateTime.UtcNow));
        }

        [Fact]
        public void DailyScheduleKeepsTheTimeOfDayAndSkipsUnselectedDays() {
            // A day three days ahead is never today's weekday, so the result cannot be today's
            // 04:30.
            DayOfWeek onlyDay = DateTime.UtcNow.AddDays(3).DayOfWeek;
            var schedule = new Dictionary<string, object> { { "type", "Daily" }, { "timeOfDay", "04:30" }, { "daysOfWeek", new JArray(onlyDay.ToString().Substring(0, 3)) } };
            DateTime next = BackupPlanSchedule.NextScheduledBackupDateUtcForScheduleJSON(schedule, DateTime.UtcNow).Value;
            // Both the days and timeOfDay are compared in local time, so the UTC result is
            // converted before the checks.
            Assert.Equal(onlyDay, next.ToLocalTime().DayOfWeek);
            Assert.Equal(new TimeSpan(4, 30, 0), next.ToLocalTime().TimeOfDay);
            Assert.True(next > DateTime.UtcNow && next < DateTime.UtcNow.AddDays(8));
        }

        [Fact]
        public void WeeklyScheduleRunsOnTheRequestedDayEveryNWeeks() {
            DateTime lastEnd = DateTime.UtcNow.AddDays(10);
            // everyWeeks is given as a long here, the type an integer read from JSON gets. The int
            // case follows below.
            var schedule = new Dictionary<string, object> { { "type", "Weekly" }, { "dayOfWeek", "Wed" }, { "timeOfDay", "12:00" }, { "everyWeeks", 2L } };
            DateTime next = BackupPlanSchedule.NextScheduledBackupDateUtcForScheduleJSON(schedule, lastEnd).Value;
            // Every 2 weeks puts the next Wednesday noon somewhere within 14 days of the last end.
            Assert.True(next >= lastEnd && next < lastEnd.AddDays(14));
            Assert.Equal("12:00", next.ToLocalTime().ToString("HH:mm"));

            // Plans made in code (defaults, imported plans) hold the count as an int.
            schedule["everyWeeks"] = 2;
            Assert.Equal("12:00", BackupPlanSchedule.NextScheduledBackupDateUtcForScheduleJSON(schedule, lastEnd).Value.ToLocalTime().ToString("HH:mm"));
        }

        [Fact]
        public void UnknownOrMissingTypeGivesNoDate() {
            // "Monthly" is not one of the types tested as known, and an empty dictionary has no
            // type at all; both give null.
            Assert.Null(BackupPlanSchedule.NextScheduledBackupDateUtcForScheduleJSON(new Dictionary<string, object> { { "type", "Monthly" } }, DateTime.UtcNow));
            Assert.Null(BackupPlanSchedule.NextScheduledBackupDateUtcForScheduleJSON(new Dictionary<string, object>(), DateTime.UtcNow));
        }
    }

    public class ExcludeExpressionTests {
        [Fact]
        public void AWildcardRuleWithoutSlashMatchesWholeFilenamesOnly() {
            // '?' stands for one character, and a rule without a slash is tried against the
            // filename. ABC matches, but XABCY.TXT does not, because the pattern must cover the
            // whole name.
            ExcludeExpression rule = ExcludeExpression.NewWithWildcardString("a?c");
            Assert.True(rule.MatchesUppercaseRealPathUppercaseFilename("/TMP/ABC", "ABC", "/TMP/ABC"));
            Assert.False(rule.MatchesUppercaseRealPathUppercaseFilename("/TMP/XABCY.TXT", "XABCY.TXT", "/TMP/XABCY.TXT"));
        }
    }

    public class BackupPlanTransferRateTests {
        /// <summary>
        /// A 250 KB/s window on one day, with its start and end written as local HH:mm.
        /// </summary>
        private static Dictionary<string, object> Window(DateTime start, DateTime end, DayOfWeek day) {
            return new Dictionary<string, object> {
                { "enabled", true }, { "scheduleType", "Window" }, { "maxKBPS", 250 },
                { "daysOfWeek", new JArray(day.ToString().Substring(0, 3)) },
                { "startTimeOfDay", start.ToString("HH:mm") }, { "endTimeOfDay", end.ToString("HH:mm") }
            };
        }

        [Fact]
        public void ThrottlesInsideTheWindowOnlyOnSelectedDays() {
            DateTime now = DateTime.Now;
            // A window from one hour before now to one hour after, on today, gives the fixed 250
            // rate. Swapping start and end, or moving the day to tomorrow, gives no throttle.
            HTTPThrottle inside = BackupPlanTransferRate.CurrentThrottleForTransferRateJSON(Window(now.AddHours(-1), now.AddHours(1), now.DayOfWeek));
            Assert.Equal(HTTPThrottleType.Fixed, inside.Type);
            Assert.Equal(250, inside.KBPS);
            Assert.Equal(HTTPThrottleType.None, BackupPlanTransferRate.CurrentThrottleForTransferRateJSON(Window(now.AddHours(1), now.AddHours(-1), now.DayOfWeek)).Type);
            Assert.Equal(HTTPThrottleType.None, BackupPlanTransferRate.CurrentThrottleForTransferRateJSON(Window(now.AddHours(-1), now.AddHours(1), now.AddDays(1).DayOfWeek)).Type);
        }

        [Fact]
        public void AlwaysThrottlesAndDisabledNeverDoes() {
            var always = new Dictionary<string, object> { { "enabled", true }, { "scheduleType", "Always" } };
            HTTPThrottle throttle = BackupPlanTransferRate.CurrentThrottleForTransferRateJSON(always);
            Assert.Equal(HTTPThrottleType.Fixed, throttle.Type);
            // With no maxKBPS, the always-on throttle reports 100. Its next change is
            // DateTime.MaxValue, because an Always schedule has no boundary to cross.
            Assert.Equal(100, throttle.KBPS);
            Assert.Equal(DateTime.MaxValue, BackupPlanTransferRate.EarliestNextThrottleChangeUtcForTransferRateJSON(always));
            var disabled = new Dictionary<string, object> { { "enabled", false }, { "scheduleType", "Always" } };
            Assert.Equal(HTTPThrottleType.None, BackupPlanTransferRate.CurrentThrottleForTransferRateJSON(disabled).Type);
        }

        [Fact]
        public void NextThrottleChangeIsTheNearerWindowBoundary() {
            DateTime now = DateTime.Now;
            // The window began an hour ago and ends two hours from now, so the end is the nearer
            // boundary.
            DateTime end = now.AddHours(2);
            DateTime change = BackupPlanTransferRate.EarliestNextThrottleChangeUtcForTransferRateJSON(Window(now.AddHours(-1), end, now.DayOfWeek));
            // The expected change is that end cut to whole minutes, because the window times are
            // kept only as HH:mm.
            Assert.Equal(new DateTime(end.Year, end.Month, end.Day, end.Hour, end.Minute, 0), change);
        }
    }
}
