namespace RalmeTo.Setup
{
    internal static class ShellShortcut
    {
        /// <summary>
        /// Saves a shell link at lnkPath that starts target in workingDir, through the Windows
        /// shell's link object.
        /// </summary>
        public static void Create(string lnkPath, string target, string workingDir, string description)
        {
            var link = new WindowsShell.ShellLink();
            link.SetPath(target);
            link.SetWorkingDirectory(workingDir);
            link.SetDescription(description);
            link.Save(lnkPath, true);
        }
    }
}
