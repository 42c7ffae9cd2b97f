/*
 * Recognises special command-line forms and runs the matching companion module in-process, telling
 * the caller whether the arguments were one of them. TryRun accepts three forms, maps a companion
 * id through a fixed table to a DLL under the launcher's Companions folder, and calls
 * CompanionAssemblyRunner to run or probe it. Each attempt first deletes that id's previous
 * failure log. If anything throws, Run writes a new log under Logs and returns 70.
 */
using System.Globalization;

namespace RalmeTo;

internal static class CompanionProcessHost
{
    private const string HostSwitch = "--companion-host";
    private const string ProbeSwitch = "--companion-host-probe";

    /// <summary>
    /// Keys are compared case-insensitively, so "Balancer" also matches. An unknown id raises
    /// ArgumentException, which Run catches and logs like any other failure.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> CompanionAssemblies =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["preference"] = Path.Combine("Companions", "SmartPreference", "OmsiSmartPreference.dll"),
            ["balancer"] = Path.Combine("Companions", "BoardingBalancer", "OmsiBoardingBalancer.dll"),
            ["citelnapraha"] = Path.Combine("Companions", "CitelnaPraha", "CitelnaPrahaLCD.dll"),
            ["reflectionmanager"] = Path.Combine("Companions", "ReflectionManager", "ReflectionRestoreTool.dll")
        };

    public static bool TryRun(string[] arguments, out int exitCode)
    {
        exitCode = 0;
        // "--login-only" on its own is shorthand for running citelnapraha with that same single
        // argument.
        if (arguments.Length == 1 && string.Equals(arguments[0], "--login-only", StringComparison.OrdinalIgnoreCase))
        {
            exitCode = Run("citelnapraha", new[] { "--login-only" }, probeOnly: false);
            return true;
        }

        // Any arguments after the probe id are ignored.
        if (arguments.Length >= 2 && string.Equals(arguments[0], ProbeSwitch, StringComparison.OrdinalIgnoreCase))
        {
            exitCode = Run(arguments[1], Array.Empty<string>(), probeOnly: true);
            return true;
        }

        if (arguments.Length < 2 || !string.Equals(arguments[0], HostSwitch, StringComparison.OrdinalIgnoreCase))
            return false;

        // The search starts at index 2 so the id itself is never taken as the separator. With
        // ["--companion-host","balancer","x","--","a"] the child gets ["a"]; without "--" it gets
        // everything after the id.
        var separator = Array.FindIndex(arguments, 2, value => value == "--");
        var childArguments = arguments.Skip(separator >= 0 ? separator + 1 : 2).ToArray();
        exitCode = Run(arguments[1], childArguments, probeOnly: false);
        return true;
    }

    private static int Run(string id, string[] arguments, bool probeOnly)
    {
        var launcherDirectory = AppContext.BaseDirectory;
        try
        {
            if (!CompanionAssemblies.TryGetValue(id, out var relativeAssemblyPath))
                throw new ArgumentException("Neznámý pomocný modul.", nameof(id));

            var assemblyPath = Path.GetFullPath(Path.Combine(launcherDirectory, relativeAssemblyPath));
            // Clearing before the attempt means any log left afterwards belongs to the latest run
            // only.
            TryClearFailure(launcherDirectory, id);
            return probeOnly
                ? CompanionAssemblyRunner.Probe(assemblyPath)
                : CompanionAssemblyRunner.Run(assemblyPath, arguments);
        }
        catch (Exception ex)
        {
            TryWriteFailure(launcherDirectory, id, ex);
            return 70;
        }
    }

    /// <summary>
    /// The log is overwritten and holds a round-trip timestamp followed by the exception text.
    /// Errors while logging are swallowed so Run can still return its exit code.
    /// </summary>
    private static void TryWriteFailure(string launcherDirectory, string id, Exception exception)
    {
        try
        {
            var logsDirectory = Path.Combine(launcherDirectory, "Logs");
            Directory.CreateDirectory(logsDirectory);
            var logPath = Path.Combine(logsDirectory, "companion-host-" + id + ".log");
            File.WriteAllText(logPath, DateTimeOffset.Now.ToString("O", CultureInfo.InvariantCulture) + Environment.NewLine + exception);
        }
        catch
        {
        }
    }

    private static void TryClearFailure(string launcherDirectory, string id)
    {
        try
        {
            var logPath = Path.Combine(launcherDirectory, "Logs", "companion-host-" + id + ".log");
            if (File.Exists(logPath))
                File.Delete(logPath);
        }
        catch
        {
        }
    }
}
