using System;

namespace RalmeTo.Setup
{
    static class Compat
    {
        public static string ProcessPath
        {
            get
            {
                // Disposed after reading; a missing main module throws instead of returning null.
                using (var p = System.Diagnostics.Process.GetCurrentProcess())
                    return p.MainModule?.FileName ?? throw new InvalidOperationException("The current executable path is unavailable.");
            }
        }
    }
}
