// Stand-in for WebView2 (Microsoft.Web.WebView2.WinForms): Edge's runtime cannot run here. A plain
// control that owns the stand-in CoreWebView2 (see Core.cs).
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    public bool AllowExternalDrop { get; set; } = true;

    public Color DefaultBackgroundColor { get; set; } = Color.White;

    public double ZoomFactor { get; set; } = 1;

    /// <summary>Null until EnsureCoreWebView2Async (not annotated, as in the real control).</summary>
    public CoreWebView2 CoreWebView2 { get; private set; } = null!;

    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

    public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
    {
        CoreWebView2 ??= new CoreWebView2(this);
        return Task.CompletedTask;
    }

    public void Reload() => CoreWebView2?.Reload();

    internal void OnCoreNavigationCompleted(CoreWebView2NavigationCompletedEventArgs args) =>
        NavigationCompleted?.Invoke(this, args);
}
