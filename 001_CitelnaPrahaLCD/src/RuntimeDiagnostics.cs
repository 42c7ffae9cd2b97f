/*
 * Writes the latest diagnostic text, with a timestamp, to citelna-runtime.log in the application
 * directory, overwriting the file on each write. Writes are rate-limited and shared across threads
 * by one lock.
 */
using System;
using System.IO;
using System.Text;

namespace CitelnaPrahaLCD;

internal static class RuntimeDiagnostics
{
    private static readonly object Sync = new();
    private static readonly string PathName = Path.Combine(AppContext.BaseDirectory, "citelna-runtime.log");
    private static string lastText = string.Empty;
    private static long lastWriteMs;

    public static void Write(string text, bool force = false)
    {
        long now = Environment.TickCount64;
        lock (Sync)
        {
            // Unless forced, any text is skipped within 1 second of the last write, and the same
            // text within 5 seconds.
            if ((!force && string.Equals(lastText, text, StringComparison.Ordinal) && now - lastWriteMs < 5_000) ||
                (!force && now - lastWriteMs < 1_000))
            {
                return;
            }

            lastText = text;
            lastWriteMs = now;
            try
            {
                // Write errors are ignored, and the timestamps above still advance.
                File.WriteAllText(PathName, $"{DateTimeOffset.Now:O}\r\n{text}\r\n", new UTF8Encoding(false));
            }
            catch
            {
            }
        }
    }
}
