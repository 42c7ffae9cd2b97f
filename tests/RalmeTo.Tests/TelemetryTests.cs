/*
 * These tests drive the main menu and its OmsiHookHandler against the OmsiHook library, which is
 * pointed at two files through the OMSIHOOK_STATE and OMSIHOOK_TRACE variables. Each test writes a
 * game state with Save, and builds its buses from Bus. It then polls with WaitFor and counts the
 * matching trace lines with Writes or WritesTo. The constructor has to run before any Save,
 * because it sets the variables and saves menu-only settings. Dispose signs out, clears the
 * variables, resets the settings and removes the folder, so no test sees another's state.
 */
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using RalmeTo.Services;
using RalmeTo.UI;
using RalmeToServer;

namespace RalmeTo.Tests;

/// <summary>
/// Attaching to OMSI and the telemetry pass of the main menu, run through the menu and its
/// OmsiHookHandler against the OmsiHook stand-in; the trace shows what was written to which bus.
/// </summary>
public class TelemetryTests : IDisposable
{
    /// <summary>
    /// The GUID gives each test instance its own folder, so the state and trace files of separate
    /// tests never mix.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "ralmeto-telemetry-" + Guid.NewGuid().ToString("N"));

    public TelemetryTests()
    {
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("OMSIHOOK_STATE", StatePath);
        Environment.SetEnvironmentVariable("OMSIHOOK_TRACE", TracePath);
        // The settings limit the menu to its own pieces, so the only writes in the trace come from
        // the telemetry pass.
        LauncherSettingsStore.Save(MenuOnlySettings());
    }

    public void Dispose()
    {
        // Ends any session left by SignIn, so the next test starts signed out.
        UserSession.Clear(false);
        Environment.SetEnvironmentVariable("OMSIHOOK_STATE", null);
        Environment.SetEnvironmentVariable("OMSIHOOK_TRACE", null);
        LauncherSettingsStore.Save(new LauncherSettings());
        // Deleting recursively also removes the state and trace files.
        Directory.Delete(folder, true);
    }

    private string StatePath => Path.Combine(folder, "state.json");
    private string TracePath => Path.Combine(folder, "trace.txt");

    /// <summary>
    /// Builds one road vehicle. The defaults are overridden by name, and names not among the
    /// defaults are added. For example, Bus(1001, ("Velocity", 30)) keeps mpc_linka 177 and sets
    /// Velocity to 30. The schedule values match AuxiliaryWrites: trip 7, linkajr 3, poradijr 5,
    /// casodj 29800, vzdalenostzast 120 and vzdalenostzast1 250.
    /// </summary>
    private static Dictionary<string, object> Bus(int idCode, params (string Name, float Value)[] changes)
    {
        var vars = new Dictionary<string, float>
        {
            ["mpc_linka"] = 177, ["kmenovalinka"] = 177, ["mpc_trasa"] = 1, ["mpc_poradi"] = 5, ["mpc_linka1"] = 177,
            ["mpc_trasa1"] = 1, ["jkz_den"] = 1, ["prihlaseno"] = 1, ["kartavis"] = 0, ["kmcounter_m"] = 0, ["st_aktiv"] = 0,
            ["zbyva"] = 4, ["IBIS_busstop"] = 2, ["door_2"] = 0, ["play"] = 0, ["SndExt_Radio1"] = 1, ["am_vol"] = 5,
            ["f1"] = 1, ["Velocity"] = 0, ["smer"] = 0, ["nastav"] = 0, ["nastavlinku"] = 0, ["nastavc"] = 0,
            ["dalsispoj"] = 0, ["trip"] = 0, ["linkajr"] = 0, ["poradijr"] = 0, ["tile"] = 0, ["jasp"] = 0, ["xtile"] = 0,
            ["ytile"] = 0, ["navx"] = 0, ["navy"] = 0, ["linka"] = 0, ["kamerar"] = 0, ["rotace"] = 0,
            ["act_pos_based_on_time"] = 0, ["casodj"] = 0, ["hodiny"] = 0, ["minuty"] = 0, ["sekundy"] = 0,
            ["vzdalenostzast"] = 0, ["vzdalenostzast1"] = 0, ["ridser"] = 0
        };
        // The changes are applied after the defaults, so for a repeated name the last value wins.
        foreach (var (name, value) in changes)
            vars[name] = value;
        return new Dictionary<string, object>
        {
            ["idCode"] = idCode,
            ["fileName"] = @"Vehicles\SOR_NB12\SOR_NB12.bus",
            ["tile"] = new[] { 2046, 10046 },
            ["position"] = new[] { 784, 0, 392 },
            ["hdg"] = 90,
            ["headPos"] = new[] { 0.5, 1.8, 4 },
            ["brightness"] = 0.5,
            ["schedule"] = new Dictionary<string, object>
            {
                ["AI_Scheduled_Info_Valid"] = true, ["Schedule_Active_var"] = 1, ["AI_Scheduled_Line"] = 3,
                ["AI_Scheduled_Tour"] = 5, ["AI_Scheduled_Trip"] = 7, ["AI_Scheduled_NextBusstop"] = 4,
                ["AI_Scheduled_NextBusstopDist"] = 250, ["AI_Scheduled_PrevBusstopDist"] = 120,
                ["AI_Scheduled_NextBusstopArrTime"] = 29800
            },
            ["vars"] = vars,
            ["stringVars"] = new Dictionary<string, string> { ["number"] = idCode.ToString(), ["JKZ_DS"] = "Hloubětín", ["JKZ_Odchylka"] = "+0:30" }
        };
    }

    /// <summary>
    /// At 8:15:30 on a map whose tile 46 (at 2046/10046) holds the buses and the scenery objects
    /// 194 and 201 with a "rychlost" variable (IDCodes 46000 + index).
    /// </summary>
    private void Save(int player, params Dictionary<string, object>[] buses)
    {
        // Forty-six unloaded tiles fill indices 0 to 45, so the added tile is tile 46. That index
        // is what xtile, ytile and tile are expected to carry, and what the 46000 IDCodes are
        // based on.
        var tiles = Enumerable.Range(0, 46).Select(index => (object)new { x = index, y = 0, loaded = false }).ToList();
        // There are 202 objects, so indices 194 and 201 exist and give IDCodes 46194 and 46201.
        tiles.Add(new
        {
            x = 2046,
            y = 10046,
            objects = Enumerable.Range(0, 202).Select(index => new
            {
                idCode = 46000 + index,
                vars = index is 194 or 201 ? new Dictionary<string, float> { ["rychlost"] = 0 } : new Dictionary<string, float>()
            })
        });
        // playerVehicle indexes roadVehicles, and the tests use -1 for no player bus. The clock
        // 8:15:30 is 8·3600 + 15·60 + 30 = 29730 seconds, the value expected for
        // act_pos_based_on_time.
        File.WriteAllText(StatePath, JsonSerializer.Serialize(new
        {
            time = new { year = 2026, month = 3, day = 9, hour = 8, minute = 15, second = 30, advance = false },
            map = new { name = "Praha", tiles },
            playerVehicle = player,
            roadVehicles = buses
        }));
        File.SetLastWriteTimeUtc(StatePath, DateTime.UtcNow.AddSeconds(1));
    }

    /// <summary>
    /// With no trace file yet the trace reads as empty, which is what the first test asserts before
    /// OMSI appears.
    /// </summary>
    private string Trace() => File.Exists(TracePath) ? File.ReadAllText(TracePath) : "";

    /// <summary>How often the trace shows that value written to that variable of the object with that IDCode.</summary>
    private int Writes(int idCode, string name, object value) =>
        Regex.Matches(Trace(), $@"\(idCode {idCode}\) {Regex.Escape(name)} = {Regex.Escape(Convert.ToString(value, CultureInfo.InvariantCulture)!)}\r?$", RegexOptions.Multiline).Count;

    /// <summary>
    /// Counts every SetVariable line for that IDCode, whatever the name or value. Passing an
    /// earlier snapshot lets a test compare counts taken before and after a step.
    /// </summary>
    private int WritesTo(int idCode, string? trace = null) =>
        Regex.Matches(trace ?? Trace(), $@"^SetVariable \S+ \S+ \(idCode {idCode}\) ", RegexOptions.Multiline).Count;

    /// <summary>What the pass writes for Bus(): the schedule, tile, position, clock and stop distances.</summary>
    private static readonly (string Name, object Value)[] AuxiliaryWrites =
    [
        ("trip", 7), ("linkajr", 3), ("poradijr", 5), ("tile", 46), ("jasp", 2.7f), ("xtile", 46), ("ytile", 46),
        ("navx", 2), ("navy", 1), ("linka", 177), ("kamerar", 0.5f), ("rotace", (float)(90 * Math.PI / 180) * -57.30f),
        ("act_pos_based_on_time", 29730), ("casodj", 29800), ("hodiny", 8), ("minuty", 15), ("sekundy", 30),
        ("vzdalenostzast", 120), ("vzdalenostzast1", 250)
    ];

    /// <summary>Signs in through the login window with an account the sign-in stand-in knows as subscribed.</summary>
    private static void SignIn(LauncherServer server)
    {
        // Registers the account as subscribed with the server, so the login below is accepted.
        server.RegisterSubscribedAccount("alice", "heslo1", "ridic");
        using var succeeded = new ManualResetEventSlim();
        // The form is created and clicked on the UI thread. The login finishes asynchronously, so
        // success is signalled through the event instead of the return value.
        var login = OnUi(() =>
        {
            var form = new LoginForm(false, null);
            form.LoginSucceeded += (_, _) => succeeded.Set();
            form.Show();
            Field<TextBox>(form, "txtUsername").Text = "alice";
            Field<TextBox>(form, "txtPassword").Text = "heslo1";
            Field<CheckBox>(form, "stay_logged").Checked = false;
            Field<ModernButton>(form, "btnLogin").PerformClick();
            return form;
        });
        Assert.True(succeeded.Wait(TimeSpan.FromSeconds(20)), "the sign-in did not succeed");
        OnUi(() =>
        {
            // The form is disposed on the UI thread that created it.
            login.Dispose();
            return true;
        });
        Assert.True(UserSession.IsUserLoggedIn);
    }

    [Fact]
    public void Pass_writes_the_bus_variables_from_OMSI_only_when_they_change_and_keeps_the_driver_card_shown()
    {
        // The server must run before SignIn, because the login goes to it.
        using var server = StartServer();
        SignIn(server);
        using var menu = new Menu();
        // Without a state file the menu must stay unattached for 1.5 s and write nothing.
        Thread.Sleep(1500);
        Assert.False(menu.Form.IsOmsiAttached);
        Assert.Equal("", Trace());

        Save(0, Bus(1001));
        // Every auxiliary value and ridser must appear exactly once before the test goes on.
        WaitFor(() => AuxiliaryWrites.All(write => Writes(1001, write.Name, write.Value) == 1) && Writes(1001, "ridser", 1) == 1,
            "the auxiliary variables and ridser");
        Assert.True(menu.Form.IsOmsiAttached);
        Assert.Equal(1, Writes(1001, "kartavis", 1));
        // More passes run on an unchanged state, and the counts must stay at one, since unchanged
        // values are not written again.
        Thread.Sleep(2500);
        Assert.All(AuxiliaryWrites, write => Assert.Equal(1, Writes(1001, write.Name, write.Value)));

        // The bus script clears the driver card and the tour moves on: the card is shown again
        // within 5 s, and of the auxiliary variables only poradijr is written again.
        var bus = Bus(1001);
        ((Dictionary<string, object>)bus["schedule"])["AI_Scheduled_Tour"] = 6;
        Save(0, bus);
        WaitFor(() => Writes(1001, "poradijr", 6) == 1 && Writes(1001, "kartavis", 1) == 2, "the new tour and the driver card");
        // trip and ridser keep a single write, because only the tour changed.
        Assert.Equal(1, Writes(1001, "trip", 7));
        Assert.Equal(1, Writes(1001, "ridser", 1));
    }

    [Fact]
    public void Scenery_objects_named_for_the_tile_follow_the_bus_speed()
    {
        using var menu = new Menu();
        // No SignIn here, unlike the first test, and the last assertion expects no ridser write.
        Save(0, Bus(1001, ("Velocity", 30)));
        WaitFor(() => Writes(46194, "rychlost", 30) > 0 && Writes(46201, "rychlost", 30) > 0, "rychlost 30");

        Save(0, Bus(1001, ("Velocity", 45)));
        WaitFor(() => Writes(46194, "rychlost", 45) > 0 && Writes(46201, "rychlost", 45) > 0, "rychlost 45");
        // The lookahead matches any tile-46 IDCode other than 46194 and 46201. Objects without a
        // rychlost variable must get no write at all.
        Assert.Equal(0, Regex.Matches(Trace(), @"\(idCode 46(?!194|201)\d+\)").Count);
        Assert.Equal(0, Writes(1001, "ridser", 1));
    }

    [Fact]
    public void Switching_or_losing_the_player_bus_moves_the_writes_to_the_bus_in_use()
    {
        using var menu = new Menu();
        Save(0, Bus(1001), Bus(2002));
        // Player index 0 is bus 1001.
        WaitFor(() => Writes(1001, "vzdalenostzast1", 250) == 1, "the writes to the first bus");

        // Player index 1 selects bus 2002, which must receive the full set of writes.
        Save(1, Bus(1001), Bus(2002));
        WaitFor(() => AuxiliaryWrites.All(write => Writes(2002, write.Name, write.Value) == 1), "the writes to the second bus");

        // Without a player bus nothing is written at all.
        Save(-1, Bus(1001), Bus(2002));
        // Two snapshots 1.5 s apart must be equal, so no pass writes while there is no player bus.
        Thread.Sleep(1500);
        string trace = Trace();
        Thread.Sleep(1500);
        Assert.Equal(trace, Trace());
        // From the first write to 2002 onwards, nothing in the snapshot goes to 1001.
        Assert.DoesNotContain("(idCode 1001)", trace.Substring(trace.IndexOf("(idCode 2002)")));

        // The first bus again: a new generation, so every variable is written again.
        Save(0, Bus(1001), Bus(2002));
        // A second trip 7 write to 1001 shows that its values were written again, not skipped as
        // unchanged.
        WaitFor(() => Writes(1001, "trip", 7) == 2, "the writes to the first bus again");
        // The count for 2002 still equals the count in the snapshot, so returning to 1001 added no
        // writes to 2002.
        Assert.Equal(WritesTo(2002, trace), WritesTo(2002));
    }

    [Fact]
    public void OMSI_ending_makes_the_pass_wait_and_closing_restores_the_bus_and_disposes_the_handler()
    {
        // Terminal state 3 on a script without its own stop hold: the stop is held at the terminal.
        Dictionary<string, object> Terminal() => Bus(1001,
            ("Valnerel_terminal_state", 3), ("IBIS_korekta_numeru_przystanku", 2), ("spoj", 7));
        using var menu = new Menu();
        Save(0, Terminal());
        // The guard writes -4 to the stop correction while the Bus value is 2.
        WaitFor(() => Writes(1001, "IBIS_korekta_numeru_przystanku", -4) == 1 && Writes(1001, "trip", 7) == 1, "the terminal stop guard");

        // Removing the state file is how OMSI ends, and the menu must then report it is no longer
        // attached.
        File.Delete(StatePath);
        WaitFor(() => !menu.Form.IsOmsiAttached, "OMSI to end");
        // The count for 1001 must hold for 2 s, so the pass waits rather than writing.
        int written = WritesTo(1001);
        Thread.Sleep(2000);
        Assert.Equal(written, WritesTo(1001));

        Save(0, Terminal());
        WaitFor(() => Writes(1001, "trip", 7) == 2, "the pass after OMSI started again");
        Assert.True(menu.Form.IsOmsiAttached);

        // The handler is read before Close, so it can be checked after the menu has gone.
        var handler = menu.Field<OmsiHookHandler>("omsiHandler");
        Assert.InRange(menu.Close(), TimeSpan.Zero, TimeSpan.FromSeconds(5));
        // Closing writes back the stop correction value 2 from Bus, and kartavis 0, its default
        // value.
        Assert.Equal(1, Writes(1001, "IBIS_korekta_numeru_przystanku", 2));
        Assert.Equal(1, Writes(1001, "kartavis", 0));
        var vehicle = handler.GetPlayerVehicleInstance();
        // After closing, the handler refuses writes even with its current generation.
        Assert.False(handler.TrySetActiveVehicleVariable(vehicle, 1001, handler.ActiveVehicleGeneration, "kartavis", 1));
    }

    [Fact]
    public void Bus_swapped_or_gone_during_a_pass_stops_its_writes_before_they_reach_any_bus()
    {
        Save(0, Bus(1001), Bus(2002));
        // The form is created on the UI thread but never shown. Its private methods are called
        // through reflection, which wraps their exceptions in TargetInvocationException.
        var menu = OnUi(() => new MainMenuForm());
        var handler = Field<OmsiHookHandler>(menu, "omsiHandler");
        void Call(string method, params object[] arguments) =>
            typeof(MainMenuForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(menu, arguments);
        int Generation() => Field<int>(menu, "playerVehicleGeneration");
        // Each write passes the generation the form holds at the time of the call.
        void Write(OmsiHook.OmsiRoadVehicleInst bus, float value) => Call("SetVehicleVariableIfChanged", bus, "trip", value, Generation());
        try
        {
            handler.AttachToOmsi().Wait();
            var first = handler.GetPlayerVehicleInstance();
            // The first instance is recorded as the player bus before the first write.
            Call("ObservePlayerVehicleIdentity", first);
            Write(first, 1);

            // Both a switch to bus 2002 and the loss of any player bus must make a write to the
            // old instance throw.
            foreach (int player in new[] { 1, -1 })
            {
                Save(player, Bus(1001), Bus(2002));
                // The pause gives the handler time to see the new state file.
                Thread.Sleep(300);
                var failure = Assert.Throws<TargetInvocationException>(() => Write(first, 2));
                Assert.Equal("VehicleChangedDuringCaptureException", failure.InnerException!.GetType().Name);
            }

            Save(1, Bus(1001), Bus(2002));
            Thread.Sleep(300);
            var second = handler.GetPlayerVehicleInstance();
            Call("ObservePlayerVehicleIdentity", second);
            Write(second, 3);
            // Only trip 1 to bus 1001 and trip 3 to bus 2002 reach the trace. The refused value 2
            // never reaches any bus.
            Assert.Equal([(1001, 1), (2002, 3)], Regex.Matches(Trace(), @"\(idCode (\d+)\) trip = (\d+)").Cast<Match>()
                .Select(match => (int.Parse(match.Groups[1].Value), int.Parse(match.Groups[2].Value))));
        }
        finally
        {
            // The handler is disposed first, then the form on its UI thread.
            handler.Dispose();
            OnUi(() =>
            {
                menu.Dispose();
                return true;
            });
        }
    }

    [Fact]
    public async Task Handler_writes_only_to_the_player_bus_of_the_generation_it_was_given()
    {
        Save(0, Bus(1001), Bus(2002));
        var handler = new OmsiHookHandler();
        await handler.AttachToOmsi();
        var first = handler.GetPlayerVehicleInstance();
        int generation = handler.ActiveVehicleGeneration;
        // The same instance is refused with a different IDCode or an older generation.
        Assert.True(handler.TrySetActiveVehicleVariable(first, 1001, generation, "trip", 1));
        Assert.False(handler.TrySetActiveVehicleVariable(first, 2002, generation, "trip", 2));
        Assert.False(handler.TrySetActiveVehicleVariable(first, 1001, generation - 1, "trip", 3));

        Save(1, Bus(1001), Bus(2002));
        Thread.Sleep(300);
        var second = handler.GetPlayerVehicleInstance();
        Assert.Equal(2002u, second.IDCode);
        // Switching the player bus raises the generation.
        Assert.True(handler.ActiveVehicleGeneration > generation);
        // The old instance is refused with both the old and the new generation.
        Assert.False(handler.TrySetActiveVehicleVariable(first, 1001, generation, "trip", 4));
        Assert.False(handler.TrySetActiveVehicleVariable(first, 1001, handler.ActiveVehicleGeneration, "trip", 5));
        Assert.True(handler.TrySetActiveVehicleVariable(second, 2002, handler.ActiveVehicleGeneration, "trip", 6));
        // A variable the bus lacks makes the call return false.
        Assert.False(handler.TrySetActiveVehicleVariable(second, 2002, handler.ActiveVehicleGeneration, "missing", 7));

        // Only the two accepted writes appear in the trace.
        Assert.Equal([(1001, 1), (2002, 6)], Regex.Matches(Trace(), @"\(idCode (\d+)\) trip = (\d+)").Cast<Match>()
            .Select(match => (int.Parse(match.Groups[1].Value), int.Parse(match.Groups[2].Value))));
        handler.Dispose();
    }

    [Fact]
    public async Task Exclusive_section_runs_one_caller_at_a_time_and_Dispose_waits_for_it()
    {
        var handler = new OmsiHookHandler();
        var order = new List<string>();
        var inside = new TaskCompletionSource<bool>();
        var release = new TaskCompletionSource<bool>();
        // The async section holds the exclusive section until release completes.
        Task holder = handler.RunExclusiveAsync(async () =>
        {
            order.Add("async in");
            inside.SetResult(true);
            await release.Task;
            order.Add("async out");
        }, CancellationToken.None);
        // The tests below start only once the holder is inside.
        await inside.Task;

        // The token cancels after 200 ms, so this caller throws instead of waiting for the holder.
        using var cancelled = new CancellationTokenSource(200);
        Assert.ThrowsAny<OperationCanceledException>(() => handler.RunExclusive(() => order.Add("cancelled"), cancelled.Token));
        // The synchronous caller and Dispose both queue behind the holder.
        Task waiting = Task.Run(() => handler.RunExclusive(() => order.Add("sync"), CancellationToken.None));
        Task disposing = Task.Run(handler.Dispose);
        await Task.Delay(200);
        Assert.False(waiting.IsCompleted || disposing.IsCompleted);

        release.SetResult(true);
        await Task.WhenAll(holder, waiting, disposing).WaitAsync(TimeSpan.FromSeconds(5));
        // The cancelled caller never ran, and the synchronous caller ran only after the holder
        // left.
        Assert.Equal(["async in", "async out", "sync"], order);
        handler.Dispose();
    }
}
