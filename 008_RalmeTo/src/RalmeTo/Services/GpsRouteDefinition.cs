namespace RalmeTo.Services;

/// <summary>
/// Versioned platform/route geometry used by the GPS_sbus geometry path.
/// Keep this as stop/route geometry, not a declared sequence table.
/// It can be validated and auto-generated from Speed Lab without changing
/// the existing runtime bridge semantics.
/// </summary>
internal sealed class GpsRouteDefinition
{
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// An instance created without a stored schema value gets CurrentSchemaVersion.
    /// </summary>
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;
    public string RouteKey { get; set; } = string.Empty;
    public bool IsDraft { get; set; }
    public double TriggerRadiusMeters { get; set; } = 28.0;
    public double HeadingToleranceDegrees { get; set; } = 30.0;
    public double AcquisitionRadiusMeters { get; set; } = 250.0;
    public double ExitMarginMeters { get; set; } = 15.0;
    public int RequiredInsideSamples { get; set; } = 2;
    public int LookaheadStops { get; set; } = 2;
    public List<GpsStopDefinition> Stops { get; set; } = new();

    /// <summary>
    /// Deep copy: each stop is cloned, so edits to the copy's stops never reach this instance. A
    /// null Stops list becomes an empty list in the copy rather than staying null.
    /// </summary>
    internal GpsRouteDefinition Clone()
    {
        return new GpsRouteDefinition
        {
            SchemaVersion = SchemaVersion,
            RouteKey = RouteKey,
            IsDraft = IsDraft,
            TriggerRadiusMeters = TriggerRadiusMeters,
            HeadingToleranceDegrees = HeadingToleranceDegrees,
            AcquisitionRadiusMeters = AcquisitionRadiusMeters,
            ExitMarginMeters = ExitMarginMeters,
            RequiredInsideSamples = RequiredInsideSamples,
            LookaheadStops = LookaheadStops,
            Stops = Stops?.ConvertAll(stop => stop.Clone())
                ?? new List<GpsStopDefinition>()
        };
    }
}
