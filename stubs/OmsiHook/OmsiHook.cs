// Stand-in for OmsiHook: OMSI 2 cannot run here. "Attaching" waits for the state file named by
// OMSIHOOK_STATE, which plays the running game; the file is loaded again when it changes.
namespace OmsiHook;

public partial class OmsiHook : IDisposable
{
    private readonly Memory memory = new();
    private readonly SimulatedState state;

    public OmsiHook()
    {
        state = new SimulatedState(memory);
        memory.BeforeRead = state.Refresh;
        state.D3DContextChanged += RaiseD3DContext;
        RemoteMethods.Game = state;
        state.Loaded += RaiseStateEvents;
        state.Exited += RaiseExited;
        Globals = new OmsiGlobals(memory, Layout.Globals);
    }

    public OmsiGlobals Globals { get; }

    /// <summary>Waits, polling once a second, until the game (the state file) is there.</summary>
    public async Task AttachToOMSI(bool initialiseRemoteMethods = true)
    {
        while (!state.TryLoad()) await Task.Delay(1000).ConfigureAwait(false);
    }

    public void Dispose()
    {
    }
}
