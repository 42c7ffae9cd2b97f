/*
 * Tests that run the launcher executable as a child process and check its exit codes, output, log
 * files and trace, with the game state and trace files passed in through environment variables.
 * Other tests open the main menu form in this process to watch companion processes start, restart
 * and stop as saved settings change. Small assemblies emitted at run time check which entry-point
 * shapes CompanionAssemblyRunner accepts. PluginFolders builds a throwaway launcher, game and
 * backup tree for each NativePluginDeploymentService case. Temp, StartLauncher, RunLauncher, Read
 * and Runs are the helpers all of these share.
 */
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using System.Windows.Forms;
using RalmeTo.Services;
using RalmeTo.UI;

namespace RalmeTo.Tests;

/// <summary>
/// The companion host, the launcher's module management and the plugin deployment, through the
/// launcher's exe and its own classes.
/// </summary>
public class CompanionsTests
{
    /// <summary>
    /// Folder of the assembly that holds CompanionProcessHost; StartLauncher runs Ralmeto.exe from
    /// here, and the probe and CitelnaPraha tests look for Logs and Companions beneath it.
    /// </summary>
    private static readonly string LauncherDirectory = Path.GetDirectoryName(typeof(CompanionProcessHost).Assembly.Location)!;
    /// <summary>
    /// Shared example state; tests copy it into a temp folder before use, so the launcher's runs
    /// never change this file.
    /// </summary>
    private static readonly string ExampleState = Path.Combine(Path.GetDirectoryName(typeof(CompanionsTests).Assembly.Location)!, "companions", "example-state.json");

    private static string Temp(string name)
    {
        // Each call makes a new folder named by a GUID, so two calls with the same name never
        // collide; only the folder is created, not the file at the returned path.
        var path = Path.Combine(Path.GetTempPath(), "companions-" + Guid.NewGuid().ToString("N"), name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        return path;
    }

    private static Process StartLauncher(string arguments, string? state = null, string? trace = null)
    {
        // UseShellExecute must be false for redirection; stdin is redirected so a test can send
        // commands, and output is decoded as UTF-8 so accented text compares equal.
        var startInfo = new ProcessStartInfo(Path.Combine(LauncherDirectory, "Ralmeto.exe"), arguments)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8
        };
        // With no state given, the path points into a fresh folder where nothing is ever written,
        // so the launcher finds no state file.
        startInfo.EnvironmentVariables["OMSIHOOK_STATE"] = state ?? Temp("absent.json");
        startInfo.EnvironmentVariables["OMSIHOOK_TRACE"] = trace ?? "";
        return Process.Start(startInfo)!;
    }

    private static (int ExitCode, string Output) RunLauncher(string arguments, string? state = null)
    {
        using var process = StartLauncher(arguments, state);
        // Both streams are drained before waiting, so a full pipe buffer cannot block the child
        // and turn a normal run into a timeout.
        var output = process.StandardOutput.ReadToEndAsync();
        _ = process.StandardError.ReadToEndAsync();
        // After 30 s the process is killed and the arguments go into the exception, so a hanging
        // command line can be told apart.
        if (!process.WaitForExit(30_000))
        {
            process.Kill();
            throw new TimeoutException(arguments);
        }

        return (process.ExitCode, output.Result);
    }

    private static string Read(string path)
    {
        // FileNotFoundException and DirectoryNotFoundException derive from IOException, so a
        // missing or locked trace reads as empty and polling loops simply keep waiting.
        try { return File.ReadAllText(path); } catch (IOException) { return ""; }
    }

    private static bool Runs(int processId)
    {
        try
        {
            // GetProcessById throws ArgumentException when no process has the id; a process that
            // has ended but is still listed is caught by HasExited.
            using var process = Process.GetProcessById(processId);
            return !process.HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// The main menu's jobs happen behind the sign-in check: the test opens the menu itself.
    /// </summary>
    [Fact]
    public void Main_menu_runs_the_modules_the_settings_switch_on()
    {
        // Save writes the shared settings store that the menu reads, so the values in force before
        // the test are kept and written back in finally.
        var original = LauncherSettingsStore.Current;
        var settings = new LauncherSettings
        {
            SmartPreferenceEnabled = true,
            PerfLabEnabled = true,
            BoardingBalancerEnabled = true,
            BoardingRearPercent = 30,
            CitelnaPrahaEnabled = false,
            ReflectionManagerEnabled = false
        };
        LauncherSettingsStore.Save(settings);
        // Set in this process so the menu built here sees a state path where no file exists.
        Environment.SetEnvironmentVariable("OMSIHOOK_STATE", Temp("absent.json"));
        var menu = new MainMenuForm();
        try
        {
            // Application.DoEvents runs inside each poll, because the form's work on this thread
            // only proceeds while its messages are processed.
            void Pump(Func<bool> condition, string what) => WaitFor(() =>
            {
                Application.DoEvents();
                return condition();
            }, what, 20);
            string Pill(string name) => Field<StatusPill>(menu, name).Text;
            // Linux /proc cmdline separates arguments with NUL; after replacement every argument,
            // the last included, is followed by a space, so "--rear-ratio 30 " cannot also match a
            // value such as 300.
            string CommandLine(int processId) => File.ReadAllText($"/proc/{processId}/cmdline").Replace('\0', ' ');
            // Private field read by reflection; GetStatus on it gives each module's current
            // process id.
            var manager = Field<CompanionManager>(menu, "companionManager");

            menu.Show();
            Pump(() => Pill("lblPreferenceStatus") == "Preference semaforů: běží" && Pill("lblPerfLabStatus") == "PerfLab: běží" &&
                Pill("lblBalancerStatus") == "BoardBalancer: běží", "modules started");
            // The two modules switched off in settings must show their switched-off text and no
            // process.
            Assert.Equal(["Čitelná Praha: vypnuto", "Dveřní kamery: vypnuto"], new[] { Pill("lblCitelnaPrahaStatus"), Pill("lblReflectionStatus") });
            var preference = manager.GetStatus("preference").ProcessId!.Value;
            var perfLab = manager.GetStatus("perflab").ProcessId!.Value;
            var balancer = manager.GetStatus("balancer").ProcessId!.Value;
            Assert.True(Runs(preference) && Runs(perfLab));
            // BoardingRearPercent 30 reaches the balancer after the "--" separator as
            // "--rear-ratio 30".
            Assert.Contains("--companion-host balancer -- --rear-ratio 30 ", CommandLine(balancer));

            // A saved rear share restarts the balancer with it.
            settings.PerfLabEnabled = false;
            // The running menu is given no call here; it must notice the saved settings by itself.
            settings.BoardingRearPercent = 70;
            LauncherSettingsStore.Save(settings);
            Pump(() => !Runs(perfLab) && Pill("lblPerfLabStatus") == "PerfLab: vypnuto", "PerfLab ended");
            // Waits for a process id that differs from the old one, which shows a new balancer
            // process was started rather than the old one kept.
            Pump(() => manager.GetStatus("balancer").ProcessId is { } restarted && restarted != balancer, "balancer restarted");
            Assert.Contains("--companion-host balancer -- --rear-ratio 70 ", CommandLine(manager.GetStatus("balancer").ProcessId!.Value));
            Assert.False(Runs(balancer));
            Assert.True(Runs(preference));

            // The preference process is killed from outside; the manager is expected to start a
            // new one with a new id.
            Process.GetProcessById(preference).Kill();
            Pump(() => manager.GetStatus("preference").ProcessId is { } restarted && restarted != preference, "preference restarted");
            preference = manager.GetStatus("preference").ProcessId!.Value;
            Assert.True(Runs(preference));

            menu.Close();
            Pump(() => menu.IsDisposed, "menu closed");
            // Closing the menu must also end the companion processes it started.
            Assert.False(Runs(preference));
        }
        finally
        {
            // Reached without Close when an assertion failed earlier, so the form is still
            // disposed.
            if (!menu.IsDisposed)
                menu.Dispose();
            LauncherSettingsStore.Save(original);
        }
    }

    [Fact]
    public void Probe_loads_the_three_companions_and_fails_with_70_and_a_log_otherwise()
    {
        // Each of these three ids must load, exit with 0 and leave no log file.
        foreach (var id in new[] { "preference", "balancer", "citelnapraha" })
        {
            Assert.Equal(0, RunLauncher("--companion-host-probe " + id).ExitCode);
            Assert.False(File.Exists(Path.Combine(LauncherDirectory, "Logs", "companion-host-" + id + ".log")));
        }

        // Exit code 70 for a module that cannot be loaded; its log must name the assembly
        // ReflectionRestoreTool.dll.
        Assert.Equal(70, RunLauncher("--companion-host-probe reflectionmanager").ExitCode);
        Assert.Contains("ReflectionRestoreTool.dll", File.ReadAllText(Path.Combine(LauncherDirectory, "Logs", "companion-host-reflectionmanager.log")));
        // An unknown id also exits with 70 and writes the message text into a log named after the
        // id.
        Assert.Equal(70, RunLauncher("--companion-host-probe nope").ExitCode);
        Assert.Contains("Neznámý pomocný modul.", File.ReadAllText(Path.Combine(LauncherDirectory, "Logs", "companion-host-nope.log")));
    }

    [Fact]
    public void Host_passes_SmartPreference_only_what_follows_the_separator()
    {
        // Without a separator the module's own help is printed, which lists its --scan option.
        var help = RunLauncher("--companion-host preference --help");
        Assert.Equal(0, help.ExitCode);
        Assert.Contains("--scan", help.Output);

        var state = Temp("state.json");
        File.Copy(ExampleState, state);
        // With "--", only "--scan" reaches the module: the output has the scan result and not the
        // usage text, so the host's own "--help" was not passed on.
        var scan = RunLauncher("--companion-host preference --help -- --scan", state);
        Assert.Equal(0, scan.ExitCode);
        Assert.Contains("krabicky: 1", scan.Output);
        Assert.DoesNotContain("Pouziti:", scan.Output);
    }

    [Fact]
    public void Host_runs_BoardingBalancer_on_the_game_state()
    {
        var state = Temp("state.json");
        var trace = Temp("trace.txt");
        File.Copy(ExampleState, state);
        using var process = StartLauncher("--companion-host balancer", state, trace);
        try
        {
            // Waits for the trace line showing the balancer's write to the vehicle with idCode
            // 1001.
            WaitFor(() => Read(trace).Contains("(idCode 1001) Pass_Cabin_useAlsoNextVeh = True"), "the balancer's write", 20);
        }
        finally
        {
            process.Kill();
            process.WaitForExit();
        }
    }

    [Fact]
    public async Task Host_runs_CitelnaPraha_until_stop_on_its_input_and_login_only_reports_its_exit_code()
    {
        var state = Temp("state.json");
        var trace = Temp("trace.txt");
        File.Copy(ExampleState, state);
        var companionLog = Path.Combine(LauncherDirectory, "Companions", "CitelnaPraha", "citelna-runtime.log");
        // The old runtime log is removed first, so the existence check at the end shows this run
        // wrote it.
        File.Delete(companionLog);
        // --control-stdin lets the test end the module by writing "stop" to its input.
        using var process = StartLauncher("--companion-host citelnapraha -- --control-stdin", state, trace);
        // Stderr is drained so the child cannot block on a full pipe.
        _ = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEndAsync();
        try
        {
            WaitFor(() => Read(trace).Contains("SetScriptTexture OmsiRoadVehicleInst 0x1000000 (idCode 1001) [3] = 0x3"), "the script texture", 20);
            process.StandardInput.WriteLine("stop");
            Assert.True(process.WaitForExit(20_000));
        }
        finally
        {
            if (!process.HasExited)
                process.Kill();
        }

        Assert.Equal(0, process.ExitCode);
        Assert.Contains("Textury vráceny, konec.", await output);
        Assert.True(File.Exists(companionLog));

        // A separate --login-only run must exit with 2.
        Assert.Equal(2, RunLauncher("--login-only").ExitCode);
    }

    [Theory]
    [InlineData("--companion-host")]
    [InlineData("--login-only x")]
    public void Host_leaves_other_command_lines_to_the_normal_start(string commandLine)
    {
        // A bare --companion-host without an id, and --login-only with an extra argument, must
        // both be refused by TryRun and left to the normal start.
        Assert.False(CompanionProcessHost.TryRun(commandLine.Split([' '], StringSplitOptions.RemoveEmptyEntries), out _));
    }

    /// <summary>
    /// A companion assembly whose Main has the given shape, written to a folder of its own.
    /// </summary>
    private static string EmitCompanion(string name, Type returnType, Type[] parameters, Action<ILGenerator> body)
    {
        // Only Temp's fresh folder is used, so each emitted companion sits in a folder of its own.
        var directory = Path.GetDirectoryName(Temp(name))!;
        // The GUID suffix gives every emitted assembly a distinct name, so several can be loaded
        // in the one test process.
        var assemblyName = new AssemblyName(name + Guid.NewGuid().ToString("N"));
        var fileName = assemblyName.Name + ".exe";
        var assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(assemblyName, AssemblyBuilderAccess.Save, directory);
        var type = assembly.DefineDynamicModule(assemblyName.Name!, fileName).DefineType("Program", TypeAttributes.Public);
        var main = type.DefineMethod("Main", MethodAttributes.Public | MethodAttributes.Static, returnType, parameters);
        body(main.GetILGenerator());
        type.CreateType();
        // The emitted Main is made the entry point, which is how the runner finds it.
        assembly.SetEntryPoint(main, PEFileKinds.ConsoleApplication);
        assembly.Save(fileName);
        return Path.Combine(directory, fileName);
    }

    private static int RunCompanion(string path, params string[] arguments)
    {
        // The runner switches the working folder and the base directory to the companion's folder,
        // as asserted below; both are saved and restored so later tests keep their own paths.
        var currentDirectory = Directory.GetCurrentDirectory();
        var baseDirectory = AppContext.BaseDirectory;
        try
        {
            var exitCode = CompanionAssemblyRunner.Run(path, arguments);
            Assert.Equal(Path.GetDirectoryName(path), Directory.GetCurrentDirectory());
            Assert.Equal(Path.GetDirectoryName(path) + Path.DirectorySeparatorChar, AppContext.BaseDirectory);
            return exitCode;
        }
        finally
        {
            Directory.SetCurrentDirectory(currentDirectory);
            // AppContext.BaseDirectory is read from this AppContext data entry, so writing the
            // saved value back restores what it reports.
            AppDomain.CurrentDomain.SetData("APP_CONTEXT_BASE_DIRECTORY", baseDirectory);
        }
    }

    [Fact]
    public void Runner_takes_every_supported_entry_point_shape()
    {
        // Pushes the constant 7 on the stack; it is the expected exit code of the int-returning
        // shapes.
        static void Seven(ILGenerator il) => il.Emit(OpCodes.Ldc_I4_7);

        // A void Main with no return value gives exit code 0.
        Assert.Equal(0, RunCompanion(EmitCompanion("Void", typeof(void), Type.EmptyTypes, il => il.Emit(OpCodes.Ret))));
        Assert.Equal(7, RunCompanion(EmitCompanion("Int", typeof(int), Type.EmptyTypes, il => { Seven(il); il.Emit(OpCodes.Ret); })));
        // Main(string[]) returns the argument count, so passing "a", "b" and "c" yields 3.
        Assert.Equal(3, RunCompanion(EmitCompanion("Arguments", typeof(int), [typeof(string[])], il =>
        {
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldlen);
            il.Emit(OpCodes.Conv_I4);
            il.Emit(OpCodes.Ret);
        }), "a", "b", "c"));
        // A completed Task gives 0, while Task<int> made by Task.FromResult(7) gives 7.
        Assert.Equal(0, RunCompanion(EmitCompanion("Task", typeof(Task), Type.EmptyTypes, il =>
        {
            il.Emit(OpCodes.Call, typeof(Task).GetProperty(nameof(Task.CompletedTask))!.GetMethod!);
            il.Emit(OpCodes.Ret);
        })));
        Assert.Equal(7, RunCompanion(EmitCompanion("TaskInt", typeof(Task<int>), Type.EmptyTypes, il =>
        {
            Seven(il);
            il.Emit(OpCodes.Call, typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(typeof(int)));
            il.Emit(OpCodes.Ret);
        })));
        Assert.Equal(0, RunCompanion(EmitCompanion("ValueTask", typeof(ValueTask), Type.EmptyTypes, il =>
        {
            // default(ValueTask), made with initobj on a local, is already complete and gives 0;
            // ValueTask<int> built from 7 gives 7.
            il.DeclareLocal(typeof(ValueTask));
            il.Emit(OpCodes.Ldloca_S, (byte)0);
            il.Emit(OpCodes.Initobj, typeof(ValueTask));
            il.Emit(OpCodes.Ldloc_0);
            il.Emit(OpCodes.Ret);
        })));
        Assert.Equal(7, RunCompanion(EmitCompanion("ValueTaskInt", typeof(ValueTask<int>), Type.EmptyTypes, il =>
        {
            Seven(il);
            il.Emit(OpCodes.Newobj, typeof(ValueTask<int>).GetConstructor([typeof(int)])!);
            il.Emit(OpCodes.Ret);
        })));
    }

    [Fact]
    public void Runner_refuses_other_shapes_and_passes_on_the_companions_own_exception()
    {
        // A Main taking an int must be refused with a message about the entry point.
        Assert.Contains("vstupní bod", Assert.Throws<InvalidOperationException>(() => RunCompanion(
            EmitCompanion("Parameter", typeof(int), [typeof(int)], il => { il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Ret); }))).Message);
        // A Main returning string must be refused with a message about the return type.
        Assert.Contains("návratový typ", Assert.Throws<InvalidOperationException>(() => RunCompanion(
            EmitCompanion("Text", typeof(string), Type.EmptyTypes, il => { il.Emit(OpCodes.Ldstr, "x"); il.Emit(OpCodes.Ret); }))).Message);
        // An exception thrown by the companion must reach the caller as its own TimeoutException,
        // not wrapped in another exception.
        Assert.Throws<TimeoutException>(() => RunCompanion(EmitCompanion("Throws", typeof(void), Type.EmptyTypes, il =>
        {
            il.Emit(OpCodes.Newobj, typeof(TimeoutException).GetConstructor(Type.EmptyTypes)!);
            il.Emit(OpCodes.Throw);
        })));
    }

    /// <summary>
    /// Three fresh temp folders: a game folder with an empty Omsi.exe and a plugins folder whose
    /// OmsiHookInvoker.dll holds "installed", so a test can tell whether the file was replaced.
    /// </summary>
    private sealed class PluginFolders
    {
        public string Launcher { get; } = Path.GetDirectoryName(Temp("launcher/x"))!;
        public string Omsi { get; } = Path.GetDirectoryName(Temp("omsi/x"))!;
        public string Backups { get; } = Path.GetDirectoryName(Temp("backups/x"))!;
        public string Plugins => Path.Combine(Omsi, "plugins");

        public PluginFolders()
        {
            File.WriteAllText(Path.Combine(Omsi, "Omsi.exe"), "");
            Directory.CreateDirectory(Plugins);
            File.WriteAllText(Path.Combine(Plugins, "OmsiHookInvoker.dll"), "installed");
        }

        /// <summary>
        /// Without a check given, the service uses its own IsOmsiRunning, which looks at real
        /// processes.
        /// </summary>
        public NativePluginDeploymentService Service(Func<bool>? isOmsiRunning = null) =>
            new(Launcher, () => Omsi, isOmsiRunning ?? NativePluginDeploymentService.IsOmsiRunning, Backups);

        /// <summary>
        /// Names are sorted so they compare with a fixed array regardless of directory order.
        /// </summary>
        public string[] PluginFiles() => Directory.GetFiles(Plugins).Select(Path.GetFileName).OrderBy(name => name).ToArray()!;
    }

    [Fact]
    public void Deployment_without_a_Native_folder_changes_nothing()
    {
        var folders = new PluginFolders();
        Assert.Equal(NativePluginDeploymentResult.NoChange, folders.Service().TryApplyWhenOmsiStopped(restoreOnCrash: true));
        Assert.Equal(["OmsiHookInvoker.dll"], folders.PluginFiles());
        // Pointing the game path at the launcher folder, which holds no Omsi.exe, must give
        // InvalidOmsiPath.
        Assert.Equal(NativePluginDeploymentResult.InvalidOmsiPath,
            new NativePluginDeploymentService(folders.Launcher, () => folders.Launcher, () => false, folders.Backups).TryApplyWhenOmsiStopped(true));
    }

    [Fact]
    public void Deployment_refuses_files_of_the_wrong_length_or_hash()
    {
        var folders = new PluginFolders();
        var native = Directory.CreateDirectory(Path.Combine(folders.Launcher, "Native")).FullName;
        // The Native folder holds files that do not match what the service will install; the
        // runtimeconfig is padded to 288 characters.
        File.WriteAllText(Path.Combine(native, "OmsiHookRPCPlugin.opl"), "[dll]\nOmsiHookRPCPluginNE.dll\nThrottle\nPause\n");
        File.WriteAllText(Path.Combine(native, "OmsiHookRPCPlugin.runtimeconfig.json"),
            "{\"runtimeOptions\":{\"rollForward\":\"LatestMinor\",\"framework\":{\"name\":\"Microsoft.NETCore.App\"}}}".PadRight(288));

        // Those files must be refused: nothing is copied and the installed plugin keeps its
        // content.
        Assert.Equal(NativePluginDeploymentResult.NoChange, folders.Service().TryApplyWhenOmsiStopped(restoreOnCrash: true));
        Assert.Equal(["OmsiHookInvoker.dll"], folders.PluginFiles());
        Assert.Equal("installed", File.ReadAllText(Path.Combine(folders.Plugins, "OmsiHookInvoker.dll")));
    }

    [Fact]
    public void Deployment_does_nothing_while_a_process_named_Omsi_runs()
    {
        var folders = new PluginFolders();
        // A plugins-pending folder with an added.txt mirrors a deployment cut short; it must
        // survive while the game runs.
        var pending = Directory.CreateDirectory(Path.Combine(folders.Backups, "plugins-pending")).FullName;
        File.WriteAllText(Path.Combine(pending, "added.txt"), "OmsiHookInvoker.dll\n");
        var omsi = Temp("Omsi");
        // A copy of /bin/sleep named Omsi, started with "30", gives a process with that name for
        // 30 s; chmod makes the copy executable.
        File.Copy("/bin/sleep", omsi);
        Process.Start("chmod", "+x " + omsi)!.WaitForExit();
        using var game = Process.Start(omsi, "30")!;
        try
        {
            // The service's process check must see the process before the deployment is tried.
            WaitFor(NativePluginDeploymentService.IsOmsiRunning, "the process named Omsi", 5);
            Assert.Equal(NativePluginDeploymentResult.OmsiRunning, folders.Service().TryApplyWhenOmsiStopped(restoreOnCrash: true));
            Assert.Equal(["OmsiHookInvoker.dll"], folders.PluginFiles());
            Assert.True(Directory.Exists(pending));
        }
        finally
        {
            game.Kill();
            game.WaitForExit();
        }
    }

    [Fact]
    public void Deployment_cut_short_is_put_back_only_with_restoreOnCrash()
    {
        var folders = new PluginFolders();
        var pending = Directory.CreateDirectory(Path.Combine(folders.Backups, "plugins-pending")).FullName;
        // added.txt lists the file the cut-short deployment copied into plugins; the earlier
        // invoker is kept in pending.
        File.WriteAllText(Path.Combine(pending, "added.txt"), "OmsiHookRPCPlugin.opl\n");
        File.WriteAllText(Path.Combine(pending, "OmsiHookInvoker.dll"), "previous");
        File.WriteAllText(Path.Combine(folders.Plugins, "OmsiHookRPCPlugin.opl"), "copied");

        // Without restoreOnCrash the plugin files stay as they are, and pending is moved into a
        // single backup folder that still holds the earlier invoker.
        Assert.Equal(NativePluginDeploymentResult.NoChange, folders.Service(() => false).TryApplyWhenOmsiStopped(restoreOnCrash: false));
        Assert.Equal(["OmsiHookInvoker.dll", "OmsiHookRPCPlugin.opl"], folders.PluginFiles());
        Assert.Equal("installed", File.ReadAllText(Path.Combine(folders.Plugins, "OmsiHookInvoker.dll")));
        Assert.False(Directory.Exists(pending));
        var kept = Assert.Single(Directory.GetDirectories(folders.Backups));
        Assert.Equal("previous", File.ReadAllText(Path.Combine(kept, "OmsiHookInvoker.dll")));

        // Moving that backup back recreates the pending state for the second run.
        Directory.Move(kept, pending);
        // With restoreOnCrash the listed file is removed, the earlier invoker is put back and the
        // backup folder is emptied.
        Assert.Equal(NativePluginDeploymentResult.NoChange, folders.Service(() => false).TryApplyWhenOmsiStopped(restoreOnCrash: true));
        Assert.Equal(["OmsiHookInvoker.dll"], folders.PluginFiles());
        Assert.Equal("previous", File.ReadAllText(Path.Combine(folders.Plugins, "OmsiHookInvoker.dll")));
        Assert.Empty(Directory.GetFileSystemEntries(folders.Backups));
    }
}
