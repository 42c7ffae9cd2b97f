/*
 * Declares record types for vehicle-level ini commands: AI braking, height offset and vehicle
 * type, approach distance, bogies, cameras and contact shoes. Each type pairs its positional
 * values with a comments string. The driver camera also nests optional view sub-commands.
 */
using System.Numerics;

namespace O3DParse.Ini;

#region Brakeperformance
[OmsiIniCommand("ai_brakeperformance")]
public struct AiBrakePerformanceCommand
{
    public float avgBrakeDeceleration;
    public float variation;
    public float frictionInfluence;
    public float finalBrakeStrength;
    public float stopPointOffset;

    [OmsiIniComments(false)]
    public string? comments;
}

[OmsiIniCommand("ai_deltaheight")]
public struct AiDeltaHeightCommand
{
    public float height;

    [OmsiIniComments(false)]
    public string? comments;
}
#endregion

#region Veh_Type
/// <summary>
/// Each value is pinned explicitly, so Car through Truck always map to 0 through 3, whatever order
/// the members are in.
/// </summary>
public enum AiVehType : byte
{
    Car = 0,
    Taxi = 1,
    Bus = 2,
    Truck = 3
}

[OmsiIniCommand("ai_veh_type")]
public struct AiVehTypeCommand
{
    public AiVehType type;

    [OmsiIniComments(false)]
    public string? comments;
}
#endregion

#region Approachdist
[OmsiIniCommand("approachdist")]
public struct ApproachDistCommand
{
    public float approachDist;

    [OmsiIniComments(false)]
    public string? comments;
}
#endregion

#region Bogies
/// <summary>
/// The key string keeps the spelling shown. The struct name does not affect which command text it
/// is bound to.
/// </summary>
[OmsiIniCommand("boogies")]
public struct BogiesCommand
{
    public float y1;

    [OmsiIniComments(false)]
    public string? comments;
}
#endregion

#region Camera
[OmsiIniCommand("add_camera_driver")]
public struct CameraDriverCommand
{
    /// <summary>
    /// System.Numerics vectors: pos carries three floats, rotation two.
    /// </summary>
    public Vector3 pos;
    public float pivotDistance;
    public float fov;
    public Vector2 rotation;

    /// <summary>
    /// Optional nested commands. They stay null when the camera entry has none.
    /// </summary>
    public ViewScheduleCommand? viewSchedule;
    public ViewTicketSellingCommand? viewTicketSelling;

    [OmsiIniComments(false)]
    public string? comments;
}

[OmsiIniCommand("add_camera_pax")]
public struct CameraPaxCommand
{
    public Vector3 pos;
    public float pivotDistance;
    public float fov;
    public Vector2 rotation;

    [OmsiIniComments(false)]
    public string? comments;
}
#endregion

#region Contact_Shoe
/// <summary>
/// Bit flags, so positions combine: Top | Side equals 5, and None (0) means no position is set.
/// </summary>
[Flags]
public enum ContactShoeType : byte
{
    None = 0,
    Top = 1 << 0,
    Bottom = 1 << 1,
    Side = 1 << 2
}

/// <summary>
/// Implicit values: Front is 0 and Rear is 1.
/// </summary>
public enum ContactShoeBogie : byte
{
    Front,
    Rear
}

[OmsiIniCommand("contact_shoe")]
public struct ContactShoeCommand
{
    public ContactShoeBogie bogie;
    public float xMin;
    public float xMax;
    public float zMin;
    public float zMax;

    public ContactShoeType type;

    [OmsiIniComments(false)]
    public string? comments;
}
#endregion
