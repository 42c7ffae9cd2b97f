namespace CitelnaPrahaLCD;

/// <summary>
/// Renders the passenger panel and hands out its frames; the texture publisher reads them.
/// </summary>
internal interface IPassengerPanelHost : IAsyncDisposable
{
    PanelFrameQueue Frames { get; }

    /// <summary>Asks for a fresh frame even when the page has not changed.</summary>
    void RequestFrame();
}
