using System.IO;

namespace Selrinor {
    /// <summary>
    /// Passes reads, writes and seeks to a MemoryStream but leaves it open when disposed, so a
    /// wrapping stream (GZipStream, ...) that closes its inner stream keeps the caller's one usable.
    /// </summary>
    public class NonDisposableMemoryStream : Stream {
        private readonly MemoryStream _stream;

        public NonDisposableMemoryStream(MemoryStream theStream) {
            _stream = theStream;
        }

        public override bool CanRead {
            get { return _stream.CanRead; }
        }

        public override bool CanSeek {
            get { return _stream.CanSeek; }
        }

        public override bool CanWrite {
            get { return _stream.CanWrite; }
        }

        public override long Length {
            get { return _stream.Length; }
        }

        public override long Position {
            get { return _stream.Position; }
            set { _stream.Position = value; }
        }

        public override void Flush() {
            _stream.Flush();
        }

        public override int Read(byte[] buffer, int offset, int count) {
            return _stream.Read(buffer, offset, count);
        }

        public override long Seek(long offset, SeekOrigin origin) {
            return _stream.Seek(offset, origin);
        }

        public override void SetLength(long value) {
            _stream.SetLength(value);
        }

        public override void Write(byte[] buffer, int offset, int count) {
            _stream.Write(buffer, offset, count);
        }
    }
}
