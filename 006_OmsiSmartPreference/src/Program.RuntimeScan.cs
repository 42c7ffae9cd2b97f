/*
 * Builds the preference runtime's console status screen and turns OMSI game data into preference
 * boxes, vehicle snapshots and queue-driven requests. DiscoverPreferenceBoxes reads box objects
 * from map tiles. ReadRawVehicleSnapshots walks the road and AI vehicle lists in process memory
 * and merges them into one snapshot per vehicle. MeasureQueues assigns slow vehicles to their
 * nearest box, and BuildQueueControlRequests turns those stats into at most one request per
 * intersection. BuildQueueControlRequests and Render read the shared fields boxes, activeRequests,
 * queueStatsByBox and queueControlRequests, so they reflect whatever was last stored there.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using OmsiHook;

namespace OmsiSmartPreference;

internal static partial class Program
{
    private sealed partial class PreferenceRuntime
    {
        /// <summary>
        /// Builds the whole frame as a list of lines, then either prints it plainly when output is
        /// redirected or redraws it in place. force lifts the list caps (32 group times instead of
        /// 8, all boxes and queues instead of 12, all queue controls instead of 8) and also lets a
        /// redirected console receive output. Without force, a redirected console gets nothing. Any
        /// exception falls back to printing one short line per active request.
        /// </summary>
        public void Render(long nowMs, bool force)
        {
            try
            {
                if (!force && Console.IsOutputRedirected)
                {
                    return;
                }

                List<string> lines =
                [
                    "OMSI Smart Preference  (Q/Esc konec)",
                    "stav: " + status,
                    $"mapa: {FirstNonEmpty(mapName, "-")}  tiles: {loadedTileCount}/{totalTileCount}  tileSize={tileSize:0.###}m  linky={timetableLineNames.Count}",
                    $"krabicky: {boxes.Count}  busy s linkou: {lastBusCount}  aktivni preference: {activeRequests.Count}  semafor zapisy: {trafficWrites}",
                    "rezim: " + (options.DryRun ? "dry-run" : "live") + (options.Debug ? " debug" : "")
                ];

                // Group times are queried only when forced, in debug or flash-test mode, or while
                // bus or queue requests are active; otherwise the list is empty and the section is
                // left out.
                IReadOnlyList<string> groupTimes = force || options.Debug || options.FlashTest || activeRequests.Count > 0 || queueControlRequests.Count > 0
                    ? trafficLights.DescribeGroupTimes(BuildGroupTimeDisplaySpecs(), force ? 32 : 8)
                    : Array.Empty<string>();
                if (groupTimes.Count > 0)
                {
                    lines.Add("");
                    lines.Add("GroupTime:");
                    foreach (string groupTime in groupTimes)
                    {
                        lines.Add("  " + groupTime);
                    }
                }

                if (boxes.Count > 0)
                {
                    lines.Add("");
                    lines.Add("Krabicky:");
                    foreach (PreferenceBox box in boxes.Take(force ? int.MaxValue : 12))
                    {
                        lines.Add(
                            $"  {box.DisplayName} parent={box.IntersectionKey} " +
                            $"reg={box.RegisterDistance:0.#} odhl={box.UnregisterDistance:0.#} " +
                            $"pruj={box.PassageDistance:0.#} po={box.ClearAfterPassageDistance:0.#} " +
                            $"kol={box.QueueLookbackDistance:0.#}/{box.QueueLaneHalfWidth:0.#}/{box.QueueSpeedThresholdKmh:0.#} " +
                            $"P[{FormatLineSet(box.StraightLines)}] L[{FormatLineSet(box.LeftLines)}] R[{FormatLineSet(box.RightLines)}]" +
                            $"{FormatSignalRuleSummary(box.SignalRules)}");
                    }

                    // The tail count is the number hidden by the 12-box cap, e.g. 15 boxes
                    // unforced prints 12 rows and "... dalsich 3".
                    if (!force && boxes.Count > 12)
                    {
                        lines.Add($"  ... dalsich {boxes.Count - 12}");
                    }
                }

                if (activeRequests.Count > 0)
                {
                    lines.Add("");
                    lines.Add("Aktivni:");
                    // Active bus requests stay capped at 10 even when rendering is forced.
                    foreach (ActivePreferenceRequest request in activeRequests.Take(10))
                    {
                        lines.Add(
                            $"  {request.BusLabel} linka={request.Line} {request.Box.DisplayName} {MovementName(request.Movement)} " +
                            $"dist={request.Distance:0.0}m zpoz={FormatDelay(request.DelaySeconds)}");
                    }
                }

                if (queueStatsByBox.Count > 0)
                {
                    lines.Add("");
                    lines.Add("Kolony:");
                    // Queues are listed longest first, with more vehicles breaking ties on equal
                    // length.
                    foreach (QueueStats stat in queueStatsByBox.Values
                                 .OrderByDescending(stat => stat.LengthMeters)
                                 .ThenByDescending(stat => stat.VehicleCount)
                                 .Take(force ? int.MaxValue : 12))
                    {
                        lines.Add(
                            $"  {stat.Box.DisplayName} {stat.LengthMeters:0.#}m " +
                            $"voz={stat.VehicleCount} nejbliz={stat.NearestVehicleMeters:0.#}m " +
                            $"nejdal={stat.FarthestVehicleMeters:0.#}m");
                    }
                }

                if (queueControlRequests.Count > 0)
                {
                    lines.Add("");
                    lines.Add("Rizeni podle kolon:");
                    foreach (ActivePreferenceRequest request in queueControlRequests.Take(force ? int.MaxValue : 8))
                    {
                        lines.Add(
                            $"  {request.Box.DisplayName} {MovementName(request.Movement)} " +
                            $"kolona={request.QueueLengthMeters:0.#}m voz={request.QueueVehicleCount}");
                    }
                }

                if (options.Debug)
                {
                    IReadOnlyList<string> trafficDecisions = trafficLights.DescribeRecentDecisions();
                    if (trafficDecisions.Count > 0)
                    {
                        lines.Add("");
                        lines.Add("Semafor debug:");
                        // Only the 10 newest decisions are shown, taken from the end of the list.
                        foreach (string decision in trafficDecisions.TakeLast(10))
                        {
                            lines.Add("  " + decision);
                        }
                    }
                }

                // Redirected output cannot be repositioned, so lines are appended with no padding
                // or clearing.
                if (Console.IsOutputRedirected)
                {
                    foreach (string line in lines)
                    {
                        Console.WriteLine(line);
                    }
                    return;
                }

                // Starting at the top-left corner means each frame overwrites the last one.
                // Padding every line to the width erases characters left over from a longer line
                // in the previous frame.
                Console.SetCursorPosition(0, 0);
                // Uses one column less than the window, never below 40. If the width cannot be
                // read, SafeRead supplies 120, giving 119. For example, an 80-column window gives
                // 79.
                int width = Math.Max(40, SafeRead(() => Console.WindowWidth, 120) - 1);
                foreach (string line in lines)
                {
                    Console.WriteLine(PadToWidth(line, width));
                }

                // When the previous frame had more rows, blank rows erase the extra ones, e.g. 20
                // previous rows and 15 now gives 5 blank rows. renderLines then stores this
                // frame's count for the next call.
                for (int i = lines.Count; i < renderLines; i++)
                {
                    Console.WriteLine(new string(' ', width));
                }

                renderLines = lines.Count;
            }
            catch
            {
                // The fallback writes line, box and movement with plain WriteLine, without cursor
                // positioning or padding.
                foreach (ActivePreferenceRequest request in activeRequests)
                {
                    Console.WriteLine($"{request.Line} {request.Box.DisplayName} {MovementName(request.Movement)}");
                }
            }
        }

        /// <summary>
        /// Chooses the signal specs whose group times are shown. With bus or queue requests
        /// present, it takes each request box's green and red specs for that request's movement. In
        /// flash-test mode it takes only the first green spec of any box, and otherwise every spec
        /// of every box. The result drops blank specs, removes case-insensitive duplicates and
        /// keeps at most 16.
        /// </summary>
        private IReadOnlyList<string> BuildGroupTimeDisplaySpecs()
        {
            IEnumerable<string> specs;
            if (activeRequests.Count > 0 || queueControlRequests.Count > 0)
            {
                specs = activeRequests.Concat(queueControlRequests)
                    .SelectMany(request => request.Box.GetGreenSignalSpecs(request.Movement)
                        .Concat(request.Box.GetRedSignalSpecs(request.Movement)));
            }
            else if (options.FlashTest)
            {
                specs = boxes
                    .SelectMany(box => box.SignalRules.GreenSpecs)
                    .Take(1);
            }
            else
            {
                specs = boxes.SelectMany(box => box.SignalRules.AllSpecs);
            }

            return specs
                .Where(spec => !string.IsNullOrWhiteSpace(spec))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(16)
                .ToArray();
        }

        /// <summary>
        /// Prints every signal group description from the traffic light reader, indented, or a
        /// single notice when none could be read.
        /// </summary>
        public void RenderSignalDump()
        {
            Console.WriteLine();
            Console.WriteLine("Nalezene OMSI signal groups:");
            IReadOnlyList<string> signals = trafficLights.DescribeSignals();
            if (signals.Count == 0)
            {
                Console.WriteLine("  Zadna citelna signal group.");
                return;
            }

            foreach (string line in signals)
            {
                Console.WriteLine("  " + line);
            }
        }

        /// <summary>
        /// Lazily yields one PreferenceBox per qualifying map object. A qualifying object is not
        /// null, passes the optional model-name filter (case-insensitive substring) and has at
        /// least one non-empty line set among its "primo", "levo" and "pravo" string variables,
        /// which map to straight, left and right. Because this is an iterator, nothing is read
        /// until the caller enumerates it.
        /// </summary>
        private IEnumerable<PreferenceBox> DiscoverPreferenceBoxes(
            OmsiMapKachel[] kacheln,
            IReadOnlyDictionary<int, TileCoordinate> tilePositions,
            float currentTileSize)
        {
            for (int tileIndex = 0; tileIndex < kacheln.Length; tileIndex++)
            {
                OmsiMapKachel kachel = kacheln[tileIndex];
                if (kachel is null || kachel.IsNull)
                {
                    continue;
                }

                // A tile with no known coordinate is placed at X 0, Z equal to its index, so its
                // boxes get world Z = tileIndex * tileSize plus the local Z.
                TileCoordinate tile = tilePositions.TryGetValue(tileIndex, out TileCoordinate found)
                    ? found
                    : new TileCoordinate(0, tileIndex);
                // Unreadable object arrays come back through SafeReadArray, so one bad tile does
                // not stop discovery.
                OmsiComplMapObjInst[] objects = SafeReadArray(() => kachel.complObj);
                for (int objectIndex = 0; objectIndex < objects.Length; objectIndex++)
                {
                    OmsiComplMapObjInst obj = objects[objectIndex];
                    if (obj is null || obj.IsNull)
                    {
                        continue;
                    }

                    string modelName = ReadObjectModelName(obj);
                    if (!string.IsNullOrWhiteSpace(options.BoxModelFilter) &&
                        !modelName.Contains(options.BoxModelFilter, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    HashSet<string> straightLines = ParseLineSet(ReadStringVar(obj, "primo"));
                    HashSet<string> leftLines = ParseLineSet(ReadStringVar(obj, "levo"));
                    HashSet<string> rightLines = ParseLineSet(ReadStringVar(obj, "pravo"));
                    if (straightLines.Count == 0 && leftLines.Count == 0 && rightLines.Count == 0)
                    {
                        continue;
                    }

                    D3DVector localPosition = SafeRead(() => obj.position, default(D3DVector));
                    // World position is the tile offset scaled by tile size plus the local
                    // position, with Y taken as is. For example, tile (2, -1), size 300 and local
                    // (10, 5, 20) give (610, 5, -280).
                    var position = new WorldPoint(
                        ((double)tile.X * currentTileSize) + localPosition.x,
                        localPosition.y,
                        ((double)tile.Z * currentTileSize) + localPosition.z);
                    // Facing comes from the rotation matrix's _00 and _02 elements. If those do
                    // not yield a usable vector, the state matrix's same elements are tried, and
                    // after that the scalar rotation.
                    D3DMatrix rotationMatrix = SafeRead(() => obj.rotationM, default(D3DMatrix));
                    bool hasFacing = PreferenceFacingMath.TryNormalizeFacingVector(
                        rotationMatrix._00,
                        rotationMatrix._02,
                        out double facingX,
                        out double facingZ);
                    if (!hasFacing)
                    {
                        D3DMatrix stateMatrix = SafeRead(() => obj._state.matrix, default(D3DMatrix));
                        hasFacing = PreferenceFacingMath.TryNormalizeFacingVector(
                            stateMatrix._00,
                            stateMatrix._02,
                            out facingX,
                            out facingZ);
                    }
                    if (!hasFacing)
                    {
                        // The last fallback's return value is ignored, so facingX and facingZ keep
                        // whatever it outputs. An unreadable rotation reaches it as NaN.
                        PreferenceFacingMath.TryGetOmsiFacingVector(
                            SafeRead(() => obj.rotation, float.NaN),
                            out facingX,
                            out facingZ);
                    }

                    uint externalId = SafeRead(() => obj.externalid, 0u);
                    int objectAddress = GetObjectAddress(obj);
                    // A non-zero external id gives ids like "box-id:42". Otherwise the object's
                    // address is used as eight hex digits, e.g. "box-addr:00001A2B".
                    string boxId = externalId != 0
                        ? "box-id:" + externalId.ToString(CultureInfo.InvariantCulture)
                        : "box-addr:" + objectAddress.ToString("X8", CultureInfo.InvariantCulture);
                    string intersectionKey = ResolveIntersectionKey(obj);
                    // The first non-empty of the three variables wins. If all are empty, the box
                    // later uses its own boxId as the approach id.
                    string approachId = FirstNonEmpty(ReadStringVar(obj, "approach_id"), ReadStringVar(obj, "smer_id"), ReadStringVar(obj, "direction_id"));
                    // Each ReadDistance call gets alternative variable names in order and a
                    // default used when none provides a value.
                    float registerDistance = ReadDistance(obj, new[] { "prihlaseni", "register_distance", "prihlasovaci_vzdalenost" }, DefaultRegisterDistanceMeters);
                    float unregisterDistance = ReadDistance(obj, new[] { "odhlaseni", "unregister_distance", "odhlasovaci_vzdalenost" }, DefaultUnregisterDistanceMeters);
                    // Unregistering must happen farther out than registering. Otherwise it is
                    // forced 30 m beyond it, e.g. register 80 and unregister 50 give 110.
                    if (unregisterDistance <= registerDistance)
                    {
                        unregisterDistance = registerDistance + 30f;
                    }

                    float passageDistance = ReadDistance(obj, new[] { "prujezd", "pass_distance", "prujezdova_vzdalenost" }, DefaultPassageDistanceMeters);
                    float clearAfterPassageDistance = ReadDistance(obj, new[] { "odhlaseni_po_prujezdu", "clear_after_passage", "clear_distance_after_passage" }, DefaultClearAfterPassageMeters);
                    float queueLookbackDistance = ReadDistance(obj, new[] { "kolona", "queue_distance", "queue_lookback" }, DefaultQueueLookbackMeters);
                    float queueLaneHalfWidth = ReadDistance(obj, new[] { "sirka_kolony", "queue_width", "queue_half_width" }, 9f);
                    float queueSpeedThresholdKmh = ReadDistance(obj, new[] { "rychlost_kolony", "queue_speed", "queue_speed_kmh" }, 8f);
                    // Clamps keep these values positive: at least 1 m for the distances and
                    // half-width, and 0.1 km/h for the speed threshold. The register and
                    // unregister distances are not clamped here.
                    passageDistance = MathF.Max(1f, passageDistance);
                    clearAfterPassageDistance = MathF.Max(1f, clearAfterPassageDistance);
                    queueLookbackDistance = MathF.Max(1f, queueLookbackDistance);
                    queueLaneHalfWidth = MathF.Max(1f, queueLaneHalfWidth);
                    queueSpeedThresholdKmh = MathF.Max(0.1f, queueSpeedThresholdKmh);

                    yield return new PreferenceBox(
                        boxId,
                        externalId,
                        objectAddress,
                        intersectionKey,
                        FirstNonEmpty(approachId, boxId),
                        modelName,
                        obj,
                        position,
                        facingX,
                        facingZ,
                        straightLines,
                        leftLines,
                        rightLines,
                        registerDistance,
                        unregisterDistance,
                        passageDistance,
                        clearAfterPassageDistance,
                        queueLookbackDistance,
                        queueLaneHalfWidth,
                        queueSpeedThresholdKmh,
                        BuildOutputVariables(obj),
                        BuildSignalRules(obj));
                }
            }
        }

        /// <summary>
        /// Returns an empty list when the memory accessor is missing or anything throws. Keying by
        /// (address, id code) means a vehicle found in both the road and AI lists yields one
        /// snapshot.
        /// </summary>
        private IReadOnlyList<RawVehicleSnapshot> ReadRawVehicleSnapshots(
            OmsiHook.OmsiHook omsi,
            bool includeRoadVehicles,
            bool includeAiVehicles,
            bool includeSpeed)
        {
            try
            {
                object? memory = GetOmsiMemory(omsi.Globals);
                if (memory is null)
                {
                    return Array.Empty<RawVehicleSnapshot>();
                }

                var snapshots = new Dictionary<(int Address, uint IdCode), RawVehicleSnapshot>();
                if (includeRoadVehicles)
                {
                    ReadRawVehicleList(memory, RoadVehiclesAddress, VehicleSource.Road, includeSpeed, snapshots);
                }

                if (includeAiVehicles)
                {
                    ReadRawVehicleList(memory, AiRoadVehiclesAddress, VehicleSource.Ai, includeSpeed, snapshots);
                }

                // Snapshot order follows the dictionary's enumeration, not the order in the lists.
                return snapshots.Values.ToArray();
            }
            catch
            {
                return Array.Empty<RawVehicleSnapshot>();
            }
        }

        /// <summary>
        /// Follows a chain of pointers from a global address. It reads the list pointer, the
        /// pointer table at list+40, then the item array at table+4 and the count at table+8. Any
        /// zero pointer, or a count outside 0..16384, abandons the list without adding anything.
        /// </summary>
        private void ReadRawVehicleList(
            object memory,
            int globalAddress,
            VehicleSource source,
            bool includeSpeed,
            Dictionary<(int Address, uint IdCode), RawVehicleSnapshot> snapshots)
        {
            int listPointer = ReadMemoryValue<int>(memory, globalAddress);
            if (listPointer == 0)
            {
                return;
            }

            int pointerTable = ReadMemoryValue<int>(memory, listPointer + 40);
            if (pointerTable == 0)
            {
                return;
            }

            int itemsAddress = ReadMemoryValue<int>(memory, pointerTable + 4);
            int count = ReadMemoryValue<int>(memory, pointerTable + 8);
            if (itemsAddress == 0 || count < 0 || count > 16_384)
            {
                return;
            }

            for (int index = 0; index < count; index++)
            {
                try
                {
                    // Items are 4-byte pointers. Addresses below 1000 and vehicles flagged for
                    // killing are skipped.
                    int address = ReadMemoryValue<int>(memory, itemsAddress + (index * 4));
                    if (address < 1000 || ReadMemoryValue<bool>(memory, address + VehicleMarkedForKillingOffset))
                    {
                        continue;
                    }

                    uint idCode = ReadMemoryValue<uint>(memory, address + VehicleIdCodeOffset);
                    if (idCode == 0)
                    {
                        continue;
                    }

                    var key = (address, idCode);
                    // A vehicle already seen in the other list is not read again. Only its source
                    // flags are combined with a bitwise OR, so a vehicle read as Road then Ai
                    // carries both.
                    if (snapshots.TryGetValue(key, out RawVehicleSnapshot existing))
                    {
                        snapshots[key] = existing with { Source = existing.Source | source };
                        continue;
                    }

                    D3DVector localPosition = ReadMemoryValue<D3DVector>(memory, address + VehiclePositionOffset);
                    OmsiPoint tile = ReadMemoryValue<OmsiPoint>(memory, address + VehicleTileOffset);
                    // The tile point's y is used as the world Z tile index. Tile size comes from
                    // the tileSize field, not a parameter.
                    var position = new WorldPoint(
                        (tile.x * (double)tileSize) + localPosition.x,
                        localPosition.y,
                        (tile.y * (double)tileSize) + localPosition.z);
                    // Snapshots with a non-finite coordinate are dropped before any speed is read.
                    if (!position.IsFinite)
                    {
                        continue;
                    }

                    // Speed is read only on request and is 0 otherwise. A caller that skips speed
                    // therefore makes every vehicle look stopped to MeasureQueues.
                    float speedKmh = includeSpeed
                        ? NormalizeQueueSpeed(
                            ReadMemoryValue<float>(memory, address + VehicleGroundspeedOffset),
                            ReadMemoryValue<float>(memory, address + VehicleTachoOffset))
                        : 0f;
                    // The key, e.g. "veh:00ABCDEF:17", combines address and id code, so a reused
                    // address with a new id code gets a different key.
                    string snapshotKey = "veh:" + address.ToString("X8", CultureInfo.InvariantCulture) + ":" + idCode.ToString(CultureInfo.InvariantCulture);
                    snapshots[key] = new RawVehicleSnapshot(
                        address,
                        idCode,
                        snapshotKey,
                        position,
                        speedKmh,
                        source);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Combines two speed readings into one km/h value. Each reading is made absolute and
        /// counts only if it is finite and between 0.05 and 250; otherwise it becomes 0. If only
        /// one reading is valid, that one is used, and if both are, the smaller. For example,
        /// ground -12.3 and tacho 13 give 12.3; ground NaN and tacho 40 give 40; both invalid give
        /// 0.
        /// </summary>
        private static float NormalizeQueueSpeed(float groundSpeed, float tacho)
        {
            static float Valid(float value)
            {
                value = MathF.Abs(value);
                return float.IsFinite(value) && value > 0.05f && value < 250f ? value : 0f;
            }

            groundSpeed = Valid(groundSpeed);
            tacho = Valid(tacho);
            if (groundSpeed <= 0f)
            {
                return tacho;
            }

            if (tacho <= 0f)
            {
                return groundSpeed;
            }

            return MathF.Min(groundSpeed, tacho);
        }

        /// <summary>
        /// Each vehicle no faster than a box's speed threshold is assigned to the single nearest
        /// box within that box's lookback distance, measured in 2D. The strict comparison keeps the
        /// earlier box on equal distance. Every box gets an entry. Boxes with no vehicles get all
        /// zeros. Otherwise the count is filled in, the largest distance goes to the third and
        /// fifth arguments and the smallest to the fourth. For example, distances 5, 18 and 31 give
        /// (3, 31, 5, 31).
        /// </summary>
        private IReadOnlyDictionary<string, QueueStats> MeasureQueues(IReadOnlyList<RawVehicleSnapshot> vehicles)
        {
            if (boxes.Count == 0)
            {
                return new Dictionary<string, QueueStats>(StringComparer.Ordinal);
            }

            var distancesByBox = boxes.ToDictionary(
                box => box.Key,
                _ => new List<double>(),
                StringComparer.Ordinal);

            foreach (RawVehicleSnapshot vehicle in vehicles)
            {
                PreferenceBox? nearestBox = null;
                double nearestDistance = double.MaxValue;
                foreach (PreferenceBox box in boxes)
                {
                    // A vehicle over one box's threshold can still join another box with a higher
                    // threshold.
                    if (vehicle.SpeedKmh > box.QueueSpeedThresholdKmh)
                    {
                        continue;
                    }

                    double distance = Distance2D(vehicle.Position, box.Position);
                    if (distance > box.QueueLookbackDistance || distance >= nearestDistance)
                    {
                        continue;
                    }

                    nearestBox = box;
                    nearestDistance = distance;
                }

                if (nearestBox is not null)
                {
                    distancesByBox[nearestBox.Key].Add(nearestDistance);
                }
            }

            var result = new Dictionary<string, QueueStats>(StringComparer.Ordinal);
            foreach (PreferenceBox box in boxes)
            {
                List<double> distances = distancesByBox[box.Key];
                result[box.Key] = distances.Count == 0
                    ? new QueueStats(box, 0, 0, 0, 0)
                    : new QueueStats(box, distances.Count, distances.Max(), distances.Min(), distances.Max());
            }

            return result;
        }

        /// <summary>
        /// Creates queue-driven requests for intersections with no bus request in busRequests. Only
        /// queues with at least one vehicle and more than 0.1 m of length qualify, and only if the
        /// box has a green spec for some movement. Per intersection the winner is the longest
        /// queue, then the one with more vehicles, then the one whose nearest vehicle is closest.
        /// Winners are ordered by length and then vehicle count. The nearest vehicle's distance is
        /// passed as the request distance, with zero delay and the Queue source.
        /// </summary>
        private IReadOnlyList<ActivePreferenceRequest> BuildQueueControlRequests(IReadOnlyList<ActivePreferenceRequest> busRequests)
        {
            if (queueStatsByBox.Count == 0)
            {
                return Array.Empty<ActivePreferenceRequest>();
            }

            var busIntersections = busRequests.Select(request => request.Box.IntersectionKey).ToHashSet(StringComparer.Ordinal);
            var stats = queueStatsByBox.Values
                .Where(stat => stat.VehicleCount > 0 && stat.LengthMeters > 0.1 && !busIntersections.Contains(stat.Box.IntersectionKey))
                .Select(stat => (Stat: stat, Movement: SelectQueueMovement(stat.Box)))
                .Where(item => item.Movement != Movement.None)
                .GroupBy(item => item.Stat.Box.IntersectionKey, StringComparer.Ordinal)
                .Select(group => group
                    .OrderByDescending(item => item.Stat.LengthMeters)
                    .ThenByDescending(item => item.Stat.VehicleCount)
                    .ThenBy(item => item.Stat.NearestVehicleMeters)
                    .First());

            return stats
                .OrderByDescending(item => item.Stat.LengthMeters)
                .ThenByDescending(item => item.Stat.VehicleCount)
                .Select(item => new ActivePreferenceRequest(
                    "queue:" + item.Stat.Box.Key,
                    "kolona",
                    "",
                    item.Stat.Box,
                    item.Movement,
                    item.Stat.NearestVehicleMeters,
                    0,
                    PreferenceRequestSource.Queue,
                    item.Stat.LengthMeters,
                    item.Stat.VehicleCount))
                .ToArray();
        }

        /// <summary>
        /// Picks the movement to release a queue. Straight has priority over left, then right,
        /// judged only by whether the box has green specs for it. None means the box cannot be
        /// served.
        /// </summary>
        private static Movement SelectQueueMovement(PreferenceBox box)
        {
            if (box.GetGreenSignalSpecs(Movement.Straight).Count > 0)
            {
                return Movement.Straight;
            }

            if (box.GetGreenSignalSpecs(Movement.Left).Count > 0)
            {
                return Movement.Left;
            }

            return box.GetGreenSignalSpecs(Movement.Right).Count > 0 ? Movement.Right : Movement.None;
        }

        /// <summary>
        /// Wraps a raw snapshot as a candidate, reading its line, label and delay. The liveness
        /// check runs before and after those reads. A vehicle that is no longer alive at the same
        /// address and id code by the end is therefore rejected, and candidate stays null.
        /// </summary>
        private bool TryBuildVehicleCandidate(
            OmsiHook.OmsiHook omsi,
            RawVehicleSnapshot snapshot,
            PreferenceBox? nearestBox,
            double nearestDistance,
            out VehicleCandidate? candidate)
        {
            candidate = null;
            OmsiRoadVehicleInst? vehicle = CreateVehicleWrapper(omsi, snapshot.Address);
            if (vehicle is null || !IsVehicleInstanceAlive(vehicle, snapshot.Address, snapshot.IdCode))
            {
                return false;
            }

            // A blank or zero line is stored as empty. An empty line also skips the delay read,
            // leaving the delay at 0.
            string line = ReadBusLine(vehicle);
            if (string.IsNullOrWhiteSpace(line) || IsZeroLine(line))
            {
                line = "";
            }

            bool isPlayerBus = SafeRead(() => vehicle.UserTrain, false);
            // The player's bus is labelled "player"; others are labelled by hex address, e.g.
            // "veh@00ABCDEF".
            string busLabel = isPlayerBus ? "player" : "veh@" + snapshot.Address.ToString("X8", CultureInfo.InvariantCulture);
            int delaySeconds = string.IsNullOrWhiteSpace(line) ? 0 : ReadBusDelaySeconds(vehicle, options);
            if (!IsVehicleInstanceAlive(vehicle, snapshot.Address, snapshot.IdCode))
            {
                return false;
            }

            candidate = new VehicleCandidate(
                vehicle,
                snapshot.Key,
                busLabel,
                snapshot.Position,
                line,
                delaySeconds,
                snapshot.Address,
                snapshot.IdCode,
                nearestBox,
                nearestDistance);
            return true;
        }

        /// <summary>
        /// Turns the vehicle's scheduled line into a line name. When schedule info is valid or the
        /// value is positive, and the value is a valid index, the timetable name at that index is
        /// used unless it normalizes to a zero line. Otherwise the raw number is used from 10
        /// upward. For example, with 5 timetable names: 3 gives the name at index 3; 7 gives "";
        /// 142 gives "142" normalized.
        /// </summary>
        private string ReadBusLine(OmsiRoadVehicleInst vehicle)
        {
            int scheduledLine = SafeRead(() => vehicle.AI_Scheduled_Line, -1);
            bool hasScheduledInfo = SafeRead(() => vehicle.AI_Scheduled_Info_Valid, false);
            if (hasScheduledInfo || scheduledLine > 0)
            {
                if (scheduledLine >= 0 && scheduledLine < timetableLineNames.Count)
                {
                    string normalized = NormalizeLine(timetableLineNames[scheduledLine]);
                    if (!IsZeroLine(normalized))
                    {
                        return normalized;
                    }
                }
            }

            // Small values are treated as internal/unknown rather than as line numbers.
            if (scheduledLine < 10)
            {
                return "";
            }

            // Reached for values of 10 or more that had no usable timetable name, including
            // out-of-range indices.
            return NormalizeLine(scheduledLine.ToString(CultureInfo.InvariantCulture));
        }
    }
}
