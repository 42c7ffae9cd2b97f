using System.Diagnostics;

/// <summary>
/// Members that .NET Framework 4.8 lacks and the parts call: float/double IsFinite and
/// Environment.TickCount64 (milliseconds of the monotonic clock, the one the state-event publisher
/// stamps its snapshots with). 001, 004 and 006 compile this one file.
/// </summary>
internal static class NetCompat
{
    extension(float)
    {
        public static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }

    extension(double)
    {
        public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

    extension(Environment)
    {
        public static long TickCount64 => Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency;
    }
}
