/*
 * Turns a stream of GPS observations into stop announcements for one ordered route, reporting when
 * a stop is first acquired, arrived at and departed from. A route is validated, cloned and sorted
 * by stop sequence; progress then belongs to an identity made of a vehicle generation and a
 * normalized route key, and a new identity discards all progress. Evaluate either acquires the
 * nearest usable stop, counts consecutive samples inside an arrival radius to declare an arrival,
 * or, once arrived, collects receding-distance evidence until it declares a departure and advances
 * the cursor. Manual methods move the same cursor, flags and sequence sets, and most of them need
 * an identity already started by Evaluate, TryBeginTripAtFirstStop or TryResumeStop.
 */
using System;
using System.Collections.Generic;

namespace RalmeTo.Services
{
    internal sealed class GpsAnnouncementController
    {
        /// <summary>
        /// Mean Earth radius, used by HaversineMeters and so by every distance in this class.
        /// </summary>
        private const double EarthRadiusMeters = 6371008.8;
        /// <summary>
        /// Interval assumed for the first accepted sample and by CanConfirmCurrentStopArrival,
        /// which has no previous timestamp.
        /// </summary>
        private const double DefaultSampleIntervalSeconds = 1.0;
        /// <summary>
        /// Measured sample gaps are clamped to this range, so a long gap cannot inflate the
        /// speed-based arrival radius or the plausible step.
        /// </summary>
        private const double MinimumSampleIntervalSeconds = 0.2;
        private const double MaximumSampleIntervalSeconds = 1.25;
        private const double MinimumArrivalLeadMeters = 20.0;
        /// <summary>
        /// Extra seconds added to the time the vehicle needs to stay inside, widening the arrival
        /// radius at speed.
        /// </summary>
        private const double StopRefreshLatencySeconds = 0.45;
        private const double MinimumDepartureDistanceMeters = 20.0;
        /// <summary>
        /// Smallest growth in distance between two samples that counts as moving away from the
        /// stop.
        /// </summary>
        private const double MinimumRecedingStepMeters = 0.75;
        /// <summary>
        /// Largest shrink in distance between samples that is still treated as jitter rather than a
        /// real approach.
        /// </summary>
        private const double MaximumStableApproachMeters = 0.5;
        private const double MinimumDepartureSpeedKph = 1.0;
        /// <summary>
        /// Fixed slack added to the speed-based limit on how far one departure step may plausibly
        /// move.
        /// </summary>
        private const double DeparturePlausibilityAllowanceMeters = 5.0;
        /// <summary>
        /// Kept sorted by Sequence, so array position is the stop index used by the cursor and all
        /// public index arguments.
        /// </summary>
        private GpsStopDefinition[] stops = Array.Empty<GpsStopDefinition>();
        /// <summary>
        /// Keyed by stop Sequence, not index; an arrival whose sequence is already here is not
        /// announced again.
        /// </summary>
        private readonly HashSet<int> arrivedSequences = new HashSet<int>();
        /// <summary>
        /// A stop whose sequence is here is skipped by Acquire and FindInsideCandidate and is not
        /// announced as departed twice.
        /// </summary>
        private readonly HashSet<int> departedSequences = new HashSet<int>();
        private GpsRouteDefinition route;
        /// <summary>
        /// -1 means no identity has started; any observation with a different generation starts a
        /// fresh one.
        /// </summary>
        private int activeGeneration = -1;
        private string activeRouteKey = string.Empty;
        /// <summary>
        /// Index of the stop being approached or waited at; -1 before acquisition and after the
        /// route completes.
        /// </summary>
        private int cursor = -1;
        /// <summary>
        /// Stop index whose consecutive inside samples are being counted, with insideSamples
        /// holding the count.
        /// </summary>
        private int insideCandidate = -1;
        private int insideSamples;
        /// <summary>
        /// Consecutive receding samples beyond the exit distance; two of them trigger a departure.
        /// </summary>
        private int outsideSamples;
        /// <summary>
        /// True after an arrival at the cursor stop, while Evaluate looks only for the departure
        /// from it.
        /// </summary>
        private bool waitingForExit;
        /// <summary>
        /// Set when the terminal stop is departed; Evaluate then returns None until the identity or
        /// selection changes.
        /// </summary>
        private bool routeCompleted;
        /// <summary>
        /// While set with the cursor at stop 0, Evaluate declares no GPS arrival there and
        /// CanConfirmCurrentStopArrival refuses.
        /// </summary>
        private bool firstStopLock;
        /// <summary>
        /// Marks an arrival that was restored or set manually, so no closest distance exists and
        /// departure uses the trigger-radius rule instead.
        /// </summary>
        private bool resumedArrivalWithoutClosestEvidence;
        /// <summary>
        /// Smallest distance seen since arrival; the normal exit threshold is this plus the route's
        /// exit margin.
        /// </summary>
        private double closestDistanceSinceArrival = double.PositiveInfinity;
        /// <summary>
        /// Distance of the previous exit-tracking sample, NaN when there is none, used to compute
        /// each step.
        /// </summary>
        private double previousExitDistance = double.NaN;
        /// <summary>
        /// Timestamp of the last accepted sample; the default value means none, and later samples
        /// must be strictly newer.
        /// </summary>
        private DateTimeOffset lastCapturedAt;

        /// <summary>
        /// -1 when no stop is acquired or the route is complete.
        /// </summary>
        internal int CurrentStopIndex { get { return this.cursor; } }
        internal GpsStopDefinition CurrentStop
        {
            get { return this.cursor >= 0 && this.cursor < this.stops.Length ? this.stops[this.cursor] : null; }
        }

        /// <summary>
        /// Installs a validated, sorted copy of the route and discards all progress, including the
        /// identity.
        /// </summary>
        internal bool TrySetRoute(GpsRouteDefinition definition, out string error)
        {
            if (!TryPrepareRoute(definition, out GpsRouteDefinition prepared, out error)) return false;

            this.route = prepared;
            this.stops = prepared.Stops.ToArray();
            Reset();
            return true;
        }

        /// <summary>
        /// Swaps in an edited route without losing progress, but only when the route key matches
        /// case-insensitively and every stop keeps its sequence and identity in the same order.
        /// Recorded distances were measured against the old definition, so inside and outside
        /// evidence is dropped, and a pending departure falls back to the resumed trigger-radius
        /// rule.
        /// </summary>
        internal bool TryReplaceRoutePreservingState(GpsRouteDefinition definition, out string error)
        {
            if (!TryPrepareRoute(definition, out GpsRouteDefinition prepared, out error)) return false;
            // Validation runs first, so an invalid definition reports its own errors even when no
            // route is active.
            if (this.route == null)
            {
                error = "No active GPS route can be updated.";
                return false;
            }
            if (!string.Equals(this.route.RouteKey, prepared.RouteKey, StringComparison.OrdinalIgnoreCase) ||
                this.stops.Length != prepared.Stops.Count)
            {
                error = "The GPS route structure changed.";
                return false;
            }
            for (int index = 0; index < this.stops.Length; index++)
            {
                if (!HasSameStopIdentity(this.stops[index], prepared.Stops[index]))
                {
                    error = $"GPS stop {index + 1} changed identity or order.";
                    return false;
                }
            }

            this.route = prepared;
            this.stops = prepared.Stops.ToArray();
            this.ResetInsideEvidence();
            this.outsideSamples = 0;
            if (this.waitingForExit)
            {
                this.resumedArrivalWithoutClosestEvidence = true;
                this.closestDistanceSinceArrival = double.PositiveInfinity;
                this.previousExitDistance = double.NaN;
            }
            else
            {
                this.ResetExitEvidence();
            }
            error = null;
            return true;
        }

        /// <summary>
        /// Throwing form of TrySetRoute; a null error message becomes a generic one.
        /// </summary>
        internal void SetRoute(GpsRouteDefinition definition)
        {
            if (!this.TrySetRoute(definition, out string error))
            {
                throw new ArgumentException(error ?? "Invalid GPS route.", nameof(definition));
            }
        }

        /// <summary>
        /// With no route, each Evaluate call resets and returns None until a route is set again.
        /// </summary>
        internal void ClearRoute()
        {
            this.route = null;
            this.stops = Array.Empty<GpsStopDefinition>();
            this.Reset();
        }

        /// <summary>
        /// Clears identity and every progress field but keeps the route and stops.
        /// </summary>
        internal void Reset()
        {
            this.activeGeneration = -1;
            this.activeRouteKey = string.Empty;
            this.cursor = -1;
            this.insideCandidate = -1;
            this.insideSamples = 0;
            this.outsideSamples = 0;
            this.waitingForExit = false;
            this.routeCompleted = false;
            this.firstStopLock = false;
            this.ResetExitEvidence();
            this.lastCapturedAt = default(DateTimeOffset);
            this.arrivedSequences.Clear();
            this.departedSequences.Clear();
        }

        /// <summary>
        /// Starts a new identity already positioned at stop 0 with the first-stop lock set, so
        /// Acquire is skipped and no GPS arrival at stop 0 will be announced.
        /// </summary>
        internal bool TryBeginTripAtFirstStop(int vehicleGeneration, string routeKey)
        {
            if (this.route == null || this.stops.Length == 0 || vehicleGeneration < 0 ||
                !GpsAnnouncementStore.TryNormalizeRouteKey(routeKey, out string normalized) ||
                !string.Equals(this.route.RouteKey, normalized, StringComparison.OrdinalIgnoreCase)) return false;

            this.BeginIdentity(vehicleGeneration, normalized);
            this.cursor = 0;
            this.firstStopLock = true;
            return true;
        }

        /// <summary>
        /// Starts a new identity at a saved stop. BeginIdentity clears both sequence sets, so
        /// earlier stops are not marked; with alreadyArrived the stop counts as arrived and
        /// departure uses the resumed rule.
        /// </summary>
        internal bool TryResumeStop(int vehicleGeneration, string routeKey, int stopIndex, bool alreadyArrived)
        {
            if (this.route == null || vehicleGeneration < 0 || stopIndex < 0 || stopIndex >= this.stops.Length ||
                !GpsAnnouncementStore.TryNormalizeRouteKey(routeKey, out string normalized) ||
                !string.Equals(this.route.RouteKey, normalized, StringComparison.OrdinalIgnoreCase)) return false;

            this.BeginIdentity(vehicleGeneration, normalized);
            this.cursor = stopIndex;
            this.waitingForExit = alreadyArrived;
            if (alreadyArrived)
            {
                this.arrivedSequences.Add(this.stops[stopIndex].Sequence);
                this.resumedArrivalWithoutClosestEvidence = true;
            }
            return true;
        }

        /// <summary>
        /// Needs the identity to be active already. Arrival and departure marks are removed for the
        /// chosen stop and every later one so they can be announced again, while earlier stops keep
        /// their marks.
        /// </summary>
        internal bool TrySelectStopManually(int vehicleGeneration, string routeKey, int stopIndex)
        {
            if (this.route == null || vehicleGeneration < 0 || stopIndex < 0 || stopIndex >= this.stops.Length ||
                this.activeGeneration != vehicleGeneration ||
                !GpsAnnouncementStore.TryNormalizeRouteKey(routeKey, out string normalized) ||
                !string.Equals(this.route.RouteKey, normalized, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(this.activeRouteKey, normalized, StringComparison.OrdinalIgnoreCase)) return false;

            for (int index = stopIndex; index < this.stops.Length; index++)
            {
                this.arrivedSequences.Remove(this.stops[index].Sequence);
                this.departedSequences.Remove(this.stops[index].Sequence);
            }
            this.cursor = stopIndex;
            this.waitingForExit = false;
            this.routeCompleted = false;
            this.firstStopLock = stopIndex == 0;
            this.ResetInsideEvidence();
            this.outsideSamples = 0;
            this.ResetExitEvidence();
            this.lastCapturedAt = default(DateTimeOffset);
            return true;
        }

        /// <summary>
        /// Only the stop under the cursor can be arrived at manually. It is marked arrived, any
        /// departed mark is removed, and departure tracking starts in resumed mode because no GPS
        /// closest distance exists.
        /// </summary>
        internal bool TryArriveCurrentStopManually(int vehicleGeneration, string routeKey, int stopIndex, out bool isTerminal)
        {
            isTerminal = false;
            if (!MatchesActiveStopIdentity(vehicleGeneration, routeKey, stopIndex)) return false;
            GpsStopDefinition stop = this.stops[stopIndex];
            this.cursor = stopIndex;
            this.waitingForExit = true;
            this.routeCompleted = false;
            this.firstStopLock = false;
            this.departedSequences.Remove(stop.Sequence);
            this.arrivedSequences.Add(stop.Sequence);
            this.ResetInsideEvidence();
            this.outsideSamples = 0;
            this.resumedArrivalWithoutClosestEvidence = true;
            this.closestDistanceSinceArrival = double.PositiveInfinity;
            this.previousExitDistance = double.NaN;
            this.lastCapturedAt = default(DateTimeOffset);
            isTerminal = this.IsTerminal(stopIndex, stop);
            return true;
        }

        internal bool CanConfirmCurrentStopArrival(GpsVehicleCapture capture, int stopIndex)
        {
            return this.CanConfirmCurrentStopArrival(capture.ToObservation(), stopIndex);
        }

        /// <summary>
        /// Read-only check that a sample would count as inside the current stop: no first-stop
        /// lock, matching identity, valid position and speed, distance within the arrival radius at
        /// the default 1 s interval, and a compatible heading.
        /// </summary>
        internal bool CanConfirmCurrentStopArrival(GpsObservation observation, int stopIndex)
        {
            if (this.firstStopLock || !this.MatchesActiveStopIdentity(
                    observation.VehicleGeneration, observation.RouteKey, stopIndex) ||
                !IsValidCoordinate(observation.Latitude, observation.Longitude) ||
                !double.IsFinite(observation.SpeedKph) || observation.SpeedKph < 0.0) return false;
            GpsStopDefinition stop = this.stops[stopIndex];
            double distance = HaversineMeters(observation.Latitude, observation.Longitude,
                stop.Latitude, stop.Longitude);
            double? headingDelta = HeadingDelta(observation.HeadingDegrees,
                stop.ApproachHeadingDegrees);
            return distance <= this.ResolveArrivalRadius(
                       stop, observation.SpeedKph, DefaultSampleIntervalSeconds) &&
                   this.IsHeadingCompatible(observation, stop, headingDelta);
        }

        /// <summary>
        /// Only advances to the immediately following index, so the last stop cannot be departed
        /// this way. Both marks are set so neither event is announced later by GPS.
        /// </summary>
        internal bool TryDepartCurrentStopManually(int vehicleGeneration, string routeKey, int currentStopIndex, int nextStopIndex)
        {
            if (!this.MatchesActiveStopIdentity(vehicleGeneration, routeKey, currentStopIndex) ||
                nextStopIndex != currentStopIndex + 1 || nextStopIndex >= this.stops.Length) return false;
            GpsStopDefinition current = this.stops[currentStopIndex];
            this.arrivedSequences.Add(current.Sequence);
            this.departedSequences.Add(current.Sequence);
            this.cursor = nextStopIndex;
            this.waitingForExit = false;
            this.routeCompleted = false;
            this.firstStopLock = false;
            this.ResetInsideEvidence();
            this.outsideSamples = 0;
            this.ResetExitEvidence();
            this.lastCapturedAt = default(DateTimeOffset);
            return true;
        }

        internal GpsAnnouncementDecision Evaluate(GpsVehicleCapture capture)
        {
            return this.Evaluate(capture.ToObservation());
        }

        /// <summary>
        /// Main per-sample step; returns Acquired, Arrived, Departed, or a None decision that still
        /// carries the current stop and distance for display.
        /// </summary>
        internal GpsAnnouncementDecision Evaluate(GpsObservation observation)
        {
            // A missing route or a key that does not match the installed route discards all
            // progress, not just this sample.
            if (this.route == null || this.stops.Length == 0 || observation.VehicleGeneration < 0 ||
                !GpsAnnouncementStore.TryNormalizeRouteKey(observation.RouteKey, out string normalized) ||
                !string.Equals(this.route.RouteKey, normalized, StringComparison.OrdinalIgnoreCase))
            {
                this.Reset();
                return GpsAnnouncementDecision.None;
            }
            // A new vehicle generation or route key starts over at acquisition.
            if (this.activeGeneration != observation.VehicleGeneration ||
                !string.Equals(this.activeRouteKey, normalized, StringComparison.OrdinalIgnoreCase))
            {
                this.BeginIdentity(observation.VehicleGeneration, normalized);
            }

            // Invalid, undated or non-increasing samples change no cursor, but break every
            // consecutive-sample run and the step baseline, so evidence cannot span a bad sample.
            if (!IsValidCoordinate(observation.Latitude, observation.Longitude) ||
                !double.IsFinite(observation.SpeedKph) || observation.SpeedKph < 0.0 ||
                observation.CapturedAt == default(DateTimeOffset) ||
                (this.lastCapturedAt != default(DateTimeOffset) &&
                 observation.CapturedAt <= this.lastCapturedAt))
            {
                this.ResetInsideEvidence();
                this.outsideSamples = 0;
                this.previousExitDistance = double.NaN;
                return this.CurrentDecision();
            }

            // Computed before lastCapturedAt moves, since it measures the gap to the previous
            // accepted sample.
            double sampleInterval = this.ResolveSampleInterval(observation.CapturedAt);
            this.lastCapturedAt = observation.CapturedAt;
            if (this.routeCompleted) return GpsAnnouncementDecision.None;
            if (this.cursor < 0) return this.Acquire(observation, sampleInterval);

            GpsStopDefinition currentStop = this.stops[this.cursor];
            double currentDistance = HaversineMeters(observation.Latitude, observation.Longitude,
                currentStop.Latitude, currentStop.Longitude);
            double? currentHeadingDelta = HeadingDelta(observation.HeadingDegrees,
                currentStop.ApproachHeadingDegrees);

            if (this.waitingForExit)
            {
                double previousDistance = this.previousExitDistance;
                // NaN when there is no baseline; NaN comparisons are false, so a missing step
                // never counts as receding through the step tests.
                double stepDistance = double.IsFinite(previousDistance)
                    ? currentDistance - previousDistance
                    : double.NaN;
                bool vehicleCrossedStopPlane = IsBeyondStopAlongVehicleHeading(
                    observation, currentStop, currentDistance);
                // Resumed mode uses max(20 m, trigger radius) as the exit distance, e.g. 35 m for
                // a 35 m radius, and needs two consecutive receding samples: no approach over 0.5
                // m, plus either crossing the stop plane or a step of at least 0.75 m.
                if (this.resumedArrivalWithoutClosestEvidence)
                {
                    double resumedMinimumExitDistance = Math.Max(
                        MinimumDepartureDistanceMeters,
                        this.ResolveTriggerRadius(currentStop));
                    bool resumedBeyondMinimum = currentDistance >= resumedMinimumExitDistance;
                    bool resumedReceding = (!double.IsFinite(previousDistance) ||
                                            stepDistance >= -MaximumStableApproachMeters) &&
                                           (vehicleCrossedStopPlane ||
                                            stepDistance >= MinimumRecedingStepMeters);
                    this.previousExitDistance = currentDistance;

                    if (resumedBeyondMinimum)
                    {
                        this.outsideSamples = resumedReceding ? this.outsideSamples + 1 : 0;
                        if (this.outsideSamples >= 2) return this.DepartCurrentStop(currentStop, currentDistance, currentHeadingDelta);
                    }
                    else
                    {
                        // Provider latency can make a restored stop-time distance overly
                        // optimistic. Once movement clearly rebases the stop, resume
                        // ordinary closest-distance departure tracking.
                        this.resumedArrivalWithoutClosestEvidence = false;
                        // Seeding the closest distance here makes the normal rule below measure
                        // the exit from this rebased position.
                        this.closestDistanceSinceArrival = currentDistance;
                        this.outsideSamples = 0;
                    }
                    return this.TrackingDecision(currentStop, this.cursor, currentDistance, currentHeadingDelta);
                }

                // A new minimum means the vehicle is still approaching, so any outside run is
                // discarded.
                if (!double.IsFinite(this.closestDistanceSinceArrival) ||
                    currentDistance < this.closestDistanceSinceArrival)
                {
                    this.closestDistanceSinceArrival = currentDistance;
                    this.outsideSamples = 0;
                }

                // Example: closest 4 m with a 10 m exit margin gives max(20, 14) = 20 m.
                double minimumExitDistance = Math.Max(
                    MinimumDepartureDistanceMeters,
                    this.closestDistanceSinceArrival + this.route.ExitMarginMeters);
                bool beyondMinimum = currentDistance >= minimumExitDistance;
                // Twice the distance covered at the current speed plus 5 m; at 36 km/h and 1 s
                // that is 10 × 1 × 2 + 5 = 25 m, and longer steps are treated as jumps.
                double maximumPlausibleStep = observation.SpeedKph / 3.6 *
                    sampleInterval * 2.0 + DeparturePlausibilityAllowanceMeters;
                // A single sample beyond the exit distance, moving at least 1 km/h and receding by
                // a plausible step, departs at once.
                bool stableMovingExit = beyondMinimum &&
                    observation.SpeedKph >= MinimumDepartureSpeedKph &&
                    double.IsFinite(stepDistance) &&
                    stepDistance >= MinimumRecedingStepMeters &&
                    stepDistance <= maximumPlausibleStep;
                this.previousExitDistance = currentDistance;
                if (stableMovingExit) return this.DepartCurrentStop(
                    currentStop, currentDistance, currentHeadingDelta);

                if (beyondMinimum)
                {
                    // Otherwise two consecutive receding samples are needed; once a run has
                    // started, the sample only has to avoid approaching by more than 0.5 m.
                    bool receding = (!double.IsFinite(previousDistance) ||
                                     stepDistance >= -MaximumStableApproachMeters) &&
                                    (this.outsideSamples > 0 || vehicleCrossedStopPlane ||
                                     stepDistance >= MinimumRecedingStepMeters);
                    this.outsideSamples = receding ? this.outsideSamples + 1 : 0;
                    if (this.outsideSamples >= 2) return this.DepartCurrentStop(
                        currentStop, currentDistance, currentHeadingDelta);
                }
                else this.outsideSamples = 0;
                return this.TrackingDecision(currentStop, this.cursor, currentDistance, currentHeadingDelta);
            }

            // With the first-stop lock, arrival at stop 0 is never detected, and the lock is left
            // in place.
            if (this.firstStopLock && this.cursor == 0)
            {
                this.ResetInsideEvidence();
                return this.TrackingDecision(currentStop, this.cursor, currentDistance, currentHeadingDelta);
            }

            // May return a stop ahead of the cursor, which lets arrivals skip stops.
            int candidate = this.FindInsideCandidate(observation, sampleInterval,
                out double candidateDistance, out double? candidateHeadingDelta);
            if (candidate < 0)
            {
                this.ResetInsideEvidence();
                return this.TrackingDecision(currentStop, this.cursor, currentDistance, currentHeadingDelta);
            }

            // A different candidate restarts the count at 1, so all required samples must point at
            // the same stop.
            if (this.insideCandidate != candidate)
            {
                this.insideCandidate = candidate;
                this.insideSamples = 1;
            }
            else this.insideSamples++;
            // Example: with RequiredInsideSamples 2 the arrival fires on the second consecutive
            // sample for the same stop.
            if (this.insideSamples < this.route.RequiredInsideSamples) return this.TrackingDecision(
                currentStop, this.cursor, currentDistance, currentHeadingDelta);

            // Jumping to a lookahead candidate leaves the skipped stops unmarked in both sets.
            this.cursor = candidate;
            GpsStopDefinition arrivedStop = this.stops[this.cursor];
            if (this.cursor == 0) this.firstStopLock = false;
            this.ResetInsideEvidence();
            this.waitingForExit = true;
            this.resumedArrivalWithoutClosestEvidence = false;
            this.outsideSamples = 0;
            // The arrival distance seeds both the closest distance and the step baseline for the
            // exit rules.
            this.closestDistanceSinceArrival = candidateDistance;
            this.previousExitDistance = candidateDistance;
            bool terminal = this.IsTerminal(this.cursor, arrivedStop);
            // A repeat arrival still switches to exit tracking but is reported as a None decision
            // instead of a second announcement.
            if (!this.arrivedSequences.Add(arrivedStop.Sequence))
            {
                return this.TrackingDecision(arrivedStop, this.cursor, candidateDistance, candidateHeadingDelta);
            }
            return new GpsAnnouncementDecision(GpsAnnouncementDecisionType.Arrived, arrivedStop,
                this.cursor, this.cursor, terminal, candidateDistance, candidateHeadingDelta);
        }

        /// <summary>
        /// Great-circle distance in meters by the haversine formula; the clamp keeps rounding from
        /// pushing the value outside the range that Asin accepts. Example: 0.001° of latitude gives
        /// about 111.2 m.
        /// </summary>
        internal static double HaversineMeters(double latitude1, double longitude1, double latitude2, double longitude2)
        {
            double deltaLatitude = DegreesToRadians(latitude2 - latitude1);
            double deltaLongitude = DegreesToRadians(longitude2 - longitude1);
            double startLatitude = DegreesToRadians(latitude1);
            double endLatitude = DegreesToRadians(latitude2);
            double sinLatitude = Math.Sin(deltaLatitude / 2.0);
            double sinLongitude = Math.Sin(deltaLongitude / 2.0);
            double value = sinLatitude * sinLatitude +
                Math.Cos(startLatitude) * Math.Cos(endLatitude) * sinLongitude * sinLongitude;
            value = Math.Clamp(value, 0.0, 1.0);
            return 2.0 * EarthRadiusMeters * Math.Asin(Math.Sqrt(value));
        }

        /// <summary>
        /// Smallest angle between two headings, from 0 to 180; 350° and 10° give min(340, 20) = 20.
        /// </summary>
        internal static double NormalizeAngularDelta(double firstDegrees, double secondDegrees)
        {
            double delta = Math.Abs(NormalizeDegrees(firstDegrees) - NormalizeDegrees(secondDegrees));
            return Math.Min(delta, 360.0 - delta);
        }

        /// <summary>
        /// Picks the nearest stop within the acquisition radius that is not departed and has a
        /// compatible heading; on equal distances the lower index wins because equal distances are
        /// skipped. A stop already arrived but not departed goes straight to exit tracking, and a
        /// first sample already inside the arrival radius counts as one inside sample.
        /// </summary>
        private GpsAnnouncementDecision Acquire(GpsObservation observation, double sampleIntervalSeconds)
        {
            int bestIndex = -1;
            double bestDistance = double.MaxValue;
            double? bestHeadingDelta = null;
            for (int index = 0; index < this.stops.Length; index++)
            {
                GpsStopDefinition stop = this.stops[index];
                if (this.departedSequences.Contains(stop.Sequence)) continue;
                double? headingDelta = HeadingDelta(observation.HeadingDegrees, stop.ApproachHeadingDegrees);
                if (!this.IsHeadingCompatible(observation, stop, headingDelta)) continue;
                double distance = HaversineMeters(observation.Latitude, observation.Longitude, stop.Latitude, stop.Longitude);
                if (distance > this.route.AcquisitionRadiusMeters || distance >= bestDistance) continue;
                bestIndex = index;
                bestDistance = distance;
                bestHeadingDelta = headingDelta;
            }
            if (bestIndex < 0) return GpsAnnouncementDecision.None;
            this.cursor = bestIndex;
            this.firstStopLock = this.cursor == 0;
            this.waitingForExit = this.arrivedSequences.Contains(this.stops[this.cursor].Sequence) &&
                                  !this.departedSequences.Contains(this.stops[this.cursor].Sequence);
            this.outsideSamples = 0;
            this.ResetInsideEvidence();
            if (!this.waitingForExit && bestDistance <= this.ResolveArrivalRadius(
                    this.stops[this.cursor], observation.SpeedKph, sampleIntervalSeconds))
            {
                this.insideCandidate = this.cursor;
                this.insideSamples = 1;
            }
            return new GpsAnnouncementDecision(GpsAnnouncementDecisionType.Acquired,
                this.stops[this.cursor], this.cursor, this.cursor,
                this.IsTerminal(this.cursor, this.stops[this.cursor]), bestDistance, bestHeadingDelta);
        }

        /// <summary>
        /// Scans from the cursor up to LookaheadStops further, capped at the last stop, and returns
        /// the first match in index order rather than the nearest. Example: cursor 3, lookahead 2,
        /// 10 stops scans 3 to 5.
        /// </summary>
        private int FindInsideCandidate(GpsObservation observation, double sampleIntervalSeconds,
            out double distanceMeters, out double? headingDeltaDegrees)
        {
            distanceMeters = double.NaN;
            headingDeltaDegrees = null;
            int maximum = this.firstStopLock ? this.cursor :
                Math.Min(this.stops.Length - 1, this.cursor + this.route.LookaheadStops);
            for (int index = this.cursor; index <= maximum; index++)
            {
                GpsStopDefinition stop = this.stops[index];
                if (this.departedSequences.Contains(stop.Sequence)) continue;
                double distance = HaversineMeters(observation.Latitude, observation.Longitude, stop.Latitude, stop.Longitude);
                if (distance > this.ResolveArrivalRadius(stop, observation.SpeedKph, sampleIntervalSeconds)) continue;
                double? headingDelta = HeadingDelta(observation.HeadingDegrees, stop.ApproachHeadingDegrees);
                if (!this.IsHeadingCompatible(observation, stop, headingDelta))
                {
                    // When the current stop needs an approach heading but the vehicle has none,
                    // the scan stops here, so a later stop cannot win merely because its heading
                    // check passes.
                    if (index == this.cursor && stop.ApproachHeadingDegrees.HasValue &&
                        !HasFiniteVehicleHeading(observation))
                    {
                        distanceMeters = distance;
                        return -1;
                    }
                    continue;
                }
                distanceMeters = distance;
                headingDeltaDegrees = headingDelta;
                return index;
            }
            return -1;
        }

        /// <summary>
        /// Marks the stop departed and moves the cursor to the next index, or ends the route after
        /// the terminal stop. A repeat departure only returns a None decision, with exit tracking
        /// already cleared.
        /// </summary>
        private GpsAnnouncementDecision DepartCurrentStop(GpsStopDefinition stop, double distance, double? headingDelta)
        {
            int previousIndex = this.cursor;
            bool terminal = this.IsTerminal(previousIndex, stop);
            this.waitingForExit = false;
            this.outsideSamples = 0;
            this.ResetExitEvidence();
            this.ResetInsideEvidence();
            if (!this.departedSequences.Add(stop.Sequence))
            {
                return this.TrackingDecision(stop, previousIndex, distance, headingDelta);
            }
            if (terminal)
            {
                this.cursor = -1;
                this.routeCompleted = true;
            }
            else
            {
                this.cursor = previousIndex + 1;
                if (this.cursor >= this.stops.Length)
                {
                    this.cursor = -1;
                    this.routeCompleted = true;
                }
            }
            return new GpsAnnouncementDecision(GpsAnnouncementDecisionType.Departed,
                stop, previousIndex, this.cursor, terminal, distance, headingDelta);
        }

        /// <summary>
        /// Used for rejected samples, so the distance is NaN and the heading delta is null.
        /// </summary>
        private GpsAnnouncementDecision CurrentDecision()
        {
            return this.cursor >= 0 && this.cursor < this.stops.Length
                ? this.TrackingDecision(this.stops[this.cursor], this.cursor, double.NaN, null)
                : GpsAnnouncementDecision.None;
        }

        /// <summary>
        /// Decision of type None reporting the given stop index alongside the current cursor, which
        /// can differ after a repeat departure.
        /// </summary>
        private GpsAnnouncementDecision TrackingDecision(GpsStopDefinition stop, int stopIndex,
            double distance, double? headingDelta)
        {
            return new GpsAnnouncementDecision(GpsAnnouncementDecisionType.None, stop,
                stopIndex, this.cursor, this.IsTerminal(stopIndex, stop), distance, headingDelta);
        }

        /// <summary>
        /// Stops without an approach heading accept any vehicle heading; otherwise a finite vehicle
        /// heading within the stop's tolerance, or the route's when the stop has none, is required.
        /// </summary>
        private bool IsHeadingCompatible(GpsObservation observation, GpsStopDefinition stop, double? headingDelta)
        {
            return !stop.ApproachHeadingDegrees.HasValue ||
                   (observation.HeadingDegrees.HasValue &&
                    double.IsFinite(observation.HeadingDegrees.Value) &&
                    stop.ApproachHeadingDegrees.HasValue &&
                    double.IsFinite(stop.ApproachHeadingDegrees.Value) &&
                    headingDelta.HasValue &&
                    headingDelta.Value <= this.ResolveHeadingTolerance(stop));
        }

        private static double? HeadingDelta(double? vehicleHeading, double? stopHeading)
        {
            if (!vehicleHeading.HasValue || !double.IsFinite(vehicleHeading.Value) ||
                !stopHeading.HasValue || !double.IsFinite(stopHeading.Value)) return null;
            return NormalizeAngularDelta(vehicleHeading.Value, stopHeading.Value);
        }

        private static bool HasFiniteVehicleHeading(GpsObservation observation)
        {
            return observation.HeadingDegrees.HasValue && double.IsFinite(observation.HeadingDegrees.Value);
        }

        /// <summary>
        /// A stop's own trigger radius overrides the route default.
        /// </summary>
        private double ResolveTriggerRadius(GpsStopDefinition stop)
            => stop.TriggerRadiusMeters ?? this.route.TriggerRadiusMeters;

        /// <summary>
        /// Radius grows with speed so the required inside samples fit before the vehicle passes.
        /// Example: 2 samples at 1 s plus 0.45 s is 2.45 s; at 36 km/h the lead is 20 + 10 × 2.45 =
        /// 44.5 m, which beats a 30 m trigger radius and is then capped by the acquisition radius.
        /// </summary>
        private double ResolveArrivalRadius(GpsStopDefinition stop, double speedKph, double sampleIntervalSeconds)
        {
            double requiredSeconds = Math.Max(1, this.route.RequiredInsideSamples) *
                sampleIntervalSeconds + StopRefreshLatencySeconds;
            double speedMetersPerSecond = speedKph / 3.6;
            double dynamicLead = MinimumArrivalLeadMeters + speedMetersPerSecond * requiredSeconds;
            double configured = this.ResolveTriggerRadius(stop);
            return Math.Min(this.route.AcquisitionRadiusMeters, Math.Max(configured, dynamicLead));
        }

        private double ResolveHeadingTolerance(GpsStopDefinition stop)
            => stop.HeadingToleranceDegrees ?? this.route.HeadingToleranceDegrees;

        /// <summary>
        /// The last index is terminal even when the flag is not set.
        /// </summary>
        private bool IsTerminal(int index, GpsStopDefinition stop) => stop.IsTerminal || index == this.stops.Length - 1;
        /// <summary>
        /// True only for the stop under the cursor, with the active generation and a route key
        /// matching both the installed route and the active identity.
        /// </summary>
        private bool MatchesActiveStopIdentity(int vehicleGeneration, string routeKey, int stopIndex)
        {
            return this.route != null && vehicleGeneration >= 0 && stopIndex >= 0 &&
                   stopIndex < this.stops.Length && this.cursor == stopIndex &&
                   this.activeGeneration == vehicleGeneration &&
                   GpsAnnouncementStore.TryNormalizeRouteKey(routeKey, out string normalized) &&
                   string.Equals(this.route.RouteKey, normalized, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(this.activeRouteKey, normalized, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Same clearing as Reset but records the new identity; both sequence sets are emptied, so
        /// announcements start over.
        /// </summary>
        private void BeginIdentity(int generation, string routeKey)
        {
            this.activeGeneration = generation;
            this.activeRouteKey = routeKey;
            this.cursor = -1;
            this.insideCandidate = -1;
            this.insideSamples = 0;
            this.outsideSamples = 0;
            this.waitingForExit = false;
            this.routeCompleted = false;
            this.firstStopLock = false;
            this.ResetExitEvidence();
            this.lastCapturedAt = default(DateTimeOffset);
            this.arrivedSequences.Clear();
            this.departedSequences.Clear();
        }

        private void ResetInsideEvidence()
        {
            this.insideCandidate = -1;
            this.insideSamples = 0;
        }

        private void ResetExitEvidence()
        {
            this.resumedArrivalWithoutClosestEvidence = false;
            this.closestDistanceSinceArrival = double.PositiveInfinity;
            this.previousExitDistance = double.NaN;
        }

        /// <summary>
        /// Example: a 3 s gap is treated as 1.25 s and a 0.1 s gap as 0.2 s.
        /// </summary>
        private double ResolveSampleInterval(DateTimeOffset capturedAt)
        {
            if (this.lastCapturedAt == default(DateTimeOffset)) return DefaultSampleIntervalSeconds;
            return Math.Clamp((capturedAt - this.lastCapturedAt).TotalSeconds,
                MinimumSampleIntervalSeconds, MaximumSampleIntervalSeconds);
        }

        private static bool IsValidCoordinate(double latitude, double longitude)
        {
            return double.IsFinite(latitude) && double.IsFinite(longitude) &&
                   latitude >= -90.0 && latitude <= 90.0 && longitude >= -180.0 && longitude <= 180.0;
        }

        /// <summary>
        /// Works on a clone of the definition, trims the key, sorts stops by Sequence and rewrites
        /// the terminal flags so only the last sorted stop has one.
        /// </summary>
        private static bool TryPrepareRoute(GpsRouteDefinition definition, out GpsRouteDefinition prepared, out string error)
        {
            prepared = null;
            var validationErrors = GpsAnnouncementStore.Validate(definition);
            if (validationErrors.Count != 0 || definition == null)
            {
                error = string.Join(Environment.NewLine, validationErrors);
                return false;
            }
            prepared = definition.Clone();
            prepared.IsDraft = false;
            prepared.RouteKey = prepared.RouteKey.Trim();
            prepared.Stops.Sort((left, right) => left.Sequence.CompareTo(right.Sequence));
            for (int index = 0; index < prepared.Stops.Count; index++)
            {
                prepared.Stops[index].IsTerminal = index == prepared.Stops.Count - 1;
            }
            error = null;
            return true;
        }

        /// <summary>
        /// Sequences must match; if either stop has a stop id, only the trimmed, case-insensitive
        /// ids are compared, otherwise name and platform both must match.
        /// </summary>
        private static bool HasSameStopIdentity(GpsStopDefinition current, GpsStopDefinition replacement)
        {
            if (current.Sequence != replacement.Sequence) return false;
            string currentId = current.StopId?.Trim() ?? string.Empty;
            string replacementId = replacement.StopId?.Trim() ?? string.Empty;
            if (currentId.Length != 0 || replacementId.Length != 0)
                return string.Equals(currentId, replacementId, StringComparison.OrdinalIgnoreCase);
            return string.Equals(current.Name?.Trim(), replacement.Name?.Trim(), StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(current.Platform?.Trim(), replacement.Platform?.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        private static double DegreesToRadians(double degrees) => degrees * (Math.PI / 180.0);

        /// <summary>
        /// The vehicle has passed the stop when the bearing from stop to vehicle lies within 90° of
        /// its heading, meaning it is driving away. Under 1 m the bearing is unstable, so this
        /// reports false.
        /// </summary>
        private static bool IsBeyondStopAlongVehicleHeading(GpsObservation observation, GpsStopDefinition stop, double distanceMeters)
        {
            if (distanceMeters < 1.0 ||
                !observation.HeadingDegrees.HasValue ||
                !double.IsFinite(observation.HeadingDegrees.Value))
            {
                return false;
            }
            double bearing = InitialBearingDegrees(stop.Latitude, stop.Longitude,
                observation.Latitude, observation.Longitude);
            double headingDelta = NormalizeAngularDelta(observation.HeadingDegrees.Value, bearing);
            return headingDelta <= 90.0;
        }

        /// <summary>
        /// Forward azimuth from the first point to the second, normalized to 0 up to 360 degrees.
        /// </summary>
        private static double InitialBearingDegrees(double latitude1, double longitude1, double latitude2, double longitude2)
        {
            double startLatitude = DegreesToRadians(latitude1);
            double endLatitude = DegreesToRadians(latitude2);
            double deltaLongitude = DegreesToRadians(longitude2 - longitude1);
            double y = Math.Sin(deltaLongitude) * Math.Cos(endLatitude);
            double x = Math.Cos(startLatitude) * Math.Sin(endLatitude) -
                       Math.Sin(startLatitude) * Math.Cos(endLatitude) * Math.Cos(deltaLongitude);
            return NormalizeDegrees(Math.Atan2(y, x) * 180.0 / Math.PI);
        }

        private static double NormalizeDegrees(double degrees)
        {
            // The C# remainder keeps the sign of its operand, so -30 becomes 330 through the
            // correction below.
            double normalized = degrees % 360.0;
            return normalized < 0.0 ? normalized + 360.0 : normalized;
        }
    }
}
