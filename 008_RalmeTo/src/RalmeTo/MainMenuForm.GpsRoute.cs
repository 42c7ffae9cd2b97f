/*
 * Keeps a GPS stop route loaded for the current OMSI vehicle and hands stop control back and forth
 * between that route and the vehicle's own scripts through vehicle variables.
 * EnsureGpsRouteForCapture is the entry point. It matches the loaded route to the requested key
 * and store revision by swapping in an edited route, rebuilding the HOF stop map, or tearing down
 * and reactivating. When activation fails it calls ReleaseGpsOwnership or ClearStaleGpsOwnership.
 * MaintainGpsOwnership captures the vehicle's original values once per vehicle generation and then
 * asserts route authority on each call, which ReleaseGpsOwnership later restores.
 * TryAdoptManualGpsStop and TryAdoptManualGpsArrival follow driver changes to IBIS_busstop and
 * st_aktiv. State shared across these methods includes gpsDesiredStopIndex, the stationing flags,
 * and gpsRouteEpoch, which is incremented on each route or map change so refresh confirmations can
 * be matched to the epoch they were made in.
 */
using OmsiHook;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using RalmeTo.Services;

namespace RalmeTo
{
    public partial class MainMenuForm : BaseForm
    {
        /// <summary>
        /// Returns false only when activation is being throttled or has just failed, and true
        /// whenever a route stays active. It takes one of three branches: an in-place update when
        /// the same key has a new revision, a map check when key and revision already match, or
        /// otherwise a full teardown and activation.
        /// </summary>
        private bool EnsureGpsRouteForCapture(OmsiRoadVehicleInst vehicle, int vehicleGeneration, string requestedRouteKey)
        {
            // A null key becomes empty, and all key comparisons below ignore case, so "Line1" and
            // "line1" count as the same route.
            var evaluationRouteKey = requestedRouteKey?.Trim() ?? string.Empty;
            // Volatile.Read returns the most recently published revision without taking a lock;
            // this value is later stored as the loaded or deferred revision.
            var requestedRevision = Volatile.Read(ref gpsRouteRevision);
            // A pending handoff acknowledgement counts only if it was recorded for this exact
            // vehicle generation and route key; in every other case it is treated as absent.
            var pendingAcknowledgement = gpsPendingHandoffAcknowledgementGeneration == vehicleGeneration
                && string.Equals(gpsPendingHandoffAcknowledgement?.RouteKey, evaluationRouteKey, StringComparison.OrdinalIgnoreCase)
                ? gpsPendingHandoffAcknowledgement
                : null;

            // Same route already running, but the store now holds a different revision of it.
            if (gpsRouteActive
                && requestedRevision != gpsLoadedRouteRevision
                && string.Equals(evaluationRouteKey, gpsLoadedRouteKey, StringComparison.OrdinalIgnoreCase))
            {
                // This revision was already tried and could not be applied, so the old route keeps
                // running and the store is not reloaded on every call until the revision changes
                // again.
                if (requestedRevision == gpsDeferredRouteRevision)
                {
                    return true;
                }

                // If the edited route cannot be loaded, the old route stays active, and because
                // neither revision field changes, the next call tries again.
                if (!gpsAnnouncementStore.TryLoad(evaluationRouteKey, out var updatedRoute, out _) || updatedRoute == null)
                {
                    return true;
                }

                // The in-place replacement keeps announcement progress. When the controller
                // rejects it, a full reload is tried, and if that also fails the revision is
                // marked deferred so the check at the top of this branch stops retrying it.
                if (!gpsAnnouncementController.TryReplaceRoutePreservingState(updatedRoute, out _))
                {
                    if (!TryReloadStructurallyChangedGpsRoute(vehicle, vehicleGeneration, evaluationRouteKey, requestedRevision, updatedRoute))
                    {
                        gpsDeferredRouteRevision = requestedRevision;
                    }

                    return true;
                }

                // Recording the revision is what lets later calls with the same key and revision
                // take the second branch; -1 clears the deferred marker.
                gpsLoadedRouteRevision = requestedRevision;
                gpsDeferredRouteRevision = -1;
                gpsLoadedRouteDefinition = updatedRoute;
                // The stop list may have changed, so the HOF mapping is rebuilt. On failure the
                // empty map makes every TryHofToGps and TryGpsToHof lookup fail, which stops
                // stop-refresh requests from being queued.
                if (OmsiHookHandler.TryCreateGpsHofStopMap(vehicle, updatedRoute.Stops, out var updatedStopMap, out var updatedRouteIdentity))
                {
                    gpsHofStopMap = updatedStopMap;
                    gpsHofRouteIdentity = updatedRouteIdentity;
                    gpsHofRouteAvailable = true;
                }
                else
                {
                    gpsHofStopMap = GpsHofStopMap.Empty;
                    gpsHofRouteIdentity = default;
                    gpsHofRouteAvailable = false;
                }

                // The epoch bump plus the invalidation makes QueueGpsStopRefreshIfNeeded treat the
                // next desired stop as not yet refreshed.
                Interlocked.Increment(ref gpsRouteEpoch);
                InvalidateGpsStopRefreshConfirmation();
                return true;
            }

            // Second branch: the requested key and revision are exactly what was last loaded.
            if (requestedRevision == gpsLoadedRouteRevision
                && string.Equals(evaluationRouteKey, gpsLoadedRouteKey, StringComparison.OrdinalIgnoreCase))
            {
                if (gpsRouteActive && gpsLoadedRouteDefinition != null)
                {
                    // The map is still valid for the vehicle's current HOF route identity, so
                    // nothing needs doing.
                    if (gpsHofRouteAvailable && OmsiHookHandler.IsGpsHofRouteCurrent(vehicle, gpsHofRouteIdentity))
                    {
                        return true;
                    }

                    // The vehicle's HOF route changed under the same GPS route, so the map is
                    // rebuilt from the stored definition. If that fails, the route stays active
                    // with no mapping.
                    if (!OmsiHookHandler.TryCreateGpsHofStopMap(vehicle, gpsLoadedRouteDefinition.Stops, out var refreshedStopMap, out var refreshedRouteIdentity))
                    {
                        gpsHofStopMap = GpsHofStopMap.Empty;
                        gpsHofRouteIdentity = default;
                        gpsHofRouteAvailable = false;
                        return true;
                    }

                    gpsHofStopMap = refreshedStopMap;
                    gpsHofRouteIdentity = refreshedRouteIdentity;
                    gpsHofRouteAvailable = true;
                    Interlocked.Increment(ref gpsRouteEpoch);
                    InvalidateGpsStopRefreshConfirmation();
                    return true;
                }

                // Reaching here means the last activation of this key and revision failed. The
                // stamp set before that attempt blocks retries until it passes; 0 means no wait.
                // With a Frequency of 10,000,000 ticks per second, a stamp of now + 20,000,000
                // blocks for two seconds.
                var now = Stopwatch.GetTimestamp();
                if (gpsNextRouteActivationAttemptStamp != 0 && now < gpsNextRouteActivationAttemptStamp)
                {
                    return false;
                }
            }

            // Third branch: full reactivation. alreadyActive is captured before teardown because
            // it decides, at the end, whether a failure releases ownership or only clears
            // leftovers.
            var alreadyActive = gpsRouteActive;
            // Terminal variables are read before any reset, and a vehicle without the variable
            // yields 0.
            var terminalState = (int)GetOptionalVehicleVariable(vehicle, "Valnerel_terminal_state", 0f);
            // A correction at or below -999 is the -1000 value that MaintainGpsOwnership writes,
            // so either it or state 4 marks the vehicle as deviating under GPS control.
            var terminalDeviation =
                GetOptionalVehicleVariable(vehicle, "IBIS_korekta_numeru_przystanku", 0f) <= -999f
                || terminalState == 4;
            // A release is needed if one is already flagged, or if the vehicle deviates in state 3
            // or 4 with the deviation hold above 0.5.
            var releaseDeviation = gpsDeviationReleasePending
                || (terminalDeviation && terminalState >= 3 && terminalState <= 4
                    && GetOptionalVehicleVariable(vehicle, "Valnerel_terminal_deviation_hold", 0f) > 0.5f);
            // The float stop number is rounded to the nearest integer, so 4.6 becomes HOF stop 5.
            var currentHofStop = (int)MathF.Round(vehicle.GetVariable("IBIS_busstop"));
            var terminalResume = GpsTerminalResumePolicy.Decide(terminalState);
            var resumeTerminal = terminalResume.ShouldResumeAsArrived;
            // The acknowledgement's own arrival flag wins; without one, the vehicle counts as
            // arrived when st_aktiv is above 0.5 or the terminal policy resumes as arrived.
            var resumeArrived = pendingAcknowledgement?.StopArrived
                ?? (vehicle.GetVariable("st_aktiv") > 0.5f || resumeTerminal);

            // The epoch is bumped before the teardown so that anything tagged with the previous
            // epoch no longer matches.
            Interlocked.Increment(ref gpsRouteEpoch);
            terminalTransitionController.Reset();
            // Key and revision are recorded even if loading fails below, so a repeat call with the
            // same values lands in the second branch and is throttled.
            gpsLoadedRouteKey = evaluationRouteKey;
            gpsLoadedRouteRevision = requestedRevision;
            gpsDeferredRouteRevision = -1;
            gpsLoadedRouteDefinition = null;

            gpsHofStopMap = GpsHofStopMap.Empty;
            gpsHofRouteIdentity = default;
            gpsHofRouteAvailable = false;
            gpsRouteActive = false;
            gpsAnnouncementController.ClearRoute();
            ResetGpsRuntimeState();
            // The next activation attempt is not allowed for two seconds; a successful activation
            // resets this to 0 further down.
            gpsNextRouteActivationAttemptStamp = Stopwatch.GetTimestamp() + 2L * Stopwatch.Frequency;

            // Activation needs a non-blank key, a route loaded from the store and the controller's
            // acceptance; failing any of them falls through to the ownership cleanup.
            if (!string.IsNullOrWhiteSpace(evaluationRouteKey)
                && gpsAnnouncementStore.TryLoad(evaluationRouteKey, out var route, out _)
                && route != null
                && gpsAnnouncementController.TrySetRoute(route, out _))
            {
                // A failed HOF map does not block activation; the route runs without mapping
                // between HOF and GPS stop numbers.
                var hofStopMapCreated = OmsiHookHandler.TryCreateGpsHofStopMap(vehicle, route.Stops, out var hofStopMap, out var hofRouteIdentity);
                gpsLoadedRouteDefinition = route;
                gpsHofStopMap = hofStopMapCreated ? hofStopMap : GpsHofStopMap.Empty;
                gpsHofRouteIdentity = hofStopMapCreated ? hofRouteIdentity : default;
                gpsHofRouteAvailable = hofStopMapCreated;

                gpsRouteActive = true;
                gpsNextRouteActivationAttemptStamp = 0;
                // The release flag carries into MaintainGpsOwnership, where it keeps the terminal
                // holds from being cleared.
                gpsDeviationReleasePending = releaseDeviation;

                // The resume stop comes from the acknowledgement first, then from mapping the
                // vehicle's current HOF stop, and otherwise -1.
                var resumeStopIndex = pendingAcknowledgement?.StopIndex
                    ?? (hofStopMap.TryHofToGps(currentHofStop, out var mappedResumeIndex) ? mappedResumeIndex : -1);
                // A terminal resume always targets the last stop, and an out-of-range index
                // becomes -1. With 5 stops, index 7 gives -1, while a terminal resume gives 4.
                var resumeIndex = resumeTerminal
                    ? route.Stops.Count - 1
                    : resumeStopIndex >= 0 && resumeStopIndex < route.Stops.Count
                        ? resumeStopIndex
                        : -1;
                // The acknowledgement is updated with the chosen stop, clamped so that -1 is
                // stored as 0.
                if (pendingAcknowledgement != null)
                {
                    pendingAcknowledgement.StopIndex = Math.Max(0, resumeIndex);
                }

                // An explicit resume happens only for a pending release or acknowledgement, and
                // only with a valid index.
                if ((releaseDeviation || pendingAcknowledgement != null) && resumeIndex >= 0)
                {
                    // For a release, the stop hold is cleared and the terminal state is set to 4
                    // before the controller resumes.
                    if (releaseDeviation)
                    {
                        SetVehicleVariableForGeneration(vehicle, "Valnerel_terminal_stop_hold", 0f, vehicleGeneration);
                        SetVehicleVariableForGeneration(vehicle, "Valnerel_terminal_state", 4f, vehicleGeneration);
                    }

                    // A trip that has not yet arrived at stop 0 is started fresh; any other case
                    // resumes at the index with the computed arrival flag.
                    var resumed = resumeIndex == 0 && !resumeArrived
                        ? gpsAnnouncementController.TryBeginTripAtFirstStop(vehicleGeneration, evaluationRouteKey)
                        : gpsAnnouncementController.TryResumeStop(vehicleGeneration, evaluationRouteKey, resumeIndex, resumeArrived);
                    if (resumed)
                    {
                        gpsDesiredStopIndex = resumeIndex;
                        gpsStationingActive = resumeArrived;
                        // Terminal stationing requires arrival at a stop marked terminal or at the
                        // last stop.
                        gpsTerminalStationingActive = resumeArrived
                            && (route.Stops[resumeIndex].IsTerminal || resumeIndex == route.Stops.Count - 1);
                    }
                }
                // Backward-compatible hot recovery: a first-stop resume may have
                // missed this process' delayed attempt/epoch. Initialize once.
                else if (!alreadyActive
                    && (terminalDeviation || resumeTerminal)
                    && resumeIndex >= 0
                    && gpsAnnouncementController.TryResumeStop(vehicleGeneration, evaluationRouteKey, resumeIndex, resumeArrived))
                {
                    // This recovery runs only on a fresh activation, with a terminal deviation or
                    // terminal resume and a resume that the controller accepted.
                    gpsDesiredStopIndex = resumeIndex;
                    var resumedAtTerminal = route.Stops[resumeIndex].IsTerminal || resumeIndex == route.Stops.Count - 1;
                    gpsStationingActive = resumeArrived;
                    gpsTerminalStationingActive = resumedAtTerminal && resumeArrived;
                    // Recovery never leaves a terminal departure pending.
                    gpsTerminalDeparturePending = false;
                    if (resumedAtTerminal && resumeTerminal)
                    {
                        // Legacy normal-mode Phase 4 left arrival scripts stopped and
                        // announcements pending. Preserve OMSI's just-advanced trip
                        // and leave idle for the G_Depart handoff at the departure.
                        gpsTerminalCycle = (int)GetOptionalVehicleVariable(vehicle, "Valnerel_terminal_cycle", 0f);
                        // The current "spoj" value is kept as the source trip for the terminal
                        // handling.
                        gpsTerminalSourceTrip = (int)vehicle.GetVariable("spoj");
                        // Only when the policy asks for it are the terminal state and at-station
                        // flag rewritten to 1.
                        if (terminalResume.NormalizeLegacyDepartureState)
                        {
                            SetVehicleVariableForGeneration(vehicle, "Valnerel_terminal_state", 1f, vehicleGeneration);
                            SetVehicleVariableForGeneration(vehicle, "Valnerel_terminal_at_station", 1f, vehicleGeneration);
                        }
                    }
                }

                // The latch is reset and seeded with the current st_aktiv value for this vehicle
                // generation, and the generation is recorded alongside it.
                announcementStateLatch.Reset();
                announcementStateLatch.MarkCurrentStateHandled(vehicle.GetVariable("st_aktiv"));
                announcementLatchVehicleGeneration = vehicleGeneration;
                return true;
            }

            // On failure, a route that had been active returns the captured original values;
            // otherwise only the leftover terminal-state-4 variables are cleared.
            if (alreadyActive)
            {
                ReleaseGpsOwnership(vehicle, vehicleGeneration);
            }
            else
            {
                ClearStaleGpsOwnership(vehicle, vehicleGeneration);
            }

            return false;
        }

        /// <summary>
        /// Replaces the route wholesale when the in-place swap is refused and drops stop progress.
        /// It then tries to resume at the stop the vehicle currently shows. Returns false only when
        /// the controller rejects the route; every later problem still returns true with the new
        /// route loaded.
        /// </summary>
        private bool TryReloadStructurallyChangedGpsRoute(
            OmsiRoadVehicleInst vehicle,
            int vehicleGeneration,
            string routeKey,
            int revision,
            GpsRouteDefinition updatedRoute)
        {
            if (!gpsAnnouncementController.TrySetRoute(updatedRoute, out _))
            {
                return false;
            }

            var stopMapCreated = OmsiHookHandler.TryCreateGpsHofStopMap(
                vehicle,
                updatedRoute.Stops,
                out var stopMap,
                out var routeIdentity);
            // Unlike the caller's third branch, this neither releases ownership nor calls
            // ResetGpsRuntimeState, so the deviation release flag and terminal cycle and trip
            // survive.
            gpsLoadedRouteKey = routeKey;
            gpsLoadedRouteRevision = revision;
            gpsDeferredRouteRevision = -1;
            gpsLoadedRouteDefinition = updatedRoute;
            gpsHofStopMap = stopMapCreated
                ? stopMap
                : GpsHofStopMap.Empty;
            gpsHofRouteIdentity = stopMapCreated ? routeIdentity : default;
            gpsHofRouteAvailable = stopMapCreated;
            gpsRouteActive = true;
            gpsNextRouteActivationAttemptStamp = 0;
            gpsStationingActive = false;
            gpsTerminalStationingActive = false;
            gpsTerminalDeparturePending = false;
            gpsDesiredStopIndex = -1;
            Interlocked.Increment(ref gpsRouteEpoch);
            InvalidateGpsStopRefreshConfirmation();

            announcementStateLatch.Reset();
            announcementStateLatch.MarkCurrentStateHandled(vehicle.GetVariable("st_aktiv"));
            announcementLatchVehicleGeneration = vehicleGeneration;

            // A failed vehicle read leaves the new route loaded with no stop selected.
            int currentHofStop;
            try
            {
                currentHofStop = (int)MathF.Round(vehicle.GetVariable("IBIS_busstop"));
            }
            catch
            {
                return true;
            }

            // No resume happens when the map is unavailable, the HOF stop is unmapped, or the
            // mapped index is outside the new stop list.
            if (!gpsHofRouteAvailable
                || !gpsHofStopMap.TryHofToGps(currentHofStop, out var resumedIndex)
                || resumedIndex < 0
                || resumedIndex >= updatedRoute.Stops.Count)
            {
                return true;
            }

            bool resumeArrived;
            try
            {
                resumeArrived = vehicle.GetVariable("st_aktiv") > 0.5f;
            }
            catch
            {
                resumeArrived = false;
            }

            // Same rule as activation: begin the trip at stop 0 if not arrived; otherwise resume
            // at the mapped stop.
            var resumed = resumedIndex == 0 && !resumeArrived
                ? gpsAnnouncementController.TryBeginTripAtFirstStop(vehicleGeneration, routeKey)
                : gpsAnnouncementController.TryResumeStop(
                    vehicleGeneration,
                    routeKey,
                    resumedIndex,
                    resumeArrived);

            if (resumed)
            {
                gpsDesiredStopIndex = resumedIndex;
                gpsStationingActive = resumeArrived;
                gpsTerminalStationingActive = resumeArrived
                    && (updatedRoute.Stops[resumedIndex].IsTerminal || resumedIndex == updatedRoute.Stops.Count - 1);
            }

            return true;
        }

        /// <summary>
        /// Acts only when the terminal state is 4 and the route has a desired stop. It zeroes the
        /// holds, correction and latches, writing the terminal state last.
        /// </summary>
        private void ClearStaleGpsOwnership(OmsiRoadVehicleInst vehicle, int vehicleGeneration)
        {
            var terminalState = (int)GetOptionalVehicleVariable(vehicle, "Valnerel_terminal_state", 0f);
            var routeEngaged = gpsRouteActive && gpsDesiredStopIndex >= 0;
            var phaseFourHandoff = terminalState == 4 && routeEngaged;
            if (!phaseFourHandoff)
            {
                return;
            }

            TrySetOptionalVehicleVariableForGeneration(vehicle, "Valnerel_terminal_deviation_hold", 0f, vehicleGeneration);
            TrySetOptionalVehicleVariableForGeneration(vehicle, "Valnerel_terminal_stop_hold", 0f, vehicleGeneration);
            TrySetOptionalVehicleVariableForGeneration(vehicle, "Valnerel_terminal_source_valid", 0f, vehicleGeneration);
            TrySetOptionalVehicleVariableForGeneration(vehicle, "IBIS_korekta_numeru_przystanku", 0f, vehicleGeneration);
            TrySetOptionalVehicleVariableForGeneration(vehicle, "gpsodhlaseno", 0f, vehicleGeneration);
            TrySetOptionalVehicleVariableForGeneration(vehicle, "manual", 0f, vehicleGeneration);
            TrySetOptionalVehicleVariableForGeneration(vehicle, "vyhlaseno", 0f, vehicleGeneration);
            TrySetOptionalVehicleVariableForGeneration(vehicle, "Valnerel_terminal_state", 0f, vehicleGeneration);
            // gps_mode3 is written only when the vehicle reports having it.
            if (TryGetOptionalVehicleVariable(vehicle, "gps_mode3", out _))
            {
                SetVehicleVariableForGeneration(vehicle, "gps_mode3", 0f, vehicleGeneration);
            }
        }

        /// <summary>
        /// Clears per-route progress and mapping; the loaded key, revision and ownership capture
        /// are left for the callers to manage.
        /// </summary>
        private void ResetGpsRuntimeState()
        {
            gpsHofStopMap = GpsHofStopMap.Empty;
            gpsHofRouteIdentity = default;
            gpsHofRouteAvailable = false;
            gpsStationingActive = false;
            gpsTerminalStationingActive = false;
            gpsTerminalDeparturePending = false;
            gpsDeviationReleasePending = false;
            gpsTerminalCycle = 0;
            gpsTerminalSourceTrip = 0;
            gpsDesiredStopIndex = -1;
            gpsMissingRouteSamples = 0;
            InvalidateGpsStopRefreshConfirmation();
        }

        /// <summary>
        /// A -1 index never equals a desired stop, because QueueGpsStopRefreshIfNeeded only runs
        /// for indexes 0 or higher, so the next call queues a refresh.
        /// </summary>
        private void InvalidateGpsStopRefreshConfirmation()
        {
            Volatile.Write(ref gpsLastSuccessfullyRefreshedRouteEpoch, -1L);
            Volatile.Write(ref gpsLastSuccessfullyRefreshedIndex, -1);
        }

        // Treat IBIS_busstop as the driver's manual stop choice.
        private bool TryAdoptManualGpsStop(OmsiRoadVehicleInst vehicle, int vehicleGeneration, out bool announcementDeparture)
        {
            // Returns false, with no state changed, unless the controller accepts a driver-chosen
            // stop that differs from the current one.
            announcementDeparture = false;
            var authoritativeStop = gpsDesiredStopIndex;
            if (!gpsRouteActive || authoritativeStop < 0)
            {
                return false;
            }

            // The epoch is read before the controller call, so the confirmation written below
            // belongs to that epoch; an epoch change in between makes the confirmation miss and
            // the refresh repeats.
            var observedVisualEpoch = Volatile.Read(ref gpsRouteEpoch);
            int manualHofStop;
            float wasStopping;
            try
            {
                manualHofStop = (int)MathF.Round(vehicle.GetVariable("IBIS_busstop"));
                wasStopping = vehicle.GetVariable("st_aktiv");
            }
            catch
            {
                // If the vehicle cannot be read, the current stop stays in place.
                return false;
            }

            // An unmapped HOF stop, or the stop already in use, leaves everything unchanged.
            if (!gpsHofStopMap.TryHofToGps(manualHofStop, out var manualStop) || manualStop == authoritativeStop)
            {
                return false;
            }

            // The policy decides from both stops and the st_aktiv value whether this is a
            // departure from the current stop or a jump to another stop.
            var sequentialDeparture = GpsManualHandoffPolicy.IsSequentialDeparture(authoritativeStop, manualStop, wasStopping);
            if (!(sequentialDeparture
                ? gpsAnnouncementController.TryDepartCurrentStopManually(
                    vehicleGeneration,
                    gpsLoadedRouteKey,
                    authoritativeStop,
                    manualStop)
                : gpsAnnouncementController.TrySelectStopManually(
                    vehicleGeneration,
                    gpsLoadedRouteKey,
                    manualStop)))
            {
                return false;
            }

            // After adoption, the vehicle is no longer stationed anywhere, and the departure
            // variables are written for it.
            gpsDesiredStopIndex = manualStop;
            gpsStationingActive = false;
            gpsTerminalStationingActive = false;
            gpsTerminalDeparturePending = false;
            ApplyGpsDepartureState(vehicle, vehicleGeneration);
            // The chosen stop is recorded as already refreshed in this epoch, so no refresh
            // request is queued for the stop the vehicle already shows.
            Volatile.Write(ref gpsLastSuccessfullyRefreshedIndex, manualStop);
            Volatile.Write(ref gpsLastSuccessfullyRefreshedRouteEpoch, observedVisualEpoch);
            announcementStateLatch.Reset();
            // Tells the caller whether the change was a sequential departure rather than a direct
            // selection.
            announcementDeparture = sequentialDeparture;
            return true;
        }

        // The driver may arrive visually/manually ahead of Valnerel's delayed reset-window sync.
        // Adopt only engine-visible arrival, or select a newly indicated stop and arrive exactly once.
        private bool TryAdoptManualGpsArrival(
            OmsiRoadVehicleInst vehicle,
            int vehicleGeneration,
            bool scheduleValid,
            OmsiScheduleKey scheduleKey,
            bool terminalScriptAvailable)
        {
            // Applies only while a route is active and a stop is desired but the route is not
            // already stationed.
            var stop = gpsDesiredStopIndex;
            if (!gpsRouteActive || gpsStationingActive || stop < 0)
            {
                return false;
            }

            float isArrived;
            int manualHofStop;
            try
            {
                isArrived = vehicle.GetVariable("st_aktiv");
                manualHofStop = (int)MathF.Round(vehicle.GetVariable("IBIS_busstop"));
            }
            catch
            {
                return false;
            }

            // Only an arrival the engine itself shows, with st_aktiv above 0.5, is adopted.
            if (isArrived <= 0.5f)
            {
                return false;
            }

            // An unmapped HOF stop keeps the current desired stop, and that stop is the one
            // arrived at.
            var manualStop = stop;
            if (gpsHofStopMap.TryHofToGps(manualHofStop, out var mappedManualStop))
            {
                manualStop = mappedManualStop;
            }
            if (manualStop != stop)
            {
                // Selection is tried first; if it is refused, the stop is resumed as not yet
                // arrived.
                if (!gpsAnnouncementController.TrySelectStopManually(vehicleGeneration, gpsLoadedRouteKey, manualStop)
                    && !gpsAnnouncementController.TryResumeStop(vehicleGeneration, gpsLoadedRouteKey, manualStop, false))
                {
                    return false;
                }

                gpsDesiredStopIndex = manualStop;
                stop = manualStop;
                // A new stop needs a new refresh, so the confirmation is invalidated.
                InvalidateGpsStopRefreshConfirmation();
            }

            if (!gpsAnnouncementController.TryArriveCurrentStopManually(
                    vehicleGeneration,
                    gpsLoadedRouteKey,
                    stop,
                    out var isTerminal))
            {
                // The visual observer can already be ahead of this route session. Once
                // the route controller is idle, the engine's arrival state plus our
                // desired stop is sufficient to recreate the arrival once.
                if (!gpsAnnouncementController.TryResumeStop(vehicleGeneration, gpsLoadedRouteKey, stop, false)
                    || !gpsAnnouncementController.TryArriveCurrentStopManually(
                        vehicleGeneration,
                        gpsLoadedRouteKey,
                        stop,
                        out isTerminal))
                {
                    return false;
                }
            }

            // Whether this is a terminal stop comes from the controller's arrival call, not from
            // the route definition.
            gpsStationingActive = true;
            gpsTerminalStationingActive = isTerminal;
            gpsTerminalDeparturePending = false;
            ApplyGpsArrivalState(vehicle, vehicleGeneration, isTerminal, scheduleValid, scheduleKey, terminalScriptAvailable);
            announcementStateLatch.Reset();
            return true;
        }

        /// <summary>
        /// Called repeatedly while the route holds the vehicle. The first call for a generation
        /// captures the values to restore, and every call rewrites the authority variables and may
        /// queue a stop refresh.
        /// </summary>
        private void MaintainGpsOwnership(
            OmsiRoadVehicleInst vehicle,
            int vehicleGeneration,
            bool terminalScriptAvailable,
            GpsTelemetryActions actions)
        {
            // Capture happens once per vehicle generation, so a recreated vehicle gets its own
            // original values.
            if (!gpsOwnershipCaptured || gpsOwnershipGeneration != vehicleGeneration)
            {
                gpsOwnershipGeneration = vehicleGeneration;
                var capturedCorrection = GetOptionalVehicleVariable(vehicle, "IBIS_korekta_numeru_przystanku", 0f);
                // If the correction already holds this class's sentinel or the terminal state is
                // 4, the current values do not belong to the vehicle, so 0 is stored as the
                // original to restore.
                var phaseFourOwnsCorrection =
                    capturedCorrection <= -999f
                    || (int)GetOptionalVehicleVariable(vehicle, "Valnerel_terminal_state", 0f) == 4;
                gpsOriginalStopCorrection = phaseFourOwnsCorrection ? 0f : capturedCorrection;
                // Recording whether gps_mode3 exists keeps release from writing a variable the
                // vehicle lacks.
                gpsMode3Available = TryGetOptionalVehicleVariable(vehicle, "gps_mode3", out gpsOriginalMode3);
                if (phaseFourOwnsCorrection)
                {
                    gpsOriginalMode3 = 0f;
                }

                // On capture, a pending release is assumed exactly when state 4 already has its
                // deviation hold set.
                gpsDeviationReleasePending =
                    (int)GetOptionalVehicleVariable(vehicle, "Valnerel_terminal_state", 0f) == 4
                    && GetOptionalVehicleVariable(vehicle, "Valnerel_terminal_deviation_hold", 0f) > 0.5f;
                gpsOwnershipCaptured = true;
            }

            // The -1000 sentinel is rewritten on every call; the checks for -999 or below
            // recognise it.
            TrySetOptionalVehicleVariableForGeneration(vehicle, "IBIS_korekta_numeru_przystanku", -1000f, vehicleGeneration);
            TrySetOptionalVehicleVariableForGeneration(vehicle, "Valnerel_GpsAuthority", 1f, vehicleGeneration);
            if (gpsMode3Available)
            {
                SetVehicleVariableIfObservedDifferent(vehicle, "gps_mode3", 1f, vehicleGeneration);
            }
            // While stationed, the arrival flags are forced back to 1 whenever the vehicle's
            // scripts change them.
            if (gpsStationingActive)
            {
                SetVehicleVariableIfObservedDifferent(vehicle, "st_aktiv", 1f, vehicleGeneration);
                SetVehicleVariableIfObservedDifferent(vehicle, "vzastavce", 1f, vehicleGeneration);
                SetVehicleVariableIfObservedDifferent(vehicle, "gpsodhlaseno", 1f, vehicleGeneration);
            }

            if (terminalScriptAvailable)
            {
                var terminalState = (int)GetOptionalVehicleVariable(vehicle, "Valnerel_terminal_state", 0f);
                // The state is forced to 4 unless terminal stationing, a pending terminal
                // departure, or state 3 is in effect.
                if (!gpsTerminalStationingActive && !gpsTerminalDeparturePending && terminalState != 3)
                {
                    SetVehicleVariableIfObservedDifferent(vehicle, "Valnerel_terminal_state", 4f, vehicleGeneration);
                }

                // The at-station flag mirrors the two terminal flags: 1 if either is set,
                // otherwise 0.
                SetVehicleVariableIfObservedDifferent(vehicle, "Valnerel_terminal_at_station",
                    gpsTerminalStationingActive || gpsTerminalDeparturePending ? 1f : 0f, vehicleGeneration);
                // terminalState was read before the write above, so a state just forced to 4 has
                // its holds cleared on the following call, not this one.
                if (terminalState == 4
                    && !gpsDeviationReleasePending
                    && !gpsTerminalStationingActive
                    && !gpsTerminalDeparturePending)
                {
                    SetVehicleVariableIfObservedDifferent(vehicle, "Valnerel_terminal_deviation_hold", 0f, vehicleGeneration);
                    SetVehicleVariableIfObservedDifferent(vehicle, "Valnerel_terminal_stop_hold", 0f, vehicleGeneration);
                    SetVehicleVariableIfObservedDifferent(vehicle, "Valnerel_terminal_source_valid", 0f, vehicleGeneration);
                }
            }

            if (gpsDesiredStopIndex >= 0)
            {
                // A refresh is considered only for a valid desired stop, and that method decides
                // whether one is due.
                QueueGpsStopRefreshIfNeeded(vehicle, vehicleGeneration, gpsDesiredStopIndex, actions);
            }
        }

        /// <summary>
        /// Restores the values captured by MaintainGpsOwnership and clears the route's latches,
        /// then forgets the capture.
        /// </summary>
        private void ReleaseGpsOwnership(OmsiRoadVehicleInst vehicle, int vehicleGeneration)
        {
            // With no capture for this generation, nothing is restored; only the capture flags are
            // reset.
            if (!gpsOwnershipCaptured || gpsOwnershipGeneration != vehicleGeneration)
            {
                gpsOwnershipCaptured = false;
                gpsOwnershipGeneration = -1;
                return;
            }

            try
            {
                // The correction and gps_mode3 get their captured originals back, which are 0 when
                // state 4 or the sentinel was present at capture.
                TrySetOptionalVehicleVariableForGeneration(vehicle, "IBIS_korekta_numeru_przystanku", gpsOriginalStopCorrection, vehicleGeneration);
                if (gpsMode3Available)
                {
                    SetVehicleVariableForGeneration(vehicle, "gps_mode3", gpsOriginalMode3, vehicleGeneration);
                }
                SetVehicleVariableForGeneration(vehicle, "gpsodhlaseno", 0f, vehicleGeneration);
                TrySetOptionalVehicleVariableForGeneration(vehicle, "Valnerel_GpsAuthority", 0f, vehicleGeneration);

                // Route release clears both the manual and vyhlaseno latches.
                SetVehicleVariableForGeneration(vehicle, "manual", 0f, vehicleGeneration);
                SetVehicleVariableForGeneration(vehicle, "vyhlaseno", 0f, vehicleGeneration);

                // Release Phase 4's deviation hold and terminal state.
                if ((int)GetOptionalVehicleVariable(vehicle, "Valnerel_terminal_state", 0f) == 4)
                {
                    // Only state 4 has its holds, source flag and state reset, all to 0.
                    SetVehicleVariableForGeneration(vehicle, "Valnerel_terminal_deviation_hold", 0f, vehicleGeneration);
                    SetVehicleVariableForGeneration(vehicle, "Valnerel_terminal_stop_hold", 0f, vehicleGeneration);
                    SetVehicleVariableForGeneration(vehicle, "Valnerel_terminal_source_valid", 0f, vehicleGeneration);
                    SetVehicleVariableForGeneration(vehicle, "Valnerel_terminal_state", 0f, vehicleGeneration);
                }
            }
            catch (Exception)
            {
                // A recreated vehicle object makes the captured generation stale.
                // Drop the reference instead of writing to the new vehicle.
            }
            finally
            {
                // The finally block drops the capture even when a write throws, so the next
                // MaintainGpsOwnership captures afresh.
                gpsOwnershipCaptured = false;
                gpsOwnershipGeneration = -1;
                gpsMode3Available = false;
            }
        }

        /// <summary>
        /// Queues at most one stop refresh in the caller's actions, and only when the vehicle does
        /// not already show the desired stop for the current epoch.
        /// </summary>
        private void QueueGpsStopRefreshIfNeeded(
            OmsiRoadVehicleInst vehicle,
            int vehicleGeneration,
            int desiredStopIndex,
            GpsTelemetryActions actions)
        {
            // Needs the GPS-to-HOF mapping and a refresh target captured from the vehicle for the
            // current HOF route identity.
            if (desiredStopIndex < 0
                || !gpsHofStopMap.TryGpsToHof(desiredStopIndex, out var hofStopIndex)
                || !OmsiHookHandler.TryCaptureGpsStopRefreshTarget(vehicle, gpsHofRouteIdentity, hofStopIndex, out var refreshTarget))
            {
                return;
            }

            var visualFlow = Volatile.Read(ref gpsRouteEpoch);
            // No request is made when this epoch and stop were confirmed and the vehicle still
            // shows the target.
            if (Volatile.Read(ref gpsLastSuccessfullyRefreshedRouteEpoch) == visualFlow
                && Volatile.Read(ref gpsLastSuccessfullyRefreshedIndex) == desiredStopIndex
                && OmsiHookHandler.IsGpsStopRefreshCurrent(vehicle, refreshTarget))
            {
                return;
            }

            uint idCode;
            try
            {
                // Reading the ID can fail on a vehicle that has gone away; in that case nothing is
                // queued.
                idCode = vehicle.IDCode;
            }
            catch
            {
                return; // Never fall back to the generation as an object ID.
            }

            // A zero ID yields no request.
            if (idCode != 0)
            {
                // The request carries both the handler's active vehicle generation and the
                // caller's generation, along with the epoch and route key at queue time.
                var visualRequestVehicleGeneration = omsiHandler.ActiveVehicleGeneration;
                actions.StopRefresh = new GpsStopRefreshRequest(
                    vehicle,
                    idCode,
                    visualRequestVehicleGeneration,
                    vehicleGeneration,
                    visualFlow,
                    gpsLoadedRouteKey,
                    desiredStopIndex,
                    refreshTarget);
            }
        }

        /// <summary>
        /// Writes the vehicle variables for being at a stop, and at a terminal with the terminal
        /// script present, it also starts a new terminal cycle.
        /// </summary>
        private void ApplyGpsArrivalState(
            OmsiRoadVehicleInst vehicle,
            int vehicleGeneration,
            bool isTerminal,
            bool scheduleValid,
            OmsiScheduleKey scheduleKey,
            bool terminalScriptAvailable)
        {
            SetVehicleVariableForGeneration(vehicle, "st_aktiv", 1f, vehicleGeneration);
            SetVehicleVariableForGeneration(vehicle, "vzastavce", 1f, vehicleGeneration);
            SetVehicleVariableForGeneration(vehicle, "gpsodhlaseno", 1f, vehicleGeneration);
            SetVehicleVariableForGeneration(vehicle, "vyhlaseno", 0f, vehicleGeneration);
            SetVehicleVariableForGeneration(vehicle, "vyhlaseno1", 0f, vehicleGeneration);
            SetVehicleVariableForGeneration(vehicle, "hlaseni", 0f, vehicleGeneration);
            SetVehicleVariableForGeneration(vehicle, "hlaseni_cas", 0f, vehicleGeneration);
            SetVehicleVariableForGeneration(vehicle, "manual", 1f, vehicleGeneration);
            SetVehicleVariableForGeneration(vehicle, "gong", 0f, vehicleGeneration);
            SetVehicleVariableForGeneration(vehicle, "signalizace", 0f, vehicleGeneration);
            SetVehicleVariableForGeneration(vehicle, "aktivujtepryc", 0f, vehicleGeneration);

            // The terminal block runs only when both the stop is terminal and the terminal script
            // is available.
            if (isTerminal && terminalScriptAvailable)
            {
                var currentCycle = (int)GetOptionalVehicleVariable(vehicle, "Valnerel_terminal_cycle", 0f);
                // A negative cycle counts as 0, so -3 becomes 1 and 5 becomes 6; checked makes an
                // int overflow throw instead of wrapping.
                gpsTerminalCycle = checked(Math.Max(0, currentCycle) + 1);
                gpsTerminalSourceTrip = (int)vehicle.GetVariable("spoj");
                gpsDeviationReleasePending = false;

                SetVehicleVariableForGeneration(vehicle, "Valnerel_terminal_cycle", gpsTerminalCycle, vehicleGeneration);
                SetVehicleVariableForGeneration(vehicle, "Valnerel_terminal_state", 1f, vehicleGeneration);
                SetVehicleVariableForGeneration(vehicle, "Valnerel_terminal_arrival_timer", 0f, vehicleGeneration);
                SetVehicleVariableForGeneration(vehicle, "Valnerel_terminal_departure_timer", 0f, vehicleGeneration);
                SetVehicleVariableForGeneration(vehicle, "Valnerel_terminal_at_station", 1f, vehicleGeneration);
                SetVehicleVariableForGeneration(vehicle, "Valnerel_terminal_deviation_hold", 1f, vehicleGeneration);
                // The schedule key is written even when invalid; the valid flag records 1 or 0
                // beside it.
                SetVehicleVariableForGeneration(vehicle, "Valnerel_terminal_source_valid", scheduleValid ? 1f : 0f, vehicleGeneration);
                SetVehicleVariableForGeneration(vehicle, "Valnerel_terminal_source_start_day", scheduleKey.StartDay, vehicleGeneration);
                SetVehicleVariableForGeneration(vehicle, "Valnerel_terminal_source_line", scheduleKey.Line, vehicleGeneration);
                SetVehicleVariableForGeneration(vehicle, "Valnerel_terminal_source_tour", scheduleKey.Tour, vehicleGeneration);
                SetVehicleVariableForGeneration(vehicle, "Valnerel_terminal_source_entry", scheduleKey.TourEntry, vehicleGeneration);
                SetVehicleVariableForGeneration(vehicle, "Valnerel_terminal_source_trip", scheduleKey.Trip, vehicleGeneration);
                SetVehicleVariableForGeneration(vehicle, "konecna6", 1f, vehicleGeneration);
                SetVehicleVariableForGeneration(vehicle, "konecna5", 1f, vehicleGeneration);
                SetVehicleVariableForGeneration(vehicle, "pbuse_visible", 1f, vehicleGeneration);
                SetVehicleVariableForGeneration(vehicle, "dalsispoj", 1f, vehicleGeneration);
                SetVehicleVariableForGeneration(vehicle, "nastaveno", 0f, vehicleGeneration);
                SetVehicleVariableForGeneration(vehicle, "nastavlinku", 0f, vehicleGeneration);
                SetVehicleVariableForGeneration(vehicle, "na_konecne", 0f, vehicleGeneration);
                SetVehicleVariableForGeneration(vehicle, "konecna_povolena", 0f, vehicleGeneration);
            }
        }

        /// <summary>
        /// Writes 0 to the same announcement variables that the arrival method sets. The terminal
        /// variables and the last two arrival variables are not touched.
        /// </summary>
        private void ApplyGpsDepartureState(OmsiRoadVehicleInst vehicle, int vehicleGeneration)
        {
            SetVehicleVariableForGeneration(vehicle, "st_aktiv", 0f, vehicleGeneration);
            SetVehicleVariableForGeneration(vehicle, "vzastavce", 0f, vehicleGeneration);
            SetVehicleVariableForGeneration(vehicle, "gpsodhlaseno", 0f, vehicleGeneration);
            SetVehicleVariableForGeneration(vehicle, "vyhlaseno", 0f, vehicleGeneration);
            SetVehicleVariableForGeneration(vehicle, "vyhlaseno1", 0f, vehicleGeneration);
            SetVehicleVariableForGeneration(vehicle, "hlaseni", 0f, vehicleGeneration);
            SetVehicleVariableForGeneration(vehicle, "hlaseni_cas", 0f, vehicleGeneration);
            SetVehicleVariableForGeneration(vehicle, "manual", 0f, vehicleGeneration);
            SetVehicleVariableForGeneration(vehicle, "gong", 0f, vehicleGeneration);
        }
    }
}
