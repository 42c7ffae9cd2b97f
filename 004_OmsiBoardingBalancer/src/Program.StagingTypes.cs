using System.Collections.Generic;
using System.Numerics;
using OmsiHook;

namespace OmsiBoardingBalancer;

internal static partial class Program
{
#if false // Repeat of the compiler-made members of ScheduledPassengerRouteKey (Program.EpisodeKeys.cs), left out of the build.
    private readonly partial struct ScheduledPassengerRouteKey : IEquatable<ScheduledPassengerRouteKey>
    {
        public static bool operator ==(ScheduledPassengerRouteKey left, ScheduledPassengerRouteKey right) => left.Equals(right);

        public static bool operator !=(ScheduledPassengerRouteKey left, ScheduledPassengerRouteKey right) => !left.Equals(right);

        public override int GetHashCode()
        {
            // Multiply-and-add over all five fields, wrapping silently under the default unchecked
            // arithmetic. The fields match those compared in Equals, so equal keys always hash
            // alike.
            const int factor = -1521134295;
            // The default comparer hashes a null string to zero rather than throwing.
            int hash = EqualityComparer<string>.Default.GetHashCode(MapName);
            hash = hash * factor + EqualityComparer<uint>.Default.GetHashCode(VehicleIdCode);
            hash = hash * factor + EqualityComparer<int>.Default.GetHashCode(TripIndex);
            hash = hash * factor + EqualityComparer<int>.Default.GetHashCode(TripStopIndex);
            hash = hash * factor + EqualityComparer<uint>.Default.GetHashCode(StationCode);
            return hash;
        }

        /// <summary>
        /// Null or any other boxed type compares unequal.
        /// </summary>
        public override bool Equals(object obj) => obj is ScheduledPassengerRouteKey other && Equals(other);

        public bool Equals(ScheduledPassengerRouteKey other)
        {
            return EqualityComparer<string>.Default.Equals(MapName, other.MapName)
                && VehicleIdCode == other.VehicleIdCode
                && TripIndex == other.TripIndex
                && TripStopIndex == other.TripStopIndex
                && StationCode == other.StationCode;
        }

        public void Deconstruct(
            out string MapName,
            out uint VehicleIdCode,
            out int TripIndex,
            out int TripStopIndex,
            out uint StationCode)
        {
            MapName = this.MapName;
            VehicleIdCode = this.VehicleIdCode;
            TripIndex = this.TripIndex;
            TripStopIndex = this.TripStopIndex;
            StationCode = this.StationCode;
        }
    }
#endif

    /// <summary>
    /// Record struct equality covers both members, so the same matrix address under a different
    /// episode is a separate key.
    /// </summary>
    private readonly record struct StagingAnchorKey(
        StagingEpisodeKey Episode,
        int TargetMatrixAddress);

    private readonly record struct VerifiedStagingAnchor(
        Vector3 Target,
        Vector3 StopLocalAxis,
        long LastVerifiedMs,
        bool AxisVerified);

    private readonly record struct StagingSnapshot(
        D3DVector Target,
        int TargetMatrixAddress,
        OmsiHumanAIMode AiMode,
        OmsiHumanAIModeEX AiModeEx,
        bool TargetXMinActive,
        bool TargetXMinOnZ,
        bool TargetXMinInv,
        bool WaitBeforeEnd,
        bool AnimContinue,
        bool AnimRefresh,
        float State,
        int Station,
        uint StationCode,
        int Entry,
        int BusPartOffset,
        int SeatNrBus,
        HumanBusBinding OriginalBinding);

    private readonly record struct StagingPlanSeed(
        HumanDecision Decision,
        StagingSnapshot Snapshot,
        Vector3 StopLocalAxis,
        float TargetOffset,
        float AxisSourceAlignment);

    /// <summary>
    /// Snapshot is never replaced, so the passenger's original state stays available for restore
    /// while the staging fields below change.
    /// </summary>
    private sealed class StagedPassengerOwnership
    {
        public StagedPassengerOwnership(
            HumanCandidate candidate,
            StagingEpisodeKey episode,
            StagingSnapshot snapshot,
            D3DVector stageTarget,
            Vector3 anchorTarget,
            Vector3 stopLocalAxis,
            float doorOffset,
            bool axisVerified,
            DoorKey door,
            int queueIndex,
            bool doorTargetCommitted)
        {
            Candidate = candidate;
            Episode = episode;
            Snapshot = snapshot;
            // Ownership starts from the binding captured in the snapshot until AdoptBinding
            // replaces it.
            OwnedBinding = snapshot.OriginalBinding;
            StageTarget = stageTarget;
            AnchorTarget = anchorTarget;
            StopLocalAxis = stopLocalAxis;
            TargetOffset = doorOffset;
            AxisVerified = axisVerified;
            Door = door;
            QueueIndex = queueIndex;
            DoorTargetCommitted = doorTargetCommitted;
        }

        public HumanCandidate Candidate { get; }

        public StagingEpisodeKey Episode { get; }

        public StagingSnapshot Snapshot { get; }

        public HumanBusBinding OwnedBinding { get; private set; }

        public D3DVector StageTarget { get; private set; }

        /// <summary>
        /// Unlike StageTarget, this stays fixed after construction, even when the target is rebased
        /// or moved to a door.
        /// </summary>
        public Vector3 AnchorTarget { get; }

        public Vector3 StopLocalAxis { get; private set; }

        public float TargetOffset { get; private set; }

        public bool AxisVerified { get; private set; }

        public DoorKey Door { get; private set; }

        public int QueueIndex { get; private set; }

        public bool DoorTargetCommitted { get; private set; }

        public StagingOwnershipPhase Phase { get; set; }

        public void AdoptBinding(HumanBusBinding binding)
        {
            OwnedBinding = binding;
        }

        /// <summary>
        /// Only the position and axis move here; door, offset and queue index stay as they were.
        /// </summary>
        public void CommitRebasedTarget(D3DVector stageTarget, Vector3 stopLocalAxis)
        {
            StageTarget = stageTarget;
            StopLocalAxis = stopLocalAxis;
        }

        public void CommitDoorTarget(
            D3DVector stageTarget,
            Vector3 stopLocalAxis,
            float doorOffset,
            DoorKey door,
            int queueIndex)
        {
            StageTarget = stageTarget;
            StopLocalAxis = stopLocalAxis;
            TargetOffset = doorOffset;
            Door = door;
            QueueIndex = queueIndex;
            // In the code shown, nothing clears this flag once a door target is committed.
            DoorTargetCommitted = true;
        }

        public void MarkAxisVerified()
        {
            // This is one-way: the code shown never resets it to false.
            AxisVerified = true;
        }
    }

    private readonly partial record struct TargetAssignment : IEquatable<TargetAssignment>
    {
        public TargetAssignment(bool UseRear, int TargetEntry)
        {
            this.UseRear = UseRear;
            this.TargetEntry = TargetEntry;
        }

        public bool UseRear { get; init; }
        public int TargetEntry { get; init; }
    }
}
