/*
 * Decides which of a repository's snapshots to keep under an hourly, daily, weekly and monthly
 * retention scheme, and deletes the rest. ThinSnapshots loads the SnapshotList from the
 * MutableRepo, asks ThinnedSnapshotsFromList for the keep set and deletes every snapshot not in
 * it. The keep set starts with everything from the current hour. It then takes the newest snapshot
 * in each of 24 hourly windows, RetainDays daily windows, RetainWeeks weekly windows and
 * RetainMonths monthly windows, each later tier picking up from the point the one before it
 * reached. Each tier can stop early once it reaches the oldest non-archived snapshot.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Selrinor
{
        /// <summary>
        /// Holds the plan, repo and storage location given to the constructor. ThinSnapshots keeps
        /// no state between calls, so one instance can thin repeatedly.
        /// </summary>
        public class SnapshotThinner
        {
                /// <summary>
                /// Debug lines record each window and whether a snapshot was kept in it.
                /// </summary>
                private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

                public SnapshotThinner(BackupPlan theBackupPlan,
                                                           MutableRepo theMutableRepo,
                                                           StorageLocationFS theSLFS)
                {
                        _backupPlan = theBackupPlan;
                        _mutableRepo = theMutableRepo;
                        _slfs = theSLFS;
                }
                /// <summary>
                /// Returns false without deleting anything if the list or the keep set cannot be
                /// built. Otherwise it deletes every snapshot not kept, by relative path; a failed
                /// deletion sets the result to false, but the loop still tries the rest. The same
                /// ref error is passed to each call, so a later failure can overwrite an earlier
                /// one's error.
                /// </summary>
                public bool ThinSnapshots(ref FError error)
                {
                        SnapshotList snapshotList = SnapshotList.New(_mutableRepo.Repo, ref error);
                        if (snapshotList == null)
                        {
                                return false;
                        }

                        List<Snapshot> thinnedSnapshots = ThinnedSnapshotsFromList(snapshotList, ref error);
                        if (thinnedSnapshots == null)
                        {
                                return false;
                        }

                        List<Snapshot> toDelete = snapshotList.SnapshotsNotInArray(thinnedSnapshots);
                        bool ret = true;
                        foreach (Snapshot s in toDelete)
                        {
                                if (!_mutableRepo.DeleteSnapshotWithRelativePath(s.RelativePath, ref error))
                                {
                                        ret = false;
                                        // and keep going
                                }
                        }

                        return ret;
                }

                private List<Snapshot> ThinnedSnapshotsFromList(SnapshotList theSnapshotList, ref FError error)
                {
                        List<Snapshot> ret = new List<Snapshot>();
                        // The count check comes first, so OldestNonArchivedSnapshot is only called
                        // when at least one non-archived snapshot exists.
                        if (theSnapshotList.NonArchivedCount() == 0)
                        {
                                return ret;
                        }

                        // oldest is the stop marker for every tier. The hourly loop ends once it
                        // keeps the snapshot created at this instant, and the later loops end once
                        // the newer edge of their window is earlier than it.
                        DateTime oldest = theSnapshotList.OldestNonArchivedSnapshot().CreationDateUtc;

                        DateTime now = DateTime.UtcNow;

                        // Truncates now to the start of its hour, e.g. 14:35 becomes 14:00; every
                        // snapshot from that point up to now is kept.
                        DateTime thisHourUtc = new DateTime(now.Year,
                                                                                                 now.Month,
                                                                                                 now.Day,
                                                                                                 now.Hour,
                                                                                                 0, 0,
                                                                                                 DateTimeKind.Local);
                        // Zeroth hour is everything since now minus the time since thisHourUtc.
                        ret.AddRange(theSnapshotList.ReverseChronoSnapshotsBetween(thisHourUtc, now));

                        // Each iteration covers the hour before previousHourDate. With thisHourUtc
                        // at 14:00 the windows are 13:00 to 14:00, then 12:00 to 13:00, and so on
                        // back 24 hours, keeping only the newest snapshot in each window.
                        DateTime previousHourDate = thisHourUtc;
                        for (int i = 0; i < 24; i++) // 24 hourly
                        {
                                DateTime currentHourDate = previousHourDate.AddHours(-1);

                                Snapshot newestSnapshot = theSnapshotList.NewestSnapshotBetween(currentHourDate, previousHourDate);
                                if (newestSnapshot != null)
                                {
                                        ret.Add(newestSnapshot);
                                        log.Debug(currentHourDate.ToString() + "-" + previousHourDate.ToString() + ": keeping snapshot " + newestSnapshot.CreationDateUtc.ToString());

                                        // Matching oldest by creation time ends the hourly tier
                                        // early. previousHourDate is then left at the newer edge
                                        // of that window, which is where the daily tier starts
                                        // from.
                                        if (newestSnapshot.CreationDateUtc.Equals(oldest))
                                        {
                                                log.Debug("oldest snapshot found; exiting loop");
                                                break;
                                        }
                                }

                                previousHourDate = currentHourDate;
                        }

                        // The daily tier starts at midnight of the day holding previousHourDate;
                        // after a full 24-hour pass back from 14:00, that is midnight of the day
                        // before.
                        DateTime localMidnightToday = new DateTime(previousHourDate.Year,
                                                                                                           previousHourDate.Month,
                                                                                                           previousHourDate.Day,
                                                                                                           0, 0, 0,
                                                                                                           DateTimeKind.Local);

                        DateTime pastLocalMidnightDate = localMidnightToday.AddDays(-1);
                        // Each of the RetainDays iterations keeps the newest snapshot in the day
                        // before localMidnightToday, then steps both edges back one day. A day
                        // with no snapshot still uses up one iteration.
                        for (int i = 0; i < _backupPlan.RetainDays; i++)
                        {
                                // Once the newer edge is before oldest, no earlier window can hold
                                // a non-archived snapshot, so the tier ends.
                                if (localMidnightToday < oldest)
                                {
                                        break;
                                }

                                Snapshot snapshot = theSnapshotList.NewestSnapshotBetween(pastLocalMidnightDate, localMidnightToday);
                                if (snapshot == null)
                                {
                                        log.Debug(pastLocalMidnightDate + "-" + localMidnightToday + ": no snapshot found");
                                }
                                else
                                {
                                        ret.Add(snapshot);
                                        log.Debug(pastLocalMidnightDate + "-" + localMidnightToday + ": keeping snapshot " + snapshot.CreationDateUtc);
                                }

                                localMidnightToday = pastLocalMidnightDate;
                                pastLocalMidnightDate = localMidnightToday.AddDays(-1);
                        }

                        // The weekly tier starts at the midnight where the daily tier stopped,
                        // which is a Sunday only when that day is one.
                        DateTime mostRecentSunday = localMidnightToday;
                        DateTime previousSunday = mostRecentSunday.AddDays(-7);

                        // Sunday falls to default and the first window keeps a full week. Other
                        // days open the first window at the Sunday before, e.g. Thursday 4 days back.
                        switch (localMidnightToday.DayOfWeek)
                        {
                                case DayOfWeek.Monday:
                                        previousSunday = mostRecentSunday.AddDays(-1);
                                        break;
                                case DayOfWeek.Tuesday:
                                        previousSunday = mostRecentSunday.AddDays(-2);
                                        break;
                                case DayOfWeek.Wednesday:
                                        previousSunday = mostRecentSunday.AddDays(-3);
                                        break;
                                case DayOfWeek.Thursday:
                                        previousSunday = mostRecentSunday.AddDays(-4);
                                        break;
                                case DayOfWeek.Friday:
                                        previousSunday = mostRecentSunday.AddDays(-5);
                                        break;
                                case DayOfWeek.Saturday:
                                        previousSunday = mostRecentSunday.AddDays(-6);
                                        break;
                                default:
                                        break;
                        }

                        // After the first, possibly short, window, each iteration covers the seven
                        // days back from the previous window's older edge. Empty weeks still count
                        // toward RetainWeeks.
                        for (int i = 0; (i) < _backupPlan.RetainWeeks; i++)
                        {
                                if (mostRecentSunday < oldest)
                                {
                                        break;
                                }

                                Snapshot newestSnapshot = theSnapshotList.NewestSnapshotBetween(previousSunday, mostRecentSunday);
                                if (newestSnapshot == null)
                                {
                                        log.Debug(previousSunday + "-" + mostRecentSunday + ": no snapshot found");
                                }
                                else
                                {
                                        ret.Add(newestSnapshot);
                                        log.Debug(previousSunday + "-" + mostRecentSunday + ": keeping snapshot " + newestSnapshot.CreationDateUtc);

                                }

                                mostRecentSunday = previousSunday;
                                previousSunday = mostRecentSunday.AddDays(-7);
                        }

                        // The monthly tier starts at the date where the weekly tier stopped and
                        // steps back one calendar month at a time.
                        DateTime mostRecentMonthDate = mostRecentSunday;
                        DateTime previousMonthDate = mostRecentMonthDate.AddMonths(-1);
                        //remove the days
                        if (mostRecentMonthDate.Day > 1)
                        {
                                previousMonthDate.AddDays(mostRecentMonthDate.Day - 1);
                        }

                        // Each of the RetainMonths iterations keeps the newest snapshot in the
                        // month-long window ending at mostRecentMonthDate. From a stop at 10 March
                        // the windows are 10 February to 10 March, then 10 January to 10 February.
                        for (int i = 0; (i) < _backupPlan.RetainMonths; i++)
                        {
                                if (mostRecentMonthDate < oldest)
                                {
                                        break;
                                }

                                Snapshot newestSnapshot = theSnapshotList.NewestSnapshotBetween(previousMonthDate, mostRecentMonthDate);
                                if (newestSnapshot == null)
                                {
                                        log.Debug(previousMonthDate.ToString() + "-" + mostRecentMonthDate.ToString() + ": no snapshot found");
                                }
                                else
                                {
                                        ret.Add(newestSnapshot);
                                        log.Debug(previousMonthDate.ToString() + "-" + mostRecentMonthDate.ToString() + ": keeping snapshot " + newestSnapshot.CreationDateUtc);

                                }

                                mostRecentMonthDate = previousMonthDate;
                                // AddMonths clamps to the end of shorter months, so a 31 March
                                // edge steps to 28 or 29 February, and later steps keep that
                                // smaller day.
                                previousMonthDate = mostRecentMonthDate.AddMonths(-1);
                        }

                        return ret;
                }
                /// <summary>
                /// Set once by the constructor. _backupPlan supplies RetainDays, RetainWeeks and
                /// RetainMonths, and _mutableRepo supplies the repo to list and the deletions.
                /// </summary>
                private BackupPlan _backupPlan;
                private MutableRepo _mutableRepo;
                private StorageLocationFS _slfs;
        }
}
