// Stand-in for the launcher server's live link (WebSocket /ws/), which cannot be had here. A
// connection counts only once its first message carries a token this server issued at sign-in;
// after that every message it sends is recorded (LiveLinkMessages, and on the console).
// SendDispatcherMessage and SendMapaPidData, or the console lines "dispecink <text>" and
// "mapaPid <file holding a JSON array of drivers>", go to every connection.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RalmeToServer;

public sealed record LiveLinkMessage(string User, string Type, JObject Message);

public sealed partial class LauncherServer
{
    private readonly ConcurrentDictionary<LiveLinkConnection, string> liveLinks = new();

    public ConcurrentQueue<LiveLinkMessage> LiveLinkMessages { get; } = new();

    /// <summary>The users of the connections that gave a valid token and are still open.</summary>
    public IReadOnlyCollection<string> LiveLinkUsers => liveLinks.Values.ToList();

    partial void MapLiveLink()
    {
        Map("/ws/", LiveLinkAsync);
        MapProducts();
    }

    public Task SendDispatcherMessage(string text) =>
        SendToLiveLinksAsync(new { type = "dispecink_message", message = text });

    public Task SendMapaPidData(JArray drivers) =>
        SendToLiveLinksAsync(new { type = "mapaPid_data", data = drivers });

    public async Task ReadConsoleCommandsAsync(TextReader input)
    {
        while (await input.ReadLineAsync() is { } line)
        {
            var parts = line.Split(new[] { ' ' }, 2);
            try
            {
                if (parts[0] == "dispecink" && parts.Length == 2)
                    await SendDispatcherMessage(parts[1]);
                else if (parts[0] == "mapaPid" && parts.Length == 2)
                    await SendMapaPidData(JArray.Parse(File.ReadAllText(parts[1])));
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine("RalmeToServer: " + exception.Message);
            }
        }
    }

    private Task SendToLiveLinksAsync(object message)
    {
        var json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message));
        return Task.WhenAll(liveLinks.Keys.Select(link => link.SendAsync(json)));
    }

    private async Task LiveLinkAsync(ServerExchange exchange)
    {
        var key = exchange.Header("Sec-WebSocket-Key");
        if (key is null || !string.Equals(exchange.Header("Upgrade"), "websocket", StringComparison.OrdinalIgnoreCase))
        {
            await exchange.RespondAsync(400, new { detail = "WebSocket expected." });
            return;
        }

        string accept;
        using (var sha1 = SHA1.Create())
            accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
        var head = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\n" +
                                           $"Connection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n");
        await exchange.Stream.WriteAsync(head, 0, head.Length);

        using var socket = WebSocketProtocol.CreateFromStream(exchange.Stream, true, null, TimeSpan.FromSeconds(30));
        var link = new LiveLinkConnection(socket);
        string? user = null;
        try
        {
            while (await link.ReceiveAsync(stopping.Token) is { } text)
            {
                var message = JObject.Parse(text);
                if (user is null)
                {
                    user = UserOfToken((string?)message["token"]);
                    if (user is null)
                    {
                        await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, "Neplatný token.", stopping.Token);
                        return;
                    }
                    liveLinks[link] = user;
                    Console.WriteLine($"ws {user}: connected");
                    continue;
                }

                LiveLinkMessages.Enqueue(new LiveLinkMessage(user, (string?)message["type"] ?? string.Empty, message));
                Console.WriteLine($"ws {user}: {text}");
            }
        }
        finally
        {
            liveLinks.TryRemove(link, out _);
        }
    }

    private sealed class LiveLinkConnection(WebSocket socket)
    {
        private readonly SemaphoreSlim sendGate = new(1, 1);

        public async Task SendAsync(byte[] json)
        {
            await sendGate.WaitAsync();
            try
            {
                await socket.SendAsync(new ArraySegment<byte>(json), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            finally
            {
                sendGate.Release();
            }
        }

        /// <summary>The next text message, or null once the client closed the connection.</summary>
        public async Task<string?> ReceiveAsync(CancellationToken cancellationToken)
        {
            var buffer = new byte[4096];
            using var message = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
                    return null;
                }
                message.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);

            return Encoding.UTF8.GetString(message.ToArray());
        }
    }
}
