namespace CitelnaPrahaLCD;

/// <summary>
/// The player's bus as read from OMSI memory. Equal tokens mean the same vehicle in the same slot;
/// default is not usable.
/// </summary>
internal readonly record struct PlayerVehicleToken(int PlayerIndex, int Address, uint IdCode, bool MarkedForKilling)
{
    public bool IsUsable => Address >= 1000 && IdCode != 0 && !MarkedForKilling;
}

/// <summary>The rear section of an articulated bus, whose script parent is the front section.</summary>
internal readonly record struct RearVehicleTarget(int Address, uint IdCode);
