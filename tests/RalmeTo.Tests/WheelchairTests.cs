/*
 * Runs the wheelchair rider's automation end to end by rewriting a JSON bus state and reading back
 * the hook trace and the controller's lifecycle log, then tests the controller, ride-plan store
 * and token, ramp geometry, pose solver and auto-spawn gate on their own. Each test gets a fresh
 * temp folder holding a small simulator tree, the state file and the trace. The constructor points
 * the app's path file and the OMSIHOOK_STATE and OMSIHOOK_TRACE variables at that folder, and
 * Dispose undoes them. An edit to `state` counts only after Drive or Save writes it. Environment
 * variables and AppPaths are process-wide, so every test here shares them.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using OmsiHook;
using RalmeTo.Services;

namespace RalmeTo.Tests;

/// <summary>
/// The wheelchair rider's automation, run through the main menu and its OmsiHookHandler against the
/// OmsiHook stand-in: the trace shows the plugin's calls and the bus writes in order, the
/// launcher's wheelchair-lifecycle.log the controller's steps.
/// </summary>
public class WheelchairTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder. The "N" format
    /// keeps hyphens out of the name.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "ralmeto-wheelchair-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The template is parsed anew for each instance, so changes made by Drive or by a test do not
    /// carry over to the next test.
    /// </summary>
    private readonly JsonNode state = JsonNode.Parse(File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(WheelchairTests).Assembly.Location)!, "wheelchair", "state.json")))!;

    public WheelchairTests()
    {
        // An empty man1.hum is enough to give preparation an ordinary passenger model. The trace
        // expects "OmsiCreateStandingPassenger Humans\Passenger\man1.hum", and the rollback test
        // deletes this file to make preparation fail.
        Directory.CreateDirectory(Path.Combine(Omsi, "Humans", "Passenger"));
        File.WriteAllText(Path.Combine(Omsi, "Humans", "Passenger", "man1.hum"), "");
        AppPaths.EnsureCreated();
        // omsi-path.txt makes the app treat the temp folder as the simulator's install folder.
        File.WriteAllText(Path.Combine(AppPaths.DataDirectory, "omsi-path.txt"), Omsi);
        // A plan or log left by an earlier test would break the File.Exists checks and the InOrder
        // scans of the log, so both are removed before the menu starts.
        File.Delete(PlanPath);
        File.Delete(LogPath);
        Environment.SetEnvironmentVariable("OMSIHOOK_STATE", StatePath);
        Environment.SetEnvironmentVariable("OMSIHOOK_TRACE", TracePath);
        // Settings are saved before any WheelchairMenu is built, so the menu reads them when it
        // starts.
        LauncherSettingsStore.Save(MenuOnlySettings());
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("OMSIHOOK_STATE", null);
        Environment.SetEnvironmentVariable("OMSIHOOK_TRACE", null);
        File.Delete(Path.Combine(AppPaths.DataDirectory, "omsi-path.txt"));
        File.Delete(PlanPath);
        // Settings go back to defaults. The log is not deleted here, but the constructor deletes
        // it at the start of the next test.
        LauncherSettingsStore.Save(new LauncherSettings());
        Directory.Delete(folder, true);
    }

    private string Omsi => Path.Combine(folder, "omsi");
    private string StatePath => Path.Combine(folder, "state.json");
    private string TracePath => Path.Combine(folder, "trace.txt");
    private static string PlanPath => Path.Combine(AppPaths.DataDirectory, "wheelchair-ride-plan.json");
    private static string LogPath => Path.Combine(AppPaths.LogDirectory, "wheelchair-lifecycle.log");
    /// <summary>
    /// This is a live node inside `state`, so edits to it reach the hook only when Drive or Save
    /// writes the file.
    /// </summary>
    private JsonNode Bus => state["roadVehicles"]![0]!;

    /// <summary>The bus before (or at) a stop of its trip "Andel, Bila, Cerna" (stop codes 500 + index).</summary>
    private void Drive(int routeStop, bool atStop, bool rampOut = false, bool doorsOpen = false)
    {
        // The stop number is written to both the next-stop and the index fields, and its code is
        // 500 + routeStop, so stop 1 becomes 501. This matches "at stop 501" in the trace and
        // "stop=501" in the log.
        var schedule = Bus["schedule"]!;
        schedule["AI_Scheduled_NextBusstop"] = routeStop;
        schedule["AI_Scheduled_NextBusstopIndex"] = routeStop;
        schedule["AI_Scheduled_NextBusstopIDCode"] = 500 + routeStop;
        // The bus is 0 from the stop when at it and 200 before it, and AtStation follows the same
        // flag.
        schedule["AI_Scheduled_NextBusstopDist"] = atStop ? 0 : 200;
        schedule["AI_Scheduled_AtStation"] = atStop ? 1 : 0;
        // A ready ramp is position 1.0 with doors 4 and 5 open. Everything else leaves the ramp
        // stowed and both doors shut.
        Bus["vars"]!["cp_rampa_pos1"] = rampOut ? 1.0 : 0;
        Bus["vars"]!["door_4"] = doorsOpen ? 1 : 0;
        Bus["vars"]!["door_5"] = doorsOpen ? 1 : 0;
        Save();
    }

    private void Save()
    {
        // The whole state is rewritten each time, so nothing written by the hook side is kept.
        File.WriteAllText(StatePath, state.ToJsonString());
        // The last-write time is set to now plus n seconds on the nth save. Each save therefore
        // carries a later timestamp than the one before, even when two saves fall within the file
        // system's time resolution.
        File.SetLastWriteTimeUtc(StatePath, DateTime.UtcNow.AddSeconds(Interlocked.Increment(ref saves)));
    }

    /// <summary>
    /// The counter is static and Interlocked, so timestamps keep rising across test instances and
    /// threads.
    /// </summary>
    private static int saves;

    /// <summary>
    /// A missing file reads as empty text, so an InOrder or Contains check fails with its message
    /// instead of throwing.
    /// </summary>
    private string Trace() => File.Exists(TracePath) ? File.ReadAllText(TracePath) : "";

    private static string Log() => File.Exists(LogPath) ? File.ReadAllText(LogPath) : "";

    /// <summary>The lines of the text that match the patterns appear in this order.</summary>
    private static void InOrder(string text, params string[] patterns)
    {
        // Each pattern is searched from the end of the previous match. For "A" then "B", the text
        // "B\nA" fails because no B follows the A.
        int at = 0;
        foreach (string pattern in patterns)
        {
            // Multiline makes ^ match at the start of any line, which is how patterns like
            // "^StageWheelchair " name a trace line by its first word.
            var match = new Regex(pattern, RegexOptions.Multiline).Match(text, at);
            Assert.True(match.Success, $"'{pattern}' after position {at} in:\n{text}");
            at = match.Index + match.Length;
        }
    }

    /// <summary>The main menu with its wheelchair controller's state.</summary>
    private sealed class WheelchairMenu : Menu
    {
        /// <summary>
        /// The controller is fetched by its field name on each call, so every read gives a fresh
        /// snapshot for WaitFor to poll.
        /// </summary>
        public WheelchairBoardingSnapshot Wheelchair => Field<WheelchairBoardingController>("wheelchairBoardingController").GetSnapshot();
    }

    [Fact]
    public void A_rider_is_prepared_at_the_next_stop_boards_over_the_ramp_and_leaves_at_its_stop()
    {
        using var menu = new WheelchairMenu();
        // The bus approaches stop 1 without arriving, which is when a rider is prepared for it.
        // Once at the stop, a ready ramp with open doors triggers boarding; heading for stop 2
        // triggers the exit request; at stop 2 the rider leaves.
        Drive(1, atStop: false);
        WaitFor(() => menu.Wheelchair.State == WheelchairBoardingState.Waiting, "the rider to be prepared");
        Assert.True(File.Exists(PlanPath));

        Drive(1, atStop: true, rampOut: true, doorsOpen: true);
        WaitFor(() => menu.Wheelchair.State == WheelchairBoardingState.OnBoard, "the rider to board");
        Drive(2, atStop: false);
        WaitFor(() => menu.Wheelchair.State == WheelchairBoardingState.ExitRequested, "the exit request");
        Drive(2, atStop: true, rampOut: true, doorsOpen: true);
        WaitFor(() => menu.Wheelchair.State == WheelchairBoardingState.Idle, "the rider to leave");

        // The cabin flag is set False before the chair is prepared and True again only after the
        // composite is cancelled. The guard goes on before the exit request (dopyt2 = 1) and off
        // after the exit request is cleared (dopyt2 = 0).
        InOrder(Trace(),
            @"\(idCode 1001\) Pass_Cabin_useAlsoNextVeh = False",
            @"^PrepareWheelchairCompositeChair .*\(idCode 9001\) -> PreparedUnbound",
            @"^OmsiCreateStandingPassenger Humans\\Passenger\\man1\.hum at stop 501 ",
            @"Pre_Target_Station = RTWC1:",
            @"^AttachWheelchairComposite .* -> Attached",
            @"^StageWheelchair ",
            @"^StartWheelchairBoarding .* entry 6",
            @"^WheelchairBoarding .* -> Boarded",
            @"^SetWheelchairExitGuard OmsiHumanBeingInst",
            @"\(idCode 1001\) dopyt2 = 1",
            @"^StartWheelchairAlighting ",
            @"^WheelchairAlighting .* -> Alighted",
            @"\(idCode 1001\) dopyt2 = 0",
            @"^SetWheelchairExitGuard off",
            @"^CancelWheelchairComposite -> Idle",
            @"\(idCode 1001\) Pass_Cabin_useAlsoNextVeh = True",
            @"^WriteMemory 0x2004[0-9A-F]+ = True",
            @"^WriteMemory 0x2000[0-9A-F]+ = True");
        // The prepared line records the composite mode, boarding stop 501, boarding index 1, exit
        // index 2 and the exit stop name.
        InOrder(Log(),
            @"prepared rider=\d+ mode=Composite stop=501 boarding=1 exit=2 'Cerna'",
            "completed StageAtRamp state=Staged",
            "completed StartBoarding state=Boarding",
            "completed ReadBoardingStatus state=OnBoard boarding=Boarded secured=True",
            "completed RequestExit state=ExitRequested",
            "completed StartAlighting state=Alighting",
            "completed ReadAlightingStatus state=Alighted alighting=Alighted",
            "completed FinalizeAlighted state=Idle");
        // The plan file exists only while a rider is planned, so finishing the ride removes it.
        Assert.False(File.Exists(PlanPath));
    }

    [Fact]
    public void A_door_closing_during_boarding_cancels_it_and_the_rider_boards_when_it_opens_again()
    {
        using var menu = new WheelchairMenu();
        Drive(1, atStop: false);
        WaitFor(() => menu.Wheelchair.State == WheelchairBoardingState.Waiting, "the rider to be prepared");
        Drive(1, atStop: true, rampOut: true, doorsOpen: true);
        WaitFor(() => menu.Wheelchair.State == WheelchairBoardingState.Boarding, "the boarding");

        // Closing the doors mid-boarding cancels the native boarding back to Staged, then releases
        // the staging back to Waiting.
        Drive(1, atStop: true, rampOut: true, doorsOpen: false);
        WaitFor(() => menu.Wheelchair.State == WheelchairBoardingState.Waiting, "the rider to wait again");
        InOrder(Trace(), "^StartWheelchairBoarding ", @"^CancelWheelchairBoarding human 0x\w+ -> staged", "^UnstageWheelchair ");
        InOrder(Log(), "completed CancelBoarding state=Staged", "completed ReleaseStaged state=Waiting");
        // The rider must not have boarded before the doors closed.
        Assert.DoesNotContain("-> Boarded", Trace());

        Drive(1, atStop: true, rampOut: true, doorsOpen: true);
        WaitFor(() => menu.Wheelchair.State == WheelchairBoardingState.OnBoard, "the rider to board");
    }

    [Fact]
    public void A_bus_without_a_wheelchair_ramp_gets_no_rider()
    {
        // This bus file has no wheelchair profile (TryResolve refuses it further down), so no
        // rider may appear.
        Bus["fileName"] = @"Vehicles\Citaro\Citaro.bus";
        using var menu = new WheelchairMenu();
        Drive(1, atStop: false);
        // The trip line shows that telemetry has been read at least once. The 2.5 s sleep then
        // gives the controller time to act wrongly before the checks run.
        WaitFor(() => Trace().Contains("(idCode 1001) trip = 7"), "the telemetry pass");
        Thread.Sleep(2500);
        Assert.Equal(WheelchairBoardingState.Idle, menu.Wheelchair.State);
        // The regex rules out any wheelchair call, any created passenger and any change to the
        // cabin flag.
        Assert.DoesNotMatch("Wheelchair|OmsiCreate|Pass_Cabin", Trace());
        Assert.False(File.Exists(PlanPath));
    }

    [Fact]
    public void After_a_restart_the_rider_on_board_is_adopted_from_its_token_and_when_it_vanishes_its_plan_is_retired()
    {
        // The plan has rider 9100, bus 1001, route 17701, boarding index 1, exit indexes 2 and 2,
        // and exit stop 'Cerna'. Its token goes into the rider's preTargetStation, so after a
        // restart the rider sits in bus 0, seat 0, carrying its plan.
        var plan = new WheelchairRidePlanData(9100, 1001, new OmsiScheduleKey(1, 3, 5, 1, 7), new GpsHofRouteIdentity(17701), 1, 2, 2, "Cerna",
            DateTimeOffset.UtcNow);
        Assert.True(WheelchairRidePlanToken.TryEncode(plan, out string token));
        state["humans"]!.AsArray().Add(JsonNode.Parse($$"""
            { "idCode": 9100, "hbIndex": 1, "fileName": "Humans\\aXYZ\\valnerel_vozickar.hum", "bus": 0, "seat": 0, "aiMode": 3,
              "preTargetStation": "{{token}}" }
            """));
        using var menu = new WheelchairMenu();
        Drive(2, atStop: false);
        // Driving toward stop 2 with the adopted rider leads straight to ExitRequested, without
        // any boarding steps.
        WaitFor(() => menu.Wheelchair.State == WheelchairBoardingState.ExitRequested, "the rider to be adopted");
        InOrder(Log(), "adoption result=(Adopted|Found) rider=9100", "adopted rider=9100 exit=2 'Cerna'", "completed RequestExit");
        Assert.True(new WheelchairRidePlanStore(PlanPath).TryLoad(9100, out var stored));
        // The plan saved on adoption has mode LegacyCombined, since this plan was built without a
        // mode.
        Assert.Equal(("Cerna", WheelchairOccupantMode.LegacyCombined), (stored.ExitStopName, stored.OccupantMode));

        state["humans"]!.AsArray().RemoveAt(1);
        // Save is needed so that the removal reaches the state file the hook reads.
        Save();
        WaitFor(() => menu.Wheelchair.State == WheelchairBoardingState.Idle, "the orphan recovery");
        InOrder(Log(), "rider disappeared state=ExitRequested rider=9100", "orphan plan rider=9100 removed=True", "orphan recovered");
        Assert.False(File.Exists(PlanPath));
    }

    [Fact]
    public void After_a_restart_a_saved_plan_whose_rider_is_gone_is_retired_and_the_next_stop_gets_a_new_rider()
    {
        // The saved plan names bus 1002, but the test drives 1001 and adds no rider 9100. Adoption
        // finds no one (rider=0), the plan is retired, and stop 501 gets a new rider.
        Assert.True(new WheelchairRidePlanStore(PlanPath).TrySave(new WheelchairRidePlanData(9100, 1002, new OmsiScheduleKey(1, 3, 5, 1, 7),
            new GpsHofRouteIdentity(17701), 1, 2, 2, "Cerna", DateTimeOffset.UtcNow)));
        using var menu = new WheelchairMenu();
        Drive(1, atStop: false);
        // The third argument raises the wait limit to 40, because recovery comes before the new
        // preparation.
        WaitFor(() => menu.Wheelchair.State == WheelchairBoardingState.Waiting, "a new rider to be prepared", 40);
        InOrder(Log(), "adoption result=(None|NotFound) rider=0", "orphan plan rider=9100 removed=True", "orphan recovered",
            @"prepared rider=\d+ mode=Composite stop=501");
        Assert.True(new WheelchairRidePlanStore(PlanPath).TryLoad(out var stored));
        // The plan file now belongs to the new rider, so its id is no longer 9100.
        Assert.NotEqual(9100u, stored.HumanIdCode);
    }

    [Fact]
    public void Closing_the_menu_during_boarding_restores_the_cabin_and_cancels_the_boarding_in_OMSI()
    {
        using var menu = new WheelchairMenu();
        Drive(1, atStop: false);
        WaitFor(() => menu.Wheelchair.State == WheelchairBoardingState.Waiting, "the rider to be prepared");
        Drive(1, atStop: true, rampOut: true, doorsOpen: true);
        WaitFor(() => menu.Wheelchair.State == WheelchairBoardingState.Boarding, "the boarding");
        // Closing mid-boarding must set the cabin flag True first, then cancel the native
        // boarding, then turn the exit guard off.
        menu.Close();

        InOrder(Trace(), "^StartWheelchairBoarding ", @"\(idCode 1001\) Pass_Cabin_useAlsoNextVeh = True", "^CancelWheelchairBoarding ",
            "^SetWheelchairExitGuard off");
        Assert.DoesNotContain("-> Boarded", Trace());
        Assert.Contains("lifecycle cancel state=Boarding work=True", Log());
    }

    [Fact]
    public void Without_an_ordinary_rider_model_the_preparation_is_rolled_back_and_the_cabin_restored()
    {
        // Without man1.hum no ordinary passenger model exists, so preparation fails after the
        // cabin flag has been switched.
        File.Delete(Path.Combine(Omsi, "Humans", "Passenger", "man1.hum"));
        using var menu = new WheelchairMenu();
        Drive(1, atStop: false);
        WaitFor(() => Log().Contains("preparation failed"), "the failed preparation");
        Assert.Equal(WheelchairBoardingState.Idle, menu.Wheelchair.State);
        // The cabin flag is restored even though no chair or passenger was created.
        InOrder(Trace(), @"\(idCode 1001\) Pass_Cabin_useAlsoNextVeh = False", @"\(idCode 1001\) Pass_Cabin_useAlsoNextVeh = True");
        Assert.DoesNotMatch("PrepareWheelchairCompositeChair|OmsiCreate", Trace());
        Assert.Contains("nemá žádný bezpečně použitelný běžný model cestujícího", Log());
        Assert.False(File.Exists(PlanPath));
    }

    /// <summary>
    /// The context uses bus 1001, human 9100, stop 501, route 17701, exit index 2 'Cerna' and the
    /// same schedule key as Seen's default trip 7. This lets the controller match its observations.
    /// </summary>
    private static WheelchairTargetContext Target(bool exitAtNextServedStop = false) =>
        new(null!, 0x2000000, 9100, null!, 0x1000000, 1001, 1, 1, 501, 1, 1, new GpsHofRouteIdentity(17701), 2, 2, "Cerna",
            new OmsiScheduleKey(1, 3, 5, 1, 7), Profile, null!, ExitAtNextServedStop: exitAtNextServedStop);

    /// <summary>
    /// The profile is resolved once from a ramp-equipped bus file. If it fails to resolve it is
    /// null, so every test that uses Profile would fail.
    /// </summary>
    private static readonly WheelchairBusProfile Profile =
        WheelchairBusProfiles.TryResolve(@"Vehicles\SOR NB\SOR NB 12.bus", out var profile) ? profile : null!;

    /// <summary>
    /// The observation is at stop 500 + routeStop. `ready` sets three fields to 1 or 0, `human`
    /// false reports the tracked rider as missing, and a trip other than 7 breaks the schedule
    /// match.
    /// </summary>
    private static WheelchairTelemetryObservation Seen(int routeStop, bool atStop, bool ready, bool human = true, int trip = 7) =>
        new(1, 1, 1001, new OmsiScheduleKey(1, 3, 5, 1, trip), true, new GpsHofRouteIdentity(17701), true, (uint)(500 + routeStop), routeStop,
            routeStop, atStop, true, human, default, default, false, ready ? 1 : 0, ready ? 1 : 0, ready ? 1 : 0, 0);

    private static WheelchairBoardingController Prepared(WheelchairTargetContext target)
    {
        var controller = new WheelchairBoardingController();
        // A second TryBeginPreparation must fail while one is pending. The returned id ties
        // CompletePreparation to its own start.
        Assert.True(controller.TryBeginPreparation(out long id, out _));
        Assert.False(controller.TryBeginPreparation(out _, out _));
        Assert.True(controller.CompletePreparation(id, target, showWindow: true));
        return controller;
    }

    /// <summary>
    /// The action is reported as successful with the given boarding phase, and an abandoned
    /// composite is set to retry.
    /// </summary>
    private static void Complete(WheelchairBoardingController controller, WheelchairBoardingAction action, OmsiWheelchairBoardingPhase boarding = default) =>
        controller.CompleteAction(action, new OmsiWheelchairBoardingStatus(boarding), null, null, true, WheelchairAbandonedCompositeResult.Retry);

    [Fact]
    public void The_controller_acts_only_at_the_riders_stops_with_the_ramp_out_and_the_doors_open()
    {
        var controller = Prepared(Target());
        // There is no action before arrival or without a ready ramp. Once StageAtRamp is issued, a
        // repeat Evaluate returns None until the action is completed.
        Assert.Equal(WheelchairBoardingActionType.None, controller.Evaluate(Seen(1, atStop: false, ready: true)).Type);
        Assert.Equal(WheelchairBoardingActionType.None, controller.Evaluate(Seen(1, atStop: true, ready: false)).Type);
        var stage = controller.Evaluate(Seen(1, atStop: true, ready: true));
        Assert.Equal(WheelchairBoardingActionType.StageAtRamp, stage.Type);
        Assert.Equal(WheelchairBoardingActionType.None, controller.Evaluate(Seen(1, atStop: true, ready: true)).Type);
        Complete(controller, stage);
        // If readiness is lost after staging, the staged rider is released back to Waiting.
        var release = controller.Evaluate(Seen(1, atStop: true, ready: false));
        Assert.Equal(WheelchairBoardingActionType.ReleaseStaged, release.Type);
        Complete(controller, release);
        Assert.Equal(WheelchairBoardingState.Waiting, controller.GetSnapshot().State);
        // The bus leaves the stop without the rider.
        Assert.Equal(WheelchairBoardingActionType.RetireAbandonedComposite, controller.Evaluate(Seen(2, atStop: false, ready: false)).Type);

        // On board, the exit is requested for the exit stop; a bus that went past it lets the rider out at the next stop it serves.
        controller = new WheelchairBoardingController();
        Assert.True(controller.TryAdoptOnBoard(Target(), preserveRuntimeState: true));
        Assert.True(controller.GetSnapshot() is { IsBusy: true, HasOnboardWheelchair: true });
        var request = controller.Evaluate(Seen(2, atStop: false, ready: false));
        Assert.Equal(WheelchairBoardingActionType.RequestExit, request.Type);
        Complete(controller, request);
        // Heading for stop 3 means the exit stop 2 was passed. Nothing happens yet, but
        // ExitAtNextServedStop is set, so stop 3 starts the alighting.
        Assert.Equal(WheelchairBoardingActionType.None, controller.Evaluate(Seen(3, atStop: false, ready: true)).Type);
        Assert.True(controller.TryGetTarget(out var target) && target.ExitAtNextServedStop);
        Assert.Equal(WheelchairBoardingActionType.StartAlighting, controller.Evaluate(Seen(3, atStop: true, ready: true)).Type);
    }

    [Fact]
    public void The_controller_gives_a_failing_rider_up_reports_a_vanished_one_and_says_what_closing_must_undo()
    {
        var controller = Prepared(Target());
        // Three failed StageAtRamp actions in a row end in FailedToBoard, with the controller idle
        // and the target dropped.
        for (int failure = 1; failure <= 3; failure++)
        {
            var stage = controller.Evaluate(Seen(1, atStop: true, ready: true));
            Assert.Equal(WheelchairBoardingActionType.StageAtRamp, stage.Type);
            controller.FailAction(stage, "neúspěch");
        }

        Assert.True(controller.GetSnapshot() is { State: WheelchairBoardingState.FailedToBoard, IsBusy: false });
        Assert.False(controller.TryGetTarget(out _));

        controller = Prepared(Target());
        // A missing human gives no action but sets TrackedHumanDisappeared.
        // CompleteDisappearanceRecovery clears the flag and returns the controller to Idle.
        Assert.Equal(WheelchairBoardingActionType.None, controller.Evaluate(Seen(1, atStop: false, ready: false, human: false)).Type);
        Assert.True(controller.GetSnapshot().TrackedHumanDisappeared);
        controller.CompleteDisappearanceRecovery("obnoveno");
        Assert.True(controller.GetSnapshot() is { State: WheelchairBoardingState.Idle, TrackedHumanDisappeared: false });

        controller = new WheelchairBoardingController();
        controller.TryAdoptOnBoard(Target(), preserveRuntimeState: true);
        Complete(controller, controller.Evaluate(Seen(2, atStop: false, ready: false)));
        // After an exit request, no native boarding or alighting is running. The lifecycle cancel
        // therefore asks only to withdraw the exit request and reset the exit guard.
        var cleanup = controller.CancelForLifecycle("konec");
        Assert.Equal((false, false, true, true), (cleanup.ShouldCancelBoardingNative, cleanup.ShouldCancelAlightingNative,
            cleanup.ExitRequestTarget.HasValue, cleanup.ShouldResetExitGuard));
        Assert.Equal(WheelchairBoardingState.Idle, controller.GetSnapshot().State);
    }

    [Fact]
    public void The_ride_plan_store_and_token_give_back_the_plan_of_the_rider_asked_for()
    {
        var store = new WheelchairRidePlanStore(Path.Combine(folder, "plan.json"));
        var plan = new WheelchairRidePlanData(9100, 1001, new OmsiScheduleKey(1, 3, 5, 1, 7), new GpsHofRouteIdentity(17701), 1, 2, 2, "Cerna",
            DateTimeOffset.UtcNow, WheelchairOccupantMode.Composite, 9001, 0, @"Humans\aXYZ\valnerel_vozickar_chair.hum", @"Humans\Passenger\man1.hum", 77);
        // The lookup result converts to bool (false for NoPlan) and also compares with
        // WheelchairRidePlanLookupResult.
        Assert.False(store.TryLoad(out _));
        Assert.True(store.TryLoad(out _) == WheelchairRidePlanLookupResult.NoPlan);
        Assert.True(store.TrySave(plan));
        Assert.True(store.TryLoad(9100, out var loaded) == WheelchairRidePlanLookupResult.Found);
        Assert.Equal(plan, loaded);
        // A plan is found only for the rider id stored in it; another id gives NotFound.
        Assert.True(store.TryLoad(9200, out _) == WheelchairRidePlanLookupResult.NotFound);
        // A plan is removed or quarantined only when it equals the stored one, so one differing
        // exit name refuses the removal.
        Assert.False(store.RemoveIfMatches(plan with { ExitStopName = "Bila" }));
        Assert.True(store.QuarantineIfMatches(plan));
        // Quarantine moves the file aside under a ".quarantine" name next to plan.json.
        Assert.Single(Directory.GetFiles(folder, "plan.json.*.quarantine"));
        // A truncated JSON file reads as Invalid rather than NoPlan.
        File.WriteAllText(Path.Combine(folder, "plan.json"), "{");
        Assert.True(store.TryLoad(out _) == WheelchairRidePlanLookupResult.Invalid);

        Assert.True(WheelchairRidePlanToken.TryEncode(plan, out string token));
        // A plain stop name is not mistaken for a token.
        Assert.True(WheelchairRidePlanToken.IsTokenCandidate(token) && !WheelchairRidePlanToken.IsTokenCandidate("Cerna"));
        Assert.True(WheelchairRidePlanToken.TryDecode(token, out var decoded));
        Assert.Equal(plan, decoded);
        // A token missing its last 8 characters no longer decodes.
        Assert.False(WheelchairRidePlanToken.TryDecode(token.Substring(0, token.Length - 8), out _));
    }

    [Fact]
    public void The_ramp_gives_the_way_in_and_out_and_a_stock_human_is_posed_on_the_wheelchair()
    {
        var profile = Profile;
        Assert.False(WheelchairBusProfiles.TryResolve(@"Vehicles\Citaro\Citaro.bus", out _));
        // A waiting point exists at ramp position 0 but not at 2.
        Assert.True(WheelchairRampGeometry.TryCreateWaitingPoint(profile, 0f, out var waiting));
        Assert.Equal(new D3DVector(2.8f, 0f, 0.9f), waiting);
        Assert.False(WheelchairRampGeometry.TryCreateWaitingPoint(profile, 2f, out _));

        // At 0.9 the ramp lies flat: its outer end is a ramp's length beyond the pivot.
        Assert.True(WheelchairRampGeometry.TryCreateWaypoints(profile, 0.9f, waiting, out var way, out int entry));
        Assert.Equal(6, entry);
        Assert.Equal(profile.EntryTarget, way[entry]);
        Assert.Equal(2.2f, way[1].x, 4);
        Assert.Equal(0.33f, way[1].y, 4);
        Assert.Equal(profile.ParkingTarget, way[^1]);
        Assert.False(WheelchairRampGeometry.TryCreateWaypoints(profile, 0.5f, waiting, out _, out _));
        // The alighting path from the parking spot passes the entry target and ends 3.0 behind the
        // ramp pivot along z.
        Assert.True(WheelchairRampGeometry.TryCreateAlightingWaypoints(profile, 1.0f, profile.ParkingTarget, out var outWay, out int door));
        Assert.Equal(profile.EntryTarget, outWay[door]);
        Assert.Equal(profile.RampPivotLongitudinal - 3.0, outWay[^1].z, 4);

        var human = new WheelchairHumanGeometry(0.57f, 1.75f, 0.21f, new(0.196f, 1.3275f, 0.0394f), new(0.2743f, 1.0451f, 0.0415f),
            new(0.1769f, 0.8789f, 0.0268f), new(0.1623f, 0.6536f, -0.0165f), new(0f, 0.989f, 0f), new(0.1279f, 0.9618f, 0.0316f),
            new(0.0756f, 0.4624f, -0.0478f));
        // The solved pose must hit the production markers within 0.00095 and lean the torso 12 to
        // 20 degrees.
        Assert.True(WheelchairPoseSolver.TrySolve(human, WheelchairPoseTargets.Production, out var pose, out string failure), failure);
        Assert.InRange(pose!.MaximumMarkerError(WheelchairPoseTargets.Production), 0f, 0.00095f);
        Assert.InRange(pose.TorsoLeanDegrees, 12f, 20f);
        // A knee placed at the hip leaves a zero-length limb, so the solver refuses it and the
        // failure text mentions the limb.
        Assert.False(WheelchairPoseSolver.TrySolve(human with { Knee = human.Hip }, WheelchairPoseTargets.Production, out _, out failure));
        Assert.Contains("limb", failure);
    }

    [Fact]
    public void The_auto_spawn_gate_rolls_once_per_stop_and_waits_after_a_failed_attempt()
    {
        // The keys differ only in stop code, so each stop gets its own gate entry.
        WheelchairAutoSpawnKey Key(uint stop) => new(1, 1, 1001, new OmsiScheduleKey(1, 3, 5, 1, 7), new GpsHofRouteIdentity(17701), stop, 1, 1);
        var gate = new WheelchairAutoSpawnGate();
        // A roll at chance 0 fails and still uses up stop 501, so chance 100 there is refused as
        // well. Stop 502 succeeds at 100.
        Assert.False(gate.TryBegin(Key(501), false, false, false, 0));
        Assert.False(gate.TryBegin(Key(501), false, false, false, 100));
        Assert.True(gate.TryBegin(Key(502), false, false, false, 100));
        Assert.False(gate.TryBegin(Key(502), false, false, false, 100));
        // A failed attempt leaves the stop closed rather than allowing a new roll.
        gate.FinishAttempt(Key(502), success: false);
        Assert.False(gate.TryBegin(Key(502), false, false, false, 100));
        // A rider already waiting at the stop opens it again at once.
        gate.RearmForExistingWaiting(Key(502));
        // Once rearmed, the stop opens even at chance 0.
        Assert.True(gate.TryBegin(Key(502), false, false, false, 0));
        gate.FinishAttempt(Key(502), success: true);
        Assert.False(gate.TryBegin(Key(502), false, false, false, 100));
        // A busy controller with the wheelchair place taken ends the stop without a roll.
        Assert.False(gate.TryBegin(Key(503), true, true, false, 100));
        Assert.False(gate.TryBegin(Key(503), false, false, false, 100));
    }
}
