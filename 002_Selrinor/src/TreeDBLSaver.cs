/*
 * Collects the database ids that one tree's children produce and writes the tree row and its
 * reference rows once every child has reported in. Child loaders call the Add methods and then
 * DidFinishChildNodeWithName. When the last remaining name is removed, SaveWithLoader inserts the
 * tree and passes the new tree id upward. A BackupRecordSaver target saves the record; a parent
 * TreeDBLSaver stores the id as a tree reference and counts this tree as finished. Completion thus
 * climbs from the leaves through nested savers to the backup record.
 */
using System;
using System.Collections.Generic;
using log4net;

namespace Selrinor
{
	public class TreeDBLSaver
	{
		public TreeDBLSaver(string theName, BlobLoc theTreeBlobLoc, List<string> theChildNodeNames, string theBackupFolderUUID, BackupRecordSaver theBackupRecordSaver)
		{
			_name = theName;
			_treeBlobLoc = theTreeBlobLoc;
			_backupFolderUUID = theBackupFolderUUID;
			_backupRecordSaver = theBackupRecordSaver;

			// Copying the list means removing finished names leaves the caller's list unchanged.
			this._remainingChildNodeNames = new List<string>(theChildNodeNames);
			_treeTuples = new List<List<long>>();
			_packedBlobTuples = new List<List<long>>();
			_unpackedBlobTuples = new List<List<long>>();
		}
		public TreeDBLSaver(string theName, BlobLoc theTreeBlobLoc, List<string> theChildNodeNames, string theBackupFolderUUID, TreeDBLSaver theTreeDBLSaver)
		{
			_name = theName;
			_treeBlobLoc = theTreeBlobLoc;
			_backupFolderUUID = theBackupFolderUUID;
			_treeDBLSaver = theTreeDBLSaver;
			
			this._remainingChildNodeNames = new List<string>(theChildNodeNames);
			_treeTuples = new List<List<long>>();
			_packedBlobTuples = new List<List<long>>();
			_unpackedBlobTuples = new List<List<long>>();
		}
		public string GetErrorDomain()
		{
			return "TreeDBLSaverErrorDomain";
		}
		/// <summary>
		/// Tuple order matches the tree_tree_refs columns that follow referring_tree_id: name id,
		/// then referred tree id.
		/// </summary>
		public void AddTreeDbId(long theTreeDbId, long theNameDbId)
		{
			_treeTuples.Add(new List<long>() { theNameDbId, theTreeDbId });
		}
		/// <summary>
		/// Stored as (name id, index, blob id), the column order after referring_tree_id in
		/// tree_packed_blob_refs; AddUnpackedBlobDbId uses the same order for
		/// tree_unpacked_blob_refs.
		/// </summary>
		public void AddPackedBlobDbId(long theBlobDbId, long theNameDbId, int theIndex)
		{
			_packedBlobTuples.Add(new List<long>() { theNameDbId, theIndex, theBlobDbId});		
		}
		public void AddUnpackedBlobDbId(long theBlobDbId, long theNameDbId, int theIndex)
		{
			_unpackedBlobTuples.Add(new List<long>() { theNameDbId, theIndex, theBlobDbId });
		}
		/// <summary>
		/// A name not in the remaining list, including one already finished, is an error. Remove
		/// drops only the first match, so duplicate names each need a call. E.g. with [a, b],
		/// finishing a leaves [b], and finishing b empties the list and triggers the save.
		/// </summary>
		public bool DidFinishChildNodeWithName(string theName, BackupSetDBLoader theLoader, ArqDatabase db, ref FError error)
		{
			if (!_remainingChildNodeNames.Contains(theName)) {
				error = new FError(GetErrorDomain(), -1, "no child node named " + theName);
				return false;
			}
			_remainingChildNodeNames.Remove(theName);
			if (_remainingChildNodeNames.Count == 0) {
				if (!SaveWithLoader(theLoader, db, ref error)) {
					return false;
				}
			}
			
			return true;
		}
		/// <summary>
		/// Refuses to run while children remain. The name id is what a parent saver needs for its
		/// tree reference row.
		/// </summary>
		public bool SaveWithLoader(BackupSetDBLoader theLoader, ArqDatabase db, ref FError error)
		{
			if (_remainingChildNodeNames.Count > 0) {
				error = new FError(GetErrorDomain(), -1, "internal error: not all child nodes were processed");
				return false;
			}
			
			long? treeDbId = InsertTreeAndRefsWithLoader(theLoader, db, ref error);
			if (treeDbId == null) {
				return false;
			}
			
			long? nameDbId = theLoader.BackupSetDB.SelectOrInsertDbIdForName(_name, db, ref error);
			if (nameDbId == null) {
				return false;
			}
			
			if (_backupRecordSaver != null) {
				_backupRecordSaver.SetTreeDbId(treeDbId.Value);
				if (!_backupRecordSaver.Save(db, ref error)) {
					return false;
				}
			} else {
				_treeDBLSaver.AddTreeDbId(treeDbId.Value, nameDbId.Value);
				if (!_treeDBLSaver.DidFinishChildNodeWithName(_name, theLoader, db, ref error)) {
					return false;
				}
			}
			return true;
		}
		
		#region private
		private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		private String _name;
		private BlobLoc _treeBlobLoc;
		private string _backupFolderUUID;
		private BackupRecordSaver _backupRecordSaver;
		private TreeDBLSaver _treeDBLSaver;
		
		/// <summary>
		/// Children that have not yet reported; the save fires when this list becomes empty.
		/// </summary>
		private List<String> _remainingChildNodeNames = new List<string>();
		private List<List<long>> _treeTuples = new List<List<long>>();
		private List<List<long>> _packedBlobTuples = new List<List<long>>();
		private List<List<long>> _unpackedBlobTuples = new List<List<long>>();
		/// <summary>
		/// Inserts the tree row from the tree blob's pack file id, identifier, offset, length and
		/// backup folder, then one reference row per collected tuple, each prefixed with the tree
		/// id. The pack file must already be known to the loader.
		/// </summary>
		private long? InsertTreeAndRefsWithLoader(BackupSetDBLoader theLoader, ArqDatabase db, ref FError error) {
			long? packFileDbId = theLoader.DbIdForPackFileWithRelativePath(_treeBlobLoc.RelativePath, db, ref error);
			if (packFileDbId == null) {
				return null;
			}
			FError mye = null;
			long? treeDbId = null;
			List<object> params0 = new List<object>() { packFileDbId.Value, _treeBlobLoc.BlobIdentifier, _treeBlobLoc.Offset, _treeBlobLoc.Length, _backupFolderUUID };
			if (!db.ExecuteUpdate("INSERT INTO trees(pack_file_id, blob_identifier, offset, length, backup_folder_uuid) VALUES (?, ?, ?, ?, ?)", params0)) {
				mye = db.LastError();
				if (mye == null) {
					mye = new FError(GetErrorDomain(), -1, "database error (missing error information)");
				}
				// A constraint violation means a matching tree row may exist, so its id is looked
				// up by the same five values and reused; if none is found, the constraint error is
				// returned.
				if (mye.Code == SQLiteConstants.SQLITE_CONSTRAINT) {
					// Get the tree_id who would have caused this violation:
					using (ArqResultSet resultSet = db.ExecuteQuery("SELECT t.id FROM trees t WHERE t.blob_identifier = ? AND t.offset = ? AND t.length = ? AND t.pack_file_id = ? AND t.backup_folder_uuid = ?",
						new List<object>() { _treeBlobLoc.BlobIdentifier, _treeBlobLoc.Offset, _treeBlobLoc.Length, packFileDbId.Value, _backupFolderUUID })) {
						if (resultSet == null) {
							mye = db.LastError();
							error = mye;
							return null;
						}
						if (resultSet.Next()) {
							treeDbId = resultSet.GetLongForColumnIndex(0);
						}
					}
					if (treeDbId == null) {
						error = mye;
						return null;
					}
				} else {
					error = mye;
					return null;
				}
			} else {
				treeDbId = db.LastInsertRowId;
			}
			
			if (treeDbId == null) {
				return null;
			}
			
			// Reference rows are inserted whether the tree row was new or reused.
			foreach (List<long> tupleValues in _treeTuples) {
				List<object> params1 = new List<object>();
				params1.Add(treeDbId.Value);
				for (int i = 0; i < tupleValues.Count; i++) {
					params1.Add(tupleValues[i]);
				}
				if (!db.ExecuteUpdate("INSERT INTO tree_tree_refs(referring_tree_id, name_id, referred_to_tree_id) VALUES (?, ?, ?)",
					params1)) {
					mye = db.LastError();
					if (mye == null) {
						mye = new FError(GetErrorDomain(), -1, "database error (missing error information)");
					}
					error = mye;
					return null;
				}
			}
			foreach (List<long> tupleValues in _unpackedBlobTuples) {
				List<object> params1 = new List<object>();
				params1.Add(treeDbId.Value);
				for (int i = 0; i < tupleValues.Count; i++) {
					params1.Add(tupleValues[i]);
				}
				if (!db.ExecuteUpdate("INSERT INTO tree_unpacked_blob_refs (referring_tree_id, name_id, blob_index, referred_to_unpacked_blob_id) VALUES (?, ?, ?, ?)",
					params1)) {
					mye = db.LastError();
					if (mye == null) {
						mye = new FError(GetErrorDomain(), -1, "database error (missing error information)");
					}
					error = mye;
					return null;
				}
			}
			foreach (List<long> tupleValues in _packedBlobTuples) {
				List<object> params1 = new List<object>();
				params1.Add(treeDbId.Value);
				for (int i = 0; i < tupleValues.Count; i++) {
					params1.Add(tupleValues[i]);
				}
				if (!db.ExecuteUpdate("INSERT INTO tree_packed_blob_refs (referring_tree_id, name_id, blob_index, referred_to_packed_blob_id) VALUES (?, ?, ?, ?)",
					params1)) {
					mye = db.LastError();
					if (mye == null) {
						mye = new FError(GetErrorDomain(), -1, "database error (missing error information)");
					}
					error = mye;
					return null;
				}
			}
			return treeDbId;
		}
		#endregion
	}
}
