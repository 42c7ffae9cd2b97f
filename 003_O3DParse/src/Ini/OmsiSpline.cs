using System.Numerics;
using System.Linq;

namespace O3DParse.Ini;

/// <summary>
/// Defines the object that all Spline Commands file into. This is a static utility structure. It is used like this:
/// 
/// An entry of this structure type is created, then splines commands are read from the Ini Parser and appended into the various nested command type arrays here. The entry is thus "filled" with Spline Commands.
/// 
/// Then this Spline command group entry can be passed to a OmsiSplineBuilder which will generate the actual mesh data used to create the spline part for Omsi.
/// </summary>
[Serializable]
public class OmsiSpline
{
    /// <summary>
    /// An entry of type LengthCommand which defines how long this spline is.
    /// </summary>
    public LengthCommand? length;
    
    /// <summary>
    /// An array of type TextureCommand which defines the texture list used by this spline. Similar to LOD materials lists.
    /// </summary>
    public TextureCommand[]? texture;

    /// <summary>
    /// An array of type HeightProfileCommand which defines how high the spline is off of the terrain. Only used when align_terrain is 2 (height profile). Commonly used for bridges.
    /// </summary>
    public HeightProfileCommand[]? heightProfile;

    /// <summary>
    /// An array of type ProfileCommand which defines the mesh profiles necessary to create mesh profile from which the the spline part can be extruded.
    /// </summary>
    public ProfileCommand[]? profiles;

    /// <summary>
    /// An array of type SplinePath2Command which defines the actual extrusions of profiles which will make up the entire mesh of the spline part.
    /// </summary>
    public SplinePath2Command[]? paths;

    /// <summary>
    /// An entry of type HalfCantWidthCommand which defines the point from the center of the spline mesh where the cant (change in height) is applied.
    /// </summary>
    public HalfCantWidthCommand? halfCantWidth;

    /// <summary>
    /// An entry of type OnlyEditorCommand which defines that whatever group contains this command is to only be built in Omsi's editor. Typically applied in Depot groups to parts which cover the spline joint so that the spline does not intersect it. In addition the spline has a signum at either end for the selection. Not applied when playing in normal mode.
    /// </summary>
    public OnlyEditorCommand? onlyEditor;

    /// <summary>
    /// HOLE
    /// </summary>
    public TerrainHoleProfileCommand[]? terrainHoleProfiles;
}
