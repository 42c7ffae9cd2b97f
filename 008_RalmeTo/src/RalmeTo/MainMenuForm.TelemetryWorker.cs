/*
 * Runs a background loop that applies queued telemetry actions to the current player vehicle, and
 * shuts the form down in a set order. Each action updates radio playback and may also send a map
 * position or apply a route. The worker reads the telemetryPostActions channel until the lifetime
 * token is cancelled or the writer completes. Each action gets a linked cancellation source,
 * published in activeTelemetryPostCancellation under telemetryPostSync. ReleaseResourcesAsync
 * stops work from being produced, completes the channel, waits for the background tasks under one
 * shared timeout, restores vehicle variables and disposes services, catching each step's failure
 * so later steps still run.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using OmsiHook;

namespace RalmeTo {
    public partial class MainMenuForm : BaseForm {
        /// <summary>
        /// Actions tagged with an older vehicle generation are skipped, so telemetry queued before
        /// a vehicle change is never applied to the new vehicle. Failures of one action are
        /// swallowed so the loop keeps serving later actions.
        /// </summary>
        private async Task TelemetryPostWorkerAsync(CancellationToken lifetimeToken) {
            try {
                await foreach (var action in telemetryPostActions.Reader.ReadAllAsync(lifetimeToken)) {
                    // Checking before creating a token source avoids allocating one for an action
                    // that is already stale.
                    if (action.VehicleGeneration != Volatile.Read(ref playerVehicleGeneration)) {
                        continue;
                    }

                    using CancellationTokenSource activeCancellation =
                        CancellationTokenSource.CreateLinkedTokenSource(lifetimeToken);
                    // The generation is checked again after publishing under the lock, which
                    // covers a change that lands between the first check and publication: the
                    // source is then cancelled at once and the operations start with a cancelled
                    // token.
                    lock (telemetryPostSync) {
                        activeTelemetryPostCancellation = activeCancellation;
                        if (action.VehicleGeneration != Volatile.Read(ref playerVehicleGeneration)) {
                            activeCancellation.Cancel();
                        }
                    }

                    try {
                        CancellationToken token = activeCancellation.Token;
                        // Capacity 3 covers the radio update plus the two optional operations,
                        // which all run at the same time.
                        List<Task> operations = new(3) {
                            player.UpdateAsync(
                                action.RadioChannel,
                                action.PlayRadio,
                                action.RadioVolume,
                                token)
                        };

                        if (action.MapPosition is not null) {
                            operations.Add(SendMapPositionAsync(action.MapPosition, token));
                        }

                        if (action.ExcelRoute is not null) {
                            operations.Add(ApplyExcelRouteAsync(action.ExcelRoute, token));
                        }

                        // WhenAll waits for every operation even if one fails, then rethrows,
                        // which the catches below absorb.
                        await Task.WhenAll(operations);
                    } catch (OperationCanceledException) when (
                        activeCancellation.IsCancellationRequested) {
                    } catch (Exception) {
                    } finally {
                        // The field is cleared only if it still refers to this action's source,
                        // leaving a different source untouched. This runs before the using
                        // declaration disposes the source at the end of the loop body, so the
                        // field never points to a disposed source.
                        lock (telemetryPostSync) {
                            if (ReferenceEquals(activeTelemetryPostCancellation, activeCancellation)) {
                                activeTelemetryPostCancellation = null;
                            }
                        }
                    }
                }
            } catch (OperationCanceledException) when (lifetimeToken.IsCancellationRequested) {
            }
        }

        /// <summary>
        /// Timers, token sources and the telemetry queue are stopped or cancelled first, so no new
        /// work starts during shutdown.
        /// </summary>
        private async Task ReleaseResourcesAsync() {
            timer.Stop();
            dashboardTimer.Stop();
            driverWalkCrosshairTimer.Stop();
            wheelchairSafetyWatcherTimer.Stop();
            RequestHideDriverWalkCrosshair();
            cancellationTokenSource.Cancel();
            CancelTelemetryPostProcessing();
            announcementCancellation.Cancel();

            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(4));
            // One 4-second budget is shared by every wait below; once it runs out, each remaining
            // WaitAsync throws at once and its step is skipped, so shutdown cannot hang on a stuck
            // task.
            CancellationToken token = timeout.Token;

            try {
                await RefreshDriverWalkForLifecycleAsync(
                    suppressVoice: true,
                    stopRequestedReplay: false,
                    token);
            } catch {
            }

            // Finish wheelchair/loader close bookkeeping before Dispose waits for native I/O.
            bool wheelchairGateHeld = false;
            try {
                // wheelchairGateHeld is set only after WaitAsync succeeds, so a timeout never
                // leads to releasing a gate that was not acquired.
                await wheelchairLifecycleGate.WaitAsync(token);
                wheelchairGateHeld = true;
                // The returned cleanup plan is carried out in order: restore cabin isolation,
                // cancel native alighting, clear the exit request, cancel native boarding, reset
                // the exit guard.
                var cleanup = wheelchairBoardingController.CancelForLifecycle(
                    "Příprava byla zrušena při ukončení launcheru.");
                _ = cleanup.StagedTargetToPreserve;
                if (cleanup.CabinIsolationTarget is { } isolationTarget) {
                    try {
                        await omsiHandler.RestoreWheelchairCabinIsolationAsync(
                            isolationTarget,
                            forcePersistWhenActive: true,
                            token);
                    } catch (Exception) {
                    }
                }

                // The outside confirmation becomes true if the plan already had it or the native
                // alighting cancel reports ConfirmedAtOrigin. It is then passed to
                // ClearWheelchairExitRequestAsync, which is why alighting is cancelled before the
                // request is cleared.
                bool confirmedOutsideBeforeCleanup = cleanup.ExitRequestTargetConfirmedOutside;
                if (cleanup.ShouldCancelAlightingNative) {
                    try {
                        var alightingResult = await omsiHandler.CancelWheelchairAlightingAsync(
                            token,
                            cleanup.ExitRequestTarget);
                        confirmedOutsideBeforeCleanup =
                            confirmedOutsideBeforeCleanup
                            || alightingResult == OmsiWheelchairAlightingCancelResult.ConfirmedAtOrigin;
                    } catch (Exception) {
                    }
                }
                if (cleanup.ExitRequestTarget is { } boardingTarget) {
                    try {
                        await omsiHandler.ClearWheelchairExitRequestAsync(
                            boardingTarget,
                            confirmedOutsideBeforeCleanup,
                            token);
                    } catch (Exception) {
                    }
                }
                if (cleanup.ShouldCancelBoardingNative) {
                    try {
                        await omsiHandler.CancelWheelchairBoardingAsync(token);
                    } catch (Exception) {
                    }
                }
                if (cleanup.ShouldResetExitGuard) {
                    try {
                        await omsiHandler.ResetWheelchairExitGuardAsync(token);
                    } catch (Exception) {
                    }
                }
            } catch (OperationCanceledException) {
            } finally {
                if (wheelchairGateHeld) {
                    wheelchairLifecycleGate.Release();
                }
            }
            // Completing the writer lets ReadAllAsync in the worker end once queued items drain,
            // so the later wait on telemetryPostWorker can finish; TryComplete does not throw if
            // the writer is already complete.
            telemetryPostActions.Writer.TryComplete();

            try {
                // Each background task is awaited in its own try, so one fault or timeout does not
                // skip the others.
                await omsiAttachTask.WaitAsync(token);
            } catch {
            }
            try {
                await currentTelemetryUpdate.WaitAsync(token);
            } catch {
            }
            try {
                await announcementTask.WaitAsync(token);
            } catch {
            }
            try {
                await telemetryPostWorker.WaitAsync(token);
            } catch {
            }

            try {
                omsiHandler.RunExclusive(() => {
                    OmsiRoadVehicleInst? currentVehicle = omsiHandler.GetPlayerVehicleInstance();
                    if (currentVehicle is not null) {
                        uint vehicleId;
                        // If reading IDCode throws, the lambda returns and no vehicle variable is
                        // written.
                        try { vehicleId = currentVehicle.IDCode; }
                        catch { return; }
                        // The original stop correction is written back only if it was captured for
                        // the current vehicle generation.
                        if (legacyTerminalStopGuardGeneration
                            == Volatile.Read(ref playerVehicleGeneration)) {
                            omsiHandler.TrySetActiveVehicleVariable(
                                currentVehicle, vehicleId, omsiHandler.ActiveVehicleGeneration,
                                "IBIS_korekta_numeru_przystanku",
                                legacyTerminalStopOriginalCorrection);
                        }
                        // If both this block and the one above apply, this block writes the stop
                        // correction last, so gpsOriginalStopCorrection is the value left in
                        // place.
                        if (gpsOwnershipCaptured
                            && gpsOwnershipGeneration
                                == Volatile.Read(ref playerVehicleGeneration)) {
                            omsiHandler.TrySetActiveVehicleVariable(
                                currentVehicle, vehicleId, omsiHandler.ActiveVehicleGeneration,
                                "IBIS_korekta_numeru_przystanku", gpsOriginalStopCorrection);
                            if (gpsMode3Available) {
                                omsiHandler.TrySetActiveVehicleVariable(
                                    currentVehicle, vehicleId, omsiHandler.ActiveVehicleGeneration,
                                    "gps_mode3", gpsOriginalMode3);
                            }
                            omsiHandler.TrySetActiveVehicleVariable(
                                currentVehicle, vehicleId, omsiHandler.ActiveVehicleGeneration,
                                "gpsodhlaseno", 0f);
                            // The cast truncates, so any value from 4.0 up to just below 5 counts
                            // as state 4.
                            if ((int)GetOptionalVehicleVariable(
                                    currentVehicle,
                                    "Valnerel_terminal_state",
                                    0f) == 4) {
                                // Values above 0.5 are treated as the hold being on.
                                bool simuBreakInWasActive =
                                    GetOptionalVehicleVariable(
                                        currentVehicle,
                                        "Valnerel_terminal_deviation_hold",
                                        0f) > 0.5f;
                                bool handoffSaved = TrySaveGpsHandoffSnapshot(currentVehicle);
                                // When the hold was active, the terminal variables are reset only
                                // if the handoff snapshot was saved. An inactive hold always gets
                                // the reset.
                                if (!simuBreakInWasActive || handoffSaved) {
                                    omsiHandler.TrySetActiveVehicleVariable(
                                        currentVehicle, vehicleId,
                                        omsiHandler.ActiveVehicleGeneration,
                                        "Valnerel_terminal_deviation_hold",
                                        0f);
                                    omsiHandler.TrySetActiveVehicleVariable(
                                        currentVehicle, vehicleId,
                                        omsiHandler.ActiveVehicleGeneration,
                                        "Valnerel_terminal_stop_hold", 0f);
                                    omsiHandler.TrySetActiveVehicleVariable(
                                        currentVehicle, vehicleId,
                                        omsiHandler.ActiveVehicleGeneration,
                                        "Valnerel_terminal_source_valid", 0f);
                                    omsiHandler.TrySetActiveVehicleVariable(
                                        currentVehicle, vehicleId,
                                        omsiHandler.ActiveVehicleGeneration,
                                        "Valnerel_terminal_state", 0f);
                                }
                            }
                        }
                        // kartavis is reset for any vehicle whose IDCode could be read, whatever
                        // its generation.
                        omsiHandler.TrySetActiveVehicleVariable(
                            currentVehicle, vehicleId, omsiHandler.ActiveVehicleGeneration,
                            "kartavis", 0f);
                    }
                }, token);
            } catch {
            }

            try {
                // The map window is closed and its shutdown awaited before the services it may
                // depend on are disposed.
                if (inBusMap is not null && !inBusMap.IsDisposed) {
                    inBusMap.Close();
                    await inBusMap.ShutdownCompletion.WaitAsync(token);
                }
            } catch {
            }
            // WaitAsync stops waiting once the budget runs out but does not stop the disposal
            // itself.
            try { await MessagesFromOmsiSender.DisposeAsync().AsTask().WaitAsync(token); } catch { }
            try { await companionManager.DisposeAsync().AsTask().WaitAsync(token); } catch { }
            try { await externalPanels.DisposeAsync().AsTask().WaitAsync(token); } catch { }
            try { await player.DisposeAsync().AsTask().WaitAsync(token); } catch { }
            try { discordRPC?.Dispose(); } catch { }
            try {
                // Running the synchronous Dispose on the thread pool lets the timeout abandon the
                // wait instead of blocking this method.
                await Task.Run(omsiHandler.Dispose).WaitAsync(token);
            } catch {
            }

            // Timers and token sources are disposed last, after the tasks that might still use
            // them have finished or timed out.
            timer.Dispose();
            dashboardTimer.Dispose();
            driverWalkCrosshairTimer.Dispose();
            wheelchairSafetyWatcherTimer.Dispose();
            driverWalkCrosshair.Dispose();
            announcementCancellation.Dispose();
            cancellationTokenSource.Dispose();
        }
    }
}
