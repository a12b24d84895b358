using Hjg.Pngcs;

namespace CPod.Formats.Imaging;

/// <summary>
/// Portable Network Graphics, read and written by the Hjg.Pngcs package. Palette images decode
/// to <see cref="SurfaceFormat.Indexed8"/> with their palette, grey and RGB to Bgr24, and any
/// image with alpha to Bgra32.
/// </summary>
public sealed class PngCodec : ITextureCodec
{
    private static readonly byte[] Signature = [0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A];

    public string Name => "Portable Network Graphics";
    public IReadOnlyList<string> Extensions { get; } = [".png"];
    public bool CanEncode => true;

    public bool CanDecode(ReadOnlySpan<byte> probe) => probe.StartsWith(Signature);

    public Surface Decode(byte[] data)
    {
        if (!CanDecode(data))
            throw new InvalidDataException("Not a PNG: missing the PNG signature.");
        try
        {
            var reader = new PngReader(new MemoryStream(data));
            reader.SetUnpackedMode(true); // 1, 2 and 4-bit samples come one per element
            var info = reader.ImgInfo;
            int width = info.Cols, height = info.Rows, channels = info.Channels;
            var format = info.Indexed ? SurfaceFormat.Indexed8 : info.Alpha ? SurfaceFormat.Bgra32 : SurfaceFormat.Bgr24;
            int bpp = Surface.BytesPerPixel(format);
            var pixels = new byte[(long)width * height * bpp];

            for (int y = 0; y < height; y++)
            {
                int[] line = reader.ReadRowInt(y).Scanline;
                for (int x = 0; x < width; x++)
                {
                    int o = (y * width + x) * bpp, s = x * channels;
                    if (info.Indexed)
                    {
                        pixels[o] = (byte)line[s];
                        continue;
                    }
                    // Grey repeats its one sample into B, G and R; alpha is the last sample.
                    byte r = To8(line[s], info), g, b;
                    if (info.Greyscale) g = b = r;
                    else (g, b) = (To8(line[s + 1], info), To8(line[s + 2], info));
                    (pixels[o], pixels[o + 1], pixels[o + 2]) = (b, g, r);
                    if (info.Alpha) pixels[o + 3] = To8(line[s + channels - 1], info);
                }
            }

            ActPalette? palette = null;
            if (info.Indexed)
            {
                var plte = reader.GetMetadata().GetPLTE()
                    ?? throw new InvalidDataException("PNG palette image has no PLTE chunk.");
                var rgb = new byte[ActPalette.FileSize];
                var entry = new int[3];
                for (int i = 0; i < Math.Min(plte.GetNentries(), ActPalette.ColorCount); i++)
                {
                    plte.GetEntryRgb(i, entry);
                    (rgb[i * 3], rgb[i * 3 + 1], rgb[i * 3 + 2]) = ((byte)entry[0], (byte)entry[1], (byte)entry[2]);
                }
                palette = new ActPalette(rgb);
            }
            reader.End();
            return new Surface(width, height, format, pixels, palette);
        }
        catch (Exception ex) when (ex is not InvalidDataException)
        {
            throw new InvalidDataException($"Unreadable PNG: {ex.Message}", ex);
        }
    }

    /// <summary>Scales a sample of the image's bit depth to 0-255.</summary>
    private static byte To8(int sample, ImageInfo info) => info.BitDepth switch
    {
        8 => (byte)sample,
        16 => (byte)(sample >> 8),
        _ => (byte)(sample * 255 / ((1 << info.BitDepth) - 1)),
    };

    public byte[] Encode(Surface surface)
    {
        bool indexed = surface.Format == SurfaceFormat.Indexed8;
        bool alpha = surface.Format == SurfaceFormat.Bgra32;
        var info = new ImageInfo(surface.Width, surface.Height, 8, alpha, false, indexed);
        var output = new MemoryStream();
        var writer = new PngWriter(output, info);

        if (indexed)
        {
            var pal = surface.Palette ?? throw new ArgumentException("An indexed surface needs a palette.", nameof(surface));
            var plte = writer.GetMetadata().CreatePLTEChunk();
            plte.SetNentries(ActPalette.ColorCount);
            for (int i = 0; i < ActPalette.ColorCount; i++)
            {
                var (r, g, b) = pal[i];
                plte.SetEntry(i, r, g, b);
            }
        }

        // PNG orders samples R,G,B(,A); indices go through unchanged.
        int bpp = surface.PixelStride;
        var row = new byte[surface.Stride];
        for (int y = 0; y < surface.Height; y++)
        {
            surface.Row(y).CopyTo(row);
            if (!indexed)
                for (int o = 0; o < row.Length; o += bpp)
                    (row[o], row[o + 2]) = (row[o + 2], row[o]);
            writer.WriteRowByte(row, y);
        }
        writer.End();
        return output.ToArray();
    }
}
