/*
 * Cleans a backup set's local cache after it has been left alone for a quiet period, with each
 * backup set keyed by storage location database id and UUID. A cache miss, a finished backup or
 * agent startup arms one delayed task per key. When that task fires it either waits again, because
 * the key was touched recently or a restore is running, or it clears the key and calls
 * RunForStorageLocationDbId. That run may trim treepack files using the backup set's SQLite
 * database, records itself in a shared JSON file, then deletes pack directories. theLock guards
 * the timer state and lastRunsLock guards the JSON file.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
	// Once a backup set's cache has been quiet for a while (and no restore is running), frees
	// cached pack dirs: blobpacks and largeblobpacks always, treepacks too when the backup set
	// is no longer active. For an active backup set it also deletes cached treepacks the next
	// backup doesn't need and that weren't used in the last 48 hours. Runs are recorded per
	// backup set in a JSON file.
	public class CacheCleanupJob
	{
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Set by SetArqServerAndAgent and read under theLock. While it is null, BackupSetIsActive
		/// treats every backup set as active.
		/// </summary>
		private static ArqServer _arqServer;
		/// <summary>
		/// Held weakly so this static field doesn't keep the agent reachable. Readers check Target,
		/// and treat a collected agent like no agent: no restore or backup checks.
		/// </summary>
		private static WeakReference _agent;
		private static readonly object theLock = new object();
		/// <summary>
		/// Time of the latest request per key. A timer that fires compares it with
		/// QuietPeriodSeconds to decide whether to run or wait longer.
		/// </summary>
		private static readonly Dictionary<string, DateTime> lastRequestedByKey = new Dictionary<string, DateTime>();
		/// <summary>
		/// A key stays here from arming until its run starts or its task throws. Requests made
		/// meanwhile only refresh lastRequestedByKey instead of starting a second timer.
		/// </summary>
		private static readonly HashSet<string> armedKeys = new HashSet<string>();
		private static readonly object lastRunsLock = new object();

		/// <summary>
		/// 8 hours, which is 28800 seconds.
		/// </summary>
		private const double QuietPeriodSeconds = 3600 * 8;
		/// <summary>
		/// 48 hours, which is 172800 seconds. An unneeded treepack file must have been idle this
		/// long before it is deleted.
		/// </summary>
		private const double UnneededTreepackMinIdleSeconds = 3600 * 48;
		private const int BackupSetDBBusyTimeoutMillis = 1000;
		/// <summary>
		/// Counted in deletion candidates, not in files scanned. The first check happens just
		/// before the 200th candidate would be deleted.
		/// </summary>
		private const int UnneededTreepackRecheckInterval = 200;
		/// <summary>
		/// latest takes, for each backup folder, its newest readable backup record and its newest
		/// readable complete one. UNION removes the duplicate when both are the same record.
		/// reachable then follows tree_tree_refs recursively from those records' root trees, and
		/// UNION also stops the recursion from revisiting trees. The result has one row per pack
		/// file, with tree count and total length. NeededTreepackPaths reads only the pack_file_id
		/// column.
		/// </summary>
		public const string TreesNeededByNextBackupByPackFileSQL =
			"WITH RECURSIVE latest(id) AS ( " +
			"    SELECT br.id FROM backup_records br " +
			"    WHERE br.unreadable = 0 " +
			"    AND br.date_created = (SELECT MAX(date_created) FROM backup_records WHERE backup_folder_uuid = br.backup_folder_uuid AND unreadable = 0) " +
			"    UNION " +
			"    SELECT br.id FROM backup_records br " +
			"    WHERE br.unreadable = 0 AND br.is_complete = 1 " +
			"    AND br.date_created = (SELECT MAX(date_created) FROM backup_records WHERE backup_folder_uuid = br.backup_folder_uuid AND unreadable = 0 AND is_complete = 1)), " +
			"reachable(tree_id) AS ( " +
			"    SELECT referred_to_tree_id FROM backup_record_tree_refs WHERE backup_record_id IN (SELECT id FROM latest) " +
			"    UNION " +
			"    SELECT ttr.referred_to_tree_id FROM tree_tree_refs ttr, reachable r WHERE ttr.referring_tree_id = r.tree_id) " +
			"SELECT t.pack_file_id, COUNT(*), SUM(t.length) " +
			"FROM reachable r CROSS JOIN trees t ON t.id = r.tree_id " +
			"GROUP BY t.pack_file_id";

		/// <summary>
		/// Both references are replaced together under theLock. Until this is called, agent checks
		/// are skipped and RunForStorageLocationDbId never trims treepacks for lack of a server.
		/// </summary>
		public static void SetArqServerAndAgent(ArqServer theArqServer, Agent theAgent)
		{
			lock (theLock) {
				_arqServer = theArqServer;
				_agent = new WeakReference(theAgent);
			}
		}

		/// <summary>
		/// For example, id 7 gives "7/&lt;uuid&gt;". QuietPeriodElapsedForKey and RecordRun split
		/// at the first slash to get back the id and the UUID.
		/// </summary>
		private static string KeyFor(long theStorageLocationDbId, string theBackupSetUUID)
		{
			return theStorageLocationDbId.ToString() + "/" + theBackupSetUUID;
		}

		// Called when a cached artifact read misses the cache.
		public static void ScheduleForStorageLocationDbId(long theStorageLocationDbId, string theBackupSetUUID)
		{
			RequestRun(theStorageLocationDbId, theBackupSetUUID, "cache miss");
		}

		// Every cache touch restarts the quiet period.
		private static void RequestRun(long theStorageLocationDbId, string theBackupSetUUID, string theReason)
		{
			// A null UUID is ignored, so no timer starts.
			if (theBackupSetUUID == null) return;
			string key = KeyFor(theStorageLocationDbId, theBackupSetUUID);
			bool needsArming = false;
			lock (theLock) {
				// The timestamp is updated even when a timer is already pending. When that timer
				// fires it sees the new time and pushes the run later.
				lastRequestedByKey[key] = DateTime.UtcNow;
				if (!armedKeys.Contains(key)) {
					armedKeys.Add(key);
					needsArming = true;
				}
			}
			// Arming happens outside the lock. ArmKey only starts a task, and that task takes
			// theLock itself.
			if (needsArming) ArmKey(key, QuietPeriodSeconds, theReason);
		}

		public static void ScheduleAfterBackup(long theStorageLocationDbId, string theBackupSetUUID)
		{
			if (theBackupSetUUID == null) return;
			string key = KeyFor(theStorageLocationDbId, theBackupSetUUID);
			bool needsArming;
			lock (theLock) {
				// Unlike RequestRun, an already armed key keeps its older timestamp. A finished
				// backup therefore never delays a pending run.
				needsArming = !armedKeys.Contains(key);
				if (needsArming) {
					armedKeys.Add(key);
					// The quiet period measures from the backup finishing.
					lastRequestedByKey[key] = DateTime.UtcNow;
				}
			}
			if (needsArming) ArmKey(key, QuietPeriodSeconds, "backup finished");
			else log.Debug("cache cleanup for " + key + " already armed; backup finished doesn't change its timing");
		}

		private static void ArmKey(string key, double theDelaySeconds, string theReason)
		{
			log.Debug("cache cleanup for " + key + " armed to run in " + theDelaySeconds.ToString("F0") + " s (" + theReason + ")");
			// Runs on the thread pool. If the delay or the cleanup throws, the key is dropped from
			// both collections so a later request can arm it again.
			Task.Run(async () => {
				try {
					await Task.Delay(TimeSpan.FromSeconds(theDelaySeconds)).ConfigureAwait(false);
					QuietPeriodElapsedForKey(key);
				}
				catch (Exception e) {
					log.Error("cache cleanup for " + key + " failed: " + e);
					lock (theLock) {
						armedKeys.Remove(key);
						lastRequestedByKey.Remove(key);
					}
				}
			});
		}

		/// <summary>
		/// For example, armed at T and touched at T+5h: the task fires at T+8h, idle is 3h (10800
		/// s), so it re-arms for 18000 s. It then fires at T+13h, exactly 8h after the touch. A key
		/// with no timestamp counts as fully idle.
		/// </summary>
		private static void QuietPeriodElapsedForKey(string key)
		{
			lock (theLock) {
				double idle;
				if (lastRequestedByKey.TryGetValue(key, out DateTime lastRequested)) {
					idle = (DateTime.UtcNow - lastRequested).TotalSeconds;
				}
				else {
					idle = QuietPeriodSeconds;
				}
				if (idle < QuietPeriodSeconds) {
					// Touched since this was armed - wait out the remaining quiet period.
					ArmKey(key, QuietPeriodSeconds - idle, "cached again " + idle.ToString("F0") + " s ago");
					return;
				}
			}
			// The key stays in armedKeys while this waits a full quiet period, so requests during
			// a restore only refresh the timestamp.
			if (_agent != null && _agent.Target is Agent a && a.RestoreInProgress) {
				ArmKey(key, QuietPeriodSeconds, "restore in progress");
				return;
			}
			// The key is cleared before the run starts. A cache touch during the run therefore
			// arms a fresh timer instead of being lost.
			lock (theLock) {
				armedKeys.Remove(key);
				lastRequestedByKey.Remove(key);
			}
			log.Debug("cache cleanup for " + key + ": quiet period elapsed; running");
			// The UUID is everything after the first slash. A key that can't be parsed is logged
			// and dropped without running.
			int slash = key.IndexOf('/');
			if (slash < 0 || !long.TryParse(key.Substring(0, slash), out long storageLocationDbId)) {
				log.Error("malformed cache cleanup key " + key);
				return;
			}
			RunForStorageLocationDbId(storageLocationDbId, key.Substring(slash + 1));
		}

		/// <summary>
		/// If there is no server or the plans can't be read, the backup set counts as active, so
		/// its treepack directories are kept. A plan matches only if it has a storage location id
		/// equal to the given one and the same UUID.
		/// </summary>
		private static bool BackupSetIsActive(long theStorageLocationDbId, string theBackupSetUUID)
		{
			ArqServer arqServer;
			lock (theLock) {
				arqServer = _arqServer;
			}
			if (arqServer == null) {
				return true;
			}
			FError error = null;
			var plans = arqServer.ActiveBackupPlans(ref error);
			if (plans == null) {
				log.Error("error reading active backup plans for cache cleanup: " + error.Description);
				return true;
			}
			foreach (BackupPlan plan in plans) {
				if (plan.PlanUUID == theBackupSetUUID && plan.StorageLocationDbId.HasValue && plan.StorageLocationDbId.Value == theStorageLocationDbId) return true;
			}
			return false;
		}

		/// <summary>
		/// A missing directory is skipped without logging. A failed delete is logged and never
		/// thrown.
		/// </summary>
		private static void RemoveCachedPackDirAtPath(string thePath)
		{
			if (!FileManager.SharedFileManager.ItemExistsAtPath(thePath)) return;
			FError error = null;
			if (!CachedFile.RemoveCacheDirAtPath(thePath, ref error)) {
				log.Error("failed to delete cached pack dir " + thePath + ": " + error.Description);
			}
			else {
				log.Info("deleted cached pack dir " + thePath);
			}
		}

		/// <summary>
		/// blobpacks and largeblobpacks are always removed. treepacks is removed only when the
		/// caller asks, which RunForStorageLocationDbId does just for inactive backup sets.
		/// </summary>
		private static void RemoveCollectiblePackDirsUnder(string theDir, bool theIncludeTreepacks)
		{
			RemoveCachedPackDirAtPath(theDir + "/blobpacks");
			RemoveCachedPackDirAtPath(theDir + "/largeblobpacks");
			if (theIncludeTreepacks) RemoveCachedPackDirAtPath(theDir + "/treepacks");
		}

		/// <summary>
		/// Each query gets a one-second command timeout. The caller owns the reader and disposes
		/// it.
		/// </summary>
		private static SQLiteDataReader ExecuteReader(SQLiteConnection theConn, string theSQL)
		{
			SQLiteCommand cmd = theConn.CreateCommand();
			cmd.CommandTimeout = 1;
			cmd.CommandText = theSQL;
			return cmd.ExecuteReader();
		}

		/// <summary>
		/// True only if the initialized table has at least one row. An empty result reads as not
		/// loaded.
		/// </summary>
		private static bool IsInitializedBackupSetDB(SQLiteConnection db)
		{
			using (SQLiteDataReader rs = ExecuteReader(db, "SELECT COUNT(*) FROM initialized")) {
				return rs.Read() && Convert.ToInt64(rs.GetValue(0)) > 0;
			}
		}

		// Paths of treepack files that are either not committed yet or hold trees the next
		// backup needs.
		private static HashSet<string> NeededTreepackPaths(SQLiteConnection db)
		{
			// pack_file_ids of trees the next backup reaches. Rows with a null pack_file_id are
			// skipped.
			var needed = new HashSet<long>();
			using (SQLiteDataReader rs = ExecuteReader(db, TreesNeededByNextBackupByPackFileSQL)) {
				while (rs.Read()) {
					if (rs.IsDBNull(0)) continue;
					needed.Add(Convert.ToInt64(rs.GetValue(0)));
				}
			}
			// The set is case-insensitive. Each path is the relative dir without its trailing
			// slash plus "/" plus the filename. For example, "/U/treepacks/ab/" and "cd" give
			// "/U/treepacks/ab/cd", which must match the relativePath built in
			// RemoveUnneededTreepacks. A pack file whose committed column is null or 0 is always
			// kept.
			var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			string sql = "SELECT pf.id, pf.committed, rd.path, pf.filename FROM pack_files pf, relative_dirs rd WHERE pf.relative_dir_id = rd.id AND rd.path LIKE '%/treepacks/%'";
			using (SQLiteDataReader rs = ExecuteReader(db, sql)) {
				while (rs.Read()) {
					if (rs.IsDBNull(2) || rs.IsDBNull(3)) continue;
					long packFileId = Convert.ToInt64(rs.GetValue(0));
					bool committed = !rs.IsDBNull(1) && Convert.ToInt64(rs.GetValue(1)) != 0;
					if (!committed || needed.Contains(packFileId)) {
						paths.Add(Convert.ToString(rs.GetValue(2)).TrimEnd('/') + "/" + Convert.ToString(rs.GetValue(3)));
					}
				}
			}
			return paths;
		}

		// Each treepack dir paired with its path relative to the backup set's files dir.
		private static List<KeyValuePair<string, string>> TreepackDirsUnderFilesDir(string theFilesDir)
		{
			// The top-level treepacks directory is listed even if it doesn't exist, because the
			// caller skips missing ones. If backupfolders can't be listed, only the top-level
			// entry is returned.
			var dirs = new List<KeyValuePair<string, string>>();
			dirs.Add(new KeyValuePair<string, string>(theFilesDir + "/treepacks", "treepacks"));
			string backupFoldersDir = theFilesDir + "/backupfolders";
			if (!FileManager.SharedFileManager.ItemExistsAtPath(backupFoldersDir)) return dirs;
			FError error = null;
			var names = FileManager.SharedFileManager.GetContentsOfDirectory(backupFoldersDir, ref error);
			if (names == null) {
				log.Error("error listing " + backupFoldersDir + ": " + error.Description);
				return dirs;
			}
			foreach (string name in names) {
				string folderName = Path.GetFileName(name);
				dirs.Add(new KeyValuePair<string, string>(backupFoldersDir + "/" + folderName + "/treepacks", "backupfolders/" + folderName + "/treepacks"));
			}
			return dirs;
		}

		// Returns false if the backup set's database couldn't be read.
		private static bool RemoveUnneededTreepacks(string theFilesDir, string theDBPath, long theStorageLocationDbId, string theBackupSetUUID, out long theDeletedCount, out long theDeletedBytes)
		{
			theDeletedCount = 0;
			theDeletedBytes = 0;
			// Returning false means RunForStorageLocationDbId records no treepack counts for this
			// run.
			if (!FileManager.SharedFileManager.ItemExistsAtPath(theDBPath)) {
				log.Info("cache cleanup: no " + theDBPath + "; not looking for unneeded treepacks");
				return false;
			}
			try {
				// Opened read-only and failing if the file is missing, so cleanup can't create or
				// change the database.
				using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + theDBPath + ";Version=3;Read Only=True;FailIfMissing=True;")) {
					conn.Open();
					using (SQLiteCommand cmd = conn.CreateCommand()) {
						// Lets reads wait up to BackupSetDBBusyTimeoutMillis for a writer's lock
						// instead of failing right away.
						cmd.CommandText = "PRAGMA busy_timeout=" + BackupSetDBBusyTimeoutMillis.ToString();
						cmd.ExecuteNonQuery();
					}
					// Exceptions from the pass, such as SQLite errors or timeouts, land in the
					// catch below and make this return false.
					return RemoveUnneededTreepacks(theFilesDir, conn, theStorageLocationDbId, theBackupSetUUID, out theDeletedCount, out theDeletedBytes);
				}
			}
			catch (Exception e) {
				log.Error("cache cleanup: error looking for unneeded treepacks in " + theDBPath + ": " + e.Message);
				return false;
			}
		}

		private static bool RemoveUnneededTreepacks(string theFilesDir, SQLiteConnection db, long theStorageLocationDbId, string theBackupSetUUID, out long theDeletedCount, out long theDeletedBytes)
		{
			theDeletedCount = 0;
			theDeletedBytes = 0;
			// A database that isn't loaded gives no trustworthy set of needed trees, so no files
			// are touched.
			if (!IsInitializedBackupSetDB(db)) {
				log.Info("cache cleanup: backupset.db for " + theBackupSetUUID + " isn't loaded; not looking for unneeded treepacks");
				return false;
			}
			DateTime started = DateTime.UtcNow;
			// The needed set is read once, at the start. Later changes to the database are noticed
			// only through the periodic recheck below.
			HashSet<string> neededPaths = NeededTreepackPaths(db);
			Agent agent = _agent != null ? _agent.Target as Agent : null;
			long keptCount = 0;
			long keptBytes = 0;
			long skippedRecent = 0;
			long errors = 0;
			int sinceRecheck = 0;
			bool abortedForActiveBackup = false;
			foreach (var dirAndRelativePath in TreepackDirsUnderFilesDir(theFilesDir)) {
				string packDir = dirAndRelativePath.Key;
				DirectoryInfo dir = new DirectoryInfo(Strings.GetLongPathPrefixed(packDir));
				if (!dir.Exists) continue;
				DirectoryInfo[] subDirs;
				try {
					subDirs = dir.GetDirectories();
				}
				catch (Exception e) {
					log.Error("error listing " + packDir + ": " + e.Message);
					errors++;
					continue;
				}
				// Only files exactly one subdirectory level below each treepacks directory are
				// considered.
				foreach (DirectoryInfo subDir in subDirs) {
					FileInfo[] files;
					try {
						files = subDir.GetFiles();
					}
					catch (Exception e) {
						log.Error("error listing " + packDir + "/" + subDir.Name + ": " + e.Message);
						errors++;
						continue;
					}
					foreach (FileInfo treeFile in files) {
						// Built in the same form NeededTreepackPaths uses, for example
						// "/U/backupfolders/F/treepacks/ab/cd".
						string relativePath = "/" + theBackupSetUUID + "/" + dirAndRelativePath.Value + "/" + subDir.Name + "/" + treeFile.Name;
						long fileLength;
						DateTime lastUsed;
						try {
							fileLength = treeFile.Length;
							DateTime lastWrite = treeFile.LastWriteTimeUtc;
							DateTime lastAccess = treeFile.LastAccessTimeUtc;
							// Last use is the later of the access time and the write time.
							lastUsed = lastAccess > lastWrite ? lastAccess : lastWrite;
						}
						catch (Exception e) {
							log.Error("error reading attributes of " + treeFile.FullName + ": " + e.Message);
							errors++;
							continue;
						}
						// Needed files are kept whatever their age.
						if (neededPaths.Contains(relativePath)) {
							keptCount++;
							keptBytes += fileLength;
							continue;
						}
						// For example, a file last used 30 hours ago has 108000 s of idle time,
						// under 172800, so it is skipped.
						if ((DateTime.UtcNow - lastUsed).TotalSeconds < UnneededTreepackMinIdleSeconds) {
							skippedRecent++;
							continue;
						}
						// On a recheck, a database that is no longer initialized or a backup now
						// running sets the flag. The flag breaks the file, subdirectory and
						// directory loops in turn.
						if (++sinceRecheck >= UnneededTreepackRecheckInterval) {
							sinceRecheck = 0;
							// Stop as soon as the backup set changes under us.
							if (!IsInitializedBackupSetDB(db) || (agent != null && agent.IsBackupRunning(theStorageLocationDbId, theBackupSetUUID))) {
								log.Info("cache cleanup: backup set " + theBackupSetUUID + " changed under us; stopping unneeded treepack pass");
								abortedForActiveBackup = true;
								break;
							}
						}
						try {
							// A failed delete is counted and skipped without adding to the deleted
							// totals.
							treeFile.Delete();
						}
						catch (Exception e) {
							log.Error("failed to delete unneeded cached treepack " + treeFile.FullName + ": " + e.Message);
							errors++;
							continue;
						}
						theDeletedCount++;
						theDeletedBytes += fileLength;
					}
					if (abortedForActiveBackup) break;
				}
				if (abortedForActiveBackup) break;
			}
			// The day count comes from 172800 / 3600 / 24 = 2.
			log.Info("cache cleanup: backup set " + theBackupSetUUID + ": deleted " + theDeletedCount.ToString() + " cached treepacks the next backup doesn't need (" + theDeletedBytes.ToString() + " bytes); kept " + keptCount.ToString() + " needed (" + keptBytes.ToString() + " bytes); skipped " + skippedRecent.ToString() + " used in the last " + (UnneededTreepackMinIdleSeconds / 3600 / 24).ToString("0.##") + " days; " + errors.ToString() + " errors; " + ((DateTime.UtcNow - started).TotalSeconds).ToString("F1") + " s" + (abortedForActiveBackup ? "; stopped early" : ""));
			// True even when the pass stopped early or hit errors, so the counts are still
			// recorded.
			return true;
		}

		/// <summary>
		/// Order matters here: decide whether the set is active, bail out if there is no files dir,
		/// trim treepacks for an active set with no backup running, record the run, then remove
		/// pack directories. Treepack directories go only for an inactive set.
		/// </summary>
		private static void RunForStorageLocationDbId(long theStorageLocationDbId, string theBackupSetUUID)
		{
			bool active = BackupSetIsActive(theStorageLocationDbId, theBackupSetUUID);
			string cacheDir = CachedFile.CacheDirForStorageLocationDbId(theStorageLocationDbId, theBackupSetUUID);
			string filesDir = cacheDir + "/files/" + theBackupSetUUID;
			if (!FileManager.SharedFileManager.ItemExistsAtPath(filesDir)) {
				log.Debug("cache cleanup for backup set " + theBackupSetUUID + ": no " + filesDir + "; nothing to do");
				return;
			}
			log.Debug("cache cleanup for backup set " + theBackupSetUUID + " (active=" + active.ToString() + ")");
			JObject extra = null;
			if (active) {
				Agent agent = _agent != null ? _agent.Target as Agent : null;
				if (agent != null && agent.IsBackupRunning(theStorageLocationDbId, theBackupSetUUID)) {
					log.Info("cache cleanup: backup of " + theBackupSetUUID + " is running; not looking for unneeded treepacks");
				}
				else {
					// The database sits beside the files dir, in the backup set's cache dir.
					bool didTrim = RemoveUnneededTreepacks(filesDir, cacheDir + "/backupset.db", theStorageLocationDbId, theBackupSetUUID, out long deletedCount, out long deletedBytes);
					if (didTrim) {
						// Treepack counts are added to the run record only when the trim pass
						// actually read the database.
						extra = new JObject();
						extra["unneededTreepacksDeletedCount"] = deletedCount;
						extra["unneededTreepacksDeletedBytes"] = deletedBytes;
					}
				}
			}
			// The run is recorded before any directories are removed, so a failure while removing
			// still leaves a record.
			RecordRun(theStorageLocationDbId, theBackupSetUUID, active, extra);
			RemoveCollectiblePackDirsUnder(filesDir, !active);
			string backupFoldersDir = filesDir + "/backupfolders";
			if (!FileManager.SharedFileManager.ItemExistsAtPath(backupFoldersDir)) return;
			FError error = null;
			var names = FileManager.SharedFileManager.GetContentsOfDirectory(backupFoldersDir, ref error);
			if (names == null) {
				log.Error("error listing " + backupFoldersDir + ": " + error.Description);
				return;
			}
			// Each backup folder has its own pack directories, cleaned with the same
			// include-treepacks rule.
			foreach (string name in names) {
				RemoveCollectiblePackDirsUnder(backupFoldersDir + "/" + Path.GetFileName(name), !active);
			}
		}

		private static string LastRunsPath()
		{
			return FenneDorConstants.Shared.ApplicationSupportDir + "/lasts/cacheCleanup.json";
		}

		// Caller must already hold lastRunsLock.
		private static JObject LockedLoadLastRuns()
		{
			string path = LastRunsPath();
			if (!FileManager.SharedFileManager.ItemExistsAtPath(path)) return new JObject();
			FError error = null;
			using (MemoryStream mem = new MemoryStream()) {
				if (!FileManager.SharedFileManager.GetContentsOfFile(path, mem, ref error)) {
					log.Error("error reading " + path + ": " + error.Description);
					return new JObject();
				}
				JObject lastRuns = JSONSerialization.JObjectWithData(mem.ToArray(), ref error);
				if (lastRuns == null) {
					log.Error("error parsing " + path + ": " + (error != null ? error.Description : "not an object"));
					return new JObject();
				}
				return lastRuns;
			}
		}

		/// <summary>
		/// Read, modify and write all happen under lastRunsLock so concurrent runs don't lose each
		/// other's entries. The entry for this key is replaced whole.
		/// </summary>
		private static void RecordRun(long theStorageLocationDbId, string theBackupSetUUID, bool theActive, JObject theExtra)
		{
			lock (lastRunsLock) {
				JObject lastRuns = LockedLoadLastRuns();
				JObject entry = new JObject();
				// Seconds since 1970, with the fractional part dropped by the cast to long.
				entry["date"] = (long)Dates.TimeIntervalSince1970(DateTime.UtcNow);
				entry["active"] = theActive;
				if (theExtra != null) entry.Merge(theExtra);
				lastRuns[KeyFor(theStorageLocationDbId, theBackupSetUUID)] = entry;
				// Drop entries whose cache dir is gone.
				foreach (var pair in lastRuns.Properties().ToList()) {
					int slash = pair.Name.IndexOf('/');
					if (slash < 0 || !long.TryParse(pair.Name.Substring(0, slash), out long dbId)) {
						lastRuns.Remove(pair.Name);
						continue;
					}
					string cacheDir = CachedFile.CacheDirForStorageLocationDbId(dbId, pair.Name.Substring(slash + 1));
					if (!FileManager.SharedFileManager.ItemExistsAtPath(cacheDir)) {
						lastRuns.Remove(pair.Name);
					}
				}
				string path = LastRunsPath();
				FError error = null;
				byte[] data = Encoding.UTF8.GetBytes(lastRuns.ToString(Formatting.Indented));
				// Write failures are only logged, and the updated history is lost for this run.
				if (!FileManager.SharedFileManager.EnsureParentPathExistsForPath(path, ref error)) {
					log.Error("error creating parent dir for " + path + ": " + error.Description);
				} else if (!FileManager.SharedFileManager.WriteDataAtomicallyToFile(Strings.GetStringByDeletingLastPathComponent(path), data, "cache cleanup last runs", path, ref error)) {
					log.Error("error writing " + path + ": " + error.Description);
				}
			}
		}

		/// <summary>
		/// Parses the file fresh on each call, under the same lock that writers use.
		/// </summary>
		public static JObject LastRunsByKey()
		{
			lock (lastRunsLock) {
				return LockedLoadLastRuns();
			}
		}

		/// <summary>
		/// Non-empty and made only of digit characters.
		/// </summary>
		private static bool IsDbIdDirName(string theName)
		{
			return theName.Length > 0 && theName.All(char.IsDigit);
		}

		// Called at agent startup: schedules a run for every cached backup set.
		public static void ScheduleForAllCachedBackupSets()
		{
			// Expects the layout backups/<dbId>/<uuid>. Each UUID entry gets a normal request, so
			// its run comes a full quiet period later at the earliest.
			string backupsParent = FenneDorConstants.Shared.ApplicationSupportDir + "/cache.noindex/backups";
			if (!FileManager.SharedFileManager.ItemExistsAtPath(backupsParent)) return;
			FError error = null;
			var dbIdDirs = FileManager.SharedFileManager.GetContentsOfDirectory(backupsParent, ref error);
			if (dbIdDirs == null) {
				log.Error("error listing " + backupsParent + ": " + error.Description);
				return;
			}
			foreach (string dbIdDir in dbIdDirs) {
				string dbIdName = Path.GetFileName(dbIdDir);
				if (!IsDbIdDirName(dbIdName)) continue;
				// The digit check above is what lets this parse be called directly.
				long storageLocationDbId = long.Parse(dbIdName);
				string uuidsDir = backupsParent + "/" + dbIdName;
				FError error2 = null;
				var uuidDirs = FileManager.SharedFileManager.GetContentsOfDirectory(uuidsDir, ref error2);
				// A failure to list one storage location's directory only skips that location.
				if (uuidDirs == null) {
					log.Error("error listing " + uuidsDir + ": " + error2.Description);
					continue;
				}
				foreach (string uuidDir in uuidDirs) {
					string uuid = Path.GetFileName(uuidDir);
					RequestRun(storageLocationDbId, uuid, "agent startup");
				}
			}
		}

		/// <summary>
		/// Deletes each storageLocations/&lt;dbId&gt; cache directory whose lookup returns null or
		/// a location that isn't active. Names that aren't all digits are left alone.
		/// </summary>
		public static void RemoveCachesForInactiveStorageLocations()
		{
			ArqServer arqServer;
			lock (theLock) {
				arqServer = _arqServer;
			}
			// Without a server there is no way to check locations, so nothing is deleted.
			if (arqServer == null) {
				log.Error("no ArqServer; skipping storage location cache sweep");
				return;
			}
			string parent = FenneDorConstants.Shared.ApplicationSupportDir + "/cache.noindex/storageLocations";
			if (!FileManager.SharedFileManager.ItemExistsAtPath(parent)) return;
			FError error = null;
			var dirs = FileManager.SharedFileManager.GetContentsOfDirectory(parent, ref error);
			if (dirs == null) {
				log.Error("error listing " + parent + ": " + error.Description);
				return;
			}
			foreach (string dir in dirs) {
				string name = Path.GetFileName(dir);
				if (!IsDbIdDirName(name)) continue;
				FError error2 = null;
				StorageLocation storageLocation = arqServer.StorageLocationWithDbId(long.Parse(name), ref error2);
				if (storageLocation == null || !storageLocation.Active) {
					string path = parent + "/" + name;
					FError error3 = null;
					if (!FileManager.SharedFileManager.RemoveItemAtPath(path, ref error3)) {
						log.Error("failed to delete cache dir for removed storage location " + path + ": " + error3.Description);
					}
					else {
						log.Info("deleted cache dir for removed storage location " + path);
					}
				}
			}
		}
	}
}
