namespace RalmeTo.Services;

internal static class AnnouncementTriggerPolicy
{
    /// <summary>
    /// The terminal chain plays at an active stop that is the last one of the trip: a stop index
    /// above 0 with at most one stop left (the chain for other stops needs more than one), or a
    /// stop the timetable marks "KZ" (konečná zastávka).
    /// </summary>
    internal static bool IsTerminalStop(float stopActive, float stopIndex, float remainingStops, string? stopFlag)
    {
        if (stopActive != 1f)
        {
            return false;
        }

        return string.Equals(stopFlag?.Trim(), "KZ", StringComparison.OrdinalIgnoreCase) ||
               (stopIndex > 0f && remainingStops <= 1f);
    }
}
