/*
 * Moves passengers waiting on a platform to staging points along the stop, working from live human
 * memory. There are two paths. Waiting passengers who are not yet bound to a vehicle are spread
 * across the span of the train's doors. Passengers already in the bound pre-boarding mode are
 * queued at the door their decision picked. Each path first captures a snapshot of the passenger,
 * derives a stop-local axis and groups passengers by target matrix so they share one anchor, then
 * takes ownership by writing the new target. State is shared across ticks through stagingAnchors
 * (keyed by episode and matrix), stagedPassengers (keyed by human address) and the stagedThisTick
 * and errors counters.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using OmsiHook;

namespace OmsiBoardingBalancer;

internal static partial class Program
{
    private sealed partial class BoardingRuntime
    {
        /// <summary>
        /// Stages unbound waiting passengers. It builds the train's door layout, drops anchors from
        /// other episodes, and filters and snapshots the candidates. For each matrix group it then
        /// picks an anchor from three sources in order: verified candidates, a fallback over all
        /// seeds, or the previous anchor. Each well-aligned passenger gets a spread offset and
        /// takes ownership, and stagedThisTick counts only the passengers whose ownership writes
        /// succeed.
        /// </summary>
        private void StageWaitingPassengers(
            IReadOnlyList<HumanDecision> activeDecisions,
            VehicleTarget frontTarget,
            VehicleTarget rearTarget,
            Vector3 platformRearwardWorld,
            StagingEpisodeKey episode,
            long nowMs,
            float distance,
            bool atStation)
        {
            // Nothing is planned or written this tick unless the front vehicle passes this check.
            if (!IsVehicleOutsideNativeBoardingHandoff(frontTarget.Vehicle, frontTarget.Address))
            {
                return;
            }

            // The length is the straight-line distance between the front and rear world positions.
            // For example, front at (0,0,0) and rear at (0,0,18) gives 18.
            float trainLength = (float)PassengerDoorStagingGeometry.Distance(frontTarget.WorldPosition, rearTarget.WorldPosition);
            IReadOnlyList<StagingDoorSlot> slots = PassengerDoorStagingGeometry.BuildDoorSlots(
                trainLength,
                frontTarget.EntryCount,
                frontTarget.EntryIndices,
                frontTarget.CabinLayout,
                rearTarget.EntryCount,
                rearTarget.EntryIndices,
                rearTarget.CabinLayout);
            // The slot list only gates on emptiness here. The offsets passengers spread across
            // come from the spread range, so both the slots and the range must exist.
            if (slots.Count == 0 ||
                !PassengerDoorStagingGeometry.TryGetStagingSpreadRange(
                    trainLength,
                    frontTarget.EntryCount,
                    frontTarget.EntryIndices,
                    frontTarget.CabinLayout,
                    rearTarget.EntryCount,
                    rearTarget.EntryIndices,
                    rearTarget.CabinLayout,
                    out float firstOffset,
                    out float lastOffset))
            {
                return;
            }

            // Keys are copied with ToArray before removal so the dictionary is not changed while
            // it is being enumerated. After this, an anchor is never reused across episodes.
            foreach (StagingAnchorKey oldAnchorKey in stagingAnchors
                .Where(item => item.Key.Episode != episode)
                .Select(item => item.Key)
                .ToArray())
            {
                stagingAnchors.Remove(oldAnchorKey);
            }

            List<StagingPlanSeed> plannedSeeds = new();
            foreach (HumanDecision activeDecision in activeDecisions)
            {
                HumanCandidate candidate = activeDecision.Candidate;
                // The first failing check skips the candidate, and the cheap field checks run
                // before any memory snapshot. Addresses already in stagedPassengers are skipped so
                // each passenger has at most one owning session.
                if (!candidate.StationMatch ||
                    !IsOrdinaryPassengerCandidate(candidate) ||
                    !IsStagingSourceState(candidate.ModeEx) ||
                    stagedPassengers.ContainsKey(candidate.Address) ||
                    !CanStagePassenger(candidate, frontTarget, rearTarget) ||
                    !TryCaptureStagingSnapshot(candidate, episode, frontTarget, rearTarget, out StagingSnapshot snapshot, out D3DMatrix stopPoseMatrix) ||
                    !PassengerDoorStagingGeometry.TryGetStopLocalAxis(stopPoseMatrix, platformRearwardWorld, out Vector2 horizontalAxis, out float axisY, out float axisSourceAlignment))
                {
                    continue;
                }

                // The horizontal axis's Y component becomes world Z, and axisY fills the vertical
                // slot.
                Vector3 stopLocalAxis = new(horizontalAxis.X, axisY, horizontalAxis.Y);
                // The door offset is 0 in this path because the real offset is chosen later from
                // the spread range.
                plannedSeeds.Add(new StagingPlanSeed(activeDecision, snapshot, stopLocalAxis, 0f, axisSourceAlignment));
            }

            // Passengers whose targets point at the same matrix share one anchor and one axis.
            foreach (IGrouping<int, StagingPlanSeed> matrixGroup in plannedSeeds.GroupBy(seed => seed.Snapshot.TargetMatrixAddress))
            {
                StagingPlanSeed firstSeed = matrixGroup.First();
                StagingAnchorKey anchorKey = new(episode, matrixGroup.Key);
                // A previous anchor is used only while it is fresh. With LastVerifiedMs at 10000,
                // it is reused while nowMs is at most 10000 plus VerifiedStagingAnchorTtlMs.
                bool hasPreviousAnchor = stagingAnchors.TryGetValue(anchorKey, out VerifiedStagingAnchor previousAnchor);
                bool usePreviousAnchor = hasPreviousAnchor &&
                    nowMs - previousAnchor.LastVerifiedMs <= VerifiedStagingAnchorTtlMs;
                // The stored axis is taken only when the previous anchor is also AxisVerified.
                // Otherwise the first seed's axis is used, so the group's seed order decides the
                // axis.
                Vector3 groupStopLocalAxis = usePreviousAnchor && previousAnchor.AxisVerified
                    ? previousAnchor.StopLocalAxis
                    : firstSeed.StopLocalAxis;
                bool anchorAxisVerifiedForGroup = true;

                // The verified pool holds the seeds whose axis alignment meets the minimum, plus
                // sessions already staged in this episode at this matrix. Those sessions use their
                // anchor targets, so a new anchor stays consistent with passengers already placed.
                // Every point is projected onto the group axis.
                StagingAnchorCandidate[] verifiedCandidates = matrixGroup
                    .Where(seed => seed.AxisSourceAlignment >= StagingStopAxisSourceMinAlignment)
                    .Select(seed => new StagingAnchorCandidate(
                        seed.Snapshot.Target,
                        PassengerDoorStagingGeometry.ProjectAlong(seed.Snapshot.Target, groupStopLocalAxis)))
                    .Concat(stagedPassengers.Values
                        .Where(session => session.Episode == episode &&
                            session.Snapshot.TargetMatrixAddress == matrixGroup.Key)
                        .Select(session => new StagingAnchorCandidate(
                            session.AnchorTarget,
                            PassengerDoorStagingGeometry.ProjectAlong(session.AnchorTarget, groupStopLocalAxis))))
                    .ToArray();
                // The fallback pool takes every seed regardless of its alignment.
                StagingAnchorCandidate[] fallbackCandidates = matrixGroup
                    .Select(seed => new StagingAnchorCandidate(
                        seed.Snapshot.Target,
                        PassengerDoorStagingGeometry.ProjectAlong(seed.Snapshot.Target, groupStopLocalAxis)))
                    .ToArray();

                // A freshly chosen reference refreshes the timestamp to now. Reusing the previous
                // anchor keeps its old timestamp, so that anchor still expires after the TTL.
                long lastVerifiedMs = nowMs;
                if (!PassengerDoorStagingAnchorResolver.TryChooseReference(verifiedCandidates, out Vector3 anchorTarget, out float platformNearProjection) &&
                    !PassengerDoorStagingAnchorResolver.TryChooseReference(fallbackCandidates, out anchorTarget, out platformNearProjection, allowFallback: true))
                {
                    // If neither pool yields a reference, the old anchor position is used only
                    // when it is still fresh and its axis agrees horizontally (dot above 0.9).
                    // Otherwise the whole group is skipped and no anchor is stored for it.
                    if (!usePreviousAnchor || !(HorizontalAxisDot(groupStopLocalAxis, previousAnchor.StopLocalAxis) > 0.9f))
                    {
                        continue;
                    }

                    anchorTarget = previousAnchor.Target;
                    // The projection is recomputed along the current group axis so that it matches
                    // the axis later passed to TryBuildTarget.
                    platformNearProjection = PassengerDoorStagingGeometry.ProjectAlong(anchorTarget, groupStopLocalAxis);
                    lastVerifiedMs = previousAnchor.LastVerifiedMs;
                }
                // The anchor entry is overwritten each tick that this group yields a reference.
                stagingAnchors[anchorKey] = new VerifiedStagingAnchor(
                    anchorTarget,
                    groupStopLocalAxis,
                    lastVerifiedMs,
                    anchorAxisVerifiedForGroup);
                // Only well-aligned seeds are staged, even though fallback seeds may have shaped
                // the anchor. Sorting by a stable identity hash keeps the index order repeatable
                // from tick to tick for the same group.
                StagingPlanSeed[] orderedGroup = matrixGroup
                    .Where(seed => seed.AxisSourceAlignment >= StagingStopAxisSourceMinAlignment)
                    .OrderBy(seed => StableHash(seed.Decision.Candidate.Address, seed.Decision.Candidate.StationCode, seed.Decision.Candidate.TargetStation))
                    .ToArray();

                for (int groupIndex = 0; groupIndex < orderedGroup.Length; groupIndex++)
                {
                    StagingPlanSeed seed = orderedGroup[groupIndex];
                    // This uses the same inputs as the sort key and feeds the spread calculation
                    // as well as the ordering.
                    uint identityHash = StableHash(
                        seed.Decision.Candidate.Address,
                        seed.Decision.Candidate.StationCode,
                        seed.Decision.Candidate.TargetStation);
                    // The offset is picked inside [firstOffset, lastOffset] from the index, the
                    // group size and the hash. A failure in either step skips only this seed.
                    if (!PassengerDoorStagingGeometry.TryGetStableSpreadOffset(
                            firstOffset,
                            lastOffset,
                            groupIndex,
                            orderedGroup.Length,
                            identityHash,
                            out float targetOffset) ||
                        !PassengerDoorStagingGeometry.TryBuildTarget(
                            anchorTarget,
                            groupStopLocalAxis,
                            platformNearProjection,
                            targetOffset,
                            0,
                            out Vector3 stagedTargetVector))
                    {
                        continue;
                    }

                    D3DVector stagedTarget = (D3DVector)stagedTargetVector;
                    // A waiting passenger gets no door (default), queue index 0 and an uncommitted
                    // door target. The counter rises only when ownership is taken.
                    if (TakeStagingOwnership(
                        seed.Decision.Candidate,
                        episode,
                        seed.Snapshot,
                        stagedTarget,
                        anchorTarget,
                        groupStopLocalAxis,
                        targetOffset,
                        anchorAxisVerifiedForGroup,
                        default,
                        0,
                        frontTarget,
                        rearTarget,
                        false))
                    {
                        stagedThisTick++;
                    }
                }
            }
        }

        /// <summary>
        /// Stages passengers already in FixExit2 mode with a bus binding. Each one gets the offset
        /// of the door its decision chose. Within each door, passengers receive increasing queue
        /// indices that continue after those already staged there, and only the axis, not the
        /// position, can come from a previous anchor.
        /// </summary>
        private void StageBoundPreBoardingPassengers(
            IReadOnlyList<HumanDecision> activeDecisions,
            VehicleTarget frontTarget,
            VehicleTarget rearTarget,
            Vector3 platformRearwardWorld,
            StagingEpisodeKey episode,
            long nowMs,
            float distance,
            bool atStation)
        {
            if (!IsVehicleOutsideNativeBoardingHandoff(frontTarget.Vehicle, frontTarget.Address))
            {
                return;
            }

            float trainLength = (float)PassengerDoorStagingGeometry.Distance(frontTarget.WorldPosition, rearTarget.WorldPosition);
            // The slots are keyed by rear flag and entry. LINQ ToDictionary throws if two slots
            // share the same key.
            Dictionary<DoorKey, float> doorOffsets = PassengerDoorStagingGeometry
                .BuildDoorSlots(
                    trainLength,
                    frontTarget.EntryCount,
                    frontTarget.EntryIndices,
                    frontTarget.CabinLayout,
                    rearTarget.EntryCount,
                    rearTarget.EntryIndices,
                    rearTarget.CabinLayout)
                .ToDictionary(slot => new DoorKey(slot.UseRear, slot.Entry), slot => slot.OffsetMeters);
            if (doorOffsets.Count == 0)
            {
                return;
            }

            List<StagingPlanSeed> plannedSeeds = new();
            foreach (HumanDecision activeDecision in activeDecisions)
            {
                HumanCandidate candidate = activeDecision.Candidate;
                // A candidate is skipped unless its decision's door exists in the slot map. That
                // door's offset becomes the seed's target offset.
                if (candidate.ModeEx != OmsiHumanAIModeEX.OmsiHumanAIModeFixExit2 ||
                    !candidate.StationMatch ||
                    !IsOrdinaryPassengerCandidate(candidate) ||
                    stagedPassengers.ContainsKey(candidate.Address) ||
                    !doorOffsets.TryGetValue(new DoorKey(activeDecision.UseRear, activeDecision.TargetEntry), out float doorOffset) ||
                    !TryCaptureBoundPreBoardingSnapshot(candidate, episode, frontTarget, rearTarget, out StagingSnapshot snapshot, out D3DMatrix stopPoseMatrix) ||
                    !PassengerDoorStagingGeometry.TryGetStopLocalAxis(stopPoseMatrix, platformRearwardWorld, out Vector2 horizontalAxis, out float axisY, out float axisSourceAlignment))
                {
                    continue;
                }

                Vector3 stopLocalAxis = new(horizontalAxis.X, axisY, horizontalAxis.Y);
                plannedSeeds.Add(new StagingPlanSeed(activeDecision, snapshot, stopLocalAxis, doorOffset, axisSourceAlignment));
            }

            foreach (IGrouping<int, StagingPlanSeed> matrixGroup in plannedSeeds.GroupBy(seed => seed.Snapshot.TargetMatrixAddress))
            {
                StagingPlanSeed firstSeed = matrixGroup.First();
                StagingAnchorKey anchorKey = new(episode, matrixGroup.Key);
                // Reuse is stricter here: the previous anchor must be axis-verified, still fresh,
                // and its axis must agree with the first seed's (dot above 0.9).
                bool hasPreviousAnchor = stagingAnchors.TryGetValue(anchorKey, out VerifiedStagingAnchor previousAnchor) &&
                    previousAnchor.AxisVerified &&
                    nowMs - previousAnchor.LastVerifiedMs <= VerifiedStagingAnchorTtlMs &&
                    HorizontalAxisDot(firstSeed.StopLocalAxis, previousAnchor.StopLocalAxis) > 0.9f;
                Vector3 groupAxis = hasPreviousAnchor ? previousAnchor.StopLocalAxis : firstSeed.StopLocalAxis;
                bool axisVerified = true;
                // All seeds feed the reference choice, with fallback allowed. If no reference is
                // found the group is skipped, because this path never falls back to the old anchor
                // position.
                if (axisVerified &&
                    PassengerDoorStagingAnchorResolver.TryChooseReference(
                        matrixGroup.Select(seed => new StagingAnchorCandidate(
                            seed.Snapshot.Target,
                            PassengerDoorStagingGeometry.ProjectAlong(seed.Snapshot.Target, groupAxis))).ToArray(),
                        out Vector3 anchorTarget,
                        out float platformNearProjection,
                        allowFallback: true))
                {
                    // The anchor is refreshed with the current time whenever a reference is
                    // chosen.
                    stagingAnchors[anchorKey] = new VerifiedStagingAnchor(anchorTarget, groupAxis, nowMs, axisVerified);
                    foreach (IGrouping<DoorKey, StagingPlanSeed> doorGroup in matrixGroup.GroupBy(seed => new DoorKey(seed.Decision.UseRear, seed.Decision.TargetEntry)))
                    {
                        // Queuing starts after the sessions already staged at this door, matrix
                        // and episode. For example, two existing sessions make the first newcomer
                        // index 2.
                        int queueIndex = stagedPassengers.Values.Count(session =>
                            session.Episode == episode &&
                            session.Snapshot.TargetMatrixAddress == matrixGroup.Key &&
                            session.Door == doorGroup.Key);
                        // Hash order keeps newcomers at one door in a repeatable order.
                        foreach (StagingPlanSeed seed in doorGroup.OrderBy(item =>
                            StableHash(item.Decision.Candidate.Address, item.Decision.Candidate.StationCode, item.Decision.Candidate.TargetStation)))
                        {
                            // A failed target build still uses up its queue slot, so later
                            // passengers keep their places. If index 2 fails, the next passenger
                            // gets 3.
                            if (!PassengerDoorStagingGeometry.TryBuildTarget(
                                    anchorTarget,
                                    groupAxis,
                                    platformNearProjection,
                                    seed.TargetOffset,
                                    queueIndex,
                                    out Vector3 stagedTargetVector))
                            {
                                queueIndex++;
                                continue;
                            }

                            // The queue index advances after every ownership attempt, whether or
                            // not it succeeds.
                            if (TakeBoundPreBoardingOwnership(
                                seed.Decision.Candidate,
                                episode,
                                seed.Snapshot,
                                (D3DVector)stagedTargetVector,
                                anchorTarget,
                                groupAxis,
                                seed.TargetOffset,
                                axisVerified,
                                doorGroup.Key,
                                queueIndex,
                                frontTarget,
                                rearTarget))
                            {
                                stagedThisTick++;
                            }

                            queueIndex++;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads a bound pre-boarding passenger's live state, checks the binding and the lifecycle
        /// policy, then re-reads the key fields to confirm nothing changed while they were being
        /// read. Any exception, or any mismatch, returns false with both outputs reset to default.
        /// </summary>
        private bool TryCaptureBoundPreBoardingSnapshot(
            HumanCandidate candidate,
            StagingEpisodeKey episode,
            VehicleTarget frontTarget,
            VehicleTarget rearTarget,
            out StagingSnapshot snapshot,
            out D3DMatrix stopPose)
        {
            snapshot = default;
            stopPose = default;
            try
            {
                if (!IsHumanIdentityCurrent(candidate) ||
                    !HumanMatchesEpisode(candidate, episode))
                {
                    return false;
                }

                object memory = candidate.Memory;
                // The mode is read straight from memory rather than from the candidate's cached
                // ModeEx.
                OmsiHumanAIModeEX modeEx = (OmsiHumanAIModeEX)ReadMemoryValue<byte>(memory, candidate.Address + HumanAIModeExOffset);
                HumanBusBinding binding = ReadHumanBinding(candidate);
                bool binderConsumedDecision = HasAuthoritativeBusBinding(binding);
                bool bindingMatchesCurrentTrain = binderConsumedDecision && BindingMatchesCurrentTrain(binding, frontTarget, rearTarget);
                // Binding addresses below 1000 are rejected before being used as a base for
                // reading the vehicle velocity.
                if (binding.Address < 1000)
                {
                    return false;
                }

                // The bound vehicle's local Z velocity goes to the policy together with the limit
                // 4f.
                float vehicleLocalVelocityZ = ReadMemoryValue<float>(memory, binding.Address + VehicleLocalVelocityZOffset);
                if (!PassengerDoorStagingLifecyclePolicy.CanCatchUpBoundPreBoarding(
                        options.StageWaitingPassengers,
                        true,
                        ToStagingHumanPhase(modeEx),
                        binderConsumedDecision,
                        bindingMatchesCurrentTrain,
                        vehicleLocalVelocityZ,
                        4f))
                {
                    return false;
                }

                // The target matrix address must pass the same threshold before it is read as a
                // matrix.
                int targetMatrixAddress = ReadMemoryValue<int>(memory, candidate.Address + HumanTargetMatrixAddressOffset);
                if (targetMatrixAddress < 1000)
                {
                    return false;
                }

                // A target with any non-finite component rejects the capture.
                D3DVector target = ReadMemoryValue<D3DVector>(memory, candidate.Address + HumanTargetOffset);
                if (!IsFinite(target))
                {
                    return false;
                }

                OmsiHumanAIMode aiMode = (OmsiHumanAIMode)ReadMemoryValue<byte>(memory, candidate.Address + 1732);
                stopPose = ReadMemoryValue<D3DMatrix>(memory, targetMatrixAddress);
                // The snapshot stores the passenger's fields as read now, including the binding
                // seen before the policy check, and travels with the owning session.
                snapshot = new StagingSnapshot(
                    target,
                    targetMatrixAddress,
                    aiMode,
                    modeEx,
                    ReadMemoryValue<bool>(memory, candidate.Address + HumanTargetXMinActiveOffset),
                    ReadMemoryValue<bool>(memory, candidate.Address + HumanTargetXMinOnZOffset),
                    ReadMemoryValue<bool>(memory, candidate.Address + HumanTargetXMinInvOffset),
                    ReadMemoryValue<bool>(memory, candidate.Address + HumanWaitBeforeEndOffset),
                    ReadMemoryValue<bool>(memory, candidate.Address + HumanAnimContinueOffset),
                    ReadMemoryValue<bool>(memory, candidate.Address + HumanAnimRefreshOffset),
                    ReadMemoryValue<float>(memory, candidate.Address + HumanStateOffset),
                    ReadMemoryValue<int>(memory, candidate.Address + HumanStationOffset),
                    ReadMemoryValue<uint>(memory, candidate.Address + HumanStationIdCodeOffset),
                    ReadMemoryValue<int>(memory, candidate.Address + HumanEntryExitOffset),
                    ReadMemoryValue<int>(memory, candidate.Address + HumanBusPartOffset),
                    ReadMemoryValue<int>(memory, candidate.Address + HumanSeatNrBusOffset),
                    binding);

                // This second pass requires the same identity, episode, FixExit2 mode, matrix,
                // binding and target (within 0.02). State that changed partway through the capture
                // therefore fails.
                HumanBusBinding currentBinding = ReadHumanBinding(candidate);
                return IsHumanIdentityCurrent(candidate) &&
                    HumanMatchesEpisode(candidate, episode) &&
                    ReadHumanModeEx(candidate) == OmsiHumanAIModeEX.OmsiHumanAIModeFixExit2 &&
                    ReadHumanTargetMatrixAddress(candidate) == targetMatrixAddress &&
                    PassengerDoorStagingLifecyclePolicy.IsSameBindingObservation(
                        binding.Index,
                        binding.Address,
                        binding.Code,
                        currentBinding.Index,
                        currentBinding.Address,
                        currentBinding.Code) &&
                    ApproximatelyEqual(ReadHumanTarget(candidate), target, 0.02f);
            }
            catch
            {
                snapshot = default;
                stopPose = default;
                return false;
            }
        }

        /// <summary>
        /// Builds a session with doorTargetCommitted set and writes the stage target through
        /// MaintainBoundPreBoardingTarget. Even when that write reports failure, the session is
        /// registered if memory already shows the passenger holding the stage target. Otherwise it
        /// returns false and nothing is recorded.
        /// </summary>
        private bool TakeBoundPreBoardingOwnership(
            HumanCandidate candidate,
            StagingEpisodeKey episode,
            StagingSnapshot snapshot,
            D3DVector stagedTarget,
            Vector3 anchorTarget,
            Vector3 stopLocalAxis,
            float doorOffset,
            bool axisVerified,
            DoorKey door,
            int queueIndex,
            VehicleTarget frontTarget,
            VehicleTarget rearTarget)
        {
            StagedPassengerOwnership session = new(
                candidate,
                episode,
                snapshot,
                stagedTarget,
                anchorTarget,
                stopLocalAxis,
                doorOffset,
                axisVerified,
                door,
                queueIndex,
                doorTargetCommitted: true);
            bool writeSucceeded = MaintainBoundPreBoardingTarget(
                session,
                episode,
                frontTarget,
                rearTarget);
            // For example, if the write reports failure but the live target is already within 0.02
            // of the stage target and the binding still matches this train, the session is kept.
            if (!writeSucceeded && !BoundPreBoardingSessionOwnsStageTarget(
                session,
                episode,
                frontTarget,
                rearTarget))
            {
                return false;
            }

            stagedPassengers[candidate.Address] = session;
            return true;
        }

        /// <summary>
        /// Confirms from live memory that the passenger is in this episode, still FixExit2 at the
        /// session's matrix, and bound to the current train, with a target within 0.02 of
        /// StageTarget. A read exception counts as not owned.
        /// </summary>
        private bool BoundPreBoardingSessionOwnsStageTarget(
            StagedPassengerOwnership session,
            StagingEpisodeKey episode,
            VehicleTarget frontTarget,
            VehicleTarget rearTarget)
        {
            try
            {
                HumanCandidate candidate = session.Candidate;
                HumanBusBinding binding = ReadHumanBinding(candidate);
                return session.Episode == episode &&
                    IsHumanIdentityCurrent(candidate) &&
                    HumanMatchesEpisode(candidate, episode) &&
                    ReadHumanModeEx(candidate) == OmsiHumanAIModeEX.OmsiHumanAIModeFixExit2 &&
                    ReadHumanTargetMatrixAddress(candidate) == session.Snapshot.TargetMatrixAddress &&
                    HasAuthoritativeBusBinding(binding) &&
                    BindingMatchesCurrentTrain(binding, frontTarget, rearTarget) &&
                    ApproximatelyEqual(ReadHumanTarget(candidate), session.StageTarget, 0.02f);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Captures a waiting passenger's fields. Unlike the bound path, validity is judged after
        /// the snapshot is built: the mode must be a staging source state, the target finite, and
        /// the identity still current. An exception returns false with default outputs.
        /// </summary>
        private bool TryCaptureStagingSnapshot(
            HumanCandidate candidate,
            StagingEpisodeKey episode,
            VehicleTarget frontTarget,
            VehicleTarget rearTarget,
            out StagingSnapshot snapshot,
            out D3DMatrix stopPose)
        {
            snapshot = default;
            stopPose = default;
            try
            {
                if (!CanStagePassenger(candidate, frontTarget, rearTarget) ||
                    !HumanMatchesEpisode(candidate, episode))
                {
                    return false;
                }

                object memory = candidate.Memory;
                // Addresses below 1000 reject the capture before the matrix is read from them.
                int targetMatrixAddress = ReadMemoryValue<int>(memory, candidate.Address + HumanTargetMatrixAddressOffset);
                if (targetMatrixAddress < 1000)
                {
                    return false;
                }

                D3DVector target = ReadMemoryValue<D3DVector>(memory, candidate.Address + HumanTargetOffset);
                OmsiHumanAIMode aiMode = (OmsiHumanAIMode)ReadMemoryValue<byte>(memory, candidate.Address + 1732);
                OmsiHumanAIModeEX modeEx = (OmsiHumanAIModeEX)ReadMemoryValue<byte>(memory, candidate.Address + HumanAIModeExOffset);
                stopPose = ReadMemoryValue<D3DMatrix>(memory, targetMatrixAddress);
                snapshot = new StagingSnapshot(
                    target,
                    targetMatrixAddress,
                    aiMode,
                    modeEx,
                    ReadMemoryValue<bool>(memory, candidate.Address + HumanTargetXMinActiveOffset),
                    ReadMemoryValue<bool>(memory, candidate.Address + HumanTargetXMinOnZOffset),
                    ReadMemoryValue<bool>(memory, candidate.Address + HumanTargetXMinInvOffset),
                    ReadMemoryValue<bool>(memory, candidate.Address + HumanWaitBeforeEndOffset),
                    ReadMemoryValue<bool>(memory, candidate.Address + HumanAnimContinueOffset),
                    ReadMemoryValue<bool>(memory, candidate.Address + HumanAnimRefreshOffset),
                    ReadMemoryValue<float>(memory, candidate.Address + HumanStateOffset),
                    ReadMemoryValue<int>(memory, candidate.Address + HumanStationOffset),
                    ReadMemoryValue<uint>(memory, candidate.Address + HumanStationIdCodeOffset),
                    ReadMemoryValue<int>(memory, candidate.Address + HumanEntryExitOffset),
                    ReadMemoryValue<int>(memory, candidate.Address + HumanBusPartOffset),
                    ReadMemoryValue<int>(memory, candidate.Address + HumanSeatNrBusOffset),
                    ReadHumanBinding(candidate));
                return IsStagingSourceState(snapshot.AiModeEx) &&
                    IsFinite(snapshot.Target) &&
                    IsHumanIdentityCurrent(candidate);
            }
            catch
            {
                snapshot = default;
                stopPose = default;
                return false;
            }
        }

        /// <summary>
        /// Rechecks live memory against the snapshot, then writes the staging state as a
        /// short-circuit chain. If any write or guard fails it counts an error and tries to restore
        /// the passenger. On success it records the session and returns true.
        /// </summary>
        private bool TakeStagingOwnership(
            HumanCandidate candidate,
            StagingEpisodeKey episode,
            StagingSnapshot snapshot,
            D3DVector stagedTarget,
            Vector3 anchorTarget,
            Vector3 stopLocalAxis,
            float doorOffset,
            bool axisVerified,
            DoorKey door,
            int queueIndex,
            VehicleTarget frontTarget,
            VehicleTarget rearTarget,
            bool doorTargetCommitted)
        {
            if (!IsOrdinaryPassengerCandidate(candidate))
            {
                return false;
            }

            // This local function is passed as the guard for the first transition write.
            bool IsSourceStateCurrent() => IsHumanIdentityCurrent(candidate);
            // The mode and target (within 0.02) must still match the snapshot, so a passenger that
            // moved or changed mode since the capture is left untouched.
            if (!IsSourceStateCurrent() ||
                !IsStagingSourceState(snapshot.AiModeEx) ||
                ReadHumanModeEx(candidate) != snapshot.AiModeEx ||
                !ApproximatelyEqual(ReadHumanTarget(candidate), snapshot.Target, 0.02f))
            {
                return false;
            }

            // The packed AI state with ModeEx Normal is written first, then the target, then the
            // flags. The same offset written first is later written again as byte 1. The chain
            // stops at the first failed write, leaving later fields as they were.
            if (!TryWriteStagingTransition(
                    candidate,
                    1732,
                    PackAiState(snapshot.AiMode, OmsiHumanAIModeEX.OmsiHumanAIModeNormal),
                    IsSourceStateCurrent,
                    () => IsHumanIdentityCurrent(candidate)) ||
                !TryWriteStagingTransition(candidate, HumanTargetOffset, stagedTarget, () => IsHumanIdentityCurrent(candidate), () => IsOrdinaryPassengerCandidate(candidate)) ||
                !TryWriteStagingField(candidate, HumanTargetXMinActiveOffset, false, () => IsOrdinaryPassengerCandidate(candidate)) ||
                !TryWriteStagingField(candidate, HumanTargetXMinOnZOffset, false, () => IsOrdinaryPassengerCandidate(candidate)) ||
                !TryWriteStagingField(candidate, HumanTargetXMinInvOffset, false, () => IsOrdinaryPassengerCandidate(candidate)) ||
                !TryWriteStagingField(candidate, HumanWaitBeforeEndOffset, false, () => IsOrdinaryPassengerCandidate(candidate)) ||
                !TryWriteStagingField(candidate, HumanAnimContinueOffset, true, () => IsOrdinaryPassengerCandidate(candidate)) ||
                !TryWriteStagingField(candidate, HumanAnimRefreshOffset, true, () => IsOrdinaryPassengerCandidate(candidate)) ||
                !TryWriteStagingField(candidate, HumanStateOffset, 1f, () => IsOrdinaryPassengerCandidate(candidate)) ||
                !TryWriteStagingField(candidate, 1732, (byte)1, () => IsOrdinaryPassengerCandidate(candidate)) ||
                !IsOrdinaryPassengerCandidate(candidate))
            {
                // Partial writes are possible here, so restoration works from a session carrying
                // the original snapshot.
                errors++;
                StagedPassengerOwnership restoreSession = new(
                    candidate,
                    episode,
                    snapshot,
                    stagedTarget,
                    anchorTarget,
                    stopLocalAxis,
                    doorOffset,
                    axisVerified,
                    door,
                    queueIndex,
                    doorTargetCommitted);
                // If restoration fails, the session is still stored, so the passenger remains in
                // stagedPassengers and is not staged again.
                if (!RestoreOwnedStagedPassenger(restoreSession))
                {
                    stagedPassengers[candidate.Address] = restoreSession;
                }
                return false;
            }

            // The session records where the passenger was sent and the snapshot it came from.
            stagedPassengers[candidate.Address] = new StagedPassengerOwnership(
                candidate,
                episode,
                snapshot,
                stagedTarget,
                anchorTarget,
                stopLocalAxis,
                doorOffset,
                axisVerified,
                door,
                queueIndex,
                doorTargetCommitted);
            return true;
        }
    }
}
