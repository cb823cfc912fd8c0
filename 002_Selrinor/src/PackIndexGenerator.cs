using System;
using System.Collections.Generic;
using System.IO;

namespace Selrinor
{
	public class PackIndexGenerator
	{
		public string GetErrorDomain() {
			return "PackIndexGeneratorErrorDomain";
		}
		
		/// <summary>
		/// Writes a version 2 index for the pack into indexDataStream: header, cumulative 256-entry
		/// table, sorted 40-byte records, then a 20-byte SHA1 of everything before it. Returns
		/// false with error set on the first failure, possibly after partial writes.
		/// </summary>
		public bool CreateIndexFromPack( MemoryStream packDataStream, Arq5ObjectEncryptor objectEncryptor, MemoryStream indexDataStream, ref FError error ) {
			packDataStream.Position = 0;

			// Three scratch buffers reused for every entry: envelope bytes, decrypted bytes and
			// inflated bytes.
			MemoryStream ioMemoryStream1 = new MemoryStream( Streams.STANDARD_LOH_BUFFER_SIZE );
			MemoryStream ioMemoryStream2 = new MemoryStream( Streams.STANDARD_LOH_BUFFER_SIZE );
			MemoryStream ioMemoryStream3 = new MemoryStream( Streams.STANDARD_LOH_BUFFER_SIZE );
			
			// Write magic number.
			if ( !IntegerIO.WriteUInt32( 0xff744f63, indexDataStream, ref error ) ) {
				return false;
			}
			// Write version number.
			if ( !IntegerIO.WriteUInt32( 2, indexDataStream, ref error ) ) {
				return false;
			}
			
			// Check pack header: 'PACK', 4-byte version number, entry-count.
			uint magicNum = 0;
			if ( !IntegerIO.ReadUInt32( ref magicNum, packDataStream, ref error ) ) {
				return false;
			}
			if ( magicNum != 0x5041434b ) {
				error = new FError( GetErrorDomain(), -1, "PACK header doesn't say 'PACK'" );
				return false;
			}
			
			// version number.
			uint packVersion = 0;
			if ( !IntegerIO.ReadUInt32( ref packVersion, packDataStream, ref error ) ) {
				return false;
			}
			if ( packVersion != 2 ) {
				error = new FError( GetErrorDomain(), -1, "unknown pack version " + packVersion.ToString() );
				return false;
			}
			
			// number of entries.
			ulong entryCount = 0;
			if ( !IntegerIO.ReadUInt64( ref entryCount, packDataStream, ref error ) ) {
				return false;
			}
			
			// Loop through pack entries, adding to a dictionary so we can remove duplicates later.
			Dictionary<string, ulong> lengthsBySHA1 = new Dictionary<string, ulong>();
			Dictionary<string, ulong> offsetsBySHA1 = new Dictionary<string, ulong>();
			for ( ulong i = 0; i < entryCount; i++ ) {				
				// At the start of every pack entry is a string object MIME type, and optionally a filename.
				ulong entryOffset = (ulong)packDataStream.Position;
				string mimeType = null;
				string filePath = null;
				if ( !StringIO.Read( ref mimeType, packDataStream, ref error )
					 || !StringIO.Read( ref filePath, packDataStream, ref error ) ) {
					return false;
				}
				
				// Data length of the entry.
				ulong objectLen = 0;
				if ( !IntegerIO.ReadUInt64( ref objectLen, packDataStream, ref error ) ) {
					return false;
				}
				
				// Get the crypto envelope from pack data.
				byte[] cryptoEnvelopeData = null;
				if ( objectLen > 0 ) {
					// The cast to int limits a single entry to int.MaxValue bytes.
					cryptoEnvelopeData = Streams.ReadExactly( packDataStream, (int)objectLen, ref error );
					if ( cryptoEnvelopeData == null ) {
						return false;
					}
				} else {
					cryptoEnvelopeData = new byte[0];
				}
				
				string objectSHA1 = null;
				// Encryption version 1 keys entries by the SHA1 of the stored envelope; other
				// versions key them by a hash of the decrypted, decompressed data.
				if ( objectEncryptor.EncryptionVersion == 1 ) {
					objectSHA1 = SHA1Hash.HashData( cryptoEnvelopeData );
				} else {
					Streams.SetLengthAndPositionToZero( ioMemoryStream1 );
					ioMemoryStream1.Write( cryptoEnvelopeData, 0, cryptoEnvelopeData.Length );
					ioMemoryStream1.Position = 0;
                    Streams.SetLengthAndPositionToZero( ioMemoryStream2 );
                    if ( !objectEncryptor.DecryptObjectIntoBuffer( ioMemoryStream1,
                                                                            "encrypted Arq 5 pack entry",
                                                                            0,
                                                                            ioMemoryStream1.Length,
                                                                            ioMemoryStream2,
                                                                            ref error ) ) {
                        return false;
                    }
					ioMemoryStream2.Position = 0;
                    Streams.SetLengthAndPositionToZero( ioMemoryStream3 );
                    // LZ4 is tried first, then gzip, then the raw decrypted bytes, so data that
                    // happens to inflate under LZ4 is never treated as gzip or uncompressed.
                    if ( Streams.LZ4Inflate( ioMemoryStream2, ioMemoryStream3, ref error ) ) {
                        objectSHA1 = Strings.HexStringWithBytes( objectEncryptor.GetSHA1HashForV2Data( ioMemoryStream3, 0, ioMemoryStream3.Length ) );
					}
                    if ( objectSHA1 == null ) {
						// Must not have been LZ4-compressed. See if it is gzip-compressed.
						ioMemoryStream2.Position = 0;
                        Streams.SetLengthAndPositionToZero( ioMemoryStream3 );
						if ( Streams.GzipInflate( ioMemoryStream2, "pack index", ioMemoryStream3, "memory stream", ref error ) ) {
							objectSHA1 = Strings.HexStringWithBytes( objectEncryptor.GetSHA1HashForV2Data( ioMemoryStream3, 0, ioMemoryStream3.Length ) );
						}
					}
					if ( objectSHA1 == null ) {
						// Not compressed.
						ioMemoryStream2.Position = 0;
						objectSHA1 = Strings.HexStringWithBytes( objectEncryptor.GetSHA1HashForV2Data( ioMemoryStream2, 0, ioMemoryStream2.Length ) );
					}
				}
				
				// A duplicate SHA1 overwrites the earlier length and offset, so each key appears once in the
				// index with the length and offset of its last occurrence.
				lengthsBySHA1[objectSHA1] = objectLen;
				offsetsBySHA1[objectSHA1] = entryOffset;
			}
			
			// Sort SHA1s.
			List<string> sorted = new List<string>();
			sorted.AddRange( lengthsBySHA1.Keys );
			// Ordinal order of the hex strings matches byte order of the keys as long as the hex
			// case is consistent, which keeps the leading-byte table valid.
			sorted.Sort();
			
			// Count SHA1s by leading byte.
			uint[] countsForLeadingByte = new uint[256];
			for ( int i = 0; i < sorted.Count; i++ ) {
				string objectSHA1 = sorted[i];
				byte[] objectSHA1Bytes = Strings.HexStringToByteArray( objectSHA1, ref error );
				if ( objectSHA1Bytes == null ) {
					return false;
				}
				if ( objectSHA1Bytes.Length != 20 ) {
					error = new FError( GetErrorDomain(), -1, "invalid SHA1 " + objectSHA1 + " (must be 20 bytes)" );
					return false;
				}
				byte leadingByte = objectSHA1Bytes[0];
				countsForLeadingByte[leadingByte]++;
			}
			
			// Write 256 counts.
			uint runningCount = 0;
			// Converts counts to running totals: counts 2, 0, 3 for bytes 00 to 02 become 2, 2, 5,
			// so entry i gives the number of keys with leading byte at most i.
			for ( int i = 0; i < 256; i++ ) {
				runningCount += countsForLeadingByte[i];
				countsForLeadingByte[i] = runningCount;
			}
			for ( int i = 0; i < 256; i++ ) {
				if ( !IntegerIO.WriteUInt32( countsForLeadingByte[i], indexDataStream, ref error ) ) {
					return false;
				}
			}
			
			// Pack data begins after the 16-byte header: 4 magic, 4 version, 8 entry count.
			ulong packDataOffset = 4 + 4 + 8;
			for ( int i = 0; i < sorted.Count; i++ ) {
				// The pack entry for this SHA1.
				string objectSHA1 = sorted[i];
				ulong objectLen = lengthsBySHA1[objectSHA1];
				packDataOffset = offsetsBySHA1[objectSHA1];
				
				// < offset in pack file >, 8 bytes
				if ( !IntegerIO.WriteUInt64( packDataOffset, indexDataStream, ref error ) ) {
					return false;
				}
				// < length in pack file >, 8 bytes
				if ( !IntegerIO.WriteUInt64( objectLen, indexDataStream, ref error ) ) {
					return false;
				}
				// SHA1 bytes.
				byte[] objectSHA1Bytes = Strings.HexStringToByteArray( objectSHA1, ref error );
				if ( objectSHA1Bytes == null ) {
					return false;
				}
				indexDataStream.Write( objectSHA1Bytes, 0, objectSHA1Bytes.Length );
				// 4 padding bytes:
				if ( !IntegerIO.WriteUInt32( 0, indexDataStream, ref error ) ) {
					return false;
				}
				
				// Each record's offset is taken from where its entry began in the pack; this
				// running total is replaced at the top of the next record.
				packDataOffset += 1 + 1 + 8 + objectLen;
			}
			
			// Index checksum.
			indexDataStream.Position = 0;
			byte[] checkSum = SHA1Hash.ComputeHash( indexDataStream, 0, indexDataStream.Length );
			indexDataStream.Write( checkSum, 0, checkSum.Length );
			
			return true;
		}
	}
}
