using System.Numerics;

namespace O3DParse.Ini;

/// <summary>
/// Defines the total length of the Spline from zero to its end in meters. The spline is built from zero to this point.
/// </summary>
[OmsiIniCommand("length")]
public class LengthCommand
{
    /// <summary>
    /// A float defining how long in meters the spline should be.
    /// </summary>
    public float length;

    /// <summary>
    /// Comments
    /// </summary>
    [OmsiIniComments(false)]
    public string? comments;
}


/// <summary>
/// Defines the texture (actually the name of the material) of the Spline.
/// </summary>
[OmsiIniCommand("texture")]
public class TextureCommand
{
    /// <summary>
    /// The path to the texture that the spline should call (most likely use).
    /// </summary>
    public string path = string.Empty;

    //
    // Inline option modifiers
    //

    /// <summary>
    /// Applies scaleTexByLength to the texture
    /// </summary>
    public ScaleTexByLengthCommand? scaleTexByLength;

    /// <summary>
    /// Applies patchwork_chain to the texture to use patchworking on the build spline
    /// </summary>
    public PatchworkChainCommand? patchworkChain;

    /// <summary>
    /// Comments
    /// </summary>
    [OmsiIniComments(false)]
    public string? comments;
}

/// <summary>
/// Has no values; its presence as a non-null field on TextureCommand is the whole setting.
/// </summary>
[OmsiIniCommand("scaleTexByLength")]
public class ScaleTexByLengthCommand
{
    /// <summary>
    /// Comments
    /// </summary>
    [OmsiIniComments(false)]
    public string? comments;
}

/// <summary>
/// transitions, weights and invertable are kept as unparsed strings, so their format is not checked
/// here.
/// </summary>
[OmsiIniCommand("patchwork_chain")]
public class PatchworkChainCommand
{
    /// <summary>
    /// The length of the patchwork chain in meters
    /// </summary>
    public float length;

    /// <summary>
    /// Mandatory. Transitions from a given texture index to another
    /// </summary>
    public string? transitions;

    /// <summary>
    /// Mandatory. The weighting which each transition should have. Can be used to smooth transition for a natural look.
    /// </summary>
    public string? weights;

    /// <summary>
    /// Mandatory. The maximum material index to be replaced in the patchwork. Used for shifting the used materials (materials with an index > than attribute index would not be shifted)
    /// </summary>
    public string? invertable;

    /// <summary>
    /// Comments
    /// </summary>
    [OmsiIniComments(false)]
    public string? comments;
}


/// <summary>
/// One entry covers one stretch between start and end. OmsiSpline keeps an array, so several
/// entries can cover different stretches of one spline.
/// </summary>
[OmsiIniCommand("heightprofile")]
public class HeightProfileCommand
{
    /// <summary>
    /// Where along the spline the height profile should start (from zero to end of spline).
    /// </summary>
    public float start;

    /// <summary>
    /// Where along the spline the height profile should end (from zero to end of spline).
    /// </summary>
    public float end;

    /// <summary>
    /// The altitude at the start of the height profile.
    /// </summary>
    public float height1;

    /// <summary>
    /// The altitude at the end of the height profile;
    /// </summary>
    public float height2;

    /// <summary>
    /// Comments
    /// </summary>
    [OmsiIniComments(false)]
    public string? comments;
}



/// <summary>
/// Defines a profile where the spline mesh will be extruded from.
/// </summary>
[OmsiIniCommand("profile")]
public class ProfileCommand
{
    /// <summary>
    /// The index of the texture from a referenced texture array that this profile should take.
    /// </summary>
    public int textureIndex;

    /// <summary>
    /// A profile point command array defining the points of the profiles mesh to be constructed. These points will control the overall shape of the spline mesh part.
    /// </summary>
    public ProfilePointCommand[] points = Array.Empty<ProfilePointCommand>();

    /// <summary>
    /// Comments
    /// </summary>
    [OmsiIniComments(false)]
    public string? comments;
}

/// <summary>
/// Defines a profile point extending off of a profile command.
/// </summary>
[OmsiIniCommand("profilepnt")]
public class ProfilePointCommand
{
    /// <summary>
    /// The position in 2d space for this point. Only X and Z are used in 3d shapes for the x and z axis.
    /// </summary>
    public Vector2 pos;

    /// <summary>
    /// The texture coordinate for this profile point. Only the first value is used. It represents how much the texture will stretch. Normally this is zero to one if it is using an entire texture.
    /// </summary>
    public Vector2 texcoord;


    /// <summary>
    /// Comments
    /// </summary>
    [OmsiIniComments(false)]
    public string? comments;
}


/// <summary>
/// Defines a path to follow the provided profile(s) of the Spline that will be extruded along for the width of the command.
/// </summary>
[OmsiIniCommand("path_2")]
[OmsiIniDerivedCommand<SplinePathCommand>]
public class SplinePath2Command
{
    /// <summary>
    /// Defines the type of path.
    /// 
    /// 0 - Mesh Path;
    /// 1 - Rail Left;
    /// 2 - Rail Right;
    /// 3 - Rail Center;
    /// 
    /// 0 is used to mesh parts of the spline (most of the time this is what is wanted). While 1, 2, and 3 are used with a [rail] command to enable rail passing behavior.
    /// </summary>
    public OmsiSplinePathType pathType;

    /// <summary>
    /// The offset of the path from the center. Only the first float is used in this case. This value indicates how far from the center of the 2d Profile to extend this path, such that Width - Offset is the width of the mesh.
    /// </summary>
    public Vector2 offset;

    /// <summary>
    /// The width of this path. Commonly used to determine the width of the spline mesh from center.
    /// </summary>
    public float width;

    /// <summary>
    /// Defines the rail direction.
    /// 
    /// Used with the path_type of 3 and the [rail] inline parameter.
    /// </summary>
    public OmsiPathDirection direction;

    /// <summary>
    /// The cant of this path. Used to give the mesh shape to elevate and create banking effects on the mesh that this path follows.
    /// </summary>
    public float cant;

    /// <summary>
    /// Defines a rail section attached to this mesh.
    /// </summary>
    public RailEnhCommand? rail;

    /// <summary>
    /// Defines a third rail attached to this mesh
    /// </summary>
    public ThirdRailCommand[]? thirdRails;

    /// <summary>
    /// Comments
    /// </summary>
    [OmsiIniComments(false)]
    public string? comments;
}


/// <summary>
/// Older form of path_2, which lists it as derived. It has the same fields except cant. Example:
/// offset (1, 0) with width 3.5 gives a 2.5 m mesh, by the width minus offset rule.
/// </summary>
[OmsiIniCommand("path")]
public class SplinePathCommand
{
    /// <summary>
    /// Defines the type of path.
    /// 
    /// 0 - Mesh Path;
    /// 1 - Rail Left;
    /// 2 - Rail Right;
    /// 3 - Rail Center;
    /// 
    /// 0 is used to mesh parts of the spline (most of the time this is what is wanted). While 1, 2, and 3 are used with a [rail] command to enable rail passing behavior.
    /// </summary>
    public OmsiSplinePathType pathType;

    /// <summary>
    /// The offset of the path from the center. Only the first float is used in this case. This value indicates how far from the center of the 2d Profile to extend this path, such that Width - Offset is the width of the mesh.
    /// </summary>
    public Vector2 offset;

    /// <summary>
    /// The width of this path. Commonly used to determine the width of the spline mesh from center.
    /// </summary>
    public float width;

    /// <summary>
    /// Defines the rail direction. Used with the path_type of 3 and the [rail] inline parameter
    /// </summary>
    public OmsiPathDirection direction;
    
    /// <summary>
    /// Defines a rail section attached to this mesh.
    /// </summary>
    public RailEnhCommand? rail;

    /// <summary>
    /// Defines a third rail attached to this mesh
    /// </summary>
    public ThirdRailCommand[]? thirdRails;

    /// <summary>
    /// Comments
    /// </summary>
    [OmsiIniComments(false)]
    public string? comments;
}

/// <summary>
/// A spline holds at most one of these, since OmsiSpline keeps a single entry rather than an array.
/// </summary>
[OmsiIniCommand("halfcantwidth")]
public class HalfCantWidthCommand
{
    /// <summary>
    /// The width to apply the cant (height) from the center of the spline mesh.
    /// </summary>
    public float width;

    /// <summary>
    /// Comments
    /// </summary>
    [OmsiIniComments(false)]
    public string? comments;
}


/// <summary>
/// points starts as null despite its non-nullable type, so whatever fills this command must assign
/// it. ProfileCommand instead starts with an empty array.
/// </summary>
[OmsiIniCommand("terrainholeprofile")]
public class TerrainHoleProfileCommand
{
    /// <summary>
    /// Hole
    /// </summary>
    public TerrainHoleProfilePointCommand[] points = null!;

    /// <summary>
    /// Comments
    /// </summary>
    [OmsiIniComments(false)]
    public string? comments;
}

/// <summary>
/// Takes a full 3D point, unlike profilepnt's 2D position.
/// </summary>
[OmsiIniCommand("terrainholeprofilepnt")]
public class TerrainHoleProfilePointCommand
{
    /// <summary>
    /// Point
    /// </summary>
    public Vector3 point;

    /// <summary>
    /// Comments
    /// </summary>
    [OmsiIniComments(false)]
    public string? comments;
}
