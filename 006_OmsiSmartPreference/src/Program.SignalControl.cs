/*
 * Drives the simulator's traffic-light groups for signal preference. Requests are narrowed to one
 * per intersection, their signal specs are resolved to cached signals, and each signal is pushed
 * toward an aspect. Grouped signals get a new group cycle time; signals without a group get a new
 * path blocking. Targets chosen in a pass collect in a nextTargets dictionary keyed by group,
 * where the first writer of a group wins. ReleaseInactiveTargets then copies them into
 * activeGroupTargets and sets dropped groups running again, while greenHoldStates times each green
 * target and releases it after 60 seconds. Night shutdown, night exit and day mode are whole-map
 * passes, and each public method here writes nothing in dry-run mode.
 */
using System.Runtime.InteropServices;
using OmsiHook;

namespace OmsiSmartPreference;

internal static partial class Program
{
    private sealed partial class TrafficLightController
    {
        /// <summary>
        /// Forces red on every group in the hold scope of this request's green signals that no one
        /// else has claimed. Each such group is recorded as a target under the request's context
        /// suffixed with auto-conflict-red. Groups being granted, groups any request wants green,
        /// and groups already in nextTargets are left alone, so this has to run after the explicit
        /// targets are collected. Returns the write count reported by ApplySignalAspect.
        /// </summary>
        private int ApplyAutomaticConflictReds(ActivePreferenceRequest request, HashSet<AmpelGroupKey> allGreenTargetGroups, Dictionary<AmpelGroupKey, ActiveSignalTarget> nextTargets, long nowMs)
        {
            // Only signals that resolve to a group key are kept, since GetHoldScopeGroups is asked
            // about these signals alone.
            var greenSignals = request.Box.GetGreenSignalSpecs(request.Movement)
                .SelectMany(FindSignals)
                .Where(signal => TryGetGroupKey(signal, out _))
                .ToArray();

            if (greenSignals.Length == 0)
            {
                return 0;
            }

            // These are the groups this request turns green; they must never be forced red by
            // their own conflict scope.
            var grantedGroups = greenSignals
                .Select(signal => TryGetGroupKey(signal, out var key) ? (AmpelGroupKey?)key : null)
                .Where(group => group.HasValue)
                .Select(group => group!.Value)
                .ToHashSet();

            if (grantedGroups.Count == 0)
            {
                return 0;
            }

            var context = BuildRequestTargetContext(request) + "|auto-conflict-red";
            var changed = 0;
            // Sorting by tile, then group, makes the writes happen in the same order on every
            // pass.
            var conflictingGroups = greenSignals
                .SelectMany(GetHoldScopeGroups)
                .Distinct()
                .OrderBy(group => group.TileIndex)
                .ThenBy(group => group.GroupIndex);

            foreach (var group in conflictingGroups)
            {
                // A group may appear in several hold scopes, but Distinct plus the nextTargets
                // check ensure it gets one red target at most.
                if (grantedGroups.Contains(group) ||
                    allGreenTargetGroups.Contains(group) ||
                    nextTargets.ContainsKey(group))
                {
                    continue;
                }

                // The red target is tied to one chosen signal of the group. A group with no cached
                // signal gets no target and no write.
                var representative = FindRepresentativeSignal(group);
                if (representative == null)
                {
                    continue;
                }

                var target = new ActiveSignalTarget(
                    group,
                    representative,
                    SignalAspect.Red,
                    BuildTargetKey(representative, SignalAspect.Red, context));
                // The target is recorded before the write, so it stays in nextTargets even when
                // ApplySignalAspect writes nothing, for example because the group already shows
                // red.
                nextTargets[group] = target;

                changed += ApplySignalAspect(representative, SignalAspect.Red, nowMs);
            }

            return changed;
        }

        /// <summary>
        /// Keeps one request per intersection key and orders the winners by the same rule. Bus
        /// requests beat any other source, then the higher priority value wins, then more queued
        /// vehicles, then the shorter distance, then BusKey as an ordinal tie-break. Example: at
        /// one intersection, a bus request with 20 s of delay beats a queue request of 120 m,
        /// because source priority is compared first. Lists of zero or one request come back
        /// unchanged.
        /// </summary>
        private static IReadOnlyList<ActivePreferenceRequest> SelectPriorityRequests(IReadOnlyList<ActivePreferenceRequest> requests)
        {
            if (requests.Count <= 1)
            {
                return requests;
            }

            return requests
                .GroupBy(request => request.Box.IntersectionKey, StringComparer.Ordinal)
                .Select(group => group
                    .OrderByDescending(RequestSourcePriority)
                    .ThenByDescending(RequestPriorityValue)
                    .ThenByDescending(request => request.QueueVehicleCount)
                    .ThenBy(request => request.Distance)
                    .ThenBy(request => request.BusKey, StringComparer.Ordinal)
                    .First())
                .OrderByDescending(RequestSourcePriority)
                .ThenByDescending(RequestPriorityValue)
                .ThenByDescending(request => request.QueueVehicleCount)
                .ThenBy(request => request.Distance)
                .ThenBy(request => request.BusKey, StringComparer.Ordinal)
                .ToArray();
        }

        private static int RequestSourcePriority(ActivePreferenceRequest request)
        {
            return request.Source == PreferenceRequestSource.Bus ? 1 : 0;
        }

        /// <summary>
        /// Bus requests use delay in seconds and other sources use queue length in meters. The two
        /// units are only ever compared after RequestSourcePriority has tied, so they are never
        /// mixed.
        /// </summary>
        private static double RequestPriorityValue(ActivePreferenceRequest request)
        {
            return request.Source == PreferenceRequestSource.Bus
                ? request.DelaySeconds
                : request.QueueLengthMeters;
        }

        /// <summary>
        /// Switches the whole map off for the night. For every loaded tile, it stops and turns off
        /// each ampel group, forces path groups and signal-bound segments open, and turns traffic
        /// objects off. Returns the summed write count.
        /// </summary>
        public int ApplyNightShutdown()
        {
            if (options.DryRun)
            {
                return 0;
            }

            // Tracked targets and hold timers are dropped first, so no preference state carries
            // into night mode.
            activeGroupTargets.Clear();
            greenHoldStates.Clear();
            var changed = 0;

            for (var kachelIndex = 0; kachelIndex < kacheln.Length; kachelIndex++)
            {
                var kachel = kacheln[kachelIndex];
                if (kachel == null || kachel.IsNull)
                {
                    continue;
                }

                // A failed read yields zero, which skips the group loop for this tile.
                var ampelCount = SafeRead(() => kachel.AmpelAnzahl, 0);
                for (var groupIndex = 0; groupIndex < ampelCount; groupIndex++)
                {
                    var key = new AmpelGroupKey(kachelIndex, groupIndex);
                    StopGroup(key);
                    changed += ForceKachelAmpelGroupOff(kachel, groupIndex);
                }

                var pathGroups = SafeReadArray(() => kachel.Pathgroups);
                for (var groupIndex = 0; groupIndex < pathGroups.Length; groupIndex++)
                {
                    changed += ForceNightPathGroupOpen(kachelIndex, groupIndex, pathGroups[groupIndex]);
                }

                var segments = SafeReadArray(() => kachel.Pathsegments);
                foreach (var segment in segments)
                {
                    // Only segments bound to a light, through a blocking flag or an ampel address,
                    // are forced open; plain road segments are untouched.
                    if (SafeRead(() => segment.Trafficlightblocking, 0) != 0 ||
                        ReadAmpelAddress(segment) != 0)
                    {
                        if (ForcePathOpen(segment))
                        {
                            changed++;
                        }
                    }
                }

                var objectInstances = SafeReadArray(() => kachel.TrafficObjInsts);
                foreach (var inst in objectInstances)
                {
                    changed += ForceObjectTrafficOff(inst);
                }
            }

            return changed;
        }

        /// <summary>
        /// Undoes night mode by restoring raw groups and ampels, restarting every tile group, and
        /// restoring path groups last. Only the restart contributes to the returned count.
        /// </summary>
        public int ExitNightMode()
        {
            if (options.DryRun)
            {
                return 0;
            }

            RestoreNightRawGroups();
            RestoreNightAmpels();
            var changed = EnsureAllKachelGroupsRunning();
            RestoreNightPathGroups();
            return changed;
        }

        /// <summary>
        /// Re-asserts normal operation: all groups running, path groups relinked from their
        /// segments, paused transitions resumed, and path blocking re-synchronized to the signals.
        /// The result is the sum of the four write counts.
        /// </summary>
        public int EnsureDayMode()
        {
            if (options.DryRun)
            {
                return 0;
            }

            var changed = EnsureAllKachelGroupsRunning();
            changed += RelinkPathGroupsFromSegments();
            changed += ResumePausedTransitions();
            changed += SynchronizePathBlockingFromSignals();
            return changed;
        }

        /// <summary>
        /// Writes the aspect to every signal matched by any spec. Unlike the private overload, it
        /// keeps no target bookkeeping, skips no groups, checks no crossing, and applies no hold
        /// limit.
        /// </summary>
        public int ApplySpecs(IReadOnlyList<string> specs, SignalAspect aspect, long nowMs)
        {
            if (options.DryRun)
            {
                return 0;
            }

            var changed = 0;
            foreach (var spec in specs)
            {
                foreach (var signal in FindSignals(spec))
                {
                    changed += ApplySignalAspect(signal, aspect, nowMs);
                }
            }

            return changed;
        }

        /// <summary>
        /// Resolves each spec and claims each grouped signal's group in nextTargets for this aspect
        /// and context, adding it to writtenGroups when given. It then writes the aspect unless a
        /// rule below stops it. Groups in skipGroups are ignored entirely. Returns the number of
        /// writes.
        /// </summary>
        private int ApplySpecs(
            IReadOnlyList<string> specs,
            SignalAspect aspect,
            string targetContext,
            Dictionary<AmpelGroupKey, ActiveSignalTarget> nextTargets,
            HashSet<AmpelGroupKey>? skipGroups,
            HashSet<AmpelGroupKey>? writtenGroups,
            long nowMs,
            bool requireCrossingClearForGreen)
        {
            var changed = 0;
            foreach (var spec in specs)
            {
                foreach (var signal in FindSignals(spec))
                {
                    // Ungrouped signals leave groupKey at its default and are never recorded,
                    // skipped, crossing-checked or hold-limited; they are simply written on every
                    // pass.
                    var hasGroup = TryGetGroupKey(signal, out var groupKey);
                    if (hasGroup && skipGroups?.Contains(groupKey) == true)
                    {
                        continue;
                    }

                    var target = new ActiveSignalTarget(groupKey, signal, aspect, BuildTargetKey(signal, aspect, targetContext));
                    // First writer wins: a group claimed earlier in the pass, by this call or by
                    // another request, is neither overwritten nor written again.
                    if (hasGroup && nextTargets.ContainsKey(groupKey))
                    {
                        continue;
                    }

                    if (hasGroup)
                    {
                        nextTargets[groupKey] = target;
                        writtenGroups?.Add(groupKey);
                    }

                    // The target stays recorded as green while red is written. The group therefore
                    // keeps its claim and is tried again on the next pass, once CanEnterGreen
                    // allows it.
                    if (aspect == SignalAspect.Green && requireCrossingClearForGreen && hasGroup && !CanEnterGreen(signal))
                    {
                        TraceDecision($"green-wait signal={signal.Name} group={signal.TileIndex}/{signal.GroupIndex} crossing not clear");
                        changed += ApplySignalAspect(signal, SignalAspect.Red, nowMs);
                        continue;
                    }

                    // After 60 s of continuous green the write is skipped, so the group runs on by
                    // its own timing, but its target still stays in nextTargets.
                    var releaseGreenHold = aspect == SignalAspect.Green && hasGroup && ShouldReleaseExpiredGreenHold(target, nowMs);

                    if (!releaseGreenHold)
                    {
                        var written = ApplySignalAspect(signal, aspect, nowMs);
                        changed += written;
                    }
                }
            }

            return changed;
        }

        /// <summary>
        /// Commits a pass. Hold timers whose target key is not reused are dropped, groups no longer
        /// targeted are set running and forgotten, and the new targets become the active ones.
        /// </summary>
        private void ReleaseInactiveTargets(Dictionary<AmpelGroupKey, ActiveSignalTarget> nextTargets)
        {
            // Hold timers are keyed by target key, which includes the context string, so a target
            // that switches context restarts its 60 s clock.
            var nextKeys = nextTargets.Values.Select(target => target.TargetKey).ToHashSet(StringComparer.Ordinal);
            foreach (var targetKey in greenHoldStates.Keys.ToArray())
            {
                if (!nextKeys.Contains(targetKey))
                {
                    greenHoldStates.Remove(targetKey);
                }
            }

            foreach (var groupKey in activeGroupTargets.Keys.ToArray())
            {
                if (nextTargets.ContainsKey(groupKey))
                {
                    continue;
                }

                // A dropped group is set running again before it is forgotten, so it is not left
                // frozen at a preference time.
                EnsureGroupRunning(groupKey);
                activeGroupTargets.Remove(groupKey);
            }

            // After the removal loop, every remaining active key is also in nextTargets, so this
            // leaves activeGroupTargets with exactly the keys of nextTargets.
            foreach (var target in nextTargets)
            {
                activeGroupTargets[target.Key] = target.Value;
            }
        }

        /// <summary>
        /// Times how long a target's signal has shown green. The first green sighting stores the
        /// start time, and from 60000 ms on the method returns true. Example: a hold started at
        /// 10000 ms and checked at 75000 ms gives heldMs 65000, so it logs held=65.0s once and
        /// returns true.
        /// </summary>
        private bool ShouldReleaseExpiredGreenHold(ActiveSignalTarget target, long nowMs)
        {
            // An unreadable or non-green aspect clears the timer, so the next green starts a fresh
            // 60 s.
            if (!TryReadCurrentAspect(target.Signal, out var currentAspect) || currentAspect != SignalAspect.Green)
            {
                greenHoldStates.Remove(target.TargetKey);
                return false;
            }

            if (!greenHoldStates.TryGetValue(target.TargetKey, out var state))
            {
                greenHoldStates[target.TargetKey] = new GreenHoldState(nowMs);
                return false;
            }

            var heldMs = nowMs - state.StartedAtMs;
            if (heldMs < 60000L)
            {
                return false;
            }

            // The release is logged only once per hold; later calls keep returning true without
            // tracing.
            if (!state.LimitLogged)
            {
                TraceDecision($"green-hold-release signal={target.Signal.Name} group={target.Group.TileIndex}/{target.Group.GroupIndex} " +
                              $"held={heldMs / 1000.0:0.0}s limit=60s");
                state.LimitLogged = true;
            }

            return true;
        }

        /// <summary>
        /// Collects the group keys of every signal named by the requests' green specs, or red specs
        /// when green is false, as one set. Ungrouped signals are left out.
        /// </summary>
        private HashSet<AmpelGroupKey> CollectTargetGroups(IReadOnlyList<ActivePreferenceRequest> requests, bool green)
        {
            var groups = new HashSet<AmpelGroupKey>();
            foreach (var request in requests)
            {
                var specs = green
                    ? request.Box.GetGreenSignalSpecs(request.Movement)
                    : request.Box.GetRedSignalSpecs(request.Movement);
                foreach (var spec in specs)
                {
                    foreach (var signal in FindSignals(spec))
                    {
                        if (TryGetGroupKey(signal, out var groupKey))
                        {
                            groups.Add(groupKey);
                        }
                    }
                }
            }

            return groups;
        }

        /// <summary>
        /// Makes sure every targeted group is running and traces only groups where that took a
        /// write. Returns the total number of writes.
        /// </summary>
        private int MaintainPreferenceTargets(Dictionary<AmpelGroupKey, ActiveSignalTarget> targets)
        {
            var changed = 0;
            foreach (var target in targets.Values)
            {
                var written = EnsureGroupRunning(target.Group);
                if (written > 0)
                {
                    TraceDecision($"run signal={target.Signal.Name} group={target.Group.TileIndex}/{target.Group.GroupIndex}");
                }

                changed += written;
            }

            return changed;
        }

        /// <summary>
        /// Resolves a spec to signals, caching the result by its normalized form, so repeated specs
        /// return the same array. A spec that normalizes to empty matches nothing and is not
        /// cached.
        /// </summary>
        private IReadOnlyList<CachedSignal> FindSignals(string spec)
        {
            var normalized = NormalizeSignalSpec(spec);
            if (normalized.Length == 0)
            {
                return Array.Empty<CachedSignal>();
            }

            if (signalFindCache.TryGetValue(normalized, out var cached))
            {
                return cached;
            }

            var result = FindSignalsUncached(normalized).ToArray();
            signalFindCache[normalized] = result;
            return result;
        }

        /// <summary>
        /// Picks one signal to stand for a group. It prefers a nonzero ParentId, then the lowest
        /// non-negative crossing-local index (negative ones sort last), then
        /// TrafficLightIndexesText and the name as tie-breaks. Returns null when no cached signal
        /// has this tile and group.
        /// </summary>
        private CachedSignal? FindRepresentativeSignal(AmpelGroupKey group)
        {
            return signals
                .Where(signal => signal.TileIndex == group.TileIndex && signal.GroupIndex == group.GroupIndex)
                .OrderBy(signal => signal.ParentId == 0 ? 1 : 0)
                .ThenBy(signal => signal.CrossingLocalIndex < 0 ? int.MaxValue : signal.CrossingLocalIndex)
                .ThenBy(signal => signal.TrafficLightIndexesText, StringComparer.Ordinal)
                .ThenBy(signal => signal.Name, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();
        }

        /// <summary>
        /// Crossing group specs are matched by their crossing id and index, with the marker in the
        /// spec choosing the matching rule. Any other spec is compared against each signal's name
        /// key, normalized name, key, and group or tile-and-group forms.
        /// </summary>
        private IEnumerable<CachedSignal> FindSignalsUncached(string normalized)
        {
            if (TryParseCrossingGroupSpec(normalized, out var crossingId, out var groupIndex))
            {
                if (normalized.Contains(":local:", StringComparison.OrdinalIgnoreCase) ||
                    normalized.Contains(":skupina:", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var signal in signals.Where(signal => signal.MatchesCrossingLocal(crossingId, groupIndex)))
                    {
                        yield return signal;
                    }
                }
                else if (normalized.Contains(":traffic:", StringComparison.OrdinalIgnoreCase) ||
                         normalized.Contains(":light:", StringComparison.OrdinalIgnoreCase) ||
                         normalized.Contains(":semafor:", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var signal in signals.Where(signal => signal.MatchesCrossingTrafficLight(crossingId, groupIndex)))
                    {
                        yield return signal;
                    }
                }
                else
                {
                    // Exact crossing-group matches win; the fallback matcher is used only when
                    // none exists.
                    var exact = signals.Where(signal => signal.MatchesCrossingGroupExact(crossingId, groupIndex)).ToList();
                    if (exact.Count > 0)
                    {
                        foreach (var signal in exact)
                        {
                            yield return signal;
                        }
                    }
                    else
                    {
                        foreach (var signal in signals.Where(signal => signal.MatchesCrossingGroupFallback(crossingId, groupIndex)))
                        {
                            yield return signal;
                        }
                    }
                }

                // Crossing specs never fall through to the name matching below, even when they
                // match nothing.
                yield break;
            }

            foreach (var signal in signals)
            {
                // A bare group:N form matches that group index on every tile, whereas
                // tile:T:group:N narrows it to one tile.
                if (signal.NameKey.Equals(normalized, StringComparison.Ordinal) ||
                    NormalizeSignalSpec(signal.Name).Equals(normalized, StringComparison.Ordinal) ||
                    signal.Key.Equals(normalized, StringComparison.OrdinalIgnoreCase) ||
                    $"group:{signal.GroupIndex}".Equals(normalized, StringComparison.Ordinal) ||
                    $"tile:{signal.TileIndex}:group:{signal.GroupIndex}".Equals(normalized, StringComparison.Ordinal))
                {
                    yield return signal;
                }
            }
        }

        /// <summary>
        /// Moves a signal toward an aspect and returns the number of writes. For a grouped signal
        /// it finds a group time that shows the aspect stably, runs it through the transition and
        /// safe-step checks, and writes that time with the group set running. For an ungrouped
        /// signal it sets the path signal on each matching segment instead. An out-of-range or
        /// missing tile gives 0.
        /// </summary>
        private int ApplySignalAspect(CachedSignal signal, SignalAspect aspect, long nowMs)
        {
            if (signal.TileIndex < 0 || signal.TileIndex >= kacheln.Length)
            {
                return 0;
            }

            var kachel = kacheln[signal.TileIndex];
            if (kachel == null || kachel.IsNull)
            {
                return 0;
            }

            var written = 0;
            // Grouped signals return from inside this loop, so only their first segment with a
            // matching ampel address is used. Ungrouped signals are written on every matching
            // segment.
            foreach (var segment in signal.Segments)
            {
                if (segment == null || segment.IsNull || !signal.Matches(ReadAmpelAddress(segment)))
                {
                    continue;
                }

                var ampel = SafeRead(() => segment.Ampel, default(OmsiAmpel));
                var cycle = signal.GroupIndex >= 0 ? SafeRead(() => kachel.GetAmpelGroupCycle(signal.GroupIndex), 0f) : 0f;
                var groupTime = signal.GroupIndex >= 0 ? SafeRead(() => kachel.GetAmpelGroupTime(signal.GroupIndex), 0f) : 0f;
                var currentPhase = signal.GroupIndex >= 0
                    ? ReadPhaseInfoAtGroupTime(ampel, groupTime, cycle)
                    : new PhaseInfo(-1, SignalAspect.Off, 0f);

                // Green is excluded from this short-cut so an already-green group still reaches
                // TryFindCurrentStableGroupTime with its current phase. Transition aspects are
                // never short-cut.
                if (signal.GroupIndex >= 0 &&
                    !IsTransitionAspect(aspect) &&
                    aspect != SignalAspect.Green &&
                    currentPhase.Aspect == aspect)
                {
                    TraceDecision($"already signal={signal.Name} group={signal.TileIndex}/{signal.GroupIndex} " +
                                  $"aspect={AspectLabel(aspect)} current={FormatSeconds(groupTime)}");
                    return written;
                }
                var targetGroupTime = -1f;
                var hasTargetGroupTime = false;
                if (signal.GroupIndex >= 0)
                {
                    hasTargetGroupTime = currentPhase.Aspect == SignalAspect.Green && aspect == SignalAspect.Green
                        ? TryFindCurrentStableGroupTime(ampel, currentPhase, cycle, out targetGroupTime)
                        : TryFindStableGroupTimeForAspect(ampel, aspect, cycle, groupTime, out targetGroupTime, out _, out _);
                }

                if (hasTargetGroupTime)
                {
                    // A transition anywhere in the signal's hold scope defers the write to a later
                    // pass.
                    if (TryFindTransitionInHoldScope(signal, out var transitionCause))
                    {
                        TraceDecision($"wait-transition signal={signal.Name} group={signal.TileIndex}/{signal.GroupIndex} " +
                                      $"aspect={AspectLabel(aspect)} now={FormatSeconds(groupTime)} cause={transitionCause}");
                        return written;
                    }

                    var safeGroupKey = new AmpelGroupKey(signal.TileIndex, signal.GroupIndex);
                    var safeResolution = ResolveSafeGroupTime(kachel, safeGroupKey, targetGroupTime, cycle);
                    if (!safeResolution.ShouldWrite)
                    {
                        TraceDecision($"no-write signal={signal.Name} group={signal.TileIndex}/{signal.GroupIndex} " +
                                      $"aspect={AspectLabel(aspect)} current={FormatSeconds(groupTime)} " +
                                      $"target={FormatSeconds(targetGroupTime)}");
                        return written;
                    }

                    // The group time and the running flag are set together inside SafeRead, like
                    // the reads above.
                    SafeRead(() =>
                    {
                        kachel.SetAmpelGroupTime(signal.GroupIndex, safeResolution.GroupTime);
                        kachel.SetAmpelGroupRunning(signal.GroupIndex, true);
                        return true;
                    }, false);
                    TraceDecision($"write signal={signal.Name} group={signal.TileIndex}/{signal.GroupIndex} " +
                                  $"aspect={AspectLabel(aspect)} current={FormatSeconds(groupTime)} " +
                                  $"target={FormatSeconds(targetGroupTime)} set={FormatSeconds(safeResolution.GroupTime)}");
                    return written + 1;
                }

                // A grouped signal with no stable time for the aspect is not written at all; only
                // ungrouped signals use the path fallback below.
                if (signal.GroupIndex >= 0)
                {
                    return written;
                }

                // For ungrouped signals, the ampel phase that shows the aspect is looked up, and
                // its phase code is mapped back to an aspect to choose the path blocking value.
                if (TryFindGroupTimeForAspect(ampel, aspect, cycle, out var rawGroupTime, out var phaseIndex, out _))
                {
                    var mappedAspect = AspectFromAmpelPhase(ReadPhaseCode(ampel, phaseIndex, aspect));
                    if (TrySetPathSignal(segment, phaseIndex, AspectToPathBlocking(mappedAspect)))
                    {
                        written++;
                    }
                }
                else if (TrySetPathSignal(segment, aspect, AspectToPathBlocking(aspect)))
                {
                    // Some stock OMSI route signals have no normal traffic timing behind them.
                    // Keep a compatible fallback in that case; normal Ampel/Crossing signals
                    // take the phase path above so OMSI continues the real light timing.
                    written++;
                }
            }

            return written;
        }

        /// <summary>
        /// Decides what group time to write. Nothing is written while the group is in a transition.
        /// Otherwise the target is written directly, unless TryFindIntermediateGroupTime finds that
        /// an intermediate step has to come first.
        /// </summary>
        private GroupTimeResolution ResolveSafeGroupTime(OmsiMapKachel kachel, AmpelGroupKey group, float targetGroupTime, float cycle)
        {
            if (HasGroupTransition(kachel, group.GroupIndex, cycle))
            {
                return new GroupTimeResolution(false, targetGroupTime);
            }

            if (!TryFindIntermediateGroupTime(
                    kachel,
                    group.GroupIndex,
                    targetGroupTime,
                    cycle,
                    out var intermediateStep))
            {
                return new GroupTimeResolution(true, targetGroupTime);
            }

            return new GroupTimeResolution(true, intermediateStep.GroupTime);
        }

        /// <summary>
        /// Returns true with a step only when the group cannot jump straight from its current time
        /// to the target. It gathers transition candidates from each ampel whose aspect change is
        /// not allowed directly, and picks the first candidate the whole group may jump to. A group
        /// with no ampels, or a direct jump that is allowed, returns false.
        /// </summary>
        private bool TryFindIntermediateGroupTime(
            OmsiMapKachel kachel,
            int groupIndex,
            float targetGroupTime,
            float cycle,
            out GroupTimeCandidate step)
        {
            step = default;
            var ampels = ReadGroupAmpels(kachel, groupIndex);
            if (ampels.Length == 0)
            {
                return false;
            }

            // If the current time cannot be read, the target time stands in for it.
            var currentGroupTime = SafeRead(() => kachel.GetAmpelGroupTime(groupIndex), targetGroupTime);
            if (IsGroupJumpAllowed(ampels, currentGroupTime, targetGroupTime, cycle))
            {
                return false;
            }

            var candidates = new List<GroupTimeCandidate>();
            foreach (var ampel in ampels)
            {
                var currentPhase = ReadPhaseInfoAtGroupTime(ampel, currentGroupTime, cycle);
                var targetPhase = ReadPhaseInfoAtGroupTime(ampel, targetGroupTime, cycle);
                if (IsDirectAspectStepAllowed(currentPhase.Aspect, targetPhase.Aspect))
                {
                    continue;
                }

                if (TryBuildRequiredTransitionCandidate(ampel, currentPhase, targetPhase, cycle, 0f, out var candidate))
                {
                    candidates.Add(candidate);
                }
            }

            // Candidates are tried by priority, then by their distance from the current time
            // around the cycle; the first one the group may jump to is used.
            foreach (var candidate in candidates
                         .OrderBy(candidate => candidate.Priority)
                         .ThenBy(candidate => CycleDistance(currentGroupTime, candidate.GroupTime, cycle)))
            {
                if (IsGroupJumpAllowed(ampels, currentGroupTime, candidate.GroupTime, cycle))
                {
                    step = candidate;
                    return true;
                }
            }

            // When no candidate passes, it still returns true with a fallback candidate built from
            // the current group time and Red, so the caller writes that rather than the target.
            step = new GroupTimeCandidate(currentGroupTime, 0.5f, SignalAspect.Red, int.MaxValue);
            return true;
        }

    }
}
