using System;
using O3DParse.Ini.Attributes;
using O3DParse.Ini.Parsing;
using O3DParse.Interpreter;

namespace O3DParse.Ini;

/// <summary>
/// Used inside splines to place scene items during runtime. The commands are always passed with a complexity parameter 
/// in the range 1-5 (replacing the asterisks in their names), followed by the identification code and a path to the 
/// scene item (with a <c>.sco</c> or <c>.big</c> extension).
/// Example: <c>object32_4 41 "rathaus\gargoyle.big" 0.0 -1.33 0.0 0 0 14</c>
/// </summary>
[OmsiIniCommand("object")]
[OmsiIniDerivedCommand<SceneObjectCommand>]
public class ObjectCommand
{
    /// <summary>
    /// A byte covers the 1-5 complexity range and cannot hold negative values.
    /// </summary>
    public byte complexity;
    public int idCode;
    public string path = string.Empty;
    
    /// <summary>
    /// Declared in the order X, Z, Y rather than X, Y, Z. Keep this in mind when reordering or
    /// adding fields.
    /// </summary>
    public float posX, posZ, posY, heading, pitch, bank;

    /// <summary>
    /// Both stay null unless the matching sub-command was present, so check them before use.
    /// </summary>
    public VarparentCommand? varparent;
    public SplineTerrainAlignCommand? splineTerrainAlign;
    /// <summary>
    /// Empty array, never null, when no extra parameters follow.
    /// </summary>
    public string[] parameters = Array.Empty<string>();

    [OmsiIniComments(false)] 
    public string? comments = null;
}

/// <summary>
/// Used inside splines to attach other scene object files to a specific object. The commands are always passed with a
/// complexity parameter in the range 1-5 (replacing the asterisks in their names), followed by the identification code 
/// and a path to the scene item (with a <c>.sco</c> or <c>.big</c> extension) as well as a set of further parameters!
/// </summary>
/// <remarks>
/// “in the given example, the parent object is object32_4 (see PDF for more)and has ID-code 41, the child is a
/// gargoyle (situated below the roof of a town hall). The gargoyle has ID-code 99,
/// is part of the scene only once ('01'), and is attached to attachpoint 05 of the parent object
/// (on the upperleft side of the building). From both objects, the hierarchy is then continued as their attaching
/// instances, passing the neccessary parameters.”
/// </remarks>
[OmsiIniCommand("attachObject")]
[OmsiIniDerivedCommand<SceneObjectCommand>]
public class AttachObjectCommand
{
    public byte complexity;
    public int idCode;

    /// <summary>
    /// In the remarks example, attachObjId is 41 (the parent's ID-code), idCode is 99,
    /// attachedInstances is 1 and attachPoint is 5.
    /// </summary>
    public int attachObjId;
    public int attachedInstances;
    public int attachPoint;
    
    public float heading, pitch, bank;

    /// <summary>
    /// These stay null unless set, as on ObjectCommand.
    /// </summary>
    public VarparentCommand? varparent;
    public SplineTerrainAlignCommand? splineTerrainAlign;
    public string path = string.Empty;
    public string[] parameters = Array.Empty<string>();

    [OmsiIniComments(false)] 
    public string? comments = null;
}
