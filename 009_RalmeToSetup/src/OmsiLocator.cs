using System;
using System.IO;

namespace RalmeTo.Setup
{
    internal static class OmsiLocator
    {
        /// <summary>
        /// Returns the first saved OMSI folder that holds Omsi.exe, or null. The installer's own
        /// %LOCALAPPDATA%\RalmeTo\omsi-path.txt comes first, then omsi_path_config.txt, which the
        /// older launcher keeps next to itself and reads from its working folder.
        /// </summary>
        public static string? Find()
        {
            string[] files =
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalmeTo", "omsi-path.txt"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "omsi_path_config.txt"),
                Path.Combine(Environment.CurrentDirectory, "omsi_path_config.txt")
            };
            foreach (var file in files)
            {
                try
                {
                    if (!File.Exists(file)) continue;
                    var directory = File.ReadAllText(file).Trim();
                    if (directory.Length > 0 && File.Exists(Path.Combine(directory, "Omsi.exe")))
                        return Path.GetFullPath(directory);
                }
                catch { }
            }
            return null;
        }
    }
}
