namespace RalmeTo.Services;

/// <summary>
/// One rendered 170 × 42 matrix (rows 0–20 front, rows 21–41 side) with its layout flags. The
/// renderer says Active; the encoder asks whether the panels are Powered, which is the same thing:
/// an inactive frame is all dark.
/// </summary>
internal readonly record struct ExternalPanelFrame(byte[] Pixels, bool FullFront, bool FullSide, bool Active)
{
    internal bool Powered => Active;
}
