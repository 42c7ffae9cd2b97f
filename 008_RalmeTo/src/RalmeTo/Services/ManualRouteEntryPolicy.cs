/*
 * Decides whether an observed manual route-entry snapshot still matches the expected vehicle
 * number, line, order, trip and day. It also exposes a fixed list of named variables, each paired
 * with the value 0. IsCurrent requires the request flag to be set and all four expected numbers to
 * be positive. The vehicle number must then match exactly with an ordinal comparison, and each
 * number must match by equality.
 */
using System;
using System.Collections.Generic;

namespace RalmeTo.Services;

internal static class ManualRouteEntryPolicy
{
    internal static bool IsCurrent(
        ManualRouteEntrySnapshot observed,
        string expectedVehicleNumber,
        int expectedLine,
        int expectedOrder,
        int expectedTrip,
        int expectedDay) =>
        observed.IsRequested &&
        expectedLine > 0 &&
        expectedOrder > 0 &&
        expectedTrip > 0 &&
        expectedDay > 0 &&
        string.Equals(observed.VehicleNumber, expectedVehicleNumber, StringComparison.Ordinal) &&
        observed.Line == expectedLine &&
        observed.Order == expectedOrder &&
        observed.Trip == expectedTrip &&
        observed.Day == expectedDay;

    /// <summary>
    /// The initializer runs once, so every read returns the same list in the listed order. Each
    /// value is a float 0.
    /// </summary>
    internal static IReadOnlyList<(string Name, float Value)> ResetVariables { get; } =
    [
        ("IBIS_korekta_numeru_przystanku", 0),
        ("gpsodhlaseno", 0),
        ("st_aktiv", 0),
        ("vzastavce", 0),
        ("manual", 0),
        ("vyhlaseno", 0),
        ("vyhlaseno1", 0),
        ("hlaseni", 0),
        ("hlaseni_cas", 0),
        ("gong", 0),
        ("prejezd", 0),
        ("dalsispoj", 0),
        ("konecna5", 0),
        ("konecna6", 0),
        ("pbuse_visible", 0),
        ("na_konecne", 0),
        ("konecna_povolena", 0),
        ("nastaveno", 0),
        ("nastavc", 0),
        ("mpc_linka1", 0),
        ("mpc_trasa1", 0),
        ("Valnerel_terminal_state", 0),
        ("Valnerel_terminal_cycle", 0),
        ("Valnerel_terminal_arrival_timer", 0),
        ("Valnerel_terminal_departure_timer", 0),
        ("Valnerel_terminal_arrival_distance", 0),
        ("Valnerel_terminal_at_station", 0),
        ("Valnerel_terminal_tt_valid", 0),
        ("Valnerel_terminal_tt_start_day", 0),
        ("Valnerel_terminal_tt_line", 0),
        ("Valnerel_terminal_tt_tour", 0),
        ("Valnerel_terminal_tt_entry", 0),
        ("Valnerel_terminal_tt_trip", 0),
        ("Valnerel_terminal_source_valid", 0),
        ("Valnerel_terminal_source_start_day", 0),
        ("Valnerel_terminal_source_line", 0),
        ("Valnerel_terminal_source_tour", 0),
        ("Valnerel_terminal_source_entry", 0),
        ("Valnerel_terminal_source_trip", 0),
        ("Valnerel_terminal_stage_cycle", 0),
        ("Valnerel_terminal_stage_source", 0),
        ("Valnerel_terminal_stage_target", 0),
        ("Valnerel_terminal_release_cycle", 0),
        ("Valnerel_terminal_announce_ack", 0),
        ("Valnerel_terminal_deviation_hold", 0),
        ("Valnerel_terminal_stop_hold", 0),
    ];
}
