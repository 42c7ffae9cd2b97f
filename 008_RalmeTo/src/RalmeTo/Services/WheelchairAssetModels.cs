/*
 * Two immutable record structs whose generated equality and hashing compare every field, so each
 * works as a value key.
 */
namespace RalmeTo.Services;

internal readonly record struct WheelchairAssetFile(
    string PayloadRelativePath,
    string TargetRelativePath,
    long Length,
    string Sha256);

/// <summary>
/// Two keys match only when every field matches, so a change in any generation, id or index gives a
/// different key.
/// </summary>
internal readonly record struct WheelchairAutoSpawnKey(
    int LauncherVehicleGeneration,
    int HookVehicleGeneration,
    uint VehicleIdCode,
    OmsiScheduleKey ScheduleKey,
    GpsHofRouteIdentity RouteIdentity,
    uint StopIdCode,
    int StopIndex,
    int RouteStopIndex);
