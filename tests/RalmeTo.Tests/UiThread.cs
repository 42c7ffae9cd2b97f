using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace RalmeTo.Tests;

/// <summary>
/// One WinForms thread for the whole test run. Mono's WindowsFormsSynchronizationContext posts
/// every continuation to the thread that first created one, so once that thread ends, an await in
/// a form on a later thread never resumes. This thread is the first, and its message loop runs
/// until the process ends; tests show their forms on it.
/// </summary>
internal static class UiThread
{
    private static readonly TaskCompletionSource<SynchronizationContext> Context = new();

    [ModuleInitializer]
    internal static void Start()
    {
        var thread = new Thread(() =>
        {
            var context = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(context);
            Context.SetResult(context);
            Application.Run();
        }) { IsBackground = true, Name = "UI" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    /// <summary>Runs the function on the UI thread and gives its result.</summary>
    public static T Invoke<T>(Func<T> function)
    {
        T result = default!;
        Exception? failure = null;
        Context.Task.Result.Send(_ =>
        {
            try
            {
                result = function();
            }
            catch (Exception exception)
            {
                failure = exception;
            }
        }, null);
        if (failure is not null)
            ExceptionDispatchInfo.Capture(failure).Throw();
        return result;
    }
}
