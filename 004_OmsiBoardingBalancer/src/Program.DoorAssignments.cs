/*
 * Assigns waiting passengers to doors of a coupled front and rear vehicle, writes those choices
 * into the game's human and vehicle records, and keeps the bookkeeping of those assignments
 * current. EnsureAssignments projects each unassigned candidate onto the front-to-rear axis,
 * scores every door by distance along that axis, and follows a desired door sequence from
 * PassengerDoorAssignmentPlanner that takes current door loads and the rear ratio into account.
 * ApplyDecision then writes each stored assignment into game memory once, and appliedAssignments
 * marks which ones are done. The methods share the assignments, appliedAssignments,
 * assignmentLastSeenMs, assignmentIdentities and stagedPassengers maps, and DropStaleAssignments
 * clears entries whose human changed identity or has been absent for more than a minute. Every
 * write goes through a guard delegate, and DoorWarningSignalProbe caches lookups of door warning
 * variables for one vehicle.
 */
using System.Numerics;
using OmsiHook;

namespace OmsiBoardingBalancer;

internal static partial class Program
{
    private sealed partial class BoardingRuntime
    {
        /// <summary>
        /// Gives a door to each candidate that has none yet, and leaves existing assignments in
        /// place. Pending passengers are ordered front to rear, so the i-th entry of the planner's
        /// sequence goes to the i-th passenger along the axis.
        /// </summary>
        private void EnsureAssignments(
            IReadOnlyList<HumanCandidate> candidates,
            VehicleTarget frontTarget,
            VehicleTarget rearTarget)
        {
            // An empty candidate list leaves every map untouched, including the preservation pass
            // below.
            if (candidates.Count == 0)
            {
                return;
            }

            if (!options.FixExistingRearOnly)
            {
                // Commit outgoing passengers still attached to the rear by their stored bus parts.
                // Without this, their vanishing door score makes a large chunk resplit from scratch
                // every time one of them gets out.
                PreserveCommittedAssignments(candidates, frontTarget, rearTarget);
            }

            // Only unassigned candidates get a plan, and a plan with no valid entry is dropped.
            // The hash over address, station code and target station breaks ties between
            // passengers at the same axis position. For example, with positions 2.0, 9.5 and 9.5,
            // the hash alone orders the last two.
            CandidateDoorPlan[] pendingPlans = candidates
                .Where(candidate => !assignments.ContainsKey(candidate.Address))
                .Select(candidate => BuildDoorPlan(candidate, frontTarget, rearTarget))
                .Where(plan => plan.Choices.Length > 0)
                .OrderBy(plan => plan.AxisPosition)
                .ThenBy(plan => StableHash(
                    plan.Candidate.Address,
                    plan.Candidate.StationCode,
                    plan.Candidate.TargetStation))
                .ToArray();
            if (pendingPlans.Length == 0)
            {
                return;
            }

            // Staged passengers count as active even when they are missing from this tick's
            // candidates, so their doors still weigh in the loads.
            HashSet<int> activeAddresses = candidates
                .Select(candidate => candidate.Address)
                .Concat(stagedPassengers.Keys)
                .ToHashSet();
            DoorChoice[] doorSlots = BuildDoorSlots(frontTarget, rearTarget);
            // Loads count only the stored assignments of active addresses, keyed by vehicle side
            // and entry.
            Dictionary<DoorKey, int> doorLoads = BuildDoorLoads(activeAddresses);

            // The role sequence describes the occupied body cabins only. Entry equivalence remains
            // side-specific inside the selected role, so adding entries does not globally inflate
            // the rear quota.
            PassengerDoorAssignmentSlot[] axisSlots = doorSlots
                .Select(slot => new PassengerDoorAssignmentSlot(slot.UseRear, slot.Entry))
                .ToArray();
            // Re-keys the loads with the same slot type as axisSlots, so the planner can match
            // each load to its slot.
            Dictionary<PassengerDoorAssignmentSlot, int> occupiedDoorLoads = doorLoads.ToDictionary(
                pair => new PassengerDoorAssignmentSlot(pair.Key.UseRear, pair.Key.Entry),
                pair => pair.Value);
            IReadOnlyList<PassengerDoorAssignmentSlot> desiredDoors =
                PassengerDoorAssignmentPlanner.BuildDesiredSequence(
                    axisSlots,
                    activeAddresses.Count,
                    options.RearRatio,
                    occupiedDoorLoads,
                    pendingPlans.Length);
            for (int i = 0; i < pendingPlans.Length; i++)
            {
                // When the sequence is shorter than the pending list, Math.Min reuses its last
                // entry. For example, with three plans and two desired doors, plan 2 takes
                // desiredDoors[1]. With an empty sequence, the nearest door (the lowest score) is
                // used.
                DoorChoice door = desiredDoors.Count > 0
                    ? doorSlots.First(slot =>
                        slot.UseRear == desiredDoors[
                            Math.Min(i, desiredDoors.Count - 1)].UseRear &&
                        slot.Entry == desiredDoors[
                            Math.Min(i, desiredDoors.Count - 1)].Entry)
                    : pendingPlans[i].Choices.First();
                // A planned door that is not among this candidate's scored choices is replaced by
                // the candidate's nearest door.
                if (!pendingPlans[i].Choices.Any(choice =>
                    choice.UseRear == door.UseRear && choice.Entry == door.Entry))
                {
                    door = pendingPlans[i].Choices.First();
                }

                assignments[pendingPlans[i].Candidate.Address] =
                    new TargetAssignment(door.UseRear, door.Entry);
                // Clearing the applied flag makes ApplyDecision write the new door, even if an
                // earlier door for this address had already been written.
                appliedAssignments.Remove(pendingPlans[i].Candidate.Address);
                newAssignmentsThisTick++;
                IncrementDoorLoad(doorLoads, door);
            }
        }

        /// <summary>
        /// Commits passengers that match only the rear vehicle and have no assignment yet. Because
        /// RearMatch is true for every one of them, UsesRearBusPart returns true, and the rear
        /// target is chosen. Their current entry is kept when it lies in range; otherwise
        /// SelectTargetEntry picks one. Marking them applied keeps ApplyDecision from rewriting
        /// them.
        /// </summary>
        private void PreserveCommittedAssignments(
            IReadOnlyList<HumanCandidate> candidates,
            VehicleTarget frontTarget,
            VehicleTarget rearTarget)
        {
            foreach (HumanCandidate candidate in candidates)
            {
                if (!candidate.RearMatch || candidate.FrontMatch || assignments.ContainsKey(candidate.Address))
                {
                    continue;
                }

                bool useRear = UsesRearBusPart(candidate, frontTarget, rearTarget);
                VehicleTarget target = useRear ? rearTarget : frontTarget;
                int targetEntry =
                    candidate.Entry >= 0 && candidate.Entry < target.EntryCount
                        ? candidate.Entry
                        : SelectTargetEntry(candidate, target, useRear);
                assignments[candidate.Address] = new TargetAssignment(useRear, targetEntry);
                appliedAssignments.Add(candidate.Address);
            }
        }

        /// <summary>
        /// Decides whether a human belongs to the rear part. This is true on a rear match, or when
        /// its bus address equals a nonzero rear address; the zero check keeps an unset address
        /// from matching an absent rear. A human tied to the front counts as rear only with a
        /// positive bus part offset. For example, FrontMatch with offset 1 gives true, and with
        /// offset 0 gives false.
        /// </summary>
        private bool UsesRearBusPart(
            HumanCandidate candidate,
            VehicleTarget frontTarget,
            VehicleTarget rearTarget)
        {
            if (candidate.RearMatch ||
                (rearTarget.Address != 0 && candidate.MyBusAddress == rearTarget.Address))
            {
                return true;
            }

            return (candidate.FrontMatch || candidate.MyBusAddress == frontTarget.Address) &&
                   candidate.BusPartOffset > 0;
        }

        /// <summary>
        /// Lists every valid door of both vehicles as a slot. Front doors are placed around axis
        /// position 0 and rear doors around the axis length. Slots are sorted by position, with
        /// ties going front first and then by entry.
        /// </summary>
        private DoorChoice[] BuildDoorSlots(
            VehicleTarget frontTarget,
            VehicleTarget rearTarget)
        {
            float axisLength = (float)PassengerDoorStagingGeometry.Distance(
                frontTarget.WorldPosition,
                rearTarget.WorldPosition);
            List<DoorChoice> slots = new();
            AddDoorSlots(slots, frontTarget, 0f, axisLength, false);
            AddDoorSlots(slots, rearTarget, axisLength, axisLength, true);
            return slots
                .OrderBy(slot => slot.DoorPosition)
                .ThenBy(slot => slot.UseRear ? 1 : 0)
                .ThenBy(slot => slot.Entry)
                .ToArray();
        }

        /// <summary>
        /// Assignments with a negative entry, which SelectTargetEntry returns when a vehicle has no
        /// entries, add no load. Position and score are zero because only the side and entry form
        /// the key.
        /// </summary>
        private Dictionary<DoorKey, int> BuildDoorLoads(
            ISet<int> activeAddresses)
        {
            Dictionary<DoorKey, int> loads = new();
            foreach (int address in activeAddresses)
            {
                if (assignments.TryGetValue(address, out TargetAssignment assignment) &&
                    assignment.TargetEntry >= 0)
                {
                    IncrementDoorLoad(loads, new DoorChoice(
                        assignment.UseRear,
                        assignment.TargetEntry,
                        0f,
                        0f));
                }
            }

            return loads;
        }

        private static void IncrementDoorLoad(
            IDictionary<DoorKey, int> doorLoads,
            DoorChoice door)
        {
            DoorKey key = new(door.UseRear, door.Entry);
            // A door missing from the map starts at 1.
            doorLoads[key] = doorLoads.TryGetValue(key, out int current)
                ? current + 1
                : 1;
        }

        /// <summary>
        /// Scores each door by the absolute axis distance between the candidate and that door,
        /// sorted ascending so Choices.First() is the nearest. For example, a candidate at 4.0 with
        /// doors at 1.5 and 6.0 scores 2.5 and 2.0, so the door at 6.0 comes first.
        /// </summary>
        private static CandidateDoorPlan BuildDoorPlan(
            HumanCandidate candidate,
            VehicleTarget frontTarget,
            VehicleTarget rearTarget)
        {
            float axisLength = (float)PassengerDoorStagingGeometry.Distance(
                frontTarget.WorldPosition,
                rearTarget.WorldPosition);
            float candidatePosition = ProjectOntoBusAxis(
                candidate.WorldPosition,
                frontTarget.WorldPosition,
                rearTarget.WorldPosition,
                axisLength);
            List<DoorChoice> choices = new();
            AddDoorChoices(choices, candidatePosition, frontTarget, 0f, axisLength, false);
            AddDoorChoices(choices, candidatePosition, rearTarget, axisLength, axisLength, true);
            DoorChoice[] ordered = choices
                .OrderBy(choice => choice.Score)
                .ThenBy(choice => choice.UseRear ? 1 : 0)
                .ThenBy(choice => choice.Entry)
                .ToArray();
            return new CandidateDoorPlan(candidate, ordered, candidatePosition);
        }

        /// <summary>
        /// Builds passenger-independent slots, so the score is left at 0. Entries outside
        /// 0..EntryCount-1 are skipped, the same filter that AddDoorChoices uses.
        /// </summary>
        private static void AddDoorSlots(
            List<DoorChoice> choices,
            VehicleTarget target,
            float centerS,
            float axisLength,
            bool useRear)
        {
            foreach (int entry in target.EntryIndices)
            {
                if (entry < 0 || entry >= target.EntryCount)
                {
                    continue;
                }

                float doorPosition = EstimateDoorAxisPosition(
                    target,
                    entry,
                    centerS,
                    axisLength,
                    useRear);
                choices.Add(new DoorChoice(useRear, entry, 0f, doorPosition));
            }
        }

        private static void AddDoorChoices(
            List<DoorChoice> choices,
            float candidateS,
            VehicleTarget target,
            float centerS,
            float axisLength,
            bool useRear)
        {
            foreach (int entry in target.EntryIndices)
            {
                if (entry < 0 || entry >= target.EntryCount)
                {
                    continue;
                }

                float doorPosition = EstimateDoorAxisPosition(
                    target,
                    entry,
                    centerS,
                    axisLength,
                    useRear);
                choices.Add(new DoorChoice(
                    useRear,
                    entry,
                    MathF.Abs(candidateS - doorPosition),
                    doorPosition));
            }
        }

        /// <summary>
        /// Uses the cached cabin entry when it has a finite local Y. Because the axis value grows
        /// toward the rear target, a positive local Y is subtracted and moves the door toward the
        /// front end.
        /// </summary>
        private static float EstimateDoorAxisPosition(
            VehicleTarget target,
            int entry,
            float centerS,
            float axisLength,
            bool useRear)
        {
            if (target.CabinLayout.Entries.TryGetValue(
                    entry,
                    out PassengerCabinEntryPoint point) &&
                float.IsFinite(point.LocalPosition.Y))
            {
                return centerS - point.LocalPosition.Y;
            }

            // The values below are a bounded fallback for an uncached or unreadable cabin layout.
            float length = Math.Clamp(axisLength, 7.0f, StagingReleaseDistanceMeters);
            if (target.EntryCount <= 1)
            {
                return centerS;
            }

            float rank = Math.Clamp(
                entry / (float)(target.EntryCount - 1),
                0.0f,
                1.0f);
            float fractionalForwardOffset = useRear ? -0.32f : -0.48f;
            float fractionalRearwardOffset = useRear ? 0.42f : 0.48f;
            float fractionalOffset =
                fractionalForwardOffset +
                (fractionalRearwardOffset - fractionalForwardOffset) * rank;
            return centerS + length * fractionalOffset;
        }

        /// <summary>
        /// Returns the signed distance along the unit vector from front to rear, so points ahead of
        /// the front vehicle come out negative. For example, with the front at (0,0,0), the rear at
        /// (10,0,0) and a passenger at (3,4,0), the result is 3. Below 0.5 m the axis direction is
        /// not used, and the plain, never negative distance to the front is returned instead.
        /// </summary>
        private static float ProjectOntoBusAxis(
            StagingWorldPoint position,
            StagingWorldPoint frontPosition,
            StagingWorldPoint rearPosition,
            float axisLength)
        {
            if (axisLength < 0.5f)
            {
                return (float)PassengerDoorStagingGeometry.Distance(position, frontPosition);
            }

            double dx = rearPosition.X - frontPosition.X;
            double dy = rearPosition.Y - frontPosition.Y;
            double dz = rearPosition.Z - frontPosition.Z;
            double axisX = dx / axisLength;
            double axisY = dy / axisLength;
            double axisZ = dz / axisLength;
            return (float)(
                (position.X - frontPosition.X) * axisX +
                (position.Y - frontPosition.Y) * axisY +
                (position.Z - frontPosition.Z) * axisZ);
        }

        /// <summary>
        /// Prefers the configured door list for the side, filtered to valid entries, and otherwise
        /// the target's entry indices. If that leaves nothing, all entries 0..EntryCount-1 are
        /// used, and -1 means the vehicle has no entries.
        /// </summary>
        private int SelectTargetEntry(HumanCandidate candidate, VehicleTarget target, bool useRear)
        {
            IReadOnlyList<int> configured = useRear ? options.RearDoors : options.FrontDoors;
            int[] doors = configured.Count > 0
                ? configured.Where(entry => entry >= 0 && entry < target.EntryCount).ToArray()
                : target.EntryIndices.ToArray();
            if (doors.Length == 0)
            {
                doors = target.EntryCount > 0
                    ? Enumerable.Range(0, target.EntryCount).ToArray()
                    : Array.Empty<int>();
            }
            if (doors.Length == 0)
            {
                return -1;
            }

            // Without a configured list, a passenger whose current entry is valid keeps it.
            if (configured.Count == 0 &&
                candidate.Entry >= 0 &&
                candidate.Entry < target.EntryCount)
            {
                return candidate.Entry;
            }

            // Otherwise StableIndex picks among the doors, using the door count and the
            // passenger's address, station code and target station.
            int rotation = StableIndex(
                doors.Length,
                candidate.Address,
                candidate.StationCode,
                candidate.TargetStation);
            return doors[rotation];
        }

        /// <summary>
        /// Writes one decision into the game and returns its counts of successful and failed
        /// writes. Every write, including those for a front-bound passenger, is gated by
        /// rearWriteIsSafe.
        /// </summary>
        private ApplyResult ApplyDecision(HumanDecision decision, Func<bool> rearWriteIsSafe)
        {
            int localWrites = 0;
            int localErrors = 0;
            HumanCandidate candidate = decision.Candidate;
            VehicleTarget expected = decision.Target;

            if (!IsOrdinaryPassengerCandidate(candidate))
            {
                // Drop assignment so we don't keep poking non-passengers (e.g., after exiting)
                assignments.Remove(candidate.Address);
                assignmentLastSeenMs.Remove(candidate.Address);
                assignmentIdentities.Remove(candidate.Address);
                appliedAssignments.Remove(candidate.Address);
                return new ApplyResult(0, 0);
            }
            // An unreadable mode, or a human already waiting to depart or inside a vehicle, is
            // left alone.
            if (!TryReadHumanModeEx(candidate, out OmsiHumanAIModeEX modeEx) ||
                modeEx is OmsiHumanAIModeEX.WaitForDepart or OmsiHumanAIModeEX.InVehicle)
            {
                return new ApplyResult(0, 0);
            }
            // In this mode, only humans with a positive bus part offset get their entry rewritten
            // to a rear door. This is repeated on every call and never recorded in
            // appliedAssignments.
            if (options.FixExistingRearOnly)
            {
                if (rear is null)
                {
                    return new ApplyResult(0, 0);
                }
                if (candidate.BusPartOffset <= 0)
                {
                    return new ApplyResult(0, 0);
                }

                VehicleTarget bindingTarget = rear ?? expected;
                int rearEntry = SelectTargetEntry(candidate, bindingTarget, true);
                if (rearEntry >= 0)
                {
                    if (TryGuardedHumanWrite(() => rearWriteIsSafe(), candidate, HumanEntryExitOffset, rearEntry))
                    {
                        localWrites++;
                    }
                    else
                    {
                        localErrors++;
                    }
                }
                return new ApplyResult(localWrites, localErrors);
            }

            // Each assignment is written at most once, until EnsureAssignments or a staleness or
            // identity check clears the flag.
            if (appliedAssignments.Contains(candidate.Address))
            {
                return new ApplyResult(0, 0);
            }
            if (!candidate.FrontMatch && !candidate.RearMatch)
            {
                return new ApplyResult(0, 0);
            }
            // Front-bound: only front-matched humans are touched. Their bus part offset is reset
            // to 0 and their entry is set to the chosen door.
            if (!decision.UseRear)
            {
                if (!candidate.FrontMatch)
                {
                    return new ApplyResult(0, 0);
                }
                if (candidate.BusPartOffset != 0)
                {
                    if (TryGuardedHumanWrite(() => rearWriteIsSafe(), candidate, HumanBusPartOffset, 0))
                    {
                        localWrites++;
                    }
                    else
                    {
                        localErrors++;
                    }
                }
                if (decision.TargetEntry >= 0 && candidate.Entry != decision.TargetEntry)
                {
                    if (TryGuardedHumanWrite(() => rearWriteIsSafe(), candidate, HumanEntryExitOffset, decision.TargetEntry))
                    {
                        localWrites++;
                    }
                    else
                    {
                        localErrors++;
                    }
                }
                return CompleteOneShotAssignment(candidate.Address, localWrites, localErrors);
            }
            // Rear-bound: the configured rear bus part offset and the target entry are written,
            // but only where they differ from the current values.
            if (candidate.BusPartOffset != options.RearBusPartOffset)
            {
                if (TryGuardedHumanWrite(() => rearWriteIsSafe(), candidate, HumanBusPartOffset, options.RearBusPartOffset))
                {
                    localWrites++;
                }
                else
                {
                    localErrors++;
                }
            }
            if (decision.TargetEntry >= 0 && candidate.Entry != decision.TargetEntry)
            {
                if (TryGuardedHumanWrite(() => rearWriteIsSafe(), candidate, HumanEntryExitOffset, decision.TargetEntry))
                {
                    localWrites++;
                }
                else
                {
                    localErrors++;
                }
            }
            // A rear-bound passenger must not keep a seat number of the front vehicle.
            if (candidate.SeatNrBus >= 0)
            {
                if (TryGuardedHumanWrite(() => rearWriteIsSafe(), candidate, HumanSeatNrBusOffset, -1))
                {
                    localWrites++;
                }
                else
                {
                    localErrors++;
                }
            }
            // The bus binding is rewritten only when its index, address or id code differs from
            // the expected rear target.
            if (candidate.MyBusIndex != expected.ObjectIndex ||
                candidate.MyBusAddress != expected.Address ||
                candidate.MyBusCode != expected.IdCode)
            {
                HumanBusBinding binding = new(
                    expected.ObjectIndex,
                    expected.Address,
                    expected.IdCode);
                if (TryGuardedHumanWrite(() => rearWriteIsSafe(), candidate, 1712, binding))
                {
                    localWrites++;
                }
                else
                {
                    localErrors++;
                }
            }
            return CompleteOneShotAssignment(candidate.Address, localWrites, localErrors);
        }

        /// <summary>
        /// The address is marked applied only when no write failed, so a failed write is tried
        /// again on the next call. Values that already match are skipped by the comparisons in
        /// ApplyDecision.
        /// </summary>
        private ApplyResult CompleteOneShotAssignment(
            int address,
            int writes,
            int errors)
        {
            if (errors == 0)
            {
                appliedAssignments.Add(address);
            }

            return new ApplyResult(writes, errors);
        }

        /// <summary>
        /// A negative index never counts as bound. Otherwise the binding must equal the target's
        /// object index or its list index.
        /// </summary>
        internal static bool HasOrdinaryRearBusBinding(
            in HumanBusBinding binding,
            VehicleTarget vehicleTarget)
        {
            return binding.Index >= 0 &&
                   (binding.Index == vehicleTarget.ObjectIndex ||
                    binding.Index == vehicleTarget.ListIndex);
        }

        /// <summary>
        /// Clears both cabin-sharing flags on both vehicles. Front writes are gated by
        /// playerVehicleIsCurrent and rear writes by rearWriteIsSafe, and the result is the number
        /// of successful writes, from 0 to 4.
        /// </summary>
        private static int ApplyWheelchairCabinIsolation(
            VehicleTarget frontTarget,
            VehicleTarget rearTarget,
            Func<bool> playerVehicleIsCurrent,
            Func<bool> rearWriteIsSafe)
        {
            int local = 0;
            if (TryGuardedWrite(() => playerVehicleIsCurrent(), () =>
            {
                frontTarget.Vehicle.Pass_Cabin_useAlsoNextVeh = false;
            }))
            {
                local++;
            }

            if (TryGuardedWrite(() => playerVehicleIsCurrent(), () =>
            {
                frontTarget.Vehicle.Pass_Cabin_useAlsoPrevVeh = false;
            }))
            {
                local++;
            }

            if (TryGuardedWrite(() => rearWriteIsSafe(), () =>
            {
                rearTarget.Vehicle.Pass_Cabin_useAlsoNextVeh = false;
            }))
            {
                local++;
            }

            if (TryGuardedWrite(() => rearWriteIsSafe(), () =>
            {
                rearTarget.Vehicle.Pass_Cabin_useAlsoPrevVeh = false;
            }))
            {
                local++;
            }

            return local;
        }

        /// <summary>
        /// Sets the front NextVeh flag and the rear PrevVeh flag to enableLink, writing only when
        /// the read value differs. SafeRead falls back to !enableLink, so a failed read still leads
        /// to a write attempt. Returns 0 to 2 writes.
        /// </summary>
        private int ApplyCoupledPassengerCabins(
            VehicleTarget frontTarget,
            VehicleTarget rearTarget,
            bool enableLink,
            Func<bool> playerVehicleIsCurrent,
            Func<bool> rearWriteIsSafe)
        {
            int local = 0;
            // playerVehicleIsCurrent is checked again after the read, right before the front
            // write.
            if (playerVehicleIsCurrent() &&
                SafeRead(() => frontTarget.Vehicle.Pass_Cabin_useAlsoNextVeh, !enableLink) != enableLink &&
                playerVehicleIsCurrent() &&
                TrySafeWrite(() => frontTarget.Vehicle.Pass_Cabin_useAlsoNextVeh = enableLink))
            {
                local++;
            }

            if (rearWriteIsSafe() &&
                SafeRead(() => rearTarget.Vehicle.Pass_Cabin_useAlsoPrevVeh, !enableLink) != enableLink &&
                TryGuardedWrite(rearWriteIsSafe, () =>
                {
                    rearTarget.Vehicle.Pass_Cabin_useAlsoPrevVeh = enableLink;
                }))
            {
                local++;
            }

            return local;
        }

        /// <summary>
        /// Groups decisions by vehicle and entry, so each door gets one request however many
        /// passengers use it; negative entries are excluded. The return value counts successes,
        /// while failures and exceptions add to the errors field.
        /// </summary>
        private int ApplyDoorRequests(
            IReadOnlyList<HumanDecision> activeDecisions,
            Func<bool> rearWriteIsSafe)
        {
            int local = 0;
            foreach (IGrouping<(VehicleTarget Target, int Entry), HumanDecision> group in activeDecisions
                .Where(item => item.TargetEntry >= 0)
                .GroupBy(item => (item.Target, item.TargetEntry)))
            {
                // The rear uses the caller's guard, and any other role checks that its vehicle
                // instance still matches the stored address and id code.
                Func<bool> targetIsSafe = group.Key.Target.Role == "rear"
                    ? rearWriteIsSafe
                    : () => IsVehicleInstanceCurrent(
                        group.Key.Target.Vehicle,
                        group.Key.Target.Address,
                        group.Key.Target.IdCode);
                if (!targetIsSafe())
                {
                    continue;
                }

                try
                {
                    MemArray<float> entriesReq = group.Key.Target.Vehicle.EntriesReq;
                    // An entry beyond the request array is skipped without counting an error.
                    if (group.Key.Entry < 0 || group.Key.Entry >= entriesReq.Count)
                    {
                        continue;
                    }

                    // Raises the request to at least 1.0 and keeps any larger value already
                    // present.
                    float next = Math.Max(entriesReq[group.Key.Entry], 1.0f);
                    if (TryGuardedWrite(targetIsSafe, () =>
                    {
                        entriesReq[group.Key.Entry] = next;
                    }))
                    {
                        local++;
                    }
                    else
                    {
                        errors++;
                    }
                }
                catch
                {
                    errors++;
                }
            }

            return local;
        }

        /// <summary>
        /// Runs in three passes. The first drops the assignment of an address whose human identity
        /// changed, then stores the identity to use from now on. The second refreshes the last-seen
        /// time of every candidate and staged passenger. The third expires absent addresses.
        /// </summary>
        private void DropStaleAssignments(
            IReadOnlyList<HumanCandidate> candidates,
            long nowMs)
        {
            foreach (HumanCandidate candidate in candidates)
            {
                var currentIdentity = new HumanAssignmentIdentity(
                    candidate.PointerSlot,
                    candidate.InstanceIdCode);
                var effectiveIdentity = currentIdentity;
                if (assignmentIdentities.TryGetValue(candidate.Address, out HumanAssignmentIdentity previousIdentity)
                    && !PassengerDoorStagingLifecyclePolicy.IsSameAssignmentIdentity(
                        previousIdentity.PointerSlot,
                        previousIdentity.InstanceIdCode,
                        currentIdentity.PointerSlot,
                        currentIdentity.InstanceIdCode))
                {
                    assignments.Remove(candidate.Address);
                    assignmentLastSeenMs.Remove(candidate.Address);
                    appliedAssignments.Remove(candidate.Address);
                }
                else if (previousIdentity.InstanceIdCode != 0 &&
                         currentIdentity.InstanceIdCode == 0)
                {
                    // A transient sequence read failure preserves the previous sequence while
                    // still refreshing the pointer proof and the last-seen lifetime.
                    effectiveIdentity = previousIdentity;
                }
                assignmentIdentities[candidate.Address] = effectiveIdentity;
            }

            HashSet<int> active = candidates
                .Select(candidate => candidate.Address)
                .ToHashSet();
            active.UnionWith(stagedPassengers.Keys);
            foreach (HumanCandidate candidate in candidates)
            {
                assignmentLastSeenMs[candidate.Address] = nowMs;
            }
            foreach (int address in stagedPassengers.Keys)
            {
                assignmentLastSeenMs[address] = nowMs;
            }

            // ToArray copies the keys, because entries are removed from these maps inside the
            // loop. An absent address with no last-seen record, or one unseen for more than 60,000
            // ms, is removed from all four maps. For example, an address last seen at 10,000 is
            // dropped at 70,001 but kept at 70,000.
            foreach (int address in assignments.Keys.Concat(assignmentIdentities.Keys).Distinct().ToArray())
            {
                if (active.Contains(address))
                {
                    continue;
                }

                if (!assignmentLastSeenMs.TryGetValue(address, out long seenMs) ||
                    nowMs - seenMs > 60_000)
                {
                    assignments.Remove(address);
                    assignmentLastSeenMs.Remove(address);
                    assignmentIdentities.Remove(address);
                    appliedAssignments.Remove(address);
                }
            }
        }

        /// <summary>
        /// Caches, per vehicle address and id code, the indices of the named door warning
        /// variables. It re-initializes when the target changes, and IsSounding reports true as
        /// soon as any readable variable exceeds 0.5.
        /// </summary>
        private sealed class DoorWarningSignalProbe
        {
            private int vehicleAddress;
            private uint vehicleIdCode;
            private bool initialized;
            private int[] variableIndices = Array.Empty<int>();
            private Func<int, float>? readVariable;

            public bool IsSounding(VehicleTarget target)
            {
                if (!initialized || vehicleAddress != target.Address || vehicleIdCode != target.IdCode)
                {
                    Initialize(target);
                }

                if (readVariable is null || variableIndices.Length == 0)
                {
                    return false;
                }

                foreach (int index in variableIndices)
                {
                    try
                    {
                        if (readVariable(index) > 0.5f)
                        {
                            return true;
                        }
                    }
                    catch
                    {
                    }
                }

                return false;
            }

            public void Reset()
            {
                initialized = false;
                vehicleAddress = 0;
                vehicleIdCode = 0;
                variableIndices = Array.Empty<int>();
                readVariable = null;
            }

            /// <summary>
            /// initialized is set first, so a failed lookup is not repeated for the same vehicle
            /// until the target changes or Reset runs. Negative and duplicate indices are dropped,
            /// and the reader captures the PublicVars array fetched here. Any outer failure leaves
            /// the probe empty, so IsSounding returns false.
            /// </summary>
            private void Initialize(VehicleTarget target)
            {
                initialized = true;
                vehicleAddress = target.Address;
                vehicleIdCode = target.IdCode;
                variableIndices = Array.Empty<int>();
                readVariable = null;

                try
                {
                    MemArrayStringDict variables = target.Vehicle.ComplMapObj.VarStrings;
                    List<int> indices = new(DoorWarningVariableNames.Length);
                    foreach (string name in DoorWarningVariableNames)
                    {
                        try
                        {
                            int index = variables[name];
                            if (index >= 0 && !indices.Contains(index))
                            {
                                indices.Add(index);
                            }
                        }
                        catch
                        {
                            // An unreadable name is skipped for this snapshot only.
                        }
                    }

                    if (indices.Count > 0)
                    {
                        MemArrayPtr<float> values = target.Vehicle.PublicVars;
                        variableIndices = indices.ToArray();
                        readVariable = index => values[index];
                    }
                }
                catch
                {
                    variableIndices = Array.Empty<int>();
                    readVariable = null;
                }
            }
        }
    }
}
