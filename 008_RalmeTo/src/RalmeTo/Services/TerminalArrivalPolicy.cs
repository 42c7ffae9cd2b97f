namespace RalmeTo.Services;

/// <summary>Terminal arrival for buses driven without a GPS route.</summary>
internal static class TerminalArrivalPolicy
{
    private const float StandingSpeed = 1f;

    /// <summary>
    /// The bus stands at the last stop of a started trip: OMSI reports it at a station with a next
    /// stop known, the script counts no stops left (zbyva) after stop 0, and it does not move.
    /// </summary>
    internal static bool IsAtTerminal(
        bool nativeAtStation,
        int nextStopIndex,
        float remainingStops,
        float currentStop,
        float velocity)
    {
        return nativeAtStation
            && nextStopIndex >= 0
            && remainingStops <= 0f
            && currentStop > 0f
            && Math.Abs(velocity) < StandingSpeed;
    }
}
