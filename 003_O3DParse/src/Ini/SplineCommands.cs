using System.Numerics;
using O3DParse.Ini.Attributes;
using O3DParse.Ini.Parsing;
namespace O3DParse.Ini;

/// <summary>
/// And experimental command that creates invincible non-rendered objects at the specified
/// locations. May have interesting use cases like road markings or mirrors.
/// </summary>
[OmsiIniCommand("splinehelper")]
public class SplineHelperCommand
{
    /// <summary>
    /// Zero vector until set, and the three angles below default to 0.
    /// </summary>
    public Vector3 position;
    public float heading;
    public float pitch;
    public float cant;
    public string path = string.Empty;
    
    [OmsiIniComments(false)] 
    public string? comments = null;
}

/// <summary>
/// And experimental command that replaces the terrain's physical values with a model. May be useful
/// when creating pedestrian movement or bridges.
/// </summary>
[OmsiIniCommand("collision_mesh")]
public class CollisionMeshCommand
{
    /// <summary>
    /// Empty string when unset, never null.
    /// </summary>
    public string path = string.Empty;
    
    [OmsiIniComments(false)] 
    public string? comments = null;
}
