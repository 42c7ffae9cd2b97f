/*
 * Declares read-only contracts for a spline segment's geometry values and for its list of
 * profiles; ISplineInstance reaches the profile commands through its Profile property.
 */
namespace O3DParse;

public interface ISplineInstance
{
    public ISplineProfiles Profile { get; }
    public float Length { get; }
    public float Radius { get; }
    public float StartGrad { get; }
    public float EndGrad { get; }
    public float CantStart { get; }
    public float CantEnd { get; }
    public float SkewStart { get; }
    public float SkewEnd { get; }
    public bool UseDeltaHeight { get; }
    public float DeltaHeight { get; }
    public bool Mirror { get; }
    public float Width { get; }
}

public interface ISplineProfiles
{
    public IEnumerable<Ini.ProfileCommand> ProfileParts { get; }
}
