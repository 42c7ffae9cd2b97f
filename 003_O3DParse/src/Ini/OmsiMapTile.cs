namespace O3DParse.Ini;

/// <summary>
/// A map tile (.map). Its version decides which values its spline entries carry.
/// </summary>
[Serializable]
public class OmsiMapTile
{
    public VersionCommand? version;

    /// <summary>
    /// The [spline], [spline_h] and [splineAbschnitt] entries, read by OmsiSplineSerializer.
    /// </summary>
    public GenericSplineCommand[]? splines;
}

[OmsiIniCommand("version")]
public class VersionCommand
{
    public int version;

    [OmsiIniComments(false)]
    public string? comments;
}
