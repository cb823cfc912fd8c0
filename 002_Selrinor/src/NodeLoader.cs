/*
 * Loads one backup node into the backup-set database as a work item. Process first records the
 * node's ACL blob and extended-attribute blobs, then either defers a tree node to a TreeLoader or
 * records a file node's data blobs and reports the node as finished. Each blob row id goes, with a
 * name id and an index, to whichever saver was supplied: a BackupRecordSaver or the TreeDBLSaver
 * collecting references for the parent tree. Failures set the ref FError and return null or false.
 */
using System;
using System.Collections.Generic;
using log4net;

namespace Selrinor
{
	public class NodeLoader : DBLWorkItem
	{
		/// <summary>
		/// Each constructor sets only one saver field, and every method tests _backupRecordSaver
		/// for null to pick its target.
		/// </summary>
		public NodeLoader(BackupRecord theBackupRecord, string theRelativePath, string theBackupFolderUUID, string theStorageClass, string theName, Node theNode, BackupRecordSaver theBackupRecordSaver)
		{
			_backupRecord = theBackupRecord;
			_relativePath = theRelativePath;
			_backupFolderUUID = theBackupFolderUUID;
			_storageClass = theStorageClass;
			_name = theName;
			_node = theNode;
			_backupRecordSaver = theBackupRecordSaver;
		}
		public NodeLoader(BackupRecord theBackupRecord, string theRelativePath, string theBackupFolderUUID, string theStorageClass, string theName, Node theNode, TreeDBLSaver theTreeDBLSaver)
		{
			_backupRecord = theBackupRecord;
			_relativePath = theRelativePath;
			_backupFolderUUID = theBackupFolderUUID;
			_storageClass = theStorageClass;
			_name = theName;
			_node = theNode;
			_treeDBLSaver = theTreeDBLSaver;
		}
		
		#region DBLWorkItem
		public String GetErrorDomain()
		{
			return "NodeLoaderErrorDomain";
		}
		/// <summary>
		/// Returns null with error set on any failure, an empty list when the node is finished
		/// here, or a list holding one TreeLoader for a tree node.
		/// </summary>
		public List<DBLWorkItem> Process(BufferSet theBufferSet, BackupSetDBLoader theLoader, BackupSetDBLoaderDelegate theDelegate, BlobLocReader theBlobLocReader, ArqDatabase db, OpDelegate theOD, ref FError error)
		{
			// The ACL blob is stored under the node name plus ACL_BLOB_SUFFIX, so its reference
			// row carries its own name id, always with index 0.
			if (_node.AclBlobLoc != null && !InsertDataBlobLoc(_node.AclBlobLoc, _relativePath + BackupSetDB.ACL_BLOB_SUFFIX, _name + BackupSetDB.ACL_BLOB_SUFFIX, 0, theLoader, theDelegate, db, ref error)) {
				return null;
			}
			// Each extended-attribute blob shares one suffixed name and is told apart by its
			// position i.
			for (int i = 0; i < _node.XAttrsBlobLocs.Count; i++) {
				if (!InsertDataBlobLoc(_node.XAttrsBlobLocs[i], _relativePath + BackupSetDB.XATTRS_BLOB_SUFFIX, _name + BackupSetDB.XATTRS_BLOB_SUFFIX, i, theLoader, theDelegate, db, ref error)) {
					return null;
				}
			}
			
			List<DBLWorkItem> ret = new List<DBLWorkItem>();
			// A tree node is not reported finished here; the TreeLoader, or the TreeDBLSaver it
			// creates, reports this name once the subtree is loaded.
			if (_node.IsTree) {
				// Append a TreeLoader:
				TreeLoader tl = null;
				if (_backupRecordSaver != null) {
					tl = new TreeLoader(_backupRecord, _relativePath, _backupFolderUUID, _storageClass, _name, _node.TreeBlobLoc, _backupRecordSaver);
				} else {
					tl = new TreeLoader(_backupRecord, _relativePath, _backupFolderUUID, _storageClass, _name, _node.TreeBlobLoc, _treeDBLSaver);
				}
				ret.Add(tl);
			} else {
				for (int i = 0; i < _node.DataBlobLocs.Count; i++) {
					BlobLoc bl = _node.DataBlobLocs[i];
					
					if (!InsertDataBlobLoc(bl, _relativePath, _name, i, theLoader, theDelegate, db, ref error)) {
						return null;
					}
				}
				// Completion is reported only after all blob ids were added, because a
				// TreeDBLSaver writes its rows as soon as its last child is finished.
				if (_backupRecordSaver != null) {
					if (!_backupRecordSaver.Save(db, ref error)) {
						return null;
					}
				} else {
					if (!_treeDBLSaver.DidFinishChildNodeWithName(_name, theLoader, db, ref error)) {
						return null;
					}
				}
			}
			return ret;
		}
		#endregion

		/// <summary>
		/// Resolves the name id, finds or inserts the blob row, then queues (blob id, name id,
		/// index) on the saver. Packed and unpacked blobs go to separate saver lists.
		/// </summary>
		private bool InsertDataBlobLoc(BlobLoc theBlobLoc, string theRelativePathWithinBackupRecord, string theName, int theIndex, BackupSetDBLoader theLoader, BackupSetDBLoaderDelegate theDelegate, ArqDatabase db, ref FError error) {
			FError myError = null;
			
			long? blobNameDbId = theLoader.BackupSetDB.SelectOrInsertDbIdForName(theName, db, ref error);
			if (blobNameDbId == null) {
				return false;
			}
			
			if (theBlobLoc.IsPacked) {
				long? blobDbId = InsertPackedBlobLoc(theBlobLoc, theRelativePathWithinBackupRecord, theLoader, theDelegate, db, ref myError);
				if (blobDbId == null) {
					error = myError;
					return false;
				}
				if (_backupRecordSaver != null) {
					_backupRecordSaver.AddPackedBlobDbId(blobDbId.Value, blobNameDbId.Value, theIndex);
				} else {
					_treeDBLSaver.AddPackedBlobDbId(blobDbId.Value, blobNameDbId.Value, theIndex);
				}
			} else {
				long? blobDbId = InsertUnpackedBlobLoc(theBlobLoc, theRelativePathWithinBackupRecord, theLoader, db, ref myError);
				if (blobDbId == null) {
					error = myError;
					return false;
				}
				if (_backupRecordSaver != null) {
					_backupRecordSaver.AddUnpackedBlobDbId(blobDbId.Value, blobNameDbId.Value, theIndex);
				} else {
					_treeDBLSaver.AddUnpackedBlobDbId(blobDbId.Value, blobNameDbId.Value, theIndex);
				}
			}

			return true;
		}
		/// <summary>
		/// Reuses a matching packed-blob row; only error code -2 from that lookup lets the code
		/// find the pack file and insert a new row.
		/// </summary>
		private long? InsertPackedBlobLoc(BlobLoc theBlobLoc, string theRelativePathWithinBackupRecord, BackupSetDBLoader theLoader, BackupSetDBLoaderDelegate theDelegate, ArqDatabase db, ref FError error) {
			FError myError = null;
			long? blobDbId = theLoader.BackupSetDB.SelectDbIdForPackedBlobLoc(theBlobLoc, db, ref myError);
			if (blobDbId == null) {
				if (myError.Code != -2) {
					error = myError;
					return null;
				}
				long? packDbId = theLoader.DbIdForPackFileWithRelativePath(theBlobLoc.RelativePath, db, ref myError);
				// A pack path starting with "glacier:" that has no row yet is registered as a
				// committed GLACIER_VAULT pack with size 0 and no checksum, so the blob can still
				// be linked.
				if (packDbId == null && myError.Code == -2 && theBlobLoc.RelativePath.StartsWith("glacier:")) {
					packDbId = theLoader.BackupSetDB.InsertCommitedPackFileWithRelativePath(theBlobLoc.RelativePath, theBlobLoc.IsLargePack, "GLACIER_VAULT", 0, null, null, null, db, ref myError);
				}
				if (packDbId == null) {
					myError = ErrorWithBetterDescriptionForError(myError, theBlobLoc, theRelativePathWithinBackupRecord);
					error = myError;
					return null;
				}
				blobDbId = theLoader.BackupSetDB.InsertPackedBlobLoc(theBlobLoc, packDbId.Value, db, ref error);
				if (blobDbId == null) {
					return null;
				}
			}
			return blobDbId;
		}
		/// <summary>
		/// A "glacier:" path is looked up by blob identifier in the GLACIER_VAULT class and
		/// inserted on code -2. Any other blob needs an existing valid unpacked row, which is
		/// updated with this BlobLoc.
		/// </summary>
		private long? InsertUnpackedBlobLoc(BlobLoc theBlobLoc, string theRelativePathWithinBackupRecord, BackupSetDBLoader theLoader, ArqDatabase db, ref FError error) {
			FError myError = null;
			long? blobDbId = null;
			// Check for glacier: unpacked blob.
			
			string storageClass = _storageClass;
			if (theBlobLoc.RelativePath.StartsWith("glacier:")) {
				storageClass = "GLACIER_VAULT";
				BlobLoc outBlobLoc = null;
				blobDbId = theLoader.BackupSetDB.SelectDbIdForNewestValidUnpackedBlobWithBlobIdentifier(theBlobLoc.BlobIdentifier, storageClass, out outBlobLoc, db, ref myError);
				if (blobDbId == null) {
					if (myError.Code != -2) {
						error = myError;
						return null;
					}
					blobDbId = theLoader.BackupSetDB.InsertValidUnpackedBlobLoc(theBlobLoc, storageClass, null, null, null, db, ref error);
					if (blobDbId == null) {
						return null;
					}
				}
			} else {
				if (_storageClass.Equals("GLACIER_VAULT")) {
					storageClass = "GLACIER";	// Because we always upload to S3 before moving to glacier.
				}
				blobDbId = theLoader.BackupSetDB.UpdateNewestValidUnpackedBlobWithBlobLoc(theBlobLoc, db, ref myError);
				if (blobDbId == null) {
					myError = ErrorWithBetterDescriptionForError(myError, theBlobLoc, theRelativePathWithinBackupRecord);
					error = myError;
					return null;
				}
			}
			return blobDbId;
		}
		/// <summary>
		/// Only code -2 with a known path is rewritten; e.g. path docs/a.txt, identifier X,
		/// RelativePath p, Offset 100 and Length 50 give "docs/a.txt: object not found: X
		/// (p:100-150)".
		/// </summary>
		private FError ErrorWithBetterDescriptionForError(FError myError, BlobLoc theBlobLoc, string theRelativePathWithinBackupRecord) {
			if (myError.Code == -2 && theRelativePathWithinBackupRecord != null) {
				myError = myError.ErrorWithModifiedDescription(theRelativePathWithinBackupRecord + ": object not found: " + theBlobLoc.BlobIdentifier + " (" + theBlobLoc.RelativePath + ":" + theBlobLoc.Offset.ToString() + "-" + (theBlobLoc.Offset + theBlobLoc.Length).ToString() + ")");
			}
			return myError;
		}

		#region private
		private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		private BackupRecord _backupRecord;
		private string _relativePath;
		private string _backupFolderUUID;
		private string _storageClass;
		private string _name;
		private Node _node;
		private BackupRecordSaver _backupRecordSaver;
		private TreeDBLSaver _treeDBLSaver;
		#endregion
	}
}
