namespace OmsiPerfLab;

/// <summary>
/// A protected program: its process name (without ".exe"), its executable path (null when it could
/// not be read, then any process of that name counts) and the title of the window it was picked by.
/// </summary>
internal sealed record ProtectedProcessTarget(string ProcessName, string? ExecutablePath, string? WindowTitle);
