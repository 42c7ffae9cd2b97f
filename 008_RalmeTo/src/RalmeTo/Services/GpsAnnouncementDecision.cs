namespace RalmeTo.Services;

internal enum GpsAnnouncementDecisionType
{
    None,
    Acquired,
    Arrived,
    Departed
}

/// <summary>
/// What one GPS sample meant for the route: StopIndex is the stop the decision is about, CursorIndex
/// the stop the controller waits for next (-1 once the route has ended). Distance and heading delta
/// are NaN and null when the sample gave none.
/// </summary>
internal readonly record struct GpsAnnouncementDecision(
    GpsAnnouncementDecisionType Type,
    GpsStopDefinition? Stop,
    int StopIndex,
    int CursorIndex,
    bool IsTerminal,
    double DistanceMeters,
    double? HeadingDeltaDegrees)
{
    internal static GpsAnnouncementDecision None { get; } =
        new(GpsAnnouncementDecisionType.None, null, -1, -1, false, double.NaN, null);
}
