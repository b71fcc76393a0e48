/*
 * Initialize parses the application id, creates the native client, and starts a timer that pumps
 * Discord_RunCallbacks every 100 ms. UpdateRichPresence builds a native activity from the managed
 * one, hands it over together with a GCHandle to this backend as userData, and then drops its own
 * activity. The library answers through the static OnUpdateRichPresence, which passes the outcome
 * to OnPresenceResult on the same backend. The outcomes are queued and raised as StatusChanged
 * after each pump, and Dispose marks the backend done, drops the client and stops the timer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using Discord.Sdk;

namespace QuanoRia.Services.DiscordSocial
{
    /// <summary>
    /// Presence through the native Discord Social SDK's client. The SDK answers inside
    /// Discord_RunCallbacks, which a timer calls; every native call is made under one lock.
    /// </summary>
    public unsafe class DiscordSocialSdkBackend : IDiscordSocialBackend
    {
        private const int CallbackIntervalMs = 100;
        /// <summary>Stack room for one encoded text; longer ones are allocated.</summary>
        private const int StringBufferSize = 1024;

        /// <summary>Kept in static fields so the delegates the library holds are never collected.</summary>
        private static readonly NativeMethods.Client.UpdateRichPresenceCallback UpdateCallback = OnUpdateRichPresence;
        private static readonly NativeMethods.Discord_FreeFn FreeUserDataCallback = FreeUserData;

        /// <summary>
        /// Guards _client, _hasClient, _results and _disposed; every native call in this class is
        /// made while it is held.
        /// </summary>
        private readonly object _nativeLock = new();
        /// <summary>Results gathered inside Discord_RunCallbacks, raised after the lock is released.</summary>
        private readonly List<(string Text, bool Ok)> _results = new();
        private NativeMethods.Client _client;
        /// <summary>
        /// Set as soon as Init returns, so Dispose still drops the client if SetApplicationId then
        /// throws.
        /// </summary>
        private bool _hasClient;
        private Timer? _timer;
        /// <summary>
        /// Volatile because the timer thread writes it through OnPresenceResult while other threads
        /// read IsReady without taking the lock.
        /// </summary>
        private volatile bool _isReady;
        private bool _disposed;

        public event Action<string, bool>? StatusChanged;

        /// <summary>True once Discord took the last presence update.</summary>
        public bool IsReady => _isReady;

        /// <summary>
        /// Creates the native client for the application. False on an id that is not a number or
        /// when the library or one of its functions is missing.
        /// </summary>
        public bool Initialize(string clientId)
        {
            // NumberStyles.None accepts digits only: "123" parses, while " 123", "+123", an empty
            // id, or a value above ulong.MaxValue returns false before any native call.
            if (!ulong.TryParse(clientId, NumberStyles.None, CultureInfo.InvariantCulture, out var applicationId))
                return false;

            try
            {
                lock (_nativeLock)
                {
                    NativeMethods.__Init();
                    fixed (NativeMethods.Client* clientPtr = &_client)
                    {
                        NativeMethods.Client.Init(clientPtr);
                        _hasClient = true;
                        NativeMethods.Client.SetApplicationId(clientPtr, applicationId);
                    }
                }
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                // Only a missing library or entry point counts as unavailable; any other exception
                // from the native calls propagates to the caller.
                return false;
            }

            // A due time of 0 runs the first pump at once on a pool thread; ticks can overlap, and
            // the lock keeps them in order.
            _timer = new Timer(_ => RunCallbacks(), null, 0, CallbackIntervalMs);
            return true;
        }

        public void UpdateRichPresence(DiscordActivity activity)
        {
            lock (_nativeLock)
            {
                // Calls made after Dispose or after a failed Initialize do nothing and raise no
                // status.
                if (_disposed || !_hasClient)
                    return;

                var nativeActivity = default(NativeMethods.Activity);
                // Init must come before FillActivity, whose setters write into this handle.
                NativeMethods.Activity.Init(&nativeActivity);
                FillActivity(&nativeActivity, activity);
                // Each call gets its own handle to this backend; the library frees it through
                // FreeUserData once the callback has run.
                var userData = GCHandle.ToIntPtr(GCHandle.Alloc(this));
                fixed (NativeMethods.Client* clientPtr = &_client)
                {
                    NativeMethods.Client.UpdateRichPresence(clientPtr, &nativeActivity, UpdateCallback, FreeUserDataCallback, (void*)userData);
                }
                // Dropped under the lock once the call has returned; the outcome comes later
                // through the callback and the GCHandle, not through this struct.
                NativeMethods.Activity.Drop(&nativeActivity);
            }
        }

        public void ClearRichPresence()
        {
            lock (_nativeLock)
            {
                if (_disposed || !_hasClient)
                    return;
                fixed (NativeMethods.Client* clientPtr = &_client)
                {
                    // Clearing produces no callback, so IsReady keeps its last value.
                    NativeMethods.Client.ClearRichPresence(clientPtr);
                }
            }
        }

        /// <summary>Copies the activity into the native one; each part is dropped once copied.</summary>
        private static void FillActivity(NativeMethods.Activity* target, DiscordActivity activity)
        {
            NativeMethods.Activity.SetType(target, (int)activity.Type);
            // The display type is optional on the native side, so a local copy is passed by
            // address and only needs to live for this call.
            var statusDisplay = (int)activity.StatusDisplay;
            NativeMethods.Activity.SetStatusDisplayType(target, &statusDisplay);
            // SetText skips null or empty text, so Details "" with State "In menu" sets only the
            // state.
            SetText(target, activity.Details, &NativeMethods.Activity.SetDetails);
            SetText(target, activity.DetailsUrl, &NativeMethods.Activity.SetDetailsUrl);
            SetText(target, activity.State, &NativeMethods.Activity.SetState);
            SetText(target, activity.StateUrl, &NativeMethods.Activity.SetStateUrl);

            // Native assets are built only when the managed activity has them, and they are
            // dropped here once SetAssets has taken them.
            if (activity.Assets is DiscordActivityAssets assets)
            {
                var nativeAssets = default(NativeMethods.ActivityAssets);
                NativeMethods.ActivityAssets.Init(&nativeAssets);
                SetText(&nativeAssets, assets.LargeImage, &NativeMethods.ActivityAssets.SetLargeImage);
                SetText(&nativeAssets, assets.LargeText, &NativeMethods.ActivityAssets.SetLargeText);
                SetText(&nativeAssets, assets.LargeUrl, &NativeMethods.ActivityAssets.SetLargeUrl);
                SetText(&nativeAssets, assets.SmallImage, &NativeMethods.ActivityAssets.SetSmallImage);
                SetText(&nativeAssets, assets.SmallText, &NativeMethods.ActivityAssets.SetSmallText);
                SetText(&nativeAssets, assets.SmallUrl, &NativeMethods.ActivityAssets.SetSmallUrl);
                NativeMethods.Activity.SetAssets(target, &nativeAssets);
                NativeMethods.ActivityAssets.Drop(&nativeAssets);
            }

            // Only a present start time adds timestamps; a null value leaves the activity without
            // any.
            if (activity.StartUnixMilliseconds is long start)
            {
                var timestamps = default(NativeMethods.ActivityTimestamps);
                NativeMethods.ActivityTimestamps.Init(&timestamps);
                NativeMethods.ActivityTimestamps.SetStart(&timestamps, (ulong)start);
                NativeMethods.Activity.SetTimestamps(target, &timestamps);
                NativeMethods.ActivityTimestamps.Drop(&timestamps);
            }

            // Buttons are added in list order, and an empty list adds none.
            foreach (var (label, url) in activity.Buttons)
            {
                var button = default(NativeMethods.ActivityButton);
                NativeMethods.ActivityButton.Init(&button);
                // Label and URL always reach the library, even when empty, because a null or empty
                // text is encoded as size 0.
                SetRequiredText(&button, label, &NativeMethods.ActivityButton.SetLabel);
                SetRequiredText(&button, url, &NativeMethods.ActivityButton.SetUrl);
                NativeMethods.Activity.AddButton(target, &button);
                NativeMethods.ActivityButton.Drop(&button);
            }
        }

        /// <summary>Sets an optional text; an empty one leaves the field unset.</summary>
        private static void SetText<T>(T* self, string? value, delegate*<T*, NativeMethods.Discord_String*, void> setter)
            where T : unmanaged
        {
            if (string.IsNullOrEmpty(value))
                return;
            // Each call gets its own 1024-byte stack buffer. A text whose UTF-8 form is longer,
            // for example 1500 bytes, goes to allocated memory, which is freed after the setter
            // returns.
            byte* buffer = stackalloc byte[StringBufferSize];
            int used = 0;
            NativeMethods.Discord_String nativeValue;
            bool allocated = NativeMethods.__InitStringLocal(buffer, &used, StringBufferSize, &nativeValue, value);
            setter(self, &nativeValue);
            NativeMethods.__FreeLocalString(&nativeValue, allocated);
        }

        private static void SetRequiredText<T>(T* self, string value, delegate*<T*, NativeMethods.Discord_String, void> setter)
            where T : unmanaged
        {
            byte* buffer = stackalloc byte[StringBufferSize];
            int used = 0;
            NativeMethods.Discord_String nativeValue;
            bool allocated = NativeMethods.__InitStringLocal(buffer, &used, StringBufferSize, &nativeValue, value);
            setter(self, nativeValue);
            NativeMethods.__FreeLocalString(&nativeValue, allocated);
        }

        /// <summary>Lets the library answer; the results its callbacks gathered are raised afterwards.</summary>
        private void RunCallbacks()
        {
            (string Text, bool Ok)[] results;
            // Pumping and draining happen under one lock, so no outcome a callback adds is lost
            // between the copy and the clear.
            lock (_nativeLock)
            {
                if (_disposed)
                    return;
                // Callbacks run on this thread while the lock is held and append to _results,
                // which therefore needs no lock of its own.
                NativeMethods.Discord_RunCallbacks();
                results = _results.ToArray();
                _results.Clear();
            }

            // Raised outside the lock: the window's handler waits on its own thread.
            foreach (var (text, ok) in results)
                StatusChanged?.Invoke(text, ok);
        }

        /// <summary>Runs inside Discord_RunCallbacks, so under _nativeLock on the timer's thread.</summary>
        private void OnPresenceResult(bool ok, string error)
        {
            // Tracks only the latest answer, so a failure that follows a success sets IsReady back
            // to false.
            _isReady = ok;
            _results.Add(ok
                ? ("Bağlandı • Discord Social SDK", true)
                : ($"Discord durumu güncellenemedi: {error}", false));
        }

        /// <summary>
        /// Static because the library calls a plain function pointer; the backend instance is
        /// recovered from userData.
        /// </summary>
        [AOT.MonoPInvokeCallback(typeof(NativeMethods.Client.UpdateRichPresenceCallback))]
        private static void OnUpdateRichPresence(NativeMethods.ClientResult* result, void* userData)
        {
            var ok = NativeMethods.ClientResult.Successful(result);
            var error = string.Empty;
            if (!ok)
            {
                var nativeError = default(NativeMethods.Discord_String);
                NativeMethods.ClientResult.Error(result, &nativeError);
                // Copies exactly size bytes as UTF-8, since the text has no terminator, and does
                // so before the native bytes are freed.
                error = Marshal.PtrToStringUTF8((nint)nativeError.ptr, (int)nativeError.size);
                NativeMethods.Discord_Free(nativeError.ptr);
            }
            // The result belongs to this callback, so it is dropped once both of its fields have
            // been read.
            NativeMethods.ClientResult.Drop(result);

            // The handle keeps the backend reachable until FreeUserData runs, so the outcome
            // reaches the instance that asked for the update.
            if (GCHandle.FromIntPtr((IntPtr)userData).Target is DiscordSocialSdkBackend backend)
                backend.OnPresenceResult(ok, error);
        }

        [AOT.MonoPInvokeCallback(typeof(NativeMethods.Discord_FreeFn))]
        private static void FreeUserData(void* userData)
        {
            // Frees the handle allocated for one update; the library calls this once for each
            // handle, after the callback has run or when the client is dropped.
            GCHandle.FromIntPtr((IntPtr)userData).Free();
        }

        /// <summary>Stops the timer and drops the client; the library frees any pending userData.</summary>
        public void Dispose()
        {
            Timer? timer;
            lock (_nativeLock)
            {
                if (_disposed)
                    return;
                // Set first, so a tick already waiting on the lock returns without pumping a
                // client that has been dropped.
                _disposed = true;
                _isReady = false;
                timer = _timer;
                _timer = null;
                if (_hasClient)
                {
                    fixed (NativeMethods.Client* clientPtr = &_client)
                    {
                        NativeMethods.Client.Drop(clientPtr);
                    }
                    _hasClient = false;
                }
            }
            // Disposed outside the lock so that a tick blocked on the lock can finish; that tick
            // then sees _disposed and returns.
            timer?.Dispose();
        }
    }
}
