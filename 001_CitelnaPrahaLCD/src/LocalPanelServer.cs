using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace CitelnaPrahaLCD;

/// <summary>
/// Loopback HTTP server for the panel page: the files under the content root, and the current
/// payload at /omsi/payload.json, which the page reads for its line and stops.
/// </summary>
internal sealed class LocalPanelServer : IAsyncDisposable
{
    /// <summary>
    /// The page polls this path, and it is matched after percent-decoding, so an escaped form of
    /// the same path is answered too.
    /// </summary>
    private const string PayloadPath = "/omsi/payload.json";
    private static readonly JsonSerializerOptions PayloadJson = new(JsonSerializerDefaults.Web);
    private readonly string contentRoot;
    private readonly IPanelPayloadProvider payloads;
    private readonly HttpListener listener = new();
    private readonly Task serving;
    private int disposed;

    public LocalPanelServer(string contentRoot, IPanelPayloadProvider payloads)
    {
        this.contentRoot = Path.GetFullPath(contentRoot);
        this.payloads = payloads ?? throw new ArgumentNullException(nameof(payloads));
        // HttpListener cannot pick a port itself: a socket bound to port 0 finds a free one.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        // Binding port 0 makes the OS pick a free loopback port. The probe is then stopped so
        // HttpListener can bind that port.
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        PanelUri = new Uri($"http://127.0.0.1:{port}/citelnapraha/index.html");
        serving = Task.Run(ServeAsync);
    }

    public Uri PanelUri { get; }

    private async Task ServeAsync()
    {
        while (Volatile.Read(ref disposed) == 0)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                // Stop in DisposeAsync ends the wait.
                return;
            }

            // Each request is answered on its own task, so a slow response does not hold up the
            // next GetContextAsync.
            _ = Task.Run(() => Answer(context));
        }
    }

    private void Answer(HttpListenerContext context)
    {
        HttpListenerResponse response = context.Response;
        try
        {
            string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
            byte[] body;
            if (path == PayloadPath)
            {
                body = JsonSerializer.SerializeToUtf8Bytes(payloads.Current, PayloadJson);
                response.ContentType = "application/json; charset=utf-8";
            }
            else
            {
                string file = Path.GetFullPath(Path.Combine(contentRoot, path.TrimStart('/')));
                // GetFullPath has already resolved any ".." segments. The trailing separator
                // rejects the root itself and any sibling folder that shares its prefix, for
                // example "Panel" against "PanelX\a.js".
                if (!file.StartsWith(contentRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(file))
                {
                    response.StatusCode = 404;
                    return;
                }

                body = File.ReadAllBytes(file);
                response.ContentType = ContentType(file);
            }

            // no-store makes the page fetch the payload again on every poll instead of reusing a
            // cached copy.
            response.Headers["Cache-Control"] = "no-store";
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
        }
        catch (Exception exception) when (exception is IOException or HttpListenerException or ObjectDisposedException)
        {
            // The page went away mid-answer.
        }
        finally
        {
            try
            {
                // The 404 branch returns through here as well, so Close is what sends that status.
                response.Close();
            }
            catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException)
            {
            }
        }
    }

    private static string ContentType(string file) => Path.GetExtension(file).ToLowerInvariant() switch
    {
        ".html" or ".htm" => "text/html; charset=utf-8",
        ".js" => "text/javascript; charset=utf-8",
        ".css" => "text/css; charset=utf-8",
        ".json" => "application/json; charset=utf-8",
        _ => "application/octet-stream"
    };

    public async ValueTask DisposeAsync()
    {
        // Exchange lets only the first call stop the listener; any later call returns at once.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        listener.Stop();
        listener.Close();
        // Stopping the listener ends the pending wait in ServeAsync. Awaiting the task means the
        // accept loop has finished before disposal completes.
        await serving.ConfigureAwait(false);
    }
}
