/*
 * Runs a console loop that attaches to OMSI through OmsiHook and drives a PreferenceRuntime, plus
 * the static helpers that read vehicles and map objects from OMSI memory. Main attaches once, then
 * on each pass rebuilds the map scan when its interval is due, ticks the runtime (or the flash
 * test), renders status every two seconds and sleeps. The helpers turn a map object's script
 * variables into intersection keys, signal-group specs and output-variable names. They also read
 * and write those variables by case-insensitive name and read raw vehicle memory through reflected
 * OmsiHook members. Most helpers catch failures and return 0, empty or null rather than throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using OmsiHook;

namespace OmsiSmartPreference;

internal static partial class Program
{
    private const float DefaultTileSizeMeters = 300f;
    private const float DefaultRegisterDistanceMeters = 180f;
    private const float DefaultUnregisterDistanceMeters = 230f;
    private const float DefaultPassageDistanceMeters = 25f;
    private const float DefaultClearAfterPassageMeters = 35f;
    private const float DefaultQueueLookbackMeters = 120f;
    private const float DefaultQueueLaneHalfWidthMeters = 9f;
    private const float DefaultQueueSpeedThresholdKmh = 8f;
    private const int DefaultTickMs = 500;
    private const int DefaultRebuildMs = 30000;
    private const int DefaultRenderMs = 2000;
    private const int DefaultIdleTickMs = 1000;
    private const int DefaultVehicleDiscoveryMs = 1000;
    private const int DefaultAiVehicleDiscoveryMs = 5000;
    private const int ActiveQueueScanMs = 2000;
    private const int IdleQueueScanMs = 5000;
    private const int ActiveLineRefreshMs = 5000;
    private const int ActiveDelayRefreshMs = 1000;
    private const int BusStateRetentionMs = 10000;
    private const int MaxPreferenceControlMs = 60000;
    private const double DistanceTrendEpsilonMeters = 0.25;
    private const int RoadVehiclesAddress = 8787208;
    private const int AiRoadVehiclesAddress = 8787212;
    /// <summary>
    /// Byte offsets added to a vehicle's base address for direct memory reads;
    /// IsVehicleInstanceAlive reads the kill flag and the ID code at two of them.
    /// </summary>
    private const int VehiclePositionOffset = 4;
    private const int VehicleIdCodeOffset = 484;
    private const int VehicleMarkedForKillingOffset = 604;
    private const int VehicleUserTrainOffset = 620;
    private const int VehicleTileOffset = 716;
    private const int VehicleTachoOffset = 1060;
    private const int VehicleGroundspeedOffset = 1064;

    /// <summary>
    /// Memory object that the cached ReadMemoryDelegates are bound to; when a different memory
    /// object arrives, ReadMemoryValue clears the cache.
    /// </summary>
    private static object? readMemoryDelegateOwner;
    /// <summary>
    /// Set by Ctrl+C and checked at the top of every loop pass, so the loop ends cleanly and
    /// ClearAllOutputs runs.
    /// </summary>
    private static bool quitRequested;

    private static async Task<int> Main(string[] args)
    {
        try
        {
            Console.Title = "OMSI Smart Preference";
        }
        catch (IOException)
        {
            // Console title is cosmetic and can be unavailable in non-interactive hosts.
        }

        try
        {
            Console.OutputEncoding = Encoding.UTF8;
        }
        catch (IOException)
        {
            // Redirected output may not expose a terminal encoding.
        }

        AppOptions options = AppOptions.Parse(args);
        if (options.ShowHelp)
        {
            PrintHelp();
            return 0;
        }

        // Cancelling the event keeps the process alive, so Ctrl+C only stops the loop instead of
        // killing the app before outputs are cleared.
        Console.CancelKeyPress += (_, eventArgs) =>
        {
            quitRequested = true;
            eventArgs.Cancel = true;
        };

        using OmsiHook.OmsiHook omsi = new();
        try
        {
            Console.WriteLine("OMSI Smart Preference");
            Console.WriteLine("Pripojuji se k OMSI...");
            await omsi.AttachToOMSI(false, CancellationToken.None, false);
            Console.WriteLine(options.DryRun ? "Pripojeno. DRY-RUN: aplikace nebude nic zapisovat." : "Pripojeno.");

            PreferenceRuntime runtime = new(options);
            Stopwatch stopwatch = Stopwatch.StartNew();
            // Starting both deadlines at zero makes the first pass rebuild and render at once.
            long nextRebuild = 0;
            long nextRender = 0;

            while (!quitRequested)
            {
                if (IsQuitKeyPressed())
                {
                    break;
                }

                long now = stopwatch.ElapsedMilliseconds;
                if (now >= nextRebuild)
                {
                    runtime.RebuildIfNeeded(omsi);
                    nextRebuild = now + options.RebuildMs;

                    // Scan mode does exactly one rebuild, one tick and one forced render (plus an
                    // optional signal dump), then returns 0 without entering the steady loop or
                    // calling ClearAllOutputs.
                    if (options.ScanOnly)
                    {
                        runtime.Tick(omsi, now);
                        runtime.Render(now, true);
                        if (options.DumpSignals)
                        {
                            runtime.RenderSignalDump();
                        }

                        return 0;
                    }
                }

                if (options.FlashTest)
                {
                    runtime.TickFlashTest(now);
                }
                else
                {
                    runtime.Tick(omsi, now);
                }

                if (now >= nextRender)
                {
                    runtime.Render(now, false);
                    nextRender = now + DefaultRenderMs;
                }

                // Flash test sleeps for the fixed TickMs; normal mode lets the runtime choose the
                // delay through LoopDelayMs.
                await Task.Delay(options.FlashTest ? options.TickMs : runtime.LoopDelayMs);
            }

            runtime.ClearAllOutputs();
            return 0;
        }
        catch (Exception ex)
        {
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine();
            Console.WriteLine("CHYBA: " + ex);
            Console.ResetColor();
            return 1;
        }
    }

    private static void PrintHelp()
    {
        Console.WriteLine("OMSI Smart Preference");
        Console.WriteLine();
        Console.WriteLine("Pouziti:");
        Console.WriteLine("  dotnet run --project OmsiSmartPreference");
        Console.WriteLine("  OmsiSmartPreference.exe --scan");
        Console.WriteLine("  OmsiSmartPreference.exe --flash-test");
        Console.WriteLine("  OmsiSmartPreference.exe --dry-run --debug");
        Console.WriteLine();
        Console.WriteLine("Volby:");
        Console.WriteLine("  --scan              Jen nacte a vypise preference krabicky.");
        Console.WriteLine("  --signals           Vypise nalezene OMSI signal/ampel groups.");
        Console.WriteLine("  --flash-test        Test: nakonfigurovane semaforove skupiny strida zelenou/cervenou po 1 s.");
        Console.WriteLine("  --dry-run           Nic nezapisuje do OMSI.");
        Console.WriteLine("  --debug             Podrobnejsi log.");
        Console.WriteLine("  --box-model TEXT    Bere jen objekty, jejichz model/path obsahuje TEXT.");
        Console.WriteLine("  --delay-var NAME    Prida float script promennou pro cteni zpozdeni v sekundach.");
        Console.WriteLine("  --tick-ms N         Interval hlavni smycky, vychozi 500.");
        Console.WriteLine("  --rebuild-ms N      Interval kontroly mapy, vychozi 30000.");
    }

    /// <summary>
    /// Reads at most one key per call, and any key other than Escape or Q is consumed and dropped;
    /// when the console has no readable input, KeyAvailable throws and the catch treats it as no
    /// quit.
    /// </summary>
    private static bool IsQuitKeyPressed()
    {
        try
        {
            if (!Console.KeyAvailable)
            {
                return false;
            }

            ConsoleKeyInfo key = Console.ReadKey(intercept: true);
            return key.Key is ConsoleKey.Escape or ConsoleKey.Q;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Being an iterator, the vehicle array is read only when enumeration starts, and null or
    /// IsNull entries are skipped.
    /// </summary>
    private static IEnumerable<OmsiRoadVehicleInst> EnumerateRoadVehicles(OmsiHook.OmsiHook omsi)
    {
        OmsiRoadVehicleInst[] vehicles = SafeReadArray<OmsiRoadVehicleInst>(() => omsi.Globals.RoadVehicles.FList.WrappedArray);
        foreach (OmsiRoadVehicleInst vehicle in vehicles)
        {
            if (vehicle is null || vehicle.IsNull)
            {
                continue;
            }

            yield return vehicle;
        }
    }

    private static IEnumerable<OmsiRoadVehicleInst> EnumerateAiRoadVehicles(OmsiHook.OmsiHook omsi)
    {
        OmsiRoadVehicleInst[] vehicles = SafeReadArray<OmsiRoadVehicleInst>(() => omsi.Globals.AiRoadVehicles.FList.WrappedArray);
        foreach (OmsiRoadVehicleInst vehicle in vehicles)
        {
            if (vehicle is null || vehicle.IsNull)
            {
                continue;
            }

            yield return vehicle;
        }
    }

    /// <summary>
    /// A line with a null name becomes an empty string rather than being dropped, so indexes stay
    /// aligned with the timetable's Lines array.
    /// </summary>
    private static IReadOnlyList<string> ReadTimetableLineNames(OmsiHook.OmsiHook omsi)
    {
        OmsiTTLine[] lines = SafeReadArray<OmsiTTLine>(() => omsi.Globals.TimeTableManager.Lines);
        return lines.Select(line => line.name ?? "").ToArray();
    }

    /// <summary>
    /// The scheduled AI delay wins when OMSI flags it valid or when it is nonzero. Otherwise the
    /// first EffectiveDelayVars entry holding a finite float is rounded, e.g. 12.6 gives 13.
    /// MathF.Round rounds halves to even, so 2.5 gives 2. With no usable source the result is 0.
    /// </summary>
    private static int ReadBusDelaySeconds(OmsiRoadVehicleInst vehicle, AppOptions options)
    {
        int value = SafeRead(() => vehicle.AI_Scheduled_Delay, 0);
        if (SafeRead(() => vehicle.AI_Scheduled_Info_Valid, false) || value != 0)
        {
            return value;
        }

        foreach (string varName in options.EffectiveDelayVars)
        {
            if (TryReadFloatVar(vehicle, varName, out float v) && !float.IsNaN(v) && !float.IsInfinity(v))
            {
                return (int)MathF.Round(v);
            }
        }

        return 0;
    }

    /// <summary>
    /// World X/Z are tile index times tile size plus the local offset: tile (2, -1), size 300,
    /// local x 10, z 20 gives X 610, Z -280. Y is taken as is, and any read failure returns default
    /// (all zeros).
    /// </summary>
    private static WorldPoint ReadVehicleWorldPosition(OmsiRoadVehicleInst vehicle, float currentTileSize)
    {
        try
        {
            D3DVector pos = vehicle.Position;
            OmsiPoint tile = vehicle.MyKachelPnt;
            return new WorldPoint(
                (double)tile.x * currentTileSize + pos.x,
                pos.y,
                (double)tile.y * currentTileSize + pos.z);
        }
        catch
        {
            return default;
        }
    }

    /// <summary>
    /// Compares squared distances in the X/Z plane only and takes the square root once at the end.
    /// The cheap distance test runs before the cone test, and on a tie the earlier box is kept.
    /// Example: vehicle (30, 40) and box (0, 0) give 2500 squared, so distance 50. With no box in
    /// any cone, distance is double.MaxValue and the result is null.
    /// </summary>
    private static PreferenceBox? FindNearestFacingBox(WorldPoint position, IReadOnlyList<PreferenceBox> source, out double distance)
    {
        PreferenceBox? best = null;
        double bestSquared = double.MaxValue;
        foreach (PreferenceBox box in source)
        {
            double dx = position.X - box.Position.X;
            double dz = position.Z - box.Position.Z;
            double squared = dx * dx + dz * dz;
            if (squared >= bestSquared || !PreferenceFacingMath.IsWithinThirtyDegreeCone(dx, dz, box.FacingX, box.FacingZ))
            {
                continue;
            }

            best = box;
            bestSquared = squared;
        }

        distance = best is null ? double.MaxValue : Math.Sqrt(bestSquared);
        return best;
    }

    /// <summary>
    /// Priority is configured crossing IDs, then the file object's parent ID, then a configured
    /// string ID, then the object's IDCode, then its memory address. The crossing IDs come sorted
    /// from ReadConfiguredIntersectionIds, so IDs 7 and 3 give "crossing:3+7" whatever order they
    /// were written in. Each prefix keeps the key kinds apart.
    /// </summary>
    private static string ResolveIntersectionKey(OmsiComplMapObjInst obj)
    {
        IReadOnlyList<uint> hookIds = ReadConfiguredIntersectionIds(obj);
        if (hookIds.Count > 0)
        {
            return "crossing:" + string.Join("+", hookIds.Select(id => id.ToString(CultureInfo.InvariantCulture)));
        }

        uint parentId = ReadParentIdFromFileObject(obj);
        if (parentId != 0)
        {
            return "parent:" + parentId.ToString(CultureInfo.InvariantCulture);
        }

        string configured = FirstNonEmpty(
            ReadStringVar(obj, "intersection_id"),
            ReadStringVar(obj, "parent_id"),
            ReadStringVar(obj, "krizovatka_id"));
        if (!string.IsNullOrWhiteSpace(configured))
        {
            return "cfg:" + configured.Trim();
        }

        uint idCode = SafeRead(() => obj.IDCode, 0u);
        if (idCode != 0)
        {
            return "box-fallback:" + idCode.ToString(CultureInfo.InvariantCulture);
        }

        return "box-fallback:" + GetObjectAddress(obj).ToString("X8", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Both names are read as string lists and as float variables, and all of them feed one
    /// SortedSet, so duplicates collapse and the order is ascending. String items must parse as
    /// nonzero uint. Floats above 0.001 are rounded, e.g. 4.6 gives 5.
    /// </summary>
    private static IReadOnlyList<uint> ReadConfiguredIntersectionIds(OmsiComplMapObjInst obj)
    {
        SortedSet<uint> ids = [];
        foreach (string text in new[]
        {
            ReadStringVar(obj, "id_crossing"),
            ReadStringVar(obj, "crossing_id"),
        })
        {
            foreach (string item in ParseNameList(text))
            {
                if (uint.TryParse(item, NumberStyles.Integer, CultureInfo.InvariantCulture, out uint id) && id != 0)
                {
                    ids.Add(id);
                }
            }
        }

        if (TryReadFloatVar(obj, "id_crossing", out float fieldId) && fieldId > 0.001f)
        {
            ids.Add((uint)MathF.Round(fieldId));
        }

        if (TryReadFloatVar(obj, "crossing_id", out fieldId) && fieldId > 0.001f)
        {
            ids.Add((uint)MathF.Round(fieldId));
        }

        return ids.ToArray();
    }

    /// <summary>
    /// Unlike ResolveIntersectionKey, each crossing ID gets its own prefix ("crossing:3",
    /// "crossing:7"). With neither crossing IDs nor a parent ID the list is empty, and
    /// ReadCrossingGroupSpecs then adds nothing.
    /// </summary>
    private static IReadOnlyList<string> ResolveCrossingSpecPrefixes(OmsiComplMapObjInst obj)
    {
        IReadOnlyList<uint> ids = ReadConfiguredIntersectionIds(obj);
        if (ids.Count > 0)
        {
            return ids.Select(id => "crossing:" + id.ToString(CultureInfo.InvariantCulture)).ToArray();
        }

        uint parentId = ReadParentIdFromFileObject(obj);
        return parentId == 0 ? [] : ["parent:" + parentId.ToString(CultureInfo.InvariantCulture)];
    }

    /// <summary>
    /// Re-wraps the file object's memory and address as an OmsiFileObject through the reflected
    /// init method, so that MyVarParent_IDCode can be read. Returns 0 when the object, its memory,
    /// its address or the init method is missing, or when anything throws.
    /// </summary>
    private static uint ReadParentIdFromFileObject(OmsiComplMapObjInst obj)
    {
        try
        {
            OmsiObject fileObject = obj.MyFileObject;
            if (fileObject is null || fileObject.IsNull)
            {
                return 0;
            }

            object? memory = OmsiObjectMemoryProperty?.GetValue(fileObject);
            int address = GetObjectAddress(fileObject);
            if (memory is null || address == 0 || OmsiObjectInitMethod is null)
            {
                return 0;
            }

            OmsiFileObject typed = new();
            OmsiObjectInitMethod.Invoke(typed, [memory, address]);
            return SafeRead(() => typed.MyVarParent_IDCode, 0u);
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// For each output, the first configured variable holding a non-empty name list supplies the
    /// names to write. Otherwise the fixed default names are used.
    /// </summary>
    private static BoxOutputVariables BuildOutputVariables(OmsiComplMapObjInst obj)
    {
        IReadOnlyList<string> primo = ReadVariableNameList(obj, ["signal_var_primo", "output_primo", "out_primo"], ["pref_primo", "preference_primo", "signal_primo", "smer_primo"]);
        IReadOnlyList<string> levo = ReadVariableNameList(obj, ["signal_var_levo", "output_levo", "out_levo"], ["pref_levo", "preference_levo", "signal_levo", "smer_levo"]);
        IReadOnlyList<string> pravo = ReadVariableNameList(obj, ["signal_var_pravo", "output_pravo", "out_pravo"], ["pref_pravo", "preference_pravo", "signal_pravo", "smer_pravo"]);
        IReadOnlyList<string> state = ReadVariableNameList(obj, ["signal_var_state", "output_state", "out_state"], ["pref_state", "preference_state"]);
        IReadOnlyList<string> line = ReadVariableNameList(obj, ["signal_var_line", "output_line", "out_line"], ["pref_line", "preference_line"]);
        IReadOnlyList<string> bus = ReadVariableNameList(obj, ["signal_var_bus", "output_bus", "out_bus"], ["pref_bus", "preference_bus"]);
        return new BoxOutputVariables(primo, levo, pravo, state, line, bus);
    }

    /// <summary>
    /// Green lists merge crossing-relative group specs with explicitly listed specs. Red lists come
    /// only from the explicit conflict variables.
    /// </summary>
    private static BoxSignalRules BuildSignalRules(OmsiComplMapObjInst obj)
    {
        IReadOnlyList<string> crossingPrefixes = ResolveCrossingSpecPrefixes(obj);
        IReadOnlyList<string> straightGreen = MergeSignalSpecs(
            ReadCrossingGroupSpecs(obj, crossingPrefixes, ["primo_skupina", "skupina_primo", "group_primo", "primo_group"]),
            ReadSignalSpecList(obj, ["signal_group_primo", "signal_groups_primo", "green_signal_primo", "green_primo", "semafor_primo", "semafory_primo", "zelena_primo", "sg_primo"]));
        IReadOnlyList<string> leftGreen = MergeSignalSpecs(
            ReadCrossingGroupSpecs(obj, crossingPrefixes, ["levo_skupina", "skupina_levo", "group_levo", "levo_group"]),
            ReadSignalSpecList(obj, ["signal_group_levo", "signal_groups_levo", "green_signal_levo", "green_levo", "semafor_levo", "semafory_levo", "zelena_levo", "sg_levo"]));
        IReadOnlyList<string> rightGreen = MergeSignalSpecs(
            ReadCrossingGroupSpecs(obj, crossingPrefixes, ["pravo_skupina", "skupina_pravo", "group_pravo", "pravo_group"]),
            ReadSignalSpecList(obj, ["signal_group_pravo", "signal_groups_pravo", "green_signal_pravo", "green_pravo", "semafor_pravo", "semafory_pravo", "zelena_pravo", "sg_pravo"]));
        IReadOnlyList<string> straightRed = ReadSignalSpecList(obj, ["red_signal_primo", "red_signals_primo", "conflict_groups_primo", "conflict_primo", "cervena_primo", "red_primo"]);
        IReadOnlyList<string> leftRed = ReadSignalSpecList(obj, ["red_signal_levo", "red_signals_levo", "conflict_groups_levo", "conflict_levo", "cervena_levo", "red_levo"]);
        IReadOnlyList<string> rightRed = ReadSignalSpecList(obj, ["red_signal_pravo", "red_signals_pravo", "conflict_groups_pravo", "conflict_pravo", "cervena_pravo", "red_pravo"]);
        return new BoxSignalRules(straightGreen, leftGreen, rightGreen, straightRed, leftRed, rightRed);
    }

    /// <summary>
    /// Every variable name is checked both as a string list and as a float. A nonzero float is
    /// rounded to integer text first, so 2.4 becomes "2". The results are deduplicated
    /// case-insensitively.
    /// </summary>
    private static IReadOnlyList<string> ReadCrossingGroupSpecs(OmsiComplMapObjInst obj, IReadOnlyList<string> crossingPrefixes, IReadOnlyList<string> variableNames)
    {
        if (crossingPrefixes.Count == 0)
        {
            return [];
        }

        List<string> specs = [];
        foreach (string variableName in variableNames)
        {
            foreach (string item in ParseNameList(ReadStringVar(obj, variableName)))
            {
                AddCrossingGroupSpec(specs, crossingPrefixes, item);
            }

            if (TryReadFloatVar(obj, variableName, out float fieldValue) && Math.Abs(fieldValue) > 0.001f)
            {
                AddCrossingGroupSpec(specs, crossingPrefixes, MathF.Round(fieldValue).ToString("0", CultureInfo.InvariantCulture));
            }
        }

        return specs.Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// A value already holding ':' is taken as a full spec as written. Otherwise it is attached to
    /// every prefix, e.g. "2" with prefixes crossing:3 and crossing:7 gives "crossing:3:traffic:2"
    /// and "crossing:7:traffic:2".
    /// </summary>
    private static void AddCrossingGroupSpec(List<string> target, IReadOnlyList<string> crossingPrefixes, string groupValue)
    {
        if (string.IsNullOrWhiteSpace(groupValue))
        {
            return;
        }

        string value = groupValue.Trim();
        if (value.Contains(':', StringComparison.Ordinal))
        {
            target.Add(value);
            return;
        }

        foreach (string prefix in crossingPrefixes)
        {
            target.Add(prefix + ":traffic:" + value);
        }
    }

    private static IReadOnlyList<string> MergeSignalSpecs(params IReadOnlyList<string>[] sources)
    {
        return sources.SelectMany(source => source).Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// The first name list found wins; later config variables are not merged in.
    /// </summary>
    private static IReadOnlyList<string> ReadVariableNameList(OmsiComplMapObjInst obj, IReadOnlyList<string> configVariableNames, IReadOnlyList<string> fallback)
    {
        foreach (string variableName in configVariableNames)
        {
            IReadOnlyList<string> values = ParseNameList(ReadStringVar(obj, variableName));
            if (values.Count > 0)
            {
                return values;
            }
        }

        return fallback;
    }

    private static IReadOnlyList<string> ReadSignalSpecList(OmsiComplMapObjInst obj, IReadOnlyList<string> variableNames)
    {
        foreach (string variableName in variableNames)
        {
            IReadOnlyList<string> values = ParseNameList(ReadStringVar(obj, variableName));
            if (values.Count > 0)
            {
                return values;
            }
        }

        return [];
    }

    /// <summary>
    /// Tries the float variable first and falls back to a string variable with at most three
    /// decimals, e.g. 1.23456 becomes "1.235". A name found in neither table is silently skipped.
    /// </summary>
    private static void WriteOutputVariables(OmsiComplMapObjInst obj, IReadOnlyList<string> names, float value)
    {
        foreach (string name in names)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            if (!TryWriteFloatVar(obj, name, value))
            {
                _ = TryWriteStringVar(obj, name, value.ToString("0.###", CultureInfo.InvariantCulture));
            }
        }
    }

    /// <summary>
    /// The mirror of WriteOutputVariables: writes a string first, and only when that fails and the
    /// value parses as a float does it write a float.
    /// </summary>
    private static void WriteOutputStrings(OmsiComplMapObjInst obj, IReadOnlyList<string> names, string value)
    {
        foreach (string name in names)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            if (!TryWriteStringVar(obj, name, value) && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float number))
            {
                _ = TryWriteFloatVar(obj, name, number);
            }
        }
    }

    private static bool TryReadFloatVar(OmsiComplMapObjInst obj, string name, out float value)
    {
        value = 0;
        try
        {
            if (!TryFindFloatVarName(obj, name, out string actualName))
            {
                return false;
            }

            value = obj.GetVariable(actualName);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static bool TryWriteFloatVar(OmsiComplMapObjInst obj, string name, float value)
    {
        try
        {
            if (!TryFindFloatVarName(obj, name, out string actualName))
            {
                return false;
            }

            obj.SetVariable(actualName, value);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static bool TryWriteStringVar(OmsiComplMapObjInst obj, string name, string value)
    {
        try
        {
            if (!TryFindStringVarName(obj, name, out string actualName))
            {
                return false;
            }

            obj.SetStringVariable(actualName, value);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Missing variables, null values and read failures all come back as an empty string; found
    /// values are trimmed.
    /// </summary>
    private static string ReadStringVar(OmsiComplMapObjInst obj, string name)
    {
        try
        {
            if (!TryFindStringVarName(obj, name, out string actualName))
            {
                return "";
            }

            return obj.GetStringVariable(actualName)?.Trim() ?? "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Tries an exact match in the string-variable table first, then a case-insensitive scan. On
    /// success, actual holds the spelling stored in OMSI, which the Get/Set calls need. On failure,
    /// actual stays the requested name and false is returned.
    /// </summary>
    private static bool TryFindStringVarName(OmsiComplMapObjInst obj, string requested, out string actual)
    {
        actual = requested;
        try
        {
            MemArrayStringDict mem = obj.ComplMapObj.SVarStrings;
            if (mem.Contains(requested))
            {
                return true;
            }

            foreach (string? name in mem.WrappedArray)
            {
                if (name is not null && name.Equals(requested, StringComparison.OrdinalIgnoreCase))
                {
                    actual = name;
                    return true;
                }
            }
        }
        catch
        {
            // Some OMSI collections reject malformed memory instead of returning empty data.
        }

        return false;
    }

    /// <summary>
    /// Same lookup as TryFindStringVarName, but against the float-variable name table.
    /// </summary>
    private static bool TryFindFloatVarName(OmsiComplMapObjInst obj, string requested, out string actual)
    {
        actual = requested;
        try
        {
            MemArrayStringDict mem = obj.ComplMapObj.VarStrings;
            if (mem.Contains(requested))
            {
                return true;
            }

            foreach (string? name in mem.WrappedArray)
            {
                if (name is not null && name.Equals(requested, StringComparison.OrdinalIgnoreCase))
                {
                    actual = name;
                    return true;
                }
            }
        }
        catch
        {
            // Some OMSI collections reject malformed memory instead of returning empty data.
        }

        return false;
    }

    /// <summary>
    /// For each name, the string form is tried before the float form, and only positive values
    /// count. When no name yields a positive value, the fallback is returned.
    /// </summary>
    private static float ReadDistance(OmsiComplMapObjInst obj, IReadOnlyList<string> names, float fallback)
    {
        foreach (string name in names)
        {
            string raw = ReadStringVar(obj, name);
            if (TryParseFloat(raw, out float value) && value > 0)
            {
                return value;
            }

            if (TryReadFloatVar(obj, name, out value) && value > 0)
            {
                return value;
            }
        }

        return fallback;
    }

    /// <summary>
    /// The model name comes from FirstNonEmpty over the model, internal model and path fields.
    /// Failing that, a "fileobject:" tag with the file object's address in 8 hex digits is used,
    /// and "?" if even that is unavailable.
    /// </summary>
    private static string ReadObjectModelName(OmsiComplMapObjInst obj)
    {
        try
        {
            string model = FirstNonEmpty(
                SafeRead(() => obj.ComplMapObj.Model, ""),
                SafeRead(() => obj.ComplMapObj.Model_Int, ""),
                SafeRead(() => obj.ComplMapObj.MyPath, ""));
            if (!string.IsNullOrWhiteSpace(model))
            {
                return model;
            }
        }
        catch
        {
            // Some OMSI collections reject malformed memory instead of returning empty data.
        }

        try
        {
            OmsiObject fileObject = obj.MyFileObject;
            if (fileObject is not null && !fileObject.IsNull)
            {
                return "fileobject:" + GetObjectAddress(fileObject).ToString("X8", CultureInfo.InvariantCulture);
            }
        }
        catch
        {
            // Some OMSI collections reject malformed memory instead of returning empty data.
        }

        return "?";
    }

    private static object? GetOmsiMemory(OmsiObject obj)
    {
        try
        {
            return OmsiObjectMemoryProperty?.GetValue(obj);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Caches one Func&lt;int, T&gt; per type, bound to a single memory instance. Switching to
    /// another instance clears the cache, because the old delegates would still read through the
    /// old instance. It looks for a generic ReadMemory taking one int, and throws
    /// MissingMethodException if none exists.
    /// </summary>
    private static T ReadMemoryValue<T>(object memory, int address) where T : unmanaged
    {
        if (!ReferenceEquals(readMemoryDelegateOwner, memory))
        {
            ReadMemoryDelegates.Clear();
            readMemoryDelegateOwner = memory;
        }

        if (!ReadMemoryDelegates.TryGetValue(typeof(T), out Delegate? reader))
        {
            MethodInfo method = memory.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(candidate => candidate.Name == "ReadMemory"
                                             && candidate.IsGenericMethodDefinition
                                             && candidate.GetParameters().Length == 1
                                             && candidate.GetParameters()[0].ParameterType == typeof(int))
                ?? throw new MissingMethodException(memory.GetType().FullName, "ReadMemory<T>(int)");
            reader = method.MakeGenericMethod(typeof(T)).CreateDelegate(typeof(Func<,>).MakeGenericType(typeof(int), typeof(T)), memory);
            ReadMemoryDelegates[typeof(T)] = reader;
        }

        return ((Func<int, T>)reader)(address);
    }

    /// <summary>
    /// Addresses below 1000 are rejected. A wrapper is returned only when the address read back
    /// after the reflected init equals the requested one.
    /// </summary>
    private static OmsiRoadVehicleInst? CreateVehicleWrapper(OmsiHook.OmsiHook omsi, int address)
    {
        try
        {
            object? memory = GetOmsiMemory(omsi.Globals);
            if (memory is null || address < 1000 || OmsiObjectInitMethod is null)
            {
                return null;
            }

            OmsiRoadVehicleInst wrapper = new();
            OmsiObjectInitMethod.Invoke(wrapper, [memory, address]);
            return GetObjectAddress(wrapper) == address ? wrapper : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// False when memory is missing, the address is below 1000, or it differs from a nonzero
    /// expected address. It is also false when the kill flag is set. Otherwise it is true only when
    /// the expected ID is nonzero and matches the ID now in memory, so an expected ID of 0 always
    /// yields false.
    /// </summary>
    private static bool IsVehicleInstanceAlive(OmsiRoadVehicleInst vehicle, int expectedAddress, uint expectedIdCode)
    {
        try
        {
            int address = GetObjectAddress(vehicle);
            object? memory = GetOmsiMemory(vehicle);
            if (memory is null || address < 1000 || (expectedAddress != 0 && address != expectedAddress))
            {
                return false;
            }

            if (ReadMemoryValue<bool>(memory, address + VehicleMarkedForKillingOffset))
            {
                return false;
            }

            uint currentIdCode = ReadMemoryValue<uint>(memory, address + VehicleIdCodeOffset);
            return expectedIdCode != 0 && currentIdCode == expectedIdCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Reads the wrapper's address through the reflected property. Null, a non-int value or an
    /// exception all give 0, which callers treat as no object.
    /// </summary>
    private static int GetObjectAddress(OmsiObject? obj)
    {
        if (obj is null)
        {
            return 0;
        }

        try
        {
            object? value = OmsiObjectAddressProperty?.GetValue(obj);
            return value is int address ? address : 0;
        }
        catch
        {
            return 0;
        }
    }

    private static int ReadAmpelAddress(OmsiPathSegment segment)
    {
        try
        {
            return segment.AmpelAddress;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Asks the tile for the group matching the signal address first. Failing that, it uses the
    /// Ampel index of the segment's path group, accepted only when it lies within the tile's
    /// AmpelGroupCount. Otherwise it returns -1.
    /// </summary>
    private static int ResolveAmpelGroupIndex(OmsiMapKachel kachel, OmsiPathSegment segment, OmsiPathGroup[] pathGroups, int ampelAddress)
    {
        int resolved = SafeRead(() => kachel.FindAmpelGroupIndexForAmpelAddress(ampelAddress), -1);
        if (resolved >= 0)
        {
            return resolved;
        }

        OmsiPathGroupID groupId = SafeRead(() => segment.Group, default);
        if (groupId.pathGroup >= 0 && groupId.pathGroup < pathGroups.Length)
        {
            int mapped = SafeRead(() => pathGroups[groupId.pathGroup].Ampel, -1);
            if (mapped >= 0 && mapped < SafeRead(() => kachel.AmpelGroupCount, 0))
            {
                return mapped;
            }
        }

        return -1;
    }
}
