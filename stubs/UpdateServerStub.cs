// Stand-in for the launcher's update server: serves on loopback the version manifest that
// LauncherUpdateService.CheckForUpdateAsync reads, built from the values it was given.
using System.Net;
using System.Text;
using System.Text.Json;

namespace QuanoRia.Stubs
{
    public sealed class UpdateServerStub : LoopbackHttpStub
    {
        private readonly string _manifestJson;

        public UpdateServerStub(string latestVersion, string minVersion, bool forceUpdate, string[] changelog,
            string downloadUrl = "", string sha256 = "", long fileSize = 0)
        {
            _manifestJson = JsonSerializer.Serialize(new Dictionary<string, object>
            {
                ["latest_version"] = latestVersion,
                ["min_version"] = minVersion,
                ["force_update"] = forceUpdate,
                ["changelog"] = changelog,
                ["download_url"] = downloadUrl,
                ["sha256"] = sha256,
                ["file_size"] = fileSize
            });
            Start();
        }

        public string Url => BaseUrl + "/api/version";

        protected override async Task AnswerAsync(HttpListenerContext context)
        {
            var found = context.Request.Url?.AbsolutePath == "/api/version";
            var body = Encoding.UTF8.GetBytes(found ? _manifestJson : "{}");
            context.Response.StatusCode = found ? 200 : 404;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }
}
