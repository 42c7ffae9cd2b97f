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
}
