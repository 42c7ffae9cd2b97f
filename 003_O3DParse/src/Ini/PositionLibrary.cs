using System.Numerics;

namespace O3DParse.Ini;

/// <summary>
/// Abstract seat base. passpos and drivpos differ only by key, so the concrete type is what decides
/// which key is written.
/// </summary>
[OmsiIniCommand("___seat")]
[OmsiIniDerivedCommand<PassengerPosCommand>]
[OmsiIniDerivedCommand<DriverPosCommand>]
public abstract class SeatCommand
{
    public Vector3 position;

    public float height;

    public float rotation;

    /// <summary>
    /// Optional nested command, left null when the seat has none.
    /// </summary>
    public IlluminationInteriorCommand? illuminationInterior;

    //
    // Comments
    //
    [OmsiIniComments(false)]
    public string? comments;
}

#region Persons
[OmsiIniCommand("passpos")]
public class PassengerPosCommand : SeatCommand
{
}

[OmsiIniCommand("drivpos")]
public class DriverPosCommand : SeatCommand
{
}
#endregion

#region Pathlinks
/// <summary>
/// Defines Pathlinks between path points.
/// 
/// Certain inline optional parameters cause this command to have two derived command types: PathLinkTwoWayCommand and PathLinkOneWayCommand. The difference between those two is the command key which determines obviously whether the path link is one way or two way.
/// 
/// The inline optional parameters are:
/// 
/// If roomheight is undefined, then it shall take the value of 2.5 instead.
/// 
/// If step_sound was not defined, it takes the value of 2
/// </summary>
[OmsiIniCommand("___pathlink")]
[OmsiIniDerivedCommand<PathLinkOneWayCommand>]
[OmsiIniDerivedCommand<PathLinkTwoWayCommand>]
[OmsiIniCommandSerializer<PathLinkSerializer>]
public class PathLinkCommand
{
    /// <summary>
    /// The index of the first pathpoint. This value represents an index into the list of paths defined by the Path Network
    /// 
    /// The value represents an integer of a base zero indexed grid position. The actual corresponding real grid position can be obtained from the path command defined in the Path Network.
    /// 
    /// The actual grid position is given by:
    /// 
    /// int gridPos = pathA / 5
    /// </summary>
    public int a;
    
    /// <summary>
    /// The index of the second pathpoint. This value represents an index into the list of paths defined by the Path Network
    /// 
    /// The value represents an integer of a base zero indexed grid position. The actual corresponding real grid position can be obtained from the path command defined in the Path Network.
    /// 
    /// The actual grid position is given by:
    /// 
    /// int gridPos = pathB / 5
    /// </summary>
    public int b;

    //
    // Optional Inline Parameters
    //
    /// <summary>
    /// The step sound to use between path points. This value is an integer from 0 (no step sound) to 9.
    /// </summary>
    [OmsiIniSkip(SkipSerialization.Both)]
    public int stepSound;


    /// <summary>
    /// The height of the room in the current path. Must be at least 2.0m. Defaults to 2.5
    /// </summary>
    [OmsiIniSkip(SkipSerialization.Both)]
    public float roomHeight;

    /// <summary>
    /// Comments
    /// </summary>
    [OmsiIniComments(false)]
    public string? comments;
}

/// <summary>
/// Direction is carried only by which subclass an instance is; no field records it, so converting
/// to the base type loses the choice between pathlink and pathlink_oneway.
/// </summary>
[OmsiIniCommand("pathlink")]
public class PathLinkTwoWayCommand : PathLinkCommand
{
}

/// <summary>
/// Same fields as the two-way link. For both, stepSound and roomHeight are excluded from
/// field-by-field handling, and the class names PathLinkSerializer as its command serializer.
/// </summary>
[OmsiIniCommand("pathlink_oneway")]
public class PathLinkOneWayCommand : PathLinkCommand
{
}
#endregion
