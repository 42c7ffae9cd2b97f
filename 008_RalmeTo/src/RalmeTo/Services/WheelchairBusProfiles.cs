using OmsiHook;

namespace RalmeTo.Services;

/// <summary>
/// Where a bus carries its wheelchair ramp and place, in the bus's own coordinates (x across to the
/// right, y up, z along the bus, metres): the ramp's pivot at the door sill, the ramp's length, how
/// far beyond its outer end a rider waits, the point inside the door, the way through the bus and
/// the wheelchair place.
/// </summary>
internal sealed class WheelchairBusProfile
{
    public double RampPivotX { get; init; }

    public double RampPivotHeight { get; init; }

    public double RampPivotLongitudinal { get; init; }

    public double RampLength { get; init; }

    public double OuterLead { get; init; }

    public D3DVector EntryTarget { get; init; }

    public IReadOnlyList<D3DVector> InteriorWaypoints { get; init; } = [];

    public D3DVector ParkingTarget { get; init; }

    /// <summary>Seat height of the wheelchair a rider sits in.</summary>
    public float CompositeSeatHeight { get; init; }
}

/// <summary>
/// The buses whose ramp the launcher knows, found by the folder of the bus file (e.g.
/// "Vehicles\SOR NB\SOR NB 12.bus"). Both are low-floor buses with the ramp at the second door.
/// </summary>
internal static class WheelchairBusProfiles
{
    private static readonly WheelchairBusProfile SecondDoorRamp = new()
    {
        RampPivotX = 1.25,
        RampPivotHeight = 0.33,
        RampPivotLongitudinal = 0.9,
        RampLength = 0.95,
        OuterLead = 0.6,
        EntryTarget = new D3DVector(0.85f, 0.33f, 0.9f),
        InteriorWaypoints = [new D3DVector(0.3f, 0.33f, 0.9f), new D3DVector(-0.2f, 0.33f, 0.4f)],
        ParkingTarget = new D3DVector(-0.75f, 0.33f, 0.1f),
        CompositeSeatHeight = 0.56f,
    };

    private static readonly Dictionary<string, WheelchairBusProfile> ByFolder = new(StringComparer.OrdinalIgnoreCase)
    {
        ["SOR NB"] = SecondDoorRamp,
        ["ADUrbanway-Fam"] = SecondDoorRamp,
    };

    internal static bool TryResolve(string? busFileName, out WheelchairBusProfile profile)
    {
        string[] parts = (busFileName ?? string.Empty).Replace('/', '\\').Split(['\\'], StringSplitOptions.RemoveEmptyEntries);
        // The folder is the one just below "Vehicles".
        int vehicles = Array.FindIndex(parts, part => part.Equals("Vehicles", StringComparison.OrdinalIgnoreCase));
        profile = null!;
        return vehicles >= 0 && vehicles + 2 < parts.Length && ByFolder.TryGetValue(parts[vehicles + 1], out profile!);
    }
}

/// <summary>
/// The gangway flags a bus had before the launcher closed its cabin for a wheelchair rider. One
/// instance is shared by every copy of a target, so restoring it once marks it restored for all.
/// </summary>
internal sealed class WheelchairCabinIsolationSnapshot(WheelchairCabinLinkState original)
{
    public WheelchairCabinLinkState Original { get; } = original;

    public bool IsRestored { get; set; }
}
