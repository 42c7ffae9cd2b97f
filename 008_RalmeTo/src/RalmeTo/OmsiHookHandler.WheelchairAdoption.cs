/*
 * Creates OMSI passengers at bus stops and finds, checks and adopts wheelchair passengers already
 * riding a scheduled vehicle. All remote spawn calls run one at a time through the accessGate
 * semaphore, with a disposal check made only after the gate is held. Rider model paths come from
 * the current map's human catalog. Each path is normalized, checked against the configured OMSI
 * folder and cached per vehicle generation. An onboard scan ties a found wheelchair occupant to a
 * ride plan keyed by schedule and GPS route identity. It loads, recovers or creates and saves that
 * plan, and a timed grace period decides when a composite pair whose plan no longer matches the
 * schedule may be recovered anyway.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using OmsiHook;
using RalmeTo.Services;

namespace RalmeTo
{
    public partial class OmsiHookHandler : IDisposable
    {
        /// <summary>
        /// Resets all four cached player-vehicle fields together, so no field is left pointing at
        /// an old vehicle while the others are cleared; index -1 and address/ID 0 are the empty
        /// values.
        /// </summary>
        private void ClearPlayerVehicleCacheCore()
        {
            cachedPlayerVehicle = null;
            cachedPlayerVehicleIndex = -1;
            cachedPlayerVehicleAddress = 0;
            cachedPlayerVehicleIdCode = 0;
        }

        /// <summary>
        /// Runs the action while holding accessGate and releases it in finally, so a throwing
        /// action still frees the gate. If cancellation fires during WaitAsync, the exception
        /// leaves before the try block, so nothing is released that was never acquired.
        /// </summary>
        internal async Task RunExclusiveAsync(Func<Task> action, CancellationToken cancellationToken)
        {
            await accessGate.WaitAsync(cancellationToken);
            try
            {
                await action();
            }
            finally
            {
                accessGate.Release();
            }
        }

        /// <summary>
        /// Validates the arguments before taking the gate, then creates a waiting passenger through
        /// OMSI's remote method while holding the gate. It throws InvalidOperationException if the
        /// remote call gives back null.
        /// </summary>
        internal async Task<OmsiHumanBeingInst> SpawnWaitingPassengerAtStopAsync(
            string humanPath,
            uint busStopIdCode,
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(humanPath))
                throw new ArgumentException("A passenger .hum path is required.", nameof(humanPath));
            if (busStopIdCode == 0)
                throw new ArgumentOutOfRangeException(nameof(busStopIdCode));

            OmsiHumanBeingInst? spawned = null;
            await RunExclusiveAsync(async () =>
            {
                // Checked only after the gate is acquired, so a dispose that happens while this
                // call waits is still seen before OMSI is touched.
                ObjectDisposedException.ThrowIf(disposed, this);
                spawned = await omsi.RemoteMethods.OmsiCreateWaitingPassenger(humanPath, busStopIdCode)
                    .ConfigureAwait(false);
            }, cancellationToken).ConfigureAwait(false);

            // spawned stays null if the remote call returned null; the lambda has finished by this
            // point because RunExclusiveAsync awaited it.
            return spawned
                ?? throw new InvalidOperationException("OMSI did not return the newly created passenger.");
        }

        /// <summary>
        /// Same pattern as the waiting-passenger spawn, but calls OmsiCreateStandingPassenger;
        /// validation, gate, disposal check and null handling are identical.
        /// </summary>
        internal async Task<OmsiHumanBeingInst> SpawnStandingPassengerAtStopAsync(
            string humanPath,
            uint busStopIdCode,
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(humanPath))
                throw new ArgumentException("A passenger .hum path is required.", nameof(humanPath));
            if (busStopIdCode == 0)
                throw new ArgumentOutOfRangeException(nameof(busStopIdCode));

            OmsiHumanBeingInst? spawned = null;
            await RunExclusiveAsync(async () =>
            {
                ObjectDisposedException.ThrowIf(disposed, this);
                spawned = await omsi
                    .RemoteMethods
                    .OmsiCreateStandingPassenger(humanPath, busStopIdCode)
                    .ConfigureAwait(false);
            }, cancellationToken).ConfigureAwait(false);

            return spawned
                ?? throw new InvalidOperationException("OMSI did not return the newly created standing passenger.");
        }

        /// <summary>
        /// Returns a random ordinary (non-wheelchair) rider .hum path for the current map. The
        /// candidate array is rebuilt only when expectedGeneration differs from the cached
        /// generation; otherwise each call costs one random index.
        /// </summary>
        private string SelectWheelchairRiderHumanPath(int expectedGeneration)
        {
            // Ordinary humans are read once per cache generation. Per-boarding work is now only an
            // array indexing and random selection.
            if (wheelchairRiderPathCacheGeneration != expectedGeneration)
            {
                // The configured OMSI path is read again on every rebuild, so a changed setting
                // takes effect at the next generation change.
                string omsiDirectory = AppPaths.LoadOmsiPath();
                if (string.IsNullOrWhiteSpace(omsiDirectory))
                    throw new InvalidOperationException("Není nastavená složka OMSI pro ověření modelů cestujících.");

                // Accepts a configured file path as well as a folder: a path to a file inside the
                // installation is reduced to its containing directory.
                omsiDirectory = Path.GetFullPath(omsiDirectory.Trim());
                if (File.Exists(omsiDirectory))
                    omsiDirectory = Path.GetDirectoryName(omsiDirectory)!;
                if (!Directory.Exists(omsiDirectory))
                    throw new InvalidOperationException("Nastavená složka OMSI neexistuje.");
                // Ends the root with exactly one separator, so a prefix check against
                // "C:\Games\Sim\" cannot accept a sibling such as "C:\Games\Sim2\...".
                string rootPrefix = omsiDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                    + Path.DirectorySeparatorChar;

                // Gather current map humans first, then verify each path against the OMSI installation.
                // Existence checks stay here so a stale or bad catalog entry can never win over another
                // valid ordinary human merely because it is encountered first.
                HashSet<string> candidates = new(StringComparer.OrdinalIgnoreCase);
                // Each catalog entry's fstring is a raw map path; entries that fail normalization,
                // are retired twc_ variants or are either wheelchair model are skipped.
                foreach (var entry in omsi.Globals.Map.Humans.FList)
                {
                    if (TryNormalizeMapHumanPath(entry.fstring, omsiDirectory, rootPrefix, out string normalized)
                        && !IsRetiredGeneratedWheelchairVariantPath(normalized)
                        && !string.Equals(normalized, WheelchairHumanPath, StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(normalized, WheelchairChairHumanPath, StringComparison.OrdinalIgnoreCase))
                        candidates.Add(normalized);
                }

                // The HashSet has already removed case-insensitive duplicates; sorting gives a
                // fixed order for the same catalog, so only Random decides the pick.
                wheelchairRiderPathCache = candidates
                    .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                // The generation is stored only after a successful build. If an exception is
                // thrown earlier, the old cache and generation stay in place and the next call
                // tries the rebuild again.
                wheelchairRiderPathCacheGeneration = expectedGeneration;
            }

            // Never synthesize a fake rider path. When the current map catalog has no valid non-wheelchair
            // human, wheelchair recognition stays unavailable rather than creating a visible misclassification.
            if (wheelchairRiderPathCache.Length == 0)
                throw new InvalidOperationException("Aktuální mapa nemá žádný bezpečně použitelný běžný model cestujícího.");
            // Random.Shared.Next(n) returns 0..n-1; for example, with 3 cached paths the index is
            // 0, 1 or 2.
            return wheelchairRiderPathCache[Random.Shared.Next(wheelchairRiderPathCache.Length)];
        }

        /// <summary>
        /// Resolves the configured OMSI root by the same rules as the rider-path rebuild (trim,
        /// full path, file-to-directory, existence), but without caching. It throws
        /// InvalidOperationException when the setting is missing or the folder does not exist.
        /// </summary>
        private static string GetWheelchairOmsiRoot()
        {
            string omsiDirectory = AppPaths.LoadOmsiPath();
            if (string.IsNullOrWhiteSpace(omsiDirectory))
                throw new InvalidOperationException("Není nastavená složka OMSI.");
            omsiDirectory = Path.GetFullPath(omsiDirectory.Trim());
            if (File.Exists(omsiDirectory))
                omsiDirectory = Path.GetDirectoryName(omsiDirectory)!;
            if (!Directory.Exists(omsiDirectory))
                throw new InvalidOperationException("Nastavená složka OMSI neexistuje.");
            return omsiDirectory;
        }

        /// <summary>
        /// Reports whether an existing human's model file counts as an ordinary rider, using the
        /// same filters as the catalog scan. Any exception, including a missing OMSI folder from
        /// GetWheelchairOmsiRoot, gives false with an empty path.
        /// </summary>
        private static bool TryGetOrdinaryWheelchairRiderPath(OmsiHumanBeingInst human, out string humanPath)
        {
            humanPath = string.Empty;
            try
            {
                // A null FileName becomes empty, which normalization then rejects. Forward slashes
                // and leading backslashes are dropped here, before the rooted-path test in
                // normalization.
                string rawPath = (human.Human.FileName ?? string.Empty).Trim().Replace('/', '\\').TrimStart('\\');
                string omsiDirectory = GetWheelchairOmsiRoot();
                string rootPrefix = omsiDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                    + Path.DirectorySeparatorChar;
                if (!TryNormalizeMapHumanPath(rawPath, omsiDirectory, rootPrefix, out humanPath)
                    || IsRetiredGeneratedWheelchairVariantPath(humanPath)
                    || string.Equals(humanPath, WheelchairHumanPath, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(humanPath, WheelchairChairHumanPath, StringComparison.OrdinalIgnoreCase))
                {
                    humanPath = string.Empty;
                    return false;
                }
                return true;
            }
            catch
            {
                humanPath = string.Empty;
                return false;
            }
        }

        /// <summary>
        /// Matches by file name only, case-insensitively; for example "Humans\Pack\TWC_man.hum" is
        /// retired, while "Humans\twc_pack\man.hum" is not.
        /// </summary>
        private static bool IsRetiredGeneratedWheelchairVariantPath(string humanPath)
        {
            string fileName = Path.GetFileName(humanPath);
            return fileName.StartsWith("twc_", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Accepts only a relative path that starts with Humans\, ends with .hum, contains no "."
        /// or ".." segment, resolves inside the OMSI root and names an existing file. On success it
        /// returns the path rebuilt from trimmed, non-empty segments.
        /// </summary>
        private static bool TryNormalizeMapHumanPath(string value, string omsiDirectory, string rootPrefix, out string humanPath)
        {
            humanPath = string.Empty;
            // The rooted test runs on the raw value, before quotes are trimmed, so an absolute
            // path is rejected without any file-system access.
            if (string.IsNullOrWhiteSpace(value) || Path.IsPathRooted(value))
                return false;

            // For example, "\"Humans/Pack//man.hum\"" becomes "Humans\Pack\\man.hum" here and
            // later "Humans\Pack\man.hum" once the segments are rejoined.
            string normalized = value.Trim().Trim('"').Replace('/', '\\').TrimStart('\\');
            // Only relative Humans\*.hum paths are accepted.
            if (!normalized.StartsWith(@"Humans\", StringComparison.OrdinalIgnoreCase)
                || !normalized.EndsWith(".hum", StringComparison.OrdinalIgnoreCase))
                return false;

            string[] segments = normalized.Split('\\')
                .Select(segment => segment.Trim())
                .Where(segment => segment.Length > 0)
                .ToArray();
            // Rejecting dot segments keeps the rejoined relative path from climbing out of Humans;
            // the root-prefix check below also guards the resolved absolute path.
            if (segments.Length < 2 || segments.Any(segment => segment == "." || segment == ".."))
                return false;

            try
            {
                // GetFullPath or Combine can throw on malformed input; the catch turns that into a
                // plain rejection instead of failing the whole scan.
                string absolute = Path.GetFullPath(Path.Combine(omsiDirectory, normalized));
                if (!absolute.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase)
                    || !File.Exists(absolute))
                    return false;
            }
            catch
            {
                return false;
            }

            // The result drops empty segments and surrounding spaces, so callers compare and cache
            // one canonical spelling per file.
            humanPath = string.Join('\\', segments);
            return true;
        }

        /// <summary>
        /// Draws a cryptographically random 64-bit value and draws again while it is zero, so zero
        /// is never returned.
        /// </summary>
        private static ulong CreateWheelchairPairNonce()
        {
            Span<byte> bytes = stackalloc byte[sizeof(ulong)];
            ulong nonce;
            do
            {
                RandomNumberGenerator.Fill(bytes);
                nonce = BitConverter.ToUInt64(bytes);
            } while (nonce == 0);
            return nonce;
        }

        /// <summary>
        /// 32-bit counterpart of the pair nonce: cryptographically random and never zero.
        /// </summary>
        private static uint CreateWheelchairPresentationNonce()
        {
            Span<byte> bytes = stackalloc byte[sizeof(uint)];
            uint nonce;
            do
            {
                RandomNumberGenerator.Fill(bytes);
                nonce = BitConverter.ToUInt32(bytes);
            } while (nonce == 0);
            return nonce;
        }

        /// <summary>
        /// Always returns an already-faulted task with NotSupportedException; no passenger is
        /// created.
        /// </summary>
        private static Task<OmsiHumanBeingInst> RejectLegacyCompositeChairCreationAsync()
            => Task.FromException<OmsiHumanBeingInst>(new NotSupportedException(
                "The retired two-human wheelchair representation cannot create a chair passenger."));

        /// <summary>
        /// Looks for a wheelchair occupant on the given vehicle and binds it to a ride plan. It
        /// returns Adopted or Recovered with a filled result, NotFound only when the roster was
        /// complete and nothing matched, and TemporarilyUnavailable for every precondition failure,
        /// plan problem or exception. The vehicle generation and GPS route identity are captured
        /// first and checked again at the end, so a vehicle or route change during the scan
        /// downgrades success to TemporarilyUnavailable.
        /// </summary>
        internal WheelchairAdoptionScanResult TryFindOnboardWheelchair(
            OmsiRoadVehicleInst vehicle,
            out WheelchairSpawnResult result)
        {
            result = default;
            try
            {
                int expectedGeneration = Volatile.Read(ref activeVehicleGeneration);
                uint vehicleIdCode = vehicle.IDCode;
                // All of these must hold: a non-zero ID code, a readable object address, the
                // vehicle being the expected active one for this generation, valid scheduled-AI
                // info, and Schedule_Active_var above 0.5.
                if (vehicleIdCode == 0 || !TryGetObjectAddress(vehicle, out int vehicleAddress)
                    || !IsExpectedActiveVehicle(vehicle, vehicleIdCode, expectedGeneration)
                    || !vehicle.AI_Scheduled_Info_Valid || vehicle.Schedule_Active_var <= 0.5f)
                    return WheelchairAdoptionScanResult.TemporarilyUnavailable;
                // Any exception from here on, including from this support check, is caught below
                // and reported as TemporarilyUnavailable.
                var supportedProfile = EnsureWheelchairVehicleIsSupported(vehicle);
                if (!TryCaptureCurrentGpsHofRouteIdentity(vehicle, out GpsHofRouteIdentity runtimeRouteIdentity))
                    return WheelchairAdoptionScanResult.TemporarilyUnavailable;

                var located = FindOnboardWheelchair(
                    vehicle,
                    vehicleIdCode,
                    vehicleAddress,
                    out bool rosterIncomplete,
                    out var recognizedMechanism,
                    out var inspectedPlanData);
                if (located is null)
                {
                    // No adoptable human was located, but a composite mechanism was recognized
                    // from a plan. This branch may still recover that pair when its plan no longer
                    // matches the vehicle's current schedule.
                    if (recognizedMechanism is { } mechanism
                        && inspectedPlanData.OccupantMode == WheelchairOccupantMode.Composite)
                    {
                        var currentScheduleKey = new OmsiScheduleKey(
                            vehicle.AI_Scheduled_StartDay,
                            vehicle.AI_Scheduled_Line,
                            vehicle.AI_Scheduled_Tour,
                            vehicle.AI_Scheduled_TourEntry,
                            vehicle.AI_Scheduled_Trip);
                        // A mismatch in either the five-part schedule key or the route identity
                        // counts as a differing schedule.
                        bool scheduleDiffers = inspectedPlanData.ScheduleKey != currentScheduleKey ||
                                               inspectedPlanData.RouteIdentity != runtimeRouteIdentity;
                        bool visitIsComposite = IsWheelchairRidePlanExactOccupant(
                            inspectedPlanData,
                            mechanism.Human,
                            vehicle,
                            mechanism.OccupantMode,
                            mechanism.Chair,
                            mechanism.ChairIdCode,
                            mechanism.ChairHumanPath,
                            mechanism.RiderHumanPath,
                            mechanism.PairNonce);
                        if (scheduleDiffers && visitIsComposite)
                        {
                            // A valid two-human pair may already be on board while the schedule has moved on.
                            // Require the same semantic plan across scans for the grace period; an updated
                            // plan resets the timer.
                            if (!HasStableWheelchairSemanticMismatch(inspectedPlanData))
                                return WheelchairAdoptionScanResult.TemporarilyUnavailable;
                            // Recovery result built from the recognized pair and the inspected
                            // plan's stops, exits and schedule key rather than from the vehicle's
                            // current schedule.
                            result = new WheelchairSpawnResult(
                                mechanism.Human,
                                mechanism.HumanAddress,
                                mechanism.HumanIdCode,
                                false,
                                vehicle,
                                vehicleAddress,
                                vehicleIdCode,
                                expectedGeneration,
                                vehicle.AI_Scheduled_NextBusstopIDCode,
                                vehicle.AI_Scheduled_NextBusstopIndex,
                                inspectedPlanData.BoardingRouteStopIndex,
                                inspectedPlanData.RouteIdentity,
                                inspectedPlanData.ExitRouteStopIndex,
                                inspectedPlanData.ExitStopIndex,
                                inspectedPlanData.ExitStopName,
                                inspectedPlanData.ScheduleKey,
                                supportedProfile,
                                null,
                                mechanism.OccupantMode,
                                mechanism.RiderHumanPath,
                                mechanism.Chair,
                                mechanism.ChairAddress,
                                mechanism.ChairIdCode,
                                mechanism.ChairHumanIndex,
                                mechanism.ChairHumanPath,
                                mechanism.PairNonce,
                                false,
                                true,
                                false);
                            // Recovered only if the vehicle is still the expected one and its
                            // route identity equals the identity captured at the start of the
                            // scan.
                            return IsExpectedActiveVehicle(vehicle, vehicleIdCode, expectedGeneration)
                                && TryCaptureCurrentGpsHofRouteIdentity(vehicle, out var identityAfterRecover)
                                && identityAfterRecover == runtimeRouteIdentity
                                ? WheelchairAdoptionScanResult.Recovered
                                : WheelchairAdoptionScanResult.TemporarilyUnavailable;
                        }
                    }
                    // A partial/blank roster object is not evidence that no semantic passenger
                    // exists. Keep scanning.
                    return rosterIncomplete
                        ? WheelchairAdoptionScanResult.TemporarilyUnavailable
                        : WheelchairAdoptionScanResult.NotFound;
                }
                // The located occupant carries the mode, chair, pair nonce and path data used by
                // the lookups and results below.
                var found = located.Value;
                var human = found.Human;

                // Use OMSI's completed scheduling intent for this bus stop. Both exact and recovered
                // plans are schedule-bound, so a stale or mismatched plan cannot be adopted on a human
                // merely because its detection heuristics passed on the next visit.
                var scheduleKey = new OmsiScheduleKey(
                    vehicle.AI_Scheduled_StartDay,
                    vehicle.AI_Scheduled_Line,
                    vehicle.AI_Scheduled_Tour,
                    vehicle.AI_Scheduled_TourEntry,
                    vehicle.AI_Scheduled_Trip);
                // Next scheduled stop; it becomes the boarding stop when a fresh plan is created
                // below.
                int scheduledStop = vehicle.AI_Scheduled_NextBusstop;
                // Stored plans are keyed by the human's IDCode.
                var stored = wheelchairRidePlanStore.TryLoad(human.IDCode, out var storedPlan);
                // The stored plan counts only if it matches this exact occupant, including the
                // chair identity, both paths and the pair nonce.
                bool sameExactPlan = stored == WheelchairRidePlanLookupResult.Found
                    && IsWheelchairRidePlanExactOccupant(
                        storedPlan,
                        human,
                        vehicle,
                        found.OccupantMode,
                        found.Chair,
                        found.ChairIdCode,
                        found.ChairHumanPath,
                        found.RiderHumanPath,
                        found.PairNonce);
                // False whenever sameExactPlan is false; it flags an exact stored plan whose
                // schedule or route has since changed.
                bool exactScheduleDiffers = sameExactPlan &&
                    (storedPlan.ScheduleKey != scheduleKey ||
                     storedPlan.RouteIdentity != runtimeRouteIdentity);
                // The policy decides whether the stored plan is kept as it is. When it is kept,
                // the semantic-mismatch grace timer is reset, so a later mismatch must again stay
                // stable for a full grace period.
                bool preserveStoredCompositePlan = WheelchairCompositeSafetyPolicy.CanPreserveStoredPlanForOnboardAdoption(
                    stored == WheelchairRidePlanLookupResult.Found,
                    sameExactPlan,
                    true,
                    found.OccupantMode,
                    true,
                    exactScheduleDiffers);
                if (preserveStoredCompositePlan)
                    ResetWheelchairSemanticPlanGrace();

                // A preserved plan skips recovery; otherwise recovery may fill storedPlan from the
                // schedule key and occupant details.
                var lookup = preserveStoredCompositePlan
                    ? WheelchairRidePlanLookupResult.Found
                    : TryRecoverWheelchairRidePlan(
                        human,
                        vehicle,
                        scheduleKey,
                        out storedPlan,
                        found.OccupantMode,
                        found.Chair,
                        found.ChairIdCode,
                        found.ChairHumanIndex,
                        found.ChairHumanPath,
                        found.RiderHumanPath,
                        found.PairNonce);
                GpsHofRouteIdentity routeIdentity;
                int boarding;
                int exit;
                int exitStop;
                string exitName;
                // Defaults to the vehicle's current schedule key; only a found plan replaces it
                // with the key stored in that plan.
                var planScheduleKey = scheduleKey;
                switch (lookup)
                {
                case WheelchairRidePlanLookupResult.Found:
                    boarding = storedPlan.BoardingRouteStopIndex;
                    routeIdentity = storedPlan.RouteIdentity;
                    exit = storedPlan.ExitRouteStopIndex;
                    exitStop = storedPlan.ExitStopIndex;
                    exitName = storedPlan.ExitStopName;
                    planScheduleKey = storedPlan.ScheduleKey;
                    break;
                // Unreadable stored data is never overwritten: the scan waits instead of saving a
                // plan built from a temporary OMSI state.
                case WheelchairRidePlanLookupResult.Invalid:
                    // A corrupt stored plan cannot be read enough to know whether a
                    // passenger is missing. Never overwrite it from a temporary OMSI snapshot.
                    return WheelchairAdoptionScanResult.TemporarilyUnavailable;
                // Covers every other lookup outcome. It first tries a full new plan boarding at
                // scheduledStop, then an exit plan from the vehicle's current state that also
                // chooses the boarding stop. Both are saved; if neither works, nothing is saved.
                default:
                    if (TryCreateWheelchairRidePlan(
                        vehicle,
                        scheduledStop,
                        out routeIdentity,
                        out exit,
                        out exitStop,
                        out exitName))
                    {
                        // The new plan boards at the next scheduled stop the vehicle reported at
                        // the start of the scan.
                        boarding = scheduledStop;
                        SaveWheelchairRidePlan(
                            human,
                            vehicle,
                            scheduleKey,
                            routeIdentity,
                            boarding,
                            exit,
                            exitStop,
                            exitName,
                            found.OccupantMode,
                            found.ChairIdCode,
                            found.ChairHumanIndex,
                            found.ChairHumanPath,
                            found.RiderHumanPath,
                            found.PairNonce);
                    }
                    else if (TryCreateCurrentWheelchairExitPlan(
                        vehicle,
                        scheduledStop,
                        out boarding,
                        out routeIdentity,
                        out exit,
                        out exitStop,
                        out exitName))
                    {
                        // Bind the restored exit plan to the selected boarding stop and persist it,
                        // so a later scan can recover it.
                        SaveWheelchairRidePlan(
                            human,
                            vehicle,
                            scheduleKey,
                            routeIdentity,
                            boarding,
                            exit,
                            exitStop,
                            exitName,
                            found.OccupantMode,
                            found.ChairIdCode,
                            found.ChairHumanIndex,
                            found.ChairHumanPath,
                            found.RiderHumanPath,
                            found.PairNonce);
                    }
                    else
                    {
                        // No plan could be found, recovered or built; the result stays default and
                        // a later scan can try again.
                        return WheelchairAdoptionScanResult.TemporarilyUnavailable;
                    }
                    break;
                }

                // The last three flags are: true for Single or Composite occupants, the opposite
                // of that, and whether the stored plan was preserved unchanged.
                result = new WheelchairSpawnResult(
                    human,
                    found.HumanAddress,
                    human.IDCode,
                    true,
                    vehicle,
                    vehicleAddress,
                    vehicleIdCode,
                    expectedGeneration,
                    vehicle.AI_Scheduled_NextBusstopIDCode,
                    vehicle.AI_Scheduled_NextBusstopIndex,
                    boarding,
                    routeIdentity,
                    exit,
                    exitStop,
                    exitName,
                    planScheduleKey,
                    supportedProfile,
                    null,
                    found.OccupantMode,
                    found.RiderHumanPath,
                    found.Chair,
                    found.ChairAddress,
                    found.ChairIdCode,
                    found.ChairHumanIndex,
                    found.ChairHumanPath,
                    found.PairNonce,
                    found.OccupantMode is WheelchairOccupantMode.Single or WheelchairOccupantMode.Composite,
                    found.OccupantMode is not (WheelchairOccupantMode.Single or WheelchairOccupantMode.Composite),
                    preserveStoredCompositePlan);

                // Same final check as recovery: an adoption built while the vehicle or route
                // changed is reported as TemporarilyUnavailable.
                return IsExpectedActiveVehicle(vehicle, vehicleIdCode, expectedGeneration)
                    && TryCaptureCurrentGpsHofRouteIdentity(vehicle, out var identityAfterAdopt)
                    && identityAfterAdopt == runtimeRouteIdentity
                    ? WheelchairAdoptionScanResult.Adopted
                    : WheelchairAdoptionScanResult.TemporarilyUnavailable;
            }
            catch
            {
                // Needed because result may already have been assigned before the final checks
                // threw; callers never see a half-validated result.
                result = default;
                return WheelchairAdoptionScanResult.TemporarilyUnavailable;
            }
        }

        /// <summary>
        /// Returns true only after the same plan has been seen for at least
        /// WheelchairStalePlanGraceTicks within one vehicle generation. A first sighting, a changed
        /// plan or a new generation restarts the timer and returns false.
        /// </summary>
        private bool HasStableWheelchairSemanticMismatch(in WheelchairRidePlanData plan)
        {
            int generation = Volatile.Read(ref activeVehicleGeneration);
            WheelchairRidePlanData identity = plan with
            {
                // The capture time and a composite chair's roster index may change between scans
                // without the plan itself changing.
                CapturedAtUtc = default,
                ChairHumanIndex = plan.OccupantMode == WheelchairOccupantMode.Composite
                    ? -1
                    : plan.ChairHumanIndex
            };
            // The serialized JSON of the normalized copy serves as the plan's identity; it is
            // compared ordinally with the previously seen key.
            string key = Newtonsoft.Json.JsonConvert.SerializeObject(identity);
            long now = Stopwatch.GetTimestamp();
            // A zero first-seen stamp is treated as unset, so the timer starts now instead of
            // measuring from zero.
            if (wheelchairSemanticPlanGeneration != generation
                || !string.Equals(wheelchairSemanticPlanKey, key, StringComparison.Ordinal)
                || wheelchairSemanticPlanFirstSeenStamp == 0)
            {
                wheelchairSemanticPlanGeneration = generation;
                wheelchairSemanticPlanKey = key;
                wheelchairSemanticPlanFirstSeenStamp = now;
                return false;
            }
            // Stopwatch.GetTimestamp values are in Stopwatch ticks, so the grace constant must be
            // in the same units; for example, with a grace of G ticks, any scan at first-seen + G
            // or later returns true.
            return now - wheelchairSemanticPlanFirstSeenStamp >= WheelchairStalePlanGraceTicks;
        }
    }
}
