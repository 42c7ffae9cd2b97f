/*
 * Decides which passenger human paths are excluded: a blank path always is, and otherwise only a
 * path whose last file-name segment equals WheelchairHumanFileName, ignoring case.
 */
namespace OmsiBoardingBalancer;

internal static class PassengerExclusionPolicy
{
    private const string WheelchairHumanFileName = "vozickar.hum";

    internal static bool IsExcludedHumanPath(string? humanPath)
    {
        if (string.IsNullOrWhiteSpace(humanPath))
        {
            return true;
        }

        return IsManagedWheelchairHumanPath(humanPath);
    }

    internal static bool IsManagedWheelchairHumanPath(string? humanPath)
    {
        if (string.IsNullOrWhiteSpace(humanPath))
        {
            return false;
        }

        // Trims padding, NUL and quote characters, then takes the text after the last slash or
        // backslash, so "Humans/VOZICKAR.HUM\0" yields "VOZICKAR.HUM", which matches.
        var normalized = humanPath.Trim().Trim('\0', '"', '\'');
        var separatorIndex = Math.Max(
            normalized.LastIndexOf('\\'),
            normalized.LastIndexOf('/'));
        var fileName = separatorIndex >= 0
            ? normalized[(separatorIndex + 1)..]
            : normalized;

        return string.Equals(
            fileName.Trim().TrimEnd('\0'),
            WheelchairHumanFileName,
            StringComparison.OrdinalIgnoreCase);
    }
}
