/*
 * Keeps the latest panel payload and replaces it only when the power state or either text differs
 * by ordinal comparison, raising the revision and the Changed event.
 */
namespace CitelnaPrahaLCD;

internal sealed class PanelPayloadStore : IPanelPayloadProvider
{
    private PanelPayload current = PanelPayload.Empty;
    public PanelPayload Current => Volatile.Read(ref current);
    public event EventHandler? Changed;
    public bool Publish(bool powered, string optionsCfg, string bridgeJson)
    {
        ArgumentNullException.ThrowIfNull(optionsCfg);
        ArgumentNullException.ThrowIfNull(bridgeJson);
        var old = Current;
        if (old.Powered == powered && string.Equals(old.OptionsCfg, optionsCfg, StringComparison.Ordinal) && string.Equals(old.BridgeJson, bridgeJson, StringComparison.Ordinal))
            return false;
        // checked makes a revision overflow throw instead of wrapping.
        var next = new PanelPayload(checked(old.Revision + 1), powered, optionsCfg, bridgeJson);
        Volatile.Write(ref current, next);
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }
}
