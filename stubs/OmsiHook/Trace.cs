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

    /// <summary>A struct with fields is shown field by field, e.g. {x=1, y=0, z=2}.</summary>
    public static string Format(object? value) =>
        value is { } v && v.GetType() is { IsValueType: true, IsPrimitive: false, IsEnum: false } type && type.GetFields().Length > 0
            ? "{" + string.Join(", ", type.GetFields().Select(field => field.Name + "=" + Format(field.GetValue(v)))) + "}"
            : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
}
