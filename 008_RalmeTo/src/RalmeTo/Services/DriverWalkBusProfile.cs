/*
 * An immutable, validated per-bus setup for walking the driver out of and back into a bus. It
 * holds the door variable and its open threshold, the exit and cabin-return foot positions, the
 * return radius and vertical tolerance, the starting yaw, and one or two collision parts. The
 * constructor checks the strings, the scalars, both positions and the part count, and throws
 * before it stores anything. The flat interior accessors read only the first part.
 */
using System;
using System.Collections.Immutable;
using OmsiHook;

namespace RalmeTo.Services;

/// <summary>
/// A panel glyph bitmap given as width, height, bytes per column and raw pixels. A record struct
/// keeps the array reference and does not copy it, so the caller and the glyph share the same
/// Pixels buffer.
/// </summary>
internal readonly record struct DppPanelGlyph(
    int Width,
    int Height,
    int BytesPerColumn,
    byte[] Pixels);

internal sealed record DriverWalkBusProfile
{
    internal string Id { get; }

    internal string BusFile { get; }

    internal string DriverDoorPositionVariable { get; }

    internal float DriverDoorOpenThreshold { get; }

    internal D3DVector ExitFeetPosition { get; }

    internal D3DVector CabinReturnFeetPosition { get; }

    internal float CabinReturnRadiusMeters { get; }

    internal float CabinReturnMaxVerticalDeltaMeters { get; }

    internal float InitialYawDegrees { get; }

    internal ImmutableArray<DriverWalkCollisionPartProfile> Parts { get; }

    // Rigid-body compatibility surface for existing live cabin-return telemetry.
    // Articulated parts must be promoted to named part-based telemetry instead
    // of being silently flattened at this boundary.
    internal float InteriorMinX => Parts[0].InteriorMinX;

    internal float InteriorMaxX => Parts[0].InteriorMaxX;

    internal float InteriorMinLongitudinal =>
        Parts[0].InteriorMinLongitudinal;

    internal float InteriorMaxLongitudinal =>
        Parts[0].InteriorMaxLongitudinal;

    internal float InteriorFloorHeight => Parts[0].InteriorFloorHeight;

    internal ImmutableArray<DriverWalkLocalAabb> CollisionSolids =>
        Parts[0].CollisionSolids;

    internal ImmutableArray<DriverWalkDoorPortalProfile> DoorPortals =>
        Parts[0].DoorPortals;

    internal DriverWalkBusProfile(
        string id,
        string busFile,
        string driverDoorPositionVariable,
        float driverDoorOpenThreshold,
        D3DVector exitFeetPosition,
        D3DVector cabinReturnFeetPosition,
        float cabinReturnRadiusMeters,
        float cabinReturnMaxVerticalDeltaMeters,
        float initialYawDegrees,
        System.Collections.Generic.IEnumerable<
            DriverWalkCollisionPartProfile> parts)
    {
        // RequireValue stores the trimmed text, so an id of " bus " is kept as "bus".
        Id = RequireValue(id, nameof(id));
        BusFile = RequireValue(busFile, nameof(busFile));
        DriverDoorPositionVariable = RequireValue(
            driverDoorPositionVariable,
            nameof(driverDoorPositionVariable));
        // The threshold is a fraction from 0 to 1, both ends included. NaN and infinities fail the
        // IsFinite test first.
        if (!float.IsFinite(driverDoorOpenThreshold) ||
            driverDoorOpenThreshold < 0f ||
            driverDoorOpenThreshold > 1f)
        {
            throw new ArgumentOutOfRangeException(
                nameof(driverDoorOpenThreshold));
        }
        ValidatePosition(exitFeetPosition, nameof(exitFeetPosition));
        ValidatePosition(
            cabinReturnFeetPosition,
            nameof(cabinReturnFeetPosition));
        // A zero radius or a zero vertical delta is rejected, since any return check needs a
        // positive tolerance.
        if (!float.IsFinite(cabinReturnRadiusMeters) ||
            cabinReturnRadiusMeters <= 0f)
        {
            throw new ArgumentOutOfRangeException(
                nameof(cabinReturnRadiusMeters));
        }
        if (!float.IsFinite(cabinReturnMaxVerticalDeltaMeters) ||
            cabinReturnMaxVerticalDeltaMeters <= 0f)
        {
            throw new ArgumentOutOfRangeException(
                nameof(cabinReturnMaxVerticalDeltaMeters));
        }
        // Yaw is accepted from -360 to 360 inclusive and stored as given, without being normalised
        // into one turn.
        if (!float.IsFinite(initialYawDegrees) ||
            initialYawDegrees < -360f ||
            initialYawDegrees > 360f)
        {
            throw new ArgumentOutOfRangeException(
                nameof(initialYawDegrees));
        }
        ArgumentNullException.ThrowIfNull(parts);
        // The sequence is materialised once, so the count check and the stored Parts use the same
        // items even if the source is lazy.
        var profileParts = parts.ToImmutableArray();
        int profilePartCount = profileParts.Length;
        // One part means a rigid bus and two mean an articulated bus. Null entries inside the list
        // are not checked here.
        if (profilePartCount < 1 || profilePartCount > 2)
        {
            throw new ArgumentOutOfRangeException(
                nameof(parts),
                "Driver walk supports one rigid part or two "
                    + "articulated parts.");
        }

        DriverDoorOpenThreshold = driverDoorOpenThreshold;
        ExitFeetPosition = exitFeetPosition;
        CabinReturnFeetPosition = cabinReturnFeetPosition;
        CabinReturnRadiusMeters = cabinReturnRadiusMeters;
        CabinReturnMaxVerticalDeltaMeters =
            cabinReturnMaxVerticalDeltaMeters;
        InitialYawDegrees = initialYawDegrees;
        Parts = profileParts;
    }

    private static string RequireValue(string value, string name)
    {
        // Null, empty and whitespace-only strings all throw here, before any trimming.
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException(
                "A non-empty value is required.",
                name);
        }

        return value.Trim();
    }

    private static void ValidatePosition(
        D3DVector position,
        string name)
    {
        // Each axis must be finite, but no bounds are placed on its magnitude.
        if (!float.IsFinite(position.x) || !float.IsFinite(position.y) ||
            !float.IsFinite(position.z))
        {
            throw new ArgumentOutOfRangeException(name);
        }
    }
}
