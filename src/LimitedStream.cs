/*
 * Wraps another stream and counts the bytes read or written through it, against a byte limit
 * measured from the inner stream's position at construction. Reads and writes pass straight to the
 * inner stream and only add to a shared counter, _transferredBytes, which CountTraffic also
 * forwards to the Monitoring object. The limit is applied by Length, Seek and the two copy
 * methods. The copy methods read through this stream's own Read or ReadAsync, so the counter
 * decides when they stop. Seeking, Length and Position are available only when the inner stream
 * can seek and seeking was enabled at construction.
 */
using System;
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using System.Reflection;

namespace DaldeLia
{
  public class LimitedStream : Stream
  {
    private Stream _content;
    private readonly bool _closeContent;
    /// <summary>
    /// Starts at int.MaxValue, but the constructor always replaces it with its positive argument or
    /// throws.
    /// </summary>
    private long _transferBytesLimit = int.MaxValue;
    private long _transferredBytes;
    private readonly bool _enableSeekLengthPos;
    /// <summary>
    /// Holds the inner position when the stream was wrapped, or 0 for an unseekable stream; Length,
    /// Position and Seek report offsets relative to it.
    /// </summary>
    private readonly long _startPosition;
    /// <summary>
    /// Used only by the async copy, as the pause before retrying after a read returns no bytes.
    /// </summary>
    private int _sourceWaitMilliSec;
    private bool _disposed;

    public TrafficRateMonitor Monitoring { get; } = new TrafficRateMonitor(true, 10000);

    private static readonly ILog log =
        LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// Arguments are checked in the order limit, wait, content, so a call with both a null stream
    /// and a zero limit reports the limit. The start position is taken here, so bytes before the
    /// inner stream's current position lie outside the relative offsets.
    /// </summary>
    public LimitedStream(Stream content, bool closeContent, long transferBytesLimit,
        bool enableSeekLengthPos, int sourceWaitMilliSec)
    {
      if (transferBytesLimit <= 0) throw new ArgumentOutOfRangeException(nameof(transferBytesLimit), "transferBytesLimit must be positive");
      else
        _transferBytesLimit = transferBytesLimit;

      if (sourceWaitMilliSec <= 0) throw new ArgumentOutOfRangeException(nameof(sourceWaitMilliSec), "sourceWaitMilliSec must be positive");
      else
        _sourceWaitMilliSec = sourceWaitMilliSec;

      _content = content ?? throw new ArgumentNullException(nameof(content));
      _closeContent = closeContent;
      _enableSeekLengthPos = enableSeekLengthPos;
      _startPosition = _content.CanSeek ? _content.Position : 0;
    }

    public override bool CanRead => MonitorProp(() => _content.CanRead);
    public override bool CanWrite =>MonitorProp(()=>  _content.CanWrite);
    /// <summary>
    /// Both the inner stream and the constructor flag must allow seeking; otherwise Length and
    /// Position throw NotSupportedException.
    /// </summary>
    public override bool CanSeek => MonitorProp(()=> _content.CanSeek && _enableSeekLengthPos);
    /// <summary>
    /// Example: inner length 1000, start 200 and limit 500 give min(800, 500) = 500.
    /// </summary>
    public override long Length => MonitorProp(()=>{
      if (!CanSeek) throw new NotSupportedException();
      return Math.Min(_content.Length - _startPosition, _transferBytesLimit);
    });
    public override long Position
    {
      get => MonitorProp(()=>{
        if (!CanSeek) throw new NotSupportedException();
        return _content.Position - _startPosition;
      });
      // Offsets are relative to the start: with a start of 200, setting 50 moves the inner stream
      // to 250. The value returned by the lambda is discarded.
      set => MonitorProp(()=>{
        if (!CanSeek) throw new NotSupportedException();
        _content.Position = _startPosition + value;
        return _content.Position - _startPosition;
      });
    }
    public override bool CanTimeout => MonitorProp(()=> _content.CanTimeout);
    public override int ReadTimeout 
    {
      get => MonitorProp(()=> _content.ReadTimeout);
      set => MonitorProp(()=> _content.ReadTimeout = value);
    }
    public override int WriteTimeout
    {
      get => MonitorProp(()=> _content.WriteTimeout);
      set => MonitorProp(()=> _content.WriteTimeout = value);
    }

    /// <summary>
    /// CopyTo and the async copy loop reread _transferBytesLimit on every iteration, so a new value
    /// applies on their next pass. The async copy's buffer size and logged maximum stay as computed
    /// when it began.
    /// </summary>
    public long TransferBytesLimit
    {
      get => MonitorProp(()=> _transferBytesLimit);
      set => MonitorProp(()=> _transferBytesLimit = value);
    }

    public long TransferredBytes => MonitorProp(()=> _transferredBytes);

    public override void Flush() => MonitorAction(() => {
      _content.Flush();
    });

    /// <summary>
    /// With _closeContent set, the inner stream is closed first; base.Close then calls
    /// Dispose(true), which disposes it again under the same flag.
    /// </summary>
    public override void Close() => MonitorAction(()=>{
      if (_closeContent)
        _content.Close();
      base.Close();
    });

    /// <summary>
    /// Each case clamps the target to the limit and returns the new position relative to the start.
    /// For Begin with start 200 and limit 500, Seek(700) moves the inner stream to 700 and returns
    /// 500.
    /// </summary>
    public override long Seek(long offset, SeekOrigin origin) => MonitorFunc(() => {
      switch (origin)
      {
        case SeekOrigin.Begin:
          if (offset < 0) throw new ArgumentException(nameof(offset));
          return _content.Seek(_startPosition + Math.Min(offset, TransferBytesLimit), origin) - _startPosition;

        case SeekOrigin.Current:
          if ((Position + offset) < 0) throw new ArgumentException(nameof(offset));
          // The forward offset is capped at the bytes left before the limit: at position 450 with
          // limit 500, an offset of 100 becomes 50.
          return _content.Seek(Math.Min(offset, TransferBytesLimit - Position), origin) - _startPosition;

        case SeekOrigin.End:
          if ((Length + offset) < 0) throw new ArgumentException(nameof(offset));
          // The target is resolved to an absolute position before seeking: with Length 500, an
          // offset of -100 seeks the inner stream to start + 400.
          return _content.Seek(_startPosition + Math.Min(Length + offset, TransferBytesLimit), SeekOrigin.Begin) - _startPosition;

        default:
          throw new ArgumentException(nameof(origin));
      }
    });

    public override void SetLength(long value) => MonitorAction(()=>{
      throw new NotSupportedException();
    });

    public override void CopyTo(Stream destination, int bufferSize) => MonitorAction(()=>{
      // Reads through this stream, so every byte is counted, and stops at the limit or at the end.
      var buffer = new byte[bufferSize];
      int read;
      // Example: with limit 1000, 900 bytes already transferred and bufferSize 4096, Read is asked
      // for at most 100 bytes. Read counts them, the allowance reaches 0 and the loop ends. The
      // min keeps the count within int because bufferSize is an int.
      while (_transferBytesLimit - TransferredBytes > 0 && (read = Read(buffer, 0, (int)Math.Min(bufferSize, _transferBytesLimit - TransferredBytes))) > 0)
        destination.Write(buffer, 0, read);
    });

    public override Task CopyToAsync(Stream destination, int bufferSize, CancellationToken cancellationToken)
    {
      var methodName = MethodBase.GetCurrentMethod().ToString();
      log.Debug($"enter {methodName}");
      try
      {
        ValidateCopyToArguments(destination, bufferSize);
        // ValidateCopyToArguments checks the destination and bufferSize. An unreadable stream is
        // handed to the base implementation instead of the limited copy.
        if (!CanRead) return base.CopyToAsync(destination, bufferSize, cancellationToken);
        // Passing this as the source routes each read through the ReadAsync(Memory) override,
        // which adds to the counter that the loop checks.
        return CopyToWithinLimitAsync(this, destination, bufferSize, cancellationToken);
      }
      finally
      {
        // The leave entry is logged once the copy task is returned, which can be before the copy
        // finishes.
        log.Debug($"leave {methodName}");
      }
    }

    private async Task CopyToWithinLimitAsync(Stream source, Stream destination, int bufferSize, CancellationToken cancellationToken)
    { 
      // Interlocked.Read gives an untorn 64-bit value. maxBytes is the allowance at the start and
      // is used only for the rent size and for logging.
      var totalBytes = Interlocked.Read(ref _transferredBytes);
      var maxBytes = _transferBytesLimit - totalBytes;
      if (maxBytes <= 0){ return; }

      // The rent size is the smaller of bufferSize and the remaining allowance. ArrayPool may hand
      // back a larger array, so each read asks for no more than the bytes still allowed.
      var buffer = ArrayPool<byte>.Shared.Rent(bufferSize < maxBytes ? bufferSize : (int)maxBytes);
      try
      {
        while (_transferBytesLimit - totalBytes > 0)
        {
          var bytesRead = await source.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, _transferBytesLimit - totalBytes)), cancellationToken).ConfigureAwait(false);
          // totalBytes is reread after the read, so it already includes bytesRead and the next
          // loop test sees the reduced allowance.
          totalBytes = Interlocked.Read(ref _transferredBytes);
          // A zero-byte read does not end the copy: the loop waits _sourceWaitMilliSec and reads
          // again. It finishes only when the limit is reached, or stops when the token cancels the
          // delay or a read or write throws.
          if (bytesRead <= 0) { await Task.Delay(_sourceWaitMilliSec, cancellationToken).ConfigureAwait(false);continue;}
          if (bytesRead < buffer.Length) log.DebugFormat("{0} bytes of possible {1} bytes read", bytesRead, buffer.Length);
          await destination.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken).ConfigureAwait(false);
          log.DebugFormat("send {0} of total {1}, max {2} bytes", bytesRead, totalBytes, maxBytes);
        }
      }
      finally
      {
        log.DebugFormat("total bytes/limit : {0} / {1}", totalBytes, _transferBytesLimit);
        // The finally block returns the rented array even when cancellation or a failed write ends
        // the copy.
        ArrayPool<byte>.Shared.Return(buffer);
      }
    }

    public override int ReadByte() => MonitorFunc(() => {
      var rslt = _content.ReadByte();
      // -1 marks the end of the stream and is not counted.
      if (rslt >= 0) CountTraffic(1);
      return rslt;
    });

    public override void WriteByte(byte value) => MonitorAction(()=>{
      _content.WriteByte(value);
      CountTraffic(1);
    });

    public override int Read(Span<byte> buffer)
    {
      var methodName = MethodBase.GetCurrentMethod().ToString();
      log.Debug($"enter {methodName}");
      try
      {
        // The byte limit is not applied here; the read size comes from the caller's span, and a 0
        // at end of stream adds nothing.
        var read = _content.Read(buffer);
        CountTraffic(read);
        return read;
      }
      finally
      {
        log.Debug($"leave {methodName}");
      }
    }
    public override void Write(ReadOnlySpan<byte> buffer)
    {
      var methodName = MethodBase.GetCurrentMethod().ToString();
      log.Debug($"enter {methodName}");
      try
      {
        _content.Write(buffer);
        // The full span length is counted only after the inner write returns; if that write
        // throws, nothing is added.
        CountTraffic(buffer.Length);
      }
      finally
      {
        log.Debug($"leave {methodName}");
      }
    }


    public override int Read(byte[] buffer, int offset, int count) => MonitorFunc(()=>{
      var read = _content.Read(buffer, offset, count);
      CountTraffic(read);
      return read;
    });
    /// <summary>
    /// As with the span overload, count is added only once the inner write has returned.
    /// </summary>
    public override void Write(byte[] buffer, int offset, int count) => MonitorAction(() => {
      _content.Write(buffer, offset, count);
      CountTraffic(count);
    });

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)=> MonitorTask(async()=>{
      // The count is added after the awaited inner read completes, so a failed or cancelled read
      // adds nothing.
      var read = await _content.ReadAsync(buffer, offset, count, cancellationToken);
      CountTraffic(read);
      return read;
    });

    public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) => MonitorVTask(async() =>
    {
      var read = await _content.ReadAsync(buffer, cancellationToken);
      CountTraffic(read);
      return read;
    });

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => MonitorTask(() =>
        {
          // The count is added only after the inner write task succeeds; its failure is rethrown.
          return _content.WriteAsync(buffer, offset, count, cancellationToken).ContinueWith((t) =>
            {
              t.GetAwaiter().GetResult();
              CountTraffic(count);
            }, cancellationToken);
        }
        );

    public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default) => MonitorVTask(() =>
    {
      // This follows the same pattern as the array overload. The ValueTask is converted to a Task
      // so ContinueWith can attach the count, and the whole memory length is counted.
      return new ValueTask(_content.WriteAsync(buffer, cancellationToken).AsTask().ContinueWith((t) =>
        {
          t.GetAwaiter().GetResult();
          CountTraffic(buffer.Length);
        }, cancellationToken));
    });

    public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback? callback, object? state) => MonitorFunc(() => {
      return _content.BeginRead(buffer, offset, count, callback, state);
    }); 
    public override int EndRead(IAsyncResult asyncResult) => MonitorFunc(()=> {
      var read = _content.EndRead(asyncResult);
      // Bytes are counted in EndRead, because only the completed operation reports how many were
      // read.
      CountTraffic(read);
      return read;
    });

    public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback? callback, object? state) => MonitorFunc(() => {
      return _content.BeginWrite(buffer, offset, count, callback, state);
    });
    public override void EndWrite(IAsyncResult asyncResult) => MonitorAction(()=> {
      _content.EndWrite(asyncResult);
    });
    #region 内部関数

    /// <summary>
    /// Interlocked keeps the 64-bit counter consistent when async continuations update it while
    /// CopyToWithinLimitAsync reads it.
    /// </summary>
    private void CountTraffic(long count)
    {
      Interlocked.Add(ref _transferredBytes, count);
      // Monitoring receives the same counts as _transferredBytes, including those added from async
      // continuations.
      Monitoring.CountTraffic(count);
    }

    /// <summary>
    /// Each Monitor helper invokes its delegate once and returns its result, so exceptions and
    /// tasks pass through unchanged.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void MonitorAction(Action action)
    {
      action.Invoke();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static T MonitorFunc<T>(Func<T> func)
    {
      return func.Invoke();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static T MonitorProp<T>(Func<T> func)
    {
      return func.Invoke();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Task MonitorTask(Func<Task> func)
    {
       return func.Invoke();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Task<T> MonitorTask<T>(Func<Task<T>> func)
    {
      return func.Invoke();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static ValueTask MonitorVTask(Func<ValueTask> func)
    {
       return func.Invoke();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static ValueTask<T> MonitorVTask<T>(Func<ValueTask<T>> func)
    {
      return func.Invoke();
    }

    #endregion
    protected override void Dispose(bool disposing)
    {
      // _disposed lets the inner disposal run at most once across repeated Dispose calls, while
      // base.Dispose is still called every time.
      if (!_disposed)
      {
        if (disposing && _closeContent)
        {
          _content.Dispose();
        }

        _disposed = true;
      }
      base.Dispose(disposing);
    }
  }
}
