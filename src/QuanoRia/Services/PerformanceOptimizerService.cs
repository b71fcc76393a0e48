using System.IO;
using System.Text;
using Microsoft.Win32;
using QuanoRia.Models;

namespace QuanoRia.Services
{
    /// <summary>
    /// The FPS manager: curated Fabric performance mods and shader packs from Modrinth, a hardware
    /// based recommendation, the JVM flags of each performance profile and the Iris shader setting.
    /// </summary>
    public class PerformanceOptimizerService
    {
        private const string GameVersion = "1.21.4";

        private readonly ModrinthService _modrinth = new ModrinthService();
        private readonly ModManagerService _modManager = new ModManagerService();

        /// <summary>
        /// The core FPS mods and Iris, which the shader packs need but which costs frames itself.
        /// </summary>
        public static List<CuratedBoostMod> CreateDefaultBoostMods()
        {
            return new List<CuratedBoostMod>
            {
                new CuratedBoostMod { Slug = "sodium", Title = "Sodium", FilePrefix = "sodium-fabric", IsCoreFps = true },
                new CuratedBoostMod { Slug = "lithium", Title = "Lithium", FilePrefix = "lithium", IsCoreFps = true },
                new CuratedBoostMod { Slug = "ferrite-core", Title = "FerriteCore", FilePrefix = "ferritecore", IsCoreFps = true },
                new CuratedBoostMod { Slug = "entityculling", Title = "Entity Culling", FilePrefix = "entityculling", IsCoreFps = true },
                new CuratedBoostMod { Slug = "immediatelyfast", Title = "ImmediatelyFast", FilePrefix = "immediatelyfast", IsCoreFps = true },
                new CuratedBoostMod { Slug = "iris", Title = "Iris Shaders", FilePrefix = "iris-" }
            };
        }

        public static List<CuratedShaderPack> CreateDefaultShaders()
        {
            return new List<CuratedShaderPack>
            {
                new CuratedShaderPack { Slug = "complementary-reimagined", Title = "Complementary Reimagined", FilePrefix = "complementaryreimagined" },
                new CuratedShaderPack { Slug = "bsl-shaders", Title = "BSL Shaders", FilePrefix = "bsl" }
            };
        }

        /// <summary>
        /// Recommends half the memory for the game, within the page's RAM slider (2 GB up to total
        /// minus 2, clamped to 4–24) and at most 12 GB, which even shaders rarely use. The profile:
        /// 16 GB and 8 cores give Ultra Shader, 8 GB and 4 cores Max FPS, less gives Balanced.
        /// </summary>
        public static HardwareProfileInfo DetectHardwareInfo()
        {
            int totalRamGb = Math.Max(1, (int)Math.Round(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024.0 * 1024 * 1024)));
            int cores = Environment.ProcessorCount;
            string cpuName = ReadCpuName();

            int sliderMax = Math.Clamp(totalRamGb - 2, 4, 24);
            string profile = totalRamGb >= 16 && cores >= 8 ? "UltraShader"
                : totalRamGb >= 8 && cores >= 4 ? "MaxFps"
                : "Balanced";

            return new HardwareProfileInfo
            {
                TotalRamGb = totalRamGb,
                CpuName = cpuName,
                RecommendedRamGb = Math.Clamp(totalRamGb / 2, 2, Math.Min(12, sliderMax)),
                RecommendedProfile = profile,
                RecommendedProfileLabel = GetProfileDisplayName(profile),
                SummaryLine = $"{totalRamGb} GB RAM · {cores} çekirdek · {cpuName}"
            };
        }

        /// <summary>
        /// Points Iris at shaderFile in config/iris.properties, keeping the file's other lines. An
        /// empty name sets enableShaders=false and leaves shaderPack as it was, as Iris itself does
        /// when shaders are turned off. Never throws: the launch calls it.
        /// </summary>
        public static void ApplyIrisShaderConfig(string gameDir, string shaderFile)
        {
            try
            {
                string configDir = Path.Combine(gameDir, "config");
                string path = Path.Combine(configDir, "iris.properties");
                Directory.CreateDirectory(configDir);

                // Java reads properties files as Latin-1; reading and writing the same way keeps
                // every byte of the other lines.
                var lines = File.Exists(path) ? File.ReadAllLines(path, Encoding.Latin1).ToList() : new List<string>();
                bool enable = !string.IsNullOrWhiteSpace(shaderFile);
                SetProperty(lines, "enableShaders", enable ? "true" : "false");
                if (enable)
                {
                    SetProperty(lines, "shaderPack", EscapePropertyValue(shaderFile));
                }
                File.WriteAllLines(path, lines, Encoding.Latin1);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// G1 flags for the profile; any other value, null or empty included, gets Max FPS. The
        /// tuned profiles take larger heap regions for larger heaps (ramMb), as G1 wants about
        /// 2048 regions. Ends in a space, since the launch appends to it.
        /// </summary>
        public static string GetJvmFlagsForProfile(string profile, int ramMb)
        {
            switch ((profile ?? "").ToLowerInvariant())
            {
                case "balanced":
                    return "-XX:+UseG1GC -XX:MaxGCPauseMillis=200 -XX:+ParallelRefProcEnabled -XX:+DisableExplicitGC ";
                case "ultrashader":
                    // Shader packs allocate large buffers: a bigger young generation and larger
                    // regions keep them from becoming humongous objects.
                    return TunedG1Flags(pauseMs: 50, newPercent: 40, maxNewPercent: 50, regionMb: ramMb >= 8192 ? 32 : 16, reservePercent: 15, occupancyPercent: 20);
                default:
                    return TunedG1Flags(pauseMs: 30, newPercent: 30, maxNewPercent: 40, regionMb: ramMb >= 12288 ? 16 : 8, reservePercent: 20, occupancyPercent: 15);
            }
        }

        public static string GetProfileDisplayName(string profileTag)
        {
            return (profileTag ?? "").ToLowerInvariant() switch
            {
                "balanced" => "Dengeli",
                "ultrashader" => "Ultra Shader",
                _ => "Maks. FPS"
            };
        }

        /// <summary>
        /// Finds each mod's jar in the mods folder by its FilePrefix; an enabled jar wins over a
        /// disabled one.
        /// </summary>
        public void RefreshBoostModStates(IEnumerable<CuratedBoostMod> items, string gameDir)
        {
            string modsDir = Path.Combine(gameDir, "mods");
            var jars = Directory.Exists(modsDir)
                ? Directory.GetFiles(modsDir)
                    .Where(f => f.EndsWith(".jar", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".jar.disabled", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(f => f.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase))
                    .ToList()
                : new List<string>();

            foreach (var mod in items)
            {
                string? file = jars.FirstOrDefault(f => Path.GetFileName(f).StartsWith(mod.FilePrefix, StringComparison.OrdinalIgnoreCase));
                mod.IsInstalled = file != null;
                mod.IsEnabled = file != null && file.EndsWith(".jar", StringComparison.OrdinalIgnoreCase);
                mod.InstalledFilePath = file ?? string.Empty;
            }
        }

        /// <summary>
        /// Finds each pack among the installed shader packs by its FilePrefix. When several
        /// versions of one pack are there, the active one is taken.
        /// </summary>
        public void RefreshShaderStates(IEnumerable<CuratedShaderPack> items, string gameDir, string activeShader)
        {
            var installed = GetInstalledShaderFiles(gameDir);
            foreach (var shader in items)
            {
                string? file = installed
                    .Where(f => f.StartsWith(shader.FilePrefix, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(f => string.Equals(f, activeShader, StringComparison.OrdinalIgnoreCase))
                    .FirstOrDefault();
                shader.IsInstalled = file != null;
                shader.InstalledFileName = file ?? string.Empty;
            }
        }

        /// <summary>
        /// The packs Iris can load: .zip files and unpacked folders in shaderpacks, names only,
        /// sorted.
        /// </summary>
        public List<string> GetInstalledShaderFiles(string gameDir)
        {
            string dir = Path.Combine(gameDir, "shaderpacks");
            if (!Directory.Exists(dir)) return new List<string>();

            return Directory.GetFiles(dir)
                .Where(f => f.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                .Concat(Directory.GetDirectories(dir))
                .Select(p => Path.GetFileName(p))
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Turns an installed mod on or off through the Mods page's rename, so both agree.
        /// </summary>
        public void ToggleCuratedMod(CuratedBoostMod mod)
        {
            if (!mod.IsInstalled || string.IsNullOrEmpty(mod.InstalledFilePath)) return;

            var file = new InstalledModItem { FilePath = mod.InstalledFilePath, IsEnabled = mod.IsEnabled };
            _modManager.ToggleItemEnabled(file);
            mod.InstalledFilePath = file.FilePath;
            mod.IsEnabled = file.IsEnabled;
        }

        public async Task<bool> InstallCuratedModAsync(CuratedBoostMod mod, string gameDir)
        {
            var (url, fileName) = await _modrinth.GetDownloadInfoAsync(mod.Slug, GameVersion, "mod");
            string? path = await _modManager.SaveDownloadAsync(url, fileName, gameDir, "mod", null);
            if (path == null) return false;

            mod.IsInstalled = true;
            mod.IsEnabled = true;
            mod.InstalledFilePath = path;
            return true;
        }

        /// <summary>
        /// Returns the pack's file name in shaderpacks (what Iris's shaderPack names), or null.
        /// </summary>
        public async Task<string?> InstallCuratedShaderAsync(CuratedShaderPack shader, string gameDir)
        {
            var (url, fileName) = await _modrinth.GetDownloadInfoAsync(shader.Slug, GameVersion, "shader");
            string? path = await _modManager.SaveDownloadAsync(url, fileName, gameDir, "shader", null);
            if (path == null) return null;

            shader.IsInstalled = true;
            shader.InstalledFileName = Path.GetFileName(path);
            return shader.InstalledFileName;
        }

        private static string TunedG1Flags(int pauseMs, int newPercent, int maxNewPercent, int regionMb, int reservePercent, int occupancyPercent)
        {
            return $"-XX:+UseG1GC -XX:MaxGCPauseMillis={pauseMs} -XX:+ParallelRefProcEnabled -XX:+DisableExplicitGC " +
                $"-XX:+UnlockExperimentalVMOptions -XX:G1NewSizePercent={newPercent} -XX:G1MaxNewSizePercent={maxNewPercent} " +
                $"-XX:G1HeapRegionSize={regionMb}M -XX:G1ReservePercent={reservePercent} -XX:InitiatingHeapOccupancyPercent={occupancyPercent} " +
                "-XX:G1MixedGCCountTarget=4 -XX:SurvivorRatio=32 -XX:MaxTenuringThreshold=1 ";
        }

        /// <summary>
        /// The processor's name from the registry on Windows, /proc/cpuinfo elsewhere, else a
        /// plain word.
        /// </summary>
        private static string ReadCpuName()
        {
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
                    if (key?.GetValue("ProcessorNameString") is string name && !string.IsNullOrWhiteSpace(name)) return name.Trim();
                }
                else if (File.Exists("/proc/cpuinfo"))
                {
                    string? line = File.ReadLines("/proc/cpuinfo").FirstOrDefault(l => l.StartsWith("model name", StringComparison.Ordinal));
                    int colon = line?.IndexOf(':') ?? -1;
                    if (colon >= 0 && line!.Length > colon + 1) return line[(colon + 1)..].Trim();
                }
            }
            catch (Exception)
            {
            }
            return "İşlemci";
        }

        /// <summary>
        /// Replaces every line that sets key (Java takes the last one anyway), or appends one.
        /// </summary>
        private static void SetProperty(List<string> lines, string key, string value)
        {
            bool found = false;
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].TrimStart();
                if (line.StartsWith('#') || line.StartsWith('!')) continue;
                int end = line.IndexOfAny(new[] { '=', ':', ' ', '\t' });
                if ((end < 0 ? line : line[..end]) == key)
                {
                    lines[i] = $"{key}={value}";
                    found = true;
                }
            }
            if (!found) lines.Add($"{key}={value}");
        }

        /// <summary>
        /// Java properties escaping for a value: backslashes doubled, characters outside ASCII as
        /// \uXXXX (a Turkish file name would otherwise reach Iris garbled).
        /// </summary>
        private static string EscapePropertyValue(string value)
        {
            var sb = new StringBuilder();
            foreach (char c in value)
            {
                if (c == '\\') sb.Append("\\\\");
                else if (c < 0x20 || c > 0x7e) sb.Append($"\\u{(int)c:x4}");
                else sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
