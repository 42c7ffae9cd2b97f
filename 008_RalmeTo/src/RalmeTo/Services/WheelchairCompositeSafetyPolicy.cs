namespace RalmeTo.Services;

/// <summary>
/// When the launcher may act on a rider and chair pair without risking a human it does not own.
/// Each rule holds only when every fact it names was confirmed.
/// </summary>
internal static class WheelchairCompositeSafetyPolicy
{
    /// <summary>
    /// A stored plan of an onboard pair is kept although the trip moved on, so a changed schedule
    /// does not strand the rider without its exit.
    /// </summary>
    internal static bool CanPreserveStoredPlanForOnboardAdoption(
        bool storedPlanFound,
        bool exactOccupant,
        bool onboardConfirmed,
        WheelchairOccupantMode occupantMode,
        bool identityRereadStable,
        bool scheduleDiffers) =>
        storedPlanFound && exactOccupant && onboardConfirmed && identityRereadStable && scheduleDiffers &&
        occupantMode is WheelchairOccupantMode.Composite or WheelchairOccupantMode.IntegratedModel;

    internal static bool CanReleaseMarkedChairProxy(
        bool representativeMarkedChair,
        bool slotIdentityValidated,
        bool exactAddressCensus,
        bool exactNativeRelease) =>
        representativeMarkedChair && slotIdentityValidated && exactAddressCensus && exactNativeRelease;

    internal static bool CanCancelOwnedPrepare(bool representativeResult, bool validatedServiceOwner) =>
        representativeResult && validatedServiceOwner;
}

/// <summary>When a rider is prepared and when the boarding is watched closely.</summary>
internal static class WheelchairSafetyWatcherPolicy
{
    /// <summary>A rider is prepared while the bus is at most this far from its next stop.</summary>
    internal const float PreparationDistanceMeters = 300f;

    internal static bool IsPreparationWindow(float nextStopDistance, bool atStopOrKneeling) =>
        atStopOrKneeling ||
        (float.IsFinite(nextStopDistance) && nextStopDistance >= 0f && nextStopDistance <= PreparationDistanceMeters);

    /// <summary>While the rider is on or at the ramp, the door and ramp are checked between passes.</summary>
    internal static bool IsWatched(WheelchairBoardingState state) =>
        state is WheelchairBoardingState.Staged or WheelchairBoardingState.Boarding or WheelchairBoardingState.Alighting;
}
