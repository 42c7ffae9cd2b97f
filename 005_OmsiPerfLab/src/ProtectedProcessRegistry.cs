using System.Diagnostics;

namespace OmsiPerfLab;

/// <summary>
/// The programs chosen for protection, one list for the whole process. Changed is raised on the
/// thread that changed the list.
/// </summary>
internal static class ProtectedProcessRegistry
{
    private static readonly object Sync = new();
    private static readonly List<ProtectedProcessTarget> Targets = new();

    public static event Action? Changed;

    /// <summary>
    /// Adds the program the process runs. A program already listed (same name and path) is not
    /// added again, even from another of its windows.
    /// </summary>
    public static bool Add(Process process, string windowTitle)
    {
        var target = new ProtectedProcessTarget(process.ProcessName, ReadExecutablePath(process), windowTitle);
        lock (Sync)
        {
            if (Targets.Exists(t => string.Equals(t.ProcessName, target.ProcessName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(t.ExecutablePath, target.ExecutablePath, StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }

            Targets.Add(target);
        }

        Changed?.Invoke();
        return true;
    }

    public static void Remove(ProtectedProcessTarget target)
    {
        lock (Sync)
        {
            if (!Targets.Remove(target))
            {
                return;
            }
        }

        Changed?.Invoke();
    }

    public static void Clear()
    {
        lock (Sync)
        {
            if (Targets.Count == 0)
            {
                return;
            }

            Targets.Clear();
        }

        Changed?.Invoke();
    }

    /// <summary>A copy of the list, safe to walk while other threads change it.</summary>
    public static IReadOnlyList<ProtectedProcessTarget> Snapshot()
    {
        lock (Sync)
        {
            return Targets.ToArray();
        }
    }

    private static string? ReadExecutablePath(Process process)
    {
        try
        {
            return process.MainModule?.FileName;
        }
        catch
        {
            // MainModule throws for processes this one may not inspect.
            return null;
        }
    }
}
