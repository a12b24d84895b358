using Microsoft.Win32.SafeHandles;

namespace CPod.Formats.Pod;

/// <summary>
/// One on-disk pod layout.
/// </summary>
public interface IPodFormat
{
    string Name { get; }
    long MaxOffset { get; }
    int MaxPathLength { get; }
    bool SupportsAppend { get; }

    /// <summary>
    /// Gets only a probe span and the total length, so a format can decide without reading the
    /// whole file.
    /// </summary>
    bool CanRead(ReadOnlySpan<byte> probe, long fileLength);
    PodDirectory ReadDirectory(SafeFileHandle handle, long fileLength);

    /// <summary>
    /// progress may be null. ct has no default here, unlike CopyTo's.
    /// </summary>
    void Write(Stream destination, PodDirectory dir,
        IProgress<PodProgress>? progress, CancellationToken ct);

    /// <summary>
    /// Rewrite an existing file in place for changes that don't need a full
    /// rewrite. Returns false when it can't be done here.
    /// </summary>
    bool TryPatchInPlace(string path, PodDirectory dir, PodBaseline baseline,
        PodChange changes, CancellationToken ct);

    /// <summary>
    /// The size the archive would be after a full write, computed without
    /// writing it.
    /// </summary>
    long ComputeTotalSize(PodDirectory dir);
}
