namespace CPod.Formats.Imaging;

/// <summary>
/// An .ACT palette: 256 colours of raw RGB, 768 bytes, no header.
/// </summary>
public sealed class ActPalette
{
    public const int ColorCount = 256;
    public const int FileSize = ColorCount * 3;

    private readonly byte[] _rgb;

    /// <summary>
    /// The array is stored, not copied, so Set also writes into the caller's buffer.
    /// </summary>
    public ActPalette(byte[] rgb)
    {
        if (rgb.Length != FileSize)
            throw new ArgumentException($"An ACT palette is exactly {FileSize} bytes; got {rgb.Length}.", nameof(rgb));
        _rgb = rgb;
        ReservedStart = DetectReservedStart(_rgb);
    }

    public static ActPalette Load(string path) => new(File.ReadAllBytes(path));

    public static ActPalette Load(Stream s)
    {
        var buf = new byte[FileSize];
        // Reads only the first 768 bytes and throws EndOfStreamException if the stream ends
        // sooner.
        s.ReadExactly(buf);
        return new ActPalette(buf);
    }

    public ReadOnlySpan<byte> Bytes => _rgb;

    public void Save(string path) => File.WriteAllBytes(path, _rgb);

    public (byte R, byte G, byte B) this[int index]
    {
        get
        {
            var o = index * 3;
            return (_rgb[o], _rgb[o + 1], _rgb[o + 2]);
        }
    }

    public void Set(int index, byte r, byte g, byte b)
    {
        var o = index * 3;
        _rgb[o] = r;
        _rgb[o + 1] = g;
        _rgb[o + 2] = b;
    }

    /// <summary>
    /// First reserved index; detected from the palette, not a fixed constant.
    /// </summary>
    public int ReservedStart { get; set; }

    /// <summary>Leading slots an image can safely occupy.</summary>
    public int UsableCount => ReservedStart;

    public bool IsReserved(int index) => index >= ReservedStart;

    public int DistinctColorCount
    {
        get
        {
            var set = new HashSet<int>(ColorCount);
            for (var i = 0; i < ColorCount; i++)
                set.Add(_rgb[i * 3] << 16 | _rgb[i * 3 + 1] << 8 | _rgb[i * 3 + 2]);
            return set.Count;
        }
    }

    /// <summary>
    /// Finds where the reserved tail starts: the run of top slots that all
    /// repeat the colour of index 255.
    /// </summary>
    public static int DetectReservedStart(ReadOnlySpan<byte> rgb)
    {
        // Walks down from 255 while the slot below repeats 255's colour. If slots 240 to 255 share
        // one colour, start is 240 and 16 slots are reserved. If every slot matches, start is 0
        // and nothing is usable.
        const int last = 255;
        var r0 = rgb[last * 3];
        var g0 = rgb[last * 3 + 1];
        var b0 = rgb[last * 3 + 2];
        var start = last;
        while (start > 0)
        {
            var o = (start - 1) * 3;
            if (rgb[o] != r0 || rgb[o + 1] != g0 || rgb[o + 2] != b0) break;
            start--;
        }
        // A run of fewer than four identical top slots is not treated as a
        // reserved tail.
        if (ColorCount - start < 4) return ColorCount;
        return start;
    }

    /// <summary>
    /// Copies ReservedStart too, because the setter may have replaced the detected value.
    /// </summary>
    public ActPalette Clone() => new((byte[])_rgb.Clone()) { ReservedStart = ReservedStart };

    public static ActPalette FromColors(IReadOnlyList<(byte R, byte G, byte B)> colors, int reservedStart = ColorCount)
    {
        var rgb = new byte[FileSize];
        var n = Math.Min(colors.Count, reservedStart);
        for (var i = 0; i < n; i++)
        {
            rgb[i * 3] = colors[i].R;
            rgb[i * 3 + 1] = colors[i].G;
            rgb[i * 3 + 2] = colors[i].B;
        }
        // Replaces the value the constructor detected. Slots from n upward stay (0, 0, 0).
        return new ActPalette(rgb) { ReservedStart = reservedStart };
    }

    public bool BytesEqual(ActPalette other) => _rgb.AsSpan().SequenceEqual(other._rgb);
}
