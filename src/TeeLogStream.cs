/*
 * Wraps a stream and copies its operations onto a second log stream. Reads, writes, flushes, seeks
 * and length changes write a timestamped marker line, and the data bytes moved follow it, cut to a
 * per-call limit and marked with three dots when cut short. Each call goes to the inner stream
 * first, so the log records the byte count actually read. Disposing the wrapper disposes both
 * streams.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace DaldeLia
{
    public class TeeLogStream : Stream
    {
        private readonly Stream _inner;
        private readonly Stream _teeout;
        /// <summary>
        /// Caps on the data bytes copied to the log for a single read or write call; they do not
        /// add up across calls.
        /// </summary>
        private readonly int _logReadLimit;
        private readonly int _logWriteLimit;

        // Negative limits are treated as 0, no data is logged then

        public TeeLogStream(Stream innerStream, Stream teeOutputStream, int logReadLimit = int.MaxValue, int logWriteLimit = int.MaxValue)
        {
            _inner = innerStream ?? throw new ArgumentNullException(nameof(innerStream));
            _teeout = teeOutputStream ?? throw new ArgumentNullException(nameof(teeOutputStream));

            // Even with a limit of 0 each call still writes its marker line; only the copied data
            // is left out.
            _logReadLimit = logReadLimit >= 0 ? logReadLimit : 0;
            _logWriteLimit = logWriteLimit >= 0 ? logWriteLimit : 0;
        }


        public TeeLogStream(Stream innerStream, string teeOutputFile, bool append, int logReadLimit = int.MaxValue, int logWriteLimit = int.MaxValue)
        {
            if (string.IsNullOrWhiteSpace(teeOutputFile))
            {
                // A path of only whitespace is rejected too, raising ArgumentNullException even
                // though the argument is not null.
                throw new ArgumentNullException(nameof(teeOutputFile));
            }

            _inner = innerStream ?? throw new ArgumentNullException(nameof(innerStream));
            // Create truncates an existing log file while Append continues it; FileShare.Read lets
            // other readers open the file while this stream writes to it.
            _teeout = Alphaleonis.Win32.Filesystem.File.Open(teeOutputFile,
                append
                    ? System.IO.FileMode.Append
                    : System.IO.FileMode.Create,
                System.IO.FileAccess.Write,
                System.IO.FileShare.Read
            );
            _logReadLimit = logReadLimit >= 0 ? logReadLimit : 0;
            _logWriteLimit = logWriteLimit >= 0 ? logWriteLimit : 0;
        }

        public override bool CanRead => _inner.CanRead;
        public override bool CanWrite => _inner.CanWrite;
        public override bool CanSeek => _inner.CanSeek;
        public override long Length => _inner.Length;
        public override long Position { get => _inner.Position; set => _inner.Position = value; }

        public override void Flush()
        {
            // The inner stream is flushed before the marker is written, and the log is flushed
            // last so the marker goes out with any pending log data.
            _inner.Flush();
            TeeOutLine("Flush");
            _teeout.Flush();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            var result = _inner.Read(buffer, offset, count);
            TeeOutLine($"Read {result} of {count} bytes");
            // Example: count 4096 and result 100 with limit 10 copies the first 10 bytes, then
            // writes three dots; a result of 0 at end of stream copies nothing.
            int limit = Math.Min(result, _logReadLimit);
            if (limit > 0)
            {
                _teeout.Write(buffer, offset, limit);
                TeeOutOptionalDots(result, limit);
            }
            return result;
        }

        public async override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            // The marker line is written synchronously through TeeOutLine; only the data copy to
            // the log is awaited.
            var result = await _inner.ReadAsync(buffer, offset, count, cancellationToken);
            TeeOutLine($"ReadAsync (byte[]..) {result} of {count} bytes");
            int limit = Math.Min(result, _logReadLimit);
            if (limit > 0)
            {
                await _teeout.WriteAsync(buffer, offset, limit, cancellationToken);
                TeeOutOptionalDots(result, limit);
            }
            return result;
        }

        public async override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            var result = await _inner.ReadAsync(buffer, cancellationToken);
            TeeOutLine($"ReadAsync (Memory..) {result} of {buffer.Length} bytes");
            int limit = Math.Min(result, _logReadLimit);
            if (limit > 0)
            {
                // The bytes read lie at the start of the memory, so its first limit bytes are the
                // ones logged.
                await _teeout.WriteAsync(buffer.Slice(0, limit), cancellationToken);
                TeeOutOptionalDots(result, limit);
            }
            return result;
        }

        /// <summary>
        /// The base Stream copies through a pooled array into Read(byte[], int, int), so span reads
        /// are logged by that overload.
        /// </summary>
        public override int Read(Span<byte> buffer) => base.Read(buffer);

        public override void Write(byte[] buffer, int offset, int count)
        {
            // If the inner write throws, nothing is logged for that call.
            _inner.Write(buffer, offset, count);
            TeeOutLine($"Write {count} bytes");
            int limit = Math.Min(count, _logWriteLimit);
            if (limit > 0)
            {
                _teeout.Write(buffer, offset, limit);
                TeeOutOptionalDots(count, limit);
            }

        }

        /// <summary>
        /// The base Stream routes this through Write(byte[], int, int), which does the logging.
        /// </summary>
        public override void Write(ReadOnlySpan<byte> buffer) => base.Write(buffer);

        public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            await _inner.WriteAsync(buffer, offset, count, cancellationToken);
            TeeOutLine($"WriteAsync (byte[]..) {count} bytes");
            int limit = Math.Min(count, _logWriteLimit);
            if (limit > 0)
            {
                await _teeout.WriteAsync(buffer, offset, limit, cancellationToken);
                TeeOutOptionalDots(count, limit);
            }
        }

        public async override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            await _inner.WriteAsync(buffer, cancellationToken);
            TeeOutLine($"WriteAsync (ReadOnlyMemory..) {buffer.Length} bytes");
            int limit = Math.Min(buffer.Length, _logWriteLimit);
            if (limit > 0)
            {
                await _teeout.WriteAsync(buffer.Slice(0, limit), cancellationToken);
                TeeOutOptionalDots(buffer.Length, limit);
            }

        }


        public override long Seek(long offset, SeekOrigin origin)
        {
            var pos = _inner.Seek(offset, origin);

            // Logs both the request and the resulting position, e.g. Seek(-10, End) on a 100-byte
            // stream logs position 90.
            TeeOutLine($"Seek {offset} from {origin} to position {pos}");
            return pos;
        }

        public override void SetLength(long value)
        {
            _inner.SetLength(value);
            TeeOutLine($"SetLength {value}");
        }

        private void TeeOutLine(string text)
        {
            var time = DateTime.Now.ToString("yyyy-MM-dd/HH:mm:ss.ffffff");
            // Newlines around the marker keep it on its own line between raw data bytes; it is
            // always encoded as UTF-8, whatever the data holds.
            var tout = System.Text.Encoding.UTF8.GetBytes($"{Environment.NewLine}### {time} : {text} ###{Environment.NewLine}");
            _teeout.Write(tout, 0, tout.Length);
        }

        private static readonly byte[] threeDots = System.Text.Encoding.UTF8.GetBytes("...");

        private void TeeOutOptionalDots(int datalength, int limit)
        {
            // Dots mark truncation only: data length 10 with limit 10 writes none, while length 11
            // with limit 10 writes them.
            if (limit > 0 && datalength > limit)
            {
                _teeout.Write(threeDots);
            }
        }

        #region IDisposable Support

        private bool _disposed = false; // To detect redundant calls


        protected override void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                // Both streams are disposed, including a log stream passed in by the caller, so
                // the wrapper owns them.
                if (disposing)
                {
                    // dispose managed state (managed objects).
                    _inner.Dispose();
                    _teeout.Dispose();
                }

                _disposed = true;
            }
            // The base call runs on every Dispose, even after the first one.
            base.Dispose(disposing);
        }
        #endregion
    }
}
