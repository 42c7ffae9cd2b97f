/*
 * Runs one polling step that attaches to OMSI through OmsiHook, follows the player's bus and any
 * separately found rear section, collects human candidates around them, and writes staging,
 * cabin-link, per-passenger and door-request changes back into the game. Tick resets per-tick
 * counters, checks the player vehicle token, picks the next polling delay from a cheap boarding
 * probe, and then either runs a full candidate scan or refreshes the cached cohort. The
 * dictionaries held on the class carry assignments, staged passengers, the candidate cohort and
 * staging anchors from one tick to the next. After each batch of writes the player and rear
 * instances are checked again, and a mismatch goes to MarkPlayerVehicleTransition and an early
 * return. Any exception is caught once: warning passenger speeds are restored and polling backs
 * off.
 */
using OmsiHook;
using System.Numerics;

namespace OmsiBoardingBalancer;

internal static partial class Program
{
    private sealed partial class BoardingRuntime
    {
        /// <summary>
        /// Keyed by an int; when a rear section is newly discovered this map is cleared together
        /// with the next three, so they stay in step.
        /// </summary>
        private readonly Dictionary<int, TargetAssignment> assignments = new();
        private readonly Dictionary<int, long> assignmentLastSeenMs = new();
        private readonly Dictionary<int, HumanAssignmentIdentity> assignmentIdentities = new();
        private readonly HashSet<int> appliedAssignments = new();
        /// <summary>
        /// Keyed by candidate address, as the lookup in the decision loop shows. A passenger whose
        /// entry is in phase ReleasingToBus is skipped by ApplyDecision, and a non-zero Count holds
        /// the idle cadence at 250 ms or more.
        /// </summary>
        private readonly Dictionary<int, StagedPassengerOwnership> stagedPassengers = new();
        /// <summary>
        /// Replaced only after a full scan, through ReplaceCandidateCohort. Between scans it is the
        /// source that RefreshCachedCandidateCohort reads.
        /// </summary>
        private readonly Dictionary<int, HumanCandidate> candidateCohort = new();
        private readonly Dictionary<StagingAnchorKey, VerifiedStagingAnchor> stagingAnchors = new();
        private readonly WarningPassengerSpeedController warningSpeedController = new();
        private readonly Dictionary<PassengerSpeedIdentity, object> warningPassengerMemory = new();
        private readonly PassengerCabinLayoutCache passengerCabinLayouts = new();
        private readonly OmsiStateEventReader stateEventReader = new();
        private readonly OmsiStateEventCursor stateEventCursor = new();
        private readonly DoorWarningSignalProbe frontWarningProbe = new();
        /// <summary>
        /// Kept apart from the front probe so that discovering a rear section can reset only the
        /// rear one.
        /// </summary>
        private readonly DoorWarningSignalProbe rearWarningProbe = new();
        private IReadOnlyList<HumanDecision> decisions = Array.Empty<HumanDecision>();
        private string status = "Cekam.";
        private string mapName = "";
        private long lastCabinLinkWriteMs = -3000;
        /// <summary>
        /// Starting at -5000 makes the first 5000 ms check pass even when nowMs begins at 0, since
        /// 0 - (-5000) = 5000.
        /// </summary>
        private long lastMapNameReadMs = -5000;
        private string lastRedirectSummary = "";
        /// <summary>
        /// Stop names compare case-insensitively.
        /// </summary>
        private ISet<string> scheduledDownstreamStops = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private string omsiRoot = string.Empty;
        private Dictionary<string, int> antiBugCarClusterStreaks = new();
        private string antiBugCarFilterSummary = "-";

        public BoardingRuntime(AppOptions options)
        {
            this.options = options;
            this.currentDelayMs = options.TickMs;
            this.redirectedOutput = Console.IsOutputRedirected;
            // Per-human detail is captured only when Quiet is off and either VerboseLog is on or
            // output goes to a console. With Quiet off, VerboseLog off and output redirected, the
            // result is false.
            this.captureHumanDetails = !options.Quiet && (options.VerboseLog || !redirectedOutput);
            // Opened once per runtime. Tick polls it through IsWheelchairCabinIsolationSignaled.
            this.wheelchairCabinIsolationEvent = OpenWheelchairCabinIsolationEvent();
        }

        /// <summary>
        /// nowMs must increase across calls. The scan and refresh deadlines are absolute times
        /// compared against it.
        /// </summary>
        public void Tick(OmsiHook.OmsiHook omsi, long nowMs)
        {
            // Reset at the start so status and counts describe only this tick, including ticks
            // that return early.
            this.writes = 0;
            this.errors = 0;
            this.newAssignmentsThisTick = 0;
            this.stagedThisTick = 0;
            this.releasedThisTick = 0;
            try
            {
                // The map name is read again every 5 s, or at once while it is blank. The English
                // short name is preferred and the German one is the fallback.
                if (nowMs - this.lastMapNameReadMs >= 5000 || string.IsNullOrWhiteSpace(this.mapName))
                {
                    mapName = FirstNonEmpty(SafeRead(() => omsi.ReadEnglishMapShortName(), ""), SafeRead(() => omsi.ReadGermanMapShortName(), ""));
                    lastMapNameReadMs = nowMs;
                }

                // Resolved again on each tick until a non-empty root is found, then kept.
                if (string.IsNullOrWhiteSpace(omsiRoot))
                {
                    omsiRoot = ResolveOmsiRoot(omsi);
                }

                PlayerVehicleToken playerToken = ReadPlayerVehicleToken(omsi);
                // If there is no player bus, or it is being killed, nextFullScanMs is set to
                // nowMs. That makes the first valid tick afterwards run a full scan.
                if (!playerToken.IsValid || playerToken.MarkedForKilling)
                {
                    MarkPlayerVehicleTransition(
                        playerToken.MarkedForKilling
                            ? "Hracuv autobus se odstranuje; cekam na novy."
                            : "Neni aktivni hracuv bus.");
                    nextFullScanMs = nowMs;
                    return;
                }

                // Runs every 4000 ms and comes before the BalancerEnabled check, so the cleanup
                // works even with the balancer off.
                if (options.AntiBugCars && nowMs >= nextAntiBugCarScanMs)
                {
                    RunAntiBugCarCleanup(omsi, playerToken, nowMs);
                    nextAntiBugCarScanMs = nowMs + 4000;
                }

                if (!options.BalancerEnabled)
                {
                    status = "AntiBug Car Remover live";
                    currentDelayMs = IdleProbeTickMs;
                    return;
                }

                // IdCodes are compared only when both are non-zero, so an id that reads as 0 does
                // not force a reattach by itself.
                if (front is not null &&
                    (front.ListIndex != playerToken.PlayerIndex
                    || front.Address != playerToken.Address
                    || (front.IdCode != 0 && playerToken.IdCode != 0 && front.IdCode != playerToken.IdCode)))
                {
                    MarkPlayerVehicleTransition("Hracuv autobus se zmenil; bezpečně se znovu pripojuji.");
                    nextFullScanMs = nowMs;
                    return;
                }

                ObserveHumanScene(omsi, nowMs, out HumanSceneToken sceneBeforeProbe, out bool fullHumanScanRequired);

                // One cheap coherent pair read lets the normal tick back off when nobody is around.
                // A detected boarding window keeps the original fast cadence for responsive opening.
                BoardingProbe boardingProbe = ReadBoardingProbe(omsi, playerToken.Address, rear?.Address ?? 0);
                bool boardingWindow = boardingProbe.IsValid && boardingProbe.IsBoardingWindow;
                // Read here so the warning state can set this tick's cadence. It is read again
                // after the vehicle targets are built or refreshed.
                doorWarningSounding = ReadDoorWarningSounding();
                bool warningBoostRequired = doorWarningSounding || warningSpeedController.HasActiveOverrides;
                bool cabinIsolationSignaled = IsWheelchairCabinIsolationSignaled();
                bool rearDiscoveryDue = front is not null && rear is null && nowMs >= nextRearSectionDiscoveryMs;
                bool recoveryDue = front is null || rearDiscoveryDue || nowMs >= nextFullScanMs || fullHumanScanRequired;
                // Example with TickMs = 100: a warning or isolation signal gives min(100,
                // WarningActiveTickMs); a boarding window gives 100; with no window but staged
                // passengers it gives max(100, 250) = 250. The humansMatched used here is last
                // tick's value, because it is reset just below.
                currentDelayMs = warningBoostRequired || cabinIsolationSignaled
                    ? Math.Min(options.TickMs, WarningActiveTickMs)
                    : boardingWindow ? options.TickMs
                    : humansMatched > 0 || stagedPassengers.Count > 0 ? Math.Max(options.TickMs, 250)
                    : Math.Max(options.TickMs, IdleProbeTickMs);

                // Provisional value. A full scan overwrites it with the count it actually
                // enumerated.
                humansSeen = sceneBeforeProbe.IsValid ? sceneBeforeProbe.Count : 0;
                humansMatched = 0;

                int playerIndex = playerToken.PlayerIndex;
                if (front is null)
                {
                    OmsiRoadVehicleInst[] vehicles = SafeReadArray(() => omsi.GetAllRoadVehicles());
                    OmsiRoadVehicleInst playerVehicle = ResolvePlayerVehicle(omsi, vehicles, playerIndex);
                    // The resolved instance must sit at the token's address. Otherwise the target
                    // is not built and the bind is retried after at least 1000 ms.
                    if (playerVehicle is null || playerVehicle.IsNull || GetObjectAddress(playerVehicle) != playerToken.Address)
                    {
                        MarkPlayerVehicleTransition("Hracuv autobus se zmenil; cekam na stabilni instanci.");
                        nextFullScanMs = nowMs + Math.Max(options.TickMs, 1000);
                        return;
                    }

                    front = BuildVehicleTarget(
                        "front",
                        playerVehicle,
                        playerIndex,
                        options.FrontDoors,
                        options.StationFallback,
                        passengerCabinLayouts,
                        omsiRoot);
                    // A rear section is tried right after the front is built. If none is found,
                    // the next try is 5 s later.
                    rear = ResolveRearVehicle(vehicles, front, options, passengerCabinLayouts, omsiRoot);
                    nextRearSectionDiscoveryMs = nowMs + 5000;
                }

                doorWarningSounding = ReadDoorWarningSounding();
                front = RefreshVehiclePosition(omsi, front);

                // A rear found later restores all staged passengers and clears the assignment maps
                // and decisions, so nothing computed against the front-only axis target carries
                // over.
                if (rear is null && nowMs >= nextRearSectionDiscoveryMs)
                {
                    VehicleTarget? discoveredRear = ResolveRearVehicle(
                        SafeReadArray(() => omsi.GetAllRoadVehicles()),
                        front,
                        options,
                        passengerCabinLayouts,
                        omsiRoot);
                    nextRearSectionDiscoveryMs = nowMs + 5000;
                    if (discoveredRear is not null)
                    {
                        RestoreAllStagedPassengers();
                        assignments.Clear();
                        assignmentLastSeenMs.Clear();
                        assignmentIdentities.Clear();
                        appliedAssignments.Clear();
                        this.decisions = Array.Empty<HumanDecision>();
                        rearWarningProbe.Reset();
                        rear = discoveredRear;
                    }
                }

                bool hasRearSection = rear is not null;
                if (hasRearSection)
                {
                    rear = RefreshVehiclePosition(omsi, rear!);
                }

                // Station data from the probe replaces the copy in front through a
                // with-expression. The record is copied, not changed in place.
                if (boardingProbe.IsValid)
                {
                    front = front with
                    {
                        NextStationIndex = boardingProbe.NextStationIndex,
                        NextStationCode = boardingProbe.NextStationCode,
                        NextStopDistance = boardingProbe.NextStopDistance,
                        AtStation = boardingProbe.AtStation
                    };
                }

                VehicleTarget rearTarget;
                if (hasRearSection)
                {
                    rearTarget = rear!;
                }
                else if (!TryBuildFrontOnlyAxisTarget(front, out rearTarget))
                {
                    RestoreWarningPassengerSpeeds();
                    status = "Nelze bezpecne urcit osu kratkeho autobusu; cekam na stabilni polohu.";
                    this.decisions = Array.Empty<HumanDecision>();
                    nextFullScanMs = nowMs + Math.Max(options.TickMs, 1000);
                    currentDelayMs = Math.Max(options.TickMs, IdleProbeTickMs);
                    return;
                }

                // Taken as locals so the checks below always test the rear instance that was bound
                // in this tick.
                var rearAddress = rearTarget.Address;
                var rearIdCode = rearTarget.IdCode;

                bool PlayerVehicleCurrent() => playerToken.IsCurrent(omsi);
                bool RearSectionCurrent() => IsVehicleCurrent(omsi, rearAddress, rearIdCode);
                bool VehiclesCurrent() => PlayerVehicleCurrent() && RearSectionCurrent();

                if (!PlayerVehicleCurrent() || !RearSectionCurrent())
                {
                    MarkPlayerVehicleTransition(null);
                    return;
                }

                // The episode is the front id plus the next station code and index. Moving on to
                // another stop forces a full scan, so candidates cached for the previous stop are
                // not reused.
                StagingEpisodeKey currentEpisodeKey = new(
                    front.IdCode,
                    front.NextStationCode,
                    front.NextStationIndex);
                bool episodeChanged = candidateCohortEpisode != currentEpisodeKey;
                if (episodeChanged)
                {
                    recoveryDue = true;
                }

                bool cachedGuard = cachedWheelchairCabinLinkGuard;
                bool scanExecuted = false;
                List<HumanCandidate> candidates;
                if (recoveryDue)
                {
                    // Fast path first. If it fails, every human is enumerated directly, and the
                    // wheelchair guard is OR-ed across all of them, including those that yield no
                    // candidate.
                    if (!TryBuildCandidatesRaw(
                        omsi,
                        sceneBeforeProbe,
                        front,
                        rearTarget,
                        out candidates,
                        out humansSeen,
                        out cachedGuard))
                    {
                        OmsiHumanBeingInst[] raw = SafeReadArray(() => omsi.GetAllHumanBeings());
                        humansSeen = raw.Length;
                        candidates = new List<HumanCandidate>();
                        foreach (OmsiHumanBeingInst human in raw)
                        {
                            cachedGuard |= ShouldGuardWheelchairCabinLink(human, front, rearTarget);
                            HumanCandidate? candidate = BuildCandidate(human, front, rearTarget);
                            if (candidate is not null)
                            {
                                candidates.Add(candidate);
                            }
                        }
                    }

                    scanExecuted = true;
                    candidateDiscoveryScans++;
                }
                else
                {
                    candidates = RefreshCachedCandidateCohort(front, rearTarget);
                }

                // This local shadows the field of the same name. The stop set is used for
                // filtering here and is passed on to staging.
                ISet<string> scheduledDownstreamStops =
                    GetScheduledDownstreamStopNames(omsi, front);
                candidates = FilterCandidatesForScheduledTrip(
                    candidates,
                    front,
                    rearTarget,
                    scheduledDownstreamStops);

                // Only a full scan replaces the cohort and the cached guard. The next full scan is
                // due after NativeEventFullScanMs while state events are fresh, and after 15000 ms
                // otherwise.
                if (scanExecuted)
                {
                    ReplaceCandidateCohort(candidates, currentEpisodeKey);
                    cachedWheelchairCabinLinkGuard = cachedGuard;
                    nextFullScanMs = nowMs + (stateEventsFresh
                        ? NativeEventFullScanMs
                        : 15000);
                }

                // The result is used only for this tick. The cached guard keeps the value from the
                // scan.
                cachedGuard = WheelchairCabinLinkPolicy.ShouldIsolateCabins(
                        cabinIsolationSignaled,
                        cachedGuard);

                bool cabinGuardChanged = cachedGuard != wheelchairCabinLinkGuardActive;
                wheelchairCabinLinkGuardActive = cachedGuard;

                // While the guard is on, isolation is written every tick. Otherwise the link is
                // rewritten only when the guard has just turned off or CabinLinkRefreshMs has
                // passed since the last write. Dry runs and buses without a rear section write
                // neither.
                if (hasRearSection && !options.DryRun && cachedGuard)
                {
                    writes += ApplyWheelchairCabinIsolation(
                        front,
                        rearTarget,
                        PlayerVehicleCurrent,
                        VehiclesCurrent);
                    lastCabinLinkWriteMs = nowMs;
                    if (!PlayerVehicleCurrent() || !RearSectionCurrent())
                    {
                        MarkPlayerVehicleTransition(null);
                        return;
                    }
                }
                else if (hasRearSection && !options.DryRun &&
                    (cabinGuardChanged || nowMs - lastCabinLinkWriteMs >= CabinLinkRefreshMs))
                {
                    writes += ApplyCoupledPassengerCabins(
                        front,
                        rearTarget,
                        enableLink: true,
                        PlayerVehicleCurrent,
                        VehiclesCurrent);
                    lastCabinLinkWriteMs = nowMs;
                    if (!PlayerVehicleCurrent() || !RearSectionCurrent())
                    {
                        MarkPlayerVehicleTransition(null);
                        return;
                    }
                }

                humansMatched = candidates.Count;
                // Runs before BuildDecisions, so assignments for humans missing from candidates
                // can be dropped before decisions are made.
                DropStaleAssignments(candidates, nowMs);

                List<HumanDecision> decisions = BuildDecisions(candidates, front, rearTarget);
                UpdatePassengerStaging(
                    omsi,
                    decisions,
                    front,
                    rearTarget,
                    boardingProbe,
                    scheduledDownstreamStops,
                    nowMs);

                // Commitments or boarding completions can change the remaining front-first work in this tick.
                decisions = BuildDecisions(candidates, front, rearTarget);

                foreach (HumanDecision decision in decisions)
                {
                    if (!options.DryRun)
                    {
                        // A passenger in the ReleasingToBus phase is left to the staging logic.
                        // The player bus is checked before each write and both vehicles after it,
                        // so a swap part-way through the loop stops any further writes.
                        if (!stagedPassengers.TryGetValue(decision.Candidate.Address, out StagedPassengerOwnership? staged)
                            || staged.Phase != StagingOwnershipPhase.ReleasingToBus)
                        {
                            if (!PlayerVehicleCurrent())
                            {
                                MarkPlayerVehicleTransition(null);
                                return;
                            }

                            ApplyResult result = ApplyDecision(decision, VehiclesCurrent);
                            writes += result.Writes;
                            errors += result.Errors;
                            if (!PlayerVehicleCurrent() || !RearSectionCurrent())
                            {
                                MarkPlayerVehicleTransition(null);
                                return;
                            }
                        }
                    }
                }

                // Runs in dry-run mode too. It is given the warning state read after the vehicle
                // refresh.
                UpdateWarningPassengerSpeeds(
                    doorWarningSounding,
                    candidates);

                if (!options.DryRun && options.RequestDoors)
                {
                    if (!PlayerVehicleCurrent())
                    {
                        MarkPlayerVehicleTransition(null);
                        return;
                    }

                    // CanRequestDoor filters on the decision and on whether this tick saw a
                    // boarding window.
                    HumanDecision[] doorDecisions =
                        decisions.Where(decision => CanRequestDoor(decision, boardingWindow)).ToArray();
                    writes += ApplyDoorRequests(
                        doorDecisions,
                        VehiclesCurrent);
                    if (!PlayerVehicleCurrent() || !RearSectionCurrent())
                    {
                        MarkPlayerVehicleTransition(null);
                        return;
                    }
                }

                // Published only when the tick completes. Early returns leave the field as they
                // found it or as they cleared it.
                this.decisions = decisions;
                status = !options.DryRun
                    ? hasRearSection ? "OK live" : "OK live front-only"
                    : hasRearSection ? "OK dry-run" : "OK dry-run front-only";
                // Called only at the end of a completed tick, with the boarding-window and warning
                // flags from this tick.
                UpdateAdaptiveDelay(nowMs, boardingWindow, doorWarningSounding);
            }
            catch (Exception ex)
            {
                RestoreWarningPassengerSpeeds();
                status = "Tick selhal: " + ex.GetBaseException().Message;
                // The local decisions belongs to the try block, so this assignment clears the
                // field.
                decisions = Array.Empty<HumanDecision>();
                nextFullScanMs = nowMs + Math.Max(options.TickMs, 1000);
                currentDelayMs = Math.Max(options.TickMs, IdleProbeTickMs);
            }
        }
    }
}
