/*
 * Immutable record of where one object's data sits inside a Glacier pack: the pack SHA-1, archive
 * id, byte offset, data length and object SHA-1. Equality uses all five fields, while hashing uses
 * only the object SHA-1.
 */
using System;

namespace Selrinor
{
	public class GlacierPackIndexEntry
	{
		private string _packSHA1;
		private string _archiveId;
		private long _offset;
		private long _dataLength;
		private string _objectSHA1;

		public GlacierPackIndexEntry(string thePackSHA1, string theArchiveId, long offset, long length, string theObjectSHA1) {
			this._packSHA1 = thePackSHA1;
			this._archiveId = theArchiveId;
			this._offset = offset;
			this._dataLength = length;
			this._objectSHA1 = theObjectSHA1;
		}

		public string PackSHA1 {
			get {
				return this._packSHA1;
			}
		}

		public string ArchiveId {
			get {
				return this._archiveId;
			}
		}

		public long Offset {
			get {
				return this._offset;
			}
		}

		public long DataLength {
			get {
				return this._dataLength;
			}
		}

		public string ObjectSHA1 {
			get {
				return this._objectSHA1;
			}
		}
		/// <summary>
		/// The string fields are compared by calling Equals on the other entry's values. Offset and
		/// length are compared numerically.
		/// </summary>
		public override bool Equals(Object obj) {
			if (obj == null || !(obj is GlacierPackIndexEntry)) {
				return false;
			}
			GlacierPackIndexEntry him = obj as GlacierPackIndexEntry;
			return him.PackSHA1.Equals(this.PackSHA1)
			&& him.ArchiveId.Equals(this.ArchiveId)
			&& him.Offset == this.Offset
			&& him.DataLength == this.DataLength
			&& him.ObjectSHA1.Equals(this.ObjectSHA1);
		}

		/// <summary>
		/// Entries that are equal share the same object SHA-1, so hashing only that field agrees
		/// with Equals.
		/// </summary>
		public override int GetHashCode() {
			return this.ObjectSHA1.GetHashCode();
		}
	}
}
