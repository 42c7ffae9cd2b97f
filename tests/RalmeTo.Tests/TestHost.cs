global using static RalmeTo.Tests.TestHost;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using RalmeTo.Services;
using RalmeToServer;

namespace RalmeTo.Tests;

/// <summary>The test run's process-wide setup and the helpers the tests share.</summary>
internal static class TestHost
{
    private static readonly TaskCompletionSource<SynchronizationContext> Ui = new();

    /// <summary>
    /// Runs before any test. The tests run in the test host's domain ("appDomain": "denied"), whose
    /// base folder is the host's, while the launcher finds its own files (karta.png, the map routes,
    /// its companions) beside itself: the base folder becomes the tests' folder. The launcher keeps
    /// its OMSI path and settings in the data folder: the tests get one of their own. And Mono's
    /// WindowsFormsSynchronizationContext posts every continuation (an await in a form) to the
    /// thread that first created one, so that thread has to keep its message loop for the whole
    /// run: it is made here, and the tests show their forms on it.
    /// </summary>
    [ModuleInitializer]
    internal static void Start()
    {
        string directory = Path.GetDirectoryName(typeof(TestHost).Assembly.Location)!;
        var setup = (AppDomainSetup)typeof(AppDomain).GetProperty("SetupInformationNoCopy", BindingFlags.Instance | BindingFlags.NonPublic)!
            .GetValue(AppDomain.CurrentDomain)!;
        setup.ApplicationBase = directory;
        AppDomain.CurrentDomain.SetData("APP_CONTEXT_BASE_DIRECTORY", directory + Path.DirectorySeparatorChar);

        string data = Path.Combine(Path.GetTempPath(), "ralmeto-tests-data-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            if (Directory.Exists(data))
                Directory.Delete(data, true);
        };

        // The test host lets a thread's unhandled exception end only that thread: a UI thread that
        // cannot start (no display) fails the tests instead of leaving them waiting for it.
        var thread = new Thread(() =>
        {
            try
            {
                var context = new WindowsFormsSynchronizationContext();
                SynchronizationContext.SetSynchronizationContext(context);
                Ui.SetResult(context);
            }
            catch (Exception exception)
            {
                Ui.SetException(exception);
                return;
            }

            Application.Run();
        }) { IsBackground = true, Name = "UI" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        Ui.Task.Wait();
    }

    /// <summary>Runs the function on the UI thread and gives its result.</summary>
    public static T OnUi<T>(Func<T> function)
    {
        T result = default!;
        Exception? failure = null;
        Ui.Task.Result.Send(_ =>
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

    /// <summary>Runs the body on the UI thread and waits until it ends.</summary>
    public static void RunOnUi(Func<Task> body, int seconds = 40)
    {
        Task run = OnUi(body);
        Assert.True(Task.WhenAny(run, Task.Delay(TimeSpan.FromSeconds(seconds))).Result == run, "the test on the UI thread did not end");
        run.GetAwaiter().GetResult();
    }

    public static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(owner)!;

    public static void WaitFor(Func<bool> condition, string what, int seconds = 15)
    {
        for (int i = 0; i < seconds * 20 && !condition(); i++)
            Thread.Sleep(50);
        Assert.True(condition(), "timed out waiting for " + what);
    }

    /// <summary>Waits on the UI thread without blocking it; gives whether the condition holds.</summary>
    public static async Task<bool> WaitForAsync(Func<bool> condition, int seconds = 10)
    {
        for (var waited = 0; waited < seconds * 1000 && !condition(); waited += 50)
            await Task.Delay(50);
        return condition();
    }

    /// <summary>Waits for a message box, answers it and gives its text.</summary>
    public static async Task<string> AnswerMessageBox(DialogResult answer = DialogResult.OK)
    {
        Form? box = null;
        Assert.True(await WaitForAsync(() =>
            (box = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.GetType().Name == "MessageBoxForm")) is not null));
        var text = Field<string>(box!, "msgbox_text");
        box!.DialogResult = answer;
        await WaitForAsync(() => !box.Visible);
        return text;
    }

    /// <summary>The sign-in and live link stand-in, with the launcher pointed at it.</summary>
    public static LauncherServer StartServer()
    {
        var server = new LauncherServer().Start();
        Environment.SetEnvironmentVariable("RALMETO_SERVER", server.BaseAddress.ToString());
        return server;
    }

    /// <summary>A port of this machine nothing listens on.</summary>
    public static int ClosedPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        listener.Stop();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>Settings for the menu's own pieces only: no companions, panels or map window.</summary>
    public static LauncherSettings MenuOnlySettings(bool radio = false) => new()
    {
        PerfLabEnabled = false,
        SmartPreferenceEnabled = false,
        BoardingBalancerEnabled = false,
        CitelnaPrahaEnabled = false,
        ExternalPanelsEnabled = false,
        InBusMapEnabled = false,
        RadioEnabled = radio
    };
}

/// <summary>The main menu, shown on the UI thread as the launcher shows it after sign-in.</summary>
internal class Menu : IDisposable
{
    private readonly ManualResetEventSlim closed = new();

    public Menu()
    {
        using var shown = new ManualResetEventSlim();
        Form = OnUi(() =>
        {
            var menu = new MainMenuForm();
            menu.Shown += (_, _) => shown.Set();
            menu.FormClosed += (_, _) => closed.Set();
            menu.Show();
            return menu;
        });
        Assert.True(shown.Wait(TimeSpan.FromSeconds(20)), "the menu did not open");
    }

    public MainMenuForm Form { get; }

    public T Field<T>(string name) => TestHost.Field<T>(Form, name);

    /// <summary>Closes the menu the way its window does and gives how long that took.</summary>
    public TimeSpan Close()
    {
        var closing = Stopwatch.StartNew();
        OnUi(() =>
        {
            Form.Close();
            return true;
        });
        Assert.True(closed.Wait(TimeSpan.FromSeconds(20)), "the menu did not close");
        return closing.Elapsed;
    }

    public void Dispose()
    {
        if (!closed.IsSet)
            Close();
    }
}
