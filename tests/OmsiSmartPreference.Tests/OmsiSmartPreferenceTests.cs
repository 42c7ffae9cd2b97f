/*
 * Runs the preference program three ways against JSON state in a folder of its own. Main runs on a
 * thread-pool task and stops when its static quitRequested field is set. The built executable runs
 * as a child process whose output is captured. A PreferenceRuntime is built by reflection and
 * ticked with chosen times. WriteState lays out the map, Bus adds AI buses, and assertions read
 * the trace file, mostly its SetAmpelGroupTime values and the box's primo and pref_line writes.
 */
using System.Diagnostics;
using System.Globalization;
using System.Reflection;

namespace OmsiSmartPreference.Tests;

/// <summary>
/// Runs the program against the OmsiHook stand-in: a crossing (IDCode 3) whose one ampel group
/// switches light A (the box's, "primo_skupina": "0") and light B against each other on a 17 s
/// cycle: A red 0-4, red-yellow 4-5, green 5-15, yellow 15-16, red; B green 0-2, yellow 2-3, red,
/// red-yellow 16-17. The box at (100, 50) faces -X; a bus of line 177 comes from x = 0.
/// </summary>
public class OmsiSmartPreferenceTests
{
    /// <summary>
    /// Finds private and static members as well as public ones.
    /// </summary>
    private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
    private const string Box = """
        { "idCode": 501, "model": "preference.sco", "position": [100, 0, 50], "hdg": 180,
          "vars": { "primo": 0, "levo": 0, "pravo": 0 },
          "stringVars": { "primo": "177", "levo": "", "pravo": "", "id_crossing": "3", "primo_skupina": "0", "pref_line": "" } }
        """;

    private static readonly Assembly App = Assembly.Load("OmsiSmartPreference");
    private static readonly Type ProgramType = App.GetType("OmsiSmartPreference.Program")!;
    /// <summary>
    /// Main loops until this static flag is true, so tests set and clear it directly.
    /// </summary>
    private static readonly FieldInfo QuitRequested = ProgramType.GetField("quitRequested", All)!;
    /// <summary>
    /// Each test gets its own instance and therefore its own folder. The constructor points both
    /// OMSIHOOK variables at it before anything attaches.
    /// </summary>
    private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "osp-" + Guid.NewGuid().ToString("N"))).FullName;

    public OmsiSmartPreferenceTests()
    {
        Environment.SetEnvironmentVariable("OMSIHOOK_STATE", StatePath);
        Environment.SetEnvironmentVariable("OMSIHOOK_TRACE", TracePath);
    }

    private string StatePath => Path.Combine(dir, "state.json");

    private string TracePath => Path.Combine(dir, "trace.txt");

    /// <summary>
    /// AI_Scheduled_Line is an index into the timetable's lines, so 0 gives the first, "177" by
    /// default. The id is 2001 plus that index, and the delay is in seconds: 90 shows as +1:30.
    /// </summary>
    private static string Bus(int x, int line = 0, int delay = 90, int z = 50) => $$"""
        { "idCode": {{2001 + line}}, "position": [{{x}}, 0, {{z}}], "speed": 30,
          "schedule": { "AI_Scheduled_Line": {{line}}, "AI_Scheduled_Info_Valid": true, "AI_Scheduled_Delay": {{delay}} } }
        """;

    private void WriteState(string vehicles, double time = 0.5, int hour = 12, int minute = 0, double second = 0, bool advance = false,
        string objects = Box, string lines = "\"177\"", bool loaded = true)
    {
        // Numbers go through the invariant culture so the JSON always uses a dot. The phase times
        // of A and B each add up to the 17 s cycle, and time is the group's position in it. Both
        // path segments belong to crossing 3 and point at lights 0 and 1 of group 0.
        File.WriteAllText(StatePath, $$"""
            { "time": { "hour": {{hour}}, "minute": {{minute}}, "second": {{second.ToString(CultureInfo.InvariantCulture)}}, "advance": {{(advance ? "true" : "false")}} },
              "map": { "name": "T", "tiles": [ { "x": 0, "y": 0, "loaded": {{(loaded ? "true" : "false")}}, "objects": [ {{objects}} ],
                "ampelGroups": [ { "cycle": 17, "time": {{time.ToString(CultureInfo.InvariantCulture)}}, "ampeln": [
                  { "name": "A", "phasen": [ { "phase": 0, "time": 4 }, { "phase": 3, "time": 1 }, { "phase": 6, "time": 10 }, { "phase": 9, "time": 1 }, { "phase": 0, "time": 1 } ] },
                  { "name": "B", "phasen": [ { "phase": 6, "time": 2 }, { "phase": 9, "time": 1 }, { "phase": 0, "time": 13 }, { "phase": 3, "time": 1 } ] } ] } ],
                "pathSegments": [ { "idCode": 3, "ampel": [0, 0] }, { "idCode": 3, "ampel": [0, 1] } ] } ] },
              "timetable": { "lines": [ {{lines}} ] },
              "aiRoadVehicles": [ {{vehicles}} ] }
            """);
    }

    private string[] Trace()
    {
        // The running program may be writing the trace while it is read, so a failed read counts
        // as nothing written yet.
        try
        {
            return File.Exists(TracePath) ? File.ReadAllLines(TracePath) : [];
        }
        catch (IOException)
        {
            return [];
        }
    }

    /// <summary>
    /// Keeps the value after "=" of each SetAmpelGroupTime line, in trace order.
    /// </summary>
    private static float[] GroupTimes(IEnumerable<string> trace) =>
        trace.Where(line => line.StartsWith("SetAmpelGroupTime")).Select(line => float.Parse(line.Split('=')[1], CultureInfo.InvariantCulture)).ToArray();

    private bool WaitFor(Func<string[], bool> done, int ms = 8000)
    {
        // Polls every 50 ms until the condition holds or the ms budget runs out.
        for (var clock = Stopwatch.StartNew(); clock.ElapsedMilliseconds < ms; Thread.Sleep(50))
        {
            if (done(Trace())) return true;
        }

        return false;
    }

    /// <summary>Main in this process; it loops until quitRequested (what Ctrl+C sets) is true.</summary>
    private static Task<int> Start(params string[] args)
    {
        // The flag is static and the previous Quit left it true, so it is reset before Main
        // starts.
        QuitRequested.SetValue(null, false);
        // Task.Run unwraps the Task<int> that Main returns, so the returned task completes when
        // Main does.
        return Task.Run(() => (Task<int>)ProgramType.GetMethod("Main", All)!.Invoke(null, [args])!);
    }

    private static int Quit(Task<int> main)
    {
        // Blocks until Main sees the flag and returns its exit code.
        QuitRequested.SetValue(null, true);
        return main.Result;
    }

    /// <summary>The program as its own process (its console output; xunit runs a shadow copy of it), killed after ms.</summary>
    private static (int Code, string Output) Run(int ms, params string[] args)
    {
        // Under Mono the exe is passed to mono as an argument; otherwise it runs directly.
        bool mono = Type.GetType("Mono.Runtime") is not null;
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OmsiSmartPreference.exe");
        var info = new ProcessStartInfo(mono ? "mono" : exe, (mono ? $"\"{exe}\" " : "") + string.Join(" ", args))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardInput = true,
            RedirectStandardError = true,
        };
        using Process process = Process.Start(info)!;
        // Both streams are read while the process runs, so a full pipe cannot stall it.
        Task<string> output = process.StandardOutput.ReadToEndAsync();
        Task<string> errors = process.StandardError.ReadToEndAsync();
        // A program that keeps looping is killed after ms, and the second wait lets ExitCode be
        // read.
        if (!process.WaitForExit(ms)) process.Kill();
        process.WaitForExit();
        return (process.ExitCode, output.Result + errors.Result);
    }

    /// <summary>The program's runtime on the current state, map scanned, ticked by hand.</summary>
    private static (object Runtime, OmsiHook.OmsiHook Omsi) NewRuntime(params string[] args)
    {
        var omsi = new OmsiHook.OmsiHook();
        omsi.AttachToOMSI(false, CancellationToken.None, false).Wait();
        object options = ProgramType.GetNestedType("AppOptions", All)!.GetMethod("Parse", All)!.Invoke(null, [args])!;
        object runtime = Activator.CreateInstance(ProgramType.GetNestedType("PreferenceRuntime", All)!, All, null, [options], null)!;
        // RebuildIfNeeded scans the map first, so the first Tick already knows the box.
        Call(runtime, "RebuildIfNeeded", omsi);
        return (runtime, omsi);
    }

    /// <summary>
    /// Looks members up on the object's own type, so the runtime's private members can be reached.
    /// </summary>
    private static object? Call(object target, string method, params object[] args) => target.GetType().GetMethod(method, All)!.Invoke(target, args);

    private static object? Field(object target, string name) => target.GetType().GetField(name, All)!.GetValue(target);

    private static object? Prop(object target, string name) => target.GetType().GetProperty(name, All)!.GetValue(target);

    [Fact]
    public void Help_prints_the_options_and_exits()
    {
        (int code, string output) = Run(20000, "--help");

        // Help needs no state: it prints the options and exits with 0.
        Assert.Equal(0, code);
        Assert.Contains("--rebuild-ms N", output);
    }

    [Fact]
    public void Scan_lists_the_box_and_the_registered_bus_without_writing()
    {
        WriteState(Bus(0));

        (int code, string output) = Run(20000, "--scan");

        Assert.Equal(0, code);
        Assert.Contains("krabicky: 1", output);
        Assert.Contains("parent=crossing:3 reg=180 odhl=230 pruj=25 po=35 kol=120/9/8 P[177] L[-] R[-] zelP[crossing:3:traffic:0]", output);
        Assert.Contains("linka=177 box-addr:", output);
        // dist is the 100 m from x = 0 to the box, and zpoz shows the 90 s delay as +1:30.
        Assert.Contains("primo dist=100.0m zpoz=+1:30", output);
        // A scan only reads, so no trace file appears.
        Assert.Empty(Trace());
    }

    [Fact]
    public void Signals_dumps_the_crossing_lights_with_their_specs()
    {
        WriteState(Bus(0));

        string output = Run(20000, "--signals").Output;

        // Light B is listed under three specs, one for each way of addressing it.
        Assert.Contains("crossing=3 local=0 traffic=0 tile=0 group=0", output);
        Assert.Contains("name=\"B\" specs=\"crossing:3:traffic:1\", \"crossing:3:local:1\", \"tile:0:group:0\"", output);
    }

    [Fact]
    public void Box_model_keeps_only_objects_whose_model_contains_the_text()
    {
        WriteState(Bus(0));

        // The model text matches regardless of case, so PREFERENCE finds preference.sco while
        // semafor finds nothing.
        Assert.Contains("krabicky: 1", Run(20000, "--scan", "--box-model", "PREFERENCE").Output);
        Assert.Contains("krabicky: 0", Run(20000, "--scan", "--box-model", "semafor").Output);
    }

    [Fact]
    public void Delay_var_reads_the_delay_of_a_bus_without_schedule_delay()
    {
        // Line index 1 picks "177" from the two lines. The bus has no AI_Scheduled_Delay, so its
        // delay shows as +0:00.
        WriteState("""{ "idCode": 2001, "position": [0, 0, 50], "vars": { "my_delay": 45 }, "schedule": { "AI_Scheduled_Line": 1 } }""", lines: "\"136\", \"177\"");

        Assert.Contains("linka=177 box-addr:10000200@10000200 primo dist=100.0m zpoz=+0:00", Run(20000, "--scan").Output);
        // --delay-var names the variable that holds the delay, so my_delay's 45 shows as +0:45.
        Assert.Contains("zpoz=+0:45", Run(20000, "--scan", "--delay-var", "my_delay").Output);
    }

    [Fact]
    public void Loop_steps_the_light_safely_to_green_for_the_bus_and_releases_it_after_passing()
    {
        WriteState(Bus(0), advance: true);
        Task<int> main = Start("--tick-ms", "50");

        // 5.25 is A's green value, the last of the steps, so waiting for it means the whole step
        // sequence has been written.
        Assert.True(WaitFor(trace => GroupTimes(trace).Contains(5.25f)));
        string[] registered = Trace();
        // Registration sets primo to 1 and pref_line to the bus's line.
        Assert.Contains("SetVariable OmsiComplMapObjInst 0x10000200 (idCode 501) primo = 1", registered);
        Assert.Contains("SetStringVariable OmsiComplMapObjInst 0x10000200 (idCode 501) pref_line = 177", registered);
        // B to yellow, then (all red) A to red-yellow, then A green: never a jump past a transition.
        Assert.Equal([2f, 4f, 5.25f], GroupTimes(registered).Distinct().Take(3));

        // The bus stands at the box (x = 100) and, 800 ms later, is past it (x = 140). The pause
        // gives the 50 ms loop several ticks with the bus at the box.
        WriteState(Bus(100), time: 6, advance: true);
        Thread.Sleep(800);
        WriteState(Bus(140), time: 6, advance: true);
        Assert.True(WaitFor(trace => trace.Contains("SetVariable OmsiComplMapObjInst 0x10000200 (idCode 501) primo = 0")));
        Thread.Sleep(500);
        // From the release on, the lights are handed back to run on their own and no group time is
        // written.
        string[] released = Trace().SkipWhile(line => !line.EndsWith("primo = 0")).ToArray();
        Assert.Contains(released, line => line.StartsWith("SetAmpelGroupRunning") && line.EndsWith("= True"));
        Assert.Empty(GroupTimes(released));
        Assert.Equal(0, Quit(main));
    }

    [Fact]
    public void Quitting_clears_the_box_outputs_and_hands_the_lights_back()
    {
        WriteState(Bus(0));
        Task<int> main = Start("--tick-ms", "50");
        Assert.True(WaitFor(trace => trace.Any(line => line.EndsWith("primo = 1"))));

        Assert.Equal(0, Quit(main));

        // These are the lines after registration's pref_line write. Quitting clears primo and
        // pref_line, and the trace ends with a SetAmpelGroupRunning write.
        string[] cleared = Trace().SkipWhile(line => !line.EndsWith("pref_line = 177")).Skip(1).ToArray();
        Assert.Contains("SetVariable OmsiComplMapObjInst 0x10000200 (idCode 501) primo = 0", cleared);
        Assert.Contains("SetStringVariable OmsiComplMapObjInst 0x10000200 (idCode 501) pref_line = ", cleared);
        Assert.StartsWith("SetAmpelGroupRunning", cleared.Last());
    }

    [Fact]
    public void Dry_run_registers_the_bus_but_writes_nothing()
    {
        WriteState(Bus(0), advance: true);

        // The loop never ends on its own, so the process is killed after 3 s and the output up to
        // then is kept.
        string output = Run(3000, "--dry-run", "--debug").Output;

        Assert.Contains("DRY-RUN", output);
        // With --debug the dry run still logs the registration, yet no trace file appears.
        Assert.Contains("prihlaseni bus=veh@01000000 line=177", output);
        Assert.Empty(Trace());
    }

    [Fact]
    public void Debug_logs_the_map_scan_and_the_registration()
    {
        WriteState(Bus(0));

        string output = Run(3000, "--debug").Output;

        Assert.Contains("mapa T: tiles 1/1, krabicky 1, linky 1", output);
        // The registration line shows the distance 100.0 beside 180.0, the same 180 as reg= in the
        // scan output.
        Assert.Contains("prihlaseni bus=veh@01000000 line=177 box=box-addr:10000200@10000200 movement=primo dist=100.0/180.0", output);
        Assert.NotEmpty(Trace());
    }

    [Fact]
    public void Flash_test_alternates_the_box_group_between_green_and_red()
    {
        // There are no vehicles, and the group starts at 6 s, inside A's green.
        WriteState("", time: 6);
        Task<int> main = Start("--flash-test");

        // Green holds A at the start of its green; red steps it to its yellow first.
        Assert.True(WaitFor(trace => GroupTimes(trace).Contains(15f), 4000));
        // Only the two flash values appear, the green one first.
        Assert.Equal([5.25f, 15f], GroupTimes(Trace()).Distinct());
        Assert.Equal(0, Quit(main));
    }

    [Fact]
    public void Tick_ms_sets_the_pace_of_the_active_loop()
    {
        WriteState(Bus(0), time: 6);
        Task<int> fast = Start("--tick-ms", "20");
        Thread.Sleep(1500);
        // Quit returns only after Main ends, so the count taken next holds all of the fast run's
        // writes.
        Quit(fast);
        int fastWrites = GroupTimes(Trace()).Length;
        // The next run starts without a trace, so its writes are counted alone.
        File.Delete(TracePath);
        Task<int> normal = Start();
        Thread.Sleep(1500);
        Quit(normal);

        // The 20 ms run must write at least 20 times in 1.5 s, and the default pace at most 5
        // times.
        Assert.InRange(fastWrites, 20, 1000);
        Assert.InRange(GroupTimes(Trace()).Length, 1, 5);
    }

    [Fact]
    public void Rebuild_ms_finds_the_box_on_a_tile_loaded_later()
    {
        // The tile is not loaded, so the scan finds no box and nothing is written.
        WriteState(Bus(0), loaded: false);
        Task<int> main = Start("--rebuild-ms", "250", "--tick-ms", "50");
        Thread.Sleep(700);
        Assert.Empty(Trace());

        // Once the tile is loaded, a rebuild, due every 250 ms, finds the box and registers the
        // bus.
        WriteState(Bus(0));

        Assert.True(WaitFor(trace => trace.Any(line => line.EndsWith("primo = 1")), 3000));
        Assert.Equal(0, Quit(main));
    }

    [Fact]
    public void Night_switches_the_lights_off_and_the_morning_on_again()
    {
        // The clock starts 0.7 s before 5:00 and advances, so the run begins at night and crosses
        // into the morning.
        WriteState(Bus(0), hour: 4, minute: 59, second: 59.3, advance: true);
        Task<int> main = Start("--tick-ms", "50");

        Assert.True(WaitFor(trace => trace.Any(line => line.EndsWith("primo = 1")), 5000));
        Assert.Equal(0, Quit(main));
        string[] trace = Trace();
        // off is the first memory write of -1, and on is the first lights-running True after it.
        // The assertions need off before on, an "= False" write before off, and primo = 1 only at
        // or after on.
        int off = Array.FindIndex(trace, line => line.StartsWith("WriteMemory") && line.EndsWith("= -1"));
        int on = Array.FindIndex(trace, off + 1, line => line.StartsWith("SetAmpelGroupRunning") && line.EndsWith("= True"));
        Assert.InRange(off, 0, on - 1);
        Assert.Contains(trace.Take(off), line => line.EndsWith("= False"));
        Assert.InRange(Array.FindIndex(trace, line => line.EndsWith("primo = 1")), on, trace.Length);
    }

    [Fact]
    public void Facing_cone_takes_only_points_within_30_degrees_in_front_of_the_box()
    {
        MethodInfo cone = App.GetType("OmsiSmartPreference.PreferenceFacingMath")!.GetMethod("IsWithinThirtyDegreeCone", All)!;
        // The first pair is a unit vector at the given angle and the second pair is (2, 0). So 29
        // and -29 degrees fall inside, and 31 and 180 degrees fall outside.
        bool In(double degrees) => (bool)cone.Invoke(null, [Math.Cos(degrees * Math.PI / 180), Math.Sin(degrees * Math.PI / 180), 2.0, 0.0])!;

        Assert.True(In(29));
        Assert.True(In(-29));
        Assert.False(In(31));
        Assert.False(In(180));
        // A zero first pair counts as inside.
        Assert.True((bool)cone.Invoke(null, [0.0, 0.0, 1.0, 0.0])!);
    }

    [Fact]
    public void Lines_match_straight_before_left_before_right_with_stars_and_leading_zeros()
    {
        WriteState(Bus(0) + "," + Bus(20, line: 1) + "," + Bus(40, line: 2),
            objects: Box.Replace("\"primo\": \"177\", \"levo\": \"\", \"pravo\": \"\"", "\"primo\": \"136 0\", \"levo\": \"177\", \"pravo\": \"*\""),
            lines: "\"0177\", \"N9\", \"0\"");
        (object runtime, OmsiHook.OmsiHook omsi) = NewRuntime();

        Call(runtime, "Tick", omsi, 0L);

        var requests = ((System.Collections.IEnumerable)Field(runtime, "activeRequests")!).Cast<object>().Select(request => $"{Prop(request, "Line")} {Prop(request, "Movement")}");
        Assert.Equal(["0177 Left", "N9 Right"], requests.OrderBy(text => text));
    }

    [Fact]
    public void Green_holds_and_bus_registrations_end_after_60_seconds()
    {
        // A queue (a car standing before the box, no line) keeps A green only for 60 s.
        WriteState("""{ "idCode": 3001, "position": [60, 0, 50] }""", time: 6);
        (object queue, OmsiHook.OmsiHook omsi) = NewRuntime();
        // Ticks at the given time and returns the total count of group-time writes so far.
        int Writes(long now)
        {
            Call(queue, "Tick", omsi, now);
            return GroupTimes(Trace()).Length;
        }

        // The hold is written at 0 s and again at 30 s. At 61 s, past the 60 s limit, no new write
        // comes.
        Assert.Equal([1, 2, 2], new[] { Writes(0), Writes(30000), Writes(61000) });

        // A bus that never passes is let go after 60 s.
        File.Delete(TracePath);
        WriteState(Bus(0), time: 6);
        (object bus, omsi) = NewRuntime();
        Call(bus, "Tick", omsi, 0L);
        Call(bus, "Tick", omsi, 59000L);
        Assert.DoesNotContain(Trace(), line => line.EndsWith("primo = 0"));
        // At 59 s the bus is still registered; at 61 s primo goes back to 0.
        Call(bus, "Tick", omsi, 61000L);
        Assert.Contains(Trace(), line => line.EndsWith("primo = 0"));
    }

    [Fact]
    public void The_most_delayed_bus_gets_the_shared_crossing()
    {
        string box2 = Box.Replace("501", "502").Replace("[100, 0, 50], \"hdg\": 180", "[120, 0, 60], \"hdg\": 0")
            .Replace("\"primo\": \"177\"", "\"primo\": \"136\"").Replace("\"primo_skupina\": \"0\"", "\"primo_skupina\": \"1\"");
        // Each case swaps the delays, so the bus delayed by 200 s wins the shared crossing.
        // firstWrite is the first group time written.
        foreach ((int delay177, int delay136, float firstWrite) in new[] { (30, 200, 15f), (200, 30, 5.25f) })
        {
            File.Delete(TracePath);
            WriteState(Bus(0, delay: delay177) + "," + Bus(200, line: 1, delay: delay136, z: 60), time: 6, objects: Box + "," + box2, lines: "\"177\", \"136\"");
            (object runtime, OmsiHook.OmsiHook omsi) = NewRuntime();

            Call(runtime, "Tick", omsi, 0L);

            // B (line 136) wins: A must first go to yellow (15); A (line 177) wins: A stays green (5.25).
            Assert.Equal(firstWrite, GroupTimes(Trace()).First());
        }
    }

    [Fact]
    public void Night_runs_from_23_00_until_5_00_game_time()
    {
        // These are the edges on both sides: 22:59 is day, 23:00 is night, 4:59 is night and 5:00
        // is day. The status text holds den or noc.
        foreach ((int hour, int minute, string mode) in new[] { (22, 59, "den"), (23, 0, "noc"), (4, 59, "noc"), (5, 0, "den") })
        {
            WriteState("", hour: hour, minute: minute);
            (object runtime, OmsiHook.OmsiHook omsi) = NewRuntime();

            // One tick is enough to set the status.
            Call(runtime, "Tick", omsi, 0L);

            Assert.Contains($" {mode}", (string)Field(runtime, "status")!);
        }
    }
}
