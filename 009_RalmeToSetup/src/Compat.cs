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
                // Under Mono the main module is the runtime, so this program's file is the entry
                // assembly there.
                using (var p = System.Diagnostics.Process.GetCurrentProcess())
                    return (Type.GetType("Mono.Runtime") == null ? p.MainModule?.FileName : System.Reflection.Assembly.GetEntryAssembly()?.Location)
                        ?? throw new InvalidOperationException("The current executable path is unavailable.");
            }
        }
    }
}
