/*
 * Checks the texture codecs and converters by round trips. BMP, TGA and PNG must encode and decode
 * the same pixels, and the codec is chosen from the bytes, not the name. Truecolour and indexed
 * images convert to a raw index file with an ACT palette under each palette strategy. A batch run
 * writes converted files from a pod and leaves existing outputs alone unless asked to overwrite.
 * Images are small stripes of four colours, so a four-colour palette can hold them exactly.
 */
using System.Text;
using CPod.Formats.Imaging;
using CPod.Formats.Pod;
using Hjg.Pngcs;
using Xunit;

namespace CPod.Tests;

public class ImagingTests
{
    /// <summary>
    /// Four distinct colours, few enough for quantizing to keep every one exactly.
    /// </summary>
    private static readonly (byte R, byte G, byte B)[] Colors = [(200, 30, 40), (20, 180, 60), (30, 40, 220), (250, 250, 120)];

    /// <summary>A width x height image in the four colours, laid out in stripes.</summary>
    private static Surface Image(SurfaceFormat format, int width = 5, int height = 3)
    {
        int bpp = Surface.BytesPerPixel(format);
        var pixels = new byte[width * height * bpp];
        for (int i = 0; i < width * height; i++)
        {
            // Adding the row index shifts the stripe by one colour on each row; with width 5,
            // pixel 5 (row 1, column 0) gets (5 + 1) % 4 = 2.
            int c = (i + i / width) % Colors.Length;
            if (format == SurfaceFormat.Indexed8) { pixels[i] = (byte)c; continue; }
            (pixels[i * bpp], pixels[i * bpp + 1], pixels[i * bpp + 2]) = (Colors[c].B, Colors[c].G, Colors[c].R);
            // Alpha changes from pixel to pixel (i * 17, cut to a byte), so a codec that drops or
            // alters alpha is caught.
            if (bpp == 4) pixels[i * 4 + 3] = (byte)(i * 17);
        }
        // Only an indexed image gets a palette, built from the same four colours.
        var palette = format == SurfaceFormat.Indexed8 ? ActPalette.FromColors(Colors) : null;
        return new Surface(width, height, format, pixels, palette);
    }

    private static void AssertSamePixels(Surface expected, Surface actual)
    {
        Assert.Equal((expected.Width, expected.Height), (actual.Width, actual.Height));
        // Comparing as BGR24 lets an indexed image and a truecolour one be judged by colour alone,
        // taking exactly PixelCount * 3 bytes from each.
        Assert.Equal(expected.ToBgr24().Pixels.AsSpan(0, expected.PixelCount * 3).ToArray(),
                     actual.ToBgr24().Pixels.AsSpan(0, actual.PixelCount * 3).ToArray());
    }

    [Theory]
    [InlineData(".bmp", SurfaceFormat.Indexed8)]
    [InlineData(".bmp", SurfaceFormat.Bgr24)]
    [InlineData(".bmp", SurfaceFormat.Bgra32)]
    [InlineData(".tga", SurfaceFormat.Indexed8)]
    [InlineData(".tga", SurfaceFormat.Bgr24)]
    [InlineData(".tga", SurfaceFormat.Bgra32)]
    [InlineData(".png", SurfaceFormat.Indexed8)]
    [InlineData(".png", SurfaceFormat.Bgr24)]
    [InlineData(".png", SurfaceFormat.Bgra32)]
    public void CodecsEncodeAndDecodeTheSamePixels(string extension, SurfaceFormat format)
    {
        var image = Image(format);
        // The extension only picks the encoder.
        byte[] file = TextureCodecs.ForExtension(extension)!.Encode(image);
        // Named .bmp on purpose: the bytes, not the name, pick the codec.
        var back = TextureCodecs.Decode(file, "texture.bmp");
        // The decoded surface keeps the source format, the exact pixel bytes and, when indexed, a
        // byte-equal palette.
        Assert.Equal(format, back.Format);
        Assert.Equal(image.Pixels, back.Pixels);
        if (format == SurfaceFormat.Indexed8) Assert.True(image.Palette!.BytesEqual(back.Palette!));
        // Re-encoding what was decoded must give an identical file, so the round trip loses
        // nothing and the encoder is deterministic.
        Assert.Equal(file, TextureCodecs.ForExtension(extension)!.Encode(back));
    }

    [Fact]
    public void PngGreyDecodesToBgr24()
    {
        var stream = new MemoryStream();
        // A 3x1 image with 16-bit samples, no alpha, greyscale and not indexed, in the Hjg.Pngcs
        // ImageInfo order.
        var writer = new PngWriter(stream, new ImageInfo(3, 1, 16, false, true, false));
        writer.WriteRowInt([0, 0x8080, 0xFFFF], 0);
        writer.End();
        var grey = TextureCodecs.Decode(stream.ToArray());
        Assert.Equal(SurfaceFormat.Bgr24, grey.Format);
        // Each 16-bit grey keeps its high byte (0x8080 becomes 128) and is copied into B, G and R.
        Assert.Equal(new byte[] { 0, 0, 0, 128, 128, 128, 255, 255, 255 }, grey.Pixels);
    }

    [Theory]
    [InlineData("notes.txt", "just some text, not an image")]
    [InlineData("broken.png", "\x89PNG\r\n\x1A\n and then nothing of a PNG")]
    [InlineData("broken.bmp", "BM too short")]
    public void UnreadableImagesThrowInvalidData(string name, string content)
        => Assert.Throws<InvalidDataException>(() => TextureCodecs.Decode(Encoding.Latin1.GetBytes(content), name));

    [Fact]
    public void TruecolourToRawActAndBack()
    {
        // A 16x16 image gives 256 raw bytes, a square count with no size warnings.
        var truecolour = Image(SurfaceFormat.Bgr24, 16, 16);

        // Four colours fit in the palette, so quantizing is lossless and raises no warnings.
        var quantized = TextureConverter.ToRawAct(truecolour);
        Assert.Equal(PaletteStrategy.Quantized, quantized.Strategy);
        Assert.False(quantized.Validation.HasWarnings);
        var indexed = TextureConverter.FromRawAct(quantized.Raw, quantized.Palette);
        AssertSamePixels(truecolour, indexed);

        // An indexed image with no target keeps its indices and hands back the same palette
        // object.
        var passed = TextureConverter.ToRawAct(indexed);
        Assert.Equal(PaletteStrategy.PassThrough, passed.Strategy);
        Assert.Equal(quantized.Raw, passed.Raw);
        Assert.Same(quantized.Palette, passed.Palette);

        // A target holding the same colours in reverse order, the rest of it a reserved tail.
        var target = ActPalette.FromColors(Colors.Reverse().ToList(), Colors.Length);
        // Translating to the reversed palette must only use its first four slots, leaving the
        // reserved tail unused.
        var translated = TextureConverter.ToRawAct(indexed, target);
        Assert.Equal(PaletteStrategy.Translated, translated.Strategy);
        Assert.All(translated.Raw, i => Assert.True(i < Colors.Length));
        AssertSamePixels(truecolour, TextureConverter.FromRawAct(translated.Raw, target));

        // A truecolour image against the target finds all four colours exactly and gives the same
        // indices as translating.
        var matched = TextureConverter.ToRawAct(truecolour, target);
        Assert.Equal((PaletteStrategy.Matched, Colors.Length), (matched.Strategy, matched.ColorsMatched));
        Assert.Equal(translated.Raw, matched.Raw);
    }

    /// <summary>
    /// Only 16x16 images without alpha convert cleanly: 16x8 or 12x12 draws one warning, and so
    /// does the alpha of Bgra32.
    /// </summary>
    [Theory]
    [InlineData(16, 8, SurfaceFormat.Bgr24, 1)]
    [InlineData(12, 12, SurfaceFormat.Bgr24, 1)]
    [InlineData(16, 16, SurfaceFormat.Bgra32, 1)]
    [InlineData(16, 16, SurfaceFormat.Indexed8, 0)]
    public void RawActWarnsOfWhatARawCannotKeep(int width, int height, SurfaceFormat format, int warnings)
        => Assert.Equal(warnings, TextureConverter.ToRawAct(Image(format, width, height)).Validation.Warnings.Count);

    [Fact]
    public void RawSizeComesFromASquareByteCount()
    {
        var palette = ActPalette.FromColors(Colors);
        // 65536 = 256 * 256, so the side length is worked out as 256.
        Assert.Equal(256, TextureConverter.FromRawAct(new byte[65536], palette).Width);
        // 1000 is not a perfect square, so no side length exists and reading it as a raw fails.
        Assert.Equal(-1, RawActCodec.InferDimension(1000));
        Assert.Throws<InvalidDataException>(() => TextureConverter.FromRawAct(new byte[1000], palette));
    }

    [Fact]
    public void BatchConvertsImagesSkipsTheRestAndKeepsExistingFiles()
    {
        using var dir = new TempDir();
        // Two images in different formats and one text file, saved to a pod that the batch reads
        // from.
        using (var a = PodArchive.Create())
        {
            a.Add("GRASS.BMP", BmpCodec.Encode(Image(SurfaceFormat.Indexed8, 8, 8)));
            a.Add("SKY.PNG", new PngCodec().Encode(Image(SurfaceFormat.Bgr24, 8, 8)));
            a.Add("README.TXT", Encoding.ASCII.GetBytes("not an image"));
            a.Save(dir.File("art.pod"));
        }
        using var pod = PodArchive.Open(dir.File("art.pod"));
        // Each source reads its entry from the open pod only when the batch asks for it.
        var sources = pod.Entries.Select(e => new BatchSource(e.Path, () => pod.Read(e))).ToList();
        BatchOutput[] outputs = [BatchOutput.Tga, BatchOutput.RawAct];
        string output = dir.File("out");

        var first = BatchConverter.Run(sources, outputs, output);
        // Two images times two outputs give four conversions; the text file is skipped once and
        // nothing fails.
        Assert.Equal((4, 1, 0), (first.Converted, first.Skipped, first.Failed));
        Assert.Equal(BatchStatus.Skipped, first.Items.Single(i => i.Source == "README.TXT").Status);
        Assert.Equal(PaletteStrategy.Quantized, first.Items.Single(i => i.Source == "SKY.PNG" && i.Output == BatchOutput.RawAct).Strategy);
        // Outputs take the source name's stem with a lowercase extension, so SKY.PNG becomes
        // SKY.tga.
        AssertSamePixels(Image(SurfaceFormat.Bgr24, 8, 8), TextureCodecs.Decode(File.ReadAllBytes(Path.Combine(output, "SKY.tga"))));
        // The RawAct output writes a .raw of indices and a matching .act palette.
        var grass = TextureConverter.FromRawAct(File.ReadAllBytes(Path.Combine(output, "GRASS.raw")), ActPalette.Load(Path.Combine(output, "GRASS.act")));
        AssertSamePixels(Image(SurfaceFormat.Indexed8, 8, 8), grass);

        // A second run finds all four outputs already in place and converts nothing.
        var again = BatchConverter.Run(sources, outputs, output);
        Assert.Equal(4, again.Items.Count(i => i.Status == BatchStatus.Exists));
        Assert.Equal(0, again.Converted);

        // With overwrite set, all four are written again.
        Assert.Equal(4, BatchConverter.Run(sources, outputs, output, overwrite: true).Converted);
    }
}
