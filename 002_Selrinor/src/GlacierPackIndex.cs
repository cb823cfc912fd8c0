/*
 * Parses a binary pack index into a list of GlacierPackIndexEntry objects, each tagged with the
 * pack's SHA-1 and archive id. New creates an empty instance and runs Init, which calls Load. Any
 * read failure, bad header or exception gives a null result with the FError set. The header has a
 * magic number and version 2, followed by 256 four-byte values, the entry records, and then a
 * trailing archive id and pack size.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Selrinor
{
	public class GlacierPackIndex
	{
		private string _packSHA1 = null;
		private List<GlacierPackIndexEntry> _gpies = null;

		public static GlacierPackIndex New(byte[] theData, string thePackSHA1, ref FError error) {
			return new GlacierPackIndex().Init(theData, thePackSHA1, ref error);
		}

		public List<GlacierPackIndexEntry> GlacierPackIndexEntries {
			get {
				return _gpies;
			}
		}

		private GlacierPackIndex() {
		}

		private string GetErrorDomain() {
			return "GlacierPackIndexErrorDomain";
		}

		private GlacierPackIndex Init(byte[] theData, string thePackSHA1, ref FError error) {
			this._packSHA1 = thePackSHA1;
			
			this._gpies = this.Load(theData, ref error);
			if (this._gpies == null) {
				return null;
			}
			return this;
		}

		private List<GlacierPackIndexEntry> Load(byte[] theData, ref FError error) {
			try {
				using (MemoryStream stream = new MemoryStream(theData)) {
					UInt32 magic = 0;
					if (!IntegerIO.ReadUInt32(ref magic, stream, ref error)) {
						return null;
					}
					// The file is rejected unless the first four bytes decode to this magic value
					// and the next four decode to version 2.
					if (magic != 0xFF744F63) {
						error = new FError(this.GetErrorDomain(), -1, "unexpected index magic number");
						return null;
					}
					UInt32 version = 0;
					if (!IntegerIO.ReadUInt32(ref version, stream, ref error)) {
						return null;
					}
					if (version != 2) {
						error = new FError(this.GetErrorDomain(), -1, "unexpected index version");
						return null;
					}
					UInt32 tmp = 0;
					// All 256 values are read so the stream moves past them, but only the last one
					// is kept, and it is used as the entry count.
					for (int i = 0; i < 256; i++) {
						if (!IntegerIO.ReadUInt32(ref tmp, stream, ref error)) {
							return null;
						}
					}
					UInt32 numEntries = tmp;
					
					List<InternalEntry> ies = new List<InternalEntry>();
					// Each record is 8 bytes of offset, 8 of length, 20 of SHA-1 and 4 skipped
					// bytes, 40 bytes in all. So 3 entries take 120 bytes.
					for (UInt32 i = 0; i < numEntries; i++) {
						ulong offset = 0;
						if (!IntegerIO.ReadUInt64(ref offset, stream, ref error)) {
							return null;
						}
						ulong length = 0;
						if (!IntegerIO.ReadUInt64(ref length, stream, ref error)) {
							return null;
						}
						byte[] sha1Bytes = Streams.ReadExactly(stream, 20, ref error);
						if (sha1Bytes == null) {
							return null;
						}
						if (Streams.ReadExactly(stream, 4, ref error) == null) {
							return null;
						}
						InternalEntry ie = new InternalEntry();
						ie.Offset = offset;
						ie.DataLength = length;
						ie.SHA1 = Strings.HexStringWithBytes(sha1Bytes);
						ies.Add(ie);
					}
					
					// The archive id comes after all the records, so entries are held as
					// InternalEntry objects until it is known. The same id is then given to every
					// entry.
					string archiveId = null;
					if (!StringIO.Read(ref archiveId, stream, ref error)) {
						return null;
					}
					ulong packSize = 0;
					if (!IntegerIO.ReadUInt64(ref packSize, stream, ref error)) {
						return null;
					}
					List<GlacierPackIndexEntry> ret = new List<GlacierPackIndexEntry>();
					foreach (InternalEntry ie in ies) {
						// Offset and length are cast from ulong to long for GlacierPackIndexEntry.
						ret.Add(new GlacierPackIndexEntry(this._packSHA1, archiveId, (long)ie.Offset, (long)ie.DataLength, ie.SHA1));
					}
					return ret;
				}
			} catch (Exception e) {
				error = new FError(this.GetErrorDomain(), -1, "error reading pack index file: " + e.Message);
				return null;
			}
		}

		public class InternalEntry
		{
			public ulong Offset { get; set; }
			public ulong DataLength { get; set; }
			public string SHA1 { get; set; }
		}
	}
}
