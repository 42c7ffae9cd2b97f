// Stand-in for OmsiHook: OMSI 2 cannot run here. Appends one line per write a program makes to the
// file named by OMSIHOOK_TRACE, so runs and tests can see what a program did.
using System.Globalization;

namespace OmsiHook;

internal static class Trace
{
    private static readonly object Sync = new();

    public static void Write(string line)
    {
        string? path = Environment.GetEnvironmentVariable("OMSIHOOK_TRACE");
        if (string.IsNullOrEmpty(path)) return;
        lock (Sync) File.AppendAllText(path, line + Environment.NewLine);
    }

    public static string Format(object? value) => Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
}
