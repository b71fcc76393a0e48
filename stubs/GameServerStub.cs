// Stand-in for the game server's status answer (the Minecraft Java server list ping): on loopback it
// reads the handshake and status request packets ServerStatusService sends and answers with the
// status JSON built from the player counts and version it was given.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace QuanoRia.Stubs
{
    public sealed class GameServerStub : IDisposable
    {
        /// <summary>The protocol number of 1.21.4.</summary>
        private const int Protocol = 769;

        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly int _playersOnline;
        private readonly int _playersMax;
        private readonly string _version;

        public GameServerStub(int playersOnline, int playersMax, string version = "1.21.4")
        {
            _playersOnline = playersOnline;
            _playersMax = playersMax;
            _version = version;
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _ = AcceptAsync();
        }

        public int Port { get; }

        private async Task AcceptAsync()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }

                _ = AnswerAsync(client);
            }
        }

        /// <summary>
        /// Handshake (id 0: protocol, address, port, next state 1), then the status request (id 0,
        /// no data), then the reply (id 0, the JSON as a string). Anything else closes the connection.
        /// </summary>
        private async Task AnswerAsync(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    var handshake = new MemoryStream(await ReadPacketAsync(stream));
                    if (await ReadVarIntAsync(handshake) != 0x00)
                        return;
                    await ReadVarIntAsync(handshake);
                    var addressLength = await ReadVarIntAsync(handshake);
                    handshake.Position += addressLength + 2;
                    if (await ReadVarIntAsync(handshake) != 1)
                        return;

                    var request = await ReadPacketAsync(stream);
                    if (request.Length != 1 || request[0] != 0x00)
                        return;

                    var json = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
                    {
                        version = new { name = _version, protocol = Protocol },
                        players = new { max = _playersMax, online = _playersOnline },
                        description = new { text = "Stand-in server" }
                    }));
                    var body = new MemoryStream();
                    WriteVarInt(body, 0x00);
                    WriteVarInt(body, json.Length);
                    body.Write(json);
                    var reply = new MemoryStream();
                    WriteVarInt(reply, (int)body.Length);
                    body.WriteTo(reply);
                    await stream.WriteAsync(reply.ToArray());
                }
                catch (Exception)
                {
                    // The client went away or sent something else: nothing to answer.
                }
            }
        }

        private static async Task<byte[]> ReadPacketAsync(Stream stream)
        {
            var packet = new byte[await ReadVarIntAsync(stream)];
            await stream.ReadExactlyAsync(packet);
            return packet;
        }

        private static async Task<int> ReadVarIntAsync(Stream stream)
        {
            var one = new byte[1];
            var value = 0;
            for (var shift = 0; shift < 35; shift += 7)
            {
                await stream.ReadExactlyAsync(one);
                value |= (one[0] & 0x7f) << shift;
                if ((one[0] & 0x80) == 0)
                    return value;
            }
            throw new InvalidDataException("VarInt is longer than five bytes.");
        }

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

        public void Dispose()
        {
            _listener.Stop();
        }
    }
}
