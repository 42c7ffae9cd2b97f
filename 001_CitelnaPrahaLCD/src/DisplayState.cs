/*
 * Turns raw inputs into a display snapshot. Create picks the line number from a primary or
 * fallback value, normalises whitespace in the texts and cuts them to fixed lengths. It also
 * clamps the clock values and turns the numeric stop flag into a bool. The CollapseWhitespace and
 * Limit helpers are applied in that order to every text field.
 */
using System.Globalization;
using System.Text;

namespace CitelnaPrahaLCD;

public sealed record DisplayState(
    string Line,
    string Destination,
    string CurrentStop,
    string NextStop,
    bool AtStop,
    int Hour,
    int Minute)
{
    public static DisplayState Create(
        double primaryLine,
        double fallbackLine,
        string destination,
        string currentStop,
        string nextStop,
        double stopActive,
        int hour,
        int minute)
    {
        // The fallback is taken whenever the primary is NaN, infinite or below 0.5, even if the
        // fallback is itself invalid. For example, primary NaN with fallback 22.4 gives 22.4.
        var line = double.IsFinite(primaryLine) && primaryLine >= 0.5
            ? primaryLine
            : fallbackLine;

        return new DisplayState(
            Limit(CollapseWhitespace(double.IsFinite(line) && line >= 0.5
                ? Math.Round(line, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture)
                : "—"), 8),
            Limit(CollapseWhitespace(destination), 72),
            Limit(CollapseWhitespace(currentStop), 72),
            Limit(CollapseWhitespace(nextStop), 72),
            double.IsFinite(stopActive) && stopActive >= 0.5,
            Math.Clamp(hour, 0, 23),
            Math.Clamp(minute, 0, 59));
    }

    /// <summary>
    /// Trims the value and collapses every run of whitespace, including Unicode whitespace such
    /// as NBSP or THIN SPACE, into a single ordinary space.
    /// </summary>
    private static string CollapseWhitespace(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var trimmed = value.Trim();
        StringBuilder? builder = null;
        var previousWasWhitespace = false;

        for (var index = 0; index < trimmed.Length; index++)
        {
            var character = trimmed[index];
            var isWhitespace = char.IsWhiteSpace(character);
            if (isWhitespace && previousWasWhitespace)
            {
                // The copy holds the text before this second whitespace character, which is then
                // dropped.
                builder ??= new StringBuilder(trimmed.Length).Append(trimmed, 0, index);
                continue;
            }

            if (isWhitespace && character != ' ' && builder is null)
            {
                // Create a copy only after the first whitespace irregularity. Well-formed
                // values return the already trimmed string unchanged without an extra allocation.
                builder = new StringBuilder(trimmed.Length).Append(trimmed, 0, index);
            }

            builder?.Append(isWhitespace ? ' ' : character);
            previousWasWhitespace = isWhitespace;
        }

        return builder?.ToString() ?? trimmed;
    }

    private static string Limit(string value, int maximumLength)
    {
        if (value.Length <= maximumLength)
        {
            return value;
        }

        // With a limit of 8, a 10-character value keeps 7 characters, drops trailing spaces and
        // adds the ellipsis, giving at most 8.
        return value[..Math.Max(1, maximumLength - 1)].TrimEnd() + "…";
    }
}
