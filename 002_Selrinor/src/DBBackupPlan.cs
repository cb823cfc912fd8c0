/*
 * Converts backup plans between rows of the backup_plans table and BackupPlan objects. The read
 * path pulls each column from a result set, splits the newline-joined lists, parses the JSON
 * columns and decrypts the three stored secrets. The save path reverses this: it encrypts the
 * secrets, joins the lists and serializes the JSON, then runs an UPDATE when the plan already has
 * a database id and an INSERT otherwise. Both paths load a PasswordCryptor from file first and
 * give up with null if that fails. Failures are reported through the ref FError, with null as the
 * return value.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Selrinor
{
	/// <summary>
	/// Stateless static helpers; every method reports failure by returning null and setting the ref
	/// error rather than by throwing.
	/// </summary>
	public class DBBackupPlan
	{
		/// <summary>
		/// Logger keyed to the declaring type; used only to record caught exceptions at debug
		/// level.
		/// </summary>
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Domain string attached to every FError this class creates itself; errors passed up from
		/// the result set, cryptor or database keep their own domain.
		/// </summary>
		public static string GetErrorDomain()
		{
			return "DBBackupPlanErrorDomain";
		}

		/// <summary>
		/// Builds a BackupPlan from the current row of rs, returning null with error set if any
		/// checked column read, decryption or parse fails.
		/// </summary>
		public static BackupPlan BackupPlanWithResultSet(ArqResultSet rs, ref FError error)
		{
			try {
				// One cryptor per call, used to decrypt the SMB password, the encryption password
				// and the email report password.
				PasswordCryptor cryptor = PasswordCryptor.NewFromFile (ref error);
				if (cryptor == null) {
					return null;
				}
		
				bool active = rs.GetBoolForColumn ("active");

				// GetDateForColumn yields a nullable date; a null column makes .Value throw, which
				// lands in the catch below as an error with code -1.
				DateTime createdTime = rs.GetDateForColumn ("created_time").Value;
				DateTime updatedTime = rs.GetDateForColumn ("updated_time").Value;
				long id;
				if (!rs.GetLongForColumn ("id", out id, ref error)) {
					return null;
				}
				long storageLocationId;
				if (!rs.GetLongForColumn ("storage_location_id", out storageLocationId, ref error)) {
					return null;
				}
				string blobStorageClass;
				if (!rs.GetStringForColumn("blob_storage_class", out blobStorageClass, ref error)) {
					return null;
				}
				int filesOption;
				if (!rs.GetIntForColumn("files_option", out filesOption, ref error)) {
					return null;
				}

				List<string> selectedKeys = null;
				string selectedKeysStr;
				if (!rs.GetStringForColumn("selected_keys", out selectedKeysStr, ref error)) {
					return null;
				}
				// Three cases: a null column leaves selectedKeys null, an empty string gives an
				// empty list, and anything else is split on newlines. SaveBackupPlan writes null
				// for a null list and "" for an empty one, so the distinction survives a round
				// trip.
				if (selectedKeysStr != null) {
					selectedKeys = new List<string> ();
					if (selectedKeysStr.Length > 0) {
						var splitKeys = new List<string> (selectedKeysStr.Split('\n'));
						foreach (var key in splitKeys) {
							string keyToAdd = key;
							// The literal is two backslashes, so this matches keys beginning with
							// a UNC-style prefix.
							if (key.StartsWith ("\\\\")) {
								var singleBackslashedPath = key.Split (':');
								// Only keys with exactly one colon are rewritten, and only the
								// part before the colon. Example: "\\host\share:sub" splits into
								// "\\host\share" and "sub", giving "//host/share:sub". Keys with
								// no colon or several colons are kept as read.
								if (singleBackslashedPath.Length == 2) {
									keyToAdd = singleBackslashedPath [0].Replace ("\\", "/") + ":" + singleBackslashedPath [1];
								}
							}
							selectedKeys.Add (keyToAdd);
						}
					}
				}

				string smbPath;
				if (!rs.GetStringForColumn("smb_path", out smbPath, ref error)) {
					return null;
				}
				string smbUsername;
				if (!rs.GetStringForColumn("smb_username", out smbUsername, ref error)) {
					return null;
				}
				string smbPassword;
				if (!rs.GetStringForColumn("smb_password", out smbPassword, ref error)) {
					return null;
				}
				// Only a non-null stored value is decrypted; a null column stays null. A failed
				// decryption returns null, leaving the cryptor's error in error.
				if (smbPassword != null) {
					smbPassword = cryptor.Decrypt (smbPassword, ref error);
					if (smbPassword == null) {
						return null;
					}
				}

				List<string> excludeRules = null;
				string excludeRulesStr;
				if (!rs.GetStringForColumn("exclude_rules", out excludeRulesStr, ref error)) {
					return null;
				}
				// A null column leaves excludeRules null; otherwise the text is split on newlines,
				// so an empty string yields a list holding one empty string.
				if (excludeRulesStr != null) {
					excludeRules = new List<string> (rs.GetStringForColumn ("exclude_rules").Split('\n'));
				}
				
				string encryptionPassword;
				if (!rs.GetStringForColumn("encryption_password", out encryptionPassword, ref error)) {
					return null;
				}
				if (encryptionPassword != null) {
					encryptionPassword = cryptor.Decrypt (encryptionPassword, ref error);
					if (encryptionPassword == null) {
						return null;
					}
				}
				
				// Unlike the transfer rate and email report, which stay null when their column is
				// null, the schedule defaults to an empty dictionary.
				Dictionary<string, object> schedule = new Dictionary<string, object>();
				string scheduleJson;
				if (!rs.GetStringForColumn("schedule_json", out scheduleJson, ref error)) {
					return null;
				}
				if (scheduleJson != null) {
					schedule = JsonConvert.DeserializeObject<Dictionary<string, object>> (scheduleJson);
				}
				
				bool retainAll;
				if (!rs.GetBoolForColumn("retain_all", out retainAll, ref error)) {
					return null;
				}
				int retainHours;
				if (!rs.GetIntForColumn("retain_hours", out retainHours, ref error)) {
					return null;
				}
				int retainDays;
				if (!rs.GetIntForColumn("retain_days", out retainDays, ref error)) {
					return null;
				}
				int retainWeeks;
				if (!rs.GetIntForColumn("retain_weeks", out retainWeeks, ref error)) {
					return null;
				}
				int retainMonths;
				if (!rs.GetIntForColumn("retain_months", out retainMonths, ref error)) {
					return null;
				}
				bool useAPFSSnapshots;
				if (!rs.GetBoolForColumn("use_apfs_snapshots", out useAPFSSnapshots, ref error)) {
					return null;
				}
				bool keepDeletedFiles;
				if (!rs.GetBoolForColumn("keep_deleted_files", out keepDeletedFiles, ref error)) {
					return null;
				}
				bool wakeForBackup;
				if (!rs.GetBoolForColumn("wake_for_backup", out wakeForBackup, ref error)) {
					return null;
				}
				bool preventSleep;
				if (!rs.GetBoolForColumn("prevent_sleep", out preventSleep, ref error)) {
					return null;
				}
				bool notifyOnError;
				if (!rs.GetBoolForColumn("notify_on_error", out notifyOnError, ref error)) {
					return null;
				}
				bool notifyOnSuccess;
				if (!rs.GetBoolForColumn("notify_on_success", out notifyOnSuccess, ref error)) {
					return null;
				}
				
				string transferRateJson;
				if (!rs.GetStringForColumn("transfer_rate_json", out transferRateJson, ref error)) {
					return null;
				}
				Dictionary<string, object> transferRateJSON = null;
				if (transferRateJson != null) {
					transferRateJSON = JsonConvert.DeserializeObject<Dictionary<string, object>> (transferRateJson);
				}

				string excludedNetworkInterfacesJSON;
				if (!rs.GetStringForColumn("excluded_network_interfaces", out excludedNetworkInterfacesJSON, ref error)) {
					return null;
				}

				List<ArqNetworkInterface> excludedNetworkInterfaces = new List<ArqNetworkInterface> ();
				// The column holds a JSON array of string-to-string objects, the shape
				// SaveBackupPlan writes from each interface's ToJSON; each object becomes one
				// ArqNetworkInterface.
				if (excludedNetworkInterfacesJSON != null) {
					foreach (Dictionary<string, string> dict in JsonConvert.DeserializeObject<List<Dictionary<string, string>>> (excludedNetworkInterfacesJSON)) {
						excludedNetworkInterfaces.Add (new ArqNetworkInterface (dict));
					}
				}

				List<string> excludedWifiNetworkNames = new List<string> ();
				string excludedWifiNetworkNamesString;
				if (!rs.GetStringForColumn ("excluded_wifi_network_names", out excludedWifiNetworkNamesString, ref error)) {
					return null;
				}

				// A null column gives an empty list rather than null. A stored empty string gives
				// a list holding one empty string.
				if (excludedWifiNetworkNamesString != null) {
					excludedWifiNetworkNames.AddRange (excludedWifiNetworkNamesString.Split ('\n'));
				}

				string json = rs.GetStringForColumn ("email_report_json");
				Dictionary<string, object> emailReportJSON = null;
				if (json != null) {
					emailReportJSON = JsonConvert.DeserializeObject<Dictionary<string, object>> (json);
					// The stored email report keeps its password encrypted. It is decrypted here
					// and swapped into the dictionary under the same key, so callers only see
					// plaintext.
					if (emailReportJSON.ContainsKey ("password")) {
						string password = (string)emailReportJSON ["password"];
						password = cryptor.Decrypt (password, ref error);
						if (password == null) {
							return null;
						}
						emailReportJSON.Remove ("password");
						emailReportJSON.Add ("password", password);
					}
				}

				// Stays null when the column is SQL NULL, so "no alert configured" is kept apart
				// from a value of zero.
				int? noBackupsAlertDays = null;
				if (!rs.ColumnIsNull("no_backups_alert_days")) {
					noBackupsAlertDays = rs.GetIntForColumn ("no_backups_alert_days");
				}

				string name = rs.GetStringForColumn ("name");
				string uuid = rs.GetStringForColumn ("plan_uuid");
				int threadCount = rs.GetIntForColumn ("thread_count");
				bool pauseOnBattery = rs.GetBoolForColumn ("pause_on_battery");
				bool includeNewVolumes = rs.GetBoolForColumn ("include_new_volumes");
				bool useBuzhash = rs.GetBoolForColumn ("use_buzhash");
				bool skipTMExcludes = rs.GetBoolForColumn ("skip_tm_excludes");
				// Read only when the column is non-null; the checked getter can still fail, for
				// example on a value that is not numeric.
				double? budgetGB = null;
				if (!rs.ColumnIsNull ("budget_gb")) {
					double dbl;
					if (!rs.GetDoubleForColumn ("budget_gb", out dbl, ref error)) {
						return null;
					}
					budgetGB = dbl;
				}
				long cpuUsage = rs.GetLongForColumn ("cpu_usage");
				string preflightScript = rs.GetStringForColumn ("preflight_script");
				string postflightScript = rs.GetStringForColumn ("postflight_script");

				// Argument order must follow the BackupPlan constructor's parameter list exactly.
				// Several neighbouring parameters share a type, so a swap here would compile but
				// mix up settings.
				return new BackupPlan (id, active, createdTime, updatedTime, filesOption, storageLocationId, blobStorageClass,
				                      selectedKeys, smbPath, smbUsername, smbPassword, excludeRules, encryptionPassword, schedule,
				                      retainAll, retainHours, retainDays, retainWeeks, retainMonths, useAPFSSnapshots, keepDeletedFiles,
				                      wakeForBackup, preventSleep, notifyOnError, notifyOnSuccess,
				                      transferRateJSON, excludedNetworkInterfaces, excludedWifiNetworkNames, emailReportJSON, noBackupsAlertDays,
				                      name, uuid, threadCount, pauseOnBattery, includeNewVolumes, useBuzhash, skipTMExcludes, budgetGB, cpuUsage,
				                      preflightScript, postflightScript);
			} catch (Exception errInfo) {
				// Any exception in the body ends up here, including JSON parse errors and null
				// dereferences. It is logged and converted into an error in this class's domain
				// with code -1.
				log.Debug (errInfo.ToString());
				error = new FError (GetErrorDomain (), -1, errInfo.Message);
				return null;
			}
		}
	
		/// <summary>
		/// Writes the plan and returns its row id: the existing DbId after an update, or the new
		/// row id after an insert. Returns null with error set on failure.
		/// </summary>
		public static long? SaveBackupPlan(BackupPlan theBackupPlan, ArqDatabase db, ref FError error) {
			try {
				PasswordCryptor cryptor = PasswordCryptor.NewFromFile (ref error);
				if (cryptor == null) {
					return null;
				}

				// Store the excluded network interfaces as JSON, in case
				// Arq adds more supported interface types later.
				List<Dictionary<string, object>> excludedNetworkInterfaceDicts = new List<Dictionary<string, object>> ();
				// Each interface becomes a dictionary, and the whole list is serialized as one
				// JSON array, the shape that BackupPlanWithResultSet deserializes.
				foreach (ArqNetworkInterface @interface in theBackupPlan.ExcludedNetworkInterfaces) {
					excludedNetworkInterfaceDicts.Add (@interface.ToJSON ());
				}
				string excludedNetworkInterfacesJSON = JsonConvert.SerializeObject (excludedNetworkInterfaceDicts);
				
				string scheduleJSON = JsonConvert.SerializeObject (theBackupPlan.ScheduleJSON);
				string transferRatesJSON = JsonConvert.SerializeObject (theBackupPlan.TransferRateJSON);
				// The email report is copied into a new dictionary before the password is replaced
				// with its ciphertext, so the plan's own dictionary keeps the plaintext.
				Dictionary<string, object> emailReportJSONWEncryptedPassword = new Dictionary<string, object> (theBackupPlan.EmailReportJSON);
				if (emailReportJSONWEncryptedPassword.ContainsKey ("password")) {
					string encryptedPassword = cryptor.Encrypt ((string)emailReportJSONWEncryptedPassword ["password"], ref error);
					if (encryptedPassword == null) {
						return null;
					}
					emailReportJSONWEncryptedPassword.Remove ("password");
					emailReportJSONWEncryptedPassword.Add ("password", encryptedPassword);
				}
				string emailReportJSON = JsonConvert.SerializeObject (emailReportJSONWEncryptedPassword);
				
				string encryptedSmbPassword = null;
				// Null secrets are stored as null without calling the cryptor; this matches the
				// read path, which decrypts only non-null values.
				if (theBackupPlan.SMBPassword != null) {
					encryptedSmbPassword = cryptor.Encrypt (theBackupPlan.SMBPassword, ref error);
					if (encryptedSmbPassword == null) {
						return null;
					}
				}
				
				string encryptedEncryptionPassword = null;
				if (theBackupPlan.EncryptionPassword != null) {
					encryptedEncryptionPassword = cryptor.Encrypt (theBackupPlan.EncryptionPassword, ref error);
					if (encryptedEncryptionPassword == null) {
						return null;
					}
				}
				
				// A null key list is stored as NULL rather than "", so reading it back gives null
				// instead of an empty list.
				string selectedKeysAsString = null;
				if (theBackupPlan.SelectedKeys != null) {
					selectedKeysAsString = String.Join("\n", theBackupPlan.SelectedKeys);
				}
				String excludeRulesAsString = String.Join("\n", theBackupPlan.ExcludeRules);

				long lastInsertId = 0L;
				// One UTC timestamp is taken so that created_time and updated_time are identical
				// on insert. It is stored as seconds since 1970.
				DateTime now = DateTime.UtcNow;
				// With a DbId the row is updated in place. active, created_time,
				// storage_location_id, blob_storage_class and plan_uuid are not part of the
				// UPDATE, so they keep the values written when the row was inserted.
				if (theBackupPlan.DbId.HasValue) {
					List<object> vals = new List<object>(){
						(long)Dates.TimeIntervalSince1970(now),
						theBackupPlan.FilesOption,
						selectedKeysAsString,
						theBackupPlan.SMBPath,
						theBackupPlan.SMBUsername,
						encryptedSmbPassword,
						excludeRulesAsString,
						encryptedEncryptionPassword,
						scheduleJSON,
						theBackupPlan.RetainAll,
						theBackupPlan.RetainHours,
						theBackupPlan.RetainDays,
						theBackupPlan.RetainWeeks,
						theBackupPlan.RetainMonths,
						theBackupPlan.UseAPFSSnapshots,
						theBackupPlan.KeepDeletedFiles,
						theBackupPlan.WakeForBackup,
						theBackupPlan.PreventSleep,
						theBackupPlan.NotifyOnError,
						theBackupPlan.NotifyOnSuccess,
						transferRatesJSON,
						excludedNetworkInterfacesJSON,
						String.Join("\n", theBackupPlan.ExcludedWiFiNetworkNames),
						emailReportJSON,
						theBackupPlan.NoBackupsAlertDays,
						theBackupPlan.Name,
						theBackupPlan.ThreadCount,
						theBackupPlan.PauseOnBattery,
						theBackupPlan.IncludeNewVolumes,
						theBackupPlan.UseBuzhash,
						theBackupPlan.SkipTMExcludes,
						theBackupPlan.BudgetGB,
						theBackupPlan.CpuUsage,
						theBackupPlan.PreflightScript,
						theBackupPlan.PostflightScript
					};
					// The id is appended last because the WHERE id = ? placeholder comes after
					// every SET placeholder; parameters bind by position.
					vals.Add (theBackupPlan.DbId.Value);
					// On failure, the database's last error replaces anything already in error,
					// and the method returns null.
					if (!db.ExecuteUpdate ("UPDATE backup_plans  SET updated_time = ?,  files_option = ?, selected_keys = ?,  smb_path = ?, smb_username = ?, smb_password = ?,  exclude_rules = ?, encryption_password = ?, schedule_json = ?,  retain_all = ?, retain_hours = ?, retain_days = ?,  retain_weeks = ?, retain_months = ?, use_apfs_snapshots = ?, keep_deleted_files = ?, wake_for_backup = ?,  prevent_sleep = ?, notify_on_error = ?, notify_on_success = ?,  transfer_rate_json = ?, excluded_network_interfaces = ?, excluded_wifi_network_names = ?,  email_report_json = ?, no_backups_alert_days = ?, name = ?,  thread_count = ?, pause_on_battery = ?,  include_new_volumes = ?, use_buzhash = ?, skip_tm_excludes = ?, budget_gb = ?, cpu_usage = ?, preflight_script = ?, postflight_script = ?  WHERE id = ?", vals)) {
						error = db.LastError ();
						return null;
					}
					// An update creates no new row, so the existing id is returned as the result.
					lastInsertId = theBackupPlan.DbId.Value;
				} else {
					// Values bind by position to the INSERT column list below. New plans always
					// start active (1), with created and updated times both set to now.
					// wake_for_backup comes before keep_deleted_files here, matching the INSERT
					// column order, which differs from the order used in the UPDATE.
					List<object> vals = new List<object>(){
						1,
						Dates.TimeIntervalSince1970(now),
						Dates.TimeIntervalSince1970(now),
						theBackupPlan.StorageLocationDbId,
						theBackupPlan.BlobStorageClass == null ? null : theBackupPlan.BlobStorageClass,
						theBackupPlan.FilesOption,
						selectedKeysAsString,
						theBackupPlan.SMBPath,
						theBackupPlan.SMBUsername,
						encryptedSmbPassword,
						excludeRulesAsString,
						encryptedEncryptionPassword,
						scheduleJSON,
						theBackupPlan.RetainAll,
						theBackupPlan.RetainHours,
						theBackupPlan.RetainDays,
						theBackupPlan.RetainWeeks,
						theBackupPlan.RetainMonths,
						theBackupPlan.UseAPFSSnapshots,
						theBackupPlan.WakeForBackup,
						theBackupPlan.KeepDeletedFiles,
						theBackupPlan.PreventSleep,
						theBackupPlan.NotifyOnError,
						theBackupPlan.NotifyOnSuccess,
						transferRatesJSON,
						excludedNetworkInterfacesJSON,
						String.Join("\n", theBackupPlan.ExcludedWiFiNetworkNames),
						emailReportJSON,
						theBackupPlan.NoBackupsAlertDays,
						theBackupPlan.Name,
						theBackupPlan.PlanUUID,
						theBackupPlan.ThreadCount,
						theBackupPlan.PauseOnBattery,
						theBackupPlan.IncludeNewVolumes,
						theBackupPlan.UseBuzhash,
						theBackupPlan.SkipTMExcludes,
						theBackupPlan.BudgetGB,
						theBackupPlan.CpuUsage,
						theBackupPlan.PreflightScript,
						theBackupPlan.PostflightScript
					};
					if (!db.ExecuteUpdate ("INSERT INTO backup_plans ( active, created_time, updated_time,  storage_location_id, blob_storage_class, files_option, selected_keys,  smb_path, smb_username, smb_password,  exclude_rules, encryption_password, schedule_json,  retain_all, retain_hours, retain_days,  retain_weeks, retain_months, use_apfs_snapshots, wake_for_backup, keep_deleted_files,  prevent_sleep, notify_on_error, notify_on_success,  transfer_rate_json, excluded_network_interfaces, excluded_wifi_network_names,  email_report_json, no_backups_alert_days, name,  plan_uuid, thread_count, pause_on_battery,  include_new_volumes, use_buzhash, skip_tm_excludes, budget_gb, cpu_usage, preflight_script, postflight_script )  VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)", vals)) {

						error = db.LastError ();
						return null;
					}
					// Read straight after the insert so it reflects the row just written on this
					// connection.
					lastInsertId = db.LastInsertRowId;
				}

				return lastInsertId;
			} catch (Exception errInfo) {
				// Same handling as the read path: log the exception at debug level, then turn it
				// into a -1 error in this class's domain.
				log.Debug (errInfo.ToString());
				error = new FError (GetErrorDomain (), -1, errInfo.Message);
				return null;
			}
		}
}
}
