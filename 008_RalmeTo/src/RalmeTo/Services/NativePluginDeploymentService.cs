using System.Diagnostics;

namespace RalmeTo.Services;

internal enum NativePluginDeploymentResult
{
    OmsiRunning,
    InvalidOmsiPath,
    NoChange,
    Updated,
    Failed
}

/// <summary>
/// Copies the pinned native plugin files from the launcher's Native folder into OMSI's plugins
/// folder before the UI starts, while OMSI is not running. A file is copied only when the source
/// matches its pin and the target does not; every target it replaces is kept in a backup folder.
/// The files being replaced are first gathered in a pending folder, so a deployment that did not
/// finish (the launcher ended mid-copy) can be put back: with restoreOnCrash at the next start,
/// and at once when the copy itself fails.
/// </summary>
internal sealed class NativePluginDeploymentService
{
    private const string PendingFolderName = "plugins-pending";
    private const string AddedTargetsFileName = "added.txt";

    /// <summary>
    /// Source in the launcher folder, file name in OMSI's plugins folder, pin check; the same list
    /// as the installer's OMSI integration.
    /// </summary>
    private static readonly (string Source, string Target, Func<string, bool> Matches)[] Payload =
    [
        (NativePluginPayloadManifest.InvokerRelativePath, NativePluginPayloadManifest.InvokerTargetFileName,
            path => NativePluginPayloadManifest.HasExpectedFile(path, NativePluginPayloadManifest.Invoker)),
        (NativePluginPayloadManifest.RpcPluginRelativePath, NativePluginPayloadManifest.RpcPluginTargetFileName,
            path => NativePluginPayloadManifest.HasExpectedFile(path, NativePluginPayloadManifest.RpcPlugin)),
        (NativePluginPayloadManifest.RpcPluginHostRelativePath, NativePluginPayloadManifest.RpcPluginHostTargetFileName,
            path => NativePluginPayloadManifest.HasExpectedFile(path, NativePluginPayloadManifest.RpcPluginHost)),
        (NativePluginPayloadManifest.RpcPluginDepsRelativePath, NativePluginPayloadManifest.RpcPluginDepsTargetFileName,
            path => NativePluginPayloadManifest.HasExpectedFile(path, NativePluginPayloadManifest.RpcPluginDeps)),
        (NativePluginPayloadManifest.RpcPluginRuntimeConfigRelativePath, NativePluginPayloadManifest.RpcPluginRuntimeConfigTargetFileName,
            path => NativePluginPayloadManifest.HasExpectedFile(path, NativePluginPayloadManifest.RpcPluginRuntimeConfig)),
        (NativePluginPayloadManifest.RpcPluginOplRelativePath, NativePluginPayloadManifest.RpcPluginOplTargetFileName,
            path => NativePluginPayloadManifest.HasExpectedFile(path, NativePluginPayloadManifest.RpcPluginOpl))
    ];

    private readonly string launcherDirectory;
    private readonly Func<string> loadOmsiPath;
    private readonly Func<bool> isOmsiRunning;
    private readonly string backupDirectory;

    internal NativePluginDeploymentService(
        string launcherDirectory,
        Func<string> loadOmsiPath,
        Func<bool> isOmsiRunning,
        string backupDirectory)
    {
        this.launcherDirectory = launcherDirectory;
        this.loadOmsiPath = loadOmsiPath;
        this.isOmsiRunning = isOmsiRunning;
        this.backupDirectory = backupDirectory;
    }

    public static NativePluginDeploymentService Shared { get; } = new(
        AppContext.BaseDirectory,
        AppPaths.LoadOmsiPath,
        IsOmsiRunning,
        Path.Combine(AppPaths.DataDirectory, "Backups"));

    /// <summary>
    /// OMSI runs as Omsi.exe; a plugin it has loaded must not be replaced under it.
    /// </summary>
    internal static bool IsOmsiRunning()
    {
        var processes = Process.GetProcessesByName("Omsi");
        foreach (var process in processes)
            process.Dispose();
        return processes.Length > 0;
    }

    /// <summary>
    /// Never throws: the launcher starts whatever the outcome.
    /// </summary>
    public NativePluginDeploymentResult TryApplyWhenOmsiStopped(bool restoreOnCrash)
    {
        string? pluginsDirectory = null;
        string? pendingDirectory = null;
        try
        {
            if (isOmsiRunning())
                return NativePluginDeploymentResult.OmsiRunning;

            var omsiDirectory = loadOmsiPath().Trim();
            if (omsiDirectory.Length == 0 || !File.Exists(Path.Combine(omsiDirectory, "Omsi.exe")))
                return NativePluginDeploymentResult.InvalidOmsiPath;

            pluginsDirectory = Path.Combine(omsiDirectory, "plugins");
            pendingDirectory = Path.Combine(backupDirectory, PendingFolderName);
            if (Directory.Exists(pendingDirectory))
            {
                if (restoreOnCrash)
                    Restore(pendingDirectory, pluginsDirectory);
                else
                    KeepAsBackup(pendingDirectory);
            }

            var pending = Payload
                .Select(file => (file.Matches, Source: Path.Combine(launcherDirectory, ToLocalPath(file.Source)),
                    Target: Path.Combine(pluginsDirectory, file.Target)))
                .Where(file => file.Matches(file.Source) && !file.Matches(file.Target))
                .ToArray();
            if (pending.Length == 0)
                return NativePluginDeploymentResult.NoChange;

            Directory.CreateDirectory(pendingDirectory);
            Directory.CreateDirectory(pluginsDirectory);
            File.WriteAllLines(Path.Combine(pendingDirectory, AddedTargetsFileName),
                pending.Where(file => !File.Exists(file.Target)).Select(file => Path.GetFileName(file.Target)));
            foreach (var file in pending.Where(file => File.Exists(file.Target)))
                File.Copy(file.Target, Path.Combine(pendingDirectory, Path.GetFileName(file.Target)), true);

            foreach (var file in pending)
                File.Copy(file.Source, file.Target, true);
            KeepAsBackup(pendingDirectory);
            return NativePluginDeploymentResult.Updated;
        }
        catch
        {
            try
            {
                if (restoreOnCrash && pluginsDirectory is not null && Directory.Exists(pendingDirectory))
                    Restore(pendingDirectory!, pluginsDirectory);
            }
            catch
            {
            }

            return NativePluginDeploymentResult.Failed;
        }
    }

    /// <summary>
    /// Puts the kept files back and removes the targets that did not exist before.
    /// </summary>
    private static void Restore(string pendingDirectory, string pluginsDirectory)
    {
        var addedList = Path.Combine(pendingDirectory, AddedTargetsFileName);
        if (File.Exists(addedList))
        {
            foreach (var name in File.ReadAllLines(addedList).Where(name => name.Length > 0))
                File.Delete(Path.Combine(pluginsDirectory, Path.GetFileName(name)));
        }

        foreach (var kept in Directory.GetFiles(pendingDirectory))
        {
            if (Path.GetFileName(kept) != AddedTargetsFileName)
                File.Copy(kept, Path.Combine(pluginsDirectory, Path.GetFileName(kept)), true);
        }

        Directory.Delete(pendingDirectory, true);
    }

    private void KeepAsBackup(string pendingDirectory) =>
        Directory.Move(pendingDirectory, Path.Combine(backupDirectory, "plugins-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff")));

    /// <summary>
    /// The manifest writes its paths with Windows separators.
    /// </summary>
    private static string ToLocalPath(string relativePath) => relativePath.Replace('\\', Path.DirectorySeparatorChar);
}
