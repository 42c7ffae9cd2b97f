/*
 * Drives the traffic-light groups of each loaded map tile in `kacheln`. It finds the phase an
 * ampel shows at a given group time by wrapping that time into the cycle and summing phase
 * durations. It checks that aspect changes follow the green, yellow, red, red-yellow order, and it
 * builds candidate group times that pass through the needed intermediate phase. It also starts and
 * stops groups, and for night operation it writes raw memory and path-group fields to switch
 * signals off. The values it overwrites are saved once per address or key in `nightAmpelStates`,
 * `nightRawGroupRunningStates` and `nightPathGroupStates`, so the Restore methods write back the
 * values from before the first forcing and then clear those dictionaries.
 */
using System.Runtime.InteropServices;
using OmsiHook;

namespace OmsiSmartPreference;

internal static partial class Program
{
    private sealed partial class TrafficLightController
    {
        /// <summary>
        /// Returns the group's ampels, or an empty array when the group index is out of range or
        /// the "ampeln" field reads as null, so callers can loop over the result without null
        /// checks.
        /// </summary>
        private static OmsiAmpel[] ReadGroupAmpels(OmsiMapKachel kachel, int groupIndex)
        {
            var groups = SafeReadArray(() => kachel.AmpelGroups);
            if (groupIndex < 0 || groupIndex >= groups.Length)
                return Array.Empty<OmsiAmpel>();

            return SafeReadField<OmsiAmpel[]>(groups[groupIndex], "ampeln") ?? Array.Empty<OmsiAmpel>();
        }

        /// <summary>
        /// Accepts a jump of group time only if every ampel either keeps its aspect or takes one
        /// legal step between the two times; one ampel going green straight to red rejects the
        /// whole jump. An empty ampel array gives true.
        /// </summary>
        private static bool IsGroupJumpAllowed(OmsiAmpel[] ampels, float currentGroupTime, float nextGroupTime, float cycle)
        {
            foreach (var ampel in ampels)
            {
                var current = ReadPhaseInfoAtGroupTime(ampel, currentGroupTime, cycle);
                var next = ReadPhaseInfoAtGroupTime(ampel, nextGroupTime, cycle);
                if (!IsDirectAspectStepAllowed(current.Aspect, next.Aspect))
                    return false;
            }

            return true;
        }

        private static bool HasGroupTransition(OmsiMapKachel kachel, int groupIndex, float cycle)
        {
            string ignored;
            return TryFindGroupTransition(kachel, groupIndex, cycle, out ignored);
        }

        /// <summary>
        /// Reports the first ampel whose phase at the group's current time is a transition aspect,
        /// and builds a diagnostic text with group, ampel name, phase index, aspect and group time.
        /// On false the reason is always the empty string, whether the group has no ampels or none
        /// of them is in transition.
        /// </summary>
        private static bool TryFindGroupTransition(OmsiMapKachel kachel, int groupIndex, float cycle, out string reason)
        {
            var ampels = ReadGroupAmpels(kachel, groupIndex);
            reason = "";
            if (ampels.Length == 0)
                return false;

            // An unreadable group time falls back to 0, so the phases are then judged at the start
            // of the cycle.
            var groupTime = SafeRead(() => kachel.GetAmpelGroupTime(groupIndex), 0f);
            foreach (var ampel in ampels)
            {
                var phase = ReadPhaseInfoAtGroupTime(ampel, groupTime, cycle);
                if (!IsTransitionAspect(phase.Aspect))
                    continue;

                var ampelName = SafeReadField<string>(ampel, "name") ?? "";
                reason = $"group={groupIndex} ampel=\"{ampelName}\" phaseIndex={phase.Index} " +
                    $"aspect={AspectLabel(phase.Aspect)} grouptime={FormatSeconds(groupTime)}";
                return true;
            }

            return false;
        }

        /// <summary>
        /// Checks each group in the signal's hold scope in turn and skips groups whose tile can't
        /// be resolved. The first group found in transition ends the search with its reason; if
        /// none is found, the reason is empty.
        /// </summary>
        private bool TryFindTransitionInHoldScope(CachedSignal targetSignal, out string reason)
        {
            reason = "";
            foreach (var group in GetHoldScopeGroups(targetSignal))
            {
                if (!TryReadGroupState(group, out var kachel, out var cycle))
                    continue;

                if (TryFindGroupTransition(kachel, group.GroupIndex, cycle, out reason))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Picks the phase to jump to so that the ampel passes through the required intermediate
        /// aspect instead of stepping straight from current to target. The priority is 0 for a
        /// yellow candidate, 1 for a red one and 2 for a red-yellow one. The search runs backwards
        /// from the target phase, so the nearest earlier matching phase is used. It returns false
        /// when the ampel has no phases, the target index is unknown (-1) or no matching phase
        /// exists.
        /// </summary>
        private static bool TryBuildRequiredTransitionCandidate(
                    OmsiAmpel ampel,
            PhaseInfo current,
            PhaseInfo target,
            float cycle,
            float offset,
            out GroupTimeCandidate candidate)
        {
            candidate = default;
            var phases = SafeReadField<OmsiAmpelPhase[]>(ampel, "phasen") ?? Array.Empty<OmsiAmpelPhase>();
            if (phases.Length == 0 || target.Index < 0)
                return false;

            // Leaving green needs a yellow phase first, which is the nearest yellow before the
            // target.
            if (current.Aspect == SignalAspect.Green && target.Aspect != SignalAspect.Green)
                return TryBuildPreviousAspectCandidate(phases, target.Index, SignalAspect.Yellow, cycle, offset, 0, out candidate);

            // From yellow, any target other than red first needs the nearest red phase before the
            // target.
            if (current.Aspect == SignalAspect.Yellow && target.Aspect != SignalAspect.Red)
                return TryBuildPreviousAspectCandidate(phases, target.Index, SignalAspect.Red, cycle, offset, 1, out candidate);

            // Red to green must go through red-yellow. A short red phase directly before that
            // red-yellow is preferred, because jumping there still shows red first.
            if (current.Aspect == SignalAspect.Red && target.Aspect == SignalAspect.Green)
            {
                if (!TryFindPreviousPhaseIndexByAspect(phases, target.Index, SignalAspect.RedYellow, out var redYellowIndex))
                    return false;

                var beforeRedYellow = PreviousPhaseIndex(phases, redYellowIndex);
                // Example with phases 0 Red 30 s, 1 Red 5 s, 2 RedYellow 2 s, 3 Green, current
                // index 0 and target 3: red-yellow is found at 2, and phase 1 is red, is not the
                // current phase and lasts 5 s (at most 8), so phase 1 becomes the candidate with
                // priority 1. If the current phase were 1, the red-yellow phase 2 with priority 2
                // would be used.
                if (beforeRedYellow >= 0 &&
                    beforeRedYellow != current.Index &&
                    AspectFromAmpelPhase(SafeReadField<byte>(phases[beforeRedYellow], "phase")) == SignalAspect.Red &&
                    Math.Max(0f, SafeReadField<float>(phases[beforeRedYellow], "time")) <= 8f)
                {
                    return TryBuildPhaseCandidate(phases, beforeRedYellow, cycle, offset, 1, out candidate);
                }

                return TryBuildPhaseCandidate(phases, redYellowIndex, cycle, offset, 2, out candidate);
            }

            // This point is reached for current Off or RedYellow, green to green, yellow to red,
            // and red to a non-green target. A green target still goes via red-yellow, a red
            // target via yellow, and any other target gives false.
            if (target.Aspect == SignalAspect.Green)
                return TryBuildPreviousAspectCandidate(phases, target.Index, SignalAspect.RedYellow, cycle, offset, 2, out candidate);

            return target.Aspect == SignalAspect.Red && TryBuildPreviousAspectCandidate(phases, target.Index, SignalAspect.Yellow, cycle, offset, 0, out candidate);
        }

        private static bool TryBuildPreviousAspectCandidate(OmsiAmpelPhase[] phases, int beforeIndex, SignalAspect aspect, float cycle, float offset, int priority, out GroupTimeCandidate candidate)
        {
            candidate = default;
            if (!TryFindPreviousPhaseIndexByAspect(phases, beforeIndex, aspect, out var phaseIndex))
                return false;

            return TryBuildPhaseCandidate(phases, phaseIndex, cycle, offset, priority, out candidate);
        }

        /// <summary>
        /// Walks backwards around the phase list, starting one before `beforeIndex` and wrapping,
        /// so every phase is visited once and `beforeIndex` itself comes last. Example: 4 phases
        /// and `beforeIndex` 1 visit indices 0, 3, 2, 1. Adding `phases.Length` before the modulo
        /// keeps the index non-negative.
        /// </summary>
        private static bool TryFindPreviousPhaseIndexByAspect(OmsiAmpelPhase[] phases, int beforeIndex, SignalAspect aspect, out int phaseIndex)
        {
            phaseIndex = -1;
            if (phases.Length == 0)
                return false;

            for (var step = 1; step <= phases.Length; step++)
            {
                var index = (beforeIndex - step + phases.Length) % phases.Length;
                if (AspectFromAmpelPhase(SafeReadField<byte>(phases[index], "phase")) != aspect)
                    continue;

                phaseIndex = index;
                return true;
            }

            return false;
        }

        /// <summary>
        /// The phase duration is clamped to be non-negative. Transition phases take their group
        /// time from `BuildGroupTimeForPhaseBoundary`, and other phases from
        /// `BuildGroupTimeForPhaseStart`, which also receives the duration. The candidate carries
        /// the time, duration, aspect and priority given by the caller.
        /// </summary>
        private static bool TryBuildPhaseCandidate(OmsiAmpelPhase[] phases, int phaseIndex, float cycle, float offset, int priority, out GroupTimeCandidate candidate)
        {
            candidate = default;
            if (phaseIndex < 0 || phaseIndex >= phases.Length)
                return false;

            var phaseDuration = Math.Max(0f, SafeReadField<float>(phases[phaseIndex], "time"));
            var aspect = AspectFromAmpelPhase(SafeReadField<byte>(phases[phaseIndex], "phase"));
            var groupTime = IsTransitionAspect(aspect)
                ? BuildGroupTimeForPhaseBoundary(phases, phaseIndex, cycle, offset)
                : BuildGroupTimeForPhaseStart(phases, phaseIndex, cycle, phaseDuration, offset);
            candidate = new GroupTimeCandidate(groupTime, phaseDuration, aspect, priority);
            return true;
        }

        /// <summary>
        /// Same lookup with no offset between group time and ampel time.
        /// </summary>
        private static PhaseInfo ReadPhaseInfoAtGroupTime(
            OmsiAmpel ampel,
            float groupTime,
            float cycle)
        {
            return ReadPhaseInfoAtGroupTime(ampel, groupTime, cycle, 0f);
        }

        /// <summary>
        /// Subtracts the offset, wraps the time into the cycle chosen by `ResolveCycle`, then adds
        /// up phase durations until the running end passes that time. Example: durations 10, 3, 20
        /// and cycle time 12 give elapsed 0 to 10 (12 is not below 10), then 10 to 13, so index 1
        /// is returned. A time beyond the sum of durations lands in the last phase through the
        /// last-index check. With no phases the result is index -1, Off.
        /// </summary>
        private static PhaseInfo ReadPhaseInfoAtGroupTime(
            OmsiAmpel ampel,
            float groupTime,
            float cycle,
            float offset)
        {
            var phases = SafeReadField<OmsiAmpelPhase[]>(ampel, "phasen") ?? Array.Empty<OmsiAmpelPhase>();
            if (phases.Length == 0)
                return new PhaseInfo(-1, SignalAspect.Off, 0f);

            var effectiveCycle = ResolveCycle(phases, cycle);
            var cycleTime = NormalizeCycleTime(groupTime - offset, effectiveCycle);
            var elapsed = 0f;
            for (var index = 0; index < phases.Length; index++)
            {
                var duration = Math.Max(0f, SafeReadField<float>(phases[index], "time"));
                var next = elapsed + duration;
                if (cycleTime < next || index == phases.Length - 1)
                {
                    var id = SafeReadField<byte>(phases[index], "phase");
                    return new PhaseInfo(index, AspectFromAmpelPhase(id), duration);
                }

                elapsed = next;
            }

            var lastIndex = phases.Length - 1;
            var lastId = SafeReadField<byte>(phases[lastIndex], "phase");
            return new PhaseInfo(lastIndex, AspectFromAmpelPhase(lastId), Math.Max(0f, SafeReadField<float>(phases[lastIndex], "time")));
        }

        /// <summary>
        /// Uses the live float "actPhase" field rounded to the nearest integer; `MathF.Round`
        /// rounds halves to even, so 2.5 gives 2. The index is -1 and the duration 0 because no
        /// position in the phase table is known here.
        /// </summary>
        private static PhaseInfo ReadCurrentPhaseInfo(OmsiAmpel ampel)
        {
            var idFloat = SafeReadField<float>(ampel, "actPhase");
            var id = (int)MathF.Round(idFloat);
            return new PhaseInfo(-1, AspectFromAmpelPhase(id), 0f);
        }

        /// <summary>
        /// The legal single steps are: any unchanged aspect, anything leaving Off, Green to Yellow,
        /// Yellow to Red, Red to RedYellow, and RedYellow to Green. Any other aspect, through the
        /// default arm, may not change at all.
        /// </summary>
        private static bool IsDirectAspectStepAllowed(SignalAspect current, SignalAspect next)
        {
            if (current == next)
                return true;

            return current switch
            {
                SignalAspect.Off => true,
                SignalAspect.Green => next == SignalAspect.Yellow,
                SignalAspect.Yellow => next == SignalAspect.Red,
                SignalAspect.Red => next == SignalAspect.RedYellow,
                SignalAspect.RedYellow => next is SignalAspect.Green or SignalAspect.RedYellow,
                _ => false
            };
        }

        /// <summary>
        /// Gives the forward distance along the cycle. Example: cycle 60, from 55 and to 5 give 5 -
        /// 55 = -50, which plus 60 is 10. A cycle of 0.001 or less counts as no cycle, and the
        /// plain absolute difference is used.
        /// </summary>
        private static float CycleDistance(float from, float to, float cycle)
        {
            if (cycle <= 0.001f)
                return Math.Abs(to - from);

            var distance = NormalizeCycleTime(to, cycle) - NormalizeCycleTime(from, cycle);
            if (distance < 0f)
                distance += cycle;
            return distance;
        }

        /// <summary>
        /// C# `%` keeps the sign of the dividend, so negative results are shifted up: -5 with cycle
        /// 60 gives -5, then 55. Without a cycle, negative times clamp to 0.
        /// </summary>
        private static float NormalizeCycleTime(float time, float cycle)
        {
            if (cycle <= 0.001f)
                return Math.Max(0f, time);

            var value = time % cycle;
            return value < 0f ? value + cycle : value;
        }

        /// <summary>
        /// Returns 1 when the group was not running before, otherwise 0.
        /// </summary>
        private int EnsureGroupRunning(AmpelGroupKey group)
        {
            return SetGroupRunning(group, true);
        }

        /// <summary>
        /// Starts every group on every loaded tile and counts only the groups whose running state
        /// actually changed. The trace line is written only when at least one changed.
        /// </summary>
        private int EnsureAllKachelGroupsRunning()
        {
            var changed = 0;
            for (var tileIndex = 0; tileIndex < kacheln.Length; tileIndex++)
            {
                var kachel = kacheln[tileIndex];
                if (kachel == null || kachel.IsNull)
                    continue;

                var groupCount = SafeRead(() => kachel.AmpelGroupCount, 0);
                for (var groupIndex = 0; groupIndex < groupCount; groupIndex++)
                {
                    changed += SetGroupRunning(new AmpelGroupKey(tileIndex, groupIndex), true);
                }
            }

            if (changed > 0)
                TraceDecision($"day-recover running=1 groups={changed}");

            return changed;
        }

        private int StopGroup(AmpelGroupKey group)
        {
            return SetGroupRunning(group, false);
        }

        /// <summary>
        /// Returns 1 when the running state read before the write differs from the requested one.
        /// The default read value is `!running`, so an unreadable state counts as a change. The
        /// result of the write itself is discarded, and an out-of-range tile or a null tile gives
        /// 0.
        /// </summary>
        private int SetGroupRunning(AmpelGroupKey group, bool running)
        {
            if (group.TileIndex < 0 || group.TileIndex >= kacheln.Length)
                return 0;

            var kachel = kacheln[group.TileIndex];
            if (kachel == null || kachel.IsNull)
                return 0;

            var wasRunning = SafeRead(() => kachel.GetAmpelGroupRunning(group.GroupIndex), !running);
            SafeRead(() =>
            {
                kachel.SetAmpelGroupRunning(group.GroupIndex, running);
                return true;
            }, false);

            return wasRunning == running ? 0 : 1;
        }

        /// <summary>
        /// Gets the raw memory object of the tile through `OmsiObjectMemoryProperty` and the
        /// group's address, then forces that group off. An address of 0 makes the raw step do
        /// nothing.
        /// </summary>
        private int ForceKachelAmpelGroupOff(OmsiMapKachel kachel, int groupIndex)
        {
            var memory = OmsiObjectMemoryProperty?.GetValue(kachel);
            var groupAddress = SafeRead(() => kachel.GetAmpelGroupAddress(groupIndex), 0);
            return ForceRawAmpelGroupOff(memory, groupAddress);
        }

        /// <summary>
        /// The group's blocking byte is saved only the first time its address is seen, so later
        /// calls keep the value from before the night. Then the pointer at offset 0 is followed to
        /// the ampel array, whose element count sits 4 bytes before the first element. A count
        /// outside 1 to 256 stops the loop, and the blocking write is then kept but not counted.
        /// Only ampels that really changed are counted.
        /// </summary>
        private int ForceRawAmpelGroupOff(object memory, int groupAddress)
        {
            if (memory == null || groupAddress == 0)
                return 0;

            var oldBlocking = ReadMemoryValue(memory, groupAddress + AmpelBlockingPhaseOffset, (byte)1);
            if (!nightRawGroupRunningStates.ContainsKey(groupAddress))
                nightRawGroupRunningStates[groupAddress] = oldBlocking;
            WriteMemoryValue(memory, groupAddress + AmpelBlockingPhaseOffset, (byte)0);

            var ampelHeaderAddress = ReadMemoryValue(memory, groupAddress + 0, 0);
            if (ampelHeaderAddress == 0)
                return 0;

            var ampelCount = ReadMemoryValue(memory, ampelHeaderAddress - 4, 0);
            if (ampelCount <= 0 || ampelCount > 256)
                return 0;

            var changed = 0;
            for (var index = 0; index < ampelCount; index++)
            {
                var ampelAddress = ampelHeaderAddress + index * AmpelStructStride;
                if (ForceRawAmpelOff(memory, ampelAddress))
                    changed++;
            }

            return changed;
        }

        /// <summary>
        /// Saves actPhase and the blocking byte once per ampel address, then writes actPhase -1,
        /// blocking 0 and clears both request fields. Returns true only if the ampel was not
        /// already at -1 with blocking 0, so forcing the same ampel again is not counted.
        /// </summary>
        private bool ForceRawAmpelOff(object memory, int ampelAddress)
        {
            if (memory == null || ampelAddress == 0)
                return false;

            var oldActPhase = ReadMemoryValue(memory, ampelAddress + AmpelActPhaseOffset, float.NaN);
            var oldBlocking = ReadMemoryValue(memory, ampelAddress + AmpelBlockingPhaseOffset, (byte)0);
            if (!nightAmpelStates.ContainsKey(ampelAddress))
                nightAmpelStates[ampelAddress] = new AmpelNightState(oldActPhase, oldBlocking);

            WriteMemoryValue(memory, ampelAddress + AmpelActPhaseOffset, -1f);
            WriteMemoryValue(memory, ampelAddress + AmpelBlockingPhaseOffset, (byte)0);
            WriteMemoryValue(memory, ampelAddress + AmpelRequestOffset, 0f);
            WriteMemoryValue(memory, ampelAddress + AmpelRequestFrameOffset, 0u);

            return !NearlyEqual(oldActPhase, -1f) || oldBlocking != 0;
        }

        /// <summary>
        /// Matching model names get their "TrafficLightPhase" script variable set to -1. Then the
        /// ampel group embedded in the object at `ComplMapObjAmpelGroupOffset` is forced off. An
        /// exception in that second step is discarded, and the count from the variable write is
        /// still returned.
        /// </summary>
        private int ForceObjectTrafficOff(OmsiComplMapObjInst obj)
        {
            if (obj == null || obj.IsNull)
                return 0;

            var changed = 0;
            var model = ReadObjectModelName(obj);
            if (IsSignalLikeModel(model) && TryWriteFloatVar(obj, "TrafficLightPhase", -1f))
                changed++;

            try
            {
                var complMapObj = obj.ComplMapObj;
                var memory = OmsiObjectMemoryProperty?.GetValue(complMapObj);
                var complMapObjAddress = GetObjectAddress(complMapObj);
                var ampelGroupAddress = complMapObjAddress == 0
                    ? 0
                    : complMapObjAddress + ComplMapObjAmpelGroupOffset;
                changed += ForceRawAmpelGroupOff(memory, ampelGroupAddress);
            }
            catch
            {
            }

            return changed;
        }

        /// <summary>
        /// Saves the path group's Ampel link and PlatzTest byte once per tile and path-group key,
        /// then writes Ampel -1 and PlatzTest 0. Returns 1 only if either value differed. An
        /// exception gives 0, and a state saved before the exception stays recorded.
        /// </summary>
        private int ForceNightPathGroupOpen(int tileIndex, int pathGroupIndex, OmsiPathGroup pathGroup)
        {
            if (pathGroup == null || pathGroup.IsNull)
                return 0;

            try
            {
                var key = new PathGroupKey(tileIndex, pathGroupIndex);
                if (!nightPathGroupStates.ContainsKey(key))
                {
                    nightPathGroupStates[key] = new PathGroupNightState(
                        pathGroup.Ampel,
                        SafeRead(() => pathGroup.PlatzTest, (byte)0));
                }

                var changed = pathGroup.Ampel != -1 ||
                    SafeRead(() => pathGroup.PlatzTest, (byte)0) != 0;
                pathGroup.Ampel = -1;
                pathGroup.PlatzTest = 0;
                return changed ? 1 : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Iterates over a snapshot of the saved states. Entries whose tile or path group can no
        /// longer be resolved are skipped, and they are still dropped by the final `Clear`.
        /// </summary>
        private void RestoreNightPathGroups()
        {
            foreach (var pair in nightPathGroupStates.ToArray())
            {
                var key = pair.Key;
                if (key.TileIndex < 0 || key.TileIndex >= kacheln.Length)
                    continue;

                var kachel = kacheln[key.TileIndex];
                if (kachel == null || kachel.IsNull)
                    continue;

                var pathGroups = SafeReadArray(() => kachel.PathGroups);
                if (key.PathGroupIndex < 0 || key.PathGroupIndex >= pathGroups.Length)
                    continue;

                try
                {
                    var pathGroup = pathGroups[key.PathGroupIndex];
                    if (pathGroup == null || pathGroup.IsNull)
                        continue;

                    pathGroup.Ampel = pair.Value.Ampel;
                    pathGroup.PlatzTest = pair.Value.PlatzTest;
                }
                catch
                {
                }
            }

            nightPathGroupStates.Clear();
        }

        /// <summary>
        /// For each segment that has an ampel, points its path group's Ampel field at the segment's
        /// ampel-group index. Segments with an invalid path-group id or a negative group are
        /// skipped. When several segments share one path group with different groups, each rewrite
        /// is counted and the last one stays.
        /// </summary>
        private int RelinkPathGroupsFromSegments()
        {
            var changedLinks = 0;
            for (var tileIndex = 0; tileIndex < kacheln.Length; tileIndex++)
            {
                var kachel = kacheln[tileIndex];
                if (kachel == null || kachel.IsNull)
                    continue;

                var pathGroups = SafeReadArray(() => kachel.PathGroups);
                var segments = SafeReadArray(() => kachel.PathSegments);
                for (var segmentIndex = 0; segmentIndex < segments.Length; segmentIndex++)
                {
                    var segment = segments[segmentIndex];
                    var ampelAddress = ReadAmpelAddress(segment);
                    if (ampelAddress == 0)
                        continue;

                    var segmentPathGroupId = SafeRead(() => segment.PathGroup, default);
                    var pathGroupId = segmentPathGroupId.pathGroup;
                    if (pathGroupId < 0 || pathGroupId >= pathGroups.Length)
                        continue;

                    var segmentAmpelGroup = SafeRead(() => segment.AmpelGroup, -1);
                    if (segmentAmpelGroup < 0)
                        continue;

                    var pathGroup = pathGroups[pathGroupId];
                    if (pathGroup == null || pathGroup.IsNull)
                        continue;

                    // The `int.MinValue` default can never equal a valid group index, so an
                    // unreadable link is always rewritten.
                    var currentPathGroupAmpel = SafeRead(() => pathGroup.Ampel, int.MinValue);
                    if (currentPathGroupAmpel == segmentAmpelGroup)
                        continue;

                    try
                    {
                        pathGroup.Ampel = segmentAmpelGroup;
                        changedLinks++;
                    }
                    catch
                    {
                    }
                }
            }

            return changedLinks;
        }

        /// <summary>
        /// Derives the blocking byte from the aspect the ampel shows at its act phase and writes it
        /// to all three blocking fields of the segment. Segments whose aspect is Off keep their
        /// blocking unchanged. Only AmpelBlocking and Blockiert are compared to decide whether to
        /// write.
        /// </summary>
        private int SynchronizePathBlockingFromSignals()
        {
            var changedPathGroups = 0;
            foreach (var kachel in kacheln)
            {
                if (kachel == null || kachel.IsNull)
                    continue;

                var segments = SafeReadArray(() => kachel.PathSegments);
                for (var segmentIndex = 0; segmentIndex < segments.Length; segmentIndex++)
                {
                    var segment = segments[segmentIndex];
                    if (ReadAmpelAddress(segment) == 0)
                        continue;

                    var ampel = SafeRead(() => segment.Ampel, default(OmsiAmpel));
                    // The act phase is read from the segment, and the ampel's own "actPhase" field
                    // is passed as the default.
                    var actPhase = SafeRead(() => segment.AmpelActPhase, SafeReadField<float>(ampel, "actPhase"));
                    var code = ReadPhaseCodeAtActPhase(ampel, actPhase);
                    var aspect = AspectFromAmpelPhase(code);
                    if (aspect == SignalAspect.Off)
                        continue;

                    var desired = (byte)AspectToPathBlocking(aspect);
                    try
                    {
                        if (segment.AmpelBlocking == desired && segment.Blockiert == desired)
                            continue;

                        segment.AmpelBlocking = desired;
                        segment.AmpelBlockingPhase = desired;
                        segment.Blockiert = desired;
                        changedPathGroups++;
                    }
                    catch
                    {
                    }
                }
            }

            return changedPathGroups;
        }

        /// <summary>
        /// Restarts a stopped group only when one of its ampels is in a transition aspect at the
        /// group's current time; stopped groups showing only steady aspects stay stopped. An
        /// unreadable running state defaults to true, so that group is left alone.
        /// </summary>
        private int ResumePausedTransitions()
        {
            var changed = 0;
            for (var tileIndex = 0; tileIndex < kacheln.Length; tileIndex++)
            {
                var kachel = kacheln[tileIndex];
                if (kachel == null || kachel.IsNull)
                    continue;

                var groupCount = SafeRead(() => kachel.AmpelGroupCount, 0);
                for (var groupIndex = 0; groupIndex < groupCount; groupIndex++)
                {
                    if (SafeRead(() => kachel.GetAmpelGroupRunning(groupIndex), true))
                        continue;

                    var cycle = SafeRead(() => kachel.GetAmpelGroupCycle(groupIndex), 0f);
                    if (!HasGroupTransition(kachel, groupIndex, cycle))
                        continue;

                    changed += SetGroupRunning(new AmpelGroupKey(tileIndex, groupIndex), true);
                }
            }

            return changed;
        }

        /// <summary>
        /// Writes the saved actPhase and blocking byte back to each recorded ampel address, then
        /// forgets all entries, including those for which no memory object was found.
        /// </summary>
        private void RestoreNightAmpels()
        {
            foreach (var pair in nightAmpelStates.ToArray())
            {
                if (TryFindMemoryForAddress(pair.Key, out var memory))
                {
                    WriteMemoryValue(memory, pair.Key + AmpelActPhaseOffset, pair.Value.ActPhase);
                    WriteMemoryValue(memory, pair.Key + AmpelBlockingPhaseOffset, pair.Value.BlockingPhase);
                }
            }

            nightAmpelStates.Clear();
        }

        /// <summary>
        /// Writes each saved group blocking byte back, then clears the record in the same way as
        /// for ampels.
        /// </summary>
        private void RestoreNightRawGroups()
        {
            foreach (var pair in nightRawGroupRunningStates.ToArray())
            {
                if (TryFindMemoryForAddress(pair.Key, out var memory))
                    WriteMemoryValue(memory, pair.Key + AmpelBlockingPhaseOffset, pair.Value);
            }

            nightRawGroupRunningStates.Clear();
        }

        private bool TryFindMemoryForAddress(int address, out object memory)
        {
            memory = null;
            if (address == 0)
                return false;

            foreach (var kachel in kacheln)
            {
                if (kachel == null || kachel.IsNull)
                    continue;

                var found = OmsiObjectMemoryProperty?.GetValue(kachel);
                if (found == null)
                    continue;

                memory = found;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Matches the model name case-insensitively against four substrings.
        /// </summary>
        private static bool IsSignalLikeModel(string model)
        {
            return model.Contains("semafor", StringComparison.OrdinalIgnoreCase) ||
                model.Contains("ampel", StringComparison.OrdinalIgnoreCase) ||
                model.Contains("traffic", StringComparison.OrdinalIgnoreCase) ||
                model.Contains("signal", StringComparison.OrdinalIgnoreCase);
        }

        private static bool NearlyEqual(float left, float right)
        {
            return Math.Abs(left - right) < 0.001f;
        }

        /// <summary>
        /// A signal may turn green unless another group in its hold scope has an ampel showing
        /// something other than red or off. The signal's own group is skipped, and a signal without
        /// a group key is always allowed.
        /// </summary>
        private bool CanEnterGreen(CachedSignal targetSignal)
        {
            if (!TryGetGroupKey(targetSignal, out var group))
                return true;

            foreach (var conflictGroup in GetHoldScopeGroups(targetSignal))
            {
                if (conflictGroup.Equals(group))
                    continue;

                if (GroupHasNonRedAspect(conflictGroup))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Uses the precomputed group list for the signal's parent when ParentId is non-zero and
        /// listed. Otherwise it uses just the signal's own group, or nothing when the signal has no
        /// group key.
        /// </summary>
        private IEnumerable<AmpelGroupKey> GetHoldScopeGroups(CachedSignal targetSignal)
        {
            if (targetSignal.ParentId != 0 && holdScopeGroupsByParent.TryGetValue(targetSignal.ParentId, out var groups))
                return groups;

            if (!TryGetGroupKey(targetSignal, out var group))
                return Array.Empty<AmpelGroupKey>();

            return new[] { group };
        }

        /// <summary>
        /// An unresolvable tile counts as no conflict. The first ampel showing green, yellow,
        /// red-yellow or any other non-red, non-off aspect at the group's current time returns
        /// true.
        /// </summary>
        private bool GroupHasNonRedAspect(AmpelGroupKey group)
        {
            if (!TryReadGroupState(group, out var kachel, out var cycle))
                return false;

            var ampels = ReadGroupAmpels(kachel, group.GroupIndex);
            var groupTime = SafeRead(() => kachel.GetAmpelGroupTime(group.GroupIndex), 0f);
            foreach (var ampel in ampels)
            {
                var phase = ReadPhaseInfoAtGroupTime(ampel, groupTime, cycle);
                if (phase.Aspect is SignalAspect.Red or SignalAspect.Off)
                    continue;

                return true;
            }

            return false;
        }

        /// <summary>
        /// The cycle defaults to 0 when it can't be read, and that 0 is passed on to the phase
        /// lookup as is.
        /// </summary>
        private bool TryReadGroupState(AmpelGroupKey group, out OmsiMapKachel kachel, out float cycle)
        {
            kachel = null;
            cycle = 0f;
            if (group.TileIndex < 0 || group.TileIndex >= kacheln.Length)
                return false;

            var currentKachel = kacheln[group.TileIndex];
            if (currentKachel == null || currentKachel.IsNull)
                return false;

            cycle = SafeRead(() => currentKachel.GetAmpelGroupCycle(group.GroupIndex), 0f);
            kachel = currentKachel;
            return true;
        }

        /// <summary>
        /// The first segment whose ampel address matches the signal decides the aspect. If the
        /// signal has a group and its time reads as a finite number, the aspect comes from the
        /// phase table at that time. Otherwise the live act phase is decoded, and the NaN default
        /// marks the group time as unreadable.
        /// </summary>
        private bool TryReadCurrentAspect(CachedSignal signal, out SignalAspect aspect)
        {
            aspect = SignalAspect.Off;
            if (signal.TileIndex < 0 || signal.TileIndex >= kacheln.Length)
                return false;

            var kachel = kacheln[signal.TileIndex];
            if (kachel == null || kachel.IsNull)
                return false;

            var groupTime = signal.GroupIndex >= 0
                ? SafeRead(() => kachel.GetAmpelGroupTime(signal.GroupIndex), float.NaN)
                : float.NaN;
            var cycle = signal.GroupIndex >= 0
                ? SafeRead(() => kachel.GetAmpelGroupCycle(signal.GroupIndex), 0f)
                : 0f;

            foreach (var segment in signal.Segments)
            {
                if (segment == null || segment.IsNull)
                    continue;

                var ampelAddress = ReadAmpelAddress(segment);
                if (!signal.Matches(ampelAddress))
                    continue;

                var ampel = SafeRead(() => segment.Ampel, default(OmsiAmpel));
                if (signal.GroupIndex >= 0 && IsFinite(groupTime))
                {
                    aspect = ReadPhaseInfoAtGroupTime(ampel, groupTime, cycle).Aspect;
                    return true;
                }

                var actPhase = SafeRead(() => segment.AmpelActPhase, SafeReadField<float>(ampel, "actPhase"));
                var code = ReadPhaseCodeAtActPhase(ampel, actPhase);
                aspect = AspectFromAmpelPhase(code);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Joins bus key, box key and movement name with "|" into one context string.
        /// </summary>
        private static string BuildRequestTargetContext(ActivePreferenceRequest request)
        {
            return string.Join("|", new[]
            {
                request.BusKey,
                request.Box.Key,
                request.Movement.ToString()
            });
        }

        /// <summary>
        /// Combines the signal key, the aspect's enum name and the context, separated by "|".
        /// </summary>
        private static string BuildTargetKey(CachedSignal signal, SignalAspect aspect, string context)
        {
            return signal.Key + "|" + aspect + "|" + context;
        }
    }

}
