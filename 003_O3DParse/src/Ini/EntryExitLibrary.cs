using System.Numerics;

namespace O3DParse.Ini;
/// <summary>
/// Defines an entry to the group base path
/// </summary>
[OmsiIniCommand("entry")]
public class EntryCommand
{
    /// <summary>
    /// The entry point for this entry or exit
    /// </summary>
    public int pathPoint;

    //
    // Omsi Commands and Parameters succeeding the Entry/Exit point
    //

    public NoTicketSaleCommand? noTicketSale;
    /// <summary>
    /// Entry alone takes these optional modifiers after its path point; exit, link and stamper
    /// commands have none.
    /// </summary>
    public WithButtonCommand? withButton;

    //
    // Comments
    //
    [OmsiIniComments(false)]
    public string? comments;
}

/// <summary>
/// Same shape as entry but without the ticket and button modifiers.
/// </summary>
[OmsiIniCommand("exit")]
public class ExitCommand
{
    /// <summary>
    /// The exit point for this entry or exit
    /// </summary>
    public int pathPoint;

    //
    // Comments
    //
    [OmsiIniComments(false)]
    public string? comments;
}

[OmsiIniCommand("linkToNextVeh")]
public class LinkToNextVehCommand
{
    public int pathPoint;

    //
    // Comments
    //
    [OmsiIniComments(false)]
    public string? comments;
}

[OmsiIniCommand("linkToPrevVeh")]
public class LinkToPrevVehCommand
{
    public int pathPoint;

    //
    // Comments
    //
    [OmsiIniComments(false)]
    public string? comments;
}

/// <summary>
/// Unlike the other path point commands, this one also carries a position.
/// </summary>
[OmsiIniCommand("stamper")]
public class StamperCommand
{
    public int pathPoint;
    
    /// <summary>
    /// The position where the ticket gets generated
    /// </summary>
    public Vector3 pos;

    //
    // Comments
    //
    [OmsiIniComments(false)]
    public string? comments;
}
