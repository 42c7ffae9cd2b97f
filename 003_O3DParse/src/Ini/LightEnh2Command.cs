/*
 * Holds the values of a light_enh_2 command as public fields, with attributes tying it to the
 * LightEnhCommand and LightCommand types; its fields include all of LightEnhCommand's, plus
 * direction, rotation, cone and omnidirectional settings.
 */
using System.Numerics;

namespace O3DParse.Ini;

[OmsiIniCommand("light_enh_2")]
[OmsiIniDerivedCommand<LightEnhCommand>]
[OmsiIniDerivedCommand<LightCommand>]
public class LightEnh2Command
{
    [OmsiIniComments(false)] // Comments are the ONLY first thing in the command, no comments = ERROR
    public string? comments;
    public Vector3 position = new(0, 0, 0);
    public Vector3 direction = new(0, 0, 0);
    public Vector3 rotationAxis = new(0, 0, 0);
    public bool omnidirectional;
    public OmsiLightRotationAxis rotationMode;
    public RGBColour colour = new(0, 0, 0);
    public float size;
    public float innerConeAngle;
    public float outerConeAngle;
    public float brightness;
    public string brightnessVar = String.Empty;
    public float zOffset;
    public OmsiLightEffect effect;
    public bool coneEffect;
    public float fadeTime;
    /// <summary>
    /// Bitmap is the only field here marked optional, and it is nullable.
    /// </summary>
    [OmsiIniOptional]
    public string? bitmap;
}
