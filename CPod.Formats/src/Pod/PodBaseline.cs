namespace CPod.Formats.Pod;

/// <summary>
/// The directory as it exists inside the on-disk file; the editor compares against it
/// to decide which save strategy it may take.
/// </summary>
public sealed class PodBaseline
{
    public string Comment { get; init; } = "";

    /// <summary>One per <see cref="PodEntry"/>, index-aligned: the path, the offset where the
    /// payload starts and the size the directory records for it.</summary>
    public readonly record struct Item(string Path, long Offset, long Size);

    /// <summary>
    /// Index-aligned with the editor's entries; TryPatchInPlace returns false when the two counts
    /// differ.
    /// </summary>
    public IReadOnlyList<Item> Items { get; init; } = Array.Empty<Item>();
}
