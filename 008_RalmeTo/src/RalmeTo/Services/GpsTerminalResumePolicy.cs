namespace RalmeTo.Services;

/// <summary>
/// Restore only the persisted terminal phase that was already in flight
/// before launcher shutdown or an app restart. Never infer terminal audio
/// merely because the currently loaded stop index happens to be route terminal;
/// fresh sessions and exited runtimes must wait for a real GPS departure.
/// </summary>
internal static class GpsTerminalResumePolicy
{
    internal static GpsTerminalResumePlan Decide(int persistedTerminalState)
    {
        // State 1 means the arrival already played. State 2 also means the final stop was reached.
        // Any other value, including 0 or negatives, resumes with nothing played.
        return persistedTerminalState switch
        {
            1 => new GpsTerminalResumePlan(
                ShouldResumeAsArrived: true,
                NormalizeLegacyDepartureState: false),
            2 => new GpsTerminalResumePlan(
                ShouldResumeAsArrived: true,
                NormalizeLegacyDepartureState: true),
            _ => new GpsTerminalResumePlan(
                ShouldResumeAsArrived: false,
                NormalizeLegacyDepartureState: false)
        };
    }
}
