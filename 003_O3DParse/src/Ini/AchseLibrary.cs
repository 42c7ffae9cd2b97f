/*
 * Declares one struct per axle ini command, each bound to a command key through OmsiIniCommand and
 * each carrying its own comments string. AchseCommand gathers the sub-commands as nullable struct
 * fields. An absent sub-command therefore stays null, which keeps it apart from a present one
 * whose value is 0.
 */
namespace O3DParse.Ini;

[OmsiIniCommand("achse_antrieb")]
[OmsiIniVerbatimCommand]
public struct AchseAntriebCommand
{
    public bool driven;

    [OmsiIniComments(false)] public string? comments;
}

/// <summary>
/// Unlike its sub-command structs, this grouping struct has no OmsiIniVerbatimCommand attribute.
/// </summary>
[OmsiIniCommand("newachse")]
public struct AchseCommand
{
    /// <summary>
    /// These are nullable structs, so reading one yields a copy. Editing the copy changes nothing
    /// here; assign the modified value back to the field to keep it.
    /// </summary>
    public AchseLongCommand? longitude;
    public AchseMaxWidthCommand? maxWidth;
    public AchseMinWidthCommand? minWidth;
    public AchseRaddurMesserCommand? raddurMesser;
    public AchseFederCommand? feder;
    public AchseMaxForceCommand? maxForce;
    public AchseDaempferCommand? daempfer;
    public AchseAntriebCommand? antrieb;
    public AchseInertiaInvCommand? inertiaInv;
    [OmsiIniComments(false)] public string? comments;
}

[OmsiIniCommand("achse_daempfer")]
[OmsiIniVerbatimCommand]
public struct AchseDaempferCommand
{
    public float damping;

    [OmsiIniComments(false)]
    public string? comments;
}

[OmsiIniCommand("achse_feder")]
[OmsiIniVerbatimCommand]
public struct AchseFederCommand
{
    public float springConst;

    [OmsiIniComments(false)]
    public string? comments;
}

[OmsiIniCommand("achse_inertia_inv")]
[OmsiIniVerbatimCommand]
public struct AchseInertiaInvCommand
{
    public float inertia;

    [OmsiIniComments(false)]
    public string? comments;
}

[OmsiIniCommand("achse_long")]
[OmsiIniVerbatimCommand]
public struct AchseLongCommand
{
    public float pos;

    [OmsiIniComments(false)]
    public string? comments;
}

[OmsiIniCommand("achse_maxforce")]
[OmsiIniVerbatimCommand]
public struct AchseMaxForceCommand
{
    public float load;

    [OmsiIniComments(false)]
    public string? comments;
}

[OmsiIniCommand("achse_maxwidth")]
[OmsiIniVerbatimCommand]
public struct AchseMaxWidthCommand
{
    public float width;

    [OmsiIniComments(false)]
    public string? comments;
}

[OmsiIniCommand("achse_minwidth")]
[OmsiIniVerbatimCommand]
public struct AchseMinWidthCommand
{
    public float width;

    [OmsiIniComments(false)]
    public string? comments;
}

[OmsiIniCommand("achse_raddurchmesser")]
[OmsiIniVerbatimCommand]
public struct AchseRaddurMesserCommand
{
    public float diameter;

    [OmsiIniComments(false)]
    public string? comments;
}
