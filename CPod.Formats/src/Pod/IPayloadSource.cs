namespace CPod.Formats.Pod;

/// <summary>
/// Where an entry's bytes come from when writing.
/// </summary>
public interface IPayloadSource
{
    long Length { get; }
    /// <summary>
    /// Takes the caller's buffer so repeated copies can reuse one allocation.
    /// </summary>
    void CopyTo(Stream destination, Span<byte> buffer, CancellationToken ct = default);

    /// <summary>
    /// Open this source as a stream. The caller owns it and disposes.
    /// </summary>
    Stream OpenRead();
}
