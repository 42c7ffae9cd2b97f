/*
 * Holds immutable records: one of per-category change flags, and a cabin layout mapping entry
 * numbers to path points and local positions, with usability checks.
 */
using System.Buffers.Binary;
using System.IO.MemoryMappedFiles;
using System.Numerics;

namespace OmsiBoardingBalancer;

internal readonly record struct OmsiStateEventObservation(
    bool SessionChanged,
    bool PlayerChanged,
    bool ScheduleChanged,
    bool MotionBandChanged,
    bool DoorsChanged,
    bool PassengerCountChanged,
    bool TileChanged,
    bool HumansChanged,
    bool FaultChanged);

internal readonly record struct PassengerCabinEntryPoint(
    int Entry,
    int PathPoint,
    Vector3 LocalPosition);

internal sealed record PassengerCabinLayout(
    string VehicleDefinitionPath,
    string PathsPath,
    string CabinPath,
    IReadOnlyDictionary<int, PassengerCabinEntryPoint> Entries,
    float FrontExtent,
    float RearExtent)
{
    /// <summary>
    /// Yields no entries and zero extents, so both checks below report false.
    /// </summary>
    internal static PassengerCabinLayout Empty(string vehicleDefinitionPath = "") =>
        new(
            vehicleDefinitionPath,
            string.Empty,
            string.Empty,
            new Dictionary<int, PassengerCabinEntryPoint>(),
            0f,
            0f);

    internal bool HasExactEntries => Entries.Count > 0;
    /// <summary>
    /// Needs both extents finite and front strictly greater than rear; front 5, rear -6 passes,
    /// equal values or NaN fail.
    /// </summary>
    internal bool HasExactExtents =>
        float.IsFinite(FrontExtent) &&
        float.IsFinite(RearExtent) &&
        FrontExtent > RearExtent;
}
