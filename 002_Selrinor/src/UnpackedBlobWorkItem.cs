/*
 * Makes sure an unpacked blob has a valid row for its relative path and storage class. When the
 * newest-valid lookup fails with code -2, a row is inserted using the blob identifier and the
 * item's file size and checksum. Any other error is returned, and no follow-up work is produced.
 */
using System.Collections.Generic;

namespace Selrinor
{
	public class UnpackedBlobWorkItem : DBLWorkItem
	{
		public UnpackedBlobWorkItem(string theBlobIdentifier, Item theItem, string theRelativePath, string theStorageClass)
		{
			_blobIdentifier = theBlobIdentifier;
			_item = theItem;
			_relativePath = theRelativePath;
			_storageClass = theStorageClass;
		}

		public List<DBLWorkItem> Process(BufferSet theBufferSet, BackupSetDBLoader theLoader, BackupSetDBLoaderDelegate theDelegate, BlobLocReader theBlobLocReader, ArqDatabase db, OpDelegate theOD, ref FError error) 
		{
			FError myError = null; 
			long? blobDbId = theLoader.BackupSetDB.SelectDbIdForNewestValidUnpackedBlobWithRelativePath(_relativePath, _storageClass, db, ref myError);
			if (blobDbId == null) {
				if (myError.Code != -2) {
					error = myError;
					return null;
				}
				if (theLoader.BackupSetDB.InsertValidUnpackedBlobWithBlobIdentifier(_blobIdentifier, _relativePath, _storageClass, _item.FileSize, _item.Checksum, ref error) == null) {
					return null;
				}
			}

			return new List<DBLWorkItem>();
		}

		#region private
		private string _blobIdentifier;
		private Item _item;
		private string _relativePath;
		private string _storageClass;
		#endregion
	}
}
