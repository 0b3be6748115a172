// Stand-in for the Snappy stream library's Snappy.SnappyStream: hands every call on to Snappier.SnappyStream
// (which is sealed, so it is wrapped). The output uses the Snappy framing format.
using System.IO;
using System.IO.Compression;

namespace Snappy
{
    /// <summary>
    /// A Snappy-framed compressing (or decompressing) stream over another stream.
    /// </summary>
    public class SnappyStream : Stream
    {
        private readonly Snappier.SnappyStream _inner;

        /// <summary>
        /// Wraps stream; with leaveOpen it stays open when this stream is disposed.
        /// </summary>
        public SnappyStream(Stream stream, CompressionMode mode, bool leaveOpen)
        {
            _inner = new Snappier.SnappyStream(stream, mode, leaveOpen);
        }

        /// <inheritdoc/>
        public override bool CanRead
        {
            get { return _inner.CanRead; }
        }

        /// <inheritdoc/>
        public override bool CanSeek
        {
            get { return _inner.CanSeek; }
        }

        /// <inheritdoc/>
        public override bool CanWrite
        {
            get { return _inner.CanWrite; }
        }

        /// <inheritdoc/>
        public override long Length
        {
            get { return _inner.Length; }
        }

        /// <inheritdoc/>
        public override long Position
        {
            get { return _inner.Position; }
            set { _inner.Position = value; }
        }

        /// <summary>
        /// Writes the data held so far as a compressed block.
        /// </summary>
        public override void Flush()
        {
            _inner.Flush();
        }

        /// <inheritdoc/>
        public override int Read(byte[] buffer, int offset, int count)
        {
            return _inner.Read(buffer, offset, count);
        }

        /// <inheritdoc/>
        public override long Seek(long offset, SeekOrigin origin)
        {
            return _inner.Seek(offset, origin);
        }

        /// <inheritdoc/>
        public override void SetLength(long value)
        {
            _inner.SetLength(value);
        }

        /// <inheritdoc/>
        public override void Write(byte[] buffer, int offset, int count)
        {
            _inner.Write(buffer, offset, count);
        }

        /// <summary>
        /// Writes the final block and closes the wrapped stream unless it was to be left open.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _inner.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
