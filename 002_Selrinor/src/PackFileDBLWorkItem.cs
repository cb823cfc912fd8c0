/*
 * Makes sure a pack file has a row in the backup-set database. The pack is looked up by relative
 * path; only when that lookup fails with code -2 is it inserted as committed with the given
 * large-pack flag, storage class, size and checksum.
 */
using System;
using System.Collections.Generic;

namespace Selrinor 
{
	public class PackFileDBLWorkItem : DBLWorkItem
	{
		public PackFileDBLWorkItem(String theRelativePath, bool theIsLargePack, string theStorageClass, ulong theSize, string theItemChecksum)
		{
			_relativePath = theRelativePath;
			_isLargePack = theIsLargePack;
			_storageClass = theStorageClass;
			_size = theSize;
			_itemChecksum = theItemChecksum;
		}
		#region DBLWorkItem
		public List<DBLWorkItem> Process(BufferSet theBufferSet, BackupSetDBLoader theLoader, BackupSetDBLoaderDelegate theDelegate, BlobLocReader theBlobLocReader, ArqDatabase db, OpDelegate theOD, ref FError error) 
		{
			FError myError = null; 
			long? packFileDbId = theLoader.DbIdForPackFileWithRelativePath(_relativePath, db, ref myError);
			if (packFileDbId == null) {
				if (myError.Code != -2) {
					error = myError;
					return null;
				}
				if (theLoader.BackupSetDB.InsertCommittedPackFileWithRelativePath(_relativePath, _isLargePack, _storageClass, _size, _itemChecksum, null, null, ref error) == null) {
					return null;
				}
			}

			// An empty list: this item never creates follow-up work.
			return new List<DBLWorkItem>();
		}
		#endregion
		
		#region private
		private String _relativePath;
		private bool _isLargePack;
		private string _storageClass;
		private ulong _size;
		private string _itemChecksum;
		#endregion
	}
}
