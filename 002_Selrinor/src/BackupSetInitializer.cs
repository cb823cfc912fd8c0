/*
 * Prepares a backup plan's set directory at a storage location before use. It lists "/" +
 * PlanUUID, checks or creates the encrypted key set, backupfolders.json and backupconfig.json, and
 * finally marks the plan initialized through the server. Each step returns false or null on its
 * first failure, with the error set by the callee. A plan already marked initialized must already
 * have every file; a missing one is an error and is not recreated. When any file is written,
 * FilesWereModified is set and the listing is taken again so ItemsByName reflects the new files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using log4net;
using Newtonsoft.Json;

namespace Selrinor
{
	public class BackupSetInitializer
	{
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Error code the secret lookups below treat as "no such secret". Any other code from them
		/// is a real failure.
		/// </summary>
		private const int SECRET_NOT_FOUND_CODE = -2;

		private BackupPlan _backupPlan;
		private StorageLocationFS _slfs;
		private DateTime? _retainUntilUtc;

		/// <summary>
		/// Set by any step that writes to the storage location; this class never clears it.
		/// </summary>
		public bool FilesWereModified { get; private set; }
		/// <summary>
		/// Listing of the plan's directory by item name. The step methods test it for the files
		/// they manage.
		/// </summary>
		public Dictionary<string, Item> ItemsByName { get; private set; }

		public BackupSetInitializer(BackupPlan theBackupPlan, StorageLocationFS theSLFS, DateTime? theRetainUntilUtc) {
			this._backupPlan = theBackupPlan;
			log.Debug("BackupSetInitializer: planDbId=" + this._backupPlan.PlanDbId.ToString());
			this._slfs = theSLFS;
			this._retainUntilUtc = theRetainUntilUtc;
		}

		public string GetErrorDomain() {
			return "BackupSetInitializerErrorDomain";
		}

		public BackupPlan InitializeBackupSet(OpDelegate theOD, ArqServer theArqServer, ref FError error) {
			this.ItemsByName = this._slfs.ItemsByName("/" + this._backupPlan.PlanUUID, theOD, ref error);
			if (this.ItemsByName == null) {
				return null;
			}
			// An empty listing is allowed only for a plan not yet initialized, where it is the
			// normal starting point.
			if (this.ItemsByName.Count == 0 && this._backupPlan.BackupSetIsInitialized) {
				error = new FError(this.GetErrorDomain(), -1, "Backup set directory " + this._backupPlan.PlanUUID + " is missing or empty");
				return null;
			}
			// The key set is handled first, then the two JSON files, all checked against the same
			// listing.
			if (this._backupPlan.IsEncrypted && !this.InitializeKeySet(theOD, ref error)) {
				return null;
			}
			if (!this.InitializeBackupFoldersJSON(theOD, ref error)) {
				return null;
			}
			if (!this.InitializeBackupConfigJSON(theOD, ref error)) {
				return null;
			}
			// Pauses five seconds, then lists again so ItemsByName includes the files just
			// written.
			if (this.FilesWereModified) {
				log.Info("sleeping for 5 seconds");
				Thread.Sleep(5000);
				this.ItemsByName = this._slfs.ItemsByName("/" + this._backupPlan.PlanUUID, theOD, ref error);
				if (this.ItemsByName == null) {
					return null;
				}
			}
			// The plan is saved only when the flag flips. The plan returned by the server replaces
			// the local one and is what the caller gets.
			if (!this._backupPlan.BackupSetIsInitialized) {
				log.Debug("updating BackupPlan in DB to set backupSetIsInitialized to true");
				this._backupPlan.BackupSetIsInitialized = true;
				this._backupPlan = theArqServer.SaveBackupPlan(this._backupPlan, ref error);
				if (this._backupPlan == null) {
					return null;
				}
			}
			return this._backupPlan;
		}

		// Private

		private bool InitializeKeySet(OpDelegate theOD, ref FError error) {
			// Reused for all three lookups. Each result is checked right after its lookup, and the
			// code is read only when that lookup returned null.
			FError secretError = null;
			// Any of the three secrets may be absent. Absence only narrows which key source is
			// used below.
			Secret encryptionPassword = Secret.ExistingDeprecatedEncryptionPasswordForBackupPlanDbId(this._backupPlan.PlanDbId.Value, ref secretError);
			if (encryptionPassword == null && secretError.Code != SECRET_NOT_FOUND_CODE) {
				error = secretError;
				return false;
			}
			Secret keySetPassword = Secret.ExistingDeprecatedKeySetPasswordForBackupPlanDbId(this._backupPlan.PlanDbId.Value, ref secretError);
			if (keySetPassword == null && secretError.Code != SECRET_NOT_FOUND_CODE) {
				error = secretError;
				return false;
			}
			byte[] proDerivedKey = Secret.ProDerivedEncryptionKeyForBackupPlanDbId(this._backupPlan.PlanDbId.Value, ref secretError);
			if (proDerivedKey == null && secretError.Code != SECRET_NOT_FOUND_CODE) {
				error = secretError;
				return false;
			}

			string keySetPath = "/" + this._backupPlan.PlanUUID + "/encryptedkeyset.dat";
			if (!this.ItemsByName.ContainsKey("encryptedkeyset.dat")) {
				log.Debug("encryptedkeyset.dat does not exist at storage location");
				if (this._backupPlan.BackupSetIsInitialized) {
					error = new FError(this.GetErrorDomain(), -1, "Backup set encryption data file " + keySetPath + " is missing");
					return false;
				}
				KeySet newKeySet = null;
				// For a new key set, a pro-derived key takes precedence over the encryption
				// password. With neither, creation fails.
				if (proDerivedKey != null) {
					newKeySet = KeySet.NewV3SetWithRandomKeysAndDerivedEncryptionKey(proDerivedKey, ref error);
					if (newKeySet == null) {
						return false;
					}
				} else if (encryptionPassword != null) {
					newKeySet = KeySet.NewV3SetWithRandomKeysAndEncryptionPassword(encryptionPassword.StringValue, ref error);
					if (newKeySet == null) {
						return false;
					}
				} else {
					error = new FError(this.GetErrorDomain(), -1, "Backup plan has no encryption key");
					return false;
				}
				byte[] encryptedKeySet = newKeySet.EncryptedRepresentation(ref error);
				if (encryptedKeySet == null) {
					return false;
				}
				log.Debug("creating " + keySetPath);
				// The key set goes to its fixed path and also to a history copy named by whole
				// seconds since 1970; the cast to long drops the fraction.
				if (!CachedFile.WriteFileData(encryptedKeySet, keySetPath, this._retainUntilUtc, this._slfs, this._backupPlan.PlanUUID, theOD, ref error)) {
					return false;
				}
				string historyPath = "/" + this._backupPlan.PlanUUID + "/keyset_history/encryptedkeyset_" + ((long)Dates.TimeIntervalSince1970(DateTime.UtcNow)).ToString() + ".dat";
				if (this._slfs.CreateFile("keyset history", encryptedKeySet, historyPath, null, this._retainUntilUtc, null, null, theOD, ref error) == null) {
					return false;
				}
				// The new derived key is stored so the existing-file branch below can read it on
				// later runs instead of decrypting with a password.
				if (!Secret.SaveDerivedEncryptionKeyForBackupPlanDbId(newKeySet.DerivedEncryptionKey, this._backupPlan.PlanDbId.Value, ref error)) {
					return false;
				}
				this.FilesWereModified = true;
			} else {
				log.Debug("encryptedkeyset.dat exists at storage location");
				// With no stored derived key, the key set is downloaded and opened with a
				// password. The key-set password wins over the encryption password, and the
				// resulting key is saved.
				byte[] derivedKey = Secret.DerivedEncryptionKeyForBackupPlanDbId(this._backupPlan.PlanDbId.Value, ref secretError);
				if (derivedKey == null) {
					if (secretError.Code != SECRET_NOT_FOUND_CODE) {
						error = secretError;
						return false;
					}
					byte[] storedKeySet = CachedFile.ContentsOfFileAtRelativePath(keySetPath, this._slfs, this._backupPlan.PlanUUID, true, theOD, ref error);
					if (storedKeySet == null) {
						return false;
					}
					string password = null;
					if (keySetPassword != null) {
						password = keySetPassword.StringValue;
					}
					if (password == null && encryptionPassword != null) {
						password = encryptionPassword.StringValue;
					}
					if (password == null) {
						error = new FError(this.GetErrorDomain(), -1, "Backup set encryption password not found");
						return false;
					}
					KeySet decryptedKeySet = KeySet.NewWithEncryptedRepresentationAndPassword(storedKeySet, password, ref error);
					if (decryptedKeySet == null) {
						return false;
					}
					derivedKey = decryptedKeySet.DerivedEncryptionKey;
					if (!Secret.SaveDerivedEncryptionKeyForBackupPlanDbId(derivedKey, this._backupPlan.PlanDbId.Value, ref error)) {
						return false;
					}
				}

				// With a pro-derived key, the key set is opened with the current derived key and
				// re-encrypted under the pro key. Nothing is written unless the new bytes differ
				// from the stored ones.
				if (proDerivedKey != null) {
					byte[] storedKeySet = CachedFile.ContentsOfFileAtRelativePath(keySetPath, this._slfs, this._backupPlan.PlanUUID, true, theOD, ref error);
					if (storedKeySet == null) {
						return false;
					}
					KeySet keySet = KeySet.NewWithEncryptedRepresentationAndDerivedEncryptionKey(storedKeySet, derivedKey, ref error);
					if (keySet == null) {
						return false;
					}
					keySet.DerivedEncryptionKey = proDerivedKey;
					byte[] reencryptedKeySet = keySet.EncryptedRepresentation(ref error);
					if (reencryptedKeySet == null) {
						return false;
					}
					// When the bytes differ, the main file, a history copy and the stored derived
					// key are replaced in that order. A failure midway leaves the earlier ones
					// already changed.
					if (!reencryptedKeySet.SequenceEqual(storedKeySet)) {
						log.Info("encryption password has changed; re-encrypting encryptedkeyset.dat with the new password");
						log.Debug("replacing " + keySetPath);
						if (!CachedFile.WriteFileData(reencryptedKeySet, keySetPath, this._retainUntilUtc, this._slfs, this._backupPlan.PlanUUID, theOD, ref error)) {
							return false;
						}
						string historyPath = "/" + this._backupPlan.PlanUUID + "/keyset_history/encryptedkeyset_" + ((long)Dates.TimeIntervalSince1970(DateTime.UtcNow)).ToString() + ".dat";
						if (this._slfs.CreateFile("keyset history", reencryptedKeySet, historyPath, null, this._retainUntilUtc, null, null, theOD, ref error) == null) {
							return false;
						}
						if (!Secret.SaveDerivedEncryptionKeyForBackupPlanDbId(keySet.DerivedEncryptionKey, this._backupPlan.PlanDbId.Value, ref error)) {
							return false;
						}
						this.FilesWereModified = true;
					}
				} else if (encryptionPassword != null) {
					log.Debug("applying updated encryption password if necessary");
					byte[] storedKeySet = CachedFile.ContentsOfFileAtRelativePath(keySetPath, this._slfs, this._backupPlan.PlanUUID, true, theOD, ref error);
					if (storedKeySet == null) {
						return false;
					}
					// Read again because the branch above may have just saved it.
					derivedKey = Secret.DerivedEncryptionKeyForBackupPlanDbId(this._backupPlan.PlanDbId.Value, ref error);
					if (derivedKey == null) {
						return false;
					}
					KeySet keySet = KeySet.NewWithEncryptedRepresentationAndDerivedEncryptionKey(storedKeySet, derivedKey, ref error);
					if (keySet == null) {
						return false;
					}
					// The re-encrypted form below then reflects the current encryption password,
					// so comparing it with the stored bytes detects a changed password.
					keySet.SetDerivedKeyUsingEncryptionPassword(encryptionPassword.StringValue);
					byte[] reencryptedKeySet = keySet.EncryptedRepresentation(ref error);
					if (reencryptedKeySet == null) {
						return false;
					}
					if (!reencryptedKeySet.SequenceEqual(storedKeySet)) {
						log.Info("encryption password has changed; re-encrypting encryptedkeyset.dat with the new password");
						log.Debug("replacing " + keySetPath);
						if (!CachedFile.WriteFileData(reencryptedKeySet, keySetPath, this._retainUntilUtc, this._slfs, this._backupPlan.PlanUUID, theOD, ref error)) {
							return false;
						}
						string historyPath = "/" + this._backupPlan.PlanUUID + "/keyset_history/encryptedkeyset_" + ((long)Dates.TimeIntervalSince1970(DateTime.UtcNow)).ToString() + ".dat";
						if (this._slfs.CreateFile("keyset history", reencryptedKeySet, historyPath, null, this._retainUntilUtc, null, null, theOD, ref error) == null) {
							return false;
						}
						if (!Secret.SaveDerivedEncryptionKeyForBackupPlanDbId(keySet.DerivedEncryptionKey, this._backupPlan.PlanDbId.Value, ref error)) {
							return false;
						}
						this.FilesWereModified = true;
					}
				}
			}
			return true;
		}

		private bool InitializeBackupFoldersJSON(OpDelegate theOD, ref FError error) {
			// On a fresh plan the file is built as a map of five lists, each holding one objects
			// directory under the plan's folder taken from BackupSetConstants.
			if (!this.ItemsByName.ContainsKey("backupfolders.json")) {
				if (this._backupPlan.BackupSetIsInitialized) {
					error = new FError(this.GetErrorDomain(), -1, "Backup configuration file 'backupfolders.json' is missing");
					return false;
				}
				List<string> standardObjectDirs = new List<string>();
				List<string> standardIAObjectDirs = new List<string>();
				List<string> onezoneIAObjectDirs = new List<string>();
				List<string> glacierObjectDirs = new List<string>();
				List<string> deepArchiveObjectDirs = new List<string>();
				standardObjectDirs.Add("/" + this._backupPlan.PlanUUID + "/" + BackupSetConstants.STANDARD_OBJECTS_DIR);
				standardIAObjectDirs.Add("/" + this._backupPlan.PlanUUID + "/" + BackupSetConstants.STANDARD_IA_OBJECTS_DIR);
				onezoneIAObjectDirs.Add("/" + this._backupPlan.PlanUUID + "/" + BackupSetConstants.ONEZONE_IA_OBJECTS_DIR);
				glacierObjectDirs.Add("/" + this._backupPlan.PlanUUID + "/" + BackupSetConstants.GLACIER_OBJECTS_DIR);
				deepArchiveObjectDirs.Add("/" + this._backupPlan.PlanUUID + "/" + BackupSetConstants.DEEP_ARCHIVE_OBJECTS_DIR);
				Dictionary<string, object> backupFolders = new Dictionary<string, object>();
				backupFolders["standardObjectDirs"] = standardObjectDirs;
				backupFolders["standardIAObjectDirs"] = standardIAObjectDirs;
				backupFolders["onezoneIAObjectDirs"] = onezoneIAObjectDirs;
				backupFolders["s3GlacierObjectDirs"] = glacierObjectDirs;
				backupFolders["s3DeepArchiveObjectDirs"] = deepArchiveObjectDirs;
				byte[] data = JSONSerialization.DataWithObject(backupFolders, ref error);
				if (data == null) {
					return false;
				}
				string path = "/" + this._backupPlan.PlanUUID + "/backupfolders.json";
				if (!CachedFile.WriteFileData(data, path, this._retainUntilUtc, this._slfs, this._backupPlan.PlanUUID, theOD, ref error)) {
					return false;
				}
				this.FilesWereModified = true;
			}
			return true;
		}

		private bool InitializeBackupConfigJSON(OpDelegate theOD, ref FError error) {
			// Same rule as for backupfolders.json: absent on an initialized plan is an error;
			// absent otherwise means it is written now.
			if (!this.ItemsByName.ContainsKey("backupconfig.json")) {
				if (this._backupPlan.BackupSetIsInitialized) {
					error = new FError(this.GetErrorDomain(), -1, "Backup configuration file 'backupconfig.json' is missing");
					return false;
				}
				// Default configuration for a new set: SHA-256 blob identifiers, chunker version 3
				// with its maximum packed item length, this computer's name, and the plan's name
				// and encryption flag.
				BackupConfig backupConfig = new BackupConfig("STANDARD", BlobIdentifierType.SHA256, ChunkerConstants.CHUNKER_VERSION_3_MAX_PACKED_ITEM_LENGTH, ChunkerConstants.CHUNKER_VERSION_3, Computer.Shared.Name, "unused", this._backupPlan.Name, false, this._backupPlan.IsEncrypted, false, new List<string>());
				byte[] data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(backupConfig.ToJSON()));
				string path = "/" + this._backupPlan.PlanUUID + "/backupconfig.json";
				if (!CachedFile.WriteFileData(data, path, this._retainUntilUtc, this._slfs, this._backupPlan.PlanUUID, theOD, ref error)) {
					return false;
				}
				this.FilesWereModified = true;
			}
			return true;
		}
	}
}
