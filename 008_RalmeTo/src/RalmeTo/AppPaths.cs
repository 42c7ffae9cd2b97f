namespace RalmeTo;

/// <summary>
/// The launcher's own data folder, %LOCALAPPDATA%\RalmeTo, where the installer also leaves the
/// OMSI folder it found (omsi-path.txt).
/// </summary>
internal static class AppPaths
{
    public static string DataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalmeTo");

    public static string SettingsFile => Path.Combine(DataDirectory, "settings.json");

    public static string LogDirectory => Path.Combine(DataDirectory, "Logs");

    public static void EnsureCreated()
    {
        Directory.CreateDirectory(DataDirectory);
        Directory.CreateDirectory(LogDirectory);
    }

    /// <summary>
    /// The OMSI folder from the installer's omsi-path.txt, else from the older launcher's
    /// omsi_path_config.txt beside the program; empty when neither names one.
    /// </summary>
    public static string LoadOmsiPath()
    {
        foreach (var file in new[]
                 {
                     Path.Combine(DataDirectory, "omsi-path.txt"),
                     Path.Combine(AppContext.BaseDirectory, "omsi_path_config.txt")
                 })
        {
            if (File.Exists(file))
            {
                var directory = File.ReadAllText(file).Trim();
                if (directory.Length > 0)
                    return directory;
            }
        }

        return string.Empty;
    }
}
