/*
 * Computes the next scheduled backup time in UTC from a schedule dictionary and the end time of
 * the last session. It first collects an optional set of weekday abbreviations, then branches on
 * the "type" entry. Hourly steps from a slot aligned to whole periods since the Unix epoch. Daily
 * starts from yesterday's configured local time. Weekly starts from the configured weekday and
 * time in the current week. Each branch advances by its period until the candidate is no earlier
 * than the last session end, and Hourly and Daily then skip unselected local weekdays; any
 * exception is logged and yields null.
 */
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Selrinor
{
    public class BackupPlanSchedule
    {
        //
        // Private Variables
        //

        private static Dictionary<DayOfWeek, int> _dayNumberByDayOfWeek = new Dictionary<DayOfWeek, int>()
        {
            { DayOfWeek.Sunday, 1 },
            { DayOfWeek.Monday, 2 },
            { DayOfWeek.Tuesday, 3 },
            { DayOfWeek.Wednesday, 4 },
            { DayOfWeek.Thursday, 5 },
            { DayOfWeek.Friday, 6 },
            { DayOfWeek.Saturday, 7 }
        };

        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        //
        // Public Functions
        //

        public static DateTime? NextScheduledBackupDateUtcForScheduleJSON(Dictionary<string, object> theScheduleJSON, DateTime theLastSessionEndDateUtc)
        {
            log.Debug("scheduleJSON: " + JsonConvert.SerializeObject(theScheduleJSON));

            // Stays null when "type" is none of Hourly, Daily or Weekly, and also when any step
            // below throws, since the outer catch only logs.
            DateTime? retval = null;
            try
            {
                // daysOfWeek
                HashSet<DayOfWeek> daysOfWeek = new HashSet<DayOfWeek>();
                // The day list may be a JArray, as Json.NET parsing produces, or a List<string>
                // built in code; any other shape, a missing key, or an unknown or differently
                // cased abbreviation leaves those days out, and repeats collapse in the set.
                if (theScheduleJSON.ContainsKey("daysOfWeek"))
                {
                    var daysOfWeekObj = theScheduleJSON["daysOfWeek"];
                    List<string> daysOfWeekStrings = null;
                    if (daysOfWeekObj is JArray)
                    {
                        daysOfWeekStrings = (daysOfWeekObj as JArray).ToObject<List<string>>();
                    }
                    else if (daysOfWeekObj is List<string>)
                    {
                        daysOfWeekStrings = daysOfWeekObj as List<string>;
                    }
                    if (daysOfWeekStrings != null)
                    {
                        foreach (string daysOfWeekString in daysOfWeekStrings)
                        {
                            if (daysOfWeekString.Equals("Sun"))
                            {
                                daysOfWeek.Add(DayOfWeek.Sunday);
                            }
                            else if (daysOfWeekString.Equals("Mon"))
                            {
                                daysOfWeek.Add(DayOfWeek.Monday);
                            }
                            else if (daysOfWeekString.Equals("Tue"))
                            {
                                daysOfWeek.Add(DayOfWeek.Tuesday);
                            }
                            else if (daysOfWeekString.Equals("Wed"))
                            {
                                daysOfWeek.Add(DayOfWeek.Wednesday);
                            }
                            else if (daysOfWeekString.Equals("Thu"))
                            {
                                daysOfWeek.Add(DayOfWeek.Thursday);
                            }
                            else if (daysOfWeekString.Equals("Fri"))
                            {
                                daysOfWeek.Add(DayOfWeek.Friday);
                            }
                            else if (daysOfWeekString.Equals("Sat"))
                            {
                                daysOfWeek.Add(DayOfWeek.Saturday);
                            }
                        }
                    }
                }
                
                // A missing "type" key throws here and, through the outer catch, makes the result
                // null.
                string type = (string)theScheduleJSON["type"];
                
                // If we're hourly, the next backup time will be the last one rounded up to the next increment of the hour.
                if (type.Equals("Hourly"))
                {
                    // Each hour from this plan
                    int everyHours = 1;
                    // Json.NET stores whole numbers as long, so string, int and long are all
                    // accepted; any other type keeps the default of 1, and 0 is replaced by 1
                    // because the modulo below would otherwise throw DivideByZeroException.
                    if (theScheduleJSON.ContainsKey("everyHours"))
                    {
                        var everyHoursVar = theScheduleJSON["everyHours"];
                        if (everyHoursVar is string)
                        {
                            everyHours = int.Parse(everyHoursVar as string);
                        }
                        else if (everyHoursVar is int)
                        {
                            everyHours = (int)everyHoursVar;
                        }
                        else if (everyHoursVar is long)
                        {
                            everyHours = (int)(long)everyHoursVar;
                        }
                        if (everyHours == 0)
                        {
                            everyHours = 1;
                        }
                    }

                    // Minutes after the hour
                    int minutesAfterHour = 0;
                    // Converted the same way as everyHours but with no range check, so a value of
                    // 90 places the slot 90 minutes into each period.
                    if (theScheduleJSON.ContainsKey("minutesAfterHour"))
                    {
                        var minutesAfterHourVar = theScheduleJSON["minutesAfterHour"];
                        if (minutesAfterHourVar is string)
                        {
                            minutesAfterHour = int.Parse(minutesAfterHourVar as string);
                        }
                        else if (minutesAfterHourVar is int)
                        {
                            minutesAfterHour = (int)minutesAfterHourVar;
                        }
                        else if (minutesAfterHourVar is long)
                        {
                            minutesAfterHour = (int)(long)minutesAfterHourVar;
                        }
                    }

                    // The first try is the start of the current period, counted in whole periods
                    // since the Unix epoch in UTC, plus minutesAfterHour. Example: everyHours 2,
                    // minutesAfterHour 15, currentTime 10000 gives 10000 % 7200 = 2800, diff =
                    // 2800 - 900 = 1900, first try 8100, which is 7200 + 900. When the minutes
                    // still lie ahead in the period, diff is negative and the first try is later
                    // than now.
                    long currentTime = (long)Math.Floor(Dates.TimeIntervalSince1970(DateTime.UtcNow));
                    long hourSeconds = 3600 * everyHours;
                    long minuteSeconds = 60 * minutesAfterHour;
                    long diff = currentTime % hourSeconds - minuteSeconds;
                    DateTime? retval2 = Dates.UtcDateWithTimeIntervalSince1970(currentTime - diff);
                    log.Debug("hourly: first try at next backup time: " + retval2.Value.ToString() + " UTC");
                    // Steps whole periods so the result stays on the same grid; if the last
                    // session ended before the first try, no step is taken and that try, which can
                    // be less than one period before now, is returned.
                    while (retval2.Value < theLastSessionEndDateUtc)
                    {
                        retval2 = retval2.Value.AddSeconds(hourSeconds);
                        log.Debug("hourly: added " + hourSeconds.ToString() + " seconds; next backup time " + retval2.Value.ToString() + " UTC");
                    }
                    // Unlike Daily, an empty day set disables hourly backups entirely and the
                    // result is null.
                    if (daysOfWeek.Count == 0)
                    {
                        log.Debug("hourly: no days of week selected");
                        retval2 = null;
                    }
                    else if (daysOfWeek.Count < 7)
                    {
                        // Steps by the period rather than by a day, so the result is the first
                        // grid slot that lands on a selected local weekday; with all seven days
                        // selected this filtering is skipped.
                        log.Debug("hourly: filtering by days of week");
                        // Days are checked on the local date, as the days are chosen.
                        while (!daysOfWeek.Contains(retval2.Value.ToLocalTime().DayOfWeek))
                        {
                            retval2 = retval2.Value.AddSeconds(hourSeconds);
                            log.Debug("hourly: skipping day-of-week; added " + hourSeconds.ToString() + " seconds; next backup time " + retval2.Value.ToString() + " UTC");
                        }
                    }
                    retval = retval2;
                    log.Debug("hourly: next backup time result is " + retval.ToString() + " UTC");
                }

                // If the type is Daily, the next backup time will be the configured time of day from today in local time, converted to UTC.
                else if (type.Equals("Daily"))
                {
                    // When timeOfDay is missing or not in "H:M" form, the error is logged and the
                    // schedule falls back to 0:00 instead of failing. An hour or minute out of
                    // range passes this parse but makes the DateTime constructor below throw,
                    // which the outer catch turns into null.
                    int hour = 0;
                    int minute = 0;
                    try
                    {
                        string[] timeOfDayComponents = ((string)theScheduleJSON["timeOfDay"]).Split(new char[] { ':' });
                        hour = int.Parse(timeOfDayComponents[0]);
                        minute = int.Parse(timeOfDayComponents[1]);
                    }
                    catch (Exception ex)
                    {
                        log.Debug(ex.ToString());
                        log.Error("daily: invalid time of day in backup plan schedule");
                    }
                    DateTime utcNow = DateTime.UtcNow;
                    // The date comes from the UTC clock while the value has Kind Unspecified,
                    // which ToUniversalTime below treats as local time.
                    DateTime configuredBackupTimeLocal = new DateTime(utcNow.Year, utcNow.Month, utcNow.Day, hour, minute, 0); // local date time
                    log.Debug("configuredBackupTimeLocal initial value: " + configuredBackupTimeLocal.ToString());
                    // Starting one day back lets a missed slot be returned: if the last session
                    // ended before yesterday's configured time, the loop below takes no step and
                    // that past time is the result.
                    configuredBackupTimeLocal = configuredBackupTimeLocal.AddDays(-1); // try yesterday as starting point
                    log.Debug("daily: first try at next backup time is " + configuredBackupTimeLocal.ToString() + " local");
                    DateTime configuredUTC = configuredBackupTimeLocal.ToUniversalTime();
                    log.Debug("daily: first try at next backup time is " + configuredUTC.ToString() + " UTC");
                    log.Debug("daily: last session end date is " + theLastSessionEndDateUtc.ToString() + " UTC");
                    // Adds 24-hour steps until the candidate is no earlier than the end of the
                    // last session.
                    while (configuredUTC < theLastSessionEndDateUtc)
                    {
                        configuredUTC = configuredUTC.AddDays(1);
                        log.Debug("daily: next backup time is earlier than last session end date, so added a day; next backup time is " + configuredUTC.ToString() + " UTC");
                    }
                    // An empty set or all seven days means no filter, so backups run every day.
                    if (daysOfWeek.Count > 0 && daysOfWeek.Count < 7)
                    {
                        log.Debug("daily: filtering by days of week");
                        while (!daysOfWeek.Contains(configuredUTC.ToLocalTime().DayOfWeek))
                        {
                            configuredUTC = configuredUTC.AddDays(1);
                            log.Debug("daily: skipping day-of-week; added 1 day; next backup time is " + configuredUTC.ToString() + " UTC");
                        }
                    }
                    retval = configuredUTC;
                    log.Debug("daily: next backup time result is " + configuredUTC.ToString() + " UTC");
                }
                
                // If the type is Weekly, the next backup time will be the configured day of week and time of day, converted to UTC.
                else if (type.Equals("Weekly"))
                {
                    // Any value other than Mon to Sat, including "Sun" or an unrecognized string,
                    // selects Sunday; a missing key throws and yields null.
                    string dayOfWeek = (string)theScheduleJSON["dayOfWeek"];
                    DayOfWeek theDayOfWeek = DayOfWeek.Sunday;
                    if (dayOfWeek.Equals("Mon"))
                    {
                        theDayOfWeek = DayOfWeek.Monday;
                    }
                    else if (dayOfWeek.Equals("Tue"))
                    {
                        theDayOfWeek = DayOfWeek.Tuesday;
                    }
                    else if (dayOfWeek.Equals("Wed"))
                    {
                        theDayOfWeek = DayOfWeek.Wednesday;
                    }
                    else if (dayOfWeek.Equals("Thu"))
                    {
                        theDayOfWeek = DayOfWeek.Thursday;
                    }
                    else if (dayOfWeek.Equals("Fri"))
                    {
                        theDayOfWeek = DayOfWeek.Friday;
                    }
                    else if (dayOfWeek.Equals("Sat"))
                    {
                        theDayOfWeek = DayOfWeek.Saturday;
                    }
                    DateTime utcNow = DateTime.UtcNow;
                    DateTime now = utcNow.ToLocalTime();
                    // The current day is taken from the local date, matching the local time
                    // comparison below.
                    int thisDayNumber = _dayNumberByDayOfWeek[now.DayOfWeek];
                    int theDayNumber = _dayNumberByDayOfWeek[theDayOfWeek];
                    // Once a positive difference has 7 subtracted, daysAgo lies between -6 and 0,
                    // meaning the target weekday is today or up to six days ahead. For example,
                    // today Wednesday (4) and target Monday (2) give 2, which becomes -5.
                    int daysAgo = thisDayNumber - theDayNumber;
                    if (daysAgo > 0)
                    {
                        daysAgo = daysAgo - 7;
                    }
                    string[] timeOfDayComponents = ((string)theScheduleJSON["timeOfDay"]).Split(new char[] { ':' });
                    int hour = int.Parse(timeOfDayComponents[0]);
                    int minute = int.Parse(timeOfDayComponents[1]);
                    var timeOfDaySeconds = hour * 60 * 60 + minute * 60;
                    // diff is how many seconds the local clock is past today's configured time.
                    // Tracing Wednesday 14:00 local with Monday 09:00 configured: timeOfDaySeconds
                    // = 32400 and diff = 50400 - 32400 = 18000. The loop makes diff -68400 and
                    // daysAgo -4, so the first try below is now plus 4 days plus 68400 seconds,
                    // which is Monday 09:00.
                    long diff = now.Hour * 60 * 60 + now.Minute * 60 + now.Second - timeOfDaySeconds;
                    while (diff > 0)
                    {
                        diff -= 24 * 60 * 60;
                        daysAgo++;
                    }

                    // Each week from this plan
                    int everyWeeks = 1;
                    if (theScheduleJSON.ContainsKey("everyWeeks"))
                    {
                        // Any value convertible to an integer is accepted here. Anything else throws
                        // and the whole result becomes null.
                        everyWeeks = Convert.ToInt32(theScheduleJSON["everyWeeks"]);
                    }
                    // For everyWeeks 2 the step is 1209600 seconds.
                    long everyXWeeksSeconds = 7 * 24 * 60 * 60 * everyWeeks;

                    // If today is the configured weekday and the time has passed, the first try is
                    // today's past time, and it is returned as is when the last session ended
                    // earlier.
                    DateTime configuredUTC = Dates.UtcDateWithTimeIntervalSince1970(Dates.TimeIntervalSince1970(utcNow) - daysAgo * 60 * 60 * 24 - diff);
                    log.Debug("weekly: first try at scheduled backup time is " + configuredUTC.ToString() + " UTC");
                    // The first try is recomputed from the current week on every call, so an
                    // every-N-weeks cycle is counted from there rather than from a fixed start
                    // date.
                    while (configuredUTC < theLastSessionEndDateUtc)
                    {
                        configuredUTC = configuredUTC.AddSeconds(everyXWeeksSeconds);
                        log.Debug("weekly: added " + everyXWeeksSeconds.ToString() + "; next scheduled backup time is now " + configuredUTC.ToString() + " UTC");
                    }
                    retval = configuredUTC;
                    log.Debug("weekly: next backup time result is " + retval.ToString() + " UTC");
                }
            }
            catch (Exception ex)
            {
                // Every failure, from missing keys to parse errors, ends here and the method
                // returns null.
                log.Debug(ex.ToString());
                log.Error(ex.Message);
            }
            log.Debug("returning next scheduled backup date " + retval.ToString() + " UTC");
            return retval;
        }
    }
}
