// Types of .NET 7+ (System.Text.RegularExpressions) and .NET Core 3+ WinForms that the code names
// and .NET Framework 4.8 lacks; see NetFrameworkShims.
namespace System.Text.RegularExpressions
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    internal sealed class GeneratedRegexAttribute(string pattern, RegexOptions options) : Attribute
    {
        public string Pattern { get; } = pattern;

        public RegexOptions Options { get; } = options;
    }
}

namespace System.Windows.Forms
{
    internal enum HighDpiMode
    {
        PerMonitorV2 = 3
    }
}
