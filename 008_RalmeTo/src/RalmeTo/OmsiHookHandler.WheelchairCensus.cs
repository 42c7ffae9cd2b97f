/*
 * Gathers, in one walk of the native human list, three kinds of candidates into bounded in-memory
 * lists: unmarked wheelchair chair proxies waiting at a stop, chair proxies already marked for
 * killing whose native reservation still needs release, and ordinary standing riders that could be
 * reused. Every entry is keyed by object address, ID code and human index, and later steps re-read
 * those values before acting, dropping or refusing any entry whose identity has shifted. Chair
 * preparation, rider selection (preferring a rider whose destination lies ahead on the active GPS
 * route), rollback, and writing or clearing the ride plan in both the plan store and the rider's
 * pre-target station field all build on those lists. Rollback keeps a fixed order: cancel an owned
 * prepare, retire the humans, queue the chair for marked cleanup, remove recovery data, run one
 * cleanup pass, then restore the rider's pre-target station.
 */
using RalmeTo.Services;

namespace RalmeTo
{
    /// <summary>
    /// Provides the public OmsiHook access wrapper while the wheelchair passenger, rider ownership, safety, and
    /// cleanup responsibilities are split into focused partial files.
    /// </summary>
    public partial class OmsiHookHandler : IDisposable
    {
        /// <summary>
        /// Captures wheelchair chairs and standing riders in one native human pass. Any recognition failure makes
        /// the census incomplete.
        /// </summary>
        private Boolean CaptureWheelchairSpawnCensus()
        {
            // Starts true and only ever turns false, so a failed recognition or a full list still
            // lets the walk go on and capture the other candidates, while the caller learns the
            // census is partial.
            Boolean censusComplete = true;
            // Counts every element the enumerator yields, null entries included, against the
            // recovery cap.
            Int32 enumeratedHumans = 0;

            foreach (OmsiHook.OmsiHumanBeingInst candidate in omsi!.Globals.Humans)
            {
                // The pre-increment means the cap trips on the element after the limit; with a
                // limit of 500 the 501st element returns false at once and abandons the walk,
                // while candidates already added stay in their lists.
                if (++enumeratedHumans > MaximumWheelchairTokenRecoveryHumans)
                {
                    return false;
                }

                try
                {
                    // Null or null-backed entries are skipped without marking the census
                    // incomplete.
                    if (candidate is null || candidate.IsNull)
                    {
                        continue;
                    }

                    // Non-chair humans are only considered as reusable standing riders; not
                    // qualifying is not an error, and only a full rider list marks the census
                    // incomplete.
                    if (!IsHumanFile(candidate, WheelchairChairHumanPath))
                    {
                        if (TryCaptureReusableStandingRiderAtAnyStop(
                            candidate,
                            out Int32 standingAddress,
                            out UInt32 standingIdCode,
                            out Int32 standingHumanIndex,
                            out String standingHumanPath,
                            out String standingPreTargetStation,
                            out UInt32 standingStopIdCode))
                        {
                            // The captured stop ID is stored with the rider so
                            // TrySelectReusableStandingRider can filter candidates by stop without
                            // another native read.
                            WheelchairReusableStandingRiderCandidate standingCandidate = new WheelchairReusableStandingRiderCandidate(
                                candidate,
                                standingAddress,
                                standingIdCode,
                                standingHumanIndex,
                                standingHumanPath,
                                standingPreTargetStation,
                                standingStopIdCode);

                            // A duplicate identity replaces the stored entry and succeeds; only
                            // the size cap makes this fail.
                            if (!TryAddReusableStandingRiderCandidate(standingCandidate))
                            {
                                censusComplete = false;
                            }
                        }

                        // Keeps non-chair humans away from every chair check below.
                        continue;
                    }

                    // An unreadable address for a chair counts as incomplete because that chair
                    // could be missed by cleanup.
                    if (!TryGetObjectAddress(candidate, out Int32 address))
                    {
                        censusComplete = false;
                        continue;
                    }

                    // ID code and index are captured here and compared again below to detect a
                    // change in the middle of the reads.
                    UInt32 idCode = candidate.IDCode;
                    Int32 humanIndex = candidate.HBIndex;
                    // Address, ID code and index are read a second time; any difference means the
                    // native object changed during classification, so the chair is counted as
                    // unrecognised rather than stored with a mixed identity. A zero ID code or a
                    // negative index also fails.
                    if (idCode == 0 ||
                        humanIndex < 0 ||
                        !TryGetObjectAddress(candidate, out Int32 addressAfterClassification) ||
                        addressAfterClassification != address ||
                        candidate.IDCode != idCode ||
                        candidate.HBIndex != humanIndex)
                    {
                        censusComplete = false;
                    }
                    else if (!candidate.MarkedForKilling)
                    {
                        // An unmarked chair still waiting at a stop becomes an unclaimed
                        // candidate; one that fails the stop checks is skipped silently and does
                        // not make the census incomplete.
                        if (TryGetLiveUnclaimedWheelchairChairStop(candidate, address, idCode, humanIndex, out UInt32 chairStopIdCode))
                        {
                            WheelchairUnclaimedChairCandidate unclaimedCandidate = new WheelchairUnclaimedChairCandidate(
                                candidate,
                                address,
                                idCode,
                                humanIndex,
                                chairStopIdCode);

                            // A matching identity overwrites the old entry, so the newest stop ID
                            // wins; only the cap can refuse.
                            if (!TryAddUnclaimedWheelchairChairCandidate(unclaimedCandidate))
                            {
                                censusComplete = false;
                            }
                        }

                        // Unmarked chairs never reach the marked-chair cleanup branches below.
                        continue;
                    }
                    else if (!WheelchairCompositeSafetyPolicy.CanReleaseMarkedChairProxy(
                        representativeMarkedChair: true,
                        slotIdentityValidated: true,
                        exactAddressCensus: true,
                        exactNativeRelease: true))
                    {
                        // Reached when the safety policy refuses release even with every argument
                        // true; the marked chair is then left unqueued and the census reported
                        // incomplete.
                        censusComplete = false;
                    }
                    else
                    {
                        // Marked chairs that passed the identity recheck are queued for a later
                        // native release by RetryPendingMarkedWheelchairChairCleanupAsync.
                        WheelchairMarkedChairCleanupCandidate candidateToQueue = new WheelchairMarkedChairCleanupCandidate(
                            candidate,
                            address,
                            idCode,
                            humanIndex);

                        // A duplicate counts as queued; only a full queue marks the census
                        // incomplete.
                        if (!TryQueueMarkedWheelchairChairCleanupCandidate(candidateToQueue))
                        {
                            censusComplete = false;
                        }
                    }
                }
                catch (Exception)
                {
                    // An exception while reading any native field marks the census incomplete, but
                    // the loop moves on to the next human.
                    censusComplete = false;
                }
            }

            // True only when the walk finished under the cap and every chair and rider was
            // recognised and stored.
            return censusComplete;
        }

        /// <summary>
        /// Retries only exact census-owned Marked proxies, and only while no ride plan is stored.
        /// </summary>
        private async Task<WheelchairMarkedChairCleanupResult> RetryPendingMarkedWheelchairChairCleanupAsync(int expectedGeneration)
        {
            // A stale vehicle generation, or any plan lookup result other than NotFound, stops the
            // pass with Completed false and zero releases, so marked chairs are not released while
            // a stored ride plan exists.
            if (expectedGeneration != Volatile.Read(ref activeVehicleGeneration) ||
                wheelchairRidePlanStore.TryLoad(out _) != WheelchairRidePlanLookupResult.NotFound)
            {
                return new WheelchairMarkedChairCleanupResult(false, 0);
            }

            // Counts only native results of Released or Detached.
            Int32 releasedCount = 0;

            // Walks backwards so RemoveAt at the current index never shifts entries still to be
            // visited.
            for (Int32 index = wheelchairMarkedChairCleanupPending.Count - 1; index >= 0; index--)
            {
                WheelchairMarkedChairCleanupCandidate candidate = wheelchairMarkedChairCleanupPending[index];
                WheelchairMarkedChairCandidateState state = GetExactMarkedWheelchairChairCandidateState(candidate);
                // Only Gone entries leave the queue here; Unreadable and NoLongerMarked entries
                // stay for a later pass.
                if (state != WheelchairMarkedChairCandidateState.Current)
                {
                    if (state == WheelchairMarkedChairCandidateState.Gone)
                    {
                        wheelchairMarkedChairCleanupPending.RemoveAt(index);
                    }

                    continue;
                }

                // An exception from the remote call leaves the entry queued, because removal
                // happens only after a result arrives.
                try
                {
                    OmsiHook.OmsiWheelchairMarkedChairCleanupResult cleanupResult =
                        await omsi!.RemoteMethods.ReleaseMarkedWheelchairCompositeChairReservationV1(candidate.Human)
                            .ConfigureAwait(false);
                    // GuardUnavailable keeps the entry queued so a later pass retries it.
                    if (cleanupResult == OmsiHook.OmsiWheelchairMarkedChairCleanupResult.GuardUnavailable)
                    {
                        continue;
                    }

                    // Any other result drops the entry, but only Released and Detached add to
                    // releasedCount.
                    wheelchairMarkedChairCleanupPending.RemoveAt(index);
                    if (cleanupResult == OmsiHook.OmsiWheelchairMarkedChairCleanupResult.Released ||
                        cleanupResult == OmsiHook.OmsiWheelchairMarkedChairCleanupResult.Detached)
                    {
                        releasedCount++;
                    }
                }
                catch (Exception)
                {
                }
            }

            // Completed needs both a complete filling census and an empty queue; with three queued
            // chairs, two released and one GuardUnavailable, the result is (false, 2).
            return new WheelchairMarkedChairCleanupResult(
                wheelchairMarkedChairCleanupCensusComplete && wheelchairMarkedChairCleanupPending.Count == 0,
                releasedCount);
        }

        /// <summary>
        /// Queues a candidate once by exact identity, within the bounded queue size.
        /// </summary>
        private Boolean TryQueueMarkedWheelchairChairCleanupCandidate(in WheelchairMarkedChairCleanupCandidate candidate)
        {
            // Linear duplicate scan by the address, ID code and index triple; a duplicate returns
            // true without replacing the stored entry.
            for (Int32 i = 0; i < wheelchairMarkedChairCleanupPending.Count; i++)
            {
                WheelchairMarkedChairCleanupCandidate existing = wheelchairMarkedChairCleanupPending[i];
                if (existing.Address == candidate.Address &&
                    existing.IdCode == candidate.IdCode &&
                    existing.HumanIndex == candidate.HumanIndex)
                {
                    return true;
                }
            }

            // The cap limits only new entries, so re-queuing a known chair succeeds even when the
            // queue is full.
            if (wheelchairMarkedChairCleanupPending.Count >= MaximumPendingMarkedWheelchairChairs)
            {
                return false;
            }

            wheelchairMarkedChairCleanupPending.Add(candidate);
            return true;
        }

        /// <summary>
        /// Rejects a zero address, a zero ID code or a negative index before building the
        /// candidate, so a partially known chair never enters the queue; otherwise the duplicate
        /// and cap rules of TryQueueMarkedWheelchairChairCleanupCandidate apply.
        /// </summary>
        private Boolean TryQueueExactMarkedWheelchairChairCleanupCandidate(
            OmsiHook.OmsiHumanBeingInst chair,
            Int32 expectedAddress,
            UInt32 expectedIdCode,
            Int32 expectedHumanIndex)
        {
            if (expectedAddress == 0 || expectedIdCode == 0 || expectedHumanIndex < 0)
            {
                return false;
            }

            WheelchairMarkedChairCleanupCandidate cleanupCandidate = new WheelchairMarkedChairCleanupCandidate(
                chair,
                expectedAddress,
                expectedIdCode,
                expectedHumanIndex);

            return TryQueueMarkedWheelchairChairCleanupCandidate(cleanupCandidate);
        }

        /// <summary>
        /// Classifies a queued marked chair: Unreadable when its address cannot be read or any read
        /// throws, Gone when address, ID code or index differ from the captured ones, Current while
        /// it is still marked for killing, and NoLongerMarked otherwise.
        /// </summary>
        private WheelchairMarkedChairCandidateState GetExactMarkedWheelchairChairCandidateState(
            in WheelchairMarkedChairCleanupCandidate candidate)
        {
            try
            {
                if (!TryGetObjectAddress(candidate.Human, out Int32 address))
                {
                    return WheelchairMarkedChairCandidateState.Unreadable;
                }

                // Any identity drift means the slot now holds a different human, so the entry must
                // not be released against it.
                if (address != candidate.Address ||
                    candidate.Human.IDCode != candidate.IdCode ||
                    candidate.Human.HBIndex != candidate.HumanIndex)
                {
                    return WheelchairMarkedChairCandidateState.Gone;
                }

                return candidate.Human.MarkedForKilling
                    ? WheelchairMarkedChairCandidateState.Current
                    : WheelchairMarkedChairCandidateState.NoLongerMarked;
            }
            catch
            {
                return WheelchairMarkedChairCandidateState.Unreadable;
            }
        }

        /// <summary>
        /// Upserts an unclaimed chair by the identity triple, replacing a matching entry so a newer
        /// stop ID wins; new entries share the MaximumPendingMarkedWheelchairChairs cap with the
        /// marked-chair queue.
        /// </summary>
        private Boolean TryAddUnclaimedWheelchairChairCandidate(in WheelchairUnclaimedChairCandidate candidate)
        {
            for (Int32 i = 0; i < wheelchairUnclaimedChairCensus.Count; i++)
            {
                WheelchairUnclaimedChairCandidate existing = wheelchairUnclaimedChairCensus[i];
                if (existing.Address == candidate.Address &&
                    existing.IdCode == candidate.IdCode &&
                    existing.HumanIndex == candidate.HumanIndex)
                {
                    wheelchairUnclaimedChairCensus[i] = candidate;
                    return true;
                }
            }

            // The cap is checked only for new entries, never for replacements.
            if (wheelchairUnclaimedChairCensus.Count >= MaximumPendingMarkedWheelchairChairs)
            {
                return false;
            }

            wheelchairUnclaimedChairCensus.Add(candidate);
            return true;
        }

        /// <summary>
        /// Removes every entry matching all three identity parts, scanning backwards so removals do
        /// not skip entries.
        /// </summary>
        private void RemoveExactUnclaimedWheelchairChairCandidate(
            Int32 address,
            UInt32 idCode,
            Int32 humanIndex)
        {
            for (Int32 i = wheelchairUnclaimedChairCensus.Count - 1; i >= 0; i--)
            {
                WheelchairUnclaimedChairCandidate candidate = wheelchairUnclaimedChairCensus[i];
                if (candidate.Address == address &&
                    candidate.IdCode == idCode &&
                    candidate.HumanIndex == humanIndex)
                {
                    wheelchairUnclaimedChairCensus.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Upserts a standing rider by the identity triple under
        /// MaximumReusableStandingRiderCandidates; a replacement refreshes the stop ID, human path
        /// and pre-target station.
        /// </summary>
        private Boolean TryAddReusableStandingRiderCandidate(in WheelchairReusableStandingRiderCandidate candidate)
        {
            for (Int32 i = 0; i < wheelchairReusableStandingRiderCensus.Count; i++)
            {
                WheelchairReusableStandingRiderCandidate existing = wheelchairReusableStandingRiderCensus[i];
                if (existing.Address == candidate.Address &&
                    existing.IdCode == candidate.IdCode &&
                    existing.HumanIndex == candidate.HumanIndex)
                {
                    wheelchairReusableStandingRiderCensus[i] = candidate;
                    return true;
                }
            }

            if (wheelchairReusableStandingRiderCensus.Count >= MaximumReusableStandingRiderCandidates)
            {
                return false;
            }

            wheelchairReusableStandingRiderCensus.Add(candidate);
            return true;
        }

        /// <summary>
        /// Matches on address and ID code only, without the human index, so every entry for that
        /// object and ID is dropped whatever index it was captured with.
        /// </summary>
        private void RemoveExactReusableStandingRiderCandidate(Int32 address, UInt32 idCode)
        {
            for (Int32 i = wheelchairReusableStandingRiderCensus.Count - 1; i >= 0; i--)
            {
                WheelchairReusableStandingRiderCandidate candidate = wheelchairReusableStandingRiderCensus[i];
                if (candidate.Address == address && candidate.IdCode == idCode)
                {
                    wheelchairReusableStandingRiderCensus.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// True only when the chair still passes the live stop checks and its current stop ID
        /// equals the recorded one; a chair now at another stop counts as not live.
        /// </summary>
        private Boolean IsLiveUnclaimedWheelchairChairAtStop(
            OmsiHook.OmsiHumanBeingInst chair,
            Int32 expectedAddress,
            UInt32 expectedIdCode,
            Int32 expectedHumanIndex,
            UInt32 stopIdCode)
        {
            return TryGetLiveUnclaimedWheelchairChairStop(
                       chair,
                       expectedAddress,
                       expectedIdCode,
                       expectedHumanIndex,
                       out UInt32 currentStopIdCode) &&
                   currentStopIdCode == stopIdCode;
        }

        /// <summary>
        /// Reads one exact stop-resident chair snapshot and rejects travel-bound or ambiguous proxies.
        /// </summary>
        private Boolean TryGetLiveUnclaimedWheelchairChairStop(
            OmsiHook.OmsiHumanBeingInst chair,
            Int32 expectedAddress,
            UInt32 expectedIdCode,
            Int32 expectedHumanIndex,
            out UInt32 stopIdCode)
        {
            // Zeroed first so every false return, including one from an exception, leaves the stop
            // ID at 0.
            stopIdCode = 0;
            try
            {
                // The chair must keep its exact identity, be the chair human file, be unmarked and
                // in the world, have both AI modes awaiting commands, hold a station index,
                // station ID and station seat, have no bus seat or temporary bus index, and have a
                // finite State within 0.05 of zero.
                if (!IsExpectedHumanIdentity(chair, expectedAddress, expectedIdCode, expectedHumanIndex) ||
                    !IsHumanFile(chair, WheelchairChairHumanPath) ||
                    chair.MarkedForKilling ||
                    !chair.InWorld ||
                    chair.AIMode != OmsiHook.OmsiHumanAIMode.amAwaitCommands ||
                    chair.AIModeEx != OmsiHook.OmsiHumanAIModeEX.amebAwaitCommands ||
                    chair.MyStation < 0 ||
                    chair.MyStationIDCode == 0 ||
                    chair.SeatNrStn < 0 ||
                    chair.SeatNrBus >= 0 ||
                    chair.MyBusIndex_Temp >= 0 ||
                    !Single.IsFinite(chair.State) ||
                    Math.Abs(chair.State) > 0.05f)
                {
                    return false;
                }

                // Bus ownership is rejected whether it shows as a live bus object or as a bus
                // code; both 0 and UInt32.MaxValue in MyBusCode mean no bus.
                OmsiHook.OmsiRoadVehicleInst? owningBus = chair.MyBus;
                if ((owningBus is not null && !owningBus.IsNull) ||
                    (chair.MyBusCode != 0 && chair.MyBusCode != UInt32.MaxValue))
                {
                    return false;
                }

                // Read again after the checks, so the returned ID is the value present once every
                // condition held.
                stopIdCode = chair.MyStationIDCode;
                return stopIdCode != 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Requests exact chair preparation. A reservation rejection is retried with short delays only while the
        /// native service still reports an inactive state.
        /// </summary>
        private async Task<OmsiHook.OmsiWheelchairCompositePrepareResult> PrepareExactWheelchairChairWithStabilizationAsync(
            OmsiHook.OmsiHumanBeingInst chair,
            Int32 chairAddress,
            UInt32 chairIdCode,
            Int32 chairHumanIndex,
            UInt32 stopIdCode)
        {
            // Keeps the latest native rejection so a later throw reports the native reason instead
            // of a generic message.
            InvalidOperationException? lastReservationRejection = null;
            // Four attempts, the first without delay; at most 250 ms of waiting passes before the
            // last attempt.
            Int32[] delays = new[] { 0, 25, 75, 150 };

            foreach (Int32 delay in delays)
            {
                if (delay > 0)
                {
                    await Task.Delay(delay).ConfigureAwait(false);
                }

                // Checked before every attempt, the first included; a chair no longer live at the
                // stop ends preparation with the last rejection if there was one, otherwise with a
                // new exception.
                if (!IsLiveUnclaimedWheelchairChairAtStop(
                    chair,
                    chairAddress,
                    chairIdCode,
                    chairHumanIndex,
                    stopIdCode))
                {
                    throw lastReservationRejection ?? new InvalidOperationException(
                        "Vozík během přípravy přestal bezpečně čekat na zastávce.");
                }

                try
                {
                    // A result returns at once; exceptions that are not the two known reservation
                    // rejections propagate unchanged.
                    return await omsi!.RemoteMethods.PrepareWheelchairCompositeChairV1(chair).ConfigureAwait(false);
                }
                catch (InvalidOperationException exception) when (IsDeterministicWheelchairChairReservationRejection(exception))
                {
                    // Recorded before the status query so a failing query or a later throw still
                    // has this rejection available.
                    lastReservationRejection = exception;

                    // A retry is attempted only while the composite service reports Inactive; any
                    // other phase rethrows the rejection at once.
                    OmsiHook.OmsiWheelchairCompositeStatus status =
                        await omsi!.RemoteMethods.GetWheelchairCompositeStatus().ConfigureAwait(false);
                    if (status.Phase != OmsiHook.OmsiWheelchairCompositePhase.Inactive)
                    {
                        throw;
                    }
                }
            }

            // Reached after four rejections with the service inactive each time, so
            // lastReservationRejection is set and the fallback message only satisfies the null
            // check.
            throw lastReservationRejection ?? new InvalidOperationException(
                "Nativní příprava vozíku nebyla potvrzena.");
        }

        /// <summary>
        /// Ordinal prefix match on the two native rejection texts; any change in their wording
        /// makes every rejection non-retryable.
        /// </summary>
        private static Boolean IsDeterministicWheelchairChairReservationRejection(InvalidOperationException exception)
        {
            return exception.Message.StartsWith(
                       "The chair must be a live waiting human that exclusively owns a standing station reservation.",
                       StringComparison.Ordinal) ||
                   exception.Message.StartsWith(
                       "The chair station slot is shared or cannot be released without affecting another human.",
                       StringComparison.Ordinal);
        }

        /// <summary>
        /// Exact whole-message equality, stricter than the prefix match used for reservation
        /// rejections.
        /// </summary>
        private static Boolean IsNoFreeStandingPassengerException(InvalidOperationException exception)
        {
            return String.Equals(
                exception.Message,
                "The station has no free standing waiting place.",
                StringComparison.Ordinal);
        }

        /// <summary>
        /// Selects one random exact standing candidate at the requested stop, preferring riders whose destination
        /// lies ahead on the active route.
        /// </summary>
        private Boolean TrySelectReusableStandingRider(
            UInt32 stopIdCode,
            in WheelchairCompositePlanContext planContext,
            out OmsiHook.OmsiHumanBeingInst? rider,
            out Int32 riderAddress,
            out UInt32 riderIdCode,
            out String riderHumanPath,
            out String originalPreTargetStation,
            out WheelchairCompositePlanContext effectivePlanContext)
        {
            // Every out value is set before any return or throw; effectivePlanContext defaults to
            // the caller's plan.
            rider = null;
            riderAddress = 0;
            riderIdCode = 0;
            riderHumanPath = String.Empty;
            originalPreTargetStation = String.Empty;
            effectivePlanContext = planContext;
            // Riders whose target is a later stop on the active route go here, each with a plan
            // whose exit fields point at that stop.
            List<(WheelchairReusableStandingRiderCandidate Candidate, WheelchairCompositePlanContext Plan)> aligned =
                new List<(WheelchairReusableStandingRiderCandidate Candidate, WheelchairCompositePlanContext Plan)>();
            // Riders that could not be aligned go here with the caller's unchanged plan.
            List<(WheelchairReusableStandingRiderCandidate Candidate, WheelchairCompositePlanContext Plan)> labelFallback =
                new List<(WheelchairReusableStandingRiderCandidate Candidate, WheelchairCompositePlanContext Plan)>();
            // Any identity problem aborts the whole selection after the loop, while the loop
            // itself still prunes stale entries.
            Boolean rejectedIdentityChange = false;

            // Backwards so RemoveAt during the scan does not skip entries.
            for (Int32 i = wheelchairReusableStandingRiderCensus.Count - 1; i >= 0; i--)
            {
                WheelchairReusableStandingRiderCandidate candidate = wheelchairReusableStandingRiderCensus[i];
                if (candidate.StopIdCode != stopIdCode)
                {
                    continue;
                }

                try
                {
                    // An unreadable address flags a rejection but keeps the entry, since the human
                    // may be readable on a later attempt.
                    if (!TryGetObjectAddress(candidate.Human, out Int32 address))
                    {
                        rejectedIdentityChange = true;
                        continue;
                    }

                    // A changed identity removes the entry and flags a rejection.
                    if (address != candidate.Address ||
                        candidate.Human.IDCode != candidate.IdCode ||
                        candidate.Human.HBIndex != candidate.HumanIndex)
                    {
                        wheelchairReusableStandingRiderCensus.RemoveAt(i);
                        rejectedIdentityChange = true;
                        continue;
                    }

                    // Re-validates the rider as a standing candidate at this exact stop.
                    if (!TryCaptureReusableStandingRider(
                        candidate.Human,
                        stopIdCode,
                        out Int32 currentAddress,
                        out UInt32 currentIdCode,
                        out String currentHumanPath,
                        out String currentPreTargetStation))
                    {
                        wheelchairReusableStandingRiderCensus.RemoveAt(i);
                        rejectedIdentityChange = true;
                        continue;
                    }

                    // The fresh capture must reproduce the stored address, ID code, index and
                    // path, the path compared without regard to case.
                    if (currentAddress != candidate.Address ||
                        currentIdCode != candidate.IdCode ||
                        candidate.Human.HBIndex != candidate.HumanIndex ||
                        !String.Equals(currentHumanPath, candidate.HumanPath, StringComparison.OrdinalIgnoreCase))
                    {
                        wheelchairReusableStandingRiderCensus.RemoveAt(i);
                        rejectedIdentityChange = true;
                        continue;
                    }

                    // The fresh pre-target station is stored back into the census entry, so a
                    // later rollback restores the current value.
                    WheelchairReusableStandingRiderCandidate refreshedCandidate = candidate;
                    refreshedCandidate.PreTargetStation = currentPreTargetStation;
                    wheelchairReusableStandingRiderCensus[i] = refreshedCandidate;

                    Boolean matches = false;
                    WheelchairCompositePlanContext candidatePlan = planContext;
                    // An exception during alignment counts as no match, so the rider falls back to
                    // the unaligned pool.
                    try
                    {
                        matches = TryAlignWheelchairPlanToRiderDestination(
                            refreshedCandidate.Human,
                            planContext,
                            out candidatePlan);
                    }
                    catch
                    {
                    }

                    if (matches)
                    {
                        aligned.Add((refreshedCandidate, candidatePlan));
                    }
                    else
                    {
                        labelFallback.Add((refreshedCandidate, planContext));
                    }
                }
                catch (Exception)
                {
                    rejectedIdentityChange = true;
                }
            }

            // Throws even when valid candidates exist; stale entries have already been removed, so
            // a later attempt starts from the pruned list.
            if (rejectedIdentityChange)
            {
                throw new InvalidOperationException(
                    "Přesná cache stojících cestujících se změnila; tento pokus zůstal bezpečně bez převzetí.");
            }

            // The fallback pool is used only when no rider aligns with the route.
            List<(WheelchairReusableStandingRiderCandidate Candidate, WheelchairCompositePlanContext Plan)> pool =
                aligned.Count > 0
                    ? aligned
                    : labelFallback;
            // No candidate at this stop returns false without throwing.
            if (pool.Count == 0)
            {
                return false;
            }

            (WheelchairReusableStandingRiderCandidate Candidate, WheelchairCompositePlanContext Plan) selected =
                pool[Random.Shared.Next(pool.Count)];
            // Random.Shared picks uniformly within the chosen pool; with two aligned and five
            // fallback riders, each aligned rider has a one-in-two chance and the fallback riders
            // none.
            rider = selected.Candidate.Human;
            riderAddress = selected.Candidate.Address;
            riderIdCode = selected.Candidate.IdCode;
            riderHumanPath = selected.Candidate.HumanPath;
            originalPreTargetStation = selected.Candidate.PreTargetStation;
            effectivePlanContext = selected.Plan;

            // A final live check; the out values already hold the selection even when this returns
            // false.
            return rider.HBIndex == selected.Candidate.HumanIndex &&
                   IsReusableStandingRiderCurrent(rider, riderAddress, riderIdCode, riderHumanPath, stopIdCode);
        }

        /// <summary>
        /// Wraps the any-stop capture, discards the human index and requires the captured stop ID
        /// to equal the requested one.
        /// </summary>
        private Boolean TryCaptureReusableStandingRider(
            OmsiHook.OmsiHumanBeingInst candidate,
            UInt32 stopIdCode,
            out Int32 address,
            out UInt32 idCode,
            out String humanPath,
            out String preTargetStation)
        {
            return TryCaptureReusableStandingRiderAtAnyStop(
                       candidate,
                       out address,
                       out idCode,
                       out _,
                       out humanPath,
                       out preTargetStation,
                       out UInt32 candidateStopIdCode) &&
                   candidateStopIdCode == stopIdCode;
        }

        /// <summary>
        /// Validates a standing non-chair human and captures its current OMSI object identity, human index, human
        /// file, pre-target station and native station ID. Reserved, seated, bus-affiliated, moving, and
        /// identity-unstable humans are rejected.
        /// </summary>
        private Boolean TryCaptureReusableStandingRiderAtAnyStop(
            OmsiHook.OmsiHumanBeingInst candidate,
            out Int32 address,
            out UInt32 idCode,
            out Int32 humanIndex,
            out String humanPath,
            out String preTargetStation,
            out UInt32 stopIdCode)
        {
            // Defaults for the rejection paths; humanIndex starts at -1 so a failed capture never
            // looks like a valid index.
            address = 0;
            idCode = 0;
            humanIndex = -1;
            humanPath = String.Empty;
            preTargetStation = String.Empty;
            stopIdCode = 0;

            // stopIdCode, address, idCode and humanIndex are assigned inside the condition in that
            // order, so an early failure can leave some of them set on a false return. Unlike the
            // chair check, this also requires RenderMe and a plausible target pointer.
            if (candidate is null ||
                candidate.IsNull ||
                candidate.MarkedForKilling ||
                !candidate.InWorld ||
                !candidate.RenderMe ||
                candidate.AIMode != OmsiHook.OmsiHumanAIMode.amAwaitCommands ||
                candidate.AIModeEx != OmsiHook.OmsiHumanAIModeEX.amebAwaitCommands ||
                candidate.MyStation < 0 ||
                (stopIdCode = candidate.MyStationIDCode) == 0 ||
                candidate.SeatNrStn < 0 ||
                candidate.SeatNrBus >= 0 ||
                (candidate.MyBusCode != 0 && candidate.MyBusCode != UInt32.MaxValue) ||
                candidate.MyBusIndex_Temp >= 0 ||
                !Single.IsFinite(candidate.State) ||
                Math.Abs(candidate.State) > 0.05f ||
                !IsPlausibleNativePointer(candidate.TargetMatAddress) ||
                !TryGetObjectAddress(candidate, out address) ||
                (idCode = candidate.IDCode) == 0 ||
                (humanIndex = candidate.HBIndex) < 0)
            {
                return false;
            }

            // Read after the bus-code check, so a bus present only as an object is still rejected.
            OmsiHook.OmsiRoadVehicleInst? owningBus = candidate.MyBus;
            if (owningBus is not null && !owningBus.IsNull)
            {
                return false;
            }

            // Trimmed, forward slashes turned into backslashes and leading backslashes removed, so
            // a path given with a leading slash still starts with Humans\.
            humanPath = (candidate.Human.FileName ?? String.Empty)
                .Trim()
                .Replace('/', '\\')
                .TrimStart('\\');
            // Only files under Humans\ qualify, and neither wheelchair file may be reused as a
            // standing rider.
            if (String.IsNullOrWhiteSpace(humanPath) ||
                !humanPath.StartsWith("Humans\\", StringComparison.OrdinalIgnoreCase) ||
                IsHumanFile(candidate, WheelchairHumanPath) ||
                IsHumanFile(candidate, WheelchairChairHumanPath))
            {
                return false;
            }

            // A pre-target station that already looks like a ride plan token rejects the rider, so
            // a human carrying a plan is never taken over.
            preTargetStation = candidate.Pre_Target_Station ?? String.Empty;
            if (WheelchairRidePlanToken.IsTokenCandidate(preTargetStation))
            {
                return false;
            }

            // Identity is re-read after the file and station reads to catch a slot that changed
            // during classification.
            return TryGetObjectAddress(candidate, out Int32 addressAfterClassification) &&
                   addressAfterClassification == address &&
                   candidate.IDCode == idCode &&
                   candidate.HBIndex == humanIndex &&
                   !candidate.MarkedForKilling &&
                   candidate.MyStationIDCode == stopIdCode;
        }

        /// <summary>
        /// Confirms a selected rider is still the same standing human at the same stop with the
        /// same file, returning false on any exception.
        /// </summary>
        private Boolean IsReusableStandingRiderCurrent(
            OmsiHook.OmsiHumanBeingInst rider,
            Int32 expectedAddress,
            UInt32 expectedIdCode,
            String expectedHumanPath,
            UInt32 stopIdCode)
        {
            try
            {
                // The human index passed is the rider's own current value, so only address and ID
                // code are compared there; TrySelectReusableStandingRider compares the index
                // itself before calling.
                return IsExpectedHumanIdentity(rider, expectedAddress, expectedIdCode, rider.HBIndex) &&
                       IsHumanFile(rider, expectedHumanPath) &&
                       TryCaptureReusableStandingRider(
                           rider,
                           stopIdCode,
                           out Int32 currentAddress,
                           out UInt32 currentIdCode,
                           out String currentHumanPath,
                           out _) &&
                       currentAddress == expectedAddress &&
                       currentIdCode == expectedIdCode &&
                       String.Equals(currentHumanPath, expectedHumanPath, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Looks for the rider's target among route stops after the boarding index and, when found,
        /// returns a copy of the plan exiting there.
        /// </summary>
        private static Boolean TryAlignWheelchairPlanToRiderDestination(
            OmsiHook.OmsiHumanBeingInst rider,
            in WheelchairCompositePlanContext planContext,
            out WheelchairCompositePlanContext alignedPlan)
        {
            // Keeps the original plan as the out value on every false return.
            alignedPlan = planContext;
            String riderTargetStation = (rider.Target_Station ?? String.Empty).Trim();
            // Fails on an empty target, an unreadable active route, or a route identity different
            // from the plan's, since route indexes from another route would be meaningless.
            if (String.IsNullOrWhiteSpace(riderTargetStation) ||
                !TryCaptureActiveGpsHofRoute(
                    planContext.Vehicle,
                    out OmsiHook.OmsiHOF hof,
                    out String[] stopNames,
                    out GpsHofRouteIdentity routeIdentity) ||
                routeIdentity != planContext.RouteIdentity)
            {
                return false;
            }

            // Only stops after the boarding stop are searched; with boarding index 3, indexes 4 to
            // the end are checked, and the first later occurrence that resolves wins.
            for (Int32 routeIndex = planContext.BoardingRouteStopIndex + 1;
                 routeIndex < stopNames.Length;
                 routeIndex++)
            {
                if (!String.Equals(stopNames[routeIndex], riderTargetStation, StringComparison.Ordinal))
                {
                    continue;
                }

                // The route name must also appear as a bus stop ident in the HOF; the first match
                // supplies ExitStopIndex, and a name missing there moves on to the next route
                // occurrence.
                for (Int32 stopIndex = 0; stopIndex < hof.Busstops.Length; stopIndex++)
                {
                    if (!String.Equals(hof.Busstops[stopIndex].ident, riderTargetStation, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    // The caller's plan is copied with only the three exit fields changed.
                    WheelchairCompositePlanContext candidate = planContext;
                    candidate.ExitRouteStopIndex = routeIndex;
                    candidate.ExitStopIndex = stopIndex;
                    candidate.ExitStopName = riderTargetStation;
                    alignedPlan = candidate;
                    return true;
                }
            }

            return false;
        }

        private async Task<Boolean> TryRollbackWheelchairCompositeAsync(
            OmsiHook.OmsiHumanBeingInst? rider,
            Int32 riderAddress,
            UInt32 riderIdCode,
            String riderHumanPath,
            OmsiHook.OmsiHumanBeingInst? chair,
            Int32 chairAddress,
            UInt32 chairIdCode,
            Int32 chairHumanIndex,
            UInt32 vehicleIdCode,
            UInt64 pairNonce,
            WheelchairCompositePrepareLease? prepareLease,
            Boolean retireRider = true,
            String restoreRiderPreTargetStation = "")
        {
            // An owned prepare lease must be cancelled first; if cancellation fails, rollback
            // returns false without touching either human.
            Boolean prepareStillOwned = prepareLease is not null && prepareLease.IsOwned;
            if (prepareStillOwned)
            {
                prepareStillOwned = !await TryCancelOwnedWheelchairCompositePrepareWithRetriesAsync(prepareLease!)
                    .ConfigureAwait(false);
            }

            if (prepareStillOwned)
            {
                return false;
            }

            // With retireRider false the rider counts as removed; the rider is retired with index
            // -1 while the chair uses its exact index.
            Boolean riderRemoved = !retireRider || TryRetireExactHuman(rider, riderAddress, riderIdCode, -1);
            Boolean chairRemoved = TryRetireExactHuman(chair, chairAddress, chairIdCode, chairHumanIndex);
            // The rider census entry is dropped only when the rider was actually retired.
            if (retireRider && riderRemoved)
            {
                RemoveExactReusableStandingRiderCandidate(riderAddress, riderIdCode);
            }

            // Either retirement failing returns false before any recovery data is changed.
            if (!riderRemoved || !chairRemoved)
            {
                return false;
            }

            // Only a chair with a full identity is moved from the unclaimed list to the marked
            // cleanup queue; a full queue fails the rollback.
            if (chair is not null && chairAddress != 0 && chairIdCode != 0 && chairHumanIndex >= 0)
            {
                RemoveExactUnclaimedWheelchairChairCandidate(
                    chairAddress,
                    chairIdCode,
                    chairHumanIndex);

                // Retain only the exact chair proxy so a later cleanup pass can confirm its release.
                if (!TryQueueExactMarkedWheelchairChairCleanupCandidate(
                        chair,
                        chairAddress,
                        chairIdCode,
                        chairHumanIndex))
                {
                    return false;
                }
            }

            // Clears the token and stored plan for this composite; failures inside are swallowed,
            // so rollback continues.
            TryRemoveExactWheelchairCompositeRecovery(
                rider,
                riderAddress,
                riderIdCode,
                riderHumanPath,
                chairIdCode,
                WheelchairChairHumanPath,
                vehicleIdCode,
                pairNonce);

            // One cleanup pass runs with the current vehicle generation, and rollback succeeds
            // only if that pass reports completion.
            WheelchairMarkedChairCleanupResult chairCleanup =
                await CleanupMarkedWheelchairChairReservationsOnceAsync(
                    Volatile.Read(ref activeVehicleGeneration)).ConfigureAwait(false);

            if (!chairCleanup.Completed)
            {
                return false;
            }

            // When the rider is kept, its pre-target station is restored only if its identity and
            // file still match; a null restore value is written as empty.
            if (!retireRider && rider is not null)
            {
                try
                {
                    if (IsExpectedHumanIdentity(rider, riderAddress, riderIdCode, -1) &&
                        IsHumanFile(rider, riderHumanPath))
                    {
                        rider.Pre_Target_Station = restoreRiderPreTargetStation ?? String.Empty;
                    }
                }
                catch
                {
                    // A failure here returns false even though the humans and chair cleanup have
                    // already been handled.
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Overload for callers that need only the combined result, not whether the store saved.
        /// </summary>
        private Boolean TryPersistWheelchairCompositeRecovery(
            OmsiHook.OmsiHumanBeingInst rider,
            in WheelchairRidePlanData plan)
        {
            return TryPersistWheelchairCompositeRecovery(rider, plan, out _);
        }

        private Boolean TryPersistWheelchairCompositeRecovery(
            OmsiHook.OmsiHumanBeingInst rider,
            in WheelchairRidePlanData plan,
            out Boolean storeCommitted)
        {
            // The store save runs first and is reported even if the token step fails.
            storeCommitted = wheelchairRidePlanStore.TrySave(plan);
            Boolean tokenCommitted = false;
            try
            {
                // The token is written into Pre_Target_Station and read back; it counts as
                // committed only when the read-back matches exactly.
                if (WheelchairRidePlanToken.TryEncode(plan, out String token))
                {
                    rider.Pre_Target_Station = token;
                    tokenCommitted = String.Equals(rider.Pre_Target_Station, token, StringComparison.Ordinal);
                }
            }
            catch
            {
            }

            // True needs both copies; storeCommitted lets a caller see that only the store holds
            // the plan.
            return storeCommitted && tokenCommitted;
        }

        private void TryRemoveExactWheelchairCompositeRecovery(
            OmsiHook.OmsiHumanBeingInst? rider,
            Int32 riderAddress,
            UInt32 riderIdCode,
            String riderHumanPath,
            UInt32 chairIdCode,
            String chairHumanPath,
            UInt32 vehicleIdCode,
            UInt64 pairNonce)
        {
            // Any zero identity part, the nonce included, removes nothing.
            if (riderIdCode == 0 || chairIdCode == 0 || vehicleIdCode == 0 || pairNonce == 0)
            {
                return;
            }

            try
            {
                // The rider's field is touched only while the rider still has its exact identity
                // and human file.
                if (rider is not null &&
                    IsExpectedHumanIdentity(rider, riderAddress, riderIdCode, -1) &&
                    IsHumanFile(rider, riderHumanPath))
                {
                    String? preTargetStation = null;
                    try
                    {
                        preTargetStation = rider.Pre_Target_Station;
                    }
                    catch
                    {
                    }

                    // Clears a token-like value that cannot be decoded or that decodes to this
                    // composite; a decodable plan for another composite is left in place.
                    if (WheelchairRidePlanToken.IsTokenCandidate(preTargetStation) &&
                        (!WheelchairRidePlanToken.TryDecode(preTargetStation, out WheelchairRidePlanData decodedPlan) ||
                         DoesWheelchairRidePlanMatchCompositeIdentity(
                             decodedPlan,
                             riderIdCode,
                             vehicleIdCode,
                             riderHumanPath,
                             chairIdCode,
                             chairHumanPath,
                             pairNonce)))
                    {
                        rider.Pre_Target_Station = String.Empty;
                    }
                }
            }
            catch
            {
            }

            try
            {
                // The stored plan is removed only when it is found and matches this composite.
                WheelchairRidePlanLookupResult lookup = wheelchairRidePlanStore.TryLoad(out WheelchairRidePlanData storedPlan);
                if (lookup == WheelchairRidePlanLookupResult.Found &&
                    DoesWheelchairRidePlanMatchCompositeIdentity(
                        storedPlan,
                        riderIdCode,
                        vehicleIdCode,
                        riderHumanPath,
                        chairIdCode,
                        chairHumanPath,
                        pairNonce))
                {
                    // The loaded value is passed back so removal applies only to that plan.
                    wheelchairRidePlanStore.RemoveIfMatches(storedPlan);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Every identity part must match, human paths compared without regard to case, and a zero
        /// nonce never matches.
        /// </summary>
        private static Boolean DoesWheelchairRidePlanMatchCompositeIdentity(
            in WheelchairRidePlanData plan,
            UInt32 riderIdCode,
            UInt32 vehicleIdCode,
            String riderHumanPath,
            UInt32 chairIdCode,
            String chairHumanPath,
            UInt64 pairNonce)
        {
            return plan.OccupantMode == WheelchairOccupantMode.Composite &&
                   plan.HumanIdCode == riderIdCode &&
                   plan.VehicleIdCode == vehicleIdCode &&
                   plan.ChairIdCode == chairIdCode &&
                   String.Equals(plan.RiderHumanPath, riderHumanPath, StringComparison.OrdinalIgnoreCase) &&
                   String.Equals(plan.ChairHumanPath, chairHumanPath, StringComparison.OrdinalIgnoreCase) &&
                   plan.PairNonce == pairNonce &&
                   pairNonce != 0;
        }

        private async Task<Boolean> TryCancelOwnedWheelchairCompositePrepareWithRetriesAsync(
            WheelchairCompositePrepareLease prepareLease)
        {
            // The policy gate, then the RPC capability check; either failing returns false with
            // the lease still owned.
            if (!WheelchairCompositeSafetyPolicy.CanCancelOwnedPrepare(
                    representativeResult: true,
                    validatedServiceOwner: prepareLease.IsOwned) ||
                !omsi!.RemoteMethods.SupportsWheelchairCompositeRpcV1)
            {
                return false;
            }

            // Three attempts with 75 ms and then 200 ms waits between them, and no wait after the
            // last.
            for (Int32 attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    OmsiHook.OmsiWheelchairCompositeStatus status =
                        await omsi.RemoteMethods.GetWheelchairCompositeStatus().ConfigureAwait(false);
                    // An inactive service has nothing to cancel, so the lease is released and
                    // cancellation counts as successful.
                    if (status.Phase == OmsiHook.OmsiWheelchairCompositePhase.Inactive)
                    {
                        prepareLease.Relinquish();
                        return true;
                    }

                    // Lost ownership or a changed chair identity or file ends at once without
                    // sending a cancel.
                    if (!prepareLease.IsOwned ||
                        !IsExpectedHumanIdentity(
                            prepareLease.Chair,
                            prepareLease.ChairAddress,
                            prepareLease.ChairIdCode,
                            prepareLease.ChairHumanIndex) ||
                        !IsHumanFile(prepareLease.Chair, WheelchairChairHumanPath))
                    {
                        return false;
                    }

                    // Null when the remote call threw, which counts as unsuccessful.
                    OmsiHook.OmsiWheelchairCompositeCancelResult? cancelResult =
                        await TryInvokeWheelchairCompositeCancelAsync().ConfigureAwait(false);

                    // Only a successful result relinquishes the lease; an exception anywhere in
                    // the attempt falls through to the retry wait.
                    if (IsSuccessfulWheelchairCompositeCancel(cancelResult))
                    {
                        prepareLease.Relinquish();
                        return true;
                    }
                }
                catch
                {
                }

                // No delay after the final attempt, so the method returns false immediately.
                if (attempt + 1 < 3)
                {
                    await Task.Delay(attempt == 0 ? 75 : 200).ConfigureAwait(false);
                }
            }

            return false;
        }

        /// <summary>
        /// Converts any exception from the remote cancel into null so the retry loop treats it as a
        /// failed attempt.
        /// </summary>
        private async Task<OmsiHook.OmsiWheelchairCompositeCancelResult?> TryInvokeWheelchairCompositeCancelAsync()
        {
            try
            {
                return await omsi!.RemoteMethods.CancelWheelchairComposite().ConfigureAwait(false);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Cancelled, AlreadyInactive and CancellationRequested count as success, the last even
        /// though it reports only a request; null and every other result fail.
        /// </summary>
        private static Boolean IsSuccessfulWheelchairCompositeCancel(
            OmsiHook.OmsiWheelchairCompositeCancelResult? result)
        {
            return result == OmsiHook.OmsiWheelchairCompositeCancelResult.Cancelled ||
                   result == OmsiHook.OmsiWheelchairCompositeCancelResult.AlreadyInactive ||
                   result == OmsiHook.OmsiWheelchairCompositeCancelResult.CancellationRequested;
        }
    }
}
