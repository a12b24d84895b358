/*
 * Holds a decoded track's interleaved 16-bit samples with its codec name, rate and channel count,
 * and writes them out as a PCM WAV file or as a one-line description.
 */
namespace CPod.Formats.Audio;

/// <summary>A decoded music track: interleaved 16-bit samples.</summary>
public sealed class DecodedAudio
{
    private readonly string _codec;
    private readonly int _rate, _channels;
    private readonly short[] _samples;

    internal DecodedAudio(string codec, int rate, int channels, short[] samples) =>
        (_codec, _rate, _channels, _samples) = (codec, rate, channels, samples);

    /// <summary>A 16-bit PCM RIFF WAVE file holding the track.</summary>
    public byte[] ToWav()
    {
        int dataBytes = _samples.Length * 2;
        var ms = new MemoryStream(44 + dataBytes);
        using var w = new BinaryWriter(ms);
        // The RIFF size counts everything after its own first 8 bytes: 2,000 data bytes give a
        // size of 2,036 and a 2,044-byte file.
        w.Write(Ascii("RIFF")); w.Write(36 + dataBytes); w.Write(Ascii("WAVEfmt "));
        w.Write(16); w.Write((short)1); w.Write((short)_channels); w.Write(_rate);
        // At 44,100 Hz stereo this writes 176,400 bytes a second and 4-byte sample frames.
        w.Write(_rate * _channels * 2); w.Write((short)(_channels * 2)); w.Write((short)16);
        w.Write(Ascii("data")); w.Write(dataBytes);
        foreach (short s in _samples) w.Write(s);
        return ms.ToArray();
    }

    /// <summary>One line: codec, rate, channels and length.</summary>
    public string Describe()
    {
        // Samples are interleaved, so dividing by channels and then by rate gives seconds: 88,200
        // stereo samples at 44,100 Hz come to one second.
        var length = TimeSpan.FromSeconds((double)_samples.Length / _channels / _rate);
        return $"{_codec}  •  {_rate:N0} Hz  •  {Layout(_channels)}  •  {length:m\\:ss\\.ff}";
    }

    private static byte[] Ascii(string tag) => System.Text.Encoding.ASCII.GetBytes(tag);

    internal static string Layout(int channels) => channels switch { 1 => "mono", 2 => "stereo", _ => $"{channels} channels" };
}
