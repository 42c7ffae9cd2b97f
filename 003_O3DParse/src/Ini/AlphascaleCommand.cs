using O3DParse.Ini.Attributes;

namespace O3DParse.Ini;

/// <summary>
/// The alphascale command is a legacy command, roadmakers are expected to use the <see cref="MatlTransmapCommand"/> instead.
/// </summary>
[OmsiIniCommand("alphascale")]
public class AlphascaleCommand
{
    /// <summary>
    /// Starts empty rather than null, so reading it never needs a null check.
    /// </summary>
    public string var = string.Empty;

    [OmsiIniComments(false)] 
    public string? comments = null;
}
