/*
 * Exercises ModManagerService on a fresh temporary game folder per test, with mods and shaderpacks
 * subfolders that Dispose removes again. Listing, toggling, deleting and installed-status checks
 * work on files alone, while searching and installing use the catalog that TestCatalog.Use sets
 * up. Several tests chain calls the way the launcher window does. They check that state one call
 * leaves on a ModItem is put right by the next listing or status check.
 */
using QuanoRia.Models;
using QuanoRia.Services;
using Xunit;

namespace QuanoRia.Tests
{
    public class ModManagerTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps test classes running in parallel, and leftovers of earlier
        /// runs, from sharing a folder.
        /// </summary>
        private readonly string _gameDir = Path.Combine(Path.GetTempPath(), "quanoria-mods-" + Guid.NewGuid().ToString("N"));
        private readonly ModManagerService _service = new ModManagerService();

        public ModManagerTests()
        {
            Directory.CreateDirectory(Path.Combine(_gameDir, "mods"));
            Directory.CreateDirectory(Path.Combine(_gameDir, "shaderpacks"));
        }

        public void Dispose()
        {
            Directory.Delete(_gameDir, true);
        }

        /// <summary>
        /// This writes a one-byte file, since only the name and folder matter to the service.
        /// </summary>
        private string Touch(string folder, string name)
        {
            string path = Path.Combine(_gameDir, folder, name);
            File.WriteAllText(path, "x");
            return path;
        }

        [Fact]
        public void GetInstalledItems_ListsEnabledAndDisabledModsAndShaderPacks()
        {
            Touch("mods", "sodium-fabric-0.6.13.jar");
            // The .disabled suffix marks a mod that is turned off, and the listing is expected to
            // drop the suffix from the display name.
            Touch("mods", "lithium-fabric-0.15.0.jar.disabled");
            Touch("shaderpacks", "BSL_v10.0.zip");

            var items = _service.GetInstalledItems(_gameDir);

            Assert.Equal(3, items.Count);
            var sodium = Assert.Single(items, i => i.DisplayName == "sodium-fabric-0.6.13.jar");
            Assert.True(sodium.IsEnabled);
            Assert.Equal("mod", sodium.ProjectType);
            var lithium = Assert.Single(items, i => i.DisplayName == "lithium-fabric-0.15.0.jar");
            Assert.False(lithium.IsEnabled);
            Assert.Equal("Devre Dışı", lithium.StatusText);
            var bsl = Assert.Single(items, i => i.DisplayName == "BSL_v10.0.zip");
            Assert.Equal("shader", bsl.ProjectType);
        }

        [Fact]
        public void ToggleAndDelete_ChangeTheFolderAsTheNextListingShows()
        {
            string jar = Touch("mods", "sodium-fabric-0.6.13.jar");
            var item = Assert.Single(_service.GetInstalledItems(_gameDir));

            // Toggling renames the file by adding or removing .disabled and updates the same
            // ModItem in place. The second toggle therefore works from the object the first one
            // changed.
            _service.ToggleItemEnabled(item);
            Assert.False(item.IsEnabled);
            Assert.False(File.Exists(jar));
            Assert.True(File.Exists(jar + ".disabled"));
            Assert.False(Assert.Single(_service.GetInstalledItems(_gameDir)).IsEnabled);

            _service.ToggleItemEnabled(item);
            Assert.True(item.IsEnabled);
            Assert.Equal(jar, item.FilePath);
            Assert.True(Assert.Single(_service.GetInstalledItems(_gameDir)).IsEnabled);

            // Deleting reports success, and the next listing is empty.
            Assert.True(_service.DeleteInstalledItem(item));
            Assert.Empty(_service.GetInstalledItems(_gameDir));
        }

        [Fact]
        public void CheckInstalledStatus_MarksItemsByFileInTheirFolder_AndUnmarksAfterDelete()
        {
            // A disabled file still counts as installed, and the test expects it to match the slug
            // even though the slug has a hyphen the file name lacks.
            Touch("mods", "ferritecore-7.1.1-fabric.jar.disabled");
            var ferrite = new ModItem { Slug = "ferrite-core", ProjectType = "mod", Provider = "Modrinth" };
            var lithium = new ModItem { Slug = "lithium", ProjectType = "mod", Provider = "Modrinth" };
            // This item has the same slug but the shader type. It is expected to stay unmarked,
            // since shaderpacks holds no such file.
            var ferriteAsShader = new ModItem { Slug = "ferrite-core", ProjectType = "shader", Provider = "Modrinth" };
            var items = new[] { ferrite, lithium, ferriteAsShader };

            _service.CheckInstalledStatus(items, _gameDir);

            Assert.True(ferrite.IsInstalled);
            Assert.Equal("✓ Yüklendi", ferrite.StatusText);
            Assert.False(lithium.IsInstalled);
            Assert.False(ferriteAsShader.IsInstalled);

            Assert.True(_service.DeleteInstalledItem(Assert.Single(_service.GetInstalledItems(_gameDir))));
            // A second check after deleting must reset the flags the first check set.
            _service.CheckInstalledStatus(items, _gameDir);

            Assert.False(ferrite.IsInstalled);
            Assert.True(ferrite.CanInstall);
            Assert.Equal("Yükle", ferrite.StatusText);
        }

        [Fact]
        public async Task SearchContentAsync_AllSourcesAndTypes_ListsMatchesOfBothCatalogs_MarkingInstalledOnes()
        {
            TestCatalog.Use();
            // Only the Modrinth shader has a file on disk, so only it is expected to be marked
            // installed.
            Touch("shaderpacks", "ComplementaryReimagined_r5.3.zip");

            var results = await _service.SearchContentAsync("complementary", "all", "all", curseForgeApiKey: TestCatalog.CurseForgeApiKey, gameDir: _gameDir);

            // Modrinth results are expected before CurseForge ones.
            Assert.Equal(new[] { ("Modrinth", "complementary-reimagined", "shader", true), ("CurseForge", "complementary-unbound", "shader", false) },
                results.Select(i => (i.Provider, i.Slug, i.ProjectType, i.IsInstalled)));
            Assert.Equal("627557", results[1].Id);
        }

        [Fact]
        public async Task SearchContentAsync_CurseForgeKeyRefused_StillListsModrinth()
        {
            TestCatalog.Use();

            // A refused key loses only the CurseForge results, and the search still returns
            // instead of throwing.
            var results = await _service.SearchContentAsync("complementary", "all", "all", curseForgeApiKey: "wrong-key", gameDir: _gameDir);

            Assert.Equal("Modrinth", Assert.Single(results).Provider);
        }

        [Fact]
        public async Task InstallItemAsync_ModrinthShaderPackOfAnotherGameVersion_IsWrittenToShaderpacks()
        {
            TestCatalog.Use();
            var item = new ModItem { Id = TestCatalog.Complementary.Id, Slug = TestCatalog.Complementary.Slug, Provider = "Modrinth", ProjectType = "shader" };
            var progress = new LastProgress();

            // The file must land in shaderpacks with the catalog's exact bytes, even though it is
            // made for another game version, and the last progress reported must be 100.
            Assert.True(await _service.InstallItemAsync(item, _gameDir, TestCatalog.CurseForgeApiKey, progress));

            Assert.Equal(TestCatalog.Complementary.Bytes, File.ReadAllBytes(Path.Combine(_gameDir, "shaderpacks", TestCatalog.Complementary.FileName)));
            Assert.Equal(100, progress.Value);
        }

        [Fact]
        public async Task CurseForgeMod_InstalledAsTheWindowDoes_CanBeInstalledAgainAfterDelete()
        {
            TestCatalog.Use();
            var item = new ModItem { Id = TestCatalog.Jei.Id, Slug = TestCatalog.Jei.Slug, Provider = "CurseForge", ProjectType = "mod" };
            var progress = new LastProgress();

            // These are the flags the window sets around an install, so the status check below
            // must clear them.
            item.IsInstalling = true;
            Assert.True(await _service.InstallItemAsync(item, _gameDir, TestCatalog.CurseForgeApiKey, progress));
            item.IsInstalled = true;

            Assert.Equal(TestCatalog.Jei.Bytes, File.ReadAllBytes(Path.Combine(_gameDir, "mods", TestCatalog.Jei.FileName)));
            Assert.Equal(100, progress.Value);
            Assert.True(_service.DeleteInstalledItem(Assert.Single(_service.GetInstalledItems(_gameDir))));
            _service.CheckInstalledStatus(new[] { item }, _gameDir);

            Assert.True(item.CanInstall);
            // Progress and status text are reset along with CanInstall.
            Assert.Equal((0, "Yükle"), (item.InstallProgress, item.StatusText));
        }

        [Fact]
        public async Task InstallItemAsync_CurseForgeItemWithNonNumericId_InstallsNothing()
        {
            var item = new ModItem { Id = "not-a-number", Slug = "jei", Provider = "CurseForge", ProjectType = "mod" };

            // No API key and no catalog are set up. The non-numeric id must make the call return
            // false, and WaitAsync turns a hang into a failure after five seconds.
            bool ok = await _service.InstallItemAsync(item, _gameDir, null).WaitAsync(TimeSpan.FromSeconds(5));

            Assert.False(ok);
            // Nothing may be left in mods, not even a partial file.
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(_gameDir, "mods")));
        }

        /// <summary>Keeps the last progress reported, at once (Progress&lt;int&gt; would post it later).</summary>
        private sealed class LastProgress : IProgress<int>
        {
            public int Value { get; private set; }

            public void Report(int value) => Value = value;
        }
    }
}
