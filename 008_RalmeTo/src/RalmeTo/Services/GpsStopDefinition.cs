namespace RalmeTo.Services;

/// <summary>
/// One real mutable GPS stop/platform. AudioKey identifies the static WAVs.
/// Do not put dynamic route names here; live names continue to come from headsigns.
/// </summary>
internal sealed class GpsStopDefinition
{
    public int Sequence { get; set; }
    public string StopId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string AudioKey { get; set; } = string.Empty;
    public string Platform { get; set; } = string.Empty;
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public double? ApproachHeadingDegrees { get; set; }
    public double? TriggerRadiusMeters { get; set; }
    public double? HeadingToleranceDegrees { get; set; }
    public bool IsTerminal { get; set; }

    /// <summary>
    /// A shallow copy is enough while every member is a string, number, nullable number or bool. A
    /// mutable reference member would be shared between copies.
    /// </summary>
    internal GpsStopDefinition Clone()
    {
        return (GpsStopDefinition)MemberwiseClone();
    }
}
