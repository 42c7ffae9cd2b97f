/*
 * Immutable records returning a stop catalog snapshot with its metadata, one from loading and one
 * from refreshing.
 */
namespace RalmeTo.Services;

internal sealed record PidStopCatalogLoadResult(
    PidStopCatalogSnapshot Snapshot,
    PidStopCatalogSource Source,
    PidStopCatalogMetadata Metadata,
    string CacheWarning);

/// <summary>
/// Records separately whether the network was checked and whether the snapshot was updated.
/// </summary>
internal sealed record PidStopCatalogRefreshResult(
    PidStopCatalogSnapshot Snapshot,
    bool Updated,
    bool CheckedNetwork,
    PidStopCatalogMetadata Metadata,
    string Error);
