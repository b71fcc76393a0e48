/*
 * Loads the launcher settings from a JSON file in a folder under the user's application data
 * directory. It brings outdated or missing fields up to date, prunes and normalizes the saved
 * accounts, and writes the file back only when something changed. LoadConfig calls SaveConfig both
 * for a migrated config and for a fresh default. SaveConfig creates the folder when needed and
 * discards every error, so a failed write leaves the previous file as it was and the caller gets
 * no signal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using QuanoRia.Models;

namespace QuanoRia.Services
{
    public class ConfigService
    {
        /// <summary>
        /// Both paths are computed once, when the type is initialized, and every load and save uses
        /// them.
        /// </summary>
        private static readonly string ConfigDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".pelsatromc");
        private static readonly string ConfigFile = Path.Combine(ConfigDir, "launcher_settings.json");

        /// <summary>
        /// A missing file or JSON that deserializes to null falls through to a fresh default config,
        /// which is saved. Any exception during reading or migration gives the defaults without
        /// saving them, so the file that could not be read is kept.
        /// </summary>
        public static LauncherConfig LoadConfig()
        {
            try
            {
                if (File.Exists(ConfigFile))
                {
                    var json = File.ReadAllText(ConfigFile);
                    var config = JsonSerializer.Deserialize<LauncherConfig>(json);
                    if (config != null)
                    {
                        // Each migration step sets this flag when it changes something, so a file
                        // that needs no changes is not rewritten.
                        bool updated = false;

                        // A blank value or either of the two listed host names is replaced, so an
                        // older file is moved to the current server address.
                        if (string.IsNullOrWhiteSpace(config.ConnectServerIp) || config.ConnectServerIp == "play-legacy-a.example" || config.ConnectServerIp == "play-legacy-b.example")
                        {
                            config.ConnectServerIp = "203.0.113.10";
                            updated = true;
                        }
                        if (string.IsNullOrWhiteSpace(config.ServerIp) || config.ServerIp == "play-mc-legacy.example")
                        {
                            config.ServerIp = "203.0.113.10";
                            updated = true;
                        }

                        if (string.IsNullOrWhiteSpace(config.DiscordClientId) || config.DiscordClientId == "LEGACY_DISCORD_CLIENT_ID")
                        {
                            config.DiscordClientId = "YOUR_DISCORD_CLIENT_ID";
                            updated = true;
                        }

                        // This must run before RemoveAll below: with a null list that call would
                        // throw, the catch would return defaults, and the stored accounts would be
                        // lost from the returned config.
                        if (config.SavedAccounts == null)
                        {
                            config.SavedAccounts = new List<SavedAccount>();
                            updated = true;
                        }

                        // This removal must run before the loop below, because the loop rewrites
                        // every remaining account to PelsatroID. Accounts already typed PelsatroID
                        // are kept even when their email is blank or ends in @local. Null entries
                        // are removed too.
                        var removedLegacyOrLocalAccounts = config.SavedAccounts.RemoveAll(a => a == null ||
                            !string.Equals(a.AccountType, "PelsatroID", StringComparison.OrdinalIgnoreCase) &&
                            (string.IsNullOrWhiteSpace(a.Email) || a.Email.EndsWith("@local", StringComparison.OrdinalIgnoreCase))
                        );
                        if (removedLegacyOrLocalAccounts > 0)
                        {
                            updated = true;
                        }

                        // Null entries were removed just above, so each account here can be
                        // dereferenced.
                        foreach (var account in config.SavedAccounts)
                        {
                            if (string.IsNullOrWhiteSpace(account.Id))
                            {
                                // Format "N" gives 32 hex digits without hyphens, the same form
                                // used for new accounts further down.
                                account.Id = Guid.NewGuid().ToString("N");
                                updated = true;
                            }

                            // The UUID is filled only when a username exists to derive it from;
                            // accounts with neither stay without one.
                            if (string.IsNullOrWhiteSpace(account.Uuid) && !string.IsNullOrWhiteSpace(account.Username))
                            {
                                account.Uuid = SavedAccount.CreateOfflineUuid(account.Username);
                                updated = true;
                            }

                            if (!string.Equals(account.AccountType, "PelsatroID", StringComparison.OrdinalIgnoreCase))
                            {
                                account.AccountType = "PelsatroID";
                                updated = true;
                            }
                        }

                        if (config.SavedAccounts.Count == 0 &&
                            !string.IsNullOrWhiteSpace(config.LastUsername) &&
                            !string.IsNullOrWhiteSpace(config.LastEmail) &&
                            !config.LastEmail.EndsWith("@local", StringComparison.OrdinalIgnoreCase))
                        {
                            var account = new SavedAccount
                            {
                                Id = Guid.NewGuid().ToString("N"),
                                Username = config.LastUsername.Trim(),
                                Email = config.LastEmail.Trim(),
                                FullName = config.LastUsername.Trim(),
                                AccessToken = string.IsNullOrWhiteSpace(config.LastToken) ? Guid.NewGuid().ToString("N") : config.LastToken,
                                Uuid = SavedAccount.CreateOfflineUuid(config.LastUsername.Trim()),
                                AccountType = "PelsatroID",
                                LastUsedUtc = DateTime.UtcNow
                            };
                            config.SavedAccounts.Add(account);
                            config.ActiveAccountId = account.Id;
                            updated = true;
                        }

                        if (updated)
                        {
                            SaveConfig(config);
                        }
                        return config;
                    }
                }
            }
            catch
            {
                return new LauncherConfig();
            }

            var defaultConfig = new LauncherConfig();
            SaveConfig(defaultConfig);
            return defaultConfig;
        }

        /// <summary>
        /// Serializes the whole config as indented JSON and overwrites the file; any exception,
        /// including from creating the folder, is swallowed.
        /// </summary>
        public static void SaveConfig(LauncherConfig config)
        {
            try
            {
                // On a first run the folder may not exist yet, and File.WriteAllText does not
                // create missing directories.
                if (!Directory.Exists(ConfigDir))
                {
                    Directory.CreateDirectory(ConfigDir);
                }
                var options = new JsonSerializerOptions { WriteIndented = true };
                var json = JsonSerializer.Serialize(config, options);
                File.WriteAllText(ConfigFile, json);
            }
            catch { }
        }
    }
}
