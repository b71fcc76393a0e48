using System.Net.Http;
using System.Text.Json;
using QuanoRia.Models;

namespace QuanoRia.Services
{
    /// <summary>
    /// Wraps the Modrinth API v2 for search and file lookup. Errors never propagate: search returns
    /// an empty or partial list, and download lookup returns (null, null).
    /// </summary>
    public class ModrinthService
    {
        /// <summary>Read at each call: PELSATROMC_MODRINTH_URL points the catalog at another server.</summary>
        private static string BaseUrl => Environment.GetEnvironmentVariable("PELSATROMC_MODRINTH_URL") ?? "https://api.modrinth.com/v2";

        /// <summary>
        /// One client for all instances; Modrinth asks every caller for a User-Agent that names it.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(15)
        };

        static ModrinthService()
        {
            HttpClient.DefaultRequestHeaders.Add("User-Agent", "PelsatroMC-Launcher/1.0");
        }

        /// <summary>
        /// Searches one project type (mod, shader or resourcepack) by downloads. Mods are limited to
        /// Fabric builds for the game version; shader and resource packs only by their type.
        /// </summary>
        public async Task<List<ModItem>> SearchAsync(string query, string projectType = "mod", string gameVersion = "1.21.4", int limit = 24)
        {
            var results = new List<ModItem>();
            try
            {
                string facets = projectType == "mod"
                    ? $"[[\"project_type:mod\"],[\"categories:fabric\"],[\"versions:{gameVersion}\"]]"
                    : $"[[\"project_type:{projectType}\"]]";
                string url = $"{BaseUrl}/search?query={Uri.EscapeDataString(query?.Trim() ?? "")}&limit={limit}&index=downloads&facets={Uri.EscapeDataString(facets)}";

                using var response = await HttpClient.GetAsync(url);
                if (!response.IsSuccessStatusCode) return results;

                using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                if (!doc.RootElement.TryGetProperty("hits", out var hits) || hits.ValueKind != JsonValueKind.Array) return results;

                foreach (var hit in hits.EnumerateArray())
                {
                    results.Add(new ModItem
                    {
                        Id = GetString(hit, "project_id"),
                        Slug = GetString(hit, "slug"),
                        Title = GetString(hit, "title"),
                        Author = GetString(hit, "author"),
                        Description = GetString(hit, "description"),
                        IconUrl = GetString(hit, "icon_url"),
                        DownloadCount = hit.TryGetProperty("downloads", out var dl) && dl.ValueKind == JsonValueKind.Number ? dl.GetInt64() : 0,
                        Provider = "Modrinth",
                        ProjectType = hit.TryGetProperty("project_type", out var pt) && pt.ValueKind == JsonValueKind.String ? pt.GetString()! : projectType
                    });
                }
            }
            catch (Exception)
            {
            }
            return results;
        }

        /// <summary>
        /// The primary file (else the first) of the newest version. As in the search, only mods are
        /// limited to Fabric builds for the game version; shader and resource packs take any version.
        /// </summary>
        public async Task<(string? DownloadUrl, string? FileName)> GetDownloadInfoAsync(string slugOrId, string gameVersion = "1.21.4", string projectType = "mod")
        {
            try
            {
                string url = $"{BaseUrl}/project/{Uri.EscapeDataString(slugOrId)}/version";
                if (projectType == "mod")
                    url += $"?loaders={Uri.EscapeDataString("[\"fabric\"]")}&game_versions={Uri.EscapeDataString($"[\"{gameVersion}\"]")}";

                using var response = await HttpClient.GetAsync(url);
                if (!response.IsSuccessStatusCode) return (null, null);

                using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                if (doc.RootElement.ValueKind != JsonValueKind.Array) return (null, null);

                // Versions come newest first: the first one with files wins.
                foreach (var version in doc.RootElement.EnumerateArray())
                {
                    if (!version.TryGetProperty("files", out var files) || files.ValueKind != JsonValueKind.Array || files.GetArrayLength() == 0) continue;

                    JsonElement file = files[0];
                    foreach (var candidate in files.EnumerateArray())
                    {
                        if (candidate.TryGetProperty("primary", out var primary) && primary.ValueKind == JsonValueKind.True)
                        {
                            file = candidate;
                            break;
                        }
                    }

                    string downloadUrl = GetString(file, "url");
                    string fileName = GetString(file, "filename");
                    return downloadUrl.Length > 0 && fileName.Length > 0 ? (downloadUrl, fileName) : (null, null);
                }
            }
            catch (Exception)
            {
            }
            return (null, null);
        }

        private static string GetString(JsonElement element, string name)
        {
            return element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
        }
    }
}
