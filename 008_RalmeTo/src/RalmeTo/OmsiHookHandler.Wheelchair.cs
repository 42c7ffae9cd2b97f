/*
 * Takes a wheelchair passenger through one ride on the player's bus in OMSI.
 * PrepareWheelchairAtNextStopAsync finds or creates the rider for the bus's next stop, closes the
 * bus's gangways and stores a ride plan; the later calls stage the rider at the ramp, move it in
 * and out along ramp waypoints, drive the stop request and exit guard, and finally clear
 * everything and retire the humans. Every Task-returning internal call runs through
 * RunWheelchairCallAsync, so it is serialized on accessGate with the handler's other OMSI work and
 * fails once the handler is disposed. Humans are matched by address, IDCode, human index and .hum
 * file, since a slot may come to hold another human. A rider's plan sits in
 * wheelchairRidePlanStore and as a token in its Pre_Target_Station, and recovery paths spaced by
 * WheelchairScanBackoff rebind a chair or drop a plan whose rider is gone.
 */
using System.Diagnostics;
using System.Reflection;
using OmsiHook;
using RalmeTo.Services;

namespace RalmeTo;

/// <summary>
/// The wheelchair rider's state in the handler and the calls the menu makes for it: preparing a
/// rider at the next stop, moving it over the ramp in and out, its exit request and guard, the
/// cabin isolation, and finding and recovering a rider after a restart.
/// </summary>
public partial class OmsiHookHandler
{
    /// <summary>The combined rider-and-wheelchair passenger of the OMSI human catalogue.</summary>
    private const string WheelchairHumanPath = @"Humans\aXYZ\valnerel_vozickar.hum";
    /// <summary>The wheelchair alone, a passenger of its own that a rider is joined to.</summary>
    private const string WheelchairChairHumanPath = @"Humans\aXYZ\valnerel_vozickar_chair.hum";
    /// <summary>Written over a discarded plan token: no stop is called so, so OMSI keeps the rider on board.</summary>
    private const string ManagedWheelchairStation = "RTWC-managed";
    private const uint WheelchairVisualAssetId = 1;
    private const int WheelchairTextureStagingBytes = 128 * 1024;
    private const int MinimumWheelchairTextureStagingBytes = 32 * 1024;
    /// <summary>Asks OMSI's plugin for a texture whose mip levels the launcher writes itself.</summary>
    private const uint ManagedExplicitMipLevels = 0x4000_0000;
    /// <summary>
    /// Caps each scan of omsi.Globals.Humans in FindOnboardWheelchair and in orphan and
    /// onboard-chair lookups; FindOnboardWheelchair reports an incomplete roster once it passes
    /// this count.
    /// </summary>
    private const int MaximumWheelchairTokenRecoveryHumans = 4096;
    private const int MaximumPendingMarkedWheelchairChairs = 16;
    private const int MaximumReusableStandingRiderCandidates = 64;
    /// <summary>MarkedForKilling of a moving map object, as for vehicles (+604).</summary>
    private const int MarkedForKillingOffset = 604;

    /// <summary>
    /// Holds the stored ride plans in a JSON file under the data directory. They can be loaded by
    /// rider IDCode or as the one stored plan, and they survive a restart of the launcher.
    /// </summary>
    private readonly WheelchairRidePlanStore wheelchairRidePlanStore =
        new(Path.Combine(AppPaths.DataDirectory, "wheelchair-ride-plan.json"));
    private readonly List<WheelchairUnclaimedChairCandidate> wheelchairUnclaimedChairCensus = [];
    private readonly List<WheelchairReusableStandingRiderCandidate> wheelchairReusableStandingRiderCensus = [];
    private readonly List<WheelchairMarkedChairCleanupCandidate> wheelchairMarkedChairCleanupPending = [];
    private readonly SemaphoreSlim wheelchairVisualUploadGate = new(1, 1);
    /// <summary>
    /// Spaces the searches for a stored pair's lost chair in RecoverWheelchairCompositeVisualAsync.
    /// It is reset once a rebinding succeeds.
    /// </summary>
    private readonly WheelchairScanBackoff wheelchairStoredCompositeScanBackoff = new();
    /// <summary>
    /// A separate backoff for RecoverOrphanedWheelchairCompositeAsync, so orphan checks and chair
    /// searches do not delay each other.
    /// </summary>
    private readonly WheelchairScanBackoff wheelchairOrphanScanBackoff = new();
    private bool wheelchairMarkedChairCleanupCensusComplete;
    private int wheelchairMarkedChairCleanupGeneration = int.MinValue;
    private int wheelchairSemanticPlanGeneration = int.MinValue;
    private string wheelchairSemanticPlanKey = string.Empty;
    private long wheelchairSemanticPlanFirstSeenStamp;
    private string[] wheelchairRiderPathCache = [];
    private int wheelchairRiderPathCacheGeneration = int.MinValue;
    private int wheelchairVisualContextInvalidated;
    private int wheelchairVisualAssetMissing;
    /// <summary>
    /// The pair this handler attached itself. FinalizeWheelchairAlightingAsync and orphan recovery
    /// cancel it in the plugin, and while it is set TryClearUnclaimedTerminalCompositeAsync leaves
    /// the plugin's pair alone.
    /// </summary>
    private WheelchairCompositeAttachedOwnership? ownedWheelchairCompositeSession;

    /// <summary>
    /// Becomes false once the handler is disposed, so every capability check built on it also turns
    /// false.
    /// </summary>
    internal bool SupportsWheelchairLifecycle => !disposed && omsi.RemoteMethods.SupportsWheelchairCompositeRpcV1;

    /// <summary>The plugin's exit guard comes with its wheelchair calls.</summary>
    internal bool SupportsWheelchairExitGuard => SupportsWheelchairLifecycle;

    /// <summary>
    /// The rider with the chair model under it needs both the plugin calls and the pinned model.
    /// Otherwise PrepareWheelchairAtNextStopAsync falls back to the rider-plus-chair pair.
    /// </summary>
    private bool SupportsIntegratedWheelchairPresentation => SupportsWheelchairLifecycle && IsWheelchairRuntimeVisualAvailable();

    /// <summary>
    /// Prepares the wheelchair rider of the bus's next stop: a rider already on board or waiting
    /// there is taken over, else one is created (with the chair model under it when the pinned model
    /// is there, else as a rider joined to a wheelchair waiting at the stop). The bus's cabin is
    /// isolated for a new rider and its ride plan is stored.
    /// </summary>
    internal Task<WheelchairSpawnResult> PrepareWheelchairAtNextStopAsync(CancellationToken cancellationToken) => RunWheelchairCallAsync(async () =>
    {
        OmsiRoadVehicleInst vehicle = GetPlayerVehicleInstance() ?? throw new InvalidOperationException("OMSI nemá aktivní vozidlo hráče.");
        // The generation is captured before any check. It is compared again after the awaits
        // below, so a vehicle switch during preparation is caught.
        int generation = Volatile.Read(ref activeVehicleGeneration);
        uint vehicleIdCode = vehicle.IDCode;
        // A zero IDCode, an unreadable address or a generation mismatch means the vehicle is not
        // settled yet; all three abort before anything is written.
        if (vehicleIdCode == 0 || !TryGetObjectAddress(vehicle, out int vehicleAddress) || !IsExpectedActiveVehicle(vehicle, vehicleIdCode, generation))
            throw new InvalidOperationException("Aktivní vozidlo ještě není připravené.");
        WheelchairBusProfile profile = EnsureWheelchairVehicleIsSupported(vehicle);
        OmsiMap map = omsi.Globals.Map;
        // Schedule_Active_var is a float flag read as on above 0.5. A negative next stop or stop
        // index means OMSI has no valid target yet.
        if (map.IsNull || !map.Loaded || !vehicle.AI_Scheduled_Info_Valid || vehicle.Schedule_Active_var <= 0.5f ||
            vehicle.AI_Scheduled_NextBusstop < 0 || vehicle.AI_Scheduled_NextBusstopIndex < 0)
            throw new InvalidOperationException("OMSI zatím nemá platnou příští zastávku.");
        uint stopIdCode = vehicle.AI_Scheduled_NextBusstopIDCode;
        int stopIndex = vehicle.AI_Scheduled_NextBusstopIndex;
        // Both 0 and uint.MaxValue are treated as no stop code, the same two values
        // FindReusableWheelchairAtStop treats as no bus.
        if (stopIdCode is 0 or uint.MaxValue)
            throw new InvalidOperationException("OMSI nezveřejnilo kód příští zastávky.");
        var scheduleKey = new OmsiScheduleKey(vehicle.AI_Scheduled_StartDay, vehicle.AI_Scheduled_Line, vehicle.AI_Scheduled_Tour,
            vehicle.AI_Scheduled_TourEntry, vehicle.AI_Scheduled_Trip);
        // The route stop index of the boarding stop. It seeds the fresh plan and is replaced by a
        // stored plan's boarding index further down.
        int boarding = vehicle.AI_Scheduled_NextBusstop;
        // The first out value is the incomplete-roster flag. It is set when more humans exist than
        // the scan limit or when reading any human threw, and preparing then stops rather than
        // risk a second rider.
        WheelchairOccupantIdentity? onboard = FindOnboardWheelchair(vehicle, vehicleIdCode, vehicleAddress, out bool ambiguous, out _, out _);
        if (ambiguous)
            throw new InvalidOperationException("Uložený pár cestujícího a vozíku zatím nemá obě přesné identity.");
        // A fresh plan is drawn before it is known whether a found rider already has one. It
        // matters only when no plan is recovered, and a rider already on board may go on without
        // it.
        bool planned = TryCreateWheelchairRidePlan(vehicle, boarding, out var routeIdentity, out int exit, out int exitStop, out string exitName);
        if (!planned && onboard is null)
            throw new InvalidOperationException("Na tomto spoji už za příští zastávkou není bezpečný cíl výstupu.");

        // Only a new or waiting rider closes the gangways. A rider already on board leaves the
        // bus's current flags as they are, so isolation stays null for it.
        WheelchairCabinIsolationSnapshot? isolation = onboard is null ? BeginWheelchairCabinIsolation(vehicle, vehicleIdCode, vehicleAddress) : null;
        try
        {
            WheelchairOccupantIdentity occupant;
            bool created = false;
            // With no rider on board, a combined wheelchair passenger already waiting at the stop
            // is taken over before anything is spawned.
            if ((onboard ?? FindReusableWheelchairAtStop(stopIdCode, vehicleIdCode, vehicleAddress)) is { } reused)
            {
                occupant = reused;
            }
            else
            {
                var planContext = new WheelchairCompositePlanContext(vehicle, vehicleIdCode, scheduleKey, routeIdentity, boarding, exit, exitStop, exitName);
                // The integrated path needs the plugin and a loadable chair model; otherwise a
                // pair of rider and separate chair is spawned. Both get the same plan context.
                occupant = SupportsIntegratedWheelchairPresentation
                    ? await SpawnIntegratedWheelchairAtStopAsync(stopIdCode, generation, profile, planContext).ConfigureAwait(false)
                    : await SpawnCompositeWheelchairAtStopAsync(stopIdCode, generation, profile, planContext).ConfigureAwait(false);
                created = true;
            }

            // Riders created in this call skip this step. A found rider is bound to its chair or
            // chair model again; a combined rider binds trivially because
            // BindWheelchairOccupantAsync returns true for it.
            if (!created && !await BindWheelchairOccupantAsync(occupant, profile).ConfigureAwait(false))
                throw new InvalidOperationException("Uložený vozík se nepodařilo znovu bezpečně spojit s cestujícím.");
            // Only a found pair is recorded as the owned session, so later cleanup can cancel
            // exactly this pair in the plugin.
            if (!created && occupant.OccupantMode == WheelchairOccupantMode.Composite)
                RememberAttachedWheelchairComposite(generation, vehicleIdCode, occupant.HumanAddress, occupant.HumanIdCode,
                    occupant.ChairAddress, occupant.ChairIdCode, occupant.ChairHumanIndex, occupant.PairNonce);
            // The spawn and bind steps awaited plugin calls, so the bus and its next stop are read
            // again. A change in between aborts, and the catch below reopens the gangways.
            if (!IsExpectedActiveVehicle(vehicle, vehicleIdCode, generation) ||
                vehicle.AI_Scheduled_NextBusstopIDCode != stopIdCode || vehicle.AI_Scheduled_NextBusstopIndex != stopIndex)
                throw new InvalidOperationException("Vozidlo nebo příští zastávka se během přípravy změnily.");

            // A rider with a stored plan keeps its boarding and exit stops.
            switch (TryRecoverWheelchairRidePlan(occupant.Human, vehicle, scheduleKey, out var plan, occupant.OccupantMode, occupant.Chair,
                        occupant.ChairIdCode, occupant.ChairHumanIndex, occupant.ChairHumanPath, occupant.RiderHumanPath, occupant.PairNonce))
            {
                // A found plan overrides everything from the fresh plan, so a rider adopted
                // mid-ride keeps the boarding and exit stops it was given first.
                case WheelchairRidePlanLookupResult.Found:
                    (boarding, routeIdentity, exit, exitStop, exitName) =
                        (plan.BoardingRouteStopIndex, plan.RouteIdentity, plan.ExitRouteStopIndex, plan.ExitStopIndex, plan.ExitStopName);
                    break;
                // A plan that exists but does not match this rider or route stops preparation
                // rather than being overwritten.
                case WheelchairRidePlanLookupResult.Invalid:
                    throw new InvalidOperationException("U tohoto vozíčkáře je uložen jiný nebo poškozený cíl výstupu; čekám na přesnou shodu trasy.");
                // Without a stored plan, the fresh plan stands. Only when none could be drawn,
                // which can happen only for a rider on board, is
                // TryCreateCurrentWheelchairExitPlan tried from the bus's current next stop.
                default:
                    if (!planned && !TryCreateCurrentWheelchairExitPlan(vehicle, vehicle.AI_Scheduled_NextBusstop, out boarding, out routeIdentity,
                            out exit, out exitStop, out exitName))
                        throw new InvalidOperationException("Aktuální přesný cíl výstupu vozíčkáře zatím není dostupný.");
                    break;
            }

            // The plan is stored with the full occupant identity: mode, chair IDCode, chair index,
            // both .hum paths and the pair nonce. A failed save aborts the whole preparation.
            if (!SaveWheelchairRidePlan(occupant.Human, vehicle, scheduleKey, routeIdentity, boarding, exit, exitStop, exitName, occupant.OccupantMode,
                    occupant.ChairIdCode, occupant.ChairHumanIndex, occupant.ChairHumanPath, occupant.RiderHumanPath, occupant.PairNonce))
                throw new InvalidOperationException("Nepodařilo se bezpečně uložit identitu cestujícího a vozíku.");
            WheelchairLifecycleTrace.Write($"spawn rider={occupant.HumanIdCode} mode={occupant.OccupantMode} created={created} onboard={onboard.HasValue} stop={stopIdCode}");
            return new WheelchairSpawnResult(occupant.Human, occupant.HumanAddress, occupant.HumanIdCode, onboard.HasValue, vehicle, vehicleAddress,
                vehicleIdCode, generation, stopIdCode, stopIndex, boarding, routeIdentity, exit, exitStop, exitName, scheduleKey, profile,
                isolation!, occupant.OccupantMode, occupant.RiderHumanPath, occupant.Chair, occupant.ChairAddress, occupant.ChairIdCode,
                occupant.ChairHumanIndex, occupant.ChairHumanPath, occupant.PairNonce, false, true, false);
        }
        catch
        {
            // Any failure, cancellation included, reopens the gangways closed above before the
            // exception goes on. With a null snapshot the restore just returns true.
            TryRestoreWheelchairCabinIsolation(isolation);
            throw;
        }
    }, cancellationToken);

    /// <summary>
    /// Reads the rider and the bus for one telemetry pass. hasDesiredHumanState: the rider is there
    /// but its chair or chair model is not yet bound to it; hasChairId: the tracked human is a
    /// wheelchair alone, so nothing may act on it. The caller holds the gate.
    /// </summary>
    internal bool TryReadWheelchairTelemetry(
        WheelchairTargetContext target,
        out bool hasHumanId,
        out bool hasDesiredHumanState,
        out bool hasChairId,
        out OmsiHumanAIModeEX aiMode,
        out OmsiHumanAIMode humanAnimationMode,
        out bool hasGangwayFlags,
        out float driverDoorRaw,
        out float doorRaw,
        out float rampRaw)
    {
        // Every out value is cleared first, so a false return or an absent rider never leaves
        // stale readings behind.
        hasHumanId = hasDesiredHumanState = hasChairId = hasGangwayFlags = false;
        aiMode = default;
        humanAnimationMode = default;
        driverDoorRaw = doorRaw = rampRaw = 0f;
        try
        {
            // False here means the bus itself cannot be read; an absent rider still yields true
            // below.
            if (disposed || !IsExpectedActiveVehicle(target.Vehicle, target.VehicleIdCode, target.HookVehicleGeneration))
                return false;
            OmsiRoadVehicleInst vehicle = target.Vehicle;
            // The two doors and the ramp are read before the rider is checked, so the caller gets
            // bus state even after the rider is gone.
            driverDoorRaw = vehicle.GetVariable("door_4");
            doorRaw = vehicle.GetVariable("door_5");
            rampRaw = vehicle.GetVariable("cp_rampa_pos1");
            hasGangwayFlags = vehicle.Pass_Cabin_useAlsoNextVeh || vehicle.Pass_Cabin_useAlsoPrevVeh;
            // A rider whose address or IDCode changed, or that OMSI is already removing, counts as
            // gone.
            hasHumanId = IsExpectedHumanIdentity(target.Human, target.HumanAddress, target.HumanIdCode, -1) && !target.Human.MarkedForKilling;
            if (!hasHumanId)
                return true;
            aiMode = target.Human.AIModeEx;
            humanAnimationMode = target.Human.AIMode;
            hasChairId = IsHumanFile(target.Human, WheelchairChairHumanPath);
            // True for a pair or chair-model rider until its pose is confirmed. It is always false
            // for a combined rider.
            hasDesiredHumanState = target.OccupantMode is WheelchairOccupantMode.Composite or WheelchairOccupantMode.IntegratedModel &&
                !target.CompositePoseReady;
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>True when a wheelchair passenger waits at the stop for this bus to take over.</summary>
    internal bool HasReusableWheelchairAtStop(OmsiRoadVehicleInst vehicle, uint stopIdCode)
    {
        try
        {
            // Uses the same search as PrepareWheelchairAtNextStopAsync. Any read failure answers
            // false rather than throwing.
            return TryGetObjectAddress(vehicle, out int address) && FindReusableWheelchairAtStop(stopIdCode, vehicle.IDCode, address).HasValue;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// The conditions short-circuit: the plugin is called only when the target still matches and a
    /// finite ramp position gave a waiting point.
    /// </summary>
    internal Task<bool> StageWheelchairAtRampAsync(WheelchairTargetContext target, CancellationToken cancellationToken) => RunWheelchairCallAsync(async () =>
        IsExpectedWheelchairTarget(target) && TryGetWheelchairWaitingPoint(target, out _, out D3DVector point) &&
        await omsi.RemoteMethods.StageWheelchairV1(target.Human, target.Vehicle, point).ConfigureAwait(false), cancellationToken);

    internal Task<bool> ReleaseStagedWheelchairAsync(WheelchairTargetContext target, CancellationToken cancellationToken) => RunWheelchairCallAsync(async () =>
        IsExpectedWheelchairTarget(target) && await omsi.RemoteMethods.UnstageWheelchairV1(target.Human).ConfigureAwait(false), cancellationToken);

    /// <summary>
    /// The waypoints start from the point the rider was staged at, so staging must come first. The
    /// plugin also receives the index of the waypoint where the rider enters.
    /// </summary>
    internal Task<bool> StartWheelchairBoardingAsync(WheelchairTargetContext target, CancellationToken cancellationToken) => RunWheelchairCallAsync(async () =>
        IsExpectedWheelchairTarget(target) && TryGetWheelchairWaitingPoint(target, out float ramp, out D3DVector point) &&
        WheelchairRampGeometry.TryCreateBoardingWaypointsFromStagedTarget(target.Profile, ramp, point, out var waypoints, out int entry) &&
        await omsi.RemoteMethods.StartWheelchairBoardingV1(target.Human, target.Vehicle, waypoints.ToArray(), entry).ConfigureAwait(false), cancellationToken);

    /// <summary>Null when the rider is not boarding (any more).</summary>
    internal Task<OmsiWheelchairBoardingStatus?> GetWheelchairBoardingStatusAsync(WheelchairTargetContext target, CancellationToken cancellationToken) =>
        RunWheelchairCallAsync<OmsiWheelchairBoardingStatus?>(async () =>
        {
            if (!IsExpectedWheelchairTarget(target))
                return null;
            var status = await omsi.RemoteMethods.GetWheelchairBoardingStatusV1(target.Human).ConfigureAwait(false);
            // Phase None becomes null, so the caller can tell a finished or dropped boarding from
            // one still running.
            return status.Phase == OmsiWheelchairBoardingPhase.None ? null : status;
        }, cancellationToken);

    internal Task<bool> CancelWheelchairBoardingAsync(CancellationToken cancellationToken) =>
        RunWheelchairCallAsync(() => omsi.RemoteMethods.CancelWheelchairBoardingV1(), cancellationToken);

    /// <summary>
    /// Alighting starts from the rider's attached pose and ends at the profile's ParkingTarget; no
    /// waiting point is needed.
    /// </summary>
    internal Task<bool> StartWheelchairAlightingAsync(WheelchairTargetContext target, CancellationToken cancellationToken) => RunWheelchairCallAsync(async () =>
        IsExpectedWheelchairTarget(target) && TryGetWheelchairRamp(target, out float ramp) &&
        WheelchairRampGeometry.TryCreateAlightingWaypointsFromAttachedPose(target.Profile, ramp, target.Profile.ParkingTarget, out var waypoints, out int entry) &&
        await omsi.RemoteMethods.StartWheelchairAlightingV1(target.Human, target.Vehicle, waypoints.ToArray(), entry).ConfigureAwait(false), cancellationToken);

    /// <summary>Null when the rider is not alighting (any more).</summary>
    internal Task<OmsiWheelchairAlightingStatus?> GetWheelchairAlightingStatusAsync(WheelchairTargetContext target, CancellationToken cancellationToken) =>
        RunWheelchairCallAsync<OmsiWheelchairAlightingStatus?>(async () =>
        {
            if (!IsExpectedWheelchairTarget(target))
                return null;
            var status = await omsi.RemoteMethods.GetWheelchairAlightingStatusV1(target.Human).ConfigureAwait(false);
            return status.Phase == OmsiWheelchairAlightingPhase.None ? null : status;
        }, cancellationToken);

    internal Task<OmsiWheelchairAlightingCancelResult> CancelWheelchairAlightingAsync(CancellationToken cancellationToken, WheelchairTargetContext? target) =>
        RunWheelchairCallAsync(() => omsi.RemoteMethods.CancelWheelchairAlightingV1(), cancellationToken);

    /// <summary>Lights the bus's wheelchair stop request (dopyt2) for the rider's stop.</summary>
    internal Task<bool> SetWheelchairExitRequestAsync(WheelchairTargetContext target, CancellationToken cancellationToken) =>
        RunWheelchairCallAsync(() => Task.FromResult(
            TrySetActiveVehicleVariable(target.Vehicle, target.VehicleIdCode, target.HookVehicleGeneration, "dopyt2", 1f)), cancellationToken);

    /// <summary>Clears the stop request; a rider known to be outside no longer needs the exit guard.</summary>
    internal Task<bool> ClearWheelchairExitRequestAsync(WheelchairTargetContext target, bool confirmedOutside, CancellationToken cancellationToken) =>
        RunWheelchairCallAsync(async () =>
            TrySetActiveVehicleVariable(target.Vehicle, target.VehicleIdCode, target.HookVehicleGeneration, "dopyt2", 0f) &&
            (!confirmedOutside || !SupportsWheelchairExitGuard || await omsi.RemoteMethods.SetWheelchairExitGuardV1(null).ConfigureAwait(false)), cancellationToken);

    /// <summary>
    /// Without guard support there is nothing to reset, so the call counts as done.
    /// </summary>
    internal Task<bool> ResetWheelchairExitGuardAsync(CancellationToken cancellationToken) =>
        RunWheelchairCallAsync(async () => !SupportsWheelchairExitGuard || await omsi.RemoteMethods.SetWheelchairExitGuardV1(null).ConfigureAwait(false),
            cancellationToken);

    /// <summary>Arms the exit guard for the rider and keeps its plan token on it.</summary>
    internal Task<bool> SecureWheelchairManagedExitAsync(WheelchairTargetContext target, CancellationToken cancellationToken) => RunWheelchairCallAsync(async () =>
        IsExpectedWheelchairTarget(target) &&
        (!SupportsWheelchairExitGuard || await omsi.RemoteMethods.SetWheelchairExitGuardV1(target.Human).ConfigureAwait(false)) &&
        TrySecureWheelchairManagedExit(target), cancellationToken);

    /// <summary>
    /// The rider carries its plan token in Pre_Target_Station, so OMSI does not let it leave at a
    /// stop of its own choosing and a restarted launcher finds the plan on it. The caller holds the gate.
    /// </summary>
    internal bool TrySecureWheelchairManagedExit(WheelchairTargetContext target)
    {
        try
        {
            // The stored plan must match the target's exact occupant identity before its token is
            // written onto the rider.
            if (!IsExpectedWheelchairTarget(target) ||
                wheelchairRidePlanStore.TryLoad(target.HumanIdCode, out var plan).Result != WheelchairRidePlanLookupResult.Found ||
                !DoesWheelchairRidePlanMatchTargetOccupantIdentity(plan, target) ||
                !WheelchairRidePlanToken.TryEncode(plan, out string token))
                return false;
            // The token is written only when it differs and then read back, so true means OMSI
            // really holds it.
            if (!string.Equals(target.Human.Pre_Target_Station, token, StringComparison.Ordinal))
                target.Human.Pre_Target_Station = token;
            return string.Equals(target.Human.Pre_Target_Station, token, StringComparison.Ordinal);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Builds the occupant from the adopted target and binds it. Only a pair also becomes the owned
    /// session.
    /// </summary>
    internal Task<bool> BindWheelchairCompositeAfterAdoptionAsync(WheelchairTargetContext target, CancellationToken cancellationToken) =>
        RunWheelchairCallAsync(async () =>
        {
            if (!IsExpectedWheelchairTarget(target))
                return false;
            var occupant = new WheelchairOccupantIdentity(target.Human, target.HumanAddress, target.HumanIdCode, target.RiderHumanPath, target.OccupantMode,
                target.Chair!, target.ChairAddress, target.ChairIdCode, target.ChairHumanIndex, target.ChairHumanPath, target.PairNonce);
            if (!await BindWheelchairOccupantAsync(occupant, target.Profile).ConfigureAwait(false))
                return false;
            if (target.OccupantMode == WheelchairOccupantMode.Composite)
                RememberAttachedWheelchairComposite(target);
            return true;
        }, cancellationToken);

    /// <summary>
    /// Ends the ride at the stop: the rider stands outside, so its request, guard, plan, token and
    /// cabin isolation are cleared and OMSI takes the rider (and its wheelchair) away. False while
    /// the rider is still in the bus.
    /// </summary>
    internal Task<bool> FinalizeWheelchairAlightingAsync(WheelchairTargetContext target, CancellationToken cancellationToken) => RunWheelchairCallAsync(async () =>
    {
        // A rider still assigned to the bus makes this return false, so the caller tries again
        // later. A rider that is gone falls through to the cleanup.
        if (IsExpectedWheelchairTarget(target) && IsHumanAssignedToVehicleTrain(target.Human, target.Vehicle, target.VehicleIdCode, target.VehicleAddress))
            return false;
        // The cleanup runs in order: stop request, exit guard, chair-model presentation, owned
        // pair, plan and token, gangways, then the humans themselves.
        TrySetActiveVehicleVariable(target.Vehicle, target.VehicleIdCode, target.HookVehicleGeneration, "dopyt2", 0f);
        if (SupportsWheelchairExitGuard)
            await omsi.RemoteMethods.SetWheelchairExitGuardV1(null).ConfigureAwait(false);
        // The nonce is checked against the uint range, so the cast below cannot cut it short. A
        // nonce of 0 means no presentation to cancel.
        if (target.OccupantMode == WheelchairOccupantMode.IntegratedModel && target.PairNonce is > 0 and <= uint.MaxValue)
            await omsi.RemoteMethods.CancelWheelchairRiderPresentationV1(target.Human, (uint)target.PairNonce).ConfigureAwait(false);
        // The owned session is cancelled only when it belongs to this pair; another pair's session
        // is kept.
        if (target.OccupantMode == WheelchairOccupantMode.Composite && ownedWheelchairCompositeSession?.Matches(target) == true)
        {
            await TryInvokeWheelchairCompositeCancelAsync().ConfigureAwait(false);
            ownedWheelchairCompositeSession = null;
        }

        ForgetWheelchairRider(target);
        // Short-circuits: if the gangways cannot be restored, neither human is retired. The chair
        // is retired with its recorded human index, the rider with none.
        return TryRestoreWheelchairCabinIsolation(target.CabinIsolation) &&
               TryRetireExactHuman(target.Human, target.HumanAddress, target.HumanIdCode, -1) &&
               (!target.HasCompositeChair || TryRetireExactHuman(target.Chair, target.ChairAddress, target.ChairIdCode, target.ChairHumanIndex));
    }, cancellationToken);

    /// <summary>
    /// Without force the gangways are restored only when both flags are still closed, so flags
    /// reopened elsewhere are kept.
    /// </summary>
    internal Task<bool> RestoreWheelchairCabinIsolationAsync(WheelchairTargetContext target, bool forcePersistWhenActive, CancellationToken cancellationToken) =>
        RunWheelchairCallAsync(() => Task.FromResult(TryRestoreWheelchairCabinIsolation(target.CabinIsolation, forcePersistWhenActive)), cancellationToken);

    /// <summary>The rider can no longer be followed: its bus gets its gangways back. The caller holds the gate.</summary>
    internal bool TryRestoreWheelchairCabinIsolationForAbandon(WheelchairTargetContext target) =>
        TryRestoreWheelchairCabinIsolation(target.CabinIsolation);

    /// <summary>
    /// A rider whose bus left without it: a pair or a rider with the chair model goes through the
    /// composite rules; a combined rider is retired unless it got on after all or its stop is still
    /// ahead.
    /// </summary>
    internal Task<WheelchairAbandonedCompositeResult> RetireAbandonedWheelchairCompositeAsync(WheelchairTargetContext target, CancellationToken cancellationToken) =>
        RunWheelchairCallAsync(async () =>
        {
            // A pair or chair-model rider goes through ResolveAbandonedWheelchairCompositeAsync,
            // with Retry as the result to use when it cannot decide.
            if (target.OccupantMode is WheelchairOccupantMode.Composite or WheelchairOccupantMode.IntegratedModel)
                return await ResolveAbandonedWheelchairCompositeAsync(target, WheelchairAbandonedCompositeResult.Retry).ConfigureAwait(false);
            bool present = IsExpectedWheelchairTarget(target);
            // A rider found seated on its bus after all is kept and reported on board.
            if (present && IsWheelchairOnExpectedVehicle(target))
                return WheelchairAbandonedCompositeResult.NowOnboard;
            // If the bus's next stop is still the rider's stop, the bus has not passed it yet and
            // the rider stays.
            if (present && target.Vehicle.AI_Scheduled_Info_Valid &&
                target.StopIdCode == target.Vehicle.AI_Scheduled_NextBusstopIDCode && target.StopIndex == target.Vehicle.AI_Scheduled_NextBusstopIndex)
                return WheelchairAbandonedCompositeResult.StillValid;
            ForgetWheelchairRider(target);
            // Retired only if the gangways were restored and the rider is either already gone or
            // now marked. Otherwise the caller gets Retry.
            return TryRestoreWheelchairCabinIsolation(target.CabinIsolation) &&
                   (!present || TryRetireExactHuman(target.Human, target.HumanAddress, target.HumanIdCode, -1))
                ? WheelchairAbandonedCompositeResult.Retired
                : WheelchairAbandonedCompositeResult.Retry;
        }, cancellationToken);

    /// <summary>
    /// After the tracked rider vanished (OMSI refilled its stops, e.g. when the time was changed):
    /// a stored plan whose rider no longer exists, whatever bus it names, is dropped, with the rider's
    /// chair and the exit guard. True when nothing of such a rider is left.
    /// </summary>
    internal Task<bool> RecoverOrphanedWheelchairCompositeAsync(uint vehicleIdCode, CancellationToken cancellationToken) => RunWheelchairCallAsync(async () =>
    {
        // With no plan there is nothing to recover, which counts as done. An invalid stored plan
        // returns false instead.
        var load = wheelchairRidePlanStore.TryLoad(out var plan);
        if (load.Result != WheelchairRidePlanLookupResult.Found)
            return load.Result != WheelchairRidePlanLookupResult.Invalid;
        // The backoff is keyed by generation, bus IDCode and pair nonce. A rider still found by
        // its IDCode is not an orphan, so both cases answer false without touching anything.
        if (!wheelchairOrphanScanBackoff.TryBegin(new WheelchairGlobalScanKey(Volatile.Read(ref activeVehicleGeneration), vehicleIdCode, plan.PairNonce)) ||
            TryFindHumanByExactIdentity(plan.HumanIdCode, -1, string.Empty, out _, out _, MaximumWheelchairTokenRecoveryHumans))
            return false;
        // A pair's chair that is still in the world must be retired first; a chair that could not
        // be marked keeps the plan for a later try.
        if (plan.OccupantMode == WheelchairOccupantMode.Composite &&
            TryFindHumanByExactIdentity(plan.ChairIdCode, -1, plan.ChairHumanPath, out var chair, out int chairAddress, MaximumWheelchairTokenRecoveryHumans) &&
            !TryRetireExactHuman(chair, chairAddress, plan.ChairIdCode, -1))
            return false;
        if (ownedWheelchairCompositeSession is not null)
        {
            await TryInvokeWheelchairCompositeCancelAsync().ConfigureAwait(false);
            ownedWheelchairCompositeSession = null;
        }

        if (SupportsWheelchairExitGuard)
            await omsi.RemoteMethods.SetWheelchairExitGuardV1(null).ConfigureAwait(false);
        // The plan is removed only if it is still the one loaded above. The backoff resets only
        // when it was removed, so a failing key keeps being spaced.
        bool removed = wheelchairRidePlanStore.RemoveIfMatches(plan);
        if (removed)
            wheelchairOrphanScanBackoff.Reset();
        WheelchairLifecycleTrace.Write($"orphan plan rider={plan.HumanIdCode} removed={removed}");
        return removed;
    }, cancellationToken);

    /// <summary>
    /// Binds an adopted rider to its chair or chair model again. A pair whose chair is gone is
    /// searched for by the chair's identity, and failing that given a new chair.
    /// </summary>
    internal Task<WheelchairCompositeRecoveryResult?> RecoverWheelchairCompositeVisualAsync(WheelchairTargetContext target, CancellationToken cancellationToken) =>
        RunWheelchairCallAsync<WheelchairCompositeRecoveryResult?>(async () =>
        {
            // A combined rider has nothing to bind and is reported ready at once.
            if (target.OccupantMode is not (WheelchairOccupantMode.Composite or WheelchairOccupantMode.IntegratedModel))
                return new WheelchairCompositeRecoveryResult(target with { CompositeNeedsBinding = false, CompositePoseReady = true }, true);
            // Null means recovery cannot start: no plugin support, a missing rider, no matching
            // stored plan, or a rider loaded from another .hum file.
            if (!SupportsWheelchairLifecycle || !IsExpectedWheelchairTarget(target) ||
                wheelchairRidePlanStore.TryLoad(out var plan).Result != WheelchairRidePlanLookupResult.Found ||
                !DoesWheelchairRidePlanMatchTargetOccupantIdentity(plan, target) || !IsHumanFile(target.Human, plan.RiderHumanPath))
                return null;

            // Binds, updates the binding and pose flags, and for a pair also checks that the chair
            // is in the world, drawn and still matching. Only a ready pair becomes the owned
            // session.
            async Task<WheelchairCompositeRecoveryResult> BindAsync(WheelchairTargetContext candidate)
            {
                var occupant = new WheelchairOccupantIdentity(candidate.Human, candidate.HumanAddress, candidate.HumanIdCode, candidate.RiderHumanPath,
                    candidate.OccupantMode, candidate.Chair!, candidate.ChairAddress, candidate.ChairIdCode, candidate.ChairHumanIndex,
                    candidate.ChairHumanPath, candidate.PairNonce);
                bool bound = await BindWheelchairOccupantAsync(occupant, candidate.Profile).ConfigureAwait(false);
                candidate = candidate with { CompositeNeedsBinding = !bound, CompositePoseReady = bound };
                bool ready = bound && (candidate.OccupantMode == WheelchairOccupantMode.IntegratedModel ||
                                       TryRestoreWheelchairCompositeChairPresentation(candidate) && IsRecoveredWheelchairComposite(candidate));
                if (ready && candidate.OccupantMode == WheelchairOccupantMode.Composite)
                    RememberAttachedWheelchairComposite(candidate);
                if (ready)
                    wheelchairStoredCompositeScanBackoff.Reset();
                return new WheelchairCompositeRecoveryResult(candidate with { CompositePoseReady = ready }, ready);
            }

            // A chair-model rider, or a pair whose recorded chair still matches, is rebound
            // directly with no search.
            if (target.OccupantMode == WheelchairOccupantMode.IntegratedModel || IsExpectedWheelchairComposite(target))
                return await BindAsync(target).ConfigureAwait(false);
            // A search that came too soon reports not ready without scanning, so the caller
            // retries later.
            if (!wheelchairStoredCompositeScanBackoff.TryBegin(new WheelchairGlobalScanKey(target.HookVehicleGeneration, target.VehicleIdCode, target.PairNonce)))
                return new WheelchairCompositeRecoveryResult(target with { CompositePoseReady = false }, false);
            // This search is not capped and scans the whole roster. The chair is matched by IDCode
            // and .hum path only, since its index may have changed.
            if (TryFindHumanByExactIdentity(plan.ChairIdCode, -1, plan.ChairHumanPath, out var chair, out int chairAddress, int.MaxValue))
            {
                var recovered = await BindAsync(target with { Chair = chair, ChairAddress = chairAddress, ChairHumanIndex = chair.HBIndex }).ConfigureAwait(false);
                // After a successful rebinding the plan is persisted with the chair's new human
                // index and a fresh capture time.
                if (recovered.IsReady)
                    TryPersistWheelchairCompositeRecovery(target.Human, plan with { ChairHumanIndex = chair.HBIndex, CapturedAtUtc = DateTimeOffset.UtcNow });
                return recovered;
            }

            var status = await omsi.RemoteMethods.GetWheelchairCompositeStatus().ConfigureAwait(false);
            // A replacement chair is prepared only when the plugin holds no pair or has lost or
            // detached its chair. In any other phase the answer is null.
            if (status.Phase is not (OmsiWheelchairCompositePhase.None or OmsiWheelchairCompositePhase.LostChair or OmsiWheelchairCompositePhase.Detached))
                return null;
            var replaced = await TryPrepareAndAttachReplacementCompositeChairAsync(target, plan).ConfigureAwait(false);
            if (replaced is { IsReady: true })
                wheelchairStoredCompositeScanBackoff.Reset();
            return replaced;
        }, cancellationToken);

    /// <summary>Every call runs under the gate, on a handler that is not disposed.</summary>
    private async Task<T> RunWheelchairCallAsync<T>(Func<Task<T>> call, CancellationToken cancellationToken)
    {
        // The disposal check follows the wait, so a handler disposed while this call was queued
        // throws instead of touching OMSI.
        await accessGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            return await call().ConfigureAwait(false);
        }
        finally
        {
            accessGate.Release();
        }
    }

    /// <summary>
    /// A combined rider needs no binding and yields true. A pair without a chair object yields
    /// false without calling the plugin.
    /// </summary>
    private async Task<bool> BindWheelchairOccupantAsync(WheelchairOccupantIdentity occupant, WheelchairBusProfile profile) =>
        occupant.OccupantMode switch
        {
            WheelchairOccupantMode.IntegratedModel => await BindWheelchairIntegratedPresentationCoreAsync(occupant.Human, occupant.HumanAddress,
                occupant.HumanIdCode, occupant.RiderHumanPath, occupant.PairNonce, profile).ConfigureAwait(false),
            WheelchairOccupantMode.Composite => occupant.Chair is not null &&
                await BindWheelchairCompositeCoreAsync(occupant.Human, occupant.Chair, profile).ConfigureAwait(false),
            _ => true
        };

    /// <summary>The ramp's position (cp_rampa_pos1) and the point beside its outer end where the rider waits.</summary>
    private static bool TryGetWheelchairWaitingPoint(WheelchairTargetContext target, out float ramp, out D3DVector point)
    {
        point = default;
        if (!TryGetWheelchairRamp(target, out ramp))
            return false;
        // The outer end rests on the ground: 200 degrees per ramp unit about the pivot.
        double angle = 200.0 * ramp * Math.PI / 180.0;
        // For example, at ramp 0 the angle is 0 and the ground height equals RampPivotHeight; at
        // ramp 1 the angle is 200°, sin is about −0.342, so the end lies 0.342 × RampLength below
        // the pivot.
        float ground = (float)(target.Profile.RampPivotHeight + target.Profile.RampLength * Math.Sin(angle));
        return WheelchairRampGeometry.TryCreateWaitingPoint(target.Profile, ground, out point);
    }

    private static bool TryGetWheelchairRamp(WheelchairTargetContext target, out float ramp)
    {
        try
        {
            ramp = target.Vehicle.GetVariable("cp_rampa_pos1");
            // Only a finite ramp value is accepted, so NaN or infinity from the script never
            // reaches the geometry.
            return float.IsFinite(ramp);
        }
        catch (Exception)
        {
            ramp = 0f;
            return false;
        }
    }

    /// <summary>The bus file has a ramp profile and the bus script has the ramp, door and request variables.</summary>
    private static WheelchairBusProfile EnsureWheelchairVehicleIsSupported(OmsiRoadVehicleInst vehicle)
    {
        // The profile is looked up by the bus's file name, so an unsupported bus fails before any
        // variable is read.
        if (!WheelchairBusProfiles.TryResolve(vehicle.RoadVehicle.FileName, out var profile))
            throw new InvalidOperationException("Tento autobus nemá podporovanou plošinu pro vozíčkáře.");
        try
        {
            // Each required variable is read only to prove it exists. Any read failure is turned
            // into one InvalidOperationException that keeps the cause.
            foreach (string name in WheelchairRequiredVariables)
                vehicle.GetVariable(name);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Skript autobusu nemá proměnné plošiny pro vozíčkáře.", ex);
        }

        return profile;
    }

    /// <summary>
    /// A fresh plan for a rider boarding at the given stop of the route: it leaves at one of the
    /// later stops whose name the HOF knows, chosen at random.
    /// </summary>
    private static bool TryCreateWheelchairRidePlan(OmsiRoadVehicleInst vehicle, int boardingRouteStopIndex, out GpsHofRouteIdentity routeIdentity,
        out int exitRouteStopIndex, out int exitStopIndex, out string exitStopName)
    {
        exitRouteStopIndex = exitStopIndex = -1;
        exitStopName = string.Empty;
        // A negative boarding index or a missing active HOF route means no plan, and the route
        // identity is reset.
        if (boardingRouteStopIndex < 0 || !TryCaptureActiveGpsHofRoute(vehicle, out OmsiHOF hof, out string[] names, out routeIdentity))
        {
            routeIdentity = default;
            return false;
        }

        OmsiHofFISBusstop[] busstops = hof.Busstops;
        var exits = new List<(int Route, int Stop)>();
        // For example, with route idents [A, B, "", C] and boarding index 0, B at index 1 and C at
        // index 3 are candidates if the HOF has busstops with those idents. The blank entry is
        // skipped.
        for (int index = boardingRouteStopIndex + 1; index < names.Length; index++)
        {
            string name = names[index];
            // The first HOF busstop with the same ident, compared ordinally, becomes the exit stop
            // index.
            int stop = string.IsNullOrWhiteSpace(name) ? -1 : Array.FindIndex(busstops, busstop => string.Equals(busstop.ident, name, StringComparison.Ordinal));
            if (stop >= 0)
                exits.Add((index, stop));
        }

        // Boarding at the last known stop leaves no candidate and so no plan.
        if (exits.Count == 0)
            return false;
        (exitRouteStopIndex, exitStopIndex) = exits[Random.Shared.Next(exits.Count)];
        exitStopName = names[exitRouteStopIndex];
        return true;
    }

    /// <summary>
    /// The wheelchair occupant riding this bus: a combined wheelchair passenger, or a rider whose
    /// plan (stored or carried as its token) names this bus, with its chair for a pair. A pair whose
    /// chair is not found is reported as recognized with its plan; unreadable humans make the roster
    /// incomplete.
    /// </summary>
    private WheelchairOccupantIdentity? FindOnboardWheelchair(OmsiRoadVehicleInst vehicle, uint vehicleIdCode, int vehicleAddress,
        out bool rosterIncomplete, out WheelchairOccupantIdentity? recognizedMechanism, out WheelchairRidePlanData inspectedPlanData)
    {
        rosterIncomplete = false;
        recognizedMechanism = null;
        inspectedPlanData = default;
        int inspected = 0;
        foreach (OmsiHumanBeingInst human in omsi.Globals.Humans)
        {
            // The humans past the limit are not inspected, and the caller treats the roster as
            // incomplete.
            if (++inspected > MaximumWheelchairTokenRecoveryHumans)
            {
                rosterIncomplete = true;
                break;
            }

            try
            {
                // Only live humans assigned to this bus, by IDCode or by bus address, with a
                // readable address are considered.
                if (human is null || human.IsNull || human.MarkedForKilling || !IsHumanAssignedToVehicleTrain(human, vehicle, vehicleIdCode, vehicleAddress) ||
                    !TryGetObjectAddress(human, out int address))
                    continue;
                // A combined wheelchair passenger is returned at once, with no plan or chair.
                if (IsHumanFile(human, WheelchairHumanPath))
                    return new WheelchairOccupantIdentity(human, address, human.IDCode, WheelchairHumanPath, WheelchairOccupantMode.LegacyCombined,
                        null!, 0, 0, -1, string.Empty, 0);
                // A stored plan for the human's IDCode is tried first, then the token in
                // Pre_Target_Station. Either must name this human, this bus and a pair or
                // chair-model mode.
                if (!(wheelchairRidePlanStore.TryLoad(human.IDCode, out var plan).Result == WheelchairRidePlanLookupResult.Found ||
                      WheelchairRidePlanToken.TryDecode(human.Pre_Target_Station, out plan)) ||
                    plan.HumanIdCode != human.IDCode || plan.VehicleIdCode != vehicleIdCode ||
                    plan.OccupantMode is not (WheelchairOccupantMode.Composite or WheelchairOccupantMode.IntegratedModel))
                    continue;
                var occupant = new WheelchairOccupantIdentity(human, address, human.IDCode, plan.RiderHumanPath, plan.OccupantMode,
                    null!, 0, 0, -1, string.Empty, plan.PairNonce);
                // A chair-model rider has no separate chair to find, so it is returned without
                // one.
                if (plan.OccupantMode == WheelchairOccupantMode.IntegratedModel)
                    return occupant;
                if (TryFindHumanByExactIdentity(plan.ChairIdCode, -1, plan.ChairHumanPath, out var chair, out int chairAddress, MaximumWheelchairTokenRecoveryHumans))
                    return occupant with { Chair = chair, ChairAddress = chairAddress, ChairIdCode = plan.ChairIdCode, ChairHumanIndex = chair.HBIndex, ChairHumanPath = plan.ChairHumanPath };
                // A pair whose chair was not found is kept as recognized, and the scan goes on; a
                // later such pair replaces the earlier one.
                recognizedMechanism = occupant with { ChairIdCode = plan.ChairIdCode, ChairHumanPath = plan.ChairHumanPath };
                inspectedPlanData = plan;
            }
            catch (Exception)
            {
                // A human that threw while being read marks the roster incomplete, but the scan
                // continues.
                rosterIncomplete = true;
            }
        }

        return null;
    }

    /// <summary>A combined wheelchair passenger waiting at the stop, bound to no bus.</summary>
    private WheelchairOccupantIdentity? FindReusableWheelchairAtStop(uint stopIdCode, uint vehicleIdCode, int vehicleAddress)
    {
        foreach (OmsiHumanBeingInst human in omsi.Globals.Humans)
        {
            try
            {
                // A waiting combined passenger must be in the world at this stop, with no bus code
                // (0 or uint.MaxValue), no seat and the combined .hum file. The first such human
                // is taken.
                if (human is null || human.IsNull || human.MarkedForKilling || !human.InWorld || human.MyStationIDCode != stopIdCode ||
                    human.MyBusCode is not (0 or uint.MaxValue) || human.SeatNrBus >= 0 || !IsHumanFile(human, WheelchairHumanPath) ||
                    !TryGetObjectAddress(human, out int address))
                    continue;
                return new WheelchairOccupantIdentity(human, address, human.IDCode, WheelchairHumanPath, WheelchairOccupantMode.LegacyCombined,
                    null!, 0, 0, -1, string.Empty, 0);
            }
            catch (Exception)
            {
            }
        }

        return null;
    }

    private bool TryFindHumanByExactIdentity(uint idCode, int humanIndex, string humanPath, out OmsiHumanBeingInst human, out int address, int limit)
    {
        human = null!;
        address = 0;
        // IDCode 0 never identifies a human, so the search is skipped.
        if (idCode == 0)
            return false;
        foreach (OmsiHumanBeingInst candidate in omsi.Globals.Humans.Take(limit))
        {
            try
            {
                // A negative index skips the index test and an empty path skips the file test. A
                // candidate that throws while being read is passed over.
                if (candidate is null || candidate.IsNull || candidate.IDCode != idCode || candidate.MarkedForKilling ||
                    (humanIndex >= 0 && candidate.HBIndex != humanIndex) ||
                    (!string.IsNullOrEmpty(humanPath) && !IsHumanFile(candidate, humanPath)) || !TryGetObjectAddress(candidate, out address))
                    continue;
                human = candidate;
                return true;
            }
            catch (Exception)
            {
            }
        }

        return false;
    }

    /// <summary>Drops the rider's plan and the token it carries.</summary>
    private void ForgetWheelchairRider(WheelchairTargetContext target)
    {
        try
        {
            // Only a value that looks like a plan token is cleared, so other station text on the
            // human is left alone.
            if (IsExpectedWheelchairTarget(target) && WheelchairRidePlanToken.IsTokenCandidate(target.Human.Pre_Target_Station))
                target.Human.Pre_Target_Station = string.Empty;
        }
        catch (Exception)
        {
        }

        // The stored plan is removed only when it matches this rider's occupant identity, so
        // another rider's plan under the same IDCode stays.
        if (wheelchairRidePlanStore.TryLoad(target.HumanIdCode, out var plan).Result == WheelchairRidePlanLookupResult.Found &&
            DoesWheelchairRidePlanMatchTargetOccupantIdentity(plan, target))
            wheelchairRidePlanStore.RemoveIfMatches(plan);
        ResetWheelchairSemanticPlanGrace();
    }

    private WheelchairCabinIsolationSnapshot BeginWheelchairCabinIsolation(OmsiRoadVehicleInst vehicle, uint vehicleIdCode, int vehicleAddress)
    {
        // The flags are captured before they are cleared, so a restore puts back exactly what the
        // bus had.
        var snapshot = new WheelchairCabinIsolationSnapshot(new WheelchairCabinLinkState(
            vehicle, vehicleAddress, vehicleIdCode, vehicle.Pass_Cabin_useAlsoNextVeh, vehicle.Pass_Cabin_useAlsoPrevVeh));
        vehicle.Pass_Cabin_useAlsoNextVeh = false;
        vehicle.Pass_Cabin_useAlsoPrevVeh = false;
        return snapshot;
    }

    /// <summary>
    /// Gives the bus its gangway flags back. Without force it leaves flags someone else reopened
    /// alone; a bus that is gone has nothing to restore.
    /// </summary>
    private bool TryRestoreWheelchairCabinIsolation(WheelchairCabinIsolationSnapshot? snapshot, bool forcePersistWhenActive = true)
    {
        // A missing or already restored snapshot counts as success, so repeated restores are
        // harmless.
        if (snapshot is null || snapshot.IsRestored)
            return true;
        try
        {
            WheelchairCabinLinkState original = snapshot.Original;
            // Only the same bus object, at the same address with the same IDCode, gets its flags
            // back. A bus that changed is marked restored without any write.
            if (TryGetObjectAddress(original.Vehicle, out int address) && address == original.VehicleAddress && original.Vehicle.IDCode == original.VehicleIdCode &&
                (forcePersistWhenActive || !(original.Vehicle.Pass_Cabin_useAlsoNextVeh || original.Vehicle.Pass_Cabin_useAlsoPrevVeh)))
            {
                original.Vehicle.Pass_Cabin_useAlsoNextVeh = original.UseAlsoNextVehicle;
                original.Vehicle.Pass_Cabin_useAlsoPrevVeh = original.UseAlsoPreviousVehicle;
            }

            // Reached for every path that did not throw. A throw leaves the snapshot unrestored so
            // a later call can try again.
            snapshot.IsRestored = true;
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static bool IsHumanFile(OmsiHumanBeingInst? human, string humanPath)
    {
        try
        {
            // For example, " /Humans/a/b.hum" becomes "Humans\a\b.hum"; the comparison then
            // ignores case.
            static string Normalize(string? path) => (path ?? string.Empty).Trim().Replace('/', '\\').TrimStart('\\');
            return human is { IsNull: false } && !string.IsNullOrWhiteSpace(humanPath) &&
                   string.Equals(Normalize(human.Human.FileName), Normalize(humanPath), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>The same object at the same address with the same IDCode (and index, unless it is negative).</summary>
    private static bool IsExpectedHumanIdentity(OmsiHumanBeingInst? human, int expectedAddress, uint expectedIdCode, int expectedHumanIndex)
    {
        try
        {
            // A zero expected address or IDCode never matches, so an identity that was never
            // captured cannot pass.
            return human is not null && expectedAddress != 0 && expectedIdCode != 0 &&
                   TryGetObjectAddress(human, out int address) && address == expectedAddress && human.IDCode == expectedIdCode &&
                   (expectedHumanIndex < 0 || human.HBIndex == expectedHumanIndex);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Marks the exact human for OMSI to remove. True when it is marked now or was never there (or
    /// its slot already holds another human); false when it could not be read or written.
    /// </summary>
    private bool TryRetireExactHuman(OmsiHumanBeingInst? human, int expectedAddress, uint expectedIdCode, int expectedHumanIndex)
    {
        // Nothing was ever recorded, so there is nothing to retire and the call counts as done.
        if (human is null || expectedAddress == 0 || expectedIdCode == 0)
            return true;
        try
        {
            // A human that no longer matches, or is already marked, needs no write and counts as
            // done.
            if (!IsExpectedHumanIdentity(human, expectedAddress, expectedIdCode, expectedHumanIndex) || human.MarkedForKilling)
                return true;
            object? memory = OmsiObjectMemoryProperty?.GetValue(human);
            // Finds a generic WriteMemory(int, T) on the object's memory accessor by reflection,
            // leaving out the overload whose value is an array.
            MethodInfo? write = memory?.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(method => method.Name == "WriteMemory" && method.IsGenericMethodDefinition &&
                                          method.GetParameters() is { Length: 2 } parameters && parameters[0].ParameterType == typeof(int) &&
                                          !parameters[1].ParameterType.IsArray);
            if (write is null)
                return false;
            // Writes true as a bool at the human's address plus MarkedForKillingOffset.
            write.MakeGenericMethod(typeof(bool)).Invoke(memory, [expectedAddress + MarkedForKillingOffset, true]);
            WheelchairLifecycleTrace.Write($"retired human={expectedIdCode}");
            // The flag is read back, so true means OMSI now shows the human as marked.
            return human.MarkedForKilling;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>While the rider walks in or out, its plan is not aged or discarded.</summary>
    private static bool IsWheelchairMandatorySchedulePendingForHuman(OmsiHumanBeingInst human)
    {
        try
        {
            // Staging, boarding and exiting count as pending. Any read failure answers false.
            return human.AIModeEx is OmsiHumanAIModeEX.PassengerStaging or OmsiHumanAIModeEX.PassengerBoarding or OmsiHumanAIModeEX.PassengerExiting;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private bool IsExpectedWheelchairTarget(in WheelchairTargetContext target) =>
        IsExpectedActiveVehicle(target.Vehicle, target.VehicleIdCode, target.HookVehicleGeneration) &&
        IsExpectedHumanIdentity(target.Human, target.HumanAddress, target.HumanIdCode, -1) && !target.Human.MarkedForKilling &&
        (string.IsNullOrEmpty(target.RiderHumanPath) || IsHumanFile(target.Human, target.RiderHumanPath));

    private static bool IsExpectedWheelchairComposite(in WheelchairTargetContext target) =>
        target.HasCompositeChair && IsExpectedHumanIdentity(target.Chair, target.ChairAddress, target.ChairIdCode, target.ChairHumanIndex) &&
        !target.Chair.MarkedForKilling && IsHumanFile(target.Chair, target.ChairHumanPath);

    private static bool IsWheelchairOnExpectedVehicle(in WheelchairTargetContext target) =>
        IsHumanAssignedToVehicleTrain(target.Human, target.Vehicle, target.VehicleIdCode, target.VehicleAddress) && target.Human.SeatNrBus >= 0;

    private static bool IsHumanAssignedToVehicleTrain(OmsiHumanBeingInst human, OmsiRoadVehicleInst vehicle, uint vehicleIdCode, int vehicleAddress)
    {
        try
        {
            // A match on bus IDCode is tried first; a zero IDCode skips it, and then only the
            // MyBus address can match.
            return (vehicleIdCode != 0 && human.MyBusCode == vehicleIdCode) ||
                   (human.MyBus is { } bus && TryGetObjectAddress(bus, out int address) && address == vehicleAddress);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>A chair that stands on its own: live, in the world and bound to no bus.</summary>
    private static bool IsSafeDetachedCompositeChair(OmsiHumanBeingInst? chair)
    {
        try
        {
            // No bus code means 0 or uint.MaxValue, and a negative seat number means the chair is
            // not seated in any bus.
            return chair is { IsNull: false } && !chair.MarkedForKilling && chair.InWorld && chair.MyBusCode is 0 or uint.MaxValue && chair.SeatNrBus < 0;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private bool IsRecoveredWheelchairComposite(WheelchairTargetContext target) =>
        !target.CompositeNeedsBinding && target.CompositePoseReady && IsExpectedWheelchairTarget(target) && IsExpectedWheelchairComposite(target);

    /// <summary>The chair of a bound pair is in the world and drawn.</summary>
    private static bool TryRestoreWheelchairCompositeChairPresentation(WheelchairTargetContext target)
    {
        try
        {
            // Only reads the chair's state; nothing is written.
            return IsExpectedWheelchairComposite(target) && target.Chair.InWorld && target.Chair.RenderMe;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private async Task<bool> AttachWheelchairCompositeAndConfirmAsync(OmsiHumanBeingInst rider, OmsiHumanBeingInst chair, WheelchairBusProfile profile) =>
        await omsi.RemoteMethods.AttachWheelchairCompositeV1(rider, chair, profile.CompositeSeatHeight).ConfigureAwait(false) &&
        (await omsi.RemoteMethods.GetWheelchairCompositeStatus().ConfigureAwait(false)).Phase == OmsiWheelchairCompositePhase.Attached;

    /// <summary>A pair still attached in the plugin is bound; else its chair is prepared and joined to the rider again.</summary>
    private async Task<bool> BindWheelchairCompositeCoreAsync(OmsiHumanBeingInst rider, OmsiHumanBeingInst chair, WheelchairBusProfile profile)
    {
        try
        {
            // An Attached status is taken as bound without another attach.
            if ((await omsi.RemoteMethods.GetWheelchairCompositeStatus().ConfigureAwait(false)).Phase == OmsiWheelchairCompositePhase.Attached)
                return true;
            // Relies on the enum order: any prepare result above Unavailable counts as usable, and
            // only then is the attach tried.
            return await omsi.RemoteMethods.PrepareWheelchairCompositeChairV1(chair).ConfigureAwait(false) > OmsiWheelchairCompositePrepareResult.Unavailable &&
                   await AttachWheelchairCompositeAndConfirmAsync(rider, chair, profile).ConfigureAwait(false);
        }
        catch (Exception)
        {
            return false;
        }
    }

    private void RememberAttachedWheelchairComposite(int hookVehicleGeneration, uint vehicleIdCode, int riderAddress, uint riderIdCode,
        int chairAddress, uint chairIdCode, int chairHumanIndex, ulong pairNonce) =>
        ownedWheelchairCompositeSession = new WheelchairCompositeAttachedOwnership(hookVehicleGeneration, vehicleIdCode, riderAddress, riderIdCode,
            chairAddress, chairIdCode, chairHumanIndex, pairNonce);

    private void RememberAttachedWheelchairComposite(in WheelchairTargetContext target) =>
        RememberAttachedWheelchairComposite(target.HookVehicleGeneration, target.VehicleIdCode, target.HumanAddress, target.HumanIdCode,
            target.ChairAddress, target.ChairIdCode, target.ChairHumanIndex, target.PairNonce);

    private Task<WheelchairUnclaimedChairCandidate?> SelectSingleUnclaimedWheelchairChairGloballyAsync(uint stopIdCode, int expectedGeneration) =>
        TryAcquireIndependentUnclaimedWheelchairChairAsync(stopIdCode, expectedGeneration);

    /// <summary>
    /// A pair the plugin still holds although nobody owns it (no remembered session, no stored
    /// plan) is cancelled, so a new pair can be prepared.
    /// </summary>
    private async Task<bool> TryClearUnclaimedTerminalCompositeAsync(OmsiWheelchairCompositePhase phase)
    {
        // Idle means no pair to clear. A remembered session or a stored plan means the pair is
        // owned, so it is not cancelled.
        if (phase == OmsiWheelchairCompositePhase.Idle || ownedWheelchairCompositeSession is not null || wheelchairRidePlanStore.TryLoad(out _))
            return false;
        return IsSuccessfulWheelchairCompositeCancel(await TryInvokeWheelchairCompositeCancelAsync().ConfigureAwait(false));
    }

    /// <summary>The plugin holds no other pair, so the target's pair may be taken over for retirement.</summary>
    private async Task<bool> TryAcquireExactCompositeRetirementOwnershipAsync(WheelchairTargetContext target)
    {
        try
        {
            var status = await omsi.RemoteMethods.GetWheelchairCompositeStatus().ConfigureAwait(false);
            // The target's chair must still match before any phase counts; a status read that
            // throws answers false.
            return IsExpectedWheelchairComposite(target) && status.Phase is OmsiWheelchairCompositePhase.Idle or OmsiWheelchairCompositePhase.None
                or OmsiWheelchairCompositePhase.Detached or OmsiWheelchairCompositePhase.LostChair;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private Task<WheelchairCompositeRecoveryResult?> TryReplaceMissingWheelchairCompositeChairAsync(WheelchairTargetContext target, WheelchairRidePlanData plan) =>
        TryPrepareAndAttachReplacementCompositeChairAsync(target, plan);

    /// <summary>The call never reached the plugin.</summary>
    private static bool IsWriteActionQueueFailure(Exception exception) => exception is NotInitialisedException or ObjectDisposedException;

    /// <summary>The call may have reached the plugin, but its answer was lost.</summary>
    private static bool IsWriteActionOutcomeAmbiguous(Exception exception) => exception is TimeoutException or OperationCanceledException;

    internal bool TryLoadWheelchairRidePlan(out WheelchairRidePlanData plan) => wheelchairRidePlanStore.TryLoad(out plan);

    private static bool WheelchairRecordedOwnerMatches(in WheelchairRidePlanData plan, (uint HumanIdCode, uint VehicleIdCode) owner) =>
        plan.HumanIdCode == owner.HumanIdCode && plan.VehicleIdCode == owner.VehicleIdCode;

    private static bool WheelchairRecordedPairMatchesTarget(in WheelchairRidePlanData plan, in WheelchairTargetContext target) =>
        plan.OccupantMode == target.OccupantMode && plan.ChairIdCode == target.ChairIdCode && plan.PairNonce == target.PairNonce && plan.PairNonce != 0;

    private void ResetWheelchairStalePlanGrace() => ResetWheelchairSemanticPlanGrace();

    /// <summary>The pinned chair model can be loaded; a refusal is logged once.</summary>
    private bool IsWheelchairRuntimeVisualAvailable()
    {
        try
        {
            _ = WheelchairRuntimeVisual.Value;
            return true;
        }
        catch (Exception ex)
        {
            // Exchange returns the old flag, so only the first refusal is written to the trace.
            // The flag is never reset here.
            if (Interlocked.Exchange(ref wheelchairVisualAssetMissing, 1) == 0)
                WheelchairLifecycleTrace.Write("visual asset refused: " + ex.GetBaseException().Message);
            return false;
        }
    }

    /// <summary>Spaces repeated searches for one pair: 1, 2, 4, 8, 16 and then every 30 seconds.</summary>
    private sealed class WheelchairScanBackoff
    {
        private readonly object sync = new();
        private WheelchairGlobalScanKey? key;
        private int attempts;
        private long notBefore;

        internal bool TryBegin(WheelchairGlobalScanKey scanKey)
        {
            lock (sync)
            {
                // A new key restarts the sequence, so the first try for another pair is never
                // delayed.
                if (key != scanKey)
                {
                    key = scanKey;
                    attempts = 0;
                    notBefore = 0;
                }

                long now = Stopwatch.GetTimestamp();
                if (now < notBefore)
                    return false;
                // The wait is computed in Stopwatch ticks. Attempts run 0 to 5, so the waits are
                // 1, 2, 4, 8 and 16 seconds, then 1 << 5 = 32 capped to 30.
                notBefore = now + Math.Min(30, 1 << attempts) * Stopwatch.Frequency;
                // Capping attempts at 5 keeps the shift small and the delay fixed at 30 seconds
                // from then on.
                attempts = Math.Min(attempts + 1, 5);
                return true;
            }
        }

        internal void Reset()
        {
            lock (sync)
            {
                // Clearing the key makes the next TryBegin start fresh for whatever key it gets.
                key = null;
                attempts = 0;
                notBefore = 0;
            }
        }
    }
}
