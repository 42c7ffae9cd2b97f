namespace RalmeTo.Services;

// SHELL (issue 15): PidStopCatalog* has no caller; these only have to compile.
internal sealed record PidStopCatalogEntry;

internal enum PidStopCatalogSource
{
}

internal sealed record PidStopCatalogMetadata;
