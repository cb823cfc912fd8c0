/*
 * Holds one S3 object's path, last-modified time, size, storage class and item id, and reads or
 * writes them as a binary record. Init and Write use the same field order: path, date, size as an
 * unsigned 64-bit value, storage class, then item id. Because of that, a record written by Write
 * reads back through Init. Each && chain stops at its first failing step.
 */
using System;
using System.IO;
namespace Selrinor
{
	public class S3ObjectMetadata
	{
		private string path;
		private DateTime? lastModifiedUtc;
		private long size;
		private string storageClass;
		private string itemId;
		
		public S3ObjectMetadata(string thePath, DateTime theLastModifiedUtc, long theSize, string theStorageClass, string theItemId) {
			path = thePath;
			lastModifiedUtc = theLastModifiedUtc;
			size = theSize;
			storageClass = theStorageClass;
			itemId = theItemId;
		}
		public S3ObjectMetadata() {
		}
		/// <summary>
		/// Returns null on the first failed read, and any fields read before that failure stay set.
		/// </summary>
		public S3ObjectMetadata Init(Stream theStream, ref FError error) {
			ulong usize = 0;
			if (!(StringIO.Read(ref path, theStream, ref error)
				&& DateIO.Read(ref lastModifiedUtc, theStream, ref error)
				&& IntegerIO.ReadUInt64(ref usize, theStream, ref error)
				&& StringIO.Read(ref storageClass, theStream, ref error)
				&& StringIO.Read(ref itemId, theStream, ref error))) {
				return null;
			}
			size = (long)usize;
			return this;
		}
		public bool Write(Stream theStream, ref FError error) {
			return StringIO.Write(path, theStream, ref error)
				&& DateIO.Write(lastModifiedUtc, theStream, ref error)
				&& IntegerIO.WriteUInt64((ulong)size, theStream, ref error)
				&& StringIO.Write(storageClass, theStream, ref error)
				&& StringIO.Write(itemId, theStream, ref error);
		}
		public string Path {
            get {
				return path;
			}
		}
		public DateTime LastModifiedUtc {
            get {
				// The cast throws when lastModifiedUtc is null, so it needs the full constructor
				// or a successful Init first.
				return (DateTime)lastModifiedUtc;
			}
		}
		public long Size {
			get {
				return size;
			}
		}
		public string StorageClass {
			get {
				return storageClass;
			}
		}
	}
}
