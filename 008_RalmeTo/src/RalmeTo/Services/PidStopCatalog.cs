/*
 * Immutable records hold a stop line's details and a search result, with derived labels for
 * display and a truncation flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalmeTo.Services
{
    internal sealed record PidStopLineInfo(
        string Id,
        string Name,
        string Type,
        string Direction,
        string Direction2)
    {
        internal string DisplayName =>
            Name.Length > 0 ? Name : Id;

        /// <summary>
        /// Empty directions are dropped before joining, so "North" and "" give "North".
        /// </summary>
        internal string DirectionsLabel =>
            string.Join(" / ", new[] { Direction, Direction2 }.Where(value => value.Length > 0));
    }

    internal sealed record PidStopCatalogSearchResult(
        IReadOnlyList<PidStopCatalogEntry> Items,
        int TotalMatches)
    {
        /// <summary>
        /// True when fewer items came back than matched, e.g. 20 of 57.
        /// </summary>
        internal bool IsTruncated => Items.Count < TotalMatches;
    }
}
