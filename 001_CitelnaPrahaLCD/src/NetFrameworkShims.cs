using System.Diagnostics;
using System.Windows.Forms;

namespace CitelnaPrahaLCD;

/// <summary>
/// Members the code calls that .NET Framework 4.8 lacks (.NET Core 3+ has them).
/// </summary>
internal static class NetFrameworkShims
{
    extension(double)
    {
        public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
    }

    extension(float)
    {
        public static bool IsFinite(float f) => !float.IsNaN(f) && !float.IsInfinity(f);
    }

    extension(Environment)
    {
        public static long TickCount64 => (long)(Stopwatch.GetTimestamp() * (1000.0 / Stopwatch.Frequency));
    }

    extension(Application)
    {
        /// <summary>
        /// .NET Framework takes the DPI mode from the manifest and the thread's awareness context,
        /// which the caller sets just before; there is nothing more to set, so this reports false.
        /// </summary>
        public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;
    }
}
