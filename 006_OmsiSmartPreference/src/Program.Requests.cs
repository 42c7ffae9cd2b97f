/*
 * Turns bus positions and lines into preference requests for boxes, writes each box's outputs, and
 * applies the requests to cached traffic signals. For each bus, PreferenceRuntime either keeps an
 * active registration alive (TryBuildActiveRequest) or creates one from a nearby candidate
 * (TryDiscoverPreferenceRequest). Both paths share BusPreferenceState, cached per bus key in
 * busStates. Buses seen in a cycle go into seenBusKeys, which RemoveStaleBusStates uses
 * afterwards. TrafficLightController builds its signal cache in Rebuild, which must run before
 * Apply or the Describe methods can match anything.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using OmsiHook;

namespace OmsiSmartPreference;

static partial class Program
{
    private sealed partial class PreferenceRuntime
    {
        /// <summary>
        /// Rebuilds the request for a bus that is already registered at a box. It returns false,
        /// sometimes after releasing the registration, when the vehicle, its position, its box or
        /// its line can't be used, or when the bus has left the box.
        /// </summary>
        private bool TryBuildActiveRequest(
            string busKey,
            BusPreferenceState state,
            long nowMs,
            HashSet<string> seenBusKeys,
            out ActivePreferenceRequest? request)
        {
            request = null;
            OmsiRoadVehicleInst? vehicle = state.Vehicle;
            // No vehicle handle yet. Return without touching the state, so a later discovery pass
            // can still attach a vehicle.
            if (vehicle is null || vehicle.IsNull)
            {
                return false;
            }

            // A vehicle instance that is no longer alive drops both the registration and the
            // handle, so it is not read again.
            if (!IsVehicleInstanceAlive(vehicle, state.VehicleAddress, state.VehicleIdCode))
            {
                ReleaseActiveState(state);
                state.Vehicle = null;
                return false;
            }

            WorldPoint position = ReadVehicleWorldPosition(vehicle, tileSize);
            // A non-finite position skips this call only. The registration stays, and the bus is
            // not marked as seen by this path.
            if (!position.IsFinite)
            {
                return false;
            }

            // The registration holds only a box key. A key that boxesByKey no longer resolves ends
            // the registration.
            if (!boxesByKey.TryGetValue(state.ActiveBoxKey ?? "", out PreferenceBox? box))
            {
                ReleaseActiveState(state);
                return false;
            }

            string? line = state.LastLine;
            // The line is cached for 5000 ms. For example, with a last read at 10000 the cache is
            // used up to 14999, and it is re-read at 15000. A failed or zero read leaves
            // LastLineReadMs unchanged, so the read is tried again on the next call.
            if (string.IsNullOrWhiteSpace(line) || nowMs - state.LastLineReadMs >= 5000)
            {
                string? freshLine = ReadBusLine(vehicle);
                if (!string.IsNullOrWhiteSpace(freshLine) && !IsZeroLine(freshLine))
                {
                    line = freshLine;
                    state.LastLineReadMs = nowMs;
                }
            }

            // With no usable line, the last cached line is used. The bus is dropped for this cycle
            // only when nothing was ever cached.
            if (string.IsNullOrWhiteSpace(line) || IsZeroLine(line))
            {
                if (string.IsNullOrWhiteSpace(state.LastLine))
                {
                    return false;
                }

                line = state.LastLine;
            }

            // The bus is marked seen only once a line is known, which protects it from stale
            // removal.
            seenBusKeys.Add(busKey);
            state.LastSeenMs = nowMs;
            state.LastLine = line;
            // The delay is re-read at most once every 1000 ms. In between, the cached
            // LastDelaySeconds is reported.
            if (nowMs - state.LastDelayReadMs >= 1000)
            {
                state.LastDelaySeconds = ReadBusDelaySeconds(vehicle, options);
                state.LastDelayReadMs = nowMs;
            }

            double distance = Distance2D(position, box.Position);
            // Updates the closest distance and the passage latch before either release check reads
            // them.
            UpdatePassageState(state, box, distance, nowMs);
            // After a passage, the bus is released once it moves back out by
            // ClearAfterPassageDistance. For example, with a closest distance of 3.0 and 15.0
            // after passage, it is released at 18.0 or more.
            if (state.PassageDetected && distance >= state.ClosestBoxDistance + box.ClearAfterPassageDistance)
            {
                LogDebug(
                    $"odhlaseni bus={state.DisplayLabel(busKey)} line={line} box={box.DisplayName} " +
                    $"po-prujezdu dist={distance:0.0} min={state.ClosestBoxDistance:0.0} " +
                    $"po={box.ClearAfterPassageDistance:0.0}");
                ReleaseActiveState(state);
                return false;
            }

            // Independent of passage: a bus at or beyond UnregisterDistance is always released.
            if (distance >= box.UnregisterDistance)
            {
                LogDebug(
                    $"odhlaseni bus={state.DisplayLabel(busKey)} line={line} box={box.DisplayName} " +
                    $"dist={distance:0.0}/{box.UnregisterDistance:0.0}");
                ReleaseActiveState(state);
                return false;
            }

            // Movement comes from the registration, not from the current line, so a line change
            // does not change an active request.
            request = new ActivePreferenceRequest(
                busKey,
                state.DisplayLabel(busKey),
                line,
                box,
                state.ActiveMovement,
                distance,
                state.LastDelaySeconds,
                PreferenceRequestSource.Bus,
                0d,
                0);
            return true;
        }

        /// <summary>
        /// Registers a candidate bus at its nearest box when its line maps to a movement there.
        /// Every path refreshes the cached vehicle data; only a successful registration sets the
        /// active fields and returns a request.
        /// </summary>
        private bool TryDiscoverPreferenceRequest(
            VehicleCandidate candidate,
            long nowMs,
            HashSet<string> seenBusKeys,
            out ActivePreferenceRequest? request)
        {
            request = null;
            busStates.TryGetValue(candidate.Key, out BusPreferenceState? existingState);
            PreferenceBox box = candidate.NearestBox;
            double distance = candidate.NearestDistance;
            string line = candidate.Line;
            // A candidate with no usable line only refreshes a state that already exists. No new
            // state is created for it.
            if (string.IsNullOrWhiteSpace(line) || IsZeroLine(line))
            {
                if (existingState is not null)
                {
                    existingState.Vehicle = candidate.Vehicle;
                    existingState.VehicleAddress = candidate.Address;
                    existingState.VehicleIdCode = candidate.IdCode;
                    existingState.LastLabel = candidate.Label;
                    existingState.LastSeenMs = nowMs;
                    seenBusKeys.Add(candidate.Key);
                }

                return false;
            }

            seenBusKeys.Add(candidate.Key);
            // The candidate's line and delay overwrite the cache, which resets both read timers,
            // so TryBuildActiveRequest will not re-read them for 5000 ms and 1000 ms.
            BusPreferenceState state = existingState ?? GetState(candidate.Key);
            state.Vehicle = candidate.Vehicle;
            state.VehicleAddress = candidate.Address;
            state.VehicleIdCode = candidate.IdCode;
            state.LastLabel = candidate.Label;
            state.LastSeenMs = nowMs;
            state.LastLine = line;
            state.LastLineReadMs = nowMs;
            state.LastDelaySeconds = candidate.DelaySeconds;
            state.LastDelayReadMs = nowMs;

            // ReleaseActiveState keeps LastIntersectionId. This blocks a second registration at
            // the same intersection until the bus registers somewhere else or its state is removed
            // as stale.
            if (string.Equals(box.IntersectionKey, state.LastIntersectionId, StringComparison.Ordinal))
            {
                return false;
            }

            // A line with no movement at this box leaves the state unregistered but still
            // refreshed.
            Movement movement = box.GetMovementForLine(line);
            if (movement == Movement.None)
            {
                return false;
            }

            state.ActiveIntersectionId = box.IntersectionKey;
            state.ActiveBoxKey = box.Key;
            state.ActiveMovement = movement;
            state.LastIntersectionId = box.IntersectionKey;
            state.RegisteredAtMs = nowMs;
            state.LastBoxDistance = distance;
            state.ClosestBoxDistance = distance;
            // A bus that is already within PassageDistance when it registers counts as passed at
            // once.
            state.PassageDetected = distance <= box.PassageDistance;
            state.PassageDetectedAtMs = state.PassageDetected ? nowMs : 0;
            LogDebug(
                $"prihlaseni bus={candidate.Label} line={line} box={box.DisplayName} " +
                $"movement={MovementName(movement)} dist={distance:0.0}/{box.RegisterDistance:0.0}");
            request = new ActivePreferenceRequest(
                candidate.Key,
                candidate.Label,
                line,
                box,
                movement,
                distance,
                state.LastDelaySeconds,
                PreferenceRequestSource.Bus,
                0d,
                0);
            return true;
        }

        /// <summary>
        /// Merges all requests per box key and writes to OMSI only those boxes whose merged output
        /// differs from the last one written. Boxes with no request get BoxOutputState.Empty.
        /// </summary>
        private void ApplyBoxOutputs(IReadOnlyList<ActivePreferenceRequest> requests)
        {
            // Several requests on one box are folded together in request order through
            // WithRequest.
            Dictionary<string, BoxOutputState> outputs = new(StringComparer.Ordinal);
            foreach (ActivePreferenceRequest request in requests)
            {
                if (!outputs.TryGetValue(request.Box.Key, out BoxOutputState? output))
                {
                    output = BoxOutputState.Empty;
                }

                output = output.WithRequest(request.Movement, request.Line, request.BusLabel);
                outputs[request.Box.Key] = output;
            }

            // Iterates every box, not only the requested ones. This way a box whose requests ended
            // gets its Empty output written.
            foreach (PreferenceBox box in boxes)
            {
                BoxOutputState output = outputs.TryGetValue(box.Key, out BoxOutputState? current)
                    ? current
                    : BoxOutputState.Empty;
                BoxOutputState? previous = lastBoxOutputs.TryGetValue(box.Key, out BoxOutputState? last)
                    ? last
                    : null;
                // On the first pass previous is null, so every box is written once, Empty outputs
                // included.
                if (previous is null || !previous.Equals(output))
                {
                    // In dry run the output is still recorded as last, so the change check behaves
                    // the same without touching OMSI.
                    if (!options.DryRun)
                    {
                        WriteBoxOutput(box, output);
                    }

                    lastBoxOutputs[box.Key] = output;
                }
            }

            // True whenever at least one box had a request in this call.
            boxOutputsDirty = outputs.Count > 0;
        }

        /// <summary>
        /// Writes each direction as 1f or 0f into the three fixed variables and into the box's
        /// configured variable lists. State gets 1f when any direction is active. A null line or
        /// bus label is written as an empty string.
        /// </summary>
        private void WriteBoxOutput(PreferenceBox box, BoxOutputState state)
        {
            TryWriteFloatVar(box.Instance, "primo", state.Straight ? 1f : 0f);
            TryWriteFloatVar(box.Instance, "levo", state.Left ? 1f : 0f);
            TryWriteFloatVar(box.Instance, "pravo", state.Right ? 1f : 0f);
            WriteOutputVariables(box.Instance, box.OutputVariables.Straight, state.Straight ? 1f : 0f);
            WriteOutputVariables(box.Instance, box.OutputVariables.Left, state.Left ? 1f : 0f);
            WriteOutputVariables(box.Instance, box.OutputVariables.Right, state.Right ? 1f : 0f);
            WriteOutputVariables(box.Instance, box.OutputVariables.State, state.AnyActive ? 1f : 0f);
            WriteOutputStrings(box.Instance, box.OutputVariables.Line, state.Line ?? "");
            WriteOutputStrings(box.Instance, box.OutputVariables.Bus, state.BusLabel ?? "");
        }

        /// <summary>
        /// Get-or-create: a missing key gets a new default state, stored before it is returned.
        /// </summary>
        private BusPreferenceState GetState(string busKey)
        {
            if (!busStates.TryGetValue(busKey, out BusPreferenceState? state))
            {
                state = new BusPreferenceState();
                busStates[busKey] = state;
            }

            return state;
        }

        /// <summary>
        /// Removes a bus state only when both hold: the bus was not seen this cycle, and 10000 ms
        /// or more have passed since it was last seen. For example, LastSeenMs 5000 at now 15000 is
        /// removed.
        /// </summary>
        private void RemoveStaleBusStates(HashSet<string> seenBusKeys, long nowMs)
        {
            // ToArray snapshots the entries, so busStates can be changed inside the loop.
            foreach (KeyValuePair<string, BusPreferenceState> entry in busStates.ToArray())
            {
                if (!seenBusKeys.Contains(entry.Key) && nowMs - entry.Value.LastSeenMs >= 10000)
                {
                    busStates.Remove(entry.Key);
                }
            }
        }

        /// <summary>
        /// Clears only the registration fields. Vehicle, line, delay and LastIntersectionId stay.
        /// </summary>
        private void ReleaseActiveState(BusPreferenceState state)
        {
            state.ActiveIntersectionId = null;
            state.ActiveBoxKey = null;
            state.ActiveMovement = Movement.None;
            state.RegisteredAtMs = 0;
            // NaN marks "no measurement", which makes UpdatePassageState take the next distance as
            // the new closest.
            state.LastBoxDistance = double.NaN;
            state.ClosestBoxDistance = double.NaN;
            state.PassageDetected = false;
            state.PassageDetectedAtMs = 0;
        }

        /// <summary>
        /// Tracks the closest approach and latches the passage flag. Once PassageDetected is set,
        /// only ReleaseActiveState clears it.
        /// </summary>
        private static void UpdatePassageState(
            BusPreferenceState state,
            PreferenceBox box,
            double distance,
            long nowMs)
        {
            // The closest distance moves only when the bus gets nearer by more than
            // DistanceTrendEpsilonMeters, so small jitter does not lower it.
            if (double.IsNaN(state.ClosestBoxDistance) ||
                distance < state.ClosestBoxDistance - DistanceTrendEpsilonMeters)
            {
                state.ClosestBoxDistance = distance;
            }

            if (!state.PassageDetected && distance <= box.PassageDistance)
            {
                state.PassageDetected = true;
                state.PassageDetectedAtMs = nowMs;
            }

            state.LastBoxDistance = distance;
        }

        /// <summary>
        /// Prints only when Debug is on, prefixed with local time to the millisecond.
        /// </summary>
        private void LogDebug(string text)
        {
            if (options.Debug)
            {
                Console.WriteLine(
                    DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + text);
            }
        }
    }

    /// <summary>
    /// Tahle třída už nemá rozumět celému světu preferovaných boxů.
    /// Jejím úkolem je jen vzít aktuální výrok arbitráže a přepsat do OMSI ampel.
    /// </summary>
    private sealed partial class TrafficLightController
    {
        private const float MaxClearancePhaseSeconds = 8.0f;
        private const int AmpelStructStride = 28;
        private const int AmpelActPhaseOffset = 8;
        private const int AmpelBlockingPhaseOffset = 12;
        private const int AmpelRequestOffset = 16;
        private const int AmpelRequestFrameOffset = 20;
        private const int ComplMapObjAmpelGroupOffset = 560;
        private const float NightOffTrafficLightPhase = -1f;
        private const int MinimumGroupStepHoldMs = 500;

        private readonly AppOptions options;
        /// <summary>
        /// One entry per distinct signal key. Segments that share a key are merged into the same
        /// entry.
        /// </summary>
        private readonly List<CachedSignal> signals = [];
        private readonly Dictionary<string, CachedSignal[]> signalFindCache = new(StringComparer.Ordinal);
        /// <summary>
        /// For each non-zero ParentId, the distinct group keys of its signals. Filled by
        /// BuildHoldScopeCache.
        /// </summary>
        private readonly Dictionary<uint, AmpelGroupKey[]> holdScopeGroupsByParent = [];
        private readonly Dictionary<AmpelGroupKey, ActiveSignalTarget> activeGroupTargets = [];
        private readonly Dictionary<string, GreenHoldState> greenHoldStates = new(StringComparer.Ordinal);
        /// <summary>
        /// Debug-only decision trace, trimmed to the newest 24 lines.
        /// </summary>
        private readonly Queue<string> recentDecisions = new();
        private readonly Dictionary<PathGroupKey, PathGroupNightState> nightPathGroupStates = [];
        private readonly Dictionary<int, AmpelNightState> nightAmpelStates = [];
        private readonly Dictionary<int, byte> nightRawGroupRunningStates = [];
        private OmsiHook.OmsiMapKachel[] kacheln = [];

        public TrafficLightController(AppOptions options)
        {
            this.options = options;
        }

        /// <summary>
        /// Projde všechny kachle, najde segmenty s ampelem a sestaví z nich cache signálů
        /// včetně indexu skupiny a čísla semaforu.
        /// </summary>
        public void Rebuild(OmsiHook.OmsiMapKachel[] nextKacheln)
        {
            kacheln = nextKacheln;
            signals.Clear();
            signalFindCache.Clear();
            holdScopeGroupsByParent.Clear();
            greenHoldStates.Clear();

            // Keys seen in this rebuild, so duplicates can be merged into the first signal that
            // used them.
            HashSet<string> keys = new(StringComparer.Ordinal);
            for (int tileIndex = 0; tileIndex < nextKacheln.Length; tileIndex++)
            {
                OmsiHook.OmsiMapKachel kachel = nextKacheln[tileIndex];
                if (kachel is null || kachel.IsNull)
                {
                    continue;
                }

                // Path groups and segments are read through SafeReadArray for each tile; tiles
                // that are null or report IsNull are skipped.
                OmsiPathGroup[] groups = SafeReadArray(() => kachel.PathGroups);
                OmsiPathSegment[] segments = SafeReadArray(() => kachel.PathSegments);

                for (int segmentIndex = 0; segmentIndex < segments.Length; segmentIndex++)
                {
                    OmsiPathSegment currentSegment = segments[segmentIndex];
                    int ampelAddress = ReadAmpelAddress(currentSegment);
                    // A segment with ampel address 0 has no signal and is skipped.
                    if (ampelAddress == 0)
                    {
                        continue;
                    }

                    string rawName = SafeReadField<string>(
                        SafeRead<OmsiAmpel>(() => currentSegment.Ampel, default!),
                        "name") ?? "";
                    string normalizedName = NormalizeSignalSpec(rawName);
                    uint segmentIdCode = SafeRead(() => currentSegment.IDCode, 0u);
                    int directionNo = SafeRead(() => currentSegment.Direction_No, -1);
                    int trafficLightNo = SafeRead(() => currentSegment.TrafficLight_No, -1);
                    int groupIndex = ResolveAmpelGroupIndex(kachel, currentSegment, groups, ampelAddress);
                    int resolvedTrafficLightIndex = ResolveTrafficLightIndex(kachel, groupIndex, rawName);
                    // Key preference: segment id code with group, then tile with group and name,
                    // then tile with raw address. For example, id code 42, group 3 and traffic
                    // index 1 give "crossing:42:group:3:traffic:1:name:" followed by the
                    // normalized name.
                    string key;
                    if (segmentIdCode != 0 && groupIndex >= 0)
                    {
                        key = $"crossing:{segmentIdCode}:group:{groupIndex}:traffic:{resolvedTrafficLightIndex}:name:{normalizedName}";
                    }
                    else if (groupIndex >= 0 && normalizedName.Length > 0)
                    {
                        key = $"tile:{tileIndex}:group:{groupIndex}:traffic:{resolvedTrafficLightIndex}:name:{normalizedName}";
                    }
                    else
                    {
                        key = $"tile:{tileIndex}:addr:{ampelAddress:X8}";
                    }

                    // A repeated key adds this segment to the existing signal instead of creating
                    // a second one.
                    if (!keys.Add(key))
                    {
                        signals.FirstOrDefault(signal => signal.Key == key)?.AddSegment(
                            currentSegment, ampelAddress, groupIndex, directionNo, trafficLightNo, resolvedTrafficLightIndex);
                        continue;
                    }

                    CachedSignal signal = new(
                        key,
                        tileIndex,
                        groupIndex,
                        segmentIdCode,
                        directionNo,
                        trafficLightNo,
                        resolvedTrafficLightIndex,
                        currentSegment,
                        ampelAddress,
                        rawName,
                        normalizedName);
                    signals.Add(signal);
                }
            }

            // Both steps group the complete signal list, so they run only after every tile is
            // processed.
            AssignCrossingLocalIndexes();
            BuildHoldScopeCache();
        }

        public IReadOnlyList<string> DescribeRecentDecisions() => recentDecisions.ToArray();

        /// <summary>
        /// Does nothing unless Debug is on. Each entry is timestamped, and the oldest entries are
        /// dropped beyond 24.
        /// </summary>
        private void TraceDecision(string text)
        {
            if (!options.Debug)
            {
                return;
            }

            recentDecisions.Enqueue(
                $"{DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture)} {text}");
            while (recentDecisions.Count > 24)
            {
                recentDecisions.Dequeue();
            }
        }

        /// <summary>
        /// Přiřadí každému ampelu lokální display index (od nuly) v rámci jeho nadřazeného spoje.
        /// </summary>
        private void AssignCrossingLocalIndexes()
        {
            foreach (IGrouping<uint, CachedSignal> crossingGroup in signals
                .Where(signal => signal.ParentId != 0)
                .GroupBy(signal => signal.ParentId))
            {
                int displayIndex = 0;
                foreach (CachedSignal signal in crossingGroup
                    .OrderBy(item => item.GroupIndex)
                    .ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(item => item.Key, StringComparer.Ordinal))
                {
                    signal.CrossingLocalIndex = displayIndex++;
                }
            }
        }

        /// <summary>
        /// Signals for which TryGetGroupKey fails are left out, and duplicate group keys are
        /// collapsed.
        /// </summary>
        private void BuildHoldScopeCache()
        {
            foreach (IGrouping<uint, CachedSignal> group in signals.Where(signal => signal.ParentId != 0).GroupBy(
                signal => signal.ParentId))
            {
                holdScopeGroupsByParent[group.Key] = group
                    .Select(signal => TryGetGroupKey(signal, out var key) ? (AmpelGroupKey?)key : null)
                    .Where(key => key.HasValue)
                    .Select(key => key!.Value)
                    .Distinct()
                    .ToArray();
            }
        }

        /// <summary>
        /// One text line per signal, sorted by parent, tile, group and name. Missing parent, name
        /// or local index is shown as "-".
        /// </summary>
        public IReadOnlyList<string> DescribeSignals()
        {
            return signals
                .OrderBy(signal => signal.ParentId)
                .ThenBy(signal => signal.TileIndex)
                .ThenBy(signal => signal.GroupIndex)
                .ThenBy(signal => signal.Name, StringComparer.OrdinalIgnoreCase)
                .Select(signal =>
                {
                    string name = string.IsNullOrWhiteSpace(signal.Name) ? "-" : signal.Name;
                    string parentId = signal.ParentId == 0 ? "-" : signal.ParentId.ToString(CultureInfo.InvariantCulture);
                    string localIndex = signal.CrossingLocalIndex < 0
                        ? "-"
                        : signal.CrossingLocalIndex.ToString(CultureInfo.InvariantCulture);
                    string parentPathIds = signal.ParentPathIndexesText;
                    string pathGroupIds = signal.PathGroupIndexesText;
                    return $"crossing={parentId} local={localIndex} traffic={signal.TrafficLightIndexesText} tile={signal.TileIndex} group={signal.GroupIndex} {DescribeGroupState(signal)} parentPath={parentPathIds} pathGroup={pathGroupIds} name=\"{name}\" specs=\"crossing:{parentId}:traffic:{signal.TrafficLightIndexesText}\", \"crossing:{parentId}:local:{localIndex}\", \"tile:{signal.TileIndex}:group:{signal.GroupIndex}\"";
                })
                .ToArray();
        }

        /// <summary>
        /// Vrátí hlášení stavu pro konkrétní specy ampelů.
        /// Každý cílový ampel se vypíše jen jednou; chybějící spec dostane vlastní řádek.
        /// </summary>
        public IReadOnlyList<string> DescribeGroupTimes(
            IReadOnlyList<string> specs,
            int maxLines)
        {
            // Returns an empty list when there are no specs, no signals, or maxLines is zero or
            // less.
            if (specs.Count == 0 || signals.Count == 0 || maxLines <= 0)
            {
                return [];
            }

            List<string> rows = [];
            HashSet<string> printedKeys = new(StringComparer.Ordinal);
            foreach (string spec in specs)
            {
                // A spec with no match adds a "nenalezeno" row that counts toward maxLines.
                CachedSignal[] matches = FindSignals(spec).ToArray();
                if (matches.Length == 0)
                {
                    rows.Add($"{spec} -> nenalezeno");
                    if (rows.Count >= maxLines)
                    {
                        break;
                    }

                    continue;
                }

                foreach (CachedSignal match in matches)
                {
                    // A signal matched by several specs is listed only under the first one.
                    if (!printedKeys.Add(match.Key))
                    {
                        continue;
                    }

                    rows.Add($"{spec} -> {DescribeGroupState(match)}");
                    if (rows.Count >= maxLines)
                    {
                        return rows;
                    }
                }
            }

            return rows;
        }

        /// <summary>
        /// Zapíše aktuální požadavky boxů do OMSI ampelů a vrátí počet zápisů.
        /// </summary>
        public int Apply(IReadOnlyList<ActivePreferenceRequest> requests, long nowMs)
        {
            // Dry run returns before any selection, release or write.
            if (options.DryRun)
            {
                return 0;
            }

            // Only the requests chosen by SelectPriorityRequests drive the writes below.
            IReadOnlyList<ActivePreferenceRequest> selectedRequests = SelectPriorityRequests(requests);
            // With nothing selected, or no signals cached, an empty desired set releases every
            // active target.
            if (selectedRequests.Count == 0 || signals.Count == 0)
            {
                // Bez vybraných požadavků se uvolní všechny aktivní cíle.
                ReleaseInactiveTargets([]);
                return 0;
            }

            int writes = 0;
            Dictionary<AmpelGroupKey, ActiveSignalTarget> desiredTargets = [];
            // Green target groups are collected before any write so the red passes can be given
            // the complete set.
            HashSet<AmpelGroupKey> greenTargetGroups = CollectTargetGroups(selectedRequests, green: true);

            // Writes run in order: automatic conflict reds for all requests, then each box's red
            // specs, then its green specs. The red-spec pass receives greenTargetGroups in one
            // slot and the green pass in the other.
            foreach (ActivePreferenceRequest request in selectedRequests)
            {
                writes += ApplyAutomaticConflictReds(request, greenTargetGroups, desiredTargets, nowMs);
            }

            foreach (ActivePreferenceRequest request in selectedRequests)
            {
                writes += ApplySpecs(
                    request.Box.GetRedSignalSpecs(request.Movement),
                    SignalAspect.Red,
                    BuildRequestTargetContext(request),
                    desiredTargets,
                    greenTargetGroups,
                    null,
                    nowMs,
                    false);
            }

            foreach (ActivePreferenceRequest request in selectedRequests)
            {
                writes += ApplySpecs(
                    request.Box.GetGreenSignalSpecs(request.Movement),
                    SignalAspect.Green,
                    BuildRequestTargetContext(request),
                    desiredTargets,
                    null,
                    greenTargetGroups,
                    nowMs,
                    true);
            }

            // Groups not desired in this call are released first, then the remaining desired
            // targets are maintained and their writes are counted.
            ReleaseInactiveTargets(desiredTargets);
            writes += MaintainPreferenceTargets(desiredTargets);
            return writes;
        }
    }
}
