
/*
 * Immutable value pairing an id, an action type and a target context; equality compares all three.
 */
namespace RalmeTo.Services;

internal readonly record struct WheelchairBoardingAction(
    long Id,
    WheelchairBoardingActionType Type,
    WheelchairTargetContext Target);
