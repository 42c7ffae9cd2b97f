/*
 * Value records for a wheelchair composite plan: the vehicle, schedule, route and stop indices it
 * is bound to, plus the outcomes of target recovery and marked-chair cleanup.
 */
using OmsiHook;
using RalmeTo.Services;

namespace RalmeTo;

/// <summary>
/// Not readonly, unlike the records below, so its properties stay settable.
/// </summary>
internal record struct WheelchairCompositePlanContext(
    OmsiRoadVehicleInst Vehicle,
    uint VehicleIdCode,
    OmsiScheduleKey ScheduleKey,
    GpsHofRouteIdentity RouteIdentity,
    int BoardingRouteStopIndex,
    int ExitRouteStopIndex,
    int ExitStopIndex,
    string ExitStopName);

internal readonly record struct WheelchairCompositeRecoveryResult(
    WheelchairTargetContext Target,
    bool IsReady);

internal readonly record struct WheelchairMarkedChairCleanupCandidate(
    OmsiHumanBeingInst Human,
    int Address,
    uint IdCode,
    int HumanIndex);

internal readonly record struct WheelchairMarkedChairCleanupResult(
    bool Completed,
    int ReleasedCount);
