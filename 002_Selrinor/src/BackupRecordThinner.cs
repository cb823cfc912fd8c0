/*
 * Decides which backup records of each backup folder to keep under a tiered retention schedule,
 * and deletes the rest. ThinBackupRecordsAsOf walks the folder UUIDs found in storage and handles
 * each one that is in the plan and not skipped. For each such folder it loads every record and
 * keeps everything since the top of the current hour, plus the newest record. It then adds at most
 * one record per hour, day, week and month going backwards, each tier starting where the previous
 * one stopped. If the kept list differs from the original, records outside it are deleted one by
 * one, the server is told of each deletion, and unreferenced data is then purged; any failing step
 * stops the run and returns false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using log4net;

namespace Selrinor
{
	/// <summary>
	/// All state is set once in the constructor; each thinning run reads the folder's record list
	/// afresh from the backup set database.
	/// </summary>
	public class BackupRecordThinner
	{
		private static readonly ILog log = LogManager.GetLogger( MethodBase.GetCurrentMethod().DeclaringType );
		
		private BackupPlan _backupPlan = null;
		/// <summary>
		/// Folder UUIDs found under the plan's backupfolders directory in storage; only those also
		/// present in the plan's BackupFolderPlansByUUID are thinned, and the rest are passed over
		/// without a log line.
		/// </summary>
		private List<String> _storedBackupFolderUUIDs = null;
		/// <summary>
		/// Storage location database id, used only when reporting each deleted record to the
		/// server.
		/// </summary>
		private long _storageLocationId = 0;
		private BackupRecordReader _backupRecordReader = null;
		private BackupSetWriter _backupSetWriter = null;
		private BackupSetDB _backupSetDB = null;
		private ActivityLogger _activityLogger = null;
		private ArqServer _arqServer = null;
		
		public BackupRecordThinner( BackupPlan theBackupPlan,
									List<String> theStoredBackupFolderUUIDs,
									long theStorageLocationDbId,
									BackupRecordReader theBackupRecordReader,
									BackupSetWriter theBackupSetWriter,
									BackupSetDB theBackupSetDB,
									ActivityLogger theActivityLogger,
									ArqServer theArqServer )
		{
			_backupPlan = theBackupPlan;
			_storedBackupFolderUUIDs = theStoredBackupFolderUUIDs;
			_storageLocationId = theStorageLocationDbId;
			_backupRecordReader = theBackupRecordReader;
			_backupSetWriter = theBackupSetWriter;
			_backupSetDB = theBackupSetDB;
			_activityLogger = theActivityLogger;
			_arqServer = theArqServer;
		}
		
		/// <summary>
		/// Thins as of the current UTC time; ThinBackupRecordsAsOf does the actual run.
		/// </summary>
		public bool ThinBackupRecords( OpDelegate theOD, ref FError error )
		{
			return ThinBackupRecordsAsOf( DateTime.UtcNow, theOD, ref error );
		}
		
		/// <summary>
		/// Taking the time as a parameter lets the schedule be evaluated for any instant, and every
		/// interval boundary below is derived from it in UTC. Returns true when every eligible
		/// folder was handled, including when there are none.
		/// </summary>
		public bool ThinBackupRecordsAsOf( DateTime theCurrentTimeUtc, OpDelegate theOD, ref FError error )
		{
			foreach ( String bfUUID in _storedBackupFolderUUIDs ) {
				if ( _backupPlan.BackupFolderPlansByUUID.ContainsKey( bfUUID ) ) {
					BackupFolderPlan bfp = _backupPlan.BackupFolderPlansByUUID[ bfUUID ];
					
					// Folders marked SkipDuringBackup keep all their records untouched.
					if ( bfp.SkipDuringBackup ) {
						log.Info( "not thinning backup records for 'archived' folder "
							+ bfp.BackupFolderUUID + " (" + bfp.LocalPath + ")" );
						continue;
					}
					log.Info( "thinning backup records for folder "
						+ bfp.BackupFolderUUID + " (" + bfp.LocalPath + ")" );
					// A failure in one folder ends the whole run, so later folders are not
					// thinned, while folders already thinned keep their deletions.
					if ( !ThinBackupRecordsArq5StyleForBackupFolderPlan( bfp, theCurrentTimeUtc, theOD, ref error ) ) {
						return false;
					}
				}
			}
			return true;
		}
		
		private bool ThinBackupRecordsArq5StyleForBackupFolderPlan( BackupFolderPlan theBFP, DateTime theDateUtc, OpDelegate theOD, ref FError error )
		{
			// Paths come newest first from the local backup set database.
			List<String> backupRecordRelativePaths = _backupSetDB.ReverseChronoBackupRecordRelativePathsForBackupFolderUUID( theBFP.BackupFolderUUID, true, ref error );
			if ( backupRecordRelativePaths == null ) {
				return false;
			}
			
			List<BackupRecord> brs = new List<BackupRecord>();
			foreach ( String brRelPath in backupRecordRelativePaths ) {
				// Every record must load; a single unreadable record aborts this folder before
				// anything is deleted.
				BackupRecord br = _backupRecordReader.BackupRecordWithRelativePath( brRelPath, theOD, ref error );
				if ( br == null ) {
					return false;
				}
				brs.Add( br );
			}
			
			log.Debug( "thinBackupRecords start: " + brs.Count.ToString() + " backup record(s)" );
			// With no records there is nothing to keep or delete, and the Oldest/Newest lookups
			// below are only reached with at least one record.
			if ( brs.Count == 0 ) {
				log.Debug( "thinnedBackupRecordsFromList: list is empty" );
				return true;
			}
			
			BackupRecordList brl = new BackupRecordList( brs );
			
			// Only logged here; each tier method looks up the oldest date again to know when to
			// stop walking back.
			DateTime oldestDate = brl.OldestBackupRecord().CreationDateUtc;
			log.Info( "oldest backup record is " + oldestDate.ToString() );
			// Reference list both for the change test and for choosing what to delete; the kept
			// list is compared to it element by element.
			List<String> originalBackupRecordRelativePaths = brl.ReverseChronoBackupRecordRelativePaths();
			
			List<String> mergedBackupRecordRelativePaths = new List<String>();
			
			// merge all dates between start of this hour and right now, inclusive of start of hour
			log.Info( "current time zone: " + TimeZone.CurrentTimeZone.ToString() );
			log.Info( "current time: " + theDateUtc.ToString( "G" ) );
			// Truncates to the hour in UTC, e.g. 14:37:12 becomes 14:00:00, and every record from
			// then up to now is kept.
			DateTime beginningOfThisHour = new DateTime( theDateUtc.Year, theDateUtc.Month, theDateUtc.Day, theDateUtc.Hour, 0, 0, DateTimeKind.Utc );
			mergedBackupRecordRelativePaths.AddRange( brl.ReverseChronoBackupRecordRelativePathsBetween( beginningOfThisHour, theDateUtc ) );
			log.Info( "keeping all backup records since the top of the hour (" + beginningOfThisHour.ToString( "G" ) + "): " + mergedBackupRecordRelativePaths.Count.ToString() + " backup record(s)" );
			
			// ensure newest path is in list
			if ( !mergedBackupRecordRelativePaths.Contains( brl.NewestBackupRecord().RelativePath() ) ) {
				// The newest record is kept even when it predates this hour, e.g. when the last
				// backup ran yesterday, and it goes first so the list stays newest first.
				mergedBackupRecordRelativePaths.Insert( 0, brl.NewestBackupRecord().RelativePath() );
				log.Info( "keeping current newest backup record to front of list: " + brl.NewestBackupRecord().CreationDateUtc.ToString( "G" ) );
			}
			
			// Each tier returns only paths not already kept and reports through its out date where
			// its walk stopped; that date becomes the end of the next, coarser tier.
			List<String> paths = HourlyBackupRecordRelativePathsTo( beginningOfThisHour, brl, mergedBackupRecordRelativePaths, out DateTime outDate5 );
			mergedBackupRecordRelativePaths.AddRange( paths );
			log.Info( "keeping " + paths.Count.ToString() + " hourly backup record(s) between " + outDate5.ToString( "G" ) + " and " + beginningOfThisHour.ToString( "G" ) );
			
			paths = DailyBackupRecordRelativePathsTo( outDate5, brl, mergedBackupRecordRelativePaths, out DateTime outDate4 );
			mergedBackupRecordRelativePaths.AddRange( paths );
			log.Info( "keeping " + paths.Count.ToString() + " daily backup record(s) between " + outDate4.ToString( "G" ) + " and " + outDate5.ToString( "G" ) );
			
			paths = WeeklyBackupRecordRelativePathsTo( outDate4, brl, mergedBackupRecordRelativePaths, out DateTime outDate3 );
			mergedBackupRecordRelativePaths.AddRange( paths );
			log.Info( "keeping " + paths.Count.ToString() + " weekly backup record(s) between " + outDate3.ToString( "G" ) + " and " + outDate4.ToString( "G" ) );
			
			paths = MonthlyBackupRecordRelativePathsTo( outDate3, brl, mergedBackupRecordRelativePaths, out DateTime outDate2 );
			mergedBackupRecordRelativePaths.AddRange( paths );
			log.Info( "keeping " + paths.Count.ToString() + " monthly backup record(s) between " + outDate2.ToString( "G" ) + " and " + outDate3.ToString( "G" ) );
			
			// SequenceEqual compares order as well as content, so an unchanged folder matches only
			// because the kept list comes out newest first like the original; a list with the same
			// paths in another order still takes this branch, where no record ends up deleted.
			if ( !mergedBackupRecordRelativePaths.SequenceEqual( originalBackupRecordRelativePaths ) ) {
				log.Info( "backup record list modified: YES" );
				log.Info( "thinning from " + originalBackupRecordRelativePaths.Count.ToString() + " to " + mergedBackupRecordRelativePaths.Count.ToString() + " backup record(s): original list = " + String.Join( ", ", originalBackupRecordRelativePaths ) + "; condensed list = " + String.Join( ", ", mergedBackupRecordRelativePaths ) );
				
				// Records are deleted before unreferenced data is purged, and the purge only runs
				// once every deletion succeeded.
				if ( !DeleteBackupRecordsWithRelativePathsFromArrayNotInArray( originalBackupRecordRelativePaths, mergedBackupRecordRelativePaths, brl, theOD, ref error ) ) {
					return false;
				}
				
				// One summary line per changed folder goes to the activity log, written only after
				// all deletions succeeded.
				_activityLogger.WriteLine( "Retention: " + theBFP.Name + ": Condensed backup record list from " + originalBackupRecordRelativePaths.Count.ToString() + " to " + mergedBackupRecordRelativePaths.Count.ToString() + " backup record(s)" );
				
				if ( !_backupSetWriter.DeleteUnreferencedData( false, _activityLogger, theOD, ref error ) ) {
					return false;
				}
			}
			else {
				log.Info( "backup record list modified: NO" );
				_activityLogger.WriteLine( "Retention: " + theBFP.Name + ": Did not modify backup record list." );
			}
			
			return true;
		}
		
		// MARK: Private
		
		private List<String> HourlyBackupRecordRelativePathsTo( DateTime theTopOfHourUtc, BackupRecordList theBRL, List<String> theAlreadyKeptPaths, out DateTime outDate )
		{
			// Walks back one hour at a time from the top of the hour for RetainHours hours,
			// keeping the newest record in each hour. Example with RetainHours 3 and top 14:00:
			// hours 13–14, 12–13 and 11–12 are checked and outDate is 11:00.
			List<String> ret = new List<String>();
			
			log.Info( "retaining hourly backup records for " + _backupPlan.RetainHours.ToString() + " hour(s)" );
			
			DateTime endOfOuterInterval = theTopOfHourUtc;
			DateTime oldestBackupRecordDate = theBRL.OldestBackupRecord().CreationDateUtc;
			for ( int i = 0; i < _backupPlan.RetainHours; i++ ) {
				// Once an interval's end is at or before the oldest record no older interval can
				// hold one, so the walk stops early and outDate is that end rather than the full
				// span.
				if ( endOfOuterInterval <= oldestBackupRecordDate ) {
					log.Info( "hourly: reached oldest backup record (" + oldestBackupRecordDate.ToString( "G" ) + "); stopping after " + i.ToString() + " of " + _backupPlan.RetainHours.ToString() + " hour(s)" );
					break;
				}
				
				DateTime beginOfInnerInterval = endOfOuterInterval.AddHours( -1 );
				
				BackupRecord br = theBRL.NewestBackupRecordBetween( beginOfInnerInterval, endOfOuterInterval );
				if ( br == null ) {
					log.Info( "hourly " + beginOfInnerInterval.ToString( "G" ) + " - " + endOfOuterInterval.ToString( "G" ) + ": no backup record found" );
				}
				else {
					// Records already kept, such as the newest one, are not added a second time.
					if ( theAlreadyKeptPaths.Contains( br.RelativePath() ) ) {
						log.Info( "hourly " + beginOfInnerInterval.ToString( "G" ) + " - " + endOfOuterInterval.ToString( "G" ) + ": already keeping " + br.CreationDateUtc.ToString( "G" ) );
					}
					else {
						ret.Add( br.RelativePath() );
						log.Info( "hourly " + beginOfInnerInterval.ToString( "G" ) + " - " + endOfOuterInterval.ToString( "G" ) + ": keeping backup record " + br.CreationDateUtc.ToString( "G" ) );
					}
				}
				
				// Intervals are contiguous: each new one ends where the previous one began.
				endOfOuterInterval = beginOfInnerInterval;
			}
			
			outDate = endOfOuterInterval;
			return ret;
		}
		
		/// <summary>
		/// Walks back by calendar days from where the hourly tier stopped, for RetainDays days,
		/// keeping the newest record per day.
		/// </summary>
		private List<String> DailyBackupRecordRelativePathsTo( DateTime theBeginningHourlyBackupsRange, BackupRecordList theBRL, List<String> theAlreadyKeptPaths, out DateTime outDate )
		{
			List<String> ret = new List<String>();
			
			DateTime endOfOuterInterval = theBeginningHourlyBackupsRange;
			DateTime beginOfInnerInterval;
			// A start that is not midnight makes the first interval a partial day back to that
			// day's midnight, e.g. a start at 11:00 gives 00:00–11:00; later intervals are whole
			// days.
			if ( ( endOfOuterInterval.Hour != 0 ) || ( endOfOuterInterval.Minute != 0 ) || ( endOfOuterInterval.Second != 0 ) ) {
				log.Debug( "theBeginningHourlyBackupsRange wasn't midnight: " + theBeginningHourlyBackupsRange.ToString( "G" ) );
				beginOfInnerInterval = new DateTime( endOfOuterInterval.Year, endOfOuterInterval.Month, endOfOuterInterval.Day, 0, 0, 0, DateTimeKind.Utc );
			}
			else {
				log.Debug( "theBeginningHourlyBackupsRange was midnight; using previous midnight as first starting point" );
				// A start already at midnight would give an empty first interval, so the whole
				// previous day is used instead.
				beginOfInnerInterval = theBeginningHourlyBackupsRange.AddDays( -1 );
			}
			
			DateTime oldestDate = theBRL.OldestBackupRecord().CreationDateUtc;
			for ( int i = 0; i < _backupPlan.RetainDays; i++ ) {
				if ( endOfOuterInterval <= oldestDate ) {
					log.Info( "daily: reached oldest backup record (" + oldestDate.ToString( "G" ) + "); stopping after " + i.ToString() + " of " + _backupPlan.RetainDays.ToString() + " day(s)" );
					break;
				}
				
				BackupRecord br = theBRL.NewestBackupRecordBetween( beginOfInnerInterval, endOfOuterInterval );
				if ( br == null ) {
					log.Info( "daily " + beginOfInnerInterval.ToString( "G" ) + " - " + endOfOuterInterval.ToString( "G" ) + ": no backup record found" );
				}
				else {
					if ( theAlreadyKeptPaths.Contains( br.RelativePath() ) ) {
						log.Info( "daily " + beginOfInnerInterval.ToString( "G" ) + " - " + endOfOuterInterval.ToString( "G" ) + ": already keeping backup record " + br.CreationDateUtc.ToString( "G" ) );
					}
					else {
						ret.Add( br.RelativePath() );
						log.Info( "daily " + beginOfInnerInterval.ToString( "G" ) + " - " + endOfOuterInterval.ToString( "G" ) + ": keeping backup record " + br.CreationDateUtc.ToString( "G" ) );
					}
				}
				
				endOfOuterInterval = beginOfInnerInterval;
				// Each later interval is one whole day ending where the previous began.
				beginOfInnerInterval = endOfOuterInterval.AddDays( -1 );
			}
			
			outDate = endOfOuterInterval;
			return ret;
		}
		
		/// <summary>
		/// Walks back by weeks from where the daily tier stopped, keeping the newest record per
		/// week, with weeks aligned to Sunday.
		/// </summary>
		private List<String> WeeklyBackupRecordRelativePathsTo( DateTime theBeginningDailyBackupsRange, BackupRecordList theBRL, List<String> theAlreadyKeptPaths, out DateTime outDate )
		{
			List<String> ret = new List<String>();
			
			DateTime endOfOuterInterval = theBeginningDailyBackupsRange;
			DateTime beginOfInnerInterval;
			if ( endOfOuterInterval.DayOfWeek != DayOfWeek.Sunday ) {
				log.Debug( "theBeginningDailyBackupsRange wasn't Sunday: " + theBeginningDailyBackupsRange.ToString( "G" ) );
				// DayOfWeek counts from Sunday as 0, so subtracting it lands on the preceding
				// Sunday, e.g. a Wednesday moves back 3 days; the time of day is kept as it is.
				beginOfInnerInterval = theBeginningDailyBackupsRange.AddDays( 0 - (int)endOfOuterInterval.DayOfWeek );
			}
			else {
				log.Debug( "theBeginningDailyBackupsRange was Sunday; using previous Sunday as first starting point" );
				// A start on Sunday moves back a whole week so the first interval is not empty.
				beginOfInnerInterval = theBeginningDailyBackupsRange.AddDays( -7 );
			}
			
			DateTime oldestDate = theBRL.OldestBackupRecord().CreationDateUtc;
			// The condition is <=, so up to RetainWeeks + 1 weeks are checked, whereas the hourly,
			// daily and monthly loops run at most their retain count.
			for ( int i = 0; i <= _backupPlan.RetainWeeks; i++ ) {
				if ( endOfOuterInterval <= oldestDate ) {
					log.Info( "weekly: reached oldest backup record (" + oldestDate.ToString( "G" ) + "); stopping after " + i.ToString() + " of " + _backupPlan.RetainWeeks.ToString() + " week(s)" );
					break;
				}
				
				BackupRecord br = theBRL.NewestBackupRecordBetween( beginOfInnerInterval, endOfOuterInterval );
				if ( br == null ) {
					log.Info( "weekly " + beginOfInnerInterval.ToString( "G" ) + " - " + endOfOuterInterval.ToString( "G" ) + ": no backup record found" );
				}
				else {
					if ( theAlreadyKeptPaths.Contains( br.RelativePath() ) ) {
						log.Info( "weekly " + beginOfInnerInterval.ToString( "G" ) + " - " + endOfOuterInterval.ToString( "G" ) + ": already keeping backup record " + br.CreationDateUtc.ToString( "G" ) );
					}
					else {
						ret.Add( br.RelativePath() );
						log.Info( "weekly " + beginOfInnerInterval.ToString( "G" ) + " - " + endOfOuterInterval.ToString( "G" ) + ": keeping backup record " + br.CreationDateUtc.ToString( "G" ) );
					}
				}
				
				endOfOuterInterval = beginOfInnerInterval;
				beginOfInnerInterval = endOfOuterInterval.AddDays( -7 );
			}
			
			outDate = endOfOuterInterval;
			return ret;
		}
		
		/// <summary>
		/// Walks back by calendar months from where the weekly tier stopped, for RetainMonths
		/// months, keeping the newest record per month.
		/// </summary>
		private List<String> MonthlyBackupRecordRelativePathsTo( DateTime theBeginningWeeklyBackupsRange, BackupRecordList theBRL, List<String> theAlreadyKeptPaths, out DateTime outDate )
		{
			List<String> ret = new List<String>();
			
			DateTime endOfOuterInterval = theBeginningWeeklyBackupsRange;
			DateTime beginOfInnerInterval;
			if ( endOfOuterInterval.Day > 1 ) {
				log.Debug( "theBeginningWeeklyBackupsRange wasn't day 1: " + theBeginningWeeklyBackupsRange.ToString( "G" ) );
				// Moves to day 1 of the same month, e.g. the 17th goes back 16 days; the time of
				// day is kept.
				beginOfInnerInterval = endOfOuterInterval.AddDays( 1 - endOfOuterInterval.Day );
			}
			else {
				log.Debug( "theBeginningWeeklyBackupsRange was day 1; using previous day 1 as first starting point" );
				// From day 1 the previous month's day 1 is used, so the first interval spans a
				// full month.
				beginOfInnerInterval = endOfOuterInterval.AddMonths( -1 );
			}
			
			DateTime oldestDate = theBRL.OldestBackupRecord().CreationDateUtc;
			for ( int i = 0; i < _backupPlan.RetainMonths; i++ ) {
				if ( endOfOuterInterval <= oldestDate ) {
					log.Info( "monthly: reached oldest backup record (" + oldestDate.ToString( "G" ) + "); stopping after " + i.ToString() + " of " + _backupPlan.RetainMonths.ToString() + " month(s)" );
					break;
				}
				
				BackupRecord br = theBRL.NewestBackupRecordBetween( beginOfInnerInterval, endOfOuterInterval );
				if ( br == null ) {
					log.Info( "monthly " + beginOfInnerInterval.ToString( "G" ) + " - " + endOfOuterInterval.ToString( "G" ) + ": no backup record found" );
				}
				else {
					if ( theAlreadyKeptPaths.Contains( br.RelativePath() ) ) {
						log.Info( "monthly " + beginOfInnerInterval.ToString( "G" ) + " - " + endOfOuterInterval.ToString( "G" ) + ": already keeping backup record " + br.CreationDateUtc.ToString( "G" ) );
					}
					else {
						ret.Add( br.RelativePath() );
						log.Info( "monthly " + beginOfInnerInterval.ToString( "G" ) + " - " + endOfOuterInterval.ToString( "G" ) + ": keeping backup record " + br.CreationDateUtc.ToString( "G" ) );
					}
				}
				
				endOfOuterInterval = beginOfInnerInterval;
				// The boundary stays on day 1, so each later interval is one whole calendar month.
				beginOfInnerInterval = endOfOuterInterval.AddMonths( -1 );
			}
			
			outDate = endOfOuterInterval;
			return ret;
		}
		
		/// <summary>
		/// Deletes every original path absent from the condensed list, in the original newest-first
		/// order. A failure stops the loop and returns false, and records deleted before it stay
		/// deleted.
		/// </summary>
		private bool DeleteBackupRecordsWithRelativePathsFromArrayNotInArray( List<String> theOriginalRelativePaths, List<String> theCondensedRelativePaths, BackupRecordList theBRL, OpDelegate theOD, ref FError error )
		{
			for ( int i = 0; i < theOriginalRelativePaths.Count; i++ ) {
				String brPath = theOriginalRelativePaths[ i ];
				if ( theCondensedRelativePaths.Contains( brPath ) ) {
					continue;
				}
				
				// The record is looked up before deletion because its date and folder UUID are
				// needed for the server notification afterwards.
				BackupRecord br = theBRL.BackupRecordWithRelativePath( brPath );
				log.Info( "deleting backup record " + br.CreationDateUtc.ToString( "G" ) );
				if ( !_backupSetWriter.DeleteBackupRecordWithRelativePath( brPath, theOD, ref error ) ) {
					return false;
				}
				
				// The server is told only after the backup set writer reports success for this
				// record.
				_arqServer.BackupRecordWasDeleted( _storageLocationId, _backupPlan.PlanUUID, br.BackupFolderUUID, br.CreationDateUtc );
			}
			return true;
		}
	}
}
