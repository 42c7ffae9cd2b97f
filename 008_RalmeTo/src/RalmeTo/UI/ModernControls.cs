using System.Drawing.Drawing2D;

namespace RalmeTo.UI;

/// <summary>
/// Colours and fonts of the launcher's dark theme.
/// </summary>
internal static class ModernTheme
{
    public static Color Background { get; } = Color.FromArgb(17, 20, 27);
    public static Color Surface { get; } = Color.FromArgb(25, 29, 38);
    public static Color SurfaceRaised { get; } = Color.FromArgb(34, 39, 51);
    public static Color SurfaceHover { get; } = Color.FromArgb(45, 51, 66);
    public static Color Text { get; } = Color.FromArgb(236, 239, 244);
    public static Color TextMuted { get; } = Color.FromArgb(150, 158, 175);
    public static Color Accent { get; } = Color.FromArgb(92, 106, 240);
    public static Color AccentLight { get; } = Color.FromArgb(122, 134, 255);
    public static Color Border { get; } = Color.FromArgb(54, 61, 77);
    public static Color Warning { get; } = Color.FromArgb(240, 180, 60);
    public static Color Cyan { get; } = Color.FromArgb(64, 200, 220);

    public static Font Font(float size, FontStyle style = FontStyle.Regular) =>
        new("Segoe UI", size, style, GraphicsUnit.Point);
}

/// <summary>
/// Flat button with rounded corners that paints its own fill, hover and pressed colours.
/// </summary>
internal class ModernButton : Button
{
    private bool hovered;
    private bool pressed;

    public ModernButton()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        Cursor = Cursors.Hand;
    }

    public Color BorderColor { get; set; } = ModernTheme.Border;
    public int CornerRadius { get; set; } = 4;
    public bool DrawBorder { get; set; }
    public Color FillColor { get; set; } = ModernTheme.SurfaceRaised;
    public Color HoverColor { get; set; } = ModernTheme.SurfaceHover;
    public Color PressedColor { get; set; } = ModernTheme.Accent;

    protected override void OnMouseEnter(EventArgs e)
    {
        hovered = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        hovered = false;
        pressed = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseDown(MouseEventArgs mevent)
    {
        pressed = true;
        Invalidate();
        base.OnMouseDown(mevent);
    }

    protected override void OnMouseUp(MouseEventArgs mevent)
    {
        pressed = false;
        Invalidate();
        base.OnMouseUp(mevent);
    }

    protected override void OnPaint(PaintEventArgs pevent)
    {
        var graphics = pevent.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.Clear(Parent?.BackColor ?? ModernTheme.Background);
        var fill = !Enabled ? ModernTheme.Surface : pressed ? PressedColor : hovered ? HoverColor : FillColor;
        var bounds = new Rectangle(0, 0, Width - 1, Height - 1);
        using (var path = RoundedRectangle(bounds, CornerRadius))
        {
            using var brush = new SolidBrush(fill);
            graphics.FillPath(brush, path);
            if (DrawBorder)
            {
                using var pen = new Pen(BorderColor);
                graphics.DrawPath(pen, path);
            }
        }

        TextRenderer.DrawText(graphics, Text, Font, bounds, Enabled ? ForeColor : ModernTheme.TextMuted,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
    }

    internal static GraphicsPath RoundedRectangle(Rectangle bounds, int radius)
    {
        var path = new GraphicsPath();
        var diameter = Math.Min(radius * 2, Math.Min(bounds.Width, bounds.Height));
        if (diameter <= 0)
        {
            path.AddRectangle(bounds);
            return path;
        }

        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }
}

/// <summary>
/// Rounded status label: a coloured dot followed by the text.
/// </summary>
internal class StatusPill : Control
{
    private Color dotColor = ModernTheme.Warning;

    public StatusPill()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = ModernTheme.SurfaceRaised;
    }

    public Color DotColor
    {
        get => dotColor;
        set
        {
            dotColor = value;
            Invalidate();
        }
    }

    protected override void OnTextChanged(EventArgs e)
    {
        Invalidate();
        base.OnTextChanged(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.Clear(Parent?.BackColor ?? ModernTheme.Surface);
        var bounds = new Rectangle(0, 0, Width - 1, Height - 1);
        using (var path = ModernButton.RoundedRectangle(bounds, Height / 2))
        using (var brush = new SolidBrush(BackColor))
            graphics.FillPath(brush, path);

        var dotSize = Math.Max(6, Height / 3);
        using (var dot = new SolidBrush(DotColor))
            graphics.FillEllipse(dot, 10, (Height - dotSize) / 2, dotSize, dotSize);

        var textBounds = new Rectangle(16 + dotSize, 0, Math.Max(0, Width - 22 - dotSize), Height);
        TextRenderer.DrawText(graphics, Text, Font, textBounds, ForeColor,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }
}
