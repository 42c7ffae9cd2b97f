/*
 * Holds a fixed set of stop catalog entries and answers stop searches over it. The constructor
 * builds a case-insensitive index from each trimmed line name and line id to the stops that carry
 * it, plus a sorted list of distinct display names. Search uses that index to narrow to one line
 * when asked, then keeps stops whose search key contains every token of the normalized text,
 * counting all matches but returning no more than the cap.
 */
using System.Text.Json;

namespace RalmeTo.Services;

internal sealed class PidStopCatalogSnapshot
{
    private readonly PidStopCatalogEntry[] stops;
    private readonly IReadOnlyDictionary<string, PidStopCatalogEntry[]> stopsByLine;

    internal IReadOnlyList<PidStopCatalogEntry> Stops => stops;

    internal IReadOnlyList<string> Lines { get; }

    internal IReadOnlyList<string> AllLineNames => Lines;

    internal DateTimeOffset? GeneratedAtUtc { get; }

    internal int? DataFormatVersion { get; }

    internal PidStopCatalogSnapshot(PidStopCatalogEntry[] stops, DateTimeOffset? generatedAtUtc, int? dataFormatVersion)
    {
        this.stops = stops;
        GeneratedAtUtc = generatedAtUtc;
        DataFormatVersion = dataFormatVersion;

        var mutableIndex = new Dictionary<string, List<PidStopCatalogEntry>>(StringComparer.OrdinalIgnoreCase);
        var lines = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var stop in stops)
        {
            // Tracks aliases already indexed for this stop, so a stop whose line name and id are
            // equal after trimming is listed once under that alias rather than twice.
            var aliasesForStop = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in stop.Lines)
            {
                AddIndexEntry(line.Name);
                AddIndexEntry(line.Id);

                if (line.DisplayName.Length > 0)
                {
                    lines.Add(line.DisplayName);
                }
            }

            void AddIndexEntry(string alias)
            {
                alias = alias.Trim();
                if (alias.Length == 0 || !aliasesForStop.Add(alias))
                {
                    return;
                }

                if (!mutableIndex.TryGetValue(alias, out var entries))
                {
                    entries = [];
                    mutableIndex.Add(alias, entries);
                }

                entries.Add(stop);
            }
        }

        // Freezes the lists into arrays so the index no longer changes after construction.
        stopsByLine = mutableIndex
            .ToDictionary(
                pair => pair.Key,
                pair => pair.Value.ToArray(),
                StringComparer.OrdinalIgnoreCase);
        Lines = lines.OrderBy(
                static result => result,
                NaturalDesignationComparer.Instance)
            .ToArray();
    }

    internal PidStopCatalogSearchResult Search(string? text = null, string? line = null, int maximumResults = 500)
    {
        // Zero is allowed and yields an empty list that still carries the full match count.
        if (maximumResults < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumResults));
        }

        IReadOnlyList<PidStopCatalogEntry> candidates = stops;
        var selectedLine = line?.Trim() ?? string.Empty;
        if (selectedLine.Length > 0)
        {
            // An unknown line gives no candidates rather than falling back to all stops.
            candidates = stopsByLine.TryGetValue(selectedLine, out var entries)
                ? entries
                : [];
        }

        // When this yields no tokens, the inner loop never runs and every candidate matches.
        var tokens = PidStopCatalog.NormalizeSearchText(text).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var results = new List<PidStopCatalogEntry>(Math.Min(maximumResults, candidates.Count));
        var total = 0;
        foreach (var candidate in candidates)
        {
            var matches = true;
            foreach (var token in tokens)
            {
                if (!candidate.SearchKey.Contains(token, StringComparison.Ordinal))
                {
                    matches = false;
                    break;
                }
            }

            if (!matches)
            {
                continue;
            }

            // The total counts matches past the cap, so 700 matches with a cap of 500 return 500
            // entries and a total of 700.
            total++;
            if (results.Count < maximumResults)
            {
                results.Add(candidate);
            }
        }

        return new PidStopCatalogSearchResult(results, total);
    }
}
