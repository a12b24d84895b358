namespace CPod.Formats.Imaging;

/// <summary>
/// Windows Bitmap, through the contract the other texture formats use.
/// A thin wrapper — <see cref="BmpCodec"/> remains the format's own API.
/// </summary>
public sealed class BmpTextureCodec : ITextureCodec
{
    public string Name => "Windows Bitmap";
    /// <summary>
    /// A file is only matched by these extensions when no codec recognises its bytes. Decoding
    /// still requires the 'BM' signature.
    /// </summary>
    public IReadOnlyList<string> Extensions { get; } = [".bmp", ".dib"];
    public bool CanEncode => true;

    public bool CanDecode(ReadOnlySpan<byte> probe) => BmpCodec.IsBmp(probe);
    public Surface Decode(byte[] data) => BmpCodec.Decode(data);
    public byte[] Encode(Surface surface) => BmpCodec.Encode(surface);
}
