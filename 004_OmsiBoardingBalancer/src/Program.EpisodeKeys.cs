using System.Collections.Concurrent;
using OmsiHook;

namespace OmsiBoardingBalancer;

internal static partial class Program
{
    private sealed partial record HumanCandidate
    {
#if false // Repeats positional members of HumanCandidate (Program.CandidateTypes.cs) and would drop their constructor values.
        public int MyBusIndex { get; init; }
        public uint MyBusCode { get; init; }
        public int Station { get; init; }
        public uint StationCode { get; init; }
        public OmsiHumanAIMode Mode { get; init; }
        public OmsiHumanAIModeEX ModeEx { get; init; }
        public OmsiHumanAISubMode SubMode { get; init; }
        public int Entry { get; init; }
        public float EnterBusAt { get; init; }
        public int SeatNrBus { get; init; }
        public int BusPartOffset { get; init; }
        public string TargetStation { get; init; }
        public bool FrontMatch { get; init; }
        public bool RearMatch { get; init; }
        public bool StationMatch { get; init; }
#endif
        public bool RouteEligible { get; init; }
    }

    private sealed record HumanDecision(
        HumanCandidate Candidate,
        VehicleTarget Target,
        bool UseRear,
        int TargetEntry);

    /// <summary>
    /// Equality compares all three fields, so one vehicle at two stations yields two separate
    /// episode keys.
    /// </summary>
    private readonly record struct StagingEpisodeKey(uint VehicleIdCode, uint StationCode, int StationIndex)
    {
        /// <summary>
        /// A key counts as having a station when either identifier is set: a nonzero code or a
        /// non-negative index. Code 0 with a negative index means no station.
        /// </summary>
        public bool HasStation => StationCode != 0 || StationIndex >= 0;
    }

    /// <summary>
    /// MapName takes part in equality, so identical vehicle and trip numbers on different maps
    /// never share a key.
    /// </summary>
    private readonly record struct ScheduledPlatformAxisKey(
        string MapName,
        uint VehicleIdCode,
        uint StationCode,
        int StationIndex,
        int TripIndex,
        int TripStopIndex,
        int BusstopListIndex);

    private readonly partial record struct ScheduledPassengerRouteKey(
        string MapName,
        uint VehicleIdCode,
        int TripIndex,
        int TripStopIndex,
        uint StationCode);
}
