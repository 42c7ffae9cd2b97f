namespace RalmeTo.Services;

internal static class AnnouncementPathResolver
{
    // The recordings are OMSI's, named for Windows whatever the system running the launcher.
    private static readonly char[] InvalidFileNameCharacters = "<>:\"/\\|?*".ToCharArray();

    /// <summary>
    /// Finds the active HOF's own recording of a stop, which the menu plays instead of the pst
    /// chain. Recordings sit in Vehicles\Announcements\&lt;HOF folder&gt;\ and are named after the
    /// stop as the bus script shows it. A recording under the full name (with its transfer marks,
    /// e.g. "Muzeum &lt;A&gt;", less the characters a file name cannot hold) is a complete
    /// announcement and always wins. One under the plain stop name only stands in when the pst
    /// chain has no file for the stop, since the chain would add the transfers. With
    /// <paramref name="nextStop"/> the next stop is looked up instead of the current one. Returns
    /// null when the HOF names no folder or no recording exists.
    /// </summary>
    internal static string? ResolvePreferredNativeAnnouncement(
        string omsiPath,
        string? hofAnnouncementFolder,
        string? currentStopFullName,
        string? nextStopFullName,
        string? currentStopName,
        string? nextStopName,
        bool composedStopFileExists,
        bool nextStop)
    {
        if (string.IsNullOrWhiteSpace(hofAnnouncementFolder))
        {
            return null;
        }

        string? fullName = nextStop ? nextStopFullName : currentStopFullName;
        string? plainName = nextStop ? nextStopName : currentStopName;
        string folder = Path.Combine(omsiPath, "Vehicles\\Announcements", hofAnnouncementFolder!.Trim());

        if (!string.IsNullOrWhiteSpace(fullName))
        {
            string fileName = string.Concat(fullName!.Trim().Where(character => Array.IndexOf(InvalidFileNameCharacters, character) < 0)).Trim();
            string fullPath = Path.Combine(folder, fileName + ".wav");
            if (fileName.Length > 0 && File.Exists(fullPath))
            {
                return fullPath;
            }
        }

        if (!composedStopFileExists && !string.IsNullOrWhiteSpace(plainName))
        {
            string plainPath = Path.Combine(folder, plainName!.Trim() + ".wav");
            if (File.Exists(plainPath))
            {
                return plainPath;
            }
        }

        return null;
    }
}
