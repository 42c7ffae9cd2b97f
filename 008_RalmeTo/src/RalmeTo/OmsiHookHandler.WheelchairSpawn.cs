/*
 * Spawns a wheelchair passenger at a stop in one of two modes. Composite mode pairs a separate
 * chair human with a standing rider and has the native module attach them. Integrated mode creates
 * a single rider and has the native module draw a wheelchair model on it under a presentation
 * nonce. Both paths create or reuse humans through remote methods, check that the active vehicle
 * generation has not moved across awaits, and persist a recovery plan before the native binding.
 * On failure they undo what they had built. Integrated mode first ensures the visual asset is
 * uploaded; the texture goes up through a remote staging block, one mip level at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using RalmeTo.Services;
using OmsiHook;

namespace RalmeTo
{
    public partial class OmsiHookHandler : IDisposable
    {
        /// <summary>
        /// Builds the composite pair. It takes a chair from the unclaimed cache or validates a
        /// newly obtained one, prepares it natively, then creates the rider with short retries or
        /// reuses a standing one. It persists the plan, attaches, and records the pair. Any
        /// exception hands every identity collected so far to the rollback.
        /// </summary>
        private async Task<WheelchairOccupantIdentity> SpawnCompositeWheelchairAtStopAsync(
            uint stopIdCode,
            int expectedGeneration,
            WheelchairBusProfile profile,
            WheelchairCompositePlanContext planContext)
        {
            // These locals start at sentinel values (null, 0, -1, empty) so the rollback in the
            // catch block can tell which steps had completed when the failure happened.
            OmsiHumanBeingInst chair = null;
            OmsiHumanBeingInst rider = null;
            int chairAddress = 0;
            uint chairIdCode = 0;
            int chairHumanIndex = -1;
            int riderAddress = 0;
            uint riderIdCode = 0;
            var riderHumanPath = string.Empty;
            // The nonce is created before any step that can fail, so the persisted plan, the
            // remembered pair and the rollback all refer to the same value.
            var pairNonce = CreateWheelchairPairNonce();
            // Stays true for a rider created here. It becomes false once an existing standing
            // rider is reused, so rollback does not retire a passenger that existed before this
            // call.
            var retireRiderOnRollback = true;
            var reusedRiderOriginalPreTargetStation = string.Empty;
            // Starts as the caller's plan context. It is replaced when a reused rider brings its
            // own context, and later steps and the rollback read only this copy.
            var effectivePlanContext = planContext;
            // Stays null until native preparation succeeds. Rollback receives it still held; only
            // the success path relinquishes it.
            WheelchairCompositePrepareLease prepareLease = null;

            try
            {
                var previousStatus = await omsi.RemoteMethods.GetWheelchairCompositeStatus()
                    .ConfigureAwait(false);
                // A non-idle native phase gets one attempt to clear an unclaimed terminal
                // composite. Status is re-read only when that attempt reports success, and
                // anything but Idle afterwards aborts.
                if (previousStatus.Phase != OmsiHook.OmsiWheelchairCompositePhase.Idle
                    && await TryClearUnclaimedTerminalCompositeAsync(previousStatus.Phase)
                        .ConfigureAwait(false))
                {
                    previousStatus = await omsi.RemoteMethods.GetWheelchairCompositeStatus()
                        .ConfigureAwait(false);
                }
                if (previousStatus.Phase != OmsiHook.OmsiWheelchairCompositePhase.Idle)
                {
                    throw new InvalidOperationException(
                        "Nativní modul už spravuje nebo obnovuje jiný pár cestujícího a vozíku.");
                }

                // Returns a not-completed result when the generation moved, the cleanup RPC is
                // unsupported, a ride plan is stored, or the native phase is not idle. Each of
                // those stops the spawn here.
                var previousCleanup = await CleanupMarkedWheelchairChairReservationsOnceAsync(
                    expectedGeneration).ConfigureAwait(false);
                if (!previousCleanup.Completed)
                {
                    throw new InvalidOperationException(
                        "Starý vozík ještě nemá potvrzené bezpečné uvolnění místa na zastávce.");
                }
                riderHumanPath =
                    SelectWheelchairRiderHumanPath(expectedGeneration);

                // A cached unclaimed chair for this stop and generation is preferred, so that a
                // chair left over from an earlier attempt is used again rather than adding
                // another.
                var cachedChair = await SelectSingleUnclaimedWheelchairChairGloballyAsync(
                    stopIdCode, expectedGeneration).ConfigureAwait(false);
                if (cachedChair != null)
                {
                    chair = cachedChair.Value.Human;
                    chairAddress = cachedChair.Value.Address;
                    chairIdCode = cachedChair.Value.IdCode;
                    chairHumanIndex = cachedChair.Value.HumanIndex;
                }
                else
                {
                    try
                    {
                        // The returned chair is validated below like any other. A
                        // no-free-standing-place failure is turned into a capacity exception so
                        // the caller can tell it apart from other failures.
                        chair = await RejectLegacyCompositeChairCreationAsync()
                            .ConfigureAwait(false);
                    }
                    catch (InvalidOperationException ex)
                        when (IsNoFreeStandingPassengerException(ex))
                    {
                        throw new WheelchairStopCapacityException(
                            "Na zastávce není volné stojící místo pro přípravu vozíku.");
                    }
                    // The assignments inside the condition fill address, ID code and human index
                    // in order. Short-circuiting means a failed check leaves the later fields at
                    // their sentinels for the rollback.
                    if (!TryGetObjectAddress(chair, out chairAddress)
                        || (chairIdCode = chair.IDCode) == 0
                        || (chairHumanIndex = chair.HBIndex) < 0
                        || !IsHumanFile(chair, WheelchairChairHumanPath))
                    {
                        throw new InvalidOperationException(
                            "OMSI nevytvořilo platnou identitu vozíku.");
                    }
                    // The new chair goes into the bounded cache before preparation, so a failure
                    // after this point leaves it findable as an unclaimed candidate. A full cache
                    // aborts the spawn.
                    if (!TryAddUnclaimedWheelchairChairCandidate(new WheelchairUnclaimedChairCandidate(
                        chair, chairAddress, chairIdCode, chairHumanIndex, stopIdCode)))
                    {
                        throw new InvalidOperationException(
                            "Nový vozík se nevešel do omezené přesné cache.");
                    }
                }

                OmsiWheelchairCompositePrepareResult prepareResult;
                try
                {
                    prepareResult = await PrepareExactWheelchairChairWithStabilizationAsync(
                        chair, chairAddress, chairIdCode, chairHumanIndex, stopIdCode)
                        .ConfigureAwait(false);
                }
                catch (InvalidOperationException ex)
                    when (IsDeterministicWheelchairChairReservationRejection(ex))
                {
                    throw new WheelchairStopCapacityException(
                        "Vozík na zastávce nezískal bezpečné stojící místo.", ex);
                }
                // The enum is compared as an integer, so zero and every negative value count as
                // failure. Only positive results continue.
                if ((int)prepareResult <= 0)
                {
                    throw new InvalidOperationException(
                        $"Nativní příprava vozíku selhala ({prepareResult}).");
                }
                // Once the chair is prepared it stops being an unclaimed candidate, and the lease
                // takes over its identity for rollback purposes.
                RemoveExactUnclaimedWheelchairChairCandidate(
                    chairAddress, chairIdCode, chairHumanIndex);
                prepareLease = new WheelchairCompositePrepareLease(
                    chair, chairAddress, chairIdCode, chairHumanIndex);
                // CompareExchange with 0 and 0 reads the field atomically without changing it. A
                // different value means the vehicle generation changed while preparation was
                // awaited.
                if (expectedGeneration != Interlocked.CompareExchange(
                    ref activeVehicleGeneration, 0, 0))
                {
                    throw new InvalidOperationException(
                        "Situace OMSI se během přípravy vozíku změnila.");
                }
                InvalidOperationException lastRiderFailure = null;
                // Up to three creation attempts, waiting 0, 50 and then 125 ms first, so about 175
                // ms in all. Only no-free-standing-place failures are retried and remembered.
                // Other exceptions go straight to the catch block. If all three fail, rider is
                // still null.
                foreach (var delayMs in new[] { 0, 50, 125 })
                {
                    if (delayMs > 0)
                    {
                        await Task.Delay(delayMs).ConfigureAwait(false);
                    }
                    try
                    {
                        rider = await omsi.RemoteMethods
                            .OmsiCreateStandingPassenger(riderHumanPath, stopIdCode)
                            .ConfigureAwait(false);
                        break;
                    }
                    catch (InvalidOperationException ex)
                        when (IsNoFreeStandingPassengerException(ex))
                    {
                        lastRiderFailure = ex;
                    }
                }
                if (rider == null)
                {
                    // The fallback reuses an existing standing rider at the stop. Its outputs
                    // overwrite the rider path, the effective plan context and the original
                    // pre-target station that the rollback needs to restore.
                    if (!TrySelectReusableStandingRider(
                        stopIdCode, planContext, out rider, out riderAddress, out riderIdCode,
                        out riderHumanPath, out reusedRiderOriginalPreTargetStation,
                        out effectivePlanContext))
                    {
                        throw new WheelchairStopCapacityException(
                            lastRiderFailure?.Message
                                ?? "Na zastávce není volné stojící místo pro cestujícího.");
                    }
                    retireRiderOnRollback = false;
                }
                // A reused rider was picked before these awaits, so its address, ID code, path and
                // stop are checked again before the rider is bound to the chair.
                if (!retireRiderOnRollback && !IsReusableStandingRiderCurrent(
                    rider, riderAddress, riderIdCode, riderHumanPath, stopIdCode))
                {
                    throw new InvalidOperationException(
                        "Vybraný stojící cestující se během přípravy vozíku změnil.");
                }
                // For a created rider this fills address and ID code for the first time. For a
                // reused one it re-reads them. The human index is checked but not kept.
                if (!TryGetObjectAddress(rider, out riderAddress)
                    || (riderIdCode = rider.IDCode) == 0
                    || rider.HBIndex < 0
                    || !IsHumanFile(rider, riderHumanPath))
                {
                    throw new InvalidOperationException(
                        "OMSI nevytvořilo platnou identitu cestujícího.");
                }
                // Applies only to a rider created here. A capture of that rider must match its
                // address, ID code, this stop and the path (compared case-insensitively), and the
                // rider must fit into the reusable cache. Any mismatch, or a full cache, aborts
                // the spawn.
                if (retireRiderOnRollback && !(TryCaptureReusableStandingRiderAtAnyStop(
                    rider, out var capturedRiderAddress, out var capturedRiderIdCode,
                    out var capturedRiderHumanIndex, out var capturedRiderPath,
                    out var capturedPreTargetStation, out var capturedLaunchStopIdCode)
                    && capturedRiderAddress == riderAddress
                    && capturedRiderIdCode == riderIdCode
                    && capturedLaunchStopIdCode == stopIdCode
                    && string.Equals(
                        capturedRiderPath, riderHumanPath,
                        StringComparison.OrdinalIgnoreCase)
                    && TryAddReusableStandingRiderCandidate(
                        new WheelchairReusableStandingRiderCandidate(
                            rider, capturedRiderAddress, capturedRiderIdCode,
                            capturedRiderHumanIndex, capturedRiderPath,
                            capturedPreTargetStation, capturedLaunchStopIdCode))))
                {
                    throw new InvalidOperationException(
                        "Nový cestující se nevešel do omezené přesné cache.");
                }

                // The plan combines the effective context with the exact rider and chair
                // identities, a UTC timestamp and the pair nonce. Composite mode is the only mode
                // that fills the chair fields.
                var pendingPlan = new WheelchairRidePlanData(
                    riderIdCode,
                    effectivePlanContext.VehicleIdCode,
                    effectivePlanContext.ScheduleKey,
                    effectivePlanContext.RouteIdentity,
                    effectivePlanContext.BoardingRouteStopIndex,
                    effectivePlanContext.ExitRouteStopIndex,
                    effectivePlanContext.ExitStopIndex,
                    effectivePlanContext.ExitStopName,
                    DateTimeOffset.UtcNow,
                    WheelchairOccupantMode.Composite,
                    chairIdCode,
                    chairHumanIndex,
                    WheelchairChairHumanPath,
                    riderHumanPath,
                    pairNonce);
                // The plan is stored before the native attach, so an attached pair always has a
                // persisted record of its exact identities.
                if (!TryPersistWheelchairCompositeRecovery(rider, pendingPlan))
                {
                    throw new InvalidOperationException(
                        "Před nativním spojením se nepodařilo bezpečně uložit přesnou identitu páru.");
                }

                // The vehicle and generation are checked again immediately before the irreversible
                // native step, because the persist call may have taken time.
                if (!IsExpectedActiveVehicle(effectivePlanContext.Vehicle,
                    effectivePlanContext.VehicleIdCode, expectedGeneration))
                {
                    throw new InvalidOperationException(
                        "Situace OMSI se před spojením uloženého páru změnila.");
                }
                if (!await AttachWheelchairCompositeAndConfirmAsync(rider, chair, profile)
                    .ConfigureAwait(false))
                {
                    throw new InvalidOperationException(
                        "Nativní spojení cestujícího s vozíkem nebylo potvrzeno.");
                }
                // After a confirmed attach the rider is no longer a reusable candidate, and the
                // pair is remembered under this generation and vehicle.
                RemoveExactReusableStandingRiderCandidate(riderAddress, riderIdCode);
                RememberAttachedWheelchairComposite(
                    expectedGeneration,
                    effectivePlanContext.VehicleIdCode,
                    riderAddress,
                    riderIdCode,
                    chairAddress,
                    chairIdCode,
                    chairHumanIndex,
                    pairNonce);
                // The lease is relinquished only on this success path; on any earlier failure the
                // rollback receives it still held.
                prepareLease.Relinquish();

                // The retire flag and the original pre-target station travel with the identity, so
                // later teardown knows whether the rider was created or borrowed.
                return new WheelchairOccupantIdentity(
                    rider,
                    riderAddress,
                    riderIdCode,
                    riderHumanPath,
                    WheelchairOccupantMode.Composite,
                    chair,
                    chairAddress,
                    chairIdCode,
                    chairHumanIndex,
                    WheelchairChairHumanPath,
                    pairNonce,
                    retireRiderOnRollback,
                    reusedRiderOriginalPreTargetStation);
            }
            catch (Exception exception)
            {
                // Rollback receives exactly what was collected, including sentinel values for
                // steps that never ran. It reports whether the context had already been
                // invalidated.
                var contextAlreadyInvalidated = await TryRollbackWheelchairCompositeAsync(
                    rider,
                    riderAddress,
                    riderIdCode,
                    riderHumanPath,
                    chair,
                    chairAddress,
                    chairIdCode,
                    chairHumanIndex,
                    effectivePlanContext.VehicleIdCode,
                    pairNonce,
                    prepareLease,
                    retireRiderOnRollback,
                    reusedRiderOriginalPreTargetStation)
                    .ConfigureAwait(false);
                // A capacity failure is reported as such only when rollback confirms the context
                // is gone. Otherwise it is wrapped as a general failure, with the original kept as
                // the inner exception.
                if (!contextAlreadyInvalidated && exception is WheelchairStopCapacityException)
                {
                    throw new InvalidOperationException(
                        "Kapacitní neúspěch nelze uzavřít, dokud se neuvolní přesná nativní relace.",
                        exception);
                }
                // Rethrows the original exception with its stack trace intact. The plain throw
                // after it never runs, but without it the end of the method would be reachable and
                // the non-void method would not compile.
                ExceptionDispatchInfo.Capture(exception).Throw();
                throw;
            }
        }

        /// <summary>
        /// Integrated mode: one ordinary rider, with the wheelchair drawn natively under a
        /// presentation nonce. The feature flag and the visual asset are checked before any human
        /// is created, so these early failures leave nothing to clean up.
        /// </summary>
        private async Task<WheelchairOccupantIdentity> SpawnIntegratedWheelchairAtStopAsync(
            uint stopIdCode,
            int expectedGeneration,
            WheelchairBusProfile profile,
            WheelchairCompositePlanContext planContext)
        {
            if (!SupportsIntegratedWheelchairPresentation)
            {
                throw new InvalidOperationException(
                    "Nativní modul pro model vozíku u cestujícího není připravený.");
            }
            if (!await EnsureWheelchairRiderVisualAssetReadyAsync().ConfigureAwait(false))
            {
                throw new InvalidOperationException(
                    "Nativní model vozíku se nepodařilo jednorázově připravit.");
            }

            OmsiHumanBeingInst rider = null;
            int riderAddress = 0;
            uint riderIdCode = 0;
            int riderHumanIndex = -1;
            var riderHumanPath = string.Empty;
            var presentationNonce = CreateWheelchairPresentationNonce();
            // Set just before the plan is persisted. The catch block removes a stored plan only
            // when this has a value and the stored plan matches it.
            WheelchairRidePlanData? provisionalPlan = null;
            // Becomes true only on a positive begin result. From then on the catch block must
            // cancel the native presentation under the same nonce.
            var presentationStarted = false;

            try
            {
                riderHumanPath = SelectWheelchairRiderHumanPath(expectedGeneration);
                var omsiRoot = GetWheelchairOmsiRoot();
                // Trims any trailing separators and appends exactly one. A root ending in "\\" or
                // "/" and one without both become the same prefix with a single separator.
                var omsiRootWithSeparator = omsiRoot.TrimEnd(
                    Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar)
                    + Path.DirectorySeparatorChar;
                // Replaces the selected path with its normalized form against the root. A path
                // that fails the check aborts before any human exists.
                if (!TryNormalizeMapHumanPath(
                    riderHumanPath,
                    omsiRoot,
                    omsiRootWithSeparator,
                    out riderHumanPath))
                {
                    throw new InvalidOperationException(
                        "Vybraný běžný model cestujícího neprošel kontrolou integrity.");
                }

                try
                {
                    // Unlike composite mode there is no retry and no reuse of an existing rider. A
                    // full stop fails at once as a capacity exception.
                    rider = await omsi.RemoteMethods
                        .OmsiCreateStandingPassenger(riderHumanPath, stopIdCode)
                        .ConfigureAwait(false);
                }
                catch (InvalidOperationException ex)
                    when (IsNoFreeStandingPassengerException(ex))
                {
                    throw new WheelchairStopCapacityException(
                        "Na zastávce není volné stojící místo pro vozíčkáře.", ex);
                }
                if (!TryGetObjectAddress(rider, out riderAddress)
                    || (riderIdCode = rider.IDCode) == 0
                    || (riderHumanIndex = rider.HBIndex) < 0
                    || !IsHumanFile(rider, riderHumanPath))
                {
                    throw new InvalidOperationException(
                        "OMSI nevytvořilo platnou identitu vozíčkáře.");
                }
                // Both the atomic generation read and the active vehicle identity must still match
                // after the creation await.
                if (expectedGeneration != Interlocked.CompareExchange(
                        ref activeVehicleGeneration, 0, 0)
                    || !IsExpectedActiveVehicle(planContext.Vehicle,
                        planContext.VehicleIdCode, expectedGeneration))
                {
                    throw new InvalidOperationException(
                        "Situace OMSI se během vytvoření vozíčkáře změnila.");
                }

                // No separate chair human exists, so the chair fields are 0, -1 and empty, and the
                // presentation nonce takes the place of the pair nonce.
                provisionalPlan = new WheelchairRidePlanData(
                    riderIdCode,
                    planContext.VehicleIdCode,
                    planContext.ScheduleKey,
                    planContext.RouteIdentity,
                    planContext.BoardingRouteStopIndex,
                    planContext.ExitRouteStopIndex,
                    planContext.ExitStopIndex,
                    planContext.ExitStopName,
                    DateTimeOffset.UtcNow,
                    WheelchairOccupantMode.IntegratedModel,
                    0,
                    -1,
                    string.Empty,
                    riderHumanPath,
                    presentationNonce);
                if (!TryPersistWheelchairCompositeRecovery(
                    rider, provisionalPlan.Value))
                {
                    throw new InvalidOperationException(
                        "Nepodařilo se uložit přesnou identitu vozíčkáře.");
                }

                // The pose is solved from the rider's own human data. The failure text is appended
                // to the exception message.
                if (!WheelchairPoseSolverOmsiAdapter.TrySolve(
                    rider.Human, WheelchairPoseTargets.Production,
                    out var pose, out var poseFailure) || pose == null)
                {
                    throw new InvalidOperationException(
                        "Nepodařilo se připravit polohu cestujícího na vozíku: " + poseFailure);
                }
                // Packs the boolean mask into a bit field, where entry i sets bit i. For example,
                // [true, false, true] gives binary 101, which is 5. C# uses only the low five bits
                // of a uint shift count, so an entry at index 32 or above lands on bit index mod
                // 32.
                var poseMask = pose.Mask.ToArray();
                uint nativePoseMask = 0;
                for (var index = 0; index < poseMask.Length; index++)
                {
                    if (poseMask[index])
                    {
                        nativePoseMask |= 1U << index;
                    }
                }
                // The native side receives the exact rider identity, the nonce, the asset ID, the
                // profile's seat height and the solved pose. Only a positive return value counts
                // as started.
                var beginResult = await omsi.RemoteMethods
                    .BeginWheelchairRiderPresentationV2(
                        riderAddress,
                        riderIdCode,
                        riderHumanIndex,
                        presentationNonce,
                        WheelchairVisualAssetId,
                        profile.CompositeSeatHeight,
                        nativePoseMask,
                        pose.Angles.ToArray(),
                        pose.RootVerticalOffset,
                        pose.RootLongitudinalOffset)
                    .ConfigureAwait(false);
                presentationStarted = beginResult > 0;
                if (!presentationStarted)
                {
                    throw new InvalidOperationException(
                        $"Nativní připojení modelu vozíku selhalo ({beginResult}).");
                }
                // Even a started presentation is accepted only when its native status is healthy
                // and the rider still has the same identity and human file.
                var presentationStatus = await omsi.RemoteMethods
                    .GetWheelchairRiderPresentationStatusV1(presentationNonce)
                    .ConfigureAwait(false);
                if (!presentationStatus.IsHealthy
                    || !IsExpectedHumanIdentity(rider, riderAddress, riderIdCode, riderHumanIndex)
                    || !IsHumanFile(rider, riderHumanPath))
                {
                    throw new InvalidOperationException(
                        "Model vozíku nebyl potvrzen pro přesného cestujícího.");
                }

                // The returned identity has no chair, and its retire flag is true, because this
                // rider was always created here.
                return new WheelchairOccupantIdentity(
                    rider,
                    riderAddress,
                    riderIdCode,
                    riderHumanPath,
                    WheelchairOccupantMode.IntegratedModel,
                    null,
                    0,
                    0,
                    -1,
                    string.Empty,
                    presentationNonce,
                    true,
                    string.Empty);
            }
            catch
            {
                // Cancel exceptions are swallowed so that removing the plan and retiring the rider
                // still run before the original exception is rethrown.
                if (presentationStarted && rider != null)
                {
                    // Native pending and driver presentation cleanup require the exact nonce.
                    try
                    {
                        await omsi.RemoteMethods.CancelWheelchairRiderPresentationV1(
                            rider, presentationNonce).ConfigureAwait(false);
                    }
                    catch
                    {
                    }
                }
                if (provisionalPlan.HasValue)
                {
                    var plan = provisionalPlan.Value;
                    wheelchairRidePlanStore.RemoveIfMatches(plan);
                }
                // The rider is retired only when both address and ID code were obtained. Otherwise
                // there is no exact identity to retire.
                if (rider != null && riderAddress != 0 && riderIdCode != 0)
                {
                    TryRetireExactHuman(
                        rider, riderAddress, riderIdCode, riderHumanIndex);
                }
                throw;
            }
        }

        /// <summary>
        /// Re-applies the integrated presentation to an existing rider, using the stored pair
        /// nonce. Every precondition failure, rejection or exception returns false instead of
        /// throwing. The nonce must be nonzero and fit in 32 bits, which makes the unchecked cast
        /// below lossless. The restored ordinary rider path must equal the expected path, compared
        /// case-insensitively.
        /// </summary>
        private async Task<bool> BindWheelchairIntegratedPresentationCoreAsync(
            OmsiHumanBeingInst rider,
            int riderAddress,
            uint riderIdCode,
            string riderHumanPath,
            ulong pairNonce,
            WheelchairBusProfile profile)
        {
            if (!SupportsIntegratedWheelchairPresentation
                || pairNonce == 0u || pairNonce > uint.MaxValue
                || !IsExpectedHumanIdentity(
                    rider, riderAddress, riderIdCode, rider.HBIndex)
                || !IsHumanFile(rider, riderHumanPath)
                || !TryGetOrdinaryWheelchairRiderPath(rider, out var restoredMap)
                || !string.Equals(restoredMap, riderHumanPath,
                    StringComparison.OrdinalIgnoreCase)
                || !WheelchairPoseSolverOmsiAdapter.TrySolve(
                    rider.Human, WheelchairPoseTargets.Production,
                    out var pose, out _) || pose == null)
            {
                return false;
            }

            // Same bit packing as in the spawn path: mask entry i sets bit i.
            var poseMask = pose.Mask.ToArray();
            uint nativePoseMask = 0;
            for (var index = 0; index < poseMask.Length; index++)
            {
                if (poseMask[index])
                {
                    nativePoseMask |= 1U << index;
                }
            }
            try
            {
                // The asset is ensured only after the cheap identity checks. It sits inside the
                // try block, so exceptions raised during upload also produce false.
                if (!await EnsureWheelchairRiderVisualAssetReadyAsync().ConfigureAwait(false))
                {
                    return false;
                }
                var nonce = unchecked((uint)pairNonce);
                var result = await omsi.RemoteMethods
                    .BeginWheelchairRiderPresentationV2(
                        riderAddress,
                        riderIdCode,
                        rider.HBIndex,
                        nonce,
                        WheelchairVisualAssetId,
                        profile.CompositeSeatHeight,
                        nativePoseMask,
                        pose.Angles.ToArray(),
                        pose.RootVerticalOffset,
                        pose.RootLongitudinalOffset)
                    .ConfigureAwait(false);
                if (result <= 0)
                {
                    return false;
                }
                var status = await omsi.RemoteMethods
                    .GetWheelchairRiderPresentationStatusV1(nonce)
                    .ConfigureAwait(false);
                // Success needs a healthy status and an unchanged rider identity and file, re-read
                // after the awaits.
                return status.IsHealthy
                    && IsExpectedHumanIdentity(
                        rider, riderAddress, riderIdCode, rider.HBIndex)
                    && IsHumanFile(rider, riderHumanPath);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true as soon as the native status reports the asset Ready. Otherwise uploads run
        /// one at a time under the gate, and the status is re-checked after the wait so a
        /// concurrent caller's finished upload is not repeated. Every Ready outcome clears both
        /// flags. Failures are traced and return false, and the gate is always released.
        /// </summary>
        private async Task<bool> EnsureWheelchairRiderVisualAssetReadyAsync()
        {
            if (!SupportsIntegratedWheelchairPresentation)
            {
                return false;
            }
            var remote = omsi.RemoteMethods;
            if (await remote.GetWheelchairRiderVisualAssetStatusV1(WheelchairVisualAssetId)
                .ConfigureAwait(false) == OmsiWheelchairRiderVisualAssetStatus.Ready)
            {
                // Volatile writes make the cleared flags visible to threads that read them with
                // Volatile.Read.
                Volatile.Write(ref wheelchairVisualContextInvalidated, 0);
                Volatile.Write(ref wheelchairVisualAssetMissing, 0);
                return true;
            }
            await wheelchairVisualUploadGate.WaitAsync().ConfigureAwait(false);
            try
            {
                // The feature flag and the remote methods are read again, because either may have
                // changed while this call waited for the gate.
                if (!SupportsIntegratedWheelchairPresentation)
                {
                    return false;
                }
                remote = omsi.RemoteMethods;
                if (await remote.GetWheelchairRiderVisualAssetStatusV1(
                        WheelchairVisualAssetId)
                    .ConfigureAwait(false) == OmsiWheelchairRiderVisualAssetStatus.Ready)
                {
                    Volatile.Write(ref wheelchairVisualContextInvalidated, 0);
                    Volatile.Write(ref wheelchairVisualAssetMissing, 0);
                    return true;
                }
                var resources = WheelchairRuntimeVisual.Value;
                OmsiHook.D3DTexture texture = null;
                try
                {
                    texture = omsi.CreateTextureObject();
                    await texture.CreateD3DTexture(
                            resources.TextureWidth, resources.TextureHeight,
                            OmsiRemoteMethods.D3DFORMAT.D3DFMT_A8R8G8B8,
                            checked(ManagedExplicitMipLevels
                                    | (uint)resources.TextureMipChain.LevelCount),
                            false)
                        .ConfigureAwait(false);
                    await UploadWheelchairTextureMipChainAsync(
                            remote, texture, resources)
                        .ConfigureAwait(false);
                    var result = await remote.UploadWheelchairRiderVisualV1(
                        WheelchairVisualAssetId,
                        resources.Vertices,
                        resources.Indices,
                        texture.TextureAddress).ConfigureAwait(false);
                    // Both Created and AlreadyPresent are accepted, but readiness is still
                    // confirmed by a fresh status read.
                    if (result is not (OmsiWheelchairRiderVisualUploadResult.Created
                        or OmsiWheelchairRiderVisualUploadResult.AlreadyPresent))
                    {
                        WheelchairLifecycleTrace.Write(
                            $"visual asset upload rejected result={result}");
                        return false;
                    }
                    var ready = await remote.GetWheelchairRiderVisualAssetStatusV1(
                        WheelchairVisualAssetId).ConfigureAwait(false)
                        == OmsiWheelchairRiderVisualAssetStatus.Ready;
                    if (ready)
                    {
                        Volatile.Write(ref wheelchairVisualContextInvalidated, 0);
                        Volatile.Write(ref wheelchairVisualAssetMissing, 0);
                    }
                    return ready;
                }
                finally
                {
                    // The temporary texture is released in every case once it has an address,
                    // whether or not the upload succeeded. Release errors are swallowed so they
                    // cannot replace the result.
                    if (texture != null && texture.TextureAddress != 0)
                    {
                        try
                        {
                            await texture.ReleaseTexture().ConfigureAwait(false);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WheelchairLifecycleTrace.Write(
                    "visual asset upload exception="
                    + ex.GetBaseException().Message);
                return false;
            }
            finally
            {
                wheelchairVisualUploadGate.Release();
            }
        }

        /// <summary>
        /// Binds delegates by reflection to the OMSI memory object's allocate, free and byte-write
        /// methods, then reserves one remote staging block. Each mip level is streamed through that
        /// block in chunks and committed. Level 0 comes from TextureBgra, and the remaining levels
        /// are slices of the shared mip-chain pixel buffer.
        /// </summary>
        private async Task UploadWheelchairTextureMipChainAsync(
            OmsiHook.OmsiRemoteMethods remote,
            OmsiHook.D3DTexture texture,
            WheelchairRuntimeVisualAsset resources)
        {
            // A null property or a null value both end in the same InvalidOperationException.
            var omsiObjectMemory = OmsiObjectMemoryProperty?.GetValue(omsi.Globals)
                ?? throw new InvalidOperationException(
                    "OMSI memory is unavailable for the wheelchair texture upload.");
            var memoryType = omsiObjectMemory.GetType();
            var allocateMethod = memoryType.GetMethod(
                "AllocRemoteMemory",
                BindingFlags.Public | BindingFlags.Instance,
                null,
                new[] { typeof(int), typeof(bool) },
                null)
                ?? throw new MissingMethodException(
                    memoryType.FullName, "AllocRemoteMemory(Int32, Boolean)");
            var freeMethod = memoryType.GetMethod(
                "FreeRemoteMemory",
                BindingFlags.Public | BindingFlags.Instance,
                null,
                new[] { typeof(int), typeof(bool) },
                null)
                ?? throw new MissingMethodException(
                    memoryType.FullName, "FreeRemoteMemory(Int32, Boolean)");
            // WriteMemory is matched by shape: a generic definition taking an int and an array.
            // SingleOrDefault throws if more than one method matches.
            var writeMethodDefinition = memoryType.GetMethods(
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                .SingleOrDefault(method =>
                    method.Name == "WriteMemory"
                    && method.IsGenericMethodDefinition
                    && method.GetParameters() is { Length: 2 } parameters
                    && parameters[0].ParameterType == typeof(int)
                    && parameters[1].ParameterType.IsArray)
                ?? throw new MissingMethodException(
                    memoryType.FullName, "WriteMemory<Byte>(Int32, Byte[])");
            var writeMethod = writeMethodDefinition.MakeGenericMethod(typeof(byte));
            // CreateDelegate throws when a method's signature does not exactly match the delegate
            // type, so a changed memory API fails here rather than during the upload.
            var allocate = (Func<int, bool, Task<int>>)allocateMethod.CreateDelegate(
                typeof(Func<int, bool, Task<int>>), omsiObjectMemory);
            var free = (Action<int, bool>)freeMethod.CreateDelegate(
                typeof(Action<int, bool>), omsiObjectMemory);
            var write = (Action<int, byte[]>)writeMethod.CreateDelegate(
                typeof(Action<int, byte[]>), omsiObjectMemory);

            var stagingAddress = 0;
            var stagingSize = WheelchairTextureStagingBytes;
            // Starting from size S, the attempts are S, S/2, S/4 and so on, halving only on
            // OutOfMemoryException, until one allocation succeeds or the size falls below the
            // minimum. Other exceptions propagate.
            while (stagingAddress == 0 && stagingSize >= MinimumWheelchairTextureStagingBytes)
            {
                try
                {
                    stagingAddress = await allocate(stagingSize, true).ConfigureAwait(false);
                }
                catch (OutOfMemoryException)
                {
                    // Reduce this temporary work block only on provider exhaustion; never texture size.
                    stagingSize /= 2;
                }
            }
            if (stagingAddress == 0)
            {
                throw new OutOfMemoryException(
                    "OMSI could not reserve even a 32 KiB wheelchair texture staging block.");
            }
            // The managed buffer matches the remote block size. Each pass writes the whole array,
            // but the append call is given only chunkSize, so stale bytes past the chunk are not
            // used.
            var staging = GC.AllocateUninitializedArray<byte>(stagingSize);

            // Streams one mip level: begin, chunked appends, commit. The byte count is width ×
            // height × 4, for 32-bit A8R8G8B8 pixels. A 64×64 level is 16384 bytes, which an
            // 8192-byte buffer sends in two chunks. checked throws on overflow, and Slice throws
            // if the source is shorter than the byte count.
            async Task WriteStagedAsync(ReadOnlyMemory<byte> source, int width, int height, uint mipLevel)
            {
                await texture.BeginTextureMipLevelAdd(width, height, mipLevel).ConfigureAwait(false);
                var byteCount = checked(width * height * sizeof(int));
                for (var offset = 0; offset < byteCount; offset += staging.Length)
                {
                    var chunkSize = Math.Min(staging.Length, byteCount - offset);
                    source.Slice(offset, chunkSize).CopyTo(staging);
                    write(stagingAddress, staging);
                    await remote.AppendTextureMipChunkV3(
                        texture.TextureAddress, stagingAddress, chunkSize)
                        .ConfigureAwait(false);
                }
                await remote.CommitTextureMipLevelV2(texture.TextureAddress, (int)mipLevel)
                    .ConfigureAwait(false);
            }

            try
            {
                await WriteStagedAsync(
                        resources.TextureBgra,
                        checked((int)resources.TextureWidth),
                        checked((int)resources.TextureHeight),
                        0)
                    .ConfigureAwait(false);
                // Each level's offset and length select its own region of the shared pixel buffer,
                // and its index becomes the mip level number.
                foreach (var level in resources.TextureMipChain.Levels)
                {
                    await WriteStagedAsync(
                            resources.TextureMipChain.Pixels.AsMemory(
                                level.Offset, level.Length),
                            level.Width,
                            level.Height,
                            checked((uint)level.Index))
                        .ConfigureAwait(false);
                }
            }
            finally
            {
                // The staging block is freed even when the upload fails. A failed free is only
                // traced, so it never hides the upload's own exception.
                try
                {
                    free(stagingAddress, true);
                }
                catch (Exception ex)
                {
                    WheelchairLifecycleTrace.Write(
                        "visual texture staging release exception="
                        + ex.GetBaseException().Message);
                }
            }
        }

        /// <summary>
        /// Returns a not-completed result when the generation moved, the cleanup RPC is
        /// unsupported, any ride plan is stored (TryLoad gives anything but NoPlan), or the native
        /// phase is not idle. The first call that passes these checks for a new generation clears
        /// the pending list and both censuses and records whether a fresh spawn census was captured
        /// completely. Every passing call then retries the pending cleanup.
        /// </summary>
        private async Task<WheelchairMarkedChairCleanupResult> CleanupMarkedWheelchairChairReservationsOnceAsync(
            int expectedGeneration)
        {
            if (expectedGeneration != Volatile.Read(ref activeVehicleGeneration)
                || !omsi.RemoteMethods.SupportsWheelchairMarkedChairCleanupRpcV1
                || wheelchairRidePlanStore.TryLoad(out _)
                    != WheelchairRidePlanLoadResult.NoPlan)
            {
                return new WheelchairMarkedChairCleanupResult(false, 0);
            }
            var status = await omsi.RemoteMethods.GetWheelchairCompositeStatus()
                .ConfigureAwait(false);
            if (status.Phase != OmsiHook.OmsiWheelchairCompositePhase.Idle)
            {
                return new WheelchairMarkedChairCleanupResult(false, 0);
            }
            // Comparing against the stored generation makes the reset and census capture happen
            // once per generation, not on every spawn.
            if (Volatile.Read(ref wheelchairMarkedChairCleanupGeneration)
                != expectedGeneration)
            {
                Volatile.Write(
                    ref wheelchairMarkedChairCleanupGeneration,
                    expectedGeneration);
                wheelchairMarkedChairCleanupPending.Clear();
                wheelchairUnclaimedChairCensus.Clear();
                wheelchairReusableStandingRiderCensus.Clear();
                wheelchairMarkedChairCleanupCensusComplete =
                    CaptureWheelchairSpawnCensus();
            }
            return await RetryPendingMarkedWheelchairChairCleanupAsync(
                expectedGeneration).ConfigureAwait(false);
        }
    }
}
