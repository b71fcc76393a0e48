using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace QuanoRia.Services.DiscordSocial
{
    /// <summary>
    /// Presence through the Discord client's local IPC pipe (discord-ipc-0..9). Connecting and the
    /// handshake run in the background; an update sent before READY is kept and sent once ready.
    /// After the pipe closes, the next update connects again.
    /// </summary>
    public class DiscordIpcSocialBackend : IDiscordSocialBackend
    {
        private const int OpHandshake = 0;
        private const int OpFrame = 1;
        private const int OpClose = 2;
        private const int OpPing = 3;
        private const int OpPong = 4;
        private const int PipeCount = 10;
        /// <summary>A missing pipe costs the whole wait, so it is short: ten names take 2.5 s at most.</summary>
        private const int ConnectTimeoutMs = 250;

        /// <summary>Guards the fields below and serialises every write to the pipe.</summary>
        private readonly object _sync = new();
        private string _clientId = string.Empty;
        private NamedPipeClientStream? _pipe;
        private bool _sessionRunning;
        private volatile bool _isReady;
        private bool _hasPending;
        /// <summary>The presence to send once ready; null asks for a clear.</summary>
        private DiscordActivity? _pending;
        private volatile bool _disposed;

        public event Action<string, bool>? StatusChanged;

        public string BackendName => "Discord IPC";
        public bool IsReady => _isReady;

        /// <summary>Returns at once; the pipe is found and the handshake made in the background.</summary>
        public void Initialize(string clientId)
        {
            lock (_sync)
            {
                _clientId = clientId;
                StartSessionLocked();
            }
        }

        public void UpdateRichPresence(DiscordActivity activity) => SendPresence(activity);

        public void ClearRichPresence() => SendPresence(null);

        /// <summary>
        /// Writes the presence at once when ready. Otherwise it is kept for READY; a clear while
        /// not connected needs no connection, since Discord drops the presence with the pipe.
        /// </summary>
        private void SendPresence(DiscordActivity? activity)
        {
            lock (_sync)
            {
                if (_disposed)
                    return;

                if (!_isReady || _pipe == null)
                {
                    _pending = activity;
                    _hasPending = activity != null;
                    if (activity != null)
                        StartSessionLocked();
                    return;
                }

                try
                {
                    WriteFrame(_pipe, OpFrame, BuildSetActivity(activity));
                }
                catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is InvalidOperationException)
                {
                    // The pipe is gone: keep the presence and connect again once the read loop ends.
                    _pending = activity;
                    _hasPending = activity != null;
                    _isReady = false;
                    _pipe.Dispose();
                }
            }
        }

        private void StartSessionLocked()
        {
            if (_sessionRunning || _disposed || string.IsNullOrEmpty(_clientId))
                return;
            _sessionRunning = true;
            var clientId = _clientId;
            _ = Task.Run(() => RunSessionAsync(clientId));
        }

        /// <summary>One connection: find the pipe, handshake, then read frames until it closes.</summary>
        private async Task RunSessionAsync(string clientId)
        {
            var pipe = await ConnectFirstPipeAsync();
            if (pipe == null)
            {
                lock (_sync)
                {
                    _sessionRunning = false;
                }
                Report("Discord istemcisi bulunamadı", false);
                return;
            }

            var wasReady = false;
            try
            {
                lock (_sync)
                {
                    if (_disposed)
                        return;
                    _pipe = pipe;
                    WriteFrame(pipe, OpHandshake, new JsonObject { ["v"] = 1, ["client_id"] = clientId });
                }

                while (true)
                {
                    var (op, payload) = await ReadFrameAsync(pipe);
                    if (op == OpPing)
                    {
                        lock (_sync)
                        {
                            WriteFrame(pipe, OpPong, payload);
                        }
                    }
                    else if (op == OpClose)
                    {
                        Report(MessageOf(payload) ?? "Discord bağlantıyı kapattı", false);
                        return;
                    }
                    else if (op == OpFrame)
                    {
                        var evt = payload?["evt"]?.GetValue<string>();
                        if (evt == "READY")
                        {
                            OnReady(pipe);
                            wasReady = true;
                        }
                        else if (evt == "ERROR")
                        {
                            Report(MessageOf(payload?["data"]) ?? "Discord isteği reddetti", false);
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is JsonException || ex is InvalidOperationException)
            {
                // The pipe closed or sent something unreadable; the session ends. A connection
                // that had been ready is reported lost (after Dispose, Report stays silent).
                if (wasReady)
                {
                    _isReady = false;
                    Report("Discord bağlantısı kesildi", false);
                }
            }
            finally
            {
                lock (_sync)
                {
                    if (_pipe == pipe)
                        _pipe = null;
                    _isReady = false;
                    _sessionRunning = false;
                    pipe.Dispose();
                    // An update that failed while this session was closing would wait for the
                    // next one; a lost connection that had been ready is worth one new try.
                    if (wasReady && _hasPending)
                        StartSessionLocked();
                }
            }
        }

        private static async Task<NamedPipeClientStream?> ConnectFirstPipeAsync()
        {
            for (var i = 0; i < PipeCount; i++)
            {
                var pipe = new NamedPipeClientStream(".", $"discord-ipc-{i}", PipeDirection.InOut, PipeOptions.Asynchronous);
                try
                {
                    await pipe.ConnectAsync(ConnectTimeoutMs);
                    return pipe;
                }
                catch (Exception ex) when (ex is TimeoutException || ex is IOException || ex is UnauthorizedAccessException)
                {
                    pipe.Dispose();
                }
            }
            return null;
        }

        /// <summary>Marks the backend ready and sends the presence kept while connecting.</summary>
        private void OnReady(NamedPipeClientStream pipe)
        {
            lock (_sync)
            {
                if (_disposed || _pipe != pipe)
                    return;
                _isReady = true;
                if (_hasPending)
                {
                    WriteFrame(pipe, OpFrame, BuildSetActivity(_pending));
                    _hasPending = false;
                    _pending = null;
                }
            }
            Report("Bağlandı", true);
        }

        private void Report(string text, bool ok)
        {
            // Never called under _sync: the window's handler waits on its own thread. A disposed
            // backend stays silent so it cannot overwrite the status of the one that replaced it.
            if (!_disposed)
                StatusChanged?.Invoke(text, ok);
        }

        private static string? MessageOf(JsonNode? node)
        {
            return node?["message"]?.GetValue<string>();
        }

        private static JsonObject BuildSetActivity(DiscordActivity? activity)
        {
            return new JsonObject
            {
                ["cmd"] = "SET_ACTIVITY",
                ["args"] = new JsonObject
                {
                    ["pid"] = Environment.ProcessId,
                    ["activity"] = activity == null ? null : BuildActivity(activity)
                },
                ["nonce"] = Guid.NewGuid().ToString()
            };
        }

        /// <summary>The activity in Discord's keys; empty texts are left out.</summary>
        private static JsonObject BuildActivity(DiscordActivity activity)
        {
            var json = new JsonObject
            {
                ["type"] = (int)activity.Type,
                ["status_display_type"] = (int)activity.StatusDisplay
            };
            AddText(json, "details", activity.Details);
            AddText(json, "details_url", activity.DetailsUrl);
            AddText(json, "state", activity.State);
            AddText(json, "state_url", activity.StateUrl);

            if (activity.StartUnixMilliseconds is long start)
                json["timestamps"] = new JsonObject { ["start"] = start };

            if (activity.Assets is DiscordActivityAssets assets)
            {
                var assetsJson = new JsonObject();
                AddText(assetsJson, "large_image", assets.LargeImage);
                AddText(assetsJson, "large_text", assets.LargeText);
                AddText(assetsJson, "large_url", assets.LargeUrl);
                AddText(assetsJson, "small_image", assets.SmallImage);
                AddText(assetsJson, "small_text", assets.SmallText);
                AddText(assetsJson, "small_url", assets.SmallUrl);
                if (assetsJson.Count > 0)
                    json["assets"] = assetsJson;
            }

            if (activity.Buttons.Count > 0)
            {
                var buttons = new JsonArray();
                foreach (var (label, url) in activity.Buttons)
                    buttons.Add(new JsonObject { ["label"] = label, ["url"] = url });
                json["buttons"] = buttons;
            }

            return json;
        }

        private static void AddText(JsonObject json, string key, string? value)
        {
            if (!string.IsNullOrEmpty(value))
                json[key] = value;
        }

        /// <summary>Frame: opcode and payload length as little-endian int32, then the UTF-8 JSON.</summary>
        private static void WriteFrame(Stream pipe, int op, JsonNode? payload)
        {
            var body = Encoding.UTF8.GetBytes(payload?.ToJsonString() ?? "null");
            var frame = new byte[8 + body.Length];
            BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(0, 4), op);
            BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(4, 4), body.Length);
            body.CopyTo(frame, 8);
            pipe.Write(frame);
            pipe.Flush();
        }

        private static async Task<(int Op, JsonNode? Payload)> ReadFrameAsync(Stream pipe)
        {
            var header = new byte[8];
            await pipe.ReadExactlyAsync(header);
            var op = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(0, 4));
            var length = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4, 4));
            if (length < 0)
                throw new InvalidOperationException("Geçersiz IPC çerçevesi");
            var body = new byte[length];
            await pipe.ReadExactlyAsync(body);
            return (op, length == 0 ? null : JsonNode.Parse(body));
        }

        public void Dispose()
        {
            NamedPipeClientStream? pipe;
            lock (_sync)
            {
                if (_disposed)
                    return;
                _disposed = true;
                _isReady = false;
                _hasPending = false;
                _pending = null;
                pipe = _pipe;
                _pipe = null;
            }
            // Closing the pipe ends the read loop, and Discord drops the presence with it.
            pipe?.Dispose();
        }
    }
}
