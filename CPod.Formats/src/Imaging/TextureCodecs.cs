using System.IO;

namespace CPod.Formats.Imaging;

/// <summary>
/// The registry of texture formats, and the way to ask it things.
///
/// Everything that wants to know whether a file is a texture asks here rather
/// than hard-coding <c>.bmp</c>.
/// </summary>
public static class TextureCodecs
{
    /// <summary>
    /// Order matters. Find returns the first codec that matches, so earlier entries win ties.
    /// </summary>
    private static readonly System.Collections.Generic.List<ITextureCodec> Registered = new()
    {
        new BmpTextureCodec(),
        new PngCodec(),
        new TgaCodec(),
    };

    /// <summary>Every codec that can decode, in registration order.</summary>
    public static System.Collections.Generic.IReadOnlyList<ITextureCodec> All => Registered;

    /// <summary>Adds a codec to the registry.</summary>
    public static void Register(ITextureCodec codec) => Registered.Add(codec);

    /// <summary>
    /// Whether any registered codec can decode this file, judged by its first
    /// bytes and then by its name.
    /// </summary>
    public static bool IsSelfDescribing(string path, System.ReadOnlySpan<byte> probe)
        => Find(path, probe) is not null;

    /// <summary>
    /// The codec for this file, asking the bytes before the name.
    ///
    /// Only when no codec recognises the leading bytes does the file extension
    /// decide.
    /// </summary>
    public static ITextureCodec? Find(string? path, ReadOnlySpan<byte> probe)
    {
        // Every codec is asked about the bytes before any extension is tried. A file whose content
        // names its format is never decided by its name.
        foreach (var c in Registered)
            if (c.CanDecode(probe)) return c;

        if (!string.IsNullOrEmpty(path))
        {
            // GetExtension keeps the leading dot, and lowering it makes ".BMP" match ".bmp".
            string ext = Path.GetExtension(path).ToLowerInvariant();
            foreach (var c in Registered)
                if (c.Extensions.Contains(ext)) return c;
        }
        return null;
    }

    /// <summary>The codec that writes this extension, if any.</summary>
    public static ITextureCodec? ForExtension(string extension)
    {
        // Accepts "bmp" or ".BMP" alike, normalising both to ".bmp".
        string ext = extension.StartsWith('.') ? extension.ToLowerInvariant() : "." + extension.ToLowerInvariant();
        return Registered.FirstOrDefault(c => c.Extensions.Contains(ext));
    }

    /// <param name="data">The bytes.</param>
    /// <param name="path">Used for the error message, and as a fallback extension.</param>
    public static Surface Decode(byte[] data, string? path = null)
    {
        // The whole buffer serves as the probe.
        var codec = Find(path, data);
        if (codec is null)
            throw new InvalidDataException(path == null
                ? "Unrecognised image format."
                : $"'{Path.GetFileName(path)}' is not a recognised image format.");
        return codec.Decode(data);
    }
}
