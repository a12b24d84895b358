namespace CPod.Formats.Imaging;

/// <summary>What a decoder hands back alongside its pixels.</summary>
public enum SurfaceFormat { Indexed8, Bgr24, Bgra32 }

/// <summary>Where a surface texture came from.</summary>
public enum TextureOrigin
{
    /// <summary>
    /// Values are implicit, 0 to 2, so reordering changes any stored numbers.
    /// </summary>
    ThisPod,

    OtherPod,

    Missing,
}

/// <summary>
/// Decoded pixels: rows top-down and unpadded, B,G,R(,A) byte order, or palette indices for
/// <see cref="SurfaceFormat.Indexed8"/>.
/// </summary>
public sealed class Surface
{
    /// <summary>
    /// The array is kept, not copied, and may be longer than the image needs.
    /// </summary>
    public Surface(int width, int height, SurfaceFormat format, byte[] pixels, ActPalette? palette = null)
    {
        if (pixels.Length < (long)width * height * BytesPerPixel(format))
            throw new ArgumentException($"{pixels.Length:N0} bytes is too few for {width}x{height} {format}.", nameof(pixels));
        (Width, Height, Format, Pixels, Palette) = (width, height, format, pixels, palette);
    }

    public int Width { get; }
    public int Height { get; }
    public SurfaceFormat Format { get; }
    public byte[] Pixels { get; }
    public ActPalette? Palette { get; }

    /// <summary>Bytes per pixel.</summary>
    public int PixelStride => BytesPerPixel(Format);

    /// <summary>Bytes per row; rows carry no padding.</summary>
    public int Stride => Width * PixelStride;

    public int PixelCount => Width * Height;

    public static int BytesPerPixel(SurfaceFormat format) => format switch
    {
        SurfaceFormat.Indexed8 => 1,
        SurfaceFormat.Bgr24 => 3,
        SurfaceFormat.Bgra32 => 4,
        _ => throw new ArgumentOutOfRangeException(nameof(format)),
    };

    /// <summary>Row <paramref name="y"/>, counted from the top.</summary>
    public Span<byte> Row(int y) => Pixels.AsSpan(y * Stride, Stride);

    /// <summary>
    /// This surface as 24-bit BGR: indices go through the palette, alpha is dropped, and a
    /// Bgr24 surface comes back as itself.
    /// </summary>
    public Surface ToBgr24()
    {
        if (Format == SurfaceFormat.Bgr24) return this;
        var palette = Format == SurfaceFormat.Indexed8
            ? Palette ?? throw new InvalidOperationException("An indexed surface has no palette.")
            : null;
        var bgr = new byte[PixelCount * 3];
        for (int i = 0, s = 0; i < PixelCount; i++, s += PixelStride)
        {
            var (r, g, b) = palette != null ? palette[Pixels[i]] : (Pixels[s + 2], Pixels[s + 1], Pixels[s]);
            bgr[i * 3] = b;
            bgr[i * 3 + 1] = g;
            bgr[i * 3 + 2] = r;
        }
        return new Surface(Width, Height, SurfaceFormat.Bgr24, bgr);
    }
}

/// <summary>Composes several surfaces into one.</summary>
public static class SurfaceLayout
{
    /// <summary>The dark grey that previews sit on.</summary>
    public static readonly (byte R, byte G, byte B) PreviewBackdrop = (24, 26, 28);

    /// <summary>
    /// Places the parts left to right, <paramref name="gap"/> pixels apart and centred
    /// vertically, on the backdrop colour. The result is Bgr24.
    /// </summary>
    public static Surface SideBySide(IReadOnlyList<Surface> parts, (byte R, byte G, byte B) backdrop, int gap)
    {
        int width = parts.Sum(p => p.Width) + gap * Math.Max(0, parts.Count - 1);
        int height = parts.Count == 0 ? 0 : parts.Max(p => p.Height);
        var result = new Surface(width, height, SurfaceFormat.Bgr24, new byte[width * height * 3]);
        for (int i = 0; i < result.PixelCount; i++)
        {
            result.Pixels[i * 3] = backdrop.B;
            result.Pixels[i * 3 + 1] = backdrop.G;
            result.Pixels[i * 3 + 2] = backdrop.R;
        }

        int left = 0;
        foreach (var part in parts)
        {
            var bgr = part.ToBgr24();
            int top = (height - bgr.Height) / 2;
            for (int y = 0; y < bgr.Height; y++)
                bgr.Row(y).CopyTo(result.Row(top + y)[(left * 3)..]);
            left += bgr.Width + gap;
        }
        return result;
    }
}
