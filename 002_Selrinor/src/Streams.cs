/*
 * Provides stream helpers: exact and length-bounded reads, chunked copies, and LZ4 and gzip
 * compression between MemoryStreams. Most failures are reported through a ref FError in
 * StreamsErrorDomain rather than thrown. Code -4 marks a source that ended before the requested
 * byte count. The LZ4 pair share one format, a 4-byte big-endian original length followed by the
 * LZ4 block, so LZ4Inflate expects exactly what LZ4Deflate writes.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using LZ4;

namespace Selrinor {
    public static class Streams {
		/// <summary>
		/// 50,200,000 bytes, used in AmazonDriveItemFS as the starting capacity of MemoryStreams
		/// that receive downloads.
		/// </summary>
		public static int STANDARD_LOH_BUFFER_SIZE {
			get {
				return 50200000;
			}
		}

        /// <summary>
        /// Copy chunk size of 64 KiB.
        /// </summary>
        private const int BUFSIZE = 65536;
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static string GetErrorDomain() {
            return "StreamsErrorDomain";
        }

        /// <summary>
        /// Empties a MemoryStream for reuse. SetLength(0) keeps the capacity, so a buffer that has
        /// already grown is not reallocated.
        /// </summary>
        public static void SetLengthAndPositionToZero(this MemoryStream theStream) {
            theStream.SetLength(0);
            theStream.Position = 0;
        }

        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than asked for. If the stream ends
        /// early, say 10 bytes wanted and 6 available, the next Read returns 0 and the error
        /// reports "received 6" with code -4. Exceptions from Read become code -1.
        /// </summary>
        public static Byte[] ReadExactly(Stream theFrom, int length, ref FError error) {
            Byte[] buf = new Byte[length];
            int count = 0;
            try {
                while (count < length) {
                    int read = theFrom.Read(buf, count, length - count);
                    if (read <= 0) {
                        log.Debug("Stream.Read returned " + read.ToString() + " from " + theFrom);
                        // Position and Length throw on streams that cannot seek, so this
                        // diagnostic logging is guarded separately from the main read.
                        try {
                            log.Debug("ReadExactly: stream position=" + theFrom.Position + ",length=" + theFrom.Length);
                        }
                        catch (Exception e) {
                            log.Debug(e.ToString());
                        }
                        error = new FError(Streams.GetErrorDomain(), -4, "failed to read " + length + " bytes from stream (received " + count + ")");
                        return null;
                    }
                    count += read;
                }
            }
            catch (Exception ex) {
                log.Debug(ex.ToString());
                error = new FError(Streams.GetErrorDomain(), -1, ex.Message);
                return null;
            }
            return buf;
        }

        /// <summary>
        /// Seeks theFrom to offset first, so theFrom must support setting Position.
        /// </summary>
        public static bool CopyFromStreamToStream(Stream theFrom, string theFromStreamDescription, Int64 offset, Int64 length, Stream theTo, string theToStreamDescription, ref FError error) {
            theFrom.Position = offset;
            return CopyFromStreamToStream(theFrom, theFromStreamDescription, length, theTo, theToStreamDescription, ref error);
        }

        /// <summary>
        /// Copies exactly length bytes in chunks of at most 65,536. For 150,000 bytes, the reads
        /// ask for 65,536, 65,536 and 18,928. A source that ends short yields -4. A length of 0
        /// copies nothing but still flushes theTo.
        /// </summary>
        public static bool CopyFromStreamToStream(Stream theFrom, string theFromStreamDescription, Int64 length, Stream theTo, string theToStreamDescription, ref FError error) {
            byte[] buf = new byte[BUFSIZE];
            Int64 count = 0;
            try {
                while (count < length) {
                    Int64 toread = length - count;
                    if (toread > BUFSIZE) {
                        toread = BUFSIZE;
                    }
                    int read = theFrom.Read(buf, 0, (int)toread);
                    if (read <= 0) {
                        log.Debug("Stream.Read returned " + read + " from " + theFrom);
                        error = new FError(GetErrorDomain(), -4, "failed to read " + length + " bytes from stream '" + theFromStreamDescription + "' (received " + count + ")");
                        return false;
                    }
                    theTo.Write(buf, 0, read);
                    count += read;
                }
                theTo.Flush();
            } catch (Exception e) {
                log.Debug(e.ToString());
                error = new FError(Streams.GetErrorDomain(), -1, "Failed to copy " + theFromStreamDescription + " to " + theToStreamDescription + ": " + e.Message);
                // Windows sharing and lock violations replace the generic error with code -130 in
                // FileManagerErrorDomain, so callers can tell a locked source file apart from
                // other failures.
                uint hr = (uint)System.Runtime.InteropServices.Marshal.GetHRForException(e);
                if (hr == HRESULT.ERROR_SHARING_VIOLATION || hr == HRESULT.ERROR_LOCK_VIOLATION) {
                    error = new FError("FileManagerErrorDomain", -130, "Error reading stream: " + e.Message);
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Copies until Read returns 0, with no length bound. A negative count is treated as a read
        /// failure.
        /// </summary>
        public static bool CopyFromStreamToStream(Stream theFrom, string fromStreamDescription, Stream theTo, string toStreamDescription, ref FError error) {
            byte[] buf = new byte[BUFSIZE];
            try {
                Int64 copiedCount = 0;
                int readCount;
                do {
                    readCount = theFrom.Read(buf, 0, BUFSIZE);
                    if (readCount < 0) {
                        log.Debug("Stream.Read returned " + readCount + " from " + theFrom);
                        error = new FError(GetErrorDomain(), -1, "failed to read bytes from stream " + fromStreamDescription);
                        return false;
                    }
                    if (readCount > 0) {
                        theTo.Write(buf, 0, readCount);
                        copiedCount += readCount;
                    }
                } while (readCount != 0);
                theTo.Flush();
            } catch (Exception ex) {
                log.Debug(ex.ToString());
                error = new FError(Streams.GetErrorDomain(), -1, "error copying stream " + fromStreamDescription + " to " + toStreamDescription + ": " + ex.Message);
                return false;
            }
            return true;
        }

        public static bool LZ4Deflate(MemoryStream theFrom, MemoryStream theTo, ref FError error) {
            // The length must fit both the 4-byte prefix and LZ4Codec's int count.
            if (theFrom.Length > Int32.MaxValue) {
                error = new FError(GetErrorDomain(), -1, "LZ4Deflate: source is too large");
                return false;
            }
            try {
                long fromLength = theFrom.Length;
                // The prefix is big-endian: a length of 70,000 (0x11170) is written as the bytes
                // 00 01 11 70.
                Byte[] sizeBuf = {(Byte)((fromLength >> 24) & 0xff), (Byte)((fromLength >> 16) & 0xff), (Byte)((fromLength >> 8) & 0xff), (Byte)(fromLength & 0xff)};
                theTo.SetLengthAndPositionToZero();
                theTo.Write(sizeBuf, 0, 4);
                // GetBuffer starts at index 0 regardless of theFrom.Position. Only the first
                // Length bytes are encoded, so unused buffer capacity is left out.
                byte[] outBuf = LZ4Codec.Encode(theFrom.GetBuffer(), 0, (int)theFrom.Length);
                theTo.Write(outBuf, 0, outBuf.Length);
                return true;
            }
            catch (Exception e) {
                log.Debug(e.ToString());
                error = new FError(GetErrorDomain(), -1, "LZ4Deflate: " + e.Message);
                return false;
            }
        }

        public static bool LZ4Inflate(MemoryStream theFrom, MemoryStream theTo, ref FError error) {
            try {
                theFrom.Position = 0;
                Byte[] sizeBuf = new Byte[4];
                if (theFrom.Read(sizeBuf, 0, 4) != 4) {
                    error = new FError(GetErrorDomain(), -1, "failed to read 4-byte size from compressed buffer");
                    return false;
                }
                theTo.SetLengthAndPositionToZero();
                // Rebuilds the big-endian length that LZ4Deflate wrote.
                int outLength = (sizeBuf[0] << 24) + (sizeBuf[1] << 16) + (sizeBuf[2] << 8) + sizeBuf[3];

                // An empty original leaves theTo empty and succeeds without calling the decoder.
                if (outLength == 0) {
                    log.Debug("LZ4Inflate: original size is 0, so returning 0");
                    return true;
                }

                
                // The compressed block is everything after the 4-byte prefix. A decoded size that
                // differs from the prefix is reported as an error.
                byte[] outBuf = LZ4Codec.Decode(theFrom.GetBuffer(), 4, (int)theFrom.Length - 4, outLength);
                if (outBuf.Length != outLength) {
                    error = new FError(GetErrorDomain(), -1, "decoded size does not match original size");
                    return false;
                }
                theTo.Write(outBuf, 0, outBuf.Length);
                return true;
            }
            catch (Exception e) {
                log.Debug(e.ToString());
                error = new FError(GetErrorDomain(), -1, "LZ4Inflate: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Rewinds theFrom and decompresses it through the unbounded copy. Every byte the gzip
        /// stream yields is written at theTo's current position.
        /// </summary>
        public static bool GzipInflate(MemoryStream theFrom, string fromStreamDescription, MemoryStream theTo, string toStreamDescription, ref FError error) {
            try {
                theFrom.Position = 0;
                using (NonDisposableMemoryStream ndms = new NonDisposableMemoryStream(theFrom)) {
                    using (GZipStream gzstream = new GZipStream(ndms, CompressionMode.Decompress, true)) {
                        if (!CopyFromStreamToStream(gzstream, "gzipped " + fromStreamDescription, theTo, "gunzipped " + toStreamDescription, ref error)) {
                            return false;
                        }
                        gzstream.Flush();
                    }
                }
                return true;
            } catch (Exception ex) {
                log.Debug(ex.ToString());
                error = new FError(GetErrorDomain(), -1, "GzipInflate: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Compresses theFrom from its start into theTo at theTo's current position. GZipStream
        /// writes its trailer when it is disposed at the end of its using block, so theTo is
        /// complete only after that block exits, not after Flush.
        /// </summary>
        public static bool GzipDeflate(MemoryStream theFrom, string fromStreamDescription, MemoryStream theTo, string toStreamDescription, ref FError error) {
            try {
                theFrom.Position = 0;
                using (NonDisposableMemoryStream ndms = new NonDisposableMemoryStream(theTo)) {
                    using (GZipStream gzstream = new GZipStream(ndms, CompressionMode.Compress, true)) {
                        if (!CopyFromStreamToStream(theFrom, "gunzipped " + fromStreamDescription, gzstream, "gzipped " + toStreamDescription, ref error)) {
                            return false;
                        }
                        gzstream.Flush();
                    }
                }
                return true;
            } catch (Exception ex) {
                log.Debug(ex.ToString());
                error = new FError(GetErrorDomain(), -1, "GzipDeflate: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Checks the first 4 bytes with Bytes.ContainsARQOHeader, and returns false for streams
        /// shorter than 4 bytes. Position is left at 4, so callers that read from the start must
        /// rewind.
        /// </summary>
        public static bool ContainsARQOHeader(this MemoryStream stream) {
            if (stream.Length < 4) {
                return false;
            }
            Byte[] bytes = new Byte[4];
            stream.Position = 0;
            stream.Read(bytes, 0, 4);
            return Bytes.ContainsARQOHeader(bytes);
        }
    }
}
