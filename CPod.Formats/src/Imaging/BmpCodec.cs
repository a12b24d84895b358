using System.Buffers.Binary;

namespace CPod.Formats.Imaging;

/// <summary>
/// Windows Bitmap (.bmp) reading and writing.
///
/// Kept deliberately small. Bitmap is a 30-year-old container format and it is
/// easy to get subtly wrong — bottom-up versus top-down rows, line padding,
/// signed height — and a texture that comes out sheared is a workflow killer.
/// </summary>
public static class BmpCodec
{
    private const int FileHeaderSize = 14;
    private const int InfoHeaderSize = 40;
    private const int BI_RGB       = 0;
    private const int BI_RLE8      = 1;
    private const int BI_RLE4      = 2;
    private const int BI_BITFIELDS = 3;

    public static bool IsBmp(ReadOnlySpan<byte> data)
        => data.Length >= 2 && data[0] == (byte)'B' && data[1] == (byte)'M';

    // =========================================================================
    //  Decode
    // =========================================================================

    /// <summary>
    /// Decodes a BMP. Accepts 8-bit indexed (with its colour table), 24-bit BGR
    /// and 32-bit BGRA. Top-down and bottom-up, arbitrary row padding, and files
    /// whose pixel data is short of what the header claims.
    ///
    /// RLE-compressed BMPs and OS/2 core headers are rejected.
    /// </summary>
    public static Surface Decode(byte[] data)
    {
        // The signature is checked before the length, so a short file with no 'BM' reports the
        // missing signature rather than truncation.
        if (!IsBmp(data))
            throw new InvalidDataException("Not a BMP: missing the 'BM' signature.");
        if (data.Length < FileHeaderSize + InfoHeaderSize)
            throw new InvalidDataException("BMP is truncated — smaller than its own headers.");

        // Offset 10 in the file header is where the pixel data starts, measured from the start of
        // the file.
        int pixelOffset    = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(10));
        int infoHeaderSize = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(FileHeaderSize));

        // Any header of 40 bytes or more is accepted; only its first 40 bytes are read.
        if (infoHeaderSize < InfoHeaderSize)
            throw new InvalidDataException(
                $"Unsupported DIB header size {infoHeaderSize}. BITMAPCOREHEADER (OS/2) files aren't supported.");

        var info = data.AsSpan(FileHeaderSize);
        int  width       = BinaryPrimitives.ReadInt32LittleEndian(info[4..]);
        int  rawHeight   = BinaryPrimitives.ReadInt32LittleEndian(info[8..]);
        short planes     = BinaryPrimitives.ReadInt16LittleEndian(info[12..]);
        short bpp        = BinaryPrimitives.ReadInt16LittleEndian(info[14..]);
        int compression  = BinaryPrimitives.ReadInt32LittleEndian(info[16..]);
        // Offset 32 in the info header is the palette entry count; zero is handled below.
        int paletteCount = BinaryPrimitives.ReadInt32LittleEndian(info[32..]);

        if (compression is BI_RLE8 or BI_RLE4)
            throw new InvalidDataException("A compressed BMP? Are you crazy? (RLE-encoded BMPs aren't supported.)");
        if (compression is not (BI_RGB or BI_BITFIELDS))
            throw new InvalidDataException($"Unsupported BMP compression type {compression}.");
        if (planes != 1)
            throw new InvalidDataException($"Number of planes is {planes}, not one.");

        // A negative height marks top-down storage, and the absolute value is the real height.
        bool topDown = rawHeight < 0;
        int  height  = Math.Abs(rawHeight);
        if (width <= 0 || height <= 0)
            throw new InvalidDataException($"Invalid BMP dimensions {width}x{rawHeight}.");

        SurfaceFormat format = bpp switch
        {
            8  => SurfaceFormat.Indexed8,
            24 => SurfaceFormat.Bgr24,
            32 => SurfaceFormat.Bgra32,
            _  => throw new InvalidDataException(
                      $"{bpp} bits per pixel isn't supported. Use an 8-bit (256 colour), 24-bit or 32-bit BMP.")
        };

        // ---------------------------------------------------------------------
        // Palette. biClrUsed == 0 means "all 2^bpp entries", which for 8-bit is
        // 256.
        // ---------------------------------------------------------------------
        ActPalette? palette = null;
        if (format == SurfaceFormat.Indexed8)
        {
            if (paletteCount == 0) paletteCount = 256;
            // The palette follows the info header at its declared size, which can be larger than
            // 40 bytes.
            int paletteOffset = FileHeaderSize + infoHeaderSize;
            palette = ReadPalette(data, paletteOffset, paletteCount);
        }

        int bytesPerPixel = Surface.BytesPerPixel(format);
        // Rows are padded to a multiple of 4 bytes. For example, width 3 at 24 bpp gives 72 bits,
        // (72+31)/32*4 = 12 bytes per row: 9 of pixels and 3 of padding.
        int rowStride     = ((width * bpp + 31) / 32) * 4;
        long pixelBytes   = (long)rowStride * height;

        // This check runs first so that the byte count below is always positive.
        if (pixelOffset <= 0 || pixelOffset >= data.Length)
            throw new InvalidDataException($"BMP pixel data starts at offset {pixelOffset:N0}, outside a {data.Length:N0}-byte file.");

        // The file can be short of what its header claims. Read what's there and
        // treat the rest as blank.
        long available = data.Length - pixelOffset;
        // Only whole rows count. A partly present last row is left blank.
        int rowsAvailable = available >= pixelBytes ? height : (int)(available / rowStride);

        // The header's dimensions are the file's own claim; compute the buffer
        // size in long so an oversized claim is rejected rather than wrapping.
        long need = (long)width * height * bytesPerPixel;
        if (need > int.MaxValue)
            throw new InvalidDataException("Image is too large to decode into a single buffer.");
        // The new array is zeroed, so rows that are skipped come out as zero bytes.
        var pixels = new byte[(int)need];

        int rowBytes = width * bytesPerPixel;
        for (int y = 0; y < height; y++)
        {
            // A bottom-up BMP stores its first row last. A negative header height
            // means top-down.
            int source = topDown ? y : (height - 1 - y);
            // Rows missing from a short file are skipped and stay zero.
            if (source >= rowsAvailable) continue;

            int from   = pixelOffset + source * rowStride;
            // Guards the final row copy so it never runs past the end of the data.
            int copied = Math.Min(rowBytes, data.Length - from);
            if (copied > 0)
                data.AsSpan(from, copied).CopyTo(pixels.AsSpan(y * rowBytes, copied));
        }

        return new Surface(width, height, format, pixels, palette);
    }

    /// <summary>
    /// Decodes a BMP and says if the file was the right size.
    ///
    /// <c>shortfall</c> comes back with a sentence when the pixel data is short
    /// of what the header claims — null when it isn't. Judged from the headers,
    /// not from the row count after decoding.
    /// </summary>
    public static Surface Decode(byte[] data, out string? shortfall)
    {
        shortfall = null;
        // 30 bytes reach the end of the bits-per-pixel field at offset 28. Shorter files leave
        // shortfall null, and Decode then rejects them.
        if (data.Length >= 30)
        {
            int pixelOffset = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(10));
            int width       = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(FileHeaderSize + 4));
            int height      = Math.Abs(BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(FileHeaderSize + 8)));
            int bpp         = BinaryPrimitives.ReadInt16LittleEndian(data.AsSpan(FileHeaderSize + 14));

            if (width > 0 && height > 0 && bpp > 0 && pixelOffset > 0 && pixelOffset < data.Length)
            {
                // Uses long so that an oversized header claim cannot wrap before it is compared.
                long stride = ((long)width * bpp + 31) / 32 * 4;
                long needed = stride * height;
                long have   = data.Length - pixelOffset;
                long missing = needed - have;
                if (missing > 0)
                    shortfall = $"This BMP is {missing:N0} byte{(missing == 1 ? "" : "s")} shorter than " +
                                $"its header claims ({width}x{height}, {bpp}bpp). Shown with the missing part " +
                                "blank; the file was written that way.";
            }
        }
        // Full validation happens here. If it throws, the shortfall text is never seen.
        return Decode(data);
    }

    public static Surface Decode(Stream s)
    {
        // Decode needs random access to header offsets, so the whole stream is buffered.
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return Decode(ms.ToArray());
    }

    private static ActPalette ReadPalette(byte[] data, int offset, int entries)
    {
        // Every declared entry must be present, even those past 256 that are never copied.
        int needed = entries * 4;
        if (offset + needed > data.Length)
            throw new InvalidDataException("BMP palette runs past end of file.");

        // There are always 256 triples. Entries beyond the declared count stay zero.
        var rgb = new byte[ActPalette.FileSize];
        int count = Math.Min(entries, ActPalette.ColorCount);
        for (int i = 0; i < count; i++)
        {
            int p = offset + i * 4;
            // BMP palette entries are stored B,G,R,(reserved).
            rgb[i * 3 + 0] = data[p + 2];
            rgb[i * 3 + 1] = data[p + 1];
            rgb[i * 3 + 2] = data[p + 0];
        }
        return new ActPalette(rgb);
    }

    // =========================================================================
    //  Encode
    // =========================================================================

    /// <summary>
    /// Encodes a surface as a BMP. 8-bit output carries the full 256-entry palette.
    /// </summary>
    public static byte[] Encode(Surface surface)
    {
        int bpp = surface.Format switch
        {
            SurfaceFormat.Indexed8 => 8,
            SurfaceFormat.Bgr24    => 24,
            SurfaceFormat.Bgra32   => 32,
            _ => throw new ArgumentOutOfRangeException(nameof(surface))
        };

        // An 8-bit file always carries a full 256-entry palette of 4 bytes per entry.
        int paletteBytes = surface.Format == SurfaceFormat.Indexed8 ? 256 * 4 : 0;
        int rowStride    = ((surface.Width * bpp + 31) / 32) * 4;
        int pixelOffset  = FileHeaderSize + InfoHeaderSize + paletteBytes;
        int pixelBytes   = rowStride * surface.Height;
        int totalBytes   = pixelOffset + pixelBytes;

        var file = new byte[totalBytes];
        var f = file.AsSpan();

        f[0] = (byte)'B';
        f[1] = (byte)'M';
        // The total file size goes at offset 2, and the pixel data offset at offset 10.
        BinaryPrimitives.WriteInt32LittleEndian(f[2..], totalBytes);
        BinaryPrimitives.WriteInt32LittleEndian(f[10..], pixelOffset);

        var i = f[FileHeaderSize..];
        BinaryPrimitives.WriteInt32LittleEndian(i,       InfoHeaderSize);
        BinaryPrimitives.WriteInt32LittleEndian(i[4..],  surface.Width);
        // A positive height declares bottom-up rows, which matches the row flip below.
        BinaryPrimitives.WriteInt32LittleEndian(i[8..],  surface.Height);
        BinaryPrimitives.WriteInt16LittleEndian(i[12..], 1);
        BinaryPrimitives.WriteInt16LittleEndian(i[14..], (short)bpp);
        BinaryPrimitives.WriteInt32LittleEndian(i[16..], BI_RGB);
        // The size of the pixel data, including row padding.
        BinaryPrimitives.WriteInt32LittleEndian(i[20..], pixelBytes);
        BinaryPrimitives.WriteInt32LittleEndian(i[24..], 2835); // ~72 DPI, X
        BinaryPrimitives.WriteInt32LittleEndian(i[28..], 2835); // ~72 DPI, Y
        // The declared palette count, which must agree with the 1024 palette bytes written above.
        BinaryPrimitives.WriteInt32LittleEndian(i[32..], paletteBytes > 0 ? 256 : 0);
        // Zero means all colours are important.
        BinaryPrimitives.WriteInt32LittleEndian(i[36..], 0);

        if (surface.Format == SurfaceFormat.Indexed8)
        {
            var pal = surface.Palette!;
            int p = FileHeaderSize + InfoHeaderSize;
            for (int k = 0; k < 256; k++)
            {
                var (r, g, b) = pal[k];
                file[p + k * 4 + 0] = b;
                file[p + k * 4 + 1] = g;
                file[p + k * 4 + 2] = r;
                file[p + k * 4 + 3] = 0;
            }
        }

        // Bottom-up rows, in the canonical storage order.
        int srcStride = surface.Stride;
        for (int y = 0; y < surface.Height; y++)
        {
            // The last surface row is written first, giving bottom-up order.
            int srcRow = surface.Height - 1 - y;
            // Only srcStride bytes are copied per row. Any padding after them stays zero from the
            // fresh array.
            surface.Pixels.AsSpan(srcRow * srcStride, srcStride).CopyTo(
                file.AsSpan(pixelOffset + y * rowStride, srcStride));
        }

        return file;
    }
}
