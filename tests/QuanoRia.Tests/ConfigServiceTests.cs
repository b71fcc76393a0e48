/*
 * Checks how ConfigService.LoadConfig reads, repairs and rewrites the launcher settings file. Each
 * test writes raw text to the settings path and loads it. Where a repair is expected, the test
 * checks both the returned LauncherConfig and what was saved back. The tests cover migrating
 * legacy values, rebuilding a lost account, falling back to defaults for unreadable text, dropping
 * null entries, and deriving the offline UUID.
 */
using System.Text.Json;
using QuanoRia.Models;
using QuanoRia.Services;
using Xunit;

namespace QuanoRia.Tests
{
    public class ConfigServiceTests
    {
        // TestSetup points the roaming AppData folder at a temporary one.
        private static readonly string ConfigFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".pelsatromc", "launcher_settings.json");

        /// <summary>
        /// The folder is created first because the temporary AppData starts without it. Each test
        /// overwrites the whole file, so no test depends on what another left.
        /// </summary>
        private static void WriteSettings(string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile)!);
            File.WriteAllText(ConfigFile, text);
        }

        [Fact]
        public void LoadConfig_MigratesALegacyFileAndSavesIt()
        {
            WriteSettings("""
                {
                  "ConnectServerIp": "play-legacy-a.example",
                  "ServerIp": "play-mc-legacy.example",
                  "DiscordClientId": "",
                  "SavedAccounts": [
                    { "Username": "Eski", "Email": "eski@local", "AccountType": "Offline" },
                    { "Username": "Steve", "Email": "steve@example.com", "AccountType": "Offline" }
                  ]
                }
                """);

            var config = ConfigService.LoadConfig();

            // Both legacy addresses are replaced by the same current one, and the empty Discord
            // client ID is replaced by the placeholder.
            Assert.Equal("203.0.113.10", config.ConnectServerIp);
            Assert.Equal("203.0.113.10", config.ServerIp);
            Assert.Equal("YOUR_DISCORD_CLIENT_ID", config.DiscordClientId);
            // Of the two offline accounts, only the second survives. The kept one gains an Id, the
            // offline UUID for its name and the PelsatroID type.
            var account = Assert.Single(config.SavedAccounts);
            Assert.Equal("Steve", account.Username);
            Assert.False(string.IsNullOrWhiteSpace(account.Id));
            Assert.Equal(SavedAccount.CreateOfflineUuid("Steve"), account.Uuid);
            Assert.Equal("PelsatroID", account.AccountType);

            // Reading the file back shows the migration was saved with the same generated Id, so
            // the next load sees that Id.
            var saved = JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllText(ConfigFile))!;
            Assert.Equal("203.0.113.10", saved.ServerIp);
            Assert.Equal(account.Id, Assert.Single(saved.SavedAccounts).Id);
        }

        [Fact]
        public void LoadConfig_RebuildsTheAccountFromLastFieldsWhenNoneIsLeft()
        {
            // LastUsername has surrounding spaces and LastToken is empty. The rebuilt account is
            // expected to be trimmed, made active, and given a non-empty token anyway.
            WriteSettings("""{ "SavedAccounts": [], "LastUsername": " Alex ", "LastEmail": "alex@example.com", "LastToken": "" }""");

            var config = ConfigService.LoadConfig();

            var account = Assert.Single(config.SavedAccounts);
            Assert.Equal("Alex", account.Username);
            Assert.Equal(account.Id, config.ActiveAccountId);
            Assert.False(string.IsNullOrWhiteSpace(account.AccessToken));
        }

        [Fact]
        public void LoadConfig_GivesDefaultsForAFileThatIsNotJsonAndKeepsIt()
        {
            WriteSettings("bu bir ayar dosyası değil {");

            var config = ConfigService.LoadConfig();

            Assert.Equal(4, config.AllocatedRamGb);
            Assert.Equal(25565, config.ServerPort);
            Assert.Empty(config.SavedAccounts);
            // Unreadable text is left on disk rather than replaced by the defaults.
            Assert.Equal("bu bir ayar dosyası değil {", File.ReadAllText(ConfigFile));
        }

        [Fact]
        public void LoadConfig_DropsANullAccountAndKeepsTheOthers()
        {
            WriteSettings("""{ "AllocatedRamGb": 8, "SavedAccounts": [ null, { "Id": "a1", "Username": "Steve", "Email": "steve@example.com", "AccountType": "PelsatroID" } ] }""");

            var config = ConfigService.LoadConfig();

            Assert.Equal(8, config.AllocatedRamGb);
            Assert.Equal("a1", Assert.Single(config.SavedAccounts).Id);
            // The cleaned list is also written back, so the null entry is gone from the file as
            // well.
            Assert.Equal("a1", Assert.Single(JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllText(ConfigFile))!.SavedAccounts).Id);
        }

        [Fact]
        public void CreateOfflineUuid_GivesTheOfflineModeUuid()
        {
            // This pins an exact value, so any change to the derivation fails here.
            Assert.Equal("b50ad385-829d-3141-a216-7e7d7539ba7f", SavedAccount.CreateOfflineUuid("Notch"));
        }
    }
}
