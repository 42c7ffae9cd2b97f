using System.Diagnostics;
using RalmeTo.Services;

namespace RalmeTo;

internal enum CompanionModuleState
{
    Off,
    Running,
    Restarting
}

internal readonly record struct CompanionModuleStatus(CompanionModuleState State, int? ProcessId, int? LastExitCode);

/// <summary>
/// Runs the modules that LauncherSettings switches on as child processes: the companions as this
/// executable with --companion-host, PerfLab as its own program. It follows the settings, starts a
/// module that ended again after RestartDelay, and ends every child when it is disposed.
/// </summary>
internal sealed class CompanionManager : IAsyncDisposable
{
    private static readonly TimeSpan RestartDelay = TimeSpan.FromSeconds(3);

    /// <summary>
    /// How long Čitelná Praha gets to give the bus its textures back after its input is closed.
    /// </summary>
    private static readonly TimeSpan StopGracePeriod = TimeSpan.FromSeconds(3);

    private readonly object sync = new();
    private readonly string launcherDirectory;
    private readonly Module[] modules;
    private bool started;
    private bool disposed;

    public CompanionManager()
    {
        launcherDirectory = AppContext.BaseDirectory;
        var launcher = Path.Combine(launcherDirectory, "Ralmeto.exe");
        modules =
        [
            new("preference", settings => settings.SmartPreferenceEnabled, _ => (launcher, "--companion-host preference")),
            new("balancer", settings => settings.BoardingBalancerEnabled,
                settings => (launcher, "--companion-host balancer -- --rear-ratio " + settings.BoardingRearPercent)),
            // --wait: the launcher runs before OMSI; --control-stdin: closing its input ends it
            // the way that gives the bus its own textures back.
            new("citelnapraha", settings => settings.CitelnaPrahaEnabled,
                _ => (launcher, "--companion-host citelnapraha -- --wait --quiet --control-stdin"), stopsOnInputEnd: true),
            new("reflectionmanager", settings => settings.ReflectionManagerEnabled, _ => (launcher, "--companion-host reflectionmanager")),
            new("perflab", settings => settings.PerfLabEnabled,
                settings => (Path.Combine(launcherDirectory, "Companions", "PerfLab", "OmsiPerfLab.exe"), "--profile " + settings.PerfLabProfile))
        ];
    }

    /// <summary>
    /// Starts the modules the current settings switch on and follows later changes.
    /// </summary>
    public void Start()
    {
        lock (sync)
        {
            if (started || disposed)
                return;
            started = true;
        }

        LauncherSettingsStore.Changed += OnSettingsChanged;
        // The children must not outlive the launcher, also when it ends without closing the menu.
        AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
        Apply(LauncherSettingsStore.Current);
    }

    private void OnProcessExit(object? sender, EventArgs e) => DisposeAsync().AsTask().Wait(StopGracePeriod);

    public CompanionModuleStatus GetStatus(string id)
    {
        lock (sync)
        {
            var module = modules.First(candidate => candidate.Id == id);
            return new CompanionModuleStatus(module.State, module.Process?.Id, module.LastExitCode);
        }
    }

    private void OnSettingsChanged(object? sender, EventArgs e) => Apply(LauncherSettingsStore.Current);

    private void Apply(LauncherSettings settings)
    {
        var ended = new List<(Module Module, Process Process, int Generation)>();
        lock (sync)
        {
            if (disposed)
                return;
            foreach (var module in modules)
            {
                var wanted = module.IsEnabled(settings) ? module.StartInfo(settings) : default((string, string)?);
                if (wanted == module.Wanted)
                    continue;
                module.Wanted = wanted;
                module.Generation++;
                module.State = wanted is null ? CompanionModuleState.Off : CompanionModuleState.Restarting;
                // A changed command line (the PerfLab profile, the balancer's rear share) ends the running child first.
                if (module.Process is { } process)
                {
                    module.Process = null;
                    ended.Add((module, process, module.Generation));
                }
                else if (wanted is not null)
                {
                    StartLocked(module);
                }
            }
        }

        // Ending a child can take its grace period: the caller (a settings save) does not wait.
        foreach (var (module, process, generation) in ended)
        {
            _ = Task.Run(() =>
            {
                End(process, module.StopsOnInputEnd);
                lock (sync)
                {
                    if (!disposed && module.Generation == generation && module.Wanted is not null && module.Process is null)
                        StartLocked(module);
                }
            });
        }
    }

    /// <summary>
    /// A module that cannot be started counts as one that ended at once: it is tried again after
    /// RestartDelay.
    /// </summary>
    private void StartLocked(Module module)
    {
        var (fileName, arguments) = module.Wanted!.Value;
        var process = new Process
        {
            StartInfo = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                WorkingDirectory = launcherDirectory
            },
            EnableRaisingEvents = true
        };
        var generation = module.Generation;
        process.Exited += (_, _) => OnExited(module, process, generation);
        try
        {
            process.Start();
            module.Process = process;
            module.State = CompanionModuleState.Running;
        }
        catch (Exception)
        {
            process.Dispose();
            module.LastExitCode = null;
            ScheduleRestartLocked(module, generation);
        }
    }

    private void OnExited(Module module, Process process, int generation)
    {
        lock (sync)
        {
            if (module.Process != process)
                return;
            module.Process = null;
            module.LastExitCode = process.ExitCode;
            process.Dispose();
            if (!disposed && module.Generation == generation && module.Wanted is not null)
                ScheduleRestartLocked(module, generation);
        }
    }

    private void ScheduleRestartLocked(Module module, int generation)
    {
        module.State = CompanionModuleState.Restarting;
        _ = Task.Delay(RestartDelay).ContinueWith(_ =>
        {
            lock (sync)
            {
                if (!disposed && module.Generation == generation && module.Wanted is not null && module.Process is null)
                    StartLocked(module);
            }
        }, TaskScheduler.Default);
    }

    private static void End(Process process, bool stopsOnInputEnd)
    {
        try
        {
            if (stopsOnInputEnd)
            {
                process.StandardInput.Close();
                if (process.WaitForExit((int)StopGracePeriod.TotalMilliseconds))
                    return;
            }

            process.Kill();
            process.WaitForExit((int)StopGracePeriod.TotalMilliseconds);
        }
        catch (Exception)
        {
            // The process has ended on its own in the meantime.
        }
        finally
        {
            process.Dispose();
        }
    }

    /// <summary>
    /// Ends every child; nothing is started again afterwards.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        var ended = new List<Task>();
        lock (sync)
        {
            if (disposed)
                return default;
            disposed = true;
            foreach (var module in modules)
            {
                module.State = CompanionModuleState.Off;
                if (module.Process is { } process)
                {
                    var stopsOnInputEnd = module.StopsOnInputEnd;
                    ended.Add(Task.Run(() => End(process, stopsOnInputEnd)));
                }
                module.Process = null;
            }
        }

        LauncherSettingsStore.Changed -= OnSettingsChanged;
        AppDomain.CurrentDomain.ProcessExit -= OnProcessExit;
        return new ValueTask(Task.WhenAll(ended));
    }

    private sealed class Module(
        string id,
        Func<LauncherSettings, bool> isEnabled,
        Func<LauncherSettings, (string FileName, string Arguments)> startInfo,
        bool stopsOnInputEnd = false)
    {
        public string Id { get; } = id;
        public Func<LauncherSettings, bool> IsEnabled { get; } = isEnabled;
        public Func<LauncherSettings, (string FileName, string Arguments)> StartInfo { get; } = startInfo;
        public bool StopsOnInputEnd { get; } = stopsOnInputEnd;

        /// <summary>
        /// The command line the settings ask for; null while the module is switched off.
        /// </summary>
        public (string FileName, string Arguments)? Wanted { get; set; }

        /// <summary>
        /// Raised on every change of Wanted, so an exit or a restart planned before it is ignored.
        /// </summary>
        public int Generation { get; set; }

        public Process? Process { get; set; }
        public CompanionModuleState State { get; set; }
        public int? LastExitCode { get; set; }
    }
}
