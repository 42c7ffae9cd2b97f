/*
 * Tracks one terminal stage request at a time and decides when a schedule release may go ahead.
 * TryBeginStage builds a request and refuses it in four cases: it was marked unavailable, it
 * already completed and the staged values confirm it, another request is in flight, or a retry
 * delay is running. Otherwise it marks the request in flight. CompleteStage must receive that same
 * request to clear the slot and record success, permanent unavailability or a retry delay.
 * ObserveScheduleRelease separately counts consecutive matching schedule samples, and Reset clears
 * both parts.
 */
using System.Diagnostics;

namespace RalmeTo.Services;

/// <summary>Guarded multi-cycle terminal staging and release state.</summary>
internal sealed class TerminalTransitionController
{
    internal const string ScriptStopHoldVariable = "Valnerel_terminal_stop_hold";
    /// <summary>
    /// Applied only after a failure that is not permanent; success and permanent unavailability
    /// clear the delay.
    /// </summary>
    private static readonly TimeSpan FailedStageRetry = TimeSpan.FromSeconds(1);

    private TerminalStageRequest? stageInFlight;
    private TerminalStageRequest? completedStage;
    private TerminalStageRequest? unavailableStage;
    private long nextStageAttemptStamp;
    /// <summary>
    /// -1 means no candidate. It can never equal a cycle that passes the check, because cycles must
    /// be above zero.
    /// </summary>
    private int releaseCycle = -1;
    private OmsiScheduleKey? releaseCandidate;
    private int releaseCandidateSamples;

    internal void Reset()
    {
        stageInFlight = null;
        completedStage = null;
        unavailableStage = null;
        nextStageAttemptStamp = 0;
        ResetReleaseCandidate();
    }

    internal TerminalStageRequest? TryBeginStage(
        int vehicleGeneration,
        string? vehicleNumber,
        int terminalState,
        int terminalCycle,
        int stagedCycle,
        int stagedSourceTrip,
        int stagedTargetTrip,
        int stagedLine,
        int stagedRoute,
        bool canStage,
        int sourceTrip,
        int line,
        int order,
        int day,
        long routeEpoch,
        long nowStamp)
    {
        if (!canStage || sourceTrip <= 0 || line <= 0 || order <= 0) return null;
        // State 0 stages the next cycle; for example, terminalCycle 4 gives cycle 5, and any other
        // state keeps 4. At int.MaxValue the checked addition throws OverflowException.
        int cycle = terminalState == 0
            ? checked(terminalCycle + 1)
            : terminalCycle;
        if (cycle <= 0) return null;
        var request = new TerminalStageRequest(
            vehicleGeneration,
            vehicleNumber,
            cycle,
            sourceTrip,
            checked(sourceTrip + 1),
            line,
            order,
            day,
            routeEpoch);
        // An unavailable source is a durable slot-level no.
        if (unavailableStage == request) return null;
        // A completed request is skipped only while the caller's staged values still match it; if
        // they differ, the same request is staged again.
        if (completedStage == request
            && stagedCycle == cycle
            && stagedSourceTrip == sourceTrip
            && stagedTargetTrip == sourceTrip + 1
            && stagedLine > 0
            && stagedRoute > 0)
        {
            return null;
        }
        // Any other request waits until CompleteStage releases this slot.
        if (stageInFlight.HasValue) return null;
        // After a command failure, respect the retry delay instead of retrying every frame.
        if (nextStageAttemptStamp != 0 && nowStamp < nextStageAttemptStamp) return null;
        stageInFlight = request;
        return request;
    }

    internal void CompleteStage(TerminalStageRequest request, bool succeeded, bool permanentlyUnavailable = false)
    {
        if (!stageInFlight.HasValue) return;
        // A completion for a request other than the one in flight is ignored, and that request
        // stays in flight.
        if (stageInFlight.Value != request) return;
        stageInFlight = null;
        if (succeeded)
        {
            completedStage = request;
            if (unavailableStage == request) unavailableStage = null;
        }
        else if (permanentlyUnavailable)
        {
            unavailableStage = request;
        }
        // The deadline is one second of ticks ahead; with a Frequency of 10,000,000, it is now
        // plus 10,000,000.
        nextStageAttemptStamp = succeeded || permanentlyUnavailable
            ? 0
            : Stopwatch.GetTimestamp() + (long)(FailedStageRetry.TotalSeconds * Stopwatch.Frequency);
    }

    /// <summary>
    /// Requires two consecutive samples of the same schedule key with a valid next stop,
    /// plus a committed script trip that matches the expected schedule.
    /// </summary>
    internal int? ObserveScheduleRelease(
        int terminalState,
        int terminalCycle,
        bool sourceValid,
        OmsiScheduleKey source,
        bool currentValid,
        OmsiScheduleKey current,
        int committedScriptTrip,
        int nativeNextBusstop)
    {
        bool committedScriptTripReady = IsExpectedCommittedSchedule(
            sourceValid,
            source,
            currentValid,
            current,
            committedScriptTrip);
        // Only a next stop index of 0 or 1 counts as a valid native reference.
        bool nativeReferenceReady = nativeNextBusstop >= 0 && nativeNextBusstop <= 1;
        if (terminalState != 3
            || terminalCycle <= 0
            || !currentValid
            || !nativeReferenceReady
            || !committedScriptTripReady)
        {
            ResetReleaseCandidate();
            return null;
        }
        // A new cycle or schedule key restarts the count at 1. The second consecutive identical
        // sample returns terminalCycle, and so does every later one until something fails or
        // changes.
        if (releaseCycle != terminalCycle || releaseCandidate != current)
        {
            releaseCycle = terminalCycle;
            releaseCandidate = current;
            releaseCandidateSamples = 1;
            return null;
        }
        releaseCandidateSamples++;
        return releaseCandidateSamples >= 2 ? terminalCycle : null;
    }

    internal static bool IsExpectedCommittedSchedule(
        bool sourceValid,
        OmsiScheduleKey source,
        bool currentValid,
        OmsiScheduleKey current,
        int committedScriptTrip)
    {
        // For example, a current TourEntry of 6 requires committed trip 7.
        if (!currentValid || committedScriptTrip <= 0 || current.TourEntry + 1 != committedScriptTrip)
            return false;
        // A committed script accepts either the original completed trip or the
        // TourEntry+1 bridge path of the same tour.
        bool matchesCompletedTrip = sourceValid && source.TourEntry + 1 == committedScriptTrip;
        bool matchesNativeBridge = sourceValid
            && current != source
            && current.StartDay == source.StartDay
            && current.Tour == source.Tour
            && current.TourEntry == source.TourEntry + 1;
        // When the source is invalid, passing the current-schedule check alone is enough.
        return !sourceValid || matchesCompletedTrip || matchesNativeBridge;
    }

    private void ResetReleaseCandidate()
    {
        releaseCycle = -1;
        releaseCandidate = null;
        releaseCandidateSamples = 0;
    }
}
