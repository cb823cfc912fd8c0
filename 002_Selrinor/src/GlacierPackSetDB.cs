/*
 * Keeps a per-pack-set database file that maps each object SHA1 to the Glacier archive id, pack
 * SHA1, offset and length where that object is stored. Init builds the file path, makes sure the
 * parent directory exists, opens a database queue, creates the table, and on schema version 0 adds
 * indices and records version 1. Every read and write runs as a closure passed to the queue's
 * InDatabase. The closure stores its result and error in captured locals, and the method copies
 * them out afterward. Inserting entries for a pack first removes that pack's existing rows, and if
 * the insert fails it removes the rows again.
 */
using log4net;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Selrinor {
	public class GlacierPackSetDB {
		/// <summary>
		/// Bucket UUID and suffix joined by a hyphen; used as the database file name.
		/// </summary>
		private string _packSetName;
		private string _path;
		/// <summary>
		/// Every database access in this class goes through this queue's InDatabase.
		/// </summary>
		private ArqDatabaseQueue _dbq;

		public static GlacierPackSetDB New(long theStorageLocationId, string theBucketUUID, string theSuffix, ref FError error) {
			return new GlacierPackSetDB().Init(theStorageLocationId, theBucketUUID, theSuffix, ref error);
		}
		/// <summary>
		/// An empty list returns true without touching the database. Only the first entry's
		/// PackSHA1 decides which existing rows are deleted beforehand, which keeps a re-insert of
		/// the same pack from colliding with the object_sha1 primary key.
		/// </summary>
		public bool InsertGlacierPackIndexEntries(List<GlacierPackIndexEntry> theGPIEs, OpDelegate theOD, ref FError error) {
			if (theGPIEs.Count == 0) {
				return true;
			}
			var packSHA1 = theGPIEs.First().PackSHA1;

			if (!DeleteExistingPIEsForPackSHA1(packSHA1, ref error)) {
				return false;
			}

			FError err = null;
			if (!InsertPIEs(theGPIEs, theOD, ref err)) {
				log.Error("error inserting pack index entries: " + err.Description);
				error = err;

				// Clean up in case we wrote some of them.
				if (!DeleteExistingPIEsForPackSHA1(packSHA1, ref err)) {
					log.Error("error cleaning up after pack index entry insert error: " + err.Description);
				}

				return false;
			}
			return true;
		}

		/// <summary>
		/// Returns an empty set when the table has no rows, and null with error set when the query
		/// fails.
		/// </summary>
		public HashSet<string> PackSHA1s(ref FError error) {
			var ret = new HashSet<string>();
			FError myErr = null;
			_dbq.InDatabase((ArqDatabase db) => {
				using (var rs = db.ExecuteQuery("SELECT DISTINCT pack_sha1 FROM glacier_pack_index_entries")) {
					if (rs == null) {
						ret = null;
						myErr = db.LastError();
						return;
					}
					while (rs.Next()) {
						ret.Add(rs.GetStringForColumnIndex(0));
					}
				}
			});
			if (ret == null) {
				error = myErr;
			}
			return ret;
		}

		/// <summary>
		/// Returns the first matching row; a missing row gives null with a code -2 error in this
		/// class's domain.
		/// </summary>
		public GlacierPackIndexEntry GlacierPackIndexEntryForSHA1(string theSHA1, ref FError error) {

			GlacierPackIndexEntry ret = null;
			FError myErr = null;
			_dbq.InDatabase((ArqDatabase db) => {
				using (var rs = db.ExecuteQuery("SELECT * FROM glacier_pack_index_entries WHERE object_sha1 = ?", new List<object>() { theSHA1 })) {
					if (rs == null) {
						myErr = db.LastError();
						return;
					}
					if (rs.Next()) {
						ret = new GlacierPackIndexEntry(rs.GetStringForColumn("pack_sha1"),
             rs.GetStringForColumn("archive_id"),
             rs.GetLongForColumn("offset"),
             rs.GetLongForColumn("length"),
             rs.GetStringForColumn("object_sha1"));
					} else {
						myErr = new FError(GetErrorDomain(), -2, "packed object " + theSHA1 + " not found in db");
					}
				}
			});

			if (ret == null) {
				error = myErr;
			}
			return ret;
		}

		/// <summary>
		/// Size is the end of the entry with the highest offset, for example offset 1000 and length
		/// 200 gives 1200. An archive with no entries gives 0, and a query failure gives null with
		/// error set.
		/// </summary>
		public long? SizeOfGlacierPackWithArchiveId(string theArchiveId, ref FError error) {
			long? ret = default(long?);
			FError myErr = null;
			_dbq.InDatabase((ArqDatabase db) => {
				using (ArqResultSet rs = db.ExecuteQuery("SELECT offset, length from glacier_pack_index_entries WHERE archive_id = ? ORDER BY offset DESC LIMIT 1", new List<object>() { theArchiveId })) {
					if (rs == null) {
						myErr = db.LastError();
						return;
					}
					if (rs.Next()) {
						ret = rs.GetLongForColumn("offset") + rs.GetLongForColumn("length");
					} else {
						ret = 0;
					}
				}
			});

			if (ret == null) {
				error = myErr;
			}
			return ret;
		}

		private GlacierPackSetDB() {
		}

		private string GetErrorDomain() {
			return "GlacierPackSetErrorDomain";
		}
		private GlacierPackSetDB Init(long theStorageLocationId, string theBucketUUID, string theSuffix, ref FError error) {
			// For example, storage location 7, bucket "b" and suffix "s" give
			// .../cache.noindex/storageLocations/7/arq5/packsets/b-s.db under the application
			// support directory.
			_packSetName = theBucketUUID + "-" + theSuffix;
			_path = FenneDorConstants.Shared.ApplicationSupportDir + "/cache.noindex/storageLocations/" + theStorageLocationId.ToString()
				+ "/arq5/packsets/" + _packSetName + ".db";
			if (!FileManager.SharedFileManager.EnsureParentPathExistsForPath(_path, ref error)) {
				return null;
			}

			_dbq = ArqDatabaseQueue.NewArqDatabaseQueue(_path, ref error);
			if (_dbq == null) {
				return null;
			}

			bool ret = false;
			FError myErr = null;

			_dbq.InDatabase((ArqDatabase db) => {
				// IF NOT EXISTS lets Init reopen an existing database file without error.
				if (!db.ExecuteUpdate("CREATE TABLE IF NOT EXISTS glacier_pack_index_entries (" +
					 "object_sha1 TEXT NOT NULL PRIMARY KEY, " +
					 "archive_id TEXT NOT NULL, " +
					 "pack_sha1 TEXT NOT NULL, " +
					 "offset INTEGER NOT NULL, " +
					 "length INTEGER NOT NULL)")) {
					myErr = db.LastError();
					return;
				}

				var schemaVersion = SchemaVersion(db);
				// The index statements lack IF NOT EXISTS, so they run only at version 0; setting
				// version 1 afterward keeps later opens from repeating them.
				if (schemaVersion == 0) {
					// Create indices.
					if (!db.ExecuteUpdate("CREATE INDEX glacier_pack_index_entries_pack_sha1 ON glacier_pack_index_entries (pack_sha1)")) {
						myErr = db.LastError();
						return;
					}
					if (!db.ExecuteUpdate("CREATE INDEX glacier_pack_index_entries_object_sha1 ON glacier_pack_index_entries (object_sha1)")) {
						myErr = db.LastError();
						return;
					}
					// A failure here leaves ret false, so Init returns null with myErr.
					if (!SetSchemaVersion(1, db, ref myErr)) {
						return;
					}
				}
				ret = true;
			});

			if (!ret) {
				error = myErr;
				return null;
			}
			return this;
		}

		private bool DeleteExistingPIEsForPackSHA1(string thePackSHA1, ref FError error) {
			bool ret = false;
			FError myErr = null;
			_dbq.InDatabase((ArqDatabase db) => {
				if (!db.ExecuteUpdate("DELETE FROM glacier_pack_index_entries WHERE pack_sha1 = ?", new List<object>() { thePackSHA1 })) {
					myErr = db.LastError();
					return;
				}
				ret = true;
			});
			if (!ret) {
				error = myErr;
			}
			return ret;
		}

		/// <summary>
		/// All rows are inserted in one InDatabase call, stopping at the first failure. Rows
		/// inserted before that failure remain, which is why the caller cleans up.
		/// </summary>
		private bool InsertPIEs(List<GlacierPackIndexEntry> thePIEs, OpDelegate theOD, ref FError error) {
			bool ret = false;
			FError myErr = null;
			_dbq.InDatabase((ArqDatabase db) => {
				foreach (var pie in thePIEs) {
					if (!db.ExecuteUpdate("INSERT INTO glacier_pack_index_entries (archive_id, object_sha1, pack_sha1, offset, length) VALUES (?, ?, ?, ?, ?)",
							new List<object>() { pie.ArchiveId, pie.ObjectSHA1, pie.PackSHA1, pie.Offset, pie.DataLength })) {
						myErr = db.LastError();
						return;
					}
				}
				ret = true;
			});
			if (!ret) {
				error = myErr;
			}
			return ret;
		}

		/// <summary>
		/// Creates packset_schema when it is missing, and seeds a row with version 0 when the table
		/// is empty. Any database error is logged and reported as version 0, which sends Init into
		/// index creation.
		/// </summary>
		private int SchemaVersion(ArqDatabase db) {
			if (!db.TableExists("packset_schema")) {
				if (!db.ExecuteUpdate("CREATE TABLE IF NOT EXISTS packset_schema (version INTEGER NOT NULL PRIMARY KEY)")) {
					log.Error(db.LastError().Description);
					return 0;
				}
			}
			using (var rs = db.ExecuteQuery("SELECT version FROM packset_schema")) {
				if (rs == null) {
					log.Error(db.LastError().Description);
					return 0;
				}
				int ret = 0;
				if (!rs.Next()) {
					// The seeded row gives the later UPDATE in SetSchemaVersion a row to change.
					if (!db.ExecuteUpdate("INSERT INTO packset_schema VALUES (0)")) {
						log.Error(db.LastError().Description);
					}
				} else {
					ret = rs.GetIntForColumn("version");
				}
				return ret;
			}
		}

		/// <summary>
		/// The previous version is read only for the debug log; the UPDATE has no WHERE, so it sets
		/// every row in packset_schema.
		/// </summary>
		private bool SetSchemaVersion(int theSchemaVersion, ArqDatabase db, ref FError error) {
			var previousSchemaVersion = SchemaVersion(db);
			log.Debug("updating packset_schema version from " + previousSchemaVersion.ToString() + " to " + theSchemaVersion.ToString());
			if (!db.ExecuteUpdate("UPDATE packset_schema SET version = ?", new List<object>() { theSchemaVersion })) {
				error = db.LastError();
				return false;
			}
			return true;
		}

		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
	}
}
