/*
 * Parses a version-2 pack index held in memory into a list of entries, each tagged with the pack
 * id given at construction. The bytes are read front to back: magic number, version, 256
 * cumulative counts, then one fixed-size record per object. Any short read or mismatch returns
 * null, with error set either by the reading helper or here.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Selrinor
{
	public class PackIndex
	{
		private PackId _packId;
		private byte[] _indexData;
		
		public PackIndex( PackId thePackId, byte[] theIndexData ) {
			this._packId = thePackId;
			this._indexData = theIndexData;
		}
		
		public List<PackIndexEntry> PackIndexEntries( ref FError error ) {
			using ( MemoryStream indexDataStream = new MemoryStream( this._indexData ) ) {
				// Read magic number.
				UInt32 magicNum = 0;
				if ( !IntegerIO.ReadUInt32( ref magicNum, indexDataStream, ref error ) ) {
					return null;
				}
				if ( magicNum != 0xff744f63 ) {
					error = new FError( GetErrorDomain(), -1, "unexpected index magic number" );
					return null;
				}
				
				//Read version.
				uint indexVersion = 0;
				if ( !IntegerIO.ReadUInt32( ref indexVersion, indexDataStream, ref error ) ) {
					return null;
				}
				if ( indexVersion != 2 ) {
					error = new FError( GetErrorDomain(), -1, "unexpected index version" );
					return null;
				}
				
				// Read number of objects;
				uint fullObjectCount = 0;
				// Each read overwrites the variable, so only the last of the 256 cumulative counts
				// survives, and that one is the total record count; counts ending ..., 5, 7 mean 7
				// records follow.
				for ( int i = 0; i < 256; i++ ) {
					if ( !IntegerIO.ReadUInt32( ref fullObjectCount, indexDataStream, ref error ) ) {
						return null;
					}
				}
				uint count = fullObjectCount;
				
				// Read object pack entries.
				List<PackIndexEntry> ret = new List<PackIndexEntry>();
				for ( uint i = 0; i < count; i++ ) {
					ulong offset = 0;
					ulong dataLen = 0;
					byte[] sha1 = null;
					
					// Each record is 8 + 8 + 20 + 4 = 40 bytes, read in this exact order.
					if ( !IntegerIO.ReadUInt64( ref offset, indexDataStream, ref error ) ) {
						return null;
					}
					if ( !IntegerIO.ReadUInt64( ref dataLen, indexDataStream, ref error ) ) {
						return null;
					}
					sha1 = Streams.ReadExactly( indexDataStream, 20, ref error );
					if ( sha1 == null ) {
						return null;
					}
					// Skip 4 padding bytes.
					if ( Streams.ReadExactly( indexDataStream, 4, ref error ) == null ) {
						return null;
					}
					string objectSHA1 = Strings.HexStringWithBytes( sha1 );
					
					PackIndexEntry ent = new PackIndexEntry( this._packId, (long)offset, (long)dataLen, objectSHA1 );
					ret.Add( ent );
				}
				
				return ret;
			}
		}		
		
		private string GetErrorDomain() {
			return "PackIndexErrorDomain";
		}
	}
}
