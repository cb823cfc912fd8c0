/*
 * Works out when the next backup should start for a schedule held as a loosely typed JSON
 * dictionary, given when the last session ended. The one public method branches on the "type"
 * entry into hourly, daily and weekly arithmetic. Each branch finds a first candidate near now,
 * then steps forward by its period until the candidate is no earlier than the last session end.
 * Hourly and daily candidates are then stepped further until their local weekday is in the
 * "daysOfWeek" set. Any exception is logged and leaves the result null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
    public class BackupPlanSchedule
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Returns a UTC date, or null when the type matches none of the three names, when an
        /// hourly schedule selects no days, or when anything throws. Entries may be Json.NET tokens
        /// or plain CLR objects, which is why several are checked by runtime type.
        /// </summary>
        public static DateTime? NextScheduledBackupDateUtcForScheduleJSON(Dictionary<String, Object> theScheduleJSON, System.DateTime theLastSessionEndDateUtc)
        {
            log.Debug("scheduleJSON: " + JsonConvert.SerializeObject(theScheduleJSON));

            DateTime? ret = null;

            try
            {
                HashSet<DayOfWeek> daysOfWeek = new HashSet<DayOfWeek>();
                if (theScheduleJSON.ContainsKey("daysOfWeek"))
                {
                    Object o = theScheduleJSON["daysOfWeek"];
                    List<String> a = null;
                    // The list may be a parsed JArray or a List<String> built in code; any other
                    // type leaves the set empty.
                    if (o is JArray)
                    {
                        a = (o as JArray).ToObject<List<String>>();
                    } else if (o is List<String>)
                    {
                        a = o as List<String>;
                    }
                    if (a != null)
                    {
                        foreach (String s in a)
                        {
                            // Names match only the exact, case-sensitive three-letter forms; other
                            // strings are ignored and repeats collapse in the set.
                            if (s.Equals("Sun")) { daysOfWeek.Add(DayOfWeek.Sunday); } else if (s.Equals("Mon")) { daysOfWeek.Add(DayOfWeek.Monday); } else if (s.Equals("Tue")) { daysOfWeek.Add(DayOfWeek.Tuesday); } else if (s.Equals("Wed")) { daysOfWeek.Add(DayOfWeek.Wednesday); } else if (s.Equals("Thu")) { daysOfWeek.Add(DayOfWeek.Thursday); } else if (s.Equals("Fri")) { daysOfWeek.Add(DayOfWeek.Friday); } else if (s.Equals("Sat")) { daysOfWeek.Add(DayOfWeek.Saturday); }
                        }
                    }
                }

                // A missing "type" key throws KeyNotFoundException, and an unknown type falls
                // through every branch; both give null.
                String type = (String)theScheduleJSON["type"];
                if (type.Equals("Hourly"))
                {
                    int everyHours = 1;
                    if (theScheduleJSON.ContainsKey("everyHours"))
                    {
                        Object v = theScheduleJSON["everyHours"];
                        // Json.NET stores whole numbers as long, while code-built dictionaries may
                        // hold an int or a string; any other type keeps the default of 1.
                        if (v is string)
                        {
                            everyHours = int.Parse(v as string);
                        } else if (v is int)
                        {
                            everyHours = (int)v;
                        } else if (v is long)
                        {
                            everyHours = (int)(long)v;
                        }
                        // Zero would make the modulo below divide by zero, so it becomes one hour.
                        if (everyHours == 0) { everyHours = 1; }
                    }
                    int minutesAfterHour = 0;
                    if (theScheduleJSON.ContainsKey("minutesAfterHour"))
                    {
                        Object v = theScheduleJSON["minutesAfterHour"];
                        if (v is string)
                        {
                            minutesAfterHour = int.Parse(v as string);
                        }
                        else if (v is int)
                        {
                            minutesAfterHour = (int)v;
                        }
                        else if (v is long)
                        {
                            minutesAfterHour = (int)(long)v;
                        }
                    }
                    long t = (long)System.Math.Floor(Dates.TimeIntervalSince1970(System.DateTime.UtcNow));
                    long timeInterval = 3600 * everyHours;
                    // Slots lie on a grid of everyHours-hour steps counted from the Unix epoch,
                    // offset by minutesAfterHour. Example with everyHours 2 and minutesAfterHour
                    // 15: if t % 7200 is 3000, remainder is 2100 and the slot is 900 s past the
                    // grid line, earlier in this interval; if t % 7200 is 600, remainder is -300
                    // and the slot is 300 s ahead.
                    long remainder = t % timeInterval - minutesAfterHour * 60;
                    DateTime? nextScheduledDateUtc = Dates.UtcDateWithTimeIntervalSince1970(t - remainder);
                    log.Debug("hourly: first try at next backup time: " + nextScheduledDateUtc.Value.ToString() + " UTC");

                    // Only the last session end pushes the slot forward, so it can still lie
                    // before now.
                    while (nextScheduledDateUtc.Value < theLastSessionEndDateUtc)
                    {
                        nextScheduledDateUtc = nextScheduledDateUtc.Value.AddSeconds(timeInterval);
                        log.Debug("hourly: added " + timeInterval.ToString() + " seconds; next backup time " + nextScheduledDateUtc.Value.ToString() + " UTC");
                    }

                    // With no days selected an hourly schedule yields null; with all seven,
                    // filtering is skipped.
                    if (daysOfWeek.Count == 0)
                    {
                        log.Debug("hourly: no days of week selected");
                        nextScheduledDateUtc = null;
                    } else if (daysOfWeek.Count < 7)
                    {
                        log.Debug("hourly: filtering by days of week");
                        // Day-of-week matching uses the local date, as the days are chosen.
                        while (!daysOfWeek.Contains(nextScheduledDateUtc.Value.ToLocalTime().DayOfWeek))
                        {
                            nextScheduledDateUtc = nextScheduledDateUtc.Value.AddSeconds(timeInterval);
                            log.Debug("hourly: skipping day-of-week; added " + timeInterval.ToString() + " seconds; next backup time " + nextScheduledDateUtc.Value.ToString() + " UTC");
                        }
                    }
                    ret = nextScheduledDateUtc;
                    log.Debug("hourly: next backup time result is " + ret.ToString() + " UTC");
                }
                else if (type.Equals("Daily"))
                {
                    int hour = 0;
                    int minute = 0;
                    // If "timeOfDay" is missing or malformed, the error is logged and whatever
                    // parsed before the failure is kept, so the time falls back toward 00:00
                    // instead of aborting.
                    try
                    {
                        String[] bits = ((String)theScheduleJSON["timeOfDay"]).Split(':');
                        hour = int.Parse(bits[0]);
                        minute = int.Parse(bits[1]);
                    }
                    catch (Exception e)
                    {
                        log.Debug(e.ToString());
                        log.Error("daily: invalid time of day in backup plan schedule");
                    }
                    DateTime now = System.DateTime.UtcNow;

                    // This DateTime has Kind Unspecified, which ToUniversalTime treats as local,
                    // so hour and minute act as local clock time.
                    DateTime configuredBackupTimeLocal = new DateTime(now.Year, now.Month, now.Day, hour, minute, 0);
                    log.Debug("configuredBackupTimeLocal initial value: " + configuredBackupTimeLocal.ToString());
                    // Starting a day back lets the loop below settle on yesterday's slot when the
                    // last session ended before it.
                    configuredBackupTimeLocal = configuredBackupTimeLocal.AddDays(-1);
                    log.Debug("daily: first try at next backup time is " + configuredBackupTimeLocal.ToString() + " local");
                    DateTime nextScheduledDateUtc = configuredBackupTimeLocal.ToUniversalTime();
                    log.Debug("daily: first try at next backup time is " + nextScheduledDateUtc.ToString() + " UTC");
                    log.Debug("daily: last session end date is " + theLastSessionEndDateUtc.ToString() + " UTC");
                    while (nextScheduledDateUtc < theLastSessionEndDateUtc)
                    {
                        nextScheduledDateUtc = nextScheduledDateUtc.AddDays(1);
                        log.Debug("daily: next backup time is earlier than last session end date, so added a day; next backup time is " + nextScheduledDateUtc.ToString() + " UTC");
                    }
                    // Unlike the hourly branch, an empty day set here means no filtering rather
                    // than no backup.
                    if (daysOfWeek.Count > 0 && daysOfWeek.Count < 7)
                    {
                        log.Debug("daily: filtering by days of week");
                        while (!daysOfWeek.Contains(nextScheduledDateUtc.ToLocalTime().DayOfWeek))
                        {
                            nextScheduledDateUtc = nextScheduledDateUtc.AddDays(1);
                            log.Debug("daily: skipping day-of-week; added 1 day; next backup time is " + nextScheduledDateUtc.ToString() + " UTC");
                        }
                    }
                    ret = nextScheduledDateUtc;
                    log.Debug("daily: next backup time result is " + nextScheduledDateUtc.ToString() + " UTC");
                }
                else if (type.Equals("Weekly"))
                {
                    String dayOfWeekString = (String)theScheduleJSON["dayOfWeek"];
                    System.DayOfWeek dayOfWeek = DayOfWeek.Sunday;
                    if (dayOfWeekString.Equals("Mon")) { dayOfWeek = DayOfWeek.Monday; }
                    else if (dayOfWeekString.Equals("Tue")) { dayOfWeek = DayOfWeek.Tuesday; }
                    else if (dayOfWeekString.Equals("Wed")) { dayOfWeek = DayOfWeek.Wednesday; }
                    else if (dayOfWeekString.Equals("Thu")) { dayOfWeek = DayOfWeek.Thursday; }
                    else if (dayOfWeekString.Equals("Fri")) { dayOfWeek = DayOfWeek.Friday; }
                    else if (dayOfWeekString.Equals("Sat")) { dayOfWeek = DayOfWeek.Saturday; }

                    DateTime utcNow = System.DateTime.UtcNow;
                    DateTime now = utcNow.ToLocalTime();
                    // The weekday and the clock time both come from local time, so the two
                    // belong to the same day.
                    int dayNumber = _dayNumberByDayOfWeek[now.DayOfWeek];
                    int requestedDayNumber = _dayNumberByDayOfWeek[dayOfWeek];
                    // With the table's Sunday 1 to Saturday 7, the adjusted difference lies
                    // between -6 and 0, and its negation is how many days ahead the requested
                    // weekday is. Example: now Wednesday (4), requested Monday (2): 2 becomes -5,
                    // so Monday is five days ahead.
                    int dayDifference = dayNumber - requestedDayNumber;
                    if (dayDifference > 0) { dayDifference -= 7; }

                    String[] tod = ((String)theScheduleJSON["timeOfDay"]).Split(':');
                    int hour = int.Parse(tod[0]);
                    int minute = int.Parse(tod[1]);
                    long requestedSeconds = hour * 60 * 60 + minute * 60;
                    long daySeconds = now.Hour * 60 * 60 + now.Minute * 60 + now.Second;
                    long tooManySeconds = daySeconds - requestedSeconds;
                    // A requested time already passed today takes a day off tooManySeconds and
                    // counts one day less ahead. Example: Wednesday 10:00 with Monday 09:00 gives
                    // 3600, then -82800 and dayDifference -4, so the candidate below is now + 4
                    // days + 82800 s, Monday 09:00. If the requested day is today and its time has
                    // passed, dayDifference becomes 1 and the candidate is today's passed slot.
                    while (tooManySeconds > 0)
                    {
                        tooManySeconds -= 24 * 60 * 60;
                        dayDifference++;
                    }
                    int everyWeeks = 1;
                    if (theScheduleJSON.ContainsKey("everyWeeks"))
                    {
                        // Any value convertible to an integer is accepted here, a boxed int or
                        // long alike; anything else throws and gives a null result.
                        everyWeeks = Convert.ToInt32(theScheduleJSON["everyWeeks"]);
                    }
                    // The repeat period in seconds, stepped from the first candidate.
                    long interval = 7*24*60*60 * everyWeeks;
                    DateTime nextScheduledDateUtc = Dates.UtcDateWithTimeIntervalSince1970(Dates.TimeIntervalSince1970(utcNow) - dayDifference * 60 * 60 * 24 - tooManySeconds);
                    log.Debug("weekly: first try at scheduled backup time is " + nextScheduledDateUtc.ToString() + " UTC");
                    while (nextScheduledDateUtc < theLastSessionEndDateUtc)
                    {
                        nextScheduledDateUtc = nextScheduledDateUtc.AddSeconds(interval);
                        log.Debug("weekly: added " + interval.ToString() + "; next scheduled backup time is now " + nextScheduledDateUtc.ToString() + " UTC");
                    }

                    ret = nextScheduledDateUtc;
                    log.Debug("weekly: next backup time result is " + ret.ToString() + " UTC");
                }
            }
            catch (Exception e)
            {
                log.Debug(e.ToString());
                log.Error(e.Message);
            }

            log.Debug("returning next scheduled backup date " + ret.ToString() + " UTC");
            return ret;
        }

        /// <summary>
        /// Numbers weekdays Sunday 1 to Saturday 7; only differences between entries are used, so
        /// the base does not matter.
        /// </summary>
        private static Dictionary<System.DayOfWeek, int> _dayNumberByDayOfWeek = new Dictionary<System.DayOfWeek, int>
        {
            { DayOfWeek.Sunday, 1 }, {DayOfWeek.Monday, 2 }, {DayOfWeek.Tuesday, 3 }, {DayOfWeek.Wednesday, 4 }, {DayOfWeek.Thursday, 5 }, {DayOfWeek.Friday, 6 }, {DayOfWeek.Saturday, 7 }
        };

    }

}
