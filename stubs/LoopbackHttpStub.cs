// Base of the plain HTTP stand-ins: an HttpListener on a free port of 127.0.0.1 that hands each
// request to the stand-in's answer.
using System.Net;
using System.Net.Sockets;

namespace QuanoRia.Stubs
{
    public abstract class LoopbackHttpStub : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        protected LoopbackHttpStub()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            BaseUrl = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add(BaseUrl + "/");
        }

        protected string BaseUrl { get; }

        protected abstract Task AnswerAsync(HttpListenerContext context);

        /// <summary>Called by the stand-in once it is set up.</summary>
        protected void Start()
        {
            _listener.Start();
            _ = ServeAsync();
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => AnswerAsync(context));
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
