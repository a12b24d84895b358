using System.Buffers.Binary;
using CPod.Formats.Imaging;
using CPod.Formats.Pod;
using Hjg.Pngcs;

namespace CPod.Formats.Tracks;

/// <summary>
/// A world v6 terrain height map: a square grid of 16-bit samples, kept in a pod's DATA folder
/// as a 16-bit grey PNG or a headerless little-endian RAW. <see cref="Scale"/> is the step and
/// base the track's record scales the samples by, once known.
/// </summary>
public sealed record HeightMap(int Side, ushort[] Samples, (int Step, int Base)? Scale = null)
{
    public HeightMap WithScale(int step, int @base) => this with { Scale = (step, @base) };

    /// <summary>A 16-bit grey PNG; anything else throws <see cref="InvalidDataException"/>.</summary>
    public static HeightMap FromPng(byte[] png)
    {
        try
        {
            var reader = new PngReader(new MemoryStream(png));
            ImageInfo info = reader.ImgInfo;
            if (!info.Greyscale || info.Alpha || info.BitDepth != 16 || info.Cols != info.Rows)
                throw new InvalidDataException("Not a square 16-bit grey PNG.");
            var samples = new ushort[info.Cols * info.Rows];
            for (int y = 0; y < info.Rows; y++)
            {
                int[] row = reader.ReadRowInt(y).Scanline;
                for (int x = 0; x < info.Cols; x++) samples[y * info.Cols + x] = (ushort)row[x];
            }
            reader.End();
            return new(info.Cols, samples);
        }
        catch (Exception e) when (e is not InvalidDataException)
        {
            throw new InvalidDataException("Not a readable PNG: " + e.Message, e);
        }
    }

    /// <summary>
    /// A DATA entry of 2·side² bytes, or null. An 8-bit square texture never has that size, as
    /// twice a square is never a square.
    /// </summary>
    public static HeightMap? TryFromRaw(string path, byte[] bytes)
    {
        int side = (int)Math.Round(Math.Sqrt(bytes.Length / 2.0));
        if (!PodArchive.Normalize(path).StartsWith(@"DATA\", StringComparison.OrdinalIgnoreCase)
            || side < 2 || 2 * side * side != bytes.Length)
            return null;
        var samples = new ushort[side * side];
        for (int i = 0; i < samples.Length; i++)
            samples[i] = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(2 * i));
        return new(side, samples);
    }

    public byte[] ToRaw16()
    {
        var bytes = new byte[Samples.Length * 2];
        for (int i = 0; i < Samples.Length; i++)
            BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(2 * i), Samples[i]);
        return bytes;
    }

    public byte[] ToPng16()
    {
        var stream = new MemoryStream();
        var writer = new PngWriter(stream, new ImageInfo(Side, Side, 16, false, true, false));
        var row = new int[Side];
        for (int y = 0; y < Side; y++)
        {
            for (int x = 0; x < Side; x++) row[x] = Samples[y * Side + x];
            writer.WriteRowInt(row, y);
        }
        writer.End();
        return stream.ToArray();
    }

    /// <summary>A grey picture, the lowest sample black and the highest white.</summary>
    public Surface ToSurface()
    {
        int min = Samples.Min(), range = Math.Max(1, Samples.Max() - min);
        var pixels = new byte[Samples.Length * 3];
        for (int i = 0; i < Samples.Length; i++)
            pixels[3 * i] = pixels[3 * i + 1] = pixels[3 * i + 2] = (byte)((Samples[i] - min) * 255 / range);
        return new Surface(Side, Side, SurfaceFormat.Bgr24, pixels);
    }

    public string Describe() =>
        $"{Side}x{Side} height map, 16-bit samples {Samples.Min():N0}–{Samples.Max():N0}"
        + (Scale is { } s ? $", step {s.Step}, base {s.Base}" : "");
}
