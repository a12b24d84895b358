/*
 * Reduces a non-indexed surface to a palette of at most maxColors colors by Wu's
 * variance-minimizing box splitting. Histogram bins every pixel into 5-bit-per-channel cells,
 * recording a count, channel sums and a squared sum for each cell. CumulateMoments then turns
 * those arrays into 3-D running totals, so Sum, Bottom and Top can read any box's totals from
 * eight corners. BuildPalette starts from one box over the whole cube and keeps asking Cut to
 * split the box with the largest Variance, using the axis where Maximize finds the best cut. Each
 * non-empty box's mean color becomes a palette entry.
 */
namespace CPod.Formats.Imaging;

/// <summary>
/// Xiaolin Wu's optimal two-pass color quantization (Graphics Gems II, 1992).
/// Builds the palette as small 3-D boxes over a 5-bit-per-channel
/// histogram and recursively splits whichever box costs the most variance,
/// choosing each cut so it removes as much variance as possible.
/// </summary>
public static class WuQuantizer
{
    private const int Bits = 5; // 32 levels per channel
    /// <summary>
    /// Cells are indexed 1..32 on each axis.
    /// </summary>
    private const int Side = 32;
    /// <summary>
    /// One extra slot per axis keeps index 0 as an all-zero border, so corner lookups at a box's
    /// lower bound of 0 read zero.
    /// </summary>
    private const int Cube = Side + 1;
    private const int Volume = Cube * Cube * Cube; // 35937

    /// <summary>Quantizes a surface to at most <paramref name="maxColors"/>
    /// colors, returned as an <see cref="ActPalette"/>.</summary>
    public static ActPalette BuildPalette(Surface surface, int maxColors,
        int reservedStart = ActPalette.ColorCount)
    {
        // Only direct-color pixels can be binned, because Histogram reads channel bytes, not
        // palette indices.
        if (surface.Format == SurfaceFormat.Indexed8)
        {
            throw new ArgumentException(
                "Source is already indexed; quantization is unnecessary.",
                nameof(surface));
        }
        // The palette can't grow past the reserved start or the palette size, and asking for zero
        // colors still yields one.
        maxColors = Math.Clamp(maxColors, 1, Math.Min(reservedStart, ActPalette.ColorCount));

        // Every array is laid out by Index and is filled by Histogram, then overwritten in place
        // with running totals by CumulateMoments.
        var weight = new long[Volume];
        var mr = new long[Volume];
        var mg = new long[Volume];
        var mb = new long[Volume];
        var moment = new double[Volume];

        Histogram(surface, weight, mr, mg, mb, moment);
        CumulateMoments(weight, mr, mg, mb, moment);

        var cube = new Box[maxColors];
        for (int i = 0; i < maxColors; i++) cube[i] = new Box();
        // Bounds are exclusive below and inclusive above, so 0..32 covers every cell from 1 to 32.
        cube[0] = new Box
        {
            R0 = 0, R1 = Side, G0 = 0, G1 = Side, B0 = 0, B1 = Side,
        };

        var variance = new double[maxColors];
        int splitBox = 0;
        int cubesUsed = 1;

        for (int b = 1; b < maxColors; b++)
        {
            // On success, cube[splitBox] keeps the lower part of the split and cube[b] receives
            // the upper part.
            if (Cut(cube[splitBox], cube[b], weight, mr, mg, mb))
            {
                // A box one cell wide can't be cut again, so its variance is set to zero to keep
                // it from being chosen.
                variance[splitBox] = cube[splitBox].Volume > 1
                    ? Variance(cube[splitBox], weight, mr, mg, mb, moment)
                    : 0;
                variance[b] = cube[b].Volume > 1
                    ? Variance(cube[b], weight, mr, mg, mb, moment)
                    : 0;
                cubesUsed = b + 1;
            }
            else
            {
                // A box that can't be cut is zeroed, and b is stepped back so the same slot is
                // retried with the next-worst box.
                variance[splitBox] = 0;
                b--;
                if (AllZero(variance, cubesUsed)) break;
            }

            // The next box to split is the used box with the largest squared error, with ties
            // going to the lowest index.
            splitBox = 0;
            double max = variance[0];
            for (int i = 1; i < cubesUsed; i++)
            {
                if (variance[i] > max) { max = variance[i]; splitBox = i; }
            }
            if (max <= 0) break;
        }

        // Weighted mean of each surviving box becomes its palette entry.
        var colors = new List<(byte R, byte G, byte B)>(cubesUsed);
        for (int i = 0; i < cubesUsed; i++)
        {
            long count = Sum(cube[i], weight);
            if (count > 0)
            {
                // Channel sums divided by the pixel count give each box's mean color, which is
                // truncated and always lies within 0..255.
                colors.Add(((byte)(Sum(cube[i], mr) / count),
                            (byte)(Sum(cube[i], mg) / count),
                            (byte)(Sum(cube[i], mb) / count)));
            }
        }
        // An image with no pixels still gets one black entry.
        if (colors.Count == 0) colors.Add((0, 0, 0));
        return ActPalette.FromColors(colors, reservedStart);
    }

    // ----- Wu's algorithm -----

    private static bool AllZero(double[] v, int count)
    {
        for (int i = 0; i < count; i++) if (v[i] > 0) return false;
        return true;
    }

    // Index for cell (r, g, b): r*1089 + g*33 + b, matching Wu's layout.
    private static int Index(int r, int g, int b) => (r << 10) + (r << 6) + r + (g << 5) + g + b;

    private static void Histogram(Surface s, long[] weight, long[] mr, long[] mg,
        long[] mb, double[] moment)
    {
        int stride = s.PixelStride;
        ReadOnlySpan<byte> px = s.Pixels;
        int n = s.PixelCount;
        for (int i = 0; i < n; i++)
        {
            int o = i * stride;
            // Bytes are read as blue, green, red from the start of each pixel.
            int b = px[o + 0], g = px[o + 1], r = px[o + 2];
            // The top five bits are kept and shifted up by one past the zero border, so red 200
            // gives 200 >> 3 = 25, which becomes cell 26.
            int ri = (r >> (8 - Bits)) + 1;
            int gi = (g >> (8 - Bits)) + 1;
            int bi = (b >> (8 - Bits)) + 1;
            int idx = Index(ri, gi, bi);
            weight[idx]++;
            mr[idx] += r;
            mg[idx] += g;
            mb[idx] += b;
            // The squared magnitude is kept per cell so that Variance can compute squared error
            // without revisiting pixels.
            moment[idx] += (double)r * r + (double)g * g + (double)b * b;
        }
    }

    /// <summary>
    /// This must run once, after Histogram and before any box lookup.
    /// </summary>
    private static void CumulateMoments(long[] weight, long[] mr, long[] mg,
        long[] mb, double[] moment)
    {
        var area = new long[Cube];
        var areaR = new long[Cube];
        var areaG = new long[Cube];
        var areaB = new long[Cube];
        var areaM = new double[Cube];

        for (int r = 1; r <= Side; r++)
        {
            Array.Clear(area);
            Array.Clear(areaR);
            Array.Clear(areaG);
            Array.Clear(areaB);
            Array.Clear(areaM);

            for (int g = 1; g <= Side; g++)
            {
                long aw = 0, ar = 0, ag = 0, ab = 0; double am = 0;
                for (int b = 1; b <= Side; b++)
                {
                    // At each cell, aw..am hold running sums along blue within the current (r, g)
                    // row, and area[b] adds those rows up across green. Adding the plane at r-1
                    // then makes each cell the total over all cells at or below it on every axis.
                    int idx = Index(r, g, b);
                    aw += weight[idx]; ar += mr[idx]; ag += mg[idx];
                    ab += mb[idx]; am += moment[idx];

                    area[b] += aw; areaR[b] += ar; areaG[b] += ag;
                    areaB[b] += ab; areaM[b] += am;

                    int prev = Index(r - 1, g, b);
                    weight[idx] = weight[prev] + area[b];
                    mr[idx] = mr[prev] + areaR[b];
                    mg[idx] = mg[prev] + areaG[b];
                    mb[idx] = mb[prev] + areaB[b];
                    moment[idx] = moment[prev] + areaM[b];
                }
            }
        }
    }

    /// <summary>
    /// By inclusion and exclusion over the eight corners, this gives the total over the box's cells
    /// (R0, R1] x (G0, G1] x (B0, B1].
    /// </summary>
    private static long Sum(Box c, long[] m) =>
        m[Index(c.R1, c.G1, c.B1)] - m[Index(c.R1, c.G1, c.B0)]
      - m[Index(c.R1, c.G0, c.B1)] + m[Index(c.R1, c.G0, c.B0)]
      - m[Index(c.R0, c.G1, c.B1)] + m[Index(c.R0, c.G1, c.B0)]
      + m[Index(c.R0, c.G0, c.B1)] - m[Index(c.R0, c.G0, c.B0)];

    private static double SumD(Box c, double[] m) =>
        m[Index(c.R1, c.G1, c.B1)] - m[Index(c.R1, c.G1, c.B0)]
      - m[Index(c.R1, c.G0, c.B1)] + m[Index(c.R1, c.G0, c.B0)]
      - m[Index(c.R0, c.G1, c.B1)] + m[Index(c.R0, c.G1, c.B0)]
      + m[Index(c.R0, c.G0, c.B1)] - m[Index(c.R0, c.G0, c.B0)];

    /// <summary>
    /// These are the corner terms that involve the box's lower bound along dir. Adding Top at pos
    /// gives the total of the part of the box from its lower bound up to pos.
    /// </summary>
    private static long Bottom(Box c, int dir, long[] m) => dir switch
    {
        0 => -m[Index(c.R0, c.G1, c.B1)] + m[Index(c.R0, c.G1, c.B0)]
           + m[Index(c.R0, c.G0, c.B1)] - m[Index(c.R0, c.G0, c.B0)],
        1 => -m[Index(c.R1, c.G0, c.B1)] + m[Index(c.R1, c.G0, c.B0)]
           + m[Index(c.R0, c.G0, c.B1)] - m[Index(c.R0, c.G0, c.B0)],
        _ => -m[Index(c.R1, c.G1, c.B0)] + m[Index(c.R1, c.G0, c.B0)]
           + m[Index(c.R0, c.G1, c.B0)] - m[Index(c.R0, c.G0, c.B0)],
    };

    private static long Top(Box c, int dir, int pos, long[] m) => dir switch
    {
        0 => m[Index(pos, c.G1, c.B1)] - m[Index(pos, c.G1, c.B0)]
           - m[Index(pos, c.G0, c.B1)] + m[Index(pos, c.G0, c.B0)],
        1 => m[Index(c.R1, pos, c.B1)] - m[Index(c.R1, pos, c.B0)]
           - m[Index(c.R0, pos, c.B1)] + m[Index(c.R0, pos, c.B0)],
        _ => m[Index(c.R1, c.G1, pos)] - m[Index(c.R1, c.G0, pos)]
           - m[Index(c.R0, c.G1, pos)] + m[Index(c.R0, c.G0, pos)],
    };

    /// <summary>
    /// This is the sum of squares minus |sum|² / count, which is the box's total squared distance
    /// from its mean, not the average distance.
    /// </summary>
    private static double Variance(Box c, long[] weight, long[] mr, long[] mg,
        long[] mb, double[] moment)
    {
        double xR = Sum(c, mr), xG = Sum(c, mg), xB = Sum(c, mb);
        double xW = Sum(c, weight);
        if (xW <= 0) return 0;
        double sum = SumD(c, moment);
        return sum - (xR * xR + xG * xG + xB * xB) / xW;
    }

    /// <summary>Finds the best cut point along one axis, returning the
    /// resulting variance reduction and the cut position.</summary>
    private static double Maximize(Box c, int dir, int first, int last,
        out int cut, long wholeR, long wholeG, long wholeB, long wholeW,
        long[] weight, long[] mr, long[] mg, long[] mb)
    {
        long baseR = Bottom(c, dir, mr), baseG = Bottom(c, dir, mg);
        long baseB = Bottom(c, dir, mb), baseW = Bottom(c, dir, weight);

        // Because the box's sum of squares is fixed, maximizing the two halves' |sum|² / count
        // minimizes their combined squared error. A result of 0 with a cut of -1 means no usable
        // cut was found.
        double max = 0;
        cut = -1;

        for (int i = first; i < last; i++)
        {
            long halfR = baseR + Top(c, dir, i, mr);
            long halfG = baseG + Top(c, dir, i, mg);
            long halfB = baseB + Top(c, dir, i, mb);
            long halfW = baseW + Top(c, dir, i, weight);
            // Cuts that would leave either half without pixels are skipped.
            if (halfW == 0) continue;

            double temp = ((double)halfR * halfR + (double)halfG * halfG + (double)halfB * halfB) / halfW;

            long otherR = wholeR - halfR, otherG = wholeG - halfG;
            long otherB = wholeB - halfB, otherW = wholeW - halfW;
            if (otherW == 0) continue;

            temp += ((double)otherR * otherR + (double)otherG * otherG + (double)otherB * otherB) / otherW;
            if (temp > max) { max = temp; cut = i; }
        }
        return max;
    }

    private static bool Cut(Box set1, Box set2, long[] weight, long[] mr,
        long[] mg, long[] mb)
    {
        long wholeR = Sum(set1, mr), wholeG = Sum(set1, mg), wholeB = Sum(set1, mb);
        long wholeW = Sum(set1, weight);

        double maxR = Maximize(set1, 0, set1.R0 + 1, set1.R1, out int cutR,
            wholeR, wholeG, wholeB, wholeW, weight, mr, mg, mb);
        double maxG = Maximize(set1, 1, set1.G0 + 1, set1.G1, out int cutG,
            wholeR, wholeG, wholeB, wholeW, weight, mr, mg, mb);
        double maxB = Maximize(set1, 2, set1.B0 + 1, set1.B1, out int cutB,
            wholeR, wholeG, wholeB, wholeW, weight, mr, mg, mb);

        int dir;
        // The axis with the greatest gain wins, and ties favor red, then green.
        if (maxR >= maxG && maxR >= maxB)
        {
            dir = 0;
            if (cutR < 0) return false; // box cannot be split further
        }
        else if (maxG >= maxR && maxG >= maxB) dir = 1;
        else dir = 2;

        // The new box takes the upper part past the cut, and set1 shrinks to end at the cut.
        set2.R1 = set1.R1; set2.G1 = set1.G1; set2.B1 = set1.B1;

        switch (dir)
        {
            case 0:
                set2.R0 = set1.R1 = cutR;
                set2.G0 = set1.G0; set2.B0 = set1.B0;
                break;
            case 1:
                if (cutG < 0) return false;
                set2.G0 = set1.G1 = cutG;
                set2.R0 = set1.R0; set2.B0 = set1.B0;
                break;
            default:
                if (cutB < 0) return false;
                set2.B0 = set1.B1 = cutB;
                set2.R0 = set1.R0; set2.G0 = set1.G0;
                break;
        }

        // Volume counts cells, not pixels, and BuildPalette uses it only to detect one-cell boxes.
        set1.Volume = (long)(set1.R1 - set1.R0) * (set1.G1 - set1.G0) * (set1.B1 - set1.B0);
        set2.Volume = (long)(set2.R1 - set2.R0) * (set2.G1 - set2.G0) * (set2.B1 - set2.B0);
        return true;
    }

    private sealed class Box
    {
        public int R0, R1, G0, G1, B0, B1;
        public long Volume;
    }
}
