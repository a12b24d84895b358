namespace CPod.Formats.Audio;

/// <summary>What a WAV file's header says: its format, rate, channels and playing time.</summary>
public sealed record WavInfo(int FormatTag, int Channels, int SampleRate, int BitsPerSample, TimeSpan Duration)
{
    /// <summary>One line: format, rate, channels and length.</summary>
    public string Describe()
    {
        string format = FormatTag switch
        {
            1 => $"PCM {BitsPerSample}-bit",
            2 => "MS ADPCM",
            3 => $"IEEE float {BitsPerSample}-bit",
            0x11 => "IMA ADPCM",
            0xFFFE => $"extensible {BitsPerSample}-bit",
            _ => $"format 0x{FormatTag:X4}",
        };
        return $"WAV {format}  •  {SampleRate:N0} Hz  •  {DecodedAudio.Layout(Channels)}  •  {Duration:m\\:ss\\.ff}";
    }
}
