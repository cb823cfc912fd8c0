/*
 * Decides from a transfer-rate dictionary whether uploads are throttled right now, and when that
 * state may next change. CurrentThrottleForTransferRateJSON returns a Fixed throttle at maxKBPS
 * when enabled and either scheduled "Always" or the current local weekday and minute fall in the
 * start-to-end window; otherwise it returns None. EarliestNextThrottleChangeUtcForTransferRateJSON
 * returns the sooner of the next local start or end clock time, or DateTime.MaxValue when nothing
 * is scheduled or parsing fails. Both read the same "enabled", "scheduleType", "startTimeOfDay"
 * and "endTimeOfDay" entries; only the first consults the day list or lets exceptions reach the
 * caller.
 */
using log4net;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Selrinor
{
    public class BackupPlanTransferRate
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public static HTTPThrottle CurrentThrottleForTransferRateJSON(Dictionary<string, object> theJSON)
        {
            HTTPThrottleType type = HTTPThrottleType.None;
            int maxKBPS = Dictionaries.GetIntValue<string, object>(theJSON, "maxKBPS", 100);
            // "enabled" must be present and hold a boxed bool; this method catches nothing, so a
            // missing key or another value type throws to the caller.
            bool enabled = (bool)theJSON["enabled"];
            if (enabled)
            {
                string scheduleType = (string)theJSON["scheduleType"];
                if (scheduleType.Equals("Always"))
                {
                    type = HTTPThrottleType.Fixed;
                }
                else
                {
                    // Any scheduleType other than "Always" is taken as a weekly window; the days
                    // must come as a JArray, and an absent list leaves the set empty, so the
                    // throttle never applies.
                    HashSet<DayOfWeek> daysOfWeek = new HashSet<DayOfWeek>();
                    if (theJSON.ContainsKey("daysOfWeek"))
                    {
                        foreach (JToken jt in (theJSON["daysOfWeek"] as JArray))
                        {
                            string dayOfWeek = jt.Value<string>();
                            if (dayOfWeek.Equals("Sun"))
                            {
                                daysOfWeek.Add(DayOfWeek.Sunday);
                            }
                            else if (dayOfWeek.Equals("Mon"))
                            {
                                daysOfWeek.Add(DayOfWeek.Monday);
                            }
                            else if (dayOfWeek.Equals("Tue"))
                            {
                                daysOfWeek.Add(DayOfWeek.Tuesday);
                            }
                            else if (dayOfWeek.Equals("Wed"))
                            {
                                daysOfWeek.Add(DayOfWeek.Wednesday);
                            }
                            else if (dayOfWeek.Equals("Thu"))
                            {
                                daysOfWeek.Add(DayOfWeek.Thursday);
                            }
                            else if (dayOfWeek.Equals("Fri"))
                            {
                                daysOfWeek.Add(DayOfWeek.Friday);
                            }
                            else if (dayOfWeek.Equals("Sat"))
                            {
                                daysOfWeek.Add(DayOfWeek.Saturday);
                            }
                        }
                    }
                    DateTime now = DateTime.Now;
                    // The check uses the current local day only, so in an overnight window such as
                    // 22:00 to 06:00 the hours after midnight count only if the following day is
                    // selected.
                    if (daysOfWeek.Contains(now.DayOfWeek))
                    {
                        // The start and end times are read only when today is selected, so a
                        // failure in them surfaces only on those days.
                        string startTimeOfDay = (string)theJSON["startTimeOfDay"];
                        string[] startTimeComponents = startTimeOfDay.Split(new char[] { ':' });
                        int startHour = int.Parse(startTimeComponents[0]);
                        int startMinute = int.Parse(startTimeComponents[1]);
                        // Times become minutes since midnight, so "08:30" gives 510; seconds are
                        // ignored.
                        int startSoD = startHour * 60 + startMinute;

                        string endTimeOfDay = (string)theJSON["endTimeOfDay"];
                        string[] endTimeComponents = endTimeOfDay.Split(new char[] { ':' });
                        int endHour = int.Parse(endTimeComponents[0]);
                        int endMinute = int.Parse(endTimeComponents[1]);
                        int endSoD = endHour * 60 + endMinute;

                        int hour = now.Hour;
                        int minute = now.Minute;
                        int soD = hour * 60 + minute;

                        log.Debug("local time: " + now.ToString());

                        // A start before the end is a same-day, half-open window: 09:00 to 17:00
                        // throttles from minute 540 up to 1019. A start after the end wraps past
                        // midnight: 22:00 to 06:00 (1320, 360) throttles when the minute is at
                        // least 1320 or below 360. Equal times match neither branch, so no
                        // throttle applies.
                        if (startSoD < endSoD)
                        {
                            if (soD >= startSoD && soD < endSoD)
                            {
                                log.Debug("using " + maxKBPS.ToString() + " KBPS throttle because time is after " + startTimeOfDay + " AND before " + endTimeOfDay);
                                type = HTTPThrottleType.Fixed;
                            }
                            else
                            {
                                log.Debug("NOT using " + maxKBPS.ToString() + " KBPS throttle because time is before " + startTimeOfDay + " OR after " + endTimeOfDay);
                            }
                        }
                        else if (startSoD > endSoD)
                        {
                            if (soD >= startSoD || soD < endSoD)
                            {
                                log.Debug("using " + maxKBPS.ToString() + " KBBPS throttle because time is after " + startTimeOfDay + " OR before " + endTimeOfDay);
                                type = HTTPThrottleType.Fixed;
                            }
                            else
                            {
                                log.Debug("not using " + maxKBPS.ToString() + " KBPS throttle because time is before " + startTimeOfDay + " AND after " + endTimeOfDay);
                            }
                        }
                    }
                }
            }
            if (type == HTTPThrottleType.None)
            {
                log.Debug("not using a throttle");
            }
            // The rate is passed even when the type is None.
            return new HTTPThrottle(type, maxKBPS);
        }

        public static DateTime EarliestNextThrottleChangeUtcForTransferRateJSON(Dictionary<string, object> theJSON)
        {
            // MaxValue stands for no scheduled change and is also what any failure returns.
            DateTime retval = DateTime.MaxValue;
            try
            {
                bool enabled = (bool)theJSON["enabled"];
                if (enabled)
                {
                    string scheduleType = (string)theJSON["scheduleType"];
                    // Day selection is not consulted here, so the result is the next start or end
                    // clock time whether or not that day is selected.
                    if (!scheduleType.Equals("Always"))
                    {
                        DateTime now = DateTime.Now;

                        string startTimeOfDay = (string)theJSON["startTimeOfDay"];
                        string[] startTimeComponents = startTimeOfDay.Split(new char[] { ':' });
                        int fromHour = int.Parse(startTimeComponents[0]);
                        int fromMinute = int.Parse(startTimeComponents[1]);
                        log.Debug("EarliestNextThrottleChangeUtcForTransferRateJSON: fromHour=" + fromHour.ToString());
                        log.Debug("EarliestNextThrottleChangeUtcForTransferRateJSON: fromMinute=" + fromMinute.ToString());
                        // Both boundaries are built on today's local date with DateTimeKind.Local;
                        // an hour or minute out of range throws, and MaxValue is returned.
                        DateTime fromDateTime = new DateTime(now.Year, now.Month, now.Day, fromHour, fromMinute, 0, DateTimeKind.Local);

                        string endTimeOfDay = (string)theJSON["endTimeOfDay"];
                        string[] endTimeComponents = endTimeOfDay.Split(new char[] { ':' });
                        int endHour = int.Parse(endTimeComponents[0]);
                        int endMinute = int.Parse(endTimeComponents[1]);
                        log.Debug("EarliestNextThrottleChangeUtcForTransferRateJSON: toHour=" + endHour.ToString());
                        log.Debug("EarliestNextThrottleChangeUtcForTransferRateJSON: toMinute=" + endMinute.ToString());
                        DateTime endDateTime = new DateTime(now.Year, now.Month, now.Day, endHour, endMinute, 0, DateTimeKind.Local);

                        // If start date-time is in the past, make it tomorrow
                        // because we want the NEXT earliest change.
                        if (fromDateTime < now)
                        {
                            fromDateTime = fromDateTime.AddDays(1);
                        }
                        // Do the same for the end date-time.
                        if (endDateTime < now)
                        {
                            endDateTime = endDateTime.AddDays(1);
                        }

                        // Takes whichever boundary comes first. Example at 23:00 with 22:00 to
                        // 06:00: the start moves to tomorrow 22:00 and the end to tomorrow 06:00,
                        // so tomorrow 06:00 is returned. A boundary exactly equal to now is not
                        // moved and stays on today.
                        if (fromDateTime < endDateTime)
                        {
                            retval = fromDateTime;
                        }
                        else
                        {
                            retval = endDateTime;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.Debug(ex);
                log.Error("exception calculating earliest next throttle change: " + ex.Message);
            }
            return retval;
        }
    }
}
