using OmsiHook;
using RalmeTo.Services;

namespace RalmeTo
{
    public partial class OmsiHookHandler
    {
        /// <summary>
        /// The HOF route the bus's IBIS runs: in the vehicle's active HOF, the trip whose code is
        /// the line (mpc_linka, else kmenovalinka) × 100 + the route (mpc_trasa), with its stop
        /// idents in order. False when the HOF, the numbers or such a trip with stops are missing.
        /// </summary>
        internal static bool TryCaptureActiveGpsHofRoute(
            OmsiRoadVehicleInst vehicle,
            out OmsiHOF hof,
            out string[] stopNames,
            out GpsHofRouteIdentity routeIdentity)
        {
            hof = null!;
            stopNames = [];
            routeIdentity = default;
            try
            {
                if (vehicle == null || vehicle.IsNull)
                    return false;
                OmsiHOF[] hofs = vehicle.RoadVehicle.Hoefe;
                int hofIndex = vehicle.MyHOF;
                if (hofs == null || hofIndex < 0 || hofIndex >= hofs.Length || hofs[hofIndex] == null)
                    return false;

                float line = vehicle.GetVariable("mpc_linka");
                int lineNumber = (int)MathF.Round(line > 0 ? line : vehicle.GetVariable("kmenovalinka"));
                int routeNumber = (int)MathF.Round(vehicle.GetVariable("mpc_trasa"));
                if (lineNumber <= 0 || routeNumber <= 0 || routeNumber >= 100)
                    return false;
                int routeCode = checked(lineNumber * 100 + routeNumber);

                foreach (OmsiHofFISTrip trip in hofs[hofIndex].HofFISTrips ?? [])
                {
                    if (trip.code != routeCode || trip.busstops == null || trip.busstops.Length == 0)
                        continue;
                    hof = hofs[hofIndex];
                    stopNames = trip.busstops;
                    routeIdentity = new GpsHofRouteIdentity(routeCode);
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                hof = null!;
                stopNames = [];
                routeIdentity = default;
                return false;
            }
        }

        internal static bool TryCaptureCurrentGpsHofRouteIdentity(OmsiRoadVehicleInst vehicle, out GpsHofRouteIdentity routeIdentity)
        {
            return TryCaptureActiveGpsHofRoute(vehicle, out _, out _, out routeIdentity);
        }

        internal static bool IsGpsHofRouteCurrent(OmsiRoadVehicleInst vehicle, GpsHofRouteIdentity routeIdentity)
        {
            return TryCaptureCurrentGpsHofRouteIdentity(vehicle, out var current) && current == routeIdentity;
        }

        /// <summary>Aligns the GPS stops with the stop idents of the bus's active HOF route.</summary>
        internal static bool TryCreateGpsHofStopMap(
            OmsiRoadVehicleInst vehicle,
            IReadOnlyList<GpsStopDefinition> gpsStops,
            out GpsHofStopMap stopMap,
            out GpsHofRouteIdentity routeIdentity)
        {
            stopMap = GpsHofStopMap.Empty;
            if (!TryCaptureActiveGpsHofRoute(vehicle, out _, out var stopNames, out routeIdentity))
                return false;
            if (GpsHofStopMapper.TryCreate(gpsStops, stopNames, out stopMap))
                return true;
            routeIdentity = default;
            return false;
        }

        /// <summary>
        /// The stop the IBIS must show for a stop of the route: its place on the route, its ident
        /// and the first HOF busstop with that ident. False when the route changed since the map
        /// was made or the HOF has no such busstop.
        /// </summary>
        internal static bool TryCaptureGpsStopRefreshTarget(
            OmsiRoadVehicleInst vehicle,
            GpsHofRouteIdentity routeIdentity,
            int hofStopIndex,
            out GpsStopRefreshTarget target)
        {
            target = default;
            if (!TryCaptureActiveGpsHofRoute(vehicle, out var hof, out var stopNames, out var current)
                || current != routeIdentity
                || hofStopIndex < 0
                || hofStopIndex >= stopNames.Length
                || string.IsNullOrWhiteSpace(stopNames[hofStopIndex]))
            {
                return false;
            }

            try
            {
                OmsiHofFISBusstop[] busstops = hof.Busstops ?? [];
                for (int index = 0; index < busstops.Length; index++)
                {
                    if (string.Equals(busstops[index].ident, stopNames[hofStopIndex], StringComparison.Ordinal))
                    {
                        target = new GpsStopRefreshTarget(routeIdentity, hofStopIndex, stopNames[hofStopIndex], index);
                        return true;
                    }
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>The route still offers the same target and the IBIS already shows its stop.</summary>
        internal static bool IsGpsStopRefreshCurrent(OmsiRoadVehicleInst vehicle, GpsStopRefreshTarget target)
        {
            try
            {
                return TryCaptureGpsStopRefreshTarget(vehicle, target.Route, target.HofStopIndex, out var current)
                    && current == target
                    && (int)MathF.Round(vehicle.GetVariable("IBIS_busstop")) == target.HofStopIndex;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Sets the IBIS to the target stop (IBIS_busstop), but only on the bus the request was
        /// made for, while it is still the player's vehicle of that generation and its route still
        /// offers the same stop. True once the bus shows the stop.
        /// </summary>
        internal async Task<bool> TryRefreshGpsStopAsync(
            OmsiRoadVehicleInst? vehicle,
            uint vehicleIdCode,
            int expectedGeneration,
            GpsStopRefreshTarget target,
            CancellationToken cancellationToken)
        {
            if (vehicle == null || vehicleIdCode == 0)
                return false;

            await accessGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                ObjectDisposedException.ThrowIf(disposed, this);
                if (!IsExpectedActiveVehicle(vehicle, vehicleIdCode, expectedGeneration)
                    || !TryCaptureGpsStopRefreshTarget(vehicle, target.Route, target.HofStopIndex, out var current)
                    || current != target)
                {
                    return false;
                }

                if (!IsGpsStopRefreshCurrent(vehicle, target))
                    vehicle.SetVariable("IBIS_busstop", target.HofStopIndex);
                return IsGpsStopRefreshCurrent(vehicle, target);
            }
            finally
            {
                accessGate.Release();
            }
        }
    }
}
