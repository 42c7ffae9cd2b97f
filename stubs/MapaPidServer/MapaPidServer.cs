// Stand-in for mapaPidExecutable/mapa.exe, the local map server that is not in the repository. It
// answers the launcher's GET /setpos on http://localhost:8080/ and records each request: decoded in
// Positions, as received on the console and, when given, one line a request in a file.
using System.Net;

namespace MapaPidServer;

public sealed class MapaPidServer : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly string? recordFile;

    public MapaPidServer(string prefix = "http://localhost:8080/", string? recordFile = null)
    {
        this.recordFile = recordFile;
        listener.Prefixes.Add(prefix);
        listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public List<Dictionary<string, string>> Positions { get; } = new();

    public static void Main(string[] args)
    {
        using var server = new MapaPidServer(recordFile: args.Length > 0 ? args[0] : null);
        Console.WriteLine("mapa: http://localhost:8080/setpos");
        Thread.Sleep(Timeout.Infinite);
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception) when (!listener.IsListening)
            {
                return;
            }

            string rawUrl = context.Request.RawUrl ?? string.Empty;
            int queryStart = rawUrl.IndexOf('?');
            string path = queryStart < 0 ? rawUrl : rawUrl.Substring(0, queryStart);
            if (path == "/setpos")
            {
                var position = new Dictionary<string, string>();
                foreach (string pair in rawUrl.Substring(queryStart + 1).Split('&'))
                {
                    string[] parts = pair.Split(new[] { '=' }, 2);
                    position[WebUtility.UrlDecode(parts[0])] = parts.Length > 1 ? WebUtility.UrlDecode(parts[1]) : string.Empty;
                }
                lock (Positions)
                    Positions.Add(position);
                Console.WriteLine(rawUrl);
                if (recordFile != null)
                    File.AppendAllText(recordFile, rawUrl + Environment.NewLine);
            }
            else
            {
                context.Response.StatusCode = 404;
            }
            context.Response.Close();
        }
    }

    public void Dispose() => listener.Close();
}
