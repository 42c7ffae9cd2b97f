/*
 * Decides what happens to a wheelchair rider whose scheduled vehicle may have moved past the stop
 * the rider was waiting at, and retires the game-side humans once that ride can no longer happen.
 * ResolveAbandonedWheelchairCompositeAsync handles two occupant modes. In the integrated model,
 * the rider presentation is cancelled through a remote call. In the composite mode, a human and a
 * separate chair are used, and the handler must own the composite session before cancelling it.
 * Both paths compare the vehicle's current schedule key, route identity and next stop with the
 * values stored on the target, and report NowOnboard, StillValid or Retired; otherwise they return
 * the caller's outcome unchanged. Successful retirement resets the shared plan-grace state and
 * scan backoffs.
 */
using OmsiHook;
using System.Text.Json;
using RalmeTo.Services;

#pragma warning disable CA1416, CS0649, CS1591, CS8618

namespace RalmeTo
{
    public partial class OmsiHookHandler : IDisposable
    {
        /// <summary>
        /// Returns true with nothing done when replacement is null. An owned prepare lease must be
        /// cancelled first; if that cancel fails after its retries, the human is not retired and
        /// false is returned.
        /// </summary>
        private async Task<bool> TryRetireReplacementHumanAsync(
            OmsiHumanBeingInst replacement,
            WheelchairCompositePrepareLease prepareLease,
            int replacementAddress,
            uint replacementIdCode,
            int replacementHumanIndex)
        {
            if (replacement is null)
            {
                return true;
            }

            if (prepareLease != null && prepareLease.IsOwned &&
                !await TryCancelOwnedWheelchairCompositePrepareWithRetriesAsync(prepareLease).ConfigureAwait(false))
            {
                return false;
            }

            return TryRetireExactHuman(replacement, replacementAddress, replacementIdCode, replacementHumanIndex);
        }

        private async Task<WheelchairAbandonedCompositeResult> ResolveAbandonedWheelchairCompositeAsync(
            WheelchairTargetContext target,
            WheelchairAbandonedCompositeResult outcome)
        {
            // These five locals are captured by RetireOwnedCompositeAsync, so it reads whatever
            // values they hold at the moment it is called, including the status re-read after a
            // cancel.
            WheelchairCompositeAttachedOwnership ownership;
            OmsiWheelchairCompositeStatus status;
            bool boundaryInvalid;
            bool planMatches;
            WheelchairRidePlanData plan;

            // Retires only while a session matching the target is held, the composite is Idle and
            // the boundary is invalid. The steps run in order and stop at the first failure:
            // restore cabin isolation, retire the human (index -1), then retire the chair. Steps
            // already done are not undone when a later one fails.
            async Task<bool> RetireOwnedCompositeAsync()
            {
                WheelchairCompositeAttachedOwnership currentOwnership = ownership;
                if (currentOwnership is null ||
                    !currentOwnership.Matches(in target) ||
                    status.Phase != OmsiWheelchairCompositePhase.Idle ||
                    !boundaryInvalid ||
                    !TryRestoreWheelchairCabinIsolation(target.CabinIsolation) ||
                    !TryRetireExactHuman(target.Human, target.HumanAddress, target.HumanIdCode, -1) ||
                    !TryRetireExactHuman(target.Chair, target.ChairAddress, target.ChairIdCode, target.ChairHumanIndex))
                {
                    return false;
                }

                // Failing to remove the matching plan counts as failure only if a plan for the
                // same occupant is still stored. A plan that vanished or belongs to another
                // occupant lets retirement finish.
                if (planMatches &&
                    !wheelchairRidePlanStore.RemoveIfMatches(in plan) &&
                    wheelchairRidePlanStore.TryLoad(out WheelchairRidePlanData remainingPlan) == WheelchairRidePlanLookupResult.Found &&
                    DoesWheelchairRidePlanMatchTargetOccupantIdentity(in remainingPlan, in target))
                {
                    return false;
                }

                // The shared session is cleared only if it is still the same object as the
                // snapshot, so a different session stored meanwhile is kept.
                if (ReferenceEquals(ownedWheelchairCompositeSession, ownership))
                {
                    ownedWheelchairCompositeSession = null;
                }

                ResetWheelchairStalePlanGrace();
                ResetWheelchairSemanticPlanGrace();
                wheelchairStoredCompositeScanBackoff.Reset();
                wheelchairOrphanScanBackoff.Reset();
                await Task.CompletedTask;
                return true;
            }

            if (target.OccupantMode == WheelchairOccupantMode.IntegratedModel)
            {
                ulong pairNonce = target.PairNonce;
                // PairNonce is cast to uint for the remote calls below, so zero and values above
                // uint.MaxValue are rejected instead of truncated; for example, 0x1_0000_0001
                // would otherwise become 1.
                if (pairNonce > uint.MaxValue || pairNonce == 0 ||
                    !SupportsIntegratedWheelchairPresentation ||
                    !IsExpectedWheelchairTarget(in target) ||
                    wheelchairRidePlanStore.TryLoad(out WheelchairRidePlanData integratedPlan) != WheelchairRidePlanLookupResult.Found ||
                    !DoesWheelchairRidePlanMatchTargetOccupantIdentity(in integratedPlan, in target))
                {
                    return outcome;
                }

                // Boarding is checked before the boundary, so a rider already on the expected
                // vehicle is reported NowOnboard whatever the schedule says.
                if (IsWheelchairOnExpectedVehicle(in target))
                {
                    outcome = WheelchairAbandonedCompositeResult.NowOnboard;
                    return outcome;
                }

                // A Schedule_Active_var of 0.5 or below is treated as an inactive schedule, and
                // the outcome is left unchanged.
                if (!target.Vehicle.AI_Scheduled_Info_Valid ||
                    target.Vehicle.Schedule_Active_var <= 0.5f ||
                    !TryCaptureCurrentGpsHofRouteIdentity(target.Vehicle, out GpsHofRouteIdentity integratedRoute))
                {
                    return outcome;
                }

                var integratedScheduleKey = new OmsiScheduleKey(
                    target.Vehicle.AI_Scheduled_StartDay,
                    target.Vehicle.AI_Scheduled_Line,
                    target.Vehicle.AI_Scheduled_Tour,
                    target.Vehicle.AI_Scheduled_TourEntry,
                    target.Vehicle.AI_Scheduled_Trip);
                // When the schedule key, route, next stop id and next stop index all still equal
                // the stored values, the vehicle is still bound for the rider's stop.
                if (!(target.ScheduleKey != integratedScheduleKey) &&
                    !(target.RouteIdentity != integratedRoute) &&
                    target.StopIdCode == target.Vehicle.AI_Scheduled_NextBusstopIDCode &&
                    target.StopIndex == target.Vehicle.AI_Scheduled_NextBusstopIndex)
                {
                    outcome = WheelchairAbandonedCompositeResult.StillValid;
                    return outcome;
                }

                // The presentation is cancelled, then its status is read using the same nonce.
                // Retirement follows only if the presentation is no longer healthy and then needs
                // each step to succeed in order: isolation restored, human retired, plan removed.
                // No chair is retired on this path.
                await omsi.RemoteMethods.CancelWheelchairRiderPresentationV1(target.Human, (uint)target.PairNonce).ConfigureAwait(false);
                OmsiWheelchairRiderPresentationStatus presentationStatus =
                    await omsi.RemoteMethods.GetWheelchairRiderPresentationStatusV1((uint)target.PairNonce).ConfigureAwait(false);
                if (!presentationStatus.IsHealthy &&
                    TryRestoreWheelchairCabinIsolation(target.CabinIsolation) &&
                    TryRetireExactHuman(target.Human, target.HumanAddress, target.HumanIdCode, -1) &&
                    wheelchairRidePlanStore.RemoveIfMatches(in integratedPlan))
                {
                    ResetWheelchairStalePlanGrace();
                    ResetWheelchairSemanticPlanGrace();
                    wheelchairStoredCompositeScanBackoff.Reset();
                    outcome = WheelchairAbandonedCompositeResult.Retired;
                }

                return outcome;
            }

            // Composite mode needs a chair, a non-zero nonce, remote composite support, an active
            // schedule and a captured route; otherwise the outcome is returned unchanged.
            if (target.OccupantMode != WheelchairOccupantMode.Composite ||
                target.Chair is null ||
                target.PairNonce == 0 ||
                !omsi.RemoteMethods.SupportsWheelchairCompositeRpcV1 ||
                !target.Vehicle.AI_Scheduled_Info_Valid ||
                !(target.Vehicle.Schedule_Active_var > 0.5f) ||
                !TryCaptureCurrentGpsHofRouteIdentity(target.Vehicle, out GpsHofRouteIdentity route))
            {
                return outcome;
            }

            var scheduleKey = new OmsiScheduleKey(
                target.Vehicle.AI_Scheduled_StartDay,
                target.Vehicle.AI_Scheduled_Line,
                target.Vehicle.AI_Scheduled_Tour,
                target.Vehicle.AI_Scheduled_TourEntry,
                target.Vehicle.AI_Scheduled_Trip);
            // boundaryInvalid is the exact negation of the four-way StillValid test used elsewhere
            // in this method.
            boundaryInvalid = target.ScheduleKey != scheduleKey ||
                target.RouteIdentity != route ||
                target.StopIdCode != target.Vehicle.AI_Scheduled_NextBusstopIDCode ||
                target.StopIndex != target.Vehicle.AI_Scheduled_NextBusstopIndex;
            // The session, remote status and stored plan are snapshots taken before later awaits;
            // they are re-checked before any cancel.
            ownership = ownedWheelchairCompositeSession;
            status = await omsi.RemoteMethods.GetWheelchairCompositeStatus().ConfigureAwait(false);
            WheelchairRidePlanLookupResult planLookup = wheelchairRidePlanStore.TryLoad(out plan);
            planMatches = planLookup == WheelchairRidePlanLookupResult.Found &&
                DoesWheelchairRidePlanMatchTargetOccupantIdentity(in plan, in target);

            // A session already held for this target while the composite is Idle goes straight to
            // retirement, skipping the expected-target checks. The method returns here whether or
            // not retirement succeeds.
            if ((ownership?.Matches(in target) ?? false) && status.Phase == OmsiWheelchairCompositePhase.Idle)
            {
                if (await RetireOwnedCompositeAsync().ConfigureAwait(false))
                {
                    outcome = WheelchairAbandonedCompositeResult.Retired;
                }

                return outcome;
            }

            // Target, composite and plan must all still match before this method acts on a
            // composite it does not yet own.
            if (!(IsExpectedWheelchairTarget(in target) && IsExpectedWheelchairComposite(in target) && planMatches))
            {
                return outcome;
            }

            if (IsWheelchairOnExpectedVehicle(in target))
            {
                outcome = WheelchairAbandonedCompositeResult.NowOnboard;
                return outcome;
            }

            if (!boundaryInvalid)
            {
                outcome = WheelchairAbandonedCompositeResult.StillValid;
                return outcome;
            }

            // Taking ownership requires the human to be seated, in plain passenger mode and
            // assigned to this vehicle's train, and the chair to pass the detached check. Any
            // failure returns without ownership.
            if (ownership is null || !ownership.Matches(in target))
            {
                if (target.Human.SeatNrBus < 0 ||
                    target.Human.AIModeEx != 0 ||
                    target.Human.AIMode != OmsiHumanAIMode.Passenger ||
                    !IsHumanAssignedToVehicleTrain(target.Human, target.Vehicle, target.VehicleIdCode, target.VehicleAddress) ||
                    !IsSafeDetachedCompositeChair(target.Chair) ||
                    !await TryAcquireExactCompositeRetirementOwnershipAsync(target).ConfigureAwait(false))
                {
                    return outcome;
                }

                RememberAttachedWheelchairComposite(in target);
                // Ownership is re-read from the field that RememberAttachedWheelchairComposite has
                // just updated.
                ownership = ownedWheelchairCompositeSession;
            }

            // Everything is re-validated after the awaits above. The plan must still equal the
            // snapshot, the rider must still be off the vehicle, and the schedule must still be
            // active.
            WheelchairCompositeAttachedOwnership acquiredOwnership = ownership;
            if (acquiredOwnership is null ||
                !acquiredOwnership.Matches(in target) ||
                !IsExpectedWheelchairTarget(in target) ||
                !IsExpectedWheelchairComposite(in target) ||
                wheelchairRidePlanStore.TryLoad(out WheelchairRidePlanData currentPlan) != WheelchairRidePlanLookupResult.Found ||
                !currentPlan.Equals(plan) ||
                IsWheelchairOnExpectedVehicle(in target) ||
                !target.Vehicle.AI_Scheduled_Info_Valid ||
                !(target.Vehicle.Schedule_Active_var > 0.5f) ||
                !TryCaptureCurrentGpsHofRouteIdentity(target.Vehicle, out GpsHofRouteIdentity currentRoute))
            {
                return outcome;
            }

            var currentScheduleKey = new OmsiScheduleKey(
                target.Vehicle.AI_Scheduled_StartDay,
                target.Vehicle.AI_Scheduled_Line,
                target.Vehicle.AI_Scheduled_Tour,
                target.Vehicle.AI_Scheduled_TourEntry,
                target.Vehicle.AI_Scheduled_Trip);
            // If the boundary has become valid again, StillValid is reported without cancelling,
            // and ownership stays held.
            if (!(target.ScheduleKey != currentScheduleKey) &&
                !(target.RouteIdentity != currentRoute) &&
                target.StopIdCode == target.Vehicle.AI_Scheduled_NextBusstopIDCode &&
                target.StopIndex == target.Vehicle.AI_Scheduled_NextBusstopIndex)
            {
                outcome = WheelchairAbandonedCompositeResult.StillValid;
                return outcome;
            }

            // A failed cancel returns the unchanged outcome while ownership stays held.
            if (!IsSuccessfulWheelchairCompositeCancel(await TryInvokeWheelchairCompositeCancelAsync().ConfigureAwait(false)))
            {
                return outcome;
            }

            // Status is refreshed so that RetireOwnedCompositeAsync sees the phase after the
            // cancel. Retirement is attempted only if the phase is Idle.
            status = await omsi.RemoteMethods.GetWheelchairCompositeStatus().ConfigureAwait(false);
            if (status.Phase == OmsiWheelchairCompositePhase.Idle && await RetireOwnedCompositeAsync().ConfigureAwait(false))
            {
                outcome = WheelchairAbandonedCompositeResult.Retired;
            }

            return outcome;
        }

        /// <summary>
        /// A zero timeout means the gate is never waited for: if it is already held, the method
        /// returns without disabling anything. A null bridge is skipped, and the gate is released
        /// even if Disable throws.
        /// </summary>
        private async Task ReleaseInGamePanelTextureIfOwnedAsync(CancellationToken cancellationToken)
        {
            if (!await inGamePanelTextureGate.WaitAsync(0, cancellationToken).ConfigureAwait(false))
            {
                return;
            }

            try
            {
                inGamePanelTextureBridge?.Disable();
            }
            finally
            {
                inGamePanelTextureGate.Release();
            }
        }
    }
}
