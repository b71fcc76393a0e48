/*
 * Declares the native entry points the managed code calls, grouped by handle type, along with the
 * helpers that move UTF-8 text across. A caller fills a fresh handle struct with Init, reads or
 * sets it through functions that take its address, and releases it with Drop. Text going in is
 * encoded by __InitStringLocal into a stack buffer or allocated memory, and is released with
 * __FreeLocalString after the native call returns, using the flag that __InitStringLocal gave
 * back. Text coming out is written into a caller's Discord_String and released with Discord_Free
 * once it has been copied.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Discord.Sdk
{
    /// <summary>
    /// The calls into the native Discord Social SDK library (discord_partner_sdk). Every handle
    /// struct holds one opaque pointer and is passed to its Discord_&lt;Type&gt;_&lt;Method&gt;
    /// functions by address. Strings cross as Discord_String, which is not null-terminated.
    /// </summary>
    internal static unsafe class NativeMethods
    {
        /// <summary>
        /// DllImport resolves this bare name for each platform, so the runtime probes the usual
        /// file forms, such as a .dll on Windows or a lib-prefixed .so or .dylib elsewhere; every
        /// import below depends on this one name.
        /// </summary>
        internal const string LibraryName = "discord_partner_sdk";

        /// <summary>
        /// Sequential layout keeps ptr before size, which matches the two-field C struct the
        /// library reads and writes in place.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct Discord_String
        {
            /// <summary>
            /// Points at memory owned by whoever produced the text: the caller's stack buffer or
            /// NativeMemory block for text going in, and library memory, released with
            /// Discord_Free, for text coming out.
            /// </summary>
            public byte* ptr;
            /// <summary>
            /// Counts UTF-8 bytes, not characters, so the five-letter text "añbcd" has size 6;
            /// nuint matches the width of the C size type in both 32-bit and 64-bit processes.
            /// </summary>
            public nuint size;
        }

        /// <summary>
        /// Mirrors the C span that the snapshot's Members call writes into; ptr is typed as the
        /// member handle struct, so indexing it steps one pointer-sized handle at a time.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct Discord_DiscordClientGuildVoiceMemberSpan
        {
            public DiscordClientGuildVoiceMember* ptr;
            public nuint size;
        }

        /// <summary>
        /// Releases memory the library handed back, such as the bytes behind the text
        /// ClientResult.Error fills in; the backend calls it only after copying those bytes into a
        /// managed string.
        /// </summary>
        [DllImport(LibraryName, EntryPoint = "Discord_Free", CallingConvention = CallingConvention.Cdecl)]
        public static extern void Discord_Free(void* ptr);

        /// <summary>
        /// Runs before a managed wrapper asks the library for a new struct. The library needs no
        /// setup beyond being loaded, which the first call does.
        /// </summary>
        public static void __Init()
        {
        }

        /// <summary>
        /// Receives every wrapper once its native struct exists. No wrapper in this assembly needs
        /// further work at that point.
        /// </summary>
        public static void __OnPostConstruct(object self)
        {
        }

        /// <summary>
        /// Encodes value as UTF-8 into the caller's stack buffer after the bytes already used, or
        /// into allocated memory when it does not fit. Returns whether memory was allocated, which
        /// __FreeLocalString needs to know.
        /// </summary>
        public static bool __InitStringLocal(byte* buffer, int* used, int capacity, Discord_String* str, string value)
        {
            // GetByteCount throws on null, so a null value is encoded as an empty text: size 0 and
            // a pointer into the buffer.
            value ??= string.Empty;
            // Counts bytes rather than chars: "añb" has 3 chars but needs 4 bytes, and this byte
            // count decides whether the text fits.
            int needed = Encoding.UTF8.GetByteCount(value);
            // With a capacity of 1024, a first 300-byte text fits and moves used to 300. A second
            // 800-byte text then gives 1100 > 1024, so it is allocated, and used stays at 300.
            bool allocated = *used + needed > capacity;
            // At least one byte is requested, so the heap path never asks for a zero-size block;
            // on the stack path the text starts right after the bytes that earlier calls already
            // took.
            byte* target = allocated ? (byte*)NativeMemory.Alloc((nuint)Math.Max(needed, 1)) : buffer + *used;
            fixed (char* chars = value)
            {
                // The byte count passed as the target length equals what GetByteCount reported, so
                // the encoder fills exactly the room it was given and writes no terminator.
                Encoding.UTF8.GetBytes(chars, value.Length, target, needed);
            }
            // Only the stack path advances used, because an allocated text takes no room in the
            // shared buffer and a later, shorter text may still fit there.
            if (!allocated)
            {
                *used += needed;
            }
            // ptr may point into the caller's stackalloc buffer, so that buffer must stay live
            // until the native call that reads str has returned.
            str->ptr = target;
            str->size = (nuint)needed;
            return allocated;
        }

        /// <summary>
        /// Needs the same flag __InitStringLocal returned for this str. A stack-backed text is left
        /// to vanish with its frame, while a heap-backed one is freed here, so this call is made
        /// once for each encoded text.
        /// </summary>
        public static void __FreeLocalString(Discord_String* str, bool allocated)
        {
            if (allocated)
            {
                NativeMemory.Free(str->ptr);
            }
        }

        /// <summary>
        /// Handle for one member of a guild voice snapshot; each getter and setter below pairs with
        /// one member field.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct DiscordClientGuildVoiceMember
        {
            /// <summary>
            /// This is the struct's only field, so the struct is exactly pointer-sized, and its
            /// address is what every function below receives as self.
            /// </summary>
            public IntPtr opaque;

            /// <summary>
            /// Prepares a fresh handle; it runs before any setter writes into it.
            /// </summary>
            [DllImport(LibraryName, EntryPoint = "Discord_DiscordClientGuildVoiceMember_Init", CallingConvention = CallingConvention.Cdecl)]
            public static extern void Init(DiscordClientGuildVoiceMember* self);
            /// <summary>
            /// Releases what Init or Clone set up; the handle is not used again after this call.
            /// </summary>
            [DllImport(LibraryName, EntryPoint = "Discord_DiscordClientGuildVoiceMember_Drop", CallingConvention = CallingConvention.Cdecl)]
            public static extern void Drop(DiscordClientGuildVoiceMember* self);
            /// <summary>
            /// Both arguments are handle addresses; the same Drop and Clone pair appears on the
            /// snapshot and the message summary.
            /// </summary>
            [DllImport(LibraryName, EntryPoint = "Discord_DiscordClientGuildVoiceMember_Clone", CallingConvention = CallingConvention.Cdecl)]
            public static extern void Clone(DiscordClientGuildVoiceMember* self, DiscordClientGuildVoiceMember* other);
            /// <summary>
            /// Ids cross as 64-bit unsigned integers, so they come straight back as the return
            /// value with no marshaling step.
            /// </summary>
            [DllImport(LibraryName, EntryPoint = "Discord_DiscordClientGuildVoiceMember_UserId", CallingConvention = CallingConvention.Cdecl)]
            public static extern ulong UserId(DiscordClientGuildVoiceMember* self);
            [DllImport(LibraryName, EntryPoint = "Discord_DiscordClientGuildVoiceMember_SetUserId", CallingConvention = CallingConvention.Cdecl)]
            public static extern void SetUserId(DiscordClientGuildVoiceMember* self, ulong value);
            /// <summary>
            /// Text getters write into a Discord_String the caller supplies instead of returning
            /// it, the same pattern ClientResult.Error uses; the backend shows how such text is
            /// copied out and then freed.
            /// </summary>
            [DllImport(LibraryName, EntryPoint = "Discord_DiscordClientGuildVoiceMember_DisplayName", CallingConvention = CallingConvention.Cdecl)]
            public static extern void DisplayName(DiscordClientGuildVoiceMember* self, Discord_String* returnValue);
            /// <summary>
            /// Required-text setters take the Discord_String by value, with no null case; the
            /// backend frees the encoded bytes as soon as such a setter returns.
            /// </summary>
            [DllImport(LibraryName, EntryPoint = "Discord_DiscordClientGuildVoiceMember_SetDisplayName", CallingConvention = CallingConvention.Cdecl)]
            public static extern void SetDisplayName(DiscordClientGuildVoiceMember* self, Discord_String value);
            [DllImport(LibraryName, EntryPoint = "Discord_DiscordClientGuildVoiceMember_Username", CallingConvention = CallingConvention.Cdecl)]
            public static extern void Username(DiscordClientGuildVoiceMember* self, Discord_String* returnValue);
            [DllImport(LibraryName, EntryPoint = "Discord_DiscordClientGuildVoiceMember_SetUsername", CallingConvention = CallingConvention.Cdecl)]
            public static extern void SetUsername(DiscordClientGuildVoiceMember* self, Discord_String value);
            /// <summary>
            /// The only member getter that returns a bool together with the text, so callers read
            /// the two together instead of trusting returnValue alone.
            /// </summary>
            [DllImport(LibraryName, EntryPoint = "Discord_DiscordClientGuildVoiceMember_AvatarHash", CallingConvention = CallingConvention.Cdecl)]
            [return: MarshalAs(UnmanagedType.I1)]
            public static extern bool AvatarHash(DiscordClientGuildVoiceMember* self, Discord_String* returnValue);
            /// <summary>
            /// Each bool here is marshaled as a single byte (I1) to match a one-byte C bool; the
            /// default P/Invoke bool is the four-byte Win32 BOOL, which would read stray upper
            /// bytes.
            /// </summary>
            [DllImport(LibraryName, EntryPoint = "Discord_DiscordClientGuildVoiceMember_Mute", CallingConvention = CallingConvention.Cdecl)]
            [return: MarshalAs(UnmanagedType.I1)]
            public static extern bool Mute(DiscordClientGuildVoiceMember* self);
            [DllImport(LibraryName, EntryPoint = "Discord_DiscordClientGuildVoiceMember_SetMute", CallingConvention = CallingConvention.Cdecl)]
            public static extern void SetMute(DiscordClientGuildVoiceMember* self, [MarshalAs(UnmanagedType.I1)] bool value);
            [DllImport(LibraryName, EntryPoint = "Discord_DiscordClientGuildVoiceMember_Deaf", CallingConvention = CallingConvention.Cdecl)]
            [return: MarshalAs(UnmanagedType.I1)]
            public static extern bool Deaf(DiscordClientGuildVoiceMember* self);
            [DllImport(LibraryName, EntryPoint = "Discord_DiscordClientGuildVoiceMember_SetDeaf", CallingConvention = CallingConvention.Cdecl)]
            public static extern void SetDeaf(DiscordClientGuildVoiceMember* self, [MarshalAs(UnmanagedType.I1)] bool value);
            [DllImport(LibraryName, EntryPoint = "Discord_DiscordClientGuildVoiceMember_SelfMute", CallingConvention = CallingConvention.Cdecl)]
            [return: MarshalAs(UnmanagedType.I1)]
            public static extern bool SelfMute(DiscordClientGuildVoiceMember* self);
            [DllImport(LibraryName, EntryPoint = "Discord_DiscordClientGuildVoiceMember_SetSelfMute", CallingConvention = CallingConvention.Cdecl)]
            public static extern void SetSelfMute(DiscordClientGuildVoiceMember* self, [MarshalAs(UnmanagedType.I1)] bool value);
            [DllImport(LibraryName, EntryPoint = "Discord_DiscordClientGuildVoiceMember_SelfDeaf", CallingConvention = CallingConvention.Cdecl)]
            [return: MarshalAs(UnmanagedType.I1)]
            public static extern bool SelfDeaf(DiscordClientGuildVoiceMember* self);
            [DllImport(LibraryName, EntryPoint = "Discord_DiscordClientGuildVoiceMember_SetSelfDeaf", CallingConvention = CallingConvention.Cdecl)]
            public static extern void SetSelfDeaf(DiscordClientGuildVoiceMember* self, [MarshalAs(UnmanagedType.I1)] bool value);
            /// <summary>
            /// Returns the int-backed managed enum directly, so the native value 0 maps to
            /// NotSpeaking and 1 to Speaking; any other value arrives as an unnamed enum value.
            /// </summary>
            [DllImport(LibraryName, EntryPoint = "Discord_DiscordClientGuildVoiceMember_Speaking", CallingConvention = CallingConvention.Cdecl)]
            public static extern DiscordClientGuildVoiceSpeakingState Speaking(DiscordClientGuildVoiceMember* self);
            [DllImport(LibraryName, EntryPoint = "Discord_DiscordClientGuildVoiceMember_SetSpeaking", CallingConvention = CallingConvention.Cdecl)]
            public static extern void SetSpeaking(DiscordClientGuildVoiceMember* self, DiscordClientGuildVoiceSpeakingState value);
        }

        /// <summary>
        /// Handle for one guild voice channel's state: its members, its channel handle, and two
        /// flags. No Init is declared here, so a snapshot comes from the library or from Clone.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct DiscordClientGuildVoiceSnapshot
        {
            public IntPtr opaque;

            [DllImport(LibraryName, EntryPoint = "Discord_DiscordClientGuildVoiceSnapshot_Drop", CallingConvention = CallingConvention.Cdecl)]
            public static extern void Drop(DiscordClientGuildVoiceSnapshot* self);
            [DllImport(LibraryName, EntryPoint = "Discord_DiscordClientGuildVoiceSnapshot_Clone", CallingConvention = CallingConvention.Cdecl)]
            public static extern void Clone(DiscordClientGuildVoiceSnapshot* self, DiscordClientGuildVoiceSnapshot* other);
            /// <summary>
            /// Fills a span over the snapshot's members; no Drop or free is declared for the span
            /// itself.
            /// </summary>
            [DllImport(LibraryName, EntryPoint = "Discord_DiscordClientGuildVoiceSnapshot_Members", CallingConvention = CallingConvention.Cdecl)]
            public static extern void Members(DiscordClientGuildVoiceSnapshot* self, Discord_DiscordClientGuildVoiceMemberSpan* returnValue);
            /// <summary>
            /// GuildChannel here means the nested handle struct, not the managed wrapper of the
            /// same name, because the nested type wins name lookup inside NativeMethods.
            /// </summary>
            [DllImport(LibraryName, EntryPoint = "Discord_DiscordClientGuildVoiceSnapshot_Channel", CallingConvention = CallingConvention.Cdecl)]
            public static extern void Channel(DiscordClientGuildVoiceSnapshot* self, GuildChannel* returnValue);
            [DllImport(LibraryName, EntryPoint = "Discord_DiscordClientGuildVoiceSnapshot_SetChannel", CallingConvention = CallingConvention.Cdecl)]
            public static extern void SetChannel(DiscordClientGuildVoiceSnapshot* self, GuildChannel* value);
            [DllImport(LibraryName, EntryPoint = "Discord_DiscordClientGuildVoiceSnapshot_Selected", CallingConvention = CallingConvention.Cdecl)]
            [return: MarshalAs(UnmanagedType.I1)]
            public static extern bool Selected(DiscordClientGuildVoiceSnapshot* self);
            [DllImport(LibraryName, EntryPoint = "Discord_DiscordClientGuildVoiceSnapshot_SetSelected", CallingConvention = CallingConvention.Cdecl)]
            public static extern void SetSelected(DiscordClientGuildVoiceSnapshot* self, [MarshalAs(UnmanagedType.I1)] bool value);
            [DllImport(LibraryName, EntryPoint = "Discord_DiscordClientGuildVoiceSnapshot_SpeakingAvailable", CallingConvention = CallingConvention.Cdecl)]
            [return: MarshalAs(UnmanagedType.I1)]
            public static extern bool SpeakingAvailable(DiscordClientGuildVoiceSnapshot* self);
            [DllImport(LibraryName, EntryPoint = "Discord_DiscordClientGuildVoiceSnapshot_SetSpeakingAvailable", CallingConvention = CallingConvention.Cdecl)]
            public static extern void SetSpeakingAvailable(DiscordClientGuildVoiceSnapshot* self, [MarshalAs(UnmanagedType.I1)] bool value);
        }

        /// <summary>
        /// A read-only handle; only its two 64-bit ids can be read, and nothing can be set.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct UserMessageSummary
        {
            public IntPtr opaque;

            [DllImport(LibraryName, EntryPoint = "Discord_UserMessageSummary_Drop", CallingConvention = CallingConvention.Cdecl)]
            public static extern void Drop(UserMessageSummary* self);
            [DllImport(LibraryName, EntryPoint = "Discord_UserMessageSummary_Clone", CallingConvention = CallingConvention.Cdecl)]
            public static extern void Clone(UserMessageSummary* self, UserMessageSummary* other);
            [DllImport(LibraryName, EntryPoint = "Discord_UserMessageSummary_LastMessageId", CallingConvention = CallingConvention.Cdecl)]
            public static extern ulong LastMessageId(UserMessageSummary* self);
            [DllImport(LibraryName, EntryPoint = "Discord_UserMessageSummary_UserId", CallingConvention = CallingConvention.Cdecl)]
            public static extern ulong UserId(UserMessageSummary* self);
        }

        /// <summary>
        /// Only Drop is declared; the managed GuildChannel wrapper calls it once, either from
        /// Dispose or from its finalizer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct GuildChannel
        {
            public IntPtr opaque;

            [DllImport(LibraryName, EntryPoint = "Discord_GuildChannel_Drop", CallingConvention = CallingConvention.Cdecl)]
            public static extern void Drop(GuildChannel* self);
        }

        /// <summary>
        /// The signature the library calls to release the userData passed along with a callback.
        /// The delegate instance behind it must stay reachable for as long as the library may call
        /// it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void Discord_FreeFn(void* ptr);

        /// <summary>
        /// Runs pending native callbacks, such as UpdateRichPresence answers, on the thread that
        /// calls it; the backend calls it under its lock on a 100 ms timer.
        /// </summary>
        [DllImport(LibraryName, EntryPoint = "Discord_RunCallbacks", CallingConvention = CallingConvention.Cdecl)]
        public static extern void Discord_RunCallbacks();

        /// <summary>
        /// Outcome of an asynchronous client call, handed to a callback by pointer; that callback
        /// reads Successful and, on failure, Error, before it drops the result.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ClientResult
        {
            public IntPtr opaque;

            [DllImport(LibraryName, EntryPoint = "Discord_ClientResult_Drop", CallingConvention = CallingConvention.Cdecl)]
            public static extern void Drop(ClientResult* self);
            [DllImport(LibraryName, EntryPoint = "Discord_ClientResult_Successful", CallingConvention = CallingConvention.Cdecl)]
            [return: MarshalAs(UnmanagedType.I1)]
            public static extern bool Successful(ClientResult* self);
            /// <summary>
            /// Writes the error text into returnValue; the backend copies size bytes as UTF-8 and
            /// then releases ptr with Discord_Free.
            /// </summary>
            [DllImport(LibraryName, EntryPoint = "Discord_ClientResult_Error", CallingConvention = CallingConvention.Cdecl)]
            public static extern void Error(ClientResult* self, Discord_String* returnValue);
        }

        /// <summary>
        /// A button's label and URL cross by value with no null case, so both are always set, and
        /// an empty text arrives as size 0.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ActivityButton
        {
            public IntPtr opaque;

            [DllImport(LibraryName, EntryPoint = "Discord_ActivityButton_Init", CallingConvention = CallingConvention.Cdecl)]
            public static extern void Init(ActivityButton* self);
            [DllImport(LibraryName, EntryPoint = "Discord_ActivityButton_Drop", CallingConvention = CallingConvention.Cdecl)]
            public static extern void Drop(ActivityButton* self);
            [DllImport(LibraryName, EntryPoint = "Discord_ActivityButton_SetLabel", CallingConvention = CallingConvention.Cdecl)]
            public static extern void SetLabel(ActivityButton* self, Discord_String value);
            [DllImport(LibraryName, EntryPoint = "Discord_ActivityButton_SetUrl", CallingConvention = CallingConvention.Cdecl)]
            public static extern void SetUrl(ActivityButton* self, Discord_String value);
        }

        /// <summary>
        /// The asset texts are optional in the SDK: they cross as Discord_String*, where null leaves
        /// the field unset.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ActivityAssets
        {
            public IntPtr opaque;

            [DllImport(LibraryName, EntryPoint = "Discord_ActivityAssets_Init", CallingConvention = CallingConvention.Cdecl)]
            public static extern void Init(ActivityAssets* self);
            [DllImport(LibraryName, EntryPoint = "Discord_ActivityAssets_Drop", CallingConvention = CallingConvention.Cdecl)]
            public static extern void Drop(ActivityAssets* self);
            /// <summary>
            /// The setters take a pointer so that a field can be left out; the backend skips the
            /// call entirely for null or empty text, which leaves that image or text unset.
            /// </summary>
            [DllImport(LibraryName, EntryPoint = "Discord_ActivityAssets_SetLargeImage", CallingConvention = CallingConvention.Cdecl)]
            public static extern void SetLargeImage(ActivityAssets* self, Discord_String* value);
            [DllImport(LibraryName, EntryPoint = "Discord_ActivityAssets_SetLargeText", CallingConvention = CallingConvention.Cdecl)]
            public static extern void SetLargeText(ActivityAssets* self, Discord_String* value);
            [DllImport(LibraryName, EntryPoint = "Discord_ActivityAssets_SetLargeUrl", CallingConvention = CallingConvention.Cdecl)]
            public static extern void SetLargeUrl(ActivityAssets* self, Discord_String* value);
            [DllImport(LibraryName, EntryPoint = "Discord_ActivityAssets_SetSmallImage", CallingConvention = CallingConvention.Cdecl)]
            public static extern void SetSmallImage(ActivityAssets* self, Discord_String* value);
            [DllImport(LibraryName, EntryPoint = "Discord_ActivityAssets_SetSmallText", CallingConvention = CallingConvention.Cdecl)]
            public static extern void SetSmallText(ActivityAssets* self, Discord_String* value);
            [DllImport(LibraryName, EntryPoint = "Discord_ActivityAssets_SetSmallUrl", CallingConvention = CallingConvention.Cdecl)]
            public static extern void SetSmallUrl(ActivityAssets* self, Discord_String* value);
        }

        /// <summary>
        /// Only the start time can be set here; the backend drops this struct right after
        /// SetTimestamps has taken it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ActivityTimestamps
        {
            public IntPtr opaque;

            [DllImport(LibraryName, EntryPoint = "Discord_ActivityTimestamps_Init", CallingConvention = CallingConvention.Cdecl)]
            public static extern void Init(ActivityTimestamps* self);
            [DllImport(LibraryName, EntryPoint = "Discord_ActivityTimestamps_Drop", CallingConvention = CallingConvention.Cdecl)]
            public static extern void Drop(ActivityTimestamps* self);
            /// <summary>Unix time in milliseconds.</summary>
            [DllImport(LibraryName, EntryPoint = "Discord_ActivityTimestamps_SetStart", CallingConvention = CallingConvention.Cdecl)]
            public static extern void SetStart(ActivityTimestamps* self, ulong value);
        }

        /// <summary>
        /// The activity type and status display type are C enums, passed as int (0 is Playing and
        /// Name). The optional fields cross by pointer, where null leaves the field unset; the
        /// setters copy what they are given.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct Activity
        {
            public IntPtr opaque;

            [DllImport(LibraryName, EntryPoint = "Discord_Activity_Init", CallingConvention = CallingConvention.Cdecl)]
            public static extern void Init(Activity* self);
            [DllImport(LibraryName, EntryPoint = "Discord_Activity_Drop", CallingConvention = CallingConvention.Cdecl)]
            public static extern void Drop(Activity* self);
            [DllImport(LibraryName, EntryPoint = "Discord_Activity_SetType", CallingConvention = CallingConvention.Cdecl)]
            public static extern void SetType(Activity* self, int value);
            /// <summary>
            /// Takes int* rather than int because the field is optional; the backend passes the
            /// address of a local copy, which only has to outlive this call.
            /// </summary>
            [DllImport(LibraryName, EntryPoint = "Discord_Activity_SetStatusDisplayType", CallingConvention = CallingConvention.Cdecl)]
            public static extern void SetStatusDisplayType(Activity* self, int* value);
            [DllImport(LibraryName, EntryPoint = "Discord_Activity_SetDetails", CallingConvention = CallingConvention.Cdecl)]
            public static extern void SetDetails(Activity* self, Discord_String* value);
            [DllImport(LibraryName, EntryPoint = "Discord_Activity_SetDetailsUrl", CallingConvention = CallingConvention.Cdecl)]
            public static extern void SetDetailsUrl(Activity* self, Discord_String* value);
            [DllImport(LibraryName, EntryPoint = "Discord_Activity_SetState", CallingConvention = CallingConvention.Cdecl)]
            public static extern void SetState(Activity* self, Discord_String* value);
            [DllImport(LibraryName, EntryPoint = "Discord_Activity_SetStateUrl", CallingConvention = CallingConvention.Cdecl)]
            public static extern void SetStateUrl(Activity* self, Discord_String* value);
            /// <summary>
            /// Assets, timestamps and buttons are each passed by address and then dropped by the
            /// caller right after the call, because the setters copy what they are given.
            /// </summary>
            [DllImport(LibraryName, EntryPoint = "Discord_Activity_SetAssets", CallingConvention = CallingConvention.Cdecl)]
            public static extern void SetAssets(Activity* self, ActivityAssets* value);
            [DllImport(LibraryName, EntryPoint = "Discord_Activity_SetTimestamps", CallingConvention = CallingConvention.Cdecl)]
            public static extern void SetTimestamps(Activity* self, ActivityTimestamps* value);
            [DllImport(LibraryName, EntryPoint = "Discord_Activity_AddButton", CallingConvention = CallingConvention.Cdecl)]
            public static extern void AddButton(Activity* self, ActivityButton* value);
        }

        /// <summary>
        /// The backend holds one client for its lifetime: Init, then SetApplicationId, then any
        /// number of UpdateRichPresence and ClearRichPresence calls, and finally Drop.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct Client
        {
            public IntPtr opaque;

            /// <summary>
            /// Runs inside Discord_RunCallbacks with the update's result, which the callee owns
            /// and drops, and the userData given to UpdateRichPresence.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            public delegate void UpdateRichPresenceCallback(ClientResult* result, void* userData);

            [DllImport(LibraryName, EntryPoint = "Discord_Client_Init", CallingConvention = CallingConvention.Cdecl)]
            public static extern void Init(Client* self);
            [DllImport(LibraryName, EntryPoint = "Discord_Client_Drop", CallingConvention = CallingConvention.Cdecl)]
            public static extern void Drop(Client* self);
            /// <summary>
            /// Takes the numeric application id; the backend parses it from text beforehand and
            /// never calls this with an unparsed value.
            /// </summary>
            [DllImport(LibraryName, EntryPoint = "Discord_Client_SetApplicationId", CallingConvention = CallingConvention.Cdecl)]
            public static extern void SetApplicationId(Client* self, ulong applicationId);
            /// <summary>
            /// The library calls userDataFree on userData once it no longer needs it, after the
            /// callback or when the client is dropped first.
            /// </summary>
            [DllImport(LibraryName, EntryPoint = "Discord_Client_UpdateRichPresence", CallingConvention = CallingConvention.Cdecl)]
            public static extern void UpdateRichPresence(Client* self, Activity* activity, UpdateRichPresenceCallback callback, Discord_FreeFn userDataFree, void* userData);
            /// <summary>
            /// Declares no callback or userData, so clearing reports nothing back through
            /// Discord_RunCallbacks.
            /// </summary>
            [DllImport(LibraryName, EntryPoint = "Discord_Client_ClearRichPresence", CallingConvention = CallingConvention.Cdecl)]
            public static extern void ClearRichPresence(Client* self);
        }
    }
}
