using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using OmsiHook;

namespace OmsiBoardingBalancer;

/// <summary>
/// Small deterministic predicates for the cross-process OMSI memory binding
/// and the main-thread staging lifecycle. Keeping these decisions outside the
/// WinForms/OMSI worker makes the regression tests independent of
/// ReadProcessMemory and timer side effects.
/// </summary>
internal static class PassengerDoorStagingLifecyclePolicy
{
    /// <summary>
    /// True when either half is known: an address of at least 1000, or a code that is neither 0 nor
    /// uint.MaxValue. It is false only when both halves are unknown.
    /// </summary>
    public static bool HasAuthoritativeBinding(
        int address,
        uint code)
        => address >= 1000 ||
           code != 0 &&
           code != uint.MaxValue;

    /// <summary>
    /// This is stricter than BindingMatchesTarget because every half on both sides must be known
    /// and equal. An address of 999 or a code of 0 always fails. targetCode cannot be uint.MaxValue
    /// here, because it must equal a code already checked against that value.
    /// </summary>
    public static bool HasCompleteTargetBinding(
        int address,
        uint code,
        int targetAddress,
        uint targetCode)
        => address >= 1000 &&
           code != 0 &&
           code != uint.MaxValue &&
           targetAddress >= 1000 &&
           targetCode != 0 &&
           address == targetAddress &&
           code == targetCode;

    /// <summary>
    /// Either vehicle end is enough, but each end is held to the full both-halves rule.
    /// </summary>
    public static bool HasCompleteCurrentTrainBinding(
        int address,
        uint code,
        int frontAddress,
        uint frontCode,
        int rearAddress,
        uint rearCode)
        => HasCompleteTargetBinding(address, code, frontAddress, frontCode) ||
           HasCompleteTargetBinding(address, code, rearAddress, rearCode);

    /// <summary>
    /// Applies only to rows without a known address. The code may be unknown or equal the front
    /// code. The rear code counts only when it is non-zero.
    /// </summary>
    public static bool IsUnboundOrCurrentCodeHint(
        int address,
        uint code,
        uint frontCode,
        uint rearCode)
        => address < 1000 &&
           (code == 0 || code == uint.MaxValue ||
            code == frontCode || rearCode != 0 && code == rearCode);

    /// <summary>
    /// Produces the comparison key for route-name matching. Trims whitespace,
    /// applies compatibility Unicode normalization (identical rendering
    /// variants fold together), and collapses internal runs of whitespace,
    /// so display variants of the same stop compare equal.
    /// </summary>
    public static string NormalizeRouteStopName(string? value)
    {
        // Null, empty and whitespace-only input all map to the empty string, which
        // TargetMatchesDownstreamRoute never accepts as a match.
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        // FormKC folds compatibility forms, such as full-width letters or ligatures, before
        // whitespace is scanned.
        var source = value.Normalize(NormalizationForm.FormKC);
        var result = new StringBuilder(source.Length);
        var pendingSeparator = false;
        foreach (var @char in source)
        {
            // NUL counts as whitespace, so padding NULs disappear the same way spaces do.
            if (char.IsWhiteSpace(@char) || @char == '\0')
            {
                // The separator flag is set only once text exists, so leading whitespace is
                // dropped. The space is written only before the next visible character, so
                // trailing whitespace is dropped too. "  Main\0\t Street " becomes "Main Street".
                pendingSeparator = result.Length > 0;
                continue;
            }
            if (pendingSeparator)
            {
                result.Append(' ');
                pendingSeparator = false;
            }
            result.Append(@char);
        }
        return result.ToString();
    }

    /// <summary>
    /// True when the physical target's occupied station name is one of the
    /// downstream route stops.
    /// </summary>
    public static bool TargetMatchesDownstreamRoute(
        string? targetStation,
        IReadOnlyCollection<string> normalizedDownstreamStops)
    {
        // Only the target side is normalized here, so the stops collection must already hold
        // normalized names. The comparison is ordinal and ignores case.
        var normalized = NormalizeRouteStopName(targetStation);
        return normalized.Length > 0 &&
               normalizedDownstreamStops.Contains(
                   normalized,
                   StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A binding belongs to the physical station only when both the UDT-proxy
    /// address and the UDT type code match the target snapshot. A known address
    /// with a zero/invalid code is not a valid occupancy observation. Unknown
    /// bindings (invalid address and code) are rejected.
    /// </summary>
    public static bool BindingMatchesTarget(
        int address,
        uint code,
        int targetAddress,
        uint targetCode)
    {
        // 1000 is the lowest address treated as known, the same threshold the other binding checks
        // use.
        var hasKnownAddress =
            address >= 1000;
        var hasKnownCode = code != 0 && code != uint.MaxValue;

        // Only a known half is compared with the target; an unknown half neither proves nor vetoes
        // a match. For example, address 500 with code 7 matches any target whose code is 7,
        // whatever that target's address is.
        if (!hasKnownAddress && !hasKnownCode)
            return false;
        if (hasKnownAddress && address != targetAddress)
            return false;
        // A known code never matches a target whose code is 0.
        if (hasKnownCode && (targetCode == 0 || code != targetCode))
            return false;

        return true;
    }

    /// <summary>
    /// A passenger can be bound to the OMSI-side image of the selected train.
    /// In OMSI, front and rear vehicle camera inames may differ even when the
    /// UDT and its COD are shared. Accept either side of the train root without
    /// widening the admission pool. Known-but-incompatible bindings remain
    /// rejected by the unchanged address/code contract above.
    /// </summary>
    public static bool BindingMatchesCurrentTrain(
        int address,
        uint code,
        int frontAddress,
        uint frontCode,
        int rearAddress,
        uint rearCode)
        => BindingMatchesTarget(address, code, frontAddress, frontCode) ||
           rearAddress >= 1000 &&
           BindingMatchesTarget(address, code, rearAddress, rearCode);

    /// <summary>
    /// Unknown values collapse to 0 before comparing. So two different unknown reads count as the
    /// same observation, for example address 12 against 999, or code 0 against uint.MaxValue. A
    /// change from unknown to known counts as a different observation.
    /// </summary>
    public static bool IsSameBindingObservation(
        int originalAddress,
        uint originalCode,
        int currentAddress,
        uint currentCode)
    {
        var originalKnownAddress = originalAddress >= 1000
            ? originalAddress
            : 0;
        var currentKnownAddress = currentAddress >= 1000
            ? currentAddress
            : 0;
        var originalKnownCode =
            originalCode != 0 && originalCode != uint.MaxValue
                ? originalCode
                : 0u;
        var currentKnownCode =
            currentCode != 0 && currentCode != uint.MaxValue
                ? currentCode
                : 0u;
        return originalKnownAddress == currentKnownAddress &&
               originalKnownCode == currentKnownCode;
    }

    /// <summary>
    /// OMSI may reteach the same UDT address and type code onto a different
    /// scene passenger when a row is repurposed. The row index is therefore
    /// part of the remote-scene identity even when both binding values remain
    /// valid. Lifecycle guards must compare this complete value instead of
    /// accepting "unknown becomes known" as an in-place binding update.
    /// </summary>
    public static bool IsSameBindingObservation(
        int originalIndex,
        int originalAddress,
        uint originalCode,
        int currentIndex,
        int currentAddress,
        uint currentCode)
        => originalIndex == currentIndex &&
           IsSameBindingObservation(
               originalAddress,
               originalCode,
               currentAddress,
               currentCode);

    /// <summary>
    /// A human still approaching the platform.
    /// </summary>
    public static bool IsApproachSource(PassengerDoorStagingHumanPhase phase)
        => phase == PassengerDoorStagingHumanPhase.WalkingToStop ||
           phase == PassengerDoorStagingHumanPhase.WaitingForBus;

    /// <summary>
    /// Every distance must be finite. A candidate or prediction distance of zero disables early
    /// use. Both windows are inclusive, so a human exactly at the candidate distance still
    /// qualifies.
    /// </summary>
    public static bool CanUseFixedPlatformTargetEarly(
        bool stagingEnabled,
        bool stationMatchesScheduledNextStop,
        PassengerDoorStagingHumanPhase phase,
        float distanceToVehicleMeters,
        float candidateDistanceMeters,
        float scheduledStopDistanceMeters,
        float predictionDistanceMeters)
        => stagingEnabled &&
           stationMatchesScheduledNextStop &&
           IsApproachSource(phase) &&
           float.IsFinite(distanceToVehicleMeters) &&
           distanceToVehicleMeters >= 0f &&
           float.IsFinite(candidateDistanceMeters) &&
           candidateDistanceMeters > 0f &&
           distanceToVehicleMeters <= candidateDistanceMeters &&
           float.IsFinite(scheduledStopDistanceMeters) &&
           scheduledStopDistanceMeters >= 0f &&
           float.IsFinite(predictionDistanceMeters) &&
           predictionDistanceMeters > 0f &&
           scheduledStopDistanceMeters <= predictionDistanceMeters;

    /// <summary>
    /// Being at the station skips only the distance test; the alignment checks always apply.
    /// minimumAlignment must lie in [0, 1], and the dominant alignment must reach it: 0.9 passes
    /// against a minimum of 0.85.
    /// </summary>
    public static bool CanVerifyFixedPlatformAxis(
        bool atStation,
        float distanceMeters,
        float verificationDistanceMeters,
        float dominantAlignment,
        float minimumAlignment)
        => (atStation ||
            float.IsFinite(distanceMeters) &&
            distanceMeters >= 0f &&
            distanceMeters <= verificationDistanceMeters) &&
           float.IsFinite(dominantAlignment) &&
           float.IsFinite(minimumAlignment) &&
           minimumAlignment >= 0f &&
           minimumAlignment <= 1f &&
           dominantAlignment >= minimumAlignment;

    /// <summary>
    /// A passenger may stage for a stop only after its reread station identity
    /// proves that same stop. A known code also acts as a hard identity:
    /// a foreign station, including one sharing the numeric partition index,
    /// cannot enter the cohort. When OMSI has not projected the code yet, the
    /// exact numeric index remains the compatibility proof.
    /// </summary>
    public static bool MatchesScheduledStation(
        int passengerStationIndex,
        uint passengerStationCode,
        int nextStationIndex,
        uint nextStationCode,
        int currentStationIndex,
        bool atStation)
    {
        // When both codes are known they decide on their own. Different codes reject even if the
        // indexes agree, and equal codes accept without looking at the indexes.
        if (passengerStationCode != 0 && nextStationCode != 0)
        {
            return passengerStationCode == nextStationCode;
        }

        // A negative index means unknown and never matches, even when both sides are -1.
        if (passengerStationIndex >= 0 &&
            nextStationIndex >= 0 &&
            passengerStationIndex == nextStationIndex)
        {
            return true;
        }

        // At a stop, OMSI projects only the one current station. Do not compare
        // it with the SimpleRoute's following stop while doors are open.
        return atStation &&
               passengerStationIndex >= 0 &&
               passengerStationIndex == currentStationIndex;
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so WaitingForBus always qualifies, while WalkingToStop
    /// qualifies only with an authoritative anchor.
    /// </summary>
    public static bool CanBuildDoorTarget(
        PassengerDoorStagingHumanPhase phase,
        bool hasAuthoritativeStopAnchor)
        => phase == PassengerDoorStagingHumanPhase.WaitingForBus ||
           phase == PassengerDoorStagingHumanPhase.WalkingToStop &&
           hasAuthoritativeStopAnchor;

    /// <summary>
    /// The bus-index fallback applies to the two-node boarding queue, not to
    /// the bound pre-boarding tracks. Those tracks must retain the stop's
    /// origin/up/right coordinate contract and must not inherit a nearest-door
    /// assignment.
    /// </summary>
    public static bool CanUseBusIndexFallback(
        PassengerDoorStagingHumanPhase phase)
        => phase == PassengerDoorStagingHumanPhase.Boarding;

    /// <summary>
    /// Without an authoritative binding, any approaching human qualifies. With one, the human must
    /// also belong to the current train.
    /// </summary>
    public static bool CanStageWithBinding(
        PassengerDoorStagingHumanPhase phase,
        bool hasAuthoritativeBinding,
        bool boundToCurrentTrain)
        => !hasAuthoritativeBinding
            ? IsApproachSource(phase)
            : boundToCurrentTrain && IsApproachSource(phase);

    /// <summary>
    /// A cohort human which retains its UDT binding after release keeps the
    /// stop-specific curb target until the ordinary phase-1 decision moves
    /// them into the door boarding queue. The caller supplies
    /// <paramref name="targetMatrixCurrent"/> and
    /// <paramref name="boundToCurrentTrain"/> from a same-pass physical and
    /// binding revalidation, so a recycled scene row cannot retain authority
    /// from the previous passenger. The train root itself remains alive while
    /// OMSI swaps a passenger's vehicle-local camera row, so the binding is
    /// accepted on either train side. The newborn token itself is ownership
    /// enough: a previously bound human receives it only after the cohort
    /// selector follows the old STN/UDT release edge.
    /// </summary>
    public static bool ShouldMaintainBoundPreBoardingTarget(
        bool sameEpisode,
        bool identityCurrent,
        bool stationCurrent,
        bool targetMatrixCurrent,
        bool hasAuthoritativeBinding,
        bool boundToCurrentTrain,
        PassengerDoorStagingHumanPhase phase)
        => sameEpisode &&
           identityCurrent &&
           stationCurrent &&
           targetMatrixCurrent &&
           hasAuthoritativeBinding &&
           boundToCurrentTrain &&
           phase == PassengerDoorStagingHumanPhase.BoundPreBoarding;

    /// <summary>
    /// SIMDBL consumes GEOMETRY_POINTS by segment, not continuously.  A new
    /// target is therefore only writable while its owning bus has measurable
    /// longitudinal speed above OMSI's slow walk clamp.  The binding epoch
    /// is not a suitable restart point: a temporary standstill does not
    /// invalidate a valid cached binding.
    /// </summary>
    public static bool CanWriteBoundPreBoardingTarget(
        float localLongitudinalSpeedMetersPerSecond,
        float minimumSafeSpeedMetersPerSecond)
        => float.IsFinite(localLongitudinalSpeedMetersPerSecond) &&
           float.IsFinite(minimumSafeSpeedMetersPerSecond) &&
           minimumSafeSpeedMetersPerSecond > 3f &&
           MathF.Abs(localLongitudinalSpeedMetersPerSecond) >= minimumSafeSpeedMetersPerSecond;

    /// <summary>
    /// A bound pre-boarding passenger may be caught up only while staging is
    /// enabled, the station matches the active episode, the binding is known
    /// and belongs to the current train, and the bus is moving fast enough for
    /// a new target to be written.
    /// </summary>
    public static bool CanCatchUpBoundPreBoarding(
        bool stagingEnabled,
        bool stationMatchesActiveEpisode,
        PassengerDoorStagingHumanPhase phase,
        bool hasAuthoritativeBinding,
        bool boundToCurrentTrain,
        float localLongitudinalSpeedMetersPerSecond,
        float minimumSafeSpeedMetersPerSecond)
        => stagingEnabled &&
           stationMatchesActiveEpisode &&
           phase == PassengerDoorStagingHumanPhase.BoundPreBoarding &&
           hasAuthoritativeBinding &&
           boundToCurrentTrain &&
           CanWriteBoundPreBoardingTarget(
               localLongitudinalSpeedMetersPerSecond,
               minimumSafeSpeedMetersPerSecond);

    /// <summary>
    /// An open station still forms its boarding queue until the authored
    /// reopen tail has elapsed. Outside that door-opening window, the cohort
    /// may be taken only while the bus is already within its bound near-bay
    /// distance. Passengers outside the bay remain eligible for the normal
    /// SIMDBL advancement path.
    /// </summary>
    public static bool ShouldOpenEpisode(
        bool doorsOpen,
        bool atStation,
        float distanceMeters,
        float activationDistanceMeters,
        float openDoorCatchUpDistanceMeters,
        bool hasMatchingApproachCohort = false)
    {
        // A negative or non-finite distance never opens an episode. A limit that is zero or
        // non-finite blocks it as well.
        if (!float.IsFinite(distanceMeters) || distanceMeters < 0f)
        {
            return false;
        }

        if (!float.IsFinite(activationDistanceMeters) ||
            activationDistanceMeters <= 0f ||
            !float.IsFinite(openDoorCatchUpDistanceMeters) ||
            openDoorCatchUpDistanceMeters <= 0f)
        {
            return false;
        }

        // At the station the door state is ignored and only the activation distance applies.
        if (atStation)
        {
            return distanceMeters <= activationDistanceMeters;
        }

        // Away from the station, open doors widen the reach to the catch-up distance. A matching
        // approach cohort caps it back at the activation distance. With activation 30 and catch-up
        // 80, open doors at 60 m open an episode only when no such cohort exists.
        var catchUpDistanceMeters = doorsOpen
            ? openDoorCatchUpDistanceMeters
            : activationDistanceMeters;
        return distanceMeters <= catchUpDistanceMeters &&
               (!hasMatchingApproachCohort ||
                distanceMeters <= activationDistanceMeters);
    }

    /// <summary>
    /// A just-consumed bound passenger must also prove SIMDBL's independent
    /// entry threshold and still be inside the stop's valid near-bay distance
    /// before its UDT destination matrix is cleared. A distant cohort member
    /// therefore keeps its current track and normal ownership handoff until
    /// its original passenger entry is actually reached. Official OMSI doors
    /// may remain closed while the bus travels slowly through the stop because
    /// OpenDoorsSlow is set for the complete cycle. The speed guard rejects an
    /// impossible boarding synchronisation even when that authored flag is
    /// present. The legacy door/at-stop premise remains a permissive cache
    /// fallback.
    /// </summary>
    public static bool ShouldReleaseForBoarding(
        bool doorsOpen,
        bool atStation,
        float distanceMeters,
        float releaseDistanceMeters,
        float localLongitudinalSpeedMetersPerSecond,
        float releaseSpeedMetersPerSecond)
    {
        // The release distance must be positive and finite; otherwise distanceValid is false.
        var distanceValid =
            float.IsFinite(distanceMeters) && distanceMeters >= 0f &&
            float.IsFinite(releaseDistanceMeters) && releaseDistanceMeters > 0f &&
            distanceMeters <= releaseDistanceMeters;
        // Uses the same fixed threshold as ShouldApproachNearestDoor. An unreadable speed counts
        // the same as a slow one here.
        var cachedSpeedAddressIsInvalid =
            !float.IsFinite(localLongitudinalSpeedMetersPerSecond) ||
            MathF.Abs(localLongitudinalSpeedMetersPerSecond) <
                2.777778f;
        // At the station the distance is not checked at all, so even an unreadable distance
        // satisfies this half.
        var fallbackPhysicalState = doorsOpen && (atStation || distanceValid);
        var fallbackEligible =
            fallbackPhysicalState && cachedSpeedAddressIsInvalid;
        // This path ignores the door flags entirely: being within the release distance and below
        // releaseSpeed is enough. With a release distance of 20 and releaseSpeed of 1.5, closed
        // doors at 10 m and 1.0 m/s still release.
        var booleanDoorsAreStale =
            distanceValid &&
            float.IsFinite(localLongitudinalSpeedMetersPerSecond) &&
            float.IsFinite(releaseSpeedMetersPerSecond) &&
            releaseSpeedMetersPerSecond > 0f &&
            MathF.Abs(localLongitudinalSpeedMetersPerSecond) <
                releaseSpeedMetersPerSecond;
        // Either path releases. A readable speed at or above both 2.777778 and releaseSpeed fails
        // both paths.
        return fallbackEligible || booleanDoorsAreStale;
    }

    /// <summary>
    /// SIMDBL's independent entry function requires the sampled bus speed
    /// to remain below 2.777778 m/s, not merely that a queued rider is
    /// close. A command therefore belongs to a stationary approach, not to
    /// a mid-interval transition where OpenDoorsSlow may be true while the
    /// vehicle is still intentionally gliding. When the speed cannot be read,
    /// the door state decides.
    /// </summary>
    public static bool ShouldApproachNearestDoor(
        bool doorsOpen,
        float distanceMeters,
        float localLongitudinalSpeedMetersPerSecond)
        => distanceMeters is >= 0f and <=
               50f &&
           (!float.IsFinite(localLongitudinalSpeedMetersPerSecond)
                ? doorsOpen
                : MathF.Abs(localLongitudinalSpeedMetersPerSecond) <
                      2.777778f);

    /// <summary>
    /// A negative or non-finite target distance is an invalid remote read, not
    /// a position on a station object. Keep both the station-open and bay
    /// releases positive-distance gated.
    /// </summary>
    public static bool ShouldKeepEpisode(
        bool atStation,
        float distanceMeters,
        float abortDistanceMeters)
    {
        // A negative or non-finite distance ends the episode whatever the abort limit is. A
        // non-positive or non-finite abort limit also ends it.
        if (!float.IsFinite(distanceMeters) || distanceMeters < 0f)
        {
            return false;
        }

        return float.IsFinite(abortDistanceMeters) &&
               abortDistanceMeters > 0f &&
               distanceMeters <= abortDistanceMeters;
    }

    /// <summary>
    /// A released passenger may still carry the original doorway destination
    /// for one local phase publication. A same-account forward jump then
    /// changes both validation and target together: the unchanged phase-0/1
    /// branch admits the homogeneous stop bay, and the existing pre-boarding
    /// acquisition writes its curb-adjacent coordinate contract. Emergency
    /// drift, account switches and current foreign-train ownership remain
    /// outside this mutable target-contract allowance.
    /// </summary>
    public static bool ShouldMaintainReleasedTarget(
        bool sameEpisode,
        bool identityCurrent,
        bool stationCurrent,
        bool targetMatrixCurrent,
        bool hasForeignBusBinding,
        PassengerDoorStagingHumanPhase phase)
        => sameEpisode &&
           identityCurrent &&
           stationCurrent &&
           targetMatrixCurrent &&
           !hasForeignBusBinding &&
           phase == PassengerDoorStagingHumanPhase.WaitingForBus;

    /// <summary>
    /// assignedEntry must index into the target's entries. With 4 entries, 0 to 3 pass; a count of
    /// 0 always fails.
    /// </summary>
    public static bool CanPrepareAssignedDoorForRelease(
        bool sameEpisode,
        bool identityCurrent,
        bool targetStillOwned,
        bool riderEligibilityProven,
        bool bindingObservationCompatible,
        bool targetVehicleCurrent,
        PassengerDoorStagingHumanPhase phase,
        int assignedEntry,
        int targetEntryCount)
        => sameEpisode &&
           identityCurrent &&
           targetStillOwned &&
           riderEligibilityProven &&
           bindingObservationCompatible &&
           targetVehicleCurrent &&
           phase == PassengerDoorStagingHumanPhase.ManagedHold &&
           assignedEntry >= 0 &&
           assignedEntry < targetEntryCount;

    /// <summary>
    /// Applies only while doors are closed and the phase is WaitingForBus. Within that, either lost
    /// ownership or an unreached stage point triggers reacquisition.
    /// </summary>
    public static bool ShouldReacquireActiveTarget(
        bool doorsOpenForBoarding,
        bool targetStillOwned,
        bool hasReachedStagePoint,
        PassengerDoorStagingHumanPhase phase)
        => !doorsOpenForBoarding &&
           (!targetStillOwned || !hasReachedStagePoint) &&
           phase == PassengerDoorStagingHumanPhase.WaitingForBus;

    /// <summary>
    /// A still-claimed assignment that has not yet proven its global two-axis
    /// landmark needs a current destination snapshot on the next running
    /// frame. Mirror the normal re-acquisition shape: this is the orthogonal
    /// axis-verification authority, not either derived geometry scale. Keep
    /// it closed-door WaitingForBus only. Once verified, this refresh stops.
    /// </summary>
    public static bool ShouldReacquireForAxisVerification(
        bool axisVerified,
        bool doorsOpenForBoarding,
        bool targetStillOwned,
        PassengerDoorStagingHumanPhase phase)
        => !axisVerified &&
           !doorsOpenForBoarding &&
           targetStillOwned &&
           phase == PassengerDoorStagingHumanPhase.WaitingForBus;

    /// <summary>
    /// Account IDs are recycled only after <c>PeopleCount</c> returns below
    /// their high-water mark. A differing pointer is therefore not a new human
    /// after a valid OMSI-side instance id has been captured: two queued rows
    /// may simply have exchanged accounts. Prefer that immutable identity when
    /// both sides have one; otherwise retain the historical pointer check.
    /// </summary>
    public static bool IsSameAssignmentIdentity(
        int previousPointerSlot,
        uint previousInstanceIdCode,
        int currentPointerSlot,
        uint currentInstanceIdCode)
        => previousInstanceIdCode != 0 && currentInstanceIdCode != 0
            ? previousInstanceIdCode == currentInstanceIdCode
            : previousPointerSlot == currentPointerSlot;
}
