/*
 * These tests load the setup executable from the test output folder and drive it through
 * reflection, either via its entry point with command-line arguments or via public static methods
 * named by string under the RalmeTo.Setup namespace. Tests that change process-wide state, namely
 * Console.Error, XDG_DATA_HOME and the config file beside the assembly, restore it in finally
 * blocks so later tests see the original values.
 */
using System.Diagnostics;
using System.Reflection;

namespace RalmeToSetup.Tests;

public class RalmeToSetupTests
{
    // The setup's classes are internal; they are reached as the program itself has them.
    private static readonly Assembly Setup = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Uninstall RalmeTo.exe"));

    /// <summary>
    /// The null-forgiving operators mean a misspelled type or method fails as a
    /// NullReferenceException. An exception thrown by the target arrives wrapped in a
    /// TargetInvocationException.
    /// </summary>
    private static object? Call(string type, string method, params object?[] args) =>
        Setup.GetType("RalmeTo.Setup." + type)!.GetMethod(method, BindingFlags.Static | BindingFlags.Public)!.Invoke(null, args);

    /// <summary>
    /// The argument array is wrapped in an outer array because Invoke spreads its array over Main's
    /// parameters. The cast assumes Main returns int.
    /// </summary>
    private static int Run(params string[] args) => (int)Setup.EntryPoint!.Invoke(null, [args])!;

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so each call yields a fresh, empty
    /// folder.
    /// </summary>
    private static string NewFolder() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rts-" + Guid.NewGuid().ToString("N"))).FullName;

    [Fact]
    public void Install_without_the_release_archive_stops_at_the_missing_payload()
    {
        var error = new StringWriter();
        var previous = Console.Error;
        // Standard error is captured so the exact message can be compared once the run ends.
        Console.SetError(error);
        try { Assert.Equal(1, Run()); }
        finally { Console.SetError(previous); }
        Assert.Equal("Embedded installation payload is missing.", error.ToString().Trim());
    }

    [Fact]
    public void Cleanup_waits_for_the_uninstaller_to_exit_then_removes_the_folder()
    {
        string folder = NewFolder();
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "Data")).FullName, "user.json"), "{}");
        // As for the copy BeginUninstall starts, the process waited for is not a child of this one.
        using var shell = Process.Start(new ProcessStartInfo("sh", "-c \"sleep 1 & echo $!\"") { UseShellExecute = false, RedirectStandardOutput = true })!;
        string uninstaller = shell.StandardOutput.ReadLine()!;
        var watch = Stopwatch.StartNew();

        Assert.Equal(0, Run("--cleanup", folder, uninstaller));
        // The 500 ms lower bound shows cleanup really waited for the one-second sleep.
        Assert.InRange(watch.ElapsedMilliseconds, 500, 10000);
        Assert.False(Directory.Exists(folder));
    }

    [Fact]
    public void OmsiLocator_takes_the_first_saved_folder_that_holds_Omsi_exe()
    {
        string data = NewFolder(), saved = NewFolder(), legacy = NewFolder();
        File.WriteAllText(Path.Combine(legacy, "Omsi.exe"), "");
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(data, "RalmeTo")).FullName, "omsi-path.txt"), saved);
        string config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "omsi_path_config.txt");
        File.WriteAllText(config, legacy + "\r\n");
        string? xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        try
        {
            // The saved folder has no Omsi.exe yet, so Find falls back to the folder named in the
            // config file.
            Assert.Equal(legacy, Call("OmsiLocator", "Find"));
            File.WriteAllText(Path.Combine(saved, "Omsi.exe"), "");
            Assert.Equal(saved, Call("OmsiLocator", "Find"));
            File.Delete(config);
            Directory.Delete(saved, true);
            Assert.Null(Call("OmsiLocator", "Find"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", xdg);
            File.Delete(config);
            foreach (var folder in new[] { data, saved, legacy })
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }

    // Only the blank-folder rule: under Mono every full path has the root "/", so the drive-root
    // rule rejects every folder here, unlike on Windows.
    [Fact]
    public void Install_folder_must_be_given()
    {
        // Invoke writes out parameters back into this array, which is why index 2 holds the
        // message afterwards.
        object?[] args = ["  ", null, null];
        Assert.Equal(false, Call("InstallerEngine", "TryNormalizeInstallDirectory", args));
        Assert.Equal("Select an installation folder.", args[2]);
    }
}
