using System;
using System.IO;
using System.Runtime.InteropServices;
using Discord.Sdk;

namespace QuanoRia.Services.DiscordSocial
{
    /// <summary>Tells whether the native Discord Social SDK library can be loaded here.</summary>
    public static class DiscordSocialSdkNativeBridge
    {
        private static readonly Lazy<bool> _isAvailable = new(Probe);

        /// <summary>The answer is found once and kept: the library does not come or go while running.</summary>
        public static bool ProbeNativeSdk() => _isAvailable.Value;

        /// <summary>
        /// Tries the library by name the way DllImport looks for it, then as the file next to the
        /// app (a single-file app's base directory is not the assembly's).
        /// </summary>
        private static bool Probe()
        {
            if (NativeLibrary.TryLoad(NativeMethods.LibraryName, typeof(DiscordSocialSdkNativeBridge).Assembly, null, out _))
                return true;
            var besideApp = Path.Combine(AppContext.BaseDirectory, NativeMethods.LibraryName + ".dll");
            return NativeLibrary.TryLoad(besideApp, out _);
        }
    }
}
