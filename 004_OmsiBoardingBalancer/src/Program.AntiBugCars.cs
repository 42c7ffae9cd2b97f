/*
 * Scans the simulator's AI road vehicles for stopped cars that have a nonzero schedule code but no
 * valid schedule and that pile up near the player. When the same pile is seen on three consecutive
 * scans, it sets the byte at offset 604 for such cars nearby, checking each car's identity again
 * just before the write. It also derives a human-scene token on each poll, preferring a fresh
 * state-event snapshot and otherwise reading the scene directly at a throttled rate. It applies
 * warning-driven passenger speed writes produced by the speed controller. Shared fields carry
 * cluster streaks, the cached scene, and the writes and errors counters between calls.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO.MemoryMappedFiles;
using System.Numerics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using OmsiHook;

namespace OmsiBoardingBalancer;

internal static partial class Program {
    #region Boarding runtime

    private sealed partial class BoardingRuntime {
        /// <summary>
        /// One scan runs these stages in order: filter AI cars into stopped samples within 250 m of
        /// the player, group samples into dense clusters with a spatial grid, keep non-overlapping
        /// clusters largest first, then track each cluster's hotspot across scans and act only on
        /// hotspots seen three scans in a row. Returning early, before the last step, leaves the
        /// previous scan's streaks untouched.
        /// </summary>
        private void RunAntiBugCarCleanup(OmsiHook.OmsiHook omsi, PlayerVehicleToken playerToken, long nowMs) {
            try {
                // Without the memory accessor no raw offsets can be read, so the scan is skipped
                // entirely.
                object? memory = GetOmsiMemory(omsi.Globals);
                if (memory == null) return;
                // These are the road vehicles used to resolve the player and, further down, to
                // exclude any AI car that also appears in this list.
                OmsiRoadVehicleInst[] roadVehicles = SafeReadArray(
                    () => omsi.Globals.RoadVehicles.FList.WrappedArray);
                // The one-time type dump is guarded by antiBugTypeDumped, so it prints at most
                // once per runtime instance and only in verbose dry runs.
                if (options.DryRun && options.VerboseLog && !antiBugTypeDumped) {
                    antiBugTypeDumped = true;
                    var container = omsi.Globals.RoadVehicles;
                    Console.WriteLine("ANTIBUG_CONTAINER " + container.GetType().FullName);
                    foreach (PropertyInfo property in container.GetType()
                        .GetProperties(BindingFlags.Instance | BindingFlags.Public)) {
                        try {
                            object? value = property.GetValue(container);
                            // The count is -1 when the property value is null or has no
                            // WrappedArray that is an Array.
                            int count = value?.GetType().GetProperty("WrappedArray")?.GetValue(value)
                                is Array wrappedArray
                                ? wrappedArray.Length
                                : -1;
                            Console.WriteLine(
                                $"ANTIBUG_PROP {property.Name} {property.PropertyType.FullName} count={count}");
                        } catch {
                            Console.WriteLine("ANTIBUG_PROP " + property.Name + " unreadable");
                        }
                    }
                    var map = omsi.Globals.Map;
                    Console.WriteLine("ANTIBUG_MAP " + map.GetType().FullName);
                    foreach (PropertyInfo property in map.GetType()
                        .GetProperties(BindingFlags.Instance | BindingFlags.Public)) {
                        Console.WriteLine(
                            "ANTIBUG_MAP_PROP " + property.Name + " " + property.PropertyType.FullName);
                    }
                    Type? tileType = map.GetType().GetProperty("Kacheln")?.PropertyType.GetElementType();
                    if (tileType != null) {
                        Console.WriteLine("ANTIBUG_TILE " + tileType.FullName);
                        foreach (PropertyInfo property in tileType
                            .GetProperties(BindingFlags.Instance | BindingFlags.Public)) {
                            Console.WriteLine(
                                "ANTIBUG_TILE_PROP " + property.Name + " " + property.PropertyType.FullName);
                        }
                    }
                    Type? objectType = tileType?.GetProperty("Objects")?.PropertyType.GetElementType();
                    if (objectType != null) {
                        Console.WriteLine("ANTIBUG_OBJECT " + objectType.FullName);
                        foreach (PropertyInfo property in objectType
                            .GetProperties(BindingFlags.Instance | BindingFlags.Public)) {
                            Console.WriteLine(
                                "ANTIBUG_OBJECT_PROP " + property.Name + " " + property.PropertyType.FullName);
                        }
                    }
                    Type? groupType = map.GetType().GetProperty("UnschedVehGroups")?.PropertyType.GetElementType();
                    if (groupType != null) {
                        Console.WriteLine("ANTIBUG_GROUP " + groupType.FullName);
                        foreach (PropertyInfo property in groupType
                            .GetProperties(BindingFlags.Instance | BindingFlags.Public)) {
                            Console.WriteLine(
                                "ANTIBUG_GROUP_PROP " + property.Name + " " + property.PropertyType.FullName);
                        }
                        foreach (FieldInfo field in groupType
                            .GetFields(BindingFlags.Instance | BindingFlags.Public)) {
                            Console.WriteLine(
                                "ANTIBUG_GROUP_FIELD " + field.Name + " " + field.FieldType.FullName);
                        }
                    }
                    // Probes 512 four-byte slots from 0x861000 up to 0x8617FC. Any value below
                    // 0x100000 is treated as not a pointer. A slot is printed only when its chain
                    // reaches a plausible item pointer and a count between 1 and 16384. Read
                    // failures on a slot are swallowed so the probe continues.
                    for (int address = 0x861000; address < 0x861800; address += 4) {
                        try {
                            int owner = ReadMemoryValue<int>(memory, address);
                            if (owner < 0x100000) continue;
                            int list = ReadMemoryValue<int>(memory, owner + 40);
                            if (list >= 0x100000) {
                                int items = ReadMemoryValue<int>(memory, list + 4);
                                int count = ReadMemoryValue<int>(memory, list + 8);
                                if (items >= 0x100000 && count > 0 && count <= 16384) {
                                    Console.WriteLine(
                                        $"ANTIBUG_LIST 0x{address:X8} owner=0x{owner:X8} count={count}");
                                }
                            }
                        } catch {
                        }
                    }
                }
                // The player must resolve and still sit at the address recorded in the token;
                // otherwise the scan could measure distances from a recycled or different vehicle.
                OmsiRoadVehicleInst? player = ResolvePlayerVehicle(
                    omsi, roadVehicles, playerToken.PlayerIndex);
                if (player is null || player.IsNull
                    || GetObjectAddress(player) != playerToken.Address)
                    return;
                // The world position is taken from the translation row (M41, M42, M43) of the
                // absolute matrix. A failed read yields the default matrix, which is then used as
                // it stands.
                Matrix4x4 playerMatrix = (Matrix4x4)SafeRead(
                    () => player.AbsPosition, default(D3DMatrix));
                var playerPosition = new StagingWorldPoint(
                    playerMatrix.M41, playerMatrix.M42, playerMatrix.M43);
                var samples = new List<AntiBugCarSample>();
                int carsAll = 0;
                int carsNotOccupying = 0;
                int carsStoppedGate = 0;
                int carsCurrentCalculation = 0;
                // Addresses below 1000 are treated as invalid and are not put in the exclusion
                // set.
                var occupyingUnschedulableAddresses = roadVehicles
                    .Where(omsiRoadVehicleInst => omsiRoadVehicleInst != null
                        && !omsiRoadVehicleInst.IsNull)
                    .Select(GetObjectAddress)
                    .Where(address => address >= 1000)
                    .ToHashSet();
                var unschedulableCars = SafeReadArray(
                    () => omsi.Globals.AiRoadVehicles.FList.WrappedArray);
                // Each counter records how many cars passed the gates up to that point: carsAll
                // counts every slot including nulls, carsCurrentCalculation counts cars past the
                // validity and tile gates, carsNotOccupying counts cars past the schedule gate,
                // and carsStoppedGate counts cars past the speed gate.
                for (int i = 0; i < unschedulableCars.Length; i++) {
                    carsAll++;
                    OmsiRoadVehicleInst unschedulableCar = unschedulableCars[i];
                    if (unschedulableCar == null || unschedulableCar.IsNull) continue;
                    int unschedulableCarAddress = GetObjectAddress(unschedulableCar);
                    // A car is skipped if its address is invalid, if it is also in the
                    // road-vehicle list, if its offset-604 flag is already set, if its definition
                    // pointer is below 1000, or if it is not on a loaded tile or was not
                    // calculated.
                    if (unschedulableCarAddress < 1000
                        || occupyingUnschedulableAddresses.Contains(unschedulableCarAddress)
                        || ReadMemoryValue<bool>(memory, unschedulableCarAddress + 604)
                        || ReadMemoryValue<int>(memory, unschedulableCarAddress + VehicleDefinitionOffset) < 1000
                        || !ReadMemoryValue<bool>(memory, unschedulableCarAddress + VehicleOnLoadedTileOffset)
                        || !ReadMemoryValue<bool>(memory, unschedulableCarAddress + VehicleWasCalculatedOffset))
                        continue;
                    carsCurrentCalculation++;
                    // Only cars with a nonzero code and no valid schedule go on. The code is kept
                    // as the sample's IdCode and is checked again before any write.
                    uint scheduleCode = ReadMemoryValue<uint>(memory, unschedulableCarAddress + 484);
                    if (scheduleCode == 0 || ReadMemoryValue<bool>(memory, unschedulableCarAddress + VehicleScheduleValidOffset))
                        continue;
                    carsNotOccupying++;
                    float speed = ReadMemoryValue<float>(
                        memory,
                        unschedulableCarAddress + VehicleLocalVelocityZOffset);
                    // NaN or infinite speeds are rejected along with any speed whose magnitude
                    // exceeds the stopped threshold.
                    if (!float.IsFinite(speed) || MathF.Abs(speed) > AntiBugCarStoppedSpeedMetersPerSecond)
                        continue;
                    carsStoppedGate++;
                    Matrix4x4 unschedulableCarMatrix = (Matrix4x4)SafeRead(
                        () => unschedulableCar.AbsPosition, default(D3DMatrix));
                    var unschedulableCarPosition = new StagingWorldPoint(
                        unschedulableCarMatrix.M41,
                        unschedulableCarMatrix.M42,
                        unschedulableCarMatrix.M43);
                    double dx = unschedulableCarPosition.X - playerPosition.X;
                    double dy = unschedulableCarPosition.Y - playerPosition.Y;
                    double dz = unschedulableCarPosition.Z - playerPosition.Z;
                    // The radius uses horizontal X/Z distance only, squared against 250 m. The
                    // vertical difference is checked only for being finite.
                    if (!double.IsFinite(dx) || !double.IsFinite(dy) || !double.IsFinite(dz)
                        || dx * dx + dz * dz > 250d * 250d)
                        continue;
                    samples.Add(new AntiBugCarSample(
                        unschedulableCarAddress, scheduleCode,
                        unschedulableCarPosition, speed));
                }
                // Summary format is slots/carsAll/calculated/not-occupying/stopped, in the order
                // the gates are applied.
                antiBugCarFilterSummary = $"{unschedulableCars.Length}/{carsAll}/{carsCurrentCalculation}/{carsNotOccupying}/{carsStoppedGate}";
                if (options.DryRun && options.VerboseLog) {
                    // Diagnostic only. thresholdCounts holds cumulative pair counts within 1.65,
                    // 2.0, 2.5 and 3.0 m, so one pair 1.8 m apart adds to the last three entries.
                    // nearestPair stays infinite with fewer than two samples.
                    int[] thresholdCounts = new int[4];
                    double nearestPair = double.PositiveInfinity;
                    for (int i = 0; i < samples.Count; i++) {
                        for (int j = i + 1; j < samples.Count; j++) {
                            double dx = samples[i].Position.X - samples[j].Position.X;
                            double dz = samples[i].Position.Z - samples[j].Position.Z;
                            double pairDistance = Math.Sqrt(dx * dx + dz * dz);
                            nearestPair = Math.Min(nearestPair, pairDistance);
                            if (pairDistance <= 1.65) thresholdCounts[0]++;
                            if (pairDistance <= 2.00) thresholdCounts[1]++;
                            if (pairDistance <= 2.50) thresholdCounts[2]++;
                            if (pairDistance <= 3.00) thresholdCounts[3]++;
                        }
                    }
                    Console.WriteLine(
                        $"ANTIBUG_DISTANCE min={nearestPair:F2} pairs={string.Join('/', thresholdCounts)} filter={antiBugCarFilterSummary}");
                    Console.WriteLine(
                        $"ANTIBUG_PLAYER {playerPosition.X:F2},{playerPosition.Y:F2},{playerPosition.Z:F2}");
                    // Prints the eight most crowded positions after rounding each coordinate to
                    // 0.1 m.
                    foreach (IGrouping<string, AntiBugCarSample> positionGroup in samples
                        .GroupBy(antiBugCarSample =>
                            $"{antiBugCarSample.Position.X:F1},{antiBugCarSample.Position.Y:F1},{antiBugCarSample.Position.Z:F1}")
                        .OrderByDescending(group => group.Count())
                        .Take(8)) {
                        Console.WriteLine(
                            $"ANTIBUG_POS {positionGroup.Key} count={positionGroup.Count()}");
                    }
                }
                // The cell size equals the 4.5 m cluster radius, so every sample within the radius
                // of a seed lies in the seed's cell or one of its eight neighbours. For example, a
                // seed at X 8.9 is in cell 1 and a neighbour at X 13.3 is in cell 2. Math.Floor
                // sends X -0.1 to cell -1, so cells do not merge around zero.
                const float thresholdSquared = 4.5f * 4.5f;
                const double clusterCellSizeMeters = 4.5;
                var clusterCells = new Dictionary<(int X, int Z), List<int>>();
                for (int i = 0; i < samples.Count; i++) {
                    StagingWorldPoint position = samples[i].Position;
                    var cell = (
                        (int)Math.Floor(position.X / clusterCellSizeMeters),
                        (int)Math.Floor(position.Z / clusterCellSizeMeters));
                    if (!clusterCells.TryGetValue(
                            cell, out List<int>? cellSampleIndexes)) {
                        cellSampleIndexes = new List<int>();
                        clusterCells[cell] = cellSampleIndexes;
                    }
                    cellSampleIndexes.Add(i);
                }

                var queuedClusters = new List<AntiBugCarSample[]>();
                var queuedClusterKeys = new HashSet<string>(StringComparer.Ordinal);
                // Every sample is used in turn as a seed. It collects all samples within 4.5 m
                // horizontally and 1.5 m vertically, including itself at distance zero, so a
                // cluster needs the seed plus four others.
                for (int seedIndex = 0; seedIndex < samples.Count; seedIndex++) {
                    StagingWorldPoint seedPosition = samples[seedIndex].Position;
                    int seedCellX = (int)Math.Floor(
                        seedPosition.X / clusterCellSizeMeters);
                    int seedCellZ = (int)Math.Floor(
                        seedPosition.Z / clusterCellSizeMeters);
                    var cluster = new List<AntiBugCarSample>();
                    for (int offsetX = -1; offsetX <= 1; offsetX++) {
                        for (int offsetZ = -1; offsetZ <= 1; offsetZ++) {
                            if (!clusterCells.TryGetValue(
                                    (seedCellX + offsetX, seedCellZ + offsetZ),
                                    out List<int>? cellSampleIndexes)) {
                                continue;
                            }
                            foreach (int sampleIndex in cellSampleIndexes) {
                                AntiBugCarSample candidate = samples[sampleIndex];
                                double dx = candidate.Position.X - seedPosition.X;
                                double dy = candidate.Position.Y - seedPosition.Y;
                                double dz = candidate.Position.Z - seedPosition.Z;
                                if (Math.Abs(dy) <= 1.5
                                    && dx * dx + dz * dz <= thresholdSquared) {
                                    cluster.Add(candidate);
                                }
                            }
                        }
                    }
                    if (cluster.Count < 5) continue;
                    // Sorting by IdCode makes the key independent of seed order, so seeds that
                    // gather the same set of cars produce one queued cluster. The key is recorded
                    // before the span check, so a rejected set is not tested again.
                    AntiBugCarSample[] clusterSamples = cluster
                        .OrderBy(antiBugCarSample => antiBugCarSample.IdCode)
                        .ToArray();
                    string clusterKey = string.Join(
                        ",",
                        clusterSamples.Select(antiBugCarSample =>
                            antiBugCarSample.IdCode.ToString(CultureInfo.InvariantCulture)));
                    if (!queuedClusterKeys.Add(clusterKey)) continue;
                    if (ClusterSpan(clusterSamples) > 9d) continue;
                    queuedClusters.Add(clusterSamples);
                }

                var occupiedSampleAddresses = new HashSet<int>();
                // Greedy selection: clusters are taken largest first, and the Where predicate runs
                // lazily in that order while ToArray runs. Once a cluster is accepted, its
                // addresses block every later cluster that shares any car. Clusters of equal size
                // keep their queue order because OrderByDescending is stable.
                AntiBugCarSample[][] selectedClusters = queuedClusters
                    .OrderByDescending(cluster => cluster.Length)
                    .Where(cluster => {
                        if (cluster.Any(antiBugCarSample =>
                                occupiedSampleAddresses.Contains(antiBugCarSample.Address)))
                            return false;
                        foreach (AntiBugCarSample antiBugCarSample in cluster)
                            occupiedSampleAddresses.Add(antiBugCarSample.Address);
                        return true;
                    })
                    .ToArray();
                antiBugCarCandidates = samples.Count;
                antiBugCarClusters = selectedClusters.Length;
                antiBugCarLargestCluster = selectedClusters.Length == 0
                    ? 0
                    : selectedClusters.Max(cluster => cluster.Length);

                // Streaks are built into a new dictionary and look up only the previous scan's
                // map, so a hotspot missing from one scan restarts at 1.
                var currentClusterStreaks = new Dictionary<string, int>();
                int persistentRemovals = 0;
                foreach (AntiBugCarSample[] cluster in selectedClusters) {
                    double centroidX = cluster.Average(
                        antiBugCarSample => antiBugCarSample.Position.X);
                    double centroidZ = cluster.Average(
                        antiBugCarSample => antiBugCarSample.Position.Z);
                    // The hotspot key is the centroid rounded to a 4 m grid. For example, a
                    // centroid of (10.3, -6.1) gives 2.575 and -1.525, which round to the key
                    // "3,-2".
                    string clusterGrid =
                        $"{Math.Round(centroidX / 4d):F0},{Math.Round(centroidZ / 4d):F0}";
                    int streak = currentClusterStreaks[clusterGrid] =
                        antiBugCarClusterStreaks.TryGetValue(clusterGrid, out int seenCount)
                            ? seenCount + 1
                            : 1;
                    if (options.DryRun && options.VerboseLog) {
                        Console.WriteLine(
                            $"ANTIBUG_HOTSPOT key={clusterGrid} size={cluster.Length} streak={streak}");
                    }
                    // Only hotspots seen on at least three consecutive scans lead to writes.
                    if (streak < 3) continue;
                    // Candidates are every sample within 35 m of the centroid, not just the
                    // cluster's own members.
                    foreach (AntiBugCarSample candidate in samples.Where(candidate => {
                        double cdx = candidate.Position.X - centroidX;
                        double cdz = candidate.Position.Z - centroidZ;
                        return cdx * cdx + cdz * cdz <= 35d * 35d;
                    })) {
                        // The per-scan cap and a fresh player check run before each candidate.
                        // This break ends the current cluster, and the check after the loop ends
                        // the whole scan once the cap is reached.
                        if (persistentRemovals >= AntiBugCarMaximumRemovalsPerScan
                            || !IsPlayerVehicleCurrent(
                                omsi, playerToken.PlayerIndex,
                                playerToken.Address, playerToken.IdCode)) break;
                        if (!IsAntiBugCarIdentityCurrent(memory, candidate)) continue;
                        if (!options.DryRun) {
                            // The flag is read back after writing, and the counters increase only
                            // when the read confirms it is set. In dry runs nothing is written but
                            // persistentRemovals still counts what would have been removed.
                            WriteMemoryValue(memory, candidate.Address + 604, true);
                            if (!ReadMemoryValue<bool>(memory, candidate.Address + 604)) continue;
                            writes++;
                            antiBugCarsRemoved++;
                        }
                        persistentRemovals++;
                    }
                    if (persistentRemovals >= AntiBugCarMaximumRemovalsPerScan) break;
                }
                if (options.DryRun && options.VerboseLog && persistentRemovals > 0) {
                    Console.WriteLine(
                        $"ANTIBUG_CONFIRMED would-remove={persistentRemovals}");
                }
                // Streaks are replaced only after a scan that completes. An exception clears them,
                // so every hotspot must build up three scans again.
                antiBugCarClusterStreaks = currentClusterStreaks;
            } catch (Exception antiBugException) {
                antiBugCarClusterStreaks.Clear();
                if (options.DryRun && options.VerboseLog) {
                    Console.WriteLine("ANTIBUG_ERROR " + antiBugException);
                }
            }
        }

        /// <summary>
        /// Returns the largest horizontal pairwise distance. Squared distances are compared, and a
        /// single square root is taken at the end. A cluster with zero or one member gives 0.
        /// </summary>
        private static double ClusterSpan(
            IReadOnlyList<AntiBugCarSample> cluster) {
            double max = 0;
            for (int i = 0; i < cluster.Count; i++) {
                for (int j = i + 1; j < cluster.Count; j++) {
                    double dx = cluster[i].Position.X - cluster[j].Position.X;
                    double dy = cluster[i].Position.Z - cluster[j].Position.Z;
                    max = Math.Max(max, dx * dx + dy * dy);
                }
            }
            return Math.Sqrt(max);
        }
        /// <summary>
        /// Last instant of identity validation before the destructive model
        /// flag is written. A heap entity slot can be recycled between scan
        /// and write; validate the stable schedule id and exact motion/position
        /// facts again immediately before mutation.
        /// </summary>
        private static bool IsAntiBugCarIdentityCurrent(object memory, in AntiBugCarSample sample) {
            try {
                // The floats at offsets 168 and 176 must lie within 0.5 of the sampled X and Z.
                // Any read failure returns false, so no write happens on a slot that cannot be
                // read.
                return sample.Address >= 1000
                    && ReadMemoryValue<uint>(memory, sample.Address + 484) == sample.IdCode
                    && !ReadMemoryValue<bool>(memory, sample.Address + 604)
                    && !ReadMemoryValue<bool>(memory, sample.Address + VehicleScheduleValidOffset)
                    && ReadMemoryValue<int>(memory, sample.Address + VehicleDefinitionOffset) >= 1000
                    && ReadMemoryValue<bool>(memory, sample.Address + VehicleOnLoadedTileOffset)
                    && ReadMemoryValue<bool>(memory, sample.Address + VehicleWasCalculatedOffset)
                    && MathF.Abs(ReadMemoryValue<float>(memory, sample.Address + VehicleLocalVelocityZOffset)) <= AntiBugCarStoppedSpeedMetersPerSecond
                    && Math.Abs(ReadMemoryValue<float>(memory, sample.Address + 168) - sample.Position.X) <= 0.5
                    && Math.Abs(ReadMemoryValue<float>(memory, sample.Address + 176) - sample.Position.Z) <= 0.5;
            } catch { return false; }
        }

        /// <summary>
        /// Encapsulates the per-poll bookkeeping of the Human Editor
        /// human-array refresh: detecting a scene change, retaining the last
        /// observed scene against one-tick reads of an in-transition array,
        /// and demanding a recapture whenever any of it is missing.
        /// </summary>
        private void ObserveHumanScene(OmsiHook.OmsiHook omsi, long nowMs,
            out HumanSceneToken humanScene, out bool humanSceneChanged) {
            // A process id of 0, whether from a missing process, an exited one or a failed query,
            // turns off the state-event path for this poll.
            int omsiProcessId = 0;
            try {
                Process? omsiProcess = omsi.OmsiProcess;
                if (omsiProcess is not null && !omsiProcess.HasExited) {
                    omsiProcessId = omsiProcess.Id;
                }
            } catch {
                omsiProcessId = 0;
            }

            bool hadStateEvents = stateEventsFresh;
            // A snapshot is accepted only if it is fresh, marked scene-valid, has at most 100000
            // humans, and has a nonzero array address unless the count is zero.
            if (omsiProcessId > 0
                && stateEventReader.TryReadFresh(
                    omsiProcessId, nowMs, out OmsiStateEventSnapshot rawState)
                && (rawState.Flags & OmsiStateEventFlags.HumanSceneValid) != 0
                && rawState.HumanCount <= 100_000u
                && (rawState.HumanCount == 0 || rawState.HumanArrayAddress != 0)) {
                OmsiStateEventObservation stateObservation =
                    stateEventCursor.Observe(rawState);
                stateEventsFresh = true;
                // While events keep arriving, the direct-read deadline keeps moving 15 s ahead.
                nextLegacyHumanSceneFallbackMs = nowMs + 15_000;
                // The generation packs SessionNonce into the high 32 bits and HumansGeneration
                // into the low 32 bits. For example, nonce 2 and generation 5 give
                // 0x0000000200000005. The checked cast cannot overflow because the count was
                // already limited to 100000.
                humanScene = new HumanSceneToken(
                    true,
                    (int)rawState.HumanArrayAddress,
                    checked((int)rawState.HumanCount),
                    0,
                    0,
                    0,
                    ((ulong)rawState.SessionNonce << 32) | rawState.HumansGeneration);
                // The scene counts as changed if any tracked part of the observation changed.
                humanSceneChanged = stateObservation.SessionChanged
                    || stateObservation.PlayerChanged
                    || stateObservation.ScheduleChanged
                    || stateObservation.MotionBandChanged
                    || stateObservation.DoorsChanged
                    || stateObservation.TileChanged
                    || stateObservation.HumansChanged
                    || stateObservation.FaultChanged;
                return;
            }

            // When events were active last poll, resetting the cursor makes the next fresh
            // snapshot compare from a clean state.
            stateEventsFresh = false;
            if (hadStateEvents) stateEventCursor.Reset();

            // With no events last poll and a scene cached, the cached scene is reused until the
            // deadline. Because the deadline moves 15 s ahead after each direct read, direct reads
            // happen at most once per 15 s in this mode.
            if (!hadStateEvents
                && hasHumanScene && nowMs < nextLegacyHumanSceneFallbackMs) {
                humanScene = lastHumanScene;
                humanSceneChanged = false;
                return;
            }

            HumanSceneToken currentScene = ReadHumanSceneToken(omsi);
            // Falling back from events always reports a change. Otherwise a change is reported
            // only when a valid read differs from the cached scene or there is no cached scene. An
            // invalid read keeps the last scene and reports no change.
            humanSceneChanged = hadStateEvents
                || (currentScene.IsValid
                    && (!hasHumanScene || currentScene != lastHumanScene));
            if (currentScene.IsValid) {
                lastHumanScene = currentScene;
                hasHumanScene = true;
                humanScene = currentScene;
            } else {
                humanScene = hasHumanScene ? lastHumanScene : default;
            }
            nextLegacyHumanSceneFallbackMs = nowMs + 15_000;
        }

        private bool ReadDoorWarningSounding() {
            // A door that is null counts as silent; the result is true if either probe reports
            // sounding.
            bool frontSounding = front != null
                && frontWarningProbe.IsSounding(front);
            bool rearSounding = rear != null
                && rearWarningProbe.IsSounding(rear);
            return frontSounding || rearSounding;
        }

        private static EventWaitHandle? OpenWheelchairCabinIsolationEvent() {
            try {
                // Opens the named event, or creates it as non-signaled when it does not exist.
                // Because it is manual-reset, a signal persists until it is reset. Any failure
                // leaves the runtime without the event, and the check then always reports false.
                return new EventWaitHandle(
                    false,
                    EventResetMode.ManualReset,
                    WheelchairCabinIsolationEventName);
            } catch {
                return null;
            }
        }

        private bool IsWheelchairCabinIsolationSignaled() {
            try {
                // WaitOne(0) polls the state without blocking; a missing handle or any exception
                // reads as not signaled.
                return wheelchairCabinIsolationEvent?.WaitOne(0) == true;
            } catch {
                return false;
            }
        }

        private void UpdateWarningPassengerSpeeds(
            bool warningSounding,
            IReadOnlyList<HumanCandidate> candidates) {
            // Dry runs write no speeds and drop all overrides and remembered passengers.
            if (options.DryRun) {
                warningSpeedController.ForgetAll();
                warningPassengerMemory.Clear();
                return;
            }
            // When the warning is silent and no overrides remain, there is nothing to restore, so
            // only the memory is cleared.
            if (!warningSounding && !warningSpeedController.HasActiveOverrides) {
                warningPassengerMemory.Clear();
                return;
            }

            // Samples are rebuilt before each pass. A second pass runs only when the first
            // produced at least one restore write.
            for (int pass = 0; pass < 2; pass++) {
                IReadOnlyList<PassengerSpeedSample> speedSamples =
                    BuildWarningPassengerSamples(
                        candidates, out HashSet<PassengerSpeedIdentity> stagedIdentities,
                        out HashSet<PassengerSpeedIdentity> ordinaryPassengerIdentities);
                IReadOnlyList<PassengerSpeedWrite> speedWrites =
                    warningSpeedController.Update(
                        warningSounding,
                        speedSamples,
                        2f,
                        2f,
                        3f);
                ApplyWarningSpeedWrites(speedWrites, stagedIdentities, ordinaryPassengerIdentities);
                if (!speedWrites.Any(write => write.IsRestore)) break;
            }

            // Remembered passengers that the controller no longer tracks are dropped, so memory
            // stays limited to active overrides.
            HashSet<PassengerSpeedIdentity> activeWarningIdentities =
                new(warningSpeedController.ActiveIdentities);
            foreach (PassengerSpeedIdentity identity in warningPassengerMemory.Keys.ToArray()) {
                if (!activeWarningIdentities.Contains(identity))
                    warningPassengerMemory.Remove(identity);
            }
        }

        private void ApplyWarningSpeedWrites(
            IReadOnlyList<PassengerSpeedWrite> pendingWrites,
            ISet<PassengerSpeedIdentity> activeStagedIdentities,
            ISet<PassengerSpeedIdentity> ordinaryPassengerIdentities) {
            // A write is skipped when no memory object is remembered for its identity. The max and
            // desired speeds are written independently through the guarded writer with the same
            // predicate, and each success adds to writes while each failure adds to errors.
            foreach (PassengerSpeedWrite pendingWrite in pendingWrites) {
                if (!warningPassengerMemory.TryGetValue(
                        pendingWrite.Identity, out object? memory)) continue;
                bool staged = activeStagedIdentities.Contains(pendingWrite.Identity);
                if (pendingWrite.MaxSpeed is { } maxSpeed) {
                    if (TryGuardedPassengerSpeedWrite(
                            () => ShouldWriteWarningPassengerSpeed(
                                memory, pendingWrite.Identity, staged,
                                ordinaryPassengerIdentities.Contains(
                                    pendingWrite.Identity)),
                            memory, pendingWrite.Identity,
                            HumanMaxSpeedOffset, maxSpeed)) writes++;
                    else errors++;
                }
                if (pendingWrite.DesiredSpeed is { } desiredSpeed) {
                    if (TryGuardedPassengerSpeedWrite(
                            () => ShouldWriteWarningPassengerSpeed(
                                memory, pendingWrite.Identity, staged,
                                ordinaryPassengerIdentities.Contains(
                                    pendingWrite.Identity)),
                            memory, pendingWrite.Identity,
                            HumanDesiredSpeedOffset, desiredSpeed)) writes++;
                    else errors++;
                }
            }
        }
    }

    #endregion
}
