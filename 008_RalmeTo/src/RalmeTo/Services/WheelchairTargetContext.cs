/*
 * Bundles what is known about one wheelchair passenger target: the human and bus with their
 * addresses and id codes, generation counters, boarding and exit stops, route and schedule keys,
 * the bus profile and cabin snapshot, and optional separate-chair data. Two computed properties
 * derive rider presentation and chair readiness from the occupant mode.
 */
using System.Net.Http;
using System.Windows.Forms;
using OmsiHook;

namespace RalmeTo.Services
{
    /// <summary>
    /// Chair fields default to null, zero or -1, so a context built without them reports no
    /// composite chair.
    /// </summary>
    internal record struct WheelchairTargetContext(
        OmsiHumanBeingInst Human,
        int HumanAddress,
        uint HumanIdCode,
        OmsiRoadVehicleInst Vehicle,
        int VehicleAddress,
        uint VehicleIdCode,
        int LauncherVehicleGeneration,
        int HookVehicleGeneration,
        uint StopIdCode,
        int StopIndex,
        int BoardingRouteStopIndex,
        GpsHofRouteIdentity RouteIdentity,
        int ExitRouteStopIndex,
        int ExitStopIndex,
        string ExitStopName,
        OmsiScheduleKey ScheduleKey,
        WheelchairBusProfile Profile,
        WheelchairCabinIsolationSnapshot CabinIsolation,
        WheelchairOccupantMode OccupantMode = WheelchairOccupantMode.LegacyCombined,
        string RiderHumanPath = "",
        OmsiHumanBeingInst Chair = null,
        int ChairAddress = 0,
        uint ChairIdCode = 0,
        int ChairHumanIndex = -1,
        string ChairHumanPath = "",
        ulong PairNonce = 0,
        bool CompositeNeedsBinding = false,
        bool CompositePoseReady = false,
        bool ExitAtNextServedStop = false)
    {
        /// <summary>
        /// True only in Composite mode with every chair field set; for example, Composite with
        /// ChairHumanIndex -1 or PairNonce 0 gives false.
        /// </summary>
        internal bool HasCompositeChair =>
            OccupantMode == WheelchairOccupantMode.Composite &&
            Chair is { IsNull: false } &&
            ChairAddress != 0 &&
            ChairIdCode != 0 &&
            ChairHumanIndex >= 0 &&
            PairNonce != 0;

        /// <summary>
        /// True for VisibleRider or Composite, false for LegacyCombined or any other mode.
        /// </summary>
        internal bool UsesRiderPresentation =>
            OccupantMode is WheelchairOccupantMode.VisibleRider or WheelchairOccupantMode.Composite;

        /// <summary>The owner a stored plan names: the rider and the bus it rides.</summary>
        internal (uint HumanIdCode, uint VehicleIdCode) PlayerPeopleKey => (HumanIdCode, VehicleIdCode);
    }
}
