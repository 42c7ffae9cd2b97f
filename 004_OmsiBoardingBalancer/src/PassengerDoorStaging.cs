using System.Numerics;
using OmsiHook;

namespace OmsiBoardingBalancer;

/// <summary>
/// Where a human stands in the staging lifecycle, derived from its extended AI mode.
/// </summary>
internal enum PassengerDoorStagingHumanPhase
{
    Other,
    WalkingToStop,
    WaitingForBus,
    BoundPreBoarding,
    ManagedHold,
    Boarding
}

/// <summary>
/// A staged passenger is held at its stage point until it is released to the bus.
/// </summary>
internal enum StagingOwnershipPhase
{
    Held,
    ReleasingToBus
}

internal static partial class Program
{
    private readonly record struct StagingWorldPoint(double X, double Y, double Z);

    private readonly record struct StagingDoorSlot(bool UseRear, int Entry, float OffsetMeters);

    private readonly record struct StagingAnchorCandidate(Vector3 Target, float Projection);

    private readonly record struct PassengerDoorAssignmentSlot(bool UseRear, int Entry);

    /// <summary>
    /// Geometry of the platform line: door offsets along the train measured from its first door,
    /// the stop pose's axis along the platform and targets on that axis.
    /// </summary>
    private static class PassengerDoorStagingGeometry
    {
        private const float QueueSpacingMeters = 0.7f;

        public static double Distance(StagingWorldPoint left, StagingWorldPoint right)
        {
            double dx = left.X - right.X;
            double dy = left.Y - right.Y;
            double dz = left.Z - right.Z;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>
        /// Front doors lie around 0, rear doors around trainLength; offsets are then shifted so the
        /// foremost door is at 0. The list is ordered front to back.
        /// </summary>
        public static IReadOnlyList<StagingDoorSlot> BuildDoorSlots(
            float trainLength,
            int frontEntryCount,
            IReadOnlyList<int> frontEntries,
            PassengerCabinLayout frontLayout,
            int rearEntryCount,
            IReadOnlyList<int> rearEntries,
            PassengerCabinLayout rearLayout)
        {
            List<StagingDoorSlot> slots = new();
            AddSlots(slots, false, 0f, trainLength, frontEntryCount, frontEntries, frontLayout);
            AddSlots(slots, true, trainLength, trainLength, rearEntryCount, rearEntries, rearLayout);
            if (slots.Count == 0)
            {
                return slots;
            }

            float first = slots.Min(slot => slot.OffsetMeters);
            return slots
                .Select(slot => slot with { OffsetMeters = slot.OffsetMeters - first })
                .OrderBy(slot => slot.OffsetMeters)
                .ToArray();
        }

        public static bool TryGetStagingSpreadRange(
            float trainLength,
            int frontEntryCount,
            IReadOnlyList<int> frontEntries,
            PassengerCabinLayout frontLayout,
            int rearEntryCount,
            IReadOnlyList<int> rearEntries,
            PassengerCabinLayout rearLayout,
            out float firstOffset,
            out float lastOffset)
        {
            IReadOnlyList<StagingDoorSlot> slots = BuildDoorSlots(
                trainLength, frontEntryCount, frontEntries, frontLayout, rearEntryCount, rearEntries, rearLayout);
            firstOffset = slots.Count > 0 ? slots[0].OffsetMeters : 0f;
            lastOffset = slots.Count > 0 ? slots[slots.Count - 1].OffsetMeters : 0f;
            return slots.Count > 0 && float.IsFinite(firstOffset) && float.IsFinite(lastOffset);
        }

        /// <summary>
        /// Picks the stop pose's horizontal axis (its right or its forward row) that runs most
        /// nearly along the platform, turned to point rearward. The alignment is the absolute cosine
        /// between the two.
        /// </summary>
        public static bool TryGetStopLocalAxis(
            D3DMatrix stopPose,
            Vector3 platformRearwardWorld,
            out Vector2 horizontalAxis,
            out float axisY,
            out float alignment)
        {
            horizontalAxis = default;
            axisY = 0f;
            alignment = 0f;
            Matrix4x4 pose = stopPose;
            Vector2 rearward = new(platformRearwardWorld.X, platformRearwardWorld.Z);
            if (!float.IsFinite(rearward.X) || !float.IsFinite(rearward.Y) || rearward.Length() < 0.001f)
            {
                return false;
            }

            rearward = Vector2.Normalize(rearward);
            foreach (Vector3 row in new[] { new Vector3(pose.M11, pose.M12, pose.M13), new Vector3(pose.M31, pose.M32, pose.M33) })
            {
                Vector2 horizontal = new(row.X, row.Z);
                float length = horizontal.Length();
                if (!float.IsFinite(length) || length < 0.001f)
                {
                    continue;
                }

                float dot = Vector2.Dot(horizontal / length, rearward);
                if (MathF.Abs(dot) > alignment)
                {
                    float sign = dot < 0f ? -1f : 1f;
                    horizontalAxis = horizontal / length * sign;
                    axisY = row.Y / length * sign;
                    alignment = MathF.Abs(dot);
                }
            }

            return alignment > 0f && float.IsFinite(axisY);
        }

        public static float ProjectAlong(Vector3 point, Vector3 axis) => Vector3.Dot(point, axis);

        /// <summary>
        /// Spreads count passengers evenly over the range; a lone passenger takes a stable spot in
        /// it chosen by its identity hash.
        /// </summary>
        public static bool TryGetStableSpreadOffset(
            float firstOffset,
            float lastOffset,
            int index,
            int count,
            uint identityHash,
            out float offset)
        {
            offset = firstOffset;
            if (count <= 0 || index < 0 || index >= count || !float.IsFinite(firstOffset) || !float.IsFinite(lastOffset))
            {
                return false;
            }

            float t = count == 1 ? identityHash % 1001 / 1000f : index / (float)(count - 1);
            offset = firstOffset + (lastOffset - firstOffset) * t;
            return true;
        }

        /// <summary>
        /// The point on the axis through the anchor at nearProjection + offset, one queue spacing
        /// further back per queue place.
        /// </summary>
        public static bool TryBuildTarget(
            Vector3 anchor,
            Vector3 axis,
            float nearProjection,
            float offset,
            int queueIndex,
            out Vector3 target)
        {
            float along = nearProjection + offset + queueIndex * QueueSpacingMeters - ProjectAlong(anchor, axis);
            target = anchor + axis * along;
            return float.IsFinite(target.X) && float.IsFinite(target.Y) && float.IsFinite(target.Z);
        }

        private static void AddSlots(
            List<StagingDoorSlot> slots,
            bool useRear,
            float centerS,
            float trainLength,
            int entryCount,
            IReadOnlyList<int> entries,
            PassengerCabinLayout layout)
        {
            foreach (int entry in entries.Where(entry => entry >= 0 && entry < entryCount).Distinct())
            {
                float position;
                if (layout.Entries.TryGetValue(entry, out PassengerCabinEntryPoint point) && float.IsFinite(point.LocalPosition.Y))
                {
                    position = centerS - point.LocalPosition.Y;
                }
                else
                {
                    // The same bounded estimate as the door plan uses without a cabin layout.
                    float length = Math.Clamp(trainLength, 7.0f, StagingReleaseDistanceMeters);
                    float rank = entryCount <= 1 ? 0f : Math.Clamp(entry / (float)(entryCount - 1), 0f, 1f);
                    float forward = useRear ? -0.32f : -0.48f;
                    float rearward = useRear ? 0.42f : 0.48f;
                    position = entryCount <= 1 ? centerS : centerS + length * (forward + (rearward - forward) * rank);
                }

                slots.Add(new StagingDoorSlot(useRear, entry, position));
            }
        }
    }

    private static class PassengerDoorStagingAnchorResolver
    {
        /// <summary>
        /// The reference is the candidate nearest the front end of the platform (the smallest
        /// projection). Without fallback two finite candidates are needed, so a line is proven;
        /// with fallback one is enough.
        /// </summary>
        public static bool TryChooseReference(
            StagingAnchorCandidate[] candidates,
            out Vector3 anchorTarget,
            out float platformNearProjection,
            bool allowFallback = false)
        {
            StagingAnchorCandidate[] finite = candidates
                .Where(candidate => float.IsFinite(candidate.Projection)
                    && float.IsFinite(candidate.Target.X)
                    && float.IsFinite(candidate.Target.Y)
                    && float.IsFinite(candidate.Target.Z))
                .OrderBy(candidate => candidate.Projection)
                .ToArray();
            anchorTarget = default;
            platformNearProjection = 0f;
            if (finite.Length < (allowFallback ? 1 : 2))
            {
                return false;
            }

            anchorTarget = finite[0].Target;
            platformNearProjection = finite[0].Projection;
            return true;
        }
    }

    private static class PassengerDoorAssignmentPlanner
    {
        /// <summary>
        /// Doors for the pending passengers, front to back: the rear part gets what is still
        /// missing of round(activeCount * rearRatio), the front part the rest. Within a part each
        /// passenger goes to the least loaded door (the foremost on a tie).
        /// </summary>
        public static IReadOnlyList<PassengerDoorAssignmentSlot> BuildDesiredSequence(
            PassengerDoorAssignmentSlot[] slots,
            int activeCount,
            float rearRatio,
            IReadOnlyDictionary<PassengerDoorAssignmentSlot, int> occupiedLoads,
            int pendingCount)
        {
            PassengerDoorAssignmentSlot[] front = slots.Where(slot => !slot.UseRear).ToArray();
            PassengerDoorAssignmentSlot[] rear = slots.Where(slot => slot.UseRear).ToArray();
            if (pendingCount <= 0 || slots.Length == 0)
            {
                return Array.Empty<PassengerDoorAssignmentSlot>();
            }

            int rearPending = rear.Length == 0 ? 0
                : front.Length == 0 ? pendingCount
                : Math.Clamp(
                    (int)Math.Round(activeCount * rearRatio, MidpointRounding.AwayFromZero) - rear.Sum(Load),
                    0,
                    pendingCount);
            return Spread(front, pendingCount - rearPending).Concat(Spread(rear, rearPending)).ToArray();

            int Load(PassengerDoorAssignmentSlot slot) => occupiedLoads.TryGetValue(slot, out int load) ? load : 0;

            IEnumerable<PassengerDoorAssignmentSlot> Spread(PassengerDoorAssignmentSlot[] doors, int count)
            {
                int[] added = new int[doors.Length];
                for (int i = 0; i < count; i++)
                {
                    int best = 0;
                    for (int d = 1; d < doors.Length; d++)
                    {
                        if (Load(doors[d]) + added[d] < Load(doors[best]) + added[best])
                        {
                            best = d;
                        }
                    }

                    added[best]++;
                }

                return doors.SelectMany((door, d) => Enumerable.Repeat(door, added[d]));
            }
        }
    }

    private static class WheelchairCabinLinkPolicy
    {
        /// <summary>
        /// The cabins are isolated when the isolation event is signalled or a wheelchair passenger
        /// belongs to the train or its stop.
        /// </summary>
        public static bool ShouldIsolateCabins(bool isolationSignaled, bool wheelchairGuard) =>
            isolationSignaled || wheelchairGuard;
    }
}
