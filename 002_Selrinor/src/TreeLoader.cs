/*
 * Loads one tree blob and fans out to its children. If the tree is already in the database, its id
 * goes straight to the waiting saver. Otherwise the tree is read and a TreeDBLSaver is created for
 * it. One NodeLoader per child is returned, each reporting to that saver, which saves the tree
 * after the last child finishes.
 */
using System;
using System.Collections.Generic;
using log4net;

namespace Selrinor
{
	public class TreeLoader : DBLWorkItem
	{
		public TreeLoader(BackupRecord theBackupRecord, string theRelativePath, string theBackupFolderUUID, string theStorageClass, string theName, BlobLoc theTreeBlobLoc, BackupRecordSaver theBackupRecordSaver)
		{
			_backupRecord = theBackupRecord;
			_relativePath = theRelativePath;
			_backupFolderUUID = theBackupFolderUUID;
			_storageClass = theStorageClass;
			_name = theName;
			_treeBlobLoc = theTreeBlobLoc;
			_backupRecordSaver = theBackupRecordSaver;
		}
		public TreeLoader(BackupRecord theBackupRecord, string theRelativePath, string theBackupFolderUUID, string theStorageClass, string theName, BlobLoc theTreeBlobLoc, TreeDBLSaver theTreeDBLSaver)
		{
			_backupRecord = theBackupRecord;
			_relativePath = theRelativePath;
			_backupFolderUUID = theBackupFolderUUID;
			_storageClass = theStorageClass;
			_name = theName;
			_treeBlobLoc = theTreeBlobLoc;
			_treeDBLSaver = theTreeDBLSaver;
		}		
		public String GetErrorDomain()
		{
			return "TreeLoaderErrorDomain";
		}
		public List<DBLWorkItem> Process(BufferSet theBufferSet, BackupSetDBLoader theLoader, BackupSetDBLoaderDelegate theDelegate, BlobLocReader theBlobLocReader, ArqDatabase db, OpDelegate theOD, ref FError error)
		{
			List<DBLWorkItem> ret = new List<DBLWorkItem>();
			
			FError myError = null;
			long? treeDbId = theLoader.BackupSetDB.SelectDbIdForTreeWithBlobLoc(_treeBlobLoc, db, ref myError);
			if (treeDbId != null) {
				// Tree is already loaded. So let the TreeDBLSaver or DBLSaver do its thing:
				if (_backupRecordSaver != null) {
					_backupRecordSaver.SetTreeDbId(treeDbId.Value);
					if (!_backupRecordSaver.Save(db, ref error)) {
						return null;
					}
				} else {
					// A parent TreeDBLSaver needs the name id to build its tree reference row.
					long? nameDbId = theLoader.BackupSetDB.SelectOrInsertDbIdForName(_name, db, ref error);
					if (nameDbId == null) {
						return null;
					}
					_treeDBLSaver.AddTreeDbId(treeDbId.Value, nameDbId.Value);
					if (!_treeDBLSaver.DidFinishChildNodeWithName(_name, theLoader, db, ref error)) {
						return null;
					}
				}
			} else {
				// Only code -2 from the tree lookup leads to reading the blob; any other error is
				// returned.
				if (myError.Code != -2) {
					error = myError;
					return null;
				}

				Tree theTree = theBlobLocReader.TreeWithBlobLoc(_treeBlobLoc, theBufferSet, theOD, ref myError);
				// If reading fails with code -2, the node is still reported finished, with no tree
				// id or references, so the parent saver is not left waiting.
				if (theTree == null) {
					if (myError.Code != -2) {
						error = myError;
						return null;
					} else {
						// E.g. S3 glacier archives of trees that weren't saved.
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
				} else {
					TreeDBLSaver treeDBLSaver = null;
					if (_backupRecordSaver != null) {
						treeDBLSaver = new TreeDBLSaver(_name, _treeBlobLoc, theTree.ChildNodeNames, _backupFolderUUID, _backupRecordSaver);
					} else {
						treeDBLSaver = new TreeDBLSaver(_name, _treeBlobLoc, theTree.ChildNodeNames, _backupFolderUUID, _treeDBLSaver);
					}
					foreach (string childNodeName in theTree.ChildNodeNames) {
						Node childNode = theTree.ChildNodeWithName(childNodeName);
						// E.g. relative path docs and child a.txt give docs/a.txt.
						string childRelativePath = _relativePath + "/" + childNodeName;
						NodeLoader nodeLoader = new NodeLoader(_backupRecord, childRelativePath, _backupFolderUUID, _storageClass, childNodeName, childNode, treeDBLSaver);
						ret.Add(nodeLoader);
					}
					// Handle zero-length list of children.
					if (theTree.ChildNodeNames.Count == 0) {
						// No child would ever call DidFinishChildNodeWithName for an empty tree,
						// so the save is triggered here.
						if (!treeDBLSaver.SaveWithLoader(theLoader, db, ref error)) {
							return null;
						}
					}
				}
			}
			// Holds the child NodeLoaders, or is empty when the tree was already loaded or could
			// not be read.
			return ret;
		}

		#region private
		private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		private BackupRecord _backupRecord;
		private string _relativePath;
		private string _backupFolderUUID;
		private string _storageClass;
		private string _name;
		private BlobLoc _treeBlobLoc;
		private BackupRecordSaver _backupRecordSaver;
		private TreeDBLSaver _treeDBLSaver;
		#endregion
	}
}
