using System.Diagnostics;
using System.Threading.Channels;
using OmsiHook;

namespace RalmeTo;

/// <summary>
/// Attaching to OMSI and the telemetry pass: the timer runs one UpdateVehicleState at a time while
/// OMSI is attached, and its follow-up work goes through the telemetryPostActions queue.
/// Everything written to the player bus carries the launcher's player-vehicle generation, which
/// moves on whenever the player bus changes or goes away.
/// </summary>
public partial class MainMenuForm : BaseForm
{
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 1000 };
    private readonly CancellationTokenSource cancellationTokenSource = new();
    private readonly Channel<TelemetryPostActions> telemetryPostActions =
        Channel.CreateUnbounded<TelemetryPostActions>(new UnboundedChannelOptions { SingleReader = true });
    private readonly object telemetryPostSync = new();
    private CancellationTokenSource? activeTelemetryPostCancellation;
    private Task omsiAttachTask = Task.CompletedTask;
    private Task currentTelemetryUpdate = Task.CompletedTask;
    private Task telemetryPostWorker = Task.CompletedTask;
    private volatile bool omsiAttached;

    /// <summary>The last value this launcher wrote to each variable of the current player bus.</summary>
    private readonly Dictionary<string, float> lastVehicleWrites = new(StringComparer.Ordinal);
    private readonly object lastVehicleWritesSync = new();
    private bool vehicleAvailable;
    private uint observedPlayerVehicleIdCode;
    private int observedHookVehicleGeneration = -1;

    private DiscordRichPresenceHandler? discordRPC;
    private string? lastDiscordSignature;
    private DateTimeOffset lastDiscordUpdate;
    private int driverCardCheckGeneration;
    private long driverCardLastCheckStamp;

    internal bool IsOmsiAttached => omsiAttached;

    private void StartOmsiTelemetry()
    {
        SetDiscordExitLine(true);
        omsiHandler.OmsiExited += HandleOmsiExited;
        telemetryPostWorker = Task.Run(() => TelemetryPostWorkerAsync(cancellationTokenSource.Token));
        omsiAttachTask = AttachToOmsiAsync(cancellationTokenSource.Token);
        timer.Tick += (_, _) => RunTelemetryTick();
        timer.Start();
    }

    private async Task AttachToOmsiAsync(CancellationToken cancellationToken)
    {
        try
        {
            await omsiHandler.AttachToOmsi().WaitAsync(cancellationToken);
            omsiAttached = true;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>Raised by the handler on the thread that noticed OMSI end: waits for the next start.</summary>
    private void HandleOmsiExited()
    {
        omsiAttached = false;
        if (!cancellationTokenSource.IsCancellationRequested)
            omsiAttachTask = Task.Run(() => AttachToOmsiAsync(cancellationTokenSource.Token));
    }

    /// <summary>
    /// Starts a pass only when the previous one has finished. While OMSI is away the pass waits;
    /// a bus that was in use then counts as gone and the radio is told to stop.
    /// </summary>
    private void RunTelemetryTick()
    {
        if (cancellationTokenSource.IsCancellationRequested || !currentTelemetryUpdate.IsCompleted)
            return;
        if (!omsiAttached)
        {
            if (vehicleAvailable)
            {
                MarkVehicleUnavailable(false, true);
                telemetryPostActions.Writer.TryWrite(new TelemetryPostActions
                {
                    VehicleGeneration = Volatile.Read(ref playerVehicleGeneration)
                });
            }
            return;
        }

        currentTelemetryUpdate = UpdateVehicleState(cancellationTokenSource.Token);
    }

    /// <summary>
    /// A new bus (another IDCode, or the hook reporting another active vehicle) starts a new
    /// generation: queued work for the old one is dropped and no write of the old one is
    /// remembered.
    /// </summary>
    private void ObservePlayerVehicleIdentity(OmsiRoadVehicleInst vehicle)
    {
        uint vehicleIdCode = vehicle.IDCode;
        int hookGeneration = omsiHandler.ActiveVehicleGeneration;
        if (vehicleIdCode == observedPlayerVehicleIdCode && hookGeneration == observedHookVehicleGeneration)
            return;

        observedPlayerVehicleIdCode = vehicleIdCode;
        observedHookVehicleGeneration = hookGeneration;
        BeginPlayerVehicleGeneration();
    }

    private void MarkVehicleAvailable() => vehicleAvailable = true;

    /// <summary>
    /// vehicleChanged: the bus was swapped during a pass, so the generation always moves on.
    /// vehicleGone: there is no player bus; the generation moves on once, when the bus that was
    /// in use disappears.
    /// </summary>
    private void MarkVehicleUnavailable(bool vehicleChanged, bool vehicleGone)
    {
        bool wasAvailable = vehicleAvailable;
        vehicleAvailable = false;
        if (vehicleChanged || (vehicleGone && wasAvailable))
        {
            observedPlayerVehicleIdCode = 0;
            observedHookVehicleGeneration = -1;
            BeginPlayerVehicleGeneration();
        }
    }

    private void BeginPlayerVehicleGeneration()
    {
        Interlocked.Increment(ref playerVehicleGeneration);
        lock (lastVehicleWritesSync)
        {
            lastVehicleWrites.Clear();
        }
        CancelTelemetryPostProcessing();
    }

    /// <summary>
    /// Throws VehicleChangedDuringCaptureException unless the generation is still current and the
    /// vehicle is still the player bus that was observed for it.
    /// </summary>
    private void EnsureVehicleIsCurrent(OmsiRoadVehicleInst vehicle, int expectedGeneration)
    {
        if (expectedGeneration != Volatile.Read(ref playerVehicleGeneration) ||
            observedHookVehicleGeneration != omsiHandler.ActiveVehicleGeneration ||
            !omsiHandler.IsCurrentPlayerVehicleInstance(vehicle, observedPlayerVehicleIdCode))
        {
            throw new VehicleChangedDuringCaptureException();
        }
    }

    private void SetVehicleVariableForGeneration(
        OmsiRoadVehicleInst vehicle,
        string name,
        float value,
        int expectedGeneration)
    {
        EnsureVehicleIsCurrent(vehicle, expectedGeneration);
        vehicle.SetVariable(name, value);
        EnsureVehicleIsCurrent(vehicle, expectedGeneration);
        lock (lastVehicleWritesSync)
        {
            lastVehicleWrites[name] = value;
        }
    }

    /// <summary>Like SetVehicleVariableForGeneration, but a bus script without the variable is skipped.</summary>
    private bool TrySetOptionalVehicleVariableForGeneration(
        OmsiRoadVehicleInst vehicle,
        string name,
        float value,
        int expectedGeneration)
    {
        try
        {
            SetVehicleVariableForGeneration(vehicle, name, value, expectedGeneration);
            return true;
        }
        catch (KeyNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// Terminal state 3 on a bus script without its own stop hold: the schedule has already moved
    /// on, so the IBIS stop is held at the terminal (the trip's first stop) by a correction of
    /// minus the next stop index. The correction found on the bus is kept and written back when
    /// the guard ends, or on closing (ReleaseResourcesAsync).
    /// </summary>
    private void MaintainLegacyTerminalStopGuard(
        OmsiRoadVehicleInst vehicle,
        int vehicleGeneration,
        bool guardActive,
        int nextStopIndex)
    {
        const string correctionVariable = "IBIS_korekta_numeru_przystanku";
        bool guardHeld = legacyTerminalStopGuardGeneration == vehicleGeneration;
        if (guardActive)
        {
            if (!TryGetOptionalVehicleVariable(vehicle, correctionVariable, out float correction))
                return;
            if (!guardHeld)
            {
                legacyTerminalStopOriginalCorrection = correction;
                legacyTerminalStopGuardGeneration = vehicleGeneration;
            }
            SetVehicleVariableIfChanged(vehicle, correctionVariable, -Math.Max(nextStopIndex, 0), vehicleGeneration);
        }
        else if (guardHeld)
        {
            TrySetOptionalVehicleVariableForGeneration(vehicle, correctionVariable, legacyTerminalStopOriginalCorrection, vehicleGeneration);
            legacyTerminalStopGuardGeneration = -1;
        }
    }

    /// <summary>
    /// Starts (true) or ends (false) the Discord Rich Presence. Without a Discord client the
    /// presence client finds no pipe and stays idle.
    /// </summary>
    private void SetDiscordExitLine(bool active)
    {
        if (!active)
        {
            DiscordRichPresenceHandler? presence = Interlocked.Exchange(ref discordRPC, null);
            try
            {
                presence?.Dispose();
            }
            catch (Exception)
            {
            }
            return;
        }

        try
        {
            discordRPC ??= new DiscordRichPresenceHandler();
        }
        catch (Exception ex)
        {
            Debug.WriteLine("Discord Rich Presence nelze spustit: " + ex.Message);
        }
    }
}
