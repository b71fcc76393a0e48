/*
 * Exercises PelsatroID sign-in end to end. LocalAuthServer takes the browser's callback on a
 * loopback port, and PelsatroAuthService builds the login URL and talks to AuthServiceStub. xunit
 * builds a new instance for each test, so every test gets its own stub, callback server and HTTP
 * client, and Dispose tears them down. Events the server raises are turned into awaitable tasks
 * with a time limit, so a missing event fails the test instead of hanging it.
 */
using System.Net;
using System.Net.Sockets;
using QuanoRia.Models;
using QuanoRia.Services;
using QuanoRia.Stubs;
using Xunit;

namespace QuanoRia.Tests
{
    /// <summary>
    /// PelsatroID sign-in against the stand-in, which PELSATROMC_AUTH_URL points at. Tests of this
    /// class run one at a time, so each test's stand-in owns the variable while it runs.
    /// </summary>
    public class AuthTests : IDisposable
    {
        /// <summary>
        /// This is the upper bound on waiting for an event that the server raises on its own
        /// thread. Past it, WaitAsync throws and the test fails.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

        private readonly AuthServiceStub _stub = new AuthServiceStub();
        private readonly LocalAuthServer _server = new LocalAuthServer();
        /// <summary>
        /// This client plays the browser. It follows redirects by default, which the sign-in test
        /// relies on to land on the callback.
        /// </summary>
        private readonly HttpClient _browser = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        public AuthTests()
        {
            // This runs before every test, because the class is constructed anew each time. A test
            // that repoints the variable, as the unreachable-service one does, therefore cannot
            // carry that into the next test.
            Environment.SetEnvironmentVariable("PELSATROMC_AUTH_URL", _stub.BaseUrl);
        }

        public void Dispose()
        {
            _browser.Dispose();
            _server.Dispose();
            _stub.Dispose();
        }

        /// <summary>
        /// Binding port 0 makes the OS pick an unused loopback port, which is then released so a
        /// server can take that number. The unreachable-service test relies on nothing listening
        /// there.
        /// </summary>
        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        [Fact]
        public async Task BrowserSignIn_ReachesTheCallbackAndRaisesAuthReceivedWithTheProfile()
        {
            // RunContinuationsAsynchronously keeps the test's continuation off the server thread
            // that raises the event. TrySetResult tolerates the event firing more than once.
            var received = new TaskCompletionSource<UserProfile>(TaskCreationOptions.RunContinuationsAsynchronously);
            _server.AuthReceived += p => received.TrySetResult(p);
            _server.Start(FreePort());

            // The extra query fields go through to the sign-in page. The email and the full name
            // are percent-encoded, using UTF-8 for the non-ASCII letter, and the assertions below
            // expect them back decoded in the profile.
            string url = PelsatroAuthService.GetWebLoginUrl(_server.Port) + "&user=Ayse&email=ayse%40example.com&full_name=Ay%C5%9Fe%20Y";
            var page = await _browser.GetAsync(url);

            // The client followed the redirect, so the final request URI shows where it ended.
            // GetLeftPart drops the query that carries the code.
            Assert.Equal($"http://127.0.0.1:{_server.Port}/callback", page.RequestMessage!.RequestUri!.GetLeftPart(UriPartial.Path));
            var profile = await received.Task.WaitAsync(Wait);
            Assert.Equal("Ayse", profile.Username);
            Assert.Equal("ayse@example.com", profile.Email);
            Assert.Equal("Ayşe Y", profile.FullName);
            // The token and UUID are generated, so only their presence and GUID form are checked.
            Assert.False(string.IsNullOrEmpty(profile.AccessToken));
            Assert.True(Guid.TryParse(profile.Uuid, out _));
        }

        [Fact]
        public async Task Show_AnswersWithTheMarkerAndRaisesShowWindowRequested()
        {
            var shown = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _server.ShowWindowRequested += () => shown.TrySetResult();
            _server.Start(FreePort());

            string body = await _browser.GetStringAsync($"http://127.0.0.1:{_server.Port}/show");

            Assert.Contains("PelsatroMcAuth", body);
            await shown.Task.WaitAsync(Wait);
        }

        [Theory]
        [InlineData("error=auth_denied")]
        [InlineData("code=never-issued")]
        public async Task Callback_DeniedOrRefusedCode_RaisesNothingButStillAnswers(string query)
        {
            // The flag stays false unless AuthReceived fires. The callback must still answer 200
            // for a denied sign-in or for a code that was never issued.
            bool raised = false;
            _server.AuthReceived += _ => raised = true;
            _server.Start(FreePort());

            var page = await _browser.GetAsync($"http://127.0.0.1:{_server.Port}/callback?{query}");

            Assert.Equal(HttpStatusCode.OK, page.StatusCode);
            Assert.False(raised);
        }

        [Fact]
        public async Task Start_OnAPortInUse_LeavesItStoppedAndLogs_WhileARepeatedStartKeepsTheFirstRunning()
        {
            _server.Start(FreePort());
            // A second Start on a running server is expected to leave it running on the same port.
            _server.Start(_server.Port);
            string log = "";
            using var second = new LocalAuthServer();
            second.LogMessage += m => log = m;

            // The first server holds this port, so this Start must fail without throwing. It must
            // leave IsRunning false and send a message through LogMessage.
            second.Start(_server.Port);

            Assert.True(_server.IsRunning);
            Assert.False(second.IsRunning);
            Assert.NotEqual("", log);
            Assert.Contains("PelsatroMcAuth", await _browser.GetStringAsync($"http://127.0.0.1:{_server.Port}/show"));
        }

        [Fact]
        public async Task GameSessionThenJoinToken_ForASignedInUser_GiveAFreshJoinToken()
        {
            var profile = await SignInAsync("Mehmet");

            // The session token from registration feeds the join-token request, and registration
            // must keep the UUID that sign-in gave.
            var (registered, sessionToken, uuid, _) = await PelsatroAuthService.RegisterGameSessionAsync(profile.Username, profile.AccessToken, profile.Email);
            Assert.True(registered);
            Assert.False(string.IsNullOrEmpty(sessionToken));
            Assert.Equal(profile.Uuid, uuid);

            // The test asks for a lifetime of 120 and expects it echoed back. The join token must
            // differ from the session token it was issued from.
            var (issued, joinToken, joinUuid, ttl, _) = await PelsatroAuthService.IssueJoinTokenAsync(profile.Username, sessionToken, profile.Email, 120);
            Assert.True(issued);
            Assert.False(string.IsNullOrEmpty(joinToken));
            Assert.NotEqual(sessionToken, joinToken);
            Assert.Equal(profile.Uuid, joinUuid);
            Assert.Equal(120, ttl);
        }

        [Fact]
        public async Task GameSessionAndJoinToken_WithATokenNeverIssued_AreRefusedWithAStatus()
        {
            // Signing in first means the user exists, so the 401 below comes from the token "0"
            // alone.
            await SignInAsync("Mehmet");

            var (registered, _, _, status) = await PelsatroAuthService.RegisterGameSessionAsync("Mehmet", "0", "");
            var (issued, _, _, _, joinStatus) = await PelsatroAuthService.IssueJoinTokenAsync("Mehmet", "0", "", 120);

            Assert.False(registered);
            Assert.Contains("401", status);
            Assert.False(issued);
            Assert.Contains("401", joinStatus);
        }

        [Fact]
        public async Task UnreachableService_GivesNullAndFalseWithAStatus_NotAnException()
        {
            // This points the service at a port where nothing listens, so every request fails to
            // connect. The methods must report that through their return values.
            Environment.SetEnvironmentVariable("PELSATROMC_AUTH_URL", $"http://127.0.0.1:{FreePort()}");

            Assert.Null(await PelsatroAuthService.ExchangeCodeForProfileAsync("abc"));
            var (registered, _, _, status) = await PelsatroAuthService.RegisterGameSessionAsync("Mehmet", "t", "");
            Assert.False(registered);
            Assert.NotEqual("", status);
        }

        /// <summary>Takes the code from the sign-in page's redirect without following it and exchanges it.</summary>
        private async Task<UserProfile> SignInAsync(string user)
        {
            // Because the redirect is not followed, the Location header can be read directly, and
            // the callback port passed to GetWebLoginUrl is never contacted.
            using var noRedirect = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            var redirect = await noRedirect.GetAsync(PelsatroAuthService.GetWebLoginUrl(FreePort()) + "&user=" + user);
            // This takes everything after the first "code=", so it relies on code being the last
            // field of the query.
            string code = redirect.Headers.Location!.Query.Split("code=")[1];
            // The query is still percent-encoded, so it is unescaped before the exchange.
            var profile = await PelsatroAuthService.ExchangeCodeForProfileAsync(Uri.UnescapeDataString(code));
            Assert.NotNull(profile);
            return profile!;
        }
    }
}
