/*
 * Checks ServerStatusService.GetStatusAsync against local TCP endpoints: a stub that reports
 * player counts, a port with nothing listening, and hand-made listeners that reply with a
 * non-status packet or never reply. Every failure case must come back as a result with Online
 * false and zero counts, not as an exception.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using QuanoRia.Services;
using QuanoRia.Stubs;
using Xunit;

namespace QuanoRia.Tests
{
    public class ServerStatusTests
    {
        [Fact]
        public async Task GetStatusAsync_ReadsThePlayerCountsFromTheStatusReply()
        {
            // The counts given to the stub are exactly the ones asserted back from the reply.
            using var server = new GameServerStub(12, 500);

            var status = await ServerStatusService.GetStatusAsync("127.0.0.1", server.Port);

            Assert.True(status.Online);
            Assert.Equal(12, status.PlayersOnline);
            Assert.Equal(500, status.PlayersMax);
        }

        [Fact]
        public async Task GetStatusAsync_ClosedPort_IsOffline()
        {
            // Binding port 0 gets a free port from the OS; stopping the listener straight away
            // leaves that port closed, so the connection is refused.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            var status = await ServerStatusService.GetStatusAsync("127.0.0.1", port);

            Assert.False(status.Online);
            Assert.Equal(0, status.PlayersMax);
        }

        /// <summary>
        /// A server that answers a framed packet whose text is not status JSON, and one that
        /// accepts and never answers (the whole exchange is timed out, else the 15-second poll
        /// would stall for good), both count as offline.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task GetStatusAsync_NoStatusReply_IsOffline(bool answersText)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                var port = ((IPEndPoint)listener.LocalEndpoint).Port;
                // Runs in the background so the accept and reply happen while GetStatusAsync is
                // connecting.
                _ = Task.Run(async () =>
                {
                    using var client = await listener.AcceptTcpClientAsync();
                    var stream = client.GetStream();
                    if (answersText)
                    {
                        var text = Encoding.UTF8.GetBytes("Bakimdayiz");
                        // Length-prefixed frame: for the 10-byte text the header is 12, 0, 10,
                        // meaning packet length (id byte plus string-length byte plus text),
                        // packet id 0, then string length, each small enough to fit one byte.
                        await stream.WriteAsync(new byte[] { (byte)(text.Length + 2), 0x00, (byte)text.Length });
                        await stream.WriteAsync(text);
                    }
                    // Reading until the client closes keeps the connection open without ever
                    // sending a status reply, which is the silent case when answersText is false.
                    await stream.CopyToAsync(Stream.Null);
                });

                var status = await ServerStatusService.GetStatusAsync("127.0.0.1", port)
                    .WaitAsync(TimeSpan.FromSeconds(10));

                Assert.False(status.Online);
                Assert.Equal(0, status.PlayersOnline);
            }
            finally
            {
                // Stopped in finally so the port is released even when an assert throws.
                listener.Stop();
            }
        }
    }
}
