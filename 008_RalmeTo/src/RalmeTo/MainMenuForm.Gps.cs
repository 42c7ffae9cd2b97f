using OmsiHook;
using RalmeTo.Services;

namespace RalmeTo
{
    /// <summary>
    /// State of the GPS stop automation and the terminal trip change. The GPS route of the bus's
    /// line and route drives the stops (.GpsCapture ProcessGpsDuringCapture, .GpsRoute); at the
    /// terminus the next trip is staged from the timetable, committed at the departure
    /// (.VehicleCapture) and released once OMSI's
    /// schedule runs the new trip.
    /// </summary>
    public partial class MainMenuForm : BaseForm
    {
        private readonly GpsAnnouncementController gpsAnnouncementController = new();
        private readonly GpsAnnouncementStore gpsAnnouncementStore = new();
        private readonly GpsHandoffSnapshotStore gpsHandoffSnapshotStore = new();
        private readonly TerminalTransitionController terminalTransitionController = new();
        private Task terminalStageTask = Task.CompletedTask;

        private readonly object latestGpsCaptureSync = new();
        private GpsVehicleCapture? latestGpsCapture;

        private bool gpsRouteActive;
        private string gpsLoadedRouteKey = "";
        private GpsRouteDefinition? gpsLoadedRouteDefinition;
        /// <summary>Revision of the route files; stays 0 while nothing republishes them.</summary>
        private int gpsRouteRevision;
        private int gpsLoadedRouteRevision = -1;
        private int gpsDeferredRouteRevision = -1;
        private long gpsNextRouteActivationAttemptStamp;
        private int gpsMissingRouteSamples;

        private GpsHofStopMap gpsHofStopMap = GpsHofStopMap.Empty;
        private GpsHofRouteIdentity gpsHofRouteIdentity;
        private bool gpsHofRouteAvailable;

        /// <summary>Moves on with every route (re)load, so stop refreshes queued before it go stale.</summary>
        private long gpsRouteEpoch;
        private int gpsDesiredStopIndex = -1;
        private long gpsLastSuccessfullyRefreshedRouteEpoch = -1;
        private int gpsLastSuccessfullyRefreshedIndex = -1;

        private bool gpsStationingActive;
        private bool gpsTerminalStationingActive;
        private bool gpsTerminalDeparturePending;
        private bool gpsDeviationReleasePending;
        private int gpsTerminalCycle;
        private int gpsTerminalSourceTrip;

        private int gpsHandoffRestoreAttemptGeneration = -1;
        private GpsHandoffSnapshot? gpsPendingHandoffAcknowledgement;
        private int gpsPendingHandoffAcknowledgementGeneration = -1;

        /// <summary>
        /// Keeps where the GPS route stands and the bus's open terminal hand-off for the next
        /// launcher run. It needs a fresh GPS capture of this bus, its number and a trip.
        /// </summary>
        private bool TrySaveGpsHandoffSnapshot(OmsiRoadVehicleInst vehicle)
        {
            try
            {
                if (GetLatestGpsCapture() is not { } capture || string.IsNullOrWhiteSpace(capture.RouteKey))
                    return false;
                string vehicleNumber = vehicle.GetStringVariable("number");
                int trip = (int)vehicle.GetVariable("spoj");
                if (string.IsNullOrWhiteSpace(vehicleNumber) || trip <= 0)
                    return false;

                return gpsHandoffSnapshotStore.TrySave(new GpsHandoffSnapshot
                {
                    VehicleNumber = vehicleNumber.Trim(),
                    RouteKey = capture.RouteKey.Trim(),
                    StopIndex = Math.Max(0, gpsDesiredStopIndex),
                    StopArrived = gpsStationingActive,
                    SourceTrip = trip - 1,
                    TerminalCycle = (int)GetOptionalVehicleVariable(vehicle, "Valnerel_terminal_cycle"),
                    DeviationHold = GetOptionalVehicleVariable(vehicle, "Valnerel_terminal_deviation_hold") > 0.5f,
                    SourceScheduleValid = GetOptionalVehicleVariable(vehicle, "Valnerel_terminal_source_valid") > 0.5f,
                    SourceStartDay = (int)GetOptionalVehicleVariable(vehicle, "Valnerel_terminal_source_start_day"),
                    SourceLine = (int)GetOptionalVehicleVariable(vehicle, "Valnerel_terminal_source_line"),
                    SourceTour = (int)GetOptionalVehicleVariable(vehicle, "Valnerel_terminal_source_tour"),
                    SourceEntry = (int)GetOptionalVehicleVariable(vehicle, "Valnerel_terminal_source_entry"),
                    SourceScheduleTrip = (int)GetOptionalVehicleVariable(vehicle, "Valnerel_terminal_source_trip"),
                    Latitude = capture.Latitude,
                    Longitude = capture.Longitude,
                    SavedAt = DateTimeOffset.UtcNow
                });
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Stages the next trip of the run: its line and route from the timetable
        /// (Tabulky\{line}{order}{day}.xlsx) go to mpc_linka1/mpc_trasa1, the cycle and the
        /// source and target trips to Valnerel_terminal_stage_*. A timetable without the trip is
        /// a lasting no for this request; any other failure is tried again.
        /// </summary>
        private async Task RunTerminalStageAsync(TerminalStageRequest request, CancellationToken cancellationToken)
        {
            var staged = false;
            var unavailable = false;
            try
            {
                var timetable = new ExcelDataLoader();
                await Task.Run(
                    () => timetable.NactiDataZTabulky(request.Line, request.Order, request.TargetTrip, request.Day),
                    cancellationToken);
                unavailable = timetable.LastLoadStatus is ExcelDataLoadStatus.NotFound or ExcelDataLoadStatus.Miss;
                if (!timetable.HasResult)
                    return;

                await omsiHandler.RunExclusiveAsync(() =>
                {
                    var vehicle = omsiHandler.GetPlayerVehicleInstance();
                    if (vehicle is null
                        || request.RouteEpoch != Interlocked.Read(ref gpsRouteEpoch)
                        || !string.Equals(vehicle.GetStringVariable("number"), request.VehicleNumber, StringComparison.Ordinal))
                    {
                        return Task.CompletedTask;
                    }

                    SetVehicleVariableForGeneration(vehicle, "mpc_linka1", timetable.TabulkaLinka, request.VehicleGeneration);
                    SetVehicleVariableForGeneration(vehicle, "mpc_trasa1", timetable.TabulkaSmer, request.VehicleGeneration);
                    SetVehicleVariableForGeneration(vehicle, "Valnerel_terminal_stage_source", request.SourceTrip, request.VehicleGeneration);
                    SetVehicleVariableForGeneration(vehicle, "Valnerel_terminal_stage_target", request.TargetTrip, request.VehicleGeneration);
                    // The cycle goes last: a stage counts only once its cycle is written.
                    SetVehicleVariableForGeneration(vehicle, "Valnerel_terminal_stage_cycle", request.Cycle, request.VehicleGeneration);
                    staged = true;
                    return Task.CompletedTask;
                }, cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
            catch (Exception)
            {
                unavailable = false;
            }
            finally
            {
                terminalTransitionController.CompleteStage(request, staged, unavailable && !staged);
            }
        }
    }
}
