using RalmeTo.Services;

namespace RalmeTo;

/// <summary>
/// The wheelchair rider's automation in the menu: the controller and the gates the telemetry pass
/// drives, the automatic preparation at the next stop, and the watcher that checks the door and
/// ramp between passes while the rider is on or at the ramp.
/// </summary>
public partial class MainMenuForm
{
    private readonly WheelchairBoardingController wheelchairBoardingController = new();
    private readonly WheelchairAutoSpawnGate wheelchairAutoSpawnGate = new();
    private readonly SemaphoreSlim wheelchairLifecycleGate = new(1, 1);
    private readonly System.Windows.Forms.Timer wheelchairSafetyWatcherTimer = new() { Interval = 250 };
    private int wheelchairAdoptionLauncherGeneration = int.MinValue;
    private int wheelchairAdoptionHookGeneration = int.MinValue;
    private WheelchairAdoptionScope? wheelchairAdoptionScope;
    private int lastWheelchairAdoptionState;
    private long nextWheelchairCompositeRecoveryStamp;
    private bool wheelchairSafetyWatchRunning;

    /// <summary>
    /// Puts the pinned wheelchair model into OMSI while OMSI is not running (a missing payload is
    /// refused and logged) and starts the safety watcher.
    /// </summary>
    private void StartWheelchairAutomation()
    {
        var deployment = WheelchairAssetDeploymentService.TryApplyWhenOmsiStopped(
            AppPaths.LoadOmsiPath,
            AppContext.BaseDirectory,
            NativePluginDeploymentService.IsOmsiRunning);
        WheelchairLifecycleTrace.Write($"asset deployment result={deployment}");
        wheelchairSafetyWatcherTimer.Tick += WheelchairSafetyWatcherTick;
        wheelchairSafetyWatcherTimer.Start();
    }

    /// <summary>The next capture pass scans the bus for an onboard rider again.</summary>
    private void ResetWheelchairAdoption()
    {
        Volatile.Write(ref wheelchairAdoptionLauncherGeneration, int.MinValue);
        Volatile.Write(ref wheelchairAdoptionHookGeneration, int.MinValue);
        Volatile.Write(ref wheelchairAdoptionScope, null);
    }

    private static WheelchairTargetContext CreateWheelchairTargetContext(WheelchairSpawnResult spawn, int launcherVehicleGeneration) =>
        new(spawn.Human, spawn.HumanAddress, spawn.HumanIdCode, spawn.Vehicle, spawn.VehicleAddress, spawn.VehicleIdCode,
            launcherVehicleGeneration, spawn.HookVehicleGeneration, spawn.StopIdCode, spawn.StopIndex, spawn.BoardingRouteStopIndex,
            spawn.RouteIdentity, spawn.ExitRouteStopIndex, spawn.ExitStopIndex, spawn.ExitStopName, spawn.ScheduleKey, spawn.Profile,
            spawn.CabinIsolation, spawn.OccupantMode, spawn.RiderHumanPath, spawn.Chair!, spawn.ChairAddress, spawn.ChairIdCode,
            spawn.ChairHumanIndex, spawn.ChairHumanPath, spawn.PairNonce, spawn.CompositeNeedsBinding, spawn.CompositePoseReady,
            spawn.ExitAtNextServedStop);

    /// <summary>
    /// Runs one attempt the auto-spawn gate granted for this stop and reports its outcome back to
    /// the gate; a stop without standing room ends the stop's attempts.
    /// </summary>
    private async Task PrepareWheelchairAutomaticallyAsync(WheelchairAutoSpawnKey key, CancellationToken cancellationToken)
    {
        var result = new WheelchairPrepareResult(false, "Příprava vozíčkáře nezačala.");
        var lifecycleEntered = false;
        try
        {
            await wheelchairLifecycleGate.WaitAsync(cancellationToken);
            lifecycleEntered = true;
            if (key.LauncherVehicleGeneration == Volatile.Read(ref playerVehicleGeneration) &&
                key.HookVehicleGeneration == omsiHandler.ActiveVehicleGeneration &&
                wheelchairBoardingController.TryBeginPreparation(out var preparationId, out var preparationToken))
            {
                result = await PrepareWheelchairAsync(key, preparationId, preparationToken, cancellationToken);
                if (!result.Success)
                    wheelchairBoardingController.FailPreparation(preparationId, result.Message);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        finally
        {
            wheelchairAutoSpawnGate.FinishAttempt(key, result.Success, result.AutoSpawnStopHandled);
            if (lifecycleEntered)
                wheelchairLifecycleGate.Release();
        }
    }

    private async Task<WheelchairPrepareResult> PrepareWheelchairAsync(
        WheelchairAutoSpawnKey key,
        long preparationId,
        CancellationToken preparationToken,
        CancellationToken cancellationToken)
    {
        try
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, preparationToken);
            var spawn = await omsiHandler.PrepareWheelchairAtNextStopAsync(linked.Token);
            // The rider belongs to the stop the gate granted; a bus that moved on is served at its next stop.
            if (spawn.VehicleIdCode != key.VehicleIdCode || spawn.StopIdCode != key.StopIdCode)
                return new WheelchairPrepareResult(false, "Autobus mezitím přijel k jiné zastávce.");
            var target = CreateWheelchairTargetContext(spawn, key.LauncherVehicleGeneration);
            return wheelchairBoardingController.CompletePreparation(preparationId, target, showWindow: true)
                ? new WheelchairPrepareResult(true, string.Empty)
                : new WheelchairPrepareResult(false, "Příprava vozíčkáře byla mezitím zrušena.");
        }
        catch (WheelchairStopCapacityException ex)
        {
            return new WheelchairPrepareResult(false, ex.Message, AutoSpawnStopHandled: true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            return new WheelchairPrepareResult(false, ex.GetBaseException().Message);
        }
    }

    /// <summary>
    /// While the rider is on or at the ramp, a closing door or a ramp going in is acted on between
    /// the telemetry passes.
    /// </summary>
    private async void WheelchairSafetyWatcherTick(object? sender, EventArgs e)
    {
        if (wheelchairSafetyWatchRunning || !WheelchairSafetyWatcherPolicy.IsWatched(wheelchairBoardingController.GetSnapshot().State))
            return;
        wheelchairSafetyWatchRunning = true;
        try
        {
            var token = cancellationTokenSource.Token;
            WheelchairBoardingAction? action = null;
            await omsiHandler.RunExclusiveAsync(
                () =>
                {
                    var vehicle = omsiHandler.GetPlayerVehicleInstance();
                    if (vehicle is not null)
                    {
                        var scheduleKey = new OmsiScheduleKey(
                            vehicle.AI_Scheduled_StartDay,
                            vehicle.AI_Scheduled_Line,
                            vehicle.AI_Scheduled_Tour,
                            vehicle.AI_Scheduled_TourEntry,
                            vehicle.AI_Scheduled_Trip);
                        var routeKnown = OmsiHookHandler.TryCaptureCurrentGpsHofRouteIdentity(vehicle, out var routeIdentity);
                        action = CaptureWheelchairAction(
                            vehicle,
                            Volatile.Read(ref playerVehicleGeneration),
                            vehicle.AI_Scheduled_Info_Valid && vehicle.Schedule_Active_var > 0f,
                            scheduleKey,
                            routeKnown,
                            routeIdentity,
                            out _,
                            scheduleCompositeRecovery: false);
                    }

                    return Task.CompletedTask;
                },
                token);
            if (action is { } pending)
                await ApplyWheelchairActionAsync(pending, token);
        }
        catch (Exception)
        {
        }
        finally
        {
            wheelchairSafetyWatchRunning = false;
        }
    }
}
