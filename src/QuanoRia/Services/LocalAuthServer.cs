/*
 * Runs a loopback-only HTTP listener for two callers: the browser, which the sign-in page sends
 * back here, and a second launcher, which asks this one to raise its window. Start binds the
 * listener and hands it to a background accept loop. Each accepted connection is served on its own
 * task, which reads one GET request, routes it by path and writes a single response before
 * closing. The callback path exchanges the code for a profile and raises AuthReceived, and /show
 * raises ShowWindowRequested. Failures are reported only through LogMessage. Events are raised on
 * worker threads, and _gate lets Start, Stop, Dispose and the properties be called from any
 * thread.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using QuanoRia.Models;

namespace QuanoRia.Services
{
    /// <summary>
    /// A small HTTP/1.1 server on 127.0.0.1. The sign-in page sends the browser back to
    /// <c>/callback?code=…</c>, and a second launcher asks <c>/show</c> to bring this one forward.
    /// TcpListener is used rather than HttpListener because it needs no URL ACL (admin rights) on
    /// Windows.
    /// </summary>
    public class LocalAuthServer : IDisposable
    {
        /// <summary>App.TryActivateExistingLauncherInstance looks for this in the /show answer.</summary>
        private const string ShowMarker = "PelsatroMcAuth";

        /// <summary>
        /// Guards _listener, _cts and _port together; a non-null _listener is what both IsRunning
        /// and Start treat as running.
        /// </summary>
        private readonly object _gate = new object();
        private TcpListener? _listener;
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Holds the requested port until the bind succeeds, then the port actually bound; the two
        /// differ when 0 is requested and the system picks a port.
        /// </summary>
        private int _port;

        /// <summary>
        /// Raised on a worker thread, before the success page is written to the browser.
        /// </summary>
        public event Action<UserProfile>? AuthReceived;
        public event Action? ShowWindowRequested;
        public event Action<string>? LogMessage;

        public bool IsRunning
        {
            get { lock (_gate) return _listener != null; }
        }

        /// <summary>The port listened on, or the one last asked for when the start failed.</summary>
        public int Port
        {
            get { lock (_gate) return _port; }
        }

        /// <summary>Starts listening; does nothing while already running. A port in use leaves it stopped.</summary>
        public void Start(int port)
        {
            lock (_gate)
            {
                if (_listener != null)
                    return;
                // Recorded before the bind, so Port still reports the requested port if
                // listener.Start throws.
                _port = port;
            }

            var listener = new TcpListener(IPAddress.Loopback, port);
            try
            {
                // Binding happens outside the lock; a SocketException, such as a port already in
                // use, is only logged, and _listener stays null so a later Start can try again.
                listener.Start();
            }
            catch (SocketException ex)
            {
                LogMessage?.Invoke($"Yerel giriş sunucusu {port} portunda başlatılamadı: {ex.Message}");
                return;
            }

            var cts = new CancellationTokenSource();
            lock (_gate)
            {
                _listener = listener;
                _cts = cts;
                // Reads back the bound port: for example, Start(0) might bind 51234, and Port then
                // returns 51234 instead of 0.
                _port = ((IPEndPoint)listener.LocalEndpoint).Port;
            }

            // The loop receives its own listener and token rather than reading the fields, so it
            // can still recognise and stop its own listener after the fields are cleared or
            // replaced.
            _ = Task.Run(() => AcceptLoopAsync(listener, cts.Token));
        }

        private async Task AcceptLoopAsync(TcpListener listener, CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync(ct);
                }
                catch (Exception ex)
                {
                    // Dispose cancels the token; anything else means the listener died, so it is
                    // marked stopped and the next sign-in starts it again.
                    if (!ct.IsCancellationRequested)
                    {
                        LogMessage?.Invoke("Yerel giriş sunucusu durdu: " + ex.Message);
                        // Passing this loop's listener means a listener that a later Start put in
                        // place is left running.
                        Stop(listener);
                    }
                    return;
                }

                // Not awaited, so a slow or silent client never holds up the next accept.
                _ = Task.Run(() => HandleClientAsync(client));
            }
        }

        private async Task HandleClientAsync(TcpClient client)
        {
            using (client)
            {
                try
                {
                    // A browser may open a connection and send nothing; the time-out drops it.
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                    var stream = client.GetStream();
                    // With leaveOpen, disposing the reader leaves closing the stream to the
                    // TcpClient's using, after the response has been written.
                    using var reader = new StreamReader(stream, Encoding.ASCII, false, 1024, leaveOpen: true);

                    string? requestLine = await reader.ReadLineAsync(timeout.Token);
                    string? header;
                    // Headers are read and discarded up to the blank line that ends them; a GET
                    // has no body, so nothing after that line is read. A closed connection returns
                    // null, which also ends the loop.
                    do
                    {
                        header = await reader.ReadLineAsync(timeout.Token);
                    }
                    while (!string.IsNullOrEmpty(header));

                    // "GET /callback?code=x HTTP/1.1" splits into method, target and version; a
                    // missing request line becomes empty, which gives one part and so the 405
                    // answer.
                    string[] parts = (requestLine ?? string.Empty).Split(' ');
                    if (parts.Length < 2 || parts[0] != "GET")
                    {
                        await WriteResponseAsync(stream, "405 Method Not Allowed", "text/plain", "Yalnızca GET desteklenir.");
                        return;
                    }

                    string target = parts[1];
                    // Splits at the first '?': for example, /callback?code=x&state=y gives path
                    // /callback and query code=x&state=y.
                    int q = target.IndexOf('?');
                    string path = q >= 0 ? target.Substring(0, q) : target;
                    string query = q >= 0 ? target.Substring(q + 1) : string.Empty;

                    if (path == "/show")
                    {
                        ShowWindowRequested?.Invoke();
                        // The reply carries ShowMarker so the caller can tell this launcher apart
                        // from another program answering on the same port.
                        await WriteResponseAsync(stream, "200 OK", "text/plain", ShowMarker + " OK");
                    }
                    else if (path == "/callback")
                    {
                        // The page is built only after the code exchange finishes, so the browser
                        // waits for that exchange.
                        string page = await HandleCallbackAsync(query);
                        await WriteResponseAsync(stream, "200 OK", "text/html", page);
                    }
                    else
                    {
                        await WriteResponseAsync(stream, "404 Not Found", "text/plain", "Bulunamadı.");
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from reading, from the exchange or from writing is only
                    // logged; the using still disposes the client, with no response sent if the
                    // failure came before writing.
                    LogMessage?.Invoke("Yerel giriş isteği işlenemedi: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Exchanges the code and raises AuthReceived before the page goes out, so the browser's
        /// answer comes after the launcher has the profile. Returns the page to show.
        /// </summary>
        private async Task<string> HandleCallbackAsync(string query)
        {
            string? code = GetQueryValue(query, "code");
            string? error = GetQueryValue(query, "error");

            // An error parameter takes precedence over a code, so a redirect carrying both is
            // treated as refused.
            if (!string.IsNullOrEmpty(error) || string.IsNullOrEmpty(code))
            {
                // The fallback text is used when no error was given, which means the code was
                // missing or empty.
                LogMessage?.Invoke("PelsatroID girişi iptal edildi veya reddedildi: " + (error ?? "kod yok"));
                return BuildPage("Giriş iptal edildi", "PelsatroID yetkilendirmesi tamamlanmadı. Launcher'a dönüp tekrar deneyebilirsiniz.");
            }

            // Only a non-empty code reaches the exchange; a null profile means the code was not
            // accepted.
            var profile = await PelsatroAuthService.ExchangeCodeForProfileAsync(code);
            if (profile == null)
            {
                LogMessage?.Invoke("PelsatroID giriş kodu doğrulanamadı.");
                return BuildPage("Giriş doğrulanamadı", "Giriş kodu doğrulanamadı. Launcher'dan tekrar giriş yapmayı deneyin.");
            }

            LogMessage?.Invoke("PelsatroID girişi alındı: " + profile.Username);
            AuthReceived?.Invoke(profile);
            // The username is HTML-encoded because it is placed inside the page markup.
            return BuildPage("Giriş başarılı", $"Hoş geldin, {WebUtility.HtmlEncode(profile.Username)}! Bu sekmeyi kapatıp launcher'a dönebilirsiniz.");
        }

        private static string? GetQueryValue(string query, string name)
        {
            // Returns the value of the first pair whose name matches exactly and skips pairs that
            // have no '='. The '+' characters become spaces before percent-decoding, so
            // "code=a%2Bb+c" gives "a+b c"; decoding first would turn the encoded plus into a
            // space as well.
            foreach (string pair in query.Split('&'))
            {
                string[] kv = pair.Split('=', 2);
                if (kv.Length == 2 && kv[0] == name)
                    return Uri.UnescapeDataString(kv[1].Replace('+', ' '));
            }
            return null;
        }

        private static string BuildPage(string title, string message)
        {
            // title and message are inserted as they are, so callers pass text that is already
            // HTML-safe.
            return "<!DOCTYPE html><html lang=\"tr\"><head><meta charset=\"utf-8\"><title>PelsatroMC - " + title + "</title></head>"
                + "<body style=\"font-family:sans-serif;background:#0f1115;color:#e5e7eb;text-align:center;padding-top:80px\">"
                + "<h2>" + title + "</h2><p>" + message + "</p></body></html>";
        }

        private static async Task WriteResponseAsync(Stream stream, string status, string contentType, string body)
        {
            // Content-Length counts UTF-8 bytes rather than characters, since non-ASCII letters
            // take more than one byte.
            byte[] bodyBytes = Encoding.UTF8.GetBytes(body);
            // Connection: close tells the browser the connection ends after this one response,
            // which matches the using that disposes the client.
            string head = $"HTTP/1.1 {status}\r\nContent-Type: {contentType}; charset=utf-8\r\nContent-Length: {bodyBytes.Length}\r\nConnection: close\r\n\r\n";
            byte[] headBytes = Encoding.ASCII.GetBytes(head);
            await stream.WriteAsync(headBytes);
            await stream.WriteAsync(bodyBytes);
            await stream.FlushAsync();
        }

        /// <summary>Stops the given listener if it is still the current one.</summary>
        private void Stop(TcpListener listener)
        {
            lock (_gate)
            {
                // A listener that has already been replaced or stopped is ignored, so a late call
                // from an old accept loop cannot stop a newer listener.
                if (_listener != listener)
                    return;
                // Cancelling before the listener stops lets the accept loop tell a deliberate stop
                // from a failure.
                _cts?.Cancel();
                _cts?.Dispose();
                _cts = null;
                _listener = null;
            }
            // Called outside the lock; it ends any pending accept, and the loop then sees the
            // token already cancelled and exits quietly.
            listener.Stop();
        }

        public void Dispose()
        {
            TcpListener? listener;
            // Only reads the current listener under the lock; Stop rechecks it, so a racing Stop
            // runs once. Start may be called again after Dispose.
            lock (_gate)
                listener = _listener;
            if (listener != null)
                Stop(listener);
        }
    }
}
