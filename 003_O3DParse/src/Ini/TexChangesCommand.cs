namespace O3DParse.Ini;

[OmsiIniCommand("texchanges")]
public class TexChangesCommand
{
    [OmsiIniComments(false)] // Comments are the ONLY first thing in the command, no comments = ERROR
    public string? comments;
    /// <summary>
    /// Starts empty, not null, until the reader assigns the path.
    /// </summary>
    public string path = String.Empty;
}
