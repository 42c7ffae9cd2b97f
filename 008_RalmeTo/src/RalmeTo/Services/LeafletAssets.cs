/*
 * Inlines the bundled Leaflet stylesheet and script into an HTML map template by replacing two
 * placeholders. Each asset is read once, on first use, from the assembly's manifest resources,
 * checked against a pinned SHA-256 digest, and then decoded as strict UTF-8. With
 * ExecutionAndPublication, concurrent first callers share a single read. If the read or check
 * fails, that exception is cached and thrown again on every later call.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace RalmeTo.Services;

internal static class LeafletAssets
{
    /// <summary>
    /// Digests must be 64 uppercase hex characters, because Convert.ToHexString emits uppercase and
    /// the comparison below is byte-for-byte.
    /// </summary>
    private const string CssSha256 = "A7837102824184820DFA198D1EBCD109FF6D0FF9A2672A074B9A1B4D147D04C6";
    private const string JavaScriptSha256 = "DB49D009C841F5CA34A888C96511AE936FD9F5533E90D8B2C4D57596F4E5641A";

    private static readonly Lazy<string> Css = new(
        () => ReadVerifiedResource(".Assets.Web.Leaflet.leaflet.css", CssSha256),
        LazyThreadSafetyMode.ExecutionAndPublication);
    private static readonly Lazy<string> JavaScript = new(
        () => ReadVerifiedResource(".Assets.Web.Leaflet.leaflet.js", JavaScriptSha256),
        LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>
    /// Both placeholders must be present or nothing is replaced. Every occurrence of each
    /// placeholder is substituted, CSS first.
    /// </summary>
    internal static string InlineInto(string htmlTemplate)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(htmlTemplate);
        if (!htmlTemplate.Contains("{{LEAFLET_CSS}}", StringComparison.Ordinal) ||
            !htmlTemplate.Contains("{{LEAFLET_JS}}", StringComparison.Ordinal))
        {
            throw new InvalidDataException("The map template is missing its local Leaflet placeholders.");
        }

        // The two-argument Replace compares ordinally.
        return htmlTemplate
            .Replace("{{LEAFLET_CSS}}", Css.Value)
            .Replace("{{LEAFLET_JS}}", JavaScript.Value);
    }

    private static string ReadVerifiedResource(string resourceSuffix, string expectedSha256)
    {
        var assembly = Assembly.GetExecutingAssembly();
        // Manifest names carry a namespace prefix, so only the suffix is fixed. Zero matches and
        // two or more matches both fail.
        string[] names = assembly.GetManifestResourceNames()
            .Where(name => name.EndsWith(resourceSuffix, StringComparison.Ordinal))
            .ToArray();
        if (names.Length != 1)
            throw new InvalidDataException("The bundled map runtime is missing or ambiguous.");

        using Stream stream = assembly.GetManifestResourceStream(names[0])
            ?? throw new InvalidDataException("The bundled map runtime cannot be opened.");
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        byte[] bytes = buffer.ToArray();
        try
        {
            string actual = Convert.ToHexString(SHA256.HashData(bytes));
            // FixedTimeEquals returns false on a length mismatch, so a malformed expected digest
            // also fails the check.
            if (!CryptographicOperations.FixedTimeEquals(
                System.Text.Encoding.ASCII.GetBytes(actual),
                System.Text.Encoding.ASCII.GetBytes(expectedSha256)))
            {
                throw new InvalidDataException("The bundled map runtime failed its integrity check.");
            }
            // throwOnInvalidBytes makes non-UTF-8 content throw instead of being silently
            // replaced.
            return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true)
                .GetString(bytes);
        }
        finally
        {
            // Runs whether the check passes or throws. The returned string is a separate copy and
            // is unaffected.
            CryptographicOperations.ZeroMemory(bytes);
        }
    }
}
