/*
 * Exercises PerformanceOptimizerService against a throwaway game directory under the system temp
 * folder. Each test builds only the folders it needs (config, mods, shaderpacks) with Touch, calls
 * the service, then reads the files back or checks the state written onto the default mod and
 * shader items. Item state only changes through a Refresh call, so after ToggleCuratedMod renames
 * files the test refreshes again before asserting. Dispose deletes the whole tree after each test.
 */
using QuanoRia.Services;
using Xunit;

namespace QuanoRia.Tests
{
    public class PerformanceOptimizerTests : IDisposable
    {
        /// <summary>
        /// The GUID in "N" format makes the folder name unique, and xUnit builds a new class
        /// instance per test, so no two tests share a directory.
        /// </summary>
        private readonly string _gameDir = Path.Combine(Path.GetTempPath(), "quanoria-perf-" + Guid.NewGuid().ToString("N"));
        private readonly PerformanceOptimizerService _service = new PerformanceOptimizerService();

        public void Dispose()
        {
            // Recursive delete, because tests leave nested config, mods and shaderpacks folders
            // behind; the existence check covers tests that never created the root.
            if (Directory.Exists(_gameDir)) Directory.Delete(_gameDir, true);
        }

        /// <summary>
        /// Creates the folder if needed and writes a one-character placeholder, returning the full
        /// path so callers can overwrite the content or compare paths later.
        /// </summary>
        private string Touch(string folder, string name)
        {
            string dir = Path.Combine(_gameDir, folder);
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, "x");
            return path;
        }

        private string[] IrisLines() => File.ReadAllLines(Path.Combine(_gameDir, "config", "iris.properties"));

        [Fact]
        public void ApplyIrisShaderConfig_SetsThePackAndKeepsOtherKeys_EmptyNameTurnsShadersOff()
        {
            // The file starts with a comment line, an unrelated key and shaders switched off, so
            // the asserts below can tell a rewrite that preserves lines from one that replaces the
            // file.
            File.WriteAllLines(Touch("config", "iris.properties"), new[] { "#Iris settings", "maxShadowRenderDistance=32", "enableShaders=false" });

            PerformanceOptimizerService.ApplyIrisShaderConfig(_gameDir, "ComplementaryReimagined_r5.4.zip");

            var lines = IrisLines();
            Assert.Contains("shaderPack=ComplementaryReimagined_r5.4.zip", lines);
            // Assert.Single proves the old enableShaders=false line was replaced rather than a
            // second key appended.
            Assert.Equal("enableShaders=true", Assert.Single(lines, l => l.StartsWith("enableShaders")));
            Assert.Contains("maxShadowRenderDistance=32", lines);
            Assert.Contains("#Iris settings", lines);

            // An empty pack name switches shaders off while the unrelated key still survives.
            PerformanceOptimizerService.ApplyIrisShaderConfig(_gameDir, "");

            lines = IrisLines();
            Assert.Equal("enableShaders=false", Assert.Single(lines, l => l.StartsWith("enableShaders")));
            Assert.Contains("maxShadowRenderDistance=32", lines);
        }

        [Fact]
        public void ApplyIrisShaderConfig_CreatesTheFile_AndEscapesNonAsciiNames()
        {
            // No iris.properties exists yet, so this also checks that the call creates the config
            // folder and file.
            PerformanceOptimizerService.ApplyIrisShaderConfig(_gameDir, "Gölge.zip");

            Assert.Contains("shaderPack=G\\u00f6lge.zip", IrisLines());
        }

        [Fact]
        public void GetJvmFlagsForProfile_GivesEachProfileItsG1Flags()
        {
            string maxFps = PerformanceOptimizerService.GetJvmFlagsForProfile("MaxFps", 4096);
            string ultra = PerformanceOptimizerService.GetJvmFlagsForProfile("UltraShader", 4096);

            // The trailing space after the MaxGCPauseMillis flag and at the end of the string is
            // part of what the test pins, so flag strings must keep it.
            Assert.Contains("-XX:MaxGCPauseMillis=30 ", maxFps);
            Assert.EndsWith(" ", maxFps);
            Assert.Contains("-XX:+UseG1GC", ultra);
            Assert.DoesNotContain("MaxGCPauseMillis=30 ", ultra);
            // The second argument sets region size: 4096 gives 8M (checked on the next assert) and
            // 16384 gives 16M.
            Assert.Contains("-XX:G1HeapRegionSize=16M", PerformanceOptimizerService.GetJvmFlagsForProfile("MaxFps", 16384));
            Assert.Contains("-XX:G1HeapRegionSize=8M", maxFps);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("")]
        [InlineData("Turbo")]
        public void GetJvmFlagsForProfile_UnknownProfileFallsBackToMaxFps(string? profile)
        {
            // Null, empty and unrecognised names all give exactly the MaxFps flags at the same RAM
            // value and the MaxFps display label; the null-forgiving operator passes null through
            // the non-nullable parameter.
            Assert.Equal(PerformanceOptimizerService.GetJvmFlagsForProfile("MaxFps", 6144), PerformanceOptimizerService.GetJvmFlagsForProfile(profile!, 6144));
            Assert.Equal("Maks. FPS", PerformanceOptimizerService.GetProfileDisplayName(profile!));
        }

        [Fact]
        public void RefreshBoostModStates_FindsJarsByPrefix_AndToggleRenamesThem()
        {
            // The sodium-extra file also starts with "sodium", yet the asserts expect the sodium
            // item to resolve to the enabled jar and every other item to stay uninstalled.
            string sodium = Touch("mods", "sodium-fabric-0.6.13+mc1.21.4.jar");
            Touch("mods", "sodium-extra-fabric-0.6.1+mc1.21.4.jar.disabled");
            // A ".jar.disabled" file still counts as installed but reports IsEnabled false.
            string ferrite = Touch("mods", "ferritecore-7.1.1-fabric.jar.disabled");
            var mods = PerformanceOptimizerService.CreateDefaultBoostMods();
            var sodiumMod = mods.Single(m => m.Slug == "sodium");
            var ferriteMod = mods.Single(m => m.Slug == "ferrite-core");

            _service.RefreshBoostModStates(mods, _gameDir);

            Assert.True(sodiumMod.IsInstalled && sodiumMod.IsEnabled);
            Assert.Equal(sodium, sodiumMod.InstalledFilePath);
            Assert.True(ferriteMod.IsInstalled);
            Assert.False(ferriteMod.IsEnabled);
            Assert.All(mods.Where(m => m != sodiumMod && m != ferriteMod), m => Assert.False(m.IsInstalled));

            // Toggling renames on disk: the enabled jar gains ".disabled", the disabled one loses
            // it, and the refresh that follows reads the new names.
            _service.ToggleCuratedMod(sodiumMod);
            _service.ToggleCuratedMod(ferriteMod);
            _service.RefreshBoostModStates(mods, _gameDir);

            Assert.False(sodiumMod.IsEnabled);
            Assert.Equal(sodium + ".disabled", sodiumMod.InstalledFilePath);
            Assert.True(ferriteMod.IsEnabled);
            // The range operator strips the ".disabled" suffix to get the expected re-enabled
            // path.
            Assert.Equal(ferrite[..^".disabled".Length], ferriteMod.InstalledFilePath);
            Assert.True(File.Exists(ferriteMod.InstalledFilePath));
        }

        [Fact]
        public void RefreshShaderStates_FindsZipsAndFolders_PreferringTheActivePack()
        {
            // Two versions of one pack, a non-pack text file and a bare folder cover the matching
            // cases: zips and folders count, readme.txt does not.
            Touch("shaderpacks", "BSL_v10.0.zip");
            Touch("shaderpacks", "ComplementaryReimagined_r5.3.zip");
            Touch("shaderpacks", "ComplementaryReimagined_r5.4.zip");
            Touch("shaderpacks", "readme.txt");
            Directory.CreateDirectory(Path.Combine(_gameDir, "shaderpacks", "MyPack"));
            var shaders = PerformanceOptimizerService.CreateDefaultShaders();

            _service.RefreshShaderStates(shaders, _gameDir, "ComplementaryReimagined_r5.4.zip");

            // The installed list is expected in this sorted order, with the folder listed by name
            // alone.
            Assert.Equal(new[] { "BSL_v10.0.zip", "ComplementaryReimagined_r5.3.zip", "ComplementaryReimagined_r5.4.zip", "MyPack" }, _service.GetInstalledShaderFiles(_gameDir));
            // Both r5.3 and r5.4 match this item; the active pack name passed to the refresh
            // decides which one is reported.
            Assert.Equal("ComplementaryReimagined_r5.4.zip", shaders.Single(s => s.Slug == "complementary-reimagined").InstalledFileName);
            Assert.Equal("BSL_v10.0.zip", shaders.Single(s => s.Slug == "bsl-shaders").InstalledFileName);
        }

        [Fact]
        public async Task InstallCuratedModAndShader_DownloadFromModrinth_AndMarkTheItems()
        {
            // The expected file name and bytes below are read from TestCatalog, so the assertions
            // track its entries rather than literals.
            TestCatalog.Use();
            var sodium = PerformanceOptimizerService.CreateDefaultBoostMods().Single(m => m.Slug == "sodium");
            var complementary = PerformanceOptimizerService.CreateDefaultShaders().Single(s => s.Slug == "complementary-reimagined");

            Assert.True(await _service.InstallCuratedModAsync(sodium, _gameDir));
            // The mod install reports success as a bool, while the shader install returns the file
            // name it saved.
            Assert.Equal(TestCatalog.Complementary.FileName, await _service.InstallCuratedShaderAsync(complementary, _gameDir));

            Assert.True(sodium.IsInstalled && sodium.IsEnabled);
            Assert.Equal(TestCatalog.Sodium.Bytes, File.ReadAllBytes(sodium.InstalledFilePath));
            Assert.True(complementary.IsInstalled);
            Assert.Equal(TestCatalog.Complementary.FileName, complementary.InstalledFileName);
            Assert.True(File.Exists(Path.Combine(_gameDir, "shaderpacks", complementary.InstalledFileName)));
        }

        [Fact]
        public void DetectHardwareInfo_RecommendsRamWithinThePageSlider()
        {
            // Runs against the real machine, so only relationships between the fields are
            // asserted, never fixed values.
            var info = PerformanceOptimizerService.DetectHardwareInfo();

            // Upper bound worked through: 16 GB total gives 14, 8 GB gives 6, 4 GB clamps up to 4,
            // and 64 GB clamps down to 24.
            Assert.InRange(info.RecommendedRamGb, 2, Math.Clamp(info.TotalRamGb - 2, 4, 24));
            Assert.Equal(PerformanceOptimizerService.GetProfileDisplayName(info.RecommendedProfile), info.RecommendedProfileLabel);
            Assert.Contains(info.CpuName, info.SummaryLine);
        }
    }
}
