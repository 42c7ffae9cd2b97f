using System.Windows.Forms;

namespace CitelnaPrahaLCD;

/// <summary>
/// WinForms members the code calls that .NET Framework 4.8 lacks (.NET Core 3+ has them).
/// </summary>
internal static class NetFrameworkShims
{
    extension(Application)
    {
        /// <summary>
        /// .NET Framework takes the DPI mode from the manifest and the thread's awareness context,
        /// which the caller sets just before; there is nothing more to set, so this reports false.
        /// </summary>
        public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;
    }
}
