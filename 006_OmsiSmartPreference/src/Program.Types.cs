/*
 * Holds the shared value types, enums and command-line options used by the rest of the program.
 * BoxOutputState, WorldPoint and OmsiClock are immutable records, so updates produce copies.
 * AppOptions.Parse turns the argument array into one options object in a single left-to-right
 * pass. Flags that take a value consume the following argument.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using OmsiHook;

namespace OmsiSmartPreference;

internal static partial class Program
{
    private sealed partial record QueueStats;

    /// <summary>
    /// WithRequest returns a copy with one movement flag set and Line and BusLabel overwritten.
    /// Flags therefore accumulate while the last request's line and label win: Empty with Left and
    /// then Right gives Left and Right both true, carrying the second call's line.
    /// </summary>
    private sealed record BoxOutputState(bool Straight, bool Left, bool Right, string Line, string BusLabel)
    {
        /// <summary>
        /// The shared starting state, with no movement active and empty text.
        /// </summary>
        public static readonly BoxOutputState Empty = new(false, false, false, "", "");

        public bool AnyActive => Straight || Left || Right;

        public BoxOutputState WithRequest(Movement movement, string line, string busLabel) =>
            movement switch
            {
                Movement.Straight => this with { Straight = true, Line = line, BusLabel = busLabel },
                Movement.Left => this with { Left = true, Line = line, BusLabel = busLabel },
                Movement.Right => this with { Right = true, Line = line, BusLabel = busLabel },
                _ => this
            };
    }

    private readonly record struct TileCoordinate(int X, int Z);

    private readonly record struct WorldPoint(double X, double Y, double Z)
    {
        /// <summary>
        /// True only when none of the three coordinates is NaN or positive or negative infinity.
        /// </summary>
        public bool IsFinite => !double.IsNaN(X) && !double.IsInfinity(X) &&
                                !double.IsNaN(Y) && !double.IsInfinity(Y) &&
                                !double.IsNaN(Z) && !double.IsInfinity(Z);
    }

    private readonly record struct OmsiClock(byte Hour, byte Minute, float Second)
    {
        /// <summary>
        /// Seconds are floored and clamped to 0–59 before formatting, so Hour 7, Minute 5, Second
        /// 3.9 gives "07:05:03", and a Second of -0.2 floors to -1 and shows as 00.
        /// </summary>
        public string Label => string.Format(
            CultureInfo.InvariantCulture,
            "{0:00}:{1:00}:{2:00}",
            Hour,
            Minute,
            Math.Clamp((int)MathF.Floor(Second), 0, 59));
    }

    /// <summary>
    /// As a flags enum, sources can combine: Road | Ai is 3.
    /// </summary>
    [Flags]
    private enum VehicleSource
    {
        None = 0,
        Road = 1,
        Ai = 2
    }
    private enum SignalAspect
    {
        Green,
        Red,
        RedYellow,
        Yellow,
        Off
    }

    private enum PreferenceRequestSource
    {
        Bus,
        Queue
    }

    private enum Movement
    {
        None,
        Straight,
        Left,
        Right
    }

    private sealed class AppOptions
    {
        private string[]? effectiveDelayVars;

        public bool ShowHelp { get; private set; }
        public bool ScanOnly { get; private set; }
        public bool DumpSignals { get; private set; }
        public bool FlashTest { get; private set; }
        public bool DryRun { get; private set; }
        public bool Debug { get; private set; }
        public int TickMs { get; private set; } = DefaultTickMs;
        public int RebuildMs { get; private set; } = DefaultRebuildMs;
        public string? BoxModelFilter { get; private set; }
        public List<string> DelayVars { get; } = new() { "schedule_delay", "delay", "verspaetung", "zpozdeni", "AI_Scheduled_Delay" };
        /// <summary>
        /// Blank names are dropped and duplicates are removed ignoring case. The result is built on
        /// first read and cached, so later changes to DelayVars do not reach it.
        /// </summary>
        public IReadOnlyList<string> EffectiveDelayVars => effectiveDelayVars ??= DelayVars.Where(name => !string.IsNullOrWhiteSpace(name)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

        /// <summary>
        /// Options are matched case-insensitively, and unrecognised arguments are skipped without
        /// error. Later options override earlier ones: --flash-test sets TickMs to 100, but a later
        /// --tick-ms replaces it. Both --scan and --signals also force DryRun.
        /// </summary>
        public static AppOptions Parse(string[] args)
        {
            var options = new AppOptions();
            for (var i = 0; i < args.Length; i++)
            {
                switch (args[i].ToLowerInvariant())
                {
                    case "-h" or "/?" or "--help":
                        options.ShowHelp = true;
                        break;
                    case "--scan":
                        options.ScanOnly = true;
                        options.DryRun = true;
                        break;
                    case "--signals":
                        options.ScanOnly = true;
                        options.DumpSignals = true;
                        options.DryRun = true;
                        break;
                    case "--flash-test":
                        options.FlashTest = true;
                        options.TickMs = 100;
                        break;
                    case "--dry-run":
                        options.DryRun = true;
                        break;
                    case "--debug":
                        options.Debug = true;
                        break;
                    case "--box-model":
                        options.BoxModelFilter = ReadNext(args, ref i, "--box-model");
                        break;
                    case "--delay-var":
                        options.DelayVars.Add(ReadNext(args, ref i, "--delay-var"));
                        break;
                    case "--tick-ms":
                        // The result is never below 10, so "--tick-ms 5" yields 10.
                        options.TickMs = Math.Max(10, ParseInt(ReadNext(args, ref i, "--tick-ms"), DefaultTickMs));
                        break;
                    case "--rebuild-ms":
                        // The result is never below 250 ms.
                        options.RebuildMs = Math.Max(250, ParseInt(ReadNext(args, ref i, "--rebuild-ms"), DefaultRebuildMs));
                        break;
                }
            }

            return options;
        }

        /// <summary>
        /// Advances index past the value so the parse loop does not read the value as an option. If
        /// the option is the last argument, it throws an ArgumentException naming that option.
        /// </summary>
        private static string ReadNext(string[] args, ref int index, string name)
        {
            if (index + 1 >= args.Length)
                throw new ArgumentException(name + " vyzaduje hodnotu.");

            return args[++index];
        }
    }
}
