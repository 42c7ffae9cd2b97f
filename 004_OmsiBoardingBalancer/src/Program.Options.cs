/*
 * Turns the command-line arguments into a read-only options object, and declares small value types
 * shared with other parts of the partial Program class. Parse walks the arguments once. Flags set
 * booleans, and valued options take the next argument through ReadString and the numeric helpers,
 * which clamp or normalize it. Results collect in a mutable holder and are then copied into
 * init-only properties. The first unknown option, missing value or unparsable number throws
 * InvalidOperationException, which ends parsing.
 */
using OmsiHook;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace OmsiBoardingBalancer;

internal static partial class Program
{
    private readonly partial record struct HumanSceneToken;

    /// <summary>
    /// Positional record struct, so equality compares all ten values member by member and instances
    /// are copied by value.
    /// </summary>
    private readonly record struct BoardingProbe(
        bool IsValid,
        bool IsBoardingWindow,
        bool DoorsOpen,
        float PassengerCount,
        bool Scheduled,
        float NextStopDistance,
        float AtStation,
        float LocalLongitudinalSpeedMetersPerSecond,
        int NextStationIndex,
        uint NextStationCode);

    /// <summary>
    /// Properties use private init, so only code inside this class (in practice Parse) can set
    /// them; each default here matches the corresponding field default in MutableOptions.
    /// </summary>
    private sealed class AppOptions
    {
        public bool ShowHelp { get; private init; }
        public bool DryRun { get; private init; }
        /// <summary>
        /// Enabled by default; only --disable-balancer turns it off, and no option turns it back
        /// on.
        /// </summary>
        public bool BalancerEnabled { get; private init; } = true;
        public bool StationFallback { get; private init; }
        public bool StageWaitingPassengers { get; private init; }
        public bool RequestDoors { get; private init; }
        public bool FixExistingRearOnly { get; private init; }
        public bool Quiet { get; private init; }
        public bool VerboseLog { get; private init; }
        public bool AntiBugCars { get; private init; }
        /// <summary>
        /// Stays null unless --rear-index is given; any integer is accepted, with no clamping.
        /// </summary>
        public int? RearIndex { get; private init; }
        public int RearOffset { get; private init; } = 1;
        public float RearRatio { get; private init; } = 0.5f;
        public float MaxDistanceMeters { get; private init; }
        public int TickMs { get; private init; } = 250;
        public int RenderMs { get; private init; } = DefaultRenderMs;
        /// <summary>
        /// Door lists hold zero-based indices produced by ParseDoorList, and are empty when the
        /// option is absent.
        /// </summary>
        public IReadOnlyList<int> RearDoors { get; private init; } = Array.Empty<int>();
        public IReadOnlyList<int> FrontDoors { get; private init; } = Array.Empty<int>();
        public int RearBusPartOffset { get; private init; }

        public static AppOptions Parse(string[] args)
        {
            var options = new MutableOptions();
            for (var index = 0; index < args.Length; index++)
            {
                var arg = args[index];
                // Matching ignores case, so "--DRY-RUN" works. The unmodified arg is still passed
                // to the helpers so error messages show what the user typed.
                switch (arg.ToLowerInvariant())
                {
                    case "-h":
                    case "/?":
                    case "--help":
                        options.ShowHelp = true;
                        break;
                    case "--dry-run":
                        options.DryRun = true;
                        break;
                    case "--station-fallback":
                        options.StationFallback = true;
                        break;
                    // Staging also forces StationFallback on; because no option clears
                    // StationFallback, a later flag cannot undo this.
                    case "--stage-waiting":
                        options.StageWaitingPassengers = true;
                        options.StationFallback = true;
                        break;
                    case "--request-doors":
                        options.RequestDoors = true;
                        break;
                    case "--fix-existing-rear":
                        options.FixExistingRearOnly = true;
                        break;
                    case "--quiet":
                        options.Quiet = true;
                        break;
                    case "--verbose-log":
                        options.VerboseLog = true;
                        break;
                    case "--antibug-cars":
                        options.AntiBugCars = true;
                        break;
                    case "--disable-balancer":
                        options.BalancerEnabled = false;
                        break;
                    case "--rear-offset":
                        // ReadInt advances index past the value through ref, so the loop's own
                        // increment then lands on the next option rather than on the value.
                        options.RearOffset = ReadInt(args, ref index, arg);
                        break;
                    case "--rear-index":
                        options.RearIndex = ReadInt(args, ref index, arg);
                        break;
                    case "--rear-ratio":
                        // Ratio accepts a fraction or a percentage: 0.3 stays 0.3, 50 becomes 0.5,
                        // and 150 becomes 1.5 and is then clamped to 1.
                        options.RearRatio = NormalizeRatio(ReadFloat(args, ref index, arg));
                        break;
                    case "--max-distance":
                    case "--max-distance-m":
                        // Negative distances are raised to 0; larger values pass through
                        // unchanged.
                        options.MaxDistanceMeters = Math.Max(0f, ReadFloat(args, ref index, arg));
                        break;
                    case "--tick-ms":
                        // Out-of-range values are clamped rather than rejected: 1 becomes 10 and
                        // 9000 becomes 5000.
                        options.TickMs = Math.Clamp(ReadInt(args, ref index, arg), 10, 5000);
                        break;
                    case "--render-ms":
                        // The lower bound is WarningActiveTickMs rather than a literal, so the
                        // render interval can never be set below that tick.
                        options.RenderMs = Math.Clamp(ReadInt(args, ref index, arg), WarningActiveTickMs, 60000);
                        break;
                    case "--rear-bus-part-offset":
                        options.RearBusPartOffset = Math.Max(0, ReadInt(args, ref index, arg));
                        break;
                    case "--rear-doors":
                        // A repeated option replaces the earlier list instead of merging with it,
                        // and the same applies to every valued option.
                        options.RearDoors = ParseDoorList(ReadString(args, ref index, arg));
                        break;
                    case "--front-doors":
                        options.FrontDoors = ParseDoorList(ReadString(args, ref index, arg));
                        break;
                    default:
                        // Arguments that start no known option are rejected here, including a
                        // stray value after an option that takes none.
                        throw new InvalidOperationException("Neznama volba: " + arg);
                }
            }

            // Snapshot of the holder; after this point the returned options cannot be changed.
            return new AppOptions
            {
                ShowHelp = options.ShowHelp,
                DryRun = options.DryRun,
                BalancerEnabled = options.BalancerEnabled,
                StationFallback = options.StationFallback,
                StageWaitingPassengers = options.StageWaitingPassengers,
                RequestDoors = options.RequestDoors,
                FixExistingRearOnly = options.FixExistingRearOnly,
                Quiet = options.Quiet,
                VerboseLog = options.VerboseLog,
                AntiBugCars = options.AntiBugCars,
                RearIndex = options.RearIndex,
                RearOffset = options.RearOffset,
                RearRatio = options.RearRatio,
                MaxDistanceMeters = options.MaxDistanceMeters,
                TickMs = options.TickMs,
                RenderMs = options.RenderMs,
                RearBusPartOffset = options.RearBusPartOffset,
                RearDoors = options.RearDoors,
                FrontDoors = options.FrontDoors
            };
        }

        /// <summary>
        /// Plain mutable fields let the loop assign values repeatedly, which the init-only
        /// properties of AppOptions do not allow.
        /// </summary>
        private sealed class MutableOptions
        {
            public bool ShowHelp;
            public bool DryRun;
            public bool BalancerEnabled = true;
            public bool StationFallback;
            public bool StageWaitingPassengers;
            public bool RequestDoors;
            public bool FixExistingRearOnly;
            public bool Quiet;
            public bool VerboseLog;
            public bool AntiBugCars;
            public int? RearIndex;
            public int RearOffset = 1;
            public float RearRatio = 0.5f;
            public float MaxDistanceMeters;
            public int TickMs = 250;
            public int RenderMs = DefaultRenderMs;
            public int RearBusPartOffset;
            public IReadOnlyList<int> RearDoors = Array.Empty<int>();
            public IReadOnlyList<int> FrontDoors = Array.Empty<int>();
        }

        private static string ReadString(string[] args, ref int index, string name)
        {
            // A valued option in last position has nothing to consume, so it throws before index
            // is advanced.
            if (index + 1 >= args.Length)
            {
                throw new InvalidOperationException("Volba " + name + " potrebuje hodnotu.");
            }

            index++;
            return args[index];
        }

        private static int ReadInt(string[] args, ref int index, string name)
        {
            return int.TryParse(ReadString(args, ref index, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
                ? value
                : throw new InvalidOperationException("Neplatne cele cislo pro " + name + ".");
        }

        private static float ReadFloat(string[] args, ref int index, string name)
        {
            // Commas become dots so "0,5" and "0.5" both parse as 0.5 under the invariant culture.
            return float.TryParse(ReadString(args, ref index, name).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
                ? value
                : throw new InvalidOperationException("Neplatne cislo pro " + name + ".");
        }

        private static float NormalizeRatio(float value)
        {
            // Values above 1 are treated as percentages; exactly 1 stays 1, meaning the full
            // ratio.
            if (value > 1f)
            {
                value /= 100f;
            }

            return Math.Clamp(value, 0f, 1f);
        }

        private static IReadOnlyList<int> ParseDoorList(string value)
        {
            // A blank value clears the list instead of failing.
            if (string.IsNullOrWhiteSpace(value))
            {
                return Array.Empty<int>();
            }

            // Separators can be mixed, and numbers are one-based on input. For example, "1, 3;3|0"
            // splits to 1, 3, 3, 0; these shift to 0, 2, 2, -1; the negative entry is dropped, and
            // the result is 0, 2.
            return value
                .Split(new[] { ',', ';', '|', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(item => item.Trim())
                .Select(item => int.TryParse(item, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)
                    ? number - 1
                    : throw new InvalidOperationException("Neplatne cislo dveri: " + item))
                .Where(index => index >= 0)
                .Distinct()
                .ToArray();
        }
    }

    /// <summary>
    /// Current is the first member, so a default-initialized value of this enum reads as Current.
    /// </summary>
    private enum HumanIdentityObservation
    {
        Current,
        GoneOrReused,
        Unreadable
    }
}
