/*
 * Reads the player's vehicle on each telemetry capture, writes derived values back into its script
 * variables, and returns the follow-up work as a TelemetryPostActions result. CaptureVehicleState
 * drives the capture. It resolves the vehicle and reads its state, then runs GPS processing, the
 * announcement latch, the terminal bookkeeping and the wheelchair capture. Every read and write is
 * tied to the vehicle generation read at the start. SetVehicleVariableIfChanged throws
 * VehicleChangedDuringCaptureException when that generation is no longer current, which drops the
 * whole capture and leaves a result holding only the generation. Writes are checked against
 * lastVehicleWrites under lastVehicleWritesSync so unchanged values are not written again, and
 * TryCommitGpsTerminalTrip advances a staged terminal trip once the vehicle variables agree with
 * the in-memory GPS terminal state.
 */
using OmsiHook;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using RalmeTo.Services;

namespace RalmeTo
{
    public partial class MainMenuForm : BaseForm
    {
        /// <summary>
        /// Moves the vehicle onto the staged next trip only when the vehicle's staging variables
        /// match the in-memory GPS terminal cycle and source trip. It returns true after writing
        /// the commit set and resetting the GPS runtime flags, and false with nothing written
        /// otherwise.
        /// </summary>
        private bool TryCommitGpsTerminalTrip(global::OmsiHook.OmsiRoadVehicleInst vehicle, int vehicleGeneration)
        {
            // No GPS terminal cycle or source trip is pending, since either one is zero or
            // negative, so there is nothing to commit.
            if (gpsTerminalCycle <= 0 || gpsTerminalSourceTrip <= 0)
            {
                return false;
            }

            // Staging variables missing from the vehicle read as 0, which can never equal the
            // positive gpsTerminalCycle, so a vehicle without them always returns false below.
            int stagedCycle = (int)GetOptionalVehicleVariable(vehicle, "Valnerel_terminal_stage_cycle");
            int stagedSource = (int)GetOptionalVehicleVariable(vehicle, "Valnerel_terminal_stage_source");
            int stagedTarget = (int)GetOptionalVehicleVariable(vehicle, "Valnerel_terminal_stage_target");
            // Unlike the staged values, these are plain reads without the optional fallback.
            int linkNumber = (int)vehicle.GetVariable("mpc_linka1");
            int routeNumber = (int)vehicle.GetVariable("mpc_trasa1");
            int accountedSource = (int)vehicle.GetVariable("spoj");
            // Every condition must hold. For example, with gpsTerminalCycle 3 and
            // gpsTerminalSourceTrip 7, the vehicle needs stage cycle 3, stage source 7, stage
            // target 8 and spoj 7, plus a positive mpc_linka1 and mpc_trasa1; any mismatch aborts.
            if (stagedCycle != gpsTerminalCycle ||
                stagedSource != gpsTerminalSourceTrip ||
                stagedTarget != gpsTerminalSourceTrip + 1 ||
                accountedSource != gpsTerminalSourceTrip ||
                linkNumber <= 0 ||
                routeNumber <= 0)
            {
                return false;
            }

            (string Name, float Value)[] commitWrites =
            {
                ("spoj", stagedTarget),
                ("mpc_linka", linkNumber),
                ("mpc_linka_last", linkNumber),
                ("mpc_trasa", routeNumber),
                ("IBIS_busstop", 0f),
                ("IBIS_busstoppoloha", 0f),
                ("pocetkliku", 0f),
                ("IBIS_busstop_index1", -1f),
                ("JKZ_mod", 1f),
                ("xd", 0f),
                ("gpsodhlaseno", 1f),
                ("st_aktiv", 0f),
                ("vzastavce", 0f),
                ("predcasne", 0f),
                ("aktivujtepryc", 0f),
                ("vyhlaseno", 0f),
                ("vyhlaseno1", 0f),
                ("hlaseni", 0f),
                ("hlaseni_cas", 0f),
                ("gong", 0f),
                ("gong_cas", 0f),
                ("prestup", 0f),
                ("prestup_cas", 0f),
                ("manual", 0f),
                ("prejezd", 0f),
                ("dalsispoj", 0f),
                ("konecna5", 0f),
                ("na_konecne", 0f),
                ("konecna_povolena", 0f),
                ("nastaveno", 0f),
                ("nastavc", 0f),
                ("nastavlinku", 0f),
                ("nastav", 1f),
                ("Valnerel_terminal_stop_hold", 0f),
                ("Valnerel_terminal_at_station", 0f),
                ("Valnerel_terminal_state", 4f)
            };

            // The commit set puts the target trip into spoj, copies the staged link and route into
            // the current variables, sets the stop index to -1, clears the stop and announcement
            // flags, sets nastav to 1 and leaves the terminal state at 4.
            foreach ((string variableName, float value) in commitWrites)
            {
                // Each write carries the captured generation, so it is bound to the same vehicle
                // the staged values were read from. Unlike SetVehicleVariableIfChanged, these
                // writes do not consult lastVehicleWrites.
                SetVehicleVariableForGeneration(vehicle, variableName, value, vehicleGeneration);
            }

            // The terminal stationing and departure flags are cleared only after the vehicle
            // writes. gpsDeviationReleasePending is armed here and consumed by the terminal block
            // of CaptureVehicleState once the GPS route is active and the terminal state is 4.
            gpsTerminalDeparturePending = false;
            gpsTerminalStationingActive = false;
            gpsStationingActive = false;
            gpsDeviationReleasePending = true;
            // Raising the epoch makes gpsLastSuccessfullyRefreshedRouteEpoch stale.
            // gpsStopReferenceIsConfirmed in CaptureVehicleState then stays false until a refresh
            // records the new epoch together with index 0.
            Interlocked.Increment(ref gpsRouteEpoch);
            InvalidateGpsStopRefreshConfirmation();
            gpsDesiredStopIndex = 0;
            // The announcement controller restarts the trip at its first stop, using the
            // generation and the currently loaded route key.
            gpsAnnouncementController.TryBeginTripAtFirstStop(vehicleGeneration, gpsLoadedRouteKey);

            return true;
        }

        /// <summary>
        /// Compares against the value read live from the vehicle, not the cached last write, with
        /// the same 0.0001 tolerance. After a write it records the value in lastVehicleWrites, so
        /// SetVehicleVariableIfChanged will not repeat it. The generation is checked both before
        /// and after the read.
        /// </summary>
        private void SetVehicleVariableIfObservedDifferent(
            global::OmsiHook.OmsiRoadVehicleInst vehicle,
            string name,
            float value,
            int expectedGeneration)
        {
            EnsureVehicleIsCurrent(vehicle, expectedGeneration);
            float observedValue = vehicle.GetVariable(name);
            EnsureVehicleIsCurrent(vehicle, expectedGeneration);
            if (Math.Abs(observedValue - value) <= 0.0001f)
            {
                return;
            }

            SetVehicleVariableForGeneration(vehicle, name, value, expectedGeneration);
            lock (lastVehicleWritesSync)
            {
                lastVehicleWrites[name] = value;
            }
        }

        /// <summary>
        /// Runs one telemetry tick. Exceptions are turned into a result carrying only the
        /// generation, so the caller always receives a TelemetryPostActions.
        /// </summary>
        private TelemetryPostActions CaptureVehicleState()
        {
            try
            {
                global::OmsiHook.OmsiRoadVehicleInst? inst = omsiHandler.GetPlayerVehicleInstance();
                if (inst is null)
                {
                    // With no player vehicle, the result still carries the radio player's own
                    // channel and volume, so post-actions keep the current radio settings instead
                    // of zeroing them.
                    MarkVehicleUnavailable(false, true);
                    RadioPlaybackState playbackState = player.GetState();

                    return new TelemetryPostActions
                    {
                        VehicleGeneration = Volatile.Read(ref playerVehicleGeneration),
                        RadioChannel = playbackState.Channel,
                        RadioVolume = playbackState.Volume
                    };
                }

                ObservePlayerVehicleIdentity(inst);
                MarkVehicleAvailable();
                // The generation is read after ObservePlayerVehicleIdentity and
                // MarkVehicleAvailable, and every later vehicle read and write is checked against
                // this value.
                int vehicleGeneration = Volatile.Read(ref playerVehicleGeneration);
                EnsureDriverCardVisible(inst, vehicleGeneration);

                // Each deferred request starts as null and is set only by a branch that is
                // reached. A null request in the result means that action is skipped.
                MapPositionSnapshot? mapPositionSnapshot = null;
                DiscordPresenceSnapshot? discordPresenceSnapshot = null;
                ExcelRouteRequest? excelRouteRequest = null;
                RalmeTo.Services.TerminalStageRequest? terminalStageRequest = null;
                GpsTelemetryActions? gpsTelemetryActions = null;
                WheelchairOrphanRecoveryRequest? wheelchairRecovery = null;
                WheelchairCompositeRecoveryRequest? wheelchairCompositeRecovery = null;
                RalmeTo.Services.WheelchairAutoSpawnKey? wheelchairAutoSpawn = null;
                RalmeTo.Services.WheelchairBoardingAction? wheelchairAction = null;

                if (inst != null)
                {
                    // A map snapshot is taken only when the odometer variable differs from the
                    // stored kmcounter by more than 25. For example, with 1000 stored, a reading
                    // of 1020 is skipped, while 1030 stores 1030 and captures. Because the stored
                    // value changes only on capture, small moves add up until the threshold is
                    // crossed.
                    int currentKmCounter = (int)inst.GetVariable("kmcounter_m");
                    if (Math.Abs(currentKmCounter - kmcounter) > 25)
                    {
                        kmcounter = currentKmCounter;
                        mapPositionSnapshot = CaptureMapPosition(inst);
                    }

                    int trip = inst.AI_Scheduled_Trip;

                    float loginActive = inst.GetVariable("prihlaseno");
                    string jkzDs = inst.GetStringVariable("JKZ_DS");
                    if (!string.IsNullOrEmpty(jkzDs))
                    {
                        // OMSI/Komponenty mohou string vrátit jako Windows-1252 mojibake.
                        jkzDs = jkzDs
                            .Replace('È', 'Č')
                            .Replace('\u009A', 'š')
                            .Replace('è', 'č')
                            .Replace('ï', 'ď')
                            .Replace('Ï', 'Ď')
                            .Replace('ù', 'ů')
                            .Replace('Ù', 'Ů')
                            .Replace('ø', 'ř')
                            .Replace('Ø', 'Ř')
                            .Replace('ò', 'ň')
                            .Replace('Ò', 'Ň')
                            .Replace('ì', 'ě');
                    }

                    string vehicleNumber = inst.GetStringVariable("number");
                    // linka is the float value formatted as text. It is later parsed with
                    // int.TryParse, so a fractional value fails to parse and suppresses the
                    // presence snapshot.
                    string linka = inst.GetVariable("kmenovalinka").ToString();
                    float poradijrfloat = inst.GetVariable("mpc_poradi");
                    string poradijr = poradijrfloat.ToString();

                    string jkzOdchylka = inst.GetStringVariable("JKZ_Odchylka");

                    int tile = inst.Kachel;

                    float brightness = inst.Brightness;
                    float am_volum = inst.GetVariable("f1");
                    int xpos = inst.MyKachelPnt.x - 2000;
                    int ypos = inst.MyKachelPnt.y - 10000;
                    float actxpos = inst.Position.x;
                    float actypos = inst.Position.z;
                    int aktualni_linka = inst.AI_Scheduled_Line;
                    int aktualni_porad = inst.AI_Scheduled_Tour;
                    float play = inst.GetVariable("play");
                    float actrasa = inst.GetVariable("mpc_trasa");
                    float stAktiv = inst.GetVariable("st_aktiv");
                    float time_to_end = inst.GetVariable("zbyva");
                    float stanice = inst.GetVariable("IBIS_busstop");
                    inst.GetVariable("door_2");
                    float rozhlasnazvuk = inst.GetVariable("SndExt_Radio1");
                    // The combined volume is am_vol times f1. For example, 4 × 2 gives 8, which
                    // later becomes radio volume 0.8 before the settings percentage is applied.
                    float volume = inst.GetVariable("am_vol") * am_volum;
                    // The heading is scaled by about 180/π with the sign flipped for rotace,
                    // whereas the GPS capture below uses the unflipped exact factor.
                    float actrad = inst.Hdg * -57.30f;
                    float linkacislo = inst.GetVariable("mpc_linka");
                    float casodj = inst.AI_Scheduled_NextBusstopArrTime;
                    // Any of the three values may be null and then counts as zero. They combine as
                    // h×3600 + m×60 + s; for example, 13, 5 and 20 give 47120.
                    float? hoursN = omsiHandler.hodiny(5);
                    float? minutesN = omsiHandler.minuty(5);
                    float? secondsN = omsiHandler.sekundy(5);
                    float act_pos_based_on_time = (hoursN ?? 0f) * 3600f +
                                                      (minutesN ?? 0f) * 60f +
                                                      (secondsN ?? 0f);
                    // Only the hour written to the hodiny variable is normalized for display.
                    // act_pos_based_on_time uses the raw hour.
                    int hours = RalmeTo.Services.ServiceTimeMath.NormalizeHourForDisplay(hoursN ?? 0f);


                    float vzdalenostzast = inst.AI_Scheduled_PrevBusstopDist;
                    _ = inst.AI_Scheduled_NextBusstop_TimeToDepart;
                    float vzdalenostzast1 = inst.AI_Scheduled_NextBusstopDist;
                    float kamerar = inst.HeadPos.x;
                    float velocity = inst.GetVariable("Velocity");
                    float direction = inst.GetVariable("smer");

                    // The service day counts as valid only when the scheduled info is valid and
                    // Schedule_Active_var is positive. This flag and scheduleKey feed the GPS,
                    // terminal and wheelchair logic.
                    bool omsiScheduledServiceDayIsValid =
                        inst.AI_Scheduled_Info_Valid && inst.Schedule_Active_var > 0f;
                    RalmeTo.Services.OmsiScheduleKey scheduleKey = new(
                        inst.AI_Scheduled_StartDay,
                        inst.AI_Scheduled_Line,
                        inst.AI_Scheduled_Tour,
                        inst.AI_Scheduled_TourEntry,
                        inst.AI_Scheduled_Trip);
                    // Whether the vehicle has Valnerel_terminal_state decides if any terminal
                    // logic runs. Without it, the state and cycle stay 0.
                    bool terminalVariableExists = TryGetOptionalVehicleVariable(
                        inst,
                        "Valnerel_terminal_state",
                        out float terminalStateValue);
                    int terminalState = terminalVariableExists ? (int)terminalStateValue : 0;
                    int currentTerminalCycle = terminalVariableExists
                        ? (int)GetOptionalVehicleVariable(inst, "Valnerel_terminal_cycle")
                        : 0;

                    (decimal latitude, decimal longitude) = OmsiToGeo.OmsiGeoConverter.ToWgs84(
                        (int)inst.MyKachelPnt.x,
                        (int)inst.MyKachelPnt.y,
                        (decimal)inst.Position.x,
                        (decimal)inst.Position.z);
                    // The route key uses mpc_linka when it is positive, otherwise kmenovalinka,
                    // combined with mpc_trasa.
                    string gpsRouteKey = BuildGpsRouteKey(
                        linkacislo > 0 ? linkacislo : inst.GetVariable("kmenovalinka"),
                        actrasa);
                    // The capture holds WGS84 coordinates, the heading in degrees, an unsigned
                    // speed and a UTC timestamp. It is published before GPS processing runs.
                    GpsVehicleCapture capture = new(
                        vehicleGeneration,
                        gpsRouteKey,
                        (double)latitude,
                        (double)longitude,
                        inst.Hdg * 57.29577951308232,
                        Math.Abs(velocity),
                        DateTimeOffset.UtcNow);
                    PublishLatestGpsCapture(capture);

                    bool gpsAvailable = IsOnboardGpsEnabled(inst);
                    // A handoff snapshot is restored only for vehicles with terminal variables and
                    // the onboard GPS enabled, and this happens before the capture is processed.
                    if (terminalVariableExists && gpsAvailable)
                    {
                        TryRestoreGpsHandoffSnapshot(
                            inst,
                            vehicleGeneration,
                            capture,
                            omsiScheduledServiceDayIsValid,
                            scheduleKey);
                    }

                    // A generation change is rethrown so the outer handler can mark the vehicle
                    // unavailable. Any other GPS failure tears the route down: the route goes
                    // inactive, the epoch is bumped, the announcement route is cleared, the
                    // runtime state is reset, and ownership is released on a best-effort basis
                    // with its own failure ignored. No GPS actions are returned.
                    try
                    {
                        gpsTelemetryActions = ProcessGpsDuringCapture(
                            inst,
                            vehicleGeneration,
                            capture,
                            omsiScheduledServiceDayIsValid,
                            scheduleKey,
                            terminalVariableExists,
                            gpsAvailable);
                    }
                    catch (VehicleChangedDuringCaptureException)
                    {
                        throw;
                    }
                    catch (Exception)
                    {
                        gpsRouteActive = false;
                        Interlocked.Increment(ref gpsRouteEpoch);
                        gpsAnnouncementController.ClearRoute();
                        ResetGpsRuntimeState();
                        try
                        {
                            ReleaseGpsOwnership(inst, vehicleGeneration);
                        }
                        catch
                        {
                        }

                        gpsTelemetryActions = null;
                    }

                    // These are re-read so the latch and the terminal logic see the values as they
                    // stand after GPS processing, not the earlier snapshot.
                    float nowStopFlag = inst.GetVariable("st_aktiv");
                    stanice = inst.GetVariable("IBIS_busstop");
                    terminalState = terminalVariableExists
                        ? (int)GetOptionalVehicleVariable(inst, "Valnerel_terminal_state")
                        : 0;
                    currentTerminalCycle = terminalVariableExists
                        ? (int)GetOptionalVehicleVariable(inst, "Valnerel_terminal_cycle")
                        : 0;

                    // On the first capture for a generation, the latch is reset and the current
                    // stop flag is marked handled, so a flag already set when the vehicle appears
                    // does not start an announcement. Later captures feed the flag through
                    // Observe.
                    if (announcementLatchVehicleGeneration != vehicleGeneration)
                    {
                        announcementStateLatch.Reset();
                        announcementStateLatch.MarkCurrentStateHandled(nowStopFlag);
                        announcementLatchVehicleGeneration = vehicleGeneration;
                    }
                    else
                    {
                        announcementStateLatch.Observe(nowStopFlag);
                    }

                    // The stop reference is confirmed whenever no GPS route is active. With a
                    // route, it needs a non-negative desired index, plus a last refresh whose
                    // epoch and index both match the current ones.
                    bool gpsStopReferenceIsConfirmed =
                        !gpsRouteActive ||
                        (gpsDesiredStopIndex >= 0 &&
                         Volatile.Read(ref gpsLastSuccessfullyRefreshedRouteEpoch) == Volatile.Read(ref gpsRouteEpoch) &&
                         Volatile.Read(ref gpsLastSuccessfullyRefreshedIndex) == gpsDesiredStopIndex);

                    // A smer value of exactly 1 starts an announcement whenever none is running,
                    // regardless of the stop-reference confirmation.
                    if (direction == 1f && !vyhlasovaniInProgress)
                    {
                        StartAnnouncement(inst, vehicleGeneration, nowStopFlag, false);
                    }

                    if (gpsStopReferenceIsConfirmed)
                    {
                        if (RalmeTo.Services.AnnouncementStateLatch.IsActive(nowStopFlag) ||
                            RalmeTo.Services.AnnouncementStateLatch.IsInactive(nowStopFlag))
                        {
                            // An announcement starts only when the flag is in a recognized active
                            // or inactive state that the latch has not yet handled, and no
                            // announcement is in progress.
                            if (!announcementStateLatch.IsCurrentStateHandled(nowStopFlag) &&
                                !vyhlasovaniInProgress)
                            {
                                StartAnnouncement(inst, vehicleGeneration, nowStopFlag, false);
                            }
                        }
                    }

                    // A presence snapshot is built only when a client exists and linka parses as
                    // an integer above 1. It also needs the signature to differ from
                    // lastDiscordSignature or 15 seconds to have passed since lastDiscordUpdate;
                    // this method changes neither of those.
                    string discordSignature = $"{linka}|{poradijr}|{jkzDs}|{jkzOdchylka}|{vehicleNumber}";
                    if (discordRPC != null &&
                        int.TryParse(linka, out int linkaDiscordValue) &&
                        linkaDiscordValue > 1)
                    {
                        if (!string.Equals(discordSignature, lastDiscordSignature, StringComparison.Ordinal) ||
                            DateTimeOffset.UtcNow - lastDiscordUpdate >= TimeSpan.FromSeconds(15))
                        {
                            discordPresenceSnapshot = new DiscordPresenceSnapshot(
                                linka,
                                poradijr,
                                jkzDs ?? string.Empty,
                                jkzOdchylka ?? string.Empty,
                                vehicleNumber ?? string.Empty,
                                discordSignature);
                        }
                    }

                    // These object calls happen only on the three tile numbers listed, and each
                    // passes the current velocity.
                    if (tile == 46)
                    {
                        omsiHandler.nactiobjekt(46, 194, velocity);
                        omsiHandler.nactiobjekt(46, 201, velocity);
                    }
                    if (tile == 308)
                        omsiHandler.nactiobjekt(308, 399, velocity);
                    if (tile == 305)
                        omsiHandler.nactiobjekt(305, 586, velocity);

                    // ===== Vehicle writes =====
                    EnsureVehicleIsCurrent(inst, vehicleGeneration);
                    // Each write below throws VehicleChangedDuringCaptureException if the
                    // generation has moved on. Values within 0.0001 of the last write under the
                    // same name are skipped.
                    SetVehicleVariableIfChanged(inst, "trip", trip, vehicleGeneration);
                    SetVehicleVariableIfChanged(inst, "linkajr", aktualni_linka, vehicleGeneration);
                    SetVehicleVariableIfChanged(inst, "poradijr", aktualni_porad, vehicleGeneration);
                    SetVehicleVariableIfChanged(inst, "tile", tile, vehicleGeneration);
                    // jasp works out to |brightness − 1| × 5.4; for example, a brightness of 0.5
                    // gives 2.7.
                    SetVehicleVariableIfChanged(inst, "jasp",
                                                       Math.Abs(brightness - 1f) * 4f * 135f / 100f,
                                                       vehicleGeneration);

                    SetVehicleVariableIfChanged(inst, "xtile", xpos, vehicleGeneration);
                    SetVehicleVariableIfChanged(inst, "ytile", ypos, vehicleGeneration);

                    // The local position coordinates are scaled down by 392 for navx and navy.
                    SetVehicleVariableIfChanged(inst, "navx", actxpos / 392f, vehicleGeneration);
                    SetVehicleVariableIfChanged(inst, "navy", actypos / 392f, vehicleGeneration);

                    SetVehicleVariableIfChanged(inst, "linka", linkacislo, vehicleGeneration);

                    EnsureVehicleIsCurrent(inst, vehicleGeneration);
                    SetVehicleVariableIfChanged(inst, "kamerar", kamerar, vehicleGeneration);
                    SetVehicleVariableIfChanged(inst, "rotace", actrad, vehicleGeneration);
                    // The cast to int truncates the seconds count; for example, 47120.6 becomes
                    // 47120.
                    SetVehicleVariableIfChanged(inst, "act_pos_based_on_time", (int)act_pos_based_on_time, vehicleGeneration);
                    SetVehicleVariableIfChanged(inst, "casodj", casodj, vehicleGeneration);
                    SetVehicleVariableIfChanged(inst, "hodiny", hours, vehicleGeneration);
                    SetVehicleVariableIfChanged(inst, "minuty", (float)(minutesN ?? 0f), vehicleGeneration);
                    SetVehicleVariableIfChanged(inst, "sekundy", (float)(secondsN ?? 0f), vehicleGeneration);

                    SetVehicleVariableIfChanged(inst, "vzdalenostzast", vzdalenostzast, vehicleGeneration);
                    SetVehicleVariableIfChanged(inst, "vzdalenostzast1", vzdalenostzast1, vehicleGeneration);

                    // The terminal block runs only for vehicles exposing Valnerel_terminal_state.
                    if (terminalVariableExists)
                    {
                        // The next stop index is read once and shared by the legacy guard, the
                        // arrival policy and the release check.
                        int nextStopIndex = inst.AI_Scheduled_NextBusstop;
                        float stopHoldValue;
                        bool terminalHoldVariableExists = TryGetOptionalVehicleVariable(
                            inst,
                            "Valnerel_terminal_stop_hold",
                            out stopHoldValue);

                        // The legacy stop guard runs only without a GPS route. Its flag is true
                        // for terminal state 3 on a vehicle that lacks the stop-hold variable.
                        if (!gpsRouteActive)
                        {
                            MaintainLegacyTerminalStopGuard(
                                inst,
                                vehicleGeneration,
                                terminalState == 3 && !terminalHoldVariableExists,
                                nextStopIndex);
                        }

                        // These six writes mirror the validity flag and the current schedule key
                        // into the vehicle, one variable per field.
                        SetVehicleVariableIfChanged(inst,
                            "Valnerel_terminal_tt_valid",
                            omsiScheduledServiceDayIsValid ? 1f : 0f,
                            vehicleGeneration);
                        SetVehicleVariableIfChanged(inst,
                            "Valnerel_terminal_tt_start_day",
                            scheduleKey.StartDay,
                            vehicleGeneration);
                        SetVehicleVariableIfChanged(inst,
                            "Valnerel_terminal_tt_line",
                            scheduleKey.Line,
                            vehicleGeneration);
                        SetVehicleVariableIfChanged(inst,
                            "Valnerel_terminal_tt_tour",
                            scheduleKey.Tour,
                            vehicleGeneration);
                        SetVehicleVariableIfChanged(inst,
                            "Valnerel_terminal_tt_entry",
                            scheduleKey.TourEntry,
                            vehicleGeneration);
                        SetVehicleVariableIfChanged(inst,
                            "Valnerel_terminal_tt_trip",
                            scheduleKey.Trip,
                            vehicleGeneration);

                        // Without a GPS route, the arrival policy decides from the AI station
                        // flag, next stop, zbyva, IBIS_busstop and velocity. With a route, the GPS
                        // stationing or pending-departure flags decide instead.
                        bool atTerminalStation = !gpsRouteActive
                            ? RalmeTo.Services.TerminalArrivalPolicy.IsAtTerminal(
                                inst.AI_Scheduled_AtStation > 0.5f,
                                nextStopIndex,
                                time_to_end,
                                stanice,
                                velocity)
                            : gpsTerminalStationingActive || gpsTerminalDeparturePending;
                        SetVehicleVariableIfChanged(inst,
                            "Valnerel_terminal_at_station",
                            atTerminalStation ? 1f : 0f,
                            vehicleGeneration);
                        int currentTrip = (int)inst.GetVariable("spoj");
                        // The source key and its validity come from optional variables, so any
                        // missing one reads as 0.
                        bool sourceValid = GetOptionalVehicleVariable(
                            inst,
                            "Valnerel_terminal_source_valid") > 0.5f;
                        RalmeTo.Services.OmsiScheduleKey sourceKey = new(
                            (int)GetOptionalVehicleVariable(
                                inst,
                                "Valnerel_terminal_source_start_day"),
                            (int)GetOptionalVehicleVariable(
                                inst,
                                "Valnerel_terminal_source_line"),
                            (int)GetOptionalVehicleVariable(
                                inst,
                                "Valnerel_terminal_source_tour"),
                            (int)GetOptionalVehicleVariable(
                                inst,
                                "Valnerel_terminal_source_entry"),
                            (int)GetOptionalVehicleVariable(
                                inst,
                                "Valnerel_terminal_source_trip"));
                        // The release is armed only after a GPS trip commit, meaning a GPS route
                        // is active, a deviation release is pending and the state is 4. The
                        // controller is then given state 3 and next stop 0 instead of the real
                        // values.
                        bool scheduleReleaseArmed =
                            gpsRouteActive && gpsDeviationReleasePending && terminalState == 4;
                        int? releaseCycle = terminalTransitionController.ObserveScheduleRelease(
                            scheduleReleaseArmed ? 3 : terminalState,
                            currentTerminalCycle,
                            sourceValid,
                            sourceKey,
                            omsiScheduledServiceDayIsValid,
                            scheduleKey,
                            currentTrip,
                            scheduleReleaseArmed ? 0 : nextStopIndex);
                        // A returned cycle is written as the release cycle. Only an armed release
                        // also clears the holds, the source validity and konecna6, rewrites state
                        // 4, and disarms gpsDeviationReleasePending, so that cleanup runs once.
                        if (releaseCycle.HasValue)
                        {
                            int releaseGeneration = releaseCycle.GetValueOrDefault();
                            SetVehicleVariableForGeneration(inst,
                                "Valnerel_terminal_release_cycle",
                                releaseGeneration, vehicleGeneration);
                            if (scheduleReleaseArmed)
                            {
                                SetVehicleVariableForGeneration(inst,
                                    "Valnerel_terminal_deviation_hold",
                                    0f, vehicleGeneration);
                                SetVehicleVariableForGeneration(inst,
                                    "Valnerel_terminal_stop_hold",
                                    0f, vehicleGeneration);
                                SetVehicleVariableForGeneration(inst,
                                    "Valnerel_terminal_source_valid",
                                    0f, vehicleGeneration);
                                SetVehicleVariableForGeneration(inst,
                                    "konecna6",
                                    0f, vehicleGeneration);
                                SetVehicleVariableForGeneration(inst,
                                    "Valnerel_terminal_state",
                                    4f, vehicleGeneration);
                                gpsDeviationReleasePending = false;
                            }
                        }

                        // The stage variables are read fresh here rather than reused from any
                        // earlier read.
                        int stageCycle = (int)GetOptionalVehicleVariable(
                            inst,
                            "Valnerel_terminal_stage_cycle");
                        int stageSource = (int)GetOptionalVehicleVariable(
                            inst,
                            "Valnerel_terminal_stage_source");
                        int stageTarget = (int)GetOptionalVehicleVariable(
                            inst,
                            "Valnerel_terminal_stage_target");
                        // Despite its name, accountedTripForTransition holds the terminal state,
                        // replaced by 0 while a GPS route is active in state 4.
                        int accountedTripForTransition = (gpsRouteActive && terminalState == 4)
                            ? 0
                            : terminalState;

                        // The stage request records the line, route, trip, tour and day values,
                        // stamped with the current route epoch and a Stopwatch timestamp. The
                        // eligibility argument is true when the passed state is at most 2,
                        // mpc_trasa is non-zero and spoj is positive.
                        terminalStageRequest = terminalTransitionController.TryBeginStage(
                            vehicleGeneration,
                            vehicleNumber ?? string.Empty,
                            accountedTripForTransition,
                            currentTerminalCycle,
                            stageCycle,
                            stageSource,
                            stageTarget,
                            (int)inst.GetVariable("mpc_linka1"),
                            (int)inst.GetVariable("mpc_trasa1"),
                            accountedTripForTransition <= 2 && actrasa != 0f && currentTrip > 0,
                            currentTrip,
                            (int)inst.GetVariable("kmenovalinka"),
                            (int)inst.GetVariable("mpc_poradi"),
                            (int)inst.GetVariable("jkz_den"),
                            Volatile.Read(ref gpsRouteEpoch),
                            Stopwatch.GetTimestamp()
                        );
                    }

                    LauncherSettings launchConfig = LauncherSettingsStore.Current;

                    // The volume is divided by 10, clamped to 0–1 and scaled by the settings
                    // percentage. For example, 8 gives 0.8, and at 50 % the result is 0.4.
                    float radioVolume = Math.Clamp(volume / 10f, 0f, 1f) *
                                        (launchConfig.RadioVolumePercent / 100f);

                    if (inst != null)
                    {
                        _ = inst.Schedule_Active_var;

                        inst.GetVariable("nastav");
                        float setLinka = inst.GetVariable("nastavlinku");
                        inst.GetVariable("nastavc");
                        inst.GetVariable("dalsispoj");

                        // Only an exact 1 requests a route. The trip passed is the tour
                        // entry plus one.
                        if (setLinka == 1f)
                        {
                            // For example, tour entry 3 requests trip 4.
                            int spoj = inst.AI_Scheduled_TourEntry + 1;
                            int poradi = (int)inst.GetVariable("mpc_poradi");
                            int kmlinka = (int)inst.GetVariable("kmenovalinka");
                            int den = (int)inst.GetVariable("jkz_den");

                            excelRouteRequest = new ExcelRouteRequest(
                                vehicleGeneration,
                                vehicleNumber ?? string.Empty,
                                kmlinka,
                                poradi,
                                spoj,
                                den);
                        }

                        // ridser is set to 1 only while a user session exists and prihlaseno is
                        // exactly 1; it is never cleared here.
                        if (UserSession.IsUserLoggedIn && loginActive == 1f)
                        {
                            SetVehicleVariableIfChanged(inst, "ridser", 1f, vehicleGeneration);
                        }

                        RalmeTo.Services.WheelchairBoardingSnapshot wheelchairSnapshot =
                            wheelchairBoardingController.GetSnapshot();
                        // A lookup is allowed straight away when the wheelchair controller is
                        // busy. Otherwise it needs a valid service day, lifecycle support,
                        // non-negative next-stop fields, a stop code other than 0 or
                        // uint.MaxValue, and a bus profile that resolves from the vehicle file
                        // name.
                        bool routeIdentityLookupAllowed = wheelchairSnapshot.IsBusy;
                        if (!wheelchairSnapshot.IsBusy &&
                            omsiScheduledServiceDayIsValid &&
                            omsiHandler.SupportsWheelchairLifecycle &&
                            inst.AI_Scheduled_NextBusstop >= 0 &&
                            inst.AI_Scheduled_NextBusstopIndex >= 0)
                        {
                            uint nextStopCode = inst.AI_Scheduled_NextBusstopIDCode;
                            routeIdentityLookupAllowed =
                                nextStopCode != 0u &&
                                nextStopCode != uint.MaxValue &&
                                RalmeTo.Services.WheelchairBusProfiles.TryResolve(
                                    inst.RoadVehicle.FileName,
                                    out _);
                        }

                        RalmeTo.Services.GpsHofRouteIdentity routeIdentity = default;
                        // When the lookup is not allowed, the identity stays default and is
                        // treated as invalid.
                        bool routeIdentityIsValid = routeIdentityLookupAllowed &&
                            OmsiHookHandler.TryCaptureCurrentGpsHofRouteIdentity(inst, out routeIdentity);

                        // Auto-spawn capture can also produce an orphan recovery request through
                        // its out parameter.
                        wheelchairAutoSpawn = CaptureWheelchairAutoSpawn(
                            inst,
                            vehicleGeneration,
                            omsiScheduledServiceDayIsValid,
                            scheduleKey,
                            routeIdentityIsValid,
                            routeIdentity,
                            launchConfig.WheelchairFrequencyPercent,
                            out wheelchairRecovery);
                        // If auto-spawn made the controller busy during this tick, the schedule
                        // validity, key and route identity are read again, this time capturing the
                        // identity unconditionally. This lets the action capture see the state
                        // after the spawn.
                        if (!wheelchairSnapshot.IsBusy && wheelchairBoardingController.GetSnapshot().IsBusy)
                        {
                            omsiScheduledServiceDayIsValid =
                                inst.AI_Scheduled_Info_Valid && inst.Schedule_Active_var > 0f;
                            scheduleKey = new RalmeTo.Services.OmsiScheduleKey(
                                inst.AI_Scheduled_StartDay,
                                inst.AI_Scheduled_Line,
                                inst.AI_Scheduled_Tour,
                                inst.AI_Scheduled_TourEntry,
                                inst.AI_Scheduled_Trip);
                            routeIdentity = default;
                            routeIdentityIsValid = OmsiHookHandler.TryCaptureCurrentGpsHofRouteIdentity(
                                inst,
                                out routeIdentity);
                        }
                        wheelchairAction = CaptureWheelchairAction(
                            inst,
                            vehicleGeneration,
                            omsiScheduledServiceDayIsValid,
                            scheduleKey,
                            routeIdentityIsValid,
                            routeIdentity,
                            out wheelchairCompositeRecovery,
                            true);

                        // This is the final generation check. A change detected here discards the
                        // whole result through the catch below.
                        EnsureVehicleIsCurrent(inst, vehicleGeneration);

                        // The radio plays only when it is enabled in the settings and play is at
                        // least 0.5.
                        return new TelemetryPostActions
                        {
                            VehicleGeneration = vehicleGeneration,
                            RadioChannel = rozhlasnazvuk,
                            PlayRadio = launchConfig.RadioEnabled && play >= 0.5f,
                            RadioVolume = radioVolume,
                            MapPosition = mapPositionSnapshot,
                            DiscordPresence = discordPresenceSnapshot,
                            ExcelRoute = excelRouteRequest,
                            TerminalStage = terminalStageRequest,
                            Gps = gpsTelemetryActions,
                            WheelchairRecovery = wheelchairRecovery,
                            WheelchairCompositeRecovery = wheelchairCompositeRecovery,
                            WheelchairAutoSpawn = wheelchairAutoSpawn,
                            Wheelchair = wheelchairAction
                        };
                    }
                }

                return new TelemetryPostActions
                {
                    VehicleGeneration = Volatile.Read(ref playerVehicleGeneration)
                };
            }
            catch (MainMenuForm.VehicleChangedDuringCaptureException)
            {
                // A vehicle change marks the vehicle unavailable and drops every request gathered
                // in this tick.
                MarkVehicleUnavailable(true, false);
                return new TelemetryPostActions
                {
                    VehicleGeneration = Volatile.Read(ref playerVehicleGeneration)
                };
            }
            catch (Exception)
            {
                // Any other failure also drops all requests but leaves the availability state
                // unchanged.
                return new TelemetryPostActions
                {
                    VehicleGeneration = Volatile.Read(ref playerVehicleGeneration)
                };
            }
        }

        /// <summary>
        /// Writes a variable only when the generation is still current and the value
        /// differs from the last value written under the same name.
        /// </summary>
        private void SetVehicleVariableIfChanged(
            global::OmsiHook.OmsiRoadVehicleInst vehicle,
            string name,
            float value,
            int expectedGeneration)
        {
            // The generation is checked before the cache, so a stale capture throws even when the
            // value would have been skipped.
            if (expectedGeneration != Volatile.Read(ref playerVehicleGeneration))
            {
                throw new MainMenuForm.VehicleChangedDuringCaptureException();
            }

            lock (lastVehicleWritesSync)
            {
                // A value within 0.0001 of the last write under the same name is not written
                // again.
                if (lastVehicleWrites.TryGetValue(name, out float oldValue) &&
                    Math.Abs(oldValue - value) <= 0.0001f)
                {
                    return;
                }
            }

            EnsureVehicleIsCurrent(vehicle, expectedGeneration);
            // The write sits between two generation checks, and the cache is updated only after
            // both the write and the second check succeed.
            vehicle.SetVariable(name, value);
            EnsureVehicleIsCurrent(vehicle, expectedGeneration);

            lock (lastVehicleWritesSync)
            {
                lastVehicleWrites[name] = value;
            }
        }

        /// <summary>
        /// A KeyNotFoundException from the read marks the variable as absent and returns 0. Other
        /// exceptions propagate to the caller.
        /// </summary>
        private static bool TryGetOptionalVehicleVariable(
            global::OmsiHook.OmsiRoadVehicleInst vehicle,
            string name,
            out float value)
        {
            try
            {
                value = vehicle.GetVariable(name);
                return true;
            }
            catch (KeyNotFoundException)
            {
                value = 0f;
                return false;
            }
        }

        /// <summary>
        /// When the variable is absent, the fallback is returned, which defaults to 0.
        /// </summary>
        private static float GetOptionalVehicleVariable(
            global::OmsiHook.OmsiRoadVehicleInst vehicle,
            string name,
            float fallback = 0f)
        {
            return TryGetOptionalVehicleVariable(vehicle, name, out float value)
                ? value
                : fallback;
        }

        private void EnsureDriverCardVisible(
            global::OmsiHook.OmsiRoadVehicleInst vehicle,
            int expectedGeneration)
        {
            const string driverCardVisibleVariable = "kartavis";

            // Checks are throttled to one every 5 seconds per generation. A stamp of 0 means no
            // check has run yet, and a new generation forces an immediate check.
            if (Volatile.Read(ref driverCardCheckGeneration) == expectedGeneration)
            {
                long lastCheckStamp = Volatile.Read(ref driverCardLastCheckStamp);
                if (lastCheckStamp != 0 &&
                    Stopwatch.GetElapsedTime(lastCheckStamp) < TimeSpan.FromSeconds(5))
                {
                    return;
                }
            }

            try
            {
                EnsureVehicleIsCurrent(vehicle, expectedGeneration);
                float observedVisibility = vehicle.GetVariable(driverCardVisibleVariable);
                EnsureVehicleIsCurrent(vehicle, expectedGeneration);
                // The vehicle is written only when it does not already show 1. The cache is always
                // set to 1, so a later SetVehicleVariableIfChanged of kartavis to 1 is skipped.
                if (Math.Abs(observedVisibility - 1f) > 0.0001f)
                {
                    vehicle.SetVariable(driverCardVisibleVariable, 1f);
                    EnsureVehicleIsCurrent(vehicle, expectedGeneration);
                }

                lock (lastVehicleWritesSync)
                {
                    lastVehicleWrites[driverCardVisibleVariable] = 1f;
                }
                Volatile.Write(ref driverCardCheckGeneration, expectedGeneration);
                Volatile.Write(ref driverCardLastCheckStamp, Stopwatch.GetTimestamp());
            }
            catch (VehicleChangedDuringCaptureException)
            {
                // A generation change is rethrown so CaptureVehicleState abandons the tick.
                throw;
            }
            catch (Exception)
            {
                // Do not retry a failed write on every tick.
                Volatile.Write(ref driverCardCheckGeneration, expectedGeneration);
                Volatile.Write(ref driverCardLastCheckStamp, Stopwatch.GetTimestamp());
            }
        }
    }
}
