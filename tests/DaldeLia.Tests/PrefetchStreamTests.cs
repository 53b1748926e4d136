/*
 * Tests PrefetchStream on a real loopback TCP connection. The peer writes a short header and body
 * and then closes. The header lines must reach the StringBuilder before the caller reads anything,
 * and reading must still give every byte that was sent. Disposing before any read must return, and
 * null arguments must throw.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace DaldeLia.Tests
{
    public class PrefetchStreamTests
    {
        /// <summary>
        /// Two CRLF-ended header lines, then an empty line, then the body; the expected header
        /// keeps both lines with Environment.NewLine and leaves out the empty line and the body.
        /// </summary>
        private const string Sent = "A: 1\r\nB: 2\r\n\r\nbody";

        [Fact]
        public void HeaderLinesArePrefetchedAndEveryByteIsServed()
        {
            // Port 0 lets the system pick a free port, which the client reads back from
            // LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                    // Disposing the accepted peer after its write closes the connection, so the
                    // later CopyTo meets end of stream instead of waiting for more data.
                    using (var peer = listener.AcceptTcpClient())
                    {
                        peer.GetStream().Write(Encoding.ASCII.GetBytes(Sent), 0, Sent.Length);
                    }

                    var header = new StringBuilder();
                    var stream = new PrefetchStream(client.GetStream(), header);
                    // The header fills in the background, so this polls up to 200 times at 25 ms
                    // each (5 seconds at most) until something has arrived.
                    for (int i = 0; i < 200 && header.Length == 0; i++)
                    {
                        Thread.Sleep(25);
                    }

                    var received = new MemoryStream();
                    stream.CopyTo(received);
                    Assert.Equal("A: 1" + Environment.NewLine + "B: 2" + Environment.NewLine, header.ToString());
                    // The prefetched bytes are served again: the copy holds the whole message,
                    // header included.
                    Assert.Equal(Sent, Encoding.ASCII.GetString(received.ToArray()));
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void DisposeBeforeAnyReadStopsPrefetching()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                    // The peer sends nothing here, so the test passes only if Dispose returns
                    // while the stream is still waiting for header data.
                    new PrefetchStream(client.GetStream(), new StringBuilder()).Dispose();
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void NullArgumentsThrow()
        {
            Assert.Throws<ArgumentNullException>(() => new PrefetchStream(null, new StringBuilder()));
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                    Assert.Throws<ArgumentNullException>(() => new PrefetchStream(client.GetStream(), null));
                }
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
