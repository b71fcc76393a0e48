// Stand-in for the PelsatroID sign-in service: the authorize.php page (no one logs in in a test, so
// the request names the user) and the JSON endpoints the launcher posts to (code exchange, game
// session, join token). Plain HTTP/1.1 on 127.0.0.1 with a free port.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace QuanoRia.Stubs
{
    /// <summary>
    /// GET /authorize.php?redirect_uri=…&amp;user=…&amp;email=…&amp;full_name=… redirects (302) to
    /// redirect_uri with a one-time code, or with error=auth_denied when deny=1 is given.
    /// POST /api/exchange.php {code} trades the code once for the profile and an access token it
    /// mints; POST /api/game_session.php {username, token} answers a token it issued to that user
    /// with a fresh session token; POST /api/join_token.php {username, token, ttl_seconds} answers
    /// a session token with a fresh join token for the ttl asked. Refusals are 4xx with {"error": …}.
    /// </summary>
    public sealed class AuthServiceStub : IDisposable
    {
        private sealed record User(string Username, string Email, string FullName, string Uuid);

        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly ConcurrentDictionary<string, User> _users = new(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, User> _codes = new();
        private readonly ConcurrentDictionary<string, User> _tokens = new();

        public AuthServiceStub()
        {
            _listener.Start();
            _ = Task.Run(AcceptLoopAsync);
        }

        public string BaseUrl => $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}";

        private async Task AcceptLoopAsync()
        {
            while (!_cts.IsCancellationRequested)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync(_cts.Token);
                }
                catch
                {
                    return;
                }
                _ = Task.Run(() => HandleAsync(client));
            }
        }

        private async Task HandleAsync(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                var (method, target, body) = await ReadRequestAsync(stream);
                int q = target.IndexOf('?');
                string path = q >= 0 ? target[..q] : target;
                var query = ParseQuery(q >= 0 ? target[(q + 1)..] : "");

                (int Status, string? Location, string Body) reply = (method, path) switch
                {
                    ("GET", "/authorize.php") => Authorize(query),
                    ("POST", "/api/exchange.php") => Exchange(ParseJson(body)),
                    ("POST", "/api/game_session.php") => GameSession(ParseJson(body)),
                    ("POST", "/api/join_token.php") => JoinToken(ParseJson(body)),
                    _ => (404, null, Error("Bulunamadı"))
                };
                await WriteAsync(stream, reply.Status, reply.Location, reply.Body);
            }
        }

        private (int, string?, string) Authorize(Dictionary<string, string> query)
        {
            if (!query.TryGetValue("redirect_uri", out var redirect) || string.IsNullOrEmpty(redirect))
                return (400, null, Error("redirect_uri eksik"));

            string separator = redirect.Contains('?') ? "&" : "?";
            if (query.TryGetValue("deny", out var deny) && deny == "1")
                return (302, redirect + separator + "error=auth_denied", "");

            if (!query.TryGetValue("user", out var username) || string.IsNullOrWhiteSpace(username))
                return (400, null, Error("user eksik"));

            var user = _users.GetOrAdd(username, name => new User(
                name,
                query.GetValueOrDefault("email", ""),
                query.GetValueOrDefault("full_name", ""),
                Guid.NewGuid().ToString()));
            string code = NewSecret();
            _codes[code] = user;
            return (302, redirect + separator + "code=" + Uri.EscapeDataString(code), "");
        }

        private (int, string?, string) Exchange(JsonObject? request)
        {
            string code = Read(request, "code");
            if (!_codes.TryRemove(code, out var user))
                return (400, null, Error("Geçersiz veya kullanılmış kod"));

            string accessToken = NewSecret();
            _tokens[accessToken] = user;
            return (200, null, new JsonObject
            {
                ["username"] = user.Username,
                ["email"] = user.Email,
                ["full_name"] = user.FullName,
                ["access_token"] = accessToken,
                ["uuid"] = user.Uuid
            }.ToJsonString());
        }

        private (int, string?, string) GameSession(JsonObject? request)
        {
            if (!TryGetTokenUser(request, out var user))
                return (401, null, Error("Bu kullanıcı için geçersiz oturum anahtarı"));

            string sessionToken = NewSecret();
            _tokens[sessionToken] = user;
            return (200, null, new JsonObject { ["token"] = sessionToken, ["uuid"] = user.Uuid }.ToJsonString());
        }

        private (int, string?, string) JoinToken(JsonObject? request)
        {
            if (!TryGetTokenUser(request, out var user))
                return (401, null, Error("Bu kullanıcı için geçersiz oturum anahtarı"));

            int ttl = request?["ttl_seconds"] is JsonValue v && v.TryGetValue<int>(out int asked) && asked > 0 ? asked : 60;
            return (200, null, new JsonObject { ["join_token"] = NewSecret(), ["uuid"] = user.Uuid, ["ttl_seconds"] = ttl }.ToJsonString());
        }

        /// <summary>A token counts only if this service issued it to the user named in the request.</summary>
        private bool TryGetTokenUser(JsonObject? request, out User user)
        {
            return _tokens.TryGetValue(Read(request, "token"), out user!)
                && string.Equals(user.Username, Read(request, "username"), StringComparison.OrdinalIgnoreCase);
        }

        private static string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

        private static string Error(string message) => new JsonObject { ["error"] = message }.ToJsonString();

        private static string Read(JsonObject? obj, string name) =>
            obj?[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

        private static JsonObject? ParseJson(string body)
        {
            try
            {
                return JsonNode.Parse(body) as JsonObject;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private static Dictionary<string, string> ParseQuery(string query)
        {
            var result = new Dictionary<string, string>();
            foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = pair.Split('=', 2);
                result[Uri.UnescapeDataString(kv[0])] = kv.Length == 2 ? Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : "";
            }
            return result;
        }

        /// <summary>Reads the request line, the headers and a Content-Length body.</summary>
        private static async Task<(string Method, string Target, string Body)> ReadRequestAsync(NetworkStream stream)
        {
            var buffer = new List<byte>();
            var chunk = new byte[4096];
            int headerEnd;
            while ((headerEnd = IndexOfHeaderEnd(buffer)) < 0)
            {
                int n = await stream.ReadAsync(chunk);
                if (n == 0)
                    return ("", "", "");
                buffer.AddRange(chunk.AsSpan(0, n));
            }

            string[] lines = Encoding.ASCII.GetString(buffer.ToArray(), 0, headerEnd).Split("\r\n");
            string[] requestLine = lines[0].Split(' ');
            int length = 0;
            foreach (var line in lines.Skip(1))
            {
                int colon = line.IndexOf(':');
                if (colon > 0 && line[..colon].Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                    length = int.Parse(line[(colon + 1)..].Trim());
            }

            int bodyStart = headerEnd + 4;
            while (buffer.Count - bodyStart < length)
            {
                int n = await stream.ReadAsync(chunk);
                if (n == 0)
                    break;
                buffer.AddRange(chunk.AsSpan(0, n));
            }

            string body = Encoding.UTF8.GetString(buffer.ToArray(), bodyStart, Math.Min(length, buffer.Count - bodyStart));
            return (requestLine[0], requestLine.Length > 1 ? requestLine[1] : "", body);
        }

        private static int IndexOfHeaderEnd(List<byte> buffer)
        {
            for (int i = 0; i + 3 < buffer.Count; i++)
            {
                if (buffer[i] == '\r' && buffer[i + 1] == '\n' && buffer[i + 2] == '\r' && buffer[i + 3] == '\n')
                    return i;
            }
            return -1;
        }

        private static async Task WriteAsync(NetworkStream stream, int status, string? location, string body)
        {
            byte[] bodyBytes = Encoding.UTF8.GetBytes(body);
            var head = new StringBuilder($"HTTP/1.1 {status} {(HttpStatusCode)status}\r\n");
            if (location != null)
                head.Append($"Location: {location}\r\n");
            head.Append($"Content-Type: application/json; charset=utf-8\r\nContent-Length: {bodyBytes.Length}\r\nConnection: close\r\n\r\n");
            await stream.WriteAsync(Encoding.ASCII.GetBytes(head.ToString()));
            await stream.WriteAsync(bodyBytes);
        }

        public void Dispose()
        {
            _cts.Cancel();
            _listener.Stop();
        }
    }
}
