/*
 * Reads and writes Truevision TGA images as `Surface`s. `CanDecode` cross-checks header fields,
 * because TGA has no signature. `Decode` parses the 18-byte header, skips the image ID, and loads
 * any colour map into a 256-slot palette. It then checks the dimensions against the remaining
 * bytes, unpacks raw or RLE packets pixel by pixel through `Emit` and `ReadColor`, and flips
 * bottom-up files so the result's rows run top first. `Encode` writes uncompressed, top-down
 * images, with a 24-bit BGR colour map for indexed surfaces.
 */
using System.Buffers.Binary;

namespace CPod.Formats.Imaging;

/// <summary>
/// Uncompressed and RLE Truevision TGA. Decoding handles colour-mapped,
/// true-colour and greyscale images, compressed or not; encoding writes
/// uncompressed colour-mapped or true-colour images.
/// </summary>
public sealed class TgaCodec : ITextureCodec
{
    /// <summary>
    /// The image ID field follows the header, then the colour map, then the pixel data.
    /// </summary>
    private const int HeaderSize = 18;

    public string Name => "Truevision TGA";
    public IReadOnlyList<string> Extensions { get; } = new[] { ".tga", ".targa" };
    public bool CanEncode => true;

    /// <summary>
    /// TGA has no magic number, so the header is validated through every field
    /// that constrains it: colour map type, image type, depth and a non-zero
    /// width/height must all agree.
    /// </summary>
    public bool CanDecode(ReadOnlySpan<byte> probe)
    {
        if (probe.Length < HeaderSize) return false;

        byte colorMapType = probe[1];
        byte type = probe[2];
        byte depth = probe[16];

        if (colorMapType > 1) return false;
        // Types 1, 2 and 3 are uncompressed colour-mapped, true-colour and greyscale images; 9, 10
        // and 11 are their RLE forms.
        if (type is not (1 or 2 or 3 or 9 or 10 or 11)) return false;
        if (depth is not (8 or 15 or 16 or 24 or 32)) return false;

        ushort width = BinaryPrimitives.ReadUInt16LittleEndian(probe[12..]);
        ushort height = BinaryPrimitives.ReadUInt16LittleEndian(probe[14..]);
        if (width == 0 || height == 0) return false;

        // Colour-mapped image types carry a colour map, and only they do.
        return (type is 1 or 9) == (colorMapType == 1);
    }

    public Surface Decode(byte[] data)
    {
        if (data.Length < HeaderSize)
            throw new InvalidDataException("TGA is smaller than its header.");

        int idLength = data[0];
        int colorMapType = data[1];
        int type = data[2];
        int mapStart = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(3));
        int mapLength = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(5));
        int mapDepth = data[7];
        int width = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(12));
        int height = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(14));
        int depth = data[16];
        bool topDown = (data[17] & 0x20) != 0;

        bool rle = type is 9 or 10 or 11;
        bool colorMapped = type is 1 or 9;
        bool grey = type is 3 or 11;

        // Width and height come from unsigned 16-bit fields, so only zero is caught here.
        if (width <= 0 || height <= 0)
            throw new InvalidDataException($"Invalid TGA dimensions {width}x{height}.");

        int offset = HeaderSize + idLength;

        ActPalette? mapPalette = null;
        if (colorMapType == 1)
        {
            // Map entries are rounded up to whole bytes: a 15-bit entry takes 2 bytes and a 24-bit
            // entry takes 3.
            int entrySize = (mapDepth + 7) / 8;
            // Palette slots the map doesn't fill stay zero, which is black.
            var rgb = new byte[ActPalette.FileSize];
            // Entries whose slot would pass 256 are dropped. For example, mapStart 250 with
            // mapLength 10 keeps six entries; a truncated entry ends the loop at once.
            for (int i = 0; i < mapLength && mapStart + i < ActPalette.ColorCount; i++)
            {
                int at = offset + i * entrySize;
                if (at + entrySize > data.Length) break;
                var (r, g, b) = ReadColor(data.AsSpan(at), mapDepth);
                int slot = (mapStart + i) * 3;
                rgb[slot] = r;
                rgb[slot + 1] = g;
                rgb[slot + 2] = b;
            }
            mapPalette = new ActPalette(rgb);
            // The offset skips the whole declared map, including dropped entries, so pixel reading
            // starts where the header places it.
            offset += mapLength * entrySize;
        }

        int bytesPerPixel = (depth + 7) / 8;

        SurfaceFormat format;
        int channels;
        if (colorMapped && depth == 8)
        {
            format = SurfaceFormat.Indexed8;
            channels = 1;
        }
        else if (grey && depth == 8)
        {
            format = SurfaceFormat.Bgr24;
            channels = 3;
        }
        else if (depth == 32)
        {
            format = SurfaceFormat.Bgra32;
            channels = 4;
        }
        else
        {
            // 15/16-bit and 24-bit true colour expand to 24-bit BGR.
            format = SurfaceFormat.Bgr24;
            channels = 3;
        }

        // Every pixel costs at least some input bytes: one pixel each when
        // uncompressed, a packet byte plus one pixel per 128 when RLE. Check the
        // header's dimensions against what the file can actually hold.
        long pixelCount = (long)width * height;
        // For example, a 1000x1000 24-bit RLE image needs at least (1000000+127)/128 = 7813
        // packets of 4 bytes, or 31252 bytes. Uncompressed, the same image needs 3000000 bytes.
        long minPixelBytes = rle
            ? (pixelCount + 127) / 128 * (1 + bytesPerPixel)
            : pixelCount * bytesPerPixel;
        // The largest case, 65535 × 65535 × 4, fits in a long, so this check can't overflow before
        // it rejects an oversized buffer.
        if (pixelCount * channels > Array.MaxLength)
            throw new InvalidDataException($"TGA dimensions {width}x{height} are too large.");
        // The offset can exceed the length when the ID field or colour map claims more bytes than
        // the file holds.
        if (offset > data.Length || data.Length - offset < minPixelBytes)
            throw new InvalidDataException("TGA pixel data is truncated.");

        int count = (int)pixelCount;
        var pixels = new byte[count * channels];
        int pixel = 0;
        var px = new byte[bytesPerPixel];

        while (pixel < count)
        {
            int run;
            // Starting true makes an uncompressed "run" of one pixel fetch its pixel at i == 0,
            // like the first pixel of an RLE run.
            bool rleRun = true;

            if (rle)
            {
                if (offset >= data.Length)
                    throw new InvalidDataException("TGA pixel data is truncated.");

                byte packet = data[offset++];
                // The low 7 bits hold the count minus one, so a packet covers 1 to 128 pixels. The
                // high bit marks a repeated pixel; when it is clear, that many literal pixels
                // follow.
                run = (packet & 0x7F) + 1;
                rleRun = (packet & 0x80) != 0;
            }
            else run = 1;

            // The pixel < count test cuts off a packet that runs past the image's end.
            for (int i = 0; i < run && pixel < count; pixel++, i++)
            {
                // An RLE run repeats one pixel; fetch it once.
                if (!rleRun || i == 0)
                {
                    if (offset + bytesPerPixel > data.Length)
                        throw new InvalidDataException("TGA pixel data is truncated.");
                    // px is reused, so during an RLE run it still holds the first pixel for every
                    // repeat.
                    data.AsSpan(offset, bytesPerPixel).CopyTo(px);
                    offset += bytesPerPixel;
                }

                Emit(px, pixels, pixel, format, depth, grey);
            }
        }

        // Bit 5 set means the first row is the top of the image; otherwise the
        // file is bottom-up as TGA's origin defaults to lower-left.
        if (!topDown) FlipVertically(pixels, width, height, channels);

        return new Surface(width, height, format, pixels,
            format == SurfaceFormat.Indexed8 ? mapPalette : null);
    }

    private static void Emit(byte[] src, byte[] dst, int pixelIndex,
        SurfaceFormat format, int depth, bool grey)
    {
        switch (format)
        {
            case SurfaceFormat.Indexed8:
                dst[pixelIndex] = src[0];
                break;
            case SurfaceFormat.Bgra32:
                // 32-bit pixels are copied in file order, B, G, R, A, which is the Bgra32 layout.
                dst[pixelIndex * 4] = src[0];
                dst[pixelIndex * 4 + 1] = src[1];
                dst[pixelIndex * 4 + 2] = src[2];
                dst[pixelIndex * 4 + 3] = src[3];
                break;
            default:
                int at = pixelIndex * 3;
                if (grey)
                {
                    dst[at] = dst[at + 1] = dst[at + 2] = src[0];
                }
                else
                {
                    var (r, g, b) = ReadColor(src, depth);
                    // ReadColor returns RGB, so it is written back as B, G, R for Bgr24. For
                    // 24-bit input this restores the file's byte order.
                    dst[at] = b;
                    dst[at + 1] = g;
                    dst[at + 2] = r;
                }
                break;
        }
    }

    private static (byte R, byte G, byte B) ReadColor(ReadOnlySpan<byte> src, int depth)
    {
        switch (depth)
        {
            case 15:
            case 16:
            {
                // TGA 16-bit is X1R5G5B5 little-endian.
                ushort v = BinaryPrimitives.ReadUInt16LittleEndian(src);
                // The top bit is ignored. For example, 0x7C00 gives r = 31 → 255 with g = b = 0,
                // and 0x7FFF gives white.
                int r = (v >> 10) & 0x1F, g = (v >> 5) & 0x1F, b = v & 0x1F;
                return ((byte)(r * 255 / 31), (byte)(g * 255 / 31), (byte)(b * 255 / 31));
            }
            case 24:
            case 32:
                return (src[2], src[1], src[0]);
            default:
                // 8-bit colour-map entries fall here and become grey.
                return (src[0], src[0], src[0]);
        }
    }

    private static void FlipVertically(byte[] pixels, int width, int height, int bpp)
    {
        int stride = width * bpp;
        var tmp = new byte[stride];
        // With an odd height, the middle row stays in place.
        for (int y = 0; y < height / 2; y++)
        {
            int top = y * stride, bottom = (height - 1 - y) * stride;
            Array.Copy(pixels, top, tmp, 0, stride);
            Array.Copy(pixels, bottom, pixels, top, stride);
            Array.Copy(tmp, 0, pixels, bottom, stride);
        }
    }

    public byte[] Encode(Surface surface)
    {
        bool indexed = surface.Format == SurfaceFormat.Indexed8;
        bool withAlpha = surface.Format == SurfaceFormat.Bgra32;

        int depth = indexed ? 8 : withAlpha ? 32 : 24;
        int bytesPerPixel = indexed ? 1 : withAlpha ? 4 : 3;
        // Indexed output writes all 256 palette entries, reading pal[0] to pal[255].
        int paletteBytes = indexed ? 256 * 3 : 0;

        var result = new byte[HeaderSize + paletteBytes + surface.PixelCount * bytesPerPixel];
        var header = result.AsSpan(0, HeaderSize);

        header[0] = 0; // image ID length
        // Sets colour map type 1, image type 1 with a 256-entry, 24-bit map starting at 0, or else
        // true-colour type 2 with no map.
        header[1] = (byte)(indexed ? 1 : 0);
        header[2] = (byte)(indexed ? 1 : 2); // colour-mapped / true-colour
        BinaryPrimitives.WriteUInt16LittleEndian(header[3..], 0);
        BinaryPrimitives.WriteUInt16LittleEndian(header[5..], (ushort)(indexed ? 256 : 0));
        header[7] = (byte)(indexed ? 24 : 0);
        // X and Y origin are zero.
        BinaryPrimitives.WriteUInt16LittleEndian(header[8..], 0);
        BinaryPrimitives.WriteUInt16LittleEndian(header[10..], 0);
        BinaryPrimitives.WriteUInt16LittleEndian(header[12..], (ushort)surface.Width);
        BinaryPrimitives.WriteUInt16LittleEndian(header[14..], (ushort)surface.Height);
        header[16] = (byte)depth;
        // Bit 5 marks the rows as top first, matching Decode's check, so no flip is needed when
        // the file is read back. The low bits give 8 alpha bits for 32-bit images.
        header[17] = (byte)(0x20 | (withAlpha ? 0x08 : 0)); // top-down, alpha bits

        int offset = HeaderSize;
        if (indexed)
        {
            ActPalette pal = surface.Palette;
            for (int i = 0; i < 256; i++)
            {
                var (r, g, b) = pal[i];
                // Entries are stored B, G, R, which ReadColor reads back with src[2] as red.
                result[offset + i * 3] = b;
                result[offset + i * 3 + 1] = g;
                result[offset + i * 3 + 2] = r;
            }
            offset += paletteBytes;
        }

        // Surface bytes are copied unchanged, since Bgr24 and Bgra32 already use TGA's byte order.
        surface.Pixels.AsSpan(0, surface.PixelCount * bytesPerPixel)
            .CopyTo(result.AsSpan(offset));

        return result;
    }
}
