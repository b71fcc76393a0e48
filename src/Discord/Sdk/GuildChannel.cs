/*
 * Owns one native guild channel handle and releases it exactly once. Dispose, whether called
 * directly or from the finalizer, atomically swaps the disposed flag to 1, and only the call that
 * saw 0 suppresses finalization and drops the handle by address. A wrapper built with a nonzero
 * flag never drops its handle.
 */
using System;
using System.Threading;

namespace Discord.Sdk
{
    /// <summary>
    /// Managed owner of one native guild channel, as DiscordClientGuildVoiceSnapshot hands it out.
    /// </summary>
    public class GuildChannel : IDisposable
    {
        internal NativeMethods.GuildChannel self;
        private int disposed_;

        internal GuildChannel(NativeMethods.GuildChannel self, int disposed)
        {
            this.self = self;
            disposed_ = disposed;
        }

        ~GuildChannel()
        {
            Dispose();
        }

        public unsafe void Dispose()
        {
            if (Interlocked.Exchange(ref disposed_, 1) != 0)
            {
                return;
            }
            GC.SuppressFinalize(this);
            fixed (NativeMethods.GuildChannel* selfPtr = &self)
            {
                NativeMethods.GuildChannel.Drop(selfPtr);
            }
        }
    }

    public enum DiscordClientGuildVoiceSpeakingState
    {
        NotSpeaking = 0,
        Speaking = 1
    }
}
