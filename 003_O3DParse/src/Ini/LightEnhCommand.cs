using System.Numerics;

namespace O3DParse.Ini;

[OmsiIniCommand("light_enh")]
public class LightEnhCommand
{
    [OmsiIniComments(false)] // Comments are the ONLY first thing in the command, no comments = ERROR
    public string? comments;
    public Vector3 position = new(0, 0, 0);
    public RGBColour colour = new(0, 0, 0);
    public float size;
    public float brightness;
    public string brightnessVar = String.Empty;
    public float zOffset;
    public OmsiLightEffect effect;
    public float fadeTime;
    /// <summary>
    /// Unlike the other data fields, bitmap has no initializer, so it stays null unless assigned.
    /// </summary>
    [OmsiIniOptional]
    public string? bitmap;
}
