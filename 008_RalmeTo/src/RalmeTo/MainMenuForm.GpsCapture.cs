/*
 * Drives wheelchair passenger actions and onboard GPS stop automation for the player's vehicle.
 * Each step goes to omsiHandler, and the outcome is reported back to the controllers.
 * ApplyWheelchairActionAsync runs one action behind wheelchairLifecycleGate and dispatches it by
 * type. It restores cabin isolation after a failed staging or release, then reports through
 * wheelchairBoardingController.CompleteAction or FailAction. GPS captures are published under a
 * lock and read back only while they match playerVehicleGeneration and are at most five seconds
 * old; ProcessGpsDuringCapture turns each one into stop-index, stationing and terminal state. A
 * handoff snapshot restored by TryRestoreGpsHandoffSnapshot stays pending until
 * AcknowledgeAppliedGpsHandoff sees its route and stop refreshed in the current route epoch.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Forms;
using System.Media;
using System.Threading;
using System.Threading.Tasks;
using System.Net.NetworkInformation;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using OmsiHook;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;
using RestSharp;
using RestSharp.Authenticators.OAuth2;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Globalization;
using System.Threading.Channels;
using DiscordRPC;
using RalmeTo.Services;

namespace RalmeTo
{
    public partial class MainMenuForm : BaseForm
    {
        /// <summary>
        /// Runs one wheelchair action end to end and reports the outcome to
        /// wheelchairBoardingController instead of returning it. Failed actions and unexpected
        /// exceptions end in FailAction. Cancellation by the caller's own token is swallowed
        /// without reporting anything.
        /// </summary>
        private async Task ApplyWheelchairActionAsync(WheelchairBoardingAction action, CancellationToken cancellationToken)
        {
            // Records whether WaitAsync actually took the gate. If waiting is cancelled the flag
            // stays false, so the finally block does not release a gate this call never entered.
            var lifecycleEntered = false;
            try
            {
                // Waits on wheelchairLifecycleGate before touching the simulator, so actions
                // passing through here take turns with anything else that holds the gate.
                await wheelchairLifecycleGate.WaitAsync(cancellationToken);
                lifecycleEntered = true;
                OmsiWheelchairBoardingStatus? boardingStatus = null;
                OmsiWheelchairAlightingStatus? alightingStatus = null;
                OmsiWheelchairAlightingCancelResult? alightingCancelResult = null;
                // Defaults to Retry, so every action type other than RetireAbandonedComposite
                // hands Retry to CompleteAction and cannot match the Retired reset check below.
                var abandonedCompositeResult = WheelchairAbandonedCompositeResult.Retry;
                // Stays true unless ReadBoardingStatus finds the rider Boarded and securing the
                // managed exit then fails.
                var managedExitSecured = true;
                // When rider and chair still need binding, only SecureManagedExit may attempt the
                // bind. Any other action type, or a failed bind, asks the controller to retry the
                // binding and returns without running the action. No FailAction is raised in that
                // case.
                if (action.Target.CompositeNeedsBinding)
                {
                    var bound = action.Type == WheelchairBoardingActionType.SecureManagedExit;
                    if (bound)
                    {
                        bound = await omsiHandler.BindWheelchairCompositeAfterAdoptionAsync(action.Target, cancellationToken);
                    }
                    if (!bound)
                    {
                        wheelchairBoardingController.RetryCompositeBinding(
                            action,
                            "Obnovuji přesné spojení cestujícího s vozíkem po načtení situace.");
                        return;
                    }
                }
                bool success;
                switch (action.Type)
                {
                    case WheelchairBoardingActionType.StageAtRamp:
                        success = await omsiHandler.StageWheelchairAtRampAsync(action.Target, cancellationToken);
                        break;
                    case WheelchairBoardingActionType.StartBoarding:
                        success = await omsiHandler.StartWheelchairBoardingAsync(action.Target, cancellationToken);
                        break;
                    case WheelchairBoardingActionType.ReadBoardingStatus:
                        boardingStatus = await omsiHandler.GetWheelchairBoardingStatusAsync(action.Target, cancellationToken);
                        // A read that finds the rider boarded immediately tries to secure the
                        // managed exit. The action's success depends only on getting a status
                        // back, so a failed secure reaches the controller through
                        // managedExitSecured, not as a failure.
                        if (boardingStatus?.Phase == OmsiWheelchairBoardingPhase.Boarded)
                        {
                            managedExitSecured = await omsiHandler.SecureWheelchairManagedExitAsync(action.Target, cancellationToken);
                        }
                        success = boardingStatus != null;
                        break;
                    case WheelchairBoardingActionType.SecureManagedExit:
                        success = await omsiHandler.SecureWheelchairManagedExitAsync(action.Target, cancellationToken);
                        break;
                    case WheelchairBoardingActionType.CancelBoarding:
                        success = await omsiHandler.CancelWheelchairBoardingAsync(cancellationToken);
                        break;
                    case WheelchairBoardingActionType.ReleaseStaged:
                        success = await omsiHandler.ReleaseStagedWheelchairAsync(action.Target, cancellationToken);
                        break;
                    case WheelchairBoardingActionType.RetireAbandonedComposite:
                        WheelchairLifecycleTrace.Write($"retire start rider={action.Target.HumanIdCode} chair={action.Target.ChairIdCode}");
                        abandonedCompositeResult = await omsiHandler.RetireAbandonedWheelchairCompositeAsync(action.Target, cancellationToken);
                        // Only Retry counts as failure; any other result completes the action, and
                        // the adoption reset further down fires only for Retired.
                        success = abandonedCompositeResult != WheelchairAbandonedCompositeResult.Retry;
                        WheelchairLifecycleTrace.Write($"retire result={abandonedCompositeResult}");
                        break;
                    case WheelchairBoardingActionType.RequestExit:
                        success = await omsiHandler.SetWheelchairExitRequestAsync(action.Target, cancellationToken);
                        break;
                    case WheelchairBoardingActionType.StartAlighting:
                        success = await omsiHandler.StartWheelchairAlightingAsync(action.Target, cancellationToken);
                        break;
                    case WheelchairBoardingActionType.ReadAlightingStatus:
                        alightingStatus = await omsiHandler.GetWheelchairAlightingStatusAsync(action.Target, cancellationToken);
                        success = alightingStatus != null;
                        break;
                    case WheelchairBoardingActionType.CancelAlighting:
                        // The token comes first in this call. Both Cancelled and NotStarted are
                        // accepted, so cancelling an alighting that never began still completes.
                        alightingCancelResult = await omsiHandler.CancelWheelchairAlightingAsync(cancellationToken, action.Target);
                        success = alightingCancelResult == OmsiWheelchairAlightingCancelResult.Cancelled
                            || alightingCancelResult == OmsiWheelchairAlightingCancelResult.NotStarted;
                        break;
                    case WheelchairBoardingActionType.ClearExitRequest:
                        success = await omsiHandler.ClearWheelchairExitRequestAsync(action.Target, true, cancellationToken);
                        break;
                    case WheelchairBoardingActionType.FinalizeAlighted:
                        success = await omsiHandler.FinalizeWheelchairAlightingAsync(action.Target, cancellationToken);
                        break;
                    default:
                        // An unlisted action type returns here without calling CompleteAction or
                        // FailAction.
                        return;
                }
                // A failed release falls back to restoring cabin isolation; if the restore
                // succeeds, the action counts as completed. CancellationToken.None keeps this
                // cleanup running even after the caller's token has fired.
                if (!success && action.Type == WheelchairBoardingActionType.ReleaseStaged)
                {
                    success = await omsiHandler.RestoreWheelchairCabinIsolationAsync(action.Target, true, CancellationToken.None);
                }
                else if (!success && action.Type == WheelchairBoardingActionType.StageAtRamp)
                {
                    // A failed staging also restores isolation, but the restore's result is
                    // ignored and the action is still failed below.
                    await omsiHandler.RestoreWheelchairCabinIsolationAsync(action.Target, true, CancellationToken.None);
                }
                if (success)
                {
                    wheelchairBoardingController.CompleteAction(
                        action,
                        boardingStatus,
                        alightingStatus,
                        alightingCancelResult,
                        managedExitSecured,
                        abandonedCompositeResult);
                    // Only a completed FinalizeAlighted for a target marked ExitAtNextServedStop,
                    // or a composite that was actually Retired, clears the auto-spawn gate and
                    // adoption state. No other completed action resets them.
                    if ((action.Type == WheelchairBoardingActionType.FinalizeAlighted
                            && action.Target.ExitAtNextServedStop)
                        || (action.Type == WheelchairBoardingActionType.RetireAbandonedComposite
                            && abandonedCompositeResult == WheelchairAbandonedCompositeResult.Retired))
                    {
                        wheelchairAutoSpawnGate.Reset();
                        ResetWheelchairAdoption();
                    }
                    return;
                }
                // The message comes from WheelchairActionFailureText for this action type.
                wheelchairBoardingController.FailAction(action, WheelchairActionFailureText(action.Type));
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                // Reached for any exception, including an OperationCanceledException not caused by
                // the caller's token. The base exception's message is traced before cleanup.
                WheelchairLifecycleTrace.Write($"wheelchair action exception type={action.Type} message={ex.GetBaseException().Message}");
                // Staging and release change cabin isolation, so it is restored with an
                // uncancellable token. Any error from that restore is dropped so the failure below
                // is still reported.
                if (action.Type is WheelchairBoardingActionType.StageAtRamp or WheelchairBoardingActionType.ReleaseStaged)
                {
                    try { await omsiHandler.RestoreWheelchairCabinIsolationAsync(action.Target, true, CancellationToken.None); } catch { }
                }
                wheelchairBoardingController.FailAction(
                    action,
                    "Pohyb vozíčkáře se nepodařilo bezpečně dokončit; plošinu vraťte ručně.");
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
        /// Maps each action type to the Czech message passed to FailAction; an unlisted type gets
        /// the generic message in the last arm.
        /// </summary>
        private static string WheelchairActionFailureText(WheelchairBoardingActionType action)
        {
            return action switch
            {
                WheelchairBoardingActionType.StageAtRamp =>
                    "Vozíčkáře se nepodařilo bezpečně přesunout k plošině.",
                WheelchairBoardingActionType.StartBoarding =>
                    "OMSI nepřijalo bezpečný začátek nastupování.",
                WheelchairBoardingActionType.ReadBoardingStatus =>
                    "Stav nastupování už není dostupný.",
                WheelchairBoardingActionType.SecureManagedExit =>
                    "Řízený výstup vozíčkáře se nepodařilo bezpečně zajistit.",
                WheelchairBoardingActionType.CancelBoarding =>
                    "Nastupování se nepodařilo bezpečně zrušit.",
                WheelchairBoardingActionType.ReleaseStaged =>
                    "Vozíčkáře se nepodařilo bezpečně vyřadit z neplatného nástupu.",
                WheelchairBoardingActionType.RetireAbandonedComposite =>
                    "Rozbitý pár vozíčkáře se zatím nepodařilo bezpečně uvolnit.",
                WheelchairBoardingActionType.RequestExit =>
                    "Požadavek vozíčkáře na výstup se nepodařilo aktivovat.",
                WheelchairBoardingActionType.StartAlighting =>
                    "OMSI nepřijalo bezpečný začátek výstupu.",
                WheelchairBoardingActionType.ReadAlightingStatus =>
                    "Stav výstupu už není dostupný.",
                WheelchairBoardingActionType.CancelAlighting =>
                    "Výstup se nepodařilo bezpečně zrušit.",
                WheelchairBoardingActionType.ClearExitRequest =>
                    "Žádost vozíčkáře se nepodařilo vypnout.",
                WheelchairBoardingActionType.FinalizeAlighted =>
                    "Čekám, až vozíčkář bezpečně opustí zastávku.",
                _ => "Akci vozíčkáře se nepodařilo dokončit."
            };
        }

        /// <summary>
        /// Cancels the current telemetry post-processing run, if one is set, under
        /// telemetryPostSync. An ObjectDisposedException from a source that was already disposed is
        /// ignored, so the call does not throw in that case.
        /// </summary>
        private void CancelTelemetryPostProcessing()
        {
            lock (telemetryPostSync)
            {
                try
                {
                    activeTelemetryPostCancellation?.Cancel();
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        private static string BuildGpsRouteKey(float line, float route)
        {
            var lineRounded = (int)MathF.Round(line);
            var routeRounded = (int)MathF.Round(route);
            if (lineRounded <= 0 || routeRounded <= 0)
            {
                return "";
            }
            return lineRounded.ToString(CultureInfo.InvariantCulture)
                + routeRounded.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Replaces the shared capture under latestGpsCaptureSync; readers go through
        /// GetLatestGpsCapture under the same lock.
        /// </summary>
        private void PublishLatestGpsCapture(GpsVehicleCapture capture)
        {
            lock (latestGpsCaptureSync)
            {
                latestGpsCapture = capture;
            }
        }

        /// <summary>
        /// Returns the stored capture only if its VehicleGeneration equals the current
        /// playerVehicleGeneration and it is no more than five seconds old in UTC. A capture taken
        /// six seconds ago, or one from a replaced vehicle, yields null.
        /// </summary>
        private GpsVehicleCapture? GetLatestGpsCapture()
        {
            lock (latestGpsCaptureSync)
            {
                if (latestGpsCapture is { } capture
                    && capture.VehicleGeneration == Volatile.Read(ref playerVehicleGeneration)
                    && DateTimeOffset.UtcNow - capture.CapturedAt <= TimeSpan.FromSeconds(5))
                {
                    return capture;
                }
                return null;
            }
        }

        /// <summary>
        /// GPS counts as enabled only when the optional GCS variable can be read and
        /// GpsActivationPolicy accepts its value. A vehicle without the variable is treated as
        /// disabled.
        /// </summary>
        private bool IsOnboardGpsEnabled(OmsiRoadVehicleInst vehicle)
        {
            return TryGetOptionalVehicleVariable(vehicle, "GCS", out float value)
                && GpsActivationPolicy.IsOnboardGpsEnabled(value);
        }

        /// <summary>
        /// Returns at once when no route is active, ownership is not captured, and no definition or
        /// route key is loaded, so repeated calls while disabled do nothing. Otherwise it releases
        /// ownership first and resets the route fields to -1, 0 or empty markers. It also
        /// increments gpsRouteEpoch, so a refresh recorded under the old epoch no longer matches in
        /// AcknowledgeAppliedGpsHandoff.
        /// </summary>
        private void DeactivateGpsAutomation(OmsiRoadVehicleInst vehicle, int vehicleGeneration)
        {
            if (!(gpsRouteActive || gpsOwnershipCaptured || gpsLoadedRouteDefinition != null
                || !string.IsNullOrEmpty(gpsLoadedRouteKey)))
            {
                return;
            }
            ReleaseGpsOwnership(vehicle, vehicleGeneration);
            gpsRouteActive = false;
            gpsLoadedRouteKey = "";
            gpsLoadedRouteRevision = -1;
            gpsDeferredRouteRevision = -1;
            gpsLoadedRouteDefinition = null;
            gpsNextRouteActivationAttemptStamp = 0;
            gpsHandoffRestoreAttemptGeneration = -1;
            gpsPendingHandoffAcknowledgement = null;
            gpsPendingHandoffAcknowledgementGeneration = -1;
            gpsAnnouncementController.ClearRoute();
            terminalTransitionController.Reset();
            Interlocked.Increment(ref gpsRouteEpoch);
            ResetGpsRuntimeState();
            announcementStateLatch.Reset();
            announcementLatchVehicleGeneration = -1;
        }

        /// <summary>
        /// Handles one GPS capture and returns the actions only when a stop refresh was queued into
        /// them; otherwise it returns null.
        /// </summary>
        private GpsTelemetryActions? ProcessGpsDuringCapture(
            OmsiRoadVehicleInst vehicle,
            int vehicleGeneration,
            GpsVehicleCapture capture,
            bool scheduleValid,
            OmsiScheduleKey scheduleKey,
            bool terminalScriptAvailable,
            bool onboardGpsEnabled)
        {
            // Turning the onboard GPS off tears down all automation state for this sample.
            if (!onboardGpsEnabled)
            {
                DeactivateGpsAutomation(vehicle, vehicleGeneration);
                return null;
            }
            // While a route is active, a capture without a route key is tolerated for up to three
            // consecutive samples, during which ownership is maintained and the route is kept.
            // From the fourth such sample on, the code falls through to EnsureGpsRouteForCapture
            // with the empty key. Any capture with a key, or any capture while no route is active,
            // resets the counter.
            if (gpsRouteActive && string.IsNullOrWhiteSpace(capture.RouteKey))
            {
                gpsMissingRouteSamples++;
                if (gpsMissingRouteSamples <= 3)
                {
                    var waitActions = new GpsTelemetryActions();
                    MaintainGpsOwnership(
                        vehicle,
                        vehicleGeneration,
                        terminalScriptAvailable,
                        waitActions);
                    return waitActions.StopRefresh == null ? null : waitActions;
                }
            }
            else
            {
                gpsMissingRouteSamples = 0;
            }
            // Stops when the route for this key cannot be made ready; no ownership upkeep or
            // handoff acknowledgement happens for that sample.
            if (!EnsureGpsRouteForCapture(vehicle, vehicleGeneration, capture.RouteKey))
            {
                return null;
            }
            var actions = new GpsTelemetryActions();
            // A manual stop adoption takes precedence over a manual arrival, and either one
            // replaces the controller's evaluation with GpsAnnouncementDecision.None for this
            // sample.
            var adoptedManual = TryAdoptManualGpsStop(vehicle, vehicleGeneration, out bool adoptedTerminal);
            var adoptedArrival = !adoptedManual
                && TryAdoptManualGpsArrival(
                    vehicle,
                    vehicleGeneration,
                    scheduleValid,
                    scheduleKey,
                    terminalScriptAvailable);
            var decision = adoptedManual || adoptedArrival
                ? GpsAnnouncementDecision.None
                : gpsAnnouncementController.Evaluate(capture);
            // None and any unlisted decision type leave stop and stationing state unchanged.
            switch (decision.Type)
            {
                case GpsAnnouncementDecisionType.Acquired:
                    // On acquisition the desired stop becomes the decided stop and both stationing
                    // flags clear. A manual arrival is tried again, and the refresh is queued only
                    // when that adoption does not happen.
                    InvalidateGpsStopRefreshConfirmation();
                    gpsDesiredStopIndex = decision.StopIndex;
                    gpsStationingActive = false;
                    gpsTerminalStationingActive = false;
                    if (!TryAdoptManualGpsArrival(
                        vehicle,
                        vehicleGeneration,
                        scheduleValid,
                        scheduleKey,
                        terminalScriptAvailable))
                    {
                        QueueGpsStopRefreshIfNeeded(vehicle, vehicleGeneration, gpsDesiredStopIndex, actions);
                    }
                    break;
                case GpsAnnouncementDecisionType.Arrived:
                    // Arrival sets stationing, copies the terminal flag from the decision, and
                    // queues the refresh before applying arrival state to the vehicle.
                    gpsDesiredStopIndex = decision.StopIndex;
                    gpsStationingActive = true;
                    gpsTerminalStationingActive = decision.IsTerminal;
                    QueueGpsStopRefreshIfNeeded(vehicle, vehicleGeneration, gpsDesiredStopIndex, actions);
                    ApplyGpsArrivalState(
                        vehicle,
                        vehicleGeneration,
                        decision.IsTerminal,
                        scheduleValid,
                        scheduleKey,
                        terminalScriptAvailable);
                    break;
                case GpsAnnouncementDecisionType.Departed:
                    gpsStationingActive = false;
                    gpsTerminalStationingActive = false;
                    ApplyGpsDepartureState(vehicle, vehicleGeneration);
                    // Leaving a terminal sets the desired stop to -1 and marks a terminal
                    // departure pending. Leaving any other stop moves to the decision's cursor
                    // index and queues its refresh.
                    if (decision.IsTerminal)
                    {
                        gpsDesiredStopIndex = -1;
                        gpsTerminalDeparturePending = true;
                    }
                    else
                    {
                        gpsDesiredStopIndex = decision.CursorIndex;
                        QueueGpsStopRefreshIfNeeded(vehicle, vehicleGeneration, gpsDesiredStopIndex, actions);
                    }
                    break;
            }
            // The terminal trip commit is attempted on every later sample while
            // gpsTerminalDeparturePending stays set, not only on the sample that departed.
            if (gpsTerminalDeparturePending)
            {
                TryCommitGpsTerminalTrip(vehicle, vehicleGeneration);
            }
            MaintainGpsOwnership(
                vehicle,
                vehicleGeneration,
                terminalScriptAvailable,
                actions);
            // Acknowledgement runs after ownership upkeep and compares against this capture's
            // route key.
            AcknowledgeAppliedGpsHandoff(vehicleGeneration, capture.RouteKey);
            return actions.StopRefresh == null ? null : actions;
        }

        /// <summary>
        /// Restores terminal state saved for the previous trip of the same vehicle number and
        /// route, at most once per vehicle generation. The snapshot is peeked with a ten-minute
        /// window, must belong to the trip just before spoj, and must lie within 500 m. A found
        /// snapshot that fails any check is acknowledged and discarded.
        /// </summary>
        private void TryRestoreGpsHandoffSnapshot(
            OmsiRoadVehicleInst vehicle,
            int vehicleGeneration,
            GpsVehicleCapture capture,
            bool scheduleValid,
            OmsiScheduleKey scheduleKey)
        {
            var routeKey = capture.RouteKey;
            // Early exits for a bad spoj value or missing number below do not mark the generation,
            // so those cases are tried again on the next capture.
            if (gpsHandoffRestoreAttemptGeneration == vehicleGeneration
                || string.IsNullOrWhiteSpace(routeKey))
            {
                return;
            }
            var currentTrip = (int)vehicle.GetVariable("spoj");
            var vehicleNumber = vehicle.GetStringVariable("number");
            if (currentTrip <= 0 || string.IsNullOrWhiteSpace(vehicleNumber))
            {
                return;
            }
            if (!gpsHandoffSnapshotStore.TryPeek(
                vehicleNumber,
                routeKey,
                currentTrip,
                DateTimeOffset.UtcNow,
                TimeSpan.FromMinutes(10),
                out var snapshot)
                || snapshot == null)
            {
                gpsHandoffRestoreAttemptGeneration = vehicleGeneration;
                return;
            }
            // A snapshot from source trip 7 is usable only when spoj reads 8.
            if (snapshot.SourceTrip + 1 != currentTrip)
            {
                gpsHandoffRestoreAttemptGeneration = vehicleGeneration;
                gpsHandoffSnapshotStore.TryAcknowledge(snapshot);
                return;
            }
            // Great-circle distance in metres between this capture and the saved position.
            var distance = GpsAnnouncementController.HaversineMeters(
                capture.Latitude,
                capture.Longitude,
                snapshot.Latitude,
                snapshot.Longitude);
            if (distance > 500)
            {
                gpsHandoffRestoreAttemptGeneration = vehicleGeneration;
                gpsHandoffSnapshotStore.TryAcknowledge(snapshot);
                return;
            }
            var expectedScheduleKey = new OmsiScheduleKey(
                snapshot.SourceStartDay,
                snapshot.SourceLine,
                snapshot.SourceTour,
                snapshot.SourceEntry,
                snapshot.SourceScheduleTrip);
            // Computed only for snapshots with a deviation hold; for any other snapshot it is
            // false.
            var committedSameTrip = snapshot.DeviationHold
                && TerminalTransitionController.IsExpectedCommittedSchedule(
                    snapshot.SourceScheduleValid,
                    expectedScheduleKey,
                    scheduleValid,
                    scheduleKey,
                    currentTrip);
            // A held snapshot whose valid source schedule differs from a valid current schedule,
            // and that TerminalTransitionController does not accept as committed, is discarded.
            if (snapshot.DeviationHold && snapshot.SourceScheduleValid
                && scheduleValid && scheduleKey != expectedScheduleKey
                && !committedSameTrip)
            {
                gpsHandoffRestoreAttemptGeneration = vehicleGeneration;
                gpsHandoffSnapshotStore.TryAcknowledge(snapshot);
                return;
            }
            // This single flag drives the deviation hold, source-valid and terminal state
            // variables written below.
            var hasPendingDeparture = snapshot.DeviationHold && !committedSameTrip;

            // The generation is marked before any write, so this restore runs once per vehicle
            // generation. Every write is tagged with that generation. The stop hold is always set
            // to 0, and the source schedule fields are copied even when no departure is pending.
            gpsHandoffRestoreAttemptGeneration = vehicleGeneration;
            SetVehicleVariableForGeneration(vehicle, "Valnerel_terminal_cycle", snapshot.TerminalCycle, vehicleGeneration);
            SetVehicleVariableForGeneration(
                vehicle,
                "Valnerel_terminal_deviation_hold",
                hasPendingDeparture ? 1f : 0f,
                vehicleGeneration);
            SetVehicleVariableForGeneration(vehicle, "Valnerel_terminal_stop_hold", 0f, vehicleGeneration);
            SetVehicleVariableForGeneration(
                vehicle,
                "Valnerel_terminal_source_valid",
                hasPendingDeparture && snapshot.SourceScheduleValid ? 1f : 0f,
                vehicleGeneration);
            SetVehicleVariableForGeneration(
                vehicle,
                "Valnerel_terminal_source_start_day",
                snapshot.SourceStartDay,
                vehicleGeneration);
            SetVehicleVariableForGeneration(
                vehicle,
                "Valnerel_terminal_source_line",
                snapshot.SourceLine,
                vehicleGeneration);
            SetVehicleVariableForGeneration(
                vehicle,
                "Valnerel_terminal_source_tour",
                snapshot.SourceTour,
                vehicleGeneration);
            SetVehicleVariableForGeneration(
                vehicle,
                "Valnerel_terminal_source_entry",
                snapshot.SourceEntry,
                vehicleGeneration);
            SetVehicleVariableForGeneration(
                vehicle,
                "Valnerel_terminal_source_trip",
                snapshot.SourceScheduleTrip,
                vehicleGeneration);
            SetVehicleVariableForGeneration(
                vehicle,
                "Valnerel_terminal_state",
                hasPendingDeparture ? (float)OmsiTerminalState.DeparturePending : 0f,
                vehicleGeneration);
            gpsTerminalCycle = snapshot.TerminalCycle;
            gpsTerminalSourceTrip = snapshot.SourceTrip;
            gpsDeviationReleasePending = hasPendingDeparture;
            // The snapshot is not acknowledged here. It is held for AcknowledgeAppliedGpsHandoff,
            // which clears it only for this same generation.
            gpsPendingHandoffAcknowledgement = snapshot;
            gpsPendingHandoffAcknowledgementGeneration = vehicleGeneration;
        }

        /// <summary>
        /// Does nothing without a pending snapshot for this generation. It acknowledges only when
        /// the trimmed route key matches case-insensitively, the last successful refresh belongs to
        /// the current route epoch, and that refresh was for the snapshot's stop index. Otherwise
        /// the snapshot stays pending for a later capture.
        /// </summary>
        private void AcknowledgeAppliedGpsHandoff(int vehicleGeneration, string routeKey)
        {
            var snapshot = gpsPendingHandoffAcknowledgement;
            if (snapshot == null || gpsPendingHandoffAcknowledgementGeneration != vehicleGeneration)
            {
                return;
            }
            // Clear the pending restore only after this exact route has re-acquired
            // GPS geometry.
            if (string.Equals(snapshot.RouteKey, routeKey?.Trim(), StringComparison.OrdinalIgnoreCase)
                && Volatile.Read(ref gpsLastSuccessfullyRefreshedRouteEpoch) == Interlocked.Read(ref gpsRouteEpoch)
                && Volatile.Read(ref gpsLastSuccessfullyRefreshedIndex) == snapshot.StopIndex)
            {
                gpsHandoffSnapshotStore.TryAcknowledge(snapshot);
                gpsPendingHandoffAcknowledgement = null;
                gpsPendingHandoffAcknowledgementGeneration = -1;
            }
        }
    }
}
