using System;

namespace CPod.Formats.Imaging;

/// <summary>
/// Maps arbitrary colours onto a fixed 256 entry palette.
///
/// Here:
/// <list type="bullet">
///   <item>Colours are packed into an 24 bit key and memoised, so each distinct
///         colour in an image is matched exactly once.</item>
///   <item>An exact hit short circuits the search.</item>
///   <item>Matching is parameterised by <see cref="ColorMetric"/>.</item>
/// </list>
///
/// It can also build a whole translation table up front
/// (<see cref="BuildTranslationTable"/>), which is the right shape when converting
/// one entire palette to another.
/// </summary>
public sealed class PaletteMatcher
{
    private const int KeySpace = 1 << 24;
    /// <summary>
    /// 65535 lies outside 0–255, so it can never be confused with a stored index.
    /// </summary>
    private const ushort Unset = ushort.MaxValue;

    private readonly ActPalette _palette;
    private readonly ColorMetric _metric;
    private readonly int _usable;     // entries considered when matching (palette.ReservedStart)
    private ushort[]? _memo;          // lazily allocated: 32 MB only when actually used

    public PaletteMatcher(ActPalette palette, ColorMetric metric = ColorMetric.Euclidean)
    {
        _palette = palette;
        _metric  = metric;
        // At least one entry is always searched. Indices from ReservedStart up are never returned.
        _usable  = Math.Max(1, palette.ReservedStart);
    }

    public ActPalette Palette => _palette;
    public ColorMetric Metric => _metric;

    /// <summary>Number of distinct colours actually computed rather than served from cache.</summary>
    public int DistinctColorsResolved { get; private set; }

    // ------------------------------------------------------------------
    //  The hot path
    // ------------------------------------------------------------------

    /// <summary>Nearest reserved-free palette index for one colour. Exact palette hits always win.</summary>
    public byte Match(byte r, byte g, byte b)
    {
        var memo = _memo ??= CreateMemo();
        // Packs the colour into 24 bits. For example, (1, 2, 3) becomes 0x010203.
        int key = (r << 16) | (g << 8) | b;

        ushort cached = memo[key];
        if (cached != Unset) return (byte)cached;

        byte best = MatchUncached(r, g, b);
        memo[key] = best;
        // Counts only cache misses, so each distinct colour is counted once.
        DistinctColorsResolved++;
        return best;
    }

    private static ushort[] CreateMemo()
    {
        var m = new ushort[KeySpace];
        Array.Fill(m, Unset);
        return m;
    }

    /// <summary>
    /// Uncached brute force, exposed because table building wants a colder
    /// loop.
    /// </summary>
    public byte MatchUncached(byte r, byte g, byte b)
    {
        // The strict less-than keeps the lowest index among equally near entries.
        int bestIndex = 0;
        long bestDist = long.MaxValue;

        for (int i = 0; i < _usable; i++)
        {
            var (pr, pg, pb) = _palette[i];
            long d = Distance(r, g, b, pr, pg, pb, _metric);
            if (d < bestDist)
            {
                bestDist  = d;
                bestIndex = i;
                if (bestDist == 0) break;   // exact match, nothing can beat it
            }
        }
        return (byte)bestIndex;
    }

    /// <summary>Squared distance under the current metric. Integer maths only.</summary>
    public static long Distance(byte r1, byte g1, byte b1, byte r2, byte g2, byte b2, ColorMetric metric)
    {
        // Each difference lies in -255..255. Long keeps the weighted squares from overflowing.
        long dr = r1 - r2, dg = g1 - g2, db = b1 - b2;
        switch (metric)
        {
            case ColorMetric.WeightedLuma:
                // Rec.709-ish weighting, scaled to stay integral.
                return 2126 * dr * dr + 7152 * dg * dg + 722 * db * db;

            case ColorMetric.Redmean:
                long rm = (r1 + r2) / 2;
                // Weights are scaled by 256 and shifted back. With a red mean of 128, red and blue
                // each weigh about 2.5 against green's 4.
                return ((512 + rm) * dr * dr >> 8) + 4 * dg * dg + ((767 - rm) * db * db >> 8);

            default:
                return dr * dr + dg * dg + db * db;
        }
    }

    /// <summary>
    /// Builds a 256 entry translation table from one palette to this one.
    /// Use this instead of per-pixel matching as soon as the pixel data itself
    /// lives in a different palette, because it reduces the whole image remap
    /// to a table lookup per pixel.
    /// </summary>
    public byte[] BuildTranslationTable(ActPalette source)
    {
        var table = new byte[ActPalette.ColorCount];
        for (int i = 0; i < ActPalette.ColorCount; i++)
        {
            var (r, g, b) = source[i];
            // MatchUncached is used so that 256 lookups neither allocate the 32 MB memo nor change
            // DistinctColorsResolved.
            table[i] = MatchUncached(r, g, b);
        }
        return table;
    }

    // ------------------------------------------------------------------
    //  Bulk mapping
    // ------------------------------------------------------------------

    /// <summary>Maps a BGR24 buffer into a caller supplied index buffer. No allocation on the hot path.</summary>
    public void MapBgr24(ReadOnlySpan<byte> bgr, Span<byte> indices)
    {
        int count = indices.Length;
        // The destination length sets the pixel count. Extra source bytes are ignored.
        if (bgr.Length < count * 3)
            throw new ArgumentException("Source is shorter than the destination index buffer.", nameof(bgr));

        for (int i = 0; i < count; i++)
        {
            int s = i * 3;
            // Pixels are stored B, G, R, so the bytes are reversed into Match's order.
            indices[i] = Match(bgr[s + 2], bgr[s + 1], bgr[s + 0]);
        }
    }

    /// <summary>Maps a BGRA32 buffer, ignoring alpha entirely.</summary>
    public void MapBgra32(ReadOnlySpan<byte> bgra, Span<byte> indices)
    {
        int count = indices.Length;
        if (bgra.Length < count * 4)
            throw new ArgumentException("Source is shorter than the destination index buffer.", nameof(bgra));

        for (int i = 0; i < count; i++)
        {
            int s = i * 4;
            // The alpha byte at s + 3 is never read.
            indices[i] = Match(bgra[s + 2], bgra[s + 1], bgra[s + 0]);
        }
    }
}

/// <summary>How the distance between two colours is measured.</summary>
public enum ColorMetric
{
    /// <summary>Plain squared RGB distance.</summary>
    Euclidean,
    /// <summary>Channels weighted by their share of luminance.</summary>
    WeightedLuma,
    /// <summary>The "redmean" approximation of perceived difference.</summary>
    Redmean,
}
