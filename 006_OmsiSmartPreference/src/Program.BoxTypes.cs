/*
 * Defines the preference box record together with its groups of output variable names and signal
 * rules. A bus line is normalized and tested against the box's straight, left and right line sets
 * to choose a Movement. That Movement then selects which green or red signal specification list
 * applies. The signal-rule record also exposes flattened sequences of its specs.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Runtime;
using System.Text.Json;
using System.Text.Json.Serialization;
using OmsiHook;

namespace OmsiSmartPreference
{
    internal static partial class Program
    {
        private sealed partial record PreferenceBox(
            string Key,
            uint IdCode,
            int Address,
            string IntersectionKey,
            string ApproachId,
            string Model,
            OmsiComplMapObjInst Instance,
            WorldPoint Position,
            double FacingX,
            double FacingZ,
            HashSet<string> StraightLines,
            HashSet<string> LeftLines,
            HashSet<string> RightLines,
            float RegisterDistance,
            float UnregisterDistance,
            float PassageDistance,
            float ClearAfterPassageDistance,
            float QueueLookbackDistance,
            float QueueLaneHalfWidth,
            float QueueSpeedThresholdKmh,
            BoxOutputVariables OutputVariables,
            BoxSignalRules SignalRules)
        {
            /// <summary>
            /// A nonzero IdCode is printed in decimal, otherwise Address is printed as eight hex
            /// digits: ApproachId "N" with IdCode 0 and Address 255 gives "N@000000FF", and with
            /// IdCode 42 gives "N@42".
            /// </summary>
            public string DisplayName => ApproachId + "@" + (IdCode != 0
                ? IdCode.ToString(CultureInfo.InvariantCulture)
                : Address.ToString("X8", CultureInfo.InvariantCulture));

            public Movement GetMovementForLine(string line)
            {
                string normalized = NormalizeLine(line);
                // Sets are checked in the order straight, left, right and the first match wins, so
                // a line listed in both the straight and left sets always yields Straight.
                if (MatchesLine(StraightLines, normalized))
                    return Movement.Straight;
                if (MatchesLine(LeftLines, normalized))
                    return Movement.Left;
                if (MatchesLine(RightLines, normalized))
                    return Movement.Right;
                return Movement.None;
            }

            /// <summary>
            /// Movement.None, or any other value, gets an empty list rather than null, so callers
            /// can iterate the result without a check.
            /// </summary>
            public IReadOnlyList<string> GetGreenSignalSpecs(Movement movement)
            {
                return movement switch
                {
                    Movement.Straight => SignalRules.StraightGreen,
                    Movement.Left => SignalRules.LeftGreen,
                    Movement.Right => SignalRules.RightGreen,
                    _ => Array.Empty<string>(),
                };
            }

            public IReadOnlyList<string> GetRedSignalSpecs(Movement movement)
            {
                return movement switch
                {
                    Movement.Straight => SignalRules.StraightRed,
                    Movement.Left => SignalRules.LeftRed,
                    Movement.Right => SignalRules.RightRed,
                    _ => Array.Empty<string>(),
                };
            }

            private static bool MatchesLine(HashSet<string> set, string line)
            {
                // A wildcard entry makes the set match every line, ahead of any exact or variant
                // lookup.
                if (set.Contains("*") || set.Contains("ALL"))
                    return true;
                if (set.Contains(line))
                    return true;

                // Only when the normalized line itself is absent are its alternative spellings
                // tried, and any single hit counts as a match.
                foreach (string variant in BuildLineMatchVariants(line))
                {
                    if (set.Contains(variant))
                        return true;
                }

                return false;
            }
        }

        private sealed record BoxOutputVariables(
            IReadOnlyList<string> Straight,
            IReadOnlyList<string> Left,
            IReadOnlyList<string> Right,
            IReadOnlyList<string> State,
            IReadOnlyList<string> Line,
            IReadOnlyList<string> Bus);

        private sealed partial record BoxSignalRules(
            IReadOnlyList<string> StraightGreen,
            IReadOnlyList<string> LeftGreen,
            IReadOnlyList<string> RightGreen,
            IReadOnlyList<string> StraightRed,
            IReadOnlyList<string> LeftRed,
            IReadOnlyList<string> RightRed)
        {
            public IEnumerable<string> GreenSpecs => StraightGreen.Concat(LeftGreen).Concat(RightGreen);
            /// <summary>
            /// Yields the green specs first (straight, left, right) and then the red ones in the
            /// same order; duplicates across lists are kept.
            /// </summary>
            public IEnumerable<string> AllSpecs => GreenSpecs.Concat(StraightRed).Concat(LeftRed).Concat(RightRed);
        }
    }
}
