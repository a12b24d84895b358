using NLayer;
using NVorbis;

namespace CPod.Formats.Audio;

/// <summary>
/// The game's sound files: WAV sound effects, and MP3/Ogg Vorbis music that it plays only as music.
/// </summary>
public static class GameAudio
{
    /// <summary>True for a .wav, .mp3 or .ogg name, any case.</summary>
    public static bool IsAudio(string path) =>
        Path.GetExtension(path).ToLowerInvariant() is ".wav" or ".mp3" or ".ogg";

    /// <summary>True for .mp3 and .ogg, which the game plays as music only.</summary>
    public static bool IsMusicOnly(string path) =>
        Path.GetExtension(path).ToLowerInvariant() is ".mp3" or ".ogg";

    /// <summary>The header of a RIFF WAVE file, or null when the bytes are no readable WAV.</summary>
    public static WavInfo? ReadWav(byte[] data)
    {
        if (data.Length < 12 || Tag(data, 0) != "RIFF" || Tag(data, 8) != "WAVE") return null;
        WavInfo? fmt = null;
        int perSecond = 0;
        for (int at = 12; at + 8 <= data.Length;)
        {
            string id = Tag(data, at);
            long size = BitConverter.ToUInt32(data, at + 4);
            if (id == "fmt " && size >= 16 && at + 24 <= data.Length)
            {
                fmt = new WavInfo(BitConverter.ToUInt16(data, at + 8), BitConverter.ToUInt16(data, at + 10),
                    BitConverter.ToInt32(data, at + 12), BitConverter.ToUInt16(data, at + 22), TimeSpan.Zero);
                perSecond = BitConverter.ToInt32(data, at + 16);
            }
            else if (id == "data" && fmt is not null)
            {
                // A truncated file plays what it holds, so its length counts rather than the header's.
                long bytes = Math.Min(size, data.Length - at - 8);
                if (fmt.Channels == 0 || fmt.SampleRate <= 0 || perSecond <= 0) return null;
                return fmt with { Duration = TimeSpan.FromSeconds((double)bytes / perSecond) };
            }
            long next = at + 8 + size + (size & 1);
            if (next > data.Length) break;
            at = (int)next;
        }
        return null;
    }

    /// <summary>Decodes an MP3 or Ogg Vorbis file, chosen by the path's extension.</summary>
    /// <exception cref="InvalidDataException">The bytes are not audio of that kind.</exception>
    public static DecodedAudio Decode(byte[] data, string path)
    {
        string ext = Path.GetExtension(path).ToLowerInvariant();
        string codec = ext switch { ".mp3" => "MP3", ".ogg" => "Ogg Vorbis", _ => throw new NotSupportedException($"{ext} is neither MP3 nor Ogg Vorbis.") };
        DecodedAudio? audio;
        try
        {
            if (ext == ".mp3")
            {
                using var mp3 = new MpegFile(new MemoryStream(data, false));
                audio = Read(codec, mp3.SampleRate, mp3.Channels, mp3.ReadSamples);
            }
            else
            {
                using var ogg = new VorbisReader(new MemoryStream(data, false), true);
                audio = Read(codec, ogg.SampleRate, ogg.Channels, ogg.ReadSamples);
            }
        }
        catch (Exception ex)
        {
            throw new InvalidDataException($"Not a readable {codec} file: {ex.Message}", ex);
        }
        return audio ?? throw new InvalidDataException($"Not a readable {codec} file: it holds no audio frames.");
    }

    private static DecodedAudio? Read(string codec, int rate, int channels, Func<float[], int, int, int> read)
    {
        var samples = new List<short>();
        var buffer = new float[4096 * Math.Max(1, channels)];
        for (int n; (n = read(buffer, 0, buffer.Length)) > 0;)
            for (int i = 0; i < n; i++)
                samples.Add((short)Math.Round(Math.Clamp(buffer[i], -1f, 1f) * short.MaxValue));
        return samples.Count == 0 || rate <= 0 || channels <= 0 ? null : new DecodedAudio(codec, rate, channels, samples.ToArray());
    }

    private static string Tag(byte[] data, int at) => System.Text.Encoding.ASCII.GetString(data, at, 4);
}
