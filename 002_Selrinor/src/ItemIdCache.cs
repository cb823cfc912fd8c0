/*
 * Maps remote-store paths to item ids using a SQLite database kept per storage id and reached only
 * through a database queue. Lookups go through SelectItemIdForPath. On a not-found miss (code -2),
 * ItemIdForPath can call LoadDir, which lists the parent directory through ItemFS after loading
 * its unloaded ancestors, and then selects again. SetItemsByName brings one directory's cached
 * children in line with a listing inside a transaction and records the directory in
 * loaded_directories. InitDatabaseQueue turns on WAL and migrates the schema stored in
 * index_schema step by step, and DestroySelf deletes the database files and starts over. The root
 * path "/" is never looked up in the database; it resolves to the root folder id given at
 * creation.
 */
using System;
using System.Collections.Generic;

namespace Selrinor
{
	public class ItemIdCache
	{
		/// <summary>
		/// Returns null, with error set, when the database's parent folder can't be created or the
		/// database can't be opened and migrated.
		/// </summary>
		public static ItemIdCache New(long theId, string theRootFolderId, ref FError error) {
			return new ItemIdCache().Init(theId, theRootFolderId, ref error);
		}
		
		/// <summary>
		/// Disposes the queue before deleting, so no open connection still uses the files, then
		/// deletes the database and its -shm and -wal companions. Afterwards it opens a fresh
		/// database, which migrates up from version 0. If a delete fails, the database is reopened
		/// at the same path and false is returned with the delete's error.
		/// </summary>
		public bool DestroySelf(ref FError error) {
			_dbq.Dispose();
			_dbq = null;

			if (FileManager.SharedFileManager.ItemExistsAtPath(_dbPath) && !FileManager.SharedFileManager.RemoveItemAtPath(_dbPath, ref error)) {
				return ReopenAfterFailedReset();
			}

			// The shared-memory file is removed first, then the write-ahead log file below.
			string wal = _dbPath + "-shm";
			if (FileManager.SharedFileManager.ItemExistsAtPath(wal) && !FileManager.SharedFileManager.RemoveItemAtPath(wal, ref error)) {
				return ReopenAfterFailedReset();
			}
			wal = _dbPath + "-wal";
			if (FileManager.SharedFileManager.ItemExistsAtPath(wal) && !FileManager.SharedFileManager.RemoveItemAtPath(wal, ref error)) {
				return ReopenAfterFailedReset();
			}

			// A fresh file has no index_schema row, so every migration step runs and the tables
			// come back empty.
			if (!InitDatabaseQueue(ref error)) {
				return false;
			}
			return true;
		}

		/// <summary>
		/// "/" returns the root id without a query. A miss with code -2 and
		/// theRefreshItemIdCacheIfNotFound set loads the containing directory and then selects once
		/// more. Any other error, or a disabled refresh, returns null with the select's error.
		/// Example: "/a/b/c.txt" missing leads to LoadDir("/a/b"), which first loads "/a/b"'s
		/// unloaded ancestors.
		/// </summary>
		public string ItemIdForPath(string thePath, ref bool outIsDirectory, ItemFS theItemFS, bool theRefreshItemIdCacheIfNotFound, OpDelegate theOD, ref FError error) {
			if (thePath.Equals("/")) {
				outIsDirectory = true;
				return _rootFolderId;
			}
			
			FError myError = null;
			string itemId = SelectItemIdForPath(thePath, ref outIsDirectory, ref myError);
			if (itemId == null) {
				// -2 is the not-found code set by SelectItemIdForPath; any other code is a real
				// query failure and is passed on unchanged.
				if (myError.Code != -2 || !theRefreshItemIdCacheIfNotFound) {
					error = myError;
					return null;
				}
				
				// Load the item ids for the directory containing thePath.
				string parentFolderPath = Strings.GetStringByDeletingLastPathComponent(thePath);
				if (!LoadDir(parentFolderPath, theItemFS, theOD, ref error)) {
					return null;
				}
				
				// Try to select again.
				itemId = SelectItemIdForPath(thePath, ref outIsDirectory, ref error);
			}
			return itemId;
		}
		
		/// <summary>
		/// Changes only item_id for the row with this path; size, modified time and checksum stay
		/// as they were.
		/// </summary>
		public bool UpdateItemIdForPath(string theItemId, string thePath, ref FError error) {
			bool ret = false;
			FError myError = null;
			_dbq.InDatabase((ArqDatabase db) => {
				if (!db.ExecuteUpdate("UPDATE items SET item_id = ? WHERE path = ?", new List<object>(new object[] { theItemId, thePath }))) {
					myError = db.LastError();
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
		/// Returns the item's own id on insert. If the insert hits a constraint (path is the
		/// primary key since schema version 2), it returns the id already stored for that path and
		/// leaves that row unchanged.
		/// </summary>
		public string InsertItem(Item theItem, string theParentItemId, string thePath, ref FError error) {
			string ret = theItem.ItemId;
			FError myError = null;
			_dbq.InDatabase((ArqDatabase db) => {
				if (!db.ExecuteUpdate("INSERT INTO items (item_id, path, parent_item_id, is_directory, file_size, file_last_modified, checksum) VALUES (?, ?, ?, ?, ?, ?, ?)", new List<object>(new object[] { theItem.ItemId, thePath, theParentItemId, theItem.IsDirectory, theItem.FileSize, theItem.FileLastModifiedUtc, theItem.Checksum }))) {
					ret = null;
					myError = db.LastError();
					if (myError.Code == SQLiteConstants.SQLITE_CONSTRAINT) {
						// Looks up the existing row whose path caused the conflict.
						using (ArqResultSet rs = db.ExecuteQuery("SELECT item_id FROM items WHERE path = ?", new List<object>(new object[] { thePath }))) {
							if (rs == null) {
								myError = db.LastError();
								return;
							}
							if (rs.Next()) {
								ret = rs.GetStringForColumnIndex(0);
							}
						}
					}
				}
			});
			// A null result means failure; if the conflict lookup found no row, the error reported
			// is the original constraint error.
			if (ret == null) {
				error = myError;
			} else {
				log.Debug("inserted item into cache: " + thePath);
			}
			return ret;
		}
		
		public Dictionary<string, Item> ItemsByNameInDirectory(string thePath, ref FError error) {
			Dictionary<string, Item> ret = null;
			FError myError = null;
			_dbq.InDatabase((ArqDatabase db) => {
				ret = ItemsByNameInDirectory(thePath, db, ref myError);
			});
			if (ret == null) {
				error = myError;
			}
			return ret;
		}
		
		/// <summary>
		/// Resolves the directory path to its item id ("/" gives the root id) and fails with code
		/// -1 if the row is not a directory. Children are then found by parent_item_id, not by path
		/// prefix.
		/// </summary>
		private Dictionary<string, Item> ItemsByNameInDirectory(string thePath, ArqDatabase db, ref FError error) {
			bool isDir = false;
			
			string itemId = SelectItemIdForPath(thePath, db, ref isDir, ref error);
			if (itemId == null) {
				return null;
			}
			if (!isDir) {
				error = new FError(GetErrorDomain(), -1, thePath + " is not a directory");
				return null;
			}

			return ItemsByNameInDirectoryItemId(itemId, db, ref error);
		}

		/// <summary>
		/// Builds a name-to-Item map from rows whose parent_item_id matches, naming each by the
		/// last component of its stored path. A directory with no cached children yields an empty
		/// map, not null, so callers can tell "empty" from "failed".
		/// </summary>
		private Dictionary<string, Item> ItemsByNameInDirectoryItemId(string theDirectoryItemId, ArqDatabase db, ref FError error) {
			using (ArqResultSet rs = db.ExecuteQuery("SELECT path, item_id, is_directory, file_size, file_last_modified, checksum FROM items WHERE parent_item_id = ?", new List<object>(new object[] { theDirectoryItemId }))) {
				if (rs == null) {
					error = db.LastError();
					if (error == null) {
						error = new FError(GetErrorDomain(), -1, "Item Id Cache ItemsByNameInDirectory: missing error information");
					}
					return null;
				}
				Dictionary<string, Item> ret = new Dictionary<string, Item>();
				while (rs.Next()) {
					string path = rs.GetStringForColumnIndex(0);
					string itemId = rs.GetStringForColumnIndex(1);
					int isDir = rs.GetIntForColumnIndex(2);
					long fileSize = rs.GetLongForColumnIndex(3);
					DateTime? lastModifiedUtc = rs.GetDateForColumnIndex(4);
					string checksum = rs.GetStringForColumnIndex(5);
					Item item = new Item();
					item.Name = Strings.GetLastPathComponent(path);
					item.ItemId = itemId;
					item.IsDirectory = isDir != 0;
					// The column is read as long and stored as ulong.
					item.FileSize = (ulong)fileSize;
					// A NULL file_last_modified leaves the Item's default value in place.
					if (lastModifiedUtc != null) {
						item.FileLastModifiedUtc = (DateTime)lastModifiedUtc;
					}
					item.Checksum = checksum;
					// Two rows with the same last component would collapse into one entry, the
					// later row winning.
					ret[item.Name] = item;
				}
				return ret;
			}
		}
		
		/// <summary>
		/// Runs inside a transaction and sets outRollback on any failure, so a partial sync of the
		/// directory is undone as a whole.
		/// </summary>
		public bool SetItemsByName(Dictionary<string, Item> theItemsByName, string theDirectoryItemId, string theDirectoryPath, ref FError error) {
			bool ret = false;
			FError myError = null;
			_dbq.InTransaction((ArqDatabase db, ref bool outRollback) => {
				ret = SetItemsByName(theItemsByName, theDirectoryItemId, theDirectoryPath, db, ref myError);
				if (!ret) {
					outRollback = true;
				}
			});
			if (!ret) {
				error = myError;
			}
			return ret;
		}
		
		/// <summary>
		/// Example: cached {a, b}, received {b with a new id, c}. b's id is updated, c is inserted,
		/// a is deleted (with its subtree if it is a directory), and the directory is marked
		/// loaded.
		/// </summary>
		private bool SetItemsByName(Dictionary<string, Item> theItemsByName, string theDirectoryItemId, string theDirectoryPath, ArqDatabase db, ref FError error) {
			Dictionary<string, Item> existingItemsByName = ItemsByNameInDirectoryItemId(theDirectoryItemId, db, ref error);
			if (existingItemsByName == null) {
				return false;
			}
			
			// Starts as every cached name; each received name is removed below, so what remains
			// are cached names absent from the listing, which are deleted.
			HashSet<string> keysNotPreviouslyCached = new HashSet<string>(existingItemsByName.Keys);
			
			// Add new items, update changed items.
			foreach (string itemName in theItemsByName.Keys) {
				Item receivedItem = theItemsByName[itemName];
				string itemPath = Strings.GetStringByAppendingPathComponent(theDirectoryPath, itemName);
				if (existingItemsByName.ContainsKey(itemName)) {
					Item cachedItem = existingItemsByName[itemName];
					// Only a changed item id triggers a write; a changed size, time or checksum
					// alone is not written for an existing row.
					if (!cachedItem.ItemId.Equals(receivedItem.ItemId)) {
						if (!db.ExecuteUpdate("UPDATE items SET item_id = ? WHERE path = ?", new List<object>(new object[] { receivedItem.ItemId, itemPath }))) {
							error = db.LastError();
							if (error == null) {
								error = new FError(GetErrorDomain(), -1, "update items: missing error information");
							}
							return false;
						}
					}
				} else {
					// is_directory is stored as 1 or 0, matching the read side's "!= 0" test.
					if (!db.ExecuteUpdate("INSERT INTO items (item_id, path, parent_item_id, is_directory, file_size, file_last_modified, checksum) VALUES (?, ?, ?, ?, ?, ?, ?)", new List<object>(new object[] { receivedItem.ItemId, itemPath, theDirectoryItemId, receivedItem.IsDirectory ? 1 : 0, receivedItem.FileSize, receivedItem.FileLastModifiedUtc, receivedItem.Checksum }))) {
						error = db.LastError();
						// A constraint failure here means a row with this path exists but was not
						// listed under this directory's id, so it had a different parent_item_id.
						// Only its item_id is replaced.
						if (error.Code == SQLiteConstants.SQLITE_CONSTRAINT) {
							// The row already exists; just update it.
							log.Debug(itemPath + " already exists");
							if (!db.ExecuteUpdate("UPDATE items SET item_id = ? WHERE path = ?", new List<object>(new object[] { receivedItem.ItemId, itemPath }))) {
								error = db.LastError();
								log.Debug("failed to update existing items row (" + itemPath + "): " + error.Description);
								return false;
							}
						} else {
							// Some other kind of error.
							return false;
						}
					}
				}
				// Names that were inserted or updated are no longer candidates for removal.
				keysNotPreviouslyCached.Remove(itemName);
			}
			
			// Remove missing items.
			foreach (string itemNameToRemove in keysNotPreviouslyCached) {
				string itemPath = Strings.GetStringByAppendingPathComponent(theDirectoryPath, itemNameToRemove);
				if (!db.ExecuteUpdate("DELETE FROM items WHERE path = ?", new List<object>(new object[] { itemPath }))) {
					error = db.LastError();
					return false;
				}
				// A removed directory also loses every descendant row and loaded marker. Example:
				// "/docs" builds the pattern "/docs/%", which matches "/docs/x" and "/docs/y/z"
				// but not "/docsx".
				if (existingItemsByName[itemNameToRemove].IsDirectory) {
					string pathLike = (itemPath.EndsWith("/") ? itemPath : itemPath + "/") + "%";
					if (!db.ExecuteUpdate("DELETE FROM items WHERE path LIKE ?", new List<object>(new object[] { pathLike }))) {
						error = db.LastError();
						return false;
					}
					if (!db.ExecuteUpdate("DELETE FROM loaded_directories WHERE path = ? OR path LIKE ?", new List<object>(new object[] { itemPath, pathLike }))) {
						error = db.LastError();
						return false;
					}
				}
			}
			
			// Marks the directory loaded only if it is not already; path is the primary key of
			// loaded_directories, so a second insert would fail.
			using (ArqResultSet rs = db.ExecuteQuery("SELECT COUNT(*) from loaded_directories WHERE path = ?", new List<object>(new object[] { theDirectoryPath }))) {
				if (rs == null) {
					error = db.LastError();
					return false;
				}
				// COUNT(*) always returns exactly one row, so Next is not checked.
				rs.Next();
				if (rs.GetLongForColumnIndex(0) == 0) {
					if (!db.ExecuteUpdate("INSERT INTO loaded_directories (path) VALUES (?)", new List<object>(new object[] { theDirectoryPath }))) {
						error = db.LastError();
						return false;
					}
				}
			}

            log.Debug("cached " + theItemsByName.Count + " item(s) for directory " + theDirectoryPath + " (" + theDirectoryItemId + ")");
			return true;
		}
		
		/// <summary>
		/// Deletes only the exact path row; descendants and loaded markers are untouched, unlike
		/// RemoveDir.
		/// </summary>
		public bool RemoveFile(string thePath, ref FError error) {
			bool ret = false;
			FError myError = null;
			_dbq.InDatabase((ArqDatabase db) => {
				if (!db.ExecuteUpdate("DELETE FROM items WHERE path = ?", new List<object>(new object[] { thePath }))) {
					myError = db.LastError();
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
		/// Cached child rows stay; afterwards DirIsLoaded reports false for this path, so LoadDir
		/// will list it again when it is needed as a parent.
		/// </summary>
		public bool MarkDirNotLoaded(string thePath, ref FError error) {
			bool ret = false;
			FError myError = null;
			_dbq.InDatabase((ArqDatabase db) => {
				if (!db.ExecuteUpdate("DELETE FROM loaded_directories WHERE path = ?", new List<object>(new object[] { thePath }))) {
					myError = db.LastError();
					return;
				}
				ret = true;
				log.Debug("marked cached dir " + thePath + " not loaded");
			});
			if (!ret) {
				error = myError;
			}
			return ret;
		}
		
		/// <summary>
		/// Deletes the directory's own row, every row under it and their loaded markers in one
		/// queue call. Example: "/a" uses the pattern "/a/%", matching "/a/b" but not "/ab".
		/// </summary>
		public bool RemoveDir(string thePath, ref FError error) {
			bool ret = false;
			FError myError = null;
			_dbq.InDatabase((ArqDatabase db) => {
				string pathLike = (thePath.EndsWith("/") ? thePath : thePath + "/") + "%";
				if (!db.ExecuteUpdate("DELETE FROM items WHERE path = ? OR path LIKE ?", new List<object>(new object[] { thePath, pathLike }))) {
					myError = db.LastError();
					return;
				}
				if (!db.ExecuteUpdate("DELETE FROM loaded_directories WHERE path = ? OR path LIKE ?", new List<object>(new object[] { thePath, pathLike }))) {
					myError = db.LastError();
					return;
				}
				ret = true;
				log.Debug("removed cached dir " + thePath);
			});
			if (!ret) {
				error = myError;
			}
			return ret;
		}
		
		#region internal
		private ItemIdCache() {
		}
		
		private string GetErrorDomain() {
			return "ItemIdCacheErrorDomain";
		}

		/// <summary>
		/// Keeps the cache usable after a failed delete; the reopen error is dropped so the caller
		/// sees the delete's error, and the result is always false.
		/// </summary>
		private bool ReopenAfterFailedReset() {
			FError reopenError = null;
			InitDatabaseQueue(ref reopenError);
			return false;
		}
		
		/// <summary>
		/// The database path is per storage id, e.g. id 7 gives
		/// "&lt;ApplicationSupportDir&gt;/cache.noindex/storageLocations/7/itemIdCache.db". Returns
		/// null on failure so New does too.
		/// </summary>
		private ItemIdCache Init(long theId, string theRootFolderId, ref FError error) {
			_rootFolderId = theRootFolderId;
			_dbPath = FenneDorConstants.Shared.ApplicationSupportDir + "/cache.noindex/storageLocations/" + theId + "/itemIdCache.db";
			if (!FileManager.SharedFileManager.EnsureParentPathExistsForPath(_dbPath, ref error)) {
				return null;
			}
			
			if (!InitDatabaseQueue(ref error)) {
				return null;
			}
			
			return this;
		}
		
		/// <summary>
		/// Each migration block runs when the version equals its number and then bumps it, so a new
		/// database (version 0) passes through every step to 5, and one at version 3 runs only
		/// steps 3 and 4. ret becomes true only after the last step.
		/// </summary>
		private bool InitDatabaseQueue(ref FError error) {
			_dbq = ArqDatabaseQueue.NewArqDatabaseQueue(_dbPath, ref error);
			if (_dbq == null) {
				return false;
			}
			
			bool ret = false;
			FError myError = null;
			_dbq.InDatabase((ArqDatabase db) => {
				using (ArqResultSet rs = db.ExecuteQuery("PRAGMA journal_mode=WAL")) {
					if (rs == null) {
						myError = db.LastError();
						return;
					}
					rs.Next();
					log.Debug("journal_mode for " + _dbPath + ": " + rs.GetStringForColumnIndex(0));					
				}
				
				int? schemaVersion = GetSchemaVersion(db, ref myError);
				if (schemaVersion == null) {
					return;
				}
				if (schemaVersion == 0) {
					if (!db.ExecuteUpdate("CREATE TABLE IF NOT EXISTS loaded_directories (path TEXT NOT NULL PRIMARY KEY)")) {
						myError = db.LastError();
						return;
					}
					if (!db.ExecuteUpdate("CREATE TABLE IF NOT EXISTS items (item_id TEXT NOT NULL PRIMARY KEY, path TEXT NOT NULL, parent_item_id TEXT NOT NULL, is_directory INTEGER NOT NULL)")) {
						myError = db.LastError();
						return;
					}
					if (!db.ExecuteUpdate("CREATE UNIQUE INDEX IF NOT EXISTS items_path ON items(path)")) {
						myError = db.LastError();
						return;
					}
					if (!db.ExecuteUpdate("CREATE INDEX IF NOT EXISTS items_parent_item_id ON items(parent_item_id)")) {
						myError = db.LastError();
						return;
					}

					schemaVersion = IncrementSchemaVersion((int)schemaVersion, db, ref myError);
					if (schemaVersion == null) {
						return;
					}
				}
				// Version 1 drops items (and with it the unique path index from step 0) and
				// recreates it with path as the primary key. That is the uniqueness InsertItem and
				// SetItemsByName rely on for constraint errors.
				if (schemaVersion == 1) {
					if (!db.ExecuteUpdate("DROP TABLE IF EXISTS items")) {
						myError = db.LastError();
						return;
					}
					if (!db.ExecuteUpdate("CREATE TABLE IF NOT EXISTS items (path TEXT NOT NULL PRIMARY KEY, item_id TEXT NOT NULL, parent_item_id TEXT NOT NULL, is_directory INTEGER NOT NULL)")) {
						myError = db.LastError();
						return;
					}
					if (!db.ExecuteUpdate("CREATE INDEX IF NOT EXISTS items_parent_item_id ON items(parent_item_id)")) {
						myError = db.LastError();
						return;
					}
					schemaVersion = IncrementSchemaVersion((int)schemaVersion, db, ref myError);
					if (schemaVersion == null) {
						return;
					}
				}
				// Steps 2 and 4 only empty both tables, so every directory must be listed again.
				// Step 3 also adds the size, modified-time and checksum columns.
				if (schemaVersion == 2) {
					if (!db.ExecuteUpdate("DELETE FROM items")) {
						myError = db.LastError();
						return;
					}
					if (!db.ExecuteUpdate("DELETE FROM loaded_directories")) {
						myError = db.LastError();
						return;
					}
					schemaVersion = IncrementSchemaVersion((int)schemaVersion, db, ref myError);
					if (schemaVersion == null) {
						return;
					}
				}
				if (schemaVersion == 3) {
					if (!db.ExecuteUpdate("DELETE FROM items")) {
						myError = db.LastError();
						return;
					}
					if (!db.ExecuteUpdate("DELETE FROM loaded_directories")) {
						myError = db.LastError();
						return;
					}
					if (!db.ExecuteUpdate("ALTER TABLE items ADD COLUMN file_size INTEGER")) {
						myError = db.LastError();
						return;
					}
					if (!db.ExecuteUpdate("ALTER TABLE items ADD COLUMN file_last_modified DATETIME")) {
						myError = db.LastError();
						return;
					}
					if (!db.ExecuteUpdate("ALTER TABLE items ADD COLUMN checksum TEXT")) {
						myError = db.LastError();
						return;
					}
					schemaVersion = IncrementSchemaVersion((int)schemaVersion, db, ref myError);
					if (schemaVersion == null) {
						return;
					}
				}
				if (schemaVersion == 4) {
					if (!db.ExecuteUpdate("DELETE FROM items")) {
						myError = db.LastError();
						return;
					}
					if (!db.ExecuteUpdate("DELETE FROM loaded_directories")) {
						myError = db.LastError();
						return;
					}
					schemaVersion = IncrementSchemaVersion((int)schemaVersion, db, ref myError);
					if (schemaVersion == null) {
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
		/// outIsDirectory is always assigned; it is false on a miss or failure.
		/// </summary>
		public string SelectItemIdForPath(string thePath, ref bool outIsDirectory, ref FError error) {
			string ret = null;
			bool isDir = false;
			FError myError = null;
			_dbq.InDatabase((ArqDatabase db) => {
				ret = SelectItemIdForPath(thePath, db, ref isDir, ref myError);
			});
			outIsDirectory = isDir;
			if (ret == null) {
				error = myError;
			}
			return ret;
		}
		
		/// <summary>
		/// A path with no row gets code -2, which ItemIdForPath and LoadDir treat as a plain cache
		/// miss. ORDER BY rowid takes the earliest row, though path is unique under the current
		/// schema.
		/// </summary>
		public string SelectItemIdForPath(string thePath, ArqDatabase db, ref bool outIsDirectory, ref FError error) {
			if (thePath.Equals("/")) {
				outIsDirectory = true;
				return _rootFolderId;
			}
			
			string ret = null;
			FError err = null;
			bool isDir = false;
			using (ArqResultSet rs = db.ExecuteQuery("SELECT item_id, is_directory FROM items WHERE path = ? ORDER BY rowid", new List<object>(new object[] { thePath }))) {
				if (rs == null) {
					err = db.LastError();
				} else {
					if (rs.Next()) {
						ret = rs.GetStringForColumnIndex(0);
						isDir = rs.GetIntForColumnIndex(1) != 0;
					} else {
						err = new FError(GetErrorDomain(), -2, "item not found in cache for " + thePath);
					}
				}
			}

			outIsDirectory = isDir;
			if (ret == null) {
				error = err;
			}
			return ret;
		}
		
		/// <summary>
		/// A failed query also yields false, so errors look the same as "not loaded".
		/// </summary>
		public bool DirIsLoaded(string thePath) {
			bool ret = false;
			_dbq.InDatabase((ArqDatabase db) => {
				using (ArqResultSet rs = db.ExecuteQuery("SELECT COUNT(*) FROM loaded_directories WHERE path = ?", new List<object>(new object[] { thePath }))) {
					if (rs == null) {
						return;
					}
					rs.Next();
					ret = rs.GetIntForColumnIndex(0) != 0;
				}
			});
			if (!ret) {
				log.Debug(thePath + " not loaded");
			}
			return ret;
		}
		
		/// <summary>
		/// Loads ancestors top-down before listing thePath. Example: "/a/b" with "/a" unloaded
		/// calls LoadDir("/a"), which reaches LoadDir("/"); that skips the parent check and lists
		/// the root. The parent lookup only fails the load when the parent is cached as a
		/// non-directory; a failed lookup is just logged. The listing from ItemFS is checked only
		/// for null and is not used here.
		/// </summary>
		private bool LoadDir(string thePath, ItemFS theItemFS, OpDelegate theOD, ref FError error) {
			if (!thePath.Equals("/")) {
				string parentFolderPath = Strings.GetStringByDeletingLastPathComponent(thePath);
				if (!DirIsLoaded(parentFolderPath) && !LoadDir(parentFolderPath, theItemFS, theOD, ref error)) {
					return false;
				}
				
				// Check that parentFolderPath exists.
				bool isDir = false;
				FError myError = null;
				if (SelectItemIdForPath(parentFolderPath, ref isDir, ref myError) == null) {
					if (myError.Code != -2) {
						log.Debug(parentFolderPath + " doesn't exist");
					}
				} else if (!isDir) {
					error = new FError(GetErrorDomain(), -1, "parent dir " + parentFolderPath + " is not a directory");
					return false;
				}
			}
			
			if (theItemFS.ItemsByNameInDirectory(thePath, theOD, ref error) == null) {
				return false;
			}
			
			return true;
		}

		/// <summary>
		/// Creates the one-row index_schema table if needed; an empty table gets a row with 0, and
		/// 0 is returned.
		/// </summary>
		public int? GetSchemaVersion(ArqDatabase db, ref FError error) {
			if (!db.ExecuteUpdate("CREATE TABLE IF NOT EXISTS index_schema (version INTEGER PRIMARY KEY)")) {
				error = db.LastError();
				return null;
			}
			
			int schemaVersion = 0;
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
					schemaVersion = rs.GetIntForColumnIndex(0);
				}
			}
			return schemaVersion;
		}
		
		private int? IncrementSchemaVersion(int theSchemaVersion, ArqDatabase db, ref FError error) {
            // The UPDATE has no WHERE clause, which suits the single row that GetSchemaVersion
            // keeps.
            if (!db.ExecuteUpdate("UPDATE index_schema SET version = ?", theSchemaVersion + 1)) {
                error = db.LastError();
                return null;
            }
            return theSchemaVersion + 1;
		}

		/// <summary>
		/// Returned for "/"; it is never stored in the items table.
		/// </summary>
		private string _rootFolderId;
		private string _dbPath;
		/// <summary>
		/// Replaced by DestroySelf and InitDatabaseQueue; all database access goes through its
		/// InDatabase and InTransaction calls.
		/// </summary>
		private ArqDatabaseQueue _dbq;
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);
		#endregion
	}
}
