namespace CitelnaPrahaLCD;

internal interface IPanelPayloadProvider
{
    PanelPayload Current { get; }

    event EventHandler? Changed;
}

/// <summary>
/// What the page shows: the options.cfg text (line and stops) and the JSON that becomes
/// window.cpLcdOmsi. Revision 0 is the empty payload before the first publish.
/// </summary>
internal sealed record PanelPayload(long Revision, bool Powered, string OptionsCfg, string BridgeJson)
{
    public static PanelPayload Empty { get; } = new(0, false, string.Empty, string.Empty);
}
