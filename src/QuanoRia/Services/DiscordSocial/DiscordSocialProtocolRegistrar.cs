using System;
using Microsoft.Win32;

namespace QuanoRia.Services.DiscordSocial
{
    /// <summary>
    /// Registers the URL schemes that open this launcher (App.OnStartup accepts them) for the
    /// current user. Off Windows there is no registry, and it does nothing.
    /// </summary>
    public static class DiscordSocialProtocolRegistrar
    {
        private const string LauncherScheme = "pelsatromc";

        public static void RegisterSchemes(string clientId)
        {
            var exePath = Environment.ProcessPath;
            if (!OperatingSystem.IsWindows() || string.IsNullOrEmpty(exePath))
                return;

            try
            {
                RegisterScheme(LauncherScheme, exePath);
                RegisterScheme($"discord-{clientId}", exePath);
            }
            catch
            {
                // A registry that refuses the keys only costs the links; the launcher runs on.
            }
        }

        /// <summary>HKCU\Software\Classes\&lt;scheme&gt; with shell\open\command running the exe on the URL.</summary>
        private static void RegisterScheme(string scheme, string exePath)
        {
            using var key = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{scheme}");
            key.SetValue(string.Empty, $"URL:{scheme}");
            key.SetValue("URL Protocol", string.Empty);
            using var command = key.CreateSubKey(@"shell\open\command");
            command.SetValue(string.Empty, $"\"{exePath}\" \"%1\"");
        }
    }
}
