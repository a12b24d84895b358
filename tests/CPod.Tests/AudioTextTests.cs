/*
 * Checks three things. WAV headers are read for their format and duration. MP3 and Ogg music
 * decodes into PCM WAV data of about the source's length. Text opens for editing only when its
 * bytes can be written back exactly. The WAV file is written by hand so every chunk size is known,
 * while the music cases read sample files from the Data folder beside the test assembly. The text
 * cases show lines with CRLF, then expect encoding to restore the file's own line ending and
 * character set, and to report a character that set cannot hold.
 */
using System.Text;
using CPod.Formats.Audio;
using CPod.Formats.Text;
using Xunit;

namespace CPod.Tests;

public class AudioTextTests
{
    /// <summary>
    /// Reads a sample from the Data folder copied next to the test binaries, so the samples must be
    /// deployed with the build output.
    /// </summary>
    private static byte[] Sample(string name) => File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Data", name));

    [Fact]
    public void WavIsDescribedWithItsDurationAndOtherBytesAreRefused()
    {
        // 8 kHz mono 16-bit, a LIST chunk before the data, 12,000 bytes of samples: 0.75 s.
        var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms, Encoding.ASCII, true))
        {
            // The RIFF size is 4 for "WAVE", plus 24 for the fmt header and its 16-byte body, plus
            // 12 for the LIST header and its 4 bytes, plus 8 for the data header, plus 12000 bytes
            // of samples.
            w.Write("RIFF".ToCharArray()); w.Write(4 + 24 + 12 + 8 + 12000); w.Write("WAVEfmt ".ToCharArray());
            // Format tag 1 (PCM), 1 channel, 8000 Hz, byte rate 16000, block align 2, 16 bits; the
            // duration is 12000 / 16000 = 0.75 s.
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
            // The LIST chunk declares 3 bytes but 4 follow, so the reader has to skip the pad byte
            // after an odd-sized chunk to land on "data".
            w.Write("LIST".ToCharArray()); w.Write(3); w.Write(new byte[4]); // odd size, padded
            w.Write("data".ToCharArray()); w.Write(12000); w.Write(new byte[12000]);
        }
        WavInfo info = GameAudio.ReadWav(ms.ToArray())!;
        Assert.Equal(TimeSpan.FromSeconds(0.75), info.Duration);
        Assert.Equal("WAV PCM 16-bit  •  8,000 Hz  •  mono  •  0:00.75", info.Describe());
        // A RIFF header whose form type is not WAVE gives null rather than an exception, and so
        // does MP3 data.
        Assert.Null(GameAudio.ReadWav(Encoding.ASCII.GetBytes("RIFF....AVI LIST")));
        Assert.Null(GameAudio.ReadWav(Sample("tone.mp3")));
    }

    [Theory]
    [InlineData("MUSIC\\TONE.MP3", "tone.mp3", "MP3  •  32,000 Hz  •  mono")]
    [InlineData("music/tone.Ogg", "tone.ogg", "Ogg Vorbis  •  22,050 Hz  •  mono")]
    public void MusicDecodesToAWavOfItsLength(string path, string file, string described)
    {
        // Both spellings, with a backslash or a slash and in any letter case, must count as audio
        // that is music only.
        Assert.True(GameAudio.IsAudio(path) && GameAudio.IsMusicOnly(path));
        DecodedAudio audio = GameAudio.Decode(Sample(file), path);
        Assert.StartsWith(described, audio.Describe());
        WavInfo wav = GameAudio.ReadWav(audio.ToWav())!;
        // Format tag 1 means the decoded music comes back as plain PCM.
        Assert.Equal(1, wav.FormatTag);
        Assert.InRange(wav.Duration.TotalSeconds, 0.45, 0.6); // 0.5 s tone, plus the MP3 encoder's padding
    }

    [Fact]
    public void BrokenMp3ThrowsAReadableError()
    {
        // Two thousand 'x' bytes hold no MP3 frame, so decoding has to fail with
        // InvalidDataException carrying a readable message.
        byte[] broken = Encoding.ASCII.GetBytes(new string('x', 2000));
        var ex = Assert.Throws<InvalidDataException>(() => GameAudio.Decode(broken, "BAD.MP3"));
        Assert.StartsWith("Not a readable MP3 file", ex.Message);
    }

    [Theory]
    [InlineData("a=1\nb=2\n")]
    [InlineData("a=1\r\nb=2\r\n")]
    public void TextKeepsItsOwnLineEndings(string file)
    {
        byte[] bytes = Encoding.ASCII.GetBytes(file);
        EditableText edit = EditableText.TryOpen(bytes, out string? why)!;
        Assert.Null(why);
        // Whichever ending the file uses, the displayed text always has CRLF line breaks.
        Assert.Equal("a=1\r\nb=2\r\n", edit.Display);
        // Encoding unchanged text hands back the very same array, so nothing is rebuilt for an
        // untouched file.
        Assert.Same(bytes, edit.Encode(edit.Display, out _));
        byte[] changed = edit.Encode(edit.Display.Replace("b=2", "b=é"), out string? problem)!;
        Assert.Null(problem);
        // An ASCII file that gains "é" is stored as Latin-1, and each file keeps the line ending
        // it came with.
        Assert.Equal(Encoding.Latin1.GetBytes(file.Replace("b=2", "b=é")), changed);
    }

    [Fact]
    public void Utf8TextStaysUtf8()
    {
        byte[] bytes = Encoding.UTF8.GetBytes("name=café\n");
        EditableText edit = EditableText.TryOpen(bytes, out _)!;
        // UTF-8 input is recognised, shown with CRLF, and written back as UTF-8 with its original
        // LF.
        Assert.Equal("name=café\r\n", edit.Display);
        Assert.Equal(Encoding.UTF8.GetBytes("name=€\n"), edit.Encode("name=€\r\n", out _));
    }

    [Theory]
    [InlineData(new byte[] { 0x41, 0x00, 0x42 }, "binary")]
    [InlineData(new byte[] { 0x41, 0x0D, 0x0A, 0x42, 0x0A }, "mixes")]
    [InlineData(new byte[] { 0x41, 0x0D, 0x42 }, "lone CR")]
    public void BytesThatCannotRoundTripAreRefused(byte[] bytes, string reason)
    {
        // A NUL byte marks the file as binary; CRLF mixed with LF, or a CR on its own, could not
        // be restored exactly, so each is refused with a reason.
        Assert.Null(EditableText.TryOpen(bytes, out string? why));
        Assert.Contains(reason, why);
    }

    [Fact]
    public void UnencodableCharacterIsReported()
    {
        EditableText edit = EditableText.TryOpen(Encoding.ASCII.GetBytes("x=1"), out _)!;
        Assert.Null(edit.Encode("x=€", out string? problem));
        // The message quotes the character and its code point and names the text's encoding.
        Assert.Equal("“€” (U+20AC) cannot be stored in this Latin-1 text", problem);
    }
}
