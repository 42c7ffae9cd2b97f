/*
 * Immutable value records carry GPS data: stop references with display aliases, observations, a
 * two-flag terminal resume plan, and vehicle captures that convert into observations.
 */
using System;
using System.Collections.Generic;

namespace RalmeTo.Services;

internal readonly record struct GpsHofStopReference(
    string Ident,
    IReadOnlyList<string> DisplayAliases);

internal readonly record struct GpsObservation(
    int VehicleGeneration,
    string RouteKey,
    double Latitude,
    double Longitude,
    double? HeadingDegrees,
    double SpeedKph,
    DateTimeOffset CapturedAt);

internal readonly record struct GpsTerminalResumePlan(
    bool ShouldResumeAsArrived,
    bool NormalizeLegacyDepartureState);

internal readonly record struct GpsVehicleCapture(
    int VehicleGeneration,
    string RouteKey,
    double Latitude,
    double Longitude,
    double? HeadingDegrees,
    double SpeedKph,
    DateTimeOffset CapturedAt)
{
    /// <summary>
    /// Copies every field unchanged except RouteKey, which is trimmed, with null becoming an empty
    /// string, so a default capture still yields a non-null key.
    /// </summary>
    internal GpsObservation ToObservation()
    {
        return new GpsObservation(
            VehicleGeneration,
            RouteKey?.Trim() ?? string.Empty,
            Latitude,
            Longitude,
            HeadingDegrees,
            SpeedKph,
            CapturedAt);
    }
}
