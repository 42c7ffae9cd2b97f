/*
 * Runs the bus-preference cycle on the game map. RebuildIfNeeded rescans the boxes, the signal
 * cache and the timetable lines whenever the map name or its set of loaded tiles changes. Tick
 * reads the game clock and switches night mode on or off. By day it follows registered buses every
 * tick, looks for new buses and measures queues on their own schedules, then writes the box
 * outputs and the combined requests to the traffic lights. TickFlashTest and ClearAllOutputs drive
 * the same lights outside that cycle, and every light write adds to trafficWrites.
 */
using System.Globalization;
using OmsiHook;

namespace OmsiSmartPreference;

internal static partial class Program
{
    // Game hours in which the lights are switched off (night mode); the code names no hours, so
    // these are this part's choice.
    private const int NightStartHour = 23;
    /// <summary>
    /// Night covers hours at or after NightStartHour or before this one. With 23 and 5, hours 23
    /// and 0 to 4 are night, and 5:00 is already day.
    /// </summary>
    private const int NightEndHour = 5;

    /// <summary>
    /// The engine of the loop: scans the map for boxes and lights, finds buses approaching a box,
    /// registers them, writes the box outputs and hands the requests to the traffic lights.
    /// </summary>
    private sealed partial class PreferenceRuntime
    {
        private readonly AppOptions options;
        private readonly TrafficLightController trafficLights;
        private readonly List<PreferenceBox> boxes = [];
        /// <summary>
        /// Only the first box with a given key is kept, because RebuildIfNeeded uses TryAdd.
        /// </summary>
        private readonly Dictionary<string, PreferenceBox> boxesByKey = new(StringComparer.Ordinal);
        private readonly Dictionary<string, BusPreferenceState> busStates = new(StringComparer.Ordinal);
        private readonly Dictionary<string, BoxOutputState> lastBoxOutputs = new(StringComparer.Ordinal);
        /// <summary>
        /// Replaced as a whole on every day tick and emptied at night. LoopDelayMs reads it to
        /// choose the fast tick.
        /// </summary>
        private List<ActivePreferenceRequest> activeRequests = [];
        private List<ActivePreferenceRequest> queueControlRequests = [];
        /// <summary>
        /// Replaced only on a queue scan, so between scans the last measured stats stay in use.
        /// </summary>
        private IReadOnlyDictionary<string, QueueStats> queueStatsByBox = new Dictionary<string, QueueStats>(StringComparer.Ordinal);
        private IReadOnlyList<string> timetableLineNames = [];
        private string status = "ceka na mapu";
        private string mapName = "";
        /// <summary>
        /// Holds the map name plus one address per tile, with 0 for a tile that is not loaded.
        /// Loading or unloading any tile therefore changes it.
        /// </summary>
        private string mapSignature = "";
        private int loadedTileCount;
        private int totalTileCount;
        private float tileSize = DefaultTileSizeMeters;
        private int lastBusCount;
        private int trafficWrites;
        private int renderLines;
        private bool boxOutputsDirty;
        private bool nightMode;
        /// <summary>
        /// These timestamps start at 0, so the first day tick reads vehicles and scans queues at
        /// once.
        /// </summary>
        private long nextRoadDiscoveryMs;
        private long nextAiDiscoveryMs;
        private long nextQueueScanMs;

        public PreferenceRuntime(AppOptions options)
        {
            this.options = options;
            trafficLights = new TrafficLightController(options);
        }

        /// <summary>While a request is active the loop runs at TickMs, otherwise at least every DefaultIdleTickMs.</summary>
        public int LoopDelayMs => activeRequests.Count > 0 || queueControlRequests.Count > 0
            ? options.TickMs
            : Math.Max(options.TickMs, DefaultIdleTickMs);

        /// <summary>
        /// Scans the map again when its name or its loaded tiles changed: boxes, the signal cache
        /// and the timetable's line names.
        /// </summary>
        public void RebuildIfNeeded(OmsiHook.OmsiHook omsi)
        {
            // A failed read leaves the map null. The tile arrays then come back empty, so the
            // signature becomes "|".
            OmsiMap? map = SafeRead<OmsiMap?>(() => omsi.Globals.Map, null);
            OmsiMapKachel[] kacheln = SafeReadArray(() => map?.Kacheln);
            string name = SafeRead(() => map?.Name ?? "", "");
            string signature = name + "|" + string.Join(",", kacheln.Select(kachel => kachel is null || kachel.IsNull ? 0 : GetObjectAddress(kachel)));
            if (signature == mapSignature)
            {
                return;
            }

            mapSignature = signature;
            mapName = name;
            totalTileCount = kacheln.Length;
            loadedTileCount = kacheln.Count(kachel => kachel is not null && !kachel.IsNull);
            OmsiMapKachelInfo[] tileInfos = SafeReadArray(() => map?.KachelInfos);
            Dictionary<int, TileCoordinate> tilePositions = [];
            for (int i = 0; i < tileInfos.Length; i++)
            {
                // Keyed by the position in KachelInfos, which becomes the tile index used by box
                // discovery.
                tilePositions[i] = new TileCoordinate(tileInfos[i].position.x, tileInfos[i].position.y);
            }

            boxes.Clear();
            boxes.AddRange(DiscoverPreferenceBoxes(kacheln, tilePositions, tileSize));
            boxesByKey.Clear();
            foreach (PreferenceBox box in boxes)
            {
                boxesByKey.TryAdd(box.Key, box);
            }

            // Output state from the old map is dropped together with the boxes it was kept for.
            lastBoxOutputs.Clear();
            trafficLights.Rebuild(kacheln);
            timetableLineNames = ReadTimetableLineNames(omsi);
            // Lights on newly loaded tiles are put in order: switched off at night, repaired by day.
            trafficWrites += nightMode ? trafficLights.ApplyNightShutdown() : trafficLights.EnsureDayMode();
            status = $"mapa nactena: {boxes.Count} krabicek";
            LogDebug($"mapa {FirstNonEmpty(mapName, "-")}: tiles {loadedTileCount}/{totalTileCount}, krabicky {boxes.Count}, linky {timetableLineNames.Count}");
        }

        public void Tick(OmsiHook.OmsiHook omsi, long nowMs)
        {
            // A failed clock read falls back to 12:00:00, so the runtime then counts it as day.
            OmsiClock clock = SafeRead(
                () => new OmsiClock(omsi.Globals.Time.Hour, omsi.Globals.Time.Minute, omsi.Globals.Time.Second),
                new OmsiClock(12, 0, 0));
            bool night = clock.Hour >= NightStartHour || clock.Hour < NightEndHour;
            if (night != nightMode)
            {
                nightMode = night;
                // Leaving night first undoes the shutdown and then repairs day mode, and both
                // write counts are added.
                trafficWrites += night ? trafficLights.ApplyNightShutdown() : trafficLights.ExitNightMode() + trafficLights.EnsureDayMode();
                LogDebug(night ? $"noc {clock.Label}: semafory vypnuty" : $"den {clock.Label}: semafory zapnuty");
            }

            if (nightMode)
            {
                // With the lights off no bus gets preference; the boxes show nothing.
                activeRequests.Clear();
                queueControlRequests.Clear();
                // Empty outputs are written only while still dirty, so a long night does not
                // rewrite the boxes on every tick.
                if (boxOutputsDirty)
                {
                    ApplyBoxOutputs(activeRequests);
                }

                status = $"{clock.Label} noc: semafory vypnute";
                return;
            }

            // Filled by both the follow loop and discovery, then handed to RemoveStaleBusStates to
            // tell which buses are still present.
            HashSet<string> seenBusKeys = new(StringComparer.Ordinal);
            List<ActivePreferenceRequest> requests = [];
            int busCount = 0;
            // Registered buses are followed every tick; a registration ends after the control
            // limit even if the bus never passes.
            foreach (KeyValuePair<string, BusPreferenceState> entry in busStates.ToArray())
            {
                BusPreferenceState state = entry.Value;
                if (state.ActiveBoxKey is null)
                {
                    continue;
                }

                // The check uses >=, so a bus is released as soon as the elapsed time equals the
                // limit.
                if (nowMs - state.RegisteredAtMs >= MaxPreferenceControlMs)
                {
                    LogDebug($"odhlaseni bus={state.DisplayLabel(entry.Key)} limit={MaxPreferenceControlMs / 1000}s");
                    ReleaseActiveState(state);
                    continue;
                }

                // A followed bus is counted even when no request comes out of it this tick.
                busCount++;
                if (TryBuildActiveRequest(entry.Key, state, nowMs, seenBusKeys, out ActivePreferenceRequest? request))
                {
                    requests.Add(request!);
                }
            }

            bool roadDue = nowMs >= nextRoadDiscoveryMs;
            bool aiDue = nowMs >= nextAiDiscoveryMs;
            bool queueDue = nowMs >= nextQueueScanMs;
            if (roadDue || aiDue || queueDue)
            {
                // A queue scan needs both kinds of vehicle, so it forces both reads whether or not
                // discovery is due.
                IReadOnlyList<RawVehicleSnapshot> vehicles = ReadRawVehicleSnapshots(omsi, roadDue || queueDue, aiDue || queueDue, queueDue);
                // Only a schedule that was due moves forward. A queue-only scan leaves both
                // discovery times unchanged.
                nextRoadDiscoveryMs = roadDue ? nowMs + DefaultVehicleDiscoveryMs : nextRoadDiscoveryMs;
                nextAiDiscoveryMs = aiDue ? nowMs + DefaultAiVehicleDiscoveryMs : nextAiDiscoveryMs;
                foreach (RawVehicleSnapshot snapshot in vehicles)
                {
                    // A registered bus is followed above; others register when a box faces them
                    // within its register distance.
                    if (busStates.TryGetValue(snapshot.Key, out BusPreferenceState? known) && known.ActiveBoxKey is not null)
                    {
                        continue;
                    }

                    PreferenceBox? box = FindNearestFacingBox(snapshot.Position, boxes, out double distance);
                    // A bus is skipped when no box faces it, when it is farther than that box's
                    // RegisterDistance, or when no candidate can be built.
                    if (box is null || distance > box.RegisterDistance ||
                        !TryBuildVehicleCandidate(omsi, snapshot, box, distance, out VehicleCandidate? candidate))
                    {
                        continue;
                    }

                    // Discovered buses count toward lastBusCount only when they have a line.
                    busCount += string.IsNullOrWhiteSpace(candidate!.Line) ? 0 : 1;
                    if (TryDiscoverPreferenceRequest(candidate, nowMs, seenBusKeys, out ActivePreferenceRequest? request))
                    {
                        requests.Add(request!);
                    }
                }

                if (queueDue)
                {
                    queueStatsByBox = MeasureQueues(vehicles);
                    // The next queue scan comes sooner while any preference or queue request is
                    // active.
                    nextQueueScanMs = nowMs + (requests.Count > 0 || queueControlRequests.Count > 0 ? ActiveQueueScanMs : IdleQueueScanMs);
                }

                // Stale states are removed only on ticks that read vehicles. On other ticks
                // seenBusKeys holds only the followed buses.
                RemoveStaleBusStates(seenBusKeys, nowMs);
                // Updated only on reading ticks, so the count shown between them is from the last
                // scan.
                lastBusCount = busCount;
            }

            activeRequests = requests;
            // Queue-control requests are derived from this tick's preference requests. Both lists
            // go to the lights in one Apply call.
            queueControlRequests = [.. BuildQueueControlRequests(activeRequests)];
            ApplyBoxOutputs(activeRequests);
            trafficWrites += trafficLights.Apply([.. activeRequests, .. queueControlRequests], nowMs);
            status = $"{clock.Label} den  preference={activeRequests.Count} kolony={queueControlRequests.Count}";
        }

        /// <summary>Flash test: every second the configured green groups switch between green and red.</summary>
        public void TickFlashTest(long nowMs)
        {
            // The whole second decides the aspect. At nowMs 3500, 3500 / 1000 is 3, which is odd,
            // so the groups show red.
            SignalAspect aspect = nowMs / 1000 % 2 == 0 ? SignalAspect.Green : SignalAspect.Red;
            // Green specs shared by several boxes are sent once, with duplicates matched
            // regardless of letter case.
            IReadOnlyList<string> specs = boxes.SelectMany(box => box.SignalRules.GreenSpecs).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            trafficWrites += trafficLights.ApplySpecs(specs, aspect, nowMs);
            status = "flash-test: " + (aspect == SignalAspect.Green ? "zelena" : "cervena") + " " + specs.Count.ToString(CultureInfo.InvariantCulture) + " skupin";
        }

        /// <summary>On quit: boxes show nothing, the lights go back to their own cycle (and on, if it was night).</summary>
        public void ClearAllOutputs()
        {
            activeRequests.Clear();
            queueControlRequests.Clear();
            if (boxOutputsDirty)
            {
                ApplyBoxOutputs(activeRequests);
            }

            // An empty request list hands control back to the lights' own cycle, and the time
            // passed is 0.
            trafficWrites += trafficLights.Apply(activeRequests, 0);
            if (nightMode)
            {
                trafficWrites += trafficLights.ExitNightMode();
                // The flag is reset so that a later Tick at night sees a change and switches the
                // lights off again.
                nightMode = false;
            }
        }
    }
}
