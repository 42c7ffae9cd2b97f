// Stand-in for OmsiHook: OMSI 2 cannot run here.
// SHELL (issue 19): the OMSI plugin's wheelchair results.
namespace OmsiHook;

public enum OmsiWheelchairCompositeCancelResult
{
    Cancelled,
    AlreadyInactive,
    CancellationRequested
}

public enum OmsiWheelchairCompositePrepareResult
{
    Unavailable
}
