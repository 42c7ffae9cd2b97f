namespace RalmeTo.Services;

internal static class GpsManualHandoffPolicy
{
    // V1 intentionally advances one stop at a time. A developer editing a route
    // can still introduce an invalid skip, but live GPS transition must not trust
    // hand-written index arithmetic blindly. A two-stop jump while inactive can
    // only mean a skipped stop or stale route data; silently replaying skipped
    // announcements would be more dangerous than keeping the evaluator dormant.
    private const float InactiveTolerance = 0.001f;

    // GPS_sbus updates geometry before our public sequence counter. Between those
    // two transitions CurrentStopIndex may briefly equal the old next index. Treat
    // that pair as one legal live departure so the new stop's DEPARTURE/NEXT beds
    // are written immediately. Entering a new stop remains blocked by the sbus
    // suppression gate, and all other multi-index jumps are still rejected.
    internal static bool IsSequentialDeparture(
        int currentStopIndex,
        int observedStopIndex,
        float stopActive)
    {
        // Only a one-step forward move counts: a negative current index, a backward move or a jump
        // of two or more returns false. stopActive must be within 0.001 of zero, so 0.0005 passes
        // and 0.01 does not.
        return currentStopIndex >= 0 &&
               observedStopIndex == currentStopIndex + 1 &&
               Math.Abs(stopActive) < InactiveTolerance;
    }
}
