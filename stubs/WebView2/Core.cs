// Stand-in for WebView2 (Microsoft.Web.WebView2.Core): Edge's runtime, the renderer behind it,
// cannot run here. It fetches the page it is sent to over HTTP, reports the navigation, records
// the scripts it is asked to run (WEBVIEW2_TRACE names a file that gets one line each) and hands
// out a blank capture of the control's size. No script is executed.
using System.Drawing;
using System.Drawing.Imaging;
using System.Net.Http;

namespace Microsoft.Web.WebView2.Core;

/// <summary>
/// Fields
/// </summary>
public class CoreWebView2EnvironmentOptions
{
    public CoreWebView2EnvironmentOptions(string? additionalBrowserArguments = null) =>
        AdditionalBrowserArguments = additionalBrowserArguments;

    public string? AdditionalBrowserArguments { get; }
}

public class CoreWebView2Environment
{
    private CoreWebView2Environment(string? userDataFolder) => UserDataFolder = userDataFolder;

    public string? UserDataFolder { get; }

    public static Task<CoreWebView2Environment> CreateAsync(
        string? browserExecutableFolder = null,
        string? userDataFolder = null,
        CoreWebView2EnvironmentOptions? options = null) =>
        Task.FromResult(new CoreWebView2Environment(userDataFolder));
}

public class CoreWebView2Settings
{
    public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool AreHostObjectsAllowed { get; set; } = true;
    public bool IsBuiltInErrorPageEnabled { get; set; } = true;
    public bool IsGeneralAutofillEnabled { get; set; } = true;
    public bool IsPasswordAutosaveEnabled { get; set; }
    public bool IsPinchZoomEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool IsSwipeNavigationEnabled { get; set; } = true;
    public bool IsWebMessageEnabled { get; set; } = true;
    public bool IsZoomControlEnabled { get; set; } = true;
}

public class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess) => IsSuccess = isSuccess;

    public bool IsSuccess { get; }
}

public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    internal CoreWebView2WebMessageReceivedEventArgs(string webMessageAsJson) => WebMessageAsJson = webMessageAsJson;

    public string WebMessageAsJson { get; }
}

public enum CoreWebView2ProcessFailedKind
{
    RenderProcessExited = 1
}

public class CoreWebView2ProcessFailedEventArgs : EventArgs
{
    internal CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind kind) => ProcessFailedKind = kind;

    public CoreWebView2ProcessFailedKind ProcessFailedKind { get; }
}

public enum CoreWebView2CapturePreviewImageFormat
{
    Png,
    Jpeg
}

public class CoreWebView2
{
    private static readonly HttpClient Http = new();
    private static readonly object TraceSync = new();
    private readonly WinForms.WebView2 owner;
    private readonly List<string> executedScripts = [];

    internal CoreWebView2(WinForms.WebView2 owner) => this.owner = owner;

    public CoreWebView2Settings Settings { get; } = new();

    /// <summary>The document fetched by the last navigation.</summary>
    public string DocumentText { get; private set; } = "";

    public string Source { get; private set; } = "about:blank";

    /// <summary>Every script handed over, document-created ones included, in order.</summary>
    public IReadOnlyList<string> ExecutedScripts
    {
        get { lock (executedScripts) return executedScripts.ToArray(); }
    }

    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

#pragma warning disable CS0067 // Raised by a renderer, which this stand-in has not.
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

    public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;
#pragma warning restore CS0067

    /// <summary>
    /// The id returned here is "script" followed by the number of scripts recorded so far,
    /// ExecuteScript calls included, rather than an id issued by a browser.
    /// </summary>
    public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
    {
        Record("AddScriptToExecuteOnDocumentCreated", javaScript);
        return Task.FromResult("script" + executedScripts.Count);
    }

    /// <summary>
    /// Always yields the string "null" and runs nothing, whereas WebView2 runs the script in the
    /// page and yields its result as JSON.
    /// </summary>
    public Task<string> ExecuteScriptAsync(string javaScript)
    {
        Record("ExecuteScript", javaScript);
        return Task.FromResult("null");
    }

    /// <summary>Fetches the page with an HTTP GET; NavigationCompleted reports whether it came.</summary>
    public async void Navigate(string uri)
    {
        Source = uri;
        bool success;
        try
        {
            using HttpResponseMessage response = await Http.GetAsync(uri).ConfigureAwait(true);
            success = response.IsSuccessStatusCode;
            DocumentText = success ? await response.Content.ReadAsStringAsync().ConfigureAwait(true) : "";
            WriteTrace($"Navigate {uri} -> {(int)response.StatusCode} ({DocumentText.Length} chars)");
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            success = false;
            WriteTrace($"Navigate {uri} -> {exception.GetType().Name}");
        }
        RaiseNavigationCompleted(success);
    }

    public async void NavigateToString(string htmlContent)
    {
        // Completes after the call returns, as a browser does.
        await Task.Yield();
        Source = "about:blank";
        DocumentText = htmlContent;
        WriteTrace($"NavigateToString ({htmlContent.Length} chars)");
        RaiseNavigationCompleted(true);
    }

    /// <summary>
    /// Always reports success without suspending anything, while WebView2 suspends the page's
    /// processes and may report false.
    /// </summary>
    public Task<bool> TrySuspendAsync()
    {
        WriteTrace("TrySuspend");
        return Task.FromResult(true);
    }

    public void Resume() => WriteTrace("Resume");

    /// <summary>A blank image of the control's size in its default background colour.</summary>
    public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
    {
        Size size = owner.ClientSize;
        using var bitmap = new Bitmap(Math.Max(1, size.Width), Math.Max(1, size.Height));
        using (Graphics graphics = Graphics.FromImage(bitmap)) graphics.Clear(owner.DefaultBackgroundColor);
        bitmap.Save(imageStream, imageFormat == CoreWebView2CapturePreviewImageFormat.Jpeg ? ImageFormat.Jpeg : ImageFormat.Png);
        WriteTrace($"CapturePreview {bitmap.Width}x{bitmap.Height}");
        return Task.CompletedTask;
    }

    internal void Reload()
    {
        if (Source != "about:blank") Navigate(Source);
    }

    private void RaiseNavigationCompleted(bool success)
    {
        var args = new CoreWebView2NavigationCompletedEventArgs(success);
        NavigationCompleted?.Invoke(this, args);
        owner.OnCoreNavigationCompleted(args);
    }

    private void Record(string kind, string javaScript)
    {
        lock (executedScripts) executedScripts.Add(javaScript);
        WriteTrace(kind + " " + javaScript.Replace("\r", "").Replace("\n", "\\n"));
    }

    private static void WriteTrace(string line)
    {
        string? path = Environment.GetEnvironmentVariable("WEBVIEW2_TRACE");
        if (string.IsNullOrEmpty(path)) return;
        lock (TraceSync) File.AppendAllText(path, line + Environment.NewLine);
    }
}
