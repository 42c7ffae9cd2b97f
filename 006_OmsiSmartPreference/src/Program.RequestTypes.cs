using OmsiHook;
using System.Runtime.CompilerServices;

namespace OmsiSmartPreference;

internal static partial class Program
{
#if false // Repeat of BoxSignalRules (Program.BoxTypes.cs), left out of the build.
    /// <summary>
    /// Holds a separate green list and red list for each of the three movements.
    /// </summary>
    private sealed record BoxSignalRules(
        IReadOnlyList<string> StraightGreen,
        IReadOnlyList<string> LeftGreen,
        IReadOnlyList<string> RightGreen,
        IReadOnlyList<string> StraightRed,
        IReadOnlyList<string> LeftRed,
        IReadOnlyList<string> RightRed);
#endif

    /// <summary>
    /// Source defaults to Bus and both queue fields to zero, so a request built without queue data
    /// reads as a bus request with an empty queue.
    /// </summary>
    private sealed record ActivePreferenceRequest(
        string BusKey,
        string BusLabel,
        string Line,
        PreferenceBox Box,
        Movement Movement,
        double Distance,
        int DelaySeconds,
        PreferenceRequestSource Source = PreferenceRequestSource.Bus,
        double QueueLengthMeters = 0,
        int QueueVehicleCount = 0);

    private sealed record VehicleCandidate(
        OmsiRoadVehicleInst Vehicle,
        string Key,
        string Label,
        WorldPoint Position,
        string Line,
        int DelaySeconds,
        int Address,
        uint IdCode,
        PreferenceBox NearestBox,
        double NearestDistance);

    /// <summary>
    /// Keeps the address and id code next to the key for each vehicle read.
    /// </summary>
    private sealed record RawVehicleSnapshot(
        int Address,
        uint IdCode,
        string Key,
        WorldPoint Position,
        float SpeedKmh,
        VehicleSource Source);

    private sealed partial record QueueStats(
        PreferenceBox Box,
        int VehicleCount,
        double LengthMeters,
        double NearestVehicleMeters,
        double FarthestVehicleMeters);
}
