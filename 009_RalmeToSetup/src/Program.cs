using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace RalmeTo.Setup
{
    internal static class Program
    {
        /// <summary>
        /// No arguments install into the suggested folder with the OMSI folder found on this
        /// machine. "--uninstall" is what the uninstall entry runs, and "--cleanup "dir" pid" is
        /// what BeginUninstall starts from its copy in the temp folder.
        /// </summary>
        private static int Main(string[] args)
        {
            try
            {
                if (args.Length == 0)
                {
                    if (!InstallerEngine.VerifyEmbeddedPayload())
                        throw new InvalidDataException("The installation payload is damaged.");
                    InstallerEngine.Install(InstallerEngine.SuggestedInstallDirectory, OmsiLocator.Find() ?? string.Empty, true, new ConsoleProgress());
                }
                else if (args.Length == 1 && args[0] == "--uninstall")
                    InstallerEngine.BeginUninstall();
                else if (args.Length == 3 && args[0] == "--cleanup")
                    Cleanup(args[1], int.Parse(args[2]));
                else
                {
                    Console.Error.WriteLine("Použití / Usage: [--uninstall | --cleanup \"<dir>\" <pid>]");
                    return 2;
                }
                return 0;
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine(exception.Message);
                return 1;
            }
        }

        /// <summary>
        /// Waits until the uninstaller that started this copy has exited, so that nothing in the
        /// install folder is still in use, then deletes the folder.
        /// </summary>
        private static void Cleanup(string directory, int processId)
        {
            try
            {
                // HasExited is polled, since Mono's WaitForExit returns at once for a process it
                // did not start.
                using (var process = Process.GetProcessById(processId))
                    while (!process.HasExited) Thread.Sleep(200);
            }
            catch (ArgumentException) { }
            if (Directory.Exists(directory)) Directory.Delete(directory, true);
        }

        private sealed class ConsoleProgress : IProgress<InstallProgress>
        {
            public void Report(InstallProgress value) =>
                Console.WriteLine($"{value.Percent,3} %  {value.Czech} / {value.English}");
        }
    }
}
