namespace CPod.Formats.Imaging;

/// <summary>One image file format, as <see cref="TextureCodecs"/> registers it.</summary>
public interface ITextureCodec
{
    string Name { get; }

    /// <summary>Lower-case extensions with the leading dot, e.g. <c>.bmp</c>.</summary>
    IReadOnlyList<string> Extensions { get; }

    /// <summary>Whether the leading bytes look like this format.</summary>
    bool CanDecode(ReadOnlySpan<byte> probe);

    /// <summary>Decodes a whole file; bad data throws <see cref="InvalidDataException"/>.</summary>
    Surface Decode(byte[] data);

    bool CanEncode { get; }

    byte[] Encode(Surface surface);
}
