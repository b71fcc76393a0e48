/*
 * Drives DiscordRpcService against DiscordClientStub, which listens on the Discord IPC pipe. The
 * stub accepts or refuses client IDs by the predicate it is given, counts connections and queues
 * every activity it receives. Each test builds its own service and collects StatusChanged events
 * into a queue. NextActivity and NextStatus then drain those queues until a deadline, skipping
 * entries that don't match, so a later assertion sees only what followed the call under test.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using QuanoRia.Models;
using QuanoRia.Services;
using QuanoRia.Stubs;
using Xunit;

namespace QuanoRia.Tests
{
    /// <summary>
    /// DiscordRpcService through the Discord client stand-in. All in one class: they share the
    /// discord-ipc-0 pipe name, and xunit runs one class's tests one at a time.
    /// </summary>
    public class DiscordRpcTests
    {
        /// <summary>
        /// This is an eighteen-digit ID, and most tests tell the stub to accept exactly this value.
        /// </summary>
        private const string ClientId = "123456789012345678";
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

        [Fact]
        public void Initialize_ShowsTheMenuPresenceOnDiscord()
        {
            using var stub = new DiscordClientStub(id => id == ClientId);
            using var rpc = NewService();
            var statuses = CollectStatuses(rpc);

            rpc.Initialize(ClientId);

            // The first non-null activity after Initialize is the menu presence.
            var activity = NextActivity(stub, a => a != null)!;
            Assert.Equal("Launcher Menüsünde", Text(activity, "details"));
            Assert.Equal("play.mc-portal.example", Text(activity, "state"));
            Assert.Equal(new[] { "Sende Sunucuya Katıl", "Discord'a Katıl" },
                activity["buttons"]!.AsArray().Select(b => b!["label"]!.GetValue<string>()));
            // The start time must be in Unix milliseconds and fall within the last minute. A value
            // in seconds would land far below this range.
            var start = activity["timestamps"]!["start"]!.GetValue<long>();
            Assert.InRange(start, DateTimeOffset.UtcNow.AddMinutes(-1).ToUnixTimeMilliseconds(), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            // Statuses that are not OK are skipped until the connected one arrives.
            Assert.Equal(("Bağlandı • Discord IPC", true), NextStatus(statuses, s => s.Ok));
            Assert.True(rpc.IsConnected);
        }

        [Fact]
        public void GameActivity_WhilePlaying_IsShownAsDetailsAndState()
        {
            using var stub = new DiscordClientStub(id => id == ClientId);
            using var rpc = NewService();
            rpc.Initialize(ClientId);
            // This consumes the menu presence, so the wait below accepts only the playing one.
            NextActivity(stub, a => a != null);

            rpc.SetStatePlaying();
            rpc.SetGameActivity(new GameActivitySnapshot { Mode = "server", Activity = "Survival'da", Detail = "Spawn bölgesi" });

            var activity = NextActivity(stub, a => a != null && Text(a, "details") == "Survival'da")!;
            // Details carry Activity, and state joins Detail to the server address with a bullet.
            Assert.Equal("Spawn bölgesi • play.mc-portal.example", Text(activity, "state"));
        }

        [Fact]
        public void SetEnabledFalse_ClearsThePresence()
        {
            using var stub = new DiscordClientStub(id => id == ClientId);
            using var rpc = NewService();
            rpc.Initialize(ClientId);
            NextActivity(stub, a => a != null);

            rpc.SetEnabled(false);

            // Clearing arrives as a null activity, so the match waits for null rather than for any
            // update.
            Assert.Null(NextActivity(stub, a => a == null));
            Assert.False(rpc.IsConnected);
        }

        [Theory]
        [InlineData("12345")]
        [InlineData("12345678901234567X")]
        [InlineData("134912345678901234")]
        public void InvalidClientId_IsReportedAndConnectsNothing(string clientId)
        {
            using var stub = new DiscordClientStub(_ => true);
            using var rpc = NewService();
            var statuses = CollectStatuses(rpc);

            rpc.Initialize(clientId);

            Assert.Equal(("Geçersiz Discord Application ID", false), NextStatus(statuses, _ => true));
            Assert.False(stub.TryTakeActivity(TimeSpan.FromMilliseconds(500), out _));
            Assert.Equal(0, stub.ConnectionCount);
        }

        [Fact]
        public void ClientIdRefusedByDiscord_IsReportedWithItsReason()
        {
            // The stub refuses every ID, so the status carries Discord's own reason text.
            using var stub = new DiscordClientStub(_ => false);
            using var rpc = NewService();
            var statuses = CollectStatuses(rpc);

            rpc.Initialize(ClientId);

            Assert.Equal(("Invalid Client ID", false), NextStatus(statuses, _ => true));
            Assert.False(rpc.IsConnected);
        }

        [Fact]
        public void NoDiscordClient_IsReported()
        {
            // Without a stub there is no pipe to open.
            using var rpc = NewService();
            var statuses = CollectStatuses(rpc);

            rpc.Initialize(ClientId);

            Assert.Equal(("Discord istemcisi bulunamadı", false), NextStatus(statuses, _ => true));
        }

        [Fact]
        public void NextUpdate_AfterDiscordClosedThePipe_ReportsTheLossAndConnectsAgain()
        {
            using var stub = new DiscordClientStub(id => id == ClientId);
            using var rpc = NewService();
            var statuses = CollectStatuses(rpc);
            rpc.Initialize(ClientId);
            NextActivity(stub, a => a != null);
            NextStatus(statuses, s => s.Ok);

            // Closing the pipe from the Discord side must be noticed before any new update is
            // sent.
            stub.DropConnection();
            Assert.Equal(("Discord bağlantısı kesildi", false), NextStatus(statuses, _ => true));
            Assert.False(rpc.IsConnected);
            // The next update reconnects on its own. State is expected as address • players/max,
            // and the stub counts a second connection.
            rpc.SetServerStatus("mc.example.org", 3, 10);

            var activity = NextActivity(stub, a => a != null)!;
            Assert.Equal("mc.example.org • 3/10 Oyuncu", Text(activity, "state"));
            Assert.Equal(("Bağlandı • Discord IPC", true), NextStatus(statuses, _ => true));
            Assert.Equal(2, stub.ConnectionCount);
        }

        /// <summary>A fresh service per test, so no test sees another's state.</summary>
        private static DiscordRpcService NewService()
        {
            // The constructor is not public, so it is reached through reflection.
            return (DiscordRpcService)Activator.CreateInstance(typeof(DiscordRpcService), nonPublic: true)!;
        }

        private static BlockingCollection<(string Text, bool Ok)> CollectStatuses(DiscordRpcService rpc)
        {
            var statuses = new BlockingCollection<(string Text, bool Ok)>();
            // BlockingCollection lets the test block on events raised from another thread.
            rpc.StatusChanged += (text, ok) => statuses.Add((text, ok));
            return statuses;
        }

        private static (string Text, bool Ok) NextStatus(BlockingCollection<(string Text, bool Ok)> statuses, Func<(string Text, bool Ok), bool> match)
        {
            var deadline = DateTime.UtcNow + Wait;
            while (true)
            {
                var left = deadline - DateTime.UtcNow;
                var status = default((string Text, bool Ok));
                // Checking the remaining time first keeps a negative timeout from reaching
                // TryTake, which accepts no negative value other than -1. A timeout fails the
                // assertion with the message.
                Assert.True(left > TimeSpan.Zero && statuses.TryTake(out status, left), "No matching status in time.");
                if (match(status))
                    return status;
            }
        }

        /// <summary>Skips activities until one matches; fails when none does in time.</summary>
        private static JsonObject? NextActivity(DiscordClientStub stub, Func<JsonObject?, bool> match)
        {
            var deadline = DateTime.UtcNow + Wait;
            while (true)
            {
                var left = deadline - DateTime.UtcNow;
                JsonObject? activity = null;
                Assert.True(left > TimeSpan.Zero && stub.TryTakeActivity(left, out activity), "No matching activity in time.");
                if (match(activity))
                    return activity;
            }
        }

        private static string? Text(JsonObject activity, string key)
        {
            // This gives null for a missing key, and GetValue throws if the value is not a string.
            return activity[key]?.GetValue<string>();
        }
    }
}
