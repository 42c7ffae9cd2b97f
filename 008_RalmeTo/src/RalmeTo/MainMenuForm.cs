using System;
using CircleClientLib;
using OmsiHook;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Ralmeto;
using OmsiToGeo;
using RalmeTo.Services;

namespace RalmeTo
{
    public partial class MainMenuForm : BaseForm
    {
#if false // MainMenuForm.OwnedVariables's MapPositionSnapshot (int tiles) is the one used.
        /// <summary>
        /// Holds only plain values, so the send below never has to read the vehicle again.
        /// </summary>
        private sealed record MapPositionSnapshot(
            float TileX,
            float TileY,
            decimal LocalX,
            decimal LocalY,
            float Rotation,
            string User,
            string LineAndTrip,
            string Stops,
            string PreviousStop,
            string NextStop,
            string VehicleType,
            string Operator,
            string Duty,
            string LowFloor,
            string CardPayment,
            string AirConditioning,
            string Eco,
            string Usb,
            string Delay,
            string StopTimes);
#endif

        private MapPositionSnapshot CaptureMapPosition(OmsiRoadVehicleInst vehicleInstance)
        {
            // The stopTimeRecorded latch makes each stop time be recorded only once: it is set
            // after a recording and cleared only when a stop becomes active with more than one
            // stop remaining.
            float activeStop = vehicleInstance.GetVariable("st_aktiv");
            float currentStop = vehicleInstance.GetVariable("IBIS_busstop");
            float remainingStops = vehicleInstance.GetVariable("zbyva");

            // Records the stop's time once its stop flag drops, but only while the route is
            // running (stops remaining and a stop index above zero).
            if (activeStop == 0 && stopTimeRecorded == 0 && remainingStops > 0 && currentStop > 0)
            {
                RecordStopTime((int)currentStop);
                stopTimeRecorded = 1;
            }
            else if (activeStop == 1 && remainingStops == 1)
            {
                RecordStopTime((int)currentStop + 1);
                stopTimeRecorded = 1;
            }

            if (activeStop == 1 && remainingStops > 1)
            {
                stopTimeRecorded = 0;
            }
            else if (activeStop == 0 && currentStop == 0)
            {
                casy1.Clear();
                casy = string.Empty;
                stopTimeRecorded = 0;
            }

            // The string is rebuilt from the dictionary on every call, in ascending stop order.
            // For example {3: "08:15:00", 1: "08:05:30"} gives "Z1: 08:05:30, Z3: 08:15:00", and
            // an empty dictionary gives "".
            casy = string.Join(", ", casy1
                .OrderBy(pair => pair.Key)
                .Select(pair => $"Z{pair.Key}: {pair.Value}"));

            void RecordStopTime(int stop)
            {
                // Each part is read only if the one before it returned a value. If any part is
                // missing, the stop gets "–" instead of a partial time.
                float? hours = omsiHandler.hodiny(stop);
                float? minutes = hours.HasValue ? omsiHandler.minuty(stop) : null;
                float? seconds = minutes.HasValue ? omsiHandler.sekundy(stop) : null;

                if (hours.HasValue && minutes.HasValue && seconds.HasValue)
                {
                    // Minutes and seconds are truncated, not rounded. A normalized hour of 8 with
                    // minutes 5.9 and seconds 30.4 gives "08:05:30".
                    casy1[stop] = $"{ServiceTimeMath.NormalizeHourForDisplay(hours.Value):D2}:{(int)minutes.Value:D2}:{(int)seconds.Value:D2}";
                }
                else
                {
                    casy1[stop] = "–";
                }
            }

            // These are float values turned into text. LineAndTrip joins the two texts directly,
            // so a prefix "22" and a trip "3" give "223". Duty then reads like "#1234 na 22/5".
            string routePrefix = vehicleInstance.GetVariable("kmenovalinka").ToString();
            string sequence = vehicleInstance.GetVariable("mpc_poradi").ToString();
            string number = vehicleInstance.GetStringVariable("number") ?? string.Empty;
            string operatorName = (vehicleInstance.GetStringVariable("dopravce") ?? string.Empty).Replace("Ã\u00AD", "í ");
            return new MapPositionSnapshot(
                vehicleInstance.MyKachelPnt.x,
                vehicleInstance.MyKachelPnt.y,
                (decimal)vehicleInstance.Position.x,
                (decimal)vehicleInstance.Position.z,
                (float)(vehicleInstance.Hdg * 180.0 / Math.PI),
                UserSession.LoggedInUsername ?? string.Empty,
                routePrefix + vehicleInstance.GetVariable("mpc_trasa").ToString(),
                vehicleInstance.GetStringVariable("32jr") ?? string.Empty,
                vehicleInstance.GetStringVariable("1jr") ?? string.Empty,
                vehicleInstance.GetStringVariable("0jr") ?? string.Empty,
                vehicleInstance.GetStringVariable("typ") ?? string.Empty,
                operatorName,
                $"#{number} na {routePrefix}/{sequence}",
                vehicleInstance.GetVariable("nizkopodlazni").ToString(),
                vehicleInstance.GetVariable("kartou").ToString(),
                vehicleInstance.GetVariable("klimatizovano").ToString(),
                vehicleInstance.GetVariable("eco").ToString(),
                vehicleInstance.GetVariable("usb").ToString(),
                vehicleInstance.AI_Scheduled_Delay.ToString(),
                casy);
        }

        private async Task SendMapPositionAsync(
            MapPositionSnapshot position,
            CancellationToken cancellationToken)
        {
            // Checked before the coordinate conversion, so a cancelled send does no work at all.
            cancellationToken.ThrowIfCancellationRequested();
            var (latitude, longitude) = OmsiGeoConverter.ToWgs84(
                position.TileX,
                position.TileY,
                position.LocalX,
                position.LocalY);

            // Both requests start before either one is awaited, so they run at the same time.
            Task publicPositionTask = CircleSender.SendPositionAsync(
                position.User,
                (double)latitude,
                (double)longitude,
                position.Rotation,
                position.LineAndTrip,
                position.Stops,
                position.PreviousStop,
                position.NextStop,
                position.VehicleType,
                position.Operator,
                position.Duty,
                position.LowFloor,
                position.CardPayment,
                position.AirConditioning,
                position.Eco,
                position.Usb,
                position.Delay,
                position.StopTimes);

            // The live link exists only while btnMultiplayer's connection runs.
            Task mapaPidTask = MessagesFromOmsiSender?.SendMapaPidData(
                (double)latitude,
                (double)longitude,
                position.Rotation,
                position.LineAndTrip,
                position.Stops,
                position.PreviousStop,
                position.NextStop,
                position.VehicleType,
                position.Operator,
                position.Duty,
                position.LowFloor,
                position.CardPayment,
                position.AirConditioning,
                position.Eco,
                position.Usb,
                position.Delay,
                position.StopTimes) ?? Task.CompletedTask;

            // WhenAll waits for both requests even if one of them fails, and then faults with that
            // failure.
            await Task.WhenAll(publicPositionTask, mapaPidTask);
        }

        private async Task SpustVyhlaseni(
            OmsiRoadVehicleInst vehicleInstance,
            int announcementGeneration,
            float requestedStopActive,
            bool forceTerminal)

        {
            string prestup = "";
            string prestup3 = "";
            string prestup4 = "";
            string terminalStop = forceTerminal ? vehicleInstance.GetStringVariable("zastavka_vyhlaseni") : string.Empty;
            string busStopFiltered = !string.IsNullOrWhiteSpace(terminalStop)
                ? terminalStop
                : vehicleInstance.GetStringVariable("act_busstop");
            if (!string.IsNullOrEmpty(busStopFiltered))
            {
                // These suffixes are the stop's transfer marks. For "Muzeum <A>", prestup is
                // "<A>". A name ending in "<B> _" sets prestup4 to "<B> _" and prestup3 to "_".
                // Names shorter than a suffix are used whole.
                prestup = busStopFiltered.Length >= 3 ? busStopFiltered.Substring(busStopFiltered.Length - 3) : busStopFiltered;
                prestup3 = busStopFiltered.Length >= 1 ? busStopFiltered.Substring(busStopFiltered.Length - 1) : busStopFiltered;
                prestup4 = busStopFiltered.Length >= 5 ? busStopFiltered.Substring(busStopFiltered.Length - 5) : busStopFiltered;
            }


            // A second call made while one is still running is dropped, not queued. It returns
            // before the try, so the finally block does not clear the flag that belongs to the
            // running call.
            if (vyhlasovaniInProgress)
            {
                return;
            }
            vyhlasovaniInProgress = true;
            bool announcementTriggered = false;
            bool terminalAnnouncementCompleted = false;
            // Read at the start so the acknowledgement below carries the same cycle that triggered
            // this call. A value of 0, the default when the variable is missing, means no
            // acknowledgement is written.
            int terminalCycle = (int)GetOptionalVehicleVariable(
                vehicleInstance,
                "Valnerel_terminal_cycle",
                0f);


            // The gate may only be released if WaitAsync actually took it. A cancelled wait throws
            // before this flag is set.
            bool sequenceGateHeld = false;
            try
            {
                await announcementSequenceGate.WaitAsync(announcementCancellation.Token);
                sequenceGateHeld = true;
                string omsiPath = LoadOmsiPathFromConfig();
                string JKZpriznak = vehicleInstance.GetStringVariable("JKZ_priznak");
                string currentStopRaw = !string.IsNullOrWhiteSpace(terminalStop)
                    ? terminalStop
                    : vehicleInstance.GetStringVariable("act_busstop");
                string nextStopRaw = forceTerminal
                    ? string.Empty
                    : vehicleInstance.GetStringVariable("act_busstopnext");
                char[] stopDelimiters = { '<', '_' };

                // Cuts the name at the first '<' or '_' and drops one space before it. "Muzeum
                // <A>" becomes "Muzeum", which is used as the audio file name. A null name becomes
                // empty.
                string zastavka1 = currentStopRaw;
                if (currentStopRaw != null)
                {
                    int stopDelimiter = currentStopRaw.IndexOfAny(stopDelimiters);
                    if (stopDelimiter != -1)
                    {
                        int stopEnd = stopDelimiter;
                        if (stopEnd > 0 && currentStopRaw[stopEnd - 1] == ' ')
                        {
                            stopEnd--;
                        }

                        zastavka1 = currentStopRaw.Substring(0, stopEnd);
                    }
                }
                else
                {
                    zastavka1 = string.Empty;
                }

                string zastavka2 = nextStopRaw;
                if (nextStopRaw != null)
                {
                    int stopDelimiter = nextStopRaw.IndexOfAny(stopDelimiters);
                    if (stopDelimiter != -1)
                    {
                        int stopEnd = stopDelimiter;
                        if (stopEnd > 0 && nextStopRaw[stopEnd - 1] == ' ')
                        {
                            stopEnd--;
                        }

                        zastavka2 = nextStopRaw.Substring(0, stopEnd);
                    }
                }
                else
                {
                    zastavka2 = string.Empty;
                }

                float vondracek = vehicleInstance.GetVariable("vondracek");
                int linka = (int)vehicleInstance.GetVariable("mpc_linka");
                float nove = vehicleInstance.GetVariable("nove");
                float zbyva = vehicleInstance.GetVariable("zbyva");
                float smer = vehicleInstance.GetVariable("smer");
                float kolikata = vehicleInstance.GetVariable("IBIS_busstop");
                string slozka = vondracek > 0 ? "vondracek" : "hazdrova";
                // The date is nullable. Comparisons with null are false, so when no date is
                // available none of the date-gated parts below play.
                float? rok2 = omsiHandler.rok(5);
                float? mesic = omsiHandler.mesic(5);
                float? den = omsiHandler.den(5);
                float spoj = vehicleInstance.GetVariable("spoj");
                float mpc_poradi = vehicleInstance.GetVariable("mpc_poradi");
                float kmenovalinka = vehicleInstance.GetVariable("kmenovalinka");
                float jkz_den = vehicleInstance.GetVariable("jkz_den");
                string terminusNameRaw = vehicleInstance.GetStringVariable("IBIS_terminus_namelcd");
                string hofAnnouncementFolder = GetActiveHofAnnouncementFolder(vehicleInstance);
                // The intpctxt value is scaled and clamped into 0–1. For example 1.5 gives 0.5, 6
                // gives 1 and -2 gives 0.
                announcementVolume = Math.Clamp(vehicleInstance.GetVariable("intpctxt") / 3f, 0f, 1f);

                string NZU = Path.Combine(omsiPath, "Vehicles\\Announcements\\pst\\vondracek\\H102.wav");
                string uvodnivyhlaseni = Path.Combine(omsiPath, "Vehicles\\Announcements\\pst\\vondracek\\H0.wav");

                string h195 = Path.Combine(omsiPath, $"Vehicles\\Announcements\\pst\\{slozka}\\H195.wav");
                string h144 = Path.Combine(omsiPath, $"Vehicles\\Announcements\\pst\\{slozka}\\H144.wav");
                string h145 = Path.Combine(omsiPath, $"Vehicles\\Announcements\\pst\\{slozka}\\H145.wav");
                string h196 = Path.Combine(omsiPath, $"Vehicles\\Announcements\\pst\\{slozka}\\H196.wav");
                string c100 = Path.Combine(omsiPath, $"Vehicles\\Announcements\\pst\\{slozka}\\100.wav");
                string c200 = Path.Combine(omsiPath, $"Vehicles\\Announcements\\pst\\{slozka}\\200.wav");
                string c300 = Path.Combine(omsiPath, $"Vehicles\\Announcements\\pst\\{slozka}\\300.wav");
                string c400 = Path.Combine(omsiPath, $"Vehicles\\Announcements\\pst\\{slozka}\\400.wav");
                string c401 = Path.Combine(omsiPath, $"Vehicles\\Announcements\\pst\\{slozka}\\10.wav");
                string c402 = Path.Combine(omsiPath, $"Vehicles\\Announcements\\pst\\{slozka}\\11.wav");
                string c403 = Path.Combine(omsiPath, $"Vehicles\\Announcements\\pst\\{slozka}\\12.wav");
                string c404 = Path.Combine(omsiPath, $"Vehicles\\Announcements\\pst\\{slozka}\\13.wav");
                string c405 = Path.Combine(omsiPath, $"Vehicles\\Announcements\\pst\\{slozka}\\14.wav");
                string c406 = Path.Combine(omsiPath, $"Vehicles\\Announcements\\pst\\{slozka}\\15.wav");
                string c407 = Path.Combine(omsiPath, $"Vehicles\\Announcements\\pst\\{slozka}\\16.wav");
                string c408 = Path.Combine(omsiPath, $"Vehicles\\Announcements\\pst\\{slozka}\\17.wav");
                string c409 = Path.Combine(omsiPath, $"Vehicles\\Announcements\\pst\\{slozka}\\18.wav");
                string c410 = Path.Combine(omsiPath, $"Vehicles\\Announcements\\pst\\{slozka}\\19.wav");
                string c411 = Path.Combine(omsiPath, $"Vehicles\\Announcements\\pst\\{slozka}\\20.wav");
                string c412 = Path.Combine(omsiPath, $"Vehicles\\Announcements\\pst\\{slozka}\\30.wav");
                string c413 = Path.Combine(omsiPath, $"Vehicles\\Announcements\\pst\\{slozka}\\40.wav");
                string c414 = Path.Combine(omsiPath, $"Vehicles\\Announcements\\pst\\{slozka}\\50.wav");
                string c415 = Path.Combine(omsiPath, $"Vehicles\\Announcements\\pst\\{slozka}\\60.wav");
                string c416 = Path.Combine(omsiPath, $"Vehicles\\Announcements\\pst\\{slozka}\\70.wav");
                string c417 = Path.Combine(omsiPath, $"Vehicles\\Announcements\\pst\\{slozka}\\80.wav");
                string c418 = Path.Combine(omsiPath, $"Vehicles\\Announcements\\pst\\{slozka}\\90.wav");
                string c419 = Path.Combine(omsiPath, $"Vehicles\\Announcements\\pst\\{slozka}\\1.wav");
                string c420 = Path.Combine(omsiPath, $"Vehicles\\Announcements\\pst\\{slozka}\\2.wav");
                string c421 = Path.Combine(omsiPath, $"Vehicles\\Announcements\\pst\\{slozka}\\3.wav");
                string c422 = Path.Combine(omsiPath, $"Vehicles\\Announcements\\pst\\{slozka}\\4.wav");
                string c423 = Path.Combine(omsiPath, $"Vehicles\\Announcements\\pst\\{slozka}\\5.wav");
                string c424 = Path.Combine(omsiPath, $"Vehicles\\Announcements\\pst\\{slozka}\\6.wav");
                string c425 = Path.Combine(omsiPath, $"Vehicles\\Announcements\\pst\\{slozka}\\7.wav");
                string c426 = Path.Combine(omsiPath, $"Vehicles\\Announcements\\pst\\{slozka}\\8.wav");
                string c427 = Path.Combine(omsiPath, $"Vehicles\\Announcements\\pst\\{slozka}\\9.wav");
                string path1 = Path.Combine(omsiPath, $"Vehicles\\Announcements\\pst\\{slozka}\\{zastavka1}.wav");
                string pris = Path.Combine(omsiPath, $"Vehicles\\Announcements\\pst\\{slozka}\\H1_old.wav");
                string prisnew = Path.Combine(omsiPath, $"Vehicles\\Announcements\\pst\\{slozka}\\H1.wav");
                string path2 = Path.Combine(omsiPath, $"Vehicles\\Announcements\\pst\\{slozka}\\{zastavka2}.wav");
                string NZ = Path.Combine(omsiPath, $"Vehicles\\Announcements\\pst\\{slozka}\\NZ.wav");
                string KZ = Path.Combine(omsiPath, $"Vehicles\\Announcements\\pst\\{slozka}\\KZ.wav");
                string metroA = Path.Combine(omsiPath, $"Vehicles\\Announcements\\pst\\{slozka}\\A.wav");
                string metroB = Path.Combine(omsiPath, $"Vehicles\\Announcements\\pst\\{slozka}\\B.wav");
                string metroC = Path.Combine(omsiPath, $"Vehicles\\Announcements\\pst\\{slozka}\\C.wav");
                string linkyS = Path.Combine(omsiPath, $"Vehicles\\Announcements\\pst\\{slozka}\\S.wav");
                string BS = Path.Combine(omsiPath, $"Vehicles\\Announcements\\pst\\{slozka}\\BS.wav");

                string nativePath1 = AnnouncementPathResolver.ResolvePreferredNativeAnnouncement(
                    omsiPath,
                    hofAnnouncementFolder,
                    currentStopRaw,
                    nextStopRaw,
                    zastavka1,
                    zastavka2,
                    File.Exists(path1),
                    false);

                bool isTerminal = forceTerminal
                    || AnnouncementTriggerPolicy.IsTerminalStop(requestedStopActive, kolikata, zbyva, JKZpriznak);

                // Yields once and then checks again. If the player's vehicle changed while this
                // call was waiting, it aborts through the catch below. Nothing has played yet, so
                // the finally block writes nothing.
                await Task.Yield();
                CancellationToken cancellationToken = announcementCancellation.Token;
                cancellationToken.ThrowIfCancellationRequested();
                if (announcementGeneration != Volatile.Read(ref playerVehicleGeneration))
                {
                    throw new OperationCanceledException(announcementCancellation.Token);
                }
                // Fast path: when a native announcement exists for a non-terminal stop, only that
                // file plays. It returns before the line announcement for smer == 1.
                if (zmenaorientace == 0 && requestedStopActive == 1 && nativePath1 != null && !isTerminal)
                {
                    await PlayAndWaitAsync(nativePath1);
                    SetAnnouncementVariable(vehicleInstance, announcementGeneration, "smer", 0f);
                    TrySetOptionalAnnouncementVariable(
                        vehicleInstance,
                        announcementGeneration,
                        "vyhlaseni",
                        0f);
                    // Set only after the native file has played, so the finally block marks the
                    // stop as announced.
                    announcementTriggered = true;

                    return;
                }



                if (zmenaorientace == 0)
                {

                    // A forced terminal call skips the stop-request and stop-index checks.
                    if (requestedStopActive == 1f || forceTerminal)
                    {
                        if (kolikata > 0f || forceTerminal)
                        {
                            if (isTerminal)
                            {
                                if (nativePath1 != null)
                                {
                                    terminalAnnouncementCompleted = await PlayAndWaitAsync(nativePath1);
                                }
                                else
                                {
                                    // Na konečné vždy hlásíme pouze název konečné, nikoli kompletní zbývající trasu.
                                    await PlayAndWaitAsync(uvodnivyhlaseni);
                                    // The terminal counts as announced only if both the stop name
                                    // and the KZ file played. The result of the intro file is not
                                    // counted.
                                    bool terminalDestinationPlayed =
                                        await PlayAndWaitAsync(path1);
                                    bool terminalTerminusPlayed = await PlayAndWaitAsync(KZ);
                                    terminalAnnouncementCompleted =
                                        terminalDestinationPlayed && terminalTerminusPlayed;
                                }

                                // With an incomplete terminal announcement, neither vyhlaseno nor
                                // the terminal acknowledgement is written.
                                announcementTriggered = terminalAnnouncementCompleted;
                            }
                            else if (zbyva > 1)
                            {
                                await PlayAndWaitAsync(uvodnivyhlaseni);
                                await PlayAndWaitAsync(path1);
                                switch (prestup)
                                {
                                    case "<A>":
                                        await PlayAndWaitAsync(metroA);
                                        break;

                                    case "<B>":
                                        await PlayAndWaitAsync(metroB);
                                        break;

                                    case "<C>":
                                        await PlayAndWaitAsync(metroC);
                                        break;

                                    default:
                                        if (prestup4 == "<B> _")
                                        {
                                            await PlayAndWaitAsync(BS);
                                        }
                                        else if (prestup3 == "_")
                                        {
                                            await PlayAndWaitAsync(linkyS);
                                        }

                                        break;
                                }

                                // The next stop is announced only for dates before July 2024.
                                if (rok2 < 2024)
                                {
                                    await PlayAndWaitAsync(pris);
                                    await PlayAndWaitAsync(path2);
                                }
                                if (rok2 == 2024 && mesic < 7)
                                {
                                    await PlayAndWaitAsync(pris);
                                    await PlayAndWaitAsync(path2);
                                }

                                announcementTriggered = true;
                            }
                        }
                    }
                    else if (requestedStopActive == 0f && smer == 0f)
                    {
                        // Stop index 1 uses the H1 file when the vehicle's nove variable is
                        // non-zero, and the H1_old file otherwise.
                        if (kolikata == 1f)
                        {
                            if (nove != 0)
                            {

                                await PlayAndWaitAsync(prisnew);
                                
                            }
                            else
                            {
                                await PlayAndWaitAsync(pris);
                               
                            }
                            await PlayAndWaitAsync(path1);
                            
                            if (rok2 == 2024)
                            {
                                // Months 7 to 9 of 2024 only.
                                if (mesic > 6 && mesic < 10)
                                {
                                    await PlayAndWaitAsync(NZU);
                                }
                            }
                            // Only this branch resets prejezd.
                            SetAnnouncementVariable(
                                vehicleInstance,
                                announcementGeneration,
                                "prejezd",
                                0f);
                            announcementTriggered = true;
                        }
                        else if (kolikata > 0f)
                        {
                            if (rok2 == 2024)
                            {
                                // NZ plays only for the "ZZ" flag, and only before July 2024.
                                if ((mesic < 7) && JKZpriznak == "ZZ")
                                {
                                    await PlayAndWaitAsync(NZ);
                                    announcementTriggered = true;
                                }
                            }
                            if (rok2 < 2024 && JKZpriznak == "ZZ")
                            {
                                await PlayAndWaitAsync(NZ);
                                announcementTriggered = true;
                            }
                            if(rok2 > 2024)
                            {
                                await PlayAndWaitAsync(prisnew);
                                await PlayAndWaitAsync(path1);
                                announcementTriggered = true;
                            }
                            if (rok2 == 2024)
                            {
                                if (mesic > 6)
                                {
                                    await PlayAndWaitAsync(prisnew);
                                    await PlayAndWaitAsync(path1);
                                    announcementTriggered = true;
                                }
                            }

                            if (rok2 == 2024)
                            {
                                if (mesic > 6 && mesic < 10)
                                {
                                    await PlayAndWaitAsync(NZU);
                                }
                            }
                        }
                    }

                }
                else
                {
                    // While zmenaorientace is non-zero, the call ends without playing anything or
                    // resetting any variable.
                    return;
                }


                if (smer == 1)
                {                    
                    string cilhl = string.Empty;
                    if (terminusNameRaw != null)
                    {
                        // The terminus name becomes a file name in lower case without diacritics.
                        // It is decomposed, combining marks are dropped, and it is recomposed.
                        // "Nádraží Holešovice" becomes "nadrazi holesovice".
                        string decomposedName = terminusNameRaw.ToLowerInvariant().Normalize(NormalizationForm.FormD);
                        var nameBuilder = new StringBuilder();
                        foreach (char character in decomposedName)
                        {
                            if (CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark)
                            {
                                nameBuilder.Append(character);
                            }
                        }

                        cilhl = nameBuilder.ToString().Normalize(NormalizationForm.FormC);
                    }
                    await PlayAndWaitAsync(uvodnivyhlaseni);//uvodní výhlášení
                    await PlayAndWaitAsync(h144);



                    int tisice = linka / 100;
                    int desitky = (linka % 100) / 10;
                    int jednotky = linka % 10;


                    switch (tisice)
                    {
                        case 1:
                            await PlayAndWaitAsync(c100);
                            break;
                        case 2:
                            await PlayAndWaitAsync(c200);
                            break;
                        case 3:
                            await PlayAndWaitAsync(c300);
                            break;
                        case 4:
                            await PlayAndWaitAsync(c400);
                            break;
                    }


                    if (desitky == 1)
                    {
                        switch (jednotky)
                        {
                            case 0:
                                await PlayAndWaitAsync(c401);
                                break;
                            case 1:
                                await PlayAndWaitAsync(c402);
                                break;
                            case 2:
                                await PlayAndWaitAsync(c403);
                                break;
                            case 3:
                                await PlayAndWaitAsync(c404);
                                break;
                            case 4:
                                await PlayAndWaitAsync(c405);
                                break;
                            case 5:
                                await PlayAndWaitAsync(c406);
                                break;
                            case 6:
                                await PlayAndWaitAsync(c407);
                                break;
                            case 7:
                                await PlayAndWaitAsync(c408);
                                break;
                            case 8:
                                await PlayAndWaitAsync(c409);
                                break;
                            case 9:
                                await PlayAndWaitAsync(c410);
                                break;
                        }
                    }
                    else
                    {
                        switch (desitky)
                        {
                            case 2:
                                await PlayAndWaitAsync(c411);
                                break;
                            case 3:
                                await PlayAndWaitAsync(c412);
                                break;
                            case 4:
                                await PlayAndWaitAsync(c413);
                                break;
                            case 5:
                                await PlayAndWaitAsync(c414);
                                break;
                            case 6:
                                await PlayAndWaitAsync(c415);
                                break;
                            case 7:
                                await PlayAndWaitAsync(c416);
                                break;
                            case 8:
                                await PlayAndWaitAsync(c417);
                                break;
                            case 9:
                                await PlayAndWaitAsync(c418);
                                break;
                        }

                        if (jednotky == 1 && desitky != 1)
                        {
                            await PlayAndWaitAsync(c419);
                        }
                        else if (jednotky == 2 && desitky != 1)
                        {
                            await PlayAndWaitAsync(c420);
                        }
                        else if (jednotky == 3 && desitky != 1)
                        {
                            await PlayAndWaitAsync(c421);
                        }
                        else if (jednotky == 4 && desitky != 1)
                        {
                            await PlayAndWaitAsync(c422);
                        }
                        else if (jednotky == 5 && desitky != 1)
                        {
                            await PlayAndWaitAsync(c423);
                        }
                        else if (jednotky == 6 && desitky != 1)
                        {
                            await PlayAndWaitAsync(c424);
                        }
                        else if (jednotky == 7 && desitky != 1)
                        {
                            await PlayAndWaitAsync(c425);
                        }
                        else if (jednotky == 8 && desitky != 1)
                        {
                            await PlayAndWaitAsync(c426);
                        }
                        else if (jednotky == 9 && desitky != 1)
                        {
                            await PlayAndWaitAsync(c427);

                        }
                    }
                    await PlayAndWaitAsync(h145);//již tramvaj tramvaj do
                    string path5 = Path.Combine(omsiPath, $"Vehicles\\Announcements\\pst\\{slozka}\\{cilhl}.wav");
                    await PlayAndWaitAsync(path5);

                }
                // Reached after every path that did not return early, so smer and the optional end
                // flag are always reset here.
                SetAnnouncementVariable(vehicleInstance, announcementGeneration, "smer", 0f);
                TrySetOptionalAnnouncementVariable(
                    vehicleInstance,
                    announcementGeneration,
                    "vyhlaseni",
                    0f);
                return;
            }
            catch (Exception)
            {
                return;
            }
            finally
            {
                // Marks the stop as announced only if something actually played. Forced terminal
                // calls and cancelled runs are skipped. The write itself may throw on cancellation
                // or a vehicle change, so it is wrapped.
                if (announcementTriggered && !forceTerminal && !announcementCancellation.IsCancellationRequested)
                {
                    try
                    {
                        SetAnnouncementVariable(
                            vehicleInstance,
                            announcementGeneration,
                            "vyhlaseno",
                            1f);
                    }
                    catch
                    {
                    }
                }

                // The acknowledgement echoes the cycle number read at the start, and only after a
                // complete terminal announcement.
                if (terminalAnnouncementCompleted &&
                    terminalCycle > 0 &&
                    !announcementCancellation.IsCancellationRequested)
                {
                    try
                    {
                        SetAnnouncementVariable(
                            vehicleInstance,
                            announcementGeneration,
                            "Valnerel_terminal_announce_ack",
                            terminalCycle);
                    }
                    catch
                    {
                    }
                }

                // The flag is cleared before the gate is released.
                vyhlasovaniInProgress = false;
                if (sequenceGateHeld)
                {
                    announcementSequenceGate.Release();
                }
            }
        }

        private void SetAnnouncementVariable(
            OmsiRoadVehicleInst vehicle,
            int announcementGeneration,
            string name,
            float value)
        {
            // The token is checked both before and inside the exclusive section. Cancellation that
            // arrives while waiting for exclusive access still stops the write.
            CancellationToken cancellationToken = announcementCancellation.Token;
            cancellationToken.ThrowIfCancellationRequested();
            omsiHandler.RunExclusive(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The vehicle check runs both before and after the write, inside the exclusive
                // section.
                EnsureVehicleIsCurrent(vehicle, announcementGeneration);
                vehicle.SetVariable(name, value);
                EnsureVehicleIsCurrent(vehicle, announcementGeneration);
            }, cancellationToken);
        }

        /// <summary>
        /// Only a missing variable is ignored. Cancellation and a vehicle change still propagate to
        /// the caller.
        /// </summary>
        private void TrySetOptionalAnnouncementVariable(
            OmsiRoadVehicleInst vehicle,
            int announcementGeneration,
            string name,
            float value)
        {
            try
            {
                SetAnnouncementVariable(vehicle, announcementGeneration, name, value);
            }
            catch (KeyNotFoundException)
            {
                // Starší modely nemusí mít voliteln\u00FD VBT indik\u00E1tor konce vyhla\u0161ov\u00E1n\u00ED.
            }
        }

        /// <summary>
        /// Returns the first non-blank global string of the vehicle's active HOF. It returns null
        /// when the HOF index is out of range or reading the data throws.
        /// </summary>
        private static string? GetActiveHofAnnouncementFolder(OmsiRoadVehicleInst vehicle)
        {
            try
            {
                OmsiHOF[] hofs = vehicle.RoadVehicle.Hoefe;
                int index = vehicle.MyHOF;
                if (index < 0 || index >= hofs.Length)
                {
                    return null;
                }

                return hofs[index].GlobalStrings.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
            }
            catch
            {
                return null;
            }
        }
    }
}
