using OmsiHook;

namespace OmsiBoardingBalancer;

internal static partial class Program
{
    /// <summary>
    /// The legacy scene token names the human array and its first and last human with a hash of
    /// all human addresses; the event token carries the session-tagged generation instead.
    /// </summary>
    private readonly partial record struct HumanSceneToken(
        bool IsValid,
        int ArrayAddress,
        int Count,
        int FirstHumanAddress,
        int LastHumanAddress,
        int AddressHash,
        ulong Generation);

    /// <summary>
    /// A door of the train. Address and IdCode name the door's vehicle once a door target is
    /// committed; a plain key leaves them 0.
    /// </summary>
    private readonly record struct DoorKey(bool UseRear, int Entry)
    {
        public int Address { get; init; }
        public uint IdCode { get; init; }
    }

    private readonly record struct DoorChoice(bool UseRear, int Entry, float Score, float DoorPosition);

    private sealed record CandidateDoorPlan(HumanCandidate Candidate, DoorChoice[] Choices, float AxisPosition);

    private readonly record struct ApplyResult(int Writes, int Errors);

    private readonly record struct HumanAssignmentIdentity(int PointerSlot, uint InstanceIdCode);

    private readonly record struct AntiBugCarSample(int Address, uint IdCode, StagingWorldPoint Position, float Speed);

    private sealed partial class BoardingRuntime
    {
        /// <summary>
        /// The player vehicle as the raw list shows it: its index, address and id code.
        /// </summary>
        private readonly record struct PlayerVehicleToken(bool IsValid, int PlayerIndex, int Address, uint IdCode, bool MarkedForKilling)
        {
            public bool IsCurrent(OmsiHook.OmsiHook omsi) => IsPlayerVehicleCurrent(omsi, PlayerIndex, Address, IdCode);
        }
    }
}
