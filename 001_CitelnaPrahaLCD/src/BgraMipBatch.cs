/*
 * Builds a packed mip chain for 4-byte-per-pixel images. The constructor works out every level's
 * size and byte offset inside one array. Build then copies the base image and halves each level
 * into the next with a 2x2 box average. Build needs exactly width*height*4 bytes and can be called
 * again on the same batch. A small static check decides whether a captured generation may be
 * published.
 */
using System.Runtime.InteropServices;

namespace CitelnaPrahaLCD;

internal sealed class BgraMipBatch
{
    private readonly int baseWidth;
    private readonly int baseHeight;
    private readonly int baseLength;
    private readonly MipLevel[] levels;
    private readonly byte[] pixels;

    public IReadOnlyList<MipLevel> Levels => this.levels;

    public byte[] Pixels => this.pixels;

    public BgraMipBatch(int width, int height, bool includeBaseLevel = true)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);
        this.baseWidth = width;
        this.baseHeight = height;
        // Checked arithmetic makes an oversized width*height*4 throw OverflowException instead of
        // wrapping.
        this.baseLength = checked(width * height * 4);

        // Example: 5x3 gives levels 5x3, 2x1 and 1x1 with lengths 60, 8 and 4 at offsets 0, 60 and
        // 68, so pixels is 72 bytes. Without the base, only the last two are kept, starting at
        // offset 0. A 1x1 image then has no levels and an empty array.
        int generatedCount = CalculateLevelCount(width, height);
        int firstGenerated = includeBaseLevel ? 0 : 1;
        this.levels = new MipLevel[generatedCount - firstGenerated];
        int currentWidth = width;
        int currentHeight = height;
        int offset = 0;
        for (int index = 0; index < generatedCount; index++)
        {
            if (index >= firstGenerated)
            {
                int length = checked(currentWidth * currentHeight * 4);
                this.levels[index - firstGenerated] = new MipLevel(index, currentWidth, currentHeight, offset, length);
                offset = checked(offset + length);
            }

            // Sizes halve with truncation but never drop below 1, in step with
            // CalculateLevelCount.
            currentWidth = Math.Max(1, currentWidth / 2);
            currentHeight = Math.Max(1, currentHeight / 2);
        }

        // The contents are undefined until Build runs, which writes every byte of every level.
        this.pixels = GC.AllocateUninitializedArray<byte>(offset);
    }

    public void Build(ReadOnlySpan<byte> baseLevel)
    {
        if (baseLevel.Length != this.baseLength)
        {
            throw new ArgumentException(
                "The base image does not match the mip-chain dimensions.",
                nameof(baseLevel));
        }

        if (this.levels.Length == 0)
        {
            return;
        }

        ReadOnlySpan<byte> source = baseLevel;
        int sourceWidth = this.baseWidth;
        int sourceHeight = this.baseHeight;
        int firstGeneratedLevel = 0;

        // When the base is stored, it is copied first and the copy becomes the source. Otherwise
        // the first stored level is downsampled straight from the caller's span.
        if (this.levels[0].Index == 0)
        {
            MipLevel baseGpuLevel = this.levels[0];
            baseLevel.CopyTo(this.pixels.AsSpan(baseGpuLevel.Offset, baseGpuLevel.Length));
            source = this.pixels.AsSpan(baseGpuLevel.Offset, baseGpuLevel.Length);
            firstGeneratedLevel = 1;
        }

        for (int index = firstGeneratedLevel; index < this.levels.Length; index++)
        {
            MipLevel destination = this.levels[index];
            Downsample2x(
                source,
                sourceWidth,
                sourceHeight,
                this.pixels.AsSpan(destination.Offset, destination.Length),
                destination.Width,
                destination.Height);
            // Each level is built from the one just written, so the levels must be filled in
            // ascending order.
            source = this.pixels.AsSpan(destination.Offset, destination.Length);
            sourceWidth = destination.Width;
            sourceHeight = destination.Height;
        }
    }

    public static int CalculateLevelCount(int width, int height)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);

        int count = 1;
        // Counts the halvings until both sides reach 1, plus one for the base, so 1x1 returns 1.
        while (width > 1 || height > 1)
        {
            width = Math.Max(1, width / 2);
            height = Math.Max(1, height / 2);
            count++;
        }

        return count;
    }

    private static void Downsample2x(
        ReadOnlySpan<byte> source,
        int sourceWidth,
        int sourceHeight,
        Span<byte> destination,
        int destinationWidth,
        int destinationHeight)
    {
        ReadOnlySpan<uint> sourcePixels = MemoryMarshal.Cast<byte, uint>(source);
        Span<uint> destinationPixels = MemoryMarshal.Cast<byte, uint>(destination);
        for (int y = 0; y < destinationHeight; y++)
        {
            int firstSourceY = y * 2;
            // Clamping makes a 1-pixel-high source read the same row twice. With an odd height
            // such as 5, the destination height is 2 and only rows 0 to 3 are read.
            int secondSourceY = Math.Min(firstSourceY + 1, sourceHeight - 1);
            int firstRow = firstSourceY * sourceWidth;
            int secondRow = secondSourceY * sourceWidth;
            int destinationRow = y * destinationWidth;

            for (int x = 0; x < destinationWidth; x++)
            {
                int firstSourceX = x * 2;
                int secondSourceX = Math.Min(firstSourceX + 1, sourceWidth - 1);
                uint topLeft = sourcePixels[firstRow + firstSourceX];
                uint topRight = sourcePixels[firstRow + secondSourceX];
                uint bottomLeft = sourcePixels[secondRow + firstSourceX];
                uint bottomRight = sourcePixels[secondRow + secondSourceX];

                // Two packed averaging lanes per channel sum follow the same
                // round-half-up truncation as (sum + 2) >> 2 without carries.
                const uint channelMask = 0x00FF00FFu;
                // Masking puts bytes 0 and 2 into separate 16-bit lanes. Four bytes plus 2 is at
                // most 1022, so one lane never spills into the other, and the final mask drops
                // bits shifted down from the upper lane. Example: 10, 11, 12 and 13 give (46 + 2)
                // >> 2 = 12.
                uint blue = (((topLeft & channelMask) + (topRight & channelMask) +
                    (bottomLeft & channelMask) + (bottomRight & channelMask) + 0x00020002u) >> 2)
                    & channelMask;
                // Bytes 1 and 3 are first shifted down into the same lanes, then shifted back into
                // place when the result is combined.
                uint alpha = ((((topLeft >> 8) & channelMask) + ((topRight >> 8) & channelMask) +
                    ((bottomLeft >> 8) & channelMask) + ((bottomRight >> 8) & channelMask) +
                    0x00020002u) >> 2) & channelMask;
                destinationPixels[destinationRow + x] = blue | (alpha << 8);
            }
        }
    }

    /// <summary>
    /// Index counts from the full-size base, so the first entry has Index 1 when the base is
    /// excluded. Offset and Length locate the level inside Pixels.
    /// </summary>
    internal readonly record struct MipLevel(int Index, int Width, int Height, int Offset, int Length);
}

internal static class D3DGenerationFence
{
    /// <summary>
    /// Publishing is allowed only if a context exists, the captured generation still matches the
    /// current one, and the timestamp has reached the stability point.
    /// </summary>
    public static bool CanPublish(int capturedGeneration, int currentGeneration,
        bool contextAvailable, long nowTimestamp, long stableAfterTimestamp) =>
        contextAvailable
            && capturedGeneration == currentGeneration
            && nowTimestamp >= stableAfterTimestamp;
}
