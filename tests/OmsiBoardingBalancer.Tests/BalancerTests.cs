/*
 * Drives the boarding program's runtime through reflection. Each test copies state.json into a
 * fresh temp folder and edits it, then points the OMSIHOOK_STATE and OMSIHOOK_TRACE variables
 * there and attaches OmsiHook. It builds the runtime from options parsed by the program's own
 * parser and calls Tick with chosen times. Assertions match trace lines as text of the form
 * "WriteMemory 0x<address> = <value>", so fixed substrings pick out the passenger each write
 * touched.
 */
using System.Reflection;
using System.Text.Json.Nodes;

namespace OmsiBoardingBalancer.Tests;

/// <summary>
/// Each job runs through the part's own BoardingRuntime (reached by reflection, as Main creates it)
/// against the OmsiHook stand-in on a small state: state.json is an articulated bus (front 1001,
/// rear 1002, two doors each) at its stop 777, four passengers bound to the front part (humans
/// 0..3 at 0x2000000 + i * 0x4000), a waiting child (4), a waiting wheelchair user (5) and a pile
/// of five stopped AI cars. Results are read from the stand-in's write trace.
/// </summary>
public class BalancerTests
{
    /// <summary>
    /// Finds private, nested and static members as well as public ones.
    /// </summary>
    private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
    /// <summary>
    /// Loaded by assembly-qualified name, so the program assembly must sit beside the test
    /// assembly.
    /// </summary>
    private static readonly Type ProgramType = Type.GetType("OmsiBoardingBalancer.Program, OmsiBoardingBalancer")!;
    private static readonly Type RuntimeType = ProgramType.GetNestedType("BoardingRuntime", Any)!;
    private static readonly Type OptionsType = ProgramType.GetNestedType("AppOptions", Any)!;

    /// <summary>
    /// Holds one test's run: the hooked game, the runtime object, and the files it reads and
    /// writes.
    /// </summary>
    private sealed class Run
    {
        public readonly OmsiHook.OmsiHook Omsi = new();
        public object Runtime = null!;
        public string StatePath = null!;
        public string TracePath = null!;

        /// <summary>
        /// A missing trace file means nothing was written, and it is read as an empty list.
        /// </summary>
        public string[] Trace => File.Exists(TracePath) ? File.ReadAllLines(TracePath) : [];

        /// <summary>
        /// Each time becomes the now argument of one runtime Tick, in the given order. Returning
        /// the run lets a test chain further calls.
        /// </summary>
        public Run Tick(params long[] times)
        {
            foreach (long now in times) RuntimeType.GetMethod("Tick")!.Invoke(Runtime, [Omsi, now]);
            return this;
        }

        public void Call(string method) => RuntimeType.GetMethod(method)!.Invoke(Runtime, null);
    }

    /// <summary>
    /// Calls the program's own option parser, so tests get the same defaults and checks as the
    /// command line.
    /// </summary>
    private static object Options(params string[] args) => OptionsType.GetMethod("Parse", Any)!.Invoke(null, [args])!;

    private static Run Start(Action<JsonObject> edit, params string[] args)
    {
        // Each run edits its own copy of state.json, so no test sees another test's changes.
        JsonObject state = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "state.json")))!.AsObject();
        edit(state);
        string dir = Path.Combine(Path.GetTempPath(), "obb-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var run = new Run { StatePath = Path.Combine(dir, "state.json"), TracePath = Path.Combine(dir, "trace.txt") };
        File.WriteAllText(run.StatePath, state.ToJsonString());
        // The variables are set before AttachToOMSI, so the attach and later writes use this run's
        // files. They are process-wide, so the run started last decides which files are used.
        Environment.SetEnvironmentVariable("OMSIHOOK_STATE", run.StatePath);
        Environment.SetEnvironmentVariable("OMSIHOOK_TRACE", run.TracePath);
        run.Omsi.AttachToOMSI().Wait();
        // The runtime's constructor takes the parsed options and may be non-public, which is why
        // the binding flags are passed.
        run.Runtime = Activator.CreateInstance(RuntimeType, Any, null, [Options(args)], null)!;
        return run;
    }

    /// <summary>
    /// Removes human 5, the wheelchair user. Most tests run without one, because that passenger
    /// changes how cabins are linked.
    /// </summary>
    private static void NoWheelchair(JsonObject state) => state["humans"]!.AsArray().RemoveAt(5);

    private static JsonObject Human(JsonObject state, int index) => state["humans"]![index]!.AsObject();

    /// <summary>
    /// This is the write expected on a passenger bound to the rear part, whose code is 1002.
    /// </summary>
    private const string BoundToRear = "6B0 = {Index=1, Address=16793600, Code=1002}";

    [Theory]
    [InlineData("50", new[] { "0x2008", "0x200C" })]
    [InlineData("25", new[] { "0x200C" })]
    [InlineData("0", new string[0])]
    public void Balancing_moves_the_rearmost_share_to_the_rear_part_and_its_doors(string ratio, string[] movedToRear)
    {
        // Only the four front passengers can move. Door numbers on the command line are one-based.
        Run run = Start(NoWheelchair, "--rear-ratio", ratio, "--front-doors", "1", "--rear-doors", "2", "--rear-bus-part-offset", "1").Tick(0);

        // Substring(12, 6) skips "WriteMemory " and keeps the first six address characters, which
        // name the passenger: 0x2008 is human 2 and 0x200C is human 3. At 50 % the last two of
        // four move, at 25 % one moves, and at 0 % none do.
        Assert.Equal(movedToRear, run.Trace.Where(line => line.EndsWith(BoundToRear)).Select(line => line.Substring(12, 6)));
        // Each moved passenger gets the value 1, which is rear door 2 turned zero-based.
        Assert.All(movedToRear, human => Assert.Contains($"WriteMemory {human}720 = 1", run.Trace));
        Assert.DoesNotContain(run.Trace, line => line.EndsWith("71C = 1"));
    }

    [Fact]
    public void Request_doors_raises_the_request_of_every_decided_entry()
    {
        // The second tick writes the same requests again. Distinct counts each one once, so 4
        // means one request per decided entry.
        Run run = Start(NoWheelchair, "--request-doors").Tick(0, 300);

        Assert.Equal(4, run.Trace.Where(line => line.StartsWith("Set array") && line.EndsWith("] = 1")).Distinct().Count());
    }

    [Theory]
    [InlineData(true, "Pass_Cabin_useAlsoNextVeh = False", 4)]
    [InlineData(false, "= True", 2)]
    public void Cabins_are_linked_unless_a_wheelchair_user_is_at_the_stop(bool wheelchair, string write, int count)
    {
        // With the wheelchair user at the stop, there are four cabin writes and all are False.
        // Without that user, there are two and all are True.
        Run run = Start(state => { if (!wheelchair) NoWheelchair(state); }).Tick(0);

        // Lines are matched on the last word of the expected write, either False or True.
        Assert.Equal(count, run.Trace.Count(line => line.StartsWith("Set OmsiRoadVehicleInst") && line.Contains(write.Split(' ').Last())));
        Assert.DoesNotContain(run.Trace, line => line.StartsWith("Set OmsiRoadVehicleInst") && !line.Contains(write.Split(' ').Last()));
    }

    [Fact]
    public void Stage_waiting_spreads_passengers_over_the_doors_then_releases_them_to_their_door()
    {
        Run run = Start(state =>
        {
            NoWheelchair(state);
            // Human 4 is made to wait outside any bus. A copy with id 5006 is placed at z = -2, so
            // two passengers wait at different points.
            Human(state, 4)["bus"] = 0;
            state["humans"]!.AsArray().Add(JsonNode.Parse(Human(state, 4).ToJsonString().Replace("5005", "5006").Replace("[3,0,1]", "[3,0,-2]")));
        }, "--stage-waiting").Tick(0);

        // Staging writes 257 to both passengers. Human 4 keeps (3, 0, 1), and the copy at
        // 0x2014000 is placed at z = -19.9.
        Assert.Equal(
            ["WriteMemory 0x20106C4 = 257", "WriteMemory 0x2010700 = {x=3, y=0, z=1}", "WriteMemory 0x20146C4 = 257", "WriteMemory 0x2014700 = {x=3, y=0, z=-19.9}"],
            run.Trace.Where(line => line.Contains("6C4 = 257") || line.Contains("700 = ")));

        // A later tick writes the copy at z = -11.76 and binds it to the rear part, and both
        // passengers then get 769.
        run.Tick(300);
        Assert.Contains("WriteMemory 0x2014700 = {x=3, y=0, z=-11.76}", run.Trace);
        Assert.Contains("WriteMemory 0x20146B0 = {Index=1, Address=16793600, Code=1002}", run.Trace);
        Assert.Equal(2, run.Trace.Count(line => line.EndsWith("6C4 = 769")));
    }

    [Theory]
    [InlineData(true, new[] { "0x20106C4" })]
    [InlineData(false, new[] { "0x20106C4", "0x20146C4" })]
    public void Stage_waiting_skips_passengers_whose_target_is_not_ahead_on_the_trip(bool scheduled, string[] staged)
    {
        Run run = Start(state =>
        {
            NoWheelchair(state);
            // Human 4 heads to a stop further along the trip, while the copy heads to a stop that
            // is not on it.
            Human(state, 4)["targetStation"] = "Ahead";
            state["humans"]!.AsArray().Add(JsonNode.Parse(Human(state, 4).ToJsonString().Replace("5005", "5006").Replace("[3,0,1]", "[3,0,-2]").Replace("Ahead", "Elsewhere")));
            JsonNode schedule = state["roadVehicles"]![0]!["schedule"]!;
            schedule["AI_Scheduled_Info_Valid"] = scheduled;
            schedule["AI_Scheduled_Trip"] = 0;
            schedule["AI_Scheduled_NextBusstop"] = 1;
            // The next stop is index 1, "Here", so "Ahead" lies ahead and "Elsewhere" is not on
            // the trip.
            state["timetable"] = JsonNode.Parse("""{"trips":[{"name":"177_1.ttp","busstops":["Start","Here","Ahead","Further"]}]}""");
        }, "--stage-waiting").Tick(0);

        // With a valid schedule only human 4 is staged; without one both are. Substring(12, 9)
        // keeps the whole address, and sorting fixes the order.
        Assert.Equal(staged, run.Trace.Where(line => line.EndsWith("6C4 = 257")).Select(line => line.Substring(12, 9)).OrderBy(address => address));
    }

    [Fact]
    public void A_staged_passenger_still_held_is_restored_on_shutdown()
    {
        Run run = Start(state =>
        {
            NoWheelchair(state);
            JsonObject bus = state["roadVehicles"]![0]!.AsObject();
            // A bus that is moving, 25 m short of its stop and not at the station keeps the staged
            // passenger held.
            bus["speed"] = 11;
            bus["schedule"]!["AI_Scheduled_NextBusstopDist"] = 25;
            bus["schedule"]!["AI_Scheduled_AtStation"] = 0;
        }, "--stage-waiting").Tick(0);
        Assert.Contains("WriteMemory 0x20106C4 = 257", run.Trace);
        Assert.DoesNotContain(run.Trace, line => line.EndsWith("6C4 = 769"));

        run.Call("Shutdown");
        // Shutdown restores the original position, then writes 1 where staging wrote 257; these
        // are the last two writes.
        Assert.Equal(["WriteMemory 0x2010700 = {x=3, y=0, z=1}", "WriteMemory 0x20106C4 = 1"], run.Trace.Skip(run.Trace.Length - 2));
    }

    [Fact]
    public void Door_warning_boosts_walking_passengers_and_shutdown_gives_their_speeds_back()
    {
        Run run = Start(state => { NoWheelchair(state); state["roadVehicles"]![0]!["vars"]!["door_warning"] = 1; }).Tick(0);
        // Each of the four walking passengers gets two raised values. Shutdown writes back exactly
        // half of each: 1.4 for 2.8 and 1.2 for 2.4.
        Assert.Equal(4, run.Trace.Count(line => line.EndsWith("728 = 2.8")));
        Assert.Equal(4, run.Trace.Count(line => line.EndsWith("72C = 2.4")));

        run.Call("Shutdown");
        Assert.Equal(4, run.Trace.Count(line => line.EndsWith("728 = 1.4")));
        Assert.Equal(4, run.Trace.Count(line => line.EndsWith("72C = 1.2")));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Antibug_cars_marks_a_pile_seen_in_three_scans_with_or_without_the_balancer(bool disableBalancer)
    {
        // Ticks at 0 and 4000 make two scans, one short of the three that mark a pile.
        Run run = Start(_ => { }, disableBalancer ? ["--antibug-cars", "--disable-balancer"] : ["--antibug-cars"]).Tick(0, 4000);
        Assert.DoesNotContain(run.Trace, line => line.EndsWith("25C = True"));

        run.Tick(8000);
        // The third scan marks all five cars, at 0x1008 through 0x1018 in steps of 4. Passenger
        // writes appear only when the balancer runs.
        Assert.Equal(["0x1008", "0x100C", "0x1010", "0x1014", "0x1018"], run.Trace.Where(line => line.EndsWith("25C = True")).Select(line => line.Substring(12, 6)));
        Assert.Equal(!disableBalancer, run.Trace.Any(line => line.StartsWith("WriteMemory 0x20")));
    }

    [Theory]
    [InlineData("AI_Scheduled_Info_Valid", true)]
    [InlineData("speed", 10)]
    [InlineData("remove", 0)]
    public void Antibug_leaves_scheduled_moving_and_small_piles(string change, object value)
    {
        // Each variant breaks one condition: the first car gets a valid schedule, moves at speed
        // 10, or is removed, which leaves four cars.
        Run run = Start(state =>
        {
            JsonArray cars = state["aiRoadVehicles"]!.AsArray();
            if (change == "remove") cars.RemoveAt(0);
            else if (change == "speed") cars[0]!["speed"] = (int)value;
            else cars[0]!["schedule"] = new JsonObject { [change] = (bool)value };
        }, "--antibug-cars", "--disable-balancer").Tick(0, 4000, 8000);

        // The balancer is off as well, so no write of any kind is expected.
        Assert.Empty(run.Trace);
    }

    [Fact]
    public void Fix_existing_rear_only_sets_the_rear_door_of_passengers_already_on_the_rear_part()
    {
        // Human 3 is already on the rear part. With rear door 1 it is the only passenger written,
        // and the value written is 0, the zero-based door.
        Run run = Start(state => { NoWheelchair(state); Human(state, 3)["busPart"] = 1; }, "--fix-existing-rear", "--rear-doors", "1").Tick(0);

        Assert.Equal(["WriteMemory 0x200C71C = 0"], run.Trace.Where(line => line.StartsWith("WriteMemory 0x20")));
    }

    [Fact]
    public void Dry_run_writes_nothing()
    {
        // Every writing option is on and shutdown is called, yet the trace file is never created.
        Run run = Start(state => state["roadVehicles"]![0]!["vars"]!["door_warning"] = 1,
            "--dry-run", "--stage-waiting", "--request-doors", "--antibug-cars").Tick(0, 4000, 8000);
        run.Call("Shutdown");

        Assert.Empty(run.Trace);
    }

    [Theory]
    [InlineData("--verbose-log", true)]
    [InlineData("--quiet", false)]
    public void Verbose_log_lists_the_decisions_and_quiet_keeps_them(string option, bool listed)
    {
        Run run = Start(NoWheelchair, option).Tick(0);
        var output = new StringWriter();
        TextWriter console = Console.Out;
        Console.SetOut(output);
        // Render writes to Console.Out, which is swapped for a buffer and put back even if the
        // call throws.
        try { run.Call("Render"); } finally { Console.SetOut(console); }

        // The listed decision belongs to human 3 (0x0200C000, id 5004), which is sent to the rear
        // part at door 2.
        Assert.Equal(listed, output.ToString().Contains("clovek 0x0200C000 id 5004 -> zadni cast, dvere 2"));
    }

    [Theory]
    [InlineData("--help", 0, "Pouziti: OmsiBoardingBalancer")]
    [InlineData("--rear-ratio", 2, "Volba --rear-ratio potrebuje hodnotu.")]
    [InlineData("--bogus", 2, "Neznama volba: --bogus")]
    public void Main_prints_help_and_rejects_a_bad_option(string arg, int exitCode, string text)
    {
        var output = new StringWriter();
        TextWriter console = Console.Out, error = Console.Error;
        Console.SetOut(output);
        Console.SetError(output);
        try
        {
            // Main is async, so its task's Result holds the exit code: 0 after help and 2 for a
            // missing value or an unknown option.
            var main = (Task<int>)ProgramType.GetMethod("Main", Any)!.Invoke(null, [new[] { arg }])!;
            Assert.Equal(exitCode, main.Result);
        }
        finally
        {
            // Output and error share one buffer, and both are put back in finally so later tests
            // write to the real console.
            Console.SetOut(console);
            Console.SetError(error);
        }

        Assert.Contains(text, output.ToString());
    }

    [Fact]
    public void Options_read_percent_ratios_and_one_based_door_lists()
    {
        // "30" is read as a percent, giving 0.3. The door list accepts ";" and "|" with spaces,
        // drops the repeated 3 and turns one-based doors zero-based. A tick of 1 ms comes back as
        // 10.
        object options = Options("--rear-ratio", "30", "--front-doors", "1; 3|3", "--tick-ms", "1");
        Assert.Equal(0.3f, (float)OptionsType.GetProperty("RearRatio")!.GetValue(options)!, 3);
        Assert.Equal([0, 2], (IReadOnlyList<int>)OptionsType.GetProperty("FrontDoors")!.GetValue(options)!);
        Assert.Equal(10, OptionsType.GetProperty("TickMs")!.GetValue(options));
    }

    [Fact]
    public void No_passenger_is_written_after_the_player_bus_changes()
    {
        Run run = Start(NoWheelchair).Tick(0);
        int before = run.Trace.Length;
        Assert.Contains(run.Trace, line => line.EndsWith(BoundToRear));

        // Only playerVehicle changes. The write time is moved five seconds ahead so the rewritten
        // file's time differs from the first write's, and the short sleep comes before the next
        // ticks.
        File.WriteAllText(run.StatePath, File.ReadAllText(run.StatePath).Replace("\"playerVehicle\":0", "\"playerVehicle\":1"));
        File.SetLastWriteTimeUtc(run.StatePath, DateTime.UtcNow.AddSeconds(5));
        Thread.Sleep(300);
        run.Tick(1000, 2000, 3000);

        // Ticks after the switch must not touch any passenger's memory.
        Assert.DoesNotContain(run.Trace.Skip(before), line => line.StartsWith("WriteMemory 0x20"));
    }
}
