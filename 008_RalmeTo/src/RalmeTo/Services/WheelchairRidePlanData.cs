/*
 * Value record of one captured wheelchair ride: human, vehicle, schedule, route, and boarding and
 * exit stops.
 */
using System;

namespace RalmeTo.Services
{
    /// <summary>
    /// Omitted trailing arguments give legacy combined mode: chair id 0, index -1, empty paths,
    /// nonce 0.
    /// </summary>
    internal record struct WheelchairRidePlanData(
        uint HumanIdCode,
        uint VehicleIdCode,
        OmsiScheduleKey ScheduleKey,
        GpsHofRouteIdentity RouteIdentity,
        int BoardingRouteStopIndex,
        int ExitRouteStopIndex,
        int ExitStopIndex,
        string ExitStopName,
        DateTimeOffset CapturedAtUtc,
        WheelchairOccupantMode OccupantMode = WheelchairOccupantMode.LegacyCombined,
        uint ChairIdCode = 0,
        int ChairHumanIndex = -1,
        string ChairHumanPath = "",
        string RiderHumanPath = "",
        ulong PairNonce = 0);
}
