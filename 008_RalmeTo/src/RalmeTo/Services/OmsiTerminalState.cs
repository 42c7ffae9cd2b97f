namespace RalmeTo.Services;

/// <summary>Values of the bus script's Valnerel_terminal_state.</summary>
internal enum OmsiTerminalState
{
    Idle = 0,
    Arrived = 1,
    FinalStopReached = 2,
    Staged = 3,
    /// <summary>The launcher owns the stop (GPS); after a trip change the release is still due.</summary>
    DeparturePending = 4
}
