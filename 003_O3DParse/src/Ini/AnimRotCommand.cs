namespace O3DParse.Ini;

/// <summary>
/// Defines an AnimRot command.
/// </summary>
[OmsiIniCommand("anim_rot")]
[OmsiIniVerbatimCommand]
public class AnimRotCommand
{
    /// <summary>
    /// Unlike the other commands here, this one declares no comments field.
    /// </summary>
    public string animVar = String.Empty;
    public float delta = 0;
}
