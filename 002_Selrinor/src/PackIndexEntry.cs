/*
 * Records where one object lies in a pack: the pack id, its offset and data length there, and the
 * object's hex SHA1.
 */
using System;

namespace Selrinor
{
	public class PackIndexEntry
	{
		private PackId _packId;
		private long _offset;
		private long _dataLength;
		private string _objectSHA1;
		
		public PackIndexEntry( PackId thePackId, long offset, long length, string theObjectSHA1 ) {
			this._packId = thePackId;
			this._offset = offset;
			this._dataLength = length;
			this._objectSHA1 = theObjectSHA1;
		}
		
		public PackId PackId {
			get { return this._packId; }
		}
		public long Offset {
			get { return this._offset; }
		}
		public long DataLength {
			get { return this._dataLength; }
		}
		public string ObjectSHA1 {
			get { return this._objectSHA1; }
		}
		
		/// <summary>
		/// Equality needs all four fields to match, but the hash uses the SHA1 only, so the same
		/// object indexed in two packs hashes alike yet compares unequal.
		/// </summary>
		public override bool Equals( object obj ) {
			if ( obj == null || !( obj is PackIndexEntry ) ) {
				return false;
			}
			PackIndexEntry o = obj as PackIndexEntry;
			return o.PackId.Equals( this.PackId )
				&& o.Offset == this.Offset
				&& o.DataLength == this.DataLength
				&& o.ObjectSHA1.Equals( this.ObjectSHA1 );
		}
		
		public override int GetHashCode ()
		{
			return this.ObjectSHA1.GetHashCode();
		}
	}
}
