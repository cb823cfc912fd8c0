/*
 * Maps rows of storage_locations to StorageLocation objects and saves them back, in the same way
 * as the legacy backup code. The password and private key passphrase are decrypted when read and
 * encrypted when saved. Both methods start by loading a PasswordCryptor and return null with error
 * set if that fails or any step fails. Exceptions are caught and turned into an FError with code
 * -1 in this class's domain. Saving updates by DbId when one is present, inserts otherwise, and
 * returns the row id.
 */
using System;
using System.Collections.Generic;

namespace Selrinor
{
	public class DBStorageLocation
	{
		/// <summary>
		/// Domain string for FErrors raised by this class.
		/// </summary>
		public static string GetErrorDomain() 
		{
			return "DBStorageLocationErrorDomain";
		}
		
		/// <summary>
		/// NULL secret columns stay null and skip decryption. A failed decryption ends the read
		/// with null.
		/// </summary>
		public static StorageLocation StorageLocationWithResultSet(ArqResultSet rs, ref FError error) 
		{
			try {
				PasswordCryptor pc = PasswordCryptor.NewFromFile(ref error);
				if (pc == null) {
					return null;
				}
				
				// Holds the ciphertext from the column until Decrypt replaces it.
				string decryptedPassword = rs.GetStringForColumn("password");
				if (decryptedPassword != null) {
					decryptedPassword = pc.Decrypt(decryptedPassword, ref error);
					if (decryptedPassword == null) {
						return null;
					}
				}
				string decryptedPrivateKeyPassphrase = rs.GetStringForColumn("private_key_passphrase");
				if (decryptedPrivateKeyPassphrase != null) {
					decryptedPrivateKeyPassphrase = pc.Decrypt(decryptedPrivateKeyPassphrase, ref error);
					if (decryptedPrivateKeyPassphrase == null) {
						
						return null;
					}
				}
				
				// A NULL port becomes null rather than a number from the column getter.
				long? port = null;
				if (! rs.ColumnIsNull("port")) {
					port = rs.GetLongForColumn("port");
				}
				// The remaining columns are read directly in the constructor's argument order, so
				// any exception they throw is caught below.
				return new StorageLocation(rs.GetLongForColumn("id"),
				                           rs.GetBoolForColumn("active"),
				                           rs.GetStringForColumn("name"),
				                           rs.GetStringForColumn("plan_type"),
				                           rs.GetStringForColumn("provider_type"),
				                           rs.GetStringForColumn("username"),
				                           decryptedPassword,
				                           rs.GetStringForColumn("private_key_path"),
				                           decryptedPrivateKeyPassphrase,
				                           rs.GetStringForColumn("hostname"),
				                           port,
				                           rs.GetBoolForColumn("use_ssl"),
				                           rs.GetStringForColumn("region_name"),
				                           rs.GetStringForColumn("path"));
			} catch (Exception e) {
				error = new FError(GetErrorDomain(), -1, e.Message);
				return null;
			}
		}
    	
		/// <summary>
		/// The active column is written only on insert, always as 1; the update never changes it.
		/// UseSSL is passed as a bool rather than converted to 1/0.
		/// </summary>
		public static long? SaveStorageLocation(StorageLocation theStorageLocation, ArqDatabase db, ref FError error)
		{
			try {
				PasswordCryptor pc = PasswordCryptor.NewFromFile(ref error);
				if (pc == null) {
					return null;
				}
				string encryptedPassword = theStorageLocation.Password;
				if (encryptedPassword != null) {
					encryptedPassword = pc.Encrypt(encryptedPassword, ref error);
					if (encryptedPassword == null) {
						return null;
					}
				}
				string encryptedPrivateKeyPassphrase = theStorageLocation.PrivateKeyPassphrase;
				if (encryptedPrivateKeyPassphrase != null) {
					encryptedPrivateKeyPassphrase = pc.Encrypt(encryptedPrivateKeyPassphrase, ref error);
					if (encryptedPrivateKeyPassphrase == null) {
						return null;
					}
				}
				
				long dbId = 0;
				
				// One instant feeds both timestamps on insert, so created_time equals updated_time
				// for a new row.
				DateTime now = DateTime.UtcNow;

				if (theStorageLocation.DbId.HasValue) {
					// 13 values fill the 13 placeholders, with DbId last for WHERE id. path comes
					// before region_name in both lists.
					if (! db.ExecuteUpdate("UPDATE storage_locations " +
						" SET updated_time = ?, " +
						" name = ?, plan_type = ?, provider_type = ?, username = ?, password = ?, " +
						" private_key_path = ?, private_key_passphrase = ?, " +
						" hostname = ?, port = ?, " +
						" use_ssl = ?, path = ?, region_name = ? " +
						" WHERE id = ?",
						new List<object> {
						Dates.TimeIntervalSince1970(now), 
						theStorageLocation.Name,
						theStorageLocation.PlanType,
						theStorageLocation.ProviderType,
						theStorageLocation.Username,
						encryptedPassword,
						theStorageLocation.PrivateKeyPath,
						encryptedPrivateKeyPassphrase,
						theStorageLocation.Hostname,
						theStorageLocation.Port,
						theStorageLocation.UseSSL,
						theStorageLocation.Path,
						theStorageLocation.RegionName,
						theStorageLocation.DbId.Value })) {
						error = db.LastError();
						return null;
					}
					dbId = theStorageLocation.DbId.Value;
				}
				else {
					// Both created_time and updated_time are saved so that queries can order by updated_time.
					if (! db.ExecuteUpdate("INSERT INTO storage_locations " +
					                       "(active, created_time, updated_time, " +
					                       " name, plan_type, provider_type, username, password, " +
					                       " private_key_path, private_key_passphrase, " +
					                       " hostname, port, " +
					                       " use_ssl, path, region_name) " +
					                       " VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?," +
					                       "?, ?," +
					                       "?, ?, ?)",
					                       new List<object> {
					                       1, 
					                       Dates.TimeIntervalSince1970(now), 
					                       Dates.TimeIntervalSince1970(now), 
					                       theStorageLocation.Name,
					                       theStorageLocation.PlanType,
					                       theStorageLocation.ProviderType,
					                       theStorageLocation.Username,
					                       encryptedPassword,
					                       theStorageLocation.PrivateKeyPath,
					                       encryptedPrivateKeyPassphrase,
					                       theStorageLocation.Hostname,
					                       theStorageLocation.Port,
					                       theStorageLocation.UseSSL,
					                       theStorageLocation.Path,
					                       theStorageLocation.RegionName })) {
						error = db.LastError();
						return null;
					}
					// Id of the row just inserted on this db, returned in place of a stored DbId.
					dbId = db.LastInsertRowId;
				}
				
				return dbId;
			} catch (Exception e) {
				error = new FError(GetErrorDomain(), -1, e.Message);
				return null;
			}
		}
	}
}
