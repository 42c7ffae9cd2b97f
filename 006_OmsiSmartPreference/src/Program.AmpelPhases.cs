using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using OmsiHook;

namespace OmsiSmartPreference;

internal static partial class Program
{
    /// <summary>
    /// Traffic-light override that runs on the main thread through OmsiHook.
    /// </summary>
    private sealed partial class TrafficLightController
    {
        /// <summary>
        /// Identifies a cached signal by tile and group only, so large maps can be scanned once
        /// and reused even through as the map loads and unloads surrounding tiles.
        /// </summary>
        private readonly record struct AmpelGroupKey(int TileIndex, int GroupIndex);

        /// <summary>
        /// Holds whether a group time should be written and the group time to write.
        /// </summary>
        private readonly record struct GroupTimeResolution(bool ShouldWrite, float GroupTime);

        /// <summary>
        /// Holds a group-time candidate while grouped lanes are merged.
        /// </summary>
        private readonly partial record struct GroupTimeCandidate(
            float GroupTime,
            float Duration,
            SignalAspect Aspect,
            int Priority);

        /// <summary>
        /// Finds the traffic-light group key.
        /// </summary>
        /// <param name="signal">The signal to inspect.</param>
        /// <param name="key">The grouped traffic-light controller key.</param>
        /// <returns>True on success; otherwise false.</returns>
        private static bool TryGetGroupKey(CachedSignal signal, out AmpelGroupKey key)
        {
            key = default;
            // Negative tile or group indices mean the signal belongs to no group. The key is valid
            // only when true is returned, since its default of tile 0, group 0 is a real position.
            if (signal.TileIndex < 0 || signal.GroupIndex < 0)
            {
                return false;
            }

            key = new AmpelGroupKey(signal.TileIndex, signal.GroupIndex);
            return true;
        }

        /// <summary>
        /// Sets the path signal.
        /// </summary>
        /// <param name="segment">The path segment containing the traffic signal.</param>
        /// <param name="phaseIndex">The target traffic-signal phase index.</param>
        /// <param name="blocking">The blocking value to write.</param>
        /// <returns>True on success; otherwise false.</returns>
        private static bool TrySetPathSignal(OmsiPathSegment segment, int phaseIndex, int blocking)
        {
            // A failure part-way leaves the earlier fields written. False does not mean the
            // segment is unchanged.
            try
            {
                segment.AmpelActPhase = phaseIndex;
                // Blocking is stored as a byte in three fields, so keep it within 0..255.
                segment.AmpelBlocking = (byte)blocking;
                segment.AmpelBlockingPhase = (byte)blocking;
                segment.Blockiert = (byte)blocking;
                segment.Anforderung = false;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Clears the blocking flags to open the path.
        /// </summary>
        /// <param name="segment">The path whose blocking flags are cleared.</param>
        /// <returns>True on success; otherwise false.</returns>
        private static bool TrySetPathOpen(OmsiPathSegment segment)
        {
            try
            {
                segment.AmpelBlocking = 0;
                segment.AmpelBlockingPhase = 0;
                segment.Blockiert = 0;
                segment.Anforderung = false;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Clears all blocking/request flags that can hold an individual lane.
        /// </summary>
        /// <param name="segment">The lane to open.</param>
        /// <returns>True when any unexpected blocking/request state had to be cleared.</returns>
        private static bool ForcePathOpen(OmsiPathSegment segment)
        {
            // Each field sits in its own try, so one failing accessor does not stop the others
            // from being cleared. The result is true only when some field was set before it was
            // cleared.
            bool repaired = false;
            try
            {
                if (segment.Blockiert != 0)
                {
                    repaired = true;
                }
                segment.Blockiert = 0;
            }
            catch
            {
                // Fall back to the per-lane AmpelBlocking fields below.
            }

            try
            {
                if (segment.CrossingProblem)
                {
                    repaired = true;
                }
                segment.CrossingProblem = false;
            }
            catch
            {
                // Fall back to the per-lane AmpelBlocking fields below.
            }

            try
            {
                // AmpelBlocking is only read and cleared when its pointer is non-zero. A lane
                // without that state never counts towards the result here.
                if (segment.AmpelBlockingPtr != 0)
                {
                    if (segment.AmpelBlocking != 0)
                    {
                        repaired = true;
                    }
                    segment.AmpelBlocking = 0;
                }
            }
            catch
            {
                // Some lanes may not expose the two-pointer traffic-light state.
            }

            try
            {
                if (segment.Anforderung)
                {
                    repaired = true;
                }
                segment.Anforderung = false;
            }
            catch
            {
                // The request flag is only a secondary blocking cue.
            }

            return repaired;
        }

        /// <summary>
        /// Reads the memory value.
        /// </summary>
        /// <typeparam name="T">The unmanaged value type read from memory.</typeparam>
        /// <param name="memory">The writable process memory accessor.</param>
        /// <param name="address">The game memory address.</param>
        /// <param name="fallback">The fallback value when the read fails.</param>
        /// <returns>The read result.</returns>
        private static T ReadMemoryValue<T>(object? memory, int address, T fallback) where T : unmanaged
        {
            // An address of 0 is treated as unset, and no read is attempted.
            if (memory is null || address == 0)
            {
                return fallback;
            }

            try
            {
                // When no matching ReadMemory<T>(int) exists, raw stays null and the fallback is
                // returned. So does a result of any other type.
                object? raw = FindGenericMemoryMethod(memory, "ReadMemory", 1)
                    ?.MakeGenericMethod(typeof(T))
                    .Invoke(memory, new object[] { address });
                return raw is T value ? value : fallback;
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Writes the memory value.
        /// </summary>
        /// <typeparam name="T">The unmanaged value type written to memory.</typeparam>
        /// <param name="memory">The writable process memory accessor.</param>
        /// <param name="address">The game memory address.</param>
        /// <param name="value">The raw value to write.</param>
        /// <returns>True on success; otherwise false.</returns>
        private static bool WriteMemoryValue<T>(object? memory, int address, T value) where T : unmanaged
        {
            if (memory is null || address == 0)
            {
                return false;
            }

            try
            {
                MethodInfo? method = FindGenericMemoryMethod(memory, "WriteMemory", 2);
                method?.MakeGenericMethod(typeof(T)).Invoke(memory, new object[] { address, value });
                // This is false when the accessor has no matching WriteMemory method, even though
                // no exception occurred.
                return method is not null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Finds the generic memory method.
        /// </summary>
        /// <param name="memory">The writable process memory accessor.</param>
        /// <param name="name">The accessor method name.</param>
        /// <param name="parameterCount">The expected parameter count.</param>
        /// <returns>The controller method; otherwise null.</returns>
        private static MethodInfo? FindGenericMemoryMethod(object memory, string name, int parameterCount)
        {
            // Methods are matched by name, by being a generic definition, by parameter count and
            // by an int first parameter. Non-public methods are included. If several qualify, the
            // first in reflection order is used, and null is returned when none does.
            return memory.GetType()
                .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(method =>
                    method.Name.Equals(name, StringComparison.Ordinal) &&
                    method.IsGenericMethodDefinition &&
                    method.GetParameters().Length == parameterCount &&
                    method.GetParameters()[0].ParameterType == typeof(int));
        }

        /// <summary>
        /// Sets the path signal.
        /// </summary>
        /// <param name="segment">The path segment containing the traffic signal.</param>
        /// <param name="aspect">The traffic-light phase group to prefer.</param>
        /// <param name="blocking">The blocking value to write.</param>
        /// <returns>True on success; otherwise false.</returns>
        private static bool TrySetPathSignal(OmsiPathSegment segment, SignalAspect aspect, int blocking)
        {
            try
            {
                OmsiAmpel ampel = SafeRead(() => segment.Ampel, default(OmsiAmpel));
                int phaseIndex = FindPhaseIndexForAspect(ampel, aspect);
                return TrySetPathSignal(segment, phaseIndex, blocking);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Finds the apply night yellow.
        /// </summary>
        /// <param name="ampel">The traffic-light object.</param>
        /// <returns>The result of this helper.</returns>
        private static int FindNightYellowPhaseIndex(OmsiAmpel ampel)
        {
            // The first Yellow phase in list order wins, and -1 means there is none.
            return FindFirstPhaseIndexByAspect(ampel, SignalAspect.Yellow);
        }

        /// <summary>
        /// Finds the first phase index showing the requested aspect.
        /// </summary>
        /// <param name="ampel">The traffic-light object.</param>
        /// <param name="aspect">The requested aspect.</param>
        /// <returns>The result of this helper.</returns>
        private static int FindFirstPhaseIndexByAspect(OmsiAmpel ampel, SignalAspect aspect)
        {
            OmsiAmpelPhase[] phases = SafeReadField<OmsiAmpelPhase[]>(ampel, "phasen") ?? Array.Empty<OmsiAmpelPhase>();
            for (int i = 0; i < phases.Length; i++)
            {
                if (AspectFromAmpelPhase(SafeReadField<byte>(phases[i], "phase")) == aspect)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Finds the apply night dark.
        /// </summary>
        /// <param name="ampel">The traffic-light object.</param>
        /// <returns>The result of this helper.</returns>
        private static int FindNightDarkPhaseIndex(OmsiAmpel ampel)
        {
            OmsiAmpelPhase[] phases = SafeReadField<OmsiAmpelPhase[]>(ampel, "phasen") ?? Array.Empty<OmsiAmpelPhase>();
            for (int i = 0; i < phases.Length; i++)
            {
                // Codes above 11 are the ones AspectFromAmpelPhase maps to Off, so the first dark
                // phase in list order is chosen. It returns -1 when there is none.
                if (SafeReadField<byte>(phases[i], "phase") > 11)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Reads traffic-light phase codes from the phase at the current actPhase.
        /// </summary>
        private static int ReadPhaseCodeAtActPhase(OmsiAmpel ampel, float actPhase)
        {
            return (int)MathF.Round(actPhase);
        }

        /// <summary>
        /// Finds the earliest non-jumping group position for the requested aspect.
        /// </summary>
        /// <param name="ampel">The traffic-light object containing the phase configuration.</param>
        /// <param name="aspect">The requested aspect.</param>
        /// <param name="cycle">The traffic-light cycle length.</param>
        /// <param name="currentGroupTime">The current group time.</param>
        private static bool TryFindStableGroupTimeForAspect(
            OmsiAmpel ampel,
            SignalAspect aspect,
            float cycle,
            float currentGroupTime,
            out float groupTime,
            out int phaseIndex,
            out int phaseCode)
        {
            groupTime = 0f;
            phaseIndex = -1;
            phaseCode = -1;
            OmsiAmpelPhase[] phases = SafeReadField<OmsiAmpelPhase[]>(ampel, "phasen") ?? Array.Empty<OmsiAmpelPhase>();
            float bestDistance = float.MaxValue;
            // Every phase showing the aspect is a candidate, and the one closest to the current
            // group time by CycleDistance wins. On a tie the earlier phase is kept, because only a
            // strictly smaller distance replaces it.
            for (int i = 0; i < phases.Length; i++)
            {
                byte nativeCode = SafeReadField<byte>(phases[i], "phase");
                if (AspectFromAmpelPhase(nativeCode) != aspect)
                {
                    continue;
                }

                float duration = Math.Max(0f, SafeReadField<float>(phases[i], "time"));
                float candidate = BuildGroupTimeForPhaseStart(phases, i, cycle, duration);
                float distance = CycleDistance(currentGroupTime, candidate, ResolveCycle(phases, cycle));
                if (distance >= bestDistance)
                {
                    continue;
                }

                bestDistance = distance;
                phaseCode = nativeCode;
                groupTime = candidate;
                phaseIndex = i;
            }

            // When no phase shows the aspect, false is returned with groupTime 0 and an index and
            // code of -1.
            return phaseIndex >= 0;
        }

        /// <summary>
        /// Finds a stable group_time for the currently displayed phase.
        /// </summary>
        private static bool TryFindCurrentStableGroupTime(
            OmsiAmpel ampel,
            PhaseInfo currentPhase,
            float cycle,
            out float groupTime)
        {
            groupTime = 0f;
            OmsiAmpelPhase[] phases = SafeReadField<OmsiAmpelPhase[]>(ampel, "phasen") ?? Array.Empty<OmsiAmpelPhase>();
            // An unknown current phase (-1) or an index past the list gives false with groupTime
            // 0.
            if (currentPhase.Index < 0 || currentPhase.Index >= phases.Length)
            {
                return false;
            }

            float duration = Math.Max(0f, SafeReadField<float>(phases[currentPhase.Index], "time"));
            groupTime = BuildGroupTimeForPhaseStart(phases, currentPhase.Index, cycle, duration);
            return true;
        }

        /// <summary>
        /// Finds the group time for the requested aspect phase.
        /// </summary>
        /// <param name="ampel">The traffic-light object containing the phase configuration.</param>
        /// <param name="aspect">The requested aspect.</param>
        /// <param name="cycle">The traffic-light cycle length.</param>
        private static bool TryFindGroupTimeForAspect(
            OmsiAmpel ampel,
            SignalAspect aspect,
            float cycle,
            out float groupTime,
            out int phaseIndex,
            out int phaseCode)
        {
            groupTime = 0f;
            phaseIndex = -1;
            phaseCode = -1;
            OmsiAmpelPhase[] phases = SafeReadField<OmsiAmpelPhase[]>(ampel, "phasen") ?? Array.Empty<OmsiAmpelPhase>();
            for (int i = 0; i < phases.Length; i++)
            {
                byte nativeCode = SafeReadField<byte>(phases[i], "phase");
                if (AspectFromAmpelPhase(nativeCode) != aspect)
                {
                    continue;
                }

                // Only the first phase showing the aspect is used. The index, code and duration
                // reported are those of the transition start, which may be a RedYellow, Yellow or
                // Red phase rather than the requested aspect.
                int startIndex = FindTransitionStartIndex(phases, i, aspect);
                phaseCode = SafeReadField<byte>(phases[startIndex], "phase");
                float duration = Math.Max(0f, SafeReadField<float>(phases[startIndex], "time"));
                groupTime = BuildGroupTimeForPhaseStart(phases, startIndex, cycle, duration);
                phaseIndex = startIndex;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Moves a pass phase to the preceding red/yellow transition.
        /// </summary>
        private static int FindTransitionStartIndex(OmsiAmpelPhase[] phases, int stableIndex, SignalAspect targetAspect)
        {
            // An empty list has no neighbours, so the index is returned unchanged.
            if (phases.Length == 0)
            {
                return stableIndex;
            }

            int start = stableIndex;
            // For green, the time moves back to the start of the red-to-green run. With phases Red
            // 30, Red 2, RedYellow 1 and Green 20, green at index 3 moves to RedYellow at 2, then
            // to the 2 s Red at 1. The 30 s Red stays out because it is longer than 8 s.
            if (targetAspect == SignalAspect.Green)
            {
                int previous = PreviousPhaseIndex(phases, start);
                if (previous >= 0 &&
                    AspectFromAmpelPhase(SafeReadField<byte>(phases[previous], "phase")) == SignalAspect.RedYellow)
                {
                    start = previous;
                    previous = PreviousPhaseIndex(phases, start);
                }

                // This red check runs whether or not a RedYellow was found. Without one, a short
                // Red just before green becomes the start.
                if (previous >= 0 &&
                    AspectFromAmpelPhase(SafeReadField<byte>(phases[previous], "phase")) == SignalAspect.Red &&
                    Math.Max(0f, SafeReadField<float>(phases[previous], "time")) <= 8f)
                {
                    start = previous;
                }
            }
            else if (targetAspect == SignalAspect.Red)
            {
                // For red, only one preceding Yellow is taken in. Other aspects keep their own
                // index.
                int previous = PreviousPhaseIndex(phases, start);
                if (previous >= 0 &&
                    AspectFromAmpelPhase(SafeReadField<byte>(phases[previous], "phase")) == SignalAspect.Yellow)
                {
                    start = previous;
                }
            }

            return start;
        }

        /// <summary>
        /// Gets the previous ring index in a cyclic traffic-light phase list.
        /// </summary>
        private static int PreviousPhaseIndex(OmsiAmpelPhase[] phases, int index)
        {
            // The phase list is treated as a ring. With 4 phases, the phase before index 0 is 3.
            // An empty list gives -1, which callers test before indexing.
            return phases.Length == 0 ? -1 : (index - 1 + phases.Length) % phases.Length;
        }

        /// <summary>
        /// Reads the phase code at the phase index.
        /// </summary>
        /// <param name="ampel">The traffic-light object.</param>
        /// <param name="phaseIndex">The target traffic-signal phase index.</param>
        /// <param name="fallbackAspect">The fallback aspect when the native phase cannot be read.</param>
        private static int ReadPhaseCode(OmsiAmpel ampel, int phaseIndex, SignalAspect fallbackAspect)
        {
            OmsiAmpelPhase[] phases = SafeReadField<OmsiAmpelPhase[]>(ampel, "phasen") ?? Array.Empty<OmsiAmpelPhase>();
            if (phaseIndex >= 0 && phaseIndex < phases.Length)
            {
                return SafeReadField<byte>(phases[phaseIndex], "phase");
            }

            // Each fallback is the lowest code in its aspect's range, so it maps back to the same
            // aspect. 12 lies outside every range and reads as Off.
            return fallbackAspect switch
            {
                SignalAspect.Green => 6,
                SignalAspect.RedYellow => 3,
                SignalAspect.Yellow => 9,
                SignalAspect.Red => 0,
                _ => 12
            };
        }

        /// <summary>
        /// Builds the group time for stable phase transition.
        /// </summary>
        private static float BuildGroupTimeForPhaseStart(
            OmsiAmpelPhase[] phases,
            int phaseIndex,
            float cycle,
            float phaseDuration)
        {
            // The start is placed slightly inside the phase instead of exactly on its boundary.
            // For phase times 20, 3, 30 and 4 with no usable cycle, index 2 starts at 23. The
            // cycle is their sum, 57, and the 30 s phase adds clamp(3, 0.05, 0.25) = 0.25, giving
            // 23.25.
            float groupTime = BuildGroupTimeForPhaseBoundary(phases, phaseIndex, cycle);
            cycle = ResolveCycle(phases, cycle);
            if (cycle > 0.001f)
            {
                groupTime %= cycle;
            }

            // The offset is 10 % of the phase duration, held between 0.05 and 0.25. A 1 s phase
            // gets 0.1, a 0.3 s phase 0.05 and a 10 s phase 0.25. A zero or negative duration gets
            // 0.05.
            float offset = phaseDuration <= 0.001f
                ? 0.05f
                : Math.Clamp(phaseDuration * 0.10f, 0.05f, 0.25f);
            float safeGroupTime = Math.Max(0f, groupTime + offset);
            // The offset can push a time that sits near the end past the cycle. With a cycle of
            // 50, a boundary at 49.9 plus 0.25 gives 50.15, which wraps to 0.15.
            if (cycle > 0.001f && safeGroupTime >= cycle)
            {
                safeGroupTime %= cycle;
            }

            return safeGroupTime;
        }

        /// <summary>
        /// Builds the group time for the configured phase sequence and signal-group offset.
        /// </summary>
        private static float BuildGroupTimeForPhaseStart(
            OmsiAmpelPhase[] phases,
            int phaseIndex,
            float cycle,
            float phaseDuration,
            float offset)
        {
            float safeCycle = ResolveCycle(phases, cycle);
            float start = BuildGroupTimeForPhaseBoundary(phases, phaseIndex, safeCycle, offset);
            float phaseOffset = phaseDuration <= 0.001f
                ? 0.05f
                : Math.Clamp(phaseDuration * 0.10f, 0.05f, 0.25f);
            // The negated test also catches a NaN cycle. When there is no usable cycle and no
            // phase time to sum, the time is only kept non-negative.
            return !(safeCycle > 0.001f)
                ? Math.Max(0f, start + phaseOffset)
                : NormalizeCycleTime(start + phaseOffset, safeCycle);
        }

        /// <summary>
        /// Builds the raw group time for entering a phase without adding the stable visual delta.
        /// </summary>
        private static float BuildGroupTimeForPhaseBoundary(OmsiAmpelPhase[] phases, int phaseIndex, float cycle)
        {
            float groupTime = 0f;
            // This sums the times of the phases before the index, with negative times counted as
            // 0. Index 0 or below gives 0, and an index past the end sums every phase. Phases 20,
            // 3, 30 and 4 at index 2 give 23.
            for (int i = 0; i < phaseIndex && i < phases.Length; i++)
            {
                groupTime += Math.Max(0f, SafeReadField<float>(phases[i], "time"));
            }

            cycle = ResolveCycle(phases, cycle);
            // An explicit cycle shorter than the phase sum wraps the result into [0, cycle).
            if (cycle > 0.001f)
            {
                groupTime %= cycle;
            }

            return Math.Max(0f, groupTime);
        }

        /// <summary>
        /// Builds the group time for the configured phase sequence and signal-group offset.
        /// </summary>
        private static float BuildGroupTimeForPhaseBoundary(
            OmsiAmpelPhase[] phases,
            int phaseIndex,
            float cycle,
            float offset)
        {
            float safeCycle = ResolveCycle(phases, cycle);
            float groupTime = BuildGroupTimeForPhaseBoundary(phases, phaseIndex, safeCycle) + offset;
            return !(safeCycle > 0.001f)
                ? Math.Max(0f, groupTime)
                : NormalizeCycleTime(groupTime, safeCycle);
        }

        /// <summary>
        /// Infers the constant group_time-to-sequence-position offset from a real timer crossing.
        /// </summary>
        private static float EstimateAmpelGroupTimeOffset(OmsiAmpel ampel, float currentGroupTime, float cycle)
        {
            OmsiAmpelPhase[] phases = SafeReadField<OmsiAmpelPhase[]>(ampel, "phasen") ?? Array.Empty<OmsiAmpelPhase>();
            float safeCycle = ResolveCycle(phases, cycle);
            // No phases or no usable cycle gives an offset of 0. So does an unknown current phase,
            // below.
            if (phases.Length == 0 || safeCycle <= 0.001f)
            {
                return 0f;
            }

            PhaseInfo currentPhase = ReadCurrentPhaseInfo(ampel);
            if (currentPhase.Index < 0 || currentPhase.Index >= phases.Length)
            {
                return 0f;
            }

            // The offset is the current group time minus the start of the current phase in the
            // sequence. With phases 20, 3, 30 and 4, a current phase at index 1 and a group time
            // of 30, the result is 30 - 20 = 10.
            float sequenceBoundary = BuildGroupTimeForPhaseBoundary(phases, currentPhase.Index, safeCycle);
            return NormalizeCycleTime(currentGroupTime - sequenceBoundary, safeCycle);
        }

        /// <summary>
        /// Resolves the cycle value.
        /// </summary>
        /// <param name="phases">The traffic-light phase list.</param>
        /// <param name="cycle">The traffic-light cycle length.</param>
        private static float ResolveCycle(OmsiAmpelPhase[] phases, float cycle)
        {
            // A zero, negative or NaN cycle falls back to the sum of the phase times. With no
            // phases that sum is 0, and callers then skip the modulo.
            return cycle > 0.001f ? cycle : SumPhaseTimes(phases);
        }

        /// <summary>
        /// Sums the phase time.
        /// </summary>
        /// <param name="phases">The traffic-light phase list.</param>
        private static float SumPhaseTimes(OmsiAmpelPhase[] phases)
        {
            float total = 0f;
            foreach (OmsiAmpelPhase phase in phases)
            {
                total += Math.Max(0f, SafeReadField<float>(phase, "time"));
            }

            return total;
        }

        /// <summary>
        /// Finds the phase index for requested aspect.
        /// </summary>
        /// <param name="ampel">The traffic-light object.</param>
        /// <param name="aspect">The requested aspect.</param>
        private static int FindPhaseIndexForAspect(OmsiAmpel ampel, SignalAspect aspect)
        {
            int preferredPhaseCode = aspect switch
            {
                SignalAspect.Green => 6,
                SignalAspect.RedYellow => 3,
                SignalAspect.Yellow => 9,
                SignalAspect.Red => 0,
                SignalAspect.Off => 12,
                _ => 12
            };

            OmsiAmpelPhase[] phases = SafeReadField<OmsiAmpelPhase[]>(ampel, "phasen") ?? Array.Empty<OmsiAmpelPhase>();
            // The first phase in list order showing the aspect is returned.
            for (int i = 0; i < phases.Length; i++)
            {
                if (AspectFromAmpelPhase(SafeReadField<byte>(phases[i], "phase")) == aspect)
                {
                    return i;
                }
            }

            return preferredPhaseCode;
        }

        /// <summary>
        /// Maps a native traffic-light phase code to its displayed aspect.
        /// </summary>
        /// <param name="phase">The native phase code.</param>
        private static SignalAspect AspectFromAmpelPhase(int phase)
        {
            // Each aspect covers three codes: 7 is Green and 10 is Yellow. Negative codes and
            // codes from 12 up are Off.
            return phase switch
            {
                >= 0 and <= 2 => SignalAspect.Red,
                >= 3 and <= 5 => SignalAspect.RedYellow,
                >= 6 and <= 8 => SignalAspect.Green,
                >= 9 and <= 11 => SignalAspect.Yellow,
                _ => SignalAspect.Off
            };
        }

        /// <summary>
        /// Returns whether the phase represents a transition between stable aspects.
        /// </summary>
        private static bool IsTransitionAspect(SignalAspect aspect)
        {
            return aspect is SignalAspect.RedYellow or SignalAspect.Yellow;
        }

        /// <summary>
        /// Describes the group state.
        /// </summary>
        /// <param name="signal">The signal to describe.</param>
        private string DescribeGroupState(CachedSignal signal)
        {
            string local = signal.CrossingLocalIndex >= 0
                ? signal.CrossingLocalIndex.ToString(CultureInfo.InvariantCulture)
                : "-";
            string name = string.IsNullOrWhiteSpace(signal.Name) ? "-" : signal.Name;
            // The tile index is checked before kacheln is indexed. An out-of-range tile, a null
            // tile and a negative group all produce the same line of dashes.
            if (signal.TileIndex < 0 || signal.TileIndex >= kacheln.Length)
            {
                return $"local={local} tile={signal.TileIndex} group={signal.GroupIndex} time=- cycle=- running=- phase=- name=\"{name}\"";
            }

            OmsiMapKachel tile = kacheln[signal.TileIndex];
            if (tile is null || ((OmsiObject)tile).IsNull || signal.GroupIndex < 0)
            {
                return $"local={local} tile={signal.TileIndex} group={signal.GroupIndex} time=- cycle=- running=- phase=- name=\"{name}\"";
            }

            // NaN fallbacks make FormatSeconds print "-", so a failed read is not shown as 0 s.
            float time = SafeRead(() => tile.GetAmpelGroupTime(signal.GroupIndex), float.NaN);
            float cycle = SafeRead(() => tile.GetAmpelGroupCycle(signal.GroupIndex), float.NaN);
            // A failed read of the running flag is reported as stopped.
            bool running = SafeRead(() => tile.GetAmpelGroupRunning(signal.GroupIndex), false);
            string phase = DescribeCurrentPhase(tile, signal);
            string mode = running ? "normal" : "stopped";
            return $"local={local} tile={signal.TileIndex} group={signal.GroupIndex} time={FormatSeconds(time)} cycle={FormatSeconds(cycle)} running={(running ? "1" : "0")} mode={mode} phase={phase} name=\"{name}\"";
        }

        /// <summary>
        /// Describes the current phase.
        /// </summary>
        /// <param name="tile">The map tile containing the traffic-light group.</param>
        /// <param name="signal">The signal to inspect.</param>
        private static string DescribeCurrentPhase(OmsiMapKachel tile, CachedSignal signal)
        {
            foreach (OmsiPathSegment segment in signal.Segments)
            {
                // Only the first segment whose traffic-light address matches the signal is
                // described. It returns "-" when none matches.
                if (segment is null || ((OmsiObject)segment).IsNull || !signal.Matches(ReadAmpelAddress(segment)))
                {
                    continue;
                }

                OmsiAmpel ampel = SafeRead(() => segment.Ampel, default(OmsiAmpel));
                // The fallback field is read before the call, even when the segment read succeeds.
                float actPhase = SafeRead(() => segment.AmpelActPhase, SafeReadField<float>(ampel, "actPhase"));
                // MathF.Round rounds half to even, so an actPhase of 6.4 gives 6 (Green), 8.5
                // gives 8 (Green) and 9.5 gives 10 (Yellow).
                int phaseCode = ReadPhaseCodeAtActPhase(ampel, actPhase);
                SignalAspect aspect = AspectFromAmpelPhase(phaseCode);

                if (signal.GroupIndex >= 0)
                {
                    // Failed reads give 0 here, not NaN, so the timed phase is worked out from a
                    // zero time or cycle.
                    float groupTime = SafeRead(() => tile.GetAmpelGroupTime(signal.GroupIndex), 0f);
                    float cycle = SafeRead(() => tile.GetAmpelGroupCycle(signal.GroupIndex), 0f);
                    PhaseInfo phaseInfo = ReadPhaseInfoAtGroupTime(ampel, groupTime, cycle);
                    string timedAspect = AspectLabel(phaseInfo.Aspect);
                    return $"gtime idx={phaseInfo.Index} {timedAspect} act={FormatNumber(actPhase)} code={phaseCode} {AspectLabel(aspect)}";
                }

                return $"act={FormatNumber(actPhase)} code={phaseCode} {AspectLabel(aspect)}";
            }

            return "-";
        }

        /// <summary>
        /// Returns a compact label for a port-pair phase level.
        /// </summary>
        private static string AspectLabel(SignalAspect aspect)
        {
            return aspect switch
            {
                SignalAspect.Green => "zelena",
                SignalAspect.Red => "cervena",
                SignalAspect.RedYellow => "cerv+zluta",
                SignalAspect.Yellow => "zluta",
                SignalAspect.Off => "off",
                _ => "-"
            };
        }

        /// <summary>
        /// Formats the seconds.
        /// </summary>
        /// <param name="value">The value to format or compare.</param>
        private static string FormatSeconds(float value)
        {
            if (!IsFinite(value))
            {
                return "-";
            }

            return FormatNumber(value) + "s";
        }

        /// <summary>
        /// Formats the number.
        /// </summary>
        /// <param name="value">The value to format or compare.</param>
        private static string FormatNumber(float value)
        {
            // The invariant culture always gives a dot separator, with at most three decimals: 2
            // prints "2" and 0.12345 prints "0.123". NaN and infinities print "-".
            return IsFinite(value) ? value.ToString("0.###", CultureInfo.InvariantCulture) : "-";
        }

        /// <summary>
        /// Returns whether this evaluates true.
        /// </summary>
        /// <param name="value">The value to format or compare.</param>
        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
