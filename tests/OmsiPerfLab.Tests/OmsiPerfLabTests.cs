/*
 * Exercises the static ProtectedProcessRegistry and the PerfLabControlPanel form against real
 * processes. Each test copies /bin/sleep into its own folder, starts it for 60 s and registers it.
 * It then checks listing, change events, the running check and row removal. Because the registry
 * is shared, each test clears it before use and kills its processes at the end.
 */
using System.Diagnostics;
using System.Reflection;

namespace OmsiPerfLab.Tests;

public class OmsiPerfLabTests
{
    // A program of its own (a copy of sleep in a fresh folder), so no other process shares its path.
    private static string CopyOfSleep()
    {
        string dir = Path.Combine(Path.GetTempPath(), "perflab-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        string exe = Path.Combine(dir, "sleep");
        File.Copy("/bin/sleep", exe);
        return exe;
    }

    private static Process Start(string exe)
    {
        // The child sleeps for 60 s, long enough to outlive any test that does not kill it.
        var process = Process.Start(new ProcessStartInfo(exe, "60") { UseShellExecute = false })!;
        // Start returns before the child has become the program, whose name and path Add reads.
        SpinWait.SpinUntil(() => { using var p = Process.GetProcessById(process.Id); return p.MainModule?.FileName == exe; }, 5000);
        // SpinUntil gives up after 5 s without an error, so the process is returned whether or not
        // its path has caught up.
        return process;
    }

    /// <summary>
    /// Reaches the panel's non-public methods; a null panel calls a static one.
    /// </summary>
    private static object? Call(object? panel, string method, params object[] args) =>
        typeof(PerfLabControlPanel).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance)!.Invoke(panel, args);

    private static bool IsTargetRunning(ProtectedProcessTarget target) => (bool)Call(null, "IsTargetRunning", target)!;

    [Fact]
    public void A_program_is_listed_once_and_every_change_raises_Changed()
    {
        string exe = CopyOfSleep();
        using Process first = Start(exe), second = Start(exe);
        // The registry is cleared before the handler subscribes, so this clear is not counted.
        ProtectedProcessRegistry.Clear();
        int changes = 0;
        Action count = () => changes++;
        ProtectedProcessRegistry.Changed += count;
        try
        {
            Assert.True(ProtectedProcessRegistry.Add(first, "první okno"));
            // The second process has the same path, so it is not added, and the kept target keeps
            // the first window title.
            Assert.False(ProtectedProcessRegistry.Add(second, "druhé okno"));
            var target = Assert.Single(ProtectedProcessRegistry.Snapshot());
            Assert.Equal(("sleep", exe, "první okno"), (target.ProcessName, target.ExecutablePath, target.WindowTitle));

            ProtectedProcessRegistry.Remove(target);
            Assert.Empty(ProtectedProcessRegistry.Snapshot());
            Assert.True(ProtectedProcessRegistry.Add(second, "druhé okno"));
            ProtectedProcessRegistry.Clear();
            Assert.Empty(ProtectedProcessRegistry.Snapshot());
            // The Add, Remove, Add and Clear calls each raise Changed once, four in all.
            Assert.Equal(4, changes);
        }
        finally
        {
            // The handler is removed and both processes are killed even when an assertion fails.
            ProtectedProcessRegistry.Changed -= count;
            first.Kill();
            second.Kill();
        }
    }

    [Fact]
    public void A_target_runs_while_a_process_of_its_name_and_path_lives()
    {
        using Process process = Start(CopyOfSleep());
        ProtectedProcessRegistry.Clear();
        ProtectedProcessRegistry.Add(process, "");
        var target = ProtectedProcessRegistry.Snapshot()[0];
        ProtectedProcessRegistry.Clear();

        // A different path does not match. A null path matches on the name alone. A killed process
        // no longer counts.
        Assert.True(IsTargetRunning(target));
        Assert.False(IsTargetRunning(target with { ExecutablePath = "/usr/local/bin/jiny/sleep" }));
        Assert.True(IsTargetRunning(target with { ExecutablePath = null }));
        process.Kill();
        // Waiting for exit makes sure the process is gone before the last check.
        process.WaitForExit();
        Assert.False(IsTargetRunning(target));
    }

    [Fact]
    public void Odebrat_removes_the_row_selected_before_the_list_was_rebuilt()
    {
        using Process process = Start(CopyOfSleep());
        ProtectedProcessRegistry.Clear();
        ProtectedProcessRegistry.Add(process, "");
        using var panel = (Form)Activator.CreateInstance(typeof(PerfLabControlPanel), nonPublic: true)!;
        var list = (ListView)typeof(PerfLabControlPanel).GetField("protectedList", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(panel)!;

        panel.Show();
        Call(panel, "RefreshList");
        // The row is selected, then RefreshList rebuilds the list before RemoveSelected runs, and
        // the registry must still lose the target.
        list.Items[0].Selected = true;
        Call(panel, "RefreshList");
        Call(panel, "RemoveSelected");
        process.Kill();

        Assert.Empty(ProtectedProcessRegistry.Snapshot());
    }
}
