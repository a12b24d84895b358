namespace CPod.Formats.Imaging;

/// <summary>What a surface will lose or break on its way to <c>.raw</c> + <c>.act</c>.</summary>
public sealed record TextureValidation(IReadOnlyList<string> Warnings)
{
    public bool HasWarnings => Warnings.Count > 0;
}

/// <summary>
/// Headerless <c>.raw</c> textures: one palette index per pixel, square, with the palette in
/// a separate <c>.act</c>. Not registered with <see cref="TextureCodecs"/>: nothing in the bytes
/// says what they are.
/// </summary>
public static class RawActCodec
{
    /// <summary>The side of the square a byte count fills, or -1 when it is no perfect square.</summary>
    public static int InferDimension(int byteCount)
    {
        int side = (int)Math.Round(Math.Sqrt(byteCount));
        return byteCount > 0 && side * side == byteCount ? side : -1;
    }

    /// <summary>Decodes raw indices with the palette they belong to, as an indexed surface.</summary>
    public static Surface Decode(byte[] raw, ActPalette palette)
    {
        int side = InferDimension(raw.Length);
        if (side < 0)
            throw new InvalidDataException($"{raw.Length:N0} bytes is not a square texture, so its size is unknown.");
        return new Surface(side, side, SurfaceFormat.Indexed8, raw, palette);
    }

    /// <summary>The indices of an indexed surface, without its palette.</summary>
    public static byte[] Encode(Surface surface)
    {
        if (surface.Format != SurfaceFormat.Indexed8)
            throw new ArgumentException($"A .raw holds palette indices; convert the {surface.Format} surface first.", nameof(surface));
        return surface.Pixels.AsSpan(0, surface.PixelCount).ToArray();
    }

    /// <summary>Warns about what a .raw cannot keep: a non-square size, a size that is no power of two, alpha.</summary>
    public static TextureValidation Validate(Surface surface)
    {
        var warnings = new List<string>();
        if (surface.Width != surface.Height)
            warnings.Add($"{surface.Width}x{surface.Height} is not square; a .raw has no header, so it reads back at the wrong size");
        else if (!IsPowerOfTwo(surface.Width))
            warnings.Add($"{surface.Width}x{surface.Height} is not a power of two");
        if (surface.Format == SurfaceFormat.Bgra32)
            warnings.Add("the alpha channel is dropped");
        return new TextureValidation(warnings);
    }

    private static bool IsPowerOfTwo(int n) => n > 0 && (n & (n - 1)) == 0;
}
