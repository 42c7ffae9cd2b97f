/*
 * Declares the ticket-sale command and the money and change point commands. Each _2 variant
 * repeats its base's moneyPos and variation fields, adds an optional parent string, and names the
 * base through OmsiIniDerivedCommand instead of inheriting from it.
 */
using System.Numerics;

namespace O3DParse.Ini;

[OmsiIniCommand("ticket_sale")]
public class TicketSaleCommand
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


[OmsiIniCommand("ticket_sale_money_point")]
public class TicketSaleMoneyPointCommand
{
    public Vector3 moneyPos;

    public Vector2 variation;

    [OmsiIniComments(false)]
    public string? comments;
}


/// <summary>
/// This is not a subclass. The shared fields are duplicated, so any change to one layout has to be
/// repeated in the other.
/// </summary>
[OmsiIniCommand("ticket_sale_money_point_2")]
[OmsiIniDerivedCommand<TicketSaleMoneyPointCommand>]
public class TicketSaleMoneyPoint2Command
{
    public Vector3 moneyPos;

    public Vector2 variation;

    public string? parent;
    
    [OmsiIniComments(false)]
    public string? comments;
}

[OmsiIniCommand("ticket_sale_change_point")]
public class TicketSaleChangePointCommand
{
    public Vector3 moneyPos;
    public Vector2 variation;
    
    [OmsiIniComments(false)]
    public string? comments;
}


[OmsiIniCommand("ticket_sale_change_point_2")]
[OmsiIniDerivedCommand<TicketSaleChangePointCommand>]
public class TicketSaleChangePoint2Command
{
    public Vector3 moneyPos;

    public Vector2 variation;

    public string? parent;
    
    [OmsiIniComments(false)]
    public string? comments;
}
