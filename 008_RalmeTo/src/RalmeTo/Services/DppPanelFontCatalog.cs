/*
 * Parses embedded font data into nine glyph tables on first use and serves one shared catalog for
 * sizing and drawing panel text. Load runs once through the lazy instance. It starts a new table
 * at each FONT header line and stops at the FONT_TO_UTF marker. TryGetGlyph maps a rune to a panel
 * code and searches the tables in a fixed fallback order, and Measure sums the widths of the
 * glyphs that lookup finds.
 */
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace RalmeTo.Services;

/// <summary>
/// Panel font descriptions loaded from the embedded `.pydata` resource.
/// </summary>
internal sealed partial class DppPanelFontCatalog
{
    private const string ResourceName = "RalmeTo.Assets.ExternalPanels.DppPanelFonts.pydata";
    /// <summary>
    /// ExecutionAndPublication runs Load at most once, even with several first callers at the same
    /// time. If Load throws, the lazy value caches that exception and every later Instance access
    /// rethrows it.
    /// </summary>
    private static readonly Lazy<DppPanelFontCatalog> LazyInstance = new(Load, LazyThreadSafetyMode.ExecutionAndPublication);
    /// <summary>
    /// Indexed by font number, and each table maps a panel code to its glyph. Load guarantees
    /// exactly nine tables, none of them empty.
    /// </summary>
    private readonly IReadOnlyList<IReadOnlyDictionary<int, DppPanelGlyph>> fonts;

    private DppPanelFontCatalog(IReadOnlyList<IReadOnlyDictionary<int, DppPanelGlyph>> fonts) => this.fonts = fonts;

    internal static DppPanelFontCatalog Instance => LazyInstance.Value;

    /// <summary>
    /// Characters without a glyph add neither width nor spacing, so spacing falls only between
    /// drawn glyphs. For two glyphs of widths 5 and 6 with spacing 1 the result is 5 + 1 + 6 = 12,
    /// and an empty string gives 0.
    /// </summary>
    internal int Measure(int font, string text, int spacing)
    {
        var result = 0;
        var drawnCharacters = 0;
        foreach (var rune in text.EnumerateRunes())
        {
            if (!this.TryGetGlyph(font, rune, out var glyph))
            {
                continue;
            }

            // The postfix increment means the first drawn glyph sees 0 and gets no leading
            // spacing.
            if (drawnCharacters++ > 0)
            {
                result += spacing;
            }

            result += glyph.Width;
        }

        return result;
    }

    /// <summary>
    /// Search order: runes 9398 to 9400 try font 2 first, then the preferred font, then every font
    /// whose height matches the preferred font's. Runes with no panel code return false with a
    /// default glyph.
    /// </summary>
    internal bool TryGetGlyph(int preferredFont, Rune rune, out DppPanelGlyph glyph)
    {
        var panelCode = ToPanelCode(rune);
        if (panelCode < 0 || this.fonts.Count == 0)
        {
            glyph = default;
            return false;
        }

        if (rune.Value is >= 9398 and <= 9400 && this.fonts.Count > 2 && this.fonts[2].TryGetValue(panelCode, out glyph))
        {
            return true;
        }

        // Out-of-range font numbers are pinned to the ends: with nine fonts, 12 becomes 8 and -1
        // becomes 0.
        preferredFont = Math.Clamp(preferredFont, 0, this.fonts.Count - 1);
        if (this.fonts[preferredFont].TryGetValue(panelCode, out glyph))
        {
            return true;
        }

        // A font's height is taken from whichever glyph its Values yields first. Load rejects
        // empty fonts, so this is a real glyph rather than the default.
        var preferredHeight = this.fonts[preferredFont].Values.FirstOrDefault().Height;
        for (var i = 0; i < this.fonts.Count; i++)
        {
            if (this.fonts[i].Values.FirstOrDefault().Height == preferredHeight &&
                this.fonts[i].TryGetValue(panelCode, out glyph))
            {
                return true;
            }
        }

        glyph = default;
        return false;
    }

    /// <summary>
    /// Lines before the first FONT header are skipped. A glyph line that does not match the pattern
    /// is ignored without error, and a code repeated within one font keeps its last line.
    /// </summary>
    private static DppPanelFontCatalog Load()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName)
            ?? throw new InvalidDataException("Chybí vestavěná data fontů externích panelů.");
        using var reader = new StreamReader(stream, Encoding.UTF8, true);
        var fonts = new List<IReadOnlyDictionary<int, DppPanelGlyph>>(9);
        Dictionary<int, DppPanelGlyph>? current = null;
        while (reader.ReadLine() is { } rawLine)
        {
            // Everything from the FONT_TO_UTF marker onward is not read.
            if (rawLine.StartsWith("FONT_TO_UTF", StringComparison.Ordinal))
            {
                break;
            }

            if (FontStartRegex().IsMatch(rawLine))
            {
                current = new Dictionary<int, DppPanelGlyph>();
                fonts.Add(current);
                continue;
            }

            if (current is null)
            {
                continue;
            }

            var glyph = GlyphRegex().Match(rawLine);
            if (glyph.Success)
            {
                // The code is hex and the three dimensions are decimal. The bits field goes
                // through Convert.FromHexString, which throws FormatException on an odd number of
                // digits.
                var panelCode = int.Parse(glyph.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                var width = int.Parse(glyph.Groups[2].Value, CultureInfo.InvariantCulture);
                var height = int.Parse(glyph.Groups[3].Value, CultureInfo.InvariantCulture);
                var baseOffset = int.Parse(glyph.Groups[4].Value, CultureInfo.InvariantCulture);
                current[panelCode] = new DppPanelGlyph(width, height, baseOffset, Convert.FromHexString(glyph.Groups[5].Value));
            }
        }

        // Exactly nine non-empty fonts are required, because TryGetGlyph addresses fonts by
        // number, including font 2 directly.
        if (fonts.Count != 9 || fonts.Any(font => font.Count == 0))
        {
            throw new InvalidDataException("Data fontů externích panelů jsou neúplná.");
        }

        return new DppPanelFontCatalog(fonts);
    }

    /// <summary>
    /// ASCII values 32 to 127 pass through as their own value. A fixed table maps the listed code
    /// points above that range to panel codes, and everything else, including control characters,
    /// yields -1. Both 9398 and 9416 map to 240.
    /// </summary>
    private static int ToPanelCode(Rune rune)
    {
        if (rune.IsAscii && rune.Value is >= 32 and < 128)
        {
            return rune.Value;
        }

        return rune.Value switch
        {
            268 => 128,
            269 => 135,
            282 => 137,
            283 => 136,
            193 => 143,
            225 => 160,
            201 => 144,
            233 => 130,
            205 => 139,
            237 => 161,
            270 => 133,
            271 => 131,
            327 => 165,
            328 => 164,
            344 => 158,
            345 => 169,
            352 => 155,
            353 => 168,
            356 => 134,
            357 => 159,
            218 => 151,
            250 => 163,
            366 => 166,
            367 => 150,
            221 => 157,
            253 => 152,
            381 => 146,
            382 => 145,
            214 => 153,
            246 => 148,
            220 => 154,
            252 => 129,
            196 => 142,
            228 => 132,
            211 => 149,
            243 => 162,
            9398 => 240,
            9399 => 241,
            9400 => 242,
            9416 => 240,
            _ => -1
        };
    }

    // net48 has no regex source generator.
    private static readonly Regex fontStartRegex = new(@"^FONT\s+");
    private static Regex FontStartRegex() => fontStartRegex;

    /// <summary>
    /// Bit data must be lowercase hex, the code exactly four hex digits, and only the offset may be
    /// negative.
    /// </summary>
    // net48 has no regex source generator.
    private static readonly Regex glyphRegex = new(@"^(?<code>[0-9a-fA-F]{4})\s+\[(?<width>\d+),(?<height>\d+),(?<offset>-?\d+)\],b'(?<bits>[0-9a-f]*)'$");
    private static Regex GlyphRegex() => glyphRegex;
}
