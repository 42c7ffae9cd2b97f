/*
 * Decides, per stop key, whether an automatic wheelchair spawn attempt may start, with all state
 * guarded by one lock. A key different from the remembered one resets everything. A random chance
 * is rolled once per key, failed attempts back off with growing delays, and success or a terminal
 * failure marks the key completed. After a successful preparation, callers can arm a recovery
 * probe that fires on a widening interval, or rearm the gate when a tracked human disappears or
 * the population is refreshed. Every TryBegin that returns true must be followed by FinishAttempt
 * with the same key.
 */
using System.Diagnostics;

namespace RalmeTo.Services;

internal sealed class WheelchairAutoSpawnGate
{
    /// <summary>
    /// Stamps are Stopwatch timestamps, so multiplying seconds by Frequency gives a tick offset. A
    /// stamp of 0 means no wait.
    /// </summary>
    private static readonly long RetryDelayTicks = 3L * Stopwatch.Frequency;
    private static readonly long PopulationRefreshRetryDelayTicks =
        10L * Stopwatch.Frequency;
    private readonly object sync = new();
    private WheelchairAutoSpawnKey? observedKey;
    private bool attemptInFlight;
    private bool completed;
    private bool chanceDecided;
    private bool chanceSelected;
    private bool successfulPreparation;
    private bool existingRecoveryProbeArmed;
    private bool disappearanceRearmUsed;
    private long retryNotBeforeStamp;
    private long existingRecoveryProbeNotBeforeStamp;
    private int existingRecoveryProbeAttempt;
    private int failedAttemptCount;

    /// <summary>
    /// Probing is allowed only after a successful, completed preparation for this key with the
    /// probe armed. The first call after arming passes immediately, since the stamp is 0. Intervals
    /// are 3 &lt;&lt; min(attempt, 3): 3, 6, 12, then 24 seconds, which stays below the 30 cap.
    /// </summary>
    internal bool ShouldProbeExistingWaiting(
        in WheelchairAutoSpawnKey key,
        bool controllerBusy,
        bool capacityOccupied)
    {
        lock (sync)
        {
            if (controllerBusy || capacityOccupied || attemptInFlight ||
                !completed || !successfulPreparation || !existingRecoveryProbeArmed ||
                observedKey != key)
            {
                return false;
            }

            var stamp = Stopwatch.GetTimestamp();
            if (existingRecoveryProbeNotBeforeStamp != 0 &&
                stamp < existingRecoveryProbeNotBeforeStamp)
            {
                return false;
            }

            var seconds = Math.Min(
                30,
                (3 << Math.Min(existingRecoveryProbeAttempt, 3)));
            existingRecoveryProbeAttempt =
                Math.Min(existingRecoveryProbeAttempt + 1, 4);
            existingRecoveryProbeNotBeforeStamp = stamp +
                (seconds * Stopwatch.Frequency);
            return true;
        }
    }

    /// <summary>
    /// Resetting the schedule makes the next ShouldProbeExistingWaiting call pass at once.
    /// </summary>
    internal void ArmExistingWaitingRecovery(in WheelchairAutoSpawnKey key)
    {
        lock (sync)
        {
            if (attemptInFlight || !completed || !successfulPreparation || observedKey != key)
                return;
            existingRecoveryProbeArmed = true;
            existingRecoveryProbeAttempt = 0;
            existingRecoveryProbeNotBeforeStamp = 0;
        }
    }

    /// <summary>
    /// Forces the chance to selected and clears backoff, so the next TryBegin for this key can
    /// start immediately. successfulPreparation and disappearanceRearmUsed are kept.
    /// </summary>
    internal void RearmForExistingWaiting(in WheelchairAutoSpawnKey key)
    {
        lock (sync)
        {
            if (attemptInFlight || observedKey != key) return;
            completed = false;
            chanceDecided = true;
            chanceSelected = true;
            existingRecoveryProbeArmed = false;
            existingRecoveryProbeAttempt = 0;
            failedAttemptCount = 0;
            retryNotBeforeStamp = 0;
            existingRecoveryProbeNotBeforeStamp = 0;
        }
    }

    /// <summary>
    /// Adopts the key directly, so a later TryBegin with the same key skips the reset. It clears
    /// any in-flight flag and delays the next attempt by 10 seconds.
    /// </summary>
    internal void RearmAfterPopulationRefresh(in WheelchairAutoSpawnKey key)
    {
        lock (sync)
        {
            observedKey = key;
            attemptInFlight = false;
            completed = false;
            chanceDecided = true;
            chanceSelected = true;
            successfulPreparation = true;
            existingRecoveryProbeArmed = false;
            disappearanceRearmUsed = false;
            retryNotBeforeStamp =
                Stopwatch.GetTimestamp() + PopulationRefreshRetryDelayTicks;
            existingRecoveryProbeNotBeforeStamp = 0;
            existingRecoveryProbeAttempt = 0;
            failedAttemptCount = 0;
        }
    }

    internal bool TryBegin(
        in WheelchairAutoSpawnKey key,
        bool controllerBusy,
        bool capacityOccupied,
        bool trackedHumanDisappeared,
        int frequencyPercent)
    {
        lock (sync)
        {
            if (observedKey != key)
            {
                observedKey = key;
                attemptInFlight = false;
                completed = false;
                chanceDecided = false;
                chanceSelected = false;
                successfulPreparation = false;
                existingRecoveryProbeArmed = false;
                disappearanceRearmUsed = false;
                retryNotBeforeStamp = 0;
                existingRecoveryProbeNotBeforeStamp = 0;
                existingRecoveryProbeAttempt = 0;
                failedAttemptCount = 0;
            }

            // A disappearance rearms a completed key only once, and only if the chance was won,
            // with a 3-second delay.
            if (completed && !attemptInFlight && trackedHumanDisappeared &&
                !disappearanceRearmUsed && chanceDecided && chanceSelected)
            {
                completed = false;
                disappearanceRearmUsed = true;
                retryNotBeforeStamp = Stopwatch.GetTimestamp() + RetryDelayTicks;
            }

            // While the controller is busy, nothing starts. If capacity is also occupied, the key
            // is marked completed, and only a rearm reopens it.
            if (controllerBusy)
            {
                if (capacityOccupied) completed = true;
                return false;
            }

            if (attemptInFlight || completed)
                return false;

            // Example: 30 percent succeeds when Next(100), which returns 0 to 99, is below 30,
            // i.e. 30 of 100 values. A lost roll completes the key, so it is never re-rolled.
            if (!chanceDecided)
            {
                var percent = Math.Clamp(frequencyPercent, 0, 100);
                chanceSelected = percent >= 100 ||
                                 (percent > 0 && Random.Shared.Next(100) < percent);
                chanceDecided = true;
                if (!chanceSelected)
                {
                    completed = true;
                    return false;
                }
            }

            if (!chanceSelected)
                return false;

            var stamp = Stopwatch.GetTimestamp();
            if (retryNotBeforeStamp != 0 && stamp < retryNotBeforeStamp)
                return false;

            // Blocks further starts until FinishAttempt clears the flag.
            attemptInFlight = true;
            return true;
        }
    }

    /// <summary>
    /// A finish for a key other than the current one is ignored. terminalForThisStop completes the
    /// key without marking a successful preparation.
    /// </summary>
    internal void FinishAttempt(
        in WheelchairAutoSpawnKey key,
        bool success,
        bool terminalForThisStop = false)
    {
        lock (sync)
        {
            if (observedKey != key)
                return;

            attemptInFlight = false;
            completed = success || terminalForThisStop;
            if (success)
            {
                successfulPreparation = true;
                failedAttemptCount = 0;
            }

            if (completed)
            {
                retryNotBeforeStamp = 0;
                return;
            }

            // The count caps at 3, so delays run 3, 15, 60 seconds, then 120 for every later
            // failure. Success resets the count.
            var delaySeconds = failedAttemptCount switch
            {
                0 => 3,
                1 => 15,
                2 => 60,
                _ => 120
            };
            failedAttemptCount = Math.Min(failedAttemptCount + 1, 3);
            retryNotBeforeStamp =
                Stopwatch.GetTimestamp() + (delaySeconds * Stopwatch.Frequency);
        }
    }

    /// <summary>
    /// With observedKey null, the next TryBegin treats any key as new and resets again.
    /// </summary>
    internal void Reset()
    {
        lock (sync)
        {
            observedKey = null;
            attemptInFlight = false;
            completed = false;
            chanceDecided = false;
            chanceSelected = false;
            successfulPreparation = false;
            existingRecoveryProbeArmed = false;
            disappearanceRearmUsed = false;
            retryNotBeforeStamp = 0;
            existingRecoveryProbeNotBeforeStamp = 0;
            existingRecoveryProbeAttempt = 0;
            failedAttemptCount = 0;
        }
    }
}
