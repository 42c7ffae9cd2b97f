// Stand-in for the Windows shell's link object (CLSID_ShellLink with IShellLinkW and
// IPersistFile), which machines without the Windows shell lack. Save writes a plain text file
// under the link's name with one "Key=value" line each for the target, the working folder and the
// description, instead of a binary .lnk.
using System.IO;

namespace WindowsShell
{
    internal sealed class ShellLink
    {
        private string path = string.Empty, workingDirectory = string.Empty, description = string.Empty;

        public void SetPath(string file) => path = file;
        public void SetWorkingDirectory(string directory) => workingDirectory = directory;
        public void SetDescription(string name) => description = name;

        public void Save(string fileName, bool remember) =>
            File.WriteAllLines(fileName, new[] { "Target=" + path, "WorkingDirectory=" + workingDirectory, "Description=" + description });
    }
}
