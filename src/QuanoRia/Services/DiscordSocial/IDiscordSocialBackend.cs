using System;

namespace QuanoRia.Services.DiscordSocial
{
    /// <summary>
    /// A way of showing the launcher's presence on the user's Discord profile: the native Social
    /// SDK or the Discord client's local IPC.
    /// </summary>
    public interface IDiscordSocialBackend : IDisposable
    {
        /// <summary>Whether Discord currently takes presence updates from this backend.</summary>
        bool IsReady { get; }

        void UpdateRichPresence(DiscordActivity activity);

        void ClearRichPresence();
    }
}
