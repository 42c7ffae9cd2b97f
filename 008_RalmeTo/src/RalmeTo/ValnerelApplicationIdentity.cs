/*
 * Sets an explicit AppUserModelID for the current process on Windows, which the shell uses to
 * identify and group its windows; elsewhere, or if the call throws, nothing happens.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace RalmeTo
{
    internal static class ValnerelApplicationIdentity
    {
        public const string AppUserModelId = "Valnerel.RalmeTo";

        public static void Apply()
        {
            if (!OperatingSystem.IsWindows())
                return;
            try
            {
                // The returned HRESULT is ignored.
                SetCurrentProcessExplicitAppUserModelID(AppUserModelId);
            }
            catch
            {
            }
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);
    }
}
