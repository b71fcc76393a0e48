// Stand-in for the Discord desktop client's local IPC: listens on the discord-ipc-0 pipe, answers
// the handshake with READY (or refuses the client id with op 2 code 4000), answers each
// SET_ACTIVITY with a frame carrying its nonce, and keeps the activities it received.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace QuanoRia.Stubs
{
    public sealed class DiscordClientStub : IDisposable
    {
        /// <summary>The first pipe the launcher tries.</summary>
        private const string PipeName = "discord-ipc-0";

        private readonly Func<string, bool> _acceptClientId;
        private readonly CancellationTokenSource _stop = new();
        private readonly BlockingCollection<JsonObject?> _activities = new();
        private readonly Task _listenTask;
        private NamedPipeServerStream? _current;
        private int _connectionCount;

        /// <summary>acceptClientId decides which handshakes get READY; the rest are refused.</summary>
        public DiscordClientStub(Func<string, bool> acceptClientId)
        {
            _acceptClientId = acceptClientId;
            _listenTask = Task.Run(ListenAsync);
        }

        /// <summary>How many connections the stand-in has accepted.</summary>
        public int ConnectionCount => Volatile.Read(ref _connectionCount);

        /// <summary>
        /// Waits for the next SET_ACTIVITY: its "activity" object, or null for a clear.
        /// False when none arrived within the time-out.
        /// </summary>
        public bool TryTakeActivity(TimeSpan timeout, out JsonObject? activity)
        {
            return _activities.TryTake(out activity, timeout);
        }

        /// <summary>Closes the current connection, as Discord does when it quits.</summary>
        public void DropConnection()
        {
            Volatile.Read(ref _current)?.Dispose();
        }

        private async Task ListenAsync()
        {
            while (!_stop.IsCancellationRequested)
            {
                using var server = new NamedPipeServerStream(PipeName, PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                try
                {
                    await server.WaitForConnectionAsync(_stop.Token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                Interlocked.Increment(ref _connectionCount);
                Volatile.Write(ref _current, server);
                try
                {
                    await ServeAsync(server);
                }
                catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is JsonException || ex is InvalidOperationException)
                {
                    // The launcher closed the pipe or sent something unreadable, or the test dropped it.
                }
                Volatile.Write(ref _current, null);
            }
        }

        /// <summary>One connection: the handshake first, then frames until the pipe closes.</summary>
        private async Task ServeAsync(Stream pipe)
        {
            var (op, handshake) = await ReadFrameAsync(pipe);
            var clientId = op == 0 ? handshake?["client_id"]?.GetValue<string>() : null;
            if (clientId == null || !_acceptClientId(clientId))
            {
                await WriteFrameAsync(pipe, 2, new JsonObject { ["code"] = 4000, ["message"] = "Invalid Client ID" });
                return;
            }

            await WriteFrameAsync(pipe, 1, new JsonObject
            {
                ["cmd"] = "DISPATCH",
                ["evt"] = "READY",
                ["data"] = new JsonObject { ["v"] = 1, ["user"] = new JsonObject { ["id"] = "1", ["username"] = "stub" } }
            });

            while (true)
            {
                var (frameOp, payload) = await ReadFrameAsync(pipe);
                if (frameOp == 2)
                    return;
                if (frameOp != 1 || payload?["cmd"]?.GetValue<string>() != "SET_ACTIVITY")
                    continue;

                var activity = payload!["args"]?["activity"] as JsonObject;
                _activities.Add((JsonObject?)activity?.DeepClone());
                try
                {
                    await WriteFrameAsync(pipe, 1, new JsonObject
                    {
                        ["cmd"] = "SET_ACTIVITY",
                        ["evt"] = null,
                        ["data"] = activity?.DeepClone(),
                        ["nonce"] = payload["nonce"]?.DeepClone()
                    });
                }
                catch (IOException)
                {
                    // The launcher may close the pipe right after its next frame (a clear before
                    // it stops); that frame is still read.
                }
            }
        }

        private static async Task<(int Op, JsonNode? Payload)> ReadFrameAsync(Stream pipe)
        {
            var header = new byte[8];
            await pipe.ReadExactlyAsync(header);
            var body = new byte[BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4))];
            await pipe.ReadExactlyAsync(body);
            return (BinaryPrimitives.ReadInt32LittleEndian(header), JsonNode.Parse(body));
        }

        private static async Task WriteFrameAsync(Stream pipe, int op, JsonNode payload)
        {
            var body = Encoding.UTF8.GetBytes(payload.ToJsonString());
            var frame = new byte[8 + body.Length];
            BinaryPrimitives.WriteInt32LittleEndian(frame, op);
            BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(4), body.Length);
            body.CopyTo(frame, 8);
            await pipe.WriteAsync(frame);
            await pipe.FlushAsync();
        }

        public void Dispose()
        {
            _stop.Cancel();
            DropConnection();
            try
            {
                _listenTask.Wait(TimeSpan.FromSeconds(5));
            }
            catch (AggregateException)
            {
                // The listener's failure does not matter once the stand-in stops.
            }
            _stop.Dispose();
            _activities.Dispose();
        }
    }
}
