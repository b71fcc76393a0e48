/*
 * Holds every launcher setting as a plain mutable property with its first-run value. A
 * deserializer that creates the object through its parameterless constructor keeps the
 * initializer's value for any property the JSON lacks. The game directory is resolved against the
 * current user's roaming application data folder each time an instance is created. Resolution
 * width and height start at 0, and full screen starts off.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace QuanoRia.Models
{
    /// <summary>
    /// The launcher settings. ConfigService saves them as JSON; the defaults are the ones the
    /// settings screen restores.
    /// </summary>
    public class LauncherConfig
    {
        public string GameDirectory { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".pelsatromc");
        public string CustomJavaPath { get; set; } = string.Empty;
        public string CustomJvmArguments { get; set; } = string.Empty;
        /// <summary>
        /// Whole gigabytes, starting at 4; nothing in this class limits the range.
        /// </summary>
        public int AllocatedRamGb { get; set; } = 4;
        /// <summary>
        /// Stored as text rather than an enum, so any string survives a save and load unchanged.
        /// </summary>
        public string LauncherActionOnPlay { get; set; } = "Hide";
        public bool AutoConnectServer { get; set; } = true;
        public bool CloseGameOnDisconnect { get; set; } = true;
        public bool IsFullScreen { get; set; }
        public int ResolutionWidth { get; set; }
        public int ResolutionHeight { get; set; }

        public bool EnableFabricModLoader { get; set; } = true;
        public string FabricLoaderVersion { get; set; } = "0.16.10";
        public bool AutoInstallFabricApi { get; set; } = true;
        public bool AutoInstallPelsatroHud { get; set; } = true;
        public bool AutoInstallPelsatroChat { get; set; } = true;

        public bool EnableDiscordRpc { get; set; } = true;
        public string DiscordClientId { get; set; } = "YOUR_DISCORD_CLIENT_ID";
        public string CurseForgeApiKey { get; set; } = "YOUR_CURSEFORGE_API_KEY";

        public string ServerIp { get; set; } = "203.0.113.10";
        public string ConnectServerIp { get; set; } = "203.0.113.10";
        public int ServerPort { get; set; } = 25565;

        public string PerformanceProfile { get; set; } = "MaxFps";
        public string ActiveShaderPack { get; set; } = string.Empty;

        /// <summary>
        /// A new list is created for each instance, so two configs never share one saved-account
        /// list.
        /// </summary>
        public List<SavedAccount> SavedAccounts { get; set; } = new List<SavedAccount>();
        public string ActiveAccountId { get; set; } = string.Empty;
        public string LastUsername { get; set; } = string.Empty;
        public string LastEmail { get; set; } = string.Empty;
        public string LastToken { get; set; } = string.Empty;
    }
}
