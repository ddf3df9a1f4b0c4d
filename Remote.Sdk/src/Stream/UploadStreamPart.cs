using System;
using Refit;

namespace Remote.Sdk.Stream
{
    /// <summary>
    /// A multipart file part whose stream reports the bytes read so far, so that an upload can
    /// show its progress.
    /// </summary>
    public class UploadStreamPart : StreamPart
    {
        /// <summary>
        /// Without a callback the stream is passed on unwrapped, so no progress is counted.
        /// </summary>
        public UploadStreamPart(System.IO.Stream value, string fileName, string contentType = null, Action<long> bytesSent = null)
            : base(bytesSent == null ? value : new ProgressStream(value, bytesSent), fileName, contentType)
        {
        }

        /// <summary>
        /// Read only: writes and length changes throw, and everything else goes to the inner
        /// stream.
        /// </summary>
        private sealed class ProgressStream : System.IO.Stream
        {
            private readonly System.IO.Stream inner;
            private readonly Action<long> bytesSent;
            private long total;

            public ProgressStream(System.IO.Stream inner, Action<long> bytesSent)
            {
                this.inner = inner;
                this.bytesSent = bytesSent;
            }

            /// <summary>
            /// Reports the running total, not the size of this read; at the end of the stream a
            /// read of 0 repeats the last total.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count)
            {
                var read = inner.Read(buffer, offset, count);
                total += read;
                bytesSent(total);
                return read;
            }

            public override bool CanRead => inner.CanRead;
            public override bool CanSeek => inner.CanSeek;
            public override bool CanWrite => false;
            public override long Length => inner.Length;
            public override long Position { get => inner.Position; set => inner.Position = value; }
            public override void Flush() => inner.Flush();
            public override long Seek(long offset, System.IO.SeekOrigin origin) => inner.Seek(offset, origin);
            public override void SetLength(long value) => throw new NotSupportedException();
            public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

            /// <summary>
            /// Disposing the wrapper disposes the wrapped stream as well.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    inner.Dispose();
                }

                base.Dispose(disposing);
            }
        }
    }
}
