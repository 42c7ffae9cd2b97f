/*
 * Expands a 170x42 grid of intensity bytes into a 2048x512 RGBA texture, drawing each lit logical
 * pixel as a 6x6 white square whose alpha is its intensity. One buffer is reused and returned on
 * every call, so callers must use it before the next Encode.
 */
using System;
using System.Runtime.CompilerServices;

namespace RalmeTo.Services;

internal sealed class OmsiMatrixTextureEncoder
{
    internal const int LogicalWidth = 170;
    internal const int LogicalHeight = 42;
    internal const int PixelFactor = 8;
    /// <summary>
    /// An 8-pixel pitch with 6-pixel dots leaves a 2-pixel dark gap; the lit area (1360x336) fits
    /// inside the texture.
    /// </summary>
    internal const int DotSize = 6;
    internal const int TextureWidth = 2048;
    internal const int TextureHeight = 512;
    internal const int UpdatedWidth = TextureWidth;
    internal const int UpdatedHeight = TextureHeight;
    private readonly byte[] pixels = new byte[TextureWidth * TextureHeight * 4];

    internal byte[] Encode(in ExternalPanelFrame frame)
    {
        if (frame.Pixels.Length != LogicalWidth * LogicalHeight)
        {
            throw new ArgumentException(
                $"Panel frame must contain exactly {LogicalWidth} x {LogicalHeight} logical pixels.",
                nameof(frame));
        }

        // The clear is needed because the buffer is reused; without it, dots from the previous
        // frame would remain.
        Array.Clear(pixels, 0, pixels.Length);
        if (!frame.Powered)
        {
            return pixels;
        }

        for (var logicalY = 0; logicalY < LogicalHeight; logicalY++)
        {
            var rowStart = logicalY * LogicalWidth;
            var textureY = logicalY * PixelFactor;
            for (var logicalX = 0; logicalX < LogicalWidth; logicalX++)
            {
                var value = frame.Pixels[rowStart + logicalX];
                // Zero intensity stays transparent black from the clear.
                if (value == 0)
                {
                    continue;
                }

                var textureX = logicalX * PixelFactor;
                for (var dotY = 0; dotY < DotSize; dotY++)
                {
                    // Example: logicalX 1, logicalY 2 gives textureX 8, textureY 16, so the first
                    // dot row starts at byte ((16*2048)+8)*4 = 131104.
                    var pixelIndex = ((textureY + dotY) * TextureWidth + textureX) * 4;
                    for (var dotX = 0; dotX < DotSize; dotX++)
                    {
                        pixels[pixelIndex++] = 255;
                        pixels[pixelIndex++] = 255;
                        pixels[pixelIndex++] = 255;
                        pixels[pixelIndex++] = value;
                    }
                }
            }
        }

        return pixels;
    }
}
