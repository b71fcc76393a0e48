/*
 * Queries the CurseForge REST API for Minecraft projects and works out a download link for a
 * project's file. SearchAsync builds a search URL from the project type, game version and text,
 * then maps each element of the response's "data" array to a ModItem. GetDownloadInfoAsync lists a
 * project's files, picks one, and tries up to three sources for its URL in turn. Both methods
 * share one static HttpClient and send the API key with each request rather than as a default
 * header. They return an empty list or (null, null) instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text.Json;
using QuanoRia.Models;

namespace QuanoRia.Services
{
    public class CurseForgeService
    {
        private const string DefaultApiKey = "YOUR_CURSEFORGE_API_KEY";
        private const int MinecraftGameId = 432;

        /// <summary>Read at each call: PELSATROMC_CURSEFORGE_URL points the catalog at another server.</summary>
        private static string ApiBaseUrl => Environment.GetEnvironmentVariable("PELSATROMC_CURSEFORGE_URL") ?? "https://api.curseforge.com/v1";

        /// <summary>
        /// One client is shared by all instances. The two-minute pooled connection lifetime makes
        /// sockets get recreated periodically, so DNS changes are picked up, and at most 16
        /// connections are opened to one server.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient(new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(2),
            MaxConnectionsPerServer = 16
        })
        {
            Timeout = TimeSpan.FromSeconds(15)
        };

        /// <summary>
        /// Default headers apply to every request on the shared client, so only the fixed
        /// User-Agent goes here and the per-call API key goes on each request message.
        /// </summary>
        static CurseForgeService()
        {
            HttpClient.DefaultRequestHeaders.Clear();
            HttpClient.DefaultRequestHeaders.Add("User-Agent", "PelsatroMC-Launcher/1.0");
        }

        public async Task<List<ModItem>> SearchAsync(string query, string projectType = "all", string gameVersion = "1.21.4", int limit = 24, string customApiKey = null)
        {
            var results = new List<ModItem>();
            try
            {
                // A caller-supplied key is trimmed and takes precedence; a blank or null one falls
                // back to the built-in key.
                var apiKey = string.IsNullOrWhiteSpace(customApiKey) ? DefaultApiKey : customApiKey.Trim();

                // Only the three named types add a class filter. "all" or any other value searches
                // every class.
                var classIdStr = projectType switch
                {
                    "mod" => "&classId=6",
                    "resourcepack" => "&classId=12",
                    "shader" => "&classId=6552",
                    _ => ""
                };

                // The version filter is left out for shaders and resource packs. Example:
                // projectType "shader" with gameVersion "1.21.4" adds no gameVersion parameter.
                var gameVerStr = !string.IsNullOrWhiteSpace(gameVersion) && projectType != "shader" && projectType != "resourcepack" 
                    ? $"&gameVersion={gameVersion}" : "";

                var queryStr = !string.IsNullOrWhiteSpace(query)
                    ? $"&searchFilter={Uri.EscapeDataString(query.Trim())}" : "";

                // Example: query "jei", type "mod" and the defaults give
                // ".../mods/search?gameId=432&classId=6&gameVersion=1.21.4&searchFilter=jei&pageSize=24&sortField=2&sortOrder=desc".
                var url = $"{ApiBaseUrl}/mods/search?gameId={MinecraftGameId}{classIdStr}{gameVerStr}{queryStr}&pageSize={limit}&sortField=2&sortOrder=desc";

                var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Add("x-api-key", apiKey);

                var response = await HttpClient.SendAsync(request);
                // A non-success status gives an empty list, not an exception, so callers cannot
                // tell "no matches" from a failed request.
                if (!response.IsSuccessStatusCode)
                {
                    return results;
                }
                var jsonString = await response.Content.ReadAsStringAsync();
                
                using var doc = JsonDocument.Parse(jsonString);
                if (doc.RootElement.TryGetProperty("data", out var dataEl) && dataEl.ValueKind == JsonValueKind.Array)
                {
                    foreach (var modEl in dataEl.EnumerateArray())
                    {
                        // "id" is required: if it is missing, GetProperty throws, the catch
                        // swallows it, and the items parsed before it are still returned.
                        var id = modEl.GetProperty("id").GetInt64();
                        // Fallback chain: a missing slug becomes the numeric id, and a missing
                        // name becomes the slug.
                        var slug = modEl.TryGetProperty("slug", out var slugEl) ? slugEl.GetString() ?? id.ToString() : id.ToString();
                        var title = modEl.TryGetProperty("name", out var nameEl) ? nameEl.GetString() ?? slug : slug;
                        var desc = modEl.TryGetProperty("summary", out var descEl) ? descEl.GetString() ?? "" : "";
                        var downloads = modEl.TryGetProperty("downloadCount", out var dlEl) ? dlEl.GetInt64() : 0;
                        var author = "";
                        // Only the first author element is read; the break runs even when that
                        // element has no name, leaving the author empty.
                        if (modEl.TryGetProperty("authors", out var authorsEl) && authorsEl.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var a in authorsEl.EnumerateArray())
                            {
                                if (a.TryGetProperty("name", out var aName))
                                {
                                    author = aName.GetString() ?? "";
                                }
                                break;
                            }
                        }
                        string iconUrl = "";
                        // The thumbnail is preferred; the full logo URL is used only when no
                        // thumbnailUrl property exists.
                        if (modEl.TryGetProperty("logo", out var logoEl) && logoEl.ValueKind == JsonValueKind.Object)
                        {
                            if (logoEl.TryGetProperty("thumbnailUrl", out var thumbEl))
                                iconUrl = thumbEl.GetString() ?? "";
                            else if (logoEl.TryGetProperty("url", out var urlEl))
                                iconUrl = urlEl.GetString() ?? "";
                        }

                        // Maps classId back to a type: 12 gives "resourcepack", 6552 gives
                        // "shader", and any other or missing class gives "mod". An "all" search
                        // can therefore label other classes as mods.
                        var projectTypeStr = "mod";
                        if (modEl.TryGetProperty("classId", out var cidEl))
                        {
                            int cid = cidEl.GetInt32();
                            if (cid == 12) projectTypeStr = "resourcepack";
                            else if (cid == 6552) projectTypeStr = "shader";
                        }

                        results.Add(new ModItem
                        {
                            Id = id.ToString(),
                            Slug = slug,
                            Title = title,
                            Author = author,
                            Description = desc,
                            IconUrl = iconUrl,
                            DownloadCount = downloads,
                            Provider = "CurseForge",
                            ProjectType = projectTypeStr
                        });
                    }
                }
            }
            catch (Exception)
            {
            }
            // Results accumulate as parsing goes, so after a mid-array exception this returns the
            // items parsed so far.
            return results;
        }

        /// <summary>
        /// Returns (null, null) when the id is not numeric, the file listing fails, no file exists,
        /// or any exception occurs.
        /// </summary>
        public async Task<(string? DownloadUrl, string? FileName)> GetDownloadInfoAsync(string modIdStr, string gameVersion = "1.21.4", string customApiKey = null)
        {
            if (!long.TryParse(modIdStr, out long modId)) return (null, null);
            try
            {
                var apiKey = string.IsNullOrWhiteSpace(customApiKey) ? DefaultApiKey : customApiKey.Trim();

                // Only the first 15 files, in the API's order, are considered for the version
                // match and the fallback.
                var url = $"{ApiBaseUrl}/mods/{modId}/files?pageSize=15";
                var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Add("x-api-key", apiKey);

                var response = await HttpClient.SendAsync(request);
                if (!response.IsSuccessStatusCode) return (null, null);
                var jsonString = await response.Content.ReadAsStringAsync();

                using var doc = JsonDocument.Parse(jsonString);
                if (doc.RootElement.TryGetProperty("data", out var dataEl) && dataEl.ValueKind == JsonValueKind.Array)
                {
                    JsonElement selectedFile = default;
                    bool found = false;

                    // 1. Try to find compatible file matching gameVersion
                    foreach (var fileEl in dataEl.EnumerateArray())
                    {
                        // The match is exact string equality, so "1.21.4" does not match "1.21".
                        // The first listed file carrying the version wins.
                        if (fileEl.TryGetProperty("gameVersions", out var gvEl) && gvEl.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var v in gvEl.EnumerateArray())
                            {
                                if (v.GetString() == gameVersion)
                                {
                                    selectedFile = fileEl;
                                    found = true;
                                    break;
                                }
                            }
                        }
                        // Stops scanning further files once the inner loop has found a match.
                        if (found) break;
                    }

                    // 2. On fallback use first file
                    if (!found)
                    {
                        var enumerator = dataEl.EnumerateArray();
                        // An empty data array leaves found false, and the method ends with (null,
                        // null).
                        if (enumerator.MoveNext())
                        {
                            selectedFile = enumerator.Current;
                            found = true;
                        }
                    }

                    // The ValueKind check skips a selected entry that is not a JSON object, which
                    // would otherwise throw on property access.
                    if (found && selectedFile.ValueKind == JsonValueKind.Object)
                    {
                        var fileId = selectedFile.GetProperty("id").GetInt64();
                        // A missing or null fileName becomes a generated name, e.g. file id
                        // 4567890 gives "curseforge_4567890.jar".
                        var fileName = selectedFile.TryGetProperty("fileName", out var fnEl) ? fnEl.GetString() ?? $"curseforge_{fileId}.jar" : $"curseforge_{fileId}.jar";

                        // Check if direct downloadUrl is present
                        if (selectedFile.TryGetProperty("downloadUrl", out var dlUrlEl) && !string.IsNullOrEmpty(dlUrlEl.GetString()))
                        {
                            // When the listing already holds a URL, no further request is made.
                            return (dlUrlEl.GetString(), fileName);
                        }

                        // 3. Request direct download URL from download-url endpoint
                        var downloadUrlEndpoint = $"{ApiBaseUrl}/mods/{modId}/files/{fileId}/download-url";
                        var urlReq = new HttpRequestMessage(HttpMethod.Get, downloadUrlEndpoint);
                        urlReq.Headers.Add("x-api-key", apiKey);

                        // A non-success status here is not fatal; control falls through to the CDN
                        // link built below.
                        var urlResp = await HttpClient.SendAsync(urlReq);
                        if (urlResp.IsSuccessStatusCode)
                        {
                            var urlJsonString = await urlResp.Content.ReadAsStringAsync();
                            using var urlDoc = JsonDocument.Parse(urlJsonString);
                            if (urlDoc.RootElement.TryGetProperty("data", out var urlData))
                            {
                                // If "data" is present but not a string, GetString throws, and the
                                // catch returns (null, null) without reaching the CDN fallback.
                                var dlUrl = urlData.GetString();
                                if (!string.IsNullOrEmpty(dlUrl))
                                {
                                    return (dlUrl, fileName);
                                }
                            }
                        }

                        // 4. Fallback to forgecdn structured download link
                        var cdnUrl = $"https://mediafilez.forgecdn.net/files/{fileId / 1000}/{fileId % 1000}/{Uri.EscapeDataString(fileName)}";
                        // The path splits the file id into thousands and remainder. Example:
                        // 4567890 with "mod.jar" gives ".../files/4567/890/mod.jar". The name is
                        // URL-escaped.
                        return (cdnUrl, fileName);
                    }
                }
            }
            catch (Exception)
            {
            }
            // Reached when the response has no "data" array, no usable file is selected, or an
            // exception was swallowed.
            return (null, null);
        }
    }
}
