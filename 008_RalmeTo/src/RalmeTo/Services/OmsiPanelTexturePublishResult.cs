/*
 * Immutable value holding vehicle-part and texture counts, two flags and an optional diagnostic,
 * from which Detail picks one Czech status line.
 */
namespace RalmeTo.Services;

internal readonly record struct OmsiPanelTexturePublishResult(int VehicleParts, int UniqueTextures, bool NeedsVehicleReload, bool Published)
{
    /// <summary>
    /// Defaults to empty, and whitespace-only text is treated as unset, so Detail then gives the
    /// waiting message.
    /// </summary>
    internal string Diagnostic { get; init; } = string.Empty;

    internal string Detail
    {
        get
        {
            // Checks run in priority order, so with both flags true the reload message wins and
            // the counts are not shown.
            if (NeedsVehicleReload)
            {
                return "autobus vyžaduje nové načtení panelového skriptu";
            }

            if (Published)
            {
                return $"OMSI {VehicleParts} čl. / {UniqueTextures} tex.";
            }

            if (!string.IsNullOrWhiteSpace(Diagnostic))
            {
                return $"OMSI panel: {Diagnostic}";
            }

            return "OMSI čeká na stabilní panelovou texturu";
        }
    }
}
