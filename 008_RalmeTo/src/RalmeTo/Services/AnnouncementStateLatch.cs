namespace RalmeTo.Services;

/// <summary>
/// Remembers whether the stop state the bus shows now (st_aktiv) has already been announced, so
/// each arrival (1) and departure (0) is announced once. A change of state clears the mark.
/// </summary>
internal sealed class AnnouncementStateLatch
{
    private float? observedState;
    private bool handled;

    /// <summary>The states the announcement chain has a branch for.</summary>
    public static bool IsActive(float stopState) => stopState == 1f;

    public static bool IsInactive(float stopState) => stopState == 0f;

    /// <summary>Forgets everything; the next state observed is announced.</summary>
    public void Reset()
    {
        observedState = null;
        handled = false;
    }

    public void Observe(float stopState)
    {
        if (observedState == stopState)
        {
            return;
        }

        observedState = stopState;
        handled = false;
    }

    public void MarkCurrentStateHandled(float stopState)
    {
        observedState = stopState;
        handled = true;
    }

    public bool IsCurrentStateHandled(float stopState) => handled && observedState == stopState;
}
