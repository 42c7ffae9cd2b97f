
/*
 * Appends one timestamped line per call to wheelchair-lifecycle.log in the log directory,
 * serialising writes with a shared lock and swallowing every exception.
 */
namespace RalmeTo.Services;
internal static class WheelchairLifecycleTrace
{
    private static readonly object Sync = new();

    internal static void Write(string message)
    {
        try
        {
            AppPaths.EnsureCreated();
            // The O format gives a round-trip ISO 8601 timestamp including the offset.
            string line = $"{DateTimeOffset.Now:O} {message}{Environment.NewLine}";
            lock (Sync)
            {
                File.AppendAllText(Path.Combine(AppPaths.LogDirectory, "wheelchair-lifecycle.log"), line);
            }
        }
        catch
        {
            // Tracing must never alter gameplay control flow.
        }
    }
}
