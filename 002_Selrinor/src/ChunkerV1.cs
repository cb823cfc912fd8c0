/*
 * Splits a stream into content-defined chunks by feeding each byte through a rolling checksum and
 * cutting where the checksum's low 21 bits are all set. A stream of at most 2,500,000 bytes is
 * returned whole as one chunk. Longer streams yield chunks that end at a checksum boundary, at
 * 5,000,000 bytes, or at end of stream. Callers alternate HasMoreChunks and ReadChunkIntoBuffer,
 * and the checksum state carries over from one chunk to the next.
 */
using System;
using System.IO;
using System.Reflection;

namespace Selrinor
{
	public class ChunkerV1 : Chunker, IDisposable
	{
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		private const UInt64 MIN_CHUNKABLE_FILE_SIZE = 2500000; // 2500KB.
		private const UInt64 MAX_CHUNK_SIZE = 5000000; // 5MB

		private Stream _stream;
		private string _path;

		private Rollsum _rollsum;
		private uint _boundaryCount;

		/// <summary>
		/// Initializes a new instance of the <see cref="ChunkerV1" /> class.
		/// </summary>
		/// <param name="theStream">The stream.</param>
		/// <param name="thePath">The path.</param>
		public ChunkerV1(Stream theStream, string thePath)
		{
			_stream = theStream;
			_path = thePath;
			_rollsum = new Rollsum();
		}

		public Boolean? HasMoreChunks(ref FError error)
		{
			// Before the first read there is always one chunk, even for an empty stream.
			if (_boundaryCount < 1) { return true; }
			try
			{
				// Small streams were read whole by the first call, so afterwards they report no
				// more chunks.
				if ((UInt64)_stream.Length > MIN_CHUNKABLE_FILE_SIZE && _stream.Position < _stream.Length)
				{
					return true;
				}
			}
			catch (Exception exception) { error = new FError(this.GetErrorDomain(), -1, exception.Message); return null; }
			return false;
		}

		public bool ReadChunkIntoBuffer(MemoryStream theBuffer, ref FError error)
		{
			// The buffer is reused between calls, so it is emptied before each chunk.
			Streams.SetLengthAndPositionToZero(theBuffer);
			_boundaryCount++;

			// Example: a 1,000,000-byte stream is copied whole here, and HasMoreChunks then
			// returns false.
			if (_boundaryCount == 1 && (UInt64)_stream.Length <= MIN_CHUNKABLE_FILE_SIZE)
			{
				/* don't bother to chunk files < 2.5MB. */
				if (!Streams.CopyFromStreamToStream(_stream, "ChunkerV1 full contents of " + _path, 0, _stream.Length, theBuffer, "memory stream", ref error))
				{
					log.Error("ChunkerV1: error copying " + _stream.Length + " bytes at offset 0 from stream: " + error);
					return false;
				}
				theBuffer.SetLength(_stream.Length);
				return true;
			}

			byte[] buf = new byte[1];
			// Example: a 12,000,000-byte stream with no checksum boundary yields chunks of
			// 5,000,000, 5,000,000 and 2,000,000 bytes.
			long streamPosition = _stream.Position;
			long streamLength = _stream.Length;
			
			/* keep adding bytes to buffer until s2 & ((1<<21)-1) == ((1<<21)-1)  OR theBuffer.Length >= 5000000 (5MB) OR EOF reached. */
			while (streamPosition < streamLength && (UInt64)theBuffer.Length < ChunkerV1.MAX_CHUNK_SIZE)
			{
				try
				{
					
					int bytesRead = _stream.Read(buf, 0, 1);
					if (bytesRead == 0)
					{
						log.Error("EOF! streamPosition=" + streamPosition + ",streamLength=" + streamLength + ",stream.Position=" + _stream.Position + ",stream.Length=" + _stream.Length);
						error = new FError(GetErrorDomain(), -4, "unexpected EOF after " + streamPosition + " of " + streamLength);
						return false;
					}
					if (bytesRead > 1)
					{
						log.Error("unexpected read result of " + bytesRead + " bytes; expected 1 byte");
						error = new FError(GetErrorDomain(), -1, "unexpected read result of " + bytesRead + " bytes; expected 1 byte");
						return false;
					}
					streamPosition++;
					theBuffer.Write(buf, 0, 1);
					_rollsum.Roll(buf[0]);
				}
				catch (Exception exception)
				{
					log.Debug(exception.ToString());
					log.Error("error reading stream: " + exception.Message + "; " + exception.StackTrace);
					error = new FError(GetErrorDomain(), -1, "error reading stream: " + exception.Message);
					// Sharing and lock violations are reported under FileManager's domain with
					// code -130 rather than this chunker's -1.
					uint HResult = (uint)System.Runtime.InteropServices.Marshal.GetHRForException(exception);
					if (HResult == HRESULT.ERROR_SHARING_VIOLATION || HResult == HRESULT.ERROR_LOCK_VIOLATION)
					{
						error = new FError(FileManager.GetErrorDomain(), -130, "Error reading stream: " + exception.Message);
					}
					return false;
				}
				// Checked after the byte is written, so the boundary byte ends the current chunk.
				if (_rollsum.AtBoundary()) { break; }
			}
			return true;
		}

		/// <summary>
		/// Disposes the stream it was handed and clears the field, so a second call does nothing.
		/// </summary>
		public void Dispose()
		{
			if (_stream != null)
			{
				_stream.Dispose();
				_stream = null;
			}
		}
		
		private string GetErrorDomain()
		{
			return "ChunkerV1ErrorDomain";
		}
	}
	
	/// <summary>
	/// Rollsum code, derived from librsync rollsum.
	/// </summary>
	public class Rollsum
	{
		private const uint ROLLSUM_CHAR_OFFSET = 31; // 31
		private const Int32 RS_BLOBBITS = 21;
		private const Int32 RS_BLOBSIZE = (1 << (RS_BLOBBITS)); // 2097152
		private const Int32 RS_WINDOWBITS = 11;
		private const Int32 RS_WINDOWSIZE = 1024;

		private uint s1;
		private uint s2;
		private int wofs = 0;
		private byte[] window = new byte[RS_WINDOWSIZE];

		public Rollsum()
		{
			// Starting values: s1 = 1024 * 31 = 31744 and s2 = 1024 * 1023 * 31 = 32474112.
			s1 = RS_WINDOWSIZE * ROLLSUM_CHAR_OFFSET;
			s2 = RS_WINDOWSIZE * (RS_WINDOWSIZE - 1) * ROLLSUM_CHAR_OFFSET;
			wofs = 0;
		}

		public void Roll(byte b)
		{
			// The window starts zeroed, so each of the first 1024 rolls drops a 0 byte.
			Add(window[wofs], b);
			window[wofs] = b;
			wofs = (wofs + 1) % RS_WINDOWSIZE;
		}

		public bool AtBoundary()
		{
			// A boundary needs s2 mod 2097152 to equal 2097151, that is, all 21 low bits set.
			if ((s2 & (RS_BLOBSIZE - 1)) == (RS_BLOBSIZE - 1))
			{
				return true;
			}
			return false;
		}

		private void Add(byte drop, byte add)
		{
			// Relies on uint wraparound in the default unchecked context, so when drop exceeds add
			// the difference wraps modulo 2^32 instead of going negative.
			s1 += (uint)add - (uint)drop;
			s2 += s1 - (RS_WINDOWSIZE * (drop + ROLLSUM_CHAR_OFFSET));

		}
	}
}
