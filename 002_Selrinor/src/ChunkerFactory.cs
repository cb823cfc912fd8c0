/*
 * Picks a chunker for a stream through a single shared factory instance. Versions outside 1 to 3
 * throw. OneDrive and SharePoint always get ChunkerV1. Otherwise version 3 gets a BlockChunker
 * with 40,000,000-byte blocks, and version 2 is logged and, like version 1, gets ChunkerV1.
 */
using System;
using System.IO;
using System.Reflection;

namespace Selrinor
{
	public class ChunkerFactory
	{
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		public static UInt64 CHUNKER_VERSION_2_BLOCK_CHUNKER_THRESHOLD = 100000000;
		public static Int64 CHUNKER_VERSION_2_MAX_CHUNK_SIZE = 50000000;
		public static Int64 CHUNKER_VERSION_3_BLOCK_SIZE = 40000000;
		
		private static ChunkerFactory _shared = new ChunkerFactory();
		public static ChunkerFactory Shared
		{
			get { return _shared; }
		}
		public Chunker ChunkerForStream(Stream theStream, string streamDescription, int theChunkerVersion, SLFSType theSLFSType, UInt64 theFileSize)
		{
			if (theChunkerVersion < 1 || theChunkerVersion > 3)
			{
				throw new Exception("chunker version must be between 1 and 3");
			}
			
			// Disable block-chunker for OneDrive and SharePoint/OneDrive
			if (theSLFSType.Equals(SLFSType.kSLFSTypeOneDrive) || theSLFSType.Equals(SLFSType.kSLFSTypeSharePoint))
			{
				return new ChunkerV1(theStream, streamDescription);
			}

			if (theChunkerVersion == 3)
			{
				// Uses this class's public, writable CHUNKER_VERSION_3_BLOCK_SIZE field, not the
				// ChunkerConstants value.
				return new BlockChunker(theStream, CHUNKER_VERSION_3_BLOCK_SIZE);
			}
			
			if (theChunkerVersion == 2)
			{
				log.Debug("unexpected chunker version: 2. Using chunker version 1.");
			}
			
			return new ChunkerV1(theStream, streamDescription);
		}

		/// <summary>
		/// Private, so the only instance is the one held by Shared.
		/// </summary>
		private ChunkerFactory()
		{
		}
	}
}
