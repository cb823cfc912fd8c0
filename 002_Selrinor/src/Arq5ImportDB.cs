/*
 * Keeps a per-activity SQLite cache that maps a tree blob key's SHA1 to the JSON form of its Node.
 * Instances come only from New, which deletes any existing database for the activity so every
 * import starts empty, then creates the nodes table in WAL mode. Lookups and inserts run as
 * closures on an ArqDatabaseQueue and pass results out through captured locals. After Dispose the
 * queue is null, so the lookup and insert methods must not be called.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Reflection;

namespace Selrinor {
	// DB that holds the imported Arq5 data.
	// We store the tree nodes that are referenced by an Arq5 commit.
    public class Arq5ImportDB : IDisposable {
	    private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public static Arq5ImportDB New(String theActivityUUID, ref FError error) {
	        return new Arq5ImportDB().Init(theActivityUUID, ref error);
		}

		private string _dbPath;
		private ArqDatabaseQueue _dbq;

		/// <summary>
		/// Returns the cached Node for the key's SHA1, matching on SHA1 alone. A missing row sets
		/// error code -2 and JSON that fails to parse sets code -1; in both cases null is returned.
		/// </summary>
		public Node NodeForArq5TreeBBlobKey(BlobKey theTreeBlobKey, ref FError error) {
			String jsonString = null;
			FError myError = null;

			_dbq.InDatabase((db) => {
				using(ArqResultSet rs = db.ExecuteQuery("SELECT node_json FROM nodes WHERE sha1 = ?", new List<object>() { theTreeBlobKey.SHA1 })) {
					if(rs == null) {
						myError = db.LastError();
						return;
					}
					if(!rs.Next()) {
						myError = new FError(GetErrorDomain(), -2, "not found");
						return;
					}

					jsonString = rs.GetStringForColumnIndex(0);
				}
			});

			// jsonString is set only after a row is found, so null here means the query failed or
			// matched nothing, and myError holds which.
			if(jsonString == null) {
				error = myError;
				return null;
			}
			try {
				return new Node(Newtonsoft.Json.Linq.JObject.Parse(jsonString));
			} catch(Exception ex) {
				log.Debug(ex.ToString());
				error = new FError(GetErrorDomain(), -1, ex.Message);
				return null;
			}
		}

        /// <summary>
        /// Stores theNode as JSON under the key's SHA1. The column is UNIQUE, so inserting the same
        /// SHA1 twice fails and returns false with the database's error.
        /// </summary>
        public bool InsertNodeForArq5TreeBlobKey(BlobKey theTreeBlobKey, Node theNode, ref FError error) {
			String jsonString = Newtonsoft.Json.JsonConvert.SerializeObject(theNode.ToJSON());
			FError myError = null;
			bool ret = false;

			_dbq.InDatabase((db) => {
				if(!db.ExecuteUpdate("INSERT INTO nodes (sha1, node_json) VALUES (?, ?)", new List<Object>() { theTreeBlobKey.SHA1, jsonString })) {
					myError = db.LastError();
					return;
				}
				ret = true;
			});
			if(!ret) {
				error = myError;
			}
			return ret;
		}

		// Dispose Pattern Implementation
		~Arq5ImportDB() {
			Dispose(false);
		}

		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Nulling the queue lets Dispose run more than once, including from the finalizer, without
		/// disposing the queue twice.
		/// </summary>
		protected virtual void Dispose(bool disposing) {
		    if (_dbq != null) {
				_dbq.Dispose();
				_dbq = null;
			}
		}

		// end Dispose Pattern Implementation

		private Arq5ImportDB() { }

		private String GetErrorDomain() {
			return "Arq5ImportDBErrorDomain";
		}

		private Arq5ImportDB Init(String theActivityUUID, ref FError error) {
			// Embedding the activity UUID in the file name gives each activity its own database
			// file.
			_dbPath = FenneDorConstants.Shared.ApplicationSupportDir + "/cache.noindex/arq5import/arq5import" + theActivityUUID + ".db";

	        if (!FileManager.SharedFileManager.EnsureParentPathExistsForPath(_dbPath, ref error)) {
		        return null;
	        }
	        // A leftover database from an earlier run with the same UUID is deleted so its nodes
	        // are never returned.
	        if (FileManager.SharedFileManager.ItemExistsAtPath(_dbPath)) {
		        log.Debug("deleting existing Arq5ImportDB: " + _dbPath);
		        if (!FileManager.SharedFileManager.RemoveItemAtPath(_dbPath, ref error)) {
			        return null;
		        }
	        }

			_dbq = ArqDatabaseQueue.NewArqDatabaseQueue(_dbPath, ref error);
			if(_dbq == null) {
				return null;
			}

			bool ret = false;
			FError myError = null;
			_dbq.InDatabase((db) => {
				// Set journal mode.
				using(ArqResultSet rs = db.ExecuteQuery("PRAGMA journal_mode=WAL")) {
					if(rs == null) {
						myError = db.LastError();
						return;
					}
					// The mode SQLite reports is only logged, not checked, so setup continues even
					// if the database stays in another journal mode.
					rs.Next();
					String journalMode = rs.GetStringForColumnIndex(0);
					log.Debug("journal mode for " + _dbPath + ": " + journalMode);
				}

				if(!db.ExecuteUpdate("CREATE TABLE IF NOT EXISTS nodes ( id INTEGER PRIMARY KEY AUTOINCREMENT,  sha1 TEXT NOT NULL UNIQUE,  node_json TEXT NOT NULL)")) {
					myError = db.LastError();
					return;
				}
				// Don't assign "unique" index to nodes table until we can figure out why sections of the backup set couldn't be imported for a Backblaze backup set.
				if(!db.ExecuteUpdate("CREATE INDEX IF NOT EXISTS nodes_sha1 ON nodes (sha1)")) {
					myError = db.LastError();
					return;
				}
				ret = true;
			});
			if(!ret) {
				error = myError;
				return null;
			}
			return this;
		}
	}
}
