/*
 * Checks that plugin files on disk, or open streams, match a fixed pin: an exact byte length, a
 * SHA-256 digest and a list of byte markers that must appear in the file. The path overloads of
 * HasExpectedFile open the file with OpenReadOnlyLease and pass the stream to the stream
 * overloads. Those check the length first, then the DOS and PE headers for the
 * NativePluginPinnedPayload entries. They then read the whole file once through
 * HasExpectedContent, which hashes it and searches for the markers in the same pass. Every
 * mismatch and every caught exception comes back as false rather than being thrown.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace RalmeTo.Services;

internal static class NativePluginPayloadManifest
{
    /// <summary>
    /// Size of each read in HasExpectedContent; the scan buffer adds the marker overlap on top, so
    /// a full read always fits after the carried bytes.
    /// </summary>
    internal const int ValidationBufferSize = 32 * 1024;
    private const int FileStreamBufferSize = 4 * 1024;
    /// <summary>
    /// Upper bound on one encoded marker; a longer marker makes HasExpectedContent reject the file,
    /// which also caps the overlap added to the scan buffer.
    /// </summary>
    private const int MaximumMarkerByteLength = 4 * 1024;
    /// <summary>
    /// Length of a SHA-256 digest; a hex pin that decodes to any other length is rejected.
    /// </summary>
    private const int Sha256HashSizeInBytes = 32;

    internal const string InvokerRelativePath = "Native\\OmsiHookInvoker.reset-safe-v2.dll";
    internal const string InvokerTargetFileName = "OmsiHookInvoker.dll";
    internal const long InvokerLength = 225_792;
    /// <summary>
    /// Hex form of the expected digest; Convert.FromHexString accepts either letter case, so case
    /// does not matter here.
    /// </summary>
    internal const string InvokerSha256 = "464F41E5D10C1B0735EB52F252C07DC5C0D8FA31EA142A091448B3C48DED334D";
    internal const string RpcPluginDepsRelativePath = "Native\\OmsiHookRPCPlugin.deps.json";
    internal const string RpcPluginDepsTargetFileName = "OmsiHookRPCPlugin.deps.json";
    internal const string RpcPluginRuntimeConfigRelativePath = "Native\\OmsiHookRPCPlugin.runtimeconfig.json";
    internal const string RpcPluginRuntimeConfigTargetFileName = "OmsiHookRPCPlugin.runtimeconfig.json";
    internal const string RpcPluginOplRelativePath = "Native\\OmsiHookRPCPlugin.opl";
    internal const string RpcPluginOplTargetFileName = "OmsiHookRPCPlugin.opl";
    internal const string RpcPluginHostRelativePath = "Native\\OmsiHookRPCPluginNE.dll";
    internal const string RpcPluginHostTargetFileName = "OmsiHookRPCPluginNE.dll";
    internal const string RpcPluginRelativePath = "Native\\OmsiHookRPCPlugin.dll";
    internal const string RpcPluginTargetFileName = "OmsiHookRPCPlugin.dll";

    /// <summary>
    /// Values compared against each NativePluginPinnedPayload: the machine type for 32-bit x86, the
    /// optional-header magic for PE32 rather than PE32+, and the DLL bit of the file header
    /// characteristics.
    /// </summary>
    private const ushort ImageFileMachineI386 = 0x014c;
    private const ushort Pe32Magic = 0x010b;
    private const ushort ImageFileDll = 0x2000;

    /// <summary>
    /// The false flag makes each marker ASCII, so it is searched as single bytes; all twelve must
    /// occur in the file in addition to the hash matching.
    /// </summary>
    internal static readonly NativePluginPinnedPayload Invoker = new(
        InvokerRelativePath,
        InvokerLength,
        InvokerSha256,
        ImageFileMachineI386,
        Pe32Magic,
        IsDll: true,
        new[]
        {
            new NativePluginPayloadMarker("Valnerel.AutogenMipmaps.v1", false),
            new NativePluginPayloadMarker("Valnerel.DXHook.StableDevice.v1", false),
            new NativePluginPayloadMarker("BindOmsiPluginThreadV1", false),
            new NativePluginPayloadMarker("SituationLoadGateInitializeV1", false),
            new NativePluginPayloadMarker("SituationLoadGateGetStateV1", false),
            new NativePluginPayloadMarker("SituationLoadGateSampleReadinessV1", false),
            new NativePluginPayloadMarker("SituationLoadGateBlockV1", false),
            new NativePluginPayloadMarker("SituationLoadGateTryOpenV1", false),
            new NativePluginPayloadMarker("CreateNewWaitingPassenger", false),
            new NativePluginPayloadMarker("WheelchairBoardingBeginV3", false),
            new NativePluginPayloadMarker("WheelchairCompositeAttachV1", false),
            new NativePluginPayloadMarker("WheelchairRiderPresentationBeginV2", false)
        });

    /// <summary>
    /// Text files use NativePluginPinnedFile, which has no PE fields, so only length, hash and
    /// markers are checked for them.
    /// </summary>
    internal static readonly NativePluginPinnedFile RpcPluginDeps = new(
        RpcPluginDepsRelativePath,
        809,
        "E83B9CA32F030666D1CCF394A630C4648D8E32426348EB07761BAEE23D718F1D",
        new[]
        {
            new NativePluginPayloadMarker(".NETCoreApp,Version=v6.0", false),
            new NativePluginPayloadMarker("OmsiHookRPCPlugin/1.3.11", false)
        });

    internal static readonly NativePluginPinnedFile RpcPluginRuntimeConfig = new(
        RpcPluginRuntimeConfigRelativePath,
        288,
        "AD5A5CA11074CAD4061DF96B69BC67F829D8A9E6BC1CF26C740E4E392F4EC9B5",
        new[]
        {
            new NativePluginPayloadMarker("Microsoft.NETCore.App", false),
            new NativePluginPayloadMarker("LatestMinor", false)
        });

    internal static readonly NativePluginPinnedFile RpcPluginOpl = new(
        RpcPluginOplRelativePath,
        202,
        "3BC31E1183EFCC60820631FE0A54B384309EBD5E21FAE6E130C44761040B74CA",
        new[]
        {
            new NativePluginPayloadMarker("OmsiHookRPCPluginNE.dll", false),
            new NativePluginPayloadMarker("Throttle", false),
            new NativePluginPayloadMarker("Pause", false)
        });

    /// <summary>
    /// The first two markers are flagged true and are searched as UTF-16 bytes;
    /// "OmsiHookRPCPlugin.runtimeconfig.json" is 36 characters, so it encodes to 72 bytes and sets
    /// the scan overlap for this payload to 71.
    /// </summary>
    internal static readonly NativePluginPinnedPayload RpcPluginHost = new(
        RpcPluginHostRelativePath,
        662_528,
        "5B48C210975D9E9584F75B9D62C411F5A38C5B4B35B1F0A3DA3F8FD45BAE633A",
        ImageFileMachineI386,
        Pe32Magic,
        IsDll: true,
        new[]
        {
            new NativePluginPayloadMarker("OmsiHookRPCPlugin.runtimeconfig.json", true),
            new NativePluginPayloadMarker("OmsiHookRPCPlugin.dll", true),
            new NativePluginPayloadMarker("AccessVariable", false),
            new NativePluginPayloadMarker("AccessSystemVariable", false)
        });

    internal static readonly NativePluginPinnedPayload RpcPlugin = new(
        RpcPluginRelativePath,
        109_056,
        "F4A1262263740E15909A68BBE27402A4313083210C5CABDA381A9E1B13B2913D",
        ImageFileMachineI386,
        Pe32Magic,
        IsDll: true,
        new[]
        {
            new NativePluginPayloadMarker("SituationLoadGateInitializeV1", false),
            new NativePluginPayloadMarker("SituationLoadGateTryOpenV1", false),
            new NativePluginPayloadMarker("BindOmsiPluginThreadV1", false),
            new NativePluginPayloadMarker("OmsiHookInvoker.dll", false),
            new NativePluginPayloadMarker("WheelchairBoardingTick", false)
        });

    /// <summary>
    /// Returns false both when the file cannot be opened and when its contents differ, so callers
    /// cannot tell those cases apart.
    /// </summary>
    internal static bool HasExpectedFile(string path, NativePluginPinnedPayload payload)
    {
        try
        {
            using FileStream stream = OpenReadOnlyLease(path);
            return HasExpectedFile(stream, payload);
        }
        catch
        {
            return false;
        }
    }

    internal static bool HasExpectedFile(string path, NativePluginPinnedFile payload)
    {
        try
        {
            using FileStream stream = OpenReadOnlyLease(path);
            return HasExpectedFile(stream, payload);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// FileShare.Read lets other readers share the file but refuses writers while the stream is
    /// held, and opening fails if another handle already has write access; SequentialScan matches
    /// the single front-to-back pass.
    /// </summary>
    internal static FileStream OpenReadOnlyLease(string path) => new(
        path,
        FileMode.Open,
        FileAccess.Read,
        FileShare.Read,
        FileStreamBufferSize,
        FileOptions.SequentialScan);

    internal static bool HasExpectedFile(Stream stream, NativePluginPinnedPayload payload)
    {
        try
        {
            // Comparing stream.Length before reading rejects a wrong-size file without hashing it;
            // CanSeek is required because Length and the later Position resets depend on it.
            if (!stream.CanRead || !stream.CanSeek || payload.Length < 0 || stream.Length != payload.Length)
            {
                return false;
            }

            // A null marker list is a rejection, while an empty list is allowed and leaves only
            // the length and hash to decide.
            if (payload.Markers == null)
            {
                return false;
            }

            // The header check moves the stream position; HasExpectedContent sets it back to 0
            // before hashing, so this order holds.
            if (!HasExpectedPeHeader(stream, payload))
            {
                return false;
            }

            return HasExpectedContent(stream, payload.Length, payload.Sha256, payload.Markers);
        }
        catch
        {
            return false;
        }
    }

    internal static bool HasExpectedFile(Stream stream, NativePluginPinnedFile payload)
    {
        try
        {
            if (!stream.CanRead || !stream.CanSeek || payload.Length < 0 || stream.Length != payload.Length)
            {
                return false;
            }

            if (payload.Markers == null)
            {
                return false;
            }

            return HasExpectedContent(stream, payload.Length, payload.Sha256, payload.Markers);
        }
        catch
        {
            return false;
        }
    }

    private static bool HasExpectedContent(
        Stream stream,
        long expectedLength,
        string expectedSha256,
        IReadOnlyList<NativePluginPayloadMarker> markers)
    {
        try
        {
            byte[] expectedHash;
            try
            {
                // A malformed or odd-length hex pin gives false here instead of an exception.
                expectedHash = Convert.FromHexString(expectedSha256);
            }
            catch (FormatException)
            {
                return false;
            }

            if (expectedHash.Length != Sha256HashSizeInBytes)
            {
                return false;
            }

            var markerBytes = new byte[markers.Count][];
            var maximumMarkerLength = 0;
            for (var index = 0; index < markers.Count; index++)
            {
                NativePluginPayloadMarker marker = markers[index];
                // Encoding.Unicode is UTF-16 little-endian, the layout of wide strings in Windows
                // binaries.
                byte[] bytes = marker.Unicode
                    ? Encoding.Unicode.GetBytes(marker.Value)
                    : Encoding.ASCII.GetBytes(marker.Value);
                // An empty marker would match anywhere, and an oversize one would inflate the
                // overlap, so either one fails the whole check.
                if (bytes.Length <= 0 || bytes.Length > MaximumMarkerByteLength)
                {
                    return false;
                }

                markerBytes[index] = bytes;
                maximumMarkerLength = Math.Max(maximumMarkerLength, bytes.Length);
            }

            stream.Position = 0;
            var found = new bool[markerBytes.Length];
            // The last longest-marker-minus-one bytes of each window are carried into the next, so
            // a marker split across two reads is still found: with a 72-byte marker, 71 bytes
            // carry over, and any such marker ending in the next read starts inside them.
            var overlap = Math.Max(0, maximumMarkerLength - 1);
            // Carried bytes sit at the front and the next read fills up to ValidationBufferSize
            // after them, which is exactly the remaining space.
            var buffer = new byte[ValidationBufferSize + overlap];
            var bytesInBuffer = 0;
            long totalBytesRead = 0;
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

            while (true)
            {
                // Read may return fewer bytes than requested; the loop keeps going until it
                // returns 0.
                int bytesRead = stream.Read(buffer.AsSpan(
                    bytesInBuffer,
                    ValidationBufferSize));
                if (bytesRead == 0)
                {
                    break;
                }

                totalBytesRead += bytesRead;
                // Stops as soon as more bytes arrive than pinned, which covers a stream that grew
                // after the length check.
                if (totalBytesRead > expectedLength)
                {
                    return false;
                }

                // Only the newly read bytes are hashed; the carried bytes at the front were hashed
                // in the previous round and must not be added twice.
                hash.AppendData(buffer, bytesInBuffer, bytesRead);
                var searchable = bytesInBuffer + bytesRead;
                var searchableBytes = ((ReadOnlySpan<byte>)buffer).Slice(0, searchable);

                // Markers already found are skipped, so seeing one again in the carried bytes
                // changes nothing.
                for (var index = 0; index < markerBytes.Length; index++)
                {
                    if (!found[index] && searchableBytes.IndexOf(markerBytes[index]) >= 0)
                    {
                        found[index] = true;
                    }
                }

                // Math.Min covers short windows: after a first read of 40 bytes with overlap 71,
                // all 40 bytes carry over.
                bytesInBuffer = Math.Min(overlap, searchable);
                if (bytesInBuffer > 0)
                {
                    // Span.CopyTo handles overlapping source and destination, which happens when
                    // the window holds fewer than twice the overlap.
                    buffer.AsSpan(searchable - bytesInBuffer, bytesInBuffer).CopyTo(buffer);
                }
            }

            // A stream shorter than the pin fails here, as does any missing marker; the digests
            // are compared with FixedTimeEquals.
            return totalBytesRead == expectedLength
                && Array.TrueForAll(found, static found => found)
                && CryptographicOperations.FixedTimeEquals(hash.GetHashAndReset(), expectedHash);
        }
        catch
        {
            return false;
        }
    }

    private static bool HasExpectedPeHeader(Stream stream, NativePluginPinnedPayload payload)
    {
        if (stream.Length < 128)
        {
            return false;
        }

        // The 64-byte DOS header must start with "MZ" (0x5a4d read little-endian) and holds the PE
        // header offset in its last four bytes.
        Span<byte> dosHeader = stackalloc byte[64];
        stream.Position = 0;
        if (!TryReadExactly(stream, dosHeader)
            || BinaryPrimitives.ReadUInt16LittleEndian(dosHeader[..2]) != 0x5a4d)
        {
            return false;
        }

        int peHeaderOffset = BinaryPrimitives.ReadInt32LittleEndian(dosHeader[60..64]);
        const int NtSignatureLength = 4;
        const int FileHeaderLength = 20;
        const int machineOffset = NtSignatureLength;
        const int optionalHeaderMagicOffset = NtSignatureLength + FileHeaderLength;
        const int fileHeaderHeaderLength = optionalHeaderMagicOffset + sizeof(ushort);
        // The offset must lie past the DOS header and leave room for the 26 bytes read next: the
        // 4-byte signature, the 20-byte file header and the 2-byte optional-header magic; a
        // 1000-byte file accepts offsets 64 through 974.
        if (peHeaderOffset < 64
            || peHeaderOffset > stream.Length - fileHeaderHeaderLength)
        {
            return false;
        }

        Span<byte> headers = stackalloc byte[fileHeaderHeaderLength];
        stream.Position = peHeaderOffset;
        if (!TryReadExactly(stream, headers))
        {
            return false;
        }

        // 0x00004550 is "PE\0\0" read little-endian; the machine field follows the signature at
        // offset 4.
        if (BinaryPrimitives.ReadUInt32LittleEndian(
                headers[..NtSignatureLength]) != 0x00004550u
            || BinaryPrimitives.ReadUInt16LittleEndian(
                headers[machineOffset..optionalHeaderMagicOffset]) != payload.Machine)
        {
            return false;
        }

        // Characteristics sit 18 bytes into the file header, at offset 22 of the span; the DLL bit
        // must match the pin either way, so an executable pinned as a DLL fails and so does the
        // reverse.
        const int characteristicsOffset = NtSignatureLength + 18;
        var characteristics = BinaryPrimitives.ReadUInt16LittleEndian(
            headers[characteristicsOffset..(characteristicsOffset + 2)]);
        if (((characteristics & ImageFileDll) != 0) != payload.IsDll)
        {
            return false;
        }

        // The optional-header magic starts right after the file header at offset 24 and is the
        // last two bytes read; both slice bounds resolve to 24..26.
        const int optionalHeaderMagicOffsetAbsolute = NtSignatureLength + FileHeaderLength;
        return BinaryPrimitives.ReadUInt16LittleEndian(
            headers[optionalHeaderMagicOffsetAbsolute..
                (optionalHeaderMagicOffset + sizeof(ushort))]) == payload.OptionalHeaderMagic;
    }

    /// <summary>
    /// Loops because Stream.Read may return fewer bytes than requested; returns false if the stream
    /// ends before the span is full.
    /// </summary>
    private static bool TryReadExactly(Stream stream, Span<byte> destination)
    {
        while (!destination.IsEmpty)
        {
            int bytesRead = stream.Read(destination);
            if (bytesRead == 0)
            {
                return false;
            }

            destination = destination[bytesRead..];
        }

        return true;
    }
}
