using System.Runtime.CompilerServices;

namespace QuanoRia.Tests
{
    internal static class TestSetup
    {
        /// <summary>
        /// ConfigService keeps its settings under the roaming AppData folder, which on Linux follows
        /// XDG_CONFIG_HOME. Pointing it at a temporary folder before any test runs keeps the tests
        /// off the user's own settings.
        /// </summary>
        [ModuleInitializer]
        internal static void Init()
        {
            var dir = Path.Combine(Path.GetTempPath(), "quanoria-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        }
    }
}
