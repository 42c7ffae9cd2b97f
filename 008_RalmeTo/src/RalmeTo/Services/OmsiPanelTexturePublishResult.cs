namespace RalmeTo.Services;

internal readonly record struct OmsiPanelTexturePublishResult(int VehicleParts, int UniqueTextures, bool NeedsVehicleReload, bool Published)
{
    internal string Diagnostic { get; init; } = string.Empty;

    internal string Detail
    {
        get
        {
            // Reload takes precedence over Published, so a publish that needs a reload never shows
            // its counts.
            if (NeedsVehicleReload)
            {
                return "autobus vyĹľaduje novĂ© naÄŤtenĂ\u00AD panelovĂ©ho skriptu";
            }

            if (Published)
            {
                return $"OMSI {VehicleParts} ÄŤl. / {UniqueTextures} tex.";
            }

            // Diagnostic appears only when nothing was published; whitespace-only text counts as
            // none.
            if (!string.IsNullOrWhiteSpace(Diagnostic))
            {
                return $"OMSI panel: {Diagnostic}";
            }

            return "OMSI ÄŤekĂˇ na stabilnĂ\u00AD panelovou texturu";
        }
    }
}
