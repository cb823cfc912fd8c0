/*
 * Decides from a transfer-rate settings dictionary whether uploads are throttled right now, and
 * when that answer may next change. The throttle check reads "enabled", then throttles either
 * always or only on listed weekdays inside a daily start–end window in local time. The change-time
 * method recomputes the same window's boundaries so a caller can re-evaluate at the returned
 * moment. Both read the same keys, with times of day as "HH:MM" strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
    public class BackupPlanTransferRate
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Always returns a throttle carrying the configured rate; only the type says whether it
        /// applies. Missing or mistyped "enabled", "scheduleType" or time entries throw out of this
        /// method, since nothing here catches them.
        /// </summary>
        public static HTTPThrottle CurrentThrottleForTransferRateJSON(Dictionary<String, Object> theJSON)
        {
            HTTPThrottleType t = HTTPThrottleType.None;
            int maxKilobitsPerSecond = Dictionaries.GetIntValue(theJSON, "maxKBPS", 100);
            if ((bool)theJSON["enabled"])
            {
                if (((String)theJSON["scheduleType"]).Equals("Always")) {
                    t = HTTPThrottleType.Fixed;
                } else
                {
                    // Check days of week.
                    HashSet<DayOfWeek> daysOfWeek = new HashSet<DayOfWeek>();
                    if (theJSON.ContainsKey("daysOfWeek"))
                    {
                        // Only a JArray of day names is read; unknown names are ignored, so an
                        // empty or absent list means the windowed schedule never throttles.
                        foreach (JToken tok in theJSON["daysOfWeek"] as JArray)
                        {
                            String s = tok.Value<String>();
                            if (s.Equals("Sun")) { daysOfWeek.Add(DayOfWeek.Sunday); } else if (s.Equals("Mon")) { daysOfWeek.Add(DayOfWeek.Monday); } else if (s.Equals("Tue")) { daysOfWeek.Add(DayOfWeek.Tuesday); } else if (s.Equals("Wed")) { daysOfWeek.Add(DayOfWeek.Wednesday); } else if (s.Equals("Thu")) { daysOfWeek.Add(DayOfWeek.Thursday); } else if (s.Equals("Fri")) { daysOfWeek.Add(DayOfWeek.Friday); } else if (s.Equals("Sat")) { daysOfWeek.Add(DayOfWeek.Saturday); }
                        }
                    }
                    DateTime now = System.DateTime.Now;
                    if (daysOfWeek.Contains(now.DayOfWeek))
                    {
                        // Check times.
                        String startTimeOfDay = (String)theJSON["startTimeOfDay"];
                        String[] startTimeParts = startTimeOfDay.Split(':');
                        int startHour = int.Parse(startTimeParts[0]);
                        int startMinute = int.Parse(startTimeParts[1]);
                        int startTotalMinutes = startHour * 60 + startMinute;
                        String endTimeOfDay = (String)theJSON["endTimeOfDay"];
                        String[] endTimeParts = endTimeOfDay.Split(':');
                        int endHour = int.Parse(endTimeParts[0]);
                        int endMinute = int.Parse(endTimeParts[1]);
                        int endTotalMinutes = endHour * 60 + endMinute;
                        int nowHour = now.Hour;
                        int nowMinute = now.Minute;
                        int nowTotalMinutes = nowHour * 60 + nowMinute;

                        log.Debug("local time: " + now.ToString());
                        // Windows are half-open, [start, end). Example 09:00–17:00: 16:59 is
                        // throttled, 17:00 is not.
                        if (startTotalMinutes < endTotalMinutes)
                        {
                            if (nowTotalMinutes >= startTotalMinutes && nowTotalMinutes < endTotalMinutes)
                            {
                                log.Debug("using " + maxKilobitsPerSecond.ToString() + " KBPS throttle because time is after " + startTimeOfDay + " AND before " + endTimeOfDay);
                                t = HTTPThrottleType.Fixed;
                            } else
                            {
                                log.Debug("NOT using " + maxKilobitsPerSecond.ToString() + " KBPS throttle because time is before " + startTimeOfDay + " OR after " + endTimeOfDay);
                            }
                            
                        } else if (startTotalMinutes > endTotalMinutes) {
                            // A start later than the end wraps past midnight. Example 22:00–06:00:
                            // 23:30 and 05:59 are throttled, 06:00 through 21:59 are not. Equal
                            // start and end match neither branch, so there is no throttle.
                            if (nowTotalMinutes >= startTotalMinutes || nowTotalMinutes < endTotalMinutes)
                            {
                                log.Debug("using " + maxKilobitsPerSecond.ToString() + " KBBPS throttle because time is after " + startTimeOfDay + " OR before " + endTimeOfDay);
                                t = HTTPThrottleType.Fixed;
                            } else
                            {
                                log.Debug("not using " + maxKilobitsPerSecond.ToString() + " KBPS throttle because time is before " + startTimeOfDay + " AND after " + endTimeOfDay);
                            }
                        }
                    }
                }
            }
            if (t == HTTPThrottleType.None)
            {
                log.Debug("not using a throttle");
            }
            return new HTTPThrottle(t, maxKilobitsPerSecond);
        }

        /// <summary>
        /// Returns DateTime.MaxValue when throttling is disabled, set to "Always", or any step
        /// throws; otherwise the sooner of the next window start and next window end, built as
        /// local times. Only times of day are consulted here, not the weekday list.
        /// </summary>
        public static DateTime EarliestNextThrottleChangeUtcForTransferRateJSON(Dictionary<String, Object> theJSON)
        {
            DateTime ret = DateTime.MaxValue;
            try
            {
                if ((bool)theJSON["enabled"])
                {
                    if (!((String)theJSON["scheduleType"]).Equals("Always"))
                    {
                        DateTime now = System.DateTime.Now;
                        String startTimeOfDay = (String)theJSON["startTimeOfDay"];
                        String[] startTimeParts = startTimeOfDay.Split(':');
                        int fromHour = int.Parse(startTimeParts[0]);
                        int fromMinute = int.Parse(startTimeParts[1]);
                        log.Debug("EarliestNextThrottleChangeUtcForTransferRateJSON: fromHour=" + fromHour.ToString());
                        log.Debug("EarliestNextThrottleChangeUtcForTransferRateJSON: fromMinute=" + fromMinute.ToString());
                        DateTime fromDate = new DateTime(now.Year, now.Month, now.Day, fromHour, fromMinute, 0, DateTimeKind.Local);
                        String endTimeOfDay = (String)theJSON["endTimeOfDay"];
                        String[] endTimeParts = endTimeOfDay.Split(':');
                        int toHour = int.Parse(endTimeParts[0]);
                        int toMinute = int.Parse(endTimeParts[1]);
                        log.Debug("EarliestNextThrottleChangeUtcForTransferRateJSON: toHour=" + toHour.ToString());
                        log.Debug("EarliestNextThrottleChangeUtcForTransferRateJSON: toMinute=" + toMinute.ToString());
                        DateTime toDate = new DateTime(now.Year, now.Month, now.Day, toHour, toMinute, 0, DateTimeKind.Local);
                        // A boundary already passed today moves to tomorrow, so both candidates
                        // are at or after now. Example at 21:00 with 22:00–06:00: start stays
                        // today 22:00, end becomes tomorrow 06:00, and 22:00 is returned.
                        if (fromDate < now)
                        {
                            fromDate = fromDate.AddDays(1);
                        }
                        if (toDate < now)
                        {
                            toDate = toDate.AddDays(1);
                        }
                        // When start and end are equal, the end is returned.
                        if (fromDate < toDate)
                        {
                            ret = fromDate;
                        }
                        else
                        {
                            ret = toDate;
                        }
                    }
                }
            } catch (Exception e)
            {
                log.Debug(e);
                log.Error("exception calculating earliest next throttle change: " + e.Message);
            }

            return ret;
        }
    }
}
