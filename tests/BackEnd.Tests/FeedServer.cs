/*
 * Serves bodies that a test supplies over HTTP on the loopback address. The constructor finds a
 * free port by briefly binding a TcpListener to port 0, starts an HttpListener on that port, and
 * launches a background loop that answers requests. Serve stores status, content type and body in
 * a concurrent dictionary keyed by path, which the loop reads on each request, so paths can be
 * added while the server runs. Dispose closes the listener, and the loop then ends.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace BackEnd.Tests
{
    /// <summary>
    /// An internet host on this machine, serving what a test gives it (a feed, its images) to the
    /// program over HTTP; a path not given answers 404.
    /// </summary>
    public sealed class FeedServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly ConcurrentDictionary<string, (int Status, string Type, byte[] Body)> _paths = new();

        public FeedServer()
        {
            // Port 0 lets the OS pick a free port. The probe is stopped so the HttpListener can
            // bind to that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            // The loop's task is discarded; it runs until the listener closes.
            _ = AnswerAsync();
        }

        public string BaseUrl { get; }

        /// <summary>Serves the body at the path; returns its URL.</summary>
        public string Serve(string path, string body, string contentType = "application/rss+xml", int status = 200) =>
            Serve(path, Encoding.UTF8.GetBytes(body), contentType, status);

        public string Serve(string path, byte[] body, string contentType, int status = 200)
        {
            // The key always has exactly one leading slash, so "feed.xml" and "/feed.xml" are the
            // same path and match Url.AbsolutePath. Serving a path again replaces its answer.
            _paths["/" + path.TrimStart('/')] = (status, contentType, body);
            return BaseUrl + path.TrimStart('/');
        }

        private async Task AnswerAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // GetContextAsync throws once Dispose closes the listener; returning here ends the
                // loop.
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                // The lookup uses AbsolutePath, so the query string plays no part in matching.
                var (status, type, body) = _paths.TryGetValue(context.Request.Url!.AbsolutePath, out var found) ? found : (404, "text/plain", Array.Empty<byte>());
                context.Response.StatusCode = status;
                context.Response.ContentType = type;
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }
}
