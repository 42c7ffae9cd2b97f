using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace CitelnaPrahaLCD;

/// <summary>
/// Fills a panel frame (1000×660 BGRA, top-down, stride 4000) from the hidden panel window.
/// </summary>
internal interface IPanelCaptureBackend : IDisposable
{
    ValueTask<bool> CaptureAsync(PanelFrame destination, CancellationToken cancellationToken);
}

/// <summary>
/// Asks the window to render itself into a bitmap with PrintWindow, which works for a window
/// that is off-screen.
/// </summary>
internal sealed class PrintWindowPanelCapture(IntPtr window) : IPanelCaptureBackend
{
    /// <summary>Includes content composed by the GPU, such as the browser's.</summary>
    private const uint PW_RENDERFULLCONTENT = 0x00000002;
    private readonly Bitmap bitmap = new(1000, 660, PixelFormat.Format32bppArgb);

    public ValueTask<bool> CaptureAsync(PanelFrame destination, CancellationToken cancellationToken)
    {
        bool printed;
        using (Graphics graphics = Graphics.FromImage(bitmap))
        {
            IntPtr hdc = graphics.GetHdc();
            try
            {
                printed = PrintWindow(window, hdc, PW_RENDERFULLCONTENT);
            }
            finally
            {
                graphics.ReleaseHdc(hdc);
            }
        }

        if (printed) PanelBitmap.CopyTo(bitmap, destination);
        return new ValueTask<bool>(printed);
    }

    public void Dispose() => bitmap.Dispose();

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool PrintWindow(IntPtr hwnd, IntPtr hdcBlt, uint nFlags);
}

/// <summary>
/// Falls back to the browser's own preview image of the page (PNG), scaled to the panel size
/// if it differs.
/// </summary>
internal sealed class WebViewPreviewPanelCapture(WebView2 webView) : IPanelCaptureBackend
{
    public async ValueTask<bool> CaptureAsync(PanelFrame destination, CancellationToken cancellationToken)
    {
        CoreWebView2? core = webView.CoreWebView2;
        if (core is null) return false;
        using var image = new MemoryStream();
        await core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, image).ConfigureAwait(true);
        cancellationToken.ThrowIfCancellationRequested();
        image.Position = 0;
        using var preview = new Bitmap(image);
        using var panel = new Bitmap(destination.Width, destination.Height, PixelFormat.Format32bppArgb);
        using (Graphics graphics = Graphics.FromImage(panel))
        {
            graphics.DrawImage(preview, 0, 0, panel.Width, panel.Height);
        }

        PanelBitmap.CopyTo(panel, destination);
        return true;
    }

    public void Dispose()
    {
    }
}

internal static class PanelBitmap
{
    /// <summary>Copies a 32 bpp bitmap of the frame's size row by row into the frame.</summary>
    public static void CopyTo(Bitmap bitmap, PanelFrame destination)
    {
        BitmapData data = bitmap.LockBits(new Rectangle(0, 0, destination.Width, destination.Height),
            ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            for (int y = 0; y < destination.Height; y++)
            {
                Marshal.Copy(data.Scan0 + y * data.Stride, destination.Buffer, y * destination.Stride, destination.Stride);
            }
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
    }
}
