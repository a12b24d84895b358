using CPod.Formats.Pod;

namespace CPod.Formats.Imaging;

/// <summary>
/// Converts decoded <see cref="Surface"/>s into palette-indexed <c>.raw</c>
/// bytes paired with an ACT palette (see <see cref="RawActCodec"/>).
/// </summary>
public static class TextureConverter
{
    /// <summary>
    /// Also the reserved count for generated palettes, and the value reported for translated
    /// output.
    /// </summary>
    public const int Mtm2ReservedStart = 256;

    /// <summary>
    /// Converts a decoded surface into <c>.raw</c> indices plus a palette.
    ///
    /// For <see cref="SurfaceFormat.Indexed8"/> input without a target palette
    /// the surface is encoded as-is with its own palette. With a target palette
    /// the source palette is translated onto it.
    ///
    /// For 24/32-bit input without a target palette, one is generated with
    /// Wu's algorithm and true-colour pixels are mapped per-pixel.
    /// </summary>
    public static TextureConversion ToRawAct(
        Surface surface,
        ActPalette? target = null,
        ColorMetric metric = ColorMetric.Euclidean,
        bool dither = false,
        int generatedReservedStart = Mtm2ReservedStart)
    {
        // Validation runs before any conversion, and its result travels with every outcome,
        // including pass-through.
        TextureValidation v = RawActCodec.Validate(surface);

        // Pass-through happens only for indexed input with no target. Metric and dither are
        // ignored on this path.
        if (surface.Format == SurfaceFormat.Indexed8 && target == null)
        {
            // No target and no remap: reuse the source ACT untouched. This
            // keeps already-stock textures byte-identical.
            return new TextureConversion(
                RawActCodec.Encode(surface), surface.Palette,
                surface.Width, surface.Height,
                PaletteStrategy.PassThrough, 0, v);
        }

        // With a target, indexed input is translated through its palette and true-colour input is
        // matched per pixel.
        if (target != null)
            return ToRawAct(surface, new PaletteMatcher(target, metric), dither);

        // Build the palette with the reserved block attached directly.
        ActPalette generated = WuQuantizer.BuildPalette(surface,
            generatedReservedStart, reservedStart: generatedReservedStart);
        // The result keeps the matcher's distinct-colour count and only relabels the strategy.
        return ToRawAct(surface, new PaletteMatcher(generated, metric), dither)
            with { Strategy = PaletteStrategy.Quantized };
    }

    /// <summary>
    /// Converts using a palette held by a <see cref="PaletteMatcher"/>, which
    /// can be built once and reused across a whole batch.
    /// </summary>
    public static TextureConversion ToRawAct(
        Surface surface, PaletteMatcher matcher, bool dither = false)
    {
        TextureValidation v = RawActCodec.Validate(surface);
        ActPalette palette = matcher.Palette;
        byte[] pixels;

        if (surface.Format == SurfaceFormat.Indexed8)
        {
            // Indexed input is remapped through its palette alone, so dithering is never applied
            // to it.
            byte[] table = matcher.BuildTranslationTable(surface.Palette);
            var src = surface.Pixels.AsSpan();
            pixels = new byte[surface.PixelCount];
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = table[src[i]];

            return new TextureConversion(pixels, palette,
                surface.Width, surface.Height,
                PaletteStrategy.Translated, Mtm2ReservedStart, v);
        }

        // The matcher's count is cumulative across a batch, so only the difference belongs to this
        // surface. For example, 40 before and 55 after gives 15.
        int before = matcher.DistinctColorsResolved;
        pixels = new byte[surface.PixelCount];
        if (dither)
            FloydSteinberg(surface, matcher, pixels);
        else if (surface.Format == SurfaceFormat.Bgr24)
            matcher.MapBgr24(surface.Pixels, pixels);
        else
            matcher.MapBgra32(surface.Pixels, pixels);

        return new TextureConversion(pixels, palette,
            surface.Width, surface.Height,
            PaletteStrategy.Matched,
            matcher.DistinctColorsResolved - before,
            v);
    }

    /// <summary>Reconstructs a viewable surface from a <c>.raw</c> byte stream.</summary>
    public static Surface FromRawAct(byte[] raw, ActPalette palette) =>
        RawActCodec.Decode(raw, palette);

    /// <summary>
    /// Serpentine-free Floyd–Steinberg dithering. Error is carried in a pair of
    /// rolling rows so memory stays O(width) regardless of image height.
    /// </summary>
    private static void FloydSteinberg(Surface surface, PaletteMatcher matcher, Span<byte> indices)
    {
        // Stride is 3 or 4. Only the first three bytes are read, as B, G, R, so alpha never
        // affects the match.
        int width = surface.Width, height = surface.Height, stride = surface.PixelStride;
        var src = surface.Pixels.AsSpan();

        // 3 channels per pixel, with a guard cell at each end so spreading the
        // error to (x-1) and (x+1) never needs a bounds check.
        var current = new int[(width + 2) * 3];
        var next = new int[(width + 2) * 3];

        for (int y = 0; y < height; y++)
        {
            // After the swap, this buffer still holds the previous row's values, so it must be
            // zeroed before new errors are added.
            Array.Clear(next);
            for (int x = 0; x < width; x++)
            {
                int s = (y * width + x) * stride;
                // Padded rows are offset by one, so pixel x's carried error lives at cell x + 1.
                int r = Clamp8(src[s + 2] + current[(x + 1) * 3 + 2]);
                int g = Clamp8(src[s + 1] + current[(x + 1) * 3 + 1]);
                int b = Clamp8(src[s + 0] + current[(x + 1) * 3 + 0]);

                byte idx = matcher.Match((byte)r, (byte)g, (byte)b);
                indices[y * width + x] = idx;

                var (pr, pg, pb) = matcher.Palette[idx];
                // The error is taken against the clamped value, so any overshoot past 0 or 255 is
                // dropped.
                int er = r - pr, eg = g - pg, eb = b - pb;

                // 7/16 goes to the right neighbour in this row. Then 3/16, 5/16 and 1/16 go to the
                // lower-left, lower and lower-right cells of the next row.
                Spread(current, (x + 2) * 3, er, eg, eb, 7);
                Spread(next, (x + 0) * 3, er, eg, eb, 3);
                Spread(next, (x + 1) * 3, er, eg, eb, 5);
                Spread(next, (x + 2) * 3, er, eg, eb, 1);
            }
            (current, next) = (next, current);
        }

        static void Spread(int[] row, int at, int er, int eg, int eb, int weight)
        {
            if (at < 0 || at + 2 >= row.Length) return;
            // Integer division truncates, so some error is lost. An error of 10 spreads as 4 + 1 +
            // 3 + 0 = 8.
            row[at + 0] += eb * weight / 16;
            row[at + 1] += eg * weight / 16;
            row[at + 2] += er * weight / 16;
        }

        static int Clamp8(int v) => v < 0 ? 0 : v > 255 ? 255 : v;
    }
}

/// <summary>How a conversion arrived at its palette.</summary>
public enum PaletteStrategy
{
    /// <summary>Indexed input kept its own palette and indices.</summary>
    PassThrough,
    /// <summary>Indexed input remapped onto a target palette through a table.</summary>
    Translated,
    /// <summary>True-colour input matched pixel by pixel to a target palette.</summary>
    Matched,
    /// <summary>True-colour input matched to a palette generated from it.</summary>
    Quantized,
}

/// <summary>
/// The result of <see cref="TextureConverter.ToRawAct(Surface, ActPalette?, ColorMetric, bool, int)"/>:
/// the <c>.raw</c> bytes, their palette, and how they were made.
/// </summary>
/// <param name="ColorsMatched">Colours that had to be matched: the surface's new distinct colours
/// when matched, the reserved start when translated, 0 when passed through.</param>
public sealed record TextureConversion(
    byte[] Raw,
    ActPalette Palette,
    int Width,
    int Height,
    PaletteStrategy Strategy,
    int ColorsMatched,
    TextureValidation Validation);
