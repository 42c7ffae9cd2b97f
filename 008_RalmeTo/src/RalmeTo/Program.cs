/*
 * Entry point: handles a smoke-test switch, applies app identity, hands companion-process runs
 * elsewhere, enforces a single instance, sets up WinForms error handling, deploys the native
 * plugin, then runs the launcher context.
 */
using System.Runtime.InteropServices;
using RalmeTo.Services;

namespace RalmeTo;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // Reports the framework and whether coreclr.dll sits beside the executable; it exits with
        // 7 when it does not.
        if (args.Length == 2 && string.Equals(
                args[0],
                "--self-contained-smoke-test",
                StringComparison.OrdinalIgnoreCase))
        {
            var localRuntime = File.Exists(
                Path.Combine(AppContext.BaseDirectory, "coreclr.dll"));
            File.WriteAllText(
                args[1],
                $"{RuntimeInformation.FrameworkDescription}\nlocalRuntime={localRuntime}");
            return localRuntime ? 0 : 7;
        }

        ValnerelApplicationIdentity.Apply();

        // Companion runs return before any folders, UI or instance lock are set up.
        if (CompanionProcessHost.TryRun(args, out var exitCode))
            return exitCode;

        AppPaths.EnsureCreated();
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        using var mutex = new Mutex(true,
            @"Local\RalmeTo.SingleInstance", out var created);
        // Under Mono a named mutex is seen only inside its own process, so a lock on a file in the
        // data folder also tells a second start that a copy runs.
        using var instanceLock = new FileStream(Path.Combine(AppPaths.DataDirectory, "instance.lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
        try
        {
            // Locks one byte for as long as the stream is open; a second copy gets IOException
            // here.
            instanceLock.Lock(0, 1);
        }
        catch (IOException)
        {
            created = false;
        }

        if (!created)
        {
            System.Windows.Forms.MessageBox.Show(
                "RalmeTo už běží. Použijte prosím jeho otevřené okno.",
                "RalmeTo",
                System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Information);
            return 0;
        }

        // UI-thread exceptions go to the ThreadException handler, which shows a warning and keeps
        // the launcher running.
        System.Windows.Forms.Application.SetUnhandledExceptionMode(
            System.Windows.Forms.UnhandledExceptionMode.CatchException);
        System.Windows.Forms.Application.ThreadException += (_, _) =>
            System.Windows.Forms.MessageBox.Show(
                "Launcher narazil na neočekávanou chybu, ale zůstal spuštěný. Pokud se problém opakuje, restartujte jej.",
                "RalmeTo",
                System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Warning);
        // Marks faulted tasks as observed, so their exceptions are not rethrown when they are
        // collected.
        TaskScheduler.UnobservedTaskException += (_, e) => e.SetObserved();

        NativePluginDeploymentService.Shared.TryApplyWhenOmsiStopped(restoreOnCrash: true);

        using var context = new LauncherApplicationContext();
        System.Windows.Forms.Application.Run(context);
        return 0;
    }
}
