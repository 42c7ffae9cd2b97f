/*
 * Renders one frame of an external vehicle panel into a 170×42 byte matrix, where each pixel is 0
 * (off) or 255 (lit). Render lays out a top front band and a bottom side band, each 21 rows high.
 * Each region is drawn through DrawFitted, which picks a font and spacing, centres the text and
 * blits glyphs via DrawGlyph; InvertRect then flips regions whose invert flags XOR to true. On the
 * side band, GetViaPage cycles upcoming stops every three seconds, keeping its timer in instance
 * fields between calls. Every text goes through CleanText, which normalises characters and marker
 * suffixes before whitespace is collapsed.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace RalmeTo.Services;

internal sealed class AutonomousExternalPanelRenderer
{
    /// <summary>
    /// Pixel buffers are row-major: pixel (x, y) is at index y * MatrixWidth + x.
    /// </summary>
    private const int MatrixWidth = 170;
    private const int CombinedHeight = 42;
    private const int FrontHeight = 21;
    private const int SideTop = 21;

    private static readonly TimeSpan ViaPageDuration = TimeSpan.FromSeconds(3);
    private static readonly int[] TenPixelFonts = [0, 1, 2];
    private static readonly int[] NineteenPixelFonts = [3, 4, 5, 6, 7, 8];
    private static readonly int[] VariableDestinationFonts = [3, 4, 5, 6, 7, 8, 0, 1, 2];

    /// <summary>
    /// Via paging state that persists across Render calls on this instance: the last content
    /// identity and when it was first seen.
    /// </summary>
    private string viaIdentity = string.Empty;
    private DateTimeOffset viaStartedUtc;

    internal ExternalPanelFrame Render(in ExternalPanelContentState state, DateTimeOffset nowUtc)
    {
        // Either flag switches the side band to a one- or two-line destination layout with no via
        // page.
        var side = state.FullSide || state.NoStopsSide;
        var pixels = new byte[MatrixWidth * CombinedHeight];
        // An unpowered panel still returns a correctly sized, all-zero buffer, marked inactive.
        if (!state.Powered)
        {
            return new ExternalPanelFrame(pixels, state.FullFront, side, Active: false);
        }

        var line = CleanText(state.Line);
        var frontOne = CleanText(state.FrontLine1);
        var frontTwo = CleanText(state.FrontLine2);
        var sideDestination = CleanText(state.SideDestination);
        // An empty side destination falls back to the first front line.
        if (sideDestination.Length == 0)
        {
            sideDestination = frontOne;
        }

        if (!state.FullFront)
        {
            // Each invert is applied after its text is drawn, because DrawGlyph only sets pixels
            // to 255. Flipping first and drawing after would leave lit text on a lit background.
            // The XOR lets either flag toggle: LineInvert and GlobalInvert both true gives no
            // inversion.
            DrawFitted(pixels, line, 0, 0, 32, 21, NineteenPixelFonts, 2);
            if (state.LineInvert ^ state.GlobalInvert)
            {
                InvertRect(pixels, 0, 0, 32, 21);
            }
        }

        // Without FullFront, the first 32 columns hold the line number, so the destination uses
        // columns 32–169.
        var destinationX = state.FullFront ? 0 : 32;
        var destinationWidth = state.FullFront ? 170 : 138;
        DrawDestination(
            pixels,
            frontOne,
            frontTwo,
            destinationX,
            0,
            destinationWidth,
            21,
            state.FrontLine1Invert ^ state.GlobalInvert,
            state.FrontLine2Invert ^ state.GlobalInvert);

        // The side band always repeats the line number in its own left 32×21 box, even when
        // FullFront hides it on the front.
        DrawFitted(pixels, line, 0, 21, 32, 21, NineteenPixelFonts, 2);
        if (state.LineInvert ^ state.GlobalInvert)
        {
            InvertRect(pixels, 0, 21, 32, 21);
        }

        if (side)
        {
            // The side destination occupies columns 32–127 only; columns 128–169 of the bottom
            // band are never drawn here.
            var (firstSideLine, secondSideLine) = SplitSideDestination(
                sideDestination,
                state.SideNewlineIndex);
            DrawDestination(
                pixels,
                firstSideLine,
                secondSideLine,
                32,
                21,
                96,
                21,
                state.SideLine1Invert ^ state.SideInvert ^ state.GlobalInvert,
                state.SideLine2Invert ^ state.SideInvert ^ state.GlobalInvert);
        }
        else
        {
            // The non-side layout splits the 21 rows into an 11-row destination line and a 10-row
            // via line below it.
            DrawFitted(pixels, sideDestination, 32, 21, 96, 11, TenPixelFonts, 1);
            if (state.SideLine1Invert ^ state.SideInvert ^ state.GlobalInvert)
            {
                InvertRect(pixels, 32, 21, 96, 11);
            }

            var viaLine = GetViaPage(state, nowUtc);
            DrawFitted(pixels, viaLine, 32, 32, 96, 10, TenPixelFonts, 1);
            if (state.SideLine2Invert ^ state.SideInvert ^ state.GlobalInvert)
            {
                InvertRect(pixels, 32, 32, 96, 10);
            }
        }

        return new ExternalPanelFrame(pixels, state.FullFront, side, Active: true);
    }

    private string GetViaPage(in ExternalPanelContentState state, DateTimeOffset nowUtc)
    {
        // Line numbers 900 and above, 740 and 743 get no via line.
        if (state.LineNumber is >= 900 or 740 or 743)
        {
            return string.Empty;
        }

        // Distinct keeps the first spelling of stops that differ only in case, so the paging order
        // follows UpcomingStops.
        var stops = state.UpcomingStops
            .Select(CleanText)
            .Where(value => value.Length > 0)
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
        if (stops.Length == 0)
        {
            return string.Empty;
        }

        // The control characters U+001F and U+001E serve as separators, so different field splits
        // cannot join into the same identity. The raw side destination is used here, not the
        // front-line fallback.
        var identity = string.Join(
            '\u001F',
            state.LineNumber.ToString(CultureInfo.InvariantCulture),
            CleanText(state.SideDestination),
            string.Join('\u001E', stops));
        // Any change in line, destination or stops restarts paging at the header page.
        if (!string.Equals(identity, viaIdentity, StringComparison.Ordinal))
        {
            viaIdentity = identity;
            viaStartedUtc = nowUtc;
        }

        var elapsed = nowUtc - viaStartedUtc;
        // Page 0 is the header, and pages 1..n are the stops. With 2 stops and 7.5 s elapsed,
        // floor(7.5 / 3) = 2, and 2 % 3 = 2, which gives stops[1].
        var pageCount = stops.Length + 1;
        // A clock that moves backwards gives negative elapsed time, which is clamped to page 0.
        var page = (int)Math.Floor(Math.Max(0d, elapsed.TotalMilliseconds) / ViaPageDuration.TotalMilliseconds) % pageCount;
        if (page == 0)
        {
            return "Přes zastávky:";
        }

        return stops[page - 1];
    }

    private static void DrawDestination(
        byte[] pixels,
        string line1,
        string line2,
        int x,
        int y,
        int width,
        int height,
        bool invertLine1,
        bool invertLine2)
    {
        // With no second line, the whole height goes to one line. It tries the 19-pixel fonts
        // first and then the 10-pixel ones, with spacing 1 in regions 96 wide or narrower and 2
        // otherwise.
        if (line2.Length == 0)
        {
            DrawFitted(pixels, line1, x, y, width, height, VariableDestinationFonts, width <= 96 ? 1 : 2);
            if (invertLine1)
            {
                InvertRect(pixels, x, y, width, height);
            }

            return;
        }

        // Two lines split the height into 10 rows on top and 11 below, each line inverted on its
        // own.
        DrawFitted(pixels, line1, x, y, width, 10, TenPixelFonts, 1);
        DrawFitted(pixels, line2, x, y + 10, width, 11, TenPixelFonts, 1);
        if (invertLine1)
        {
            InvertRect(pixels, x, y, width, 10);
        }

        if (invertLine2)
        {
            InvertRect(pixels, x, y + 10, width, 11);
        }
    }

    private static (string First, string Second) SplitSideDestination(string text, int splitIndex)
    {
        // The index must fall strictly inside the text. For "AB CD" with index 2, the result is
        // ("AB", "CD"). An index of 0, a negative index or one at or past the end leaves the text
        // whole on the first line.
        if (splitIndex > 0 && splitIndex < text.Length)
        {
            return (
                text[..splitIndex].Trim(),
                text[splitIndex..].Trim());
        }

        return (text, string.Empty);
    }

    private static void DrawFitted(
        byte[] target,
        string text,
        int regionX,
        int regionY,
        int regionWidth,
        int regionHeight,
        IReadOnlyList<int> candidateFonts,
        int preferredSpacing)
    {
        // Text is cleaned again here, so callers may pass raw strings; cleaning text that is
        // already clean leaves it as it is.
        text = CleanText(text);
        if (text.Length == 0)
        {
            return;
        }

        var catalog = DppPanelFontCatalog.Instance;
        var chosenFont = candidateFonts[0];
        var chosenSpacing = Math.Max(1, preferredSpacing);
        var chosenWidth = int.MaxValue;
        var fitted = false;
        // Spacing is tried from the preferred value down to 1, and fonts in list order within each
        // spacing. The first combination whose width fits wins. If none fits, the narrowest one
        // measured is kept. With preferred spacing 2 and six fonts, all six are tried at spacing 2
        // before any at spacing 1.
        for (var spacing = Math.Max(1, preferredSpacing); spacing >= 1 && !fitted; spacing--)
        {
            foreach (var font in candidateFonts)
            {
                var width = catalog.Measure(font, text, spacing);
                if (width < chosenWidth)
                {
                    chosenFont = font;
                    chosenSpacing = spacing;
                    chosenWidth = width;
                }

                if (width <= regionWidth)
                {
                    chosenFont = font;
                    chosenSpacing = spacing;
                    chosenWidth = width;
                    fitted = true;
                    break;
                }
            }
        }

        // The text is centred horizontally. A 60-pixel text in a 96-pixel region starts 18 columns
        // in, while text that is too wide starts at the left edge and is clipped.
        var x = regionX + Math.Max(0, (regionWidth - chosenWidth) / 2);
        foreach (var rune in text.EnumerateRunes())
        {
            if (!catalog.TryGetGlyph(chosenFont, rune, out var glyph))
            {
                continue;
            }

            // Each glyph is centred vertically on its own, so glyphs of different heights share a
            // centre line rather than a baseline.
            var glyphY = regionY + Math.Max(0, (regionHeight - glyph.Height) / 2);
            DrawGlyph(target, in glyph, x, glyphY, regionX + regionWidth, regionY + regionHeight);
            x += glyph.Width + chosenSpacing;
            // Drawing stops once the pen passes the right edge. DrawGlyph also clips partial
            // glyphs at the edge.
            if (x >= regionX + regionWidth)
            {
                break;
            }
        }
    }

    private static void DrawGlyph(byte[] target, in DppPanelGlyph glyph, int x, int y, int clipRight, int clipBottom)
    {
        // Glyph bitmaps are column-major, with BytesPerColumn bytes per column and the top pixel
        // in the most significant bit. Bit 9 of column c reads byte c * BytesPerColumn + 1 with
        // mask 0x40.
        for (var column = 0; column < glyph.Width && x + column < clipRight; column++)
        {
            if (x + column < 0)
            {
                continue;
            }

            for (var bit = 0; bit < glyph.Height && y + bit < clipBottom; bit++)
            {
                if (y + bit < 0)
                {
                    continue;
                }

                var byteIndex = column * glyph.BytesPerColumn + (bit / 8);
                var mask = 1 << (7 - (bit % 8));
                // The length check skips bits past the end of a short bitmap. Only lit bits are
                // written, so glyphs are ORed onto the existing pixels.
                if (byteIndex < glyph.Pixels.Length && (glyph.Pixels[byteIndex] & mask) != 0)
                {
                    target[(y + bit) * MatrixWidth + x + column] = 255;
                }
            }
        }
    }

    private static void InvertRect(byte[] pixels, int x, int y, int width, int height)
    {
        // The rectangle is clamped to the matrix, so partly off-screen regions are inverted only
        // where they overlap it.
        var xEnd = Math.Min(MatrixWidth, x + width);
        var yEnd = Math.Min(CombinedHeight, y + height);
        for (var yy = Math.Max(0, y); yy < yEnd; yy++)
        {
            var row = yy * MatrixWidth;
            for (var xx = Math.Max(0, x); xx < xEnd; xx++)
            {
                pixels[row + xx] = pixels[row + xx] == 0 ? (byte)255 : (byte)0;
            }
        }
    }

    private static string CleanText(string value)
    {
        // Null, empty or whitespace-only input becomes the empty string.
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        value = NormalizePanelTextV2(value.Trim());
        var sb = new StringBuilder(value.Length);
        var lastWasSpace = false;
        // Each run of whitespace of any kind becomes one space. For example, " A \t\n B " becomes
        // "A B".
        foreach (var ch in value)
        {
            var isSpace = char.IsWhiteSpace(ch);
            if (isSpace && lastWasSpace)
            {
                continue;
            }

            sb.Append(isSpace ? ' ' : ch);
            lastWasSpace = isSpace;
        }

        return sb.ToString().Trim();
    }

    private static string NormalizePanelTextV2(string value)
    {
        var sb = new StringBuilder(value.Length);
        foreach (var ch in value)
        {
            // Each listed character is replaced one for one with a Czech letter with a diacritic;
            // all other characters pass through.
            sb.Append(ch switch
            {
                '\u008A' => 'Š',
                '\u009A' => 'š',
                '\u008D' => 'Ť',
                '\u009D' => 'ť',
                '\u008E' => 'Ž',
                '\u009E' => 'ž',
                'È' => 'Č',
                'è' => 'č',
                'Ì' => 'Ě',
                'ì' => 'ě',
                'Ï' => 'Ď',
                'ï' => 'ď',
                'Ò' => 'Ň',
                'ò' => 'ň',
                'Ø' => 'Ř',
                'ø' => 'ř',
                'Ù' => 'Ů',
                'ù' => 'ů',
                _ => ch
            });
        }

        // Tags <A>, <B> and <C> in any case become circled letters wherever they occur. The
        // anchored rules below only rewrite one trailing marker at the end of the text, each
        // preceded by a single space.
        var value2 = Regex.Replace(sb.ToString().Trim(), "<A>", "Ⓐ", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        value2 = Regex.Replace(value2, "<B>", "Ⓑ", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        value2 = Regex.Replace(value2, "<C>", "Ⓒ", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // The optional "~" is consumed together with the marker, so "X ™~" becomes "X Ⓑ". This is
        // why the final rule that strips a trailing "_" or "~" runs last.
        value2 = Regex.Replace(value2, "\\s*Đ\\s*(?:~)?\\s*$", " Ⓐ", RegexOptions.CultureInvariant);
        value2 = Regex.Replace(value2, "\\s*™\\s*(?:~)?\\s*$", " Ⓑ", RegexOptions.CultureInvariant);
        value2 = Regex.Replace(value2, "\\s*Â\\s*(?:~)?\\s*$", " Ⓒ", RegexOptions.CultureInvariant);
        value2 = Regex.Replace(value2, "\\s*\\}\\s*$", " Ⓑ", RegexOptions.CultureInvariant);
        value2 = Regex.Replace(value2, "\\s*\\{\\s*$", " Ⓒ", RegexOptions.CultureInvariant);
        value2 = Regex.Replace(value2, "\\s*<\\s*$", " Ⓒ", RegexOptions.CultureInvariant);
        return Regex.Replace(value2, "\\s*(?:_|~)\\s*$", string.Empty, RegexOptions.CultureInvariant).Trim();
    }

    /// <summary>
    /// Uses the same character mapping, but collapses any trailing tag or marker into the single
    /// symbol " Ⓜ" instead of distinct circled letters.
    /// </summary>
    private static string NormalizeLegacyPanelText(string value)
    {
        var sb = new StringBuilder(value.Length);
        foreach (var ch in value)
        {
            sb.Append(ch switch
            {
                '\u008A' => 'Š',
                '\u009A' => 'š',
                '\u008D' => 'Ť',
                '\u009D' => 'ť',
                '\u008E' => 'Ž',
                '\u009E' => 'ž',
                'È' => 'Č',
                'è' => 'č',
                'Ì' => 'Ě',
                'ì' => 'ě',
                'Ï' => 'Ď',
                'ï' => 'ď',
                'Ò' => 'Ň',
                'ò' => 'ň',
                'Ø' => 'Ř',
                'ø' => 'ř',
                'Ù' => 'Ů',
                'ù' => 'ů',
                _ => ch
            });
        }

        var value2 = Regex.Replace(sb.ToString().Trim(), "\\s*<(?:A|B|C)>\\s*(?:_)?\\s*$", " Ⓜ", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        return Regex.Replace(value2, "\\s*(?:Â|™|Đ|\\{|\\}|<)\\s*(?:~)?\\s*$", " Ⓜ", RegexOptions.CultureInvariant).Trim();
    }
}
