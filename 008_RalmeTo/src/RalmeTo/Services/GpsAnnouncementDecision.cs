namespace RalmeTo.Services;

internal enum GpsAnnouncementDecisionType
{
    None,
    Acquired,
    Arrived,
    Departed
}

// SHELL (issue 15): members follow from GpsAnnouncementController's calls.
internal readonly record struct GpsAnnouncementDecision;
