/*
 * Keeps the state of one BoardingRuntime across ticks, together with the steps that read OMSI's
 * memory for it. The player bus comes from the road-vehicle list and the player index. The rear
 * part is the vehicle a configured index or offset names; for a bus with no rear part, an axis
 * point behind the bus is built. Humans from the globals' human array become candidates when bound
 * to either part or waiting at the next stop; the trip's remaining stops filter them, and they
 * turn into door decisions. The staging driver opens one episode per stop and moves each staged
 * session through reacquire, door commit and release. Human writes are checked against the human's
 * identity, and a vehicle change clears all per-vehicle state.
 */
using System.Numerics;
using OmsiHook;

namespace OmsiBoardingBalancer;

internal static partial class Program
{
    /// <summary>
    /// The runtime's state and the orchestration around the leaf steps in the other parts: the
    /// player and rear vehicle, the candidate scan, the decisions, the staging driver, the boarding
    /// probe, the cadence, the warning-speed samples and the guarded writes.
    /// </summary>
    private sealed partial class BoardingRuntime
    {
        private readonly AppOptions options;
        private readonly bool redirectedOutput;
        /// <summary>
        /// When true, Render also lists every decision under the status line.
        /// </summary>
        private readonly bool captureHumanDetails;
        /// <summary>
        /// May be null; Shutdown disposes it only when set.
        /// </summary>
        private readonly EventWaitHandle? wheelchairCabinIsolationEvent;
        /// <summary>
        /// Written by UpdateAdaptiveDelay and read by Main through CurrentDelayMs to size the wait.
        /// </summary>
        private int currentDelayMs;
        /// <summary>
        /// Running totals shown in the status line.
        /// </summary>
        private int writes;
        private int errors;
        /// <summary>
        /// Per-tick counters shown in the status line; a nonzero newAssignmentsThisTick also keeps
        /// the delay at --tick-ms.
        /// </summary>
        private int newAssignmentsThisTick;
        private int stagedThisTick;
        private int releasedThisTick;
        /// <summary>
        /// The current front and rear targets; MarkPlayerVehicleTransition clears both, and
        /// ReadBoardingProbe returns an invalid probe while front is null or at another address.
        /// </summary>
        private VehicleTarget? front;
        private VehicleTarget? rear;
        /// <summary>
        /// Time of the next full scan; UpdateAdaptiveDelay never sleeps past it.
        /// </summary>
        private long nextFullScanMs;
        private long nextAntiBugCarScanMs;
        private long nextRearSectionDiscoveryMs;
        private long nextLegacyHumanSceneFallbackMs;
        private bool doorWarningSounding;
        private bool stateEventsFresh;
        private bool hasHumanScene;
        private HumanSceneToken lastHumanScene;
        /// <summary>
        /// The episode candidateCohort was captured for; ReplaceCandidateCohort sets it and a
        /// vehicle change clears it with the cohort.
        /// </summary>
        private StagingEpisodeKey? candidateCohortEpisode;
        /// <summary>
        /// Both wheelchair guard flags are reset to false on a vehicle change.
        /// </summary>
        private bool cachedWheelchairCabinLinkGuard;
        private bool wheelchairCabinLinkGuardActive;
        private int humansSeen;
        private int humansMatched;
        private int candidateDiscoveryScans;
        private bool antiBugTypeDumped;
        private int antiBugCarCandidates;
        private int antiBugCarClusters;
        private int antiBugCarLargestCluster;
        private int antiBugCarsRemoved;
        /// <summary>
        /// The staging episode in progress; null means no stop is being staged.
        /// </summary>
        private StagingEpisodeKey? stagingEpisode;
        /// <summary>
        /// Cached platform direction and the key it holds for; UpdatePassengerStaging computes a
        /// new axis only when the key differs and stores only an axis that passed verification.
        /// </summary>
        private ScheduledPlatformAxisKey? scheduledPlatformAxisKey;
        private Vector3 scheduledPlatformRearwardWorld;
        /// <summary>
        /// Key of the cached downstream stop set; a different key rebuilds the set.
        /// </summary>
        private ScheduledPassengerRouteKey? scheduledPassengerRouteKey;

        /// <summary>How long the loop waits before the next tick.</summary>
        public int CurrentDelayMs => currentDelayMs;

        /// <summary>
        /// Prints the status line (and the decisions when human details are kept). Redirected
        /// output without verbose logging gets a line only when it changed.
        /// </summary>
        public void Render()
        {
            // The line shows matched and seen humans, discovery scans, decisions with this tick's
            // new ones, staged passengers with this tick's staged and released counts, writes and
            // errors, plus the anti-bug figures when that option is on.
            string summary =
                $"{status} | mapa {mapName} | lide {humansMatched}/{humansSeen}, skeny {candidateDiscoveryScans} | " +
                $"rozhodnuti {decisions.Count} (nova {newAssignmentsThisTick}) | rozestaveno {stagedPassengers.Count} " +
                $"(+{stagedThisTick}, uvolneno {releasedThisTick}) | zapisy {writes}, chyby {errors}" +
                (options.AntiBugCars
                    ? $" | antibug {antiBugCarCandidates} aut, {antiBugCarClusters} hromad (nejvetsi {antiBugCarLargestCluster}), odstraneno {antiBugCarsRemoved}, filtr {antiBugCarFilterSummary}"
                    : "");
            if (redirectedOutput && !options.VerboseLog)
            {
                if (summary == lastRedirectSummary)
                {
                    return;
                }

                lastRedirectSummary = summary;
            }

            Console.WriteLine(summary);
            // Decisions are listed only when human details are captured, and a suppressed
            // duplicate line has already returned, so its decisions are not printed either.
            if (!captureHumanDetails)
            {
                return;
            }

            foreach (HumanDecision decision in decisions)
            {
                // TargetEntry is 0-based and printed 1-based, so entry 0 shows as door 1.
                Console.WriteLine(
                    $"  clovek 0x{decision.Candidate.Address:X8} id {decision.Candidate.InstanceIdCode} -> " +
                    $"{(decision.UseRear ? "zadni" : "predni")} cast, dvere {decision.TargetEntry + 1}" +
                    (stagedPassengers.ContainsKey(decision.Candidate.Address) ? " (rozestaven)" : ""));
            }
        }

        /// <summary>Gives back what the runtime holds: staged passengers and passenger speeds.</summary>
        public void Shutdown()
        {
            RestoreAllStagedPassengers();
            RestoreWarningPassengerSpeeds();
            stateEventReader.Dispose();
            wheelchairCabinIsolationEvent?.Dispose();
        }

        /// <summary>
        /// Restores staged passengers and boosted speeds before dropping front, rear and every
        /// per-vehicle map, so no later write reaches humans tied to the old bus; a null message
        /// gives the default status text.
        /// </summary>
        private void MarkPlayerVehicleTransition(string? message)
        {
            RestoreAllStagedPassengers();
            RestoreWarningPassengerSpeeds();
            front = null;
            rear = null;
            assignments.Clear();
            assignmentLastSeenMs.Clear();
            assignmentIdentities.Clear();
            appliedAssignments.Clear();
            candidateCohort.Clear();
            candidateCohortEpisode = null;
            stagingAnchors.Clear();
            decisions = Array.Empty<HumanDecision>();
            cachedWheelchairCabinLinkGuard = false;
            wheelchairCabinLinkGuardActive = false;
            frontWarningProbe.Reset();
            rearWarningProbe.Reset();
            status = message ?? "Hracuv autobus nebo zadni cast se zmenily; zapisy zastaveny.";
        }

        /// <summary>
        /// Picks the delay by priority: the warning or active speed overrides give at most 100 ms;
        /// a boarding window, staged passengers or new assignments give --tick-ms; remaining
        /// decisions give at least 250; otherwise at least 1000. For example, --tick-ms 250 when
        /// idle gives 1000, but a full scan due in 400 ms cuts it to 400, and an overdue scan gives
        /// the floor of 10.
        /// </summary>
        private void UpdateAdaptiveDelay(long nowMs, bool boardingWindow, bool warningSounding)
        {
            int delay = warningSounding || warningSpeedController.HasActiveOverrides
                ? Math.Min(options.TickMs, WarningActiveTickMs)
                : boardingWindow || stagedPassengers.Count > 0 || newAssignmentsThisTick > 0 ? options.TickMs
                : decisions.Count > 0 ? Math.Max(options.TickMs, 250)
                : Math.Max(options.TickMs, IdleProbeTickMs);
            // A due full scan is not slept past.
            currentDelayMs = (int)Math.Max(10, Math.Min(delay, nextFullScanMs - nowMs));
        }

        #region Vehicles

        /// <summary>
        /// Any failure gives the default token, which is invalid. An address below 1000 gives a
        /// token marked invalid but still carrying the index and address. Otherwise the token is
        /// valid when the id code at +484 is nonzero, and the flag at +604 is passed along as its
        /// last field.
        /// </summary>
        private static PlayerVehicleToken ReadPlayerVehicleToken(OmsiHook.OmsiHook omsi)
        {
            try
            {
                object? memory = GetOmsiMemory(omsi.Globals);
                if (memory is null)
                {
                    return default;
                }

                int index = ReadMemoryValue<int>(memory, PlayerVehicleIndexAddress);
                int address = ReadRoadVehicleAddress(memory, index);
                if (address < 1000)
                {
                    return new PlayerVehicleToken(false, index, address, 0, false);
                }

                uint idCode = ReadMemoryValue<uint>(memory, address + 484);
                return new PlayerVehicleToken(idCode != 0, index, address, idCode, ReadMemoryValue<bool>(memory, address + 604));
            }
            catch
            {
                return default;
            }
        }

        /// <summary>The road-vehicle list: owner +40 → list, list +4 → items, list +8 → count.</summary>
        private static int ReadRoadVehicleAddress(object memory, int index)
        {
            int owner = ReadMemoryValue<int>(memory, RoadVehiclesAddress);
            int list = owner >= 0x100000 ? ReadMemoryValue<int>(memory, owner + 40) : 0;
            if (list < 0x100000 || index < 0 || index >= ReadMemoryValue<int>(memory, list + 8))
            {
                return 0;
            }

            return ReadMemoryValue<int>(memory, ReadMemoryValue<int>(memory, list + 4) + index * 4);
        }

        /// <summary>
        /// Current only while the same list index still points at the same live address; an idCode
        /// of 0 skips the id comparison.
        /// </summary>
        private static bool IsPlayerVehicleCurrent(OmsiHook.OmsiHook omsi, int playerIndex, int address, uint idCode)
        {
            PlayerVehicleToken token = ReadPlayerVehicleToken(omsi);
            return token.IsValid
                && !token.MarkedForKilling
                && token.PlayerIndex == playerIndex
                && token.Address == address
                && (idCode == 0 || token.IdCode == idCode);
        }

        /// <summary>
        /// Any failure to reach or read memory counts as not current.
        /// </summary>
        private bool IsVehicleCurrent(OmsiHook.OmsiHook omsi, int address, uint idCode)
        {
            try
            {
                object? memory = GetOmsiMemory(omsi.Globals);
                return memory is not null && IsVehicleMemoryCurrent(memory, address, idCode);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Also requires that the OmsiHook object still wraps the same address.
        /// </summary>
        private static bool IsVehicleInstanceCurrent(OmsiRoadVehicleInst vehicle, int address, uint idCode)
        {
            try
            {
                object? memory = GetOmsiMemory(vehicle);
                return memory is not null && GetObjectAddress(vehicle) == address && IsVehicleMemoryCurrent(memory, address, idCode);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// An address below 1000 or a zero id is never current; otherwise the id at +484 must still
        /// match and the flag at +604 must be clear.
        /// </summary>
        private static bool IsVehicleMemoryCurrent(object memory, int address, uint idCode) =>
            address >= 1000
            && idCode != 0
            && ReadMemoryValue<uint>(memory, address + 484) == idCode
            && !ReadMemoryValue<bool>(memory, address + 604);

        /// <summary>
        /// OMSI's own boarding runs while any passenger entry of the vehicle is open; until then the
        /// vehicle is outside that handoff.
        /// </summary>
        private static bool IsVehicleOutsideNativeBoardingHandoff(OmsiRoadVehicleInst vehicle, int address) =>
            GetObjectAddress(vehicle) == address && address >= 1000 && !AreEntriesOpen(vehicle);

        /// <summary>The script variables PAX_Entry{n}_Open tell OMSI's passengers which entries are open.</summary>
        private static bool AreEntriesOpen(OmsiRoadVehicleInst vehicle)
        {
            // Read failures count as zero entries or as a closed entry. Variable names are
            // 0-based, so the first entry is PAX_Entry0_Open.
            int count = SafeRead(() => vehicle.EntriesReq.Count, 0);
            for (int entry = 0; entry < count; entry++)
            {
                string name = "PAX_Entry" + entry + "_Open";
                // A value above 0.5 counts as open, and the first open entry ends the search.
                if (SafeRead(() => vehicle.GetVariable(name), 0f) > 0.5f)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Null for an index outside the vehicle array.
        /// </summary>
        private static OmsiRoadVehicleInst? ResolvePlayerVehicle(OmsiHook.OmsiHook omsi, OmsiRoadVehicleInst[] vehicles, int playerIndex) =>
            playerIndex >= 0 && playerIndex < vehicles.Length ? vehicles[playerIndex] : null;

        /// <summary>
        /// Empty string when the module path cannot be read.
        /// </summary>
        private static string ResolveOmsiRoot(OmsiHook.OmsiHook omsi) =>
            SafeRead(() => Path.GetDirectoryName(omsi.OmsiProcess.MainModule?.FileName) ?? "", "");

        private static VehicleTarget BuildVehicleTarget(
            string role,
            OmsiRoadVehicleInst vehicle,
            int listIndex,
            IReadOnlyList<int> doors,
            bool stationFallback,
            PassengerCabinLayoutCache cabinLayouts,
            string omsiRoot)
        {
            int address = GetObjectAddress(vehicle);
            object? memory = GetOmsiMemory(vehicle);
            uint idCode = memory is null ? 0 : SafeRead(() => ReadMemoryValue<uint>(memory, address + 484), 0u);
            int entryCount = SafeRead(() => vehicle.EntriesReq.Count, 0);
            // Configured door indices at or above the vehicle's entry count are dropped, and with
            // none configured every entry is used; for example, doors {0, 2} on a two-entry
            // vehicle keep only {0}.
            int[] entries = doors.Count > 0
                ? doors.Where(entry => entry < entryCount).ToArray()
                : Enumerable.Range(0, entryCount).ToArray();
            // The position and stop fields start blank here and are filled in by ReadVehicleState
            // on the next line.
            VehicleTarget target = new(
                role, vehicle, listIndex, listIndex, address, idCode, default, default, default,
                -1, -1, 0, float.NaN, 0f, entryCount, entries, cabinLayouts.Get(vehicle, omsiRoot));
            return ReadVehicleState(target, stationFallback);
        }

        private VehicleTarget RefreshVehiclePosition(OmsiHook.OmsiHook omsi, VehicleTarget target) =>
            ReadVehicleState(target, options.StationFallback);

        /// <summary>
        /// Position and next stop. The stop fields count only for a scheduled vehicle, or with the
        /// station fallback also for an unscheduled one.
        /// </summary>
        private static VehicleTarget ReadVehicleState(VehicleTarget target, bool stationFallback)
        {
            // Each read falls back on failure: a default position, index -1, code 0 and distance
            // NaN. WorldPosition comes from the translation row of the absolute matrix, while
            // Position is the local vector at +4.
            object? memory = GetOmsiMemory(target.Vehicle);
            Matrix4x4 matrix = (Matrix4x4)SafeRead(() => target.Vehicle.AbsPosition, default(D3DMatrix));
            bool stationKnown = stationFallback
                || (memory is not null && SafeRead(() => ReadMemoryValue<bool>(memory, target.Address + VehicleScheduleValidOffset), false));
            // MyStation below takes the next stop index only while AtStation is above 0.5,
            // otherwise -1.
            int nextIndex = stationKnown ? SafeRead(() => target.Vehicle.AI_Scheduled_NextBusstopIndex, -1) : -1;
            float atStation = stationKnown ? SafeRead(() => target.Vehicle.AI_Scheduled_AtStation, 0f) : 0f;
            return target with
            {
                Position = memory is null ? default : SafeRead(() => ReadMemoryValue<D3DVector>(memory, target.Address + VehiclePositionOffset), default(D3DVector)),
                Tile = SafeRead(() => target.Vehicle.MyKachelPnt, default(OmsiPoint)),
                WorldPosition = new StagingWorldPoint(matrix.M41, matrix.M42, matrix.M43),
                MyStation = atStation > 0.5f ? nextIndex : -1,
                NextStationIndex = nextIndex,
                NextStationCode = stationKnown ? SafeRead(() => target.Vehicle.AI_Scheduled_NextBusstopIDCode, 0u) : 0u,
                NextStopDistance = stationKnown ? SafeRead(() => target.Vehicle.AI_Scheduled_NextBusstopDist, float.NaN) : float.NaN,
                AtStation = atStation
            };
        }

        /// <summary>
        /// The rear part is the vehicle --rear-index names, else the one --rear-offset places after
        /// the player's; it must be another live vehicle close to the front part.
        /// </summary>
        private static VehicleTarget? ResolveRearVehicle(
            OmsiRoadVehicleInst[] vehicles,
            VehicleTarget frontTarget,
            AppOptions options,
            PassengerCabinLayoutCache cabinLayouts,
            string omsiRoot)
        {
            // --rear-index takes precedence over the offset; for example, the player at index 5
            // with offset 1 picks index 6.
            int index = options.RearIndex ?? frontTarget.ListIndex + options.RearOffset;
            // The front's own index, an index off the list or an empty slot means there is no rear
            // part.
            if (index < 0 || index >= vehicles.Length || index == frontTarget.ListIndex || vehicles[index] is null || vehicles[index].IsNull)
            {
                return null;
            }

            VehicleTarget target = BuildVehicleTarget(
                "rear", vehicles[index], index, options.RearDoors, options.StationFallback, cabinLayouts, omsiRoot);
            // The built target must also have a real address and id, differ from the front, and
            // lie within 30 m of it.
            return target.Address >= 1000
                && target.IdCode != 0
                && target.Address != frontTarget.Address
                && PassengerDoorStagingGeometry.Distance(frontTarget.WorldPosition, target.WorldPosition) <= RearSectionMaxDistanceMeters
                ? target
                : null;
        }

        /// <summary>
        /// A bus without a rear part gets an axis target FrontOnlyAxisLengthMeters behind it along
        /// its heading, with no doors of its own.
        /// </summary>
        private static bool TryBuildFrontOnlyAxisTarget(VehicleTarget frontTarget, out VehicleTarget rearTarget)
        {
            // rearTarget starts as a copy so the out parameter holds a value even when this
            // returns false.
            rearTarget = frontTarget;
            Matrix4x4 matrix = (Matrix4x4)SafeRead(() => frontTarget.Vehicle.AbsPosition, default(D3DMatrix));
            // The third matrix row is taken as the heading; a non-finite row or one shorter than
            // 0.5 fails.
            Vector3 forward = new(matrix.M31, matrix.M32, matrix.M33);
            float length = forward.Length();
            if (!float.IsFinite(length) || length < 0.5f)
            {
                return false;
            }

            forward /= length;
            StagingWorldPoint position = frontTarget.WorldPosition;
            // For example, a front at (0, 0, 0) heading along +Z gets its axis point at (0, 0,
            // -12). The copy keeps the front's address, so BuildCandidate never matches a human to
            // it as rear.
            rearTarget = frontTarget with
            {
                Role = "front-axis",
                WorldPosition = new StagingWorldPoint(
                    position.X - forward.X * FrontOnlyAxisLengthMeters,
                    position.Y - forward.Y * FrontOnlyAxisLengthMeters,
                    position.Z - forward.Z * FrontOnlyAxisLengthMeters),
                EntryCount = 0,
                EntryIndices = Array.Empty<int>(),
                CabinLayout = PassengerCabinLayout.Empty()
            };
            return true;
        }

        /// <summary>
        /// Speed, schedule and doors of the player bus (and its rear part) read together; the stop
        /// fields follow the same rule as ReadVehicleState.
        /// </summary>
        private BoardingProbe ReadBoardingProbe(OmsiHook.OmsiHook omsi, int frontAddress, int rearAddress)
        {
            // Returns the default, invalid probe when the front has moved or any read throws. The
            // boarding window is open when any entry of either part is open, or when the bus is at
            // its station at under 1.5 m/s in either direction; for example, -0.8 m/s at the
            // station counts.
            try
            {
                object? memory = GetOmsiMemory(omsi.Globals);
                if (memory is null || front is null || front.Address != frontAddress || frontAddress < 1000)
                {
                    return default;
                }

                float speed = ReadMemoryValue<float>(memory, frontAddress + VehicleLocalVelocityZOffset);
                bool scheduled = ReadMemoryValue<bool>(memory, frontAddress + VehicleScheduleValidOffset);
                // The rear's doors count only while the rear still has the address the caller
                // passed.
                bool doorsOpen = AreEntriesOpen(front.Vehicle)
                    || (rear is not null && rear.Address == rearAddress && AreEntriesOpen(rear.Vehicle));
                VehicleTarget state = ReadVehicleState(front, options.StationFallback);
                bool atStation = state.AtStation > 0.5f;
                return new BoardingProbe(
                    true,
                    doorsOpen || (atStation && MathF.Abs(speed) < StagingReleaseSpeedMetersPerSecond),
                    doorsOpen,
                    humansMatched,
                    scheduled,
                    state.NextStopDistance,
                    state.AtStation,
                    speed,
                    state.NextStationIndex,
                    state.NextStationCode);
            }
            catch
            {
                return default;
            }
        }

        #endregion

        #region Candidates and decisions

        /// <summary>
        /// The human array as the globals hold it, with its first and last human and a hash of all
        /// human addresses, so any change of the array shows.
        /// </summary>
        private static HumanSceneToken ReadHumanSceneToken(OmsiHook.OmsiHook omsi)
        {
            // The element count is read from the int just before the first element, and counts
            // outside 0..100000 give an invalid token. The hash starts at 17 and folds each
            // address in with multiply by 31, wrapping unchecked; first and last stay 0 for an
            // empty array.
            try
            {
                object? memory = GetOmsiMemory(omsi.Globals);
                int array = memory is null ? 0 : ReadMemoryValue<int>(memory, GetObjectAddress(omsi.Globals) + GlobalsHumansOffset);
                if (memory is null || array < 1000)
                {
                    return default;
                }

                int count = ReadMemoryValue<int>(memory, array - 4);
                if (count < 0 || count > 100_000)
                {
                    return default;
                }

                int first = 0, last = 0, hash = 17;
                for (int i = 0; i < count; i++)
                {
                    last = ReadMemoryValue<int>(memory, array + i * 4);
                    first = i == 0 ? last : first;
                    hash = unchecked(hash * 31 + last);
                }

                return new HumanSceneToken(true, array, count, first, last, hash, 0);
            }
            catch
            {
                return default;
            }
        }

        /// <summary>
        /// Builds the candidates from the human array the scene names. It fails, so the caller falls
        /// back to the plain human list, unless every pointer slot holds the human the list shows.
        /// </summary>
        private bool TryBuildCandidatesRaw(
            OmsiHook.OmsiHook omsi,
            HumanSceneToken scene,
            VehicleTarget frontTarget,
            VehicleTarget rearTarget,
            out List<HumanCandidate> candidates,
            out int seen,
            out bool wheelchairGuard)
        {
            // Returns false with empty outputs when the scene is invalid, memory is missing, the
            // OmsiHook array length differs from the scene's count, any slot holds another
            // address, or a read throws.
            candidates = new List<HumanCandidate>();
            seen = 0;
            wheelchairGuard = false;
            object? memory = GetOmsiMemory(omsi.Globals);
            if (!scene.IsValid || memory is null)
            {
                return false;
            }

            OmsiHumanBeingInst[] humans = SafeReadArray(() => omsi.Globals.Humans);
            try
            {
                if (humans.Length != scene.Count
                    || humans.Where((human, i) => ReadMemoryValue<int>(memory, scene.ArrayAddress + i * 4) != GetObjectAddress(human)).Any())
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }

            // Each candidate keeps the address of its pointer slot, so ObserveHumanIdentity can
            // later check that the slot still points at the same human.
            seen = humans.Length;
            for (int i = 0; i < humans.Length; i++)
            {
                // The wheelchair guard is checked for every human, including those BuildCandidate
                // leaves out.
                wheelchairGuard |= ShouldGuardWheelchairCabinLink(humans[i], frontTarget, rearTarget);
                HumanCandidate? candidate = BuildCandidate(humans[i], frontTarget, rearTarget, scene.ArrayAddress + i * 4, i);
                if (candidate is not null)
                {
                    candidates.Add(candidate);
                }
            }

            return true;
        }

        /// <summary>
        /// A candidate is a human bound to either part of the train, or, with the station
        /// fallback, one waiting at the bus's next stop (within --max-distance-m when set). Blank
        /// and wheelchair humans are left out.
        /// </summary>
        private HumanCandidate? BuildCandidate(
            OmsiHumanBeingInst human,
            VehicleTarget frontTarget,
            VehicleTarget rearTarget,
            int pointerSlot = 0,
            int humanIndex = -1)
        {
            try
            {
                // Any read failure leaves the human out.
                int address = GetObjectAddress(human);
                object? memory = GetOmsiMemory(human);
                if (memory is null || address < 1000)
                {
                    return null;
                }

                uint idCode = ReadMemoryValue<uint>(memory, address + 484);
                // A zero id or an excluded model path leaves the human out.
                if (idCode == 0 || PassengerExclusionPolicy.IsExcludedHumanPath(SafeRead(() => human.Human.FileName, "")))
                {
                    return null;
                }

                int busIndex = ReadMemoryValue<int>(memory, address + 1712);
                int busAddress = ReadMemoryValue<int>(memory, address + HumanMyBusOffset);
                uint busCode = ReadMemoryValue<uint>(memory, address + HumanMyBusCodeOffset);
                bool frontMatch = PassengerDoorStagingLifecyclePolicy.BindingMatchesTarget(busAddress, busCode, frontTarget.Address, frontTarget.IdCode);
                // The rear match is skipped when the rear target has the front's address, as the
                // front-only axis target does, so such a human counts as front only.
                bool rearMatch = rearTarget.Address != frontTarget.Address
                    && PassengerDoorStagingLifecyclePolicy.BindingMatchesTarget(busAddress, busCode, rearTarget.Address, rearTarget.IdCode);
                int station = ReadMemoryValue<int>(memory, address + HumanStationOffset);
                uint stationCode = ReadMemoryValue<uint>(memory, address + HumanStationIdCodeOffset);
                bool stationMatch = PassengerDoorStagingLifecyclePolicy.MatchesScheduledStation(
                    station, stationCode, frontTarget.NextStationIndex, frontTarget.NextStationCode, frontTarget.MyStation, frontTarget.AtStation > 0.5f);
                // Without the station fallback, a human who only waits at the stop is no
                // candidate; stationMatch is still stored on the candidates that are kept.
                if (!frontMatch && !rearMatch && !(stationMatch && options.StationFallback))
                {
                    return null;
                }

                Matrix4x4 matrix = (Matrix4x4)SafeRead(() => human.AbsPosition, default(D3DMatrix));
                StagingWorldPoint world = new(matrix.M41, matrix.M42, matrix.M43);
                float distanceToFront = (float)PassengerDoorStagingGeometry.Distance(world, frontTarget.WorldPosition);
                // The distance limit applies only to humans bound to neither part; a NaN distance
                // fails the <= test, so that human is left out.
                if (!frontMatch && !rearMatch && options.MaxDistanceMeters > 0f && !(distanceToFront <= options.MaxDistanceMeters))
                {
                    return null;
                }

                return new HumanCandidate(
                    memory,
                    human,
                    address,
                    pointerSlot,
                    idCode,
                    humanIndex,
                    ReadMemoryValue<D3DVector>(memory, address + VehiclePositionOffset),
                    SafeRead(() => human.MyKachelPnt, default(OmsiPoint)),
                    world,
                    distanceToFront,
                    busAddress,
                    busIndex,
                    busCode,
                    station,
                    stationCode,
                    (OmsiHumanAIMode)ReadMemoryValue<byte>(memory, address + 1732),
                    (OmsiHumanAIModeEX)ReadMemoryValue<byte>(memory, address + HumanAIModeExOffset),
                    (OmsiHumanAISubMode)ReadMemoryValue<byte>(memory, address + HumanSubModeOffset),
                    ReadMemoryValue<int>(memory, address + HumanEntryExitOffset),
                    ReadMemoryValue<float>(memory, address + HumanEnterBusAtOffset),
                    ReadMemoryValue<int>(memory, address + HumanSeatNrBusOffset),
                    ReadMemoryValue<int>(memory, address + HumanBusPartOffset),
                    SafeRead(() => human.Target_Station, ""),
                    frontMatch,
                    rearMatch,
                    stationMatch);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A wheelchair human bound to the train or waiting at its next stop keeps the cabins
        /// isolated.
        /// </summary>
        private bool ShouldGuardWheelchairCabinLink(OmsiHumanBeingInst human, VehicleTarget frontTarget, VehicleTarget rearTarget)
        {
            try
            {
                // Unlike BuildCandidate, a stop match counts here even without the station
                // fallback.
                if (!PassengerExclusionPolicy.IsManagedWheelchairHumanPath(SafeRead(() => human.Human.FileName, "")))
                {
                    return false;
                }

                int address = GetObjectAddress(human);
                object? memory = GetOmsiMemory(human);
                if (memory is null || address < 1000)
                {
                    return false;
                }

                return PassengerDoorStagingLifecyclePolicy.BindingMatchesCurrentTrain(
                        ReadMemoryValue<int>(memory, address + HumanMyBusOffset),
                        ReadMemoryValue<uint>(memory, address + HumanMyBusCodeOffset),
                        frontTarget.Address,
                        frontTarget.IdCode,
                        rearTarget.Address,
                        rearTarget.IdCode)
                    || PassengerDoorStagingLifecyclePolicy.MatchesScheduledStation(
                        ReadMemoryValue<int>(memory, address + HumanStationOffset),
                        ReadMemoryValue<uint>(memory, address + HumanStationIdCodeOffset),
                        frontTarget.NextStationIndex,
                        frontTarget.NextStationCode,
                        frontTarget.MyStation,
                        frontTarget.AtStation > 0.5f);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Reads the cached cohort again; humans gone or no longer candidates drop out.</summary>
        private List<HumanCandidate> RefreshCachedCandidateCohort(VehicleTarget frontTarget, VehicleTarget rearTarget)
        {
            List<HumanCandidate> refreshed = new();
            // The loop runs over a copy so it can remove entries. A human whose identity no longer
            // holds, who stopped qualifying, or whose id changed is removed; the others are
            // replaced by their fresh read.
            foreach (HumanCandidate cached in candidateCohort.Values.ToArray())
            {
                HumanCandidate? current = IsHumanIdentityCurrent(cached)
                    ? BuildCandidate(cached.Human, frontTarget, rearTarget, cached.PointerSlot, cached.HumanIndex)
                    : null;
                if (current is null || current.InstanceIdCode != cached.InstanceIdCode)
                {
                    candidateCohort.Remove(cached.Address);
                    continue;
                }

                candidateCohort[cached.Address] = current;
                refreshed.Add(current);
            }

            return refreshed;
        }

        /// <summary>
        /// When two candidates share an address, the later one overwrites the earlier.
        /// </summary>
        private void ReplaceCandidateCohort(IReadOnlyList<HumanCandidate> candidates, StagingEpisodeKey episode)
        {
            candidateCohort.Clear();
            foreach (HumanCandidate candidate in candidates)
            {
                candidateCohort[candidate.Address] = candidate;
            }

            candidateCohortEpisode = episode;
        }

        /// <summary>
        /// The stops still ahead on the bus's trip: those after its next stop in the timetable's
        /// stop list of the trip it runs. Without a valid schedule the set stays empty and no trip
        /// filter applies. The set is kept while the key stays the same.
        /// </summary>
        private ISet<string> GetScheduledDownstreamStopNames(OmsiHook.OmsiHook omsi, VehicleTarget frontTarget)
        {
            // Without valid schedule info the trip and stop indices are -1, which keeps the set
            // empty.
            bool scheduled = SafeRead(() => frontTarget.Vehicle.AI_Scheduled_Info_Valid, false);
            int tripIndex = scheduled ? SafeRead(() => frontTarget.Vehicle.AI_Scheduled_Trip, -1) : -1;
            int tripStopIndex = scheduled ? SafeRead(() => frontTarget.Vehicle.AI_Scheduled_NextBusstop, -1) : -1;
            ScheduledPassengerRouteKey key = new(
                mapName, frontTarget.IdCode, tripIndex, tripStopIndex, frontTarget.NextStationCode);
            // The key covers map, bus id, trip, stop index and next station code, so a change in
            // any of them rebuilds the set.
            if (scheduledPassengerRouteKey == key)
            {
                return scheduledDownstreamStops;
            }

            scheduledPassengerRouteKey = key;
            // The empty set is cached under the new key too, so an unknown trip is not looked up
            // again until the key changes.
            scheduledDownstreamStops = EmptyRouteStopSet;
            OmsiTTTrip[] trips = tripIndex >= 0 && tripStopIndex >= 0
                ? SafeRead(() => omsi.Globals.TimeTableManager.Trips, Array.Empty<OmsiTTTrip>())
                : Array.Empty<OmsiTTTrip>();
            if (tripIndex >= 0 && tripIndex < trips.Length && trips[tripIndex].busstops is { } busstops)
            {
                // For example, next stop index 3 in a ten-stop trip keeps stops 4 to 9. Names are
                // normalized, empty names dropped, and the comparison ignores case.
                scheduledDownstreamStops = new HashSet<string>(
                    busstops.Skip(tripStopIndex + 1)
                        .Select(busstop => PassengerDoorStagingLifecyclePolicy.NormalizeRouteStopName(busstop.name))
                        .Where(name => name.Length > 0),
                    StringComparer.OrdinalIgnoreCase);
            }

            return scheduledDownstreamStops;
        }

        /// <summary>
        /// With a known stop list, waiting humans whose target station is not ahead on the trip are
        /// dropped; humans bound to the train always stay.
        /// </summary>
        private static List<HumanCandidate> FilterCandidatesForScheduledTrip(
            List<HumanCandidate> candidates,
            VehicleTarget frontTarget,
            VehicleTarget rearTarget,
            ISet<string> downstreamStops)
        {
            // An empty set keeps every candidate. RouteEligible is set on each copy, and the
            // ineligible ones are then dropped.
            string[] stops = downstreamStops.ToArray();
            return candidates
                .Select(candidate => candidate with
                {
                    RouteEligible = stops.Length == 0
                        || candidate.FrontMatch
                        || candidate.RearMatch
                        || PassengerDoorStagingLifecyclePolicy.TargetMatchesDownstreamRoute(candidate.TargetStation, stops)
                })
                .Where(candidate => candidate.RouteEligible)
                .ToList();
        }

        private List<HumanDecision> BuildDecisions(
            IReadOnlyList<HumanCandidate> candidates,
            VehicleTarget frontTarget,
            VehicleTarget rearTarget)
        {
            // EnsureAssignments must run first so the lookup below finds entries; a candidate
            // still without an assignment gets no decision.
            EnsureAssignments(candidates, frontTarget, rearTarget);
            return candidates
                .Where(candidate => assignments.ContainsKey(candidate.Address))
                .Select(candidate =>
                {
                    // The decision carries the vehicle target of the assigned part, so later steps
                    // need not look it up.
                    TargetAssignment assignment = assignments[candidate.Address];
                    return new HumanDecision(
                        candidate,
                        assignment.UseRear ? rearTarget : frontTarget,
                        assignment.UseRear,
                        assignment.TargetEntry);
                })
                .ToList();
        }

        /// <summary>
        /// Doors are requested in the boarding window for passengers still to board through a
        /// real entry.
        /// </summary>
        private bool CanRequestDoor(HumanDecision decision, bool boardingWindow) =>
            boardingWindow
            && decision.TargetEntry >= 0
            && (decision.Candidate.StationMatch || decision.Candidate.FrontMatch || decision.Candidate.RearMatch)
            && decision.Candidate.ModeEx is not (OmsiHumanAIModeEX.PassengerSeated or OmsiHumanAIModeEX.InVehicle
                or OmsiHumanAIModeEX.WaitForDepart or OmsiHumanAIModeEX.PassengerExiting)
            && IsOrdinaryPassengerCandidate(decision.Candidate);

        #endregion

        #region Staging driver

        /// <summary>
        /// Opens a staging episode for the next stop, holds it while the bus stays near, and drives
        /// every session: reacquire a lost target, commit the decided door as the bus arrives,
        /// release to the bus when boarding can start; then stages new waiting and bound passengers.
        /// </summary>
        private void UpdatePassengerStaging(
            OmsiHook.OmsiHook omsi,
            List<HumanDecision> activeDecisions,
            VehicleTarget frontTarget,
            VehicleTarget rearTarget,
            BoardingProbe probe,
            ISet<string> downstreamStops,
            long nowMs)
        {
            // Staging never runs in dry-run mode or without --stage-waiting.
            if (!options.StageWaitingPassengers || options.DryRun)
            {
                return;
            }

            bool doorsOpen = probe.IsValid && probe.DoorsOpen;
            bool atStation = frontTarget.AtStation > 0.5f;
            float distance = frontTarget.NextStopDistance;
            // The speed is NaN when the probe is invalid, and the policy calls receive it as is.
            float speed = probe.IsValid ? probe.LocalLongitudinalSpeedMetersPerSecond : float.NaN;
            StagingEpisodeKey episode = new(frontTarget.IdCode, frontTarget.NextStationCode, frontTarget.NextStationIndex);
            // An open episode that no longer matches the bus's current stop restores every staged
            // passenger before anything else happens.
            if (stagingEpisode is { } openEpisode && !StagingEpisodeMatchesCurrentOpportunity(openEpisode, episode))
            {
                RestoreAllStagedPassengers();
            }

            if (stagingEpisode is null)
            {
                // An approach cohort exists when some decision is for a stop-matched human who is
                // waiting for or approaching the bus.
                bool approachCohort = activeDecisions.Any(decision =>
                    decision.Candidate.StationMatch && IsStagingSourceState(decision.Candidate.ModeEx));
                if (!episode.HasStation
                    || !PassengerDoorStagingLifecyclePolicy.ShouldOpenEpisode(
                        doorsOpen, atStation, distance, StagingActivationDistanceMeters, StagingOpenDoorCatchUpDistanceMeters, approachCohort))
                {
                    return;
                }

                // A new episode opens only when the bus has a known next station and the policy
                // agrees.
                stagingEpisode = episode;
            }
            else if (!PassengerDoorStagingLifecyclePolicy.ShouldKeepEpisode(atStation, distance, StagingAbortDistanceMeters))
            {
                // Once the policy lets the episode go, everyone is restored and this tick stages
                // nothing.
                RestoreAllStagedPassengers();
                return;
            }

            // The platform runs along the train; its direction is kept once it is verified near
            // the stop.
            ScheduledPlatformAxisKey axisKey = new(
                mapName, frontTarget.IdCode, frontTarget.NextStationCode, frontTarget.NextStationIndex, -1, -1, frontTarget.NextStationIndex);
            Vector3 platformRearwardWorld = scheduledPlatformRearwardWorld;
            if (scheduledPlatformAxisKey != axisKey)
            {
                StagingWorldPoint f = frontTarget.WorldPosition;
                StagingWorldPoint r = rearTarget.WorldPosition;
                Vector3 axis = new((float)(r.X - f.X), (float)(r.Y - f.Y), (float)(r.Z - f.Z));
                // The axis runs from the front part to the rear part; under 0.5 m, or NaN, staging
                // stops for this tick.
                if (!(axis.Length() > 0.5f))
                {
                    return;
                }

                platformRearwardWorld = Vector3.Normalize(axis);
                // Only a verified axis is cached; an unverified one is used for this tick and
                // computed again on the next. The horizontal length of the unit axis is the value
                // compared with the alignment threshold.
                if (PassengerDoorStagingLifecyclePolicy.CanVerifyFixedPlatformAxis(
                        atStation,
                        distance,
                        StagingActivationDistanceMeters,
                        new Vector2(platformRearwardWorld.X, platformRearwardWorld.Z).Length(),
                        StagingStopAxisSourceMinAlignment))
                {
                    scheduledPlatformAxisKey = axisKey;
                    scheduledPlatformRearwardWorld = platformRearwardWorld;
                }
            }

            // When several decisions share an address, the first one is kept.
            Dictionary<int, HumanDecision> decisionsByAddress = activeDecisions
                .GroupBy(decision => decision.Candidate.Address)
                .ToDictionary(group => group.Key, group => group.First());
            // The loop runs over a copy so sessions can be removed inside it.
            foreach (KeyValuePair<int, StagedPassengerOwnership> pair in stagedPassengers.ToArray())
            {
                StagedPassengerOwnership session = pair.Value;
                if (session.Phase == StagingOwnershipPhase.ReleasingToBus)
                {
                    // OMSI's boarding owns the human now; the session ends once it has moved on.
                    if (!MaintainReleasedStagedTarget(session, episode, frontTarget, rearTarget)
                        && ObserveHumanIdentity(session.Candidate) != HumanIdentityObservation.Unreadable)
                    {
                        stagedPassengers.Remove(pair.Key);
                    }

                    continue;
                }

                PassengerDoorStagingHumanPhase phase = ToStagingHumanPhase(ReadHumanModeEx(session.Candidate));
                bool owned = SessionStillOwnsTarget(session, episode);
                // A successful reacquire, whether the policy asked for it for an active target or
                // for axis verification, marks the session's axis verified.
                if ((PassengerDoorStagingLifecyclePolicy.ShouldReacquireActiveTarget(doorsOpen, owned, HasReachedStagePoint(session), phase)
                        || PassengerDoorStagingLifecyclePolicy.ShouldReacquireForAxisVerification(session.AxisVerified, doorsOpen, owned, phase))
                    && ReacquireStagedPassenger(session, episode, frontTarget, rearTarget))
                {
                    session.MarkAxisVerified();
                }

                // A door is committed at most once per session, and only for a human who has a
                // decision this tick.
                if (!session.DoorTargetCommitted
                    && decisionsByAddress.TryGetValue(pair.Key, out HumanDecision? decision)
                    && PassengerDoorStagingLifecyclePolicy.ShouldApproachNearestDoor(doorsOpen, distance, speed))
                {
                    CommitStagedDoorTarget(session, decision, frontTarget, rearTarget, episode);
                }

                // Release needs a committed door. On success the session moves to ReleasingToBus,
                // and from the next tick the branch above handles it.
                if (session.DoorTargetCommitted
                    && PassengerDoorStagingLifecyclePolicy.ShouldReleaseForBoarding(
                        doorsOpen, atStation, distance, StagingReleaseDistanceMeters, speed, StagingReleaseSpeedMetersPerSecond)
                    && ReleaseStagedPassenger(session, frontTarget, rearTarget, downstreamStops))
                {
                    session.Phase = StagingOwnershipPhase.ReleasingToBus;
                    releasedThisTick++;
                }
            }

            // The existing sessions run before new ones are staged, so a passenger staged this
            // tick does not advance in the same tick.
            StageWaitingPassengers(activeDecisions, frontTarget, rearTarget, platformRearwardWorld, episode, nowMs, distance, atStation);
            StageBoundPreBoardingPassengers(activeDecisions, frontTarget, rearTarget, platformRearwardWorld, episode, nowMs, distance, atStation);
        }

        /// <summary>
        /// Moves a held passenger from its spread point to its decided door (behind those already
        /// committed there) and records the door with its vehicle.
        /// </summary>
        private void CommitStagedDoorTarget(
            StagedPassengerOwnership session,
            HumanDecision decision,
            VehicleTarget frontTarget,
            VehicleTarget rearTarget,
            StagingEpisodeKey episode)
        {
            // The train length is the straight distance between the parts' world positions, which
            // is 12 m for the front-only axis target.
            float trainLength = (float)PassengerDoorStagingGeometry.Distance(frontTarget.WorldPosition, rearTarget.WorldPosition);
            // Only the slot of the decided part and entry is kept; without one nothing is
            // committed, and the next tick tries again.
            StagingDoorSlot[] slots = PassengerDoorStagingGeometry
                .BuildDoorSlots(trainLength, frontTarget.EntryCount, frontTarget.EntryIndices, frontTarget.CabinLayout,
                    rearTarget.EntryCount, rearTarget.EntryIndices, rearTarget.CabinLayout)
                .Where(slot => slot.UseRear == decision.UseRear && slot.Entry == decision.TargetEntry)
                .ToArray();
            if (slots.Length == 0)
            {
                return;
            }

            VehicleTarget doorVehicle = decision.UseRear ? rearTarget : frontTarget;
            // The door key carries the vehicle's address and id, so a queue never mixes the doors
            // of different vehicles.
            DoorKey door = new(decision.UseRear, decision.TargetEntry) { Address = doorVehicle.Address, IdCode = doorVehicle.IdCode };
            // The queue position counts the other committed sessions of the same episode and
            // target matrix at the same door; for example, two already there give index 2.
            int queueIndex = stagedPassengers.Values.Count(other =>
                other != session
                && other.DoorTargetCommitted
                && other.Episode == session.Episode
                && other.Snapshot.TargetMatrixAddress == session.Snapshot.TargetMatrixAddress
                && other.Door == door);
            HumanCandidate candidate = session.Candidate;
            if (!PassengerDoorStagingGeometry.TryBuildTarget(
                    session.AnchorTarget,
                    session.StopLocalAxis,
                    PassengerDoorStagingGeometry.ProjectAlong(session.AnchorTarget, session.StopLocalAxis),
                    slots[0].OffsetMeters,
                    queueIndex,
                    out Vector3 targetVector))
            {
                return;
            }

            D3DVector target = targetVector;
            // The write happens only while the session still owns its target, and succeeds only if
            // reading the target back finds it within 0.02 of the written vector.
            if (TryWriteStagingTransition(
                    candidate,
                    HumanTargetOffset,
                    target,
                    () => SessionStillOwnsTarget(session, episode),
                    () => IsHumanIdentityCurrent(candidate) && ApproximatelyEqual(ReadHumanTarget(candidate), target, 0.02f)))
            {
                // The session records the door only after a confirmed write, so a failed write
                // leaves it uncommitted for a later tick.
                session.CommitDoorTarget(target, session.StopLocalAxis, slots[0].OffsetMeters, door, queueIndex);
            }
        }

        private static bool HasReachedStagePoint(StagedPassengerOwnership session)
        {
            try
            {
                // Only horizontal distance counts: within 0.5 m of the stage target in X and Z
                // (0.25 squared), with height ignored; a failed read gives false.
                D3DVector position = ReadMemoryValue<D3DVector>(session.Candidate.Memory, session.Candidate.Address + VehiclePositionOffset);
                float dx = position.x - session.StageTarget.x;
                float dz = position.z - session.StageTarget.z;
                return dx * dx + dz * dz <= 0.25f;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A session still belongs to the bus's current stop: the same bus and a station that
        /// matches by code when both codes are known, else by index.
        /// </summary>
        private static bool StagingEpisodeMatchesCurrentOpportunity(StagingEpisodeKey sessionEpisode, StagingEpisodeKey episode) =>
            sessionEpisode == episode
            || (sessionEpisode.VehicleIdCode == episode.VehicleIdCode
                && episode.HasStation
                && (sessionEpisode.StationCode != 0 && episode.StationCode != 0
                    ? sessionEpisode.StationCode == episode.StationCode
                    : sessionEpisode.StationIndex >= 0 && sessionEpisode.StationIndex == episode.StationIndex));

        #endregion

        #region Humans

        private static HumanIdentityObservation ObserveHumanIdentity(HumanCandidate candidate)
        {
            try
            {
                // GoneOrReused when the address is below 1000, when a recorded pointer slot (1000
                // or above) now holds another address, or when the id at +484 changed. Unreadable
                // comes only from a read that throws, which callers treat as unknown rather than
                // gone.
                if (candidate.Address < 1000
                    || (candidate.PointerSlot >= 1000 && ReadMemoryValue<int>(candidate.Memory, candidate.PointerSlot) != candidate.Address)
                    || ReadMemoryValue<uint>(candidate.Memory, candidate.Address + 484) != candidate.InstanceIdCode)
                {
                    return HumanIdentityObservation.GoneOrReused;
                }

                return HumanIdentityObservation.Current;
            }
            catch
            {
                return HumanIdentityObservation.Unreadable;
            }
        }

        private static bool IsHumanIdentityCurrent(HumanCandidate candidate) =>
            ObserveHumanIdentity(candidate) == HumanIdentityObservation.Current;

        /// <summary>An ordinary passenger is the same human and has not started to get off.</summary>
        private bool IsOrdinaryPassengerCandidate(HumanCandidate candidate) =>
            IsHumanIdentityCurrent(candidate)
            && TryReadHumanModeEx(candidate, out OmsiHumanAIModeEX modeEx)
            && modeEx != OmsiHumanAIModeEX.PassengerExiting;

        private static bool IsHumanRetargetable(HumanCandidate candidate) =>
            IsHumanIdentityCurrent(candidate)
            && ReadHumanModeEx(candidate) is not (OmsiHumanAIModeEX.PassengerSeated or OmsiHumanAIModeEX.InVehicle
                or OmsiHumanAIModeEX.WaitForDepart or OmsiHumanAIModeEX.PassengerExiting);

        /// <summary>Staging starts from a human approaching or waiting at its stop.</summary>
        private static bool IsStagingSourceState(OmsiHumanAIModeEX modeEx) =>
            PassengerDoorStagingLifecyclePolicy.IsApproachSource(ToStagingHumanPhase(modeEx));

        /// <summary>
        /// The extended mode 0 is a human waiting at its stop; staging holds it in
        /// PassengerStaging; FixExit2 is bound to a bus before boarding.
        /// </summary>
        private static PassengerDoorStagingHumanPhase ToStagingHumanPhase(OmsiHumanAIModeEX modeEx) => modeEx switch
        {
            default(OmsiHumanAIModeEX) => PassengerDoorStagingHumanPhase.WaitingForBus,
            OmsiHumanAIModeEX.PassengerStaging => PassengerDoorStagingHumanPhase.ManagedHold,
            OmsiHumanAIModeEX.OmsiHumanAIModeFixExit2 => PassengerDoorStagingHumanPhase.BoundPreBoarding,
            OmsiHumanAIModeEX.PassengerBoarding => PassengerDoorStagingHumanPhase.Boarding,
            _ => PassengerDoorStagingHumanPhase.Other
        };

        private static bool TryReadHumanMode(HumanCandidate candidate, out OmsiHumanAIMode mode)
        {
            try
            {
                mode = (OmsiHumanAIMode)ReadMemoryValue<byte>(candidate.Memory, candidate.Address + 1732);
                return true;
            }
            catch
            {
                mode = default;
                return false;
            }
        }

        private static bool TryReadHumanModeEx(HumanCandidate candidate, out OmsiHumanAIModeEX modeEx)
        {
            try
            {
                modeEx = (OmsiHumanAIModeEX)ReadMemoryValue<byte>(candidate.Memory, candidate.Address + HumanAIModeExOffset);
                return true;
            }
            catch
            {
                modeEx = default;
                return false;
            }
        }

        /// <summary>FNV-1a over the address, the station code and the target station's name.</summary>
        private static uint StableHash(int address, uint stationCode, string? targetStation)
        {
            // FNV-1a with the 32-bit offset basis and prime, one step per value and per character,
            // so the same address, station and target give the same hash in every run.
            uint hash = 2166136261;
            foreach (uint value in new[] { (uint)address, stationCode }.Concat((targetStation ?? "").Select(c => (uint)c)))
            {
                hash = unchecked((hash ^ value) * 16777619);
            }

            return hash;
        }

        /// <summary>
        /// Maps the hash into 0..count-1, and a non-positive count gives 0; for example, a hash of
        /// 10 with count 3 gives 1.
        /// </summary>
        private static int StableIndex(int count, int address, uint stationCode, string? targetStation) =>
            count <= 0 ? 0 : (int)(StableHash(address, stationCode, targetStation) % (uint)count);

        #endregion

        #region Guarded writes

        /// <summary>Writes only while the guard holds before and after; a throwing write fails.</summary>
        private static bool TryGuardedWrite(Func<bool> guard, Action write)
        {
            // Because of the second guard check, a write made while the guard flipped still
            // reports false; the write itself is not undone.
            try
            {
                if (!guard())
                {
                    return false;
                }

                write();
                return guard();
            }
            catch
            {
                return false;
            }
        }

        private static bool TrySafeWrite(Action write)
        {
            try
            {
                write();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Short-circuits, so nothing is written when the guard or the identity check fails; the
        /// result is then WriteMemoryValue's.
        /// </summary>
        private static bool TryGuardedHumanWrite<T>(Func<bool> guard, HumanCandidate candidate, int relativeOffset, T value)
            where T : unmanaged =>
            guard()
            && IsHumanIdentityCurrent(candidate)
            && WriteMemoryValue(candidate.Memory, candidate.Address + relativeOffset, value);

        #endregion

        #region Warning speeds

        /// <summary>
        /// Samples the candidates and the staged passengers with a valid identity and remembers
        /// their memory for the writes.
        /// </summary>
        private IReadOnlyList<PassengerSpeedSample> BuildWarningPassengerSamples(
            IReadOnlyList<HumanCandidate> candidates,
            out HashSet<PassengerSpeedIdentity> stagedIdentities,
            out HashSet<PassengerSpeedIdentity> ordinaryPassengerIdentities)
        {
            stagedIdentities = new HashSet<PassengerSpeedIdentity>();
            ordinaryPassengerIdentities = new HashSet<PassengerSpeedIdentity>();
            List<PassengerSpeedSample> samples = new();
            // Staged sessions are added to the candidates and each address is sampled once, the
            // first occurrence winning, so a candidate's fresh read takes precedence over the
            // session's older copy.
            foreach (HumanCandidate candidate in candidates
                .Concat(stagedPassengers.Values.Select(session => session.Candidate))
                .GroupBy(candidate => candidate.Address)
                .Select(group => group.First()))
            {
                PassengerSpeedIdentity identity = new(candidate.Address, candidate.PointerSlot, candidate.InstanceIdCode);
                // Humans with an invalid identity or an unreadable mode are skipped completely and
                // join neither identity set.
                if (!identity.IsValid || !TryReadHumanModeEx(candidate, out OmsiHumanAIModeEX modeEx))
                {
                    continue;
                }

                bool staged = stagedPassengers.ContainsKey(candidate.Address);
                if (staged)
                {
                    stagedIdentities.Add(identity);
                }

                if (IsOrdinaryPassengerCandidate(candidate))
                {
                    ordinaryPassengerIdentities.Add(identity);
                }

                float maxSpeed = SafeRead(() => ReadMemoryValue<float>(candidate.Memory, candidate.Address + HumanMaxSpeedOffset), float.NaN);
                float desiredSpeed = SafeRead(() => ReadMemoryValue<float>(candidate.Memory, candidate.Address + HumanDesiredSpeedOffset), float.NaN);
                // Non-finite speeds skip the sample, though the identity may already have joined
                // the sets above.
                if (!float.IsFinite(maxSpeed) || !float.IsFinite(desiredSpeed))
                {
                    continue;
                }

                // The memory object is kept per identity so later speed writes go through the
                // object the human was read from.
                warningPassengerMemory[identity] = candidate.Memory;
                samples.Add(new PassengerSpeedSample(
                    identity,
                    IsWarningSpeedEligibleNow(candidate.Memory, identity, staged),
                    modeEx is OmsiHumanAIModeEX.PassengerBoarding or OmsiHumanAIModeEX.OmsiHumanAIModeFixExit2 or OmsiHumanAIModeEX.PassengerStaging,
                    maxSpeed,
                    desiredSpeed));
            }

            return samples;
        }

        /// <summary>
        /// A boost needs an ordinary or staged passenger; a restore (no longer overridden) only
        /// the same human.
        /// </summary>
        private bool ShouldWriteWarningPassengerSpeed(object memory, PassengerSpeedIdentity identity, bool staged, bool ordinary) =>
            IsPassengerSpeedIdentityCurrent(memory, identity)
            && (staged || ordinary || !warningSpeedController.ActiveIdentities.Contains(identity));

        /// <summary>
        /// Checks the guard before and after the write, with no try block of its own;
        /// WriteMemoryValue itself returns false instead of throwing.
        /// </summary>
        private static bool TryGuardedPassengerSpeedWrite(
            Func<bool> guard,
            object memory,
            PassengerSpeedIdentity identity,
            int relativeOffset,
            float value) =>
            guard()
            && WriteMemoryValue(memory, identity.Address + relativeOffset, value)
            && guard();

        /// <summary>
        /// The pointer slot must still hold the address and the id must still match; any read
        /// failure gives false.
        /// </summary>
        private static bool IsPassengerSpeedIdentityCurrent(object memory, PassengerSpeedIdentity identity)
        {
            try
            {
                return identity.IsValid
                    && ReadMemoryValue<int>(memory, identity.PointerSlot) == identity.Address
                    && ReadMemoryValue<uint>(memory, identity.Address + 484) == identity.InstanceIdCode;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Walking to the bus: boarding, bound before boarding, or held by staging.</summary>
        private static bool IsWarningSpeedEligibleNow(object memory, PassengerSpeedIdentity identity, bool staged)
        {
            try
            {
                // The mode byte is read before the identity check; a read that throws gives false.
                OmsiHumanAIModeEX modeEx = (OmsiHumanAIModeEX)ReadMemoryValue<byte>(memory, identity.Address + HumanAIModeExOffset);
                return IsPassengerSpeedIdentityCurrent(memory, identity)
                    && (modeEx is OmsiHumanAIModeEX.PassengerBoarding or OmsiHumanAIModeEX.OmsiHumanAIModeFixExit2
                        || (staged && modeEx == OmsiHumanAIModeEX.PassengerStaging));
            }
            catch
            {
                return false;
            }
        }

        private void RestoreWarningPassengerSpeeds()
        {
            // With overrides active, the controller is asked for the writes that end them (warning
            // off, no samples), and they are applied with empty identity sets. The remembered
            // memory objects are cleared in every case.
            if (warningSpeedController.HasActiveOverrides)
            {
                ApplyWarningSpeedWrites(
                    warningSpeedController.Update(false, Array.Empty<PassengerSpeedSample>(), 2f, 2f, 3f),
                    new HashSet<PassengerSpeedIdentity>(),
                    new HashSet<PassengerSpeedIdentity>());
            }

            warningPassengerMemory.Clear();
        }

        #endregion
    }
}
