/*
 * Aligns a GPS stop list with a sequence of HOF stop idents and stores the result as an immutable
 * two-way index map. Both sides are reduced to accent-free, lowercase, single-spaced keys. Every
 * GPS/HOF pair gets a match quality from 0 to 5. Forward and suffix dynamic programs then find the
 * order-preserving alignment with the most matches, breaking ties by total quality. Only pairs
 * that every optimal alignment agrees on are kept. An identity map is used when nothing matches
 * but both lists have the same length, and unmapped diagonal slots are filled when all kept pairs
 * lie on the diagonal.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace RalmeTo.Services;

/// <summary>
/// Immutable stop-index mapping between the dynamically built GPS menu and HOF stations.
/// </summary>
internal sealed class GpsHofStopMap
{
    /// <summary>
    /// Indexed by GPS stop; each entry holds the paired HOF index, or -1 when that GPS stop has no
    /// partner.
    /// </summary>
    private readonly int[] gpsToHof;
    /// <summary>
    /// Indexed by HOF stop; each entry holds the paired GPS index, or -1. A successful TryCreate
    /// always writes a pair into both arrays together.
    /// </summary>
    private readonly int[] hofToGps;

    /// <summary>
    /// Keeps the passed arrays as they are and does not copy them, so callers must not change them
    /// afterwards.
    /// </summary>
    internal GpsHofStopMap(int[] gpsToHof, int[] hofToGps, int mappedPairCount)
    {
        this.gpsToHof = gpsToHof;
        this.hofToGps = hofToGps;
        MappedPairCount = mappedPairCount;
    }

    /// <summary>
    /// Both arrays are zero-length, so every lookup on this instance fails.
    /// </summary>
    internal static GpsHofStopMap Empty { get; } = new([], [], 0);

    internal int GpsStopCount => gpsToHof.Length;

    internal int HofStopCount => hofToGps.Length;

    internal int MappedPairCount { get; }

    /// <summary>
    /// Rejects an index outside the array and an entry of -1 alike, and sets the output to -1 in
    /// both cases.
    /// </summary>
    internal bool TryGpsToHof(int gpsStopIndex, out int hofStopIndex)
    {
        if (gpsStopIndex >= 0
            && gpsStopIndex < gpsToHof.Length
            && gpsToHof[gpsStopIndex] >= 0)
        {
            hofStopIndex = gpsToHof[gpsStopIndex];
            return true;
        }

        hofStopIndex = -1;
        return false;
    }

    internal bool TryHofToGps(int hofStopIndex, out int gpsStopIndex)
    {
        if (hofStopIndex >= 0
            && hofStopIndex < hofToGps.Length
            && hofToGps[hofStopIndex] >= 0)
        {
            gpsStopIndex = hofToGps[hofStopIndex];
            return true;
        }

        gpsStopIndex = -1;
        return false;
    }

    /// <summary>
    /// Length and pair-count checks come first and are cheap; only when they all agree are the two
    /// arrays compared element by element.
    /// </summary>
    internal bool HasSameMappings(GpsHofStopMap? other)
    {
        if (other is null
            || gpsToHof.Length != other.gpsToHof.Length
            || hofToGps.Length != other.hofToGps.Length
            || MappedPairCount != other.MappedPairCount)
        {
            return false;
        }

        return gpsToHof.AsSpan().SequenceEqual(other.gpsToHof)
            && hofToGps.AsSpan().SequenceEqual(other.hofToGps);
    }
}

/// <summary>
/// Maps SC HOF stop idents to the GPS header's dynamically built stop list.
///
/// The sequence alignment keeps the reciprocal map bounded to physical stops,
/// even for SCs that mention a station more than once.
/// It maximizes station-key matches, then their quality.
/// </summary>
internal static partial class GpsHofStopMapper
{
    internal static bool TryCreate(
        IReadOnlyList<GpsStopDefinition> gpsStops,
        IReadOnlyList<string> hofStopIdents,
        out GpsHofStopMap map)
    {
        if (hofStopIdents is null)
        {
            map = GpsHofStopMap.Empty;
            return false;
        }

        var references = new GpsHofStopReference[hofStopIdents.Count];
        for (int i = 0; i < hofStopIdents.Count; i++)
            references[i] = new GpsHofStopReference(hofStopIdents[i] ?? string.Empty, []);

        return TryCreate(gpsStops, references, out map);
    }

    internal static bool TryCreate(
        IReadOnlyList<GpsStopDefinition> gpsStops,
        IReadOnlyList<GpsHofStopReference> hofStops,
        out GpsHofStopMap map)
    {
        // Set before any check, so every false return leaves the caller holding Empty.
        map = GpsHofStopMap.Empty;
        if (gpsStops is null || hofStops is null || gpsStops.Count == 0 || hofStops.Count == 0)
            return false;

        var gpsKeys = new GpsStopKeys[gpsStops.Count];
        for (int i = 0; i < gpsStops.Count; i++)
        {
            var stop = gpsStops[i];
            gpsKeys[i] = new GpsStopKeys(
                Normalize(stop?.Name),
                Normalize(stop?.AudioKey));
        }

        var hofKeys = new HofStopKeys[hofStops.Count];
        for (int j = 0; j < hofStops.Count; j++)
            hofKeys[j] = CreateHofKeys(hofStops[j]);

        // Holds one byte per GPS/HOF pair, so memory and time grow with the product of the two
        // counts; 0 means the pair may not be matched.
        var qualities = new byte[gpsKeys.Length, hofKeys.Length];
        for (int i = 0; i < gpsKeys.Length; i++)
        {
            for (int j = 0; j < hofKeys.Length; j++)
                qualities[i, j] = GetMatchQuality(gpsKeys[i], hofKeys[j]);
        }

        // forward[i, j] is the best score over GPS stops before i and HOF stops before j;
        // suffix[i, j] is the best score from those positions to the end.
        var forward = BuildForwardScores(qualities);
        var suffix = BuildSuffixScores(qualities);
        var optimal = forward[gpsKeys.Length, hofKeys.Length];

        if (optimal.MatchCount == 0)
        {
            // When no pair matches at all, equal-length lists are assumed to correspond position
            // by position; lists of different length give no result.
            if (gpsKeys.Length == hofKeys.Length)
            {
                var identityGps = new int[gpsKeys.Length];
                var identityHof = new int[hofKeys.Length];
                for (int i = 0; i < gpsKeys.Length; i++)
                {
                    identityGps[i] = i;
                    identityHof[i] = i;
                }

                map = new GpsHofStopMap(identityGps, identityHof, gpsKeys.Length);
                return true;
            }

            return false;
        }

        // ambiguous[i] becomes true when some optimal alignment leaves GPS stop i unmatched, and
        // ambiguousHof[j] does the same for HOF stop j. A candidate (i, j) is a pair that at least
        // one optimal alignment matches.
        var ambiguous = new bool[gpsKeys.Length];
        var ambiguousHof = new bool[hofKeys.Length];
        var candidates = CreateCandidateLists(gpsKeys.Length);
        var reverseCandidates = CreateCandidateLists(hofKeys.Length);

        for (int i = 0; i <= gpsKeys.Length; i++)
        {
            for (int j = 0; j <= hofKeys.Length; j++)
            {
                var prefix = forward[i, j];

                // The record struct == compares both MatchCount and Quality, so a path counts only
                // if it reaches the full optimum on both.
                if (i < gpsKeys.Length && prefix.Add(suffix[i + 1, j]) == optimal)
                    ambiguous[i] = true;

                if (j < hofKeys.Length && prefix.Add(suffix[i, j + 1]) == optimal)
                    ambiguousHof[j] = true;

                if (i == gpsKeys.Length || j == hofKeys.Length)
                    continue;

                byte quality = qualities[i, j];
                if (quality == 0)
                    continue;

                // Score of the best alignment that is forced through the pair (i, j).
                var exact = prefix.AddMatch(quality)
                    .Add(suffix[i + 1, j + 1]);

                if (exact == optimal)
                {
                    candidates[i].Add(j);
                    reverseCandidates[j].Add(i);
                }
            }
        }

        var gpsMap = CreateUnmappedArray(gpsKeys.Length);
        var hofMap = CreateUnmappedArray(hofKeys.Length);
        int mapped = 0;

        // A pair is kept only when every optimal alignment matches i, only to j, and j only to i.
        // For example, with GPS [A] and HOF [A, A] at equal quality, GPS 0 has two candidates and
        // stays unmapped.
        for (int i = 0; i < gpsKeys.Length; i++)
        {
            if (ambiguous[i] || candidates[i].Count != 1)
                continue;

            int j = candidates[i][0];
            if (ambiguousHof[j] || reverseCandidates[j].Count != 1 || reverseCandidates[j][0] != i)
                continue;

            gpsMap[i] = j;
            hofMap[j] = i;
            mapped++;
        }

        // For example, GPS [A, B, C] against HOF [A, X, C] keeps 0→0 and 2→2 with score (2, 8).
        // Because every kept pair is on the diagonal, slot 1 is also filled, giving 3 mapped
        // pairs.
        if (gpsKeys.Length == hofKeys.Length && mapped > 0)
        {
            bool unchanged = true;
            for (int i = 0; i < gpsMap.Length; i++)
            {
                if (gpsMap[i] >= 0 && gpsMap[i] != i)
                {
                    unchanged = false;
                    break;
                }
            }

            if (unchanged)
            {
                for (int i = 0; i < gpsMap.Length; i++)
                {
                    if (gpsMap[i] < 0 && hofMap[i] < 0)
                    {
                        gpsMap[i] = i;
                        hofMap[i] = i;
                        mapped++;
                    }
                }
            }
        }

        if (mapped == 0)
            return false;

        map = new GpsHofStopMap(gpsMap, hofMap, mapped);
        return true;
    }

    /// <summary>
    /// Builds scores by pushing each cell's score to its right, lower and diagonal neighbours.
    /// Going row by row means a cell has received every contribution before it is read. A diagonal
    /// step is offered only when the quality is nonzero.
    /// </summary>
    private static AlignmentScore[,] BuildForwardScores(byte[,] qualities)
    {
        int gpsCount = qualities.GetLength(0);
        int hofCount = qualities.GetLength(1);
        var scores = new AlignmentScore[gpsCount + 1, hofCount + 1];

        for (int i = 0; i <= gpsCount; i++)
        {
            for (int j = 0; j <= hofCount; j++)
            {
                var current = scores[i, j];
                if (i < gpsCount)
                    scores[i + 1, j] = AlignmentScore.Max(scores[i + 1, j], current);
                if (j < hofCount)
                    scores[i, j + 1] = AlignmentScore.Max(scores[i, j + 1], current);

                if (i == gpsCount || j == hofCount)
                    continue;

                byte quality = qualities[i, j];
                if (quality == 0)
                    continue;

                scores[i + 1, j + 1] = AlignmentScore.Max(
                    scores[i + 1, j + 1],
                    current.AddMatch(quality));
            }
        }

        return scores;
    }

    /// <summary>
    /// Runs the same recurrence backwards from the bottom-right corner, which starts at Zero. Each
    /// cell pulls from the cells after it instead of pushing, so suffix[0, 0] equals forward at the
    /// last cell.
    /// </summary>
    private static AlignmentScore[,] BuildSuffixScores(byte[,] qualities)
    {
        int gpsCount = qualities.GetLength(0);
        int hofCount = qualities.GetLength(1);
        var scores = new AlignmentScore[gpsCount + 1, hofCount + 1];

        for (int i = gpsCount; i >= 0; i--)
        {
            for (int j = hofCount; j >= 0; j--)
            {
                var current = AlignmentScore.Zero;
                if (i < gpsCount)
                    current = AlignmentScore.Max(current, scores[i + 1, j]);
                if (j < hofCount)
                    current = AlignmentScore.Max(current, scores[i, j + 1]);

                if (i < gpsCount && j < hofCount)
                {
                    byte quality = qualities[i, j];
                    if (quality > 0)
                        current = AlignmentScore.Max(current, scores[i + 1, j + 1].AddMatch(quality));
                }

                scores[i, j] = current;
            }
        }

        return scores;
    }

    private static List<int>[] CreateCandidateLists(int length)
    {
        var result = new List<int>[length];
        for (int i = 0; i < length; i++)
            result[i] = new List<int>(1);

        return result;
    }

    private static int[] CreateUnmappedArray(int length)
    {
        var result = new int[length];
        result.AsSpan().Fill(-1);
        return result;
    }

    /// <summary>
    /// Checks run in priority order and the first hit decides the score. A name match always
    /// outranks an audio-key match, and a display-alias match ranks above the primary key, which
    /// ranks above the stripped alias. An empty GPS key never matches.
    /// </summary>
    private static byte GetMatchQuality(GpsStopKeys gps, HofStopKeys hof)
    {
        if (gps.Name.Length > 0)
        {
            if (hof.DisplayAliases.Contains(gps.Name, StringComparer.Ordinal))
                return 5;
            if (gps.Name == hof.Primary)
                return 4;
            if (gps.Name == hof.Alias)
                return 3;
        }

        if (gps.AudioKey.Length > 0)
        {
            if (hof.DisplayAliases.Contains(gps.AudioKey, StringComparer.Ordinal))
                return 3;
            if (gps.AudioKey == hof.Primary)
                return 2;
            if (gps.AudioKey == hof.Alias)
                return 1;
        }

        return 0;
    }

    private static HofStopKeys CreateHofKeys(GpsHofStopReference reference)
    {
        string value = reference.Ident ?? string.Empty;
        // Replaces each <...> span with a space before any key is derived. Normalize then folds
        // that space into the surrounding separators.
        string withoutAngles = AngleTagRegex().Replace(value, " ");
        string primary = Normalize(withoutAngles);

        string aliasWithoutQualifier = withoutAngles;
        // Only the part after the last underscore is tested. For example, "Markt_2" gives primary
        // "markt 2" and alias "markt", while "Markt_x" keeps "markt x" for both.
        int separator = withoutAngles.LastIndexOf('_');
        if (separator >= 0)
        {
            string suffix = Normalize(withoutAngles[(separator + 1)..]);
            if (suffix.Length == 0 || IsKnownHofQualifier(suffix))
                aliasWithoutQualifier = withoutAngles[..separator];
        }

        string alias = Normalize(aliasWithoutQualifier);

        // Display aliases shorter than 3 characters after normalizing are dropped. Those equal to
        // the primary or alias key are dropped as well, since GetMatchQuality already tests those
        // keys.
        string[] aliases = (reference.DisplayAliases ?? Array.Empty<string>())
            .Select(Normalize)
            .Where(value => value.Length >= 3)
            .Where(value => value != primary && value != alias)
            .Distinct(StringComparer.Ordinal)
            .ToArray();

        return new HofStopKeys(primary, alias, aliases);
    }

    /// <summary>
    /// Receives the suffix after Normalize, so it is already lowercase and accent-free.
    /// </summary>
    private static bool IsKnownHofQualifier(string suffix) => suffix switch
    {
        "1" or "2" or "3" or "4" or "a" or "b" or "c" or "d" or "e" or
        "f" or "g" or "h" or "kz" or "pz" => true,
        _ => false
    };

    private readonly record struct AlignmentScore(int MatchCount, int Quality)
    {
        internal AlignmentScore Add(AlignmentScore other) =>
            new(MatchCount + other.MatchCount, Quality + other.Quality);

        internal AlignmentScore AddMatch(byte quality) =>
            new(MatchCount + 1, Quality + quality);

        /// <summary>
        /// More matches always wins and quality only breaks ties. On a full tie the left argument
        /// is returned.
        /// </summary>
        internal static AlignmentScore Max(AlignmentScore left, AlignmentScore right)
        {
            if (left.MatchCount != right.MatchCount)
                return left.MatchCount > right.MatchCount ? left : right;

            return left.Quality >= right.Quality ? left : right;
        }

        internal static AlignmentScore Zero { get; } = default;
    }

    private readonly record struct GpsStopKeys(string Name, string AudioKey);

    private readonly record struct HofStopKeys(
        string Primary,
        string Alias,
        string[] DisplayAliases);

    /// <summary>
    /// Splits characters apart and drops combining marks, keeps letters and digits in lowercase,
    /// and turns each run of other characters into one space. Leading and trailing separators are
    /// dropped, so "  Café-Bar " becomes "cafe bar".
    /// </summary>
    private static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        var normalized = value.Normalize(NormalizationForm.FormD);
        var output = new StringBuilder(normalized.Length);
        bool pendingSpace = false;

        foreach (char c in normalized)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
                continue;

            if (char.IsLetterOrDigit(c))
            {
                if (pendingSpace && output.Length > 0)
                    output.Append(' ');

                output.Append(char.ToLowerInvariant(c));
                pendingSpace = false;
            }
            else
            {
                // A separator is recorded only after some output exists, and the space is written
                // only when another letter or digit follows.
                pendingSpace = output.Length > 0;
            }
        }

        return output.ToString();
    }

    // net48 has no regex source generator.
    private static readonly Regex angleTagRegex = new("<[^>]*>", RegexOptions.CultureInvariant);
    private static Regex AngleTagRegex() => angleTagRegex;
}
