using System.Numerics;

namespace O3DParse.Ini;

[OmsiIniCommand("interiorlight")]
public class InteriorLightCommand
{
    [OmsiIniComments(false)] // Comments are the ONLY first thing in the command, no comments = ERROR
    public string? comments;
    public string var = String.Empty;
    /// <summary>
    /// Range starts at zero and pos at the origin until the command supplies them.
    /// </summary>
    public float range = 0.0f;
    public RGBColour colour = new();
    public Vector3 pos = new();
}
