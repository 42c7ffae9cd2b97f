using System.Globalization;
using System.Text;

namespace RalmeTo.Services;

// Nothing in the launcher loads or shows the stop catalog; these carry only what its snapshot and results read.
internal sealed record PidStopCatalogEntry(IReadOnlyList<PidStopLineInfo> Lines, string SearchKey);

internal enum PidStopCatalogSource
{
}

internal sealed record PidStopCatalogMetadata;

internal static class PidStopCatalog
{
    /// <summary>
    /// The form stop names are searched in: accents dropped, lower case, every run of other
    /// characters one space ("Náměstí Míru" gives "namesti miru").
    /// </summary>
    internal static string NormalizeSearchText(string? text)
    {
        var output = new StringBuilder();
        foreach (var character in (text ?? string.Empty).Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(character) == UnicodeCategory.NonSpacingMark)
                continue;
            if (char.IsLetterOrDigit(character))
                output.Append(char.ToLowerInvariant(character));
            else if (output.Length > 0 && output[output.Length - 1] != ' ')
                output.Append(' ');
        }

        return output.ToString().TrimEnd();
    }
}
