using System.Globalization;
using System.Reflection;
using OmsiHook;

namespace OmsiSmartPreference;

internal static partial class Program
{
    private static readonly char[] NameListSeparators = [',', ';', '|', ' ', '\t', '\r', '\n'];

    // OmsiHook keeps an object's memory, its address and the method that binds a wrapper to an
    // address non-public, so they are reached by reflection.
    private static readonly PropertyInfo? OmsiObjectAddressProperty =
        typeof(OmsiObject).GetProperty("Address", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly PropertyInfo? OmsiObjectMemoryProperty =
        typeof(OmsiObject).GetProperty("Memory", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly MethodInfo? OmsiObjectInitMethod =
        typeof(OmsiObject).GetMethod("InitObject", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly Dictionary<Type, Delegate> ReadMemoryDelegates = [];

    /// <summary>
    /// Reads a public field of a boxed OMSI struct (e.g. OmsiAmpel.phasen) by name; default when
    /// the field is missing or holds another type.
    /// </summary>
    private static T? SafeReadField<T>(object? instance, string fieldName)
    {
        try
        {
            return instance?.GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.Public)?.GetValue(instance) is T value
                ? value
                : default;
        }
        catch
        {
            return default;
        }
    }

    /// <summary>Splits "3, 7;9" style lists into trimmed, non-empty items in their order.</summary>
    private static IReadOnlyList<string> ParseNameList(string text)
    {
        return string.IsNullOrWhiteSpace(text)
            ? []
            : text.Split(NameListSeparators, StringSplitOptions.RemoveEmptyEntries).Select(item => item.Trim()).Where(item => item.Length > 0).ToArray();
    }

    /// <summary>Normalized lines of a box list; zero lines are no lines. "*" and "ALL" stay as they are.</summary>
    private static HashSet<string> ParseLineSet(string text)
    {
        return ParseNameList(text).Select(NormalizeLine).Where(line => !IsZeroLine(line)).ToHashSet(StringComparer.Ordinal);
    }

    private static string NormalizeLine(string line)
    {
        return (line ?? "").Trim().ToUpperInvariant();
    }

    /// <summary>A line that reads as the number 0 ("0", "00") stands for no line.</summary>
    private static bool IsZeroLine(string line)
    {
        return double.TryParse(line, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) && value == 0;
    }

    /// <summary>Other spellings of a normalized line that a box may list, e.g. "0177" as "177".</summary>
    private static IEnumerable<string> BuildLineMatchVariants(string line)
    {
        string withoutZeros = line.TrimStart('0');
        if (withoutZeros.Length > 0 && withoutZeros != line)
        {
            yield return withoutZeros;
        }
    }

    /// <summary>Invariant number; a decimal comma is accepted too.</summary>
    private static bool TryParseFloat(string text, out float value)
    {
        value = 0;
        return !string.IsNullOrWhiteSpace(text) &&
               float.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    private static int ParseInt(string text, int fallback)
    {
        return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : fallback;
    }

    private static string FormatLineSet(HashSet<string> lines)
    {
        return lines.Count == 0 ? "-" : string.Join(",", lines.OrderBy(line => line, StringComparer.Ordinal));
    }

    private static string FormatIndexSet(IEnumerable<int> indexes)
    {
        int[] sorted = indexes.OrderBy(index => index).ToArray();
        return sorted.Length == 0 ? "-" : string.Join("+", sorted.Select(index => index.ToString(CultureInfo.InvariantCulture)));
    }

    /// <summary>The configured green and red specs per movement, " zelP[...] cervL[...]"; "" without any.</summary>
    private static string FormatSignalRuleSummary(BoxSignalRules rules)
    {
        return string.Concat(new (string Label, IReadOnlyList<string> Specs)[]
            {
                ("zelP", rules.StraightGreen), ("zelL", rules.LeftGreen), ("zelR", rules.RightGreen),
                ("cervP", rules.StraightRed), ("cervL", rules.LeftRed), ("cervR", rules.RightRed),
            }
            .Where(item => item.Specs.Count > 0)
            .Select(item => $" {item.Label}[{string.Join(",", item.Specs)}]"));
    }

    private static string MovementName(Movement movement)
    {
        return movement switch
        {
            Movement.Straight => "primo",
            Movement.Left => "levo",
            Movement.Right => "pravo",
            _ => "-"
        };
    }

    /// <summary>Delay as +m:ss (late) or -m:ss (early).</summary>
    private static string FormatDelay(int seconds)
    {
        int absolute = Math.Abs(seconds);
        return (seconds < 0 ? "-" : "+") + (absolute / 60).ToString(CultureInfo.InvariantCulture) + ":" + (absolute % 60).ToString("00", CultureInfo.InvariantCulture);
    }

    /// <summary>Pads with spaces to the width, or cuts the text there, so a line never wraps.</summary>
    private static string PadToWidth(string text, int width)
    {
        return text.Length >= width ? text.Substring(0, width) : text.PadRight(width);
    }

    /// <summary>Distance on the ground plane (X/Z); height is left out.</summary>
    private static double Distance2D(WorldPoint a, WorldPoint b)
    {
        double dx = a.X - b.X;
        double dz = a.Z - b.Z;
        return Math.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>Specs and light names compare in one form: lower case without blanks.</summary>
    private static string NormalizeSignalSpec(string spec)
    {
        return string.IsNullOrWhiteSpace(spec)
            ? ""
            : new string(spec.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToLowerInvariant();
    }

    private sealed partial class TrafficLightController
    {
        /// <summary>The light's place in its group's ampel list, found by name; -1 if unknown.</summary>
        private static int ResolveTrafficLightIndex(OmsiMapKachel kachel, int group, string rawName)
        {
            if (group < 0 || string.IsNullOrWhiteSpace(rawName))
            {
                return -1;
            }

            OmsiAmpel[] ampels = ReadGroupAmpels(kachel, group);
            for (int i = 0; i < ampels.Length; i++)
            {
                if (string.Equals(SafeReadField<string>(ampels[i], "name"), rawName, StringComparison.Ordinal))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Reads "crossing:3:traffic:4" (or parent:ID, and the keywords light, semafor, local,
        /// skupina, group, or none as in "crossing:3:4") into the crossing ID and the number.
        /// </summary>
        private static bool TryParseCrossingGroupSpec(string spec, out uint crossingId, out int groupIndex)
        {
            crossingId = 0;
            groupIndex = -1;
            string[] parts = NormalizeSignalSpec(spec).Split(':');
            return parts.Length is 3 or 4 &&
                   parts[0] is "crossing" or "parent" &&
                   (parts.Length == 3 || parts[2] is "traffic" or "light" or "semafor" or "local" or "skupina" or "group") &&
                   uint.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out crossingId) &&
                   int.TryParse(parts[parts.Length - 1], NumberStyles.None, CultureInfo.InvariantCulture, out groupIndex);
        }

        /// <summary>Path blocking for an aspect: only green (and a dark light) lets traffic through.</summary>
        private static int AspectToPathBlocking(SignalAspect aspect)
        {
            return aspect is SignalAspect.Green or SignalAspect.Off ? 0 : 1;
        }
    }
}
