/*
 * Tests that drive the GPS stop automation through the main menu's private telemetry pass while
 * playing the game themselves. Each step writes the in-memory JSON state to the file named by
 * OMSIHOOK_STATE and runs one UpdateVehicleState pass, then waits for the terminal stage task. The
 * test then reads the new trace lines and copies each variable written to the bus back into the
 * state, so the next pass sees them. The constructor and Dispose set and clear the environment
 * variables, settings and handoff files around each test. The last tests call
 * GpsAnnouncementStore, GpsAnnouncementController and TerminalTransitionController directly.
 */
using System.Globalization;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using OfficeOpenXml;
using RalmeTo.Services;

namespace RalmeTo.Tests;

/// <summary>
/// GPS stop automation and the terminal trip change, run through the main menu's telemetry pass
/// against the OmsiHook stand-in. The test plays the game: it moves the bus in the state file and
/// keeps there what the launcher wrote to the bus (the trace), as the game would.
/// </summary>
public class GpsTests : IDisposable
{
    /// <summary>
    /// Matches a SetVariable trace line for the vehicle with idCode 1001: group 1 is the variable's
    /// name, group 2 its value.
    /// </summary>
    private static readonly Regex VehicleWrite = new(@"^SetVariable \S+ \S+ \(idCode 1001\) (\S+) = (\S+)$");

    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own folder, state and
    /// trace.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "ralmeto-gps-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Parsed fresh for each test from gps/state.json next to the test assembly; edits stay in
    /// memory until Save.
    /// </summary>
    private readonly JsonNode state = JsonNode.Parse(File.ReadAllText(
        Path.Combine(Path.GetDirectoryName(typeof(GpsTests).Assembly.Location)!, "gps", "state.json")))!;
    /// <summary>
    /// Number of trace lines already copied into the state, so Keep only handles lines added since.
    /// </summary>
    private int traceLinesKept;

    public GpsTests()
    {
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("OMSIHOOK_STATE", StatePath);
        Environment.SetEnvironmentVariable("OMSIHOOK_TRACE", TracePath);
        // Settings replaced for the test before any menu is made; Dispose writes default settings
        // back.
        LauncherSettingsStore.Save(new LauncherSettings { WheelchairFrequencyPercent = 0, RadioEnabled = false });
        // A handoff file left behind could restore a stop in this test, so it is removed first.
        File.Delete(HandoffPath);
        Save();
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("OMSIHOOK_STATE", null);
        Environment.SetEnvironmentVariable("OMSIHOOK_TRACE", null);
        File.Delete(HandoffPath);
        // Written by the terminus test so the launcher can find the game folder; removed so other
        // tests do not inherit it.
        File.Delete(Path.Combine(AppPaths.DataDirectory, "omsi-path.txt"));
        LauncherSettingsStore.Save(new LauncherSettings());
        Directory.Delete(folder, true);
    }

    private string StatePath => Path.Combine(folder, "state.json");
    private string TracePath => Path.Combine(folder, "trace.txt");
    private static string HandoffPath => Path.Combine(AppPaths.DataDirectory, "gps-handoff.json");
    private JsonNode Bus => state["roadVehicles"]![0]!;
    private JsonNode Vars => Bus["vars"]!;

    private string[] TraceLines() => File.Exists(TracePath) ? File.ReadAllLines(TracePath) : [];

    private void Save()
    {
        File.WriteAllText(StatePath, state.ToJsonString());
        File.SetLastWriteTimeUtc(StatePath, DateTime.UtcNow);
    }

    /// <summary>One telemetry pass on the state as it stands; gives what it wrote to the bus.</summary>
    private Dictionary<string, string> Step(Menu menu)
    {
        Save();
        Thread.Sleep(300);
        menu.Step();
        return Keep();
    }

    /// <summary>The game keeps what the launcher wrote to the bus since the last call; gives it, by variable.</summary>
    private Dictionary<string, string> Keep()
    {
        var written = new Dictionary<string, string>();
        string[] lines = TraceLines();
        // Only lines added since the last call are handled; when a variable is written twice, the
        // later value wins.
        foreach (var line in lines.Skip(traceLinesKept))
        {
            var match = VehicleWrite.Match(line);
            if (!match.Success)
                continue;
            written[match.Groups[1].Value] = match.Groups[2].Value;
            // Parsed with the invariant culture so a value such as "0.5" reads the same on any
            // machine, and stored as a number as the game state holds it.
            Vars[match.Groups[1].Value] = float.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
        }
        traceLinesKept = lines.Length;
        return written;
    }

    /// <summary>Moves the bus along its street (x = 50 m goes north on tile 2638/10572) and runs a pass.</summary>
    private Dictionary<string, string> Drive(Menu menu, double z, double speed, double heading = 0, double x = 50)
    {
        // The position is [x, 0, z]; z is the distance in metres along the street the route
        // follows.
        Bus["position"] = new JsonArray(x, 0, z);
        Bus["hdg"] = heading;
        Vars["Velocity"] = speed;
        return Step(menu);
    }

    /// <summary>What the passes wrote, later passes winning.</summary>
    private static Dictionary<string, string> All(params Dictionary<string, string>[] passes) =>
        passes.SelectMany(pass => pass).GroupBy(write => write.Key).ToDictionary(group => group.Key, group => group.Last().Value);

    /// <summary>The main menu as the launcher makes it after sign-in, its telemetry pass run one at a time.</summary>
    private sealed class Menu : IDisposable
    {
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        private readonly MainMenuForm form;

        /// <summary>
        /// The form is made without showing it, so no message loop runs: its work continues on the
        /// thread pool, not on the context WinForms installs on the thread that made it.
        /// </summary>
        public Menu()
        {
            var context = SynchronizationContext.Current;
            form = new MainMenuForm();
            SynchronizationContext.SetSynchronizationContext(context);
            // The attach must finish within 10 s; Wait returns false on timeout, which fails the
            // assertion before any pass runs.
            Assert.True(Field<OmsiHookHandler>("omsiHandler").AttachToOmsi().Wait(TimeSpan.FromSeconds(10)), "OMSI did not attach");
        }

        private T Field<T>(string name) => TestHost.Field<T>(form, name);

        /// <summary>
        /// The private async method is started through reflection on the thread pool, and its Task
        /// is returned for the caller to wait on.
        /// </summary>
        private Task Call(string name, params object[] arguments) =>
            Task.Run(() => (Task)typeof(MainMenuForm).GetMethod(name, Private)!.Invoke(form, arguments)!);

        public void Step()
        {
            Assert.True(Call("UpdateVehicleState", CancellationToken.None).Wait(TimeSpan.FromSeconds(10)), "the pass did not end");
            // The terminal stage can still run after the pass returns; waiting for it puts its
            // writes in the trace before Keep reads them.
            Assert.True(Field<Task>("terminalStageTask").Wait(TimeSpan.FromSeconds(10)), "the terminal stage did not end");
        }

        /// <summary>Closes the launcher the way its window does.</summary>
        public void Close() => Assert.True(Call("ShutdownAsync").Wait(TimeSpan.FromSeconds(20)), "the launcher did not close");

        public void Dispose() => form.Dispose();
    }

    [Fact]
    public void The_route_of_the_line_and_route_drives_each_stop_and_the_next_stop_shown_on_the_bus()
    {
        using var menu = new Menu();

        // Moving at z 180, the GPS takes over and sets the first stop.
        var acquired = Drive(menu, 180, 20);
        Assert.Equal("1", acquired["Valnerel_GpsAuthority"]);
        Assert.Equal("1", acquired["IBIS_busstop"]);

        // Approaching to z 280, then standing at 300, marks the arrival.
        var arrived = All(Drive(menu, 280, 20), Drive(menu, 300, 0));
        Assert.Equal("1", arrived["st_aktiv"]);
        Assert.Equal("1", arrived["vzastavce"]);

        // Driving on from the stop counts as a departure and moves the IBIS to stop 2.
        var departed = All(Drive(menu, 330, 20), Drive(menu, 360, 20));
        Assert.Equal("0", departed["st_aktiv"]);
        Assert.Equal("2", departed["IBIS_busstop"]);

        // Facing against the platform's approach direction, the bus at Kbely does not arrive.
        var against = All(Drive(menu, 590, 5, 180), Drive(menu, 600, 0, 180));
        Assert.False(against.ContainsKey("st_aktiv"));

        // The same approach facing north does arrive; the stop number is not written again.
        var kbely = All(Drive(menu, 590, 5), Drive(menu, 600, 0));
        Assert.Equal("1", kbely["st_aktiv"]);
        Assert.False(kbely.ContainsKey("IBIS_busstop"));
    }

    [Theory]
    [InlineData(0, 1)]
    [InlineData(1, 9)]
    public void Without_the_onboard_gps_or_a_route_file_the_launcher_leaves_the_stops_to_the_bus(float gcs, float route)
    {
        // (0, 1) switches the onboard GPS off; (1, 9) keeps it on but names a route with no file.
        Vars["GCS"] = gcs;
        Vars["mpc_trasa"] = route;
        using var menu = new Menu();

        var written = All(Drive(menu, 180, 20), Drive(menu, 280, 20), Drive(menu, 300, 0));

        Assert.False(written.ContainsKey("Valnerel_GpsAuthority"));
        Assert.False(written.ContainsKey("IBIS_busstop"));
        Assert.False(written.ContainsKey("st_aktiv"));
    }

    [Fact]
    public void The_driver_arrives_at_departs_from_and_selects_stops_by_hand()
    {
        // Set before the menu is made, so the first pass already sees the bus at z -100.
        Bus["position"] = new JsonArray(50, 0, -100);
        using var menu = new Menu();

        // At the first stop of the route the GPS waits for the driver.
        var waiting = All(Drive(menu, -100, 20), Drive(menu, 0, 0), Drive(menu, 0, 0));
        Assert.Equal("1", waiting["Valnerel_GpsAuthority"]);
        Assert.False(waiting.ContainsKey("st_aktiv"));

        // The driver sets the arrival on the bus; the launcher answers with manual and vzastavce
        // both 1.
        Vars["st_aktiv"] = 1;
        var arrived = Step(menu);
        Assert.Equal("1", arrived["manual"]);
        Assert.Equal("1", arrived["vzastavce"]);

        // The doors close and the IBIS moves on to the next stop: a departure.
        Vars["st_aktiv"] = 0;
        Vars["IBIS_busstop"] = 1;
        var departed = Step(menu);
        Assert.Equal("0", departed["manual"]);
        Assert.Equal("0", departed["vzastavce"]);
        Assert.False(departed.ContainsKey("IBIS_busstop"));

        // Choosing stops on the IBIS: the launcher follows the driver and does not set the stop back.
        Vars["IBIS_busstop"] = 3;
        Assert.False(Drive(menu, 10, 5).ContainsKey("IBIS_busstop"));
        Vars["IBIS_busstop"] = 1;
        Assert.False(Drive(menu, 20, 5).ContainsKey("IBIS_busstop"));

        // After those manual choices, the automation still marks the next arrival.
        Assert.Equal("1", All(Drive(menu, 200, 20), Drive(menu, 280, 20), Drive(menu, 300, 0))["st_aktiv"]);
    }

    [Fact]
    public void After_a_launcher_restart_the_handoff_snapshot_restores_the_stop_the_bus_drives_to()
    {
        // Closing through ShutdownAsync is what writes the handoff file checked below.
        using (var first = new Menu())
        {
            Drive(first, 180, 20);
            Drive(first, 280, 20);
            Drive(first, 300, 0);
            Drive(first, 330, 20);
            Assert.Equal("2", Drive(first, 360, 20)["IBIS_busstop"]);
            first.Close();
        }
        // Picks up writes the first launcher made while closing, so they do not land in the second
        // menu's first pass.
        Keep();
        Assert.True(File.Exists(HandoffPath));

        // Standing nearer to Kbelská, just passed, than to Kbely: without the snapshot the GPS would
        // take Kbelská again.
        using var second = new Menu();
        var restarted = All(Drive(second, 360, 0), Drive(second, 380, 20));
        Assert.False(restarted.ContainsKey("IBIS_busstop"));
        // Once the second launcher has used the snapshot, TryPeek no longer finds it.
        Assert.False(new GpsHandoffSnapshotStore().TryPeek("5555", "1771", 1, DateTimeOffset.UtcNow, TimeSpan.FromMinutes(10), out _));

        Assert.Equal("1", All(Drive(second, 580, 20), Drive(second, 600, 0))["st_aktiv"]);
    }

    [Fact]
    public void At_the_terminus_the_next_trip_is_staged_committed_on_departure_and_released_after_two_stable_samples()
    {
        // A game folder with a trip table for the launcher to read; its path goes into
        // omsi-path.txt below.
        string omsi = Path.Combine(folder, "omsi");
        string tables = Path.Combine(omsi, "Vehicles", "ADUrbanway-Fam", "Tabulky");
        Directory.CreateDirectory(tables);
        using (var package = new ExcelPackage(new FileInfo(Path.Combine(tables, "17751.xlsx"))))
        {
            var sheet = package.Workbook.Worksheets.Add("jizdy");
            // A header row and three trips; the first column numbers the trips 1, 2 and 3.
            object[][] rows = [["spoj", "linka", "smer", "prestavka", "prejezd"], [1, 177, 1, 5, "0"], [2, 177, 2, 8, "0"], [3, 177, 1, 4, "0"]];
            for (int row = 0; row < rows.Length; row++)
                for (int column = 0; column < rows[row].Length; column++)
                    sheet.Cells[row + 1, column + 1].Value = rows[row][column];
            package.Save();
        }
        AppPaths.EnsureCreated();
        File.WriteAllText(Path.Combine(AppPaths.DataDirectory, "omsi-path.txt"), omsi);
        using var menu = new Menu();

        // Nearing the terminus, trip 2 is staged: stop 3, mpc_trasa1 2 and a stage target of 2.
        var approach = Drive(menu, 880, 20);
        Assert.Equal("3", approach["IBIS_busstop"]);
        Assert.Equal("2", approach["mpc_trasa1"]);
        Assert.Equal("2", approach["Valnerel_terminal_stage_target"]);

        var arrived = All(Drive(menu, 890, 10), Drive(menu, 900, 0));
        Assert.Equal("1", arrived["Valnerel_terminal_state"]);
        Assert.Equal("1", arrived["Valnerel_terminal_cycle"]);

        // Leaving the terminus commits the staged trip: spoj and mpc_trasa become 2 and the
        // terminal state 4.
        var departed = All(Drive(menu, 930, 20), Drive(menu, 960, 20));
        Assert.Equal("2", departed["spoj"]);
        Assert.Equal("2", departed["mpc_trasa"]);
        Assert.Equal("4", departed["Valnerel_terminal_state"]);

        // Turned round at Letňany's other platform; the return route takes over.
        Drive(menu, 900, 0, 180, 60);
        Bus["schedule"]!["AI_Scheduled_TourEntry"] = 1;
        Bus["schedule"]!["AI_Scheduled_Trip"] = 1;
        // The first pass after the schedule change gives no release; the second gives one, as two
        // equal samples are needed.
        Assert.False(Step(menu).ContainsKey("Valnerel_terminal_release_cycle"));
        var released = Step(menu);
        Assert.Equal("1", released["Valnerel_terminal_release_cycle"]);
        Assert.Equal("0", released["Valnerel_terminal_deviation_hold"]);
    }

    [Fact]
    public void Route_files_are_validated_and_route_keys_normalised()
    {
        var store = new GpsAnnouncementStore();
        // Spaces around the key are trimmed; "1779" has no route file, and a key shaped like a
        // path is refused.
        Assert.True(store.TryLoad(" 1771 ", out var route, out _));
        Assert.Empty(GpsAnnouncementStore.Validate(route));
        Assert.False(store.TryLoad("1779", out _, out _));
        Assert.False(store.TryLoad("../Routes/1771", out _, out _));

        Assert.True(GpsAnnouncementStore.TryNormalizeRouteKey(" 1772\t", out var key));
        Assert.Equal("1772", key);
        Assert.False(GpsAnnouncementStore.TryNormalizeRouteKey("", out _));
        // 17701 with line "177" gives the key "1771"; 17700, or the line "178", gives none.
        Assert.True(GpsAnnouncementStore.TryBuildLegacyHofRouteKey(17701, "177", out key));
        Assert.Equal("1771", key);
        Assert.False(GpsAnnouncementStore.TryBuildLegacyHofRouteKey(17700, "177", out _));
        Assert.False(GpsAnnouncementStore.TryBuildLegacyHofRouteKey(17701, "178", out _));

        // Four separate defects, so Validate reports four problems and the controller refuses the
        // route.
        var broken = route!.Clone();
        broken.AcquisitionRadiusMeters = 10;
        broken.Stops[1].Sequence = broken.Stops[0].Sequence;
        broken.Stops[2].Latitude = double.NaN;
        broken.Stops[3].ApproachHeadingDegrees = 400;
        Assert.Equal(4, GpsAnnouncementStore.Validate(broken).Count);
        Assert.False(new GpsAnnouncementController().TrySetRoute(broken, out _));
    }

    [Theory]
    [InlineData(27, 0, true)]
    [InlineData(29, 0, false)]
    [InlineData(27, 35, false)]
    public void A_stop_is_reached_inside_its_trigger_radius_and_heading_tolerance(double distance, double headingOffset, bool arrives)
    {
        var route = new GpsRouteDefinition
        {
            RouteKey = "1",
            Stops =
            [
                new GpsStopDefinition { Sequence = 1, Name = "A", Latitude = 50.10, Longitude = 14.49 },
                new GpsStopDefinition { Sequence = 2, Name = "B", Latitude = 50.11, Longitude = 14.49, ApproachHeadingDegrees = 0 }
            ]
        };
        var controller = new GpsAnnouncementController();
        Assert.True(controller.TrySetRoute(route, out _));
        var time = DateTimeOffset.UtcNow;
        // One degree of latitude is taken as 111195 m, so 27 m south is 27 / 111195 degrees; each
        // sample is also 1 s after the last.
        GpsAnnouncementDecision Sample(double metersSouth, double heading) => controller.Evaluate(new GpsVehicleCapture(
            1, "1", 50.11 - metersSouth / 111195.0, 14.49, heading, 0, time = time.AddSeconds(1)));

        Assert.Equal(GpsAnnouncementDecisionType.Acquired, Sample(200, 0).Type);
        // The first sample at the test distance does not decide the outcome; the second must
        // arrive at 27 m heading 0, but not at 29 m or 35 degrees off.
        Sample(distance, headingOffset);
        Assert.Equal(arrives ? GpsAnnouncementDecisionType.Arrived : GpsAnnouncementDecisionType.None, Sample(distance, headingOffset).Type);
    }

    [Fact]
    public void A_terminal_stage_runs_once_and_a_release_needs_two_equal_schedule_samples()
    {
        var controller = new TerminalTransitionController();
        TerminalStageRequest? Begin(int cycle = 4) =>
            controller.TryBeginStage(1, "5555", 0, cycle, 0, 0, 0, 0, 0, true, 7, 177, 5, 1, 1, 1);

        // Starting from cycle 4, the stage gets cycle 5 and moves from trip 7 to trip 8.
        var request = Begin()!.Value;
        Assert.Equal((5, 7, 8), (request.Cycle, request.SourceTrip, request.TargetTrip));
        // The same cycle cannot begin twice, not even after the stage is marked permanently
        // unavailable; cycle 5 can.
        Assert.Null(Begin());
        controller.CompleteStage(request, false, permanentlyUnavailable: true);
        Assert.Null(Begin());
        Assert.NotNull(Begin(5));

        var source = new OmsiScheduleKey(1, 0, 5, 6, 3);
        var next = source with { TourEntry = 7, Trip = 4 };
        int? Observe(OmsiScheduleKey current, int committedTrip = 8) =>
            controller.ObserveScheduleRelease(3, 5, true, source, true, current, committedTrip, 0);
        // A sample with committed trip 7 resets the count; after it, the second of two equal
        // samples with trip 8 releases cycle 5.
        Assert.Null(Observe(next));
        Assert.Null(Observe(next, committedTrip: 7));
        Assert.Null(Observe(next));
        Assert.Equal(5, Observe(next));
    }
}
