// Stand-in for the two mod catalogs, Modrinth (API v2) and CurseForge (API v1), and their file
// downloads: serves on loopback the projects a test gives it, answering each request from its
// query. The stand-in's mods are Fabric mods, its shader packs Iris packs and its resource packs
// plain game packs; each project has one version, holding its one file.
using System.Collections.Specialized;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace QuanoRia.Stubs
{
    /// <summary>One catalog project. Provider is "Modrinth" or "CurseForge" (whose Id is a number);
    /// ProjectType is mod, shader or resourcepack.</summary>
    public sealed record CatalogProject(string Provider, string Id, string Slug, string Title, string ProjectType,
        string[] GameVersions, string FileName, byte[] Bytes);

    /// <summary>
    /// Modrinth under ModrinthUrl: GET /search and /project/{id or slug}/version. CurseForge under
    /// CurseForgeUrl, for the x-api-key it was started with only (any other key gets 403):
    /// GET /mods/search, /mods/{id}/files and /mods/{id}/files/{fileId}/download-url. The files
    /// themselves under /files/{index}/{file name}.
    /// </summary>
    public sealed class CatalogServerStub : LoopbackHttpStub
    {
        private const int FirstFileId = 5000;

        private readonly List<CatalogProject> _projects;
        private readonly string _curseForgeApiKey;

        public CatalogServerStub(IEnumerable<CatalogProject> projects, string curseForgeApiKey)
        {
            _projects = projects.ToList();
            _curseForgeApiKey = curseForgeApiKey;
            Start();
        }

        public string ModrinthUrl => BaseUrl + "/modrinth";
        public string CurseForgeUrl => BaseUrl + "/curseforge";

        protected override async Task AnswerAsync(HttpListenerContext context)
        {
            var request = context.Request;
            string[] path = (request.Url?.AbsolutePath ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries)
                .Select(Uri.UnescapeDataString).ToArray();
            var query = request.QueryString;

            (int Status, byte[] Body) reply;
            try
            {
                reply = path switch
                {
                    ["modrinth", "search"] => Json(ModrinthSearch(query)),
                    ["modrinth", "project", var idOrSlug, "version"] => ModrinthVersions(idOrSlug, query),
                    ["curseforge", ..] when request.Headers["x-api-key"] != _curseForgeApiKey => (403, Encoding.UTF8.GetBytes("{}")),
                    ["curseforge", "mods", "search"] => Json(new JsonObject { ["data"] = CurseForgeSearch(query) }),
                    ["curseforge", "mods", var id, "files"] => CurseForgeFiles(id),
                    ["curseforge", "mods", var id, "files", var fileId, "download-url"] => CurseForgeDownloadUrl(id, fileId),
                    ["files", var index, var name] => Download(index, name),
                    _ => (404, Encoding.UTF8.GetBytes("{}"))
                };
            }
            catch (Exception ex) when (ex is JsonException || ex is FormatException)
            {
                reply = (400, Encoding.UTF8.GetBytes("{}"));
            }

            context.Response.StatusCode = reply.Status;
            context.Response.ContentLength64 = reply.Body.Length;
            try
            {
                await context.Response.OutputStream.WriteAsync(reply.Body);
                context.Response.Close();
            }
            catch (Exception)
            {
                // The launcher gave up on the request.
            }
        }

        /// <summary>
        /// query matches title or slug; facets are OR-groups ANDed together, over project_type,
        /// categories (the loader) and versions.
        /// </summary>
        private JsonObject ModrinthSearch(NameValueCollection query)
        {
            var groups = JsonSerializer.Deserialize<string[][]>(query["facets"] ?? "[]") ?? Array.Empty<string[]>();
            var hits = new JsonArray();
            var matching = Of("Modrinth").Where(p => Matches(p, query["query"]) && groups.All(group => group.Any(facet => HasFacet(p, facet))));
            // An offset parameter is ignored, and with no limit every match is returned, whereas
            // Modrinth's search returns 10 hits by default and supports paging with offset.
            foreach (var project in Take(matching, query["limit"]))
            {
                hits.Add(new JsonObject
                {
                    ["project_id"] = project.Id,
                    ["slug"] = project.Slug,
                    ["title"] = project.Title,
                    ["project_type"] = project.ProjectType
                });
            }
            // total_hits here counts only the hits returned after the limit, whereas Modrinth
            // reports the total number of matches.
            return new JsonObject { ["hits"] = hits, ["total_hits"] = hits.Count };
        }

        private static bool HasFacet(CatalogProject project, string facet)
        {
            int colon = facet.IndexOf(':');
            string value = facet[(colon + 1)..];
            return facet[..Math.Max(colon, 0)] switch
            {
                "project_type" => project.ProjectType == value,
                "categories" => LoaderOf(project) == value,
                "versions" => project.GameVersions.Contains(value),
                _ => false
            };
        }

        /// <summary>The project's one version, or none when the loaders or game_versions given leave it out.</summary>
        private (int, byte[]) ModrinthVersions(string idOrSlug, NameValueCollection query)
        {
            var project = Of("Modrinth").FirstOrDefault(p => p.Id == idOrSlug || p.Slug == idOrSlug);
            if (project == null)
                return (404, Encoding.UTF8.GetBytes("{}"));

            var loaders = JsonSerializer.Deserialize<string[]>(query["loaders"] ?? "null");
            var gameVersions = JsonSerializer.Deserialize<string[]>(query["game_versions"] ?? "null");
            var versions = new JsonArray();
            if ((loaders == null || loaders.Contains(LoaderOf(project))) &&
                (gameVersions == null || gameVersions.Intersect(project.GameVersions).Any()))
            {
                versions.Add(new JsonObject
                {
                    ["version_number"] = "1.0.0",
                    ["game_versions"] = new JsonArray(project.GameVersions.Select(v => (JsonNode)v!).ToArray()),
                    ["loaders"] = new JsonArray(LoaderOf(project)),
                    ["files"] = new JsonArray(new JsonObject
                    {
                        ["url"] = FileUrl(project),
                        ["filename"] = project.FileName,
                        ["primary"] = true,
                        ["size"] = project.Bytes.Length
                    })
                });
            }
            return Json(versions);
        }

        /// <summary>searchFilter matches title or slug; classId and gameVersion filter when given.</summary>
        private JsonArray CurseForgeSearch(NameValueCollection query)
        {
            var data = new JsonArray();
            var matching = Of("CurseForge").Where(p => Matches(p, query["searchFilter"])
                && (query["classId"] == null || query["classId"] == ClassIdOf(p).ToString())
                && (query["gameVersion"] == null || p.GameVersions.Contains(query["gameVersion"])));
            // With no pageSize every match is returned and index is ignored, whereas CurseForge
            // pages its results (50 by default) and returns a pagination object beside data.
            foreach (var project in Take(matching, query["pageSize"]))
            {
                data.Add(new JsonObject
                {
                    ["id"] = long.Parse(project.Id),
                    ["slug"] = project.Slug,
                    ["name"] = project.Title,
                    ["classId"] = ClassIdOf(project)
                });
            }
            return data;
        }

        /// <summary>The project's one file, without a downloadUrl, so the launcher asks download-url.</summary>
        private (int, byte[]) CurseForgeFiles(string id)
        {
            var project = Of("CurseForge").FirstOrDefault(p => p.Id == id);
            if (project == null)
                return (404, Encoding.UTF8.GetBytes("{}"));

            return Json(new JsonObject
            {
                ["data"] = new JsonArray(new JsonObject
                {
                    ["id"] = FileIdOf(project),
                    ["fileName"] = project.FileName,
                    ["gameVersions"] = new JsonArray(project.GameVersions.Select(v => (JsonNode)v!).ToArray()),
                    ["downloadUrl"] = null
                })
            });
        }

        private (int, byte[]) CurseForgeDownloadUrl(string id, string fileId)
        {
            var project = Of("CurseForge").FirstOrDefault(p => p.Id == id && FileIdOf(p).ToString() == fileId);
            return project == null
                ? (404, Encoding.UTF8.GetBytes("{}"))
                : Json(new JsonObject { ["data"] = FileUrl(project) });
        }

        private (int, byte[]) Download(string index, string name)
        {
            return int.TryParse(index, out int i) && i >= 0 && i < _projects.Count && _projects[i].FileName == name
                ? (200, _projects[i].Bytes)
                : (404, Array.Empty<byte>());
        }

        private IEnumerable<CatalogProject> Of(string provider) => _projects.Where(p => p.Provider == provider);

        private static IEnumerable<CatalogProject> Take(IEnumerable<CatalogProject> projects, string? limit)
        {
            return int.TryParse(limit, out int n) ? projects.Take(n) : projects;
        }

        private static bool Matches(CatalogProject project, string? text)
        {
            return string.IsNullOrWhiteSpace(text)
                || project.Title.Contains(text.Trim(), StringComparison.OrdinalIgnoreCase)
                || project.Slug.Contains(text.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        private static string LoaderOf(CatalogProject project) => project.ProjectType switch
        {
            "shader" => "iris",
            "resourcepack" => "minecraft",
            _ => "fabric"
        };

        private static int ClassIdOf(CatalogProject project) => project.ProjectType switch
        {
            "shader" => 6552,
            "resourcepack" => 12,
            _ => 6
        };

        private long FileIdOf(CatalogProject project) => FirstFileId + _projects.IndexOf(project);

        private string FileUrl(CatalogProject project) => $"{BaseUrl}/files/{_projects.IndexOf(project)}/{Uri.EscapeDataString(project.FileName)}";

        private static (int, byte[]) Json(JsonNode node) => (200, Encoding.UTF8.GetBytes(node.ToJsonString()));
    }
}
