using log4net;
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Reflection;

namespace DaldeLia
{
    /// <summary>
    /// Prefetches the first bytes of a NetworkStream and returns the prefetched buffer until they are read.
    /// After that function falls back to normal stream usage.
    /// </summary>
    public class PrefetchStream : Stream
    {
        /// <summary>
        /// Reads the first chunk of incoming data in the background as soon as it is constructed.
        /// It parses the header lines from that chunk into the caller's StringBuilder, then returns
        /// those bytes before reading further from the socket. Writes, flush and seek go straight
        /// to the socket.
        /// </summary>
        private readonly static ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly NetworkStream _stream;

        /// <summary>
        /// Upper bound for the single prefetch read. Only what that one read returns is prefetched,
        /// which may be fewer bytes.
        /// </summary>
        private readonly int _maxPrefetchLength = 8192;

        private byte[] _buffer;
        private int _readPos;
        private int _readLen;

        private Task<int> _prefetchTask;
        private CancellationTokenSource _prefetchCancel;

        private StringBuilder _prefetchedHeader;

        public override bool CanRead => _stream.CanRead;
        public override bool CanWrite => _stream.CanWrite;
        public override bool CanSeek => _stream.CanSeek;
        public override long Length => _stream.Length;

        public override long Position
        {
            get => _stream.Position;
            set => _stream.Position = value;
        }

        /// <summary>
        /// Wraps a network stream and prefetches the first bytes of the stream.
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="prefetchedHeader">The first prefetched lines as string when available.</param>
        public PrefetchStream(NetworkStream stream, StringBuilder prefetchedHeader)
        {
            this._stream = stream ?? throw new ArgumentNullException(nameof(stream));
            this._prefetchedHeader = prefetchedHeader ?? throw new ArgumentNullException(nameof(prefetchedHeader));
            log.Debug($"Create new PrefetchStream from {_stream.Socket.LocalEndPoint} to {_stream.Socket.RemoteEndPoint}.");
            _prefetchCancel = new CancellationTokenSource();
            // The header builder is filled only if data arrives before the first read. Otherwise
            // the first read cancels prefetching, and the builder stays as it was.
            _prefetchTask = StartPrefetching(stream, _prefetchCancel.Token);
        }

        private async Task<int> StartPrefetching(Stream stream, CancellationToken cancellationToken)
        {
            try
            {
                // the underlying stream supports partial reads, e.g. it may return less data than buffer size.
                //  => read first 0 bytes with a wait for some data available
                //  => then prefetch up to _maxPrefetchLength data
                byte[] zerobuffer = new byte[0];
                // The zero-length read completes once data is available, so the prefetch buffer is
                // allocated only when something can be received.
                int read = await stream.ReadAsync(zerobuffer, 0, 0, cancellationToken);
                _buffer = new byte[_maxPrefetchLength];
                // _readLen is set only after the read completes. Readers use it only after
                // StopPrefetching has waited for this task.
                _readLen = read = await stream.ReadAsync(_buffer, 0, _buffer.Length, cancellationToken);
                log.DebugFormat("Prefetched {0} bytes", read);

                // Runs on the prefetch task before it completes, so the header is complete by the
                // time a read proceeds.
                TryReadHeader(_buffer, read, _prefetchedHeader);
                return read;
            }
            catch (OperationCanceledException)
            {
                // prefetching canceled, return 0
                return 0;
            }
            catch (Exception e)
            {
                // Other errors are logged and rethrown. They reach the reader through Wait in
                // StopPrefetching, wrapped in an AggregateException.
                log.Debug(e);
                throw;
            }
        }

        private void StopPrefetching()
        {
            if (_prefetchTask == null)
            {
                // already stopped
                return;
            }
            // Blocks the calling thread until the task ends, including when called from ReadAsync.
            if (!_prefetchTask.IsCompleted)
            {
                // stop prefetching early
                _prefetchCancel.Cancel();
                // If the receive finished before cancellation took effect, its bytes are still
                // served.
                _prefetchTask.Wait();
            }
        }

        /// <summary>
        /// Try to read the header lines from the prefetch buffer.
        /// </summary>
        /// <param name="buffer">containing the prefetched data</param>
        /// <param name="received">the number of bytes that have been read into the buffer</param>
        /// <param name="prefetchedHeader">destination StringBuilder to store recognised lines</param>
        private void TryReadHeader(byte[] buffer, int received, StringBuilder prefetchedHeader)
        {
            try
            {
                // Parses only the bytes received. A byte order mark selects the encoding,
                // otherwise UTF-8 is used. Example: "A: 1\r\nB: 2\r\n\r\nbody" appends "A: 1" and
                // "B: 2". A line cut off at the end of the buffer is appended as it stands.
                using (var buffstream = new MemoryStream(buffer, 0, received, false))
                using (var sr = new StreamReader(buffstream, Encoding.UTF8, true))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        if (string.IsNullOrEmpty(line))
                        {
                            // header has ended
                            break;
                        }
                        prefetchedHeader.AppendLine(line);
                    }
                }
            }
            catch (IOException e)
            {
                // The header is best-effort. Lines appended before the error are kept.
                log.Debug(e);
            }
        }

        /// <summary>
        /// Reads data if available from prefetch buffer
        /// </summary>
        private int ReadFromBuffer(byte[] buffer, int offset, int count)
        {
            // Before prefetching completes, or after a cancel, both counters are 0 and nothing is
            // copied. Example: 100 bytes prefetched, _readPos 60 and count 50 copies 40 bytes.
            int available = Math.Min(_readLen - _readPos, count);
            if (available > 0 && _buffer != null)
            {
                Buffer.BlockCopy(_buffer, _readPos, buffer, offset, available);
                _readPos += available;
            }

            return available;
        }

        /// <summary>
        /// Reads data if available from prefetch buffer
        /// </summary>
        /// <param name="destination"></param>
        /// <returns>number of bytes read from buffer</returns>
        private int ReadFromBuffer(Span<byte> destination)
        {
            int available = Math.Min(_readLen - _readPos, destination.Length);
            if (available > 0)
            {
                _buffer.AsSpan(_readPos, available).CopyTo(destination);
                _readPos += available;
            }
            return available;
        }


        public override int ReadByte()
        {
            StopPrefetching();
            // The base ReadByte reads through this class's Read, so the prefetch rules apply there
            // too.
            if (_buffer != null && _readPos < _readLen)
            {
                log.Debug("Read one byte from prefetch buffer");
                return _buffer[_readPos++];
            }
            else
            {
                log.Debug("Read one byte from stream");
                return base.ReadByte();
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // Arguments are checked before any wait on the prefetch task.
            ValidateBufferArguments(buffer, offset, count);

            StopPrefetching();
            int readFromStream = 0;
            // read optional prefetched bytes
            int fromBuffer = ReadFromBuffer(buffer, offset, count);
            // Example: with 40 bytes left in the buffer and count 100, only those 40 are returned
            // unless the socket already has data. So once prefetched bytes can be returned, a read
            // never blocks on the socket.
            if (fromBuffer == 0 || fromBuffer < count && _stream.DataAvailable)
            {
                // read required bytes from stream if
                // no byte is available in the prefetched buffer
                // or the underlying stream has more data and supports partial reads
                readFromStream = _stream.Read(buffer, offset + fromBuffer, count - fromBuffer);
            }

            log.DebugFormat("Read {0} bytes from prefetch buffer and {1} bytes from stream", fromBuffer, readFromStream);
            return fromBuffer + readFromStream;
        }

        public override int Read(Span<byte> buffer)
        {
            StopPrefetching();
            int readFromStream = 0;
            // read optional prefetched bytes
            int fromBuffer = ReadFromBuffer(buffer);
            if (fromBuffer == 0 || fromBuffer < buffer.Length && _stream.DataAvailable)
            {
                // read required bytes from stream if
                // no byte is available in the prefetched buffer
                // or the underlying stream has more data and supports partial reads
                readFromStream = _stream.Read(buffer.Slice(fromBuffer));
            }

            log.DebugFormat("Read {0} bytes from prefetch buffer and {1} bytes from stream", fromBuffer, readFromStream);
            return fromBuffer + readFromStream;
        }

        public async override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            ValidateBufferArguments(buffer, offset, count);

            StopPrefetching();
            int readFromStream = 0;
            // read optional prefetched bytes
            int fromBuffer = ReadFromBuffer(buffer, offset, count);
            if (fromBuffer == 0 || fromBuffer < buffer.Length && _stream.DataAvailable)
            {
                // read required bytes from stream if
                // no byte is available in the prefetched buffer
                // or the underlying stream has more data and supports partial reads
                readFromStream = await _stream.ReadAsync(buffer, offset + fromBuffer, count - fromBuffer, cancellationToken);
            }

            log.DebugFormat("Read {0} bytes from prefetch buffer and {1} bytes from stream", fromBuffer, readFromStream);
            return fromBuffer + readFromStream;
        }

        public async override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            StopPrefetching();
            int readFromStream = 0;
            // read optional prefetched bytes
            int fromBuffer = ReadFromBuffer(buffer.Span);
            if (fromBuffer == 0 || fromBuffer < buffer.Length && _stream.DataAvailable)
            {
                // read required bytes from stream if
                // no byte is available in the prefetched buffer
                // or the underlying stream has more data and supports partial reads
                readFromStream = await _stream.ReadAsync(buffer.Slice(fromBuffer), cancellationToken);
            }

            log.DebugFormat("Read {0} bytes from prefetch buffer and {1} bytes from stream", fromBuffer, readFromStream);
            return fromBuffer + readFromStream;
        }

        // do not implement this method, instead use ReadAsync
        // see https://docs.microsoft.com/en-us/dotnet/standard/stream#synchronous-and-asynchronous-i-o-operations
        public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
            => throw new NotSupportedException();

        // do not implement this method, instead use ReadAsync
        // see https://docs.microsoft.com/en-us/dotnet/standard/stream#synchronous-and-asynchronous-i-o-operations
        public override int EndRead(IAsyncResult asyncResult)
            => throw new NotSupportedException();

        public override void Flush() => _stream.Flush();

        public override long Seek(long offset, SeekOrigin origin) => _stream.Seek(offset, origin);

        public override void SetLength(long value) => _stream.SetLength(value);

        /// <summary>
        /// Writes go directly to the socket and do not interact with the prefetch buffer.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count) => _stream.Write(buffer, offset, count);

        #region IDisposable Support

        private bool _disposed = false; // To detect redundant calls


        protected override void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                // The wrapped NetworkStream is not disposed here, so its owner stays responsible
                // for closing it.
                if (disposing)
                {
                    // dispose managed state (managed objects). A prefetch still waiting is
                    // cancelled and waited for first, as only a completed task can be disposed.
                    StopPrefetching();
                    _prefetchTask?.Dispose();
                    _prefetchCancel?.Dispose();
                }
                _disposed = true;
            }
            base.Dispose(disposing);
        }
        #endregion
    }
}
