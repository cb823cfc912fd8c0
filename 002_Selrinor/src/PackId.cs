/*
 * Identifies a pack by its set name and SHA1; two ids are equal only when both strings match, and
 * hashing uses the SHA1 alone, which stays consistent with that equality.
 */
using System;

namespace Selrinor
{
	public class PackId
	{
		public PackId( string thePackSetName, string thePackSHA1 ) {
			this.PackSetName = thePackSetName;
			this.PackSHA1 = thePackSHA1;
		}
		
		public string PackSetName {
			get; private set;
		}
		public string PackSHA1 {
			get; private set;
		}
		public override bool Equals( object obj ) {
			if ( obj == null || !( obj is PackId ) ) {
				return false;
			}
			PackId o = obj as PackId;
			return o.PackSetName.Equals( this.PackSetName )
				&& o.PackSHA1.Equals( this.PackSHA1 );
		}
		public override int GetHashCode ()
		{
			return this.PackSHA1.GetHashCode();
		}
	}
}
