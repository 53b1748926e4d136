/*
 * Tests LimitedStream as a window over an inner stream: Length, Position and Seek stay inside it,
 * both copy paths stop at its limit, and each byte read or written is counted. Failed async writes
 * must throw and count nothing. A limit or wait of zero must be rejected, and Dispose closes the
 * inner stream only when the second constructor argument is true.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace DaldeLia.Tests
{
    public class LimitedStreamTests
    {
        /// <summary>
        /// Gives 1000 zero bytes already at position 100, so the tests show that the window counts
        /// from the inner stream's current position and not from its start.
        /// </summary>
        private static MemoryStream Content()
        {
            var content = new MemoryStream(new byte[1000]);
            content.Position = 100;
            return content;
        }

        [Fact]
        public async Task CopyToAndCopyToAsyncCopyExactlyTheLimit()
        {
            // 900 bytes remain after position 100, so a limit of 500 must stop both CopyToAsync
            // and CopyTo at exactly 500 bytes, with TransferredBytes matching.
            var limited = new LimitedStream(Content(), true, 500, true, 10);
            var destination = new MemoryStream();

            await limited.CopyToAsync(destination);

            Assert.Equal(500, destination.Length);
            Assert.Equal(500, limited.TransferredBytes);

            var synchronous = new LimitedStream(Content(), true, 500, true, 10);
            var copied = new MemoryStream();
            synchronous.CopyTo(copied);
            Assert.Equal(500, copied.Length);
            Assert.Equal(500, synchronous.TransferredBytes);
        }

        [Fact]
        public void PositionLengthAndSeekStayInsideTheWindow()
        {
            var limited = new LimitedStream(Content(), true, 500, true, 10);

            // Length is the limit of 500, not the inner 1000 bytes, and Position starts at 0
            // though the inner stream stands at 100.
            Assert.Equal(500, limited.Length);
            Assert.Equal(0, limited.Position);
            // Seeks are clamped to the window: 800 from Begin lands at 500, 100 before End lands
            // at 400, and 50 past End lands at 500.
            Assert.Equal(500, limited.Seek(800, SeekOrigin.Begin));
            Assert.Equal(500, limited.Position);
            Assert.Equal(400, limited.Seek(-100, SeekOrigin.End));
            Assert.Equal(400, limited.Position);
            Assert.Equal(500, limited.Seek(50, SeekOrigin.End));

            // This inner stream has only 300 bytes from position 0, so the window ends at 300, not
            // 500, and 100 before End is 200.
            var shorter = new LimitedStream(new MemoryStream(new byte[300]), true, 500, true, 10);
            Assert.Equal(200, shorter.Seek(-100, SeekOrigin.End));
        }

        [Fact]
        public void ReadsAndWritesAreCounted()
        {
            var limited = new LimitedStream(Content(), true, 500, true, 10);

            limited.Read(new byte[30], 0, 30);
            limited.Write(new byte[20], 0, 20);
            limited.ReadByte();

            // 30 bytes read, 20 written and 1 from ReadByte add up to 51, both in the stream and
            // in its Monitoring.
            Assert.Equal(51, limited.TransferredBytes);
            Assert.Equal(51, limited.Monitoring.TotalBytes);
        }

        [Fact]
        public async Task FailedAsyncWritesThrowAndAreNotCounted()
        {
            // The MemoryStream is built as not writable, so both WriteAsync overloads fail with
            // NotSupportedException.
            var limited = new LimitedStream(new MemoryStream(new byte[10], false), true, 500, true, 10);

            await Assert.ThrowsAsync<NotSupportedException>(() => limited.WriteAsync(new byte[3], 0, 3));
            await Assert.ThrowsAsync<NotSupportedException>(() => limited.WriteAsync(new byte[3].AsMemory()).AsTask());
            Assert.Equal(0, limited.TransferredBytes);
        }

        [Fact]
        public void LimitOrWaitOfZeroThrows()
        {
            Assert.Throws<ArgumentOutOfRangeException>(() => new LimitedStream(Content(), true, 0, true, 10));
            Assert.Throws<ArgumentOutOfRangeException>(() => new LimitedStream(Content(), true, 500, true, 0));
        }

        [Fact]
        public void DisposeClosesTheInnerStreamOnlyWhenAsked()
        {
            var kept = Content();
            new LimitedStream(kept, false, 500, true, 10).Dispose();
            Assert.True(kept.CanRead);

            var closed = Content();
            new LimitedStream(closed, true, 500, true, 10).Dispose();
            Assert.False(closed.CanRead);
        }
    }
}
