/*
 * Manages the wheelchair chair humans that the handler places in the simulator. The first method
 * checks the cached census of unclaimed chairs against live object identity (address, IDCode,
 * HBIndex). If anything has shifted, it runs one marked-chair cleanup pass and throws. Otherwise
 * it keeps at most one live chair at the requested stop, retires every other candidate, and
 * requires cleanup to finish before returning. The second method creates a replacement chair and
 * persists a ride plan naming it before any remote call. It then prepares, attaches and confirms
 * the composite under a prepare lease. On failure it either restores the previous plan and retires
 * the replacement, or returns a not-successful result that keeps the replacement target for later
 * recovery.
 */
using OmsiHook;
using System.Security.Cryptography;
using System.Linq;
using RalmeTo.Services;

namespace RalmeTo;

public partial class OmsiHookHandler : IDisposable
{
    /// <summary>
    /// Throws whenever the census cannot be relied on, so a null result means the scan was
    /// consistent and no live chair stood at stopIdCode.
    /// </summary>
    private async Task<WheelchairUnclaimedChairCandidate?> TryAcquireIndependentUnclaimedWheelchairChairAsync(
        uint stopIdCode,
        int expectedGeneration)
    {
        // A stored ride plan means a chair already has an owner, so taking an anonymous one is
        // refused while it exists.
        if (wheelchairRidePlanStore.TryLoad(out _))
            throw new InvalidOperationException(
                "Anonymní vozík nelze převzít, dokud existuje uložený vlastník.");

        var liveCandidates = new List<WheelchairUnclaimedChairCandidate>(
            wheelchairUnclaimedChairCensus.Count);
        var cacheNeedsRefresh = false;

        // Walks backwards so that RemoveAt(i) does not shift entries that have not been visited
        // yet.
        for (var i = wheelchairUnclaimedChairCensus.Count - 1; i >= 0; i--)
        {
            var cached = wheelchairUnclaimedChairCensus[i];
            try
            {
                // An unreadable address only flags a refresh and leaves the entry in the census,
                // unlike the identity mismatch below, which drops it.
                if (!TryGetObjectAddress(cached.Human, out var currentAddress))
                {
                    cacheNeedsRefresh = true;
                    continue;
                }

                // Identity is the triple of address, IDCode and HBIndex; if any part differs, the
                // cached entry no longer describes this object.
                if (currentAddress != cached.Address
                    || cached.Human.IDCode != cached.IdCode
                    || cached.Human.HBIndex != cached.HumanIndex)
                {
                    wheelchairUnclaimedChairCensus.RemoveAt(i);
                    cacheNeedsRefresh = true;
                    continue;
                }

                if (cached.Human.MarkedForKilling)
                {
                    wheelchairUnclaimedChairCensus.RemoveAt(i);
                    // If queueing the exact marked chair for cleanup fails, the marked-chair
                    // census is flagged as incomplete.
                    if (!TryQueueExactMarkedWheelchairChairCleanupCandidate(
                            cached.Human,
                            cached.Address,
                            cached.IdCode,
                            cached.HumanIndex))
                    {
                        wheelchairMarkedChairCleanupCensusComplete = false;
                    }

                    cacheNeedsRefresh = true;
                    continue;
                }

                if (!TryGetLiveUnclaimedWheelchairChairStop(
                        cached.Human,
                        cached.Address,
                        cached.IdCode,
                        cached.HumanIndex,
                        out var liveStopIdCode))
                {
                    cacheNeedsRefresh = true;
                    continue;
                }

                // The live stop is written back into the census entry as well as into the
                // candidate list.
                var queued = cached;
                queued.StopIdCode = liveStopIdCode;
                wheelchairUnclaimedChairCensus[i] = queued;
                liveCandidates.Add(queued);
            }
            catch
            {
                // Any exception while reading one entry only flags a refresh, so the rest of the
                // census is still scanned.
                cacheNeedsRefresh = true;
            }
        }

        // A census that changed during the scan is never used: one cleanup pass runs and the
        // caller gets an exception and must try again.
        if (cacheNeedsRefresh)
        {
            await CleanupMarkedWheelchairChairReservationsOnceAsync(expectedGeneration)
                .ConfigureAwait(false);
            throw new InvalidOperationException(
                "Přesná cache vozíků se během kontroly změnila; nový vozík v tomto pokusu nebyl vytvořen.");
        }

        // Only the first live candidate at stopIdCode is kept. Because the list was filled back to
        // front, this is the last matching census entry: census [A, B], both at the stop, gives
        // liveCandidates [B, A], so B is kept and A is retired.
        var retainedIndex = liveCandidates.FindIndex(candidate =>
            IsLiveUnclaimedWheelchairChairAtStop(
                candidate.Human,
                candidate.Address,
                candidate.IdCode,
                candidate.HumanIndex,
                stopIdCode));

        // Every other candidate is retired, including those at other stops; with retainedIndex -1,
        // all of them are.
        var surplusRetired = true;
        for (var i = 0; i < liveCandidates.Count; i++)
        {
            if (i == retainedIndex)
                continue;

            var surplus = liveCandidates[i];
            // A candidate that fails retirement stays in the census and marks the pass as failed,
            // but the loop still retires the rest.
            if (!TryRetireExactHuman(
                    surplus.Human,
                    surplus.Address,
                    surplus.IdCode,
                    surplus.HumanIndex))
            {
                surplusRetired = false;
                continue;
            }

            // Removed from the census only after retirement succeeded.
            RemoveExactUnclaimedWheelchairChairCandidate(
                surplus.Address,
                surplus.IdCode,
                surplus.HumanIndex);
            if (!TryQueueExactMarkedWheelchairChairCleanupCandidate(
                    surplus.Human,
                    surplus.Address,
                    surplus.IdCode,
                    surplus.HumanIndex))
                surplusRetired = false;
        }

        if (!surplusRetired)
            throw new InvalidOperationException(
                "Přebytečný vozík se nepodařilo bezpečně vyřadit.");

        // Cleanup runs even when no chair is kept, so surplus reservations are confirmed released
        // before null is returned.
        var cleanup = await CleanupMarkedWheelchairChairReservationsOnceAsync(expectedGeneration)
            .ConfigureAwait(false);
        if (!cleanup.Completed)
            throw new InvalidOperationException(
                "Přebytečný vozík ještě nemá potvrzené uvolnění místa; nový nebyl vytvořen.");

        if (retainedIndex < 0)
            return null;

        var retained = liveCandidates[retainedIndex];
        // Checked again because the chair's identity or stop could change during the awaited
        // cleanup.
        if (!IsLiveUnclaimedWheelchairChairAtStop(
                retained.Human,
                retained.Address,
                retained.IdCode,
                retained.HumanIndex,
                stopIdCode))
            throw new InvalidOperationException(
                "Jediný ponechaný vozík během kontroly změnil identitu nebo zastávku.");

        return retained;
    }

    /// <summary>
    /// Returns default when nothing is left pending. A result with false carries replacementTarget
    /// for later recovery, and true is returned only after attach, presentation and recovery checks
    /// all pass.
    /// </summary>
    private async Task<WheelchairCompositeRecoveryResult?>
        TryPrepareAndAttachReplacementCompositeChairAsync(WheelchairTargetContext target,
            WheelchairRidePlanData previousPlan)
    {
        // Zero and -1 mean not yet known; the fallback after the checks retires the replacement
        // only if both address and IDCode were read.
        OmsiHumanBeingInst? replacement = null;
        var replacementAddress = 0;
        uint replacementIdCode = 0;
        var replacementHumanIndex = -1;
        WheelchairCompositePrepareLease? prepareLease = null;

        // Used where the remote side has not prepared the replacement: the previous plan goes back
        // into the store and the replacement is retired.
        WheelchairCompositeRecoveryResult? AbandonUnpreparedReplacement()
        {
            if (replacement is not null)
            {
                TryPersistWheelchairCompositeRecovery(target.Human, previousPlan);
                TryRetireExactHuman(replacement, replacementAddress,
                    replacementIdCode, replacementHumanIndex);
            }

            return null;
        }

        // Used from the catch block; it waits for the remote abort of the exact replacement before
        // retiring it.
        async Task<bool> AbortReplacementAsync()
        {
            TryPersistWheelchairCompositeRecovery(target.Human, previousPlan);
            var aborted = await omsi.RemoteMethods.TryAwaitAbortExactWheelchairCompositeHumanAsync(
                replacement!,
                replacementAddress,
                replacementIdCode,
                replacementHumanIndex).ConfigureAwait(false);
            TryRetireExactHuman(replacement!, replacementAddress,
                replacementIdCode, replacementHumanIndex);
            return aborted;
        }

        bool replacementStoreCommitted = false;
        WheelchairTargetContext replacementTarget = default;

        try
        {
            // The vehicle's next scheduled stop is preferred, and target.StopIdCode is the
            // fallback. The values 0 and uint.MaxValue mean no stop, and if both sources give one,
            // nothing is created.
            var stopIdCode = target.Vehicle.AI_Scheduled_NextBusstopIDCode;
            if (stopIdCode is 0 or uint.MaxValue)
                stopIdCode = target.StopIdCode;
            if (stopIdCode is 0 or uint.MaxValue)
                return default;

            replacement = await RejectLegacyCompositeChairCreationAsync().ConfigureAwait(false);
            if (OmsiHookHandler.TryGetObjectAddress(replacement, out replacementAddress))
            {
                replacementIdCode = replacement.IDCode;
                if (replacementIdCode != 0)
                {
                    replacementHumanIndex = replacement.HBIndex;
                    // Proceeds only for a non-negative HBIndex, the chair human file, and a target
                    // that is still the expected one.
                    if (replacementHumanIndex >= 0
                        && IsHumanFile(replacement, WheelchairChairHumanPath)
                        && IsExpectedWheelchairTarget(target))
                    {
                        // The same new nonce goes into both the plan and the target, pairing them.
                        var pairNonce = CreateWheelchairPairNonce();
                        var replacementPlan = previousPlan with
                        {
                            ChairIdCode = replacementIdCode,
                            ChairHumanIndex = replacementHumanIndex,
                            ChairHumanPath = WheelchairChairHumanPath,
                            PairNonce = pairNonce,
                            CapturedAtUtc = DateTimeOffset.UtcNow
                        };
                        replacementTarget = target with
                        {
                            Chair = replacement,
                            ChairAddress = replacementAddress,
                            ChairIdCode = replacementIdCode,
                            ChairHumanIndex = replacementHumanIndex,
                            ChairHumanPath = WheelchairChairHumanPath,
                            PairNonce = pairNonce,
                            CompositeNeedsBinding = true,
                            CompositePoseReady = false
                        };
                        // The plan naming the replacement is stored before any remote prepare, so
                        // the catch block can find it by committed flag or by pair match.
                        var storeWriteAttempted = TryPersistWheelchairCompositeRecovery(
                            target.Human,
                            replacementPlan,
                            out replacementStoreCommitted);
                        // Gives up only when the write was neither attempted nor committed; the
                        // replacement is then retired and the previous plan restored.
                        if (!storeWriteAttempted && !replacementStoreCommitted)
                        {
                            if (replacement is not null)
                            {
                                TryPersistWheelchairCompositeRecovery(target.Human, previousPlan);
                                TryRetireExactHuman(replacement, replacementAddress,
                                    replacementIdCode, replacementHumanIndex);
                            }

                            return default;
                        }

                        var status = await omsi.RemoteMethods.GetWheelchairCompositeStatus()
                            .ConfigureAwait(false);

                        // Preparing starts only from the Inactive, PreparedUnbound or Failed
                        // phases; any other phase abandons the replacement.
                        if (status.Phase is not OmsiWheelchairCompositePhase.Inactive
                            and not OmsiWheelchairCompositePhase.PreparedUnbound
                            and not OmsiWheelchairCompositePhase.Failed)
                            return AbandonUnpreparedReplacement();

                        var prepareResult = OmsiWheelchairCompositePrepareResult.Unavailable;
                        const int prepareAttempts = 2;
                        // Up to two attempts. A queue failure abandons the replacement. An
                        // ambiguous outcome returns the target as not successful without retiring
                        // it. Any other exception retries once and, on the second attempt, also
                        // returns not successful.
                        for (var prepareAttempt = 0; prepareAttempt < prepareAttempts; prepareAttempt++)
                        {
                            OmsiWheelchairCompositePrepareResult attemptResult;
                            try
                            {
                                attemptResult = await omsi.RemoteMethods
                                    .PrepareWheelchairCompositeChairV1(replacement)
                                    .ConfigureAwait(false);
                            }
                            catch (Exception ex) when (OmsiHookHandler.IsWriteActionQueueFailure(ex))
                            {
                                return AbandonUnpreparedReplacement();
                            }
                            catch (Exception ex) when (OmsiHookHandler.IsWriteActionOutcomeAmbiguous(ex))
                            {
                                return new WheelchairCompositeRecoveryResult(replacementTarget, false);
                            }
                            catch
                            {
                                if (prepareAttempt > 0)
                                    return new WheelchairCompositeRecoveryResult(replacementTarget, false);
                                continue;
                            }

                            prepareResult = attemptResult;
                            break;
                        }

                        // Relies on enum order: any result at or below Unavailable counts as not
                        // prepared.
                        if (prepareResult <= OmsiWheelchairCompositePrepareResult.Unavailable)
                            return AbandonUnpreparedReplacement();

                        // From here on, every exit path relinquishes the lease, including the
                        // catch block.
                        prepareLease = new WheelchairCompositePrepareLease(
                            replacement,
                            replacementAddress,
                            replacementIdCode,
                            replacementHumanIndex);
                        // The target is checked again because the awaits above may have changed
                        // it.
                        if (!IsExpectedWheelchairTarget(target))
                        {
                            prepareLease.Relinquish();
                            return new WheelchairCompositeRecoveryResult(replacementTarget, false);
                        }

                        var composite = await AttachWheelchairCompositeAndConfirmAsync(
                            target.Human,
                            replacement,
                            target.Profile).ConfigureAwait(false);
                        if (!composite)
                        {
                            prepareLease.Relinquish();
                            return new WheelchairCompositeRecoveryResult(replacementTarget, false);
                        }

                        // The flags are set before the checks that read replacementTarget; if
                        // presentation or recovery fails, the pose flag is returned as false.
                        replacementTarget = replacementTarget with
                        {
                            CompositeNeedsBinding = false,
                            CompositePoseReady = true
                        };
                        if (!TryRestoreWheelchairCompositeChairPresentation(replacementTarget)
                            || !IsRecoveredWheelchairComposite(replacementTarget))
                        {
                            prepareLease.Relinquish();
                            return new WheelchairCompositeRecoveryResult(
                                replacementTarget with { CompositePoseReady = false },
                                false);
                        }

                        // The composite is remembered only after the lease is released and all
                        // checks have passed.
                        prepareLease.Relinquish();
                        RememberAttachedWheelchairComposite(replacementTarget);
                        if (!storeWriteAttempted)
                            TryPersistWheelchairCompositeRecovery(replacementTarget.Human, replacementPlan);
                        return new WheelchairCompositeRecoveryResult(replacementTarget, true);
                    }
                }
            }

            // Reached when an identity or file check failed; the replacement is retired only if
            // its identity was read.
            if (replacementAddress != 0 && replacementIdCode != 0)
                TryRetireExactHuman(replacement, replacementAddress,
                    replacementIdCode, replacementHumanIndex);
            return default;
        }
        catch
        {
            // Parsed as committed || (loaded && owner matches && pair matches). If the stored plan
            // already points at the replacement, it is kept for recovery instead of aborted.
            if (replacementStoreCommitted || TryLoadWheelchairRidePlan(out var recordedPlan)
                && WheelchairRecordedOwnerMatches(recordedPlan, target.PlayerPeopleKey)
                && WheelchairRecordedPairMatchesTarget(recordedPlan, target))
            {
                prepareLease?.Relinquish();
                return new WheelchairCompositeRecoveryResult(replacementTarget, false);
            }

            if (replacement is not null)
                await AbortReplacementAsync().ConfigureAwait(false);
        }

        return default;
    }
}
