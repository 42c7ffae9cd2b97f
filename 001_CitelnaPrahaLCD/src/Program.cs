/*
 * Source-generated regexes: one matches A, B or C in angle or square brackets, or an underscore,
 * and the other matches whitespace runs.
 */
using System.Text.RegularExpressions;

namespace CitelnaPrahaLCD;

// Compile-time generated regex patterns.
internal static partial class RgbaRegexPatterns
{
    [GeneratedRegex(@"(?:<\s*[ABC]\s*>|\[\s*[ABC]\s*\]|_)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    public static partial Regex TransferMarkerRegex();

    [GeneratedRegex(@"\s+", RegexOptions.CultureInvariant)]
    public static partial Regex WhitespaceRegex();
}
