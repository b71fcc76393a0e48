/*
 * Managed wrappers around three native structs: a guild voice member, a guild voice snapshot and a
 * user message summary. Each class holds its struct by value in a field named self and forwards
 * every accessor to the NativeMethods function of the same name through a pinned pointer. All
 * three classes share one lifecycle: an int disposed_ flag guards every call, Dispose flips it
 * once and hands the struct to the native Drop, and a finalizer covers wrappers the caller never
 * disposes. Strings that come back are Discord_String values, decoded as UTF-8 and then released
 * with Discord_Free, while strings that go out are staged in a 1024-byte stack buffer. The
 * snapshot's Members and Channel build new wrappers that the caller then owns and should dispose.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Discord.Sdk
{
    /// <summary>
    /// Exposes the user id, display name, username, avatar hash, mute and deaf flags and speaking
    /// state of one native member struct; every getter and setter checks disposed_ first, then pins
    /// self and calls the matching native function.
    /// </summary>
    public class DiscordClientGuildVoiceMember : IDisposable
    {
        /// <summary>
        /// The native struct is stored inline in this object, which lives on the managed heap, so
        /// every native call pins it with fixed to keep the GC from moving it while the native side
        /// holds the pointer.
        /// </summary>
        internal NativeMethods.DiscordClientGuildVoiceMember self;
        /// <summary>
        /// 0 means live and any other value means disposed; it is an int rather than a bool so that
        /// Interlocked.Exchange can flip it atomically.
        /// </summary>
        private int disposed_;

        /// <summary>
        /// Wraps a struct produced elsewhere by copying it in; passing disposed as 0 makes this
        /// wrapper responsible for dropping it, while a nonzero value makes it start out disposed,
        /// so Drop never runs and every accessor throws.
        /// </summary>
        internal DiscordClientGuildVoiceMember(NativeMethods.DiscordClientGuildVoiceMember self, int disposed)
        {
            this.self = self;
            disposed_ = disposed;
        }

        /// <summary>
        /// Runs only when Dispose was never called, because Dispose suppresses finalization; it
        /// lets the struct still reach Drop when the caller forgets to dispose.
        /// </summary>
        ~DiscordClientGuildVoiceMember()
        {
            Dispose();
        }

        /// <summary>
        /// Builds a fresh member: __Init is called before Init fills self in place, and
        /// __OnPostConstruct is handed the wrapper only after self is initialised.
        /// </summary>
        public unsafe DiscordClientGuildVoiceMember()
        {
            NativeMethods.__Init();
            fixed (NativeMethods.DiscordClientGuildVoiceMember* selfPtr = &self)
            {
                NativeMethods.DiscordClientGuildVoiceMember.Init(selfPtr);
            }
            NativeMethods.__OnPostConstruct(this);
        }

        public unsafe void Dispose()
        {
            // Interlocked.Exchange returns the old flag, so only the first caller sees 0 and goes
            // on, whether that caller is on any thread or is the finalizer; every later call
            // returns at once, which keeps Drop from running twice on the same struct.
            if (Interlocked.Exchange(ref disposed_, 1) != 0)
            {
                return;
            }
            // Skips the finalizer, which would only find the flag already set.
            GC.SuppressFinalize(this);
            fixed (NativeMethods.DiscordClientGuildVoiceMember* selfPtr = &self)
            {
                NativeMethods.DiscordClientGuildVoiceMember.Drop(selfPtr);
            }
        }

        /// <summary>
        /// Copy constructor: other must be non-null and not disposed, and the native Clone fills
        /// this instance's self from other's self, with both structs pinned for the duration of the
        /// call.
        /// </summary>
        public unsafe DiscordClientGuildVoiceMember(DiscordClientGuildVoiceMember other)
        {
            if (other == null)
            {
                throw new ArgumentNullException("other");
            }
            if (disposed_ != 0)
            {
                throw new ObjectDisposedException("DiscordClientGuildVoiceMember");
            }
            if (other.disposed_ != 0)
            {
                throw new ObjectDisposedException("other");
            }
            fixed (NativeMethods.DiscordClientGuildVoiceMember* otherPtr = &other.self)
            {
                fixed (NativeMethods.DiscordClientGuildVoiceMember* selfPtr = &self)
                {
                    NativeMethods.DiscordClientGuildVoiceMember.Clone(selfPtr, otherPtr);
                }
            }
        }

        /// <summary>
        /// Builds a wrapper by cloning a struct reached through a raw pointer, with no null or
        /// disposed check, so the pointer must be valid for the whole call.
        /// </summary>
        internal unsafe DiscordClientGuildVoiceMember(NativeMethods.DiscordClientGuildVoiceMember* otherPtr)
        {
            fixed (NativeMethods.DiscordClientGuildVoiceMember* selfPtr = &self)
            {
                NativeMethods.DiscordClientGuildVoiceMember.Clone(selfPtr, otherPtr);
            }
        }

        /// <summary>
        /// Like every accessor below, it throws ObjectDisposedException once Dispose has run,
        /// before self is touched.
        /// </summary>
        public unsafe ulong UserId()
        {
            if (disposed_ != 0)
            {
                throw new ObjectDisposedException("DiscordClientGuildVoiceMember");
            }
            ulong result;
            fixed (NativeMethods.DiscordClientGuildVoiceMember* selfPtr = &self)
            {
                result = NativeMethods.DiscordClientGuildVoiceMember.UserId(selfPtr);
            }
            return result;
        }

        public unsafe void SetUserId(ulong value)
        {
            if (disposed_ != 0)
            {
                throw new ObjectDisposedException("DiscordClientGuildVoiceMember");
            }
            fixed (NativeMethods.DiscordClientGuildVoiceMember* selfPtr = &self)
            {
                NativeMethods.DiscordClientGuildVoiceMember.SetUserId(selfPtr, value);
            }
        }

        /// <summary>
        /// The native call fills nativeString with a pointer and a byte length; the string is
        /// decoded from exactly size bytes of UTF-8, so no terminator is needed. For example, a
        /// size of 5 decodes five bytes.
        /// </summary>
        public unsafe string DisplayName()
        {
            if (disposed_ != 0)
            {
                throw new ObjectDisposedException("DiscordClientGuildVoiceMember");
            }
            NativeMethods.Discord_String nativeString = default(NativeMethods.Discord_String);
            fixed (NativeMethods.DiscordClientGuildVoiceMember* selfPtr = &self)
            {
                NativeMethods.DiscordClientGuildVoiceMember.DisplayName(selfPtr, &nativeString);
            }
            string result = Marshal.PtrToStringUTF8((nint)nativeString.ptr, (int)nativeString.size);
            // Runs only after decoding, since the managed string is a copy and freeing first would
            // leave PtrToStringUTF8 reading released memory.
            NativeMethods.Discord_Free((void*)nativeString.ptr);
            return result;
        }

        /// <summary>
        /// __InitStringLocal fills nativeValue from value using the stack buffer and returns a
        /// flag; that flag goes to __FreeLocalString only after the native setter returns, so
        /// nativeValue stays valid for the whole call.
        /// </summary>
        public unsafe void SetDisplayName(string value)
        {
            if (disposed_ != 0)
            {
                throw new ObjectDisposedException("DiscordClientGuildVoiceMember");
            }
            // stackalloc memory is released when this method returns, so nativeValue can point
            // into it only for the duration of the method.
            byte* buffer = stackalloc byte[1024];
            int used = 0;
            NativeMethods.Discord_String nativeValue;
            bool allocated = NativeMethods.__InitStringLocal(buffer, &used, 1024, &nativeValue, value);
            fixed (NativeMethods.DiscordClientGuildVoiceMember* selfPtr = &self)
            {
                NativeMethods.DiscordClientGuildVoiceMember.SetDisplayName(selfPtr, nativeValue);
            }
            NativeMethods.__FreeLocalString(&nativeValue, allocated);
        }

        /// <summary>
        /// Uses the same fill, decode and free sequence as DisplayName, decoding size bytes and
        /// then handing the pointer to Discord_Free.
        /// </summary>
        public unsafe string Username()
        {
            if (disposed_ != 0)
            {
                throw new ObjectDisposedException("DiscordClientGuildVoiceMember");
            }
            NativeMethods.Discord_String nativeString = default(NativeMethods.Discord_String);
            fixed (NativeMethods.DiscordClientGuildVoiceMember* selfPtr = &self)
            {
                NativeMethods.DiscordClientGuildVoiceMember.Username(selfPtr, &nativeString);
            }
            string result = Marshal.PtrToStringUTF8((nint)nativeString.ptr, (int)nativeString.size);
            NativeMethods.Discord_Free((void*)nativeString.ptr);
            return result;
        }

        /// <summary>
        /// Stages the string the same way as SetDisplayName and releases it only after the native
        /// setter returns.
        /// </summary>
        public unsafe void SetUsername(string value)
        {
            if (disposed_ != 0)
            {
                throw new ObjectDisposedException("DiscordClientGuildVoiceMember");
            }
            byte* buffer = stackalloc byte[1024];
            int used = 0;
            NativeMethods.Discord_String nativeValue;
            bool allocated = NativeMethods.__InitStringLocal(buffer, &used, 1024, &nativeValue, value);
            fixed (NativeMethods.DiscordClientGuildVoiceMember* selfPtr = &self)
            {
                NativeMethods.DiscordClientGuildVoiceMember.SetUsername(selfPtr, nativeValue);
            }
            NativeMethods.__FreeLocalString(&nativeValue, allocated);
        }

        /// <summary>
        /// Unlike the other string getters, the native call reports whether a hash exists, and the
        /// method returns null when it does not.
        /// </summary>
        public unsafe string AvatarHash()
        {
            if (disposed_ != 0)
            {
                throw new ObjectDisposedException("DiscordClientGuildVoiceMember");
            }
            NativeMethods.Discord_String nativeString = default(NativeMethods.Discord_String);
            bool hasValue;
            fixed (NativeMethods.DiscordClientGuildVoiceMember* selfPtr = &self)
            {
                hasValue = NativeMethods.DiscordClientGuildVoiceMember.AvatarHash(selfPtr, &nativeString);
            }
            // On this path nativeString keeps its default value and Discord_Free is never called,
            // so only a string the native side actually filled is freed.
            if (!hasValue)
            {
                return null;
            }
            string result = Marshal.PtrToStringUTF8((nint)nativeString.ptr, (int)nativeString.size);
            NativeMethods.Discord_Free((void*)nativeString.ptr);
            return result;
        }

        /// <summary>
        /// The server-side mute flag; it is read straight from the struct and needs no marshalling.
        /// </summary>
        public unsafe bool Mute()
        {
            if (disposed_ != 0)
            {
                throw new ObjectDisposedException("DiscordClientGuildVoiceMember");
            }
            bool result;
            fixed (NativeMethods.DiscordClientGuildVoiceMember* selfPtr = &self)
            {
                result = NativeMethods.DiscordClientGuildVoiceMember.Mute(selfPtr);
            }
            return result;
        }

        public unsafe void SetMute(bool value)
        {
            if (disposed_ != 0)
            {
                throw new ObjectDisposedException("DiscordClientGuildVoiceMember");
            }
            fixed (NativeMethods.DiscordClientGuildVoiceMember* selfPtr = &self)
            {
                NativeMethods.DiscordClientGuildVoiceMember.SetMute(selfPtr, value);
            }
        }

        public unsafe bool Deaf()
        {
            if (disposed_ != 0)
            {
                throw new ObjectDisposedException("DiscordClientGuildVoiceMember");
            }
            bool result;
            fixed (NativeMethods.DiscordClientGuildVoiceMember* selfPtr = &self)
            {
                result = NativeMethods.DiscordClientGuildVoiceMember.Deaf(selfPtr);
            }
            return result;
        }

        /// <summary>
        /// Writes the flag directly into the pinned struct; like the other setters it returns
        /// nothing and reports no failure.
        /// </summary>
        public unsafe void SetDeaf(bool value)
        {
            if (disposed_ != 0)
            {
                throw new ObjectDisposedException("DiscordClientGuildVoiceMember");
            }
            fixed (NativeMethods.DiscordClientGuildVoiceMember* selfPtr = &self)
            {
                NativeMethods.DiscordClientGuildVoiceMember.SetDeaf(selfPtr, value);
            }
        }

        public unsafe bool SelfMute()
        {
            if (disposed_ != 0)
            {
                throw new ObjectDisposedException("DiscordClientGuildVoiceMember");
            }
            bool result;
            fixed (NativeMethods.DiscordClientGuildVoiceMember* selfPtr = &self)
            {
                result = NativeMethods.DiscordClientGuildVoiceMember.SelfMute(selfPtr);
            }
            return result;
        }

        /// <summary>
        /// The self-mute and self-deaf pairs follow the same plain read and write pattern as Mute
        /// and Deaf, each guarded by the disposed check.
        /// </summary>
        public unsafe void SetSelfMute(bool value)
        {
            if (disposed_ != 0)
            {
                throw new ObjectDisposedException("DiscordClientGuildVoiceMember");
            }
            fixed (NativeMethods.DiscordClientGuildVoiceMember* selfPtr = &self)
            {
                NativeMethods.DiscordClientGuildVoiceMember.SetSelfMute(selfPtr, value);
            }
        }

        public unsafe bool SelfDeaf()
        {
            if (disposed_ != 0)
            {
                throw new ObjectDisposedException("DiscordClientGuildVoiceMember");
            }
            bool result;
            fixed (NativeMethods.DiscordClientGuildVoiceMember* selfPtr = &self)
            {
                result = NativeMethods.DiscordClientGuildVoiceMember.SelfDeaf(selfPtr);
            }
            return result;
        }

        public unsafe void SetSelfDeaf(bool value)
        {
            if (disposed_ != 0)
            {
                throw new ObjectDisposedException("DiscordClientGuildVoiceMember");
            }
            fixed (NativeMethods.DiscordClientGuildVoiceMember* selfPtr = &self)
            {
                NativeMethods.DiscordClientGuildVoiceMember.SetSelfDeaf(selfPtr, value);
            }
        }

        /// <summary>
        /// The native function returns the enum value directly, so there is nothing to decode or
        /// free.
        /// </summary>
        public unsafe DiscordClientGuildVoiceSpeakingState Speaking()
        {
            if (disposed_ != 0)
            {
                throw new ObjectDisposedException("DiscordClientGuildVoiceMember");
            }
            DiscordClientGuildVoiceSpeakingState result;
            fixed (NativeMethods.DiscordClientGuildVoiceMember* selfPtr = &self)
            {
                result = NativeMethods.DiscordClientGuildVoiceMember.Speaking(selfPtr);
            }
            return result;
        }

        public unsafe void SetSpeaking(DiscordClientGuildVoiceSpeakingState value)
        {
            if (disposed_ != 0)
            {
                throw new ObjectDisposedException("DiscordClientGuildVoiceMember");
            }
            fixed (NativeMethods.DiscordClientGuildVoiceMember* selfPtr = &self)
            {
                NativeMethods.DiscordClientGuildVoiceMember.SetSpeaking(selfPtr, value);
            }
        }
    }

    /// <summary>
    /// Wraps a native voice snapshot: its member list, its channel, a selected flag and a
    /// speaking-available flag. It uses the same dispose guard and per-call pinning as the member
    /// wrapper. It has no public default constructor, so instances come only from the copy
    /// constructor or the internal constructors.
    /// </summary>
    public class DiscordClientGuildVoiceSnapshot : IDisposable
    {
        internal NativeMethods.DiscordClientGuildVoiceSnapshot self;
        private int disposed_;

        /// <summary>
        /// As with the member wrapper, a disposed value of 0 makes this instance the one that drops
        /// the struct.
        /// </summary>
        internal DiscordClientGuildVoiceSnapshot(NativeMethods.DiscordClientGuildVoiceSnapshot self, int disposed)
        {
            this.self = self;
            disposed_ = disposed;
        }

        ~DiscordClientGuildVoiceSnapshot()
        {
            Dispose();
        }

        /// <summary>
        /// Drops the struct once, guarded by the exchange on disposed_; the member and channel
        /// wrappers returned earlier are separate objects with their own flags and are not disposed
        /// here.
        /// </summary>
        public unsafe void Dispose()
        {
            if (Interlocked.Exchange(ref disposed_, 1) != 0)
            {
                return;
            }
            GC.SuppressFinalize(this);
            fixed (NativeMethods.DiscordClientGuildVoiceSnapshot* selfPtr = &self)
            {
                NativeMethods.DiscordClientGuildVoiceSnapshot.Drop(selfPtr);
            }
        }

        /// <summary>
        /// Requires a non-null, undisposed source and fills self from it through the native Clone,
        /// with both structs pinned.
        /// </summary>
        public unsafe DiscordClientGuildVoiceSnapshot(DiscordClientGuildVoiceSnapshot other)
        {
            if (other == null)
            {
                throw new ArgumentNullException("other");
            }
            if (disposed_ != 0)
            {
                throw new ObjectDisposedException("DiscordClientGuildVoiceSnapshot");
            }
            if (other.disposed_ != 0)
            {
                throw new ObjectDisposedException("other");
            }
            fixed (NativeMethods.DiscordClientGuildVoiceSnapshot* otherPtr = &other.self)
            {
                fixed (NativeMethods.DiscordClientGuildVoiceSnapshot* selfPtr = &self)
                {
                    NativeMethods.DiscordClientGuildVoiceSnapshot.Clone(selfPtr, otherPtr);
                }
            }
        }

        internal unsafe DiscordClientGuildVoiceSnapshot(NativeMethods.DiscordClientGuildVoiceSnapshot* otherPtr)
        {
            fixed (NativeMethods.DiscordClientGuildVoiceSnapshot* selfPtr = &self)
            {
                NativeMethods.DiscordClientGuildVoiceSnapshot.Clone(selfPtr, otherPtr);
            }
        }

        /// <summary>
        /// The native call fills span with a pointer and a count. Each element is copied by value
        /// into a new wrapper with disposed set to 0, so every returned member owns its copy and
        /// should be disposed by the caller. For example, a size of 3 yields a three-element array,
        /// while a size of 0 yields an empty array, skips the loop and still passes span.ptr to
        /// Discord_Free.
        /// </summary>
        public unsafe DiscordClientGuildVoiceMember[] Members()
        {
            if (disposed_ != 0)
            {
                throw new ObjectDisposedException("DiscordClientGuildVoiceSnapshot");
            }
            NativeMethods.Discord_DiscordClientGuildVoiceMemberSpan span = default(NativeMethods.Discord_DiscordClientGuildVoiceMemberSpan);
            fixed (NativeMethods.DiscordClientGuildVoiceSnapshot* selfPtr = &self)
            {
                NativeMethods.DiscordClientGuildVoiceSnapshot.Members(selfPtr, &span);
            }
            DiscordClientGuildVoiceMember[] members = new DiscordClientGuildVoiceMember[(int)span.size];
            for (int index = 0; index < (int)span.size; index++)
            {
                members[index] = new DiscordClientGuildVoiceMember(span.ptr[index], 0);
            }
            // Must come after the loop, which reads span.ptr[index]; only the span's block is
            // released here, while the copied element structs now belong to their wrappers.
            NativeMethods.Discord_Free((void*)span.ptr);
            return members;
        }

        /// <summary>
        /// Each call returns a new GuildChannel wrapping the filled struct with disposed set to 0,
        /// so the caller owns it and repeated calls give separate wrappers.
        /// </summary>
        public unsafe GuildChannel Channel()
        {
            if (disposed_ != 0)
            {
                throw new ObjectDisposedException("DiscordClientGuildVoiceSnapshot");
            }
            NativeMethods.GuildChannel channel = default(NativeMethods.GuildChannel);
            fixed (NativeMethods.DiscordClientGuildVoiceSnapshot* selfPtr = &self)
            {
                NativeMethods.DiscordClientGuildVoiceSnapshot.Channel(selfPtr, &channel);
            }
            return new GuildChannel(channel, 0);
        }

        /// <summary>
        /// value must be non-null, because pinning value.self dereferences it; the channel struct
        /// and self are both pinned while the native SetChannel runs, and value itself is not
        /// disposed here.
        /// </summary>
        public unsafe void SetChannel(GuildChannel value)
        {
            if (disposed_ != 0)
            {
                throw new ObjectDisposedException("DiscordClientGuildVoiceSnapshot");
            }
            fixed (NativeMethods.GuildChannel* channelPtr = &value.self)
            {
                fixed (NativeMethods.DiscordClientGuildVoiceSnapshot* selfPtr = &self)
                {
                    NativeMethods.DiscordClientGuildVoiceSnapshot.SetChannel(selfPtr, channelPtr);
                }
            }
        }

        /// <summary>
        /// A plain flag read from the snapshot struct, guarded like every other accessor.
        /// </summary>
        public unsafe bool Selected()
        {
            if (disposed_ != 0)
            {
                throw new ObjectDisposedException("DiscordClientGuildVoiceSnapshot");
            }
            bool result;
            fixed (NativeMethods.DiscordClientGuildVoiceSnapshot* selfPtr = &self)
            {
                result = NativeMethods.DiscordClientGuildVoiceSnapshot.Selected(selfPtr);
            }
            return result;
        }

        public unsafe void SetSelected(bool value)
        {
            if (disposed_ != 0)
            {
                throw new ObjectDisposedException("DiscordClientGuildVoiceSnapshot");
            }
            fixed (NativeMethods.DiscordClientGuildVoiceSnapshot* selfPtr = &self)
            {
                NativeMethods.DiscordClientGuildVoiceSnapshot.SetSelected(selfPtr, value);
            }
        }

        /// <summary>
        /// Reads the speaking-available flag directly; SetSpeakingAvailable below writes it through
        /// the same pinned pointer.
        /// </summary>
        public unsafe bool SpeakingAvailable()
        {
            if (disposed_ != 0)
            {
                throw new ObjectDisposedException("DiscordClientGuildVoiceSnapshot");
            }
            bool result;
            fixed (NativeMethods.DiscordClientGuildVoiceSnapshot* selfPtr = &self)
            {
                result = NativeMethods.DiscordClientGuildVoiceSnapshot.SpeakingAvailable(selfPtr);
            }
            return result;
        }

        public unsafe void SetSpeakingAvailable(bool value)
        {
            if (disposed_ != 0)
            {
                throw new ObjectDisposedException("DiscordClientGuildVoiceSnapshot");
            }
            fixed (NativeMethods.DiscordClientGuildVoiceSnapshot* selfPtr = &self)
            {
                NativeMethods.DiscordClientGuildVoiceSnapshot.SetSpeakingAvailable(selfPtr, value);
            }
        }
    }

    /// <summary>
    /// Read-only wrapper around a native message summary that yields a last message id and a user
    /// id. It has no public default constructor and no setters, and like the other two classes it
    /// drops its struct once, through Dispose or the finalizer.
    /// </summary>
    public class UserMessageSummary : IDisposable
    {
        internal NativeMethods.UserMessageSummary self;
        private int disposed_;

        /// <summary>
        /// Copies in a struct produced elsewhere; with disposed set to 0 this wrapper will later
        /// drop it.
        /// </summary>
        internal UserMessageSummary(NativeMethods.UserMessageSummary self, int disposed)
        {
            this.self = self;
            disposed_ = disposed;
        }

        ~UserMessageSummary()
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
            fixed (NativeMethods.UserMessageSummary* selfPtr = &self)
            {
                NativeMethods.UserMessageSummary.Drop(selfPtr);
            }
        }

        /// <summary>
        /// Throws ArgumentNullException for a null source and ObjectDisposedException for a
        /// disposed one, then clones the source's struct into self.
        /// </summary>
        public unsafe UserMessageSummary(UserMessageSummary other)
        {
            if (other == null)
            {
                throw new ArgumentNullException("other");
            }
            if (disposed_ != 0)
            {
                throw new ObjectDisposedException("UserMessageSummary");
            }
            if (other.disposed_ != 0)
            {
                throw new ObjectDisposedException("other");
            }
            fixed (NativeMethods.UserMessageSummary* otherPtr = &other.self)
            {
                fixed (NativeMethods.UserMessageSummary* selfPtr = &self)
                {
                    NativeMethods.UserMessageSummary.Clone(selfPtr, otherPtr);
                }
            }
        }

        /// <summary>
        /// Clones through a raw pointer without null or disposed checks, so the caller must pass a
        /// valid pointer.
        /// </summary>
        internal unsafe UserMessageSummary(NativeMethods.UserMessageSummary* otherPtr)
        {
            fixed (NativeMethods.UserMessageSummary* selfPtr = &self)
            {
                NativeMethods.UserMessageSummary.Clone(selfPtr, otherPtr);
            }
        }

        /// <summary>
        /// Returns the raw 64-bit id held in the struct, with no conversion applied.
        /// </summary>
        public unsafe ulong LastMessageId()
        {
            if (disposed_ != 0)
            {
                throw new ObjectDisposedException("UserMessageSummary");
            }
            ulong result;
            fixed (NativeMethods.UserMessageSummary* selfPtr = &self)
            {
                result = NativeMethods.UserMessageSummary.LastMessageId(selfPtr);
            }
            return result;
        }

        /// <summary>
        /// Same guarded read as LastMessageId, returning the summary's user id.
        /// </summary>
        public unsafe ulong UserId()
        {
            if (disposed_ != 0)
            {
                throw new ObjectDisposedException("UserMessageSummary");
            }
            ulong result;
            fixed (NativeMethods.UserMessageSummary* selfPtr = &self)
            {
                result = NativeMethods.UserMessageSummary.UserId(selfPtr);
            }
            return result;
        }
    }
}
