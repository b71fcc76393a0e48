using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using QuanoRia.Models;

namespace QuanoRia.Services
{
    /// <summary>
    /// Talks to the PelsatroID sign-in service. Pages opened in the browser:
    /// <c>authorize.php?redirect_uri=…</c> (sends the browser back with <c>code=…</c> or
    /// <c>error=auth_denied</c>) and <c>logout.php</c>. JSON POST endpoints:
    /// <c>api/exchange.php</c> {code} → {username, email, full_name, access_token, uuid};
    /// <c>api/game_session.php</c> {username, token, email} → {token, uuid};
    /// <c>api/join_token.php</c> {username, token, email, ttl_seconds} → {join_token, uuid, ttl_seconds}.
    /// A refusal is a non-success status with {error}. Failures come back as null or false with a
    /// Turkish status text, never as an exception.
    /// </summary>
    public static class PelsatroAuthService
    {
        private const string DefaultBaseUrl = "https://auth.blocknet.example";

        private static readonly HttpClient Http = CreateClient();

        private static HttpClient CreateClient()
        {
            var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd($"PelsatroMC-Launcher/{LauncherUpdateService.GetCurrentVersionString()}");
            return client;
        }

        /// <summary>
        /// Read at each call, so PELSATROMC_AUTH_URL can point the launcher at another service
        /// (the tests' stand-in).
        /// </summary>
        private static string BaseUrl
        {
            get
            {
                string? fromEnv = Environment.GetEnvironmentVariable("PELSATROMC_AUTH_URL");
                return (string.IsNullOrWhiteSpace(fromEnv) ? DefaultBaseUrl : fromEnv.Trim()).TrimEnd('/');
            }
        }

        /// <summary>The sign-in page, which returns the browser to the local callback on the given port.</summary>
        public static string GetWebLoginUrl(int port)
        {
            string redirect = $"http://127.0.0.1:{port}/callback";
            return $"{BaseUrl}/authorize.php?redirect_uri={Uri.EscapeDataString(redirect)}";
        }

        public static string GetWebLogoutUrl() => $"{BaseUrl}/logout.php";

        /// <summary>Turns the one-time code from the sign-in page into the user's profile; null on any failure.</summary>
        public static async Task<UserProfile?> ExchangeCodeForProfileAsync(string code)
        {
            var (body, _) = await PostAsync("api/exchange.php", new { code });
            if (body is not JsonElement root)
                return null;

            string username = ReadString(root, "username");
            if (string.IsNullOrWhiteSpace(username))
                return null;

            return new UserProfile
            {
                Username = username,
                Email = ReadString(root, "email"),
                FullName = ReadString(root, "full_name"),
                AccessToken = ReadString(root, "access_token"),
                Uuid = ReadString(root, "uuid"),
                AccountType = "PelsatroID"
            };
        }

        /// <summary>Registers a game session for the launcher's token; the service answers with a fresh session token and the uuid.</summary>
        public static async Task<(bool Registered, string Token, string Uuid, string Status)> RegisterGameSessionAsync(string username, string token, string email)
        {
            var (body, status) = await PostAsync("api/game_session.php", new { username, token, email });
            if (body is not JsonElement root)
                return (false, string.Empty, string.Empty, status);

            return (true, ReadString(root, "token"), ReadString(root, "uuid"), "Oyun oturumu kaydedildi.");
        }

        /// <summary>Asks for the one-time token the game client joins the server with.</summary>
        public static async Task<(bool Issued, string JoinToken, string Uuid, int TtlSeconds, string Status)> IssueJoinTokenAsync(string username, string token, string email, int ttlSeconds)
        {
            var (body, status) = await PostAsync("api/join_token.php", new { username, token, email, ttl_seconds = ttlSeconds });
            if (body is not JsonElement root)
                return (false, string.Empty, string.Empty, 0, status);

            string joinToken = ReadString(root, "join_token");
            if (string.IsNullOrWhiteSpace(joinToken))
                return (false, string.Empty, string.Empty, 0, "Kimlik sunucusu join_token döndürmedi.");

            int ttl = root.TryGetProperty("ttl_seconds", out var ttlProp) && ttlProp.ValueKind == JsonValueKind.Number && ttlProp.TryGetInt32(out int value) ? value : ttlSeconds;
            return (true, joinToken, ReadString(root, "uuid"), ttl, "Join token alındı.");
        }

        /// <summary>
        /// Posts JSON and returns the reply object, or null with a status text saying what failed
        /// (network, time-out, refusal, bad JSON).
        /// </summary>
        private static async Task<(JsonElement? Body, string Status)> PostAsync(string path, object payload)
        {
            try
            {
                using var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
                using var response = await Http.PostAsync($"{BaseUrl}/{path}", content);
                string text = await response.Content.ReadAsStringAsync();

                JsonElement root;
                try
                {
                    using var doc = JsonDocument.Parse(text);
                    root = doc.RootElement.Clone();
                }
                catch (JsonException)
                {
                    return (null, response.IsSuccessStatusCode
                        ? "Kimlik sunucusundan geçersiz yanıt alındı."
                        : $"Kimlik sunucusu isteği reddetti (HTTP {(int)response.StatusCode}).");
                }

                if (!response.IsSuccessStatusCode)
                {
                    string error = ReadString(root, "error");
                    return (null, $"Kimlik sunucusu isteği reddetti (HTTP {(int)response.StatusCode})"
                        + (string.IsNullOrWhiteSpace(error) ? "." : ": " + error));
                }

                if (root.ValueKind != JsonValueKind.Object)
                    return (null, "Kimlik sunucusundan geçersiz yanıt alındı.");

                return (root, string.Empty);
            }
            catch (TaskCanceledException)
            {
                return (null, "Kimlik sunucusu zamanında yanıt vermedi.");
            }
            catch (Exception ex)
            {
                return (null, "Kimlik sunucusuna ulaşılamadı: " + ex.Message);
            }
        }

        private static string ReadString(JsonElement root, string name)
        {
            return root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty(name, out var prop)
                && prop.ValueKind == JsonValueKind.String
                ? prop.GetString() ?? string.Empty
                : string.Empty;
        }
    }
}
