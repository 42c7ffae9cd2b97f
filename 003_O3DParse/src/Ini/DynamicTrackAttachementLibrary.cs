/*
 * Declares dynamic-track attachment commands. GenericSplineAttachement holds the shared field
 * layout and names its two concrete commands through OmsiIniDerivedCommand. The single-object
 * variant hides tile and repeaterOffset with new fields marked to skip both directions. Varparent
 * and the terrain-align commands are separate records; the second-version align command names the
 * first as derived.
 */
using System.Numerics;
using System.Runtime.CompilerServices;

namespace O3DParse.Ini;

#region Spline Attachement
[OmsiIniCommand("__splineAttachement")]
[OmsiIniDerivedCommand<SplineAttachementRepeaterCommand>]
[OmsiIniDerivedCommand<SplineAttachementCommand>]
public abstract class GenericSplineAttachement
{
    public byte complexity;
    public int tile;
    public int repeaterOffset;
    /// <summary>
    /// null! only silences the nullable warning; the field is still null until it is assigned.
    /// </summary>
    public string path = null!;
    public int idCode;
    public int splineId;
    public Vector3 pos;
    public float heading;
    public float pitch;
    public float bank;
    public float spacing;
    public float distance;
    public bool tangential;

    public string[]? parameters;
    
    [OmsiIniComments(false)]
    public string? comments;
}


[OmsiIniCommand("splineAttachement_repeater")]
public class SplineAttachementRepeaterCommand : GenericSplineAttachement {}

[OmsiIniCommand("splineAttachement")]
public class SplineAttachementCommand : GenericSplineAttachement
{
    /// <summary>
    /// new hides the base field rather than removing it. Code that reads through a
    /// GenericSplineAttachement reference still sees the base tile, which holds its default 0
    /// unless something sets it.
    /// </summary>
    [OmsiIniSkip(SkipSerialization.Both)]
    public new int tile;
    
    
    [OmsiIniSkip(SkipSerialization.Both)]
    public new int repeaterOffset;
}
#endregion

#region Varparent
[OmsiIniCommand("varparent")]
public class VarparentCommand
{
    /// <summary>
    /// The Variable Idcode this dynamic carries
    /// </summary>
    public int idCode;

    //
    // Omsi Commands and Parameters succeeding the Varparent idcode (used by templates)
    //
    [OmsiIniComments(false)]
    public string? comments;
}
#endregion

#region Spline Terrain Align
[OmsiIniCommand("spline_terrain_align_2")]
[OmsiIniDerivedCommand<SplineTerrainAlignCommand>]
public class SplineTerrainAlign2Command
{
    public byte alignTerrain;

    [OmsiIniComments(false)]
    public string? comments;
}

[OmsiIniCommand("spline_terrain_align")]
public class SplineTerrainAlignCommand
{
    [OmsiIniComments(false)]
    public string? comments;
}
#endregion
