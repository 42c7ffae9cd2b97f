/*
 * Builds the world-space paths a wheelchair passenger follows across a bus's fold-out ramp, from a
 * profile giving the ramp pivot, length, outer lead and interior targets. Boarding runs from a
 * waiting point beyond the ramp tip, down the ramp to the entry target, through the interior
 * waypoints, to the parking target. Alighting reverses this from the passenger's current position,
 * then adds a lead point and three sidewalk steps. Each Try method checks the ramp value and every
 * produced point, and on any failure returns false with an empty list and entry index -1; on
 * success it reports the entry target's index within the list.
 */
using OmsiHook;

namespace RalmeTo.Services;

internal static class WheelchairRampGeometry
{
    /// <summary>
    /// Accepted range for the physical ramp value; outside it no path is built. Multiplied by 200
    /// it gives the ramp angle in degrees, so this range spans 160° to 250°.
    /// </summary>
    private const double MinimumPhysicalRamp = 0.80;
    private const double MaximumPhysicalRamp = 1.25;
    private const int RampSubdivisionCount = 4;
    internal const int SidewalkDepartureWaypointCount = 3;
    /// <summary>
    /// Cap on list length; with the fixed points, boarding allows at most 8 interior waypoints and
    /// alighting at most 5.
    /// </summary>
    internal const int MaximumWaypointCount = 16;

    /// <summary>
    /// Offsets subtracted from the pivot's longitudinal coordinate to walk the passenger away along
    /// the sidewalk after alighting.
    /// </summary>
    private static readonly double[] SidewalkDepartureDistances = [0.80, 1.80, 3.00];

    /// <summary>
    /// Places the waiting point one ramp length plus the outer lead outward from the pivot, at the
    /// given ground height; a non-finite height or one outside -1 to 1.5 yields false and a default
    /// point.
    /// </summary>
    internal static bool TryCreateWaitingPoint(WheelchairBusProfile profile, float currentGroundHeight, out D3DVector point)
    {
        if (!float.IsFinite(currentGroundHeight) ||
            currentGroundHeight < -1f || currentGroundHeight > 1.5f)
        {
            point = default;
            return false;
        }

        point = new D3DVector
        {
            x = (float)(profile.RampPivotX + profile.RampLength + profile.OuterLead),
            y = currentGroundHeight,
            z = (float)profile.RampPivotLongitudinal
        };
        return true;
    }

    internal static bool TryCreateWaypoints(
        WheelchairBusProfile profile,
        float physicalRamp,
        D3DVector startPoint,
        out IReadOnlyList<D3DVector> waypoints,
        out int entryWaypointIndex)
    {
        if (!float.IsFinite(physicalRamp) ||
            physicalRamp is < (float)MinimumPhysicalRamp or > (float)MaximumPhysicalRamp ||
            !IsFinite(startPoint))
        {
            waypoints = [];
            entryWaypointIndex = -1;
            return false;
        }

        // Outer ramp tip from the angle: at physicalRamp 0.9 the angle is 180°, so cos is -1 and
        // sin 0, putting the tip at pivotX + RampLength and pivot height; at 1.0 (200°) the tip is
        // about 0.94 lengths out and 0.34 lengths below the pivot.
        var outerAngle = 200.0 * physicalRamp * Math.PI / 180.0;
        var outerX = profile.RampPivotX - (profile.RampLength * Math.Cos(outerAngle));
        var outerHeight = profile.RampPivotHeight + (profile.RampLength * Math.Sin(outerAngle));
        // Checks the final count in advance: start and outer tip, four subdivisions (three
        // intermediates plus the pivot), entry and parking, plus the interior points.
        if (!double.IsFinite(outerX) || !double.IsFinite(outerHeight) ||
            profile.InteriorWaypoints.Count + 2 + RampSubdivisionCount + 2 > MaximumWaypointCount)
        {
            waypoints = [];
            entryWaypointIndex = -1;
            return false;
        }

        var points = new List<D3DVector>(MaximumWaypointCount)
        {
            startPoint,
            new((float)outerX, (float)outerHeight, (float)profile.RampPivotLongitudinal)
        };

        // Evenly distribute waypoints along the physical ramp.
        for (var index = 1; index < RampSubdivisionCount; index++)
        {
            // Ratios 0.25, 0.5 and 0.75 interpolate linearly from the outer tip toward the pivot;
            // the pivot itself is added after the loop.
            var ratio = (double)index / RampSubdivisionCount;
            points.Add(new D3DVector(
                (float)(outerX + ((profile.RampPivotX - outerX) * ratio)),
                (float)(outerHeight + ((profile.RampPivotHeight - outerHeight) * ratio)),
                (float)profile.RampPivotLongitudinal));
        }

        points.Add(new D3DVector(
            (float)profile.RampPivotX,
            (float)profile.RampPivotHeight,
            (float)profile.RampPivotLongitudinal));
        points.Add(profile.EntryTarget);
        // With the fixed prefix of start, tip, three intermediates and pivot, this index is always
        // 6 for boarding.
        entryWaypointIndex = points.Count - 1;
        points.AddRange(profile.InteriorWaypoints);
        points.Add(profile.ParkingTarget);

        // Catches non-finite coordinates in the profile's entry, interior or parking targets,
        // which the earlier checks did not cover.
        if (points.Count > MaximumWaypointCount || points.Any(point => !IsFinite(point)))
        {
            waypoints = [];
            entryWaypointIndex = -1;
            return false;
        }

        waypoints = points;
        return true;
    }
    internal static bool TryCreateBoardingWaypointsFromStagedTarget(
        WheelchairBusProfile profile,
        float physicalRamp,
        D3DVector stagedTarget,
        out IReadOnlyList<D3DVector> waypoints,
        out int entryWaypointIndex)
    {
        // Only the staged target's height is used; its x and z are replaced by those of the
        // waiting point.
        if (!float.IsFinite(stagedTarget.y) ||
            !TryCreateWaitingPoint(profile, stagedTarget.y, out var startPoint))
        {
            waypoints = [];
            entryWaypointIndex = -1;
            return false;
        }

        return TryCreateWaypoints(
            profile,
            physicalRamp,
            startPoint,
            out waypoints,
            out entryWaypointIndex);
    }

    internal static bool TryCreateAlightingWaypoints(
        WheelchairBusProfile profile,
        float physicalRamp,
        D3DVector startPoint,
        out IReadOnlyList<D3DVector> waypoints,
        out int entryWaypointIndex)
    {
        if (!float.IsFinite(physicalRamp) ||
            physicalRamp is < (float)MinimumPhysicalRamp or > (float)MaximumPhysicalRamp ||
            !IsFinite(startPoint))
        {
            waypoints = [];
            entryWaypointIndex = -1;
            return false;
        }

        var outerAngle = 200.0 * physicalRamp * Math.PI / 180.0;
        var outerX = profile.RampPivotX - (profile.RampLength * Math.Cos(outerAngle));
        var outerHeight = profile.RampPivotHeight + (profile.RampLength * Math.Sin(outerAngle));

        if (!double.IsFinite(outerX) || !double.IsFinite(outerHeight) ||
            profile.InteriorWaypoints.Count + 2 + RampSubdivisionCount + 2 + SidewalkDepartureWaypointCount > MaximumWaypointCount)
        {
            waypoints = [];
            entryWaypointIndex = -1;
            return false;
        }

        // Finds the interior waypoint nearest the start. The parking target seeds the comparison,
        // and if it is nearest, the walk begins from the last interior point. Scanning downward
        // with strict less-than keeps the higher index on ties, and with no interior points the
        // index is -1, so the walk below is skipped.
        var interiorIndex = profile.InteriorWaypoints.Count - 1;
        var bestDistance = DistanceSquared(startPoint, profile.ParkingTarget);
        for (var index = profile.InteriorWaypoints.Count - 1; index >= 0; index--)
        {
            var distance = DistanceSquared(startPoint, profile.InteriorWaypoints[index]);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                interiorIndex = index;
            }
        }

        var points = new List<D3DVector>(MaximumWaypointCount) { startPoint };
        for (var index = interiorIndex; index >= 0; index--)
        {
            var point = profile.InteriorWaypoints[index];
            // Skips points within 0.21 of the last added point (compared squared, 0.0441); because
            // a skipped point is never added, the next point is still compared against the last
            // one kept.
            if (DistanceSquared(points[^1], point) < 0.21f * 0.21f)
            {
                continue;
            }

            points.Add(point);
        }
        points.Add(profile.EntryTarget);
        // Unlike boarding, this index depends on how many interior points were kept.
        entryWaypointIndex = points.Count - 1;
        points.Add(new D3DVector(
            (float)profile.RampPivotX,
            (float)profile.RampPivotHeight,
            (float)profile.RampPivotLongitudinal));
        // Uses the same interpolation as boarding, run from ratio 0.75 down to 0.25, so the path
        // descends from pivot to tip.
        for (var index = RampSubdivisionCount - 1; index >= 1; index--)
        {
            var ratio = (double)index / RampSubdivisionCount;
            points.Add(new D3DVector(
                (float)(outerX + ((profile.RampPivotX - outerX) * ratio)),
                (float)(outerHeight + ((profile.RampPivotHeight - outerHeight) * ratio)),
                (float)profile.RampPivotLongitudinal));
        }
        points.Add(new D3DVector(
            (float)outerX,
            (float)outerHeight,
            (float)profile.RampPivotLongitudinal));
        // Steps outward from the computed tip and stays at tip height, whereas the boarding
        // waiting point uses the full ramp length and ground height.
        points.Add(new D3DVector(
            (float)(outerX + profile.OuterLead),
            (float)outerHeight,
            (float)profile.RampPivotLongitudinal));
        // Sidewalk steps keep the lead point's x and height and move 0.8, 1.8 and 3.0 back along
        // the longitudinal axis.
        foreach (var distance in SidewalkDepartureDistances)
        {
            points.Add(new D3DVector(
                (float)(outerX + profile.OuterLead),
                (float)outerHeight,
                (float)(profile.RampPivotLongitudinal - distance)));
        }

        if (points.Count > MaximumWaypointCount || points.Any(point => !IsFinite(point)))
        {
            waypoints = [];
            entryWaypointIndex = -1;
            return false;
        }

        waypoints = points;
        return true;
    }

    /// <summary>
    /// The attached human position becomes the alighting start point unchanged.
    /// </summary>
    internal static bool TryCreateAlightingWaypointsFromAttachedPose(
        WheelchairBusProfile profile,
        float physicalRamp,
        D3DVector attachedHumanPosition,
        out IReadOnlyList<D3DVector> waypoints,
        out int entryWaypointIndex)
    {
        return TryCreateAlightingWaypoints(
            profile,
            physicalRamp,
            attachedHumanPosition,
            out waypoints,
            out entryWaypointIndex);
    }

    private static bool IsFinite(D3DVector point)
    {
        return float.IsFinite(point.x) && float.IsFinite(point.y) && float.IsFinite(point.z);
    }

    /// <summary>
    /// Returns the squared distance, skipping the square root; callers compare it only against
    /// squared thresholds or other squared distances.
    /// </summary>
    private static float DistanceSquared(D3DVector left, D3DVector right)
    {
        var deltaX = left.x - right.x;
        var deltaY = left.y - right.y;
        var deltaZ = left.z - right.z;
        return (deltaX * deltaX) + (deltaY * deltaY) + (deltaZ * deltaZ);
    }
}
