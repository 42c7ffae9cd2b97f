namespace O3DParse.Ini;

/// <summary>
/// Text of a [description] block up to its [end] line, read by OmsiDescriptionSerializer.
/// </summary>
[OmsiIniCommand("description")]
[OmsiIniCommandSerializer<OmsiDescriptionSerializer>]
public class DescriptionCommand
{
    public string description = string.Empty;

    [OmsiIniComments(false)]
    public string? comments;
}

// Commands the other commands name without using any value of theirs: their presence is what
// they set. The identifiers follow the class names.

[OmsiIniCommand("with_button")]
public class WithButtonCommand
{
    [OmsiIniComments(false)]
    public string? comments;
}

[OmsiIniCommand("no_ticket_sale")]
public class NoTicketSaleCommand
{
    [OmsiIniComments(false)]
    public string? comments;
}

[OmsiIniCommand("view_schedule")]
public class ViewScheduleCommand
{
    [OmsiIniComments(false)]
    public string? comments;
}

[OmsiIniCommand("view_ticket_selling")]
public class ViewTicketSellingCommand
{
    [OmsiIniComments(false)]
    public string? comments;
}

[OmsiIniCommand("only_editor")]
public class OnlyEditorCommand
{
    [OmsiIniComments(false)]
    public string? comments;
}

[OmsiIniCommand("light")]
public class LightCommand
{
    [OmsiIniComments(false)]
    public string? comments;
}

[OmsiIniCommand("illumination_interior")]
public class IlluminationInteriorCommand
{
    [OmsiIniComments(false)]
    public string? comments;
}

[OmsiIniCommand("rail_enh")]
public class RailEnhCommand
{
    [OmsiIniComments(false)]
    public string? comments;
}

[OmsiIniCommand("third_rail")]
public class ThirdRailCommand
{
    [OmsiIniComments(false)]
    public string? comments;
}

/// <summary>
/// Listed as derived by object and attachObject; it carries no identifier of its own, so no line
/// reads as one.
/// </summary>
public class SceneObjectCommand
{
}

/// <summary>
/// A road vehicle; the couple commands name the file of the coupled one.
/// </summary>
public class OmsiRoadVehicle
{
}

public struct RGBColour
{
    public float r, g, b;

    public RGBColour(float r, float g, float b)
    {
        this.r = r;
        this.g = g;
        this.b = b;
    }
}

/// <summary>
/// 0 mesh, 1 rail left, 2 rail right, 3 rail centre (see SplinePath2Command.pathType).
/// </summary>
public enum OmsiSplinePathType
{
    Mesh = 0,
    RailLeft = 1,
    RailRight = 2,
    RailCenter = 3
}

// Given as numbers in the files; the code names none of their values.
public enum OmsiPathDirection
{
}

public enum OmsiLightEffect
{
}

public enum OmsiLightRotationAxis
{
}
