using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace QuanoRia.Services
{
    /// <summary>
    /// What the server's status answer says: whether it is up and how many players it holds.
    /// </summary>
    public class ServerStatusInfo
    {
        public bool Online { get; set; }
        public int PlayersOnline { get; set; }
        public int PlayersMax { get; set; }
    }

    /// <summary>
    /// Asks a Minecraft Java server for its status (the server list ping) so the launcher can show
    /// whether it is up and its player counts.
    /// </summary>
    public static class ServerStatusService
    {
        /// <summary>The protocol number of 1.21.4, the version the network runs.</summary>
        private const int ProtocolVersion = 769;

        /// <summary>Bounds the whole exchange; MainWindow polls every 15 seconds.</summary>
        private static readonly TimeSpan ExchangeTimeout = TimeSpan.FromSeconds(5);

        /// <summary>A status reply is far smaller; a larger length means the answer is not one.</summary>
        private const int MaxReplyLength = 1 << 20;

        /// <summary>
        /// Sends the handshake (next state: status) and the status request, and reads the players
        /// from the JSON reply. A refused connection, a time-out or a reply that does not parse
        /// gives an offline status with zero counts; it never throws.
        /// </summary>
        public static async Task<ServerStatusInfo> GetStatusAsync(string host, int port)
        {
            using var cts = new CancellationTokenSource(ExchangeTimeout);
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync(host, port, cts.Token);
                var stream = client.GetStream();

                var handshake = new MemoryStream();
                WriteVarInt(handshake, 0x00);
                WriteVarInt(handshake, ProtocolVersion);
                var address = Encoding.UTF8.GetBytes(host);
                WriteVarInt(handshake, address.Length);
                handshake.Write(address);
                handshake.WriteByte((byte)(port >> 8));
                handshake.WriteByte((byte)port);
                WriteVarInt(handshake, 1);

                var request = new MemoryStream();
                WriteVarInt(request, (int)handshake.Length);
                handshake.WriteTo(request);
                WriteVarInt(request, 1);
                request.WriteByte(0x00);
                await stream.WriteAsync(request.ToArray(), cts.Token);

                var length = await ReadVarIntAsync(stream, cts.Token);
                if (length <= 0 || length > MaxReplyLength)
                    return new ServerStatusInfo();
                var reply = new byte[length];
                await stream.ReadExactlyAsync(reply, cts.Token);

                var body = new MemoryStream(reply);
                if (await ReadVarIntAsync(body, cts.Token) != 0x00)
                    return new ServerStatusInfo();
                var json = new byte[await ReadVarIntAsync(body, cts.Token)];
                await body.ReadExactlyAsync(json, cts.Token);

                using var document = JsonDocument.Parse(json);
                var players = document.RootElement.GetProperty("players");
                return new ServerStatusInfo
                {
                    Online = true,
                    PlayersOnline = players.GetProperty("online").GetInt32(),
                    PlayersMax = players.GetProperty("max").GetInt32()
                };
            }
            catch (Exception)
            {
                // Refused, timed out, closed early or not a status reply: the server counts as offline.
                return new ServerStatusInfo();
            }
        }

        /// <summary>Seven bits a byte, low group first; the high bit marks that more bytes follow.</summary>
        private static void WriteVarInt(Stream stream, int value)
        {
            var rest = (uint)value;
            while (rest >= 0x80)
            {
                stream.WriteByte((byte)(rest | 0x80));
                rest >>= 7;
            }
            stream.WriteByte((byte)rest);
        }

        private static async Task<int> ReadVarIntAsync(Stream stream, CancellationToken token)
        {
            var one = new byte[1];
            var value = 0;
            for (var shift = 0; shift < 35; shift += 7)
            {
                await stream.ReadExactlyAsync(one, token);
                value |= (one[0] & 0x7f) << shift;
                if ((one[0] & 0x80) == 0)
                    return value;
            }
            throw new InvalidDataException("VarInt is longer than five bytes.");
        }
    }
}
