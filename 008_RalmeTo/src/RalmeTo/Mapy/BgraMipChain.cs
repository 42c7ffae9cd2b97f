/*
 * Generates successively halved copies of a 4-byte-per-pixel image, down to 1x1. The constructor
 * works out each level's size and byte offset once and allocates one buffer that holds all
 * generated levels back to back. Build then fills the levels in order, each one downsampled from
 * the level above it; the first reads the caller's base span, which is never stored. Each output
 * pixel is the rounded per-byte average of a 2x2 source block.
 */
using System;
using System.Runtime.InteropServices;

namespace RalmeTo.Mapy;

/// <summary>
/// Creates deterministic BGRA mip levels from top to bottom using box sampling.
/// </summary>
internal sealed class BgraMipChain
{
    private const int BytesPerPixel = 4;

    private readonly int baseWidth;
    private readonly int baseHeight;
    private readonly int baseLength;
    /// <summary>
    /// Holds level 1 onward only; level 0 has no entry, so this array is one shorter than
    /// LevelCount.
    /// </summary>
    private readonly MipLevel[] levels;
    private readonly byte[] pixels;

    /// <summary>
    /// Gets the number of levels, including the caller-owned base level.
    /// </summary>
    public int LevelCount => this.levels.Length + 1;

    /// <summary>
    /// Gets generated mip metadata from level 1 to the 1x1 tail.
    /// </summary>
    public MipLevel[] Levels => this.levels;

    /// <summary>
    /// Gets mutable generated mip memory. Level 0 remains owned by the caller.
    /// </summary>
    public byte[] Pixels => this.pixels;

    /// <summary>
    /// Initializes storage for descending BGRA mip levels.
    /// </summary>
    public BgraMipChain(int width, int height)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);

        this.baseWidth = width;
        this.baseHeight = height;
        this.baseLength = checked(width * height * BytesPerPixel);

        // Example: a 5x3 image gives 3 levels (5x3, 2x1, 1x1), so two entries are laid out: 2x1 at
        // offset 0 with 8 bytes, and 1x1 at offset 8 with 4 bytes.
        int levelCount = CalculateLevelCount(width, height);
        this.levels = new MipLevel[levelCount - 1];

        int currentWidth = width;
        int currentHeight = height;
        int currentOffset = 0;
        for (int i = 0; i < this.levels.Length; i++)
        {
            // Floor halving is clamped, so a dimension that has reached 1 stays at 1 while the
            // other keeps shrinking.
            currentWidth = Math.Max(1, currentWidth / 2);
            currentHeight = Math.Max(1, currentHeight / 2);
            int currentLength = checked(currentWidth * currentHeight * BytesPerPixel);
            this.levels[i] = new MipLevel(
                Index: i + 1,
                Width: currentWidth,
                Height: currentHeight,
                Offset: currentOffset,
                Length: currentLength);
            currentOffset = checked(currentOffset + currentLength);
        }

        // The contents stay unset until Build runs, and a 1x1 base gives an empty array.
        this.pixels = GC.AllocateUninitializedArray<byte>(currentOffset);
    }

    /// <summary>
    /// Builds generated levels from top to bottom. Odd dimensions clamp each sample coordinate.
    /// </summary>
    public void Build(ReadOnlySpan<byte> baseLevel)
    {
        if (baseLevel.Length != this.baseLength)
        {
            throw new ArgumentException(
                "The base image does not match the mip-chain dimensions.",
                nameof(baseLevel));
        }

        ReadOnlySpan<byte> source = baseLevel;
        int sourceWidth = this.baseWidth;
        int sourceHeight = this.baseHeight;

        // Levels must go in ascending order because each one reads the level written just before
        // it; all spans are disjoint slices of the same buffer.
        foreach (MipLevel level in this.levels)
        {
            Span<byte> destination = this.pixels.AsSpan(level.Offset, level.Length);
            Downsample2x(source, sourceWidth, sourceHeight, destination, level.Width, level.Height);
            source = destination;
            sourceWidth = level.Width;
            sourceHeight = level.Height;
        }
    }

    /// <summary>
    /// Counts a complete descending chain, including the 1x1 tail.
    /// </summary>
    public static int CalculateLevelCount(int width, int height)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);

        int count = 1;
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
            int sourceY0 = y * 2;
            // The clamp only changes the index when the source dimension is 1. Otherwise floor
            // halving keeps the second row in range, and an odd last row or column is left out.
            int sourceY1 = Math.Min(sourceY0 + 1, sourceHeight - 1);
            int row0 = sourceY0 * sourceWidth;
            int row1 = sourceY1 * sourceWidth;
            int destinationRow = y * destinationWidth;

            for (int x = 0; x < destinationWidth; x++)
            {
                int sourceX0 = x * 2;
                int sourceX1 = Math.Min(sourceX0 + 1, sourceWidth - 1);

                uint p00 = sourcePixels[row0 + sourceX0];
                uint p10 = sourcePixels[row0 + sourceX1];
                uint p01 = sourcePixels[row1 + sourceX0];
                uint p11 = sourcePixels[row1 + sourceX1];

                // The 0x00FF00FF mask keeps the first and third bytes in separate 16-bit lanes.
                // Four bytes plus the bias of 2 reach at most 1022, so no lane carries into the
                // next, and the shift divides by four with rounding: 10+11+12+13+2 = 48, which
                // gives 12.
                uint rb = ((p00 & 0x00FF00FFu) + (p10 & 0x00FF00FFu) +
                           (p01 & 0x00FF00FFu) + (p11 & 0x00FF00FFu) + 0x00020002u) >> 2
                          & 0x00FF00FFu;
                // Same sum for the second and fourth bytes; the final mask drops bits that the
                // shift moved across lanes.
                uint ga = (((p00 >> 8) & 0x00FF00FFu) + ((p10 >> 8) & 0x00FF00FFu) +
                           ((p01 >> 8) & 0x00FF00FFu) + ((p11 >> 8) & 0x00FF00FFu) + 0x00020002u) >> 2
                          & 0x00FF00FFu;

                // Shifting ga back up by eight puts the four averaged bytes back in their original
                // positions.
                destinationPixels[destinationRow++] = rb | (ga << 8);
            }
        }
    }

    /// <summary>
    /// Describes the geometry of one generated CPU-side mip.
    /// </summary>
    internal readonly record struct MipLevel(int Index, int Width, int Height, int Offset, int Length);
}
