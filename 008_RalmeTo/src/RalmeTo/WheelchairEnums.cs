global using WheelchairRidePlanLoadResult = RalmeTo.WheelchairRidePlanLookupResult;

namespace RalmeTo;

internal enum WheelchairOccupantMode
{
    LegacyCombined,
    Single,
    VisibleRider,
    IntegratedModel,
    Composite
}

/// <summary>
/// NoPlan is the load result's name for NotFound: the store holds no plan (for that human).
/// </summary>
internal enum WheelchairRidePlanLookupResult
{
    Found,
    Invalid,
    Missing,
    NotFound,
    NoPlan = NotFound
}

/// <summary>
/// The menu reads the scan's results under their older names: None is NotFound, Found is Adopted
/// and StaleGhost is Recovered (a pair whose schedule moved on, taken over without adoption).
/// </summary>
internal enum WheelchairAdoptionScanResult
{
    NotFound,
    Adopted,
    Recovered,
    TemporarilyUnavailable,
    None = NotFound,
    Found = Adopted,
    StaleGhost = Recovered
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
