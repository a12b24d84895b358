using System.Drawing;
using System.Drawing.Imaging;
using CPod.Formats.Imaging;

namespace CPod.App;

/// <summary>
/// Hands <see cref="Surface"/> pixels to GDI+ without an encode/decode round-trip, and
/// reduces very large ones for the preview.
/// </summary>
public static class SurfaceBitmap
{
    /// <summary>GDI+'s name for BGR, its only packed 24-bit layout.</summary>
    private const PixelFormat PackedBgr24 = PixelFormat.Format24bppRgb;

    public static unsafe Bitmap ToBitmap(Surface surface)
    {
        // Indexed surfaces are expanded to BGR first, so only Bgra32 and Bgr24 layouts reach the
        // pixel copy below.
        var normalized = surface.Format is SurfaceFormat.Indexed8 ? surface.ToBgr24() : surface;
        // GDI+ reads the fourth byte of each Bgra32 pixel as alpha.
        var format = normalized.Format is SurfaceFormat.Bgra32
            ? PixelFormat.Format32bppArgb
            : PackedBgr24;
        // Mono's PictureBox draws a 24-bit bitmap shown at its own size as nothing; there the
        // bitmap is 32-bit and the 24-bit rows are converted as they are unlocked.
        var bitmap = new Bitmap(normalized.Width, normalized.Height,
            format == PackedBgr24 && Program.OnMono ? PixelFormat.Format32bppRgb : format);
        var bounds = new Rectangle(0, 0, normalized.Width, normalized.Height);
        var data = bitmap.LockBits(bounds, ImageLockMode.WriteOnly, format);
        try
        {
            var sourceStride = normalized.Stride;
            var destination = (byte*)data.Scan0;
            fixed (byte* source = normalized.Pixels)
            {
                if (data.Stride == sourceStride)
                {
                    // The common case, and one memmove for the whole image.
                    Buffer.MemoryCopy(
                        source,
                        destination,
                        (long)data.Stride * normalized.Height,
                        (long)sourceStride * normalized.Height);
                    // Returning here still runs the finally block, so the bits are unlocked before
                    // the caller gets the bitmap.
                    return bitmap;
                }
                // GDI+ pads each row out to a four-byte boundary, so the rows are copied one by one.
                for (var line = 0; line < normalized.Height; line++)
                    Buffer.MemoryCopy(
                        source + line * sourceStride,
                        destination + (long)line * data.Stride,
                        data.Stride,
                        sourceStride);
            }
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
        return bitmap;
    }

    /// <summary>
    /// Returns the surface unchanged when it already fits, otherwise a box-filtered copy no
    /// larger than the given size.
    /// </summary>
    public static Surface Downscale(Surface surface, int maxWidth, int maxHeight)
    {
        // An indexed surface that already fits comes back as its BGR copy, not the original.
        var source = surface.Format is SurfaceFormat.Indexed8 ? surface.ToBgr24() : surface;
        if (source.Width <= maxWidth && source.Height <= maxHeight)
            return source;

        // Ceiling division per axis, then the larger wins. For 5000x3000 into 1024x768:
        // ceil(5000/1024) = 5 and ceil(3000/768) = 4, so the factor is 5. Math.Max(…, 1) keeps a
        // zero or negative limit from dividing by zero.
        var factor = Math.Max(
            (source.Width + maxWidth - 1) / Math.Max(maxWidth, 1),
            (source.Height + maxHeight - 1) / Math.Max(maxHeight, 1));
        // Every reduction at least halves the image, even when a limit is zero or less.
        factor = Math.Max(2, factor);

        // Integer division drops the leftover edge. 5003 columns at factor 5 give 1000, and the
        // last 3 columns are not sampled. Math.Max keeps at least one pixel when the factor
        // exceeds a dimension.
        var destinationWidth = Math.Max(1, source.Width / factor);
        var destinationHeight = Math.Max(1, source.Height / factor);
        var pixelStride = source.PixelStride;
        // The output is tightly packed: each row is destinationWidth * pixelStride bytes with no
        // padding.
        var pixels = new byte[destinationWidth * destinationHeight * pixelStride];
        var sourceStride = source.Stride;

        for (var destinationRow = 0; destinationRow < destinationHeight; destinationRow++)
        {
            var top = destinationRow * factor;
            var bottom = Math.Min(top + factor, source.Height);

            for (var destinationColumn = 0; destinationColumn < destinationWidth; destinationColumn++)
            {
                var left = destinationColumn * factor;
                var right = Math.Min(left + factor, source.Width);
                var count = (bottom - top) * (right - left);
                if (count == 0) continue;

                // Sums are ints, and a block adds at most 255 * factor² per channel.
                var blue = 0;
                var green = 0;
                var red = 0;
                var alpha = 0;

                for (var row = top; row < bottom; row++)
                {
                    // Source rows use Stride, which may include padding, while columns step by
                    // PixelStride.
                    var rowStart = row * sourceStride;
                    for (var column = left; column < right; column++)
                    {
                        var index = rowStart + column * pixelStride;
                        blue += source.Pixels[index];
                        green += source.Pixels[index + 1];
                        red += source.Pixels[index + 2];
                        // Only 4-byte pixels carry a fourth channel, so 3-byte output has no alpha
                        // byte to write.
                        if (pixelStride == 4)
                            alpha += source.Pixels[index + 3];
                    }
                }

                var output = (destinationRow * destinationWidth + destinationColumn) * pixelStride;
                // The average truncates: a sum of 10 over 4 pixels gives 2.
                pixels[output] = (byte)(blue / count);
                pixels[output + 1] = (byte)(green / count);
                pixels[output + 2] = (byte)(red / count);
                if (pixelStride == 4)
                    pixels[output + 3] = (byte)(alpha / count);
            }
        }

        return new Surface(destinationWidth, destinationHeight, source.Format, pixels, null);
    }
}
