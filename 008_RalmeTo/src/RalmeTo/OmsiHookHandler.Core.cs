namespace RalmeTo;

// SHELL (issue 14): the handler's core state, constructor work and Dispose.
public partial class OmsiHookHandler
{
    public void Dispose()
    {
    }
}
