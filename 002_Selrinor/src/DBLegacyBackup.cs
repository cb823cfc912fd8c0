/*
 * Converts rows of the legacy_backups table into LegacyBackup objects and writes LegacyBackup
 * objects back into that table. Both methods first load a PasswordCryptor from file and return
 * null if that fails. The cryptor is used for two secrets: the encryption password column and the
 * "password" entry inside the email report JSON. These are decrypted when read and encrypted when
 * saved. Saving runs an UPDATE when the object has a DbId and an INSERT otherwise, and returns the
 * row id. Failures from the cryptor or database give a null result with the ref FError set; only
 * the reader also turns thrown exceptions into an FError.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Selrinor
{
	// Legacy Backups !!!
	public class DBLegacyBackup
	{
		/// <summary>
		/// Reads the current row of rs. Returns null with error set when the cryptor cannot be
		/// loaded, a decryption fails, or any read or cast throws; thrown exceptions are caught at
		/// the bottom of the method. Flag columns are read in two ways: some through
		/// GetBoolForColumn, others as ints where any nonzero value, for example 2, counts as true.
		/// </summary>
		public static LegacyBackup LegacyBackupWithResultSet(ArqResultSet rs, ref FError error) 
		{
			try {
				PasswordCryptor pc = PasswordCryptor.NewFromFile(ref error);
				if (pc == null) {
					return null;
				}
				
				long dbId = rs.GetLongForColumn("id");
				bool active = rs.GetBoolForColumn("active");
				string computerUUID = rs.GetStringForColumn("computer_uuid");
				long storageLocationDbId = rs.GetLongForColumn("storage_location_id");
				string scheduleType = rs.GetStringForColumn("schedule_type");
				int scheduleNumberOfHours = rs.GetIntForColumn("schedule_number_of_hours");
				int scheduleMinutesAfterHour = rs.GetIntForColumn("schedule_minutes_after_hour");
				int scheduleBackupHour = rs.GetIntForColumn("schedule_backup_hour");
				int budgetEnforcementIntervalHours = rs.GetIntForColumn("budget_enforcement_interval_hours");
				int dataValidationIntervalHours = rs.GetIntForColumn("data_validation_interval_hours");
			
				bool pauseDuringWindow = rs.GetIntForColumn("pause_during_window") != 0;
				int pauseFromHour = rs.GetIntForColumn("pause_from_hour");
				int pauseToHour = rs.GetIntForColumn("pause_to_hour");
				
				// storageClass
				string storageClass = rs.GetStringForColumn("storage_class");

				// encryptionPassword
				string encryptedEncryptionPassword = rs.GetStringForColumn("encryption_password");;
				// A NULL column stays null and is not decrypted. If Decrypt returns null, the
				// whole read stops and error keeps whatever the cryptor set.
				string encryptionPassword = encryptedEncryptionPassword;
				if (encryptionPassword != null) {
					encryptionPassword = pc.Decrypt(encryptionPassword, ref error);
					if (encryptionPassword == null) {
						return null;
					}
				}
				bool preventSleep = rs.GetIntForColumn("prevent_sleep") != 0;
				bool notifyOnSuccessfulBackup = rs.GetIntForColumn("notify_on_successful_backup") != 0;
				bool thinBackups = rs.GetBoolForColumn("thin_backups");
				// max_kbps and budget_gb are nullable, so a SQL NULL becomes null instead of
				// whatever number the column getter would return.
				long? maxKBPS = null;
				if (!rs.ColumnIsNull("max_kbps")) {
					maxKBPS = rs.GetLongForColumn("max_kbps");
				}
				bool pauseOnBattery = rs.GetIntForColumn("pause_on_battery") != 0;
				double? budgetGB = null;
				if (!rs.ColumnIsNull("budget_gb")) {
					budgetGB = rs.GetDoubleForColumn("budget_gb");
				}
				string preflightScript = rs.GetStringForColumn("preflight_script");
				string postflightScript = rs.GetStringForColumn("postflight_script");
				
				// When the column is NULL, the result holds this empty dictionary rather than
				// null.
				Dictionary<string, object> emailReportJSON = new Dictionary<string, object>();
				string emailReportJSONStr = rs.GetStringForColumn("email_report_json");
				if (emailReportJSONStr != null) {
					emailReportJSON = JsonConvert.DeserializeObject<Dictionary<string, object>>(emailReportJSONStr);
					if (emailReportJSON.ContainsKey("password")) {
						// The cast requires the deserialized value to be a string; any other JSON
						// type throws, and the catch below turns that into an FError.
						string encryptedPassword = (string) emailReportJSON["password"];
						string password = pc.Decrypt(encryptedPassword, ref error);
						if (password == null) {
							return null;
						}
						// Remove then Add swaps the stored ciphertext for plaintext under the same
						// key. All other keys pass through unchanged.
						emailReportJSON.Remove("password");
						emailReportJSON.Add("password", password);
					}
				}
				
				string importActivityUUID = rs.GetStringForColumn("import_activity_uuid");
				bool foundAtInstall = rs.GetIntForColumn("found_at_install") != 0;
				
				return new LegacyBackup(dbId, active, computerUUID, storageLocationDbId, scheduleType, scheduleNumberOfHours, scheduleMinutesAfterHour, scheduleBackupHour, budgetEnforcementIntervalHours, dataValidationIntervalHours, pauseDuringWindow, pauseFromHour, pauseToHour, storageClass, encryptionPassword, preventSleep, notifyOnSuccessfulBackup, thinBackups, maxKBPS, pauseOnBattery, budgetGB, preflightScript, postflightScript, emailReportJSON, importActivityUUID, foundAtInstall);
				
			} catch (Exception e) {
				// Only the exception message is kept, under code -1 in this class's error domain.
				error = new FError(GetErrorDomain(), -1, e.Message);
				return null;
			}
		}

		/// <summary>
		/// Returns the row id that was written, or null with error set. There is no try/catch here,
		/// so exceptions such as those from JSON serialization reach the caller. theLB is never
		/// modified: a new id is returned, not stored into theLB.DbId.
		/// </summary>
		public static long? SaveLegacyBackup(LegacyBackup theLB, ArqDatabase db, ref FError error) 
		{
			PasswordCryptor pc = PasswordCryptor.NewFromFile(ref error);
			if (pc == null) {
				return null;
			}
			
			// EmailReportJSON
			var emailReportJSONCopy = new Dictionary<string, object>(theLB.EmailReportJSON);
			// Working on a copy leaves theLB.EmailReportJSON holding the plaintext password, while
			// the stored JSON gets the encrypted one.
			if (emailReportJSONCopy.ContainsKey("password")) {
				string password = (string) emailReportJSONCopy["password"];
				string encPass = pc.Encrypt(password, ref error);
				if (encPass == null) {
					return null;
				}
				emailReportJSONCopy.Remove("password");
				emailReportJSONCopy.Add("password", encPass);
			}
			// Serialized only after the swap, so the column never holds the plaintext password.
			string emailReportJSONCopyStr = JsonConvert.SerializeObject(emailReportJSONCopy);
			
			string encryptionPassword = theLB.EncryptionPassword;
			if (encryptionPassword != null) {
				encryptionPassword = pc.Encrypt(encryptionPassword, ref error);
				if (encryptionPassword == null) {
					return null;
				}
			}
			
			// Taken once so a new row's created_time and updated_time are identical.
			double now = Dates.TimeIntervalSince1970(DateTime.UtcNow);

			long dbId = 0;
			if (theLB.DbId.HasValue) {
				// Order must match the ? placeholders below: 26 column values followed by DbId for
				// the WHERE clause, 27 in all. Booleans become 1/0, and the nullable MaxKBPS and
				// BudgetGB pass through as they are.
				List<object> values = new List<object> { now,
					theLB.Active ? 1 : 0,
					theLB.ComputerUUID,
					theLB.StorageLocationDbId,
					theLB.ScheduleType,
					theLB.ScheduleNumberOfHours,
					theLB.ScheduleMinutesAfterHour,
					theLB.ScheduleBackupHour,
					theLB.ThinBackups ? 1 : 0,
					theLB.BudgetEnforcementIntervalHours,
					theLB.DataValidationIntervalHours,
					theLB.PauseDuringWindow ? 1 : 0,
					theLB.PauseFromHour,
					theLB.PauseToHour,
					theLB.StorageClass,
					encryptionPassword,
					theLB.PreventSleep ? 1 : 0,
					theLB.NotifyOnSuccessfulBackup ? 1 : 0,
					theLB.MaxKBPS,
					theLB.PauseOnBattery ? 1 : 0,
					theLB.BudgetGB,
					theLB.PreflightScript,
					theLB.PostflightScript,
					emailReportJSONCopyStr,
					theLB.ImportActivityUUID,
					theLB.FoundAtInstall ? 1 : 0,
					theLB.DbId.Value };
				// updated_time is refreshed here and created_time is left alone. A false result
				// takes the database's last error and returns null.
				if (! db.ExecuteUpdate("UPDATE legacy_backups " +
				                       " SET updated_time = ?, " +
				                       " active = ?, " +
				                       " computer_uuid = ?, " +
				                       " storage_location_id = ?, " +
				                       " schedule_type = ?, " +
				                       " schedule_number_of_hours = ?, " +
				                       " schedule_minutes_after_hour = ?, " +
				                       " schedule_backup_hour = ?, " +
				                       " thin_backups = ?, " +
				                       " budget_enforcement_interval_hours = ?, " +
				                       " data_validation_interval_hours = ?, " +
				                       " pause_during_window = ?, " +
				                       " pause_from_hour = ?, " +
				                       " pause_to_hour = ?, " +
				                       " storage_class = ?, " +
				                       " encryption_password = ?, " +
				                       " prevent_sleep = ?, " +
				                       " notify_on_successful_backup = ?, " +
				                       " max_kbps = ?, " +
				                       " pause_on_battery = ?, " +
				                       " budget_gb = ?, " +
				                       " preflight_script = ?, " +
				                       " postflight_script = ?, " +
				                       " email_report_json = ?, " +
				                       " import_activity_uuid = ?, " +
				                       " found_at_install = ? " +
				                       " WHERE id = ? ", values)) {
					error = db.LastError();
					return null;
				}
				dbId = theLB.DbId.Value;
			} 
			else {
				// ! theLB.DbId.HasValue so create a new one and save it, initializing the object with the new value.
				
				List<object> values = new List<object> {
					theLB.Active ? 1 : 0,
					now,
					now,
					theLB.ComputerUUID,
					theLB.StorageLocationDbId,
					theLB.ScheduleType,
					theLB.ScheduleNumberOfHours,
					theLB.ScheduleMinutesAfterHour,
					theLB.ScheduleBackupHour,
					theLB.ThinBackups ? 1 : 0,
					theLB.BudgetEnforcementIntervalHours,
					theLB.DataValidationIntervalHours,
					theLB.PauseDuringWindow ? 1 : 0,
					theLB.PauseFromHour,
					theLB.PauseToHour,
					theLB.StorageClass,
					encryptionPassword,
					theLB.PreventSleep ? 1 : 0,
					theLB.NotifyOnSuccessfulBackup ? 1 : 0,
					theLB.MaxKBPS,
					theLB.PauseOnBattery ? 1 : 0,
					theLB.BudgetGB,
					theLB.PreflightScript,
					theLB.PostflightScript,
					emailReportJSONCopyStr,
					theLB.ImportActivityUUID,
					theLB.FoundAtInstall ? 1 : 0 };
				// Inserts 27 columns with 27 values. Here active comes before the two timestamps,
				// unlike the update's ordering, so the value list above must be kept in step with
				// this column list.
				if (! db.ExecuteUpdate("INSERT INTO legacy_backups (" +
				                       " active, created_time, updated_time, " +
				                       " computer_uuid, storage_location_id, schedule_type, " +
				                       " schedule_number_of_hours, schedule_minutes_after_hour, schedule_backup_hour, " +
				                       " thin_backups, budget_enforcement_interval_hours, data_validation_interval_hours, " +
				                       " pause_during_window, pause_from_hour, pause_to_hour, storage_class, encryption_password, " +
				                       " prevent_sleep, notify_on_successful_backup, max_kbps, " +
				                       " pause_on_battery, budget_gb, preflight_script, postflight_script, email_report_json, import_activity_uuid, found_at_install) " +
				                       " VALUES(" +
				                       " ?, ?, ?, " +
				                       " ?, ?, ?, " +
				                       " ?, ?, ?, " +
				                       " ?, ?, ?, " +
				                       " ?, ?, ?, ?, ?, " +
				                       " ?, ?, ?, " +
				                       " ?, ?, ?, ?, ?, ?, ?)", values)) {
					error = db.LastError();
					return null;
				}
				// Read right after the insert on the same db, so it refers to the row just added.
				dbId = db.LastInsertRowId;
			} 
			
			return dbId;
		}
		
		/// <summary>
		/// Error domain used for FErrors created in this class.
		/// </summary>
		private static string GetErrorDomain()
		{
			return "LegacyBackupErrorDomain";
		}
	}
}
