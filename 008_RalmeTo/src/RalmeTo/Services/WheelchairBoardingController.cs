/*
 * Runs the life of one wheelchair rider as a state machine whose fields are all guarded by a
 * single lock. Each telemetry pass goes to Evaluate, which issues at most one action and keeps it
 * pending; the caller then reports on that action by its id through CompleteAction, FailAction or
 * RetryCompositeBinding, and only those calls move the state on. A preparation runs beside this:
 * TryBeginPreparation hands out an id and a token, and CompletePreparation or FailPreparation
 * takes effect only while that id is still the current one. Composite recovery uses its own id
 * slot in the same way, and CancelForLifecycle works out what must be undone before it clears
 * everything.
 */
using System.Diagnostics;
using OmsiHook;

namespace RalmeTo.Services;

/// <summary>
/// Idle, FailedToBoard and FailedToAlight are the only states that are not busy; Preparing lasts
/// from TryBeginPreparation until the preparation completes or fails.
/// </summary>
internal enum WheelchairBoardingState
{
    Idle,
    Preparing,
    Waiting,
    Staged,
    Boarding,
    OnBoard,
    ExitRequested,
    Alighting,
    Alighted,
    FailedToBoard,
    FailedToAlight
}

/// <summary>
/// IsBusy: a rider is being prepared or is managed (a failed state is not busy, so the rider can be
/// found again). HasOnboardWheelchair: the bus's wheelchair place is taken.
/// </summary>
internal readonly record struct WheelchairBoardingSnapshot(
    WheelchairBoardingState State,
    bool IsBusy,
    bool HasOnboardWheelchair,
    bool TrackedHumanDisappeared,
    string Message);

/// <summary>One telemetry pass as the controller sees it; the rider, door and ramp values are zero when stale.</summary>
internal readonly record struct WheelchairTelemetryObservation(
    int LauncherVehicleGeneration,
    int HookVehicleGeneration,
    uint VehicleIdCode,
    OmsiScheduleKey ScheduleKey,
    bool ScheduleValid,
    GpsHofRouteIdentity RouteIdentity,
    bool RouteIdentityKnown,
    uint StopIdCode,
    int StopIndex,
    int RouteStopIndex,
    bool AtStop,
    bool ClonesCurrent,
    bool HasHumanId,
    OmsiHumanAIModeEX AiMode,
    OmsiHumanAIMode HumanAnimationMode,
    bool HasGangwayFlags,
    float DriverDoorRaw,
    float DoorRaw,
    float RampRaw,
    long Timestamp)
{
    /// <summary>The ramp lies out within the range its geometry accepts (0.80 to 1.25).</summary>
    internal bool RampOut => RampRaw >= 0.80f && RampRaw <= 1.25f;

    /// <summary>Both leaves of the ramp door are open.</summary>
    internal bool DoorsOpen => DriverDoorRaw > 0.5f && DoorRaw > 0.5f;
}

/// <summary>
/// The life of the one managed wheelchair rider: prepared at the next stop (Waiting), moved to the
/// ramp (Staged), boarding, on board, exit requested before its stop, alighting, alighted and
/// finalised. Evaluate turns each telemetry pass into at most one action; the menu runs it and
/// reports back with CompleteAction or FailAction, and no new action is issued meanwhile.
/// </summary>
internal sealed class WheelchairBoardingController
{
    /// <summary>
    /// Both timeouts are in Stopwatch ticks, so observation timestamps must come from the Stopwatch
    /// as well; with a frequency of 10,000,000 this one is 600,000,000 ticks.
    /// </summary>
    private static readonly long PendingActionTimeout = 60L * Stopwatch.Frequency;
    /// <summary>
    /// How long the rider may stay unreadable before it counts as gone.
    /// </summary>
    private static readonly long StaleTargetTimeout = 10L * Stopwatch.Frequency;
    /// <summary>Failed actions are retried on the next passes; the third failure in a row gives up.</summary>
    private const int MaximumActionFailures = 3;

    /// <summary>
    /// Monitor locks are reentrant, so Evaluate can call TryGetTarget and the recovery methods can
    /// call IsCompositeRecoveryCurrent while they already hold this lock.
    /// </summary>
    private readonly object sync = new();
    private WheelchairBoardingState state;
    /// <summary>
    /// Saved by TryBeginPreparation and put back by FailPreparation, so a failed preparation
    /// returns to Idle or to the failed state it started from.
    /// </summary>
    private WheelchairBoardingState stateBeforePreparation;
    private WheelchairTargetContext? target;
    /// <summary>
    /// At most one action is out at a time; pendingSince is the observation timestamp at which it
    /// was issued.
    /// </summary>
    private WheelchairBoardingAction? pendingAction;
    private long pendingSince;
    /// <summary>
    /// Action ids are pre-incremented and so start at 1; a default action, with id 0, never matches
    /// a pending one.
    /// </summary>
    private long nextActionId;
    /// <summary>
    /// Only the preparation with the latest id may complete or fail, so a late result from an older
    /// run is ignored.
    /// </summary>
    private long preparationId;
    private CancellationTokenSource? preparation;
    /// <summary>
    /// Zero means no composite recovery is running; the ids handed out start at 1.
    /// </summary>
    private long compositeRecoveryId;
    private long nextCompositeRecoveryId;
    private bool exitSecured;
    private bool trackedHumanDisappeared;
    /// <summary>
    /// Zero means the rider is currently readable; otherwise it holds the timestamp of the first
    /// pass in a row that could not read it.
    /// </summary>
    private long staleSince;
    /// <summary>
    /// Failures in a row; any completed action sets it back to zero.
    /// </summary>
    private int actionFailures;
    private string message = string.Empty;

    internal WheelchairBoardingSnapshot GetSnapshot()
    {
        lock (sync)
        {
            // HasOnboardWheelchair is false in Staged and Alighted, because in those states the
            // rider is outside the bus.
            return new WheelchairBoardingSnapshot(
                state,
                IsBusy(state),
                state is WheelchairBoardingState.Boarding or WheelchairBoardingState.OnBoard
                    or WheelchairBoardingState.ExitRequested or WheelchairBoardingState.Alighting,
                trackedHumanDisappeared,
                message);
        }
    }

    internal bool TryGetTarget(out WheelchairTargetContext current)
    {
        lock (sync)
        {
            // A target is kept after a failed state, but the method still returns false then, and
            // also during Preparing.
            current = target.GetValueOrDefault();
            return target.HasValue && IsBusy(state) && state != WheelchairBoardingState.Preparing;
        }
    }

    internal WheelchairBoardingAction Evaluate(WheelchairTelemetryObservation observation)
    {
        lock (sync)
        {
            // No target, a failed state or a running preparation means there is nothing to do on
            // this pass.
            if (!TryGetTarget(out var current))
                return default;
            // While an action is out, passes return none until 60 s have gone by. For example, an
            // action issued at 100 s blocks the pass at 130 s and is dropped at 160 s; after that,
            // a late report on it finds no match.
            if (pendingAction is not null)
            {
                if (observation.Timestamp - pendingSince < PendingActionTimeout)
                    return default;
                pendingAction = null;
            }

            // The rider's data is stale when the clones are not current or either vehicle
            // generation has changed since the target was bound.
            if (!observation.ClonesCurrent ||
                observation.LauncherVehicleGeneration != current.LauncherVehicleGeneration ||
                observation.HookVehicleGeneration != current.HookVehicleGeneration)
            {
                // A rider that cannot be read for a while is treated as gone.
                if (staleSince == 0)
                    staleSince = observation.Timestamp;
                else if (observation.Timestamp - staleSince >= StaleTargetTimeout)
                    MarkDisappeared();
                // A stale pass never issues an action. The first one only records the time; a
                // later one at least 10 s after it marks the rider gone, and staleSince stays set
                // until a fresh pass comes.
                return default;
            }

            staleSince = 0;
            // The data is readable but the rider no longer has a human id, so it is marked gone at
            // once, without the 10 s wait.
            if (!observation.HasHumanId)
            {
                MarkDisappeared();
                return default;
            }

            // Any readable pass with an id clears the disappearance flag, so a rider that shows up
            // again is managed as before.
            trackedHumanDisappeared = false;
            var type = Decide(current, observation);
            if (type == WheelchairBoardingActionType.None)
                return default;
            var action = new WheelchairBoardingAction(++nextActionId, type, current);
            pendingAction = action;
            pendingSince = observation.Timestamp;
            // Status reads are not traced here because they repeat on every pass while boarding or
            // alighting.
            if (type is not (WheelchairBoardingActionType.ReadBoardingStatus or WheelchairBoardingActionType.ReadAlightingStatus))
                WheelchairLifecycleTrace.Write($"action {type} state={state} rider={current.HumanIdCode} stop={observation.RouteStopIndex}");
            return action;
        }
    }

    private WheelchairBoardingActionType Decide(WheelchairTargetContext current, WheelchairTelemetryObservation observation)
    {
        // The trip counts as the same only when the schedule is valid and its key equals the
        // target's.
        bool sameTrip = observation.ScheduleValid && observation.ScheduleKey == current.ScheduleKey;
        // Being at the boarding stop needs the same trip, standing at a stop, the same stop id and
        // the same route index.
        bool atBoardingStop = sameTrip && observation.AtStop &&
            observation.StopIdCode == current.StopIdCode &&
            observation.RouteStopIndex == current.BoardingRouteStopIndex;
        // With boarding index 3, a valid schedule at route index 4, or on another trip, means the
        // bus has left the rider behind.
        bool leftBoardingStop = observation.ScheduleValid &&
            (!sameTrip || observation.RouteStopIndex > current.BoardingRouteStopIndex);
        bool passedExitStop = sameTrip && observation.RouteStopIndex > current.ExitRouteStopIndex;
        // Once ExitAtNextServedStop is set, any stop after the exit stop counts; with exit index
        // 7, standing at index 8 qualifies.
        bool atExitStop = sameTrip && observation.AtStop &&
            (observation.RouteStopIndex == current.ExitRouteStopIndex || (current.ExitAtNextServedStop && passedExitStop));
        // Staging, boarding and alighting all need the ramp out and both door leaves open.
        bool rampReady = observation.RampOut && observation.DoorsOpen;
        // A bus that went past the exit stop lets the rider out at the next stop it serves.
        if (passedExitStop && !current.ExitAtNextServedStop &&
            state is WheelchairBoardingState.OnBoard or WheelchairBoardingState.ExitRequested)
            target = current with { ExitAtNextServedStop = true };

        // Order matters in this switch. Waiting tests the ramp before testing whether the bus has
        // left the stop, and OnBoard secures the exit before any exit request. Staged releases the
        // rider, and Boarding or Alighting cancels, as soon as the ramp or the doors are no longer
        // ready. Idle, the failed states and any case that does not match give None.
        return state switch
        {
            WheelchairBoardingState.Waiting when atBoardingStop && rampReady => WheelchairBoardingActionType.StageAtRamp,
            WheelchairBoardingState.Waiting when leftBoardingStop => WheelchairBoardingActionType.RetireAbandonedComposite,
            WheelchairBoardingState.Staged => atBoardingStop && rampReady
                ? WheelchairBoardingActionType.StartBoarding
                : WheelchairBoardingActionType.ReleaseStaged,
            WheelchairBoardingState.Boarding => rampReady
                ? WheelchairBoardingActionType.ReadBoardingStatus
                : WheelchairBoardingActionType.CancelBoarding,
            WheelchairBoardingState.OnBoard when !exitSecured => WheelchairBoardingActionType.SecureManagedExit,
            WheelchairBoardingState.OnBoard when sameTrip && observation.RouteStopIndex >= current.ExitRouteStopIndex =>
                WheelchairBoardingActionType.RequestExit,
            WheelchairBoardingState.ExitRequested when !sameTrip && observation.ScheduleValid => WheelchairBoardingActionType.ClearExitRequest,
            WheelchairBoardingState.ExitRequested when atExitStop && rampReady => WheelchairBoardingActionType.StartAlighting,
            WheelchairBoardingState.Alighting => rampReady
                ? WheelchairBoardingActionType.ReadAlightingStatus
                : WheelchairBoardingActionType.CancelAlighting,
            WheelchairBoardingState.Alighted => WheelchairBoardingActionType.FinalizeAlighted,
            _ => WheelchairBoardingActionType.None
        };
    }

    internal void CompleteAction(
        WheelchairBoardingAction action,
        OmsiWheelchairBoardingStatus? boardingStatus,
        OmsiWheelchairAlightingStatus? alightingStatus,
        OmsiWheelchairAlightingCancelResult? alightingCancelResult,
        bool managedExitSecured,
        WheelchairAbandonedCompositeResult abandonedCompositeResult)
    {
        lock (sync)
        {
            // Only the action still pending, matched by id, is applied; a report on a timed-out or
            // older action changes nothing.
            if (!TakePending(action))
                return;
            // The counter resets even when a status read shows no progress yet.
            actionFailures = 0;
            var before = state;
            switch (action.Type)
            {
                case WheelchairBoardingActionType.StageAtRamp:
                case WheelchairBoardingActionType.CancelBoarding:
                    state = WheelchairBoardingState.Staged;
                    break;
                case WheelchairBoardingActionType.ReleaseStaged:
                    state = WheelchairBoardingState.Waiting;
                    break;
                case WheelchairBoardingActionType.StartBoarding:
                    state = WheelchairBoardingState.Boarding;
                    break;
                // A boarding read that has not yet reached Boarded matches no case and leaves the
                // state as it is, so the next pass reads again.
                case WheelchairBoardingActionType.ReadBoardingStatus when boardingStatus?.Phase == OmsiWheelchairBoardingPhase.Boarded:
                    state = WheelchairBoardingState.OnBoard;
                    // If the exit could not be secured during boarding, the next pass issues
                    // SecureManagedExit.
                    exitSecured = managedExitSecured;
                    message = $"Vozíčkář nastoupil, vystoupí na zastávce {action.Target.ExitStopName}.";
                    break;
                case WheelchairBoardingActionType.SecureManagedExit:
                    exitSecured = true;
                    // Securing the exit also marks a composite that was waiting for binding as
                    // bound and posed.
                    if (target is { } bound && bound.CompositeNeedsBinding)
                        target = bound with { CompositeNeedsBinding = false, CompositePoseReady = true };
                    break;
                case WheelchairBoardingActionType.RequestExit:
                    state = WheelchairBoardingState.ExitRequested;
                    break;
                case WheelchairBoardingActionType.ClearExitRequest:
                    state = WheelchairBoardingState.OnBoard;
                    break;
                case WheelchairBoardingActionType.StartAlighting:
                    state = WheelchairBoardingState.Alighting;
                    break;
                case WheelchairBoardingActionType.ReadAlightingStatus when alightingStatus?.Phase == OmsiWheelchairAlightingPhase.Alighted:
                    state = WheelchairBoardingState.Alighted;
                    break;
                case WheelchairBoardingActionType.CancelAlighting:
                    // An alighting that is cancelled but confirmed at its origin counts as done;
                    // otherwise the rider goes back to ExitRequested and tries again at the stop.
                    state = alightingCancelResult == OmsiWheelchairAlightingCancelResult.ConfirmedAtOrigin
                        ? WheelchairBoardingState.Alighted
                        : WheelchairBoardingState.ExitRequested;
                    break;
                case WheelchairBoardingActionType.FinalizeAlighted:
                    Clear("Vozíčkář vystoupil na své zastávce.");
                    break;
                // Any other retire result leaves the rider Waiting, so the next pass can decide
                // again.
                case WheelchairBoardingActionType.RetireAbandonedComposite when abandonedCompositeResult == WheelchairAbandonedCompositeResult.Retired:
                    Clear("Vozíčkář, kterého autobus nechal na zastávce, byl uvolněn.");
                    break;
                // The rider the bus seemed to leave behind is actually on board, so it is managed
                // as on board and its exit has to be secured again.
                case WheelchairBoardingActionType.RetireAbandonedComposite when abandonedCompositeResult == WheelchairAbandonedCompositeResult.NowOnboard:
                    state = WheelchairBoardingState.OnBoard;
                    exitSecured = false;
                    break;
            }

            // A status read is logged when it moves the rider on.
            if (state != before || action.Type is not (WheelchairBoardingActionType.ReadBoardingStatus or WheelchairBoardingActionType.ReadAlightingStatus))
                WheelchairLifecycleTrace.Write(
                    $"completed {action.Type} state={state}" +
                    (boardingStatus is { } boarding ? $" boarding={boarding.Phase} secured={managedExitSecured}" : "") +
                    (alightingStatus is { } alighting ? $" alighting={alighting.Phase}" : "") +
                    (alightingCancelResult is { } cancel ? $" cancel={cancel}" : "") +
                    (action.Type == WheelchairBoardingActionType.RetireAbandonedComposite ? $" retire={abandonedCompositeResult}" : ""));
        }
    }

    /// <summary>
    /// Finalising and retiring are simply tried again; other actions after the third failure in a
    /// row end in a failed state, from which the rider is found again by the onboard scan or at its
    /// stop.
    /// </summary>
    internal void FailAction(WheelchairBoardingAction action, string failure)
    {
        lock (sync)
        {
            if (!TakePending(action))
                return;
            message = failure;
            WheelchairLifecycleTrace.Write($"failed {action.Type} state={state} message={failure}");
            // Finalising and retiring never count toward the limit. For any other action, two
            // failures followed by a success start the count again, and only a third failure in a
            // row changes the state.
            if (action.Type is WheelchairBoardingActionType.FinalizeAlighted or WheelchairBoardingActionType.RetireAbandonedComposite ||
                ++actionFailures < MaximumActionFailures)
                return;
            actionFailures = 0;
            // Failures before boarding has finished give FailedToBoard, all others FailedToAlight;
            // the target is kept, but Evaluate ignores it from then on.
            state = state is WheelchairBoardingState.Waiting or WheelchairBoardingState.Staged or WheelchairBoardingState.Boarding
                ? WheelchairBoardingState.FailedToBoard
                : WheelchairBoardingState.FailedToAlight;
            WheelchairLifecycleTrace.Write($"state {state}");
        }
    }

    internal void RetryCompositeBinding(WheelchairBoardingAction action, string notice)
    {
        lock (sync)
        {
            // Frees the pending slot without counting a failure or changing the state, so the next
            // pass issues the action again.
            if (!TakePending(action))
                return;
            message = notice;
            WheelchairLifecycleTrace.Write($"binding retry {action.Type} rider={action.Target.HumanIdCode}");
        }
    }

    /// <summary>The token is cancelled when the launcher closes during the preparation.</summary>
    internal bool TryBeginPreparation(out long id, out CancellationToken cancellationToken)
    {
        lock (sync)
        {
            id = 0;
            cancellationToken = default;
            // Failed states are not busy, so a new rider can be prepared after a failure.
            if (IsBusy(state))
                return false;
            // A previous token source is disposed before it is replaced; only the newest token can
            // be cancelled by CancelForLifecycle.
            preparation?.Dispose();
            preparation = new CancellationTokenSource();
            cancellationToken = preparation.Token;
            id = ++preparationId;
            stateBeforePreparation = state;
            state = WheelchairBoardingState.Preparing;
            return true;
        }
    }

    internal bool CompletePreparation(long id, WheelchairTargetContext prepared, bool showWindow)
    {
        lock (sync)
        {
            // After CancelForLifecycle the state is Idle, so a preparation that outlives it cannot
            // install its target.
            if (state != WheelchairBoardingState.Preparing || id != preparationId)
                return false;
            // A fresh target starts with every per-rider counter and flag reset.
            target = prepared;
            state = WheelchairBoardingState.Waiting;
            pendingAction = null;
            exitSecured = false;
            trackedHumanDisappeared = false;
            actionFailures = 0;
            staleSince = 0;
            if (showWindow)
                message = $"Na zastávce čeká vozíčkář, vystoupí na zastávce {prepared.ExitStopName}.";
            WheelchairLifecycleTrace.Write(
                $"prepared rider={prepared.HumanIdCode} mode={prepared.OccupantMode} stop={prepared.StopIdCode} " +
                $"boarding={prepared.BoardingRouteStopIndex} exit={prepared.ExitRouteStopIndex} '{prepared.ExitStopName}'");
            return true;
        }
    }

    internal void FailPreparation(long id, string failure)
    {
        lock (sync)
        {
            if (state != WheelchairBoardingState.Preparing || id != preparationId)
                return;
            // Puts back the state saved when the preparation began.
            state = stateBeforePreparation;
            message = failure;
            WheelchairLifecycleTrace.Write($"preparation failed message={failure}");
        }
    }

    internal bool TryAdoptOnBoard(WheelchairTargetContext adopted, bool preserveRuntimeState)
    {
        lock (sync)
        {
            // Adopting is refused while a rider is managed; it enters OnBoard directly, and when
            // preserveRuntimeState is false the next pass secures the exit first.
            if (IsBusy(state))
                return false;
            target = adopted;
            state = WheelchairBoardingState.OnBoard;
            exitSecured = preserveRuntimeState;
            pendingAction = null;
            trackedHumanDisappeared = false;
            actionFailures = 0;
            staleSince = 0;
            WheelchairLifecycleTrace.Write($"adopted rider={adopted.HumanIdCode} exit={adopted.ExitRouteStopIndex} '{adopted.ExitStopName}'");
            return true;
        }
    }

    internal void CompleteDisappearanceRecovery(string notice)
    {
        lock (sync)
        {
            // Ends management whatever the current state is.
            Clear(notice);
            WheelchairLifecycleTrace.Write($"orphan recovered message={notice}");
        }
    }

    internal bool TryBeginCompositeRecovery(WheelchairTargetContext recovering, out long id)
    {
        lock (sync)
        {
            id = 0;
            // Only one recovery may run at a time, and only for the target exactly as it is now
            // (record equality).
            if (compositeRecoveryId != 0 || target is not { } current || !current.Equals(recovering))
                return false;
            id = compositeRecoveryId = ++nextCompositeRecoveryId;
            return true;
        }
    }

    internal bool IsCompositeRecoveryCurrent(long id, WheelchairTargetContext recovering)
    {
        // A recovery stays current only while its id is the active one and the target has not
        // changed since it began.
        lock (sync)
            return id != 0 && id == compositeRecoveryId && target is { } current && current.Equals(recovering);
    }

    internal bool TryReplaceTargetAfterCompositeRecovery(long id, WheelchairTargetContext recovering, WheelchairTargetContext recovered)
    {
        lock (sync)
        {
            // Either a target change or a cancelled recovery makes this return false, and the
            // recovered target is then dropped.
            if (!IsCompositeRecoveryCurrent(id, recovering))
                return false;
            target = recovered;
            compositeRecoveryId = 0;
            WheelchairLifecycleTrace.Write($"composite recovered rider={recovered.HumanIdCode} chair={recovered.ChairIdCode} ready={recovered.CompositePoseReady}");
            return true;
        }
    }

    internal void CancelCompositeRecovery(long id, WheelchairTargetContext recovering)
    {
        lock (sync)
        {
            // Only the recovery that is currently active can be cancelled.
            if (id != 0 && id == compositeRecoveryId)
                compositeRecoveryId = 0;
        }
    }

    /// <summary>Ends the management when the launcher closes and says what must be undone in OMSI.</summary>
    internal WheelchairLifecycleCleanup CancelForLifecycle(string notice)
    {
        lock (sync)
        {
            // The token is cancelled before Clear, so a running preparation sees the cancellation
            // and its completion is then refused.
            preparation?.Cancel();
            var current = target;
            // In order, the arguments record: whether boarding or alighting was in progress; the
            // target if it stood staged; the target if its cabin isolation is not yet restored;
            // the target if it was in the exit phase; whether it had already alighted; and whether
            // the rider was on the bus or on its way in or out.
            var cleanup = new WheelchairLifecycleCleanup(
                state == WheelchairBoardingState.Boarding,
                state == WheelchairBoardingState.Alighting,
                state == WheelchairBoardingState.Staged ? current : null,
                current is { CabinIsolation.IsRestored: false } ? current : null,
                state is WheelchairBoardingState.ExitRequested or WheelchairBoardingState.Alighting or WheelchairBoardingState.Alighted ? current : null,
                state == WheelchairBoardingState.Alighted,
                state is WheelchairBoardingState.Boarding or WheelchairBoardingState.OnBoard or WheelchairBoardingState.ExitRequested
                    or WheelchairBoardingState.Alighting or WheelchairBoardingState.Alighted);
            WheelchairLifecycleTrace.Write($"lifecycle cancel state={state} work={cleanup.HasWork}");
            // Clear runs after the cleanup has been read, because it drops the target and resets
            // the state.
            Clear(notice);
            return cleanup;
        }
    }

    private bool TakePending(WheelchairBoardingAction action)
    {
        // Matching is by id alone, because ids are never reused.
        if (pendingAction is not { } pending || pending.Id != action.Id)
            return false;
        pendingAction = null;
        return true;
    }

    private void MarkDisappeared()
    {
        // Only the first mark in a row sets the message and writes the trace.
        if (trackedHumanDisappeared)
            return;
        trackedHumanDisappeared = true;
        message = "Sledovaný vozíčkář ve hře zmizel.";
        WheelchairLifecycleTrace.Write($"rider disappeared state={state} rider={target?.HumanIdCode}");
    }

    /// <summary>
    /// Clear keeps the preparation and id counters, so ids handed out later never repeat old ones.
    /// </summary>
    private void Clear(string notice)
    {
        target = null;
        state = WheelchairBoardingState.Idle;
        pendingAction = null;
        compositeRecoveryId = 0;
        exitSecured = false;
        trackedHumanDisappeared = false;
        actionFailures = 0;
        staleSince = 0;
        message = notice;
    }

    /// <summary>
    /// A failed state is not busy, so the rider can be prepared or adopted again from it.
    /// </summary>
    private static bool IsBusy(WheelchairBoardingState state) =>
        state is not (WheelchairBoardingState.Idle or WheelchairBoardingState.FailedToBoard or WheelchairBoardingState.FailedToAlight);
}
