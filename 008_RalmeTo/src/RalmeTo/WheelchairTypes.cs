/*
 * Plain data types for wheelchair passengers: a record tying a rider's human instance to its
 * vehicle, boarding and exit stops, route and schedule, an exception for stop capacity, and a
 * record of an unclaimed chair human at a stop.
 */
using OmsiHook;
using RalmeTo.Services;

namespace RalmeTo;

/// <summary>
/// Every field after CabinIsolation has a default, so callers building a legacy combined occupant
/// can leave out the separate chair fields; ChairHumanIndex -1 and ChairAddress 0 are then the
/// unset values.
/// </summary>
internal readonly record struct WheelchairSpawnResult(
    OmsiHumanBeingInst Human,
    int HumanAddress,
    uint HumanIdCode,
    bool AlreadyOnBoard,
    OmsiRoadVehicleInst Vehicle,
    int VehicleAddress,
    uint VehicleIdCode,
    int HookVehicleGeneration,
    uint StopIdCode,
    int StopIndex,
    int BoardingRouteStopIndex,
    GpsHofRouteIdentity RouteIdentity,
    int ExitRouteStopIndex,
    int ExitStopIndex,
    string ExitStopName,
    OmsiScheduleKey ScheduleKey,
    WheelchairBusProfile Profile,
    WheelchairCabinIsolationSnapshot CabinIsolation,
    WheelchairOccupantMode OccupantMode = WheelchairOccupantMode.LegacyCombined,
    string RiderHumanPath = "",
    OmsiHumanBeingInst? Chair = null,
    int ChairAddress = 0,
    uint ChairIdCode = 0,
    int ChairHumanIndex = -1,
    string ChairHumanPath = "",
    ulong PairNonce = 0,
    bool CompositeNeedsBinding = false,
    bool CompositePoseReady = false,
    bool ExitAtNextServedStop = false);

/// <summary>
/// Derives from InvalidOperationException, so existing handlers for that type also catch it.
/// </summary>
internal sealed class WheelchairStopCapacityException : InvalidOperationException
{
    internal WheelchairStopCapacityException(string message)
        : base(message)
    {
    }

    internal WheelchairStopCapacityException(
        string message,
        Exception innerException)
        : base(message, innerException)
    {
    }
}

internal record struct WheelchairUnclaimedChairCandidate(
    OmsiHumanBeingInst Human,
    int Address,
    uint IdCode,
    int HumanIndex,
    uint StopIdCode);
