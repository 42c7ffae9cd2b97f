namespace RalmeTo.Services;

/// <summary>Values of the bus script's Valnerel_terminal_state.</summary>
internal enum OmsiTerminalState
{
    /// <summary>The launcher owns the stop (GPS); after a trip change the release is still due.</summary>
    DeparturePending = 4
}
