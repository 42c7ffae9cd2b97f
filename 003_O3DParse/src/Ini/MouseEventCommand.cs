namespace O3DParse.Ini;

[OmsiIniCommand("mouseevent")]
public class MouseEventCommand
{
    [OmsiIniComments(false)] // Comments are the ONLY first thing in the command, no comments = ERROR
    public string? comments;
    /// <summary>
    /// Starts empty, not null, before the reader fills it in.
    /// </summary>
    public string triggerName = String.Empty;
}
