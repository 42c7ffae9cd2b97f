/*
 * Immutable value records describing expected native plugin files: each holds a relative path, a
 * length, a SHA-256 string and a list of marker strings.
 */
using System.Collections.Generic;

namespace RalmeTo.Services
{
    internal readonly record struct NativePluginPayloadMarker(
        string Value,
        bool Unicode = false);

    internal readonly record struct NativePluginPinnedFile(
        string RelativePath,
        long Length,
        string Sha256,
        IReadOnlyList<NativePluginPayloadMarker> Markers);

    /// <summary>
    /// Carries the same fields as the pinned file record, plus a machine value, an optional-header
    /// magic value and a DLL flag.
    /// </summary>
    internal readonly record struct NativePluginPinnedPayload(
        string RelativePath,
        long Length,
        string Sha256,
        ushort Machine,
        ushort OptionalHeaderMagic,
        bool IsDll,
        IReadOnlyList<NativePluginPayloadMarker> Markers);
}
