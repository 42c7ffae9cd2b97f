/*
 * Makes one attempt to bring back the wheelchair presentation for target. recovery stays null when
 * a precondition fails or the attempt is abandoned, and otherwise holds the updated context and
 * whether it is ready. Integrated-model targets are rebound directly once support, target and
 * stored plan are confirmed. Composite targets try three ways in order: rebinding the chair
 * already attached, a scan limited by the backoff that finds the chair human by its stored exact
 * identity, and, when the remote composite phase is None, LostChair or Detached, replacing the
 * missing chair.
 */
using System;
using System.Threading.Tasks;
using OmsiHook;
using RalmeTo.Services;

namespace RalmeTo
{
    public partial class OmsiHookHandler
    {
        private sealed class df
        {
            public WheelchairTargetContext target;

            public OmsiHookHandler bbc;

            /// <summary>
            /// Null means nothing was attempted or the attempt was abandoned; a value with a false
            /// ready flag means an attempt ran but the pair is not ready.
            /// </summary>
            public WheelchairCompositeRecoveryResult? recovery;

            internal async Task bbd()
            {
                if (target.OccupantMode == WheelchairOccupantMode.IntegratedModel)
                {
                    // Every condition must hold: support on the hook side, the target still
                    // expected, a Found stored plan matching the occupant's identity, and a human
                    // whose file is the stored rider path.
                    if (!bbc.SupportsIntegratedWheelchairPresentation || !bbc.IsExpectedWheelchairTarget(target) ||
                        bbc.wheelchairRidePlanStore.TryLoad(out WheelchairRidePlanData integratedPlan) !=
                        WheelchairRidePlanLookupResult.Found ||
                        !DoesWheelchairRidePlanMatchTargetOccupantIdentity(integratedPlan, target) ||
                        !IsHumanFile(target.Human, integratedPlan.RiderHumanPath))
                    {
                        return;
                    }

                    bool bound = await bbc
                        .BindWheelchairIntegratedPresentationCoreAsync(target.Human,
                            target.HumanAddress, target.HumanIdCode,
                            target.RiderHumanPath, target.PairNonce, target.Profile).ConfigureAwait(false);
                    WheelchairTargetContext integrated = target;
                    // The two flags are set from the one bind result: true gives pose ready and no
                    // binding needed, and false gives the reverse.
                    integrated.CompositeNeedsBinding = !bound;
                    integrated.CompositePoseReady = bound;
                    recovery = new WheelchairCompositeRecoveryResult(integrated, bound);
                    return;
                }

                // The composite path needs the same plan and identity matches as the integrated
                // path, plus support for the composite remote calls.
                if (target.OccupantMode != WheelchairOccupantMode.Composite ||
                    !bbc.omsi.RemoteMethods.SupportsWheelchairCompositeRpcV1 ||
                    !bbc.IsExpectedWheelchairTarget(target) ||
                    bbc.wheelchairRidePlanStore.TryLoad(out WheelchairRidePlanData plan) !=
                    WheelchairRidePlanLookupResult.Found ||
                    !DoesWheelchairRidePlanMatchTargetOccupantIdentity(plan, target) ||
                    !IsHumanFile(target.Human, plan.RiderHumanPath))
                {
                    return;
                }

                // The backoff key combines vehicle generation, vehicle ID and pair nonce, so each
                // pairing on each vehicle instance is throttled separately.
                WheelchairGlobalScanKey scanKey = new WheelchairGlobalScanKey(
                    target.HookVehicleGeneration, target.VehicleIdCode,
                    target.PairNonce);
                OmsiHumanBeingInst attachedChair = target.Chair;
                // An already attached chair is rebound first; whatever the outcome, this branch
                // returns, so a failed rebind does not fall through to the scan.
                if (bbc.IsExpectedWheelchairComposite(target) && attachedChair != null)
                {
                    WheelchairTargetContext attached = target;
                    attached.CompositeNeedsBinding = false;
                    attached.CompositePoseReady = false;
                    if (await bbc.BindWheelchairCompositeCoreAsync(attached.Human,
                            attachedChair, attached.Profile).ConfigureAwait(false))
                    {
                        attached.CompositePoseReady = true;
                        // Ready needs the bind, the chair presentation restore and the
                        // recovered-composite check all to succeed; only then is the scan backoff
                        // reset.
                        if (bbc.TryRestoreWheelchairCompositeChairPresentation(attached) &&
                            bbc.IsRecoveredWheelchairComposite(attached))
                        {
                            bbc.wheelchairCompositeVisualScanBackoff.Reset();
                            recovery = new WheelchairCompositeRecoveryResult(attached, true);
                            return;
                        }
                    }

                    WheelchairTargetContext notAttached = target;
                    notAttached.CompositePoseReady = false;
                    recovery = new WheelchairCompositeRecoveryResult(notAttached, false);
                    return;
                }

                // When the backoff refuses a scan, the result is reported as not ready without
                // scanning, so the caller can try again later.
                if (!bbc.wheelchairCompositeVisualScanBackoff.TryBegin(scanKey))
                {
                    WheelchairTargetContext deferred = target;
                    deferred.CompositePoseReady = false;
                    recovery = new WheelchairCompositeRecoveryResult(deferred, false);
                    return;
                }

                // The chair is looked up by the ID code and human path stored in the plan, not by
                // the target's chair reference.
                if (bbc.TryFindHumanByExactIdentity(plan.ChairIdCode, -1, plan.ChairHumanPath,
                        out OmsiHumanBeingInst occludedChair, out int chairAddress, int.MaxValue))
                {
                    int chairIndex;
                    // An exception while reading HBIndex, or a negative index, abandons the
                    // attempt and leaves recovery null.
                    try
                    {
                        chairIndex = occludedChair.HBIndex;
                    }
                    catch
                    {
                        return;
                    }
                    if (chairIndex < 0)
                    {
                        return;
                    }

                    WheelchairTargetContext recovered = target;
                    recovered.Chair = occludedChair;
                    recovered.ChairAddress = chairAddress;
                    recovered.ChairHumanIndex = chairIndex;
                    recovered.CompositeNeedsBinding = false;
                    recovered.CompositePoseReady = false;
                    if (await bbc.BindWheelchairCompositeCoreAsync(recovered.Human,
                            occludedChair, recovered.Profile).ConfigureAwait(false))
                    {
                        recovered.CompositePoseReady = true;
                        if (bbc.TryRestoreWheelchairCompositeChairPresentation(recovered) &&
                            bbc.IsRecoveredWheelchairComposite(recovered))
                        {
                            // The stored plan is refreshed with the chair's current index and a
                            // new capture time, so the next lookup matches the chair as it now
                            // stands.
                            WheelchairRidePlanData refreshedPlan = plan;
                            refreshedPlan.ChairHumanIndex = chairIndex;
                            refreshedPlan.CapturedAtUtc = DateTimeOffset.UtcNow;
                            bbc.TryPersistWheelchairCompositeRecovery(recovered.Human, refreshedPlan);
                            bbc.wheelchairCompositeVisualScanBackoff.Reset();
                            recovery = new WheelchairCompositeRecoveryResult(recovered, true);
                            return;
                        }
                    }

                    WheelchairTargetContext notReady = recovered;
                    notReady.CompositePoseReady = false;
                    recovery = new WheelchairCompositeRecoveryResult(notReady, false);
                    return;
                }

                // The remote status is queried only when the scan did not find the chair; any
                // phase other than None, LostChair or Detached means the composite is busy, so
                // nothing is replaced.
                OmsiWheelchairCompositeStatus status =
                    await bbc.omsi.RemoteMethods.GetWheelchairCompositeStatus().ConfigureAwait(false);
                if (status.Phase is not (OmsiWheelchairCompositePhase.None or
                    OmsiWheelchairCompositePhase.LostChair or OmsiWheelchairCompositePhase.Detached))
                {
                    return;
                }

                recovery = await bbc.TryReplaceMissingWheelchairCompositeChairAsync(target, plan).ConfigureAwait(false);
                // The backoff is reset only for a ready replacement, so failed replacements are
                // still throttled.
                if (recovery.HasValue && recovery.GetValueOrDefault().IsReady)
                {
                    bbc.wheelchairCompositeVisualScanBackoff.Reset();
                }
            }
        }
    }
}
