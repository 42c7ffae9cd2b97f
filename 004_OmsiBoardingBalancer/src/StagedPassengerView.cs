/*
 * Groups one staged passenger's memory locations, human instance, staging target and ownership
 * phase into an immutable value.
 */
using OmsiHook;

namespace OmsiBoardingBalancer;

/// <summary>
/// Record struct equality compares every field, so two views are equal only when all eight match.
/// </summary>
readonly record struct StagedPassengerView(
    int Address,
    int PointerSlot,
    uint InstanceIdCode,
    object Memory,
    OmsiHook.OmsiHumanBeingInst Human,
    D3DVector StageTarget,
    int TargetMatrixAddress,
    StagingOwnershipPhase Phase);
