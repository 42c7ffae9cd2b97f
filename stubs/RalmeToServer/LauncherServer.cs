// Stand-in for the launcher's own servers (the placeholder *.example hosts), which cannot be had
// here. A small HTTP/1.1 server on a loopback TcpListener: each connection carries one request,
// which goes to the handler mapped to the longest matching path prefix. A handler answers with
// RespondAsync, or goes on using the connection's stream until it returns (a WebSocket upgrade).
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;

namespace RalmeToServer;

public sealed partial class LauncherServer : IDisposable
{
    private readonly TcpListener listener;
    private readonly ConcurrentDictionary<string, Func<ServerExchange, Task>> routes = new();
    private readonly CancellationTokenSource stopping = new();

    /// <summary>Listens on 127.0.0.1; port 0 takes a free one.</summary>
    public LauncherServer(int port = 0)
    {
        listener = new TcpListener(IPAddress.Loopback, port);
        MapSignIn();
        MapLiveLink();
    }

    /// <summary>The address for RALMETO_SERVER, e.g. http://127.0.0.1:5080/.</summary>
    public Uri BaseAddress => new($"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/");

    /// <summary>Maps the live-link endpoints (WebSocket, products, downloads) in their own files.</summary>
    partial void MapLiveLink();

    public void Map(string pathPrefix, Func<ServerExchange, Task> handler) => routes[pathPrefix] = handler;

    public LauncherServer Start()
    {
        listener.Start();
        _ = Task.Run(AcceptLoopAsync);
        return this;
    }

    public void Dispose()
    {
        stopping.Cancel();
        listener.Stop();
    }

    private async Task AcceptLoopAsync()
    {
        while (!stopping.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync();
            }
            catch (Exception) when (stopping.IsCancellationRequested)
            {
                return;
            }

            _ = Task.Run(() => ServeAsync(client));
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        try
        {
            var stream = client.GetStream();
            var exchange = await ServerExchange.ReadAsync(stream, stopping.Token);
            if (exchange is null)
                return;

            var route = routes.Keys
                .Where(prefix => exchange.Path.StartsWith(prefix, StringComparison.Ordinal))
                .OrderByDescending(prefix => prefix.Length)
                .FirstOrDefault();
            if (route is null)
                await exchange.RespondAsync(404, new { detail = "Not found." });
            else
                await routes[route](exchange);
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine("RalmeToServer: " + exception.Message);
        }
        finally
        {
            client.Close();
        }
    }
}

/// <summary>One request on a connection and the means to answer it.</summary>
public sealed class ServerExchange
{
    private ServerExchange(Stream stream, string method, string path, Dictionary<string, string> query,
        Dictionary<string, string> headers, byte[] body)
    {
        Stream = stream;
        Method = method;
        Path = path;
        Query = query;
        Headers = headers;
        Body = body;
    }

    public Stream Stream { get; }
    public string Method { get; }
    public string Path { get; }
    public Dictionary<string, string> Query { get; }
    /// <summary>Header names are case-insensitive.</summary>
    public Dictionary<string, string> Headers { get; }
    public byte[] Body { get; }

    /// <summary>The body's form fields (application/x-www-form-urlencoded).</summary>
    public Dictionary<string, string> Form => ParseFields(Encoding.UTF8.GetString(Body));

    public string? Header(string name) => Headers.TryGetValue(name, out var value) ? value : null;

    public Task RespondAsync(int status, object body) =>
        RespondAsync(status, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body)), "application/json; charset=utf-8");

    public async Task RespondAsync(int status, byte[] body, string contentType)
    {
        var head = $"HTTP/1.1 {status} {((HttpStatusCode)status)}\r\nContent-Type: {contentType}\r\n" +
                   $"Content-Length: {body.Length}\r\nConnection: close\r\n\r\n";
        var headBytes = Encoding.ASCII.GetBytes(head);
        await Stream.WriteAsync(headBytes, 0, headBytes.Length);
        await Stream.WriteAsync(body, 0, body.Length);
        await Stream.FlushAsync();
    }

    /// <summary>
    /// Reads the request line, the headers and a Content-Length body, and no byte further, so the
    /// stream stays positioned for whatever the connection carries next. Null for an empty connection.
    /// </summary>
    internal static async Task<ServerExchange?> ReadAsync(Stream stream, CancellationToken cancellationToken)
    {
        var head = new List<byte>();
        var one = new byte[1];
        while (head.Count < 4 || head[head.Count - 4] != '\r' || head[head.Count - 3] != '\n'
               || head[head.Count - 2] != '\r' || head[head.Count - 1] != '\n')
        {
            if (await stream.ReadAsync(one, 0, 1, cancellationToken) == 0)
                return null;
            head.Add(one[0]);
            if (head.Count > 65536)
                throw new InvalidDataException("Request head too long.");
        }

        var lines = Encoding.ASCII.GetString(head.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        var requestLine = lines[0].Split(' ');
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines.Skip(1))
        {
            var colon = line.IndexOf(':');
            if (colon > 0)
                headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
        }

        var body = new byte[headers.TryGetValue("Content-Length", out var length) ? int.Parse(length) : 0];
        for (var read = 0; read < body.Length;)
        {
            var count = await stream.ReadAsync(body, read, body.Length - read, cancellationToken);
            if (count == 0)
                throw new EndOfStreamException();
            read += count;
        }

        var target = requestLine.Length > 1 ? requestLine[1] : "/";
        var question = target.IndexOf('?');
        var path = Uri.UnescapeDataString(question < 0 ? target : target.Substring(0, question));
        var query = question < 0 ? new Dictionary<string, string>() : ParseFields(target.Substring(question + 1));
        return new ServerExchange(stream, requestLine[0], path, query, headers, body);
    }

    private static Dictionary<string, string> ParseFields(string text)
    {
        var fields = new Dictionary<string, string>();
        foreach (var pair in text.Split('&'))
        {
            if (pair.Length == 0)
                continue;
            var equals = pair.IndexOf('=');
            var name = WebUtility.UrlDecode(equals < 0 ? pair : pair.Substring(0, equals));
            fields[name] = equals < 0 ? string.Empty : WebUtility.UrlDecode(pair.Substring(equals + 1));
        }

        return fields;
    }
}
