using System.IO;
using System.Net.Http;
using QuanoRia.Models;

namespace QuanoRia.Services
{
    /// <summary>
    /// The Mods page's catalog and installed list: searches Modrinth and CurseForge, downloads into
    /// the game's mods, shaderpacks or resourcepacks folder, and turns files on and off with a
    /// ".disabled" suffix, which the game skips.
    /// </summary>
    public class ModManagerService
    {
        private const string GameVersion = "1.21.4";
        private const string DisabledSuffix = ".disabled";

        /// <summary>
        /// Downloads may be large; the timeout only guards a server that never answers.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient
        {
            Timeout = TimeSpan.FromMinutes(10)
        };

        private readonly ModrinthService _modrinth = new ModrinthService();
        private readonly CurseForgeService _curseForge = new CurseForgeService();

        static ModManagerService()
        {
            HttpClient.DefaultRequestHeaders.Add("User-Agent", "PelsatroMC-Launcher/1.0");
        }

        /// <summary>
        /// Searches by the page's tags: source all, modrinth or curseforge; type all, mod, shader or
        /// resourcepack. Modrinth searches one type at a time, so "all" asks it for each type.
        /// Modrinth results come first. Items whose file is in gameDir are marked installed.
        /// </summary>
        public async Task<List<ModItem>> SearchContentAsync(string searchTerm, string source, string type, string gameVersion = "1.21.4", string? curseForgeApiKey = null, string? gameDir = null)
        {
            var searches = new List<Task<List<ModItem>>>();
            if (source == "all" || source == "modrinth")
            {
                foreach (var modrinthType in type == "all" ? new[] { "mod", "shader", "resourcepack" } : new[] { type })
                {
                    searches.Add(_modrinth.SearchAsync(searchTerm, modrinthType, gameVersion));
                }
            }
            if (source == "all" || source == "curseforge")
            {
                searches.Add(_curseForge.SearchAsync(searchTerm, type, gameVersion, customApiKey: curseForgeApiKey));
            }

            var results = (await Task.WhenAll(searches)).SelectMany(list => list).ToList();
            if (!string.IsNullOrWhiteSpace(gameDir))
            {
                CheckInstalledStatus(results, gameDir);
            }
            return results;
        }

        /// <summary>
        /// Downloads the item's file from its provider into the folder of its type. False on any
        /// failure, including a file name that would leave that folder.
        /// </summary>
        public async Task<bool> InstallItemAsync(ModItem item, string gameDir, string? curseForgeApiKey, IProgress<int>? progress = null)
        {
            var (url, fileName) = item.Provider == "CurseForge"
                ? await _curseForge.GetDownloadInfoAsync(item.Id, GameVersion, curseForgeApiKey)
                : await _modrinth.GetDownloadInfoAsync(string.IsNullOrEmpty(item.Id) ? item.Slug : item.Id, GameVersion, item.ProjectType);
            return await SaveDownloadAsync(url, fileName, gameDir, item.ProjectType, progress) != null;
        }

        /// <summary>
        /// Every file in mods, resourcepacks and shaderpacks; a ".disabled" file is listed as
        /// disabled under its name without the suffix.
        /// </summary>
        public List<InstalledModItem> GetInstalledItems(string gameDir)
        {
            var items = new List<InstalledModItem>();
            foreach (var type in new[] { "mod", "resourcepack", "shader" })
            {
                string folder = GetContentFolder(gameDir, type);
                if (!Directory.Exists(folder)) continue;

                foreach (var file in Directory.GetFiles(folder).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                {
                    bool enabled = !file.EndsWith(DisabledSuffix, StringComparison.OrdinalIgnoreCase);
                    string name = Path.GetFileName(file);
                    items.Add(new InstalledModItem
                    {
                        DisplayName = enabled ? name : name[..^DisabledSuffix.Length],
                        FilePath = file,
                        ProjectType = type,
                        IsEnabled = enabled
                    });
                }
            }
            return items;
        }

        /// <summary>
        /// Adds or removes the ".disabled" suffix. If the file cannot be renamed (e.g. the running
        /// game holds it), the item is left as it was.
        /// </summary>
        public void ToggleItemEnabled(InstalledModItem item)
        {
            bool disabled = item.FilePath.EndsWith(DisabledSuffix, StringComparison.OrdinalIgnoreCase);
            string newPath = disabled ? item.FilePath[..^DisabledSuffix.Length] : item.FilePath + DisabledSuffix;
            try
            {
                File.Move(item.FilePath, newPath);
            }
            catch (Exception)
            {
                return;
            }
            item.FilePath = newPath;
            item.IsEnabled = disabled;
        }

        public bool DeleteInstalledItem(InstalledModItem item)
        {
            try
            {
                File.Delete(item.FilePath);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Marks an item installed when a file or folder in the folder of its type starts with its
        /// slug, comparing letters and digits only, ignoring case ("ferrite-core" matches
        /// "ferritecore-7.1.1-fabric.jar"). Disabled files count. Items marked earlier whose file is
        /// gone are offered for install again.
        /// </summary>
        public void CheckInstalledStatus(IEnumerable<ModItem> items, string gameDir)
        {
            var namesByFolder = new Dictionary<string, List<string>>();
            foreach (var item in items)
            {
                string folder = GetContentFolder(gameDir, item.ProjectType);
                if (!namesByFolder.TryGetValue(folder, out var names))
                {
                    names = Directory.Exists(folder)
                        ? Directory.EnumerateFileSystemEntries(folder).Select(path => LettersAndDigits(Path.GetFileName(path))).ToList()
                        : new List<string>();
                    namesByFolder[folder] = names;
                }

                string slug = LettersAndDigits(item.Slug);
                if (slug.Length > 0 && names.Any(name => name.StartsWith(slug, StringComparison.Ordinal)))
                {
                    item.IsInstalled = true;
                    item.StatusText = "✓ Yüklendi";
                }
                else if (item.IsInstalled)
                {
                    item.IsInstalled = false;
                    item.IsInstalling = false;
                    item.InstallProgress = 0;
                    item.StatusText = "Yükle";
                }
            }
        }

        /// <summary>
        /// Streams url into fileName in the folder of projectType and returns the file's full path,
        /// or null on any failure. The file is written under a ".part" name and renamed when
        /// complete, so a broken download never looks installed. Also used by the FPS manager.
        /// </summary>
        internal async Task<string?> SaveDownloadAsync(string? url, string? fileName, string gameDir, string projectType, IProgress<int>? progress)
        {
            if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(fileName)) return null;

            // The name comes from the provider: it must name an entry directly inside the folder.
            string folder = Path.GetFullPath(GetContentFolder(gameDir, projectType));
            string target = Path.GetFullPath(Path.Combine(folder, fileName));
            if (!string.Equals(Path.GetDirectoryName(target), folder, StringComparison.OrdinalIgnoreCase)) return null;

            string partial = target + ".part";
            try
            {
                Directory.CreateDirectory(folder);
                using var response = await HttpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();
                long? total = response.Content.Headers.ContentLength;

                await using (var source = await response.Content.ReadAsStreamAsync())
                await using (var destination = File.Create(partial))
                {
                    var buffer = new byte[81920];
                    long written = 0;
                    int lastPercent = -1;
                    int read;
                    while ((read = await source.ReadAsync(buffer)) > 0)
                    {
                        await destination.WriteAsync(buffer.AsMemory(0, read));
                        written += read;
                        int percent = total > 0 ? (int)(written * 100 / total.Value) : lastPercent;
                        if (percent != lastPercent)
                        {
                            progress?.Report(percent);
                            lastPercent = percent;
                        }
                    }
                }

                File.Move(partial, target, overwrite: true);
                progress?.Report(100);
                return target;
            }
            catch (Exception)
            {
                try { File.Delete(partial); } catch (Exception) { }
                return null;
            }
        }

        private static string GetContentFolder(string gameDir, string projectType)
        {
            return Path.Combine(gameDir, projectType switch
            {
                "shader" => "shaderpacks",
                "resourcepack" => "resourcepacks",
                _ => "mods"
            });
        }

        private static string LettersAndDigits(string text)
        {
            return new string(text.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        }
    }
}
