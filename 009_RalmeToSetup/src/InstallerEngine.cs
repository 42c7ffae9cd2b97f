/*
 * Installs the launcher from a zip archive embedded in the assembly. Install checks the archive's
 * SHA-256 against a fixed value and extracts it into a staging folder beside the target. It then
 * swaps that folder into place, keeping files under Data from the previous copy, and checks that a
 * fixed list of files arrived non-empty. When a game folder is given, it copies a manifest of
 * plugin and asset files there, backing up any differing file it overwrites, and finally creates
 * shortcuts and a per-user uninstall registry entry. InstallDirectory is shared state: Install
 * sets it first, and process stopping, verification, shortcuts, registration and uninstall all
 * read it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.Win32;

namespace RalmeTo.Setup
{
internal static class InstallerEngine
{
    /// <summary>
    /// Name of the manifest resource holding the zip archive; both VerifyEmbeddedPayload and
    /// Install hash it against PayloadSha256 before using it.
    /// </summary>
    private const string PayloadResource = "RalmeTo.Setup.Payload.zip";
    /// <summary>
    /// Expected SHA-256 of the whole resource stream as hex with no separators, the same format
    /// ComputeSha256 returns; the comparison ignores case.
    /// </summary>
    private const string PayloadSha256 = "DEBA471727F54E20DEE3C77A54E2084A028754854ACE1D8C6522AF750F5D5748";
    /// <summary>
    /// Computed once during static initialization: the game folder's RalmeTo subfolder when the
    /// game is found, else a RalmeTo subfolder of the user's documents folder.
    /// </summary>
    public static string DefaultInstallDirectory { get; } = ResolveDefaultInstallDirectory();
    /// <summary>
    /// Declared after DefaultInstallDirectory so static initialization has already set that
    /// property when ResolveRunningInstallDirectory falls back to it; Install overwrites this with
    /// the normalized target before any other step reads it.
    /// </summary>
    public static string InstallDirectory { get; private set; } = ResolveRunningInstallDirectory();
    /// <summary>
    /// Pairs of a path relative to the installed launcher folder and a path relative to the game
    /// folder; InstallOmsiPayload copies each source to its target and CountOmsiPayloadFailures
    /// rechecks them. The first entry is renamed on copy, so its target name differs from its
    /// source.
    /// </summary>
    private static readonly OmsiIntegrationFile[] OmsiIntegrationManifest =
    {
        new OmsiIntegrationFile(@"Native\OmsiHookInvoker.reset-safe-v2.dll", @"plugins\OmsiHookInvoker.dll"),
        new OmsiIntegrationFile(@"Native\OmsiHookRPCPlugin.dll", @"plugins\OmsiHookRPCPlugin.dll"),
        new OmsiIntegrationFile(@"Native\OmsiHookRPCPluginNE.dll", @"plugins\OmsiHookRPCPluginNE.dll"),
        new OmsiIntegrationFile(@"Native\OmsiHookRPCPlugin.deps.json", @"plugins\OmsiHookRPCPlugin.deps.json"),
        new OmsiIntegrationFile(@"Native\OmsiHookRPCPlugin.runtimeconfig.json", @"plugins\OmsiHookRPCPlugin.runtimeconfig.json"),
        new OmsiIntegrationFile(@"Native\OmsiHookRPCPlugin.opl", @"plugins\OmsiHookRPCPlugin.opl"),
        new OmsiIntegrationFile(@"OmsiHook.dll", @"plugins\OmsiHook.dll"),
        new OmsiIntegrationFile(@"OmsiHook.pdb", @"plugins\OmsiHook.pdb"),
        new OmsiIntegrationFile(@"Assets\Omsi\Humans\aXYZ\model\valnerel_wheelchair_integrated.o3d", @"Humans\aXYZ\model\valnerel_wheelchair_integrated.o3d"),
        new OmsiIntegrationFile(@"Assets\Omsi\Humans\aXYZ\texture\valnerel_vozickar_chair.png", @"Humans\aXYZ\texture\valnerel_vozickar_chair.png"),
        new OmsiIntegrationFile(@"Assets\Omsi\Sceneryobjects\177\semafory\preference_test_nomatl.sco", @"Sceneryobjects\177\semafory\preference_test_nomatl.sco"),
        new OmsiIntegrationFile(@"Assets\Omsi\Sceneryobjects\177\semafory\model\preference.o3d", @"Sceneryobjects\177\semafory\model\preference.o3d"),
        new OmsiIntegrationFile(@"Assets\Omsi\Sceneryobjects\177\semafory\texture\pref.png", @"Sceneryobjects\177\semafory\texture\pref.png"),
        new OmsiIntegrationFile(@"Assets\Omsi\Sceneryobjects\177\semafory\texture\prefN.png", @"Sceneryobjects\177\semafory\texture\prefN.png"),
        new OmsiIntegrationFile(@"Assets\Omsi\Sceneryobjects\177\semafory\script\preference_varlist.txt", @"Sceneryobjects\177\semafory\script\preference_varlist.txt"),
        new OmsiIntegrationFile(@"Assets\Omsi\Sceneryobjects\177\semafory\script\preference_stringvarlist.txt", @"Sceneryobjects\177\semafory\script\preference_stringvarlist.txt")
    };
    /// <summary>
    /// Relative paths that must each exist with non-zero length, checked in the embedded zip by
    /// VerifyEmbeddedPayload and on disk after the swap by VerifyApplicationPayload. Backslash
    /// separators are required because zip entry names are converted to backslashes before lookup.
    /// </summary>
    private static readonly string[] CriticalApplicationFiles =
    {
        "Ralmeto.exe","Ralmeto.dll","Ralmeto.deps.json","Ralmeto.runtimeconfig.json","coreclr.dll","hostfxr.dll","hostpolicy.dll",
        "OmsiHook.dll","Native\\OmsiHookInvoker.reset-safe-v2.dll","Native\\OmsiHookRPCPlugin.dll","Native\\OmsiHookRPCPluginNE.dll","Native\\OmsiHookRPCPlugin.opl",
        "Companions\\PerfLab\\OmsiPerfLab.exe","Companions\\PerfLab\\OmsiPerfLab.dll","Companions\\SmartPreference\\OmsiSmartPreference.exe","Companions\\SmartPreference\\OmsiSmartPreference.dll",
        "Companions\\BoardingBalancer\\OmsiBoardingBalancer.exe","Companions\\BoardingBalancer\\OmsiBoardingBalancer.dll","Companions\\CitelnaPraha\\CitelnaPrahaLCD.exe","Companions\\CitelnaPraha\\CitelnaPrahaLCD.dll","Companions\\CitelnaPraha\\Panel\\citelnapraha\\stops.json",
        "Companions\\ReflectionManager\\ReflectionRestoreTool.exe","Companions\\ReflectionManager\\ReflectionRestoreTool.dll","mapaPidExecutable\\mapa.exe","mapaPidExecutable\\mapa.dll","Data\\GpsAnnouncements\\Routes\\1441.json",
        "Data\\GpsAnnouncements\\Routes\\1442.json","Data\\GpsAnnouncements\\Routes\\1451.json","Data\\GpsAnnouncements\\Routes\\1521.json","Data\\GpsAnnouncements\\Routes\\1522.json",
        "Data\\GpsAnnouncements\\Routes\\1771.json","Data\\GpsAnnouncements\\Routes\\1772.json","Data\\GpsAnnouncements\\Routes\\1951.json","Data\\GpsAnnouncements\\Routes\\1952.json",
        "Data\\GpsAnnouncements\\Routes\\2001.json","Data\\GpsAnnouncements\\Routes\\2002.json","Data\\GpsAnnouncements\\Routes\\2021.json","Data\\GpsAnnouncements\\Routes\\2022.json",
        "Data\\GpsAnnouncements\\Routes\\90551.json","Data\\GpsAnnouncements\\Routes\\90552.json","Assets\\DriverCard\\karta.png",
        "Assets\\Omsi\\Humans\\aXYZ\\model\\valnerel_wheelchair_integrated.o3d","Assets\\Omsi\\Humans\\aXYZ\\texture\\valnerel_vozickar_chair.png",
        "Assets\\Omsi\\Sceneryobjects\\177\\semafory\\model\\preference.o3d",
        "kolize\\sor-nb12-dpp.json","kolize\\sor-nb18-dpp.json","kolize\\sor-nbh18-dpp.json","kolize\\solaris-urbino-iv-dpp.json"
    };
    /// <summary>
    /// Per-user programs folder; SuggestedInstallDirectory ignores a previous install location
    /// equal to this path and suggests DefaultInstallDirectory instead.
    /// </summary>
    private static readonly string LegacyDefaultInstallDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "RalmeTo");

    /// <summary>
    /// Any failure to find OMSI falls back to Documents\RalmeTo.
    /// </summary>
    private static string ResolveDefaultInstallDirectory()
    {
        try
        {
            var omsiDirectory = OmsiLocator.Find();
            // A blank result is treated like an exception: both fall through to the documents
            // folder.
            if (!string.IsNullOrWhiteSpace(omsiDirectory))
                return Path.Combine(omsiDirectory, "RalmeTo");
        }
        catch { }
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "RalmeTo");
    }

    /// <summary>
    /// Prefers the InstallLocation of an existing per-user uninstall entry so a reinstall goes to
    /// the same place. A missing key, a blank or drive-root value, the legacy default, or any
    /// registry error all yield DefaultInstallDirectory.
    /// </summary>
    public static string SuggestedInstallDirectory
    {
        get
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Uninstall\RalmeTo"))
                {
                    // A missing key or value becomes an empty string, which
                    // TryNormalizeInstallDirectory rejects, so the previous path is used only when
                    // it normalizes.
                    if (TryNormalizeInstallDirectory(key?.GetValue("InstallLocation") as string ?? string.Empty,
                            out var previous, out _) &&
                        !string.Equals(previous, LegacyDefaultInstallDirectory, StringComparison.OrdinalIgnoreCase))
                        return previous;
                }
            }
            catch { }
            return DefaultInstallDirectory;
        }
    }

    private static string ResolveRunningInstallDirectory()
    {
        try
        {
            // The running copy counts as installed only when Ralmeto.exe sits next to it.
            var executableDirectory = Path.GetDirectoryName(Compat.ProcessPath);
            // A null ProcessPath gives a null directory name and falls back; GetFullPath resolves
            // any relative segments in the result.
            if (!string.IsNullOrWhiteSpace(executableDirectory) &&
                File.Exists(Path.Combine(executableDirectory, "Ralmeto.exe")))
                return Path.GetFullPath(executableDirectory);
        }
        catch { }
        return DefaultInstallDirectory;
    }

    /// <summary>
    /// Expands environment variables, trims whitespace, resolves to an absolute path and strips
    /// trailing separators, so " %USERPROFILE%\Games\ " becomes the profile path plus "\Games".
    /// Every failure, including the two validation throws, becomes the error text and a false
    /// return, so callers never get an exception from here.
    /// </summary>
    public static bool TryNormalizeInstallDirectory(string value, out string normalized, out string error)
    {
        // Both outs start as empty strings. normalized is assigned before the drive-root check, so
        // when that check fails it still holds the resolved path.
        normalized = error = string.Empty;
        try
        {
            if (string.IsNullOrWhiteSpace(value)) throw new InvalidDataException("Select an installation folder.");
            normalized = Path.GetFullPath(Environment.ExpandEnvironmentVariables(value.Trim()))
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // The root is trimmed the same way: "C:\" normalizes to "C:", its root also trims to
            // "C:", and the two compare equal, so the drive root is rejected.
            var root = Path.GetPathRoot(normalized)?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (string.IsNullOrWhiteSpace(root) || string.Equals(normalized, root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The launcher cannot be installed directly in a drive root.");
            return true;
        }
        catch (Exception exception)
        {
            // GetBaseException returns the innermost exception's message, so a wrapped path-format
            // error still shows its own text.
            error = exception.GetBaseException().Message;
            return false;
        }
    }

    /// <summary>
    /// Returns the input unchanged if it does not normalize or no game folder is given. Otherwise
    /// it returns the normalized path, replaced by the game folder's RalmeTo subfolder when it
    /// would land on the game folder itself or on a reserved subfolder. Errors while inspecting the
    /// game folder also yield the normalized path.
    /// </summary>
    public static string RedirectReservedOmsiInstallDirectory(string installDirectory, string omsiDirectory)
    {
        if (!TryNormalizeInstallDirectory(installDirectory, out var normalized, out _) ||
            string.IsNullOrWhiteSpace(omsiDirectory))
            return installDirectory;

        try
        {
            var fullOmsi = Path.GetFullPath(omsiDirectory)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!File.Exists(Path.Combine(fullOmsi, "Omsi.exe"))) return normalized;
            // The parent is trimmed like fullOmsi so the equality test below compares like forms;
            // a null parent becomes empty and never matches.
            var parent = Directory.GetParent(normalized)?.FullName?
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) ?? string.Empty;
            var installName = Path.GetFileName(normalized);
            string[] reserved = { "Weather", "maps", "Vehicles", "Humans", "Sceneryobjects", "Splines",
                "plugins", "Fonts", "Texture", "TicketPacks", "Announcements" };
            // An install path equal to the OMSI folder, or to one of its reserved subfolders (for
            // example "C:\OMSI\maps"), is redirected to "C:\OMSI\RalmeTo". This happens only when
            // Omsi.exe is present there.
            if (string.Equals(normalized, fullOmsi, StringComparison.OrdinalIgnoreCase) ||
                (string.Equals(parent, fullOmsi, StringComparison.OrdinalIgnoreCase) &&
                 reserved.Any(folder => string.Equals(folder, installName, StringComparison.OrdinalIgnoreCase))))
                return Path.Combine(fullOmsi, "RalmeTo");
        }
        catch { }
        return normalized;
    }

    /// <summary>
    /// Returns false only on a hash mismatch or a missing critical file; a missing resource throws
    /// instead. The stream is rewound after hashing because ComputeSha256 reads it to the end.
    /// </summary>
    public static bool VerifyEmbeddedPayload()
    {
        using (var payload = typeof(InstallerEngine).Assembly.GetManifestResourceStream(PayloadResource)
            ?? throw new InvalidDataException("Embedded installation payload is missing."))
        {
            if (!string.Equals(ComputeSha256(payload), PayloadSha256, StringComparison.OrdinalIgnoreCase)) return false;
            payload.Position = 0;
            using (var archive = new ZipArchive(payload, ZipArchiveMode.Read, leaveOpen: true))
            {
                // Folder entries have an empty Name and zero-length files are left out, so a
                // critical file present only as an empty entry fails the check. Forward slashes
                // become backslashes to match CriticalApplicationFiles.
                var entries = new HashSet<string>(
                    archive.Entries.Where(entry => !string.IsNullOrEmpty(entry.Name) && entry.Length > 0)
                        .Select(entry => entry.FullName.Replace('/', '\\')),
                    StringComparer.OrdinalIgnoreCase);
                return CriticalApplicationFiles.All(entries.Contains);
            }
        }
    }

    /// <summary>
    /// Order matters. The hash is checked before anything is extracted. The application swap comes
    /// before the game-folder step because manifest sources are read from the installed folder.
    /// Shortcuts and registration run last so they see the final files. Errors up to verification
    /// reach the caller; game-folder, shortcut and registration problems are swallowed or only
    /// reported as progress.
    /// </summary>
    public static void Install(string installDirectory, string omsiDirectory, bool createDesktopShortcut,
        IProgress<InstallProgress> progress, bool registerWithWindows = true)
    {
        if (!TryNormalizeInstallDirectory(installDirectory, out var normalizedInstallDirectory, out var error))
            throw new InvalidDataException(error);
        // Set first because InstallApplication, StopInstalledProcesses, VerifyApplicationPayload,
        // CreateShortcuts and RegisterUninstaller all read this static property.
        InstallDirectory = normalizedInstallDirectory;
        var parent = Directory.GetParent(InstallDirectory)?.FullName
            ?? throw new InvalidOperationException("Invalid installation directory.");
        Directory.CreateDirectory(parent);
        // Staging sits in the same parent as the target, so the later Directory.Move stays on one
        // volume; the random eight-hex-character suffix gives each run its own folder.
        var staging = Path.Combine(parent, ".TL-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(staging);
        try
        {
            progress.Report(new InstallProgress(4, "Ověřuji instalační balík…", "Verifying installation package…"));
            using (var payload = typeof(InstallerEngine).Assembly.GetManifestResourceStream(PayloadResource)
                ?? throw new InvalidDataException("Embedded installation payload is missing."))
            {
                if (!string.Equals(ComputeSha256(payload), PayloadSha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("The installation payload is damaged.");
                // Rewind after hashing, since ComputeSha256 leaves the position at the end.
                payload.Position = 0;
                progress.Report(new InstallProgress(12, "Rozbaluji soubory…", "Extracting files…"));
                var source = Path.Combine(staging, "payload");
                // Extracted into staging\payload. InstallApplication then moves that folder away,
                // so after success the finally block removes a staging folder that no longer holds
                // it.
                ExtractSafely(payload, source);
                progress.Report(new InstallProgress(42, "Instaluji launcher a moduly…", "Installing the launcher and modules…"));
                InstallApplication(source);
                VerifyApplicationPayload();
                if (!string.IsNullOrWhiteSpace(omsiDirectory))
                {
                    progress.Report(new InstallProgress(72, "Instaluji integraci OMSI…", "Installing OMSI integration…"));
                    // The manifest sources are read from InstallDirectory, which now holds the
                    // moved payload.
                    TryInstallOmsiIntegration(InstallDirectory, omsiDirectory, progress);
                }
                progress.Report(new InstallProgress(88, "Vytvářím zástupce…", "Creating shortcuts…"));
                // When false, no shortcut or uninstall entry is written. The two steps are guarded
                // separately, so one failing does not skip the other.
                if (registerWithWindows)
                {
                    try { CreateShortcuts(createDesktopShortcut); } catch { }
                    try { RegisterUninstaller(); } catch { }
                }
                progress.Report(new InstallProgress(100, "Hotovo.", "Done."));
            }
        }
        finally
        {
            // Runs on success and on failure, deleting any extracted payload left by a failed run;
            // deletion errors are ignored.
            try { if (Directory.Exists(staging)) Directory.Delete(staging, true); } catch { }
        }
    }

    /// <summary>
    /// Every entry's resolved target must lie strictly inside destination. With a root of
    /// C:\x\.TL-ab12cd34\payload, an entry named ..\..\evil.dll resolves outside it, fails the
    /// prefix test, and the whole extraction stops with an exception.
    /// </summary>
    private static void ExtractSafely(Stream archiveStream, string destination)
    {
        Directory.CreateDirectory(destination);
        var root = Path.GetFullPath(destination);
        var rootWithSeparator = root + Path.DirectorySeparatorChar;
        using (var archive = new ZipArchive(archiveStream, ZipArchiveMode.Read, leaveOpen: true))
        {
            foreach (var entry in archive.Entries)
            {
                var relative = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                var target = Path.GetFullPath(Path.Combine(destination, relative));
                if (!target.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("The installation payload contains an unsafe path.");
                // An empty Name marks a folder entry, whose FullName ends with a separator; it
                // only creates the directory.
                if (string.IsNullOrEmpty(entry.Name))
                {
                    Directory.CreateDirectory(target);
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // File.Create truncates an existing file, so if an entry name repeats, the last
                // copy wins.
                using (var input = entry.Open())
                using (var output = File.Create(target))
                    input.CopyTo(output);
            }
        }
    }

    /// <summary>
    /// Replaces the installed folder wholesale. The old folder is renamed to a unique .old-
    /// sibling, the staged folder is moved into its place, Data files are carried over, and the old
    /// folder is removed. If a step fails while the target folder is missing, the backup is renamed
    /// back before rethrowing.
    /// </summary>
    private static void InstallApplication(string source)
    {
        if (!File.Exists(Path.Combine(source, "Ralmeto.exe")))
            throw new InvalidDataException("Launcher executable is missing from the payload.");
        // Tools running from the install roots are closed first, since their open files can block
        // the folder rename.
        StopInstalledProcesses();
        var parent = Directory.GetParent(InstallDirectory)?.FullName
            ?? throw new InvalidOperationException("Invalid installation directory.");
        Directory.CreateDirectory(parent);
        var backup = InstallDirectory + ".old-" + Guid.NewGuid().ToString("N");
        bool moved = false;
        try
        {
            // moved records whether the old folder now exists as the backup, so the catch only
            // restores when there is something to restore.
            if (Directory.Exists(InstallDirectory)) { Directory.Move(InstallDirectory, backup); moved = true; }
            Directory.Move(source, InstallDirectory);
            if (moved)
            {
                PreserveUserData(backup, InstallDirectory);
                // A failed backup removal is ignored, and the .old- folder then stays next to the
                // install.
                try { Directory.Delete(backup, true); } catch { }
            }
        }
        catch
        {
            // Restores only if the new folder never arrived. If the move succeeded and
            // PreserveUserData threw, the new folder stays, the backup is kept, and the exception
            // propagates.
            if (moved && !Directory.Exists(InstallDirectory) && Directory.Exists(backup))
                Directory.Move(backup, InstallDirectory);
            throw;
        }
    }

    /// <summary>
    /// Merges the previous Data tree into the new one without overwriting. Files shipped in the new
    /// payload win, and only files it lacks are copied, so a user-added Data\x.json is kept while
    /// Data\GpsAnnouncements\Routes\1441.json comes from the new payload. The first loop recreates
    /// folders, including empty ones.
    /// </summary>
    private static void PreserveUserData(string previousDirectory, string currentDirectory)
    {
        var previousData = Path.Combine(previousDirectory, "Data");
        if (!Directory.Exists(previousData)) return;
        var currentData = Path.Combine(currentDirectory, "Data");
        foreach (var directory in Directory.EnumerateDirectories(previousData, "*", SearchOption.AllDirectories))
        {
            // Cutting off the Data path prefix and any leading separator leaves the path relative
            // to Data.
            var relative = directory.Substring(previousData.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            Directory.CreateDirectory(Path.Combine(currentData, relative));
        }
        foreach (var file in Directory.EnumerateFiles(previousData, "*", SearchOption.AllDirectories))
        {
            var relative = file.Substring(previousData.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var target = Path.Combine(currentData, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            if (!File.Exists(target)) File.Copy(file, target, false);
        }
    }

    /// <summary>
    /// For each listed name, closes only instances whose executable lies under a known install
    /// root, leaving same-named programs elsewhere alone. It first asks the main window to close
    /// and waits up to 3 seconds, then kills the process and waits up to 5 seconds. Processes whose
    /// module path cannot be read are skipped, and all errors are ignored.
    /// </summary>
    private static void StopInstalledProcesses()
    {
        string[] names = { "Ralmeto", "CitelnaPrahaLCD", "OmsiBoardingBalancer", "OmsiSmartPreference", "OmsiPerfLab", "SmartPreference", "PerfLab", "AntiBugCarRemover" };
        string[] roots = GetKnownInstallRoots();
        foreach (var name in names)
        foreach (var process in Process.GetProcessesByName(name))
        using (process)
        {
            string path;
            // Reading MainModule can throw, for example when access is denied; such processes are
            // skipped.
            try { path = process.MainModule?.FileName ?? string.Empty; }
            catch { continue; }
            if (!IsInsideAnyRoot(path, roots)) continue;
            // CloseMainWindow returns false for a process without a main window, which goes
            // straight to Kill.
            try { if (!process.CloseMainWindow() || !process.WaitForExit(3000)) { process.Kill(); process.WaitForExit(5000); } }
            catch { }
        }
    }

    /// <summary>
    /// Collects the current InstallDirectory and the registered InstallLocation as full paths
    /// without trailing separators, deduplicated ignoring case. A process under either the new or
    /// the previously registered folder is therefore stopped; values that fail to resolve are
    /// dropped.
    /// </summary>
    private static string[] GetKnownInstallRoots()
    {
        var roots = new List<string>();
        Add(InstallDirectory);
        try
        {
            using (var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Uninstall\RalmeTo"))
            {
                Add(key?.GetValue("InstallLocation") as string ?? string.Empty);
            }
        }
        catch { }
        return roots.ToArray();

        void Add(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            try
            {
                var full = Path.GetFullPath(value).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (!roots.Any(x => string.Equals(x, full, StringComparison.OrdinalIgnoreCase))) roots.Add(full);
            }
            catch { }
        }
    }

    private static bool IsInsideAnyRoot(string path, string[] roots)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        try
        {
            var full = Path.GetFullPath(path);
            // The separator suffix keeps "C:\Games\RalmeTo2" from matching the root
            // "C:\Games\RalmeTo". Roots are stored without a trailing separator.
            return roots.Any(root => full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
        }
        catch { return false; }
    }

    /// <summary>
    /// Runs after the swap. The first missing or empty file throws an IOException naming its
    /// relative path, which leaves Install with the new folder already in place.
    /// </summary>
    private static void VerifyApplicationPayload()
    {
        foreach (var relative in CriticalApplicationFiles)
        {
            var target = Path.Combine(InstallDirectory, relative);
            if (!File.Exists(target) || new FileInfo(target).Length <= 0)
                throw new IOException("Installed launcher component failed verification: " + relative);
        }
    }

    /// <summary>
    /// Never throws. It adds up failures from the copy pass and the recheck pass, and any exception
    /// adds one more. Only whether the total is non-zero matters: it turns into a warning progress
    /// report at 84 percent rather than an error.
    /// </summary>
    private static void TryInstallOmsiIntegration(string applicationSource, string omsiDirectory,
        IProgress<InstallProgress> progress)
    {
        int failures = 0;
        try
        {
            // A file that fails here also fails the recheck, so it can be counted twice; only a
            // non-zero total is used.
            failures += InstallOmsiPayload(applicationSource, omsiDirectory);
            try { DisableLegacyReflectionManager(omsiDirectory); }
            catch { }
            failures += CountOmsiPayloadFailures(applicationSource, omsiDirectory);
            // The game path is saved only when Omsi.exe and the maps, Vehicles and Humans folders
            // all exist.
            if (IsCompleteOmsiInstallation(omsiDirectory))
            {
                try { SaveOmsiPath(omsiDirectory); }
                catch { }
            }
        }
        catch
        {
            failures++;
        }
        if (failures > 0)
            progress.Report(new InstallProgress(84, "Launcher je nainstalovaný; některé soubory OMSI se aktualizují při příštím spuštění instalátoru.",
                "The launcher is installed; some OMSI files will be updated the next time the installer runs."));
    }

    /// <summary>
    /// Returns how many manifest entries could not be placed; without Omsi.exe nothing is copied
    /// and every entry counts as failed. Each source must exist inside the application folder and
    /// each destination must lie inside the game folder. Identical files are skipped, and a
    /// differing existing file is first copied to a per-run backup folder under the same relative
    /// path.
    /// </summary>
    private static int InstallOmsiPayload(string applicationSource, string omsiDirectory)
    {
        var fullOmsi = Path.GetFullPath(omsiDirectory);
        if (!File.Exists(Path.Combine(fullOmsi, "Omsi.exe"))) return OmsiIntegrationManifest.Length;
        int failures = 0;
        // One backup folder per run, named from local time to the second; it is only created when
        // a file actually needs backing up.
        var backupRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RalmeTo", "Backups", "installer-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        foreach (var item in OmsiIntegrationManifest)
        {
            try
            {
                var source = Path.GetFullPath(Path.Combine(applicationSource, item.Source));
                if (!source.StartsWith(Path.GetFullPath(applicationSource).TrimEnd(
                        Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase) || !File.Exists(source))
                {
                    failures++;
                    continue;
                }

                var target = item.Target;
                var destination = Path.GetFullPath(Path.Combine(fullOmsi, target));
                if (!destination.StartsWith(fullOmsi.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                        + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    failures++;
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                if (File.Exists(destination))
                {
                    try
                    {
                        // continue skips the copy for an identical file. A failed backup is
                        // ignored and the copy still proceeds.
                        if (FilesEqual(source, destination)) continue;
                        var backup = Path.Combine(backupRoot, target);
                        Directory.CreateDirectory(Path.GetDirectoryName(backup));
                        File.Copy(destination, backup, true);
                    }
                    catch { }
                }
                if (!TryCopyFile(source, destination)) failures++;
            }
            catch { failures++; }
        }
        return failures;
    }

    /// <summary>
    /// Makes up to three attempts with 150 ms pauses between them and none after the last, which
    /// covers a briefly locked destination; returns false after the third failure.
    /// </summary>
    private static bool TryCopyFile(string source, string destination)
    {
        for (int attempt = 0; attempt < 3; attempt++)
        {
            try { File.Copy(source, destination, true); return true; }
            catch { if (attempt < 2) Thread.Sleep(150); }
        }
        return false;
    }

    /// <summary>
    /// Compares lengths first; only files of equal length are read in full and compared by SHA-256.
    /// </summary>
    private static bool FilesEqual(string first, string second)
    {
        var firstInfo = new FileInfo(first);
        var secondInfo = new FileInfo(second);
        if (firstInfo.Length != secondInfo.Length) return false;
        using (var firstStream = File.OpenRead(first))
        using (var secondStream = File.OpenRead(second))
            return ComputeSha256(firstStream).Equals(ComputeSha256(secondStream),
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Recheck after the copy pass: counts entries whose destination is missing or differs from the
    /// source, and any error counts as a failure. Unlike InstallOmsiPayload, it does not check for
    /// Omsi.exe, so when nothing was copied every missing destination is counted here too.
    /// </summary>
    private static int CountOmsiPayloadFailures(string applicationSource, string omsiDirectory)
    {
        var fullOmsi = Path.GetFullPath(omsiDirectory);
        int failures = 0;
        foreach (var item in OmsiIntegrationManifest)
        {
            var source = Path.Combine(applicationSource, item.Source);
            var destination = Path.Combine(fullOmsi, item.Target);
            try { if (!File.Exists(destination) || !FilesEqual(source, destination)) failures++; }
            catch { failures++; }
        }
        return failures;
    }

    /// <summary>
    /// Immutable pair used by OmsiIntegrationManifest; Source is relative to the installed launcher
    /// folder and Target to the game folder.
    /// </summary>
    private sealed class OmsiIntegrationFile
    {
        public OmsiIntegrationFile(string source, string target)
        {
            Source = source;
            Target = target;
        }

        public string Source { get; }
        public string Target { get; }
    }

    /// <summary>
    /// Deletes top-level .opl files in the game's plugins folder whose name, after removing
    /// non-alphanumeric characters, contains both words in any case. For example,
    /// "Reflection_Manager.opl" reduces to "ReflectionManager" and is deleted.
    /// </summary>
    private static void DisableLegacyReflectionManager(string omsiDirectory)
    {
        var plugins = Path.Combine(Path.GetFullPath(omsiDirectory), "plugins");
        if (!Directory.Exists(plugins)) return;
        foreach (var file in Directory.EnumerateFiles(plugins, "*.opl", SearchOption.TopDirectoryOnly))
        {
            var normalized = new string(Path.GetFileNameWithoutExtension(file)
                .Where(char.IsLetterOrDigit).ToArray());
            if (normalized.IndexOf("reflection", StringComparison.OrdinalIgnoreCase) >= 0 &&
                normalized.IndexOf("manager", StringComparison.OrdinalIgnoreCase) >= 0)
                File.Delete(file);
        }
    }

    /// <summary>
    /// Writes the full game path to omsi-path.txt under the user's local application data. It
    /// writes a .tmp file first, then deletes any old file and moves the temporary one into its
    /// place.
    /// </summary>
    private static void SaveOmsiPath(string omsiDirectory)
    {
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalmeTo");
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, "omsi-path.txt");
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, Path.GetFullPath(omsiDirectory));
        if (File.Exists(path)) File.Delete(path);
        File.Move(temporary, path);
    }

    private static bool IsCompleteOmsiInstallation(string omsiDirectory)
    {
        try
        {
            var fullOmsi = Path.GetFullPath(omsiDirectory);
            return File.Exists(Path.Combine(fullOmsi, "Omsi.exe")) &&
                Directory.Exists(Path.Combine(fullOmsi, "maps")) &&
                Directory.Exists(Path.Combine(fullOmsi, "Vehicles")) &&
                Directory.Exists(Path.Combine(fullOmsi, "Humans"));
        }
        catch { return false; }
    }

    /// <summary>
    /// The Start Menu Programs shortcut is always created and the desktop one only on request; both
    /// target Ralmeto.exe and use InstallDirectory as the working folder.
    /// </summary>
    private static void CreateShortcuts(bool desktop)
    {
        var launcher = Path.Combine(InstallDirectory, "Ralmeto.exe");
        ShellShortcut.Create(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "RalmeTo.lnk"), launcher, InstallDirectory, "RalmeTo");
        if (desktop) ShellShortcut.Create(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "RalmeTo.lnk"), launcher, InstallDirectory, "RalmeTo");
    }

    /// <summary>
    /// Writes the per-user uninstall entry only when the uninstaller executable exists in the
    /// install folder. UninstallString quotes that path and appends --uninstall.
    /// </summary>
    private static void RegisterUninstaller()
    {
        var uninstaller = Path.Combine(InstallDirectory, "Uninstall RalmeTo.exe");
        if (!File.Exists(uninstaller)) return;
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\RalmeTo", true))
        {
            key?.SetValue("DisplayName", "RalmeTo");
            key?.SetValue("DisplayVersion", "1.4.2608.2407");
            key?.SetValue("Publisher", "Valnerel");
            key?.SetValue("InstallLocation", InstallDirectory);
            key?.SetValue("DisplayIcon", Path.Combine(InstallDirectory, "Ralmeto.exe"));
            key?.SetValue("UninstallString", $"\"{uninstaller}\" --uninstall");
            // EstimatedSize is in kilobytes: total bytes of all files divided by 1024, so
            // 52,428,800 bytes gives 51,200. The value is clamped to int.MaxValue before the cast.
            var size = Directory.EnumerateFiles(InstallDirectory, "*", SearchOption.AllDirectories).Sum(file => new FileInfo(file).Length) / 1024;
            key?.SetValue("EstimatedSize", (int)Math.Min(size, int.MaxValue), RegistryValueKind.DWord);
            key?.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key?.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }
    }

    /// <summary>
    /// Removes both shortcuts and the registry entry, then stops running tools. It then copies the
    /// current executable to a uniquely named file in the temp folder and starts it with --cleanup,
    /// the quoted install folder and this process ID, so removing the folder itself is left to that
    /// copy.
    /// </summary>
    public static void BeginUninstall()
    {
        foreach (var shortcut in new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "RalmeTo.lnk"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "RalmeTo.lnk") })
            try { File.Delete(shortcut); } catch { }
        // The false argument keeps a missing key from throwing; other errors are ignored.
        try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\RalmeTo", false); } catch { }
        StopInstalledProcesses();
        var sidecar = Path.Combine(Path.GetTempPath(), "RalmeTo-Uninstall-" + Guid.NewGuid().ToString("N") + ".exe");
        File.Copy(Compat.ProcessPath, sidecar, true);
        Process.Start(new ProcessStartInfo(sidecar, $"--cleanup \"{InstallDirectory}\" {Process.GetCurrentProcess().Id}") { UseShellExecute = false, CreateNoWindow = true });
    }

    /// <summary>
    /// Hashes from the stream's current position to its end, leaving the position at the end, and
    /// returns uppercase hex without dashes.
    /// </summary>
    private static string ComputeSha256(Stream stream) { using (var hash = SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", string.Empty); }
}
}
