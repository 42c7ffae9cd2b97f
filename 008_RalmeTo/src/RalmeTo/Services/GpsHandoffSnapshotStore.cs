using System.Text.Json;

namespace RalmeTo.Services;

/// <summary>
/// Where the GPS route stood and which terminal hand-off was still open when the launcher let go
/// of a bus, so the next launcher run can take over the same trip.
/// </summary>
internal sealed class GpsHandoffSnapshot
{
    public string VehicleNumber { get; set; } = string.Empty;
    public string RouteKey { get; set; } = string.Empty;
    public int StopIndex { get; set; }
    public bool StopArrived { get; set; }
    /// <summary>The trip before the one the bus runs; the snapshot applies to the trip after it.</summary>
    public int SourceTrip { get; set; }
    public int TerminalCycle { get; set; }
    public bool DeviationHold { get; set; }
    public bool SourceScheduleValid { get; set; }
    public int SourceStartDay { get; set; }
    public int SourceLine { get; set; }
    public int SourceTour { get; set; }
    public int SourceEntry { get; set; }
    public int SourceScheduleTrip { get; set; }
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public DateTimeOffset SavedAt { get; set; }
}

/// <summary>
/// Keeps one snapshot per bus number in gps-handoff.json in the launcher's data folder. A snapshot
/// stays until it is acknowledged, whether it was applied or turned down.
/// </summary>
internal sealed class GpsHandoffSnapshotStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly object sync = new();

    private static string FilePath => Path.Combine(AppPaths.DataDirectory, "gps-handoff.json");

    internal bool TrySave(GpsHandoffSnapshot snapshot)
    {
        if (string.IsNullOrWhiteSpace(snapshot.VehicleNumber) || string.IsNullOrWhiteSpace(snapshot.RouteKey))
            return false;
        lock (sync)
        {
            var snapshots = Read();
            snapshots.RemoveAll(stored => IsSameVehicle(stored, snapshot.VehicleNumber));
            snapshots.Add(snapshot);
            return Write(snapshots);
        }
    }

    /// <summary>
    /// The bus's snapshot for this route key, unless it is older than maximumAge. The trip is only
    /// looked at by the caller, who acknowledges a snapshot it turns down.
    /// </summary>
    internal bool TryPeek(
        string vehicleNumber,
        string routeKey,
        int currentTrip,
        DateTimeOffset now,
        TimeSpan maximumAge,
        out GpsHandoffSnapshot? snapshot)
    {
        lock (sync)
        {
            snapshot = Read().FirstOrDefault(stored =>
                IsSameVehicle(stored, vehicleNumber)
                && string.Equals(stored.RouteKey, routeKey?.Trim(), StringComparison.OrdinalIgnoreCase)
                && now - stored.SavedAt <= maximumAge);
            return snapshot != null;
        }
    }

    /// <summary>Removes the snapshot if the store still holds this one (same bus and save time).</summary>
    internal bool TryAcknowledge(GpsHandoffSnapshot snapshot)
    {
        lock (sync)
        {
            var snapshots = Read();
            return snapshots.RemoveAll(stored =>
                       IsSameVehicle(stored, snapshot.VehicleNumber) && stored.SavedAt == snapshot.SavedAt) > 0
                   && Write(snapshots);
        }
    }

    private static bool IsSameVehicle(GpsHandoffSnapshot snapshot, string? vehicleNumber) =>
        string.Equals(snapshot.VehicleNumber?.Trim(), vehicleNumber?.Trim(), StringComparison.OrdinalIgnoreCase);

    private static List<GpsHandoffSnapshot> Read()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<List<GpsHandoffSnapshot>>(File.ReadAllText(FilePath), JsonOptions)?
                      .Where(snapshot => snapshot != null).ToList() ?? []
                : [];
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return [];
        }
    }

    private static bool Write(List<GpsHandoffSnapshot> snapshots)
    {
        try
        {
            AppPaths.EnsureCreated();
            var temporaryPath = FilePath + ".tmp";
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(snapshots, JsonOptions));
            File.Move(temporaryPath, FilePath, true);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
