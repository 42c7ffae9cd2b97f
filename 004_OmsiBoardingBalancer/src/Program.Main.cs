/*
 * Parses the command line, waits for OMSI through OmsiHook, then runs one BoardingRuntime in a
 * loop until Ctrl+C. Each pass calls Tick with the milliseconds elapsed since start and, unless
 * quiet, renders the status at most once per RenderMs. It then sleeps for the delay the runtime
 * chose, and the finally block always calls Shutdown so the runtime can give back what it changed.
 * The helpers below reach OmsiHook's non-public Memory and Address properties by reflection and
 * call its generic ReadMemory and WriteMemory methods. Reads let their exceptions through; writes
 * and address lookups turn any failure into false or 0.
 */
using System.Diagnostics;
using System.Numerics;
using System.Reflection;
using OmsiHook;

namespace OmsiBoardingBalancer;

internal static partial class Program
{
    /// <summary>
    /// Default status period in milliseconds, the same 2000 the help text names; Main uses the
    /// parsed options.RenderMs.
    /// </summary>
    private const int DefaultRenderMs = 2000;
    /// <summary>
    /// Upper bound on the tick delay while the door warning sounds or speed overrides are active;
    /// UpdateAdaptiveDelay takes the smaller of this and --tick-ms, so 250 becomes 100 and 50 stays
    /// 50.
    /// </summary>
    private const int WarningActiveTickMs = 100;
    /// <summary>
    /// Floor of the delay when nothing is pending: with --tick-ms 250 an idle runtime still waits
    /// 1000 ms between ticks, unless a full scan falls due sooner.
    /// </summary>
    private const int IdleProbeTickMs = 1000;
    private const int CabinLinkRefreshMs = 3000;
    private const int NativeEventFullScanMs = 5000;
    private const int VerifiedStagingAnchorTtlMs = 10000;
    /// <summary>
    /// Distance from the bus to its next stop within which staged passengers may be released to
    /// board; passed to ShouldReleaseForBoarding.
    /// </summary>
    private const float StagingReleaseDistanceMeters = 20f;
    /// <summary>
    /// Distance to the next stop passed to ShouldOpenEpisode and to CanVerifyFixedPlatformAxis.
    /// </summary>
    private const float StagingActivationDistanceMeters = 30f;
    /// <summary>
    /// Larger opening distance that ShouldOpenEpisode also receives, next to the door state.
    /// </summary>
    private const float StagingOpenDoorCatchUpDistanceMeters = 80f;
    /// <summary>
    /// Distance passed to ShouldKeepEpisode; once the policy lets the episode go, every staged
    /// passenger is restored.
    /// </summary>
    private const float StagingAbortDistanceMeters = 120f;
    /// <summary>
    /// In ReadBoardingProbe a bus at its station moving slower than this in either direction opens
    /// the boarding window; the same limit goes to ShouldReleaseForBoarding.
    /// </summary>
    private const float StagingReleaseSpeedMetersPerSecond = 1.5f;
    /// <summary>
    /// Threshold that CanVerifyFixedPlatformAxis compares with the horizontal length of the unit
    /// front-to-rear axis.
    /// </summary>
    private const float StagingStopAxisSourceMinAlignment = 0.85f;
    /// <summary>
    /// How far behind a single bus TryBuildFrontOnlyAxisTarget places the synthetic rear point
    /// along the bus's heading.
    /// </summary>
    private const float FrontOnlyAxisLengthMeters = 12f;
    /// <summary>
    /// ResolveRearVehicle rejects a rear vehicle whose world position lies farther than this from
    /// the front bus.
    /// </summary>
    private const float RearSectionMaxDistanceMeters = 30f;
    private const int AntiBugCarMaximumRemovalsPerScan = 12;
    private const float AntiBugCarStoppedSpeedMetersPerSecond = 0.5f;
    /// <summary>
    /// The Local\ prefix places the named event in the current session's namespace.
    /// </summary>
    private const string WheelchairCabinIsolationEventName = @"Local\RalmeTo.WheelchairCabinIsolation.v1";
    private static readonly string[] DoorWarningVariableNames = { "door_warning", "doorwarn_sound" };
    /// <summary>
    /// Shared empty, case-insensitive set that stands for unknown trip stops;
    /// FilterCandidatesForScheduledTrip applies no trip filter when given an empty set.
    /// </summary>
    private static readonly ISet<string> EmptyRouteStopSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    // Memory layout of OMSI as this part reads it.
    private const int RoadVehiclesAddress = 8787208;
    /// <summary>
    /// Absolute address of the player's index into that road-vehicle list.
    /// </summary>
    private const int PlayerVehicleIndexAddress = 8787776;
    /// <summary>
    /// Offset from the globals object to the pointer of the human array that ReadHumanSceneToken
    /// walks.
    /// </summary>
    private const int GlobalsHumansOffset = 0x20;
    /// <summary>
    /// Offset of the local position vector, read the same way for vehicles and for humans.
    /// </summary>
    private const int VehiclePositionOffset = 4;
    private const int VehicleDefinitionOffset = 0xA00;
    private const int VehicleOnLoadedTileOffset = 0x3A0;
    private const int VehicleWasCalculatedOffset = 0x3A1;
    private const int VehicleLocalVelocityZOffset = 0x3A4;
    private const int VehicleScheduleValidOffset = 0x908;
    /// <summary>
    /// Human fields as byte offsets from the human's address: the bus binding is kept as an address
    /// plus an id code, and the stop as an index plus an id code.
    /// </summary>
    private const int HumanMyBusOffset = 1716;
    private const int HumanMyBusCodeOffset = 1720;
    private const int HumanStationOffset = 1724;
    private const int HumanStationIdCodeOffset = 1728;
    private const int HumanAIModeExOffset = 1733;
    private const int HumanSubModeOffset = 1734;
    /// <summary>
    /// Walking target vector that staging writes and reads back to confirm a door commit.
    /// </summary>
    private const int HumanTargetOffset = 0x700;
    private const int HumanTargetMatrixAddressOffset = 0x70C;
    private const int HumanTargetXMinActiveOffset = 0x710;
    private const int HumanTargetXMinOnZOffset = 0x711;
    private const int HumanTargetXMinInvOffset = 0x712;
    private const int HumanWaitBeforeEndOffset = 0x713;
    private const int HumanAnimContinueOffset = 0x714;
    private const int HumanAnimRefreshOffset = 0x715;
    private const int HumanStateOffset = 0x718;
    private const int HumanEntryExitOffset = 0x71C;
    private const int HumanBusPartOffset = 0x720;
    /// <summary>
    /// Seat, part, speed and boarding fields read into each HumanCandidate and into the warning
    /// speed samples.
    /// </summary>
    private const int HumanSeatNrBusOffset = 0x724;
    private const int HumanMaxSpeedOffset = 0x728;
    private const int HumanDesiredSpeedOffset = 0x72C;
    private const int HumanEnterBusAtOffset = 0x730;

    /// <summary>
    /// Usage text, written to standard output for help and to standard error after a parse error.
    /// </summary>
    private const string HelpText =
        "OmsiBoardingBalancer - rozdeluje nastupujici cestujici mezi dvere predni a zadni casti klouboveho autobusu.\n" +
        "Pouziti: OmsiBoardingBalancer [volby]\n" +
        "  -h, /?, --help             tato napoveda\n" +
        "  --dry-run                  jen pocita, nic nezapisuje\n" +
        "  --station-fallback         bere i cestujici cekajici na pristi zastavce\n" +
        "  --stage-waiting            rozestavi cekajici cestujici podel dveri (zapne --station-fallback)\n" +
        "  --request-doors            zada o otevreni prirazenych dveri\n" +
        "  --fix-existing-rear        jen opravi dvere cestujicich uz prirazenych zadni casti\n" +
        "  --quiet                    nevypisuje stav\n" +
        "  --verbose-log              podrobnosti i pri presmerovanem vystupu\n" +
        "  --antibug-cars             odstranuje zaseknute hromady AI aut\n" +
        "  --disable-balancer         bezi jen odstranovani aut\n" +
        "  --rear-offset N            zadni cast je N vozidel za hracovym (1)\n" +
        "  --rear-index N             zadni cast je vozidlo s indexem N\n" +
        "  --rear-ratio X             podil cestujicich do zadni casti (0.5; nad 1 v procentech)\n" +
        "  --max-distance-m X         nejvetsi vzdalenost cestujiciho od autobusu (0 = bez omezeni)\n" +
        "  --tick-ms N                perioda v ms (250; 10..5000)\n" +
        "  --render-ms N              perioda vypisu stavu v ms (2000)\n" +
        "  --rear-bus-part-offset N   cast autobusu zapisovana cestujicim zadnich dveri (0)\n" +
        "  --front-doors \"1,2\"        pouzite dvere predni casti (od 1)\n" +
        "  --rear-doors \"1,3\"         pouzite dvere zadni casti (od 1)";

    /// <summary>
    /// Looked up once; when the property is not found it stays null, and GetOmsiMemory then returns
    /// null for every object.
    /// </summary>
    private static readonly PropertyInfo? OmsiObjectMemoryProperty =
        typeof(OmsiObject).GetProperty("Memory", BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>
    /// Looked up once; when null, GetObjectAddress returns 0 for every object.
    /// </summary>
    private static readonly PropertyInfo? OmsiObjectAddressProperty =
        typeof(OmsiObject).GetProperty("Address", BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>
    /// Typed ReadMemory&lt;T&gt; delegates keyed by T, all bound to readMemoryDelegateOwner; a
    /// plain Dictionary with no locking.
    /// </summary>
    private static readonly Dictionary<Type, Delegate> ReadMemoryDelegates = new();

    /// <summary>
    /// The memory object the cached delegates were created on; compared by reference in
    /// ReadMemoryValue.
    /// </summary>
    private static object? readMemoryDelegateOwner;

    /// <summary>
    /// Exit code 2 for arguments that cannot be parsed, 0 for help or a normal quit; other
    /// exceptions leave Main uncaught.
    /// </summary>
    private static async Task<int> Main(string[] args)
    {
        AppOptions options;
        try
        {
            // Only InvalidOperationException counts as a usage error here; anything else thrown by
            // parsing propagates.
            options = AppOptions.Parse(args);
        }
        catch (InvalidOperationException ex)
        {
            Console.Error.WriteLine(ex.Message);
            Console.Error.WriteLine(HelpText);
            return 2;
        }

        if (options.ShowHelp)
        {
            Console.WriteLine(HelpText);
            return 0;
        }

        // Disposed when Main returns, after the finally block has already called Shutdown.
        using var omsi = new OmsiHook.OmsiHook();
        if (!options.Quiet)
        {
            Console.WriteLine("Cekam na OMSI...");
        }

        // Awaited before the Ctrl+C handler is registered, so during attaching that key still ends
        // the process the default way.
        await omsi.AttachToOMSI();
        var runtime = new BoardingRuntime(options);
        using var quit = new ManualResetEventSlim();
        // Setting e.Cancel keeps the process alive, so the loop ends normally and Shutdown still
        // runs.
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            quit.Set();
        };

        // Every timestamp the runtime receives is milliseconds since this point, so the first tick
        // sees a value near 0.
        var clock = Stopwatch.StartNew();
        // Zero makes the very first pass render the status at once.
        long nextRenderMs = 0;
        try
        {
            while (!quit.IsSet)
            {
                long nowMs = clock.ElapsedMilliseconds;
                runtime.Tick(omsi, nowMs);
                if (!options.Quiet && nowMs >= nextRenderMs)
                {
                    runtime.Render();
                    nextRenderMs = nowMs + options.RenderMs;
                }

                // The wait ends early when Ctrl+C sets the event, so quitting does not wait out
                // the full delay.
                quit.Wait(runtime.CurrentDelayMs);
            }
        }
        finally
        {
            // Runs even when Tick or Render throws, so staged passengers and changed speeds are
            // restored before the exception leaves Main.
            runtime.Shutdown();
        }

        return 0;
    }

    /// <summary>
    /// Null when the property is missing or reading it throws; callers treat null as no memory
    /// access.
    /// </summary>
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
    /// Throws MissingMethodException when the memory type has no matching ReadMemory&lt;T&gt;(int),
    /// and lets exceptions from the read itself through, so callers wrap it in try blocks or
    /// SafeRead.
    /// </summary>
    private static T ReadMemoryValue<T>(object memory, int address) where T : unmanaged
    {
        // The cached delegates are bound to one memory object, so the cache is dropped whenever a
        // different memory instance is passed in.
        if (!ReferenceEquals(readMemoryDelegateOwner, memory))
        {
            ReadMemoryDelegates.Clear();
            readMemoryDelegateOwner = memory;
        }

        if (!ReadMemoryDelegates.TryGetValue(typeof(T), out Delegate? reader))
        {
            MethodInfo method = FindGenericMemoryMethod(memory, "ReadMemory", 1)
                ?? throw new MissingMethodException(memory.GetType().FullName, "ReadMemory<T>(int)");
            // The closed generic method is bound to the memory instance as a Func<int, T>, so
            // ReadMemoryValue<uint> builds its delegate once and later calls skip reflection.
            reader = method.MakeGenericMethod(typeof(T)).CreateDelegate(typeof(Func<,>).MakeGenericType(typeof(int), typeof(T)), memory);
            ReadMemoryDelegates[typeof(T)] = reader;
        }

        return ((Func<int, T>)reader)(address);
    }

    /// <summary>
    /// False for null memory or address 0, when no WriteMemory method is found, or when the call
    /// throws; true only after the method ran.
    /// </summary>
    private static bool WriteMemoryValue<T>(object? memory, int address, T value) where T : unmanaged
    {
        if (memory is null || address == 0)
        {
            return false;
        }

        try
        {
            // Unlike reads, no delegate is cached: each write looks up the method and invokes it
            // by reflection.
            MethodInfo? method = FindGenericMemoryMethod(memory, "WriteMemory", 2);
            method?.MakeGenericMethod(typeof(T)).Invoke(memory, new object[] { address, value });
            return method is not null;
        }
        catch
        {
            return false;
        }
    }

    private static MethodInfo? FindGenericMemoryMethod(object memory, string name, int parameterCount)
    {
        // The first generic method of that name and parameter count with an int first parameter.
        return memory.GetType()
            .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .FirstOrDefault(method =>
                method.Name.Equals(name, StringComparison.Ordinal) &&
                method.IsGenericMethodDefinition &&
                method.GetParameters().Length == parameterCount &&
                method.GetParameters()[0].ParameterType == typeof(int));
    }

    /// <summary>
    /// Returns 0 for a null object, a missing property, a non-int value or a throwing read; callers
    /// treat addresses below 1000 as no object.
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
}
