/*
 * Bundles values captured from game memory with re-check methods that decide whether a planned
 * write still applies to the same live passenger, vehicle or speed entry. Retarget and retirement
 * plans compare a human's current identity, bus binding, station and AI modes against values saved
 * earlier. Write gates and the access resolver combine front-vehicle, optional rear-section and
 * per-human checks with short-circuiting, so later reads run only after earlier checks pass.
 * Fields start as default! placeholders and must be assigned before any check method is called.
 * The structs and records at the end hold the raw values read for bindings, humans and vehicle
 * targets.
 */
using System.IO.MemoryMappedFiles;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using OmsiHook;

namespace OmsiBoardingBalancer;

internal static partial class Program
{
    private sealed partial class BoardingRuntime
    {
        /// <summary>
        /// AccessIsCurrent is the shared base check; the destination and target checks each add
        /// mode and position conditions on top of it.
        /// </summary>
        private sealed class HumanRetargetPlan
        {
            public HumanCandidate candidate = default!;

            public OmsiHumanAIMode finalBaseMode;

            public OmsiHumanAIModeEX finalModeEx;

            public StagingSnapshot snapshot = default!;

            public StagedPassengerOwnership session = default!;

            /// <summary>
            /// Passes only when access is still current and both the base mode and the extended
            /// mode equal the planned final pair.
            /// </summary>
            public bool OrdinaryDestinationMatches()
            {
                return AccessIsCurrent()
                    && ReadHumanMode(candidate) == finalBaseMode
                    && ReadHumanModeEx(candidate) == finalModeEx;
            }

            /// <summary>
            /// Identity is checked first, so a stale human short-circuits before target matrix,
            /// station and binding reads touch its address.
            /// </summary>
            public bool AccessIsCurrent()
            {
                return IsHumanIdentityCurrent(candidate)
                    && ReadHumanTargetMatrixAddress(candidate) == snapshot.TargetMatrixAddress
                    && DoorStationIsCurrent()
                    && BindingIsCurrent();
            }

            public bool BindingIsCurrent()
            {
                try
                {
                    HumanBusBinding current = ReadHumanBinding(candidate);
                    // All three parts of the binding (index, address, code) must equal the ones
                    // saved in the snapshot; any read exception counts as a mismatch rather than
                    // propagating.
                    return PassengerDoorStagingLifecyclePolicy.IsSameBindingObservation(
                        snapshot.OriginalBinding.Index,
                        snapshot.OriginalBinding.Address,
                        snapshot.OriginalBinding.Code,
                        current.Index,
                        current.Address,
                        current.Code);
                }
                catch
                {
                    return false;
                }
            }

            public bool DoorStationIsCurrent()
            {
                // The station index and its id code are read at fixed offsets from the human's
                // address, and both must equal the snapshot; a failed read yields false.
                try
                {
                    return ReadMemoryValue<int>(
                        candidate.Memory,
                        candidate.Address + HumanStationOffset) == snapshot.Station
                        && ReadMemoryValue<uint>(
                            candidate.Memory,
                            candidate.Address + HumanStationIdCodeOffset) == snapshot.StationCode;
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// Requires the extended mode to be back at its default and the live target to be
            /// within 0.02 of the snapshot target.
            /// </summary>
            public bool StagedTargetMatches()
            {
                return AccessIsCurrent()
                    && ReadHumanModeEx(candidate) == default(OmsiHumanAIModeEX)
                    && ApproximatelyEqual(
                        ReadHumanTarget(candidate),
                        snapshot.Target,
                        0.02f);
            }

            /// <summary>
            /// Same as StagedTargetMatches except the reference point is session.StageTarget
            /// instead of snapshot.Target.
            /// </summary>
            public bool FreshTargetMatches()
            {
                return AccessIsCurrent()
                    && ReadHumanModeEx(candidate) == default(OmsiHumanAIModeEX)
                    && ApproximatelyEqual(
                        ReadHumanTarget(candidate),
                        session.StageTarget,
                        0.02f);
            }
        }

        /// <summary>
        /// Unlike the retarget plan, this keeps its own binding field instead of a snapshot, and it
        /// never checks station or target matrix.
        /// </summary>
        private sealed class FullBoardingRetirementPlan
        {
            public HumanCandidate candidate = default!;
            public HumanBusBinding binding;
            public OmsiHumanAIMode finalBaseMode;
            public OmsiHumanAIModeEX finalModeEx;

            /// <summary>
            /// The human counts as still holding its seat while its identity and binding are
            /// unchanged and its extended mode reads as the default value.
            /// </summary>
            public bool StillClaimsSeat()
            {
                return IsHumanIdentityCurrent(candidate)
                    && BindingIsCurrent()
                    && ReadHumanModeEx(candidate) == default(OmsiHumanAIModeEX);
            }

            public bool BindingIsCurrent()
            {
                try
                {
                    HumanBusBinding current = ReadHumanBinding(candidate);
                    return PassengerDoorStagingLifecyclePolicy.IsSameBindingObservation(
                        binding.Index,
                        binding.Address,
                        binding.Code,
                        current.Index,
                        current.Address,
                        current.Code);
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// Same identity and binding test as StillClaimsSeat, but the modes must equal the
            /// planned final pair instead of the default.
            /// </summary>
            public bool BaseTargetStillCurrent()
            {
                return IsHumanIdentityCurrent(candidate)
                    && BindingIsCurrent()
                    && ReadHumanMode(candidate) == finalBaseMode
                    && ReadHumanModeEx(candidate) == finalModeEx;
            }
        }

        /// <summary>
        /// rearWriteIsSafe is supplied by the caller; WriteIsSafe evaluates it first, so the
        /// front-vehicle and human checks run only when it returns true.
        /// </summary>
        private sealed class HumanRetargetWriteGate
        {
            public BoardingRuntime runtime = default!;
            public HumanCandidate candidate = default!;
            public Func<bool> rearWriteIsSafe = default!;

            public bool FrontWriteIsSafe()
            {
                return IsVehicleOutsideNativeBoardingHandoff(
                        runtime.front.Vehicle,
                        runtime.front.Address)
                    && IsHumanRetargetable(candidate);
            }

            public bool WriteIsSafe()
            {
                return rearWriteIsSafe()
                    && FrontWriteIsSafe();
            }
        }

        private sealed class BoardingRuntimeContext
        {
            /// <summary>
            /// The OmsiHook instance is the single source for every array and name returned here;
            /// each call reads it again rather than caching.
            /// </summary>
            public OmsiHook.OmsiHook omsi = default!;
            public BoardingRuntime runtime = default!;

            public string GetWorldName()
            {
                return omsi.Globals.Map.FriendlyName;
            }

            public string GetMapName()
            {
                return omsi.Globals.Map.Name;
            }

            public OmsiRoadVehicleInst[] RoadVehicles()
            {
                // The cast throws InvalidCastException if FList is not a MemArrayBase of road
                // vehicles.
                return ((MemArrayBase<OmsiRoadVehicleInst>)
                    omsi.Globals.RoadVehicles.FList).WrappedArray;
            }

            /// <summary>
            /// Returns the same wrapped road-vehicle array as RoadVehicles.
            /// </summary>
            public OmsiRoadVehicleInst[] CollisionPlayerVehicles()
            {
                return ((MemArrayBase<OmsiRoadVehicleInst>)
                    omsi.Globals.RoadVehicles.FList).WrappedArray;
            }

            public OmsiHumanBeingInst[] CollisionPlayerHumans()
            {
                return omsi.Globals.Humans;
            }
        }

        private sealed class FrontWriteAccessResolver
        {
            /// <summary>
            /// playerIndex and the rear address and id code are captured values; the checks compare
            /// them against current memory.
            /// </summary>
            public int playerIndex;
            public bool hasRearSection;
            public VehicleTarget rearTarget = default!;
            public int rearAddress;
            public uint rearIdCode;
            public BoardingRuntimeContext context = default!;

            public bool FrontMemoryIsCurrent()
            {
                return IsPlayerVehicleCurrent(
                    context.omsi,
                    playerIndex,
                    context.runtime.front.Address,
                    context.runtime.front.IdCode);
            }

            public bool RearTargetHandleIsCurrent()
            {
                // When hasRearSection is false this passes without reading rearTarget, so
                // rearTarget may stay unset in that case.
                return !hasRearSection
                    || IsVehicleInstanceCurrent(
                        rearTarget.Vehicle,
                        rearAddress,
                        rearIdCode);
            }

            public bool FrontWriteAccessIsCurrent()
            {
                // With no rear section, RearTargetHandleIsCurrent passes and only the front check
                // decides.
                return FrontMemoryIsCurrent()
                    && RearTargetHandleIsCurrent();
            }
        }

        private sealed class FreshReplacementSkipDecisions
        {
            /// <summary>
            /// Overwritten by every VisibleStagingIsCurrent call; after a lookup miss TryGetValue
            /// leaves it at its default value, so callers must not read it without a hit.
            /// </summary>
            public StagedPassengerOwnership stagedSession = default!;
            public FrontWriteAccessResolver access = default!;

            public bool VisibleStagingIsCurrent(HumanDecision decision)
            {
                // Returns true when the candidate has no staging entry, or when its door target is
                // committed. As a side effect, the lookup result is stored in stagedSession.
                return !access.context.runtime.stagedPassengers.TryGetValue(
                        decision.Candidate.Address,
                        out stagedSession)
                    || stagedSession.DoorTargetCommitted;
            }
        }

        private sealed class OrdinaryPassengerSpeedScope
        {
            /// <summary>
            /// Identities of ordinary passengers; non-restore speed writes are allowed only for
            /// members of this set.
            /// </summary>
            public ISet<PassengerSpeedIdentity> ordinaryPassengerIdentities = default!;
        }

        private sealed class PassengerSpeedWriteGate
        {
            /// <summary>
            /// Passed through to the identity and eligibility checks, which take it as an untyped
            /// object.
            /// </summary>
            public object memory = default!;
            public PassengerSpeedWrite pendingWrite = default!;
            public bool staged;
            public OrdinaryPassengerSpeedScope scope = default!;

            public bool PendingWriteIsCurrent()
            {
                // && binds tighter than ||, so this reads as IsRestore || (Contains &&
                // IsWarningSpeedEligibleNow): a restore needs only a current identity, while any
                // other write also needs set membership and current eligibility.
                return IsPassengerSpeedIdentityCurrent(memory, pendingWrite.Identity)
                    && (pendingWrite.IsRestore
                        || scope.ordinaryPassengerIdentities.Contains(pendingWrite.Identity)
                        && IsWarningSpeedEligibleNow(memory, pendingWrite.Identity, staged));
            }
        }
    }

    /// <summary>
    /// Sequential layout with Pack = 4 and three 4-byte fields gives a 12-byte struct with no
    /// padding, in the order Index, Address, Code.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private readonly struct HumanBusBinding
    {
        public readonly int Index;
        public readonly int Address;
        public readonly uint Code;

        public HumanBusBinding(int index, int address, uint code)
        {
            Index = index;
            Address = address;
            Code = code;
        }
    }

    private readonly record struct HumanPointer(int Address, int PointerSlot);

    private sealed partial record HumanCandidate(
        object Memory,
        OmsiHumanBeingInst Human,
        int Address,
        int PointerSlot,
        uint InstanceIdCode,
        int HumanIndex,
        D3DVector Position,
        OmsiPoint Tile,
        StagingWorldPoint WorldPosition,
        float DistanceToFront,
        int MyBusAddress,
        int MyBusIndex,
        uint MyBusCode,
        int Station,
        uint StationCode,
        OmsiHumanAIMode Mode,
        OmsiHumanAIModeEX ModeEx,
        OmsiHumanAISubMode SubMode,
        int Entry,
        float EnterBusAt,
        int SeatNrBus,
        int BusPartOffset,
        string TargetStation,
        bool FrontMatch,
        bool RearMatch,
        bool StationMatch);

    /// <summary>
    /// Positional values are fixed once the record is built, so they describe the vehicle only as
    /// it was when read; Address and IdCode are the pair that later identity checks compare
    /// against.
    /// </summary>
    private sealed record VehicleTarget(
        string Role,
        OmsiRoadVehicleInst Vehicle,
        int ListIndex,
        int ObjectIndex,
        int Address,
        uint IdCode,
        D3DVector Position,
        OmsiPoint Tile,
        StagingWorldPoint WorldPosition,
        int MyStation,
        int NextStationIndex,
        uint NextStationCode,
        float NextStopDistance,
        float AtStation,
        int EntryCount,
        IReadOnlyList<int> EntryIndices,
        PassengerCabinLayout CabinLayout);
}
