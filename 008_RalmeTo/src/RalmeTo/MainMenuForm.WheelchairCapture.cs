/*
 * Reads the player's vehicle under the hook's exclusive section and then carries out the resulting
 * post-actions outside that section. Those post-actions include GPS stop refreshes, wheelchair
 * orphan and composite recovery, automatic wheelchair preparation, boarding actions, the terminal
 * stage and Discord presence. The capture helpers turn one vehicle read into a boarding action or
 * an auto-spawn key, optionally with a recovery request. Shared state is a set of launcher and
 * hook generation counters, a recovery throttle stamp and adoption-scope fields, all read and
 * written through Volatile or Interlocked. The two recovery methods run one at a time behind
 * wheelchairLifecycleGate and recheck both generations after entering it, because the vehicle can
 * change while they wait.
 */
using System.Diagnostics;
using RalmeTo.Services;

namespace RalmeTo
{
    public partial class MainMenuForm : BaseForm
    {
        /// <summary>
        /// The capture runs inside RunExclusiveAsync, and every awaited follow-up runs after that
        /// callback has returned, so slow recovery or GPS work is not done inside the exclusive
        /// section. Orphan and composite recovery run before auto-spawn and the boarding action, so
        /// those later steps act on the state the recoveries left.
        /// </summary>
        private async Task UpdateVehicleState(CancellationToken cancellationToken)
        {
            try
            {
                TelemetryPostActions? actions = null;
                await omsiHandler.RunExclusiveAsync(
                    () =>
                    {
                        // actions is assigned inside the callback; a null result means the capture
                        // produced nothing, and the early return below then skips the channel
                        // write entirely.
                        actions = CaptureVehicleState();
                        return Task.CompletedTask;
                    },
                    cancellationToken);

                if (actions is null)
                {
                    return;
                }

                if (actions.Gps is { } gpsActions)
                {
                    await ApplyGpsTelemetryActionsAsync(gpsActions, cancellationToken);
                }

                if (actions.WheelchairRecovery is { } pendingWheelchairRecovery)
                {
                    await RecoverOrphanedWheelchairAsync(pendingWheelchairRecovery, cancellationToken);
                }

                // Defaults to true so the boarding action still applies when no composite recovery
                // was requested; a false recovery result suppresses this cycle's boarding action.
                var compositeReady = true;
                if (actions.WheelchairCompositeRecovery is { } pendingCompositeRecovery)
                {
                    compositeReady = await RecoverWheelchairCompositeAsync(
                        pendingCompositeRecovery,
                        cancellationToken);
                }

                if (actions.WheelchairAutoSpawn is { } wheelchairAutoSpawnKey)
                {
                    await PrepareWheelchairAutomaticallyAsync(
                        wheelchairAutoSpawnKey,
                        cancellationToken);
                }

                if (compositeReady && actions.Wheelchair is { } wheelchairAction)
                {
                    await ApplyWheelchairActionAsync(wheelchairAction, cancellationToken);
                }

                if (actions.TerminalStage is { } terminalStageRequest)
                {
                    // The task is stored in a field and not awaited here. It receives the
                    // form-wide token rather than this call's token, so it can keep running after
                    // this update finishes.
                    terminalStageTask = RunTerminalStageAsync(terminalStageRequest, cancellationTokenSource.Token);
                }

                // The signature and timestamp are recorded only after UpdatePresence returns
                // without throwing. Any Discord exception is swallowed so that it cannot prevent
                // the channel write below.
                if (actions.DiscordPresence is { } discordPresence && discordRPC is not null)
                {
                    try
                    {
                        discordRPC.UpdatePresence(
                            discordPresence.Line,
                            discordPresence.Order,
                            discordPresence.Stop,
                            discordPresence.Delay,
                            discordPresence.Vehicle);
                        lastDiscordSignature = discordPresence.Signature;
                        lastDiscordUpdate = DateTimeOffset.UtcNow;
                    }
                    catch (Exception)
                    {
                    }
                }

                // The TryWrite result is ignored, so a write the channel refuses is dropped
                // silently.
                telemetryPostActions.Writer.TryWrite(actions);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
            catch (Exception)
            {
                // Any failure other than requested cancellation still queues an entry, carrying
                // only the current vehicle generation, so the consumer receives a result for this
                // cycle; a cancelled update queues nothing.
                telemetryPostActions.Writer.TryWrite(new TelemetryPostActions
                {
                    VehicleGeneration = Volatile.Read(ref playerVehicleGeneration)
                });
            }
        }

        /// <summary>
        /// The refresh is attempted only while its launcher generation, route epoch, route key
        /// (compared case-insensitively) and desired stop index all match the live values. The same
        /// four checks are repeated after the await because any of them can move during it. For
        /// example, if the desired index changes from 4 to 5 mid-refresh, a successful refresh of
        /// index 4 is not recorded.
        /// </summary>
        private async Task ApplyGpsTelemetryActionsAsync(GpsTelemetryActions actions, CancellationToken cancellationToken)
        {
            if (actions.StopRefresh is { } refresh &&
                refresh.LauncherVehicleGeneration == Volatile.Read(ref playerVehicleGeneration) &&
                refresh.RouteEpoch == Volatile.Read(ref gpsRouteEpoch) &&
                string.Equals(refresh.RouteKey, gpsLoadedRouteKey, StringComparison.OrdinalIgnoreCase) &&
                refresh.GpsStopIndex == Volatile.Read(ref gpsDesiredStopIndex))
            {
                try
                {
                    var refreshed = await omsiHandler.TryRefreshGpsStopAsync(
                        refresh.Vehicle,
                        refresh.VehicleIdCode,
                        refresh.HookVehicleGeneration,
                        refresh.Target,
                        cancellationToken);
                    if (refreshed &&
                        refresh.LauncherVehicleGeneration == Volatile.Read(ref playerVehicleGeneration) &&
                        refresh.RouteEpoch == Volatile.Read(ref gpsRouteEpoch) &&
                        string.Equals(refresh.RouteKey, gpsLoadedRouteKey, StringComparison.OrdinalIgnoreCase) &&
                        refresh.GpsStopIndex == Volatile.Read(ref gpsDesiredStopIndex))
                    {
                        // The index and epoch are written as a pair only on a confirmed,
                        // still-current refresh; failures and exceptions leave the previous pair
                        // in place.
                        Volatile.Write(ref gpsLastSuccessfullyRefreshedIndex, refresh.GpsStopIndex);
                        Volatile.Write(ref gpsLastSuccessfullyRefreshedRouteEpoch, refresh.RouteEpoch);
                    }
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Returns null when there is no target, when a chair ID is present, or when the rider
        /// exists with a desired state; that last case is the one that may request a composite
        /// recovery. Otherwise it builds a telemetry observation, lets the controller evaluate it,
        /// and maps a None action to null.
        /// </summary>
        private WheelchairBoardingAction? CaptureWheelchairAction(
            OmsiHook.OmsiRoadVehicleInst vehicle,
            int vehicleGeneration,
            bool scheduleValid,
            OmsiScheduleKey scheduleKey,
            bool routeIdentityKnown,
            GpsHofRouteIdentity routeIdentity,
            out WheelchairCompositeRecoveryRequest? compositeRecovery,
            bool scheduleCompositeRecovery = true)
        {
            compositeRecovery = null;
            if (!wheelchairBoardingController.TryGetTarget(out var target))
            {
                return null;
            }

            // Wheelchair coordinates, IDs and animation state are per hook process.
            // An older launcher snapshot will be rejected while this read is queued.
            var currentHookGeneration = omsiHandler.ActiveVehicleGeneration;
            // These defaults remain in effect when the generation checks short-circuit and the
            // telemetry read never runs.
            var hasHumanId = false;
            var hasDesiredHumanState = false;
            var hasChairId = false;
            var aiMode = default(OmsiHook.OmsiHumanAIModeEX);
            var humanAnimationMode = default(OmsiHook.OmsiHumanAIMode);
            var hasGangwayFlags = false;
            var driverDoorRaw = 0f;
            var doorRaw = 0f;
            var rampRaw = 0f;
            // Because of the && chain, the telemetry read happens only when both the launcher and
            // hook generations still match the target. The flag is true only if that read also
            // succeeds.
            var preflightClonesCurrent =
                vehicleGeneration == target.LauncherVehicleGeneration &&
                currentHookGeneration == target.HookVehicleGeneration &&
                omsiHandler.TryReadWheelchairTelemetry(
                    target,
                    out hasHumanId,
                    out hasDesiredHumanState,
                    out hasChairId,
                    out aiMode,
                    out humanAnimationMode,
                    out hasGangwayFlags,
                    out driverDoorRaw,
                    out doorRaw,
                    out rampRaw);
            if (hasChairId)
            {
                return null;
            }
            // The recovery request is throttled to once per three seconds of Stopwatch ticks, and
            // a stamp of 0 means no wait. With Frequency = 10,000,000, a start at tick T sets the
            // next allowed tick to T + 30,000,000. The stamp moves only when the controller grants
            // a recovery ID, and this branch returns null either way.
            if (preflightClonesCurrent && hasHumanId && hasDesiredHumanState)
            {
                var now = Stopwatch.GetTimestamp();
                var nextRecoveryAt = Volatile.Read(ref nextWheelchairCompositeRecoveryStamp);
                if (scheduleCompositeRecovery &&
                    (nextRecoveryAt == 0 || now >= nextRecoveryAt) &&
                    wheelchairBoardingController.TryBeginCompositeRecovery(target, out var recoveryId))
                {
                    Volatile.Write(
                        ref nextWheelchairCompositeRecoveryStamp,
                        now + 3L * Stopwatch.Frequency);
                    compositeRecovery = new WheelchairCompositeRecoveryRequest(
                        vehicleGeneration,
                        currentHookGeneration,
                        recoveryId,
                        target);
                }
                return null;
            }

            // When the preflight fails, the observation carries vehicle ID 0, an unknown route
            // identity, and zeroed rider, door and ramp telemetry instead of stale values.
            var liveVehicleIdCode = preflightClonesCurrent ? target.VehicleIdCode : 0U;
            routeIdentityKnown &= preflightClonesCurrent;
            var isolation = target.CabinIsolation;
            // An unrestored cabin isolation is released when the target is no longer current or no
            // rider was found.
            if (isolation is not null && !isolation.IsRestored)
            {
                if (!preflightClonesCurrent || !hasHumanId)
                {
                    omsiHandler.TryRestoreWheelchairCabinIsolationForAbandon(target);
                }
            }
            // Four independent at-stop signals are combined with OR; the optional "vzastavce"
            // variable falls back to 0 when it is absent.
            var nativeAtStation = vehicle.AI_Scheduled_AtStation > 0.5f;
            var scriptAtStation = GetOptionalVehicleVariable(vehicle, "vzastavce", 0f) > 0.5f;
            var velocity = vehicle.Velocity;
            var turnVelocity = vehicle.Turn_Velocity;
            var linearSpeed = MathF.Sqrt(
                velocity.x * velocity.x + velocity.y * velocity.y + velocity.z * velocity.z);
            var angularSpeed = MathF.Sqrt(
                turnVelocity.x * turnVelocity.x +
                turnVelocity.y * turnVelocity.y +
                turnVelocity.z * turnVelocity.z);
            var remainingDistance = vehicle.AI_Scheduled_NextBusstopDist;
            var scheduleAtExitStop =
                preflightClonesCurrent &&
                scheduleValid &&
                scheduleKey == target.ScheduleKey &&
                target.ExitRouteStopIndex >= 0 &&
                vehicle.AI_Scheduled_NextBusstop == target.ExitRouteStopIndex;
            // Every component must be finite and within its limit. For example, speed 0.15, turn
            // 0.05 and distance 3.2 at the exit stop count as stopped, while a NaN speed never
            // does. The remaining distance is compared by absolute value, so a small negative
            // distance also passes.
            var physicallyStopped =
                scheduleAtExitStop &&
                float.IsFinite(linearSpeed) && MathF.Abs(linearSpeed) <= 0.2f &&
                float.IsFinite(angularSpeed) && MathF.Abs(angularSpeed) <= 0.1f &&
                float.IsFinite(remainingDistance) && MathF.Abs(remainingDistance) <= 5f;
            var atStop = nativeAtStation || gpsStationingActive || scriptAtStation || physicallyStopped;
            var observation = new WheelchairTelemetryObservation(
                vehicleGeneration,
                currentHookGeneration,
                liveVehicleIdCode,
                scheduleKey,
                scheduleValid,
                routeIdentity,
                routeIdentityKnown,
                (uint)vehicle.AI_Scheduled_NextBusstopIDCode,
                vehicle.AI_Scheduled_NextBusstopIndex,
                vehicle.AI_Scheduled_NextBusstop,
                atStop,
                preflightClonesCurrent,
                preflightClonesCurrent && hasHumanId,
                preflightClonesCurrent ? aiMode : default,
                preflightClonesCurrent ? humanAnimationMode : default,
                preflightClonesCurrent && hasGangwayFlags,
                preflightClonesCurrent ? driverDoorRaw : 0f,
                preflightClonesCurrent ? doorRaw : 0f,
                preflightClonesCurrent ? rampRaw : 0f,
                Stopwatch.GetTimestamp());

            var action = wheelchairBoardingController.Evaluate(observation);
            if (action.Type == WheelchairBoardingActionType.StartAlighting)
            {
                // Logs every gate input for a StartAlighting decision; the R format keeps the
                // floats round-trippable in the trace.
                WheelchairLifecycleTrace.Write(
                    $"alighting gate stop={observation.RouteStopIndex} target={target.ExitRouteStopIndex} " +
                    $"nativeAt={nativeAtStation} gpsAt={gpsStationingActive} scriptAt={scriptAtStation} " +
                    $"physicalAt={physicallyStopped} speed={linearSpeed:R} turn={angularSpeed:R} " +
                    $"distance={remainingDistance:R} doors={driverDoorRaw:R}/{doorRaw:R} ramp={rampRaw:R}");
            }

            return action.Type == WheelchairBoardingActionType.None ? null : action;
        }

        /// <summary>
        /// Returns a key only when the auto-spawn gate admits this stop; otherwise it returns null,
        /// possibly with an orphan recovery request. It exits early for an invalid schedule, an
        /// unsupported lifecycle, negative stop indices, a stop ID of 0 or uint.MaxValue, a bus
        /// with no wheelchair profile, or an unknown route identity.
        /// </summary>
        private WheelchairAutoSpawnKey? CaptureWheelchairAutoSpawn(
            OmsiHook.OmsiRoadVehicleInst vehicle,
            int vehicleGeneration,
            bool scheduleValid,
            OmsiScheduleKey scheduleKey,
            bool routeIdentityKnown,
            GpsHofRouteIdentity routeIdentity,
            int frequencyPercent,
            out WheelchairOrphanRecoveryRequest? orphanRecovery)
        {
            orphanRecovery = null;
            var scheduleIsUnavailable =
                !scheduleValid ||
                !omsiHandler.SupportsWheelchairLifecycle ||
                vehicle.AI_Scheduled_NextBusstop < 0 ||
                vehicle.AI_Scheduled_NextBusstopIndex < 0 ||
                vehicle.AI_Scheduled_NextBusstopIDCode == 0 ||
                vehicle.AI_Scheduled_NextBusstopIDCode == uint.MaxValue;
            if (scheduleIsUnavailable ||
                !WheelchairBusProfiles.TryResolve(vehicle.RoadVehicle.FileName, out _))
            {
                return null;
            }

            var currentHookGeneration = omsiHandler.ActiveVehicleGeneration;

            if (!routeIdentityKnown)
            {
                return null;
            }

            var stableStopIdentity = vehicle.AI_Scheduled_NextBusstopIDCode;
            // The key combines both generations, the vehicle ID, the schedule, the route and the
            // stop identity and indexes, so a change in any of them gives the gate a new key.
            var key = new WheelchairAutoSpawnKey(
                vehicleGeneration,
                currentHookGeneration,
                vehicle.IDCode,
                scheduleKey,
                routeIdentity,
                stableStopIdentity,
                vehicle.AI_Scheduled_NextBusstopIndex,
                vehicle.AI_Scheduled_NextBusstop);

            var snapshot = wheelchairBoardingController.GetSnapshot();
            // A tracked rider who disappeared takes priority over everything else: only an orphan
            // recovery is requested and nothing is spawned.
            if (snapshot.TrackedHumanDisappeared)
            {
                orphanRecovery = new WheelchairOrphanRecoveryRequest(
                    vehicleGeneration,
                    currentHookGeneration,
                    vehicle.IDCode,
                    key);
                return null;
            }
            // This uses the same signals as the boarding at-stop test except the physical-stop
            // check; the policy then combines it with the stop distance to decide whether
            // preparation may start.
            var atStopOrKneeling =
                vehicle.AI_Scheduled_AtStation > 0.5f ||
                gpsStationingActive ||
                GetOptionalVehicleVariable(vehicle, "vzastavce", 0f) > 0.5f;
            if (!WheelchairSafetyWatcherPolicy.IsPreparationWindow(
                    vehicle.AI_Scheduled_NextBusstopDist,
                    atStopOrKneeling))
            {
                return null;
            }

            // Exchange stores the current state and returns the previous one, so the failure
            // handling below fires only on the transition into a failed state. If FailedToBoard is
            // seen on two consecutive captures, only the first one arms the gate and resets
            // adoption.
            var previousState = (WheelchairBoardingState)Interlocked.Exchange(
                ref lastWheelchairAdoptionState,
                (int)snapshot.State);
            if (!snapshot.IsBusy &&
                snapshot.State is WheelchairBoardingState.FailedToAlight or WheelchairBoardingState.FailedToBoard &&
                previousState != snapshot.State)
            {
                wheelchairAutoSpawnGate.ArmExistingWaitingRecovery(key);
                ResetWheelchairAdoption();
            }

            var passengerAlreadyWaiting = false;
            var adoptionScope = new WheelchairAdoptionScope(
                vehicleGeneration,
                currentHookGeneration,
                vehicle.IDCode,
                scheduleKey,
                routeIdentity);
            // The onboard scan runs only when idle and when the stored generations or scope differ
            // from the current ones. Each handled scan result stores them, so the same scope is
            // not rescanned; the early returns leave them unset, so the scan repeats on the next
            // capture.
            if (!snapshot.IsBusy &&
                (Volatile.Read(ref wheelchairAdoptionLauncherGeneration) != vehicleGeneration ||
                 Volatile.Read(ref wheelchairAdoptionHookGeneration) != currentHookGeneration ||
                 !Equals(Volatile.Read(ref wheelchairAdoptionScope), adoptionScope)))
            {
                var adoptionResult = omsiHandler.TryFindOnboardWheelchair(
                    vehicle,
                    out var adoptedWheelchair);
                WheelchairLifecycleTrace.Write(
                    $"adoption result={adoptionResult} rider={adoptedWheelchair.HumanIdCode} " +
                    $"chair={adoptedWheelchair.ChairIdCode} oldRoute={adoptedWheelchair.RouteIdentity.RouteCode} " +
                    $"currentRoute={routeIdentity.RouteCode}");
                switch (adoptionResult)
                {
                    case WheelchairAdoptionScanResult.Found:
                        // Adoption is refused when the hook has no exit guard and the managed exit
                        // could not be secured. Runtime state is preserved only when there is no
                        // guard but isolation was secured.
                        var onBoardTarget = CreateWheelchairTargetContext(
                            adoptedWheelchair,
                            vehicleGeneration);
                        var hasExitGuard = omsiHandler.SupportsWheelchairExitGuard;
                        var persistentIsolationSecured =
                            omsiHandler.TrySecureWheelchairManagedExit(onBoardTarget);
                        if ((!hasExitGuard && !persistentIsolationSecured) ||
                            !wheelchairBoardingController.TryAdoptOnBoard(
                                onBoardTarget,
                                preserveRuntimeState: !hasExitGuard && persistentIsolationSecured))
                        {
                            return null;
                        }
                        Volatile.Write(ref wheelchairAdoptionLauncherGeneration, vehicleGeneration);
                        Volatile.Write(ref wheelchairAdoptionHookGeneration, currentHookGeneration);
                        Volatile.Write(ref wheelchairAdoptionScope, adoptionScope);
                        // The snapshot is re-read so that the gate checks below see the adopted
                        // onboard wheelchair.
                        snapshot = wheelchairBoardingController.GetSnapshot();
                        break;
                    case WheelchairAdoptionScanResult.StaleGhost:
                        var staleGhostTarget = CreateWheelchairTargetContext(
                            adoptedWheelchair,
                            vehicleGeneration);
                        // A stale ghost is registered through a preparation begin/complete pair
                        // with no window shown, and the scan aborts if either step is refused.
                        if (!wheelchairBoardingController.TryBeginPreparation(
                                out var staleRepairId,
                                out _) ||
                            !wheelchairBoardingController.CompletePreparation(
                                staleRepairId,
                                staleGhostTarget,
                                showWindow: false))
                        {
                            return null;
                        }
                        Volatile.Write(ref wheelchairAdoptionLauncherGeneration, vehicleGeneration);
                        Volatile.Write(ref wheelchairAdoptionHookGeneration, currentHookGeneration);
                        Volatile.Write(ref wheelchairAdoptionScope, adoptionScope);
                        snapshot = wheelchairBoardingController.GetSnapshot();
                        break;
                    case WheelchairAdoptionScanResult.None:
                        // A saved plan, of whatever bus, goes to the orphan recovery, which retires
                        // it when its rider no longer exists; the scan runs again after that.
                        if (omsiHandler.TryLoadWheelchairRidePlan(out _))
                        {
                            orphanRecovery = new WheelchairOrphanRecoveryRequest(
                                vehicleGeneration,
                                currentHookGeneration,
                                vehicle.IDCode,
                                key);
                            return null;
                        }
                        passengerAlreadyWaiting = omsiHandler.HasReusableWheelchairAtStop(
                            vehicle,
                            vehicle.AI_Scheduled_NextBusstopIDCode);
                        Volatile.Write(ref wheelchairAdoptionLauncherGeneration, vehicleGeneration);
                        Volatile.Write(ref wheelchairAdoptionHookGeneration, currentHookGeneration);
                        Volatile.Write(ref wheelchairAdoptionScope, adoptionScope);
                        break;
                    default:
                        return null;
                }
            }

            // A second probe for a waiting passenger runs only when the first scan did not already
            // find one and the gate asks for it.
            if (!snapshot.IsBusy &&
                !snapshot.HasOnboardWheelchair &&
                !passengerAlreadyWaiting &&
                wheelchairAutoSpawnGate.ShouldProbeExistingWaiting(
                    key,
                    snapshot.IsBusy,
                    snapshot.HasOnboardWheelchair))
            {
                passengerAlreadyWaiting = omsiHandler.HasReusableWheelchairAtStop(
                    vehicle,
                    vehicle.AI_Scheduled_NextBusstopIDCode);
            }
            if (passengerAlreadyWaiting)
            {
                wheelchairAutoSpawnGate.RearmForExistingWaiting(key);
            }

            // A passenger already waiting forces a frequency of 100 percent, so the gate's random
            // chance cannot skip that stop.
            if (!wheelchairAutoSpawnGate.TryBegin(
                    key,
                    snapshot.IsBusy,
                    snapshot.HasOnboardWheelchair,
                    snapshot.TrackedHumanDisappeared,
                    passengerAlreadyWaiting ? 100 : frequencyPercent))
            {
                return null;
            }

            return key;
        }

        /// <summary>
        /// The generations are rechecked after the gate wait because the vehicle may have changed
        /// while this request was queued. A successful recovery closes the disappearance with a
        /// fixed message, rearms the gate for the retry key and clears adoption, so the next
        /// capture scans again.
        /// </summary>
        private async Task RecoverOrphanedWheelchairAsync(
            WheelchairOrphanRecoveryRequest request,
            CancellationToken cancellationToken)
        {
            var lifecycleEntered = false;
            try
            {
                await wheelchairLifecycleGate.WaitAsync(cancellationToken);
                lifecycleEntered = true;
                if (request.LauncherVehicleGeneration != Volatile.Read(ref playerVehicleGeneration) ||
                    request.HookVehicleGeneration != omsiHandler.ActiveVehicleGeneration)
                {
                    return;
                }

                var recovered = await omsiHandler.RecoverOrphanedWheelchairCompositeAsync(
                    request.VehicleIdCode,
                    cancellationToken);
                if (recovered)
                {
                    wheelchairBoardingController.CompleteDisappearanceRecovery(
                        "OMSI při změně času obnovilo cestující na zastávce.");
                    wheelchairAutoSpawnGate.RearmAfterPopulationRefresh(request.RetryKey);
                    ResetWheelchairAdoption();
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
            catch (Exception)
            {
            }
            finally
            {
                if (lifecycleEntered)
                {
                    wheelchairLifecycleGate.Release();
                }
            }
        }

        /// <summary>
        /// Returns true only when the recovered composite is ready, and that result gates this
        /// cycle's boarding action.
        /// </summary>
        private async Task<bool> RecoverWheelchairCompositeAsync(
            WheelchairCompositeRecoveryRequest request,
            CancellationToken cancellationToken)
        {
            var lifecycleEntered = false;
            var recoveryLeaseCompleted = false;
            try
            {
                await wheelchairLifecycleGate.WaitAsync(cancellationToken);
                lifecycleEntered = true;
                if (request.LauncherVehicleGeneration != Volatile.Read(ref playerVehicleGeneration) ||
                    request.HookVehicleGeneration != omsiHandler.ActiveVehicleGeneration ||
                    !wheelchairBoardingController.IsCompositeRecoveryCurrent(
                        request.RecoveryId,
                        request.Target))
                {
                    return false;
                }

                var recoveryResult = await omsiHandler.RecoverWheelchairCompositeVisualAsync(
                    request.Target,
                    cancellationToken);
                // The generations and the controller lease are checked again after the await. The
                // new target replaces the old one only if the recovery is still current.
                if (recoveryResult is not { } recovery ||
                    request.LauncherVehicleGeneration != Volatile.Read(ref playerVehicleGeneration) ||
                    request.HookVehicleGeneration != omsiHandler.ActiveVehicleGeneration ||
                    !wheelchairBoardingController.TryReplaceTargetAfterCompositeRecovery(
                        request.RecoveryId,
                        request.Target,
                        recovery.Target))
                {
                    return false;
                }
                // Once the target has been replaced, the lease counts as consumed and the finally
                // block no longer cancels it.
                recoveryLeaseCompleted = true;

                if (recovery.IsReady)
                {
                    // A ready recovery clears the throttle stamp; one that is not ready keeps the
                    // three-second wait before the next attempt.
                    Volatile.Write(ref nextWheelchairCompositeRecoveryStamp, 0L);
                }
                return recovery.IsReady;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return false;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                // Every exit before the lease was consumed, including exceptions and cancellation,
                // cancels the recovery ID that was granted during capture.
                if (!recoveryLeaseCompleted)
                {
                    wheelchairBoardingController.CancelCompositeRecovery(
                        request.RecoveryId,
                        request.Target);
                }
                if (lifecycleEntered)
                {
                    wheelchairLifecycleGate.Release();
                }
            }
        }

    }
}
