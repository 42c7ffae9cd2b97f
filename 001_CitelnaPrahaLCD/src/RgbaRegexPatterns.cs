using System.Reflection;
using System.Text.RegularExpressions;

namespace CitelnaPrahaLCD;

/// <summary>
/// [GeneratedRegex] needs the .NET 7+ source generator; on .NET Framework the other half of each
/// partial method builds the regex from the attribute on its declaration.
/// </summary>
internal static partial class RgbaRegexPatterns
{
    private static Regex? transferMarkerRegex;
    private static Regex? whitespaceRegex;

    public static partial Regex TransferMarkerRegex() => transferMarkerRegex ??= FromAttribute(nameof(TransferMarkerRegex));

    public static partial Regex WhitespaceRegex() => whitespaceRegex ??= FromAttribute(nameof(WhitespaceRegex));

    private static Regex FromAttribute(string methodName)
    {
        var attribute = typeof(RgbaRegexPatterns).GetMethod(methodName, BindingFlags.Public | BindingFlags.Static)!
            .GetCustomAttribute<GeneratedRegexAttribute>()!;
        return new Regex(attribute.Pattern, attribute.Options | RegexOptions.Compiled);
    }
}
