/*
 * Describes a wheelchair occupant: the rider human, path and mode, plus any separate chair human
 * paired with it by a nonce.
 */
using OmsiHook;
using RalmeTo.Services;

namespace RalmeTo;

internal readonly record struct WheelchairOccupantIdentity(
    OmsiHumanBeingInst Human,
    int HumanAddress,
    uint HumanIdCode,
    string RiderHumanPath,
    WheelchairOccupantMode OccupantMode,
    OmsiHumanBeingInst Chair,
    int ChairAddress,
    uint ChairIdCode,
    int ChairHumanIndex,
    string ChairHumanPath,
    ulong PairNonce,
    bool RetireRiderOnRollback = true,
    string ReusedRiderOriginalPreTargetStation = "")
{
    /// <summary>
    /// A zero address, id code or nonce, a negative index, a null chair or any other mode makes
    /// this false.
    /// </summary>
    internal bool HasCompositeChair =>
        OccupantMode == WheelchairOccupantMode.Composite &&
        Chair is { IsNull: false } &&
        ChairAddress != 0 &&
        ChairIdCode != 0 &&
        ChairHumanIndex >= 0 &&
        PairNonce != 0;
}
