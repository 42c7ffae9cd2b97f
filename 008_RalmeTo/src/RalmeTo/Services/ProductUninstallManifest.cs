/*
 * Declares immutable value records describing packaged asset files and the outcome of a product
 * uninstall.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace RalmeTo.Services {
    internal readonly record struct PreferenceAssetFile(string PayloadRelativePath, string TargetRelativePath, long Length, string Sha256);
    /// <summary>
    /// Detail carries free text alongside the success flag and the per-category file counts.
    /// </summary>
    internal readonly record struct ProductUninstallResult(bool Success, int RemovedFiles, int RestoredFiles, int MissingFiles, int ModifiedFiles, string Detail);
}
