using OmsiHook;
using System;
using System.Collections.Generic;

namespace OmsiSmartPreference;

internal static partial class Program
{
    private sealed partial class TrafficLightController
    {
        /// <summary>
        /// Record structs give value equality, so these can serve as dictionary or set keys.
        /// </summary>
        private readonly record struct PathGroupKey(int TileIndex, int PathGroupIndex);
        private readonly record struct PathGroupNightState(int Ampel, byte PlatzTest);
        private readonly record struct AmpelNightState(float ActPhase, byte BlockingPhase);

        private sealed record ActiveSignalTarget(
            AmpelGroupKey Group,
            CachedSignal Signal,
            SignalAspect Aspect,
            string TargetKey);

#if false // Repeat of GroupTimeCandidate (Program.AmpelPhases.cs), left out of the build.
        private readonly partial struct GroupTimeCandidate : IEquatable<GroupTimeCandidate>
        {
            public override bool Equals(object? obj)
            {
                return obj is GroupTimeCandidate other && Equals(other);
            }

            public bool Equals(GroupTimeCandidate other)
            {
                // Default float comparison uses float.Equals, so two NaN values count as equal
                // here, unlike the == operator.
                return EqualityComparer<float>.Default.Equals(lx, other.lx) &&
                       EqualityComparer<float>.Default.Equals(ly, other.ly) &&
                       EqualityComparer<SignalAspect>.Default.Equals(lz, other.lz) &&
                       EqualityComparer<int>.Default.Equals(ma, other.ma);
            }

            public void Deconstruct(out float GroupTime, out float Duration, out SignalAspect Aspect, out int Priority)
            {
                GroupTime = this.GroupTime;
                Duration = this.Duration;
                Aspect = this.Aspect;
                Priority = this.Priority;
            }
        }
#endif

        private readonly record struct PhaseInfo(int Index, SignalAspect Aspect, float Duration);

        private sealed class GreenHoldState
        {
            public GreenHoldState(long startedAtMs)
            {
                StartedAtMs = startedAtMs;
            }

            public long StartedAtMs { get; }

            /// <summary>
            /// Mutable, while StartedAtMs stays fixed from construction.
            /// </summary>
            public bool LimitLogged { get; set; }
        }
    }

    private sealed class CachedSignal
    {
        private readonly HashSet<int> ampelAddresses = new();
        private readonly HashSet<int> trafficLightIndexes = new();
        private readonly HashSet<int> parentPathIndexes = new();
        private readonly HashSet<int> pathGroupIndexes = new();
        private readonly List<OmsiPathSegment> segments = new();

        public CachedSignal(
            string key,
            int tileIndex,
            int groupIndex,
            uint parentId,
            int parentPathIndex,
            int pathGroupIndex,
            int trafficLightIndex,
            OmsiPathSegment segment,
            int ampelAddress,
            string name,
            string nameKey)
        {
            Key = key;
            TileIndex = tileIndex;
            GroupIndex = groupIndex;
            ParentId = parentId;
            Name = name;
            NameKey = nameKey;
            // Routes the first segment through AddSegment, so it is filtered the same way as
            // segments merged in later.
            AddSegment(segment, ampelAddress, groupIndex, parentPathIndex, pathGroupIndex, trafficLightIndex);
        }

        public string Key { get; }

        public int TileIndex { get; }

        public int GroupIndex { get; }

        public uint ParentId { get; }

        public string Name { get; }

        public string NameKey { get; }

        public IReadOnlyList<OmsiPathSegment> Segments => segments;

        /// <summary>
        /// Stays -1 until an index within the crossing is assigned. The local and fallback matches
        /// compare against it directly.
        /// </summary>
        public int CrossingLocalIndex { get; set; } = -1;

        public string TrafficLightIndexesText => Program.FormatIndexSet(trafficLightIndexes);

        public string ParentPathIndexesText => Program.FormatIndexSet(parentPathIndexes);

        public string PathGroupIndexesText => Program.FormatIndexSet(pathGroupIndexes);

        /// <summary>
        /// Indexes below zero and address 0 are not recorded. A null or IsNull segment is not
        /// stored, but its indexes and address still are.
        /// </summary>
        public void AddSegment(OmsiPathSegment segment, int address, int groupIndex, int parentPathIndex, int pathGroupIndex, int trafficLightIndex)
        {
            if (segment != null && !segment.IsNull)
            {
                segments.Add(segment);
            }

            if (address != 0)
            {
                ampelAddresses.Add(address);
            }

            if (trafficLightIndex >= 0)
            {
                trafficLightIndexes.Add(trafficLightIndex);
            }

            // groupIndex and pathGroupIndex both land in pathGroupIndexes, so the exact match
            // finds either one.
            if (groupIndex >= 0)
            {
                pathGroupIndexes.Add(groupIndex);
            }

            if (parentPathIndex >= 0)
            {
                parentPathIndexes.Add(parentPathIndex);
            }

            if (pathGroupIndex >= 0)
            {
                pathGroupIndexes.Add(pathGroupIndex);
            }
        }

        /// <summary>
        /// Address 0 never matches, even though the set cannot hold it anyway.
        /// </summary>
        public bool Matches(int ampelAddress)
        {
            return ampelAddress != 0 && ampelAddresses.Contains(ampelAddress);
        }

        /// <summary>
        /// A merged signal carries several parent-path and path-group indexes, so any of them
        /// counts as an exact group match on the same crossing.
        /// </summary>
        public bool MatchesCrossingGroupExact(uint crossingId, int groupIndex)
        {
            return ParentId == crossingId &&
                   (GroupIndex == groupIndex ||
                    parentPathIndexes.Contains(groupIndex) ||
                    pathGroupIndexes.Contains(groupIndex));
        }

        /// <summary>
        /// Accepts the signal's crossing-local index or the one just below, so group 3 matches
        /// local index 3 or 2, while group 0 matches only 0.
        /// </summary>
        public bool MatchesCrossingGroupFallback(uint crossingId, int groupIndex)
        {
            return ParentId == crossingId &&
                   (CrossingLocalIndex == groupIndex ||
                    (groupIndex > 0 && CrossingLocalIndex == groupIndex - 1));
        }

        public bool MatchesCrossingTrafficLight(uint crossingId, int trafficLightIndex)
        {
            return ParentId == crossingId && trafficLightIndexes.Contains(trafficLightIndex);
        }

        public bool MatchesCrossingLocal(uint crossingId, int localIndex)
        {
            return ParentId == crossingId && CrossingLocalIndex == localIndex;
        }
    }

    private sealed class BusPreferenceState
    {
        public OmsiRoadVehicleInst? Vehicle { get; set; }

        public int VehicleAddress { get; set; }

        public uint VehicleIdCode { get; set; }

        public string? ActiveIntersectionId { get; set; }

        public string? ActiveBoxKey { get; set; }

        public Movement ActiveMovement { get; set; }

        public string? LastIntersectionId { get; set; }

        public long LastLineReadMs { get; set; }

        public int LastDelaySeconds { get; set; }

        public long LastDelayReadMs { get; set; }

        public long LastSeenMs { get; set; }

        public long RegisteredAtMs { get; set; }

        public bool PassageDetected { get; set; }

        public long PassageDetectedAtMs { get; set; }

        /// <summary>
        /// An empty or whitespace-only label falls back to the given text.
        /// </summary>
        public string DisplayLabel(string fallback)
        {
            return string.IsNullOrWhiteSpace(LastLabel) ? fallback : LastLabel;
        }

        public string LastLabel { get; set; } = "";

        public string LastLine { get; set; } = "";

        /// <summary>
        /// Stays NaN until a distance is set. Any comparison with NaN is false, so checks on it
        /// will not pass before then.
        /// </summary>
        public double LastBoxDistance { get; set; } = double.NaN;

        public double ClosestBoxDistance { get; set; } = double.NaN;
    }

#if false // Other version of PreferenceBox (Program.BoxTypes.cs), left out of the build.
    /// <summary>
    /// Record equality compares the HashSet members by reference, not by their contents.
    /// </summary>
    private sealed record PreferenceBox(
        string Key,
        uint IntersectionId,
        int Index,
        string Text,
        string DisplayText,
        string Value,
        OmsiComplMapObjInst Marker,
        WorldPoint WorldPosition,
        double Radius,
        double Diameter,
        HashSet<string> Lines,
        HashSet<string> Stops,
        HashSet<string> Ziels,
        float XLoad,
        float YLoad,
        float ZLoad,
        float XUnload,
        float YUnload,
        float ZUnload,
        float Status,
        BoxOutputVariables OutputVariables,
        BoxSignalRules SignalRules);
#endif
}
