/*
 * Runs the lifecycle of AI passengers held in a staging hold at a stop: reacquiring and
 * maintaining the hold, releasing a held passenger to its committed door, and restoring the saved
 * state when staging ends. Each write into the human's memory goes through TryWriteStagingField or
 * TryWriteStagingTransition. These check a guard that re-reads identity, episode, mode and target
 * before the write, and a check after it. A successful write adds to the shared writes counter,
 * and a failed write sequence adds to errors. The stagedPassengers map, stagingEpisode and the
 * scheduled route fields are shared with the rest of BoardingRuntime, and
 * RestoreAllStagedPassengers clears them.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Numerics;
using System.Threading;
using OmsiHook;

namespace OmsiBoardingBalancer;

internal static partial class Program
{
    #region Passenger staging lifecycle

    private sealed partial class BoardingRuntime
    {
        /// <summary>
        /// Returns true only when the staging mode has been replaced by a boarding or exiting mode
        /// and read back. When TryPrepareStagedDoorAssignmentForRelease succeeds without preparing
        /// a door (assignedDoorPrepared false), the passenger is released as PassengerExiting
        /// instead of PassengerBoarding. The stage target vector is left as it is, and only the
        /// packed mode word changes.
        /// </summary>
        private bool ReleaseStagedPassenger(
            StagedPassengerOwnership session,
            VehicleTarget frontTarget,
            VehicleTarget rearTarget,
            ISet<string> downstreamStops)
        {
            var candidate = session.Candidate;
            // Precondition failures return false without counting an error, so the caller can try
            // again later. Only a failed write sequence below counts as an error.
            if (!session.DoorTargetCommitted
                || !SessionStillOwnsTarget(session, session.Episode)
                || ReadHumanModeEx(candidate) != OmsiHumanAIModeEX.PassengerStaging
                || HasForeignBusBinding(candidate, frontTarget, rearTarget))
            {
                return false;
            }

            // A false result here means the door assignment could not be made or checked. The
            // human stays in staging, untouched by this method.
            if (!TryPrepareStagedDoorAssignmentForRelease(
                    session,
                    frontTarget,
                    rearTarget,
                    downstreamStops,
                    out var assignedDoorPrepared))
            {
                return false;
            }

            var releaseModeEx = assignedDoorPrepared
                ? OmsiHumanAIModeEX.PassengerBoarding
                : OmsiHumanAIModeEX.PassengerExiting;
            // An EnterVehicle base mode that is already set is kept; any other base mode is
            // replaced with Neutral.
            var releaseBaseMode = ReadHumanMode(candidate) == OmsiHumanAIMode.EnterVehicle
                ? OmsiHumanAIMode.EnterVehicle
                : OmsiHumanAIMode.Neutral;
            // Base mode and mode-ex are written together as one packed ushort at the offset
            // ReadHumanMode reads. The extra ReadHumanModeEx check after the transition confirms
            // that the mode-ex part took effect.
            if(!TryWriteStagingTransition(
                   candidate,
                   1732,
                   PackAiState(releaseBaseMode, releaseModeEx),
                   BeforeTargetWrite,
                   ReleaseWritten)
               || ReadHumanModeEx(candidate) != releaseModeEx)
            {
                errors++;
                return false;
            }

            return true;

            // Before the mode write, the human must still be the same instance in the same
            // episode, still in staging, on the snapshot target matrix, free of any foreign
            // binding, and standing at the stage target within 0.02 on each axis.
            bool BeforeTargetWrite()
            {
                return IsHumanIdentityCurrent(candidate)
                       && HumanMatchesEpisode(candidate, session.Episode)
                       && ReadHumanModeEx(candidate) == OmsiHumanAIModeEX.PassengerStaging
                       && ReadHumanTargetMatrixAddress(candidate) == session.Snapshot.TargetMatrixAddress
                       && !HasForeignBusBinding(candidate, frontTarget, rearTarget)
                       && ApproximatelyEqual(
                           ReadHumanTarget(candidate),
                           session.StageTarget,
                           0.02f);
            }

            // Repeats the pre-write checks but expects the new release mode-ex. The target must
            // still equal the stage target, because this write changes only the mode.
            bool ReleaseWritten()
            {
                return IsHumanIdentityCurrent(candidate)
                       && HumanMatchesEpisode(candidate, session.Episode)
                       && ReadHumanModeEx(candidate) == releaseModeEx
                       && ReadHumanTargetMatrixAddress(candidate) == session.Snapshot.TargetMatrixAddress
                       && !HasForeignBusBinding(candidate, frontTarget, rearTarget)
                       && ApproximatelyEqual(
                           ReadHumanTarget(candidate),
                           session.StageTarget,
                           0.02f);
            }
        }
        /// <summary>
        /// Builds the door assignment (entry, bus part, rear seat, binding) a released passenger
        /// needs to board the committed door. Returns false when this cannot be done. Returns true
        /// with assignedDoorPrepared false when no write is needed. Returns true with it set only
        /// after every field has been written or found already correct, and then checked together.
        /// </summary>
        private bool TryPrepareStagedDoorAssignmentForRelease(
            StagedPassengerOwnership session,
            VehicleTarget frontTarget,
            VehicleTarget rearTarget,
            ISet<string> downstreamStops,
            out bool assignedDoorPrepared)
        {
            assignedDoorPrepared = false;
            if (!session.DoorTargetCommitted)
            {
                return false;
            }

            var candidate = session.Candidate;
            HumanBusBinding observedBinding;
            // An unreadable binding ends the attempt without counting an error.
            try
            {
                observedBinding = ReadHumanBinding(candidate);
            }
            catch
            {
                return false;
            }

            // The binding needs assigning when its address or code is zero, or when either one
            // differs from the committed door's address or code.
            var needsAssignmentBinding = observedBinding.Address == 0
                                         || observedBinding.Code == 0
                                         || observedBinding.Address != session.Door.Address
                                         || observedBinding.Code != session.Door.IdCode;
            var bindingMatchesCurrentTarget = HasAuthoritativeBusBinding(observedBinding)
                                              && BindingMatchesCurrentTrain(
                                                  observedBinding,
                                                  frontTarget,
                                                  rearTarget);
            // A binding that already points at the door's vehicle in this train, with the door's
            // entry value in place, is taken over. It still runs through the write sequence so
            // that bus part, seat and binding are checked.
            var adoptCurrentCompleteBinding = bindingMatchesCurrentTarget && ObservedAssignmentIsComplete();
            // Here the binding already names the committed door but is not a complete
            // current-train assignment. The method reports success with nothing written, and the
            // caller then releases the passenger as exiting.
            if (!needsAssignmentBinding && !adoptCurrentCompleteBinding)
            {
                return true;
            }

            var target = session.Door.UseRear ? rearTarget : frontTarget;
            // The chosen vehicle counts as current only when its address is at least 1000, its id
            // code is nonzero, and IsVehicleInstanceCurrent still finds that instance.
            var targetIsIdentityCurrent = target.Address >= 1000
                                          && target.IdCode != 0
                                          && IsVehicleInstanceCurrent(target.Vehicle, target.Address, target.IdCode);
            // PassengerDoorStagingLifecyclePolicy makes the go/no-go decision from the episode,
            // identity, ownership, binding and vehicle facts gathered above, plus the human's
            // phase, the door entry and the vehicle's entry count. Every write below depends on
            // its answer.
            var lifecycle = PassengerDoorStagingLifecyclePolicy.CanPrepareAssignedDoorForRelease(
                session.Episode == stagingEpisode,
                IsHumanIdentityCurrent(candidate),
                SessionStillOwnsTarget(session, session.Episode),
                needsAssignmentBinding || adoptCurrentCompleteBinding,
                bindingMatchesCurrentTarget,
                targetIsIdentityCurrent,
                ToStagingHumanPhase(ReadHumanModeEx(candidate)),
                session.Door.Entry,
                target.EntryCount);
            if (!lifecycle)
            {
                return false;
            }

            var completeBinding = new HumanBusBinding(
                target.ObjectIndex, target.Address, target.IdCode);
            // A rear-door assignment uses the configured rear bus part offset, and a front-door
            // assignment uses 0.
            var targetBusPart = session.Door.UseRear ? options.RearBusPartOffset : 0;

            // The fields are written in a fixed order: entry, bus part, rear seat (rear doors
            // only), then the binding. Each step runs only if the previous one succeeded, and a
            // field that already holds its target value is skipped. This keeps repeat calls from
            // rewriting memory the game has already accepted.
            var assignmentWritten = true;
            if (!TryReadCandidateInt(HumanEntryExitOffset, out var observedEntry)
                || observedEntry != session.Door.Entry)
            {
                assignmentWritten = TryWriteStagingTransition(
                    candidate,
                    HumanEntryExitOffset,
                    session.Door.Entry,
                    HumanStationAssignmentCanContinue,
                    EntryAssignmentWasApplied);
            }

            if (assignmentWritten)
            {
                if (!TryReadCandidateInt(HumanBusPartOffset, out var observedBusPart)
                    || observedBusPart != targetBusPart)
                {
                    assignmentWritten = TryWriteStagingTransition(
                        candidate,
                        HumanBusPartOffset,
                        targetBusPart,
                        HumanStationAssignmentCanContinue,
                        BusPartAssignmentWasApplied);
                }
            }

            // For a rear door, any seat number of zero or more is replaced with -1. A seat value
            // that cannot be read is also rewritten.
            if (assignmentWritten && session.Door.UseRear)
            {
                if (!TryReadCandidateInt(HumanSeatNrBusOffset, out var observedSeat)
                    || observedSeat >= 0)
                {
                    assignmentWritten = TryWriteStagingTransition(
                        candidate,
                        HumanSeatNrBusOffset,
                        -1,
                        HumanStationAssignmentCanContinue,
                        RearSeatWasCleared);
                }
            }

            // The binding goes in last, as one struct write at offset 1712, where ReadHumanBinding
            // reads the binding index from. It is checked by reading the whole binding back and
            // comparing it with completeBinding.
            if (assignmentWritten && CompleteBindingIsPresent())
            {
                assignmentWritten = true;
            }
            else if(assignmentWritten
                    && !TryWriteStagingTransition(
                        candidate,
                        1712,
                        completeBinding,
                        HumanStationAssignmentCanContinue,
                        CompleteBindingIsPresent))
            {
                assignmentWritten = false;
            }

            // A final re-read of all fields catches a game-side change made between the separate
            // writes above. In that case the attempt counts as an error even though each single
            // write succeeded.
            if (!assignmentWritten
                || !HasCompleteAssignment())
            {
                errors++;
                return false;
            }

            // The session now records the binding written here, so later ownership checks compare
            // against it.
            session.AdoptBinding(completeBinding);
            assignedDoorPrepared = true;
            return true;

            // Reads an int at an offset from the candidate's base address. A read failure becomes
            // false with value 0, so callers can chain it inside boolean checks.
            bool TryReadCandidateInt(int relativeOffset, out int value)
            {
                try
                {
                    value = ReadMemoryValue<int>(candidate.Memory, candidate.Address + relativeOffset);
                    return true;
                }
                catch
                {
                    value = 0;
                    return false;
                }
            }

            // Compares the first observed binding with the door's vehicle index, address and id
            // code, and reads the live entry value.
            bool ObservedAssignmentIsComplete()
            {
                var doorTarget = session.Door.UseRear ? rearTarget : frontTarget;
                return observedBinding.Index == doorTarget.ObjectIndex
                       && observedBinding.Address == doorTarget.Address
                       && observedBinding.Code == doorTarget.IdCode
                       && TryReadCandidateInt(HumanEntryExitOffset, out var entry)
                       && entry == session.Door.Entry;
            }

            // Guard shared by every assignment write: the human must still be in staging on the
            // snapshot target matrix, with no foreign binding. Unlike the release guards, it does
            // not compare the target vector.
            bool HumanStationAssignmentCanContinue()
            {
                return IsHumanIdentityCurrent(candidate)
                       && HumanMatchesEpisode(candidate, session.Episode)
                       && ReadHumanModeEx(candidate) == OmsiHumanAIModeEX.PassengerStaging
                       && ReadHumanTargetMatrixAddress(candidate) == session.Snapshot.TargetMatrixAddress
                       && !HasForeignBusBinding(candidate, frontTarget, rearTarget);
            }

            bool EntryAssignmentWasApplied()
            {
                return HumanStationAssignmentCanContinue()
                       && TryReadCandidateInt(HumanEntryExitOffset, out var entry)
                       && entry == session.Door.Entry;
            }

            bool BusPartAssignmentWasApplied()
            {
                return HumanStationAssignmentCanContinue()
                       && TryReadCandidateInt(HumanBusPartOffset, out var busPart)
                       && busPart == targetBusPart;
            }

            bool RearSeatWasCleared()
            {
                return HumanStationAssignmentCanContinue()
                       && TryReadCandidateInt(HumanSeatNrBusOffset, out var seat)
                       && seat < 0;
            }

            bool CompleteBindingIsPresent()
            {
                try
                {
                    return ReadHumanBinding(candidate).Equals(completeBinding);
                }
                catch
                {
                    return false;
                }
            }

            // Checks every field the sequence may have written: binding, entry, bus part, and the
            // negative rear seat only when the door is at the rear.
            bool HasCompleteAssignment()
            {
                return CompleteBindingIsPresent()
                       && TryReadCandidateInt(HumanEntryExitOffset, out var entry)
                       && entry == session.Door.Entry
                       && TryReadCandidateInt(HumanBusPartOffset, out var busPart)
                       && busPart == targetBusPart
                       && (!session.Door.UseRear
                           || (TryReadCandidateInt(HumanSeatNrBusOffset, out var seat)
                               && seat < 0));
            }
        }
        /// <summary>
        /// Takes a human back into the staging hold. It sets mode-ex to staging while keeping the
        /// base mode, moves the target to the stage target, resets the movement and animation
        /// fields, and finally sets the base mode to Neutral. allowInsideNativeHandoff drops the
        /// rule that the given episode must equal the session's episode, but the human must still
        /// match the given episode.
        /// </summary>
        private bool ReacquireStagedPassenger(
            StagedPassengerOwnership session,
            StagingEpisodeKey episode,
            VehicleTarget frontTarget,
            VehicleTarget rearTarget,
            bool allowInsideNativeHandoff = false)
        {
            var candidate = session.Candidate;
            // The target read here is the reference that HumanIsUnchangedSinceObservation uses to
            // cancel the first write if the game moves the human in the meantime.
            if (!SessionStillOwnsHuman()
                || !TryReadHumanTarget(candidate, out var observedTarget))
            {
                return false;
            }

            HumanBusBinding observedBinding;
            try
            {
                observedBinding = ReadHumanBinding(candidate);
            }
            catch
            {
                return false;
            }

            var mode = ReadHumanMode(candidate);
            // Every step after the first is guarded by the human still being in staging, and the
            // flag writes also need the target still at the stage target. A failure part way
            // leaves the earlier writes in place and counts one error.
            if (TryWriteStagingTransition(
                    candidate,
                    1732,
                    PackAiState(mode, OmsiHumanAIModeEX.PassengerStaging),
                    HumanIsUnchangedSinceObservation,
                    StagingModeIsHeld)
                && TryWriteStagingTransition(
                    candidate,
                    HumanTargetOffset,
                    session.StageTarget,
                    StagingModeIsHeld,
                    TargetIsOwnedAndQuiet)
                && TryWriteStagingField(candidate, HumanTargetXMinActiveOffset, false, TargetIsOwnedAndQuiet)
                && TryWriteStagingField(candidate, HumanTargetXMinOnZOffset, false, TargetIsOwnedAndQuiet)
                && TryWriteStagingField(candidate, HumanTargetXMinInvOffset, false, TargetIsOwnedAndQuiet)
                && TryWriteStagingField(candidate, HumanWaitBeforeEndOffset, false, TargetIsOwnedAndQuiet)
                && TryWriteStagingField(candidate, HumanAnimContinueOffset, true, TargetIsOwnedAndQuiet)
                && TryWriteStagingField(candidate, HumanAnimRefreshOffset, true, TargetIsOwnedAndQuiet)
                && TryWriteStagingField(candidate, HumanStateOffset, 1f, TargetIsOwnedAndQuiet)
                && TryWriteStagingField(candidate, 1732, (byte)OmsiHumanAIMode.Neutral, TargetIsOwnedAndQuiet)
                && TargetIsOwnedAndQuiet())
            {
                // The binding adopted is the one observed before any write. Reacquiring never
                // changes the binding itself.
                session.AdoptBinding(observedBinding);
                return true;
            }

            errors++;
            return false;

            // The identity, episode, target-matrix and foreign-binding checks are repeated inside
            // every guard, because game state can change between the separate memory writes.
            bool SessionStillOwnsHuman()
            {
                return (episode == session.Episode || allowInsideNativeHandoff)
                       && IsHumanIdentityCurrent(candidate)
                       && HumanMatchesEpisode(candidate, episode)
                       && ReadHumanTargetMatrixAddress(candidate) == session.Snapshot.TargetMatrixAddress
                       && !HasForeignBusBinding(candidate, frontTarget, rearTarget);
            }

            bool HumanIsUnchangedSinceObservation()
            {
                return SessionStillOwnsHuman()
                       && ApproximatelyEqual(
                           ReadHumanTarget(candidate),
                           observedTarget,
                           0.02f);
            }

            bool StagingModeIsHeld()
            {
                return SessionStillOwnsHuman()
                       && ReadHumanModeEx(candidate) == OmsiHumanAIModeEX.PassengerStaging;
            }

            bool TargetIsOwnedAndQuiet()
            {
                return StagingModeIsHeld()
                       && ApproximatelyEqual(
                           ReadHumanTarget(candidate),
                           session.StageTarget,
                           0.02f);
            }
        }

        /// <summary>
        /// Reports whether the given binding and the human's entry and bus part values match the
        /// committed door on a vehicle instance that is still current. The rear seat is not checked
        /// here. Any read failure gives false.
        /// </summary>
        private bool SessionHasAssignedDoor(
            StagedPassengerOwnership session,
            in HumanBusBinding binding,
            VehicleTarget frontTarget,
            VehicleTarget rearTarget)
        {
            if (!session.DoorTargetCommitted)
            {
                return false;
            }

            try
            {
                var target = session.Door.UseRear ? rearTarget : frontTarget;
                var expectedBusPart = session.Door.UseRear ? options.RearBusPartOffset : 0;
                return IsHumanIdentityCurrent(session.Candidate)
                       && IsVehicleInstanceCurrent(target.Vehicle, target.Address, target.IdCode)
                       && binding.Index == target.ObjectIndex
                       && binding.Address == target.Address
                       && binding.Code == target.IdCode
                       && ReadMemoryValue<int>(session.Candidate.Memory, session.Candidate.Address + HumanEntryExitOffset)
                       == session.Door.Entry
                       && ReadMemoryValue<int>(session.Candidate.Memory, session.Candidate.Address + HumanBusPartOffset)
                       == expectedBusPart;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Makes no writes. It confirms that a released passenger is still waiting at this stop
        /// with its assigned door, then adopts the binding. The binding is read once at the start
        /// and read again at the end, so a change during the checks makes the result false.
        /// </summary>
        private bool MaintainReleasedStagedTarget(
            StagedPassengerOwnership session,
            StagingEpisodeKey episode,
            VehicleTarget frontTarget,
            VehicleTarget rearTarget)
        {
            var candidate = session.Candidate;
            HumanBusBinding observedBinding;
            try
            {
                observedBinding = ReadHumanBinding(candidate);
            }
            catch
            {
                return false;
            }

            // Computed once from the first binding read. StillWaitingAtThisStop relies on
            // BindingObservationIsCurrent to show that this result still applies.
            var bindingHasAssignedDoor = SessionHasAssignedDoor(
                session,
                observedBinding,
                frontTarget,
                rearTarget);

            bool BindingObservationIsCurrent()
            {
                try
                {
                    var binding = ReadHumanBinding(candidate);
                    return PassengerDoorStagingLifecyclePolicy.IsSameBindingObservation(
                        observedBinding.Index,
                        observedBinding.Address,
                        observedBinding.Code,
                        binding.Index,
                        binding.Address,
                        binding.Code);
                }
                catch
                {
                    return false;
                }
            }

            bool StillWaitingAtThisStop()
            {
                // The policy decides whether the hold should continue, based on the episode,
                // identity, station, target matrix, foreign binding and the human's phase.
                return PassengerDoorStagingLifecyclePolicy.ShouldMaintainReleasedTarget(
                           session.Episode == episode,
                           IsHumanIdentityCurrent(candidate),
                           HumanMatchesEpisode(candidate, episode),
                           ReadHumanTargetMatrixAddress(candidate) == session.Snapshot.TargetMatrixAddress,
                           HasForeignBusBinding(candidate, frontTarget, rearTarget),
                           ToStagingHumanPhase(ReadHumanModeEx(candidate)))
                       && bindingHasAssignedDoor
                       && BindingObservationIsCurrent();
            }

            if (!StillWaitingAtThisStop())
            {
                return false;
            }

            session.AdoptBinding(observedBinding);
            return true;
        }

        /// <summary>
        /// Keeps a passenger whose base mode is Neutral pointed at the stage target. A target
        /// already within 0.02 is only adopted. Otherwise one guarded write puts the stage target
        /// back. The binding is adopted only when the target is correct after this call.
        /// </summary>
        private bool MaintainBoundPreBoardingTarget(
            StagedPassengerOwnership session,
            StagingEpisodeKey episode,
            VehicleTarget frontTarget,
            VehicleTarget rearTarget)
        {
            var candidate = session.Candidate;
            HumanBusBinding observedBinding;
            D3DVector observedTarget;
            // Binding and target are read together before any check. A failure in either read
            // returns false.
            try
            {
                observedBinding = ReadHumanBinding(candidate);
                observedTarget = ReadHumanTarget(candidate);
            }
            catch
            {
                return false;
            }

            if (!StationTargetWriteCanContinue())
            {
                return false;
            }

            if (ApproximatelyEqual(observedTarget, session.StageTarget, 0.02f))
            {
                session.AdoptBinding(observedBinding);
                return true;
            }

            var targetRestored = TryWriteStagingTransition(
                candidate,
                HumanTargetOffset,
                session.StageTarget,
                StationTargetWriteCanContinue,
                StationTargetWasApplied);
            if (targetRestored)
            {
                session.AdoptBinding(observedBinding);
            }

            return targetRestored;

            // The rewrite is allowed only while the session's episode fits the current opportunity
            // and the human is still Neutral on the snapshot target matrix with no foreign
            // binding.
            bool StationTargetWriteCanContinue()
            {
                return StagingEpisodeMatchesCurrentOpportunity(session.Episode, episode)
                       && IsHumanIdentityCurrent(candidate)
                       && HumanMatchesEpisode(candidate, episode)
                       && ReadHumanTargetMatrixAddress(candidate) == session.Snapshot.TargetMatrixAddress
                       && ReadHumanMode(candidate) == OmsiHumanAIMode.Neutral
                       && !HasForeignBusBinding(candidate, frontTarget, rearTarget);
            }

            bool StationTargetWasApplied()
            {
                return StationTargetWriteCanContinue()
                       && ApproximatelyEqual(
                           ReadHumanTarget(candidate),
                           session.StageTarget,
                           0.02f);
            }
        }

        /// <summary>
        /// Ends staging for every tracked passenger in two passes, each with up to three attempts
        /// and a Thread.Yield between attempts. The first pass tries a full restore. The second
        /// only releases the staging mode for whoever is left. Entries still failing after both
        /// passes stay in stagedPassengers, but the episode and scheduled route state are cleared
        /// anyway.
        /// </summary>
        private void RestoreAllStagedPassengers()
        {
            for (var attempt = 0; attempt < 3 && stagedPassengers.Count > 0; attempt++)
            {
                // Iterates over a copy so that entries can be removed from stagedPassengers inside
                // the loop.
                foreach (var session in stagedPassengers.ToArray())
                {
                    if (RestoreOwnedStagedPassenger(session.Value))
                    {
                        stagedPassengers.Remove(session.Key);
                    }
                }

                if (stagedPassengers.Count > 0)
                {
                    Thread.Yield();
                }
            }

            // If OMSI removed the passenger or reused its address, the unread
            // stale hold is still exhausted. Never write the new occupant's route.
            for (var attempt = 0; attempt < 3 && stagedPassengers.Count > 0; attempt++)
            {
                foreach (var session in stagedPassengers.ToArray())
                {
                    if (ReleaseStagingHoldWithoutTargetRestore(session.Value))
                    {
                        stagedPassengers.Remove(session.Key);
                    }
                }

                if (stagedPassengers.Count > 0)
                {
                    Thread.Yield();
                }
            }

            // Clearing these fields leaves no stop, platform axis or route schedule active once
            // restoration has run.
            stagingEpisode = null;
            scheduledPlatformAxisKey = null;
            scheduledPlatformRearwardWorld = Vector3.Zero;
            scheduledPassengerRouteKey = null;
            scheduledDownstreamStops = EmptyRouteStopSet;
        }

        /// <summary>
        /// Returns true when the passenger no longer needs handling: it is gone or reused, has
        /// moved on in its native mode, is no longer staging, or was restored. Returns false on a
        /// read or write failure so that the caller tries again. A changed binding, target matrix
        /// or stage target falls back to releasing only the mode.
        /// </summary>
        private bool RestoreOwnedStagedPassenger(StagedPassengerOwnership session)
        {
            var candidate = session.Candidate;
            var snapshot = session.Snapshot;
            var observation = ObserveHumanIdentity(candidate);
            if (observation == HumanIdentityObservation.GoneOrReused)
            {
                return true;
            }
            if (observation == HumanIdentityObservation.Unreadable)
            {
                return false;
            }

            HumanBusBinding current;
            try
            {
                current = ReadHumanBinding(candidate);
            }
            catch
            {
                return false;
            }

            bool BindingObservationIsCurrent()
            {
                return PassengerDoorStagingLifecyclePolicy.IsSameBindingObservation(
                    snapshot.OriginalBinding.Index,
                    snapshot.OriginalBinding.Address,
                    snapshot.OriginalBinding.Code,
                    current.Index,
                    current.Address,
                    current.Code);
            }

            // If the live binding differs from the one saved in the snapshot, the snapshot's route
            // no longer belongs to this human, so only the mode is released.
            if (!BindingObservationIsCurrent())
            {
                return ReleaseStagingHoldWithoutTargetRestore(session);
            }

            if (!TryReadHumanModeEx(candidate, out var latestModeEx))
            {
                return false;
            }

            if (latestModeEx is OmsiHumanAIModeEX.PassengerBoarding
                or OmsiHumanAIModeEX.PassengerSeated
                or OmsiHumanAIModeEX.PassengerExiting)
            {
                // Once OMSI has exposed native progress, the mod is no longer the
                // passenger's owner. Leave the next native boarding pass intact.
                return true;
            }

            // Any mode-ex other than staging means the hold has already ended, so there is nothing
            // to restore.
            if (latestModeEx != OmsiHumanAIModeEX.PassengerStaging)
            {
                return true;
            }

            if (!TryReadHumanTargetMatrixAddress(candidate, out var latestTargetMatrixAddress))
            {
                return false;
            }

            if (latestTargetMatrixAddress != snapshot.TargetMatrixAddress)
            {
                return ReleaseStagingHoldWithoutTargetRestore(session);
            }

            if (!HumanStillMatchesSnapshot())
            {
                return ReleaseStagingHoldWithoutTargetRestore(session);
            }

            if (!TryReadHumanTarget(candidate, out var latestTarget)
                || !TryReadHumanMode(candidate, out var latestMode))
            {
                return false;
            }

            var finalTargetIsOwned = ApproximatelyEqual(
                latestTarget,
                session.StageTarget,
                0.02f);
            var finalBindingIsAuthoritative = HasAuthoritativeBusBinding(current);
            // With an authoritative binding the passenger is released as PassengerExiting.
            // Otherwise the snapshot mode-ex is restored.
            var finalModeEx = latestModeEx == OmsiHumanAIModeEX.PassengerExiting
                              || finalBindingIsAuthoritative
                ? OmsiHumanAIModeEX.PassengerExiting
                : snapshot.AiModeEx;
            // The snapshot base mode is restored only together with the snapshot mode-ex and no
            // authoritative binding. In every other case the current base mode is kept. For
            // example, a human bound to a bus gets PassengerExiting together with the base mode it
            // has now.
            var finalBaseMode = finalModeEx == snapshot.AiModeEx
                                && !HasAuthoritativeBusBinding(current)
                ? snapshot.AiMode
                : latestMode;
            // If the target is no longer the stage target, something else has redirected the
            // human, so its current route is left as is.
            if (!finalTargetIsOwned)
            {
                return ReleaseStagingHoldWithoutTargetRestore(session);
            }

            // Restore derived movement/animation state before the destination.
            bool stateRestored =
                TryWriteStagingField(candidate, HumanTargetXMinActiveOffset, snapshot.TargetXMinActive, LifecycleStateIsCurrent)
                && TryWriteStagingField(candidate, HumanTargetXMinOnZOffset, snapshot.TargetXMinOnZ, LifecycleStateIsCurrent)
                && TryWriteStagingField(candidate, HumanTargetXMinInvOffset, snapshot.TargetXMinInv, LifecycleStateIsCurrent)
                && TryWriteStagingField(candidate, HumanWaitBeforeEndOffset, snapshot.WaitBeforeEnd, LifecycleStateIsCurrent)
                && TryWriteStagingField(candidate, HumanAnimContinueOffset, snapshot.AnimContinue, LifecycleStateIsCurrent)
                && TryWriteStagingField(candidate, HumanAnimRefreshOffset, snapshot.AnimRefresh, LifecycleStateIsCurrent)
                && TryWriteStagingField(candidate, HumanStateOffset, snapshot.State, LifecycleStateIsCurrent)
                && TryWriteStagingField(candidate, HumanEntryExitOffset, snapshot.Entry, LifecycleStateIsCurrent)
                && TryWriteStagingField(candidate, HumanBusPartOffset, snapshot.BusPartOffset, LifecycleStateIsCurrent)
                && TryWriteStagingField(candidate, HumanSeatNrBusOffset, snapshot.SeatNrBus, LifecycleStateIsCurrent);

            // The destination is written only after every state field has been restored, and the
            // mode only after the destination is confirmed. Each stage depends on the one before
            // through its && chain.
            var destinationRestored = stateRestored
                && TryWriteStagingTransition(
                candidate,
                HumanTargetOffset,
                snapshot.Target,
                LifecycleStateIsCurrent,
                LifecycleTargetWasRestored);
            var aiModeRestored = destinationRestored
                && TryWriteStagingTransition(
                candidate,
                1732,
                PackAiState(finalBaseMode, finalModeEx),
                LifecycleTargetWasRestored,
                LifecycleAiModeWasRestored);

            // Any failed stage counts one error, and the method returns false so the caller tries
            // again on its next attempt.
            if (!stateRestored || !destinationRestored || !aiModeRestored)
            {
                errors++;
            }

            return stateRestored && destinationRestored && aiModeRestored;

            bool HumanStillMatchesSnapshot()
            {
                return IsHumanIdentityCurrent(candidate)
                       && HumanMatchesEpisode(candidate, session.Episode);
            }
            // Guard for the field writes and the destination write: same human and episode, still
            // staging, same target matrix, and the target still at the stage target within 0.02.
            bool LifecycleStateIsCurrent()
            {
                if (!IsHumanIdentityCurrent(candidate)
                    || !HumanMatchesEpisode(candidate, session.Episode)
                    || ReadHumanModeEx(candidate) != OmsiHumanAIModeEX.PassengerStaging
                    || ReadHumanTargetMatrixAddress(candidate) != snapshot.TargetMatrixAddress)
                {
                    return false;
                }

                if (!TryReadHumanTarget(candidate, out var observedTarget))
                {
                    return false;
                }

                return ApproximatelyEqual(
                    observedTarget,
                    session.StageTarget,
                    0.02f);
            }
            // After the destination write the human must still be staging, now at the snapshot
            // target. This check also serves as the guard before the mode write.
            bool LifecycleTargetWasRestored()
            {
                if (!IsHumanIdentityCurrent(candidate)
                    || !HumanMatchesEpisode(candidate, session.Episode)
                    || ReadHumanModeEx(candidate) != OmsiHumanAIModeEX.PassengerStaging)
                {
                    return false;
                }

                return ReadHumanTargetMatrixAddress(candidate) == snapshot.TargetMatrixAddress
                       && ApproximatelyEqual(
                           ReadHumanTarget(candidate),
                           snapshot.Target,
                           0.02f);
            }
            // Confirms that both mode bytes hold the values chosen above while the restored target
            // stays in place.
            bool LifecycleAiModeWasRestored()
            {
                if (!IsHumanIdentityCurrent(candidate)
                    || !HumanMatchesEpisode(candidate, session.Episode))
                {
                    return false;
                }

                return ReadHumanMode(candidate) == finalBaseMode
                       && ReadHumanModeEx(candidate) == finalModeEx
                       && ReadHumanTargetMatrixAddress(candidate) == snapshot.TargetMatrixAddress
                       && ApproximatelyEqual(
                           ReadHumanTarget(candidate),
                           snapshot.Target,
                           0.02f);
            }
        }

        /// <summary>
        /// Ends a staging hold by writing only the packed mode word and never touching the target.
        /// It is used when the snapshot route may no longer belong to this human. Returns true when
        /// the human is gone, reused, no longer staging, or the mode was written. Returns false on
        /// unreadable state or a failed write.
        /// </summary>
        private bool ReleaseStagingHoldWithoutTargetRestore(StagedPassengerOwnership session)
        {
            var candidate = session.Candidate;
            var observation = ObserveHumanIdentity(candidate);
            if (observation == HumanIdentityObservation.GoneOrReused)
            {
                return true;
            }
            if (observation == HumanIdentityObservation.Unreadable)
            {
                return false;
            }

            if(!TryReadHumanModeEx(candidate, out var modeEx))
            {
                return false;
            }

            if (modeEx != OmsiHumanAIModeEX.PassengerStaging)
            {
                return true;
            }

            bool hasBinding;
            try
            {
                hasBinding = HasAuthoritativeBusBinding(ReadHumanBinding(candidate));
            }
            catch
            {
                return false;
            }
            // Starts from the snapshot base mode. The live base mode is read only when an
            // authoritative binding forces the exiting release.
            var finalBaseMode = session.Snapshot.AiMode;
            if (hasBinding && !TryReadHumanMode(candidate, out finalBaseMode))
            {
                return false;
            }
            var finalModeEx = hasBinding ? OmsiHumanAIModeEX.PassengerExiting : session.Snapshot.AiModeEx;

            // The write may proceed only while the same human is still in staging. A mode change
            // by the game in between cancels it.
            bool LifecycleReleaseIsCurrent()
            {
                return IsHumanIdentityCurrent(candidate)
                       && ReadHumanModeEx(candidate) == OmsiHumanAIModeEX.PassengerStaging;
            }
            bool FinalBaseModeWasStored()
            {
                return IsHumanIdentityCurrent(candidate)
                       && ReadHumanMode(candidate) == finalBaseMode
                       && ReadHumanModeEx(candidate) == finalModeEx;
            }

            var modeRestored = TryWriteStagingTransition(
                candidate,
                1732,
                PackAiState(finalBaseMode, finalModeEx),
                LifecycleReleaseIsCurrent,
                FinalBaseModeWasStored);
            if (!modeRestored)
            {
                errors++;
            }
            return modeRestored;
        }

        /// <summary>
        /// Runs the same guard before and after the write. A write followed by a failing guard
        /// returns false but is not undone. writes is counted only when both guard checks pass.
        /// </summary>
        private bool TryWriteStagingField<T>(
            HumanCandidate candidate,
            int relativeOffset,
            T value,
            Func<bool> guard) where T : unmanaged
        {
            if (!guard())
            {
                return false;
            }

            if (!WriteMemoryValue(
                    candidate.Memory,
                    candidate.Address + relativeOffset,
                    value))
            {
                return false;
            }

            if (!guard())
            {
                return false;
            }

            writes++;
            return true;
        }

        /// <summary>
        /// Like TryWriteStagingField, but with separate checks before and after. This lets the
        /// after-check confirm the new value, for example a new mode or target, instead of the
        /// state before the write.
        /// </summary>
        private bool TryWriteStagingTransition<T>(
            HumanCandidate candidate,
            int relativeOffset,
            T value,
            Func<bool> beforeWrite,
            Func<bool> afterWrite) where T : unmanaged
        {
            if (!beforeWrite()
                || !WriteMemoryValue(
                    candidate.Memory,
                    candidate.Address + relativeOffset,
                    value)
                || !afterWrite())
            {
                return false;
            }

            writes++;
            return true;
        }

        /// <summary>
        /// Puts the base mode in the low byte and mode-ex in the high byte. For example, mode 1
        /// with mode-ex 3 gives 0x0301.
        /// </summary>
        private static ushort PackAiState(OmsiHumanAIMode mode, OmsiHumanAIModeEX modeEx)
        {
            return (ushort)((int)mode | ((int)modeEx << 8));
        }

        /// <summary>
        /// Three separate reads make the binding, so the fields are not taken as one atomic
        /// snapshot. Any read failure throws to the caller.
        /// </summary>
        private static HumanBusBinding ReadHumanBinding(HumanCandidate candidate)
        {
            return new HumanBusBinding(
                ReadMemoryValue<int>(candidate.Memory, candidate.Address + 1712),
                ReadMemoryValue<int>(candidate.Memory, candidate.Address + HumanMyBusOffset),
                ReadMemoryValue<uint>(candidate.Memory, candidate.Address + HumanMyBusCodeOffset));
        }

        private static bool HasAuthoritativeBusBinding(in HumanBusBinding binding)
        {
            return PassengerDoorStagingLifecyclePolicy.HasAuthoritativeBinding(
                binding.Address,
                binding.Code);
        }

        private static bool BindingMatchesCurrentTrain(
            in HumanBusBinding binding,
            VehicleTarget frontTarget,
            VehicleTarget rearTarget)
        {
            return PassengerDoorStagingLifecyclePolicy.BindingMatchesCurrentTrain(
                binding.Address,
                binding.Code,
                frontTarget.Address,
                frontTarget.IdCode,
                rearTarget.Address,
                rearTarget.IdCode);
        }

        /// <summary>
        /// Any read failure makes the passenger ineligible for staging.
        /// </summary>
        private static bool CanStagePassenger(
            HumanCandidate candidate,
            VehicleTarget frontTarget,
            VehicleTarget rearTarget)
        {
            try
            {
                if (!IsHumanIdentityCurrent(candidate))
                {
                    return false;
                }

                var phase = ToStagingHumanPhase(ReadHumanModeEx(candidate));
                var binding = ReadHumanBinding(candidate);
                var hasBinding = HasAuthoritativeBusBinding(binding);
                return PassengerDoorStagingLifecyclePolicy.CanStageWithBinding(
                    phase,
                    hasBinding,
                    hasBinding && BindingMatchesCurrentTrain(binding, frontTarget, rearTarget));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true when the human is bound to a vehicle that is neither the front nor the rear
        /// target.
        /// </summary>
        private static bool HasForeignBusBinding(
            HumanCandidate candidate,
            VehicleTarget frontTarget,
            VehicleTarget rearTarget)
        {
            try
            {
                var binding = ReadHumanBinding(candidate);
                return HasAuthoritativeBusBinding(binding)
                       && !BindingMatchesCurrentTrain(binding, frontTarget, rearTarget);
            }
            catch
            {
                // Preserve a currently bound human rather than overwriting
                // unknown vehicle ownership after a transient read failure.
                return true;
            }
        }

        /// <summary>
        /// A read failure counts as bound, so an unreadable human is treated as already belonging
        /// to a vehicle.
        /// </summary>
        private static bool HasHumanBusBinding(HumanCandidate candidate)
        {
            try
            {
                return HasAuthoritativeBusBinding(ReadHumanBinding(candidate));
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// When both the episode and the human carry a nonzero station code, only the codes are
        /// compared. Otherwise the station indexes must be equal, and the episode index must be
        /// zero or more. For example, an episode with code 0 and index 4 matches a human at station
        /// 4.
        /// </summary>
        private static bool HumanMatchesEpisode(HumanCandidate candidate, StagingEpisodeKey episode)
        {
            try
            {
                var station = ReadMemoryValue<int>(
                    candidate.Memory,
                    candidate.Address + HumanStationOffset);
                var code = ReadMemoryValue<uint>(
                    candidate.Memory,
                    candidate.Address + HumanStationIdCodeOffset);
                if (episode.StationCode != 0 && code != 0)
                {
                    return episode.StationCode == code;
                }

                return episode.StationIndex >= 0 && episode.StationIndex == station;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Checks identity, episode, station, target matrix, and the target within 0.03 on each
        /// axis, which is looser than the 0.02 used by the write guards. It does not check the
        /// mode.
        /// </summary>
        private static bool SessionStillOwnsTarget(
            StagedPassengerOwnership session,
            StagingEpisodeKey episode)
        {
            return IsHumanIdentityCurrent(session.Candidate)
                   && session.Episode == episode
                   && HumanMatchesEpisode(session.Candidate, episode)
                   && ReadHumanTargetMatrixAddress(session.Candidate) == session.Snapshot.TargetMatrixAddress
                   && ApproximatelyEqual(
                       ReadHumanTarget(session.Candidate),
                       session.StageTarget,
                       0.03f);
        }

        /// <summary>
        /// A read failure returns 255 cast to the enum instead of throwing, so callers comparing
        /// against a specific mode see a mismatch for any mode other than 255.
        /// </summary>
        private static OmsiHumanAIModeEX ReadHumanModeEx(HumanCandidate candidate)
        {
            try
            {
                return (OmsiHumanAIModeEX)ReadMemoryValue<byte>(
                    candidate.Memory,
                    candidate.Address + HumanAIModeExOffset);
            }
            catch
            {
                return (OmsiHumanAIModeEX)byte.MaxValue;
            }
        }

        private static OmsiHumanAIMode ReadHumanMode(HumanCandidate candidate)
        {
            try
            {
                return (OmsiHumanAIMode)ReadMemoryValue<byte>(
                    candidate.Memory,
                    candidate.Address + 1732);
            }
            catch
            {
                return (OmsiHumanAIMode)byte.MaxValue;
            }
        }

        /// <summary>
        /// A read failure gives 0, which callers compare against the snapshot's target matrix
        /// address.
        /// </summary>
        private static int ReadHumanTargetMatrixAddress(HumanCandidate candidate)
        {
            try
            {
                return ReadMemoryValue<int>(
                    candidate.Memory,
                    candidate.Address + HumanTargetMatrixAddressOffset);
            }
            catch
            {
                return 0;
            }
        }

        private static bool TryReadHumanTargetMatrixAddress(HumanCandidate candidate, out int address)
        {
            try
            {
                address = ReadMemoryValue<int>(
                    candidate.Memory,
                    candidate.Address + HumanTargetMatrixAddressOffset);
                return true;
            }
            catch
            {
                address = 0;
                return false;
            }
        }

        /// <summary>
        /// A read failure gives the zero vector. TryReadHumanTarget is the form that separates a
        /// failed read from a real zero target.
        /// </summary>
        private static D3DVector ReadHumanTarget(HumanCandidate candidate)
        {
            try
            {
                return ReadMemoryValue<D3DVector>(
                    candidate.Memory,
                    candidate.Address + HumanTargetOffset);
            }
            catch
            {
                return default;
            }
        }

        private static bool TryReadHumanTarget(HumanCandidate candidate, out D3DVector target)
        {
            try
            {
                target = ReadMemoryValue<D3DVector>(candidate.Memory, candidate.Address + HumanTargetOffset);
                return true;
            }
            catch
            {
                target = default;
                return false;
            }
        }

        /// <summary>
        /// Compares each axis separately, like a box rather than a distance. With tolerance 0.02,
        /// (0,0,0) and (0.015,0.015,0.015) are equal, even though the straight-line distance is
        /// about 0.026.
        /// </summary>
        private static bool ApproximatelyEqual(D3DVector left, D3DVector right, float tolerance)
        {
            return MathF.Abs(left.x - right.x) <= tolerance
                && MathF.Abs(left.y - right.y) <= tolerance
                && MathF.Abs(left.z - right.z) <= tolerance;
        }

        /// <summary>
        /// A dot product that ignores Y. For example, (1,5,0) and (1,-3,0) give 1.
        /// </summary>
        private static float HorizontalAxisDot(Vector3 left, Vector3 right)
        {
            return left.X * right.X + left.Z * right.Z;
        }

        /// <summary>
        /// True only when all three components are neither NaN nor infinite.
        /// </summary>
        private static bool IsFinite(D3DVector value)
        {
            return float.IsFinite(value.x) && float.IsFinite(value.y) && float.IsFinite(value.z);
        }
    }
    #endregion
}
