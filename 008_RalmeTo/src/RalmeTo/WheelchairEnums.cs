namespace RalmeTo;

// SHELL (issue 19): values from the callers; the wheelchair issue checks and completes them.
internal enum WheelchairOccupantMode
{
    LegacyCombined,
    Single,
    VisibleRider,
    IntegratedModel,
    Composite
}

internal enum WheelchairRidePlanLookupResult
{
    Found,
    Invalid,
    Missing,
    NotFound
}

internal enum WheelchairAdoptionScanResult
{
    None,
    Found,
    Adopted,
    NotFound,
    Recovered,
    StaleGhost,
    TemporarilyUnavailable
}

internal enum WheelchairAbandonedCompositeResult
{
    Retired,
    StillValid,
    NowOnboard,
    Retry
}

internal enum WheelchairAssetDeploymentResult
{
    Updated,
    NoChange,
    OmsiRunning,
    InvalidOmsiPath,
    MissingPayload,
    InvalidPayload,
    Failed
}

internal enum WheelchairMarkedChairCandidateState
{
    Current,
    Gone,
    NoLongerMarked,
    Unreadable
}

internal enum WheelchairBoardingActionType
{
    None,
    StageAtRamp,
    ReleaseStaged,
    StartBoarding,
    CancelBoarding,
    ReadBoardingStatus,
    RequestExit,
    ClearExitRequest,
    StartAlighting,
    CancelAlighting,
    ReadAlightingStatus,
    FinalizeAlighted,
    SecureManagedExit,
    RetireAbandonedComposite
}

internal sealed class WheelchairBusProfile
{
}

internal readonly record struct WheelchairCabinIsolationSnapshot;

internal sealed class WheelchairRuntimeVisualAsset
{
}
