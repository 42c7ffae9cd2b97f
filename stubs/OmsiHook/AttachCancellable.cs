// Stand-in for OmsiHook: OMSI 2 cannot run here. Attaching with a cancellation token: waits for the
// state file like AttachToOMSI(bool) and stops waiting when the token is cancelled.
namespace OmsiHook;

public partial class OmsiHook
{
    /// <param name="attachD3D">Its meaning is not known from the callers; the stand-in ignores it.</param>
    public async Task AttachToOMSI(bool initialiseRemoteMethods, CancellationToken cancellationToken, bool attachD3D)
    {
        while (!state.TryLoad()) await Task.Delay(1000, cancellationToken).ConfigureAwait(false);
    }
}
