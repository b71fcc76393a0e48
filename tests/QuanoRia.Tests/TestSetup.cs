using System.Runtime.CompilerServices;
using System.Text;
using QuanoRia.Stubs;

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

    /// <summary>
    /// One catalog stand-in for every test that searches or installs mods: the settings are
    /// process-wide, so all such tests share it and its projects.
    /// </summary>
    internal static class TestCatalog
    {
        internal const string CurseForgeApiKey = "test-curseforge-key";

        internal static readonly CatalogProject Sodium = new("Modrinth", "AANobbMI", "sodium", "Sodium", "mod", new[] { "1.21.4" }, "sodium-fabric-0.6.13+mc1.21.4.jar", Encoding.UTF8.GetBytes("sodium jar"));
        internal static readonly CatalogProject Complementary = new("Modrinth", "HVnmMxH1", "complementary-reimagined", "Complementary Reimagined", "shader", new[] { "1.21.1" }, "ComplementaryReimagined_r5.4.zip", Encoding.UTF8.GetBytes("shader zip"));
        internal static readonly CatalogProject Jei = new("CurseForge", "238222", "jei", "Just Enough Items", "mod", new[] { "1.21.4" }, "jei-1.21.4-fabric-20.1.jar", Encoding.UTF8.GetBytes("jei jar"));
        internal static readonly CatalogProject Unbound = new("CurseForge", "627557", "complementary-unbound", "Complementary Shaders - Unbound", "shader", new[] { "1.21.4" }, "ComplementaryUnbound_r5.4.zip", Encoding.UTF8.GetBytes("unbound zip"));

        private static readonly Lazy<CatalogServerStub> Server = new(() =>
        {
            var server = new CatalogServerStub(new[] { Sodium, Complementary, Jei, Unbound }, CurseForgeApiKey);
            Environment.SetEnvironmentVariable("PELSATROMC_MODRINTH_URL", server.ModrinthUrl);
            Environment.SetEnvironmentVariable("PELSATROMC_CURSEFORGE_URL", server.CurseForgeUrl);
            return server;
        });

        /// <summary>Starts the stand-in once and points both catalogs at it.</summary>
        internal static void Use() => _ = Server.Value;
    }
}
