namespace O3DParse.Ini;

[OmsiIniCommand("CTCTexture")]
public class CTCTextureCommand
{
    [OmsiIniComments(false)] // Comments are the ONLY first thing in the command, no comments = ERROR
    public string? comments;
    /// <summary>
    /// Both name and path start empty, not null, before reading.
    /// </summary>
    public string name = String.Empty;
    public string path = String.Empty;
}
