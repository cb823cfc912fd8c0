using System;
using System.IO;

namespace Selrinor
{
    /// <summary>
    /// Splits a stream into chunks; ChunkerFactory picks the implementation.
    /// </summary>
    public interface Chunker : IDisposable
    {
        /// <summary>
        /// Null means the stream could not be read, and error is set.
        /// </summary>
        bool? HasMoreChunks(ref FError error);
        /// <summary>
        /// Replaces theBuffer's contents with the next chunk.
        /// </summary>
        bool ReadChunkIntoBuffer(MemoryStream theBuffer, ref FError error);
    }
}
