using System.Collections.Immutable;
using OmsiHook;

namespace RalmeTo.Services;

/// <summary>
/// One rigid part of a bus the driver can walk in: the interior box (across, along and the floor
/// height, in the part's own coordinates), the solids the driver collides with and the door
/// openings he may pass.
/// </summary>
internal sealed record DriverWalkCollisionPartProfile(
    float InteriorMinX,
    float InteriorMaxX,
    float InteriorMinLongitudinal,
    float InteriorMaxLongitudinal,
    float InteriorFloorHeight,
    ImmutableArray<DriverWalkLocalAabb> CollisionSolids,
    ImmutableArray<DriverWalkDoorPortalProfile> DoorPortals);

/// <summary>An axis-aligned box in the part's own coordinates.</summary>
internal readonly record struct DriverWalkLocalAabb(D3DVector Min, D3DVector Max);

/// <summary>A door opening, as a box in the part's own coordinates.</summary>
internal readonly record struct DriverWalkDoorPortalProfile(DriverWalkLocalAabb Opening);
