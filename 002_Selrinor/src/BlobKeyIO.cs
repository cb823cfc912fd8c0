/*
 * Writes a BlobKey to a binary stream field by field and reads it back. Read accepts older tree
 * versions that contain fewer fields. Each step reports failure through a bool return and the ref
 * FError. The field order in Write and in Read must stay the same for keys to round-trip.
 */
using System;
using System.IO;

namespace Selrinor
{

	public class BlobKeyIO
	{
		/// <summary>
		/// Throws a plain Exception that carries the FError text, instead of returning false.
		/// </summary>
		public static void Write(BlobKey blobKey, MemoryStream stream) {
			FError error = null;
			if (!BlobKeyIO.Write(blobKey, stream, ref error)) {
				throw new Exception("error writing to memory stream: " + error);
			}
		}

		/// <summary>
		/// A null blobKey is written as a null SHA-1 followed by default values, which Read turns
		/// back into a null key. Compression type is not written; Read takes it from the caller
		/// instead.
		/// </summary>
		public static bool Write (BlobKey blobKey, Stream stream, ref FError error) {
			string sha1 = null;
			bool stretchEncryptionKey = false;
			uint storageTypeUInt = 0;
			string archiveId = null;
			ulong archiveSize = 0;
			DateTime? archiveUploadedDate = null;
			if (blobKey != null) {
				sha1 = blobKey.SHA1;
				stretchEncryptionKey = blobKey.StretchEncryptionKey;
				storageTypeUInt = (uint)blobKey.StorageType;
				archiveId = blobKey.ArchiveId;
				archiveSize = blobKey.ArchiveSize;
				archiveUploadedDate = blobKey.ArchiveUploadedDate;
			}
			// The && chain stops at the first failed write, which leaves the stream partly written
			// and the error set.
			return StringIO.Write(sha1, stream, ref error)
			&& BooleanIO.Write(stretchEncryptionKey, stream, ref error)
			&& IntegerIO.WriteUInt32(storageTypeUInt, stream, ref error)
			&& StringIO.Write(archiveId, stream, ref error)
			&& IntegerIO.WriteUInt64(archiveSize, stream, ref error)
			&& DateIO.Write(archiveUploadedDate, stream, ref error);
		}
			
		public static bool Read(ref BlobKey blobKey, Stream theStream, int theTreeVersion, BlobKeyCompressionType theCompressionType, ref FError error) {
			string sha1 = null;
			if (!StringIO.Read(ref sha1, theStream, ref error)) {
				return false;
			}
			
			bool stretchEncryptionKey = false;
			// Trees older than version 14 have no stretch flag, so it stays false.
			if (theTreeVersion >= 14) {
				if (!BooleanIO.Read(ref stretchEncryptionKey, theStream, ref error)) {
					return false;
				}
			}
			
			Arq5StorageType storageType = Arq5StorageType.S3;
			string archiveId = null;
			ulong archiveSize = 0;
			DateTime? archiveUploadedDate = null;
			
			// Trees older than version 17 have no storage fields, so the key becomes S3 with a
			// null archive id, size 0 and no upload date.
			if (theTreeVersion >= 17) {
				UInt32 storageTypeUInt = 0;
				if (!IntegerIO.ReadUInt32(ref storageTypeUInt, theStream, ref error)) {
					return false;
				}
				
				if (!StringIO.Read(ref archiveId, theStream, ref error)) {
					return false;
				}
				
				if (!IntegerIO.ReadUInt64(ref archiveSize, theStream, ref error)) {
					return false;
				}
				
				if (!DateIO.Read(ref archiveUploadedDate, theStream, ref error)) {
					return false;
				}
				
				storageType = (Arq5StorageType)storageTypeUInt;
			}

			// A null SHA-1 counts as success and returns true with a null key. Only a non-null
			// SHA-1 that fails validation returns false.
			if (sha1 == null) {
				blobKey = null;
			} else {
				blobKey = BlobKey.New(storageType, archiveId, archiveSize, archiveUploadedDate, sha1, stretchEncryptionKey, theCompressionType, ref error);
				if (blobKey == null) {
					return false;
				}
			}
			return true;
		}
		
	}
}
