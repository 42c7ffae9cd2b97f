using System.Numerics;
using O3DParse.Ini.Attributes;
using O3DParse.Ini.Parsing;

namespace O3DParse.Ini;

/// <summary>
/// Defines the road displacement (a.k.a. height deformation) path for a <see cref="CrossingCommand"/>.
/// The destination path must be a relative (i.e. does not include a drive letter and starts with a <c>\</c>
/// to goes back to the game's root directory) and point to a valid altitude data file. 
/// (Avoid creating it manually; instead generate it using the Game Editor).
/// </summary>
[OmsiIniCommand("crossing_heightdeformation")]
public class CrossingHeightDeformationCommand
{
    /// <summary>
    /// Stored as read. Resolve it from the game root, not from the folder of the file holding this
    /// command.
    /// </summary>
    public string path = string.Empty;
    
    [OmsiIniComments(false)] 
    public string? comments = null;
}

/// <summary>
/// And experimental command that adds vegetation to a spline. This command currently takes a lot of cycles and impacts
/// on-screen framerate.
/// </summary>
[OmsiIniCommand("tree")]
public class TreeCommand
{
    /// <summary>
    /// Each min/max pair bounds a range. Nothing in this type keeps min at or below max.
    /// </summary>
    public float minHeight;
    public float maxHeight;
    public float minRatio;
    public float maxRatio;
    public string texture = string.Empty;
    
    [OmsiIniComments(false)] 
    public string? comments = null;
}
