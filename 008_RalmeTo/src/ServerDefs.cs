public static class ServerDefs
{
    /// <summary>
    /// Base URLs for the launcher's REST API and WebSocket.
    /// </summary>
    public const string serverUrl = "https://launcher-server.example:84/api/";
    public const string wsUrl = "wss://launcher-server.example:84/ws/";
    /// <summary>
    /// The port is separate from the one in the URLs above.
    /// </summary>
    public const int serverPort = 80;
    public const string uploadThingAppId = "YOUR_UPLOADTHING_APP_ID"; // APP ID pro UploadThing

    /// <summary>
    /// With the environment variable RALMETO_SERVER set (e.g. http://127.0.0.1:5080/), a URL keeps
    /// its path and goes to that server instead; ws/wss follow its http/https. Unset, the URL stays
    /// as written.
    /// </summary>
    public static string Resolve(string url)
    {
        string? server = Environment.GetEnvironmentVariable("RALMETO_SERVER");
        if (string.IsNullOrEmpty(server))
            return url;
        var target = new Uri(server);
        var source = new Uri(url);
        string scheme = source.Scheme.StartsWith("ws") ? (target.Scheme == "https" ? "wss" : "ws") : target.Scheme;
        return new UriBuilder(source) { Scheme = scheme, Host = target.Host, Port = target.Port }.Uri.AbsoluteUri;
    }
}
