/*
 * Holds the launcher options and keeps one process-wide cached copy backed by an indented JSON
 * settings file. The store loads once, on first use, and falls back to defaults when the file is
 * missing or cannot be read or parsed. Save normalizes the caller's object, replaces the file
 * through a temporary file, swaps the cache and then raises Changed. Readers get a fresh clone
 * each time, so edits to a returned object do nothing until it is passed to Save.
 */
using System.IO;
using System.Text.Json;

namespace RalmeTo.Services;

internal sealed class LauncherSettings
{
    public bool ReflectionManagerEnabled { get; set; }
    public bool PerfLabEnabled { get; set; } = true;
    // Keep the V11RS tuned values as the default. Aggressive restores
    // Valnerel's maximum-throughput V11RS research preset.
    public string PerfLabProfile { get; set; } = "safe";
    public bool SmartPreferenceEnabled { get; set; } = true;
    public bool BoardingBalancerEnabled { get; set; } = true;
    public bool CitelnaPrahaEnabled { get; set; } = true;
    public bool ExternalPanelsEnabled { get; set; } = true;
    public bool ExternalPanelPhysicalEnabled { get; set; }
    public string ExternalPanelFrontAddress { get; set; } = "192.168.1.100";
    public string ExternalPanelSideAddress { get; set; } = "192.168.1.100";
    public string ExternalPanelRearAddress { get; set; } = "192.168.1.100";
    public int ExternalPanelPort { get; set; } = 50057;
    public int WheelchairFrequencyPercent { get; set; } = 100;
    public int BoardingRearPercent { get; set; } = 50;
    public bool RadioEnabled { get; set; } = true;
    public int RadioVolumePercent { get; set; } = 100;
    public bool InBusMapEnabled { get; set; } = true;
    public bool LowPowerMode { get; set; } = true;

    public LauncherSettings Clone() => (LauncherSettings)MemberwiseClone();

    public void Normalize()
    {
        // An unknown, blank or null profile falls back to "safe"; for example " Balanced " becomes
        // "balanced".
        var profile = PerfLabProfile?.Trim().ToLowerInvariant();
        PerfLabProfile = profile is "balanced" or "aggressive" ? profile : "safe";
        WheelchairFrequencyPercent = Math.Clamp(WheelchairFrequencyPercent, 0, 100);
        // The rear boarding share is limited to 25–75, so a saved 90 becomes 75.
        BoardingRearPercent = Math.Clamp(BoardingRearPercent, 25, 75);
        RadioVolumePercent = Math.Clamp(RadioVolumePercent, 0, 100);
        ExternalPanelFrontAddress = NormalizePanelAddress(ExternalPanelFrontAddress);
        ExternalPanelSideAddress = NormalizePanelAddress(ExternalPanelSideAddress);
        ExternalPanelRearAddress = NormalizePanelAddress(ExternalPanelRearAddress);
        // A port of 0 becomes 1, and anything above 65535 becomes 65535.
        ExternalPanelPort = Math.Clamp(ExternalPanelPort, 1, 65535);
    }

    private static string NormalizePanelAddress(string? value)
    {
        // A null address becomes an empty string, not the default address.
        var normalized = value?.Trim() ?? string.Empty;
        // Some saved endpoints may be DNS names; 253 is the DNS wire limit.
        return normalized.Length <= 253 ? normalized : normalized[..253];
    }
}

internal static class LauncherSettingsStore
{
    private static readonly object Sync = new();
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// LoadCore catches every exception, so this initializer gives defaults instead of failing the
    /// type.
    /// </summary>
    private static LauncherSettings current = LoadCore();

    public static LauncherSettings Current
    {
        get
        {
            // Cloning under the lock keeps callers from mutating the cached instance.
            lock (Sync)
                return current.Clone();
        }
    }

    public static event EventHandler? Changed;

    public static void Save(LauncherSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Normalization changes the caller's object in place.
        settings.Normalize();
        AppPaths.EnsureCreated();

        var content = JsonSerializer.Serialize(settings, JsonOptions);
        var temporaryPath = AppPaths.SettingsFile + ".tmp";
        // The lock serializes saves, because they all share one .tmp path.
        lock (Sync)
        {
            File.WriteAllText(temporaryPath, content);
            // The overwriting move replaces the settings file with the finished temporary file.
            File.Move(temporaryPath, AppPaths.SettingsFile, true);
            current = settings.Clone();
        }
        // The event runs after the lock is released, so handlers do not hold Sync and see the new
        // Current.
        Changed?.Invoke(null, EventArgs.Empty);
    }

    private static LauncherSettings LoadCore()
    {
        try
        {
            AppPaths.EnsureCreated();
            if (!File.Exists(AppPaths.SettingsFile))
                return new();
            // A JSON null literal yields defaults.
            var settings = JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(AppPaths.SettingsFile), JsonOptions) ?? new();
            settings.Normalize();
            return settings;
        }
        catch
        {
            return new();
        }
    }
}
