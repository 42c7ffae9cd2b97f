namespace O3DParse.Ini;

[OmsiIniCommand("terrainhole")]
public class TerrainHoleCommand
{
    [OmsiIniComments(false)] // Comments are the ONLY first thing in the command, no comments = ERROR
    public string? comments;
    /// <summary>
    /// Starts empty rather than null, so reading it needs no null check.
    /// </summary>
    public string path = String.Empty;
}
