/*
 * Caches per-storage-location directory listings in a SQLite file. Each directory path gets a row
 * id in one table, and each entry gets one items row keyed by that id plus the entry name. Every
 * public operation runs its SQL inside a transaction on the shared database queue. Failures are
 * stored in a captured local error and set the rollback flag, and that error is copied to the
 * caller's ref parameter only when the operation reports failure. A directory with no row yields
 * error code -2, which callers treat as "not cached" rather than as a database fault. Init must
 * succeed first: it creates the parent path, opens the queue and migrates the schema to version 2.
 */
using System;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace Selrinor
{
	public class ItemDB
	{
		private static log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

		private string _dbPath;

		/// <summary>
		/// Serializes all access to the database file; every public method and the schema setup run
		/// their SQL through it.
		/// </summary>
		private ArqDatabaseQueue _dbq;

		/// <summary>
		/// Returns null with error set when the folder cannot be created or the database cannot be
		/// opened or migrated.
		/// </summary>
		public static ItemDB New(long theId, ref FError error) {
			return new ItemDB().Init(theId, ref error);
		}

		public string GetErrorDomain() {
			return "ItemDBErrorDomain";
		}

		// key: item name, value: Item
		public Dictionary<string, Item> ItemsByNameInDirectory(string thePath, ref FError error) {
			// Stays null unless the query runs, so callers can tell success (possibly an empty
			// dictionary) from failure.
			Dictionary<string, Item> ret = null;
			FError myError = null;
			_dbq.InTransaction(delegate(ArqDatabase db, ref bool rollback) {
				long? myDirectoryId = IdForDirectory(thePath, db, ref myError);
				if (myDirectoryId == null) {
					// Code -2 means the directory row is absent, so nothing was read or written
					// and no rollback is needed; any other code is a database error.
					if (myError.Code != -2) {
						rollback = true;
						return;
					} else {
						// Replaces the -2 error so callers get a distinct code, -31, for a listing
						// that has not been cached.
						myError = new FError(GetErrorDomain(), -31, "cache not loaded for "+thePath);
						return;
					}
				}

				using (ArqResultSet rs = db.ExecuteQuery("SELECT i.item_id, i.name, i.is_directory, i.file_size, i.file_last_modified, i.created_date, i.storage_class, i.checksum "
				                                         + "FROM items i "
				                                         + "WHERE i.directory_id = ? ",
                                                         new List<object>(){
					myDirectoryId.Value
				})) {
					if (rs == null) {
						myError = db.LastError();
						rollback = true;
						return;
					}
					ret = new Dictionary<string, Item>();
					while (rs.Next()) {
						Item item = new Item();
						item.ItemId = rs.GetStringForColumnIndex(0);
						item.Name = rs.GetStringForColumnIndex(1);
						item.IsDirectory = rs.GetIntForColumnIndex(2) != 0;
						// The stored signed 64-bit value is cast to ulong.
						item.FileSize = (ulong)rs.GetLongForColumnIndex(3);
						DateTime? d = rs.GetDateForColumnIndex(4);
						if (d != null) {
							item.FileLastModifiedUtc = d.Value;
						}
						d = rs.GetDateForColumnIndex(5);
						if (d != null) {
							item.CreatedDateUtc = d.Value;
						}
						item.StorageClass = rs.GetStringForColumnIndex(6);
						item.Checksum = rs.GetStringForColumnIndex(7);
						// The unique items_path index on (directory_id, name) makes names distinct
						// within a directory, so keying by name drops no rows.
						ret[item.Name] = item;
					}
				}
			});
			if (ret == null) {
				error = myError;
			}
			return ret;
		}

		/// <summary>
		/// Replaces a directory's whole listing. An existing directory has its items deleted; a
		/// missing one is created along with its entry in the parent listing. Then every supplied
		/// item is inserted, and any failure rolls back so the previous listing stays intact.
		/// </summary>
		public bool SetItemsByName(Dictionary<string, Item> theItemsByName, string theDirectory, ref FError error) {
			bool ret = false;
			FError myError = null;
			_dbq.InTransaction(delegate(ArqDatabase db, ref bool rollback) {
				// One local flag decides both the commit and the return value, copied to rollback
				// and ret at the end.
				bool myRollback = false;
				long? myDirectoryId = IdForDirectory(theDirectory, db, ref myError);
				if (myDirectoryId == null) {
					if (myError.Code == -2) {
						// InsertDirectory needs the parent directory to be cached already, except
						// for "/".
						myDirectoryId = InsertDirectory(theDirectory, db, ref myError);
						if (myDirectoryId == null) {
							myRollback = true;
						}
					} else {
						myRollback = true;
					}
				} else {
					if (!db.ExecuteUpdate("DELETE FROM items WHERE directory_id = ?", new List<object>(){myDirectoryId.Value})) {
						myRollback = true;
						myError = db.LastError();
					}
				}
				if (!myRollback) {
					foreach (Item item in theItemsByName.Values) {
						// A plain insert is enough because this directory's rows were just
						// deleted, or the directory was just created.
						if (!InsertItem(item, myDirectoryId.Value, db, ref myError)) {
							myRollback = true;
							break;
						}
					}
				}
				ret = !myRollback;
				rollback = myRollback;
			});
			if (!ret) {
				error = myError;
			}
			return ret;
		}

		/// <summary>
		/// Upserts one item into its parent directory's listing. The parent must already be cached;
		/// otherwise its lookup error is returned and the transaction rolls back.
		/// </summary>
		public bool SetItem(Item theItem, string theFullPath, ref FError error) {
			bool ret = false;
			FError myError = null;
			_dbq.InTransaction(delegate(ArqDatabase db, ref bool rollback) {
				string itemDir = Strings.GetStringByDeletingLastPathComponent(theFullPath);
				long? itemDirId = IdForDirectory(itemDir, db, ref myError);
				if (itemDirId == null) {
					rollback = true;
					return;
				}

				if (!SaveItem(theItem, itemDirId.Value, db, ref myError)) {
					rollback = true;
					return;
				}

				ret = true;
			});
			if (!ret) {
				error = myError;
			}
			return ret;
		}

		/// <summary>
		/// Deletes one entry only when its parent directory is cached. An uncached parent counts as
		/// success because there is no stored listing to update.
		/// </summary>
		public bool RemoveItemIfDirectoryIsLoaded(Item theItem, string theFullPath, ref FError error) {
			bool ret = false;
			FError myError = null;
			_dbq.InTransaction(delegate(ArqDatabase db, ref bool rollback) {
				string itemDir = Strings.GetStringByDeletingLastPathComponent(theFullPath);
				long? itemDirId = IdForDirectory(itemDir, db, ref myError);
				if (itemDirId == null) {
					if (myError.Code != -2) {
						rollback = true;
						return;
					}
				} else {
					string itemName = Strings.GetLastPathComponent(theFullPath);
					if (!db.ExecuteUpdate("DELETE FROM items WHERE directory_id = ? AND name = ?", new List<object>(){
						itemDirId.Value, 
						itemName
					})) {
						rollback = true;
						return;
					}
				}

				ret = true;
			});
			if (!ret) {
				error = myError;
			}
			return ret;
		}

		/// <summary>
		/// Clears the whole cache, removing items before the directories they reference.
		/// </summary>
		public bool RemoveAllRows(ref FError error) {
			bool ret = false;
			FError myError = null;
			_dbq.InTransaction(delegate(ArqDatabase db, ref bool rollback) {
				if (!db.ExecuteUpdate("DELETE FROM items")) {
					rollback = true;
					return;
				}
				if (!db.ExecuteUpdate("DELETE FROM directories")) {
					rollback = true;
					return;
				}
				ret = true;
			});
			if (!ret) {
				error = myError;
			}
			return ret;
		}
	
		#region Internal
		private ItemDB() {}

		private ItemDB Init(long theId, ref FError error) {
			// Each id gets its own database file under
			// ApplicationSupportDir/cache.noindex/storageLocations/<id>/item.db.
			_dbPath = FenneDorConstants.Shared.ApplicationSupportDir + "/cache.noindex/storageLocations/" + theId + "" + "/item.db";
			if (!FileManager.SharedFileManager.EnsureParentPathExistsForPath(_dbPath, ref error)) {
				return null;
			}

			if (!InitDatabaseQueue(ref error)) {
				return null;
			}

			// Returning this rather than null is how New learns that initialization succeeded.
			return this;
		}

		// return null if directory is not in db
		private long? IdForDirectory(string theDirectory, ArqDatabase db, ref FError error) {
			// Looks up the directories row by exact path. A query failure copies the database's
			// last error, while a missing row sets code -2; both return null.
			long? ret = null;
			using (ArqResultSet rs = db.ExecuteQuery("SELECT id FROM directories WHERE path = ?",
			                                         new List<object>(){
				theDirectory
			})) {
				if (rs == null) {
					error = db.LastError();
					return null;
				}
				if (!rs.Next()) {
					error = new FError(GetErrorDomain(), -2, theDirectory + " not found in ItemDB");
				} else {
					ret = rs.GetLongForColumnIndex(0);
				}
			}
			return ret;
		}

		/// <summary>
		/// Creates the directories row for a path after first adding the directory as an item in
		/// its parent's listing, so the parent listing shows it. This does not recurse, so the
		/// parent must already be cached; "/" skips the parent step. Returns the new row id.
		/// </summary>
		private long? InsertDirectory(string theDirectory, ArqDatabase db, ref FError error) {
			if (!theDirectory.Equals("/")) {
				long? parentDirId = IdForDirectory(Strings.GetStringByDeletingLastPathComponent(theDirectory), db, ref error);
				if (parentDirId == null) {
					return null;
				}
				
				// Only Name and IsDirectory are set; other item fields keep their defaults.
				Item item = new Item();
				item.Name = Strings.GetLastPathComponent(theDirectory);
				item.IsDirectory = true;
				if (!SaveItem(item, parentDirId.Value, db, ref error)) {
					return null;
				}
			}
			
			if (!db.ExecuteUpdate("INSERT INTO directories (path) VALUES (?)", new List<object>(){
				theDirectory
			})) {
				error = db.LastError();
				return null;
			}
			return db.LastInsertRowId;
		}
		
		/// <summary>
		/// Upserts by (directory_id, name). It inserts when the count finds no row. When a row
		/// exists, or the insert fails with a constraint error, it updates the existing row in
		/// place. Any other insert error is returned.
		/// </summary>
		private bool SaveItem(Item theItem, long theDirectoryId, ArqDatabase db, ref FError error) {
			int count = 0;
			using (ArqResultSet rs = db.ExecuteQuery("SELECT COUNT(*) FROM items WHERE directory_id = ? AND name = ?", new List<object>(){
				theDirectoryId,
				theItem.Name
			})) {
				rs.Next();
				count = rs.GetIntForColumnIndex(0);
			}
			bool saved = false;
			FError myError = null;
			if (count == 0) {
				if (!InsertItem(theItem, theDirectoryId, db, ref myError)) {
					// A constraint violation, such as the unique name index, falls through to the
					// update instead of failing.
					if (myError.Code != SQLiteConstants.SQLITE_CONSTRAINT) {
						error = myError;
						return false;
					}
				} else {
					saved = true;
				}
			}
			if (!saved) {
				// The update keeps the row's id and directory and overwrites every other column.
				if (!db.ExecuteUpdate("UPDATE items SET item_id = ?, is_directory = ?, file_size = ?, file_last_modified = ?, created_date = ?, storage_class = ?, checksum = ? WHERE directory_id = ? AND name = ?",
				                      new List<object>(){
					theItem.ItemId,
					theItem.IsDirectory ? 1 : 0,
					theItem.FileSize,
					theItem.FileLastModifiedUtc,
					theItem.CreatedDateUtc,
					theItem.StorageClass,
					theItem.Checksum,
					theDirectoryId,
					theItem.Name
				})) {
					error = db.LastError();
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Fails with a constraint error if the name already exists in that directory. Substitutes
		/// a -1 error when the database reports none, so SaveItem can read myError.Code.
		/// </summary>
		private bool InsertItem(Item theItem, long theDirectoryId, ArqDatabase db, ref FError error) {
			if (!db.ExecuteUpdate("INSERT INTO items (directory_id, item_id, name, is_directory, file_size, file_last_modified, created_date, storage_class, checksum) "
			                      + "VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?)",
			                      new List<object>(){
				theDirectoryId,
				theItem.ItemId,
				theItem.Name,
				theItem.IsDirectory ? 1 : 0,
				theItem.FileSize,
				theItem.FileLastModifiedUtc,
				theItem.CreatedDateUtc,
				theItem.StorageClass,
				theItem.Checksum
			})) {
				error = db.LastError();
				if (error == null) {
					error = new FError(GetErrorDomain(), -1, "InsertItem: missing error information");
				}
				return false;
			}
			return true;
		}
		
		/// <summary>
		/// Opens the queue, switches the journal to write-ahead logging, then migrates one version
		/// per block, each block bumping the version before the next is checked. A new file runs
		/// block 0 and then block 1, ending at 2; a file at version 1 runs only the wipe. Later
		/// steps belong after the last block.
		/// </summary>
		private bool InitDatabaseQueue(ref FError error) {
			_dbq = ArqDatabaseQueue.NewArqDatabaseQueue(_dbPath, ref error);
			if (_dbq == null) {
				return false;
			}
			bool ret = false;
			FError myError = null;
			_dbq.InDatabase(delegate(ArqDatabase db) {
				using (ArqResultSet rs = db.ExecuteQuery("PRAGMA journal_mode=WAL")) {
					if (rs == null) {
						myError = db.LastError();
						return;
					}
					rs.Next();
					log.Debug("journal_mode for " + _dbPath + ": " + rs.GetStringForColumnIndex(0));
				}

				int? v = GetSchemaVersion(db, ref myError);
				if (v == null) {
					return;
				}

				// version 0:
				if (v.Value == 0) {
					if (!db.ExecuteUpdate("CREATE TABLE IF NOT EXISTS directories (id INTEGER PRIMARY KEY AUTOINCREMENT, path TEXT NOT NULL)")) {
						myError = db.LastError();
						return;
					}
					if (!db.ExecuteUpdate("CREATE UNIQUE INDEX IF NOT EXISTS directories_path ON directories(path)")) {
						myError = db.LastError();
						return;
					}
					if (!db.ExecuteUpdate("CREATE TABLE IF NOT EXISTS items (id INTEGER PRIMARY KEY AUTOINCREMENT, directory_id INTEGER NOT NULL, item_id TEXT, name TEXT NOT NULL, is_directory INTEGER NOT NULL, file_size INTEGER, file_last_modified DATETIME, created_date DATETIME, storage_class TEXT, checksum TEXT, FOREIGN KEY(directory_id) REFERENCES directories(id))")) {
						myError = db.LastError();
						return;
					}
					if (!db.ExecuteUpdate("CREATE UNIQUE INDEX IF NOT EXISTS items_path ON items(directory_id, name)")) {
						myError = db.LastError();
						return;
					}
					v = IncrementSchemaVersion(v.Value, db, ref myError);
					if (v == null) {
						return;
					}
				}

				// version 1:
				if (v.Value == 1) {
					// Version 1 to 2 empties both tables, discarding every listing cached before
					// this step.
					if (!db.ExecuteUpdate("DELETE FROM items")) {
						myError = db.LastError();
						return;
					}
					if (!db.ExecuteUpdate("DELETE FROM directories")) {
						myError = db.LastError();
						return;
					}
					v = IncrementSchemaVersion(v.Value, db, ref myError);
					if (v == null) {
						return;
					}
				}

				ret = true;
			});
			if (!ret) {
				error = myError;
			}
			return ret;
		}

		// returns null on error
		public int? GetSchemaVersion(ArqDatabase db, ref FError error) {
			// Uses a one-row version table. When the table is empty it inserts 0 and reports 0, so
			// a new file starts from the first migration.
			if (!db.ExecuteUpdate("CREATE TABLE IF NOT EXISTS index_schema (version INTEGER PRIMARY KEY)")) {
				error = db.LastError();
				return null;
			}
			int ret = 0;
			using (ArqResultSet rs = db.ExecuteQuery("SELECT version FROM index_schema")) {
				if (rs == null) {
					error = db.LastError();
					return null;
				}
				if (!rs.Next()) {
					if (!db.ExecuteUpdate("INSERT INTO index_schema (version) VALUES (0)")) {
						error = db.LastError();
						return null;
					}
				} else {
					ret = rs.GetIntForColumnIndex(0);
				}
			}
			return ret;
		}
		
		private int? IncrementSchemaVersion(int theSchemaVersion, ArqDatabase db, ref FError error) {
			// Updates every row, which is the single row GetSchemaVersion inserted.
			if (!db.ExecuteUpdate("UPDATE index_schema SET version = ?", theSchemaVersion+1)) {
				error = db.LastError();
				return null;
			}
			return theSchemaVersion+1;
		}
		#endregion
	}
}
