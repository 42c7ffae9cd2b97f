/*
 * Copies two bundled asset files, a model and a texture, from the application's base directory
 * into an OMSI installation's Humans\aXYZ folder, and only while the game reports it is not
 * running. Each file is checked by exact length and SHA-256 against the manifest at three points:
 * at the source, in its staged copy, and at the target after the swap. Targets that already match
 * are skipped. Pending files are written to uniquely named temp files beside their targets,
 * verified, then moved over the targets, and the temp files are removed in a finally block. Every
 * outcome, including thrown exceptions, is reported as a result value.
 */
using System.Security.Cryptography;

namespace RalmeTo.Services;

internal static class WheelchairAssetDeploymentService
{
    internal const string ChairModelPayloadRelativePath =
        "Assets\\Omsi\\Humans\\aXYZ\\model\\valnerel_wheelchair_integrated.o3d";
    internal const string ChairTexturePayloadRelativePath =
        "Assets\\Omsi\\Humans\\aXYZ\\texture\\valnerel_vozickar_chair.png";
    internal const string ChairModelRelativePath =
        "Humans\\aXYZ\\model\\valnerel_wheelchair_integrated.o3d";
    internal const string ChairTextureRelativePath =
        "Humans\\aXYZ\\texture\\valnerel_vozickar_chair.png";
    internal const long ChairModelLength = 958342;
    internal const long ChairTextureLength = 4719208;
    internal const string ChairModelSha256 =
        "4DBEE39C3A68888DB80A8A3B401B5280C02EB59878DBA92926817A8217F414AC";
    internal const string ChairTextureSha256 =
        "45BEE26E9B5C8A60961B076D508730D20BC8474C8109D21E20176DE2245C6552";

    /// <summary>
    /// Each entry pairs a payload path, relative to the base directory, with a target path,
    /// relative to the OMSI root, plus its expected length and hash.
    /// </summary>
    private static readonly WheelchairAssetFile[] Manifest =
    [
        new(
            ChairModelPayloadRelativePath,
            ChairModelRelativePath,
            ChairModelLength,
            ChairModelSha256),
        new(
            ChairTexturePayloadRelativePath,
            ChairTextureRelativePath,
            ChairTextureLength,
            ChairTextureSha256)
    ];

    private const string TargetRootRelativePath = "Humans\\aXYZ";

    /// <summary>
    /// The running check is made at the start, after staging, and before each move. If the game
    /// starts partway through, the move loop stops and files already moved stay replaced.
    /// </summary>
    internal static WheelchairAssetDeploymentResult TryApplyWhenOmsiStopped(
        Func<string> loadOmsiPath,
        string baseDirectory,
        Func<bool> isOmsiRunning)
    {
        // Any exception, including a null delegate or a root rejected by ValidateOmsiRoot, ends up
        // as Failed instead of propagating.
        try
        {
            ArgumentNullException.ThrowIfNull(loadOmsiPath);
            ArgumentNullException.ThrowIfNull(isOmsiRunning);
            if (isOmsiRunning()) return WheelchairAssetDeploymentResult.OmsiRunning;

            var source = Path.GetFullPath(baseDirectory);
            var omsiRoot = ValidateOmsiRoot(loadOmsiPath());
            var targetRoot = Path.GetFullPath(Path.Combine(omsiRoot, TargetRootRelativePath));
            // Humans\aXYZ must already exist. Only directories below it are created later, by the
            // staging loop.
            if (!IsInside(targetRoot, omsiRoot) || !Directory.Exists(targetRoot))
                return WheelchairAssetDeploymentResult.InvalidOmsiPath;

            var deployments = new List<(WheelchairAssetFile Asset, string Source, string Target)>();
            foreach (var asset in Manifest)
            {
                var sourcePath = Path.GetFullPath(Path.Combine(
                    source, asset.PayloadRelativePath));
                // A payload that resolves outside the base directory is reported as missing, the
                // same as an absent file.
                if (!IsInside(sourcePath, source) || !File.Exists(sourcePath))
                    return WheelchairAssetDeploymentResult.MissingPayload;
                if (!Matches(sourcePath, asset))
                    return WheelchairAssetDeploymentResult.InvalidPayload;
                var targetPath = Path.GetFullPath(Path.Combine(
                    omsiRoot, asset.TargetRelativePath));
                if (!IsInside(targetPath, targetRoot))
                    return WheelchairAssetDeploymentResult.InvalidOmsiPath;
                deployments.Add((asset, sourcePath, targetPath));
            }

            // Matches returns false for a target that does not exist, so absent targets count as
            // pending.
            var pending = deployments
                .Where(tuple => !Matches(tuple.Target, tuple.Asset))
                .ToArray();
            if (pending.Length == 0) return WheelchairAssetDeploymentResult.NoChange;

            // Temp names combine the process ID, a GUID and the staging index, e.g.
            // ".valnerel-wheelchair.1234.<guid>.0.tmp". This matters because CopyFlushed opens
            // with CreateNew and throws on an existing name.
            var transactionId = $"{Environment.ProcessId}.{Guid.NewGuid():N}";
            var replacements = new List<(WheelchairAssetFile Asset, string Target, string Replacement)>();
            try
            {
                foreach (var tuple in pending)
                {
                    var directory = Path.GetDirectoryName(tuple.Target)!;
                    Directory.CreateDirectory(directory);
                    var replacement = Path.Combine(
                        directory,
                        $".valnerel-wheelchair.{transactionId}.{replacements.Count}.tmp");
                    CopyFlushed(tuple.Source, replacement);
                    // The written copy is re-hashed before any target is touched, so a bad copy
                    // never replaces a file.
                    if (!Matches(replacement, tuple.Asset))
                        return WheelchairAssetDeploymentResult.InvalidPayload;
                    replacements.Add((tuple.Asset, tuple.Target, replacement));
                }

                if (isOmsiRunning()) return WheelchairAssetDeploymentResult.OmsiRunning;
                foreach (var tuple in replacements)
                {
                    if (isOmsiRunning()) return WheelchairAssetDeploymentResult.OmsiRunning;
                    File.Move(tuple.Replacement, tuple.Target, overwrite: true);
                }

                // Re-reads every moved target. Updated is returned only if all of them hash
                // correctly.
                return replacements.All(
                       tuple => Matches(tuple.Target, tuple.Asset))
                    ? WheelchairAssetDeploymentResult.Updated
                    : WheelchairAssetDeploymentResult.Failed;
            }
            finally
            {
                // After a successful move the temp file no longer exists, and File.Delete does not
                // throw for a missing file. Other errors are swallowed so cleanup cannot change
                // the result.
                foreach (var tuple in replacements)
                {
                    try { File.Delete(tuple.Replacement); } catch { }
                }
            }
        }
        catch
        {
            return WheelchairAssetDeploymentResult.Failed;
        }
    }

    /// <summary>
    /// A null or blank value becomes an empty string, which Path.GetFullPath rejects with an
    /// exception. The caller's catch turns that into Failed, not InvalidOmsiPath.
    /// </summary>
    private static string ValidateOmsiRoot(string value)
    {
        var path = Path.GetFullPath((value ?? string.Empty).Trim());
        if (!Directory.Exists(path) || !File.Exists(Path.Combine(path, "Omsi.exe")))
            throw new DirectoryNotFoundException("The OMSI installation is invalid.");
        return path;
    }

    /// <summary>
    /// The cheap length check runs first, so files of the wrong size are never hashed. ToHexString
    /// yields uppercase, and the comparison ignores case. Any I/O error counts as a mismatch.
    /// </summary>
    private static bool Matches(string path, in WheelchairAssetFile asset)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length != asset.Length) return false;
            using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read);
            var digest = Convert.ToHexString(SHA256.HashData(stream));
            return string.Equals(
                digest,
                asset.Sha256,
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A separator is appended so that root "C:\Omsi" matches "C:\Omsi\x" but not "C:\Omsi2\x". A
    /// path equal to the root itself is not inside.
    /// </summary>
    private static bool IsInside(string path, string root)
    {
        var normalizedRoot = Path.TrimEndingDirectorySeparator(root) +
                             Path.DirectorySeparatorChar;
        return path.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// CreateNew fails if the temp name exists. WriteThrough plus Flush(flushToDisk: true) push the
    /// bytes to disk before the caller moves the file into place.
    /// </summary>
    private static void CopyFlushed(string source, string target)
    {
        using var input = new FileStream(
            source,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read);
        using var output = new FileStream(
            target,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 81920,
            FileOptions.WriteThrough);
        input.CopyTo(output);
        output.Flush(flushToDisk: true);
    }
}
